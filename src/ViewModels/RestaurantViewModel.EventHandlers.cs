/*
 * Runs the restaurant table dialog: the constructor builds two file loggers and the bound
 * collections, then subscribes to Prism events. Which MQTT events it subscribes to depends on the
 * mode flags in Utility.Instance.SolveNorettings. Table-update handlers recompute totals through
 * ShopHelper's raw summary, summary and new-pause-sale chain, then save the sale with
 * PauseSaleHelper. MQTT response handlers share the pending-request state in LastTopic,
 * LastDataForMQTT and LastDataForPrint. Each one stops the MQTT timeout and either finishes the
 * request or sends the next one. Cell-size handlers change the grid or designer cell size within
 * fixed bounds and save the result straight away.
 */
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using Serilog;
using Serilog.Exceptions;
using Serilog.Formatting.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        private string _title = "RestaurantTitle".Translate();

        /// <summary>
        /// Starts as an empty list rather than null, so code that reads it before products are
        /// loaded sees no items instead of failing.
        /// </summary>
        private List<Product> _baseProductList = new List<Product>();

        // Grid layout mode cell size properties
        private int _cellWidth = 250;
        /// <summary>
        /// Designer-mode cell size (any TableLayoutMode other than 0). The handlers below keep
        /// width within 50–400 and height within 50–250, and apply it to the selected tables.
        /// </summary>
        private int _cellHeight = 150;

        // Basic Grid layout mode cell size (fixed backup)
        private int _gridCellWidth = 250;
        /// <summary>
        /// Grid-mode cell size, with the same bounds as the designer size. It is saved in
        /// SolveNorettings.restDisplayTableCellSize as text such as "250x150".
        /// </summary>
        private int _gridCellHeight = 150;

        // Multi-select support for layout designer
        private HashSet<int> _selectedTableNos = new HashSet<int>();

        // Designer Canvas properties for full screen scaling
        private double _designerCanvasWidth = 800;
        private double _designerCanvasHeight = 600;
        /// <summary>
        /// A scale of 1.0 means the designer canvas is drawn at its unscaled 800x600 size.
        /// </summary>
        private double _designerCanvasScale = 1.0;
        private bool _isShowDesignerGridLines = true;


        /// <summary>
        /// Order matters here: the collections are created before any event subscription, so a
        /// handler that fires early never finds them null.
        /// </summary>
        public RestaurantViewModel(
            IEventAggregator ea, IDialogService dialogService,
            IShopsRepository repository
            )
        {
            _ea = ea;
            _dialogService = dialogService;
            _repository = repository;
            // Sets a flag on the shared Utility instance; this constructor sets it to true and
            // does not reset it.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;


            // Both logs live in one folder under the user's local application data directory.
            string uiLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OBLAREX\Logs";
            // Information log in plain text: rolls daily, caps each file at 1073741824 bytes
            // (2^30, one GiB) and keeps 14 files. shared: true lets other loggers or processes
            // write to the same file.
            _log = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(uiLogFolder, "log.txt"), fileSizeLimitBytes: 1073741824, shared: true, rollingInterval: RollingInterval.Day, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", retainedFileCountLimit: 14)
                .CreateLogger();
            // Error log: written as JSON with exception details destructured, same size cap, daily
            // rolling, and only 7 files kept.
            _logError = new LoggerConfiguration()
                .Enrich.WithExceptionDetails(new Serilog.Exceptions.Core.DestructuringOptionsBuilder()
                    .WithDefaultDestructurers())
                .WriteTo.File(new JsonFormatter("\n\n", true), Path.Combine(uiLogFolder, "error.txt"), fileSizeLimitBytes: 1073741824, shared: true, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                .CreateLogger();

            StatusList = new List<StringData>();
            PauseSaleList = new ObservableCollection<PauseSale>();
            ActionPauseSaleList = new ObservableCollection<PauseSale>();
            PauseSaleGroups = new ObservableCollection<PauseSaleGroup>();
            // Takes the default collection view of PauseSaleGroups, so sorting or filtering
            // applied to it affects what WPF bindings on that collection display.
            PauseSaleGroupListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(PauseSaleGroups);
            MyMessageQueue = new SnackbarMessageQueue();
            KitchenDisplayList = new List<KitchenDisplayData>();
            TitleTableList = new List<PauseSale>();

            

            // && binds tighter than ||, giving three alternatives: POSPOS enabled in parent mode,
            // private enabled in parent mode, or neither enabled. Example: POSPOS enabled with the
            // parent flag off fails all three and takes the else branch.
            if (Utility.Instance.SolveNorettings.isEnableMQTTPOSPOS && Utility.Instance.SolveNorettings.isMQTTPOSPOSParentMode
                || (Utility.Instance.SolveNorettings.isEnableMQTTPrivate && Utility.Instance.SolveNorettings.isMQTTPrivateParentMode
                || (!Utility.Instance.SolveNorettings.isEnableMQTTPrivate && !Utility.Instance.SolveNorettings.isEnableMQTTPOSPOS)))       //Normal or Parent Mode
            {
                _mqttOrderAllEvent = _ea.GetEvent<MQTTOrderAllSentEvent>();
                _mqttOrderAllForChildEvent = _ea.GetEvent<MQTTReceiveOrderAllForChildSentEvent>();
                _printInvoiceMultipleSuccessSentEvent = _ea.GetEvent<PrintInvoiceMultipleSuccessSentEvent>();

               
                // Both order-all events go to the same OnUpdatePauseSaleAll handler. No
                // ThreadOption is given, so Prism calls it on the publisher's thread.
                _mqttOrderAllToken = _mqttOrderAllEvent.Subscribe(OnUpdatePauseSaleAll);
                _mqttReceiveOrderAllForChildToken = _mqttOrderAllForChildEvent.Subscribe(OnUpdatePauseSaleAll);
                // Marshalled to the UI thread because the handler writes properties that views may
                // bind to.
                _printInvoiceMultipleSuccessToken = _printInvoiceMultipleSuccessSentEvent.Subscribe(ReceivePrintInvoiceMultipleSuccess, ThreadOption.UIThread);
            }
            else                                                                                //OBLAREX or Private Child Mode
            {
                _getOrderResponseEvent = _ea.GetEvent<MQTTGetOrderResponseEvent>();
                _summaryByDeviceResponseEvent = _ea.GetEvent<MQTTSummaryByDeviceResponseEvent>();
                _summaryRealtimeResponseEvent = _ea.GetEvent<MQTTSummaryRealtimeResponseEvent>();
                _clientRequestDoneEvent = _ea.GetEvent<MQTTClientRequestDoneEvent>();

                // Replies to requests this dialog sends. They run on the UI thread because they
                // change bound collections, the loading indicator and the detail popup.
                _getOrderResponseToken = _getOrderResponseEvent.Subscribe(OnGetOrderResponse, ThreadOption.UIThread);
                _summaryByDeviceResponseToken = _summaryByDeviceResponseEvent.Subscribe(OnSummaryByDeviceResponse, ThreadOption.UIThread);
                _summaryRealtimeResponseToken = _summaryRealtimeResponseEvent.Subscribe(OnSummaryByRealtimeResponse, ThreadOption.UIThread);
                _clientRequestDoneToken = _clientRequestDoneEvent.Subscribe(OnClientRequestDone, ThreadOption.UIThread);
            }

            // Promotion reloads are subscribed in every mode, outside the parent/child branch.
            _reloadPromotionListSentEvent = _ea.GetEvent<ReloadPromotionListSentEvent>();
            _reloadPromotionListToken = _reloadPromotionListSentEvent.Subscribe(OnReloadPromotionList);

            DispatcherTimerLastUpdate();
            DispatcherTimeoutMqtt();
           
            // The sub-table and main-table updates run on the publisher's thread and work on
            // whatever SelectedPauseSale is at that moment.
            _updateSubTablePauseSaleSentEvent = _ea.GetEvent<UpdateSubTablePauseSaleSentEvent>();
            _updateSubTablePauseSaleToken = _updateSubTablePauseSaleSentEvent.Subscribe(OnUpdateSubTablePauseSale);

            _updateMainTablePauseSaleSentEvent = _ea.GetEvent<UpdateMainTablePauseSaleSentEvent>();
            _updateMainTablePauseSaleToken = _updateMainTablePauseSaleSentEvent.Subscribe(OnUpdateMainTablePauseSale);

            _ea.GetEvent<RestoreHiddenTableSentEvent>().Subscribe(OnRestoreHiddenTables, ThreadOption.UIThread);
            _ea.GetEvent<GroupVisibilityChangedEvent>().Subscribe(OnGroupVisibilityChanged, ThreadOption.UIThread);

            // Subscribe to global idle event to close restaurant window
            _applicationIdleEvent = _ea.GetEvent<ApplicationIdleEvent>();
            // Going idle closes the dialog with a Cancel result through RequestClose.
            _applicationIdleEventToken = _applicationIdleEvent.Subscribe(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                });
            }, ThreadOption.UIThread);
        }

        /// <summary>
        /// Expects value to be a JSON list of SubTableData. For each sub-table it runs that
        /// sub-table's products through the same receipt chain as the main table and keeps only the
        /// resulting total. The updated list is then stored on the selected sale and saved by table
        /// number. Does nothing if no sale is selected.
        /// </summary>
        private async void OnUpdateSubTablePauseSale(string value)
        {
            if (SelectedPauseSale == null) { return; }
            // Deserialized once from the selected sale and reused for every sub-table, so all
            // sub-tables share the same merchant fee.
            MerchantFeeData merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(SelectedPauseSale.merchant_fee);
            List<SubTableData> subTableList = Utility.Instance.DeserializeObjectList<SubTableData>(value);
            for (int i = 0; i < subTableList.Count; i++)
            {
                var subTable = subTableList[i];
                List<Product> productList = subTable.productList;
                // Extra discounts are always an empty list here; promotions and relation-price
                // data come from RawSummaryReceipt, which OnReloadPromotionList keeps up to date.
                RawSummaryReceipt rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(SelectedPauseSale, productList, RawSummaryReceipt.Promotions, new List<DiscountExtra>(), SolveNorettings, ShopSetting, false, relationPriceParentDict: RawSummaryReceipt.RelationPriceParentDict, relationPriceDict: RawSummaryReceipt.RelationPriceDict, merchantFeeList: RawSummaryReceipt.MerchantFeeList, merchantFee: merchantFee);
                SummaryReceipt summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);
                PauseSale newPauseSale = ShopHelper.Instance.GetNewPauseSale(SelectedPauseSale, productList, summaryReceipt, true);
                // Only total is copied back; sub_total, service charge and the other computed
                // fields of newPauseSale are discarded for sub-tables.
                subTableList[i].total = newPauseSale.total;
            }
            // An empty list is stored as null rather than as a serialized empty array.
            SelectedPauseSale.sub_table_list = subTableList.Count > 0 ? Utility.Instance.SerializeObject(subTableList) : null;
            await PauseSaleHelper.Instance.UpdateByTableNo(SelectedPauseSale);
        }

        /// <summary>
        /// Expects value to be a JSON product list for the main table. It recomputes the receipt,
        /// copies the products and the four money fields onto the selected sale, saves it, and only
        /// then tells the UI.
        /// </summary>
        private async void OnUpdateMainTablePauseSale(string value)
        {
            if (SelectedPauseSale == null) { return; }
            MerchantFeeData merchantFee = Utility.Instance.DeserializeObject<MerchantFeeData>(SelectedPauseSale.merchant_fee);
            List<Product> productList = Utility.Instance.DeserializeObjectList<Product>(value);
            RawSummaryReceipt rawSummaryReceipt = ShopHelper.Instance.GetRawSummaryReceipt(SelectedPauseSale, productList, RawSummaryReceipt.Promotions, new List<DiscountExtra>(), SolveNorettings, ShopSetting, false, relationPriceParentDict: RawSummaryReceipt.RelationPriceParentDict, relationPriceDict: RawSummaryReceipt.RelationPriceDict, merchantFeeList: RawSummaryReceipt.MerchantFeeList, merchantFee: merchantFee);
            SummaryReceipt summaryReceipt = ShopHelper.Instance.GetSummaryReceipt(rawSummaryReceipt);
            PauseSale newPauseSale = ShopHelper.Instance.GetNewPauseSale(SelectedPauseSale, productList, summaryReceipt, true);

            // Copied field by field instead of replacing SelectedPauseSale, so the selected object
            // and its other fields (merchant_fee, sub_table_list and so on) stay the same.
            SelectedPauseSale.product_list = newPauseSale.product_list;
            SelectedPauseSale.total = newPauseSale.total;
            SelectedPauseSale.sub_total = newPauseSale.sub_total;
            SelectedPauseSale.service_charge_total = newPauseSale.service_charge_total;
            SelectedPauseSale.amount = newPauseSale.amount;
            await PauseSaleHelper.Instance.UpdateByTableNo(SelectedPauseSale);

            // The reference has not changed, so the change is raised by hand to make bindings
            // re-read the mutated fields; Refresh re-applies the list view's sort and filter to
            // the new totals.
            RaisePropertyChanged("SelectedPauseSale");
            PauseSaleListCollectionView?.Refresh();
        }

        private void OnReloadPromotionList(List<Promotion> list)
        {
            // Replaces the promotions used by later receipt calculations in the two table-update
            // handlers above.
            RawSummaryReceipt.Promotions = list;
        }

        /// <summary>
        /// Failures while publishing the print or kitchen-display request are written to the error
        /// log and shown to the user; they do not propagate.
        /// </summary>
        void PublishPrintAndKitchenDisplayPauseSaleSentEvent(PauseSale pauseSale)
        {
            try
            {
                _ea.GetEvent<PrintAndKitchenDisplayPauseSaleSentEvent>().Publish(new PrintPauseSale() { pauseSale = pauseSale });
            }
            catch (System.Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Handles the completion notice for a request sent in child mode. It stops the timeout,
        /// hides loading, then chooses a follow-up by substring match on the topic. Example:
        /// "5/update/order/response" contains "update/order/response", so the saved sale is
        /// printed.
        /// </summary>
        void OnClientRequestDone((string topic, MQTTPaymentResponse client) body)
        {
            string topic = body.topic;
            MQTTPaymentResponse client = body.client;

            _log.Information($"OnClientRequestDone => {topic}\n");

            StopMqttTimeout();
            HideLoading();

            if (topic.Contains("create/order/response") || topic.Contains("update/order/response"))
            {
                PublishPrintAndKitchenDisplayPauseSaleSentEvent(LastDataForPrint);
                // Cleared after publishing so the same sale is not printed again by a later
                // response.
                LastDataForPrint = null;
            }
            else if (topic.Contains("manage/table/response"))       //For Edit PauseSale
            {
                OnEditPauseSale();
            }
            else if (topic.Contains("move/split/response"))
            {
                // A split move passes false to OnCancelAction, while move-all and merge-all below
                // pass true.
                OnCancelAction(false);
            }
            else if (topic.Contains("move/all/response") || topic.Contains("merge/all/response"))
            {
                OnCancelAction(true);
            }  

            // Pending state is cleared for every topic, including ones that match no branch.
            LastTopic = "";
            LastDataForMQTT = null;
        }
        private void OnRefresh()
        {
            if (PauseSaleListCollectionView != null)
                PauseSaleListCollectionView.Refresh();
        }
        
        /// <summary>
        /// Grid mode steps GridCellWidth by one up to 400. Designer mode first requires a selected
        /// table, then steps CellWidth and resizes the selected tables. The save runs even when the
        /// limit blocked the change, but not when the selection check returned early.
        /// </summary>
        private void OnIncreaseCellWidth()
        {
            if (TableLayoutMode == 0) // Grid
            {
                if (GridCellWidth < 400) GridCellWidth += 1;
            }
            else // Designer
            {
                // A selection is either the single SelectedTableNo or a non-empty SelectedTableNos
                // set; either one is enough.
                if (SelectedTableNo == null && (SelectedTableNos == null || SelectedTableNos.Count == 0))
                {
                    ShowAlertMessage("กรุณาเลือกโต๊ะก่อน", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }

                if (CellWidth < 400)
                {
                    CellWidth += 1;
                    ResizeSelectedTablesToCurrentCellSize();
                }
            }

            // Save to database
            SaveCellSizeSetting();
        }
        
        /// <summary>
        /// Mirror of the width increase, with a floor of 50: at width 50 nothing changes, but the
        /// setting is still saved.
        /// </summary>
        private void OnDecreaseCellWidth()
        {
            if (TableLayoutMode == 0) // Grid
            {
                if (GridCellWidth > 50) GridCellWidth -= 1;
            }
            else // Designer
            {
                if (SelectedTableNo == null && (SelectedTableNos == null || SelectedTableNos.Count == 0))
                {
                    ShowAlertMessage("กรุณาเลือกโต๊ะก่อน", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }

                if (CellWidth > 50)
                {
                    CellWidth -= 1;
                    ResizeSelectedTablesToCurrentCellSize();
                }
            }

            // Save to database
            SaveCellSizeSetting();
        }
        
        /// <summary>
        /// Same pattern for height, with a ceiling of 250 instead of 400.
        /// </summary>
        private void OnIncreaseCellHeight()
        {
            if (TableLayoutMode == 0) // Grid
            {
                if (GridCellHeight < 250) GridCellHeight += 1;
            }
            else // Designer
            {
                if (SelectedTableNo == null && (SelectedTableNos == null || SelectedTableNos.Count == 0))
                {
                    ShowAlertMessage("กรุณาเลือกโต๊ะก่อน", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }

                if (CellHeight < 250)
                {
                    CellHeight += 1;
                    ResizeSelectedTablesToCurrentCellSize();
                }
            }

            // Save to database
            SaveCellSizeSetting();
        }
        
        /// <summary>
        /// Same pattern for height, with a floor of 50.
        /// </summary>
        private void OnDecreaseCellHeight()
        {
            if (TableLayoutMode == 0) // Grid
            {
                if (GridCellHeight > 50) GridCellHeight -= 1;
            }
            else // Designer
            {
                if (SelectedTableNo == null && (SelectedTableNos == null || SelectedTableNos.Count == 0))
                {
                    ShowAlertMessage("กรุณาเลือกโต๊ะก่อน", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }

                if (CellHeight > 50)
                {
                    CellHeight -= 1;
                    ResizeSelectedTablesToCurrentCellSize();
                }
            }

            // Save to database
            SaveCellSizeSetting();
        }

        /// <summary>
        /// Grid mode writes the size as "WxH" (for example 120x80) into SolveNorettings and saves
        /// it. Designer mode saves it through SaveLayoutSettings(true), since each table carries
        /// its own size.
        /// </summary>
        private void SaveCellSizeSetting()
        {
            if (TableLayoutMode == 0) // Grid
            {
                SolveNorettings.restDisplayTableCellSize = $"{GridCellWidth}x{GridCellHeight}";
                SaveCurrentSolveNorettingsInDatabase();
            }
            else // Designer
            {
                SaveLayoutSettings(true);
            }
        }

        /// <summary>
        /// Asks for a size as text prefilled with the current mode's "WxH". Valid input is clamped
        /// and applied to the grid cell, or to the designer cell and the selected tables, then
        /// saved. Cancel, blank or unparsable input leaves everything unchanged and saves nothing.
        /// </summary>
        private void OnSetCustomCellSize()
        {
            // Check selection for Designer mode
            if (TableLayoutMode == 1)
            {
                if (SelectedTableNo == null && (SelectedTableNos == null || SelectedTableNos.Count == 0))
                {
                    ShowAlertMessage("กรุณาเลือกโต๊ะก่อน", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }
            }

            string currentSize = TableLayoutMode == 0 ? $"{GridCellWidth}x{GridCellHeight}" : $"{CellWidth}x{CellHeight}";

            var p = new DialogParameters { { "Title", "CustomSize".Translate() }, { "InputText", currentSize }, { "OKButtonText", "DialogOkBtn".Translate() }, { "CancelButtonText", "DialogCancelBtn".Translate() } };
            _dialogService.ShowDialogSafe("SimpleTextInputDialogView", p, result =>
            {
                if (result.Result == ButtonResult.OK)
                {
                    var s = result.Parameters.GetValue<string>("InputText");
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        // Lower-casing first lets "120X80" split the same way as "120x80"; spaces
                        // around each number are trimmed below.
                        var p2 = s.ToLower().Split('x');
                        // Exactly two parts are needed, so "1x2x3" or "120" is ignored. Example:
                        // "500 x 30" gives w=500, clamped to 400, and h=30, raised to 50.
                        if (p2.Length == 2 && int.TryParse(p2[0].Trim(), out int w) && int.TryParse(p2[1].Trim(), out int h))
                        {
                            w = Math.Max(50, Math.Min(400, w));
                            h = Math.Max(50, Math.Min(250, h));

                            if (TableLayoutMode == 0)
                            {
                                GridCellWidth = w;
                                GridCellHeight = h;
                            }
                            else
                            {
                                CellWidth = w;
                                CellHeight = h;
                                ResizeSelectedTablesToCurrentCellSize();
                            }

                            // Save immediately
                            SaveCellSizeSetting();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Designer-only. It builds the union of SelectedTableNo and SelectedTableNos without
        /// duplicates, then gives each of those tables the current CellWidth and CellHeight.
        /// </summary>
        private void ResizeSelectedTablesToCurrentCellSize()
        {
            if (TableLayoutMode != 1) return;

            List<int> tablesToResize = new List<int>();
            if (SelectedTableNo.HasValue)
            {
                tablesToResize.Add(SelectedTableNo.Value);
            }
            if (SelectedTableNos != null && SelectedTableNos.Count > 0)
            {
                foreach (var tableNo in SelectedTableNos)
                {
                    if (!tablesToResize.Contains(tableNo))
                    {
                        tablesToResize.Add(tableNo);
                    }
                }
            }

            // Returns before touching PositionUpdateCounter when nothing is selected.
            if (tablesToResize.Count == 0) return;

            foreach (var tableNo in tablesToResize)
            {
                UpdateTableSize(tableNo, CellWidth, CellHeight);
            }
            // Incremented once per resize pass, not once per table.
            PositionUpdateCounter++;
        }

        /// <summary>
        /// Reply to a get-order request. It converts the first returned order into a full PauseSale
        /// using staff, member, product and topping lists, then puts it in the table list. In the
        /// add flow it then sends the pending update request; otherwise it finishes and opens the
        /// detail popup.
        /// </summary>
        private void OnGetOrderResponse(InfoResponseMQTTList<PauseSaleMQTT> response)
        {
            try
            {
                _log.Information($"OnGetOrderResponse => {Utility.Instance.SerializeObject(response)}\n");
                StopMqttTimeout();

                // An empty data list ends the flow with a fixed alert. Only the first element is
                // used when there are several.
                if (response.data.Count == 0)
                {
                    HideLoading();
                    ShowAlertMessage("ไม่สามารถดึงข้อมูลได้ กรุณาลองใหม่อีกครั้ง", "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }

                PauseSaleMQTT pauseSaleMqtt = response.data[0];
                // A Newtonsoft JSON round trip re-types the response as PauseSale items by field
                // name; this copy is used only for writing log files.
                InfoResponseMQTTList<PauseSale> convertedResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(response));

                var (newPauseSale, mismatchList) = Utility.Instance.ConvertPauseSaleLiteToPauseSale(pauseSaleMqtt, StaffList, MemberList, BaseProductList, ToppingList);
                // A null sale means the items could not be matched to local data. The log file
                // topic records whether the add flow was in progress, and the user sees the
                // mismatched items.
                if (newPauseSale == null)
                {
                    HideLoading();
                    if (PauseSaleAdd != null && ActionType == ActionPauseSaleType.Add)
                    {
                        WriteLogFiles(convertedResponse.data[0], $"get/order/request+{convertedResponse.data[0].table_no}/update/order/request");
                    }
                    else
                    {
                        WriteLogFiles(convertedResponse.data[0], $"get/order/request");
                    }
                    // Builds a numbered list. Example: items A and B give "1. A\n2. B\n".
                    string mismatchString = mismatchList.Select((value, index) => new { value, index }).Aggregate("", (sum, item) =>
                    {
                        return sum + $"{item.index + 1}. {item.value.name}" + "\n";
                    });
                    ShowAlertMessage("สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + mismatchString, "DialogConfirmErrorCommonTitle".Translate());
                    return;
                }

                SelectedPauseSale = newPauseSale;

                // Replaces the list entry with the same table_no, keeping that entry's group and
                // group_string. A new ObservableCollection is assigned rather than editing in
                // place; if no entry matches, the list is left as it is.
                var pos = PauseSaleList.ToList().FindIndex(item => item.table_no == newPauseSale.table_no);
                if (pos > -1)
                {
                    var tmpPauseSaleList = ObjectCopier.Clone(PauseSaleList.ToList());
                    var pauseSaleTmp = ObjectCopier.Clone(PauseSaleList[pos]);
                    newPauseSale.group = pauseSaleTmp.group;
                    newPauseSale.group_string = pauseSaleTmp.group_string;
                    tmpPauseSaleList[pos] = newPauseSale;
                    PauseSaleList = new ObservableCollection<PauseSale>(tmpPauseSaleList);
                }

                // ActionType is reset before publishing so a later response does not repeat this
                // step. Loading stays visible until OnClientRequestDone or the timeout ends the
                // follow-up request.
                if (PauseSaleAdd != null && ActionType == ActionPauseSaleType.Add)
                {
                    ActionType = ActionPauseSaleType.None;

                    LastTopic = $"{newPauseSale.table_no}/update/order/request";
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(LastDataForMQTT);
                    StartMQttimeout(5);
                    WriteLogFiles(newPauseSale, $"update/order/request");
                }
                else
                {
                    LastTopic = "";
                    LastDataForMQTT = null;
                    HideLoading();

                    // Closing and reopening forces the popup to show again even if it was already
                    // open; a Win32Exception from this is ignored.
                    try
                    {
                        PauseSaleDetailPopup.IsOpen = false;
                        PauseSaleDetailPopup.IsOpen = true;
                        isOpenPopup = true;
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {

                    }
                }
            }
            catch (System.Exception ex)
            {
                _logError.Error(ex, ex.Message);
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Clears pending request state, re-types the summary rows as PauseSale through a JSON
        /// round trip, renders them, and only then hides loading.
        /// </summary>
        private void OnSummaryByDeviceResponse(InfoResponseMQTTList<PauseSaleForSummaryTopic> response)
        {
            try
            {
                _log.Information($"OnSummaryByDeviceResponse\n");

                StopMqttTimeout();
                LastTopic = "";
                LastDataForMQTT = null;

                List<PauseSale> pauseSaleList = Utility.Instance.DeserializeObjectList<PauseSale>(Utility.Instance.SerializeObject(response.data));
                MapingRenderPauseSaleList(pauseSaleList);

                HideLoading();
            }
            catch (System.Exception ex)
            {
                _logError.Error(ex, ex.Message);
                HideLoading();
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Renders the same way as the device summary but leaves the timeout, pending request state
        /// and loading indicator alone, so any request in flight keeps its state.
        /// </summary>
        private void OnSummaryByRealtimeResponse(InfoResponseMQTTList<PauseSaleForSummaryTopic> response)
        {
            try
            {
                _log.Information($"OnSummaryByDeviceResponse\n");

                List<PauseSale> pauseSaleList = Utility.Instance.DeserializeObjectList<PauseSale>(Utility.Instance.SerializeObject(response.data));
                MapingRenderPauseSaleList(pauseSaleList);
            }
            catch (System.Exception ex)
            {
                _logError.Error(ex, ex.Message);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }
        }

        /// <summary>
        /// Stores the count reported by the print service. When it reaches the expected maximum,
        /// both counters go back to 0. Example with a maximum of 3: counts 1 and 2 are stored, and
        /// 3 resets both.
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

        /// <summary>
        /// The mode checks below read the view model's SolveNorettings, while the constructor's
        /// branch reads Utility.Instance.SolveNorettings. Normal mode means neither MQTT option is
        /// enabled.
        /// </summary>
        public bool isEnableNormalMode()
        {
            return SolveNorettings.isEnableMQTTPrivate == false && SolveNorettings.isEnableMQTTPOSPOS == false;
        }

        /// <summary>
        /// Needs both the enable flag and the parent flag; a parent flag alone with the option
        /// disabled returns false.
        /// </summary>
        public bool isOBLAREXParentMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS == true && SolveNorettings.isMQTTPOSPOSParentMode == true;
        }

        public bool isPrivateParentMode()
        {
            return SolveNorettings.isEnableMQTTPrivate == true && SolveNorettings.isMQTTPrivateParentMode == true;
        }

        /// <summary>
        /// Child checks use separate child flags rather than the negated parent flags, so a setup
        /// can be neither parent nor child.
        /// </summary>
        private bool isOBLAREXChildMode()
        {
            return SolveNorettings.isEnableMQTTPOSPOS == true && SolveNorettings.isMQTTPOSPOSChildMode == true;
        }
        
        private bool isPrivateChildMode()
        {
            return SolveNorettings.isEnableMQTTPrivate == true && SolveNorettings.isMQTTPrivateChildMode == true;
        }

        private bool isEnableEMenu()
        {
            return SolveNorettings.isAllowOpenTableFromEMenu;
        }
    }
}
