/*
 * Holds the texts and flags of a confirm dialog as bindable properties, with no logic or commands
 * of its own. Whoever shows the dialog fills them in and the view binds to them; each setter uses
 * SetProperty, which raises a change notification only when the value differs.
 */
using Prism.Mvvm;

namespace solbeto.ViewModels
{
    public class CustomConfirmDialogViewModel : BindableBase
    {
        private string _headerText;
        private string _contentText;
        private string _yesTextButton;
        private string _noTextButton;
        /// <summary>
        /// The flags are independent; no member here ties isReTryBtn to RetryTextButton or
        /// isKioskMode to the others.
        /// </summary>
        private bool _isSwicthPositionBtn;
        private bool _isReTryBtn;
        private string _retryTextButton;
        private bool _isKioskMode;
        public string HeaderText
        {
            get { return _headerText; }
            set { SetProperty(ref _headerText, value); }
        }
        public string ContentText
        {
            get { return _contentText; }
            set { SetProperty(ref _contentText, value); }
        }
        public string YesTextButton
        {
            get { return _yesTextButton; }
            set { SetProperty(ref _yesTextButton, value); }
        }
        public string NoTextButton
        {
            get { return _noTextButton; }
            set { SetProperty(ref _noTextButton, value); }
        }
        public bool isSwicthPositionBtn
        {
            get { return _isSwicthPositionBtn; }
            set { SetProperty(ref _isSwicthPositionBtn, value); }
        }

        public bool isReTryBtn
        {
            get { return _isReTryBtn; }
            set { SetProperty(ref _isReTryBtn, value); }
        }

        public string RetryTextButton
        {
            get { return _retryTextButton; }
            set { SetProperty(ref _retryTextButton, value); }
        }

        public bool isKioskMode
        {
            get
            {
                return _isKioskMode;
            }
            set
            {
                this.SetProperty<bool>(ref _isKioskMode, value);
            }
        }

        /// <summary>
        /// Everything starts at its default: null texts and false flags until a caller sets them.
        /// </summary>
        public CustomConfirmDialogViewModel()
        {
        }
    }

}
