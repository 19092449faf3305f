/*
 * Backs a Prism yes/no confirm dialog with an optional retry button, folder link, preview image
 * and cooldown. OnDialogOpened copies optional parameters into bindable properties. For a positive
 * "cooldownSec" it starts a one-second DispatcherTimer that counts down in the Yes label and
 * re-enables the Yes command at zero. Each answer command raises RequestClose with its
 * ButtonResult and a "result" parameter of true, false or the string "isReTryBtn". OnDialogClosed
 * stops any cooldown still running.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel for PrismConfirmDialog - Confirm dialog with Yes/No buttons
    /// </summary>
    public class PrismConfirmDialogViewModel : BindableBase, IDialogAware
    {
        private string _title = "";

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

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

        private string _retryTextButton;
        public string RetryTextButton
        {
            get { return _retryTextButton; }
            set { SetProperty(ref _retryTextButton, value); }
        }

        private bool _isReTryBtn;
        public bool isReTryBtn
        {
            get { return _isReTryBtn; }
            set { SetProperty(ref _isReTryBtn, value); }
        }

        private bool _isSwicthPositionBtn;
        public bool isSwicthPositionBtn
        {
            get { return _isSwicthPositionBtn; }
            set { SetProperty(ref _isSwicthPositionBtn, value); }
        }

        private bool _isKioskMode;
        public bool isKioskMode
        {
            get { return _isKioskMode; }
            set { SetProperty(ref _isKioskMode, value); }
        }

        private bool _isDeleteMode;
        public bool isDeleteMode
        {
            get { return _isDeleteMode; }
            set { SetProperty(ref _isDeleteMode, value); }
        }

        private string _countdownText;
        public string CountdownText
        {
            get { return _countdownText; }
            set { SetProperty(ref _countdownText, value); }
        }

        private string _linkText;
        public string LinkText
        {
            get { return _linkText; }
            set { SetProperty(ref _linkText, value); }
        }

        private string _linkPath;
        public string LinkPath
        {
            get { return _linkPath; }
            set { SetProperty(ref _linkPath, value); }
        }

        private ImageSource _previewImage;
        public ImageSource PreviewImage
        {
            get { return _previewImage; }
            set
            {
                SetProperty(ref _previewImage, value);
                // Keeps HasPreviewImage in step so the view can bind visibility to a bool;
                // assigning null turns it off.
                HasPreviewImage = value != null;
            }
        }

        private bool _hasPreviewImage;
        public bool HasPreviewImage
        {
            get { return _hasPreviewImage; }
            set { SetProperty(ref _hasPreviewImage, value); }
        }

        /// <summary>
        /// The cooldown state is the running timer, the seconds left, and the Yes label without its
        /// countdown suffix.
        /// </summary>
        private DispatcherTimer _cooldownTimer;
        private int _cooldownRemaining;
        private string _yesTextBeforeCooldown;

        public event Action<IDialogResult> RequestClose;

        private DelegateCommand _yesCommand;
        private DelegateCommand _noCommand;
        private DelegateCommand _openLinkCommand;
        private DelegateCommand _retryCommand;

        public DelegateCommand YesCommand
        {
            get
            {
                // The canExecute requires _cooldownRemaining <= 0. Without a cooldown that field
                // stays 0, so Yes is enabled from the start.
                return _yesCommand ?? (_yesCommand = new DelegateCommand(() =>
                {
                    var parameters = new DialogParameters();
                    parameters.Add("result", true);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, parameters));
                }, () => _cooldownRemaining <= 0));
            }
        }

        private void StartCooldown(int seconds)
        {
            _cooldownRemaining = seconds;
            // The plain label is kept so each tick rewrites the suffix instead of appending to it;
            // e.g. "Delete" with 3 seconds shows "Delete (3)".
            _yesTextBeforeCooldown = YesTextButton;
            YesTextButton = $"{_yesTextBeforeCooldown} ({_cooldownRemaining})";
            // DelegateCommand does not poll its canExecute, so the disabled state reaches the UI
            // only through this raise.
            YesCommand.RaiseCanExecuteChanged();

            // A DispatcherTimer ticks on the dispatcher of the thread that creates it, so the
            // property and command updates in the handler run on that thread.
            _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _cooldownTimer.Tick += (s, e) =>
            {
                // Trace for 3 seconds: the ticks show "Delete (2)" and "Delete (1)". At 0 the
                // timer stops and "Delete" returns.
                _cooldownRemaining--;
                if (_cooldownRemaining <= 0)
                {
                    StopCooldownTimer();
                    YesTextButton = _yesTextBeforeCooldown;
                }
                else
                {
                    YesTextButton = $"{_yesTextBeforeCooldown} ({_cooldownRemaining})";
                }
                // Raised on every tick, but the result only changes on the last one, when
                // remaining reaches 0.
                YesCommand.RaiseCanExecuteChanged();
            };
            _cooldownTimer.Start();
        }

        private void StopCooldownTimer()
        {
            // Returns early when no cooldown was started or it has already finished.
            if (_cooldownTimer == null)
                return;
            _cooldownTimer.Stop();
            // Cleared so a later call, such as from OnDialogClosed after the countdown ended, does
            // nothing.
            _cooldownTimer = null;
        }

        public DelegateCommand NoCommand
        {
            get
            {
                return _noCommand ?? (_noCommand = new DelegateCommand(() =>
                {
                    var parameters = new DialogParameters();
                    parameters.Add("result", false);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.No, parameters));
                }));
            }
        }

        public DelegateCommand OpenLinkCommand
        {
            get
            {
                return _openLinkCommand ?? (_openLinkCommand = new DelegateCommand(() =>
                {
                    // Any failure while checking or launching is swallowed, so clicking the link
                    // never throws out of the command.
                    try
                    {
                        // Only an existing directory is opened; blank, missing or file paths do
                        // nothing.
                        if (string.IsNullOrWhiteSpace(LinkPath) || !System.IO.Directory.Exists(LinkPath))
                            return;
                        // Quoted so a path containing spaces reaches explorer as a single
                        // argument.
                        System.Diagnostics.Process.Start("explorer.exe", $"\"{LinkPath}\"");
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
        }

        public DelegateCommand RetryCommand
        {
            get
            {
                return _retryCommand ?? (_retryCommand = new DelegateCommand(() =>
                {
                    var parameters = new DialogParameters();
                    // Retry reports a string under "result" where Yes and No report bools, so the
                    // value's type depends on the button.
                    parameters.Add("result", "isReTryBtn");
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Retry, parameters));
                }));
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            // Stops a countdown cut short by closing, so no later tick updates this dialog's
            // properties.
            StopCooldownTimer();
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters.ContainsKey("header"))
            {
                HeaderText = parameters.GetValue<string>("header");
            }

            if (parameters.ContainsKey("content"))
            {
                ContentText = parameters.GetValue<string>("content");
            }

            // A missing key leaves the label unset, so its text stays null.
            if (parameters.ContainsKey("yesButton"))
            {
                YesTextButton = parameters.GetValue<string>("yesButton");
            }

            if (parameters.ContainsKey("noButton"))
            {
                NoTextButton = parameters.GetValue<string>("noButton");
            }

            if (parameters.ContainsKey("retryButton"))
            {
                var retryButton = parameters.GetValue<string>("retryButton");
                RetryTextButton = retryButton;
                // The retry button is flagged only for non-blank text; an empty or null value
                // hides it.
                isReTryBtn = !string.IsNullOrWhiteSpace(retryButton);
            }

            if (parameters.ContainsKey("isKioskMode"))
            {
                isKioskMode = parameters.GetValue<bool>("isKioskMode");
            }

            if (parameters.ContainsKey("linkText"))
            {
                LinkText = parameters.GetValue<string>("linkText");
            }

            if (parameters.ContainsKey("linkPath"))
            {
                LinkPath = parameters.GetValue<string>("linkPath");
            }

            if (parameters.ContainsKey("previewImage"))
            {
                // Goes through the PreviewImage setter, so HasPreviewImage follows from whether
                // the passed image is null.
                PreviewImage = parameters.GetValue<ImageSource>("previewImage");
            }

            if (parameters.ContainsKey("isSwicthPositionBtn"))
            {
                isSwicthPositionBtn = parameters.GetValue<bool>("isSwicthPositionBtn");
            }

            if (parameters.ContainsKey("isDeleteMode"))
            {
                isDeleteMode = parameters.GetValue<bool>("isDeleteMode");
            }

            // Handled last so the countdown suffix is added to the yesButton text set above; zero
            // or negative values leave Yes enabled.
            if (parameters.ContainsKey("cooldownSec"))
            {
                var cooldownSec = parameters.GetValue<int>("cooldownSec");
                if (cooldownSec > 0)
                {
                    StartCooldown(cooldownSec);
                }
            }
        }
    }
}
