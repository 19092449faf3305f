/*
 * Lets an admin view and edit three connection values held on a MenuForAdminViewModel (webview
 * frontend, backend and MQTT), masked in PasswordBoxes by default with matching TextBoxes shown in
 * their place on request. PasswordBox.Password is not a dependency property and cannot be
 * data-bound, so each PasswordChanged handler copies the typed text into the matching view model
 * property by hand. Loading and the reveal toggle refill the boxes from the view model.
 * isVisibleURL records which set of boxes is showing; the mouse handler flips it, while the toggle
 * button's Click handler only ever sets it to true.
 */
using solbeto.Properties;
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for MenuForAdminView.xaml
    /// </summary>
    public partial class MenuForAdminView : UserControl
    {
        public MenuForAdminView()
        {
            InitializeComponent();
            // The font is read from the Fonts folder embedded in the OBLAREX assembly. The family
            // name comes from settings, so that font must be embedded under that name.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }

        private void MenuForAdminView_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load starts in the masked state, whatever isVisibleURL holds.
            FrontendTB.Visibility = Visibility.Hidden;
            BackendTB.Visibility = Visibility.Hidden;
            MQTTTB.Visibility = Visibility.Hidden;
            FrontendPW.Visibility = Visibility.Visible;
            BackendPW.Visibility = Visibility.Visible;
            MQTTPW.Visibility = Visibility.Visible;
            if (DataContext is MenuForAdminViewModel)
            {
                var vm = DataContext as MenuForAdminViewModel;
                if (vm is null) return;
                // Setting Password raises PasswordChanged, so these lines write the same values
                // straight back to the view model.
                FrontendPW.Password = vm.BaseUrlWebviewPrivateConnect;
                BackendPW.Password = vm.BaseURLPrivateConnect;
                MQTTPW.Password = vm.MQTTURLPrivateConnect;
            }
        }

        private void FrontendPW_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MenuForAdminViewModel)
            {
                var vm = DataContext as MenuForAdminViewModel;
                if (vm is null) return;
                // The sender is the PasswordBox itself, so the cast always succeeds for this
                // handler.
                vm.BaseUrlWebviewPrivateConnect = ((PasswordBox)sender).Password;
            }
        }

        private void BackendPW_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MenuForAdminViewModel)
            {
                var vm = DataContext as MenuForAdminViewModel;
                if (vm is null) return;
                vm.BaseURLPrivateConnect = ((PasswordBox)sender).Password;
            }
        }

        private void MQTTPW_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MenuForAdminViewModel)
            {
                var vm = DataContext as MenuForAdminViewModel;
                if (vm is null) return;
                vm.MQTTURLPrivateConnect = ((PasswordBox)sender).Password;
            }
        }

        /// <summary>
        /// True while the plain TextBoxes are shown. It starts false, so the first mouse press
        /// reveals the values.
        /// </summary>
        public bool isVisibleURL { get; set; }
        private void VisibleURLButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is MenuForAdminViewModel)
            {
                var vm = DataContext as MenuForAdminViewModel;
                if (vm is null) return;

                // Flips on every press. Example: false → true shows the TextBoxes, and a second
                // press (true → false) masks them again.
                isVisibleURL = !isVisibleURL;
                if (isVisibleURL)
                {
                    FrontendTB.Visibility = Visibility.Visible;
                    BackendTB.Visibility = Visibility.Visible;
                    MQTTTB.Visibility = Visibility.Visible;
                    FrontendPW.Visibility = Visibility.Hidden;
                    BackendPW.Visibility = Visibility.Hidden;
                    MQTTPW.Visibility = Visibility.Hidden;
                }
                else
                {
                    FrontendTB.Visibility = Visibility.Hidden;
                    BackendTB.Visibility = Visibility.Hidden;
                    MQTTTB.Visibility = Visibility.Hidden;
                    FrontendPW.Visibility = Visibility.Visible;
                    BackendPW.Visibility = Visibility.Visible;
                    MQTTPW.Visibility = Visibility.Visible;
                    // Refilled from the view model because the PasswordBoxes were hidden while the
                    // values could change elsewhere. This keeps the masked boxes matching the
                    // current view model values.
                    FrontendPW.Password = vm.BaseUrlWebviewPrivateConnect;
                    BackendPW.Password = vm.BaseURLPrivateConnect;
                    MQTTPW.Password = vm.MQTTURLPrivateConnect;
                }
            }
        }

        private void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            var toggleButton = sender as System.Windows.Controls.Primitives.ToggleButton;
            // IsChecked is a nullable bool, so an unchecked or indeterminate button leaves the
            // layout and isVisibleURL unchanged.
            if (toggleButton.IsChecked.HasValue && toggleButton.IsChecked.Value == true)
            {
                // Keeps the flag in step with the layout, so a later mouse press goes back to the
                // masked view.
                isVisibleURL = true;
                FrontendTB.Visibility = Visibility.Visible;
                BackendTB.Visibility = Visibility.Visible;
                MQTTTB.Visibility = Visibility.Visible;
                FrontendPW.Visibility = Visibility.Hidden;
                BackendPW.Visibility = Visibility.Hidden;
                MQTTPW.Visibility = Visibility.Hidden;
            }
        }
    }
}
