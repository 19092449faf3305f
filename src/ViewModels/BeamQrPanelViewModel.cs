using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Services;
using Prism.Events;
using Prism.Mvvm;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel of the Beam QR panel in the payment numpads: shows the charge that a
    /// BeamQrSession holds (QR, time left, merchant check) and hands its payment on to the numpad.
    /// </summary>
    public class BeamQrPanelViewModel : BindableBase, IDisposable
    {
        /// <summary>chargeId, amount charged.</summary>
        public event Action<string, double> Paid;

        /// <summary>rawData, QR image, amount. A null image means the QR was withdrawn.</summary>
        public event Action<string, BitmapImage, double> QrDisplayChanged;

        private readonly BeamQrSession _session;
        private readonly Func<double> _getAmountDue;
        private readonly string _dialogHost;
        private readonly IEventAggregator _ea;

        private double _chargedAmount;
        private string _shownChargeId;
        private BitmapImage _qrImage;
        private bool _isKiosk;
        private string _paidNotice;

        public BeamQrPanelViewModel(IShopsRepository repository, Func<double> getAmountDue, string dialogHost, IEventAggregator ea, IBeamChargeVerifier verifier)
        {
            _getAmountDue = getAmountDue;
            _dialogHost = dialogHost;
            _ea = ea;
            _session = new BeamQrSession(repository, verifier: verifier);
            _session.Changed += OnSessionChanged;
            _session.Paid += OnSessionPaid;
        }

        public double AmountDue => _getAmountDue();

        /// <summary>A charge is being made or is on screen and can still be paid.</summary>
        public bool HasLiveCharge => _session.State == BeamQrSessionState.Generating || _session.State == BeamQrSessionState.Waiting;

        public int SecondsRemaining => _session.SecondsRemaining;

        public string TimerText => _session.TimerText;

        public BitmapImage QrImage => _qrImage;

        public BeamQrSessionState State => _session.State;

        public string StatusText
        {
            get
            {
                // AlreadyUsed has its own translated text. Other kinds show the session's detail,
                // and a null detail shows as empty.
                switch (_session.StatusKind)
                {
                    case BeamQrStatusKind.AlreadyUsed:
                        return "BeamQrAlreadyUsed".Translate();
                    case BeamQrStatusKind.None:
                        return "";
                    default:
                        return _session.StatusDetail ?? "";
                }
            }
        }

        /// <summary>The merchant id that the merchant check confirmed for the charge on screen, else "".</summary>
        public string VerifiedMerchantId
        {
            get
            {
                var check = _session.MerchantCheck;
                return check != null && check.Kind == BeamChargeCheckKind.Verified ? check.MerchantId ?? "" : "";
            }
        }

        public bool IsKiosk
        {
            get { return _isKiosk; }
            set { SetProperty(ref _isKiosk, value); }
        }

        public string PaidNotice
        {
            get { return _paidNotice; }
            set { SetProperty(ref _paidNotice, value); }
        }

        /// <summary>
        /// Makes a charge for the amount due, unless one is already live or paid, or nothing is due.
        /// </summary>
        public async Task AutoGenerateAsync()
        {
            // While the session is Paid no new charge is made, so a payment the numpad has not
            // taken yet is not followed by a second QR.
            if (HasLiveCharge || _session.State == BeamQrSessionState.Paid) return;
            double amount = _getAmountDue();
            if (amount <= 0) return;
            // The amount is saved before the charge is made. Paid and QrDisplayChanged report this
            // value even if the amount due moves later.
            _chargedAmount = amount;
            PaidNotice = null;
            await _session.GenerateAsync((decimal)amount);
        }

        /// <summary>
        /// Asks Beam now whether the charge on screen was paid; a paid charge arrives through Paid.
        /// </summary>
        public async Task CheckStatusAsync()
        {
            var result = await _session.CheckNowAsync();
            // Only CouldNotAsk shows an alert. An unpaid charge shows nothing, and a paid one
            // arrives through Paid.
            if (result == BeamQrCheckResult.CouldNotAsk)
            {
                await ShowNetworkErrorAsync();
            }
        }

        public Task<BeamQrAbandonResult> AbandonAsync()
        {
            return _session.AbandonAsync();
        }

        public Task ShowNetworkErrorAsync()
        {
            return Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "ErrorConnectionFailed".Translate(), "", _dialogHost);
        }

        public void DiscardPaid()
        {
            PaidNotice = null;
            _session.DiscardPaid();
        }

        /// <summary>The numpad's amount moved: the panel shows the new amount due.</summary>
        public void NotifyAmountChanged()
        {
            RaisePropertyChanged(nameof(AmountDue));
        }

        private void OnSessionChanged()
        {
            OnUiThread(() =>
            {
                string chargeId = _session.ChargeId;
                // The QR is rebuilt only when the charge id changes. Timer ticks still raise the
                // property changes below without decoding the image again.
                if (chargeId != _shownChargeId)
                {
                    _shownChargeId = chargeId;
                    string rawData = _session.RawData;
                    // With no charge id the image is cleared, and QrDisplayChanged then passes
                    // null, which means the QR was withdrawn.
                    _qrImage = string.IsNullOrEmpty(chargeId) ? null : MakeQrImage(rawData, _session.QrImageBase64);
                    RaisePropertyChanged(nameof(QrImage));
                    QrDisplayChanged?.Invoke(rawData, _qrImage, _chargedAmount);
                }
                RaisePropertyChanged(nameof(State));
                RaisePropertyChanged(nameof(HasLiveCharge));
                RaisePropertyChanged(nameof(SecondsRemaining));
                RaisePropertyChanged(nameof(TimerText));
                RaisePropertyChanged(nameof(StatusText));
                RaisePropertyChanged(nameof(VerifiedMerchantId));
            });
        }

        private void OnSessionPaid(string chargeId)
        {
            // The amount is read before the switch to the UI thread, so the posted call reports
            // this value even if _chargedAmount changes before it runs.
            double amount = _chargedAmount;
            OnUiThread(() => Paid?.Invoke(chargeId, amount));
        }

        private static BitmapImage MakeQrImage(string rawData, string imageBase64)
        {
            // rawData takes precedence, and the server's base64 image is used only when rawData is
            // blank. A string that is not valid base64 throws FormatException.
            if (!string.IsNullOrWhiteSpace(rawData))
            {
                return Utility.Instance.GenerateQRcodeURL(rawData);
            }
            if (string.IsNullOrWhiteSpace(imageBase64)) return null;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the MemoryStream is not needed
            // afterwards. Freeze makes the image usable from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(Convert.FromBase64String(imageBase64));
            image.EndInit();
            image.Freeze();
            return image;
        }

        private static void OnUiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no Application, or when already on the UI thread, the action runs inline.
            // Otherwise BeginInvoke posts it without blocking the calling thread.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }
            dispatcher.BeginInvoke(action);
        }

        public void Dispose()
        {
            // The handlers are detached before the session is disposed, so no late event reaches
            // this view model.
            _session.Changed -= OnSessionChanged;
            _session.Paid -= OnSessionPaid;
            _session.Dispose();
        }
    }
}
