/*
 * Code-behind that only loads the markup for the preview page's transaction info section and adds
 * no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PreviewPageTransactionInfoView.xaml
    /// </summary>
    public partial class PreviewPageTransactionInfoView : UserControl
    {
        public PreviewPageTransactionInfoView()
        {
            InitializeComponent();
        }
    }
}
