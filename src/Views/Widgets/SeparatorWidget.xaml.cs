using System.Windows.Controls;

namespace solbeto.Views.Widgets
{
    /// <summary>
    /// Interaction logic for SeparatorWidget.xaml
    /// </summary>
    public partial class SeparatorWidget : UserControl
    {
        public SeparatorWidget()
        {
            // No code-behind logic. Its look comes entirely from the XAML.
            InitializeComponent();
        }
    }
}
