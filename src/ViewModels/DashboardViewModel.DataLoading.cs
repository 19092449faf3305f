/*
 * Loads the dashboard's startup data, or skips it when the shop tabs view is already shown, and
 * then refreshes the last offline-sync label. On a full load it restores the shop info, checks for
 * a new version, reads the local settings and restaurant tables, and then calls the API for
 * package balances, shop, currency, staff and notices in a fixed order. Each result is stored in
 * Realm, SQLite or the Utility singleton. There are three early exits: an expired session, no
 * shop, or a shop database name that differs from the package stats. Each one clears the login
 * data, publishes ClearCacheSentEvent and navigates to LoginView. Any exception ends in one catch
 * that shows either update instructions or the raw message.
 */
using Prism.Mvvm;
using Prism.Regions;
using solbeto.Constants;
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// The whole body sits in one try, so a failure at any awaited step skips every later step
        /// and goes to the catch at the end. The catch can still find ShopSetting set if the
        /// failure came after the shop loaded.
        /// </summary>
        public async Task OnLoadData()
        {
            // sw times the whole load and is only read in the final ready log and the error log.
            // swStep is restarted before each step to time that step alone.
            Stopwatch sw = Stopwatch.StartNew();
            Serilog.Log.Information("OnLoadData: start");
            try
            {
                // isInitial is true when ContentRegion already holds a ShopTabsView, which means
                // the dashboard was already loaded; only then may the full reload be skipped.
                var isInitial = System.Linq.Enumerable.Any<object>(_regionManager.Regions["ContentRegion"].Views, view => view is ShopTabsView);

                Serilog.Log.Information("OnLoadData: isInitial={Init}, isReloadData={Reload}", isInitial, isReloadData);

                // A full load runs on first entry or when isReloadData was set. The flag is
                // cleared at once, so the next call reloads only if something sets it again.
                if (!isInitial || isReloadData)
                {
                    isReloadData = false;

                    // Restore shop info from Realm when returning to startup page
                    if (string.IsNullOrWhiteSpace(Utility.Instance.ShopInfo))
                    {
                        try
                        {
                            var shopFromRealm = _realmManager.GetShopSetting();
                            // The cached shop is shown as "name (branch) [telephone]", the same
                            // format the API path writes later. A Realm failure here is only
                            // logged as a warning and the load goes on.
                            if (shopFromRealm != null)
                                Utility.Instance.ShopInfo = $"{shopFromRealm.name} ({shopFromRealm.branch}) [{shopFromRealm.telephone}]";
                        }
                        catch (Exception exRestoreShop)
                        {
                            Serilog.Log.Warning(exRestoreShop, "OnLoadData: failed to restore ShopInfo from Realm");
                        }
                    }

                    Stopwatch swStep = Stopwatch.StartNew();
                    Serilog.Log.Information("OnLoadData: CheckHaveNewVersion start");
                    // The version check is awaited before ShowLoading, so the loading overlay only
                    // appears once the check has finished.
                    await CheckHaveNewVersion();
                    Serilog.Log.Information("OnLoadData: CheckHaveNewVersion done in {Ms} ms", swStep.ElapsedMilliseconds);
                    ShowLoading();
                    ScheduleBackgroundDbCompaction();

                    Serilog.Log.Information("OnLoadData: CreateTableSQLiteIfNotExists start (fire-and-forget)");
                    CreateTableSQLiteIfNotExists();

                    // Copies the settings object from Utility; the later CustomerDisplayName and
                    // SelectedCashRegister changes are made on this reference.
                    SolveNorettings = Utility.Instance.SolveNorettings;
                    ApplyKioskThemeToResources();

                    AmountTable = SolveNorettings.AmountTable;
                    // The restaurant data is loaded one query after another and the kitchen
                    // pause-sale timer starts only after all three succeed. TitleTableList is read
                    // again further down when the default tables are seeded.
                    if (SolveNorettings.isEnableRestaurant)
                    {
                        Serilog.Log.Information("OnLoadData: Restaurant DB queries start");
                        swStep.Restart();
                        KitchenDisplayList = await SQLiteHelper.Instance.GetKitchenDisplayFullAllAsync();
                        Serilog.Log.Information("OnLoadData: GetKitchenDisplayFullAllAsync done in {Ms} ms", swStep.ElapsedMilliseconds);
                        swStep.Restart();
                        TitleTableList = await PauseSaleHelper.InstanceOBLAREX.GetAll();
                        Serilog.Log.Information("OnLoadData: PauseSaleHelper.GetAll done in {Ms} ms", swStep.ElapsedMilliseconds);
                        swStep.Restart();
                        Groups = await PauseSaleHelper.InstanceOBLAREX.GetPauseSaleGroups();
                        Serilog.Log.Information("OnLoadData: GetPauseSaleGroups done in {Ms} ms", swStep.ElapsedMilliseconds);
                        kitchenPauseSaleTimer.IsEnabled = true;
                    }
                    this.isEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;
                    this.isSyncOffline = Properties.Settings.Default.isEnableSyncOffline;

                    Serilog.Log.Information("OnLoadData: LoadUserUtility.Instance.PackageBalancesAsync start (API)");
                    swStep.Restart();
                    InfoResponse<UserPackageBalancesData> packageResponse = await _repository.LoadUserPackageBalancesAsync();
                    var packageBalanceData = packageResponse;
                    Serilog.Log.Information("OnLoadData: LoadUserPackageBalancesAsync done in {Ms} ms", swStep.ElapsedMilliseconds);
                    // A session counts as expired when success is 0 and either the code is 401 or
                    // the message is exactly "session expired". Any other failure falls through,
                    // and its data is stored as the package balance.
                    if (packageBalanceData.success == 0 && (packageBalanceData.code == 401 || (packageBalanceData.message != null && packageBalanceData.message.Equals("session expired"))))
                    {
                        // The loading overlay is hidden before the alert so the dialog is not
                        // covered. The logout clearing runs only after the user closes the alert.
                        Utility.Instance.NotifySessionExpiredFromApi($"{nameof(DashboardViewModel)}.{nameof(OnLoadData)}", packageBalanceData.code, packageBalanceData.success, packageBalanceData.message);
                        HideLoading();
                        await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), packageBalanceData.message, "", DASHBOARD_DIALOG_HOST);
                        await Utility.Instance.ClearDataLogoutAsync();
                        _ea.GetEvent<ClearCacheSentEvent>().Publish();
                        _regionManager.RequestNavigate("ContentRegion", "LoginView");
                        return;
                    }

                    // Stored before the shop loads because the db_stats check below reads it back
                    // from Utility.
                    Utility.Instance.PackageBalance = packageBalanceData.data;

                    Serilog.Log.Information("OnLoadData: LoadShopAsync start (API)");
                    swStep.Restart();
                    ShopSetting = await _repository.LoadShopAsync(true, false, false);
                    Serilog.Log.Information("OnLoadData: LoadShopAsync done in {Ms} ms (success={Ok})", swStep.ElapsedMilliseconds, ShopSetting != null);

                    // A null shop means the API load failed. The Realm and Utility login data are
                    // cleared without any message to the user, and the app returns to the login
                    // view.
                    if (ShopSetting == null)
                    {
                        HideLoading();
                        _realmManager.ClearDataLogout();
                        await Utility.Instance.ClearDataLogoutAsync();
                        _ea.GetEvent<ClearCacheSentEvent>().Publish();
                        _regionManager.RequestNavigate("ContentRegion", "LoginView");
                        return;
                    }

                    if (ShopSetting != null)
                    {
                        var packSync = Utility.Instance.PackageBalance;

                        if (packSync != null && packSync.db_stats != null)
                        {
                            if (!string.IsNullOrWhiteSpace(packSync.db_stats.db))
                            {
                                // The check runs only when the package stats name a database. For
                                // example, with stats db "a" and shop dbname "b", a fixed Thai
                                // alert is shown and the user is logged out. If the stats have no
                                // db, any shop is accepted.
                                if (!ShopSetting.dbname.Equals(packSync.db_stats.db))
                                {
                                    HideLoading();
                                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "ข้อมูลร้านค้ามีข้อผิดพลาดบางอย่าง กรุณาเข้าสู่ระบบใหม่อีกครั้ง", "", DASHBOARD_DIALOG_HOST);
                                    _realmManager.ClearDataLogout();
                                    await Utility.Instance.ClearDataLogoutAsync();
                                    _ea.GetEvent<ClearCacheSentEvent>().Publish();
                                    _regionManager.RequestNavigate("ContentRegion", "LoginView");
                                    return;
                                }
                            }
                        }
                        Utility.Instance.ShopCurrency = ShopSetting.currency;
                        Utility.Instance.ShopInfo = $"{ShopSetting.name} ({ShopSetting.branch}) [{ShopSetting.telephone}]";

                        Serilog.Log.Information("OnLoadData: LoadShopCurrencyAsync start (API)");
                        swStep.Restart();
                        // The separate currency call replaces ShopSetting.currency only when it
                        // returns data, so a null result keeps the currency from LoadShopAsync.
                        ShopCurrency shopCurrencyData = await _repository.LoadShopCurrencyAsync(true, ShopSetting.dbname);
                        Serilog.Log.Information("OnLoadData: LoadShopCurrencyAsync done in {Ms} ms", swStep.ElapsedMilliseconds);
                        if (shopCurrencyData != null)
                            ShopSetting.currency = shopCurrencyData;

                        Serilog.Log.Information("OnLoadData: Realm SetShop start");
                        swStep.Restart();
                        // Clearing first makes Realm hold just the one shop just loaded, including
                        // the currency override above.
                        _realmManager.ClearShop();
                        _realmManager.SetShop(ShopSetting);
                        Serilog.Log.Information("OnLoadData: Realm SetShop done in {Ms} ms", swStep.ElapsedMilliseconds);

                    }

                    // The topic joins the shop database name and the client id with a hyphen, for
                    // example "shopdb-client1".
                    var newTopic = $"{ShopSetting?.dbname}-{Utility.Instance.GetClientID()}";
                    Utility.Instance.SOLVENORhowBasedTopic = newTopic;
                    var tilte = ShopSetting != null ? ShopSetting.name : "";
                    _ea.GetEvent<TitleSentEvent>().Publish(new StringData() { name = "Title", value = tilte });

                    Serilog.Log.Information("OnLoadData: LoadStaffAsync start (API)");
                    swStep.Restart();
                    // The staff response is used without checking success, so Staff may be null
                    // here.
                    InfoResponse<Staff> staffResponseData = await _repository.LoadStaffAsync(true);
                    Serilog.Log.Information("OnLoadData: LoadStaffAsync done in {Ms} ms", swStep.ElapsedMilliseconds);
                    Staff = staffResponseData.data;

                    // Staff records in Realm are cleared before the null checks, so a missing
                    // staff or missing permissions leaves Realm with no staff at all. Permissions,
                    // StaffInfo and the permission reload event are set only when the employment
                    // type has permissions.
                    this._realmManager.ClearAllStaff();
                    if (Staff != null)
                    {
                        if (Staff.employment_type != null)
                        {
                            if (Staff.employment_type.permissions != null)
                            {
                                this._realmManager.SetStaff(Staff);
                                PermissionHelper.Instance.SetPermission(Staff);

                                Utility.Instance.StaffInfo = $"{Staff.code} {Staff.firstname} {Staff.lastname} [{Staff.phonenumber}]";
                                _ea.GetEvent<ReloadPermissionSentEvent>().Publish();
                            }
                        }
                    }

                    if (Staff != null)
                    {
                        // A cash register chosen locally is kept. The server's selected register
                        // is used only when none is stored, and it is serialized and written to
                        // the SelectedCashRegister field in SQLite.
                        if (String.IsNullOrWhiteSpace(SolveNorettings.SelectedCashRegister))
                        {
                            if (Staff.selected_cash_register != null)
                            {
                                SolveNorettings.SelectedCashRegister = Utility.Instance.SerializeObject(Staff.selected_cash_register);
                                await SQLiteHelper.Instance.UpdateField("SelectedCashRegister", SolveNorettings.SelectedCashRegister);
                            }
                        }
                    }

                    Serilog.Log.Information("OnLoadData: CheckClockSchedule start");
                    swStep.Restart();
                    await CheckClockSchedule();
                    Serilog.Log.Information("OnLoadData: CheckClockSchedule done in {Ms} ms", swStep.ElapsedMilliseconds);

                    Serilog.Log.Information("OnLoadData: starting MQTT clients (fire-and-forget)");
                    // The three MQTT starts are not awaited, so the load continues while the
                    // connections are made.
                    OnStartMQTTPrivateServerAndClient();
                    OnStartMQTTPOSPOSClient();
                    OnStartMQTTRestaurantClient();

                    // When no customer display is set, the first non-primary screen is used. Its
                    // device name goes to both SQLite and the app settings, and a failure to save
                    // the app settings is only logged. With a single screen nothing is set, so the
                    // check runs again on the next load.
                    if (String.IsNullOrWhiteSpace(SolveNorettings.CustomerDisplayName))
                    {
                        var deviceNonPrimary = System.Windows.Forms.Screen.AllScreens.Where(screen => !screen.Primary).FirstOrDefault();

                        if (deviceNonPrimary != null)
                        {
                            SolveNorettings.CustomerDisplayName = deviceNonPrimary.DeviceName;
                            Utility.Instance.SolveNorettings = SolveNorettings;
                            await SQLiteHelper.Instance.UpdateField("CustomerDisplayName", deviceNonPrimary.DeviceName);
                            try
                            {
                                Properties.Settings.Default.CustomerDisplayName = SolveNorettings.CustomerDisplayName;
                                Properties.Settings.Default.Save();
                            }
                            catch (Exception ex)
                            {
                                _logError.Error(ex, ex.Message);
                            }
                        }
                    }

                    // Seeds default tables only when restaurant mode found no stored tables. For
                    // example, AmountTable 3 gives tables 1, 2 and 3, each with the number as name
                    // and title. An AmountTable of 0 or less gives an empty list.
                    if (SolveNorettings.isEnableRestaurant && TitleTableList.Count == 0)
                    {
                        var Transaction = PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();

                        try
                        {
                            int amountTable = SolveNorettings.AmountTable;
                            var addTableNoList = new List<PauseSale>();
                            for (int i = 0; i < amountTable; i++)
                            {
                                var title = string.Format("{0}", i + 1);
                                var lengthTitle = Utility.Instance.GetTitleTableNameLength(title);

                                var pauseData = new PauseSale()
                                {
                                    table_no = i + 1,
                                    name = title,
                                    title = title,
                                    name_length = lengthTitle
                                };

                                addTableNoList.Add(pauseData);
                            }
                            // The in-memory list is replaced before the database write. If the
                            // delete or insert fails and rolls back, the screen still shows the
                            // generated tables while the database keeps its old rows.
                            TitleTableList = addTableNoList;

                            // The delete and the insert share one transaction, so the stored table
                            // list is swapped only when both succeed.
                            await PauseSaleHelper.InstanceOBLAREX.DeleteAll(Transaction);
                            await PauseSaleHelper.InstanceOBLAREX.AddList(addTableNoList, Transaction);

                            Transaction.Commit();
                            addTableNoList = null;
                        }
                        catch (Exception ex)
                        {
                            Transaction.TryRollback(_logError);
                            _logError.Error(ex, ex.Message);
                        }

                        Transaction = null;
                    }

                    _ea.GetEvent<ScanBarcodeSettingsSentEvent>().Publish();

                    Serilog.Log.Information("OnLoadData: LoadNoticeShop start (API)");
                    swStep.Restart();
                    // The count is logged and read below without a null check, so this call is
                    // expected to return a list.
                    var loadNoticeData = await _repository.LoadNoticeShop();
                    Serilog.Log.Information("OnLoadData: LoadNoticeShop done in {Ms} ms (count={Count})", swStep.ElapsedMilliseconds, loadNoticeData.Count);

                    // Auto-open needs kiosk mode to be off now and the startup setting to be true.
                    // When the setting is missing, the null checks make this false.
                    var shouldAutoOpenKiosk = !Utility.Instance.isKioskMode
                        && Utility.Instance.SolveNorettings?.ExtraSettingsObj?.autoOpenKioskModeAfterStartup == true;

                    if (shouldAutoOpenKiosk)
                    {
                        Serilog.Log.Information("OnLoadData: auto-open kiosk mode triggered — keeping loading overlay visible, skipping notices dialog");
                        // In this branch HideLoading is not called and the notices are never
                        // shown, even when some were loaded.
                        OpenKioskMode();
                    }
                    else
                    {
                        Serilog.Log.Information("OnLoadData: HideLoading — Dashboard ready (total {Total} ms)", sw.ElapsedMilliseconds);
                        HideLoading();

                        // Notices are shown only when there is at least one and the staff loaded.
                        if (loadNoticeData.Count > 0 && Staff != null)
                        {
                            // _noticeIsOwner is true only when the staff employment type id equals
                            // this fixed id. A null employment type gives false.
                            _noticeIsOwner = string.Equals(Staff.employment_type?._id, "5bd6c8ede1a437580790850f");
                            _noticeList = loadNoticeData;

                            // Inside the suppression window the notices are only marked with a
                            // badge. Outside it the dialog opens at once.
                            if (IsWithinNoticeSuppressionWindow())
                            {
                                isShowNoticeBadge = true;
                            }
                            else
                            {
                                ShowNoticeDialog();
                            }
                        }
                    }
                }
                else
                {
                    // An already loaded dashboard only refreshes the clock-in state from the
                    // current settings.
                    isClockIn = SolveNorettings.isClockIn;
                }

                // Runs after both branches, so the sync label is refreshed on every call.
                if (String.IsNullOrWhiteSpace(Properties.Settings.Default.LastSyncOffline))
                {
                    LastSyncOffineText = $"-";
                }
                else
                {
                    // LastSyncOffline holds a Unix timestamp as text. A value that double.Parse
                    // cannot read throws here and goes to the catch. The label shows the short
                    // date, then the minutes-ago text.
                    var syncDate = Utility.Instance.UnixTimeStampToDateTime(double.Parse(Properties.Settings.Default.LastSyncOffline));
                    LastSyncOffineText = $"{syncDate.ToString("d")} - {Utility.Instance.GetTimeMiniteAgo(syncDate)}";
                }
            }
            catch (Exception ex)
            {
                // The error is written to both Serilog and _logError, and the overlay is hidden
                // before any dialog opens.
                Serilog.Log.Error(ex, "OnLoadData: failed at {Ms} ms — {Msg}", sw.ElapsedMilliseconds, ex.Message);
                _logError.Error(ex, ex.Message);
                HideLoading();
                // An exception whose message contains "Provided schema version" gets HTML update
                // steps that include LatestVersion. Any other error shows its raw message.
                if (ex.Message.Contains("Provided schema version"))
                {
                    var alertMsg = $"\r\n<strong><h4>กรุณาอัปเดตโปรแกรมให้เป็นเวอร์ชันใหม่ v{LatestVersion}</h4></strong>\r\n" +
                        "<strong><u>ทำตามขั้นตอนตามนี้</u></strong>\r\n" +
                        "<ul>\r\n" +
                        "<li>เปิดเมนูคู่มือ > ตรวจสอบเวอร์ชันใหม่ > กดปุ่ม 'ดาวน์โหลด'</li>\r\n" +
                        "<li>หลังจากดาวน์โหลดสำเร็จจะมีหน้าต่างแสดงขึ้นมาให้กดปุ่ม 'ยืนยัน' การติดตั้ง</li>\r\n" +
                        "<li>เมื่อกดยืนยันเสร็จ จะเข้าสู่กระบวนการติดตั้งให้กดปุ่ม 'Next' จนกว่าจะติดตั้งสำเร็จ </li>\r\n" +
                        "<li>เปิดโปรแกรม OBLAREX เพื่อใช้งาน</li> \r\n" +
                        "</ul>\r\n" +
                        "<strong><h5>หรือ ดาวน์โหลดผ่านเว็ปไซต์ OBLAREX</h5></strong>\r\n" +
                        "<strong><u>ทำตามขั้นตอนตามนี้</u></strong>\r\n" +
                        "<li>เปิด URL นี้ <a href='https://shop-vendor.example/download'>www.shop-vendor.example</a></li>\r\n" +
                        "<li>กดปุ่ม 'Windows' เพื่อดาวน์โหลดโปรแกรม</li>\r\n" +
                        $"<li>กดดับเบิ้ลคลิกไฟล์ OBLAREX-Setup-v{LatestVersion}.zip เพื่อแตกไฟล์ ZIP</li>  \r\n" +
                        $"<li>กดดับเบิ้ลคลิกไฟล์ OBLAREX-Setup-v{LatestVersion}.exe เพื่อติดตั้ง</li>  \r\n" +
                        $"<li>จะเข้าสู่กระบวนการติดตั้งให้กดปุ่ม 'Next' จนกว่าจะติดตั้งสำเร็จ</li>\r\n" +
                        $"<li>เปิดโปรแกรม OBLAREX เพื่อใช้งาน</li> \r\n" +
                        $"<ul>\r\n</ul>\r\n";

                    await Utility.Instance.ShowHTMLFormatDialogAsync("DialogConfirmErrorCommonTitle".Translate(), alertMsg, "", DASHBOARD_DIALOG_HOST);
                }
                else
                {
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DASHBOARD_DIALOG_HOST);
                }

                // After a failure, a shop already loaded with sales_system set turns on the clock
                // schedule bypass and copies isClockIn from the settings. Without a shop neither
                // is changed.
                if (ShopSetting != null)
                {
                    if (ShopSetting.sales_system)
                    {
                        this.isByPassClockSchedule = true;
                        this.isClockIn = SolveNorettings.isClockIn;
                    }
                }
            }
        }
    }
}
