/*
 * Drives a customer-facing second-screen dialog that mirrors the cashier's current order, payment
 * QR codes and digital-scale readings, and loops local videos and images as a banner. Updates for
 * the order, branch, scale and settings arrive through Prism event-aggregator subscriptions made
 * in the constructor. Each handler copies the data into bindable properties, and the order and
 * branch handlers then call UpdateLayoutView, which works out which sections, banners and QR areas
 * are visible from the shop setting, screen size and order. Two DispatcherTimers share state with
 * these handlers: one moves the image slideshow on every 5 seconds, the other counts down a QR
 * code's remaining seconds. OnDialogOpened loads the settings and media paths that layout depends
 * on, and OnDialogClosed unsubscribes and stops the countdown.
 */
using Prism.Commands;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Prism.Events;
using solbeto.Model;
using solbeto.Events;
using solbeto.Helper;
using solbeto.Extensions;
using Prism.Services.Dialogs;
using System.Collections.ObjectModel;
using System.Windows.Data;
using solbeto.Converter;
using System.Windows.Media.Imaging;
using Microsoft.AppCenter.Analytics;
using Serilog;
using Serilog.Exceptions;
using System.IO;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implements IDialogAware, so Prism's dialog service calls OnDialogOpened when it shows the
    /// dialog and OnDialogClosed when it closes it.
    /// </summary>
    public class CustomerDisplayFullViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _ea;
        Serilog.Core.Logger _log;
        Serilog.Core.Logger _logError;
        public CustomerDisplayFullViewModel(IEventAggregator ea)
        {
            _ea = ea;

            // Both log files go to a Logs folder under the user's LocalApplicationData; the path
            // is joined with a backslash, so it assumes Windows separators.
            var localAppPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\" + "OBLAREX" + "\\Logs";
            
            // Plain-text log that starts a new file each day and also when a file reaches 1 GB;
            // only the newest 14 files are kept.
            _log = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(localAppPath, "log.txt"),
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        fileSizeLimitBytes: 1073741824,//1GB
                        outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        retainedFileCountLimit: 14)
            .CreateLogger();

            // Error log writes each event as JSON with the rendered message, separates events with
            // blank lines, and expands exception details into properties; only 7 files are kept.
            _logError = new LoggerConfiguration()
                .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder().WithDefaultDestructurers())
                .WriteTo.File(new Serilog.Formatting.Json.JsonFormatter("\n\n", true, null),
                 Path.Combine(localAppPath, "error.txt"),
                             rollingInterval: RollingInterval.Day,
                             rollOnFileSizeLimit: true,
                             fileSizeLimitBytes: 1073741824,//1GB
                             retainedFileCountLimit: 7)
            .CreateLogger();

            // Collections are created before the subscriptions below, so handlers and
            // UpdateLayoutView can read their Count without null checks.
            OrderProductList = new ObservableCollection<Product>();
            VideoPaths = new List<string>();
            ImagePaths = new List<string>();

            // The image timer is created disabled; PlayImage switches it on and off, and each tick
            // shows the next image.
            timerImageChange = new DispatcherTimer();
            timerImageChange.Interval = new TimeSpan(0, 0, 5);
            timerImageChange.Tick += timerImageChange_Tick;

            DigitalScaleInfo = new DigitalScaleInfo();

            // Looks for the monitor whose device name matches the configured customer display. If
            // none matches, WidthLeftSection stays 0; a working area 1920 wide gives 960.
            var screen = WpfScreenHelper.Screen.AllScreens.Where(s => s.DeviceName.Equals(Properties.Settings.Default.CustomerDisplayName)).FirstOrDefault();
            if (screen != null) {
                WidthLeftSection = (int) screen.WpfWorkingArea.Width/2;
            }

            // Order and branch events use Prism's default publisher-thread delivery, while scale
            // readings are marshalled onto the UI thread. The tokens are kept so OnDialogClosed
            // can unsubscribe each one.
            CurrentOrderSubscribe = _ea.GetEvent<CurrentOrderSentEvent>().Subscribe(CurrentOrderReceived);
            ChangeBranchSubscribe = _ea.GetEvent<ChangeBranchSentEvent>().Subscribe(ChangeBranchReceived);
            DigitalScaleSubscribe = _ea.GetEvent<DigitalScaleSendEvent>().Subscribe(DigitalScaleReceived, ThreadOption.UIThread);
            CustomerDisplaySettingsSubscribe = _ea.GetEvent<CustomerDisplaySettingsSentEvent>().Subscribe(() => {
                CheckShowCustomerDisplayLCD();
            });

            // Start and StopQRCodeKbankTimeout both use timerQRCodeKbank, so it has to exist
            // before the first order event arrives.
            DispatcherTimerQRCodeKbank();
        }

        public DigitalScaleInfo DigitalScaleInfo{
            get => _digitalScaleInfo;
            set => SetProperty(ref _digitalScaleInfo, value);
        }

        /// <summary>
        /// Replaces the whole info object; bindings refresh through DigitalScaleInfo's change
        /// notification.
        /// </summary>
        void DigitalScaleReceived(DigitalScaleInfo info) {
            DigitalScaleInfo = info;
        }

        string _title = "";
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        string _shopName;
        public string ShopName
        {
            get => _shopName;
            set => SetProperty(ref _shopName, value);
        }
        
        /// <summary>
        /// Starts with a non-null value because UpdateLayoutView calls Status.Equals before any
        /// order may have arrived.
        /// </summary>
        string _status = "inactive";
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        double _paid;
        public double Paid
        {
            get => _paid;
            set => SetProperty(ref _paid, value);
        }

        double _change;
        public double Change
        { 
            get => _change;
            set => SetProperty(ref _change, value);
        }

        double _total;
        public double Total
        {
            get => _total;
            set => SetProperty(ref _total, value);
        }

        double _discount;
        public double Discount
        {
            get => _discount;
            set => SetProperty(ref _discount, value);
        }

        double _grandTotal;
        public double GrandTotal
        {
            get => _grandTotal;
            set => SetProperty(ref _grandTotal, value);
        }

        double _tax;
        public double Tax
        {
            get => _tax;
            set => SetProperty(ref _tax, value);
        }

        double _vatPercentDisplay;
        public double VatPercentDisplay
        {
            get => _vatPercentDisplay;
            set => SetProperty(ref _vatPercentDisplay, value);
        }

        double _roundingAmount;
        public double RoundingAmount {
            get => _roundingAmount;
            set => SetProperty(ref _roundingAmount, value);
        }

        /// <summary>
        /// Amount actually shown for rounding; CurrentOrderReceived fills it with the VAT-exclusive
        /// rounding when that is non-zero, otherwise with RoundingAmount.
        /// </summary>
        double _roundingAmountDisplay;
        public double RoundingAmountDisplay
        {
            get => _roundingAmountDisplay;
            set => SetProperty(ref _roundingAmountDisplay, value);
        }

        MerchantFeeData _merchantFee;
        public MerchantFeeData MerchantFee {
            get => _merchantFee;
            set => SetProperty(ref _merchantFee, value);
        }

        double _merchantFeeAmount;
        /// <summary>
        /// Fee amount shown to the customer; CurrentOrderReceived picks the VAT-exclusive total
        /// when it is non-zero, otherwise the VAT-inclusive one.
        /// </summary>
        public double MerchantFeeAmount
        {
            get => _merchantFeeAmount;
            set => SetProperty(ref _merchantFeeAmount, value);
        }

        double _serviceChargePercent;
        public double ServiceChargePercent
        {
            get => _serviceChargePercent;
            set => SetProperty(ref _serviceChargePercent, value);
        }

        double _serviceChargeTotal;
        public double ServiceChargeTotal
        {
            get => _serviceChargeTotal;
            set => SetProperty(ref _serviceChargeTotal, value);
        }

        int _widthLeftSection;
        /// <summary>
        /// Half of the customer screen's working width, set in the constructor and again in
        /// UpdateLayoutView.
        /// </summary>
        public int WidthLeftSection
        {
            get => _widthLeftSection;
            set => SetProperty(ref _widthLeftSection, value);
        }

        bool _isShowBanner;
        public bool isShowBanner {
            get => _isShowBanner;
            set => SetProperty(ref _isShowBanner, value);
        }

        bool _isDisplaySmallSize;
        public bool isDisplaySmallSize {
            get => _isDisplaySmallSize;
            set => SetProperty(ref _isDisplaySmallSize, value);
        }

        bool _isShowQRCode;
        /// <summary>
        /// Computed in UpdateLayoutView; when true the banner is hidden.
        /// </summary>
        public bool isShowQRCode
        {
            get => _isShowQRCode;
            set => SetProperty(ref _isShowQRCode, value);
        }

        string _qrCode;
        public string QRCode
        {
            get => _qrCode;
            set => SetProperty(ref _qrCode, value);
        }

        /// <summary>
        /// Slideshow timer with a 5-second interval; only PlayImage enables or disables it.
        /// </summary>
        DispatcherTimer timerImageChange;
        MediaElement _videoMediaElement;
        public MediaElement VideoMediaElement
        {
            get => _videoMediaElement;
            set
            {
                SetProperty(ref _videoMediaElement, value);
            }
        }

        Member _buyer;
        public Member Buyer
        {
            get => _buyer;
            set
            {
                SetProperty(ref _buyer, value);
            }
        }

        Product _currentOrderLine;
        public Product CurrentOrderLine
        {
            get => _currentOrderLine;
            set
            {
                SetProperty(ref _currentOrderLine, value);
            }
        }

        BitmapImage _promptpayQRCode;
        public BitmapImage PromptpayQRCode
        {
            get => _promptpayQRCode;
            set
            {
                SetProperty(ref _promptpayQRCode, value);
            }
        }

        string _qrcodeType;
        public string QRCodeType
        {
            get => _qrcodeType;
            set
            {
                SetProperty(ref _qrcodeType, value);
            }
        }

        string _merchantAccountName;
        public string MerchantAccountName
        {
            get => _merchantAccountName;
            set
            {
                SetProperty(ref _merchantAccountName, value);
            }
        }

        OnlinePayment _selectedOnlinePayment;
        public OnlinePayment SelectedOnlinePayment
        {
            get => _selectedOnlinePayment;
            set
            {
                SetProperty(ref _selectedOnlinePayment, value);
            }
        }

        BankAccount _selectedBankAccount;
        public BankAccount SelectedBankAccount
        {
            get => _selectedBankAccount;
            set
            {
                SetProperty(ref _selectedBankAccount, value);
            }
        }

        BitmapImage _qrCodeImageURL;
        public BitmapImage QrCodeImageURL
        {
            get => _qrCodeImageURL;
            set
            {
                SetProperty(ref _qrCodeImageURL, value);
            }
        }

        CurrentOrder _currentOrderData;
        public CurrentOrder CurrentOrderData
        {
            get => _currentOrderData;
            set
            {
                SetProperty(ref _currentOrderData, value);
            }
        }
        ListCollectionView _orderLineListCollectionView;
        public ListCollectionView OrderLineListCollectionView {
            get => _orderLineListCollectionView;
            set
            {
                SetProperty(ref _orderLineListCollectionView, value);
            }
        }
        ObservableCollection<Model.Product> _orderProductList;
        public ObservableCollection<Model.Product> OrderProductList {
            get => _orderProductList;
            set
            {
                SetProperty(ref _orderProductList, value);
            }
        }


        /// <summary>
        /// Position of the current video when there are several. PlayVideo advances it before
        /// reading, so starting from 0 the first video played is the second path.
        /// </summary>
        int index;
        /// <summary>
        /// Number of videos that have ended since playback last switched; OnMediaEnded compares it
        /// with VideoPaths.Count.
        /// </summary>
        int videoCounter;
        /// <summary>
        /// Position of the next image to show; reaching ImagePaths.Count ends one image cycle.
        /// </summary>
        int imageCounter;

        string _videoFile;
        public string VideoFile
        {
            get => _videoFile;
            set
            {
                SetProperty(ref _videoFile, value);
            }
        }

        string _imageFile;
        public string ImageFile
        {
            get => _imageFile;
            set
            {
                SetProperty(ref _imageFile, value);
            }
        }
        List<string> _filePaths;
        public List<string> VideoPaths
        {
            get => _filePaths;
            set
            {
                SetProperty(ref _filePaths, value);
            }
        }

        List<string> _imagePaths;
        public List<string> ImagePaths
        {
            get => _imagePaths;
            set
            {
                SetProperty(ref _imagePaths, value);
            }
        }

        bool _isPlayVideo;
        public bool isPlayVideo
        {
            get => _isPlayVideo;
            set
            {
                SetProperty(ref _isPlayVideo, value);
            }
        }

        bool _isPlayImage;
        public bool isPlayImage
        {
            get => _isPlayImage;
            set
            {
                SetProperty(ref _isPlayImage, value);
            }
        }

        bool _isPathVideoLocal;
        public bool isPathVideoLocal
        {
            get => _isPathVideoLocal;
            set
            {
                SetProperty(ref _isPathVideoLocal, value);
            }
        }

        FontScale _selectedFontScale;
        public FontScale SelectedFontScale
        {
            get => _selectedFontScale;
            set
            {
                SetProperty(ref _selectedFontScale, value);
            }
        }

        double _adsWidth;
        public double AdsWidth
        {
            get => _adsWidth;
            set
            {
                SetProperty(ref _adsWidth, value);
            }
        }

        double _qrImageHeight;
        public double QRImageHeight
        {
            get => _qrImageHeight;
            set
            {
                SetProperty(ref _qrImageHeight, value);
            }
        }

        bool _isHideLeftSection;
        public bool isHideLeftSection
        {
            get => _isHideLeftSection;
            set
            {
                SetProperty(ref _isHideLeftSection, value);
            }
        }

        Shop _shopSetting;
        public Shop ShopSetting
        {
            get => _shopSetting;
            set
            {
                SetProperty(ref _shopSetting, value);
            }
        }

        bool _isTaxExclusive;
        public bool isTaxExclusive
        {
            get => _isTaxExclusive;
            set
            {
                SetProperty(ref _isTaxExclusive, value);
            }
        }

        SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get => _solveNorettings;
            set
            {
                SetProperty(ref _solveNorettings, value);
            }
        }
		

        /// <summary>
        /// Commands are created on first access and cached, so every binding gets the same
        /// instance.
        /// </summary>
        DelegateCommand _mediaFailedCommand;
        public DelegateCommand MediaFailedCommand =>
            _mediaFailedCommand ?? (_mediaFailedCommand = new DelegateCommand(OnMediaFailed));

		DelegateCommand _mediaEndedCommand;
        public DelegateCommand MediaEndedCommand =>
            _mediaEndedCommand ?? (_mediaEndedCommand = new DelegateCommand(OnMediaEnded));

        DelegateCommand _imageFailedCommand;
        public DelegateCommand ImageFailedCommand =>
            _imageFailedCommand ?? (_imageFailedCommand = new DelegateCommand(OnImageFailed));

        private void OnImageFailed()
        {
        }
		
		/// <summary>
		/// Tokens returned by Subscribe in the constructor; OnDialogClosed needs them to
		/// unsubscribe.
		/// </summary>
		public SubscriptionToken CurrentOrderSubscribe { get; set; }
        public SubscriptionToken ChangeBranchSubscribe { get; set; }
        public SubscriptionToken DigitalScaleSubscribe { get; set; }
        public SubscriptionToken CustomerDisplaySettingsSubscribe { get; set; } 
        
        DigitalScaleInfo _digitalScaleInfo;

        public int DigitalScaleWindowLeft
        {
            get => _digitalScaleWindowLeft;
            set
            {
                SetProperty(ref _digitalScaleWindowLeft, value);
            }
        }
		
        public int DigitalScaleWindowTop
        {
            get => _digitalScaleWindowTop;
            set
            {
                SetProperty(ref _digitalScaleWindowTop, value);
            }
        }

        /// <summary>
        /// One-second countdown timer for the payment QR code.
        /// </summary>
        DispatcherTimer timerQRCodeKbank;
        /// <summary>
        /// Seconds left before the QR code is shown as expired; it can start negative when the code
        /// is already old.
        /// </summary>
        public int remainingQRCodeKbankTimeout { get; set; }
        bool _isLoadingQRCodeKbank;
        public bool isLoadingQRCodeKbank
        {
            get => _isLoadingQRCodeKbank;
            set
            {
                SetProperty(ref _isLoadingQRCodeKbank, value);
            }
        }

        bool _isQRCodeKbankExpire;
        public bool isQRCodeKbankExpire
        {
            get => _isQRCodeKbankExpire;
            set
            {
                SetProperty(ref _isQRCodeKbankExpire, value);
            }
        }

        string _qrCodeKbankTimer;
        public string QRCodeKbankTimer
        {
            get => _qrCodeKbankTimer;
            set
            {
                SetProperty(ref _qrCodeKbankTimer, value);
            }
        }

        double _lastStock;

        /// <summary>
        /// Ticks once a second at Background priority on the dispatcher of the thread running the
        /// constructor. It is disabled at creation, so it only runs after StartQRCodeKbankTimeout.
        /// </summary>
        private void DispatcherTimerQRCodeKbank()
        {
            timerQRCodeKbank = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, QRCodeKbank_Tick, Dispatcher.CurrentDispatcher);
            timerQRCodeKbank.IsEnabled = false;
        }

        /// <summary>
        /// Each tick removes one second and formats the rest as mm:ss, for example 125 becomes 124
        /// and shows "02:04". Once the count reaches 0 the display stays at "00:00", and the next
        /// tick stops the timer and marks the code expired.
        /// </summary>
        private void QRCodeKbank_Tick(object sender, EventArgs e)
        {
            if (remainingQRCodeKbankTimeout > 0)
            {
                remainingQRCodeKbankTimeout--;
                var minuteStr = String.Format("{0}", remainingQRCodeKbankTimeout / 60).PadLeft(2, '0');
                var secondStr = String.Format("{0}", remainingQRCodeKbankTimeout % 60).PadLeft(2, '0');
                QRCodeKbankTimer = minuteStr + ":" + secondStr;
            }
            else
            {
                StopQRCodeKbankTimeout();
            }
        }

        /// <summary>
        /// Runs on each settings event to reload the settings and resize the ads and QR areas. Any
        /// exception is shown in an alert dialog on RootDialogHost.
        /// </summary>
        private void CheckShowCustomerDisplayLCD(bool isInitial = false) {
            try
            {
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                // SetProperty raises nothing when the singleton hands back the same instance, so
                // the change is raised by hand to make bindings reread its members.
                RaisePropertyChanged("SolveNorettings");
                // With the left section hidden and a full-size scale of 500, AdsWidth is 500 and
                // QRImageHeight 400. A full-size scale of 0 falls back to
                // ImageSizeScaleCustomerDisplay.
                AdsWidth = isHideLeftSection && SolveNorettings.FullImageSizeScaleCustomerDisplay != 0 ? SolveNorettings.FullImageSizeScaleCustomerDisplay : SolveNorettings.ImageSizeScaleCustomerDisplay;
                QRImageHeight = AdsWidth - 100;
            }
            catch (Exception ex)
            {
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
            }
        }

        /// <summary>
        /// Scans the configured folder only when the local-media flag is on and the folder name is
        /// not blank; otherwise both lists keep whatever they held.
        /// </summary>
        private void InitialFilePaths()
        {
            try
            {
                string folderPath = SolveNorettings.VideoFolderName;
                isPathVideoLocal = SolveNorettings.isPathVideoLocal;
                if (isPathVideoLocal && !String.IsNullOrWhiteSpace(folderPath))
                {
                    // Only top-level .mp4 files are taken as videos. The image filter uses
                    // case-sensitive EndsWith, so a name such as "a.JPG" is not listed.
                    VideoPaths = Directory.GetFiles(folderPath, "*.mp4", SearchOption.TopDirectoryOnly).ToList();
                    ImagePaths = (from f in new DirectoryInfo(folderPath).GetFiles()
                                  where (
                                    f.Name.EndsWith(".jpg") ||
                                    f.Name.EndsWith(".jpeg") ||
                                    f.Name.EndsWith(".png")
                                    )
                                  select f.FullName).ToList();
                    // Videos come first; this call starts images only when the folder has no .mp4
                    // files.
                    if (VideoPaths.Count > 0)
                    {
                        PlayVideo();
                    }
                    else if (ImagePaths.Count > 0)
                    {
                        PlayImage();
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing or unreadable folder makes the Directory calls throw, and the message
                // ends up in an alert dialog.
                Helper.Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
            }
        }

        /// <summary>
        /// Rescans the folder and restarts playback from the new listing; index and the counters
        /// are not reset.
        /// </summary>
        void OnMediaFailed()
        {
            InitialFilePaths();
        }

        /// <summary>
        /// With 2 videos and 3 images, the first end makes videoCounter 1 and the next video plays.
        /// The second end makes it 2, equal to Count, so it resets to 0 and images take over. With
        /// no images the videos loop.
        /// </summary>
        void OnMediaEnded()
        {
            videoCounter++;
            if(videoCounter == VideoPaths.Count)
            {
                videoCounter = 0;
                if (ImagePaths.Count > 0)
                {
                    PlayImage();
                }
                else
                {
                    PlayVideo();
                }
            }
            else
            {
                PlayVideo();
            }            
        }

        /// <summary>
        /// Does nothing when there are no videos.
        /// </summary>
        private void PlayVideo()
        {
            if (VideoPaths.Count > 0)
            {
                isPlayVideo = true;
                isPlayImage = false;
                // With a single video VideoFile gets the same path again and SetProperty raises no
                // change, so the element is rewound and played by hand. If VideoMediaElement is
                // not set, the video does not restart.
                if (VideoPaths.Count == 1)
                {
                    VideoFile = VideoPaths[0];
                    if (VideoMediaElement != null)
                    {
                        VideoMediaElement.LoadedBehavior = MediaState.Manual;
                        VideoMediaElement.Position = TimeSpan.Zero;
                        VideoMediaElement.Play();
                    }
                }
                else
                {
                    // With 3 paths and index 2, (2+1)%3 gives 0, wrapping back to the first video.
                    index = (index + 1) % VideoPaths.Count;
                    VideoFile = VideoPaths[index];
                }
            }
        }

        /// <summary>
        /// Called to start the slideshow, on every timer tick and when a video cycle ends.
        /// </summary>
        private void PlayImage()
        {
            // A counter of 0 means a new cycle is starting, so the timer is switched on here.
            if(imageCounter == 0)
            {
                timerImageChange.IsEnabled = true;
            }
            if (ImagePaths.Count > 0)
            {
                isPlayImage = true;
                isPlayVideo = false;
                // With 3 images, successive calls show images 0, 1 and 2 and leave the counter at
                // 3; the next tick lands here, stops the timer and resets the counter. With no
                // videos, the recursive call re-enables the timer at image 0; otherwise video
                // takes over and the timer stays off.
                if (imageCounter == ImagePaths.Count)
                {
                    timerImageChange.IsEnabled = false;
                    imageCounter = 0;
                    if(VideoPaths.Count == 0)
                    {
                        PlayImage();
                    }
                    else
                    {
                        PlayVideo();
                    }
                }
                else
                {
                    ImageFile = ImagePaths[imageCounter];
                    imageCounter++;
                }
            }
        }
		
        private void timerImageChange_Tick(object sender, EventArgs e)
        {
            PlayImage();
        }

        /// <summary>
        /// Copies the published order into the display properties. Any exception, including a null
        /// order or order dictionary, is logged to the error file with the serialized order, and
        /// properties already set keep their new values.
        /// </summary>
        private void CurrentOrderReceived(CurrentOrder currentOrder)
        {
            try
            {
                Total = currentOrder.total;
                Discount = currentOrder.discount;
                GrandTotal = currentOrder.grand_total;
                Tax = currentOrder.tax;
                VatPercentDisplay = currentOrder.tax_percent;

                RoundingAmount = currentOrder.rounding_amount;
                var RoundingAmountExcludeVAT = currentOrder.rounding_amount_exclude_vat;

                // The fee object is kept only when its value is positive; a null fee or a value of
                // zero or less clears it.
                MerchantFee = currentOrder.merchant_fee != null && currentOrder.merchant_fee.value > 0 ? currentOrder.merchant_fee : null;
                var MerchantFeeTotalIncludeVAT = currentOrder.merchant_fee_total;
                var MerchantFeeTotal = currentOrder.merchant_fee_total_exclude_vat;

                //for compatible with old version
                RoundingAmountDisplay = RoundingAmountExcludeVAT != 0 ? RoundingAmountExcludeVAT : RoundingAmount;
                // For example, a VAT-exclusive fee total of 0 and an inclusive total of 10.7 show
                // 10.7.
                MerchantFeeAmount = MerchantFeeTotal != 0 ? MerchantFeeTotal : MerchantFeeTotalIncludeVAT;

                ServiceChargePercent = currentOrder.service_charge_percent;
                ServiceChargeTotal = currentOrder.service_charge_total;

                Status = currentOrder.status;
                Paid = currentOrder.paid;
                Change = currentOrder.change;
                
                PromptpayQRCode = currentOrder.promptPayQRCodeImage;
                QRCodeType = currentOrder.qrcodeType;

                // The loading flag has to be set before the branch below reads it.
                isLoadingQRCodeKbank = currentOrder.isLoadingQRCodeKbank;

                MerchantAccountName = currentOrder.kbankAccountName;
                SelectedOnlinePayment = currentOrder.onlinePayment;
                SelectedBankAccount = currentOrder.bankAccount;
                Buyer = currentOrder.buyer;

                // The Kbank countdown starts only once loading has finished; the Beam countdown
                // ignores the loading flag; any other type stops the countdown and marks it
                // expired. A code created 100 s ago starts at 500 s, shown as "08:20". A code
                // older than 600 s gives a value of zero or less, so the first tick expires it.
                if (!String.IsNullOrWhiteSpace(QRCodeType) && QRCodeType.Equals("QRCodeKbank") && !isLoadingQRCodeKbank)
                {
                    var timespan = (int) (DateTime.Now - currentOrder.qrcodeCreateAt).TotalSeconds;
                    StartQRCodeKbankTimeout(600 - timespan);
                } 
                else if ("QRCodeBeam".Equals(QRCodeType))
                {
                    var timespan = (int)(DateTime.Now - currentOrder.qrcodeCreateAt).TotalSeconds;
                    StartQRCodeKbankTimeout(600 - timespan);
                } 
                else
                {
                    StopQRCodeKbankTimeout();
                }

                // The online-payment image name is turned into a path by the converter and loaded
                // as a bitmap; if the result is not a valid absolute URI, the Uri constructor
                // throws and the catch below logs it.
                if (currentOrder.onlinePayment != null && currentOrder.onlinePayment.qr_code_enabled &&
                    !String.IsNullOrWhiteSpace(currentOrder.onlinePayment.image))
                {
                    string filePath = new OnlinePaymentImagePathConverter().Convert(currentOrder.onlinePayment.image);
                    QrCodeImageURL = new BitmapImage(new Uri(filePath));
                } else {
                    QrCodeImageURL = null;
                }

                // Copies the dictionary values into an array in the collection's enumeration
                // order, then numbers them from 1 for display.
                var OrderedValues = getOrderedDictionary(currentOrder.order.Values, currentOrder.order.Count);
                List<Product> newProducts = new List<Product>();
                foreach (var (value, index) in OrderedValues.WithIndex())
                {
                    Product p = value;
                    p.index = index + 1;
                    newProducts.Add(p);
                }

                // Setting null first makes SetProperty raise a change even when the first line is
                // the same object as before. For an empty order, CurrentOrderLine and LastStock
                // keep their previous values.
                if (newProducts.Count > 0) {
                    CurrentOrderLine = null;
                    CurrentOrderLine = newProducts[0];
                    LastStock = newProducts[0].stock;
                }

                // A new collection and view are built on each update. UpdateLayoutView reads
                // OrderProductList.Count, so it has to run after the list is replaced.
                OrderProductList = new ObservableCollection<Model.Product>(newProducts);
                OrderLineListCollectionView = new ListCollectionView(OrderProductList);
                UpdateLayoutView();
                RaisePropertyChanged("OrderLineListCollectionView");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message + " Data: " + JsonConvert.SerializeObject(currentOrder));
            }
        }

        private int _digitalScaleWindowLeft;
        private int _digitalScaleWindowTop;

        /// <summary>
        /// Recomputes visibility and sizes, but does nothing until ShopSetting has been set by a
        /// dialog parameter or a branch event.
        /// </summary>
        private void UpdateLayoutView()
        {
            if (ShopSetting == null)
			{
                return; // Return when no ShopSetting
			}
			
            var adsBannerImage = ShopSetting.customer_display_banner_images;
            bool isShowAdsBanner = ShopSetting.enable_customer_display_banner && adsBannerImage != null && adsBannerImage.Count > 0;
            bool isHasLocalMediaFiles = VideoPaths.Count > 0 || ImagePaths.Count > 0;

            
            isDisplaySmallSize = false;
            // A 1920x1080 working area is not small, and gives WidthLeftSection 960 and the scale
            // window at 760, 384. A working area 600 high or less counts as small.
            var screen = WpfScreenHelper.Screen.AllScreens.Where(s => s.DeviceName.Equals(Properties.Settings.Default.CustomerDisplayName)).FirstOrDefault();
            if (screen != null) {
                isDisplaySmallSize = screen.WpfWorkingArea.Height <= 600;
                WidthLeftSection = (int) screen.WpfWorkingArea.Width/2;
                DigitalScaleWindowLeft = (int)(screen.WpfWorkingArea.Width/2) - 200;
                DigitalScaleWindowTop = (int)(screen.WpfWorkingArea.Height / 2) - 156;
            }

            bool isShowBankQRCode = SelectedBankAccount != null && SelectedBankAccount.qr_code_enabled &&
                !String.IsNullOrWhiteSpace(SelectedBankAccount.image);

            bool isShowOnlineQRCode = SelectedOnlinePayment != null && SelectedOnlinePayment.qr_code_enabled &&
                !String.IsNullOrWhiteSpace(SelectedOnlinePayment.image);
            // The QR area shows for the Kbank type, for any PromptPay image, or for an online or
            // bank QR code that is enabled and has an image.
            isShowQRCode = ((!String.IsNullOrWhiteSpace(QRCodeType) && QRCodeType.Equals("QRCodeKbank")) || PromptpayQRCode != null) || isShowOnlineQRCode || isShowBankQRCode;
			
            // In local mode the banner needs local media files; otherwise it needs the shop banner
            // enabled with at least one image. In both modes a visible QR code hides it.
            isShowBanner = isPathVideoLocal? (isHasLocalMediaFiles && !isShowQRCode) : (isShowAdsBanner && !isShowQRCode);

            // The order section is hidden only when there are no lines and the status is not
            // "success", so a finished payment keeps it visible.
            isHideLeftSection = OrderProductList.Count == 0 && !Status.Equals("success");
            AdsWidth = isHideLeftSection && SolveNorettings.FullImageSizeScaleCustomerDisplay != 0 ? SolveNorettings.FullImageSizeScaleCustomerDisplay : SolveNorettings.ImageSizeScaleCustomerDisplay;
            QRImageHeight = AdsWidth - 100;
        }

        /// <summary>
        /// Fills the display at once instead of waiting for the first tick; 75 shows "01:15".
        /// </summary>
        public void StartQRCodeKbankTimeout(int timeout)
        {
            timerQRCodeKbank.Start();
            remainingQRCodeKbankTimeout = timeout;
            isQRCodeKbankExpire = false;
            var minuteStr = String.Format("{0}", remainingQRCodeKbankTimeout / 60).PadLeft(2, '0');
            var secondStr = String.Format("{0}", remainingQRCodeKbankTimeout % 60).PadLeft(2, '0');
            QRCodeKbankTimer = minuteStr + ":" + secondStr;
        }

        /// <summary>
        /// Also called by the tick at zero and on close; it marks the code expired even if none was
        /// shown.
        /// </summary>
        public void StopQRCodeKbankTimeout()
        {
            timerQRCodeKbank.Stop();
            remainingQRCodeKbankTimeout = 0;
            isQRCodeKbankExpire = true;
        }

        public double LastStock
        {
            get => _lastStock;
            set
            {
                SetProperty(ref _lastStock, value);
            }
        }

        /// <summary>
        /// Copies the values into a new array of the given length; CopyTo throws if the values do
        /// not fit.
        /// </summary>
        private Product[] getOrderedDictionary(System.Collections.ICollection values, int length) {
             var p = new Product[length];
             values.CopyTo(p, 0);
             return p;
        }
        /// <summary>
        /// Sends an App Center event with EventAction "Navigate" each time the dialog opens.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CustomerDisplayFullView", new Dictionary<string, string> { { "EventAction", "Navigate" } });
        }

        public event Action<IDialogResult> RequestClose;     
        /// <summary>
        /// Returns true, so closing is never blocked.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }
        /// <summary>
        /// Clears the started flag, detaches the image tick handler, stops the countdown and
        /// removes all four subscriptions, so a closed dialog no longer reacts to events.
        /// </summary>
        public void OnDialogClosed()
        {
            Helper.Utility.Instance.isCustomerDisplayLCDStarted = false;
			
			timerImageChange.Tick -= timerImageChange_Tick;			
			
            StopQRCodeKbankTimeout();
            _ea.GetEvent<CurrentOrderSentEvent>().Unsubscribe(CurrentOrderSubscribe);
            _ea.GetEvent<ChangeBranchSentEvent>().Unsubscribe(ChangeBranchSubscribe);
            _ea.GetEvent<DigitalScaleSendEvent>().Unsubscribe(DigitalScaleSubscribe);
            _ea.GetEvent<CustomerDisplaySettingsSentEvent>().Unsubscribe(CustomerDisplaySettingsSubscribe);
        }

        /// <summary>
        /// Replaces the shop setting and tax mode from the branch event, then recomputes the layout
        /// for the new shop.
        /// </summary>
        public void ChangeBranchReceived(ChangeBranchData branchData) {
            ShopSetting = branchData.shop;
            isTaxExclusive = branchData.isTaxExclusive;
            UpdateLayoutView();
        }

        /// <summary>
        /// Order matters here: the settings are loaded before InitialFilePaths and
        /// UpdateLayoutView, which both read them, and files are scanned before layout so the
        /// banner decision sees the media counts.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
			
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }

            SolveNorettings = Helper.Utility.Instance.SolveNorettings;

            var fontScales = Helper.Utility.Instance.GetFontScaleList();
            var imageScales = Helper.Utility.Instance.GetImageScaleList();

            // Null when no scale entry matches the configured value.
            SelectedFontScale = fontScales.Where(item => item.value == SolveNorettings.FontSizeScaleCustomerDisplay).FirstOrDefault();
            // Uses the full-size scale whenever it is non-zero, whatever the left section does;
            // UpdateLayoutView below recomputes AdsWidth if ShopSetting is available.
            AdsWidth = SolveNorettings.FullImageSizeScaleCustomerDisplay == 0 ? SolveNorettings.ImageSizeScaleCustomerDisplay : SolveNorettings.FullImageSizeScaleCustomerDisplay;
            QRImageHeight = AdsWidth - 100;
            if (parameters.ContainsKey("ShopSetting"))
            {
                ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                isTaxExclusive = parameters.GetValue<bool>("isTaxExclusive");
			}
			
			InitialFilePaths();
            UpdateLayoutView();            
            // Set only after setup finishes; OnDialogClosed clears it.
            Helper.Utility.Instance.isCustomerDisplayLCDStarted = true;
            SendTrackNavigateAnlytics();
        }
    }
}
