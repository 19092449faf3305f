/*
 * Lets a user pick how the cash drawer is opened and on which serial port, loads those choices
 * from the shared settings when the dialog opens, and tries the drawer out. OnDialogOpened fills
 * the bound properties from Utility.Instance.SolveNorettings and from the ports
 * SerialPort.GetPortNames reports at that moment. The port is held as an index into PortCOMList,
 * so SelectedPortCOM only means something against the list built on that opening. OnTest checks
 * the stored staff member's permission before writing to the port on a worker thread, and OnSave
 * writes the edited values back. Errors on these paths are shown through ShowAlertDialog rather
 * than thrown.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using Microsoft.AppCenter.Analytics;
using solbeto.Events;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Dialog for the cash drawer settings: drawer type, custom open command and COM port. Saving
    /// copies these into SolveNorettings, writes three fields to SQLite, publishes
    /// CashDrawerSettingsSentEvent, then closes with OK.
    /// </summary>
    public class CashDrawerSettingsViewModel : BindableBase , IDialogAware
    {

        /// <summary>
        /// Dialog host name passed to ShowAlertDialogAsync for every alert this view model raises.
        /// </summary>
        private const string CASH_DRAWER_SETTINGS_DIALOG_HOST = "CashDrawerSettingsDialogHost";
        private readonly IEventAggregator _ea;
        /// <summary>
        /// Created by the constructor rather than injected; OnTest uses it to read the current
        /// staff record.
        /// </summary>
        private readonly RealmManager _realmManager;

        /// <summary>
        /// Default title only; OnDialogOpened replaces it with a translated title followed by " v"
        /// and the application version.
        /// </summary>
        private string _title = "ตั้งค่าลิ้นชักเก็บเงิน";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Holds the raw string from the view's command parameter; it is stored as given, with no
        /// check against a set of known types.
        /// </summary>
        private string _selectedCashDrawerType;
        public string SelectedCashDrawerType
        {
            get { return _selectedCashDrawerType; }
            set { SetProperty(ref _selectedCashDrawerType, value); }
        }
        private string _customOpenCashDrawerCommand;
        public string CustomOpenCashDrawerCommand
        {
            get { return _customOpenCashDrawerCommand; }
            set { SetProperty(ref _customOpenCashDrawerCommand, value); }
        }

        private List<string> _portCOMList;
        public List<string> PortCOMList
        {
            get { return _portCOMList; }
            set { SetProperty(ref _portCOMList, value); }
        }

        /// <summary>
        /// Index into PortCOMList, not a port name; OnSave and OnTest only use it when it is below
        /// PortCOMList.Count.
        /// </summary>
        private int _selectedPortCOM;    
        public int SelectedPortCOM
        {
            get { return _selectedPortCOM; }
            set { SetProperty(ref _selectedPortCOM, value); }
        }

        /// <summary>
        /// Settings object read from Utility.Instance on opening; OnSave writes the edited values
        /// into it and assigns it back to Utility.Instance.
        /// </summary>
        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        //Command
        private DelegateCommand<string> _selectedCashDrawerTypeCommand;
        /// <summary>
        /// Each command is created on first read and then reused, so the view always binds to the
        /// same instance.
        /// </summary>
        public DelegateCommand<string> SelectedCashDrawerTypeCommand =>
            _selectedCashDrawerTypeCommand ?? (_selectedCashDrawerTypeCommand = new DelegateCommand<string>(OnSelectedCashDrawerType));

        private DelegateCommand _testCommand;
        public DelegateCommand TestCommand =>
            _testCommand ?? (_testCommand = new DelegateCommand(OnTest));

        private DelegateCommand _openUrlCustomCashDrawerCommand;
        public DelegateCommand OpenUrlCustomCashDrawerCommand =>
            _openUrlCustomCashDrawerCommand ?? (_openUrlCustomCashDrawerCommand = new DelegateCommand(OpenUrlCustomCashDrawer));

        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand =>
            _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        public CashDrawerSettingsViewModel(IEventAggregator ea)
        {
            _ea = ea;
            _realmManager = new RealmManager();
        }

        /// <summary>
        /// Whatever string the view passes as the command parameter becomes SelectedCashDrawerType,
        /// without validation.
        /// </summary>
        private void OnSelectedCashDrawerType(string type)
        {
            SelectedCashDrawerType = type;
        }

        private void OpenUrlCustomCashDrawer()
        {
            Utility.OpenUrl("https://www.shopvendor.example/article/detail/escpos-command-open-cashdrawer-star-epson");
        }

        /// <summary>
        /// Requires a staff record with an employment type, permissions and the cash-register edit
        /// flag set; a missing link or a false flag shows the same no-access message, on the
        /// calling thread.
        /// </summary>
        private void OnTest()
        {
            Staff staff =  _realmManager.GetStaff();
            
            if (staff != null && staff.employment_type != null && staff.employment_type.permissions != null)
            {
                if (staff.employment_type.permissions.shop_open_cash_register_edit_access)
                {
                    // The serial work runs on a new thread so opening and writing the port does
                    // not block the caller; its exceptions are caught inside that thread and shown
                    // as an alert.
                    var thread = new Thread(() =>
                    {
                        try
                        {
                            using (SerialPort sp = new SerialPort())
                            {
                                // With no ports, or an index past the end of the list, nothing is
                                // sent, no analytics event is recorded and the user gets no
                                // message.
                                if (PortCOMList?.Count > 0 && PortCOMList.Count > SelectedPortCOM)
                                {
                                    sp.PortName = PortCOMList[SelectedPortCOM];
                                    // Fixed line settings of 9600 baud, no parity, 8 data bits and
                                    // 1 stop bit; none of them come from the saved settings.
                                    sp.BaudRate = 9600;
                                    sp.Parity = Parity.None;
                                    sp.DataBits = 8;
                                    sp.StopBits = StopBits.One;

                                    sp.Open();
                                    // The test writes a single character with code 12; the saved
                                    // custom open command is not used here.
                                    sp.Write(Convert.ToString((char)12));

                                    // Recorded only after the port opened and the write returned
                                    // without an exception.
                                    SendTrackAnlytics("TestCashDrawer");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
                        }
                    });
                    thread.Start();
                }
                else
                {
                    System.Windows.MessageBox.Show("คุณไม่มีสิทธิ์เข้าถึงข้อมูล", StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
                }
            }
            else
            {
                System.Windows.MessageBox.Show("คุณไม่มีสิทธิ์เข้าถึงข้อมูล", StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
            }
        }

        /// <summary>
        /// async void, so every failure, including one from the SQLite write, must be caught here;
        /// it is shown as an alert and the dialog stays open.
        /// </summary>
        private async void OnSave()
        {
            try
            {
                SolveNorettings.CashDrawerType = SelectedCashDrawerType;
                // Null or empty input is stored as an empty string; other input is trimmed, e.g. "
                // abc " becomes "abc".
                SolveNorettings.CustomCommandOpenCashDrawer = string.IsNullOrEmpty(CustomOpenCashDrawerCommand) ? "" : CustomOpenCashDrawerCommand.Trim();
                // If the selected index is out of range, the port saved earlier is kept unchanged.
                if (PortCOMList?.Count > 0 && PortCOMList.Count > SelectedPortCOM)
                {
                    SolveNorettings.PortCOMCashDrawer = PortCOMList[SelectedPortCOM];
                }

                // The shared settings are updated before the database write, so if UpdateFields
                // throws, memory already holds the new values while storage does not.
                Utility.Instance.SolveNorettings = SolveNorettings;

                // A null port is written as an empty string, so all three fields are sent with a
                // value.
                Dictionary<string, object> newFields = new Dictionary<string, object>()
                {
                    {"CashDrawerType", SolveNorettings.CashDrawerType },
                    {"CustomCommandOpenCashDrawer", SolveNorettings.CustomCommandOpenCashDrawer },
                    {"PortCOMCashDrawer", SolveNorettings.PortCOMCashDrawer ?? "" }
                };

                await SQLiteHelper.Instance.UpdateFields(newFields);

                // Reached only after UpdateFields completes; a failed write skips this event, the
                // analytics call and closing.
                _ea.GetEvent<CashDrawerSettingsSentEvent>().Publish();

                SendTrackAnlytics($"CashDrawerInterface {SelectedCashDrawerType}");

                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            catch (Exception ex)
            {
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }

        private void OnCancel()
        {
            // Closes with Cancel; values edited in the bound properties are not copied into the
            // settings.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        /// <summary>
        /// async void wrapper that swallows any exception from showing the alert, so a failure to
        /// display an error never reaches the caller.
        /// </summary>
        private async void ShowAlertDialog(string title, string content)
        {
            try
            {
                await Utility.Instance.ShowAlertDialogAsync(title, content, "", CASH_DRAWER_SETTINGS_DIALOG_HOST);
            }
            catch (Exception)
            {

            }
        }

        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("CashDrawerSettingsView", new Dictionary<string, string> {
                    { "EventAction", eventAction}
                });
        }

        /// <summary>
        /// Records the fixed action "Navigate"; OnDialogOpened calls it only when loading finished
        /// without an exception.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CashDrawerSettingsView", new Dictionary<string, string> {
                    { "EventAction", "Navigate" }
                });
        }

        #region IDialogAware
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Always allows closing; nothing is saved as part of closing.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");
            try
            {
                Title = StringExtenstions.Translate("DialogTitleCashDrawer") + " v" + Utility.Instance.Version;

                SolveNorettings = Utility.Instance.SolveNorettings;

                SelectedCashDrawerType = SolveNorettings.CashDrawerType;
                CustomOpenCashDrawerCommand = SolveNorettings.CustomCommandOpenCashDrawer;


                // Ports are listed again on every opening, so the list matches the machine at that
                // moment rather than the saved value.
                PortCOMList = SerialPort.GetPortNames().ToList();

                // FindIndex gives -1 when the saved port is absent. Example: ports [COM1, COM3]
                // with saved COM3 gives index 1; saved COM5 gives -1, so index 0 (COM1) is
                // selected.
                int indexPortCOM = PortCOMList.FindIndex(p => p.Equals(SolveNorettings.PortCOMCashDrawer));
                if (PortCOMList != null && PortCOMList.Count > 0 && indexPortCOM > -1)
                {
                    SelectedPortCOM = indexPortCOM;
                }
                else
                {
                    SelectedPortCOM = 0;
                }
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // The alert is shown after a 300 ms pause; fields set before the failure keep
                // their values.
                await Task.Delay(300);
                ShowAlertDialog(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }


        #endregion
    }
}
