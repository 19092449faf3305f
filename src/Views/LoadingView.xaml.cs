using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for LoadingView.xaml
    /// </summary>
    public partial class LoadingView : UserControl
    {
        /// <summary>
        /// This view has no code-behind logic beyond loading its XAML.
        /// </summary>
        public LoadingView()
        {
            InitializeComponent();
        }
    }
}
