/*
 * Code-behind for the BranchGridItemView user control, which does nothing beyond building its
 * XAML-defined layout through InitializeComponent.
 */
using solbeto.ViewModels;
using System.Windows.Controls;

namespace solbeto.Views.ItemViews
{
    /// <summary>
    /// Interaction logic for BranchGridItemView.xaml
    /// </summary>
    public partial class BranchGridItemView : UserControl
    {
        public BranchGridItemView()
        {
            InitializeComponent();
        }
    }
}
