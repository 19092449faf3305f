/*
 * Failed-transaction management view with no code beyond building its XAML.
 */
using System.Windows.Controls;

namespace solbeto.Views
{

    public partial class TransactionFailManageView : UserControl
    {
        public TransactionFailManageView()
        {
            InitializeComponent();
        }
    }
}
