using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ShadowDialogView.xaml
    /// </summary>
    public partial class ShadowDialogView : UserControl
    {
        /// <summary>
        /// No code-behind behaviour; the view is defined entirely by its XAML.
        /// </summary>
        public ShadowDialogView()
        {
            InitializeComponent();
        }
    }
}
