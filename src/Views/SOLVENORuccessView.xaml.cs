/*
 * Code-behind that only loads the view's XAML; it holds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for SOLVENORuccessView.xaml
    /// </summary>
    public partial class SOLVENORuccessView : UserControl
    {
        public SOLVENORuccessView()
        {
            InitializeComponent();
        }
    }
}
