/*
 * Prepares the restaurant table screen when its dialog opens and applies layout changes when it
 * closes. On opening, it loads pause-sale groups and restores a group selection. It then copies
 * dialog parameters and shared settings into properties, builds the status filter list, and either
 * loads pause sales directly or publishes an MQTT summary request with a timeout, depending on the
 * mode checks. It finishes by choosing a printer and loading layout settings. On closing, it reads
 * table layout sheets left in Utility.Instance.TableLayoutSheets, clears that slot, and rebuilds
 * table positions and decorators from the chosen sheet.
 */
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Newtonsoft.Json;
using solbeto.Events;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Data;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using SentrySdk = Sentry.SentrySdk;
using Sentry;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Async void dialog hook. Any exception must be caught below, because no caller can await
        /// or observe it. Group selection reads Utility.Instance.SolveNorettings directly, since
        /// the SolveNorettings property is only assigned further down.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

            try
            {
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }

                // Groups load first. When the result is empty, the group collection, its view and
                // the group selection keep whatever values they had before.
                var pauseSaleGroups = await PauseSaleHelper.InstanceOBLAREX.GetPauseSaleGroups();

                if (pauseSaleGroups.Count > 0)
                {
                    PauseSaleGroups = new ObservableCollection<PauseSaleGroup>(pauseSaleGroups);
                    // A synthetic group with _id "all" goes in at index 0, so it is the first
                    // candidate in the fallback search below if FilterVisibleGroups accepts it.
                    PauseSaleGroups.Insert(0, new PauseSaleGroup { _id = "all", name = "ทั้งหมด", color = "#02A3EC" });

                    // The default view is cast to ListCollectionView so RefreshGroupListFilter can
                    // apply its visibility filter before a group is picked.
                    PauseSaleGroupListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(PauseSaleGroups);
                    RefreshGroupListFilter();

                    var visibilitySettings = Utility.Instance.SolveNorettings.ExtraSettingsObj.restaurantVisibility;
                    PauseSaleGroup groupToSelect = null;
                    // The remembered id is tried only when the setting is on and an id is stored.
                    // Example: if lastSelectedGroupId is "g2" but FilterVisibleGroups rejects g2,
                    // the lookup returns null and selection falls through to the first visible
                    // group.
                    if (visibilitySettings.rememberLastSelectedGroup && !string.IsNullOrEmpty(visibilitySettings.lastSelectedGroupId))
                    {
                        groupToSelect = PauseSaleGroups.FirstOrDefault(g => g._id.Equals(visibilitySettings.lastSelectedGroupId) && FilterVisibleGroups(g));
                    }
                    if (groupToSelect == null)
                    {
                        groupToSelect = PauseSaleGroups.FirstOrDefault(g => FilterVisibleGroups(g));
                    }
                    // When no group passes the filter, no group is selected.
                    if (groupToSelect != null) OnSelectedPauseSaleGroup(groupToSelect, false);
                }


                // Only the Utility value is read above this line; later code uses this property
                // copy.
                SolveNorettings = Utility.Instance.SolveNorettings;

                IsEnableClientOrderSound = SolveNorettings.ExtraSettingsObj.isEnableClientOrderSound;

                // The size of this list later sets isKitchenDisplayMode.
                KitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayLiteAllAsync();

                TitleTableList = await PauseSaleHelper.InstanceOBLAREX.GetAll();

                TemplatePauseSale = await SQLiteHelper.Instance.GetTemplatePauseSale();

                if (parameters.ContainsKey("ShopSetting"))
                    ShopSetting = parameters.GetValue<Shop>("ShopSetting");

                if (parameters.ContainsKey("isJustPaid"))
                    isJustPaid = parameters.GetValue<bool>("isJustPaid");

                // If no "ShopSetting" parameter was passed, ShopSetting keeps its earlier value
                // and the currency is read from that.
                ShopCurrency = ShopSetting.currency;

                isKitchenDisplayMode = KitchenDisplayList.Count > 0;

                // This uses a 24-hour format, for example "14:05:09".
                LastUpdateText = DateTime.Now.ToString("HH:mm:ss");

                if (parameters.ContainsKey("PauseSale"))
                {
                    PauseSaleAdd = parameters.GetValue<PauseSale>("PauseSale");
                }

                if (parameters.ContainsKey("StaffList"))
                    StaffList = parameters.GetValue<List<Staff>>("StaffList");

                if (parameters.ContainsKey("MemberList"))
                    MemberList = parameters.GetValue<List<Member>>("MemberList");

                if (parameters.ContainsKey("BaseProductList"))
                    BaseProductList = parameters.GetValue<List<Product>>("BaseProductList");

                if (parameters.ContainsKey("ToppingList"))
                    ToppingList = parameters.GetValue<List<ProductTopping>>("ToppingList");



                if (parameters.ContainsKey("Staff"))
                    StaffData = parameters.GetValue<Staff>("Staff");

                if (parameters.ContainsKey("SelectedActualStaff"))
                    SelectedActualStaff = parameters.GetValue<Staff>("SelectedActualStaff");

                // Permissions are read again from the shared helper each time the dialog opens.
                Permission = PermissionHelper.Instance.permission;
                if (parameters.ContainsKey("RawSummaryReceipt"))
                {
                    RawSummaryReceipt = parameters.GetValue<RawSummaryReceipt>("RawSummaryReceipt");
                }

                // With a zero DefaultBuffetTimeLimit the list has seven statuses. Otherwise it has
                // nine, including the two buffet time statuses.
                if (SolveNorettings.DefaultBuffetTimeLimit == 0)
                {
                    StatusList = new List<StringData>()
                    {
                        new StringData() {name = "All".Translate(), value = "all"},
                        new StringData() {name = "TableUnUse".Translate(), value = "empty" },
                        new StringData() {name = "HavingCustomers".Translate(), value = "in_use"},
                        new StringData() {name = "WaitingForPayment".Translate(), value = "wait_payment" },
                        new StringData() {name = "ReportProblem".Translate(), value = "issue" },
                        new StringData() {name = "RestaurantCooking".Translate(), value = "cooking"},
                        new StringData() {name = "RestaurantPriority".Translate(), value = "priority" },
                    };
                }
                else
                {
                    // Example: when BuffetWarningTimeEnd is 10, the "almost exceeded" label gets a
                    // space, the translated "In", then " 10 ", then the translated "Minutes". When
                    // it is 0, the label gets nothing extra.
                    var extraBuffetTime = SolveNorettings.BuffetWarningTimeEnd == 0 ? "" : " " + "In".Translate() + " " + SolveNorettings.BuffetWarningTimeEnd + " " + "Minutes".Translate();

                    StatusList = new List<StringData>()
                    {
                        new StringData() {name = "All".Translate(), value = "all"},
                        new StringData() {name = "TableUnUse".Translate(), value = "empty" },
                        new StringData() {name = "HavingCustomers".Translate(), value = "in_use"},
                        new StringData() {name = "WaitingForPayment".Translate(), value = "wait_payment" },
                        new StringData() {name = "ReportProblem".Translate(), value = "issue" },
                        new StringData() {name = "RestaurantCooking".Translate(), value = "cooking"},
                        new StringData() {name = "RestaurantPriority".Translate(), value = "priority" },
                        new StringData() {name = "BuffetAlmostExceedTime".Translate() + extraBuffetTime, value = "buffet_almost_time_exceed" },
                        new StringData() {name = "BuffetExceedTime".Translate(), value = "buffet_time_exceed" }
                    };
                }

                // With MQTT enabled, two more statuses are appended, so the list holds 9 or 11
                // entries.
                if (SolveNorettings.isEnableMQTTPOSPOS)
                {
                    StatusList.Add(new StringData() { name = "WaitingForCheckBill".Translate(), value = "check_bill" });
                    StatusList.Add(new StringData() { name = "RestaurantAction".Translate(), value = "action" });
                }

                // The list is never empty at this point, and the first entry, the "all" status,
                // becomes the default selection.
                SelectedStatus = StatusList[0];

                // Pause sales are loaded only when an ActionType is passed. Parent or normal modes
                // load them directly. Child modes request a summary over MQTT. If no mode check
                // matches, nothing is loaded.
                if (parameters.ContainsKey("ActionType"))
                {
                    ActionType = parameters.GetValue<ActionPauseSaleType>("ActionType");
                    if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                    {
                        GetPauseSaleAll();
                    }
                    else if (isOBLAREXChildMode() || isPrivateChildMode())
                    {
                        ShowLoading();
                        // LastTopic records the topic of the outstanding request before it is
                        // published.
                        LastTopic = "summary/request";

                        var request = new MQTTClientRequest
                        {
                            topic = "summary/request",
                            dbname = SolveNorettings.DBName,
                            version = Utility.Instance.Version,
                            platform = "windows"
                        };

                        // The request goes out through the event aggregator, not straight to an
                        // MQTT client.
                        _ea.GetEvent<MQTTClientRequestSentEvent>().Publish(request);


                        // The timeout starts right after publishing, and the request is then
                        // logged as JSON.
                        StartMQttimeout(5);

                        _log.Information($"{JsonConvert.SerializeObject(request)}\n");

                    }

                }

                EMenuQRCodeType = SolveNorettings.EMenuQRCodeType;

                var allPrinter = await SQLiteHelper.Instance.GetPrinterAllAsync();

                // The printer must be both enabled and the default. If none matches, an empty
                // Printer is used so the two property reads below always have an object.
                var printer = allPrinter.Where(p => p.isEnablePrinter && p.isDefault).FirstOrDefault();
                SelectedPrinter = printer ?? new Printer();

                WhiteSpaceFooterReceipt = SelectedPrinter.WhiteSpaceFooterReceipt;
                PrinterType = SelectedPrinter.PrinterType;


                // Load layout settings
                LoadLayoutSettings();

                // Refresh ListCollectionView for the current layout mode
                if (TableLayoutMode == 1)
                {
                    // The view is refreshed only in layout mode 1, after LoadLayoutSettings has
                    // run. The null-conditional allows for the view not having been created.
                    PauseSaleListCollectionView?.Refresh();
                }

                // Analytics are sent only when every step above succeeded. An exception skips this
                // call.
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // The exception is logged, and after a 300 ms pause its raw message is shown under
                // a translated error title.
                _logError.Error(ex, ex.Message);
                await Task.Delay(300);
                ShowAlertMessage(ex.Message, "DialogConfirmErrorCommonTitle".Translate());
            }

        }

        /// <summary>
        /// Utility.Instance.TableLayoutSheets works as a handoff slot. When it is set, it is
        /// deep-copied with ObjectCopier.Clone and then set to null, so the same sheets are applied
        /// at most once.
        /// </summary>
        void OnDialogClosed(IDialogResult result)
        {
            if (Utility.Instance.TableLayoutSheets != null)
            {
                var receivedSheets = new ObservableCollection<TableLayoutSheet>(ObjectCopier.Clone(Utility.Instance.TableLayoutSheets));
                Utility.Instance.TableLayoutSheets = null;

                // An empty handoff still clears the slot but leaves the current sheets and
                // positions untouched.
                if (receivedSheets != null && receivedSheets.Count > 0)
                {
                    TableLayoutSheets = receivedSheets;

                    // Preserve selected sheet
                    string currentId = CurrentTableLayoutSheet?.id ?? "";
                    // The sheet whose id matches the current one stays selected. Otherwise the
                    // first sheet is selected and LoadSheetSettings runs for it. LoadSheetSettings
                    // is called only in that fallback branch.
                    var matchById = TableLayoutSheets.FirstOrDefault(s => s.id == currentId);
                    if (matchById != null)
                    {
                        CurrentTableLayoutSheet = matchById;
                    }
                    else
                    {
                        CurrentTableLayoutSheet = TableLayoutSheets.FirstOrDefault();
                        if (CurrentTableLayoutSheet != null)
                        {
                            LoadSheetSettings(CurrentTableLayoutSheet);
                        }
                    }

                    // Both collections are emptied before the rebuild. TablePositions is then
                    // replaced with a new dictionary, while Decorators is refilled in place.
                    TablePositions.Clear();
                    Decorators.Clear();

                    // Each table entry becomes a new Converter.TablePosition with the same key,
                    // copying X, Y, Width, Height and IsHidden. A missing sheet, settings or
                    // tables map gives an empty dictionary.
                    TablePositions = CurrentTableLayoutSheet?.settings?.tables?.ToDictionary(
                        kvp => kvp.Key,
                        kvp => new Converter.TablePosition { X = kvp.Value.X, Y = kvp.Value.Y, Width = kvp.Value.Width, Height = kvp.Value.Height, IsHidden = kvp.Value.IsHidden }
                    ) ?? new Dictionary<int, Converter.TablePosition>();

                    // Decorators are copied field by field from the sheet. When the sheet has
                    // none, an empty sequence is added.
                    Decorators.AddRange(CurrentTableLayoutSheet?.settings?.decorators?.Select(d => new TableLayoutDecorator
                    {
                        id = d.id, type = d.type, text = d.text, iconType = d.iconType, imageUrl = d.imageUrl, textStyle = d.textStyle,
                        x = d.x, y = d.y, width = d.width, height = d.height,
                        backgroundColor = d.backgroundColor, foregroundColor = d.foregroundColor,
                        fontSize = d.fontSize, cornerRadius = d.cornerRadius
                    }) ?? Enumerable.Empty<TableLayoutDecorator>());

                    // The rebuilt layout is saved with false as the argument, then
                    // PositionUpdateCounter is incremented and the hidden-table count is
                    // recomputed.
                    SaveLayoutSettings(false);
                    PositionUpdateCounter++;
                    RefreshHiddenTablesCount();
                    // Change notification is raised by hand because the sheet collection was
                    // replaced.
                    RaisePropertyChanged(nameof(HasMultipleTableLayoutSheets));
                }
            }
            // This runs whether or not sheets were received: designer edit mode is turned off and
            // both single and multiple table selections are cleared.
            IsDesignerEditMode = false;
            ClearTableSelection();
            ClearMultiSelection();
        }
    }
}
