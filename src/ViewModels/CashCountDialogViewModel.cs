/*
 * Drives a Prism cash-counting dialog that reads a counting machine over a serial port and shows
 * the pieces, total, currency and rejected count it reports. Opening the dialog reads optional
 * parameters, then Connect opens the port kept on Utility.Instance and attaches
 * SerialPort_DataReceived; closing detaches that handler and closes the port. Received bytes are
 * buffered as ASCII until a line end or closing parenthesis, split into lines, and each tPCS(...)
 * line is split on unquoted commas and written to the bound properties. Each TotalValue assignment
 * restarts a one-second timer whose tick raises BlinkTotalValue, and confirming returns the
 * figures to the caller in the dialog result.
 */
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Prism.Regions;
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class CashCountDialogViewModel: BindableBase, IDialogAware
    {
        /// <summary>
        /// Passed as the host argument to every alert this view model shows on connection or read
        /// errors.
        /// </summary>
        private const string DIALOG_HOST = "CashCountDialogViewHost";
        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        /// <summary>
        /// True only while SerialPort_DataReceived is running; its finally block resets it even
        /// when reading throws.
        /// </summary>
        public bool isReceiveData
        {
            get { return _isReceiveData;}
            set
            {
                SetProperty(ref _isReceiveData, value, nameof(isReceiveData));
            }
        }
        bool _isReceiveData;

        /// <summary>
        /// Starts true and is set false by any exception in Connect or in data handling; no code in
        /// this class sets it back to true.
        /// </summary>
        public bool isConnected 
        {
            get { return _isConnected;}
            set
            {
                SetProperty(ref _isConnected, value, nameof(isConnected));
            }
        }
        private bool _isConnected = true;

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value, nameof(Title)); }
        }
        private string _title = "Cash Counter";

        public int PcsCount
        {
            get { return _pcsCount; }
            set
            {
                SetProperty(ref _pcsCount, value, nameof(PcsCount));
            }
        }
        int _pcsCount;

        /// <summary>
        /// The setter also raises the IsConfirmButtonEnabled change, because that getter is
        /// computed from TotalValue. It restarts the stabilization timer on every assignment, even
        /// when the value is unchanged and SetProperty raises nothing.
        /// </summary>
        public decimal TotalValue
        {
            get { return _totalValue; }
            set
            {
                SetProperty(ref _totalValue, value, nameof(TotalValue));
                RaisePropertyChanged(nameof(IsConfirmButtonEnabled));
                OnTotalValueChanged();
            }
        }
        decimal _totalValue;

        public event Action BlinkTotalValue;

        public decimal MinimumPaymentAmount
        {
            get { return _minimumPaymentAmount; }
            set { SetProperty(ref _minimumPaymentAmount, value, nameof(MinimumPaymentAmount)); }
        }
        decimal _minimumPaymentAmount;

        /// <summary>
        /// The getter is computed from TotalValue and MinimumPaymentAmount and ignores the backing
        /// field, so the setter only serves to raise a change notification. With a minimum of 500,
        /// a total of 300 gives false and a total of 500 gives true.
        /// </summary>
        public bool IsConfirmButtonEnabled 
        {
            get { return TotalValue >= MinimumPaymentAmount; }
            set
            {
                SetProperty(ref _isConfirmButtonEnabled, value, nameof(IsConfirmButtonEnabled));
                RaisePropertyChanged(nameof(IsConfirmButtonEnabled));
            }
        }
        bool _isConfirmButtonEnabled;
        public string Currency
        {
            get { return _currency; }
            set
            {
                SetProperty(ref _currency, value, nameof(Currency));
            }
        }
        string _currency = "THB";

        public int RejectedCount
        {
            get { return _rejectedCount; }
            set
            {
                SetProperty(ref _rejectedCount, value, nameof(RejectedCount));
            }
        }
        int _rejectedCount;

        /// <summary>
        /// Loaded in Connect from Utility.Instance. Null means no machine is configured: no port is
        /// opened and OnConfirm sends no notification.
        /// </summary>
        public CashMachineConfiguration Configuration
        {
            get { return _configuration; }
            set
            {
                SetProperty(ref _configuration, value, nameof(Configuration));
            }
        }
        CashMachineConfiguration _configuration;

        public bool ShowGetTotalButton
        {
            get { return _showGetTotalButton; }
            set { SetProperty(ref _showGetTotalButton, value, nameof(ShowGetTotalButton)); }
        }
        bool _showGetTotalButton;

        /// <summary>
        /// Debounces TotalValue changes so BlinkTotalValue fires once a burst of reports has
        /// settled.
        /// </summary>
        private DispatcherTimer _valueStabilizationTimer;

        /// <summary>
        /// Holds serial text that has arrived but is not yet ended by a line break or ')'. It is
        /// cleared when the port opens and when the input overflows.
        /// </summary>
        private readonly StringBuilder _receivedText = new StringBuilder();

        private DelegateCommand _confirmCommand;
        public DelegateCommand ConfirmCommand => _confirmCommand ?? (_confirmCommand = new DelegateCommand(OnConfirm));

        private DelegateCommand _openHelpCommand;
        public DelegateCommand OpenHelpCommand => _openHelpCommand ?? (_openHelpCommand = new DelegateCommand(OnOpenHelp));

        public event Action<IDialogResult> RequestClose;

        public CashCountDialogViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;

            InitializeValueStabilizationTimer();
        }

        /// <summary>
        /// Packs TotalValue, PcsCount and Currency under those key names for the caller. A summary
        /// of shop, machine model, price and counts goes to NotifyTelegramValneLix only when a
        /// configuration was loaded, and then the dialog closes with OK.
        /// </summary>
        public void OnConfirm()
        {
            DialogParameters parameters = new DialogParameters();
            parameters.Add("TotalValue", TotalValue);
            parameters.Add("PcsCount", PcsCount);
            parameters.Add("Currency", Currency);

            if (Configuration != null)
            {
                String message = $"{Utility.Instance.ShopInfo}\n{Configuration.machine_model}\nPrice: {MinimumPaymentAmount}\nTotal: {TotalValue} {Currency}, PCS: {PcsCount}";
                Utility.Instance.NotifyTelegramValneLix(message, TelegramChannel.PAYMENT_HOOK);
            }
                   
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        /// <summary>
        /// Closes with Cancel and no parameters, so the caller receives none of the counted
        /// figures.
        /// </summary>
        public void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// Created once in the constructor and started only by OnTotalValueChanged.
        /// </summary>
        private void InitializeValueStabilizationTimer()
        {
            _valueStabilizationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _valueStabilizationTimer.Tick += ValueStabilizationTimer_Tick;
        }

        /// <summary>
        /// Stop followed by Start restarts the full interval, so the tick comes one second after
        /// the last change. Totals set at 0 s, 0.4 s and 0.9 s give a single blink at about 1.9 s.
        /// </summary>
        private void OnTotalValueChanged()
        {
            _valueStabilizationTimer.Stop();
            _valueStabilizationTimer.Start();
        }

        /// <summary>
        /// Stopping first makes each burst of changes produce one blink instead of one every
        /// second.
        /// </summary>
        private void ValueStabilizationTimer_Tick(object sender, EventArgs e)
        {
            _valueStabilizationTimer.Stop();
            BlinkTotalValue?.Invoke();
        }

        private void OnOpenHelp()
        {
            Utility.OpenUrl("https://www.youtube.com/watch?v=oKxiDo-hKaM&list=PLLY3S2Fbhi2BeEC0tekPqP2OrKD6KBE60&index=1");
        }

        #region IDialogAware implementation

        /// <summary>
        /// Each parameter is optional, and a missing key leaves the current value. Setting
        /// MinimumPaymentAmount does not refresh the confirm button, so the later assignment to
        /// IsConfirmButtonEnabled raises that notification before Connect starts reading.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (parameters != null && parameters.ContainsKey("title"))
            {
                Title = parameters.GetValue<string>("title");
            }

            if (parameters != null && parameters.ContainsKey("ShowGetTotalButton"))
            {
                ShowGetTotalButton = parameters.GetValue<bool>("ShowGetTotalButton");
            }

            if (parameters != null && parameters.ContainsKey("MinimumPaymentAmount"))
            {
                MinimumPaymentAmount = parameters.GetValue<decimal>("MinimumPaymentAmount");
            }

            IsConfirmButtonEnabled = TotalValue >= MinimumPaymentAmount;

            Connect();
        }

        public bool CanCloseDialog() => true;

        /// <summary>
        /// Only an open port is touched, and the handler is detached before closing so no later
        /// reads reach this view model. The port object stays on Utility.Instance for the next
        /// Connect to reuse.
        /// </summary>
        public void OnDialogClosed()
        {

            if (Utility.Instance.SerialPortStreamForCashCounter != null && Utility.Instance.SerialPortStreamForCashCounter.IsOpen)
            {
                Utility.Instance.SerialPortStreamForCashCounter.DataReceived -= SerialPort_DataReceived;                
                Utility.Instance.SerialPortStreamForCashCounter.Close();
            }
        }

        #endregion

        #region Com

        /// <summary>
        /// The port is built only when Utility.Instance holds none. A host of com3:9600 gives port
        /// COM3 at 9600 baud, and COM3 with no colon falls back to 115200. Later calls reuse that
        /// port even if the configuration changes. An open port is closed and reopened, and the
        /// handler is removed before it is added so it is attached only once.
        /// </summary>
        private void Connect()
        {
            try
            {
                Configuration = Utility.Instance.GetCashMachineConfiguration();
                if (Configuration != null)
                {
                    if (Utility.Instance.SerialPortStreamForCashCounter == null)
                    {
                        string host = Configuration.host.Split(':')[0].ToUpper();
                        // Int32.Parse throws on a non-numeric baud part; the catch then marks the
                        // view model disconnected and shows the exception message.
                        int baudRate = Configuration.host.Contains(":") ? Int32.Parse(Configuration.host.Split(':')[1]) : 115200;
                        Utility.Instance.SerialPortStreamForCashCounter = new SerialPortStream(host, baudRate, 8, Parity.None, StopBits.One);
                    }

                    if (Utility.Instance.SerialPortStreamForCashCounter != null && Utility.Instance.SerialPortStreamForCashCounter.IsOpen)
                    {
                        Utility.Instance.SerialPortStreamForCashCounter.Close();
                    }

                    if (Utility.Instance.SerialPortStreamForCashCounter != null && !Utility.Instance.SerialPortStreamForCashCounter.IsOpen)
                    {
                        Utility.Instance.SerialPortStreamForCashCounter.Open();
                        _receivedText.Clear();
                        Utility.Instance.SerialPortStreamForCashCounter.DataReceived -= SerialPort_DataReceived;
                        Utility.Instance.SerialPortStreamForCashCounter.DataReceived += SerialPort_DataReceived;
                    }
                }
            }
            catch (Exception e)
            {
                isConnected = false;

                // A failure whose message contains "serial port state" gets the fixed
                // port-specific alert. Any other error shows the translated common title with the
                // exception text.
                if (e.Message.Contains("serial port state"))
                {
                    Utility.Instance.ShowAlertDialogWithForegroundAsync("เชื่อมต่อเครื่องชั่งไม่สำเร็จ", "กรุณาถอดสายเครื่องชั่งออกจากคอมพิวเตอร์ และเสียบใหม่อีกครั้ง", "", DIALOG_HOST);
                }
                else
                {
                    Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), e.Message, "", DIALOG_HOST);
                }
            }
        }


        /// <summary>
        /// Runs whenever the port reports data. It accumulates text and passes complete chunks to
        /// ProcessReceivedData. Any exception, including a parse failure further down, is caught
        /// here.
        /// </summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPortStream sp = (SerialPortStream)sender;

            try
            {
                isReceiveData = true;

                // More than 100 waiting bytes clears both port buffers and the pending text, so
                // that batch and any partial report already collected are lost.
                if (sp.BytesToRead > 100)
                {
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();
                    _receivedText.Clear();
                    return;
                }

                // Reads exactly the bytes counted at this moment, and ASCII decoding turns any
                // non-ASCII byte into '?'.
                byte[] buffer = new byte[sp.BytesToRead];
                sp.Read(buffer, 0, buffer.Length);

                string data = Encoding.ASCII.GetString(buffer);
                // Text is collected across events and handed on only up to the last line end or
                // closing parenthesis, so a report split over several reads is parsed whole.
                _receivedText.Append(data);
                string pending = _receivedText.ToString();
                // Text is cut after whichever of the last line break or last ')' comes later. For
                // ab)\r\ncd those sit at 4 and 2, so ab)\r\n is processed and cd stays buffered.
                int endIndex = Math.Max(pending.LastIndexOfAny(new[] { '\r', '\n' }), pending.LastIndexOf(')'));
                if (endIndex >= 0)
                {
                    _receivedText.Remove(0, endIndex + 1);
                    ProcessReceivedData(pending.Substring(0, endIndex + 1));
                }
            }
            catch (Exception ex)
            {
                // int.Parse failing on a malformed field in ProcessParsedValues also lands here
                // and marks the view model disconnected.
                isConnected = false;
                Utility.Instance.ShowAlertDialogWithForegroundAsync("DialogConfirmErrorCommonTitle".Translate(), $"{ex.Message}", "", DIALOG_HOST);
            }
            finally
            {
                isReceiveData = false;
            }
        }

        /// <summary>
        /// Only lines containing tPCS( are used. The text between the line's first '(' and its last
        /// ')' is taken as the parameter list, and lines with no ')' after that '(' are skipped.
        /// </summary>
        private void ProcessReceivedData(string data)
        {
            // แยกข้อความตามบรรทัด
            string[] lines = data.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                // ตรวจสอบว่าเป็น response จากคำสั่ง tPCS หรือไม่
                int tPCSIndex = line.IndexOf("tPCS(");
                if (tPCSIndex != -1)
                {
                    // หาตำแหน่งของวงเล็บเปิดและปิด
                    int openParenIndex = line.IndexOf('(');
                    int closeParenIndex = line.LastIndexOf(')');

                    if (openParenIndex >= 0 && closeParenIndex > openParenIndex)
                    {
                        // แยกพารามิเตอร์ในวงเล็บ
                        string parameters = line.Substring(openParenIndex + 1, closeParenIndex - openParenIndex - 1);

                        // แยกค่าตามเครื่องหมาย comma โดยต้องคำนึงถึงเครื่องหมาย " ที่ครอบสตริง
                        string[] values = SplitRespectingQuotes(parameters);

                        // ประมวลผลค่าที่ได้
                        ProcessParsedValues(values);
                    }
                }
            }
        }

        // เมธอดสำหรับแยกสตริงโดยคำนึงถึงเครื่องหมาย quote
        private string[] SplitRespectingQuotes(string input)
        {
            // Splits on commas outside double quotes and keeps the quote characters in the field,
            // so 3,500,0,1,"THB",0 gives six fields with the fifth still quoted. Empty fields
            // between commas are kept, but an empty field after a final comma is dropped.
            List<string> result = new List<string>();
            bool inQuote = false;
            StringBuilder currentValue = new StringBuilder();

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];

                if (c == '"')
                {
                    inQuote = !inQuote;  // สลับสถานะเมื่อพบ quote
                    currentValue.Append(c);
                }
                else if (c == ',' && !inQuote)  // แยกเมื่อพบ comma ที่ไม่ได้อยู่ใน quote
                {
                    result.Add(currentValue.ToString());
                    currentValue.Clear();
                }
                else
                {
                    currentValue.Append(c);
                }
            }

            // เพิ่มค่าสุดท้าย
            if (currentValue.Length > 0)
            {
                result.Add(currentValue.ToString());
            }

            return result.ToArray();
        }

        /// <summary>
        /// Fields beyond six are ignored, and fewer than six changes nothing. Fields 0, 1 and 5
        /// become PcsCount, TotalValue and RejectedCount, and field 4 without its quotes becomes
        /// Currency. Fields 2 and 3 are not stored but must still parse as integers, or the
        /// exception stops all four assignments.
        /// </summary>
        private void ProcessParsedValues(string[] values)
        {
            if (values.Length >= 6) // มี 6 ค่า ตาม format
            {
                int count = int.Parse(values[0]);
                int value = int.Parse(values[1]);
                int index = int.Parse(values[2]);
                int track = int.Parse(values[3]);
                string currency = values[4].Trim('"');
                int rejectedCount = int.Parse(values[5]);                

                PcsCount = count;
                TotalValue = value;
                Currency = currency;
                RejectedCount = rejectedCount;
            }
        }

        #endregion Com
    }
}
