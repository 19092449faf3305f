/*
 * Code-behind for the login view. On load it hands the EmailSuggestionPopup control to
 * LoginViewModel. Because PasswordBox.Password cannot be data-bound, each password-change handler
 * copies the box's text into the view model's Password or PasswordAdmin. Unloading clears the main
 * password box, and the button handler reopens the email suggestion popup.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using solbeto.ViewModels;
using static solbeto.Constants.OblaRexConstants;

namespace solbeto.Views
{
/// <summary>
    /// Interaction logic for LoginView.xaml
///     
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

        #region Event handler

        void LoginView_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is LoginViewModel)
            {
            LoginViewModel viewModel = this.DataContext as LoginViewModel;
            if (viewModel == null)
            {
                return;
            }
            // The view model receives the popup control itself, not a bound value; if the data
            // context is anything else at load, the popup is never assigned.
            viewModel.EmailSuggestionPopup = EmailSuggestionPopup;
                
            }

          
        }

        void LoginView_Unloaded(object sender, RoutedEventArgs e)
        {
            PasswordTextBox.Password = "";
        }

        /// <summary>
        /// Passwordboxs the password changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        void PasswordTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is LoginViewModel)
            {
                LoginViewModel viewModel = this.DataContext as LoginViewModel;
                if (viewModel == null)
                {
                    return;
                }
                // The sender is cast to PasswordBox, so this handler only works on a PasswordBox;
                // the view model gets the plain text on every change.
                viewModel.Password = ((PasswordBox)sender).Password;
            }
        }

        void PasswordAdminTextBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is LoginViewModel)
            {
                LoginViewModel viewModel = this.DataContext as LoginViewModel;
                if (viewModel == null)
                {
                    return;
                }
                // Same copy as above, but for the admin password box and the PasswordAdmin
                // property.
                viewModel.PasswordAdmin = ((PasswordBox)sender).Password;
            }
        }
        void Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is LoginViewModel)
            {
                LoginViewModel viewModel = this.DataContext as LoginViewModel;
                if (viewModel == null)
                {
                    return;
                }
                try
                {
                // Closing before opening means the click always ends with the popup open, even
                // when it was already open, instead of leaving IsOpen unchanged.
                EmailSuggestionPopup.IsOpen = false;
                EmailSuggestionPopup.IsOpen = true;
                }
                catch (Win32Exception) //ignores any Win32Exception
                {
                }
               
            }
        }
        #endregion
    }
}
