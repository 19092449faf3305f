using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// PromptPay QR slip that the shop view lists per printer ("PromptPayContent" in PromptPayContentListView).
    /// </summary>
    public partial class PromptPayTemplateView : UserControl
    {
        public PromptPayTemplateView()
        {
            InitializeComponent();
        }
    }
}
