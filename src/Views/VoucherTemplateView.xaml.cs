/*
 * Code-behind for the voucher template; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace solbeto.Views
{

    public partial class VoucherTemplateView
    {
        public VoucherTemplateView()
        {
            InitializeComponent();
        }
    }
}
