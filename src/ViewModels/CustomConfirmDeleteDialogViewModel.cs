/*
 * Carries the four texts of a delete-confirmation dialog: the heading, the message and the labels
 * of the yes and no buttons. It has no commands or result logic of its own. Each setter raises
 * change notification through SetProperty only when the new value differs.
 */
using Prism.Mvvm;

namespace solbeto.ViewModels
{
    public class CustomConfirmDeleteDialogViewModel : BindableBase
    {

        private string _headerText;
        public string HeaderText
        {
            get { return _headerText; }
            set { SetProperty(ref _headerText, value); }
        }
        private string _contentText;
        public string ContentText
        {
            get { return _contentText; }
            set { SetProperty(ref _contentText, value); }
        }
        private string _yesTextButton;
        public string YesTextButton
        {
            get { return _yesTextButton; }
            set { SetProperty(ref _yesTextButton, value); }
        }
        private string _noTextButton;
        public string NoTextButton
        {
            get { return _noTextButton; }
            set { SetProperty(ref _noTextButton, value); }
        }
    }
}
