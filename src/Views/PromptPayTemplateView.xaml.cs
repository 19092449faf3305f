using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class PromptPayTemplateView : UserControl
    {
        public PromptPayTemplateView()
        {
            InitializeComponent();
        }
    }
}
