/*
 * Drives a Prism dialog that links the app to a device on the local network, found either from a
 * typed IP address or by a Zeroconf search. Picking a discovered service copies its address into
 * IpAddress. The connect command then fetches info from that host on port 3000, and a non-empty
 * mqtt_qrcode saves the address and closes the dialog with OK, passing the code as "MQTTQRCode".
 * Two event aggregator events are subscribed in the constructor and unsubscribed in
 * OnDialogClosed: one shows toast messages, the other closes the dialog with OK. Opening the
 * dialog loads shop settings, restores the last saved address and renders a QR code image.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Zeroconf;

namespace solbeto.ViewModels
{
    public class SOLVENORhowViewModel : BindableBase, IDialogAware
    {
        #region Fields
        private string _title = "";
        /// <summary>
        /// Starts true so the discovery content is visible before any search.
        /// OnConnectSolveNorhowIPList hides it while a search runs.
        /// </summary>
        private bool _isDiscoveringContent = true;
        private const string OBLAREX_SHOW_DIALOG_HOST = "SOLVENORhowDialogHost";
        private readonly RealmManager _realmManager;
        private readonly IShopsRepository _repository;
        private readonly IEventAggregator _ea;
        private bool _isLoading;
        private bool _isShowListView;
        private bool _isSearchingSevice;
        private bool _isDiscoveringProgressBar;
        private ServiceInfo _selectedIPAddress;
        /// <summary>
        /// Starts as an empty collection so the list binding has a value before the first search;
        /// each search replaces the collection rather than clearing it.
        /// </summary>
        private ObservableCollection<ServiceInfo> _discoveredServices = new ObservableCollection<ServiceInfo>();
        private BitmapImage _QRCodeImage;
        private string _qrCodeText;
        private string _ipAddress;
        private Shop _shopSetting;
        /// <summary>
        /// Toasts appear at the main window's bottom-right corner, 10 pixels in from each edge,
        /// last 3 seconds each, and at most 5 show at once. Because this runs as a field
        /// initialiser, Application.Current and its MainWindow are read when the view model is
        /// constructed.
        /// </summary>
        SafeNotifier notifier = new SafeNotifier(cfg =>
            {
                cfg.PositionProvider = new SafeWindowPositionProvider(
                    parentWindow: Application.Current.MainWindow,
                    corner: ToastNotifications.Position.Corner.BottomRight,
                    offsetX: 10,
                    offsetY: 10);

                cfg.LifetimeSupervisor = new ToastNotifications.Lifetime.TimeAndCountBasedLifetimeSupervisor(
                    notificationLifetime: TimeSpan.FromSeconds(3),
                    maximumNotificationCount: ToastNotifications.Lifetime.MaximumNotificationCount.FromCount(5)
                );
                cfg.Dispatcher = Application.Current.Dispatcher;
            }
        );

        #region Event
        private SOLVENORhowTypedToastMessageSentEvent _solveNorhowToastMessageSentEvent;
        private SubscriptionToken _solveNorhowToastMessageToken;

        private SOLVENORhowTestLinkPongActivitySentEvent _solveNorhowTestLinkPongActivitySentEvent;
        private SubscriptionToken _solveNorhowTestLinkPongActivityToken;
        #endregion
        #endregion

        #region Commands
        private DelegateCommand _connectSolveNorhowCommand;
        public DelegateCommand ConnectSolveNorhowCommand => _connectSolveNorhowCommand ?? (_connectSolveNorhowCommand = new DelegateCommand(OnConnectSolveNorhow));

        private DelegateCommand _connectSolveNorhowIPListCommand;
        public DelegateCommand ConnectSolveNorhowIPListCommand => _connectSolveNorhowIPListCommand ?? (_connectSolveNorhowIPListCommand = new DelegateCommand(OnConnectSolveNorhowIPList));

        private DelegateCommand<string> _copyTextCommand;
        public DelegateCommand<string> CopyTextCommand => _copyTextCommand ?? (_copyTextCommand = new DelegateCommand<string>(OnCopyText));
        #endregion

        #region Constructors
        public SOLVENORhowViewModel(
            IEventAggregator ea,
            IShopsRepository repository
        )
        {
            _realmManager = new RealmManager();
            _repository = repository;
            _ea = ea;

            // The tokens are kept so OnDialogClosed can unsubscribe exactly these handlers;
            // without that, this instance could keep reacting to events after its dialog closed.
            _solveNorhowToastMessageSentEvent = _ea.GetEvent<SOLVENORhowTypedToastMessageSentEvent>();
            _solveNorhowToastMessageToken = _solveNorhowToastMessageSentEvent.Subscribe(OnSOLVENORhowToastMessage);

            _solveNorhowTestLinkPongActivitySentEvent = _ea.GetEvent<SOLVENORhowTestLinkPongActivitySentEvent>();
            _solveNorhowTestLinkPongActivityToken = _solveNorhowTestLinkPongActivitySentEvent.Subscribe(OnSOLVENORhowTestLinkPongActivity);
        }
        #endregion

        #region Properties
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }
        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        public bool IsShowListView
        {
            get => _isShowListView;
            set => SetProperty(ref _isShowListView, value);
        }
        public bool IsSearchingSevice
        {
            get => _isSearchingSevice;
            set => SetProperty(ref _isSearchingSevice, value);
        }
        public bool IsDiscoveringContent
        {
            get => _isDiscoveringContent;
            set => SetProperty(ref _isDiscoveringContent, value);
        }
        public bool IsDiscoveringProgressBar
        {
            get => _isDiscoveringProgressBar;
            set => SetProperty(ref _isDiscoveringProgressBar, value);
        }
        public ServiceInfo SelectedIPAddress
        {
            get => _selectedIPAddress;
            set
            {
                // A null selection leaves IpAddress unchanged, so a typed or restored address is
                // kept.
                SetProperty(ref _selectedIPAddress, value);
                if (value != null)
                {
                    IpAddress = value.IPAddress;
                }
            }
        }
        public ObservableCollection<ServiceInfo> DiscoveredServices
        {
            get => _discoveredServices;
            set => SetProperty(ref _discoveredServices, value);
        }
        public BitmapImage QRCodeImage
        {
            get => _QRCodeImage;
            set => SetProperty(ref _QRCodeImage, value);
        }
        public string QRCodeText
        {
            get => _qrCodeText;
            set => SetProperty(ref _qrCodeText, value);
        }
        public string IpAddress
        {
            get => _ipAddress;
            set => SetProperty(ref _ipAddress, value);
        }
        public Shop ShopSetting
        {
            get => _shopSetting;
            set => SetProperty(ref _shopSetting, value);
        }
        #endregion

        #region Methods
        private void OnSOLVENORhowTestLinkPongActivity()
        {
            // Closing and toasting run on the UI thread through the dispatcher, so the handler
            // works from whatever thread publishes the event. Unlike the connect path, this OK
            // result carries no parameters.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dialogResult = new DialogParameters();
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogResult));
                notifier.ShowSuccess("Connected successfully");
            });
        }

        private void OnSOLVENORhowToastMessage(ToastMessage toast)
        {
            // Every message from this event is shown in the success style, whatever its content.
            Application.Current.Dispatcher.Invoke(() =>
            {
                notifier.ShowSuccess(toast.Message);
            });
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }
        private void ShowAlertMessage(string message, string title)
        {
            // Alerts target the dialog host identified by OBLAREX_SHOW_DIALOG_HOST.
            Helper.Utility.Instance.ShowAlertDialogAsync(title, message, "", OBLAREX_SHOW_DIALOG_HOST);
        }

        /// <summary>
        /// Being async void, this method catches every exception itself; any failure, including a
        /// failed request, clears the loading flag and shows the exception message as an alert.
        /// </summary>
        private async void OnConnectSolveNorhow()
        {
            try
            {
                // Checked before ShowLoading, so an empty or whitespace address never turns the
                // loading flag on.
                if (string.IsNullOrWhiteSpace(IpAddress))
                {
                    ShowAlertMessage("ระบุ IP Address", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }
                ShowLoading();
                var solveNorhowJSONString = await _repository.LoadSolveNorhowInfoAsync($"http://{IpAddress}:3000");
                HideLoading();
                if (!string.IsNullOrWhiteSpace(solveNorhowJSONString.mqtt_qrcode))
                {
                    // Saved only after a non-empty mqtt_qrcode, so OnDialogOpened restores only an
                    // address that answered with a code.
                    Properties.Settings.Default.IpAddressPPShowInfo = IpAddress;
                    Properties.Settings.Default.Save();
                    var dialogResult = new DialogParameters();
                    // The caller receives the code under the "MQTTQRCode" key together with
                    // ButtonResult.OK.
                    dialogResult.Add("MQTTQRCode", solveNorhowJSONString.mqtt_qrcode);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, dialogResult));
                }
                else
                {
                    ShowAlertMessage("ไม่สามารถเชื่อมต่อ Customer Display ได้", "DialogConfirmErrorCommonTitle".Translate());
                }
            }
            catch (Exception ex)
            {
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        private async void OnConnectSolveNorhowIPList()
        {
            try
            {
                // These three flags switch the view into searching mode; the success path and the
                // catch block both set them back to the same values, so the view leaves searching
                // mode either way.
                IsDiscoveringProgressBar = true;
                IsDiscoveringContent = false;
                IsSearchingSevice = true;
                // All domains are browsed first. Only keys containing "_oblarex-ios" or
                // "_oblarex-android" are resolved, so other services on the network are ignored.
                var domains = await ZeroconfResolver.BrowseDomainsAsync();
                var responses = await ZeroconfResolver.ResolveAsync(domains.Where(item => item.Key.Contains("_oblarex-ios") || item.Key.Contains("_oblarex-android")).Select(item => item.Key));
                // Each response becomes a ServiceInfo holding its display name and IPAddress, the
                // address that SelectedIPAddress later copies into IpAddress.
                var services = responses.Select(item => new ServiceInfo
                {
                    ServiceName = item.DisplayName,
                    IPAddress = item.IPAddress
                }).ToList();
                // An empty result hides the list view instead of showing an empty list.
                IsShowListView = services.Any();
                DiscoveredServices = new ObservableCollection<ServiceInfo>(services);
                IsDiscoveringProgressBar = false;
                IsDiscoveringContent = true;
                IsSearchingSevice = false;
            }
            catch (Exception ex)
            {
                // Discovery errors go to a MessageBox, not to the dialog-host alert used by the
                // connect path; the catch also hides the list view and leaves DiscoveredServices
                // as it was.
                MessageBox.Show($"Error discovering services: {ex.Message}");
                IsDiscoveringProgressBar = false;
                IsDiscoveringContent = true;
                IsSearchingSevice = false;
                IsShowListView = false;
            }
        }

        private void OnCopyText(string text)
        {
            try
            {
                // Clipboard.SetText throws on a null argument and can fail while another process
                // holds the clipboard; the empty catch drops such errors, and the toast is then
                // not shown.
                Clipboard.SetText(text);
                notifier.ShowSuccess("คัดลอกข้อความแล้ว");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Renders a 150 by 150 QR code with no human-readable text and exposes it as QRCodeImage;
        /// any failure is swallowed and the previous image stays.
        /// </summary>
        private void GenerateQRcode(string code)
        {
            try
            {
                Image image = null;
                var converted = new BitmapImage();
                using (var memory = new MemoryStream())
                {
                    var barcodeWriter = new ZXing.BarcodeWriter
                    {
                        Format = ZXing.BarcodeFormat.QR_CODE,
                        Options =
                        {
                            Height = 150,
                            Width = 150,
                            PureBarcode = true,
                        }
                    };
                    image = barcodeWriter.Write(code);
                    image.Save(memory, ImageFormat.Jpeg);
                    // The stream is rewound after saving, so the BitmapImage decodes from the
                    // start of the JPEG data.
                    memory.Position = 0;
                    converted.BeginInit();
                    converted.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    // OnLoad makes EndInit read the whole stream, so the image stays usable after
                    // the using block disposes the memory stream.
                    converted.CacheOption = BitmapCacheOption.OnLoad;
                    converted.UriSource = null;
                    converted.StreamSource = memory;
                    converted.EndInit();
                    QRCodeImage = converted;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region Dialog
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            // After these two calls, toast and pong events no longer reach this instance.
            _solveNorhowToastMessageSentEvent.Unsubscribe(_solveNorhowToastMessageToken);
            _solveNorhowTestLinkPongActivitySentEvent.Unsubscribe(_solveNorhowTestLinkPongActivityToken);
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            try
            {
                // These steps run in order inside one try: shop settings, QR text, saved address,
                // then QR image. An exception in an earlier step shows a MessageBox and skips the
                // rest.
                ShopSetting = _realmManager.GetShopSetting();
                string solveNorhowUrl = Utility.Instance.SOLVENORhowBasedTopic;
                QRCodeText = solveNorhowUrl;
                // A blank saved address leaves IpAddress at its current value instead of
                // overwriting it.
                if(!string.IsNullOrWhiteSpace(Properties.Settings.Default.IpAddressPPShowInfo))
                {
                    IpAddress = Properties.Settings.Default.IpAddressPPShowInfo;
                }
                // The topic string set as QRCodeText is the one encoded in the image, so the text
                // and the QR code match.
                GenerateQRcode(solveNorhowUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        #endregion
    }
}
