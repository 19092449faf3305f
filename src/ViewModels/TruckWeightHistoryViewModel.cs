/*
 * Shows the paused truck weighings stored in SQLite, newest first, inside a Prism dialog, and lets
 * the user delete one or resume one. Opening the dialog calls LoadData, which rebuilds PauseList
 * and its bound collection view. Deleting asks for confirmation on this dialog's host, removes the
 * row and reloads the list. Resuming closes the dialog with an OK result that carries the chosen
 * pause. Errors are written to a JSON error log and shown as an alert on the same dialog host.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Xml;
using Prism.Events;
using Prism.Mvvm;
using Serilog;
using Serilog.Exceptions;
using System.Net.NetworkInformation;
using Prism.Services.Dialogs;

namespace solbeto.ViewModels
{
public class TruckWeightHistoryViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host identifier passed to every confirm and alert call here, so those popups open inside
        /// this dialog rather than elsewhere in the window.
        /// </summary>
        private const string TRUCK_WEIGHT_HISTORY_DIALOG_HOST = "TruckWeightHistoryDialogHost";
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        private readonly IShopsRepository _repository;
        private readonly RealmManager _realmManager;

        #region Properties
        /// <summary>
        /// Prism's dialog service reads Title from IDialogAware for the dialog window's caption, so
        /// this initial text is what the user sees.
        /// </summary>
        private string _title = "พักการชั่ง (โหมดรถบรรทุก)";

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Created lazily on first access and bound per row, so the view passes the row's
        /// TruckWeightingPause as the command parameter.
        /// </summary>
        private DelegateCommand<TruckWeightingPause> _removeItemPauseWeightingCommand;
        public DelegateCommand<TruckWeightingPause> RemoveItemPauseWeightingCommand =>
            _removeItemPauseWeightingCommand ?? (_removeItemPauseWeightingCommand = new DelegateCommand<TruckWeightingPause>(OnRemoveItem));

        /// <summary>
        /// Like the remove command, this is lazily created and receives the clicked row, which
        /// OnSelectItem hands back to the dialog's caller.
        /// </summary>
        private DelegateCommand<TruckWeightingPause> _resumeWeightingCommand;
        public DelegateCommand<TruckWeightingPause> ResumeWeightingCommand =>
            _resumeWeightingCommand ?? (_resumeWeightingCommand = new DelegateCommand<TruckWeightingPause>(OnSelectItem));
        private bool _isLoading;
        public bool isLoading
        {
            get { return _isLoading; }
            set
            {
                SetProperty(ref _isLoading, value);
            }
        }

        private ListCollectionView _truckWeightHistoryListCollectionView;
        public ListCollectionView TruckWeightHistoryListCollectionView
        {
            get { return _truckWeightHistoryListCollectionView; }
            set { SetProperty(ref _truckWeightHistoryListCollectionView, value); }
        }
        /// <summary>
        /// LoadData replaces this collection on every load instead of changing it in place, which
        /// is why the collection view is fetched again after each assignment.
        /// </summary>
        private ObservableCollection<TruckWeightingPause> _pauseList;

        public ObservableCollection<TruckWeightingPause> PauseList
        {
            get { return _pauseList; }
            set { SetProperty(ref _pauseList, value); }
        }

        private SolveNorettings _solveNorettings;

        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }

        private Shop _shopSetting;

        public Shop ShopSetting
        {
            get { return _shopSetting; }
            set { SetProperty(ref _shopSetting, value); }
        }

        private PermissionData _permission;

        public PermissionData Permission
        {
            get { return _permission; }
            set { SetProperty(ref _permission, value); }
        }

        private int _printInvoiceMultipleMaxCount;

        public int PrintInvoiceMultipleMaxCount
        {
            get { return _printInvoiceMultipleMaxCount; }
            set { SetProperty(ref _printInvoiceMultipleMaxCount, value); }
        }
        private int _printInvoiceMultipleSuccessCount;

        public int PrintInvoiceMultipleSuccessCount
        {
            get { return _printInvoiceMultipleSuccessCount; }
            set { SetProperty(ref _printInvoiceMultipleSuccessCount, value); }
        }

        private PauseSale _lastSelectedPauseSale;

        public PauseSale LastSelectedPauseSale
        {
            get { return _lastSelectedPauseSale; }
            set { SetProperty(ref _lastSelectedPauseSale, value); }
        }

        private Serilog.Core.Logger _log;
        private Serilog.Core.Logger _logError;
        #endregion

        #region Constructors
        /// <summary>
        /// Builds two private file loggers. The information log uses a text template, rolls daily
        /// or at 1 GiB and keeps 14 files. The error log writes JSON with destructured exception
        /// details and keeps 7 files.
        /// </summary>
        public TruckWeightHistoryViewModel(IDialogService dialogService, IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _dialogService = dialogService;
            _realmManager = new RealmManager();
            _repository = repository;

            string _appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";
             _log = new Serilog.LoggerConfiguration()
                .WriteTo.File(Path.Combine(_appData, "log.txt"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1073741824, rollOnFileSizeLimit: true, retainedFileCountLimit: 14, rollingInterval: Serilog.RollingInterval.Day)
                .CreateLogger();
            _logError = new Serilog.LoggerConfiguration()
            .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder().WithDefaultDestructurers())
            .WriteTo.File(formatter: new Serilog.Formatting.Json.JsonFormatter("\n\n"), path: Path.Combine(_appData, "error.txt"), fileSizeLimitBytes: 1073741824, rollOnFileSizeLimit: true, retainedFileCountLimit: 7, rollingInterval: Serilog.RollingInterval.Day)
            .CreateLogger();
        }
        #endregion
        /// <summary>
        /// Stores the reported progress index, and once it equals the expected total both counters
        /// go back to zero. For example, with a total of 3, the values 1 and 2 are kept, and 3
        /// resets both counters to 0.
        /// </summary>
        private void ReceivePrintInvoiceMultipleSuccess(int indexCount)
        {
            PrintInvoiceMultipleSuccessCount = indexCount;

            if (PrintInvoiceMultipleSuccessCount == PrintInvoiceMultipleMaxCount)
            {
                PrintInvoiceMultipleMaxCount = 0;
                PrintInvoiceMultipleSuccessCount = 0;
            }
        }
        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }
        #region Methods

        /// <summary>
        /// Because this is async void, callers cannot await it or catch its exceptions, so every
        /// failure is caught and reported here. Sorting by id descending turns ids 4, 9 and 7 into
        /// 9, 7 and 4.
        /// </summary>
        private async void LoadData()
        {
            try
            {
            var pauseSales = await SQLiteHelper.Instance.GetTruckWeightingPause();
            pauseSales = pauseSales.OrderByDescending(item => item.id).ToList();
            PauseList = new ObservableCollection<TruckWeightingPause>(pauseSales);

            // WPF returns a ListCollectionView as the default view for a list-based collection
            // like ObservableCollection, so the cast matches the new PauseList. The view is tied
            // to that collection instance.
            TruckWeightHistoryListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(PauseList);
            RaisePropertyChanged("TruckWeightHistoryListCollectionView");
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                await Task.Delay(300);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }
        /// <summary>
        /// The delete only runs if the user confirms and the row has an id. A null id leaves both
        /// the database and the list unchanged. After the delete finishes, the list is reloaded
        /// from SQLite.
        /// </summary>
        private void OnRemoveItem(TruckWeightingPause truckWeightingPause)
        {
            Utility.Instance.ShowConfirmDialog(
                "",
                "DeleteConfirmationDialog".Translate(),
                "Yes".Translate(),
                "No".Translate(),
                TRUCK_WEIGHT_HISTORY_DIALOG_HOST,
                async (result) =>
                {
                    if (result)
                    {
                        int? id = truckWeightingPause.id;
                        if (id != null)
                        {
                            await SQLiteHelper.Instance.DeleteTruckWeightingPause(id.Value);
                            // LoadData is not awaited, so the confirm callback returns before the
                            // refreshed list has been assigned.
                            LoadData();
                        }
                    }
                }
            );
        }

        /// <summary>
        /// A null row is ignored and the dialog stays open. Otherwise the dialog closes with
        /// ButtonResult.OK. The caller must read the pause back under the key
        /// "TruckWeightingPause", so renaming that key breaks the resume path.
        /// </summary>
        private async void OnSelectItem(TruckWeightingPause truckWeightingPause)
        {
            try
            {
                if (truckWeightingPause == null)
                    return;
                DialogParameters param = new DialogParameters
                {
                    { "TruckWeightingPause", truckWeightingPause }
                };
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, param));
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                await Task.Delay(300);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }

        }

        /// <summary>
        /// Adds the current staff info to each entry. Any exception from logging is swallowed, so a
        /// logging failure never interrupts the caller.
        /// </summary>
        private void WriteLogInfomationFile(string content)
        {
            try
            {
                string contentText = content + "  |  Staff: " + Utility.Instance.StaffInfo + "\n";

                _log.Information(contentText);
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// The alert call is not awaited, so the method returns as soon as the alert has been
        /// requested.
        /// </summary>
        private void ShowAlertMessage(string message, string title)
        {
            Utility.Instance.ShowAlertDialogAsync(title, message, "Ok".Translate(), TRUCK_WEIGHT_HISTORY_DIALOG_HOST);
        }
        #endregion

        #region Analytics

        /// <summary>
        /// Both analytics helpers send the same event name and tell actions apart by the
        /// "EventAction" property. This helper takes a caller-supplied action, while the next one
        /// always sends "Navigate".
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("PauseSaleView", new Dictionary<string, string>(){
            {
                "EventAction", eventAction
            }
            });
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("PauseSaleView", new Dictionary<string, string>(){
            {
                "EventAction", "Navigate"
            }
            });
        }
        #endregion
        #region IDialogHostAware

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Always returns true, so the dialog can be closed at any time, including while a load is
        /// still running.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        /// <summary>
        /// Entry point when the dialog opens; it writes to the global Serilog logger, not the
        /// private file loggers. LoadData is async void and handles its own errors, so this catch
        /// mainly covers the synchronous analytics call.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {this.GetType().Name}\n");

            try
            {
                LoadData();
                SendTrackNavigateAnlytics();
            }
            catch (Exception e)
            {
                _logError.Error(e, e.Message);
                await Task.Delay(300);
                ShowAlertMessage(e.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        #endregion
    }
}
