using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class CustomerDisplayFullView : UserControl
    {
        public CustomerDisplayFullView()
        {
            InitializeComponent();
            // The view model restarts a looping clip through the player it is handed here.
            DataContextChanged += (s, e) => { if (e.NewValue is ViewModels.CustomerDisplayFullViewModel vm) vm.VideoMediaElement = VideoPlayer; };
        }
    }
}
