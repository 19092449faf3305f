/*
 * Backs a full-screen Prism confirm dialog that plays a looping alert sound while it is open.
 * OnDialogOpened copies optional text and flag parameters. It then loops the embedded
 * scanerror.wav resource and starts a DispatcherTimer that stops the sound after 180 seconds.
 * OnDialogClosed stops the sound sooner if the dialog closes first. Yes, No and Retry each raise
 * RequestClose with their ButtonResult and a "result" parameter of true, false or "isReTryBtn".
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel for PrismConfirmFullScreenDialog - Full-screen confirm dialog with Yes/No/Retry buttons
    /// </summary>
    public class PrismConfirmFullScreenDialogViewModel : BindableBase, IDialogAware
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

        private bool _isActionButtonsVisible;
        public bool IsActionButtonsVisible
        {
            get { return _isActionButtonsVisible; }
            set { SetProperty(ref _isActionButtonsVisible, value); }
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Upper limit on how long the alert loops: 180 seconds, three minutes, unless the dialog
        /// closes earlier.
        /// </summary>
        private const int ALERT_DURATION_SECONDS = 180;
        private SoundPlayer _alertPlayer;
        private DispatcherTimer _alertStopTimer;

        private void StartAlertSound()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Looked up by manifest resource name; a null stream is logged and the dialog
                // opens without sound.
                var stream = assembly.GetManifestResourceStream("solbeto.Sounds.scanerror.wav");
                if (stream == null)
                {
                    Serilog.Log.Warning("PrismConfirmFullScreenDialog: embedded alert sound not found");
                    return;
                }

                _alertPlayer = new SoundPlayer(stream);
                // Load reads the sound synchronously before looping playback starts.
                _alertPlayer.Load();
                _alertPlayer.PlayLooping();

                // Acts once: its first tick calls StopAlertSound, which stops the timer and drops
                // it.
                _alertStopTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ALERT_DURATION_SECONDS) };
                // A named handler rather than a lambda, so StopAlertSound can detach it.
                _alertStopTimer.Tick += OnAlertStopTimerTick;
                _alertStopTimer.Start();
            }
            catch (Exception ex)
            {
                // Sound is best-effort; any failure is logged and the dialog still works without
                // it.
                Serilog.Log.Error(ex, "PrismConfirmFullScreenDialog: failed to start alert sound");
            }
        }

        private void OnAlertStopTimerTick(object sender, EventArgs e)
        {
            StopAlertSound();
        }

        private void StopAlertSound()
        {
            try
            {
                // Each part is null-checked and cleared, so a second call, such as a close after
                // the timer already fired, does nothing.
                if (_alertStopTimer != null)
                {
                    _alertStopTimer.Stop();
                    // Detaching drops the timer's reference to this view model.
                    _alertStopTimer.Tick -= OnAlertStopTimerTick;
                    _alertStopTimer = null;
                }

                if (_alertPlayer != null)
                {
                    _alertPlayer.Stop();
                    _alertPlayer.Dispose();
                    _alertPlayer = null;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "PrismConfirmFullScreenDialog: failed to stop alert sound");
            }
        }

        private DelegateCommand _yesCommand;
        private DelegateCommand _noCommand;
        private DelegateCommand _retryCommand;

        public DelegateCommand YesCommand
        {
            get
            {
                // No canExecute here, so Yes is enabled as soon as the dialog opens.
                return _yesCommand ?? (_yesCommand = new DelegateCommand(() =>
                {
                    var parameters = new DialogParameters();
                    parameters.Add("result", true);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Yes, parameters));
                }));
            }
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

        public DelegateCommand RetryCommand
        {
            get
            {
                return _retryCommand ?? (_retryCommand = new DelegateCommand(() =>
                {
                    var parameters = new DialogParameters();
                    // Retry reports a string under "result" where Yes and No report bools.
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
            // Ends the sound and timer when the dialog closes before the 180 seconds run out.
            StopAlertSound();
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Each key is optional; a missing key leaves the property's existing value.
            if (parameters.ContainsKey("header"))
            {
                HeaderText = parameters.GetValue<string>("header");
            }

            if (parameters.ContainsKey("content"))
            {
                ContentText = parameters.GetValue<string>("content");
            }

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
                // The retry button is flagged only for non-blank text.
                isReTryBtn = !string.IsNullOrWhiteSpace(retryButton);
            }

            if (parameters.ContainsKey("isKioskMode"))
            {
                isKioskMode = parameters.GetValue<bool>("isKioskMode");
            }

            if (parameters.ContainsKey("isSwicthPositionBtn"))
            {
                isSwicthPositionBtn = parameters.GetValue<bool>("isSwicthPositionBtn");
            }

            if (parameters.ContainsKey("isDeleteMode"))
            {
                isDeleteMode = parameters.GetValue<bool>("isDeleteMode");
            }

            // Called on every open regardless of the parameters, after all properties are set.
            StartAlertSound();
        }
    }
}
