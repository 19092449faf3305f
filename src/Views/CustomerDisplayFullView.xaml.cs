using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WpfScreenHelper;

namespace solbeto.Views
{
    public partial class CustomerDisplayFullView : UserControl
    {
        public CustomerDisplayFullView()
        {
            InitializeComponent();
            // The view model restarts a looping clip through the player it is handed here.
            DataContextChanged += (s, e) => { if (e.NewValue is ViewModels.CustomerDisplayFullViewModel vm) vm.VideoMediaElement = VideoPlayer; };
            // The window fills the customer screen named in settings, as the restaurant and queue
            // displays place theirs; with no match it stays where it opened.
            Loaded += (s, e) =>
            {
                var screen = Screen.AllScreens.Where(item => item.DeviceName.Equals(Properties.Settings.Default.CustomerDisplayName)).FirstOrDefault();
                if (screen != null)
                {
                    WindowHelper.SetWindowPosition(Window.GetWindow(this), (int)screen.Bounds.X, (int)screen.Bounds.Y, (int)screen.Bounds.Width, (int)screen.Bounds.Height);
                }
            };
        }
    }
}
