/*
 * Dialog view model that lists the stored printers and lets the user add, edit, enable or disable
 * them, and send them messages. Opening the dialog reads the title, ticket flag, pause sale and
 * staff from the parameters, then loads the printer list from SQLite. Add and edit open
 * PrinterSettingsView and reload the list when it returns OK. Toggling writes the changed printer
 * back inside a database transaction through a per-printer debounce timer. The broadcast actions
 * publish a ticket message through the event aggregator and close the dialog, and the actions are
 * reported as AppCenter analytics events.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;

namespace solbeto.ViewModels
{
    public class PrinterListViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Passed as the host argument to ShowAlertDialogAsync for every alert from this view.
        /// </summary>
        private const string PRINTER_LIST_DIALOG_HOST = "PrinterListDialogHost";

        private string _title = StringExtenstions.Translate("PrinterListTitle");
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private const double LONG_DEBOUNCE_TIME = 1;

        private ObservableCollection<Printer> _printerList;
        public ObservableCollection<Printer> PrinterList
        {
            get { return _printerList; }
            set { SetProperty(ref _printerList, value); }
        }

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private Staff _pauseSaleStaff;
        public Staff PauseSaleStaff
        {
            get { return _pauseSaleStaff; }
            set { SetProperty(ref _pauseSaleStaff, value); }
        }

        private PauseSale _pauseSale;
        public PauseSale PauseSale
        {
            get { return _pauseSale; }
            set { SetProperty(ref _pauseSale, value); }
        }

        /// <summary>
        /// Keyed by GetPrinterName, so each printer gets its own timer. Entries are never removed
        /// while the view model lives.
        /// </summary>
        private readonly Dictionary<string, DispatcherTimer> _toggleDebounceTimers = new Dictionary<string, DispatcherTimer>();

        private bool _isTicket;
        public bool IsTicket
        {
            get { return _isTicket; }
            set { SetProperty(ref _isTicket, value); }
        }

        public DelegateCommand AddPrinterCommand { get; set; }
        public DelegateCommand BroadCastAllCommand { get; private set; }
        public DelegateCommand<Printer> BroadCastCommand { get; private set; }
        public DelegateCommand<Printer> EditPrinterCommand { get; set; }
        public DelegateCommand<Printer> ToggleEnablePrinterCommand { get; set; }

        public PrinterListViewModel(IEventAggregator ea, IDialogService dialogService)
        {
            _ea = ea;
            _dialogService = dialogService;

            BroadCastAllCommand = new DelegateCommand(OnBroadCastAll);
            BroadCastCommand = new DelegateCommand<Printer>(OnBroadCast);
            PrinterList = new ObservableCollection<Printer>();
            AddPrinterCommand = new DelegateCommand(OnAddPrinter, OnCanAddPrinter);
            EditPrinterCommand = new DelegateCommand<Printer>(OnEditPrinter);
            ToggleEnablePrinterCommand = new DelegateCommand<Printer>(OnToggleEnablePrinter);
        }

        /// <summary>
        /// async void, so OnDialogOpened and the dialog callbacks start it without waiting for it.
        /// The list is replaced rather than updated, so AddPrinterCommand re-checks its limit
        /// afterwards. On failure the alert is shown after a 300 ms delay.
        /// </summary>
        private async void LoadPrinterList()
        {
            try
            {
                this.SolveNorettings = Utility.Instance.SolveNorettings;
                var printerList = await SQLiteHelper.Instance.GetPrinterAllAsync();
                PrinterList = new ObservableCollection<Printer>(printerList);
                this.AddPrinterCommand.RaiseCanExecuteChanged();
            }
            catch (Exception ex)
            {
                await System.Threading.Tasks.Task.Delay(300);
                this.ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
            }
        }

        private bool OnCanAddPrinter()
        {
            // Adding is enabled while fewer than 7 printers are listed; with 7 it stays disabled
            // until a reload shows fewer.
            return this.PrinterList.Count < 7;
        }

        private void OnAddPrinter()
        {
            DialogParameters Params = new DialogParameters();
            // The dialog title is the translated "AddPrinter" text followed by " v" and the app
            // version.
            Params.Add("Title", StringExtenstions.Translate("AddPrinter") + " v" + Utility.Instance.Version); // dialog Title

            _dialogService.ShowDialogSafe("PrinterSettingsView", Params, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    SendTrackAnlytics("AddPrinter");
                    LoadPrinterList();
                }
            });
        }

        private void OnEditPrinter(Printer printer)
        {
            // The dialog receives the result of ObjectCopier.Clone, not the listed printer. The
            // list only changes through the reload that follows OK.
            var clonePrinter = ObjectCopier.Clone(printer);
            var printerName = this.GetPrinterName(printer);
            DialogParameters Params = new DialogParameters();

            // dialog Title format: Edit Printer: printerName - connectionType
            var converter = new Converter.GetPrinterOptionsConverter();
            // The connection type text comes from the same converter the settings options use and
            // becomes the last part of the title.
            var connectionType = converter.Convert(clonePrinter);

            var navTitle = StringExtenstions.Translate("PrinterListEditPrinter") + " " + printerName + " - " + connectionType;
            Params.Add("Title", $"{navTitle}");

            Params.Add("SelectedPrinter", clonePrinter);
            Params.Add("isUpdate", true);

            _dialogService.ShowDialogSafe("PrinterSettingsView", Params, r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    SendTrackAnlytics("EditPrinter");
                    LoadPrinterList();
                }
            }
            );
        }

        private string GetPrinterName(Printer printer)
        {
            // A printer whose interface is anything other than the enum default is named by its IP
            // address; a printer with the default interface uses PrinterName. This key also
            // selects the debounce timer and the list match on toggle.
            if (printer.PrinterInterface != (int)default(PrinterInterface))
            {
                return printer.IpAddress;
            }

            return printer.PrinterName;
        }

        private void OnToggleEnablePrinter(Printer printer)
        {
            // The toggle work goes through a per-printer debounce timer with LONG_DEBOUNCE_TIME,
            // which is one second.
            var timerKey = this.GetPrinterName(printer) ?? string.Empty;
            // Timers are created on first use and reused afterwards, so repeated toggles of one
            // printer reach the same timer. A null name maps to the empty key.
            if (!_toggleDebounceTimers.TryGetValue(timerKey, out var toggleTimer))
            {
                toggleTimer = new DispatcherTimer();
                _toggleDebounceTimers[timerKey] = toggleTimer;
            }
            toggleTimer.Debounce(async () =>
            {
                // The transaction is taken when the debounced action runs. It is committed even
                // when no matching printer is found, and TryRollback is called on any exception
                // before the alert.
                var trans = SQLiteHelper.Instance.GetDBTransaction();
                try
                {
                    var newPrinter = ObjectCopier.Clone(printer);
                    // Matches by the same rule as GetPrinterName: IP address for non-default
                    // interfaces, printer name otherwise.
                    var index = this.PrinterList.ToList().FindIndex(item => item.PrinterInterface != (int)default(PrinterInterface) ? item.IpAddress.Equals(newPrinter.IpAddress) : item.PrinterName.Equals(newPrinter.PrinterName));
                    if (index > -1)
                    {
                        // Removing and inserting at the same index keeps the row's position while
                        // swapping in the clone.
                        this.PrinterList.RemoveAt(index);
                        this.PrinterList.Insert(index, newPrinter);

                        await SQLiteHelper.Instance.UpdatePrinterList(new List<Printer> { newPrinter }, trans);
                        // The settings event is published only after the database update has
                        // returned without an exception.
                        _ea.GetEvent<PrinterSettingsSentEvent>().Publish();
                        SendTrackAnlytics("ToggleEnablePrinter");
                    }

                    trans.Commit();
                }
                catch (Exception ex)
                {
                    trans.TryRollback();
                    this.ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
                }
            }, TimeSpan.FromSeconds(LONG_DEBOUNCE_TIME));
        }

        #region IDialogAware members

        public event Action<IDialogResult> RequestClose;

        private bool _isClosingDialog;

        /// <summary>
        /// Invokes RequestClose at most once, because _isClosingDialog is never reset. An
        /// InvalidOperationException thrown from the handler is logged and then ignored.
        /// </summary>
        private void SafeRequestClose(IDialogResult dialogResult)
        {
            if (_isClosingDialog)
                return;

            _isClosingDialog = true;
            try
            {
                RequestClose?.Invoke(dialogResult);
            }
            catch (InvalidOperationException ex)
            {
                Log.Information("SafeRequestClose ignored: " + ex.Message);
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// async void, so the alert can wait 300 ms on failure. Every parameter is optional;
        /// without Title, the translated list title plus the app version is used.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(System.Reflection.MethodBase.GetCurrentMethod().Name + " " + this.GetType().Name + "\n");

            try
            {
                if (parameters.ContainsKey("IsTicket"))
                {
                    IsTicket = parameters.GetValue<bool>("IsTicket");
                }

                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }
                else
                {
                    Title = StringExtenstions.Translate("PrinterListTitle") + " v" + Utility.Instance.Version;
                }

                if (parameters.ContainsKey("SelectedPauseSale"))
                {
                    PauseSale = parameters.GetValue<PauseSale>("SelectedPauseSale");
                }

                if (parameters.ContainsKey("PauseSaleStaff"))
                {
                    PauseSaleStaff = parameters.GetValue<Staff>("PauseSaleStaff");
                }

                // Not awaited; LoadPrinterList handles its own errors, so they never reach the
                // catch below.
                LoadPrinterList();

                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                await System.Threading.Tasks.Task.Delay(300);
                this.ShowAlertMessage(ex.Message, StringExtenstions.Translate("DialogConfirmErrorCommonTitle"));
            }
        }

        #endregion IDialogAware members

        #region Show Dialog Messages

        /// <summary>
        /// The alert task is not awaited, so this returns as soon as the dialog has been requested.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, string.Empty, PRINTER_LIST_DIALOG_HOST);
        }

        #endregion Show Dialog Messages

        /// <summary>
        /// Opens the note picker. On OK with at least one note, it joins the notes with ", " and
        /// publishes a ticket message with no printer set, built from PauseSale and the staff name,
        /// then closes this dialog with OK. An empty selection leaves the dialog open.
        /// </summary>
        private void OnBroadCastAll()
        {
            _dialogService.ShowDialogSafe("MQTTPingMessageView", new DialogParameters(), r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var selectedNoteList = r.Parameters.GetValue<List<string>>("SelectedNoteList");
                    if (selectedNoteList.Count > 0)
                    {
                        var note = String.Join(", ", selectedNoteList);
                        // Get Full name of staff on receipt
                        var staffName = ShopHelper.Instance.GetFullNameStaffOnReceipt(PauseSaleStaff);
                        _ea.GetEvent<ChannelMessageTicketEvent>().Publish(new TicketMessage() { tableName = PauseSale.title, note = note, staffName = staffName, remarks = PauseSale.note });
                        SafeRequestClose(new DialogResult(ButtonResult.OK));
                    }
                }
            });
        }

        /// <summary>
        /// Same flow as OnBroadCastAll, except that the message carries the chosen printer.
        /// </summary>
        private void OnBroadCast(Printer printer)
        {
            _dialogService.ShowDialogSafe("MQTTPingMessageView", new DialogParameters(), r =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var selectedNoteList = r.Parameters.GetValue<List<string>>("SelectedNoteList");
                    if (selectedNoteList.Count > 0)
                    {
                        var note = String.Join(", ", selectedNoteList);
                        // Get Full name of staff on receipt
                        var staffName = ShopHelper.Instance.GetFullNameStaffOnReceipt(PauseSaleStaff);
                        var ticketMessage = new TicketMessage() { tableName = PauseSale.title, note = note, staffName = staffName, remarks = PauseSale.note, printer = printer };
                        _ea.GetEvent<ChannelMessageTicketEvent>().Publish(ticketMessage);
                        SafeRequestClose(new DialogResult(ButtonResult.OK));
                    }
                }
            });
        }

        #region Analytics

        /// <summary>
        /// Every event is logged under the PrinterListView name, with the action stored in the
        /// EventAction property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("PrinterListView", new Dictionary<string, string>
            {
                { "EventAction", eventAction },
            });
        }

        private static void SendTrackNavigateAnlytics()
        {
            // This will send an event to AppCenter about:
            // - PrinterListView navigated
            Analytics.TrackEvent("PrinterListView", new Dictionary<string, string>
            {
                { "EventAction", "Navigate" },
            });
        }

        #endregion Analytics
    }
}
