using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class LabelTemplateItemView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the view's markup. No other logic runs here.
        /// </summary>
        public LabelTemplateItemView()
        {
            InitializeComponent();
        }
    }
}
