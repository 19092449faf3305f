using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using solbeto.ViewModels;
using solbeto.Properties;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for MenuView.xaml
    /// </summary>
    public partial class MenuView : UserControl
    {
        public MenuView()
        {
            InitializeComponent();
            // The embedded font is applied to MainMenu only, not to the whole control.
            MainMenu.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is MenuViewModel)
            {
                var vm = DataContext as MenuViewModel;
                if (vm is null) return;
                // The menu control is handed to the view model on every Loaded, so the view model
                // can drive it directly.
                vm.MainMenu = MainMenu;
            }
        }

        /// <summary>
        /// The menu loads its settings, permission and languages each time it shows, that is on
        /// reaching the dashboard, once login has loaded the settings it reads.
        /// </summary>
        private void MainMenu_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue && DataContext is MenuViewModel vm)
                vm.LoadDataAsyncCommand.Execute();
        }
    }
}
