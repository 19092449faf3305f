/*
 * Shows the list of kitchen display devices in a Prism dialog and keeps it in step with the SQLite
 * store. The constructor subscribes to the MQTT reload event. OnDialogOpened does the first load,
 * and OnDialogClosed removes that subscription. Edit, delete and clear-orders each ask the user
 * first, write through SQLiteHelper and reload the list. They then publish
 * KitchenDisplaySettingsSentEvent so other listeners pick up the change. Clear-orders also
 * publishes the affected display on the MQTT order-table event.
 */
namespace solbeto.ViewModels
{

    using Microsoft.AppCenter.Analytics;
    using Prism.Commands;
    using Prism.Events;
    using Prism.Mvvm;
    using Prism.Regions;
    using Prism.Services.Dialogs;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Collections.ObjectModel;
    using System.Reflection;
    using System.Windows.Threading;
    using solbeto.Extensions;
    using solbeto.Helper;
    using solbeto.Model;
    using solbeto.Events;
    using solbeto.DatabaseServices;

    public class KitchenDisplayListViewModel : BindableBase, IDialogAware
    {
        #region private variables
        /// <summary>
        /// Every alert and confirmation dialog raised here passes this host name, so those dialogs
        /// open inside this dialog's own host.
        /// </summary>
        private const string KITCHEN_DISPLAY_LIST_DIALOG_HOST = "KitchenDisplayListDialogHost";
        private DispatcherTimer dispatcherTimer = new DispatcherTimer();
        private readonly IEventAggregator _ea;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// This is only the initial title. OnDialogOpened replaces it with the same text plus a
        /// version suffix.
        /// </summary>
        private string _title = StringExtenstions.Translate("KitchenDisplayListTitle");

        private const double LONG_DEBOUNCE_TIME = 1;

        #endregion

        #region Public getter setter properties

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Built in OnDialogOpened from the translated description followed by the machine's local
        /// IP address.
        /// </summary>
        private string _kitchenDisplayNoDeviceDesc;
        public string KitchenDisplayNoDeviceDesc
        {
            get { return _kitchenDisplayNoDeviceDesc; }
            set { SetProperty(ref _kitchenDisplayNoDeviceDesc, value); }
        }

        /// <summary>
        /// Reloads replace the whole collection rather than editing it, so SetProperty raises a
        /// change for the new reference.
        /// </summary>
        private ObservableCollection<KitchenDisplayData> _kitchenDisplayList;
        public ObservableCollection<KitchenDisplayData> KitchenDisplayList
        {
            get { return _kitchenDisplayList; }
            set { SetProperty(ref _kitchenDisplayList, value); }
        }

        public DelegateCommand<KitchenDisplayData> EditKitchenDisplayCommand { get; set; }
        public DelegateCommand<KitchenDisplayData> DeleteKitchenDisplayCommand { get; set; }
        public DelegateCommand<KitchenDisplayData> ClearOrderAllKitchenDisplayCommand { get; set; }
        public DelegateCommand HelpCommand { get; set; }

        /// <summary>
        /// The token is kept so that OnDialogClosed can remove exactly this subscription.
        /// </summary>
        public SubscriptionToken MQTTReceiveKitchenDisplayReloadSubscribe { get; set; }

        #endregion

        public KitchenDisplayListViewModel(IEventAggregator ea, IDialogService dialogService)
        {
            _ea = ea;
            _dialogService = dialogService;

            // The list starts empty, so index lookups and Count work before the first asynchronous
            // load finishes.
            KitchenDisplayList = new ObservableCollection<KitchenDisplayData>();
            EditKitchenDisplayCommand = new DelegateCommand<KitchenDisplayData>(OnEditKitchenDisplay);
            DeleteKitchenDisplayCommand = new DelegateCommand<KitchenDisplayData>(OnDeleteKitchenDisplay);
            ClearOrderAllKitchenDisplayCommand = new DelegateCommand<KitchenDisplayData>(OnClearOrderAllKitchenDisplay);
            HelpCommand = new DelegateCommand(OnHelp);

            // Each MQTT reload message triggers a fresh read of all kitchen displays from SQLite.
            MQTTReceiveKitchenDisplayReloadSubscribe = _ea.GetEvent<MQTTReceiveKitchenDisplayReloadSentEvent>().Subscribe(LoadKitchenDisplayList);
        }

