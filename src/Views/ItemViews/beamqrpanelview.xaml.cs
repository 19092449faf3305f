/*
 * Code-behind for the BeamQrPanelView user control; it only builds the XAML-defined layout through
 * InitializeComponent.
 */
using solbeto.ViewModels;
using System.Windows.Controls;

namespace solbeto.Views.ItemViews
{
    /// <summary>
    /// Interaction logic for BeamQrPanelView.xaml
    /// </summary>
    public partial class BeamQrPanelView : UserControl
    {
        public BeamQrPanelView()
        {
            InitializeComponent();
        }
    }
}
