/*
 * Runs the restaurant table screen's action modes: moving, splitting and merging bills, managing
 * table groups and printing several invoices. Each entry point sets Title and ActionType, builds
 * ActionPauseSaleList from PauseSaleList or TitleTableList, and binds a collection view whose
 * filter is Contains. Contains combines floorplan hiding, the selected group and the selected
 * status via FindStatus. OnSaveAction and OnSplitSaveAction either write through PauseSaleHelper
 * and reload locally (parent or normal mode) or publish an MQTT request and start a timeout (child
 * mode). OnCancelAction then puts ActionType back to None and rebuilds the group bar's "all" and
 * "create" entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Weakly;
using System.Collections.ObjectModel;
using Prism.Mvvm;
using Prism.Commands;
using Prism.Services.Dialogs;
using Prism.Events;

using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using System.Net.Http;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Windows;
using solbeto.Events;
using System.Media;
using solbeto.Model.Enum;
using System.Windows.Data;
using System.Drawing.Printing;
using System.Windows.Controls;
using OpenCvSharp;
using SkiaSharp;
using solbeto.Converter;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Enters move mode. Candidate targets are empty tables (no amount and no customers). When
        /// isAllowMoveOrderToOpenedTable is on, every table whose table_no differs from the
        /// selected bill's is also a candidate. Clearing is_selected inside Select runs lazily,
        /// only while the ObservableCollection constructor enumerates data. It changes the shared
        /// PauseSale objects, so any earlier tick on those objects is reset.
        /// </summary>
        void OnMovePauseSaleAction()
        {
            // Resetting to layout 0 also stops Contains from hiding tables, since that check
            // applies only when TableLayoutMode is 1.
            if (TableLayoutMode != 0 || SolveNorettings.restTableLayoutMode != 0)
            {
                TableLayoutMode = 0;
            }
            Title = StringExtenstions.Translate("RestaurantMoveTable");
            ActionType = ActionPauseSaleType.Move;
            var data = PauseSaleList
                .Where(pauseSale => (pauseSale.amount == 0 && pauseSale.customer_amount == 0) || (SolveNorettings.isAllowMoveOrderToOpenedTable && pauseSale.table_no != SelectedPauseSale.table_no))
                .Select((pauseSale) =>
                {
                    pauseSale.is_selected = false;
                    return pauseSale;
                });
            ActionPauseSaleList = new ObservableCollection<PauseSale>(data);
            // GetDefaultView returns the WPF view for this new collection, and the cast to
            // ListCollectionView holds because ObservableCollection implements IList. The filter
            // has to be set again each time the list is replaced, because the new collection gets
            // its own view.
            ActionPauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(ActionPauseSaleList);
            ActionPauseSaleListCollectionView.Filter = Contains;

            // Every tick was just cleared, so both can-execute checks now return false and the
            // Save and Split buttons stay disabled until a target is ticked.
            SaveActionCommand?.RaiseCanExecuteChanged();
            SplitSaveActionCommand?.RaiseCanExecuteChanged();
            // Publishes the currently selected bill through the event aggregator each time move or
            // merge mode is entered.
            OnSendLatestActivePauseSale();
        }

        /// <summary>
        /// Enters merge mode. Candidates are every other bill (compared by _id) with a positive
        /// amount, so empty tables cannot be merged in. Example: with A selected (120), B (80) and
        /// C (0), only B is listed.
        /// </summary>
        void OnMergePauseSaleAction()
        {
            if (TableLayoutMode != 0 || SolveNorettings.restTableLayoutMode != 0)
            {
                TableLayoutMode = 0;
            }
            Title = StringExtenstions.Translate("RestaurantMergeBill");
            ActionType = ActionPauseSaleType.Merge;
            var data = PauseSaleList
                .Where((pauseSale) => pauseSale._id != SelectedPauseSale._id && pauseSale.amount > 0)
                .Select((pauseSale) =>
                {
                    pauseSale.is_selected = false;
                    return pauseSale;
                });
            ActionPauseSaleList = new ObservableCollection<PauseSale>(data);
            ActionPauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(ActionPauseSaleList);
            ActionPauseSaleListCollectionView.Filter = Contains;

            SaveActionCommand?.RaiseCanExecuteChanged();
            SplitSaveActionCommand?.RaiseCanExecuteChanged();
            OnSendLatestActivePauseSale();
        }
        /// <summary>
        /// Wraps the selected bill in a one-element MQTT envelope tagged with this device, the
        /// database and a fresh ticket id. It hands the envelope to whatever handles
        /// MQTTLatestPauseSaleSentEvent; nothing is sent directly from here.
        /// </summary>
        void OnSendLatestActivePauseSale()
        {
            string ticket_id = Utility.Instance.GetTicketID();
            InfoResponseMQTTList<PauseSale> infoResponseMQTT = new InfoResponseMQTTList<PauseSale>()
            {
                _id = "",
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                data = new List<PauseSale>() { SelectedPauseSale },
                dbname = SolveNorettings.DBName,
                message = "",
                ticket_id = ticket_id
            };

            _ea.GetEvent<MQTTLatestPauseSaleSentEvent>().Publish(infoResponseMQTT);
        }

        /// <summary>
        /// Enters group-management mode over TitleTableList (all tables) rather than PauseSaleList.
        /// Unlike move and merge, it also resets the stored restTableLayoutMode setting to 0.
        /// </summary>
        void OnManageGroupAction()
        {
            if (TableLayoutMode != 0 || SolveNorettings.restTableLayoutMode != 0)
            {
                TableLayoutMode = 0;
                SolveNorettings.restTableLayoutMode = 0;
            }

            Title = "จัดกลุ่มโต๊ะ";
            ActionType = ActionPauseSaleType.ManageGroup;
            TitleTableList.ForEach((item) =>
            {
                item.is_selected = false;
            });
            // Adds the "create" entry to the group bar before the list is built, within the
            // 20-group limit.
            HandleAddCreateGroupButton();
            ActionPauseSaleList = new ObservableCollection<PauseSale>(TitleTableList);
            // "all" is not an editable group. When it is the current choice, the entry at index 1,
            // right after "all", is selected instead. Tables already in the selected group start
            // ticked; ungrouped tables keep the false set above.
            if (SelectedPauseSaleGroup != null)
            {
                if (SelectedPauseSaleGroup._id.Equals("all") && PauseSaleGroups.Count > 1)
                {
                    SelectedPauseSaleGroup = PauseSaleGroups[1];
                }
                ActionPauseSaleList.ForEach((pauseSale) =>
                {
                    if (pauseSale.group != null)
                    {
                        // If "all" is still selected (PauseSaleGroups holds only one entry), no
                        // table is ticked.
                        pauseSale.is_selected = !SelectedPauseSaleGroup._id.Equals("all") ? pauseSale.group._id.Equals(SelectedPauseSaleGroup._id) : false;
                    }
                });
            }
            ActionPauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(ActionPauseSaleList);
            ActionPauseSaleListCollectionView.Filter = Contains;

            // Hides the "all" entry from the group bar while groups are managed. OnCancelAction
            // later calls RefreshGroupListFilter when groups remain.
            if (PauseSaleGroups.Count > 0 && PauseSaleGroupListCollectionView != null)
            {
                PauseSaleGroupListCollectionView.Filter = (object e) =>
                {
                    PauseSaleGroup group = (PauseSaleGroup)e;
                    return !group._id.Equals("all");
                };
            }
        }

        /// <summary>
        /// Appends the "create" entry to the end of PauseSaleGroups when fewer than 20 real groups
        /// exist and none is present yet; "all" and "create" are not counted. Example: "all" plus
        /// 19 groups counts 19, so the entry is added; with 20 groups it is not.
        /// </summary>
        void HandleAddCreateGroupButton()
        {
            int limitCount = PauseSaleGroups
                .Where((item) =>
                {
                    return !item._id.Equals("all") && !item._id.Equals("create");
                })
                .Count();

            if (limitCount < 20)
            {
                bool hasCreateButton = PauseSaleGroups
                    .Any((item) =>
                    {
                        return item._id.Equals("create");
                    });

                if (!hasCreateButton)
                {
                    PauseSaleGroups.Add(new PauseSaleGroup() { _id = "create", name = "เพิ่มกลุ่ม" });
                }
            }
        }

        /// <summary>
        /// Switches the active group filter and refreshes the view that is live for the current
        /// ActionType. Picking the same group again is ignored unless reload is true. group must be
        /// non-null, since its _id is read with no check.
        /// </summary>
        void OnSelectedPauseSaleGroup(PauseSaleGroup group, bool reload = false)
        {
            if (SelectedPauseSaleGroup != null && SelectedPauseSaleGroup._id.Equals(group._id) && !reload)
            {
                return;
            }

            SelectedPauseSaleGroup = group;
            // Stores the new id before any view refresh, including when it is "all" or "create".
            SaveLastSelectedGroupId(group._id);
            // In normal and add modes only the main table list is refiltered; the action list is
            // left as it is.
            if (ActionType == ActionPauseSaleType.None || ActionType == ActionPauseSaleType.Add)
            {
                if (PauseSaleListCollectionView != null)
                {
                    // Setting Filter again, even with the same Contains delegate, makes the view
                    // run it against the new SelectedPauseSaleGroup.
                    PauseSaleListCollectionView.Filter = Contains;
                }
            }
            else
            {
                // In group management, switching groups re-ticks tables to match the new group
                // before refiltering. Contains in this mode shows the group's tables plus
                // unassigned ones, so free tables can be ticked into the group.
                if (ActionType == ActionPauseSaleType.ManageGroup)
                {
                    ActionPauseSaleList.ForEach((pauseSale) =>
                    {
                        if (pauseSale.group != null)
                        {
                            pauseSale.is_selected = !group._id.Equals("all") ? pauseSale.group._id.Equals(group._id) : false;
                        }
                    });
                    ActionPauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(ActionPauseSaleList);
                    ActionPauseSaleListCollectionView.Filter = Contains;
                    return;
                }

                // Move, merge and multi-invoice modes only need a refilter; any other action type
                // gets no view change.
                if (ActionType == ActionPauseSaleType.Move ||
                    ActionType == ActionPauseSaleType.Merge ||
                    ActionType == ActionPauseSaleType.PrintInvoiceMultiple)
                {
                    ActionPauseSaleListCollectionView = (ListCollectionView)CollectionViewSource.GetDefaultView(ActionPauseSaleList);
                    ActionPauseSaleListCollectionView.Filter = Contains;
                }
            }
        }

        /// <summary>
        /// Maps a status-bar key to a test on one bill. Kitchen-alert keys check whether the bill's
        /// alert list holds the matching ActionKitchenType value, so those cases expect alert to be
        /// non-null. Unknown keys match nothing.
        /// </summary>
        bool FindStatus(PauseSale pauseSale, string status)
        {
            switch (status)
            {
                case "all":
                    return true;
                case "empty":
                    return pauseSale.amount == 0 && pauseSale.customer_amount == 0;
                case "in_use":
                    return pauseSale.amount > 0;
                case "wait_payment":
                    return pauseSale.alert.Any((item) => item.Equals(ActionKitchenType.WaitPayment.Value));
                case "check_bill":
                    return pauseSale.alert.Any((item) => item.Equals(ActionKitchenType.CheckBill.Value));
                case "action":
                    return pauseSale.alert.Any((item) => item.Equals(ActionKitchenType.Action.Value));
                case "issue":
                    return pauseSale.alert.Any((item) => item.Equals(ActionKitchenType.Issue.Value));
                case "cooking":
                    return pauseSale.alert.Any((item) => item.Equals(ActionKitchenType.Cooking.Value));
                case "priority":
                    return pauseSale.alert.Any((item) => item.Equals(ActionKitchenType.Priority.Value));
                case "buffet_almost_time_exceed":
                    return isBuffetAlmostExceed(pauseSale);
                case "buffet_time_exceed":
                    return isBuffetExceed(pauseSale);
            }

            return false;
        }

        /// <summary>
        /// True while a timed buffet table is inside its warning window but not yet over its limit.
        /// Example: limit 120, BuffetWarningTimeEnd 15, bill created 110 minutes ago gives 110 &gt;
        /// 105, so true. At 125 minutes isBuffetExceed is true and this returns false. Empty tables
        /// and tables with no limit are never flagged.
        /// </summary>
        bool isBuffetAlmostExceed(PauseSale pauseSale)
        {
            if (pauseSale.buffetTableTimeLimit <= 0 || isBuffetExceed(pauseSale))
            {
                return false;
            }

            if (pauseSale.amount == 0 && pauseSale.customer_amount == 0)
            {
                return false;
            }

            // createAt is parsed with the current culture and compared with local time; a value
            // that cannot be parsed throws.
            DateTime CreateAt = DateTime.Parse(pauseSale.createAt);
            DateTime Now = DateTime.Now;
            TimeSpan Difference = Now.Subtract(CreateAt);

            double time_diff = Difference.TotalMinutes;

            return time_diff > (pauseSale.buffetTableTimeLimit - SolveNorettings.BuffetWarningTimeEnd);
        }

        /// <summary>
        /// True once the minutes since createAt are strictly greater than buffetTableTimeLimit, so
        /// reaching the limit exactly does not yet count. A limit of zero or below turns the check
        /// off, and empty tables are never flagged.
        /// </summary>
        bool isBuffetExceed(PauseSale pauseSale)
        {
            if (pauseSale.buffetTableTimeLimit <= 0)
            {
                return false;
            }

            if (pauseSale.amount == 0 && pauseSale.customer_amount == 0)
            {
                return false;
            }

            DateTime CreateAt = DateTime.Parse(pauseSale.createAt);
            DateTime Now = DateTime.Now;
            TimeSpan Difference = Now.Subtract(CreateAt);

            double time_diff = Difference.TotalMinutes;

            return time_diff > pauseSale.buffetTableTimeLimit;
        }

        /// <summary>
        /// Filter predicate shared by every collection view in this file and by the main list.
        /// Checks run in order: floorplan hiding, then group, then status. With no group, "all" or
        /// "create" selected, only the status decides. In group management, unassigned tables stay
        /// visible. Otherwise a bill must be in the selected group and match the status.
        /// </summary>
        bool Contains(object e)
        {
            PauseSale pauseSale = (PauseSale)e;

            // Hide Tables (when in floorplan mode)
            if (TableLayoutMode == 1 && IsTableHidden(pauseSale.table_no))
            {
                return false;
            }

            // Always Show Group Select
            if (SelectedPauseSaleGroup == null ||
                (SelectedPauseSaleGroup != null && SelectedPauseSaleGroup._id.Equals("all") || SelectedPauseSaleGroup._id.Equals("create")))
            {
                // The "all" status skips FindStatus, which would return true anyway.
                if(SelectedStatus.value.Equals(@"all"))
                {
                    return true;
                }
                return FindStatus(pauseSale, SelectedStatus.value);
            }

            // Filter Table Group
            if (ActionType == ActionPauseSaleType.ManageGroup)
            {
                // In group management the status filter is ignored.
                return pauseSale.group == null || pauseSale.group._id.Equals(SelectedPauseSaleGroup._id);
            }

            return pauseSale.group != null && pauseSale.group._id.Equals(SelectedPauseSaleGroup._id) && FindStatus(pauseSale, SelectedStatus.value);
        }

        /// <summary>
        /// Tables with no stored position, or no position map at all, count as visible.
        /// </summary>
        bool IsTableHidden(int tableNo)
        {
            if (TablePositions == null)
            {
                return false;
            }

            return TablePositions.TryGetValue(tableNo, out TablePosition position) && position.IsHidden;
        }

        /// <summary>
        /// Opens the group editor prefilled with group. The callback ignores the result, so nothing
        /// in this view model reacts when the dialog closes.
        /// </summary>
        void OnUpdatePauseSaleGroup(PauseSaleGroup group)
        {
            DialogParameters dialogParameters = new DialogParameters();
            dialogParameters.Add("PauseSaleGroup", group);
            _dialogService.ShowDialogSafe("ManagePauseSaleGroupView", dialogParameters, (IDialogResult _r) =>
            {

            });
        }

        /// <summary>
        /// Opens the group editor empty to create a group, under the same 20-group limit as the
        /// "create" entry.
        /// </summary>
        void OnCreatePauseSaleGroup()
        {
            int limitCount = PauseSaleGroups
                .Where((item) =>
                {
                    return !item._id.Equals("all") && !item._id.Equals("create");
                })
                .Count();

            if (limitCount < 20)
            {
                DialogParameters dialogParameters = new DialogParameters();
                _dialogService.ShowDialogSafe("ManagePauseSaleGroupView", dialogParameters, (IDialogResult _r) =>
                {
                    if (_r.Result == ButtonResult.OK)
                    {
                        // The new group is inserted at the "create" entry's index, so it lands
                        // just before it. It is then selected through OnSelectedPauseSaleGroup so
                        // the views refresh. If no "create" entry exists, the group is neither
                        // added nor selected.
                        PauseSaleGroup lastPauseSaleGroup = _r.Parameters.GetValue<PauseSaleGroup>("PauseSaleGroup");
                        int createButtonIndex = PauseSaleGroups.ToList().FindIndex((item) =>
                        {
                            return item._id.Equals("create");
                        });
                        if (createButtonIndex > -1)
                        {
                            PauseSaleGroups.Insert(createButtonIndex, lastPauseSaleGroup);
                            OnSelectedPauseSaleGroup(PauseSaleGroups[createButtonIndex]);
                        }

                        limitCount = PauseSaleGroups
                            .Where((item) =>
                            {
                                return !item._id.Equals("all") && !item._id.Equals("create");
                            })
                            .Count();
                        // Reaching exactly 20 real groups drops the last entry, which is "create"
                        // when it sits at the end, as HandleAddCreateGroupButton appends it.
                        // Example: 19 groups plus "create", add one: count is 20 and "create" is
                        // removed.
                        if (limitCount == 20)
                        {
                            PauseSaleGroups.RemoveAt(PauseSaleGroups.Count - 1);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Leaves any action mode and returns the screen to its plain state. isSkip suppresses only
        /// the loading overlay; the state reset runs either way.
        /// </summary>
        void OnCancelAction(bool isSkip = false)
        {
            OnClearLatestTableNo();

            if (!isSkip)
            {
                ShowLoading();
            }

            Title = StringExtenstions.Translate("RestaurantTitle");
            ActionType = ActionPauseSaleType.None;
            // ToList takes a snapshot before the flags are cleared. The PauseSale objects are
            // shared with PauseSaleList or TitleTableList, so their ticks are cleared there too.
            ActionPauseSaleList.ToList().ForEach((item) =>
            {
                item.is_selected = false;
            });

            // Find Create Group Button
            int createButtonIndex = PauseSaleGroups.ToList().FindIndex((item) =>
            {
                return item._id.Equals("create");
            });
            if (createButtonIndex > -1)
            {
                // Removing "create" here keeps it out of the normal group bar.
                PauseSaleGroups.RemoveAt(createButtonIndex);
            }

            if (PauseSaleGroups.Count > 0)
            {
                // The selection is made before the "all" check below, so it takes whichever entry
                // is first at this point.
                SelectedPauseSaleGroup = PauseSaleGroups[0];
                RefreshGroupListFilter();
            }
            else
            {
                SelectedPauseSaleGroup = null;
            }

            int groupCount = PauseSaleGroups
                .Where((item) =>
                {
                    return !item._id.Equals("all") && !item._id.Equals("create");
                })
                .Count();

            // "all" is offered only when at least one real group exists, and it is inserted at the
            // front.
            if (groupCount > 0)
            {
                bool hasAllButton = PauseSaleGroups
                    .Any((item) =>
                    {
                        return item._id.Equals("all");
                    });

                if (!hasAllButton)
                {
                    PauseSaleGroups.Insert(0, new PauseSaleGroup() { _id = "all", name = "ทั้งหมด" });
                }
            }

            // ActionType is now None, so both can-execute checks return false and the buttons
            // disable.
            SaveActionCommand?.RaiseCanExecuteChanged();
            SplitSaveActionCommand?.RaiseCanExecuteChanged();

            if (!isSkip)
            {
                HideLoading();
            }
        }

        /// <summary>
        /// Split is offered only in move mode, once a target is ticked, and only when
        /// OnCanSplitPayment also returns true.
        /// </summary>
        bool OnCanSplitSaveAction()
        {
            if (ActionType == ActionPauseSaleType.Move)
            {
                var pauseSale = ActionPauseSaleList.Where((item) => item.is_selected).FirstOrDefault();
                return pauseSale != null && OnCanSplitPayment();
            }

            return false;
        }

        /// <summary>
        /// Runs a split move through SplitOrderView. CurrentProductList is used to rebuild the
        /// source bill and NewProductList holds the items for the target. An empty
        /// CurrentProductList means the whole bill moves: a plain move for an empty target, refused
        /// otherwise. Otherwise the chosen items become a new bill on an empty target or are merged
        /// into the target's order.
        /// </summary>
        void OnSplitSaveAction()
        {
            if (ActionType == ActionPauseSaleType.Move)
            {
                PauseSale pauseSaleTo = ActionPauseSaleList.Where((item) => item.is_selected).FirstOrDefault();
                if (pauseSaleTo == null)
                {
                    OnClearLatestTableNo();
                    return;
                }

                DialogParameters dialogParameters = new DialogParameters();
                dialogParameters.Add("PauseSale", SelectedPauseSale);
                dialogParameters.Add("ActionType", "Move");
                dialogParameters.Add("PauseSaleTo", pauseSaleTo);
                dialogParameters.Add("RawSummaryReceipt", RawSummaryReceipt);
                _dialogService.ShowDialogSafe("SplitOrderView", dialogParameters, async (IDialogResult _r) =>
                {
                    if (_r.Result == ButtonResult.OK)
                    {
                        List<Product> productFromList = _r.Parameters.GetValue<List<Product>>("CurrentProductList");
                        // Every item was chosen, so OnSaveAction moves the whole bill. ActionType
                        // is still Move at this point, so it takes its move branch.
                        if (productFromList.Count == 0)
                        {
                            if (pauseSaleTo.amount == 0 && pauseSaleTo.customer_amount == 0)
                            {
                                OnSaveAction();
                            }
                            else
                            {
                                // Moving every item onto a table that already has a bill is
                                // refused with an alert, and nothing is saved.
                                ShowAlertMessage("ไม่สามารถย้ายบิลทั้งหมดไปยังโต๊ะที่มีรายการได้ กรุณาเลือกโต๊ะที่ว่างเปล่า", "ไม่สามารถย้ายบิลทั้งหมดได้");
                                return;
                            }
                        }
                        else
                        {
                            if (pauseSaleTo.amount == 0 && pauseSaleTo.customer_amount == 0)
                            {
                                // The target is empty, so the moved items become a new bill copied
                                // from the source. It gets a new GUID id, increment_number 1 and
                                // the target's name and table number, and customer_amount starts
                                // at 0.
                                List<Product> newProductList = _r.Parameters.GetValue<List<Product>>("NewProductList");
                                PauseSale newPauseSale = GetNewPauseSale(SelectedPauseSale, newProductList);
                                newPauseSale._id = Guid.NewGuid().ToString();
                                newPauseSale.increment_number = 1;
                                newPauseSale.name = pauseSaleTo.name;
                                newPauseSale.title = pauseSaleTo.name;
                                newPauseSale.name_length = pauseSaleTo.name_length;
                                newPauseSale.table_no = pauseSaleTo.table_no;
                                newPauseSale.customer_amount = 0;
                                // Parent and normal modes write locally: source first, then the
                                // new bill, then reload all bills, re-render, recount and leave
                                // the mode. Only non-normal modes then publish the full list.
                                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                                {
                                    PauseSale pauseSale = GetNewPauseSale(SelectedPauseSale, productFromList, true);
                                    await PauseSaleHelper.Instance.UpdateById(pauseSale);
                                    await PauseSaleHelper.Instance.Add(newPauseSale);
                                    WriteLogFiles(newPauseSale, "move/split/pauseSale");
                                    List<PauseSale> pausesales = await PauseSaleHelper.Instance.GetAll();
                                    MapingRenderPauseSaleList(pausesales);
                                    UpdatePauseSaleCount();
                                    OnCancelAction();
                                    if (!isEnableNormalMode())
                                    {
                                        PublishPauseSaleAll(pausesales);
                                    }
                                }
                                else if (isOBLAREXChildMode() || isPrivateChildMode())
                                {
                                    // Child modes do not write locally. They publish a request on
                                    // the "<source table>/move/split/request" topic with the new
                                    // bill and both table numbers. Topic and payload are kept in
                                    // LastTopic and LastDataForMQTT, then StartMQttimeout(5) runs.
                                    ShowLoading();
                                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = GetPauseSaleDataForMQTT($"{SelectedPauseSale.table_no}/move/split/request", newPauseSale, new List<int>() { SelectedPauseSale.table_no }, new List<int>() { pauseSaleTo.table_no });
                                    LastTopic = $"{SelectedPauseSale.table_no}/move/split/request";
                                    LastDataForMQTT = infoResponseMQTT;
                                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(infoResponseMQTT);
                                    StartMQttimeout(5);
                                    WriteLogFiles(newPauseSale, "move/split/request");
                                }
                                SendTrackAnlytics("OrderMove");
                            }
                            else
                            {
                                // The target already has items. Each moved product is matched in
                                // the target's order with FindIndexOrder. A match gets its stock
                                // added (via decimal, then back to double); anything else is
                                // appended. Example: the target has 2 of an item and 1.5 moves
                                // over, so the line becomes 3.5.
                                List<Product> productToList = _r.Parameters.GetValue<List<Product>>("NewProductList");
                                List<Product> targetOrderList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleTo.product_list);
                                productToList.ForEach((productFrom) =>
                                {
                                    int indexOf = Utility.Instance.FindIndexOrder(productFrom, targetOrderList);
                                    if (indexOf > -1)
                                    {
                                        decimal work = targetOrderList[indexOf].stock.Addition(productFrom.stock);
                                        targetOrderList[indexOf].stock = work.ToDouble();
                                        // For products with attributes, the first SKU's stock is
                                        // set to the line's new total; any other SKUs are left
                                        // unchanged.
                                        if (targetOrderList[indexOf].attribute_status)
                                        {
                                            if (targetOrderList[indexOf].sku_list?.Count > 0)
                                            {
                                                targetOrderList[indexOf].sku_list[0].stock = targetOrderList[indexOf].stock;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        targetOrderList.Add(productFrom);
                                    }
                                });
                                // The target keeps its own identity and is saved by table number,
                                // while the source is saved by its id.
                                PauseSale newPauseSale = GetNewPauseSale(pauseSaleTo, targetOrderList);
                                PauseSale pauseSale = GetNewPauseSale(SelectedPauseSale, productFromList, true);
                                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                                {
                                    await PauseSaleHelper.Instance.UpdateById(pauseSale);
                                    await PauseSaleHelper.Instance.UpdateByTableNo(newPauseSale);
                                    WriteLogFiles(newPauseSale, "move/split/merge/pauseSale");
                                    List<PauseSale> pausesales = await PauseSaleHelper.Instance.GetAll();
                                    MapingRenderPauseSaleList(pausesales);
                                    UpdatePauseSaleCount();
                                    OnCancelAction();
                                    if (!isEnableNormalMode())
                                    {
                                        PublishPauseSaleAll(pausesales);
                                    }
                                }
                                else if (isOBLAREXChildMode() || isPrivateChildMode())
                                {
                                    // Same child-mode request as for an empty target, but the
                                    // payload carries the merged target bill.
                                    ShowLoading();
                                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = GetPauseSaleDataForMQTT($"{SelectedPauseSale.table_no}/move/split/request", newPauseSale, new List<int>() { SelectedPauseSale.table_no }, new List<int>() { pauseSaleTo.table_no });
                                    LastTopic = $"{SelectedPauseSale.table_no}/move/split/request";
                                    LastDataForMQTT = infoResponseMQTT;
                                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(infoResponseMQTT);
                                    StartMQttimeout(5);
                                    WriteLogFiles(newPauseSale, "move/split/request");
                                }
                                SendTrackAnlytics("OrderMove");
                            }
                        }
                    }
                });
            }

            // Cleared after the dialog call, whether or not a split was made.
            OnClearLatestTableNo();
        }

        /// <summary>
        /// Move needs a ticked target and merge needs at least one ticked bill. Group management
        /// and multi-invoice printing can always save, even with nothing ticked.
        /// </summary>
        bool OnCanSaveAction()
        {
            if (ActionType == ActionPauseSaleType.Move)
            {
                var pauseSale = ActionPauseSaleList.Where((item) => item.is_selected).FirstOrDefault();
                return pauseSale != null;
            }
            else if (ActionType == ActionPauseSaleType.Merge)
            {
                var pauseSales = ActionPauseSaleList.Where((item) => item.is_selected).ToList();
                return pauseSales.Count > 0;
            }
            else if (ActionType == ActionPauseSaleType.ManageGroup || ActionType == ActionPauseSaleType.PrintInvoiceMultiple)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// async void, used as a command handler and also called from the split dialog callback, so
        /// exceptions from the awaited store calls do not reach the caller.
        /// </summary>
        async void OnSaveAction()
        {
            if (ActionType == ActionPauseSaleType.Move)
            {
                PauseSale pauseSaleTo = ActionPauseSaleList.Where((item) => item.is_selected).FirstOrDefault();
                if(pauseSaleTo == null)
                {
                    OnClearLatestTableNo();
                    return;
                }

                // A plain move rewrites the selected bill in place. It takes the target's table
                // number, name, title and name_length, and increment_number resets to 1. It is
                // then saved by its unchanged id; the target row itself is not written.
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    SelectedPauseSale.table_no = pauseSaleTo.table_no;
                    SelectedPauseSale.increment_number = 1;
                    SelectedPauseSale.name = pauseSaleTo.name;
                    SelectedPauseSale.title = pauseSaleTo.title;
                    SelectedPauseSale.name_length = pauseSaleTo.name_length;

                    await PauseSaleHelper.Instance.UpdateById(SelectedPauseSale);
                    WriteLogFiles(SelectedPauseSale, "move/pauseSale");
                    List<PauseSale> pausesales = await PauseSaleHelper.Instance.GetAll();
                    MapingRenderPauseSaleList(pausesales);
                    UpdatePauseSaleCount();
                    OnCancelAction();
                    if (!isEnableNormalMode())
                    {
                        PublishPauseSaleAll(pausesales);
                    }
                }
                else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    ShowLoading();
                    // The child request carries the target bill, not the selected one, plus the
                    // source and target table numbers, and uses the default timeout.
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = GetPauseSaleDataForMQTT($"{SelectedPauseSale.table_no}/move/request", pauseSaleTo, new List<int>() { SelectedPauseSale.table_no }, new List<int>() { pauseSaleTo.table_no });
                    LastTopic = $"{SelectedPauseSale.table_no}/move/request";
                    LastDataForMQTT = infoResponseMQTT;
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(infoResponseMQTT);
                    StartMQttimeout();
                    WriteLogFiles(SelectedPauseSale, "move/request");
                }
                // MoveTableEvent carries SelectedPauseSale.table_no. In parent and normal modes
                // this is already the target's number after the reassignment above; in child modes
                // it is still the source's.
                if (SolveNorettings.isAutoMoveTable)
                {
                    _ea.GetEvent<MoveTableEvent>().Publish(SelectedPauseSale.table_no);
                }
                SendTrackAnlytics("OrderMove");
                OnClearLatestTableNo();
            }
            else if (ActionType == ActionPauseSaleType.Merge)
            {
                // The selected bill is appended last to the ticked bills, and this list goes to
                // UpdateOrderListByTableNo or to the merge request.
                var pauseSales = ActionPauseSaleList.Where((item) => item.is_selected).ToList();

                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    pauseSales.Add(SelectedPauseSale);
                    await PauseSaleHelper.Instance.UpdateOrderListByTableNo(pauseSales);
                    WriteLogFiles(SelectedPauseSale, "merge/pauseSale");
                    List<PauseSale> pausesales = await PauseSaleHelper.Instance.GetAll();
                    MapingRenderPauseSaleList(pausesales);
                    UpdatePauseSaleCount();
                    OnCancelAction();
                    if (!isEnableNormalMode())
                    {
                        PublishPauseSaleAll(pausesales);
                    }

                }
                else if ( isOBLAREXChildMode() || isPrivateChildMode())
                {
                    ShowLoading();
                    pauseSales.Add(SelectedPauseSale);
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = GetPauseSaleListDataForMQTT($"{SelectedPauseSale.table_no}/merge/request", pauseSales);
                    LastTopic = $"{SelectedPauseSale.table_no}/merge/request";
                    LastDataForMQTT = infoResponseMQTT;
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(infoResponseMQTT);
                    StartMQttimeout();
                    WriteLogFiles(SelectedPauseSale, "merge/request");
                }
                SendTrackAnlytics("OrderMerge");
                OnClearLatestTableNo();
            }
            else if (ActionType == ActionPauseSaleType.ManageGroup)
            {
                // ApplyTableGroup applies the assignments from the ticked tables, then the mode is
                // left. OnCancelAction runs without isSkip, so it shows and hides the overlay
                // inside this outer ShowLoading and HideLoading pair.
                ShowLoading();
                ApplyTableGroup();
                OnCancelAction(); // Leave

                HideLoading();
            }
            else if (ActionType == ActionPauseSaleType.PrintInvoiceMultiple)
            {
                // Invoices print one at a time in list order, each awaited before the next. An
                // empty selection just leaves the mode.
                List<PauseSale> pausesales = ActionPauseSaleList.ToList().Where((item) => item.is_selected).ToList();
                if (pausesales.Count > 0)
                {
                    foreach (var pauseSale in pausesales)
                    {
                        await MultiplePrintInvoice(pauseSale);
                    }
                }
                OnCancelAction();
            }
        }
    }
}