        /// <summary>
        /// Because this is async void, callers cannot await it and continue at once. Its own
        /// failures are caught here and shown in the dialog host, not thrown to the caller.
        /// </summary>
        private async void LoadKitchenDisplayList()
        {
            try
            {
                var latestRecord = await SQLiteHelper.Instance.GetKitchenDisplayFullAllAsync();
                // A new collection is built from the query result, so every item object is
                // replaced on each reload.
                KitchenDisplayList = new ObservableCollection<KitchenDisplayData>(latestRecord);
            }
            catch (Exception ex)
            {
                Utility.Instance.ShowAlertDialogWithForegroundAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", KITCHEN_DISPLAY_LIST_DIALOG_HOST);
            }
        }

        /// <summary>
        /// True while fewer than seven displays are listed: a count of 6 gives true and 7 gives
        /// false.
        /// </summary>
        private bool OnCanAddKitchenDisplay()
        {
            return KitchenDisplayList.Count < 7;
        }

        /// <summary>
        /// Opens the category picker for one display. On OK it replaces that display's category
        /// rows inside a single transaction.
        /// </summary>
        private void OnEditKitchenDisplay(KitchenDisplayData kitchenDisplay)
        {
            var parameters = new DialogParameters();
            parameters.Add("Title", StringExtenstions.Translate("AddCategoryKitchen") + " v" + Utility.Instance.Version);
            parameters.Add("SubTitle", StringExtenstions.Translate("SpecifyCategoryForKitchenDisplay"));
            // The display's current categories are passed in so the picker opens with the existing
            // selection.
            parameters.Add("RestoreSpecificPrintingCategories", kitchenDisplay.SpecificPrintingCatelgoies);

            _dialogService.ShowDialogSafe("SpecificPrintingCategoryView", parameters, async(r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    // The delete and insert below share this transaction. The category rows are
                    // committed together at the end, or rolled back if either step throws.
                    IDbTransaction dbTransaction = SQLiteHelper.Instance.GetDBTransaction();
                    try
                    {
                        var categories = r.Parameters.GetValue<List<Category>>("SpecificPrintingCategories");
                        // The display is found by ShowId rather than by reference, because a
                        // reload may have replaced the item objects since the command was issued.
                        var index = KitchenDisplayList.ToList().FindIndex(display => display.ShowId.Equals(kitchenDisplay.ShowId));

                        if (index > -1)
                        {
                            // Updates the in-memory item so the list shows the new categories
                            // before the reload completes.
                            KitchenDisplayList[index].SpecificPrintingCatelgoies = categories;

                            // Removes all existing category rows for this display before the new
                            // set is inserted, so the result is a full replacement.
                            await SQLiteHelper.Instance.DeleteSpecificPrintingCategoryByIds(new List<string>() { KitchenDisplayList[index].ShowId }, dbTransaction);
                            // Builds one row per chosen category, with the display's ShowId stored
                            // as printerId. For example, three chosen categories produce three
                            // rows that share the same printerId.
                            var specificPrintingCategories = categories.Select(category => new SpecificPrintingCategory() { 
                            
                                printerId = KitchenDisplayList[index].ShowId,
                                categoryId = category._id
                            }).ToList();
                            
                            await SQLiteHelper.Instance.AddSpecificPrintingCategory(specificPrintingCategories, dbTransaction);
                            // Starts a reload without awaiting it and then notifies other
                            // listeners that kitchen display settings changed.
                            LoadKitchenDisplayList();
                            _ea.GetEvent<KitchenDisplaySettingsSentEvent>().Publish();
                        }
                        else
                        {
                            Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "ไม่สามารถแก้ไขได้", "", KITCHEN_DISPLAY_LIST_DIALOG_HOST);
                        }


                        // Commit also runs on the not-found branch, where nothing was written.
                        dbTransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        dbTransaction.TryRollback();
                        Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", KITCHEN_DISPLAY_LIST_DIALOG_HOST);
                    }
                    // The reference is dropped once the transaction has been committed or rolled
                    // back.
                    dbTransaction = null;
                }
            });
        }

        /// <summary>
        /// Asks for confirmation, then deletes the display record and removes the display from the
        /// list.
        /// </summary>
        private void OnDeleteKitchenDisplay(KitchenDisplayData kitchenDisplay)
        {
            Utility.Instance.ShowDeleteDialogAsync(StringExtenstions.Translate("DeleteKitchenDisplay"), StringExtenstions.Translate("AreYourSureYouWantToDeleteDevice"), StringExtenstions.Translate("DialogConfirmBtn"), StringExtenstions.Translate("DialogCancelBtn"), KITCHEN_DISPLAY_LIST_DIALOG_HOST, async (result) =>
            {
                if (result)
                {
                    try
                    {
                        // Looks the display up by ShowId in the current collection, since reloads
                        // replace the item objects.
                        var index = KitchenDisplayList.ToList().FindIndex(display => display.ShowId.Equals(kitchenDisplay.ShowId));
                        if (index > -1)
                        {
                            await SQLiteHelper.Instance.DeleteKitchenDisplayById(KitchenDisplayList[index].ShowId);
                            // The item is removed locally first so the view updates at once. The
                            // reload that follows replaces the whole list from the store.
                            KitchenDisplayList.RemoveAt(index);
                            LoadKitchenDisplayList();
                            _ea.GetEvent<KitchenDisplaySettingsSentEvent>().Publish();
                        }
                        else
                        {
                            Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "ไม่สามารถลบได้", "", KITCHEN_DISPLAY_LIST_DIALOG_HOST);
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", KITCHEN_DISPLAY_LIST_DIALOG_HOST);
                    }
                }
            });

        }

        /// <summary>
        /// Asks for confirmation, then wipes every stored order table for one display and pushes
        /// the emptied display over MQTT.
        /// </summary>
        private void OnClearOrderAllKitchenDisplay(KitchenDisplayData kitchenDisplay)
        {
            Utility.Instance.ShowDeleteDialogAsync("ลบออเดอร์ทั้งหมด", "ยืนยันการลบออเดอร์ทั้งหมด ใช่หรือไม่?", StringExtenstions.Translate("DialogConfirmBtn"), StringExtenstions.Translate("DialogCancelBtn"), KITCHEN_DISPLAY_LIST_DIALOG_HOST, async (result) =>
            {
                if (result)
                {
                    try
                    {
                        var index = KitchenDisplayList.ToList().FindIndex(display => display.ShowId.Equals(kitchenDisplay.ShowId));
                        if(index > -1)
                        {
                            // The in-memory order tables are cleared first, so the display sent
                            // over MQTT below carries an empty order list.
                            KitchenDisplayList[index].KitchenDisplayOrderTables.Clear();
                            await SQLiteHelper.Instance.DeleteKitchenDisplayOrderTableByKitchenId(KitchenDisplayList[index].ShowId);
                            _ea.GetEvent<KitchenDisplaySettingsSentEvent>().Publish();
                            // Only the affected display is sent, wrapped in a one-item list
                            // because the event payload is a list.
                            List<KitchenDisplayData> displaysToMqttSent = new List<KitchenDisplayData>(){KitchenDisplayList[index]};
                            _ea.GetEvent<MQTTKitchenDisplayOrderTableAllSentEvent>().Publish(displaysToMqttSent);
                            LoadKitchenDisplayList();
                        }
                        else
                        {
                            Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), "ไม่สามารถลบได้", "", KITCHEN_DISPLAY_LIST_DIALOG_HOST);
                        }

                    }
                    catch (Exception ex)
                    {
                        Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", KITCHEN_DISPLAY_LIST_DIALOG_HOST);
                    }
                }
            });
        }

        private void OnHelp()
        {
            Utility.OpenUrl("https://www.youtube.com/watch?v=wWIyblM1Ohw&list=PLLY3S2Fbhi2Dc844wSqlG98xsAWrECxqY");
        }

        #region Track Anlytics

        /// <summary>
        /// Records an analytics event under this view's name with the given action string.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("KitchenDisplayListView", new Dictionary<string, string> {
                                       { "EventAction", eventAction} });
        }

        /// <summary>
        /// Records the same analytics event with the fixed action Navigate.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("KitchenDisplayListView", new Dictionary<string, string> {
                                       { "EventAction", "Navigate"} });
        }

        #endregion Track Anlytics

        #region IDialogAware initial required method

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is never blocked.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        /// <summary>
        /// Removes the MQTT reload handler so a closed dialog no longer reloads on incoming
        /// messages.
        /// </summary>
        public void OnDialogClosed()
        {
            _ea.GetEvent<MQTTReceiveKitchenDisplayReloadSentEvent>().Unsubscribe(MQTTReceiveKitchenDisplayReloadSubscribe);
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {

            // Logs the method name and the view model's type name when the dialog opens.
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            try
            {
                // The title gets the application version appended, as the edit dialog title does.
                Title = StringExtenstions.Translate("KitchenDisplayListTitle") + " v" + Utility.Instance.Version;
                // This load runs without being awaited, and its errors are handled inside
                // LoadKitchenDisplayList. The catch below therefore covers the title, IP lookup
                // and analytics steps.
                LoadKitchenDisplayList();
                KitchenDisplayNoDeviceDesc = StringExtenstions.Translate("KitchenDisplayNoDeviceDesc") + " : " +  Utility.Instance.GetLocalIPAddress();
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // Waits 300 ms before the alert is shown.
                await Task.Delay(300);
                Utility.Instance.ShowAlertDialogAsync(StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message, "", KITCHEN_DISPLAY_LIST_DIALOG_HOST);
            }
        }

        #endregion IDialogAware initial required method

    }

}
