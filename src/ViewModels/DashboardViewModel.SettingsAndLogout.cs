/*
 * Runs the dashboard's account and settings flows: changing branch, logging out, applying settings
 * pushed over MQTT, and the start-up checks for printers, disk space, version and banner. Changing
 * branch and logging out both ask for a clock-out through CloseTimeStampingView when
 * SolveNorettings.isClockIn is set, and otherwise go straight to their final step. Settings flows
 * read the shared SolveNorettings from Helper.Utility.Instance, change it, write it back there and
 * save it with SQLiteHelper, so the in-memory copy and the stored copy stay equal. Session cleanup
 * always runs in one order: clear the web storage mirror, clear the realm manager, clear Utility
 * data, publish ClearCacheSentEvent, then navigate ContentRegion to a new view.
 */
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Services;
using solbeto.ViewModels;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Decides how a branch change starts. If this device is clocked in, it loads the staff
        /// list and opens CloseTimeStampingView with actionType "change_branch". GoToBranchPage
        /// then runs only if that dialog returns OK, so cancelling leaves the user on the
        /// dashboard. Without a clock-in, it goes straight to GoToBranchPage.
        /// </summary>
        private async Task OnCheckBeforeChangeBranchAsync()
        {
            try
            {
                bool isClockIn = SolveNorettings.isClockIn;
                if (isClockIn)
                {
                    // The spinner covers only the staff fetch. The catch below hides it again, so
                    // a failed fetch does not leave it on screen.
                    ShowLoading();
                    List<Staff> staffList = await _repository.LoadStaffListAsync(true);
                    HideLoading();

                    DialogParameters paras = new DialogParameters
                    {
                        { "Staff", Staff },
                        { "StaffList", staffList },
                        { "PermissionData", Helper.PermissionHelper.Instance.permission },
                        { "ShopSetting", ShopSetting },
                        { "actionType", "change_branch" }
                    };

                    _dialogService.ShowDialogSafe("CloseTimeStampingView", paras, result =>
                     {
                         if (result.Result == ButtonResult.OK)
                         {
                             // The summary dialog needs two things: the staff must hold
                             // summary_clock_schedule_access, and the clock-out dialog must have
                             // returned a SummaryClockSchedule entry. If either is missing, the
                             // flow skips the summary and changes branch at once.
                             bool isUserCanSummaryClockSchedule = Helper.PermissionHelper.Instance.permission.summary_clock_schedule_access;
                             bool isHaveSummaryClockSchedule = result.Parameters.ContainsKey("SummaryClockSchedule");

                             if (isHaveSummaryClockSchedule && isUserCanSummaryClockSchedule)
                             {
                                 // The summary view gets every parameter the clock-out dialog
                                 // returned, plus the shop settings.
                                 result.Parameters.Add("ShopSetting", ShopSetting);
                                 _dialogService.ShowDialogSafe("SummaryTimeStampingView", result.Parameters, (r) =>
                                 {
                                     // The callback ignores how the summary dialog closed, so any
                                     // result leads on to the branch page.
                                     GoToBranchPage();
                                 });
                             }
                             else
                             {
                                 GoToBranchPage();
                             }
                         }
                     });
                }
                else
                {
                    GoToBranchPage();
                }
            }
            catch (Exception ex)
            {
                HideLoading();
            }
        }

        /// <summary>
        /// Loads the shop list and only then leaves the current branch. Local session data is
        /// cleared only when success is 1 and at least one shop came back, so a failed or empty
        /// load keeps the current session. A success of 0 shows a connection alert. Any other
        /// result, including success 1 with an empty list, shows the no-branch alert. Because the
        /// method is async void, errors are caught, logged and shown here rather than passed back
        /// to the caller.
        /// </summary>
        private async void GoToBranchPage()
        {
            try
            {
                ShowLoading();

                InfoResponseList<Shop> response = await _repository.LoadShopListAsync(true);
                HideLoading();

                if (response.success == 1 && response.data.Count > 0)
                {
                    isShowNoticeBadge = false;

                    // Runs the same cleanup order as OnLogoutAsync but leaves out
                    // _repository.Logout. Staff is still handed to BranchView below.
                    Helper.WebStorageMirrorService.ClearOnLogout();

                    _realmManager.ClearDataLogout();
                    await Helper.Utility.Instance.ClearDataLogoutAsync();
                    _ea.GetEvent<ClearCacheSentEvent>().Publish();

                    // BranchView receives the staff, the loaded shops and the page it came from
                    // under these keys.
                    NavigationParameters para = new NavigationParameters();
                    para.Add("StaffData", Staff);
                    para.Add("ShopList", response.data);
                    para.Add("fromPage", "DashboardView");
                    _regionManager.RequestNavigate("ContentRegion", "BranchView", para);
                }
                else if (response.success == 0)
                {
                    await Helper.Utility.Instance.ShowAlertDialogAsync("",
                        "เกิดข้อผิดพลาด โปรดตรวจสอบการเชื่อมต่ออินเทอร์เน็ต",
                        identifier: DASHBOARD_DIALOG_HOST);
                }
                else
                {
                    await Helper.Utility.Instance.ShowAlertDialogAsync(
                        header: Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"),
                        content: $"ไม่สามารถเปลี่ยนสาขาได้ เนื่องจากไม่มีสาขาให้เปลี่ยน",
                        identifier: DASHBOARD_DIALOG_HOST);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                HideLoading();
                await Helper.Utility.Instance.ShowAlertDialogAsync(header: Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), content: ex.Message, identifier: DASHBOARD_DIALOG_HOST);
            }

        }
        /// <summary>
        /// Both checks are async void, so InitialData returns before either one finishes, and
        /// neither can report a failure back to it.
        /// </summary>
        private void InitialData()
        {
            CheckPrinterSettings();
            CheckLowDiskSpace();
        }

        /// <summary>
        /// Warns about low free space on the system drive at most once per view-model instance. The
        /// flag is set before the dialog opens, so a second call made while the dialog is up
        /// returns at once. A drive that is not ready returns without setting the flag, so a later
        /// call checks again.
        /// </summary>
        private async void CheckLowDiskSpace()
        {
            try
            {
                if (_isLowDiskSpaceWarned)
                    return;

                var systemDrive = new System.IO.DriveInfo(SYSTEM_DRIVE_ROOT);
                if (!systemDrive.IsReady)
                    return;

                long availableFreeSpace = systemDrive.AvailableFreeSpace;
                if (availableFreeSpace >= LOW_DISK_SPACE_THRESHOLD_BYTES)
                    return; // Plenty of room - nothing to warn about

                _isLowDiskSpaceWarned = true;

                // Free space is converted to megabytes as a double. For example, 524,288,000 bytes
                // gives 500.0 MB.
                double freeMegabytes = availableFreeSpace / (1024.0 * 1024.0);
                // This is integer division on constants, so it is worked out when the code is
                // compiled. A threshold of 1,073,741,824 bytes, for example, gives 1024.
                const long thresholdMegabytes = LOW_DISK_SPACE_THRESHOLD_BYTES / (1024 * 1024);
                Serilog.Log.Warning(
                    "CheckLowDiskSpace: {Drive} has {FreeMB:0} MB free, below the {ThresholdMB} MB threshold",
                    systemDrive.Name,
                    freeMegabytes,
                    thresholdMegabytes);

                // Removes the trailing backslash from the drive name, so "C:\" is shown as "C:".
                string driveLetter = systemDrive.Name.TrimEnd('\\');
                // The translated LowDiskSpaceMessage must hold three placeholders in this order:
                // drive, free MB and threshold MB. "N0" rounds the free space and adds group
                // separators, so 1536.6 shows as "1,537" under an English culture.
                string message = string.Format(
                    Extensions.StringExtenstions.Translate("LowDiskSpaceMessage"),
                    driveLetter,
                    freeMegabytes.ToString("N0"),
                    thresholdMegabytes);

                await Helper.Utility.Instance.ShowAlertDialogAsync(
                    header: Extensions.StringExtenstions.Translate("LowDiskSpaceTitle"),
                    content: message,
                    identifier: DASHBOARD_DIALOG_HOST);
            }
            catch (Exception ex)
            {
                // Any failure here, such as a DriveInfo error, is only logged and no dialog is
                // shown.
                _logError.Error(ex, "CheckLowDiskSpace: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies settings that arrived over MQTT. It copies them onto the shared SolveNorettings,
        /// makes the stored table list match AmountTable, and switches to the private transport or
        /// the restaurant transport. It then makes the table list match again, saves the settings,
        /// and sends the settings and notifications to client devices over whichever transport is
        /// now on. Any failure is logged and shown as an alert.
        /// </summary>
        private async Task UpdateMQTTSettingsAsync(MqttPauseSale data)
        {
            try
            {
                // Starts from the shared instance, so the copied fields land on the object that is
                // written back and saved at the end.
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;

                SolveNorettings.isEnableRestaurant = data.isEnableRestaurant;
                SolveNorettings.DeviceName = data.DeviceName;
                SolveNorettings.ModeType = data.ModeType;
                SolveNorettings.NoteDefaultValue = data.NoteDefaultValue;
                SolveNorettings.EMenuQRCodeType = data.EMenuQRCodeType;

                SolveNorettings.isEnableMQTTPrivate = data.isEnableMQTTPrivate;
                SolveNorettings.isEnableMQTTPOSPOS = data.isEnableMQTTPOSPOS;

                SolveNorettings.isMQTTPOSPOSParentMode = data.isMQTTPOSPOSParentMode;
                SolveNorettings.isMQTTPOSPOSChildMode = data.isMQTTPOSPOSChildMode;

                SolveNorettings.isMQTTPrivateParentMode = data.isMQTTPrivateParentMode;
                SolveNorettings.isMQTTPrivateChildMode = data.isMQTTPrivateChildMode;

                SolveNorettings.AmountTable = data.AmountTable;
                SolveNorettings.isExceptAtStore = data.isExceptAtStore;
                SolveNorettings.isExceptTakeAway = data.isExceptTakeAway;
                SolveNorettings.isShowTableNameHistoryBill = data.isShowTableNameHistoryBill;
                SolveNorettings.isEnableCashier = data.isEnableCashier;
                SolveNorettings.ServiceChargeRate = data.ServiceChargeRate;
                SolveNorettings.HostMQTT = data.HostMQTT;

                SolveNorettings.BusinessType = data.BusinessType;
                SolveNorettings.DefaultBuffetTimeLimit = data.DefaultBuffetTimeLimit;
                SolveNorettings.BuffetWarningTimeEnd = data.BuffetWarningTimeEnd; SolveNorettings.DefaultCustomerAmountPerTable = data.DefaultCustomerAmountPerTable;
                SolveNorettings.isAllowOpenTableFromEMenu = data.isAllowOpenTableFromEMenu;
                SolveNorettings.isRequiredAtLeastOrderOneItemBeforeTableSelection = data.isRequiredAtLeastOrderOneItemBeforeTableSelection;
                SolveNorettings.restTableCellSize = data.restTableCellSize;
                SolveNorettings.restTableTimeWatchStyle = data.restTableTimeWatchStyle;
                SolveNorettings.allowDynamicBuffetTime = data.allowDynamicBuffetTime;
                SolveNorettings.payBeforeTableSelection = data.payBeforeTableSelection;
                SolveNorettings.isShowResetAlertStatusButton = data.isShowResetAlertStatusButton ;
                SolveNorettings.isShowOrderStaffInPaper = data.isShowOrderStaffInPaper ;
                SolveNorettings.isAllowMoveOrderToOpenedTable = data.isAllowMoveOrderToOpenedTable ;

                // Keeps the bound view-model fields in step with the values just copied.
                AmountTable = data.AmountTable;
                isEnableMQTTPrivate = data.isEnableMQTTPrivate;
                isMQTTPrivateChildMode = data.isMQTTPrivateChildMode;

                // If the stored table count differs from AmountTable, GetNewTitleTableList builds
                // a list of the new size, and the store is replaced by delete-all plus add-list
                // inside one transaction. For example, AmountTable 20 with 15 stored rows rebuilds
                // the store to 20. A failure rolls back, is logged, and the method carries on with
                // the old store.
                TitleTableList = await Helper.PauseSaleHelper.InstanceOBLAREX.GetAll();

                if (AmountTable != TitleTableList.Count)
                {
                    var transTitleTable = Helper.PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();
                    try
                    {
                        TitleTableList = Helper.Utility.Instance.GetNewTitleTableList(TitleTableList, AmountTable);
                        await Helper.PauseSaleHelper.InstanceOBLAREX.DeleteAll(transTitleTable);
                        await Helper.PauseSaleHelper.InstanceOBLAREX.AddList(TitleTableList, transTitleTable);
                        transTitleTable.Commit();
                    }
                    catch (Exception ex)
                    {
                        transTitleTable.TryRollback(_logError);
                        _logError.Error(ex, ex.Message);
                    }
                }

                // Private mode is checked before OBLAREX. The restaurant client is unsubscribed
                // and stopped before any private server or client starts, so both transports never
                // run together.
                if (data.isEnableMQTTPrivate == true)
                {
                    //Restaurant off -> MQTTPrivate on
                    OnMQTTRestaurantUnSubscribeAsync();
                    await OnStopMQTTRestaurantClient();
                    // In private mode HostMQTT becomes the address that a child device connects
                    // to.
                    CurrentIPAddress = data.HostMQTT;
                    // Parent mode starts the private broker, waits one second, then connects this
                    // device's own client to its local IP, so the server is given time to come up
                    // before its first client connects.
                    if (data.isMQTTPrivateParentMode == true)
                    {
                        // 1. Off Parent -> On Parent (turn on mqtt-private as parent)
                        await _restaurantService.StartMQTTPrivateServer(Helper.Utility.Instance.PackageBalance?.package_info);
                        await Task.Delay(1000);

                        string selfIP = Helper.Utility.Instance.GetLocalIPAddress();
                        await _restaurantService.StartMQTTPrivateClient(selfIP);
                    }
                    else
                    {
                        // Outside parent mode, any private server this device was running is
                        // stopped before the client is pointed at the parent or unsubscribed.
                        await _restaurantService.StopMQTTPrivateServer();
                        await Task.Delay(1000);

                        if (data.isMQTTPrivateChildMode == true)
                        {
                            //2. Off Parent -> On Child
                            //3. Off Child -> On Child
                            await _restaurantService.StartMQTTPrivateClient(CurrentIPAddress);
                        }
                        else
                        {
                            //4. Child on -> Off(is_enable_mqtt_private = false, client: on, server: off)
                            await _restaurantService.UnSubscribeMQTTPrivateClientAsync();
                        }
                    }
                }
                else
                {
                    // With private mode off, the private server and client stay up while the queue
                    // system is on, because OnStartMQTTPrivateServerAndClient also runs the
                    // private transport for the queue system.
                    if (!SolveNorettings.ExtraSettingsObj.isEnableQueueSystem)
                    {
                        await _restaurantService.StopMQTTPrivateServer();
                        await _restaurantService.StopMQTTPrivateClient();
                    }

                    if (data.isEnableMQTTPOSPOS == true)
                    {
                        // These calls are not awaited. The parent request below is published right
                        // after the client start is issued.
                        OnStartMQTTRestaurantClient();
                        OnMQTTRestaurantSubscribeAsync();

                        // The request carries this device's ticket id.
                        string ticketID = Helper.Utility.Instance.GetTicketID();

                        // Request parent as soon as possible.
                        string topicPublish = "oblarex/v1/restaurant/check/parent/request";
                        var message = new
                        {
                            ticket_id = ticketID,
                        };
                        OnMQTTPOSPOSRestaurantPublish(topicPublish, message);
                    }
                    else
                    {
                        //Restaurant of -> MQTTPrivate off
                        OnMQTTRestaurantUnSubscribeAsync();
                        await OnStopMQTTRestaurantClient();
                    }
                }

                // Checks the table list a second time after the transport switch. The list it
                // leaves in TitleTableList is the one published to clients below.
                TitleTableList = await Helper.PauseSaleHelper.InstanceOBLAREX.GetAll();
                if (AmountTable != TitleTableList.Count)
                {
                    var transTitleTable = Helper.PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();
                    try
                    {
                        TitleTableList = Helper.Utility.Instance.GetNewTitleTableList(TitleTableList, AmountTable);
                        await Helper.PauseSaleHelper.InstanceOBLAREX.DeleteAll(transTitleTable);
                        await Helper.PauseSaleHelper.InstanceOBLAREX.AddList(TitleTableList, transTitleTable);
                        transTitleTable.Commit();
                    }
                    catch (Exception ex)
                    {
                        transTitleTable.TryRollback(_logError);
                        _logError.Error(ex, ex.Message);
                    }
                }
                // The shared instance and the SQLite row are both updated, with no transaction.
                Helper.Utility.Instance.SolveNorettings = SolveNorettings;
                await DatabaseServices.SQLiteHelper.Instance.Update(SolveNorettings, null);

                // Only one sync broadcast is sent, chosen by the same flags that chose the
                // transport above. Private mode also refreshes the queue display.
                if (data.isEnableMQTTPrivate == true)
                {
                    OnMQTTPrivatePublishTopicSyncSettings(TitleTableList);
                    OnMQTTQueueDisplayPublish();
                }
                else if (data.isEnableMQTTPOSPOS == true)
                {
                    OnMQTTPOSPOSPublishTopicSyncSettings(TitleTableList);
                }

                await LoadNotificationToClientDevice();
                // Tells subscribers that settings changed by sending the "UpdateSettings" payload.
                _ea.GetEvent<MQTTPrivateConnectedStatusSentEvent>().Publish("UpdateSettings");
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Helper.Utility.Instance.ShowAlertDialogAsync(header: Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), content: ex.Message, identifier: DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Starts private messaging on launch when restaurant and private mode are both on, or when
        /// the queue system is on. The two transports are exclusive here, so all OBLAREX flags are
        /// cleared. Child mode wins over parent. The queue system alone starts this device as
        /// parent.
        /// </summary>
        private async void OnStartMQTTPrivateServerAndClient()
        {
            try
            {
                // The mode decision below reads the view model's current copy of SolveNorettings.
                // The copy reloaded inside the branch is the one that gets changed and saved.
                var extraSetting = SolveNorettings.ExtraSettingsObj;
                bool useQueueSystem = extraSetting.isEnableQueueSystem;

                // Start MQTTPrivate Server and Client (Parent mode) if quick service
                bool isMQTTPrivateModeOn = (SolveNorettings.isEnableRestaurant && SolveNorettings.isEnableMQTTPrivate) || useQueueSystem;
                if (isMQTTPrivateModeOn)
                {
                    SolveNorettings = Helper.Utility.Instance.SolveNorettings;
                    AmountTable = SolveNorettings.AmountTable;
                    CurrentIPAddress = SolveNorettings.HostMQTT;

                    // Clears the restaurant-transport flags on the reloaded copy, and they are
                    // saved below.
                    SolveNorettings.isEnableMQTTPOSPOS = false;
                    SolveNorettings.isMQTTPOSPOSParentMode = false;
                    SolveNorettings.isMQTTPOSPOSChildMode = false;

                    if (SolveNorettings.isMQTTPrivateChildMode == true)
                    {
                        //Child on -> On (is_enable_mqtt_private = true is default, client: on, server: off)
                        await _restaurantService.StartMQTTPrivateClient(CurrentIPAddress);
                    }
                    else if (SolveNorettings.isMQTTPrivateParentMode || useQueueSystem)
                    {
                        // Uses the same start-up order as parent mode in UpdateMQTTSettingsAsync:
                        // broker first, a one-second wait, then a client on this device's own IP.
                        await _restaurantService.StartMQTTPrivateServer(Helper.Utility.Instance.PackageBalance?.package_info);
                        await Task.Delay(1000);

                        string selfIP = Helper.Utility.Instance.GetLocalIPAddress();
                        await _restaurantService.StartMQTTPrivateClient(selfIP);
                    }
                    // Saves the cleared restaurant flags both to the shared instance and to
                    // SQLite. If neither the child branch nor the parent branch ran, it still
                    // saves them.
                    Helper.Utility.Instance.SolveNorettings = SolveNorettings;
                    await DatabaseServices.SQLiteHelper.Instance.Update(SolveNorettings, null);
                }
            }
            catch (Exception ex)
            {
                // This is async void, so start-up failures are only logged and no dialog is shown.
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Only refreshes the view model's copy of SolveNorettings from the shared instance.
        /// </summary>
        private async Task UpdateCustomerDisplaySettingsAsync()
        {
            try
            {
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Helper.Utility.Instance.ShowAlertDialogAsync(header: Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), content: ex.Message, identifier: DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Pushes the current shop settings to client devices, but only when restaurant mode is on.
        /// The settings go over the private transport (plus the queue display) or the restaurant
        /// transport, with null in place of a table list. Notifications are then pushed and the
        /// title button is refreshed. With restaurant mode off, only the local copy of
        /// SolveNorettings is refreshed.
        /// </summary>
        private async Task UpdateShopSettingsAsync()
        {
            try
            {
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;

                if (SolveNorettings.isEnableRestaurant)
                {
                    if (SolveNorettings.isEnableMQTTPrivate == true)
                    {
                        OnMQTTPrivatePublishTopicSyncSettings(null);
                        OnMQTTQueueDisplayPublish();
                    }
                    else if (SolveNorettings.isEnableMQTTPOSPOS == true)
                    {
                        OnMQTTPOSPOSPublishTopicSyncSettings(null);
                    }
                    await LoadNotificationToClientDevice();
                    SetTitleButton();
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                await Helper.Utility.Instance.ShowAlertDialogAsync(header: Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), content: ex.Message, identifier: DASHBOARD_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Reads the staff member's current clock round from the server, but only when the shop
        /// uses sales_system and a staff member is set. When a record comes back, a status of "on"
        /// means clocked in; the round is stored in SolveNorettings and the record goes to the
        /// realm manager. SolveNorettings.isClockIn, which the branch-change and logout flows read,
        /// is written only in that case or when the precondition fails. An empty list sets only the
        /// view-model flag, and a success other than 1 changes nothing.
        /// </summary>
        private async Task CheckClockSchedule()
        {
            if (ShopSetting != null && ShopSetting.sales_system && Staff != null)
            {
                ClockSchedule data = new ClockSchedule()
                {
                    staff_id = Staff._id,
                    staff_detail = Staff
                };
                InfoResponseList<ClockSchedule> response = await _repository.LoadRoundClockScheduleAsync(data);
                if (response.success == 1)
                {
                    if (response.data.Count > 0)
                    {
                        var clockSchedule = response.data[0];
                        if (clockSchedule.status.Equals("on"))
                        {
                            isClockIn = true;
                        }
                        else
                        {
                            isClockIn = false;
                        }
                        // A server record replaces any bypass, so the clock state now follows the
                        // returned schedule.
                        isByPassClockSchedule = false;
                        RoundClockIn = clockSchedule.round;

                        SolveNorettings.isClockIn = isClockIn;
                        SolveNorettings.RoundClockIn = RoundClockIn;
                        _realmManager.SetClockSchedule(clockSchedule);

                    }
                    else
                    {
                        isClockIn = false;
                    }
                }
            }
            else
            {
                SolveNorettings.isClockIn = false;
            }
        }

        /// <summary>
        /// Prism's SetProperty raises PropertyChanged only when the value actually changes.
        /// </summary>
        public string LatestVersion
        {
            get => latestVersion;
            set => SetProperty(ref latestVersion, value);
        }

        /// <summary>
        /// Compares the newest published version with the running one and decides whether to show
        /// release notes. The "already shown" setting is reset whenever a newer version exists.
        /// After the update is installed, the first check with no newer version shows the notes
        /// once and sets the flag. Failures, including a title too short to parse, hide the spinner
        /// and are only logged.
        /// </summary>
        private async Task CheckHaveNewVersion()
        {
            try
            {
                ShowLoading();
                InfoResponseList<VersionProgram> response = await _repository.LoadVersionProgramAsync();
                if (response != null && response.data.Count > 0)
                {
                    VersionProgram newVersion = response.data[0];
                    // The version is the title text from index 15 to the end. For example, a tail
                    // of "2.5.1" becomes Version 2.5.1, and CompareTo against a current 2.4.9
                    // returns a positive value, so a new version is flagged.
                    string latestVersionStr = newVersion.title.Substring(15, newVersion.title.Length - 15);
                    Version latestVersion = new Version(newVersion.title.Substring(15, newVersion.title.Length - 15));
                    Version currentVersion = new Version(Helper.Utility.Instance.Version);
                    int result = latestVersion.CompareTo(currentVersion);

                    LatestVersion = latestVersionStr;
                    isHaveNewVersion = result > 0;
                    Properties.Settings.Default.isHaveNewVersion = this.isHaveNewVersion;

                    bool isShowLatestVersionAlready = Properties.Settings.Default.isShowLatestVersionAlready;

                    if (!isHaveNewVersion && !isShowLatestVersionAlready)
                    {
                        Properties.Settings.Default.isShowLatestVersionAlready = true;
                        HideLoading();
                        // The local Version object shadows the field with the same name, so the
                        // header shows the parsed version.
                        await Helper.Utility.Instance.ShowHTMLFormatDialogAsync($"มีอะไรใหม่ในเวอร์ชัน v{latestVersion}", newVersion.content, "", DASHBOARD_DIALOG_HOST);
                    }
                    else if (isHaveNewVersion)
                    {
                        Properties.Settings.Default.isShowLatestVersionAlready = false;
                    }
                    // Saves the new-version flag and the shown flag together, even when neither
                    // branch above ran.
                    Properties.Settings.Default.Save();
                }
                // Hides the spinner for every path, including an empty response. Hiding it again
                // after the dialog branch has no further effect.
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                _logError.Error(ex, ex.Message);
                return;
            }
        }

        private void OnOpenCheckVersionUpdate()
        {
            // Sends the update check as a "CheckVersionUpdate" message for another subscriber to
            // handle, and records the action for analytics.
            _ea.GetEvent<MessageSentEvent>().Publish("CheckVersionUpdate");
            SendTrackAnlytics("CheckVersionUpdate");
        }

        /// <summary>
        /// Chooses the dashboard background. BannerPath is cleared first, so the default is used
        /// unless a custom image applies. The first stored banner is used, or a new default when
        /// none exist. An exception in the lookup is swallowed, and BannerSettings keeps whatever
        /// it held before.
        /// </summary>
        private async void LoadBannerSettings()
        {
            try
            {
                BannerPath = "";
                List<BannerSetting> bannerSettingsList = await DatabaseServices.SQLiteHelper.Instance.GetBannerList();
                if (bannerSettingsList != null && bannerSettingsList.Count > 0)
                {
                    BannerSettings = bannerSettingsList[0];
                }
                else
                {
                    BannerSettings = new BannerSetting();
                }
            }
            catch (Exception ex)
            {

            }

            // The custom path is used only when it is enabled and the file exists on disk, so a
            // deleted image falls back to the default.
            if (BannerSettings.isEnableCustomDashboardBg && File.Exists(BannerSettings.CustomDashboardBgPath))
            {
                BannerPath = BannerSettings.CustomDashboardBgPath;
            }
        }

        /// <summary>
        /// Finds out whether any printer is set up and moves a single-printer setup held in
        /// SolveNorettings into the printer table. PrinterInterface 0 uses PrinterName as the old
        /// printer's path, and any other value uses IpAddress.
        /// </summary>
        private async void CheckPrinterSettings()
        {
            try
            {
                SolveNorettings = Helper.Utility.Instance.SolveNorettings;

                //Check have a new UI printer
                var printers = await DatabaseServices.SQLiteHelper.Instance.GetPrinterAllAsync();
                var pathName = SolveNorettings.PrinterInterface == 0 ? SolveNorettings.PrinterName : SolveNorettings.IpAddress;

                // Either an old-style path or at least one stored printer counts as configured.
                isSetSettingPrinter = !string.IsNullOrWhiteSpace(pathName) || printers.Count > 0;

                // The move runs only when the table is empty and an old path exists. For example,
                // interface 0 with a printer name and no stored printers triggers
                // OnCloneNewPrinter. Because that method clears the old name and IP, later checks
                // do not move it again.
                if (printers.Count == 0 && !string.IsNullOrWhiteSpace(pathName)) { OnCloneNewPrinter(); }

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                isSetSettingPrinter = false;
            }
        }
        /// <summary>
        /// Builds one default printer from the old settings in SolveNorettings. Fields the old
        /// settings had no value for get fixed defaults, and order printing starts off. The insert
        /// and the clearing of the old name and IP share one transaction, so both happen or neither
        /// does. PrinterSettingsSentEvent is published only after the commit.
        /// </summary>
        private async void OnCloneNewPrinter()
        {
            var trans = DatabaseServices.SQLiteHelper.Instance.GetDBTransaction();
            try
            {
                Printer printer = new Printer();

                printer.isEnablePrinter = true;
                printer.PrinterType = SolveNorettings.PrinterType;
                printer.isEnableNameMultipleLine = SolveNorettings.isEnableNameMultipleLine;
                printer.isEnableReceipt = SolveNorettings.isEnablePrinter;
                printer.NumberCopyReceipt = SolveNorettings.NumberCopyReceipt;
                printer.NumberCopyReceiptDelivery = SolveNorettings.NumberCopyReceiptDelivery;
                printer.NumberCopyOrder = SolveNorettings.NumberCopyOrder;
                printer.isEnableOrder = false;
                printer.isEnableReceiptDelivery = SolveNorettings.isEnableReceiptDelivery;
                printer.isEnableCashDrawer = SolveNorettings.isEnableCashDrawer;
                printer.isEnableCutPaper = SolveNorettings.isEnableCutPaper;
                printer.isEnableQueueNumber = SolveNorettings.isEnableQueueNumber;
                printer.isEnablePauseSale = SolveNorettings.isEnablePauseSale;
                printer.isEnableReceiptNote = SolveNorettings.isEnableReceiptNote;

                printer.WhiteSpaceFooterReceipt = SolveNorettings.WhiteSpaceFooterReceipt;
                printer.PrinterInterface = SolveNorettings.PrinterInterface;
                printer.PrintWidth = SolveNorettings.PrintWidth;
                printer.PrintScaleAllDevice = SolveNorettings.PrintScaleAllDevice;
                printer.PrintScaleThermal = SolveNorettings.PrintScaleThermal;
                printer.PrinterName = SolveNorettings.PrinterName;
                printer.IpAddress = SolveNorettings.IpAddress;
                printer.Port = SolveNorettings.Port;
                // The moved printer becomes the default printer.
                printer.isDefault = true;

                printer.WhiteSpaceHeaderReceipt = 30;
                printer.FontWeight = "1X";
                printer.ToppingLayout = "Vertical";

                printer.isEnablePricePerUnit = true;
                printer.isEnableDiscountPerUnit = false;
                printer.isEnableTakeHome = false;
                printer.isShowCopiedText = false;
                printer.isShowNumberCopiedText = false;
                printer.isShowProductCode = false;

                printer.isEnableShopName = true;
                printer.isEnableNoteBill = true;
                printer.isEnableReceiptNoteRestaurant = true;
                printer.isEnableReceiptShopNameRestaurant = true;

                await DatabaseServices.SQLiteHelper.Instance.AddPrinter(printer, trans);

                //Clear old value
                SolveNorettings.PrinterName = "";
                SolveNorettings.IpAddress = "";
                Helper.Utility.Instance.SolveNorettings = SolveNorettings;
                await DatabaseServices.SQLiteHelper.Instance.Update(SolveNorettings, trans);

                trans.Commit();

                _ea.GetEvent<PrinterSettingsSentEvent>().Publish();
            }
            catch (Exception ex)
            {
                trans.TryRollback(_logError);
                _logError.Error(ex, ex.Message);
                // The alert call is not awaited, so the method ends without waiting for the
                // dialog.
                Helper.Utility.Instance.ShowAlertDialogAsync(header: Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), content: ex.Message, identifier: DASHBOARD_DIALOG_HOST);
            }
        }
        /// <summary>
        /// Decides how logout starts. Admin mode skips the clock-out and the confirmation and runs
        /// the full cleanup straight away. A clocked-in device goes through the clock-out dialog
        /// with actionType "logout". Any other case asks for confirmation first.
        /// </summary>
        private async Task OnCheckBeforeLogoutAsync(bool loading)
        {
            bool isModeAdmin = Properties.Settings.Default.isEnableModeAdmin;
            if (isModeAdmin)
            {
                // Runs the same cleanup order as OnLogoutAsync, but without the spinner and
                // without its error handling.
                Helper.WebStorageMirrorService.ClearOnLogout();
                await _repository.Logout();
                _realmManager.ClearDataLogout();
                await Helper.Utility.Instance.ClearDataLogoutAsync();
                _ea.GetEvent<ClearCacheSentEvent>().Publish();
                _regionManager.RequestNavigate("ContentRegion", "LoginView");
                return;
            }

            bool isClockIn = SolveNorettings.isClockIn;
            if (isClockIn)
            {
                try
                {
                    ShowLoading();
                    List<Staff> staffList = await _repository.LoadStaffListAsync(true);
                    HideLoading();

                    DialogParameters paras = new DialogParameters
                    {
                        { "Staff", Staff },
                        { "StaffList", staffList },
                        { "PermissionData", Helper.PermissionHelper.Instance.permission },
                        { "ShopSetting", ShopSetting },
                        { "actionType", "logout" }
                    };

                    // Once the clock-out dialog returns OK, logout always follows. That happens
                    // after the optional summary dialog, or directly, and also when anything in
                    // that step throws.
                    _dialogService.ShowDialogSafe("CloseTimeStampingView", paras, async result =>
                    {
                        if (result.Result == ButtonResult.OK)
                        {
                            try
                            {
                                bool isUserCanSummaryClockSchedule = Helper.PermissionHelper.Instance.permission.summary_clock_schedule_access;
                                bool isHaveSummaryClockSchedule = result.Parameters.ContainsKey("SummaryClockSchedule");

                                if (isHaveSummaryClockSchedule && isUserCanSummaryClockSchedule)
                                {
                                    result.Parameters.Add("ShopSetting", ShopSetting);
                                    _dialogService.ShowDialogSafe("SummaryTimeStampingView", result.Parameters, async (r) =>
                                    {
                                        await OnLogoutAsync();
                                    });
                                }
                                else
                                {
                                    await OnLogoutAsync();
                                }
                            }
                            catch (Exception ex)
                            {
                                await OnLogoutAsync();
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    HideLoading();
                }
            }
            else
            {
                try
                {
                    var regionName = "ContentRegion";
                    var journal = _regionManager.Regions[regionName].NavigationService.Journal;
                    System.Uri currentPage = journal.CurrentEntry.Uri;
                    // The confirmation appears in TimeStampingDialogHost when the journal's
                    // current entry equals "TimeStampingView", and in the dashboard host
                    // otherwise.
                    string dialogHost = currentPage.Equals("TimeStampingView") ? "TimeStampingDialogHost" : DASHBOARD_DIALOG_HOST;
                    Helper.Utility.Instance.ShowConfirmDialog(
                        header: StringExtenstions.Translate("DialogConfirmLogoutTitle") ?? "",
                        content: StringExtenstions.Translate("DialogConfirmLogoutContent") ?? "",
                        yesButton: StringExtenstions.Translate("Confirm") ?? "",
                        noButton: StringExtenstions.Translate("Cancel") ?? "",
                        identifier: dialogHost,
                        callback: async (result) =>
                        {
                            // Only an explicit true logs out. False or null leaves the session as
                            // it is.
                            if (result is true)
                            {
                                await OnLogoutAsync();
                            }
                        }
                        );
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);
                }
            }
        }
        /// <summary>
        /// Ends the session with the server logout as the second cleanup step. Navigation to
        /// LoginView runs last, so the login page opens after all local data has been cleared. A
        /// failure at any step stops the rest, hides the spinner and shows the error, which leaves
        /// the user on the current page.
        /// </summary>
        private async Task OnLogoutAsync()
        {
            try
            {
                ShowLoading();

                Helper.WebStorageMirrorService.ClearOnLogout();
                await _repository.Logout();
                _realmManager.ClearDataLogout();
                await Helper.Utility.Instance.ClearDataLogoutAsync();
                _ea.GetEvent<ClearCacheSentEvent>().Publish();
                _regionManager.RequestNavigate("ContentRegion", "LoginView");

                HideLoading();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

                HideLoading();
                await Helper.Utility.Instance.ShowAlertDialogAsync(header: Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), content: ex.Message, identifier: DASHBOARD_DIALOG_HOST);
            }
        }
    }
}
