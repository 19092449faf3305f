/*
 * Creates a pause sale from a dialog, either saving it locally or asking a parent device over MQTT
 * to create it. OnDialogOpened loads the settings, the PauseSale and the Mode, then either waits
 * for a typed name or auto-generates one. In normal or parent mode the sale is stored through
 * PauseSaleHelper and the dialog closes at once. In child mode an envelope is published through
 * the event aggregator, a one-second DispatcherTimer counts down, and either OnClientRequestDone
 * or the timeout tick ends the wait. LastTopic and LastDataForMQTT hold the pending request so
 * that the timeout can choose its message and resend the same data.
 */
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using Serilog;
using Serilog.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class CreatePauseSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host identifier passed to every alert and confirm dialog this class opens.
        /// </summary>
        private const string CREATE_PAUSE_SALE_DIALOG_HOST = "CreatePauseSaleDialogHost";
        /// <summary>
        /// Ticks counted before a child-mode request times out; see TimeoutMqtt_Tick for how this
        /// becomes about six seconds.
        /// </summary>
        private const int TIMEOUT_SECONDS = 5;

        private readonly IEventAggregator _ea;

        /// <summary>
        /// These settings are read from Utility directly because the SolveNorettings property
        /// stays null until OnDialogOpened. The mode helpers below must not run before then.
        /// </summary>
        public CreatePauseSaleViewModel(IEventAggregator ea)
        {
            this._ea = ea;
            
            // Builds a private file logger, separate from the static Serilog.Log used in
            // OnDialogOpened, under LocalApplicationData/OBLAREX/Logs.
            var appLoggingFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var logFileFolder = Path.Combine(appLoggingFolder, "OBLAREX", "Logs");
            // Rolls daily or at 1,073,741,824 bytes (1 GiB) per file and keeps 14 files.
            _log = new LoggerConfiguration()
                        .WriteTo.File(Path.Combine(logFileFolder, "log.txt"), rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 14, fileSizeLimitBytes: 1073741824)
                        .CreateLogger();

            // Subscribes only when MQTT is on and neither parent mode is active; the handler runs
            // on the UI thread and is held by a strong reference, which OnDialogClosed removes.
            if (!Utility.Instance.SolveNorettings.isEnableMQTTPOSPOS || !Utility.Instance.SolveNorettings.isMQTTPOSPOSParentMode)
            {
                if (!Utility.Instance.SolveNorettings.isEnableMQTTPrivate || !Utility.Instance.SolveNorettings.isMQTTPrivateParentMode)
                {
                    if (Utility.Instance.SolveNorettings.isEnableMQTTPrivate || Utility.Instance.SolveNorettings.isEnableMQTTPOSPOS)
                    {
                        this._clientRequestDoneEvent = this._ea.GetEvent<MQTTClientRequestDoneEvent>();
                        this._clientRequestDoneToken = this._clientRequestDoneEvent.Subscribe(OnClientRequestDone, ThreadOption.UIThread, false);
                    }
                }
            }

            // Must run in the constructor, because StopMqttTimeout, called from the response
            // handler and OnDialogClosed, uses timeoutMqtt without a null check.
            DispatcherTimeoutMqtt();
        }

        /// <summary>
        /// Any response ends the wait: the timer stops and the spinner hides, but only a
        /// create-order response closes the dialog, with OK and the PauseSale.
        /// </summary>
        private void OnClientRequestDone((string topic, MQTTPaymentResponse response) body)
        {
            string topic = body.topic;
            MQTTPaymentResponse response = body.response;
            this._log.Information("OnClientRequestDone => " + topic + "\n");

            this.StopMqttTimeout();
            this.HideLoading();
            if (topic.Contains("create/order/response"))
            {
                DialogParameters p = new DialogParameters();
                p.Add("PauseSale", PauseSale);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
            }
            // The pending request is cleared for every topic, so a later timeout has nothing to
            // resend.
            this.LastTopic = "";
            this.LastDataForMQTT = null;
        }

        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Remaining one-second ticks; zero means the next tick fires the timeout.
        /// </summary>
        public int remainingMqttTimeout { get; set; }

        public void StartMQttimeout(int seconds)
        {
            remainingMqttTimeout = seconds;
            this.timeoutMqtt.Start();
        }

        public void StopMqttTimeout()
        {
            this.timeoutMqtt.Stop();
            remainingMqttTimeout = 0;
        }

        private void DispatcherTimeoutMqtt()
        {
            // Binds to the dispatcher of the constructing thread; disabled, so nothing ticks until
            // StartMQttimeout.
            this.timeoutMqtt = new DispatcherTimer(new TimeSpan(0, 0, 0, 1, 0), DispatcherPriority.Background, new EventHandler(TimeoutMqtt_Tick), Dispatcher.CurrentDispatcher);
            this.timeoutMqtt.IsEnabled = false;
        }

        DispatcherTimer timeoutMqtt;

        private void TimeoutMqtt_Tick(object sender, EventArgs e)
        {
            // With 5: ticks one to five count down to 0, and the sixth tick, about six seconds
            // after start, takes the timeout path.
            if (remainingMqttTimeout > 0)
            {
                remainingMqttTimeout--;
            }
            else
            {
                _log.Information("Send Request Timeout => Topic = " + LastTopic + "\n");
                this.StopMqttTimeout();
                this.HideLoading();
                // Matched by substring: summary requests alert and close with Cancel, order-fetch
                // requests only alert, and everything else, including create-order requests,
                // offers a resend.
                if (LastTopic.Contains("summary/request"))
                {
                    this.ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง");
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }
                else if (LastTopic.Contains("get/order/request"))
                {
                    this.ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง");
                }
                else
                {
                    Utility.Instance.ShowConfirmDialog("DialogConfirmErrorCommonTitle".Translate(), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", "ส่งอีกครั้ง", "ยกเลิก", CREATE_PAUSE_SALE_DIALOG_HOST, (isConfirm) =>
                    {
                        if (isConfirm)
                        {
                            this.ShowLoading();
                            // Republishes the stored envelope unchanged, so the ticket and
                            // transaction ids match the first attempt, then restarts the full
                            // countdown.
                            _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(LastDataForMQTT);
                            this.StartMQttimeout(TIMEOUT_SECONDS);
                        }
                    });
                }
            }
        }

        private void KeyDownEventHandler(KeyEventArgs e)
        {
            // Enter saves under the same rule as the save command's can-execute check, so a blank
            // name does nothing.
            if (e.Key == Key.Return && !String.IsNullOrWhiteSpace(PauseSaleTitleName))
            {
                this.OnSavePauseSale();
            }
        }

        private bool OnCanExecute()
        {
            return !String.IsNullOrWhiteSpace(PauseSaleTitleName);
        }

        private string _title = "พักการขาย";
        
        private Serilog.Core.Logger _log;

        public string Title { 
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private PauseSale _pauseSale;

        public PauseSale PauseSale
        {
            get
            {
                return _pauseSale;
            }
            set
            {
                SetProperty(ref _pauseSale, value);
            }
        }

        private Staff _staffData;

        public Staff StaffData
        {
            get
            {
                return _staffData;
            }
            set
            {
                SetProperty(ref _staffData, value);
            }
        }

        private string _mode;

        public string Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                SetProperty(ref _mode, value);
            }
        }

        private string _lastTopic;

        public string LastTopic
        {
            get
            {
                return _lastTopic;
            }
            set
            {
                SetProperty(ref _lastTopic, value);
            }
        }

        private InfoResponseMQTTList<PauseSaleMQTT> _lastDataForMQTT;

        public InfoResponseMQTTList<PauseSaleMQTT> LastDataForMQTT
        {
            get
            {
                return _lastDataForMQTT;
            }
            set
            {
                SetProperty(ref _lastDataForMQTT, value);
            }
        }     

        private string _pauseSaleTitleName;

        public string PauseSaleTitleName
        {
            get
            {
                return _pauseSaleTitleName;
            }
            set
            {
                SetProperty(ref _pauseSaleTitleName, value);
            }
        }

        private SolveNorettings _solveNorettings;

        public SolveNorettings SolveNorettings
        {
            get
            {
                return _solveNorettings;
            }
            set
            {
                SetProperty(ref _solveNorettings, value);
            }
        }

        private DelegateCommand _saveAndGeneratePauseSaleCommand;
        public DelegateCommand SaveAndGeneratePauseSaleCommand =>
            _saveAndGeneratePauseSaleCommand ?? (_saveAndGeneratePauseSaleCommand = new DelegateCommand(OnSaveAndGeneratePauseSale));

        private DelegateCommand _savePauseSaleCommand;
        /// <summary>
        /// ObservesProperty re-evaluates OnCanExecute each time PauseSaleTitleName changes, keeping
        /// the button state current.
        /// </summary>
        public DelegateCommand SavePauseSaleCommand =>
            _savePauseSaleCommand ?? (_savePauseSaleCommand = new DelegateCommand(OnSavePauseSale, OnCanExecute).ObservesProperty(() => PauseSaleTitleName));

        private DelegateCommand<KeyEventArgs> _keyDownEventCommand;
        public DelegateCommand<KeyEventArgs> KeyDownEventCommand =>
            _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(KeyDownEventHandler));

        public bool isEnableNormalMode()
        {
            // Normal mode means both MQTT modes are off; these helpers read SolveNorettings and
            // need OnDialogOpened to have set it.
            return !SolveNorettings.isEnableMQTTPrivate && !SolveNorettings.isEnableMQTTPOSPOS;
        }

        public bool isOBLAREXParentMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSParentMode;
        }

        public bool isPrivateParentMode()
        {
            return SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateParentMode;
        }

        private bool isOBLAREXChildMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS && SolveNorettings.isMQTTPOSPOSChildMode;
        }

        private bool isPrivateChildMode()
        {
            return SolveNorettings.isEnableMQTTPrivate && SolveNorettings.isMQTTPrivateChildMode;
        }

        private MQTTClientRequestDoneEvent _clientRequestDoneEvent;
        private SubscriptionToken _clientRequestDoneToken;

        /// <summary>
        /// Wraps the sale as a one-item list with empty from/to lists, a fresh ticket id and
        /// transaction id, and the device and database names from settings.
        /// </summary>
        private InfoResponseMQTTList<PauseSaleMQTT> GetPauseSaleDataForMQTT(string topic, PauseSale pauseSale, List<int> from, List<int> to)
        {
            string ticketID = Utility.Instance.GetTicketID();
            PauseSaleMQTT pauseSaleForMQTT = Utility.Instance.ConvertPauseSaleToPauseSaleLite(pauseSale, StaffData);
            var data = new InfoResponseMQTTList<PauseSaleMQTT>
            {
                topic = topic,
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                ticket_id = ticketID,
                transaction_id = Utility.Instance.GetTransactionID(),
                data = new List<PauseSaleMQTT>() { pauseSaleForMQTT },
                from = from,
                to = to,
                dbname = SolveNorettings.DBName
            };
            return data;
        }
        
        private async void OnSaveAndGeneratePauseSale()
        {
            try
            {
                byte[] numberBytes = new byte[4];
                using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
                {
                    rnd.GetBytes(numberBytes);
                }
                // Four random bytes become an int, made positive and reduced to 0–999,999,999 for
                // table_no; if the bytes read as int.MinValue, Math.Abs throws and the catch shows
                // the message.
                int random = Math.Abs(BitConverter.ToInt32(numberBytes, 0)) % 1000000000;
                PauseSale.table_no = random;

                // Parent or normal mode saves locally; child mode goes to MQTT; if neither holds,
                // only analytics is sent and the dialog stays open.
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    int pauseSaleNumber = await Utility.Instance.GetPauseSaleNumber();

                    // The counter is zero-padded to four digits, so 7 gives "0007" as both name
                    // and title.
                    PauseSale.name = string.Format("{0:D4}", pauseSaleNumber);
                    PauseSale.title = PauseSale.name;

                    await PauseSaleHelper.Instance.Add(PauseSale);
                    DialogParameters p = new DialogParameters();
                    p.Add("PauseSale", PauseSale);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
                }
                else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    this.ShowLoading();

                    if (Utility.Instance.isKioskMode && !String.IsNullOrEmpty(Utility.Instance.SolveNorettings.kioskNameSetting))
                    {
                        string kioskName = Utility.Instance.SolveNorettings.kioskNameSetting;
                        int pauseSaleNumber = await Utility.Instance.GetPauseSaleNumber();

                        // Kiosk name "K" and counter 7 give name "K0007" and title "KK0007", since
                        // title prefixes the name again.
                        PauseSale.name = kioskName + string.Format("{0:D4}", pauseSaleNumber);
                        PauseSale.title = kioskName + PauseSale.name;
                    }

                    else
                    {
                        PauseSale.name = "";
                        PauseSale.title = "";
                    }

                    // With table_no 42 the topic is "42/create/order/request"; the same string
                    // goes into LastTopic, so a timeout lands in the resend branch.
                    var data = GetPauseSaleDataForMQTT(PauseSale.table_no + "/" + "create/order/request", PauseSale, new List<int>(), new List<int>());
                    this.LastTopic = PauseSale.table_no + "/" + "create/order/request";
                    this.LastDataForMQTT = data;
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(data);
                    this.StartMQttimeout(TIMEOUT_SECONDS);

                }
                SendTrackAnlytics("SaveAndGeneratePauseSale");
            }
            catch (Exception ex)
            {
                // Errors here, including a null PauseSale or a failed save, become an alert and
                // the dialog stays open.
                this.ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        private async void OnSavePauseSale()
        {
            try
            {
                // Uses the typed name for both fields, unlike the generate path, which builds them
                // from the counter.
                PauseSale.name = PauseSaleTitleName;
                PauseSale.title = PauseSaleTitleName;
                byte[] numberBytes = new byte[4];
                using (RandomNumberGenerator rnd = RandomNumberGenerator.Create())
                {
                    rnd.GetBytes(numberBytes);
                }
                int random = Math.Abs(BitConverter.ToInt32(numberBytes, 0)) % 1000000000;
                PauseSale.table_no = random;

                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    await PauseSaleHelper.Instance.Add(PauseSale);
                    DialogParameters p = new DialogParameters();
                    p.Add("PauseSale", PauseSale);
                    RequestClose?.Invoke(new DialogResult(ButtonResult.OK, p));
                } else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    this.ShowLoading();
                    var data = GetPauseSaleDataForMQTT(string.Format("{0}/create/order/request", PauseSale.table_no), PauseSale, new List<int>(), new List<int>());
                    this.LastTopic = string.Format("{0}/create/order/request", PauseSale.table_no);
                    this.LastDataForMQTT = data;
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(data);
                    this.StartMQttimeout(TIMEOUT_SECONDS);

                }
                SendTrackAnlytics("SavePauseSale");
            }
            catch (Exception ex)
            {
                this.ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }

        /// <summary>
        /// async void with an empty catch: callers never wait for the alert and never see its
        /// failures.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", CREATE_PAUSE_SALE_DIALOG_HOST);
            }
            catch (Exception) { }
        }

        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("CreatePauseSaleView", new Dictionary<string, string> {
                {"EventAction", eventAction},
            });
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CreatePauseSaleView", new Dictionary<string, string> {
                {"EventAction", "Navigate"},
            });
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
            // Cleanup runs only in child mode; the null-conditional covers a dialog that never
            // subscribed.
            if (isOBLAREXChildMode() || isPrivateChildMode())
            {
                this.StopMqttTimeout();
                this.LastTopic = "";
                this.LastDataForMQTT = null;
                this._clientRequestDoneEvent?.Unsubscribe(this._clientRequestDoneToken);
            }
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            try
            {
                Serilog.Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }

                // Set before anything calls the mode helpers, which read this property rather than
                // Utility.
                SolveNorettings = Utility.Instance.SolveNorettings;

                if (parameters.ContainsKey("PauseSale"))
                {
                    PauseSale = parameters.GetValue<PauseSale>("PauseSale");
                }

                if (parameters.ContainsKey("Mode"))
                {
                    Mode = parameters.GetValue<string>("Mode");
                }

                // Cleared on every open, so the save command starts disabled.
                this.PauseSaleTitleName = "";

                // Auto-create runs for the explicit mode or when settings always generate names;
                // the 100 ms delay lets opening finish before a close can be requested.
                if ((Mode != null && Mode == "auto_create_and_print") || SolveNorettings.isAlwaysUseGeneratedPauseSaleName)
                {
                    await Task.Delay(100);
                    OnSaveAndGeneratePauseSale();
                }

                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // Waits 300 ms before showing the alert, so the dialog host can finish opening
                // first.
                await Task.Delay(300);
                this.ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }       
        }
    }
}
