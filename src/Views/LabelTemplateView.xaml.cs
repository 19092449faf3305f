/*
 * Code-behind that only loads the XAML-defined layout through InitializeComponent, with no
 * handlers or state of its own.
 */
using solbeto.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for LabelTemplateView.xaml
    /// </summary>
    public partial class LabelTemplateView : UserControl
    {
        public LabelTemplateView()
        {
            InitializeComponent();
        }
    }
}
