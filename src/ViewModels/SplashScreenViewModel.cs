/*
 * Drives the startup splash screen. When the view runs LoadDataCommand, it opens the local SQLite
 * settings database and reads its schema version. A version below 1 means a first run: the latest
 * schema is created, and then either an old JSON settings file is moved into SQLite or default
 * settings are written. A higher version means the schema is upgraded step by step and the stored
 * settings are loaded. Every path that succeeds ends in CheckNavigateRoute, which publishes the
 * settings on Utility.Instance and then moves the "ContentRegion" to the dashboard or the login
 * view. Database failures show dialogs that either shut the app down or reset the settings.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Serilog;
using System;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism view model for the splash view; the region keeps it alive, and it handles its own
    /// startup work off the UI thread.
    /// </summary>
    public class SplashScreenViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        private const int MAX_EXCUTE_FILE = 5;
        private readonly IRegionManager _regionManager;
        /// <summary>
        /// Per-user data folder under LocalApplicationData, set in the constructor; every database,
        /// log and settings-file path below is built from it.
        /// </summary>
        string basePath = "";
        /// <summary>
        /// Used only to deserialize the legacy settings file. Null values are skipped and unknown
        /// JSON members are ignored, so a file written with a different field set still loads
        /// instead of throwing.
        /// </summary>
        private readonly JsonSerializerSettings _serializerSettings;
        private bool _isError;
        private string _errorMessage;
        public bool isError
        {
            get { return _isError; }
            set { SetProperty(ref _isError, value); }
        }
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { SetProperty(ref _errorMessage, value); }
        }
        /// <summary>
        /// Starts true so the splash shows its loading state until CheckNavigateRoute clears it on
        /// the UI thread.
        /// </summary>
        private bool _isLoading = true;
        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }
        private bool _isCreateFileDone;
        /// <summary>
        /// Set by CreateNewSettingAsync once the default settings row has been added; the first-run
        /// path reads it to decide whether to offer the close-or-reset dialog.
        /// </summary>
        public bool isCreateFileDone
        {
            get { return _isCreateFileDone; }
            set { SetProperty(ref _isCreateFileDone, value); }
        }
        private DelegateCommand _loadDataCommand;
        /// <summary>
        /// Created lazily on first access and reused afterwards; running it starts the whole async
        /// startup sequence in OnLoadData.
        /// </summary>
        public DelegateCommand LoadDataCommand => _loadDataCommand ?? (_loadDataCommand = new DelegateCommand(OnLoadData));
        /// <summary>
        /// Tells the Prism region to keep this instance after navigation away instead of removing
        /// it.
        /// </summary>
        public bool KeepAlive => true;
        public SplashScreenViewModel(IRegionManager regionManager)
        {

            basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX";

            _regionManager = regionManager;
            _serializerSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
            };
        }

        /// <summary>
        /// Initial SQLite schemas
        /// </summary>
        private async Task InitialSQLiteTableSchema()
        {
            // Records version 101 straight away because every table below is created in its newest
            // form, so CheckAndUpgradeSQLiteTableSchema skips all of its steps on later starts.
            await SQLiteHelper.Instance.SetVersion(101);
            await SQLiteHelper.Instance.CreateSolveNorettingTable();
            // Adds to the settings table any columns the model type has that the table lacks; the
            // same repair is repeated for other tables further down.
            await SQLiteHelper.Instance.RepairColumns<SolveNorettingsLite>("SolveNorettings");


            await SQLiteHelper.Instance.CreateEmailSuggestTable();

            await SQLiteHelper.Instance.CreatePrinterTable();
            await SQLiteHelper.Instance.CreateCategoryTable();
            await SQLiteHelper.Instance.CreateSpecificPrintingCategoryTable();
            await SQLiteHelper.Instance.CreateKitchenDisplay();
            await SQLiteHelper.Instance.CreateKitchenDisplayOrderTable();

            await SQLiteHelper.Instance.CreateOrderLines();
            await SQLiteHelper.Instance.CreateOrderAlert();
            await SQLiteHelper.Instance.CreateTemplatePauseSale();
            await SQLiteHelper.Instance.CreateProductGroupTable();
            await SQLiteHelper.Instance.CreateCCTVTable();
            await SQLiteHelper.Instance.CreateMQTTNotification();
            // Runs right after the table is created so a fresh database ends in the same shape as
            // one upgraded through version 28.
            await SQLiteHelper.Instance.MigrateMQTTNotificationRemoveVerNotNull();
            await SQLiteHelper.Instance.CreatePauseBuy();
            await SQLiteHelper.Instance.AddColumnOrderLines("kitchenId", "nvarchar");
            await SQLiteHelper.Instance.MigrationKitchenDisplayOrderTable();
            await SQLiteHelper.Instance.MigrationOrderLinesTable();
            await SQLiteHelper.Instance.CreateOrderStickerSettingTable();
            await SQLiteHelper.Instance.CreateTruckWeightingPause();
            await SQLiteHelper.Instance.CreateBannerTable();

            // Column repairs run after all create and migration calls so that they act on the
            // final table definitions.
            await SQLiteHelper.Instance.RepairColumns<PrinterLite>("Printers");
            await SQLiteHelper.Instance.RepairColumns<OrderStickerSetting>("OrderSticker");
            await SQLiteHelper.Instance.RepairColumns<KitchenDisplayDataLite>("KitchenDisplayDatas");
            await SQLiteHelper.Instance.RepairColumns<KitchenDisplayOrderTableLite>("KitchenDisplayOrderTables");
            await SQLiteHelper.Instance.RepairColumns<OrderLinesLite>("OrderLines");
            await SQLiteHelper.Instance.RepairColumns<BannerSetting>("BannerSettings");
            await SQLiteHelper.Instance.RepairColumns<CCTVSetting>("CCTVSettings");
            await SQLiteHelper.Instance.RepairColumns<CategoryLite>("Categories");

            // Pause-sale tables live behind a separate helper instance and get their own create
            // and repair calls.
            await PauseSaleHelper.InstanceOBLAREX.CreateTable();
            await PauseSaleHelper.InstanceOBLAREX.CreatePauseSaleGroupTable();
            await PauseSaleHelper.InstanceOBLAREX.RepairColumns<PauseSaleSQLite>("PauseSales");
        }

        /// <summary>
        /// Navigate route by login status
        /// </summary>
        private async Task CheckNavigateRoute(SolveNorettings setting)
        {
            // Must be set before LoadFullScreenSetting runs, because that method reads the extra
            // settings from this shared instance rather than from the parameter.
            Utility.Instance.SolveNorettings = setting;

            // This method is called from the background task in OnLoadData, so bound properties
            // and window changes are marshalled to the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                isLoading = false;

                // Apply full screen setting if enabled
                LoadFullScreenSetting();
            });

            // Short pause between the loading-state and window changes and the navigation request,
            // which is made in a second dispatcher call.
            await Task.Delay(TimeSpan.FromMilliseconds(50));

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Both conditions must hold for the dashboard. For example, isLogin true with a
                // DBName of only spaces goes to LoginView, as does isLogin false.
                var route = setting.isLogin && !String.IsNullOrWhiteSpace(setting.DBName) ? nameof(DashboardView) : nameof(LoginView);
                _regionManager.RequestNavigate("ContentRegion", route);
            });
        }

        /// <summary>
        /// Load full screen setting if auto fullscreen is enabled
        /// </summary>
        private void LoadFullScreenSetting()
        {
            // Nothing changes when ExtraSettingsObj is null or the auto-fullscreen flag is off;
            // the window keeps its current state.
            var extraSettings = Utility.Instance.SolveNorettings.ExtraSettingsObj;
            if (extraSettings != null && extraSettings.isAutoFullscreenAtStartup)
            {
                var mainWindow = System.Windows.Application.Current.MainWindow;
                if (mainWindow != null)
                {
                    // Set window to maximized state
                    mainWindow.WindowState = WindowState.Maximized;

                    // A normal bordered window is switched to borderless, topmost and
                    // non-resizable. Any other style is switched back to a bordered, resizable,
                    // non-topmost window, so the result depends on the style the window already
                    // has.
                    if (mainWindow.WindowStyle == WindowStyle.SingleBorderWindow) // Full Screen
                    {

                        // The window is collapsed while its style and resize mode change and shown
                        // again afterwards.
                        mainWindow.Visibility = Visibility.Collapsed;
                        mainWindow.Topmost = true;
                        mainWindow.WindowStyle = WindowStyle.None;
                        mainWindow.ResizeMode = ResizeMode.NoResize;
                        mainWindow.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Restore to normal window
                        mainWindow.Topmost = false;
                        mainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                        mainWindow.ResizeMode = ResizeMode.CanResize;
                    }
                }
            }
        }

        /// <summary>
        /// Migration setting data from file to SQLite
        /// </summary>
        private static async Task MigrationLocalSettingToSQLiteSetting(SolveNorettings setting)
        {
            // Start Transaction
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            // Everything except the root pause sales is written in this one transaction. Any
            // failure rolls it back and rethrows to the caller in OnLoadData, which then shows the
            // close-or-reset dialog.
            try
            {
                // Delete all existing setting
                await SQLiteHelper.Instance.Delete(trans);

                // Insert new setting if not exists
                if (string.IsNullOrWhiteSpace(setting._id))
                {
                    // A setting read from an older file may have no id, so a fresh GUID is
                    // assigned before insert.
                    setting._id = Guid.NewGuid().ToString();
                }
                await SQLiteHelper.Instance.Add(setting, trans);

                //  EmailSuggestion
                var emails = setting.EmailSuggestList;
                // These Count checks expect the lists to be non-null after deserialization.
                if (emails.Count > 0)
                {
                    var emailModels = emails.Select(item => new EmailSuggestion()
                    {
                        email = item
                    }).ToList();
                    await SQLiteHelper.Instance.AddEmailSuggestionList(emailModels, trans);
                }


                // Printer and SpecificPrintingCategory (need load from file for change ID to real ID send to kitchen)
                var printers = setting.PrinterList;
                // Each printer gets a new GUID before insert, and that same id is then written as
                // printerId on its category links, so the links point at the stored rows.
                if (printers.Count > 0)
                {
                    // set printer id
                    printers = printers.Select(printer => { printer._id = Guid.NewGuid().ToString(); return printer; }).ToList();
                    await SQLiteHelper.Instance.AddPrinterList(printers, trans);

                    // For each printer, its categories are inserted and then one link row per
                    // category joins the printer's new id to the category id.
                    for (int i = 0; i < printers.Count; i++)
                    {
                        var printer = printers[i];

                        var categories = printer.SpecificPrintingCatelgoies;
                        await SQLiteHelper.Instance.AddCategoryList(categories, trans);

                        // Example: a printer with three categories produces three link rows that
                        // share the printer's id and carry each category's own id.
                        var printingCategories = categories.Select(category => new SpecificPrintingCategory()
                        {
                            printerId = printer._id,
                            categoryId = category._id
                        }).ToList();


                        await SQLiteHelper.Instance.AddSpecificPrintingCategory(printingCategories, trans);
                    }

                }


                // KitchenDisplay and SpecificPrintingCategory
                var kitchenDisplays = setting.KitchenDisplayList;
                if (kitchenDisplays.Count > 0)
                {
                    await SQLiteHelper.Instance.AddKitchenDisplayList(kitchenDisplays, trans);

                    for (int i = 0; i < kitchenDisplays.Count; i++)
                    {
                        var kitchenDisplay = kitchenDisplays[i];

                        var categories = kitchenDisplay.SpecificPrintingCatelgoies;
                        await SQLiteHelper.Instance.AddCategoryList(categories, trans);

                        var printingCategories = categories.Select(category => new SpecificPrintingCategory()
                        {
                            printerId = kitchenDisplay.ShowId,
                            categoryId = category._id
                        }).ToList();


                        await SQLiteHelper.Instance.AddSpecificPrintingCategory(printingCategories, trans);

                        // Only the first 100 order tables per display are carried over; for
                        // example, 250 stored entries become 100 rows.
                        var takeOListTable = kitchenDisplay.KitchenDisplayOrderTables.Take(100).ToList();
                        var listKitchenDisplayOrderTableNeedToSave = takeOListTable.Select(orderTable =>
                        {
                            // Each kept order table is stamped with its display's ShowId as it is
                            // saved.
                            orderTable.kitchenId = kitchenDisplay.ShowId;

                            return orderTable;
                        }).ToList();

                        await SQLiteHelper.Instance.AddKitchenDisplayOrderTableList(listKitchenDisplayOrderTableNeedToSave, trans);
                    }
                }


                // TemplatePauseSale
                await SQLiteHelper.Instance.AddTemplatePauseSale(setting.TemplatePauseSale, trans);

                // Commit Transaction
                trans.Commit();
            }
            catch (Exception)
            {
                // The rollback only covers this transaction; the exception is rethrown so the
                // caller can show its error state.
                trans.TryRollback();
                throw;
            }

            // Root Pause Sales (need load from file for create sub slice pausesale use root._id for keep relation)
            var roots = setting.TitleTableList;
            // Root pause sales are written through the other helper in their own transaction,
            // which starts only after the first one has committed. A failure here rolls back just
            // these rows and rethrows, while the settings already committed stay in place.
            if (roots.Count > 0)
            {
                var trpause = PauseSaleHelper.InstanceOBLAREX.GetDBTransaction();
                try
                {
                    await PauseSaleHelper.InstanceOBLAREX.AddList(roots, trpause);

                    trpause.Commit();
                }
                catch (Exception)
                {
                    trpause.TryRollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Started by LoadDataCommand. It is async void, so only the try/catch blocks inside handle
        /// errors. After a half-second delay, all work runs on a thread-pool task, and UI updates
        /// go through the dispatcher.
        /// </summary>
        private async void OnLoadData()
        {

            await Task.Delay(500);

            await Task.Run(async () =>
            {
                // Ensure Logs directory exists before Serilog logging happens
                string LogDir = basePath + "\\Logs";
                // Creates the log folder before anything below writes to the Serilog log.
                if (!Directory.Exists(LogDir))
                {
                    Directory.CreateDirectory(LogDir);
                }

                // Check for database version
                int version;
                try
                {
                    // Reading the version is the first database access, so open failures are
                    // caught here with two separate handlers.
                    version = await SQLiteHelper.Instance.Version();
                }
                catch (OutOfMemoryException)
                {
                    // File sizes are collected for both the log and the message box so the size of
                    // the database can be seen. The app then shuts down without trying to recover.
                    var diagOom = GetDbDiagnosticInfo();
                    Log.Error("OutOfMemoryException during SQLite connection open. DB info: {DbInfo}", diagOom);
                    NativeHelper.ShowError(
                        "ไม่สามารถเปิดฐานข้อมูลได้ เนื่องจากหน่วยความจำไม่เพียงพอ\n\n" +
                        "สาเหตุที่เป็นไปได้: ไฟล์ฐานข้อมูลมีขนาดใหญ่เกินไป\n\n" +
                        "ข้อมูลไฟล์:\n" + diagOom + "\n\n" +
                        "กรุณาติดต่อฝ่ายสนับสนุนเพื่อตรวจสอบและแก้ไข",
                        "OBLAREX - หน่วยความจำไม่เพียงพอ");
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.Application.Current.Shutdown();
                    });
                    return;
                }
                catch (System.Data.SQLite.SQLiteException sqliteEx)
                {
                    var diagSqlite = GetDbDiagnosticInfo();
                    Log.Error(sqliteEx, "SQLiteException during database open. DB info: {DbInfo}", diagSqlite);
                    // The user chooses between resetting and closing. Either way the app shuts
                    // down after the dialogs, so a reset only takes effect on the next launch.
                    bool confirmed = NativeHelper.ShowConfirmError(
                        "ไม่สามารถเปิดฐานข้อมูลได้\n\n" +
                        "ข้อผิดพลาด: " + sqliteEx.Message + "\n\n" +
                        "สาเหตุที่เป็นไปได้:\n" +
                        "- ไฟล์ฐานข้อมูลเสียหาย\n" +
                        "- พื้นที่ดิสก์ไม่เพียงพอ\n" +
                        "- ไฟล์ถูกใช้งานโดยโปรแกรมอื่น\n\n" +
                        "ข้อมูลไฟล์:\n" + diagSqlite + "\n\n" +
                        "ต้องการรีเซ็ตฐานข้อมูลและเริ่มต้นใหม่หรือไม่?\n" +
                        "(ไฟล์เดิมจะถูกสำรองไว้ในโฟลเดอร์เดียวกัน)\n\n" +
                        "กด Yes เพื่อรีเซ็ต / กด No เพื่อปิดโปรแกรม",
                        "OBLAREX - ไม่สามารถเปิดฐานข้อมูล");
                    if (confirmed)
                    {
                        try
                        {
                            // Moves the database and its WAL and SHM side files to timestamped
                            // backups rather than removing them, so the next start finds no
                            // database.
                            BackupAndDeleteCorruptDb();
                            Log.Information("Corrupt database backed up and deleted. Restarting application.");
                            NativeHelper.ShowInfo("สำรองไฟล์เดิมและรีเซ็ตฐานข้อมูลเรียบร้อยแล้ว\n\nกรุณาเปิดโปรแกรมใหม่อีกครั้ง", "OBLAREX - รีเซ็ตสำเร็จ");
                        }
                        catch (Exception deleteEx)
                        {
                            Log.Error(deleteEx, "Failed to backup and delete corrupt database");
                            NativeHelper.ShowError(
                                "ไม่สามารถรีเซ็ตฐานข้อมูลได้\n\n" +
                                "ข้อผิดพลาด: " + deleteEx.Message + "\n\n" +
                                "กรุณาลบไฟล์ด้วยตนเองที่:\n" +
                                basePath + "\\OBLAREX.db\n" +
                                basePath + "\\OBLAREX.db-wal\n" +
                                basePath + "\\OBLAREX.db-shm",
                                "OBLAREX - รีเซ็ตล้มเหลว");
                        }
                    }
                    // Reached after either answer and after a reset that succeeds or fails; the
                    // return then ends the startup task.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        System.Windows.Application.Current.Shutdown();
                    });
                    return;
                }
                SolveNorettings setting;
                // A stored version below 1 means the settings have never been kept in SQLite:
                // either this is a new install or the settings still live in the old text file.
                if (version < 1) // Start Using SQLite Version 1
                {
                    try
                    {
                        // Original Version was stored in .json File
                        // Need to migrate such file to SQLITE

                        // Create SQLite Schema (latest version)
                        await InitialSQLiteTableSchema();


                        // Get path and name of file which is stored the previous configuration
                        string fileName = Path.Combine(basePath, "OBLAREX-Settings.txt");
                        // The old settings file is renamed to this backup name after it has been
                        // read, so the migration does not run again.
                        string backupFileName = Path.Combine(basePath, "OBLAREX-Settings-Backup.txt");

                        // Example: an existing install with the old text file present takes this
                        // branch; a clean machine without it goes to the else branch and gets
                        // default settings.
                        if (File.Exists(fileName)) // If file is found, is a prevoius version of OBLAREX	
                        {
                            //Migrate Old Setting Version to SQLITE
                            using (StreamReader sr = new StreamReader(fileName))
                            {
                                //Get settings data from file
                                var settingJSON = await sr.ReadToEndAsync();
                                sr.Close();

                                // Deserialize setting on background thread to avoid blocking UI
                                setting = await Task.Run(() => JsonConvert.DeserializeObject<SolveNorettings>(settingJSON, _serializerSettings));
                                if (setting != null)
                                {
                                    await MigrationLocalSettingToSQLiteSetting(setting);

                                    // Continue check navigation route to login or dashboard
                                    await CheckNavigateRoute(setting);
                                }
                                else
                                {
                                    // When the file content gives no settings, the user can close
                                    // the app or reset. A reset creates default settings and
                                    // navigates, and the error flag is then still set afterwards.
                                    await OnConfirmCloseAppOrResetSetting();

                                    // If user not reset setting set error state with message
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        isError = true;
                                    });
                                }
                            }
                            // Rename file to backup (after success migration)
                            if (File.Exists(fileName))
                                File.Move(fileName, backupFileName);
                        }
                        else // When new install at first time
                        {
                            // Create New OblaRex Setting
                            await CreateNewSettingAsync();
                            // CreateNewSettingAsync catches its own exceptions, so this flag is
                            // the only sign here that the insert did not get through.
                            if (!isCreateFileDone)
                            {
                                await OnConfirmCloseAppOrResetSetting();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception on the first-run path, including one rethrown from the
                        // migration, ends here. The dialog comes first, then the error flag and
                        // message are shown.
                        await OnConfirmCloseAppOrResetSetting();

                        // Send error message to show
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            isError = true;
                            ErrorMessage = ex.Message;
                        });
                    }
                }
                else // Has Migrated Setting Into SQLite Already
                {
                    // The stored version is at least 1: the schema is upgraded from that version,
                    // then the settings row is read back.
                    try
                    {

                    /// <summary>
                    /// Checking Table Schema found on each version for correct of sqlite table
                    /// Check version inside method
                    /// </summary>
                    await CheckAndUpgradeSQLiteTableSchema(version);

                    /// <summary>
                    /// Select Settings From OblaRex Database
                    /// </summary>
                    var tuple = await SQLiteHelper.Instance.GetWithOomInfo();

                    // The helper returns the settings together with a list of field names that
                    // could not be loaded because they ran out of memory.
                    setting = tuple.Item1;
                    var oomFields = tuple.Item2;

                    // No settings row, with no exception, leads to writing fresh defaults, which
                    // then navigate.
                    if (setting != null)
                    {
                        // OOM recovery: settings loaded but some fields were too large
                        if (oomFields.Count > 0)
                        {
                            // Even one failed field stops normal startup. The warning dialog shuts
                            // the app down when it closes, and the return keeps navigation from
                            // running meanwhile.
                            await OnShowOomWarning(oomFields);
                            return;
                        }

                        // Repair column structure on version upgrade
                        if (setting.lastAppVersion != Utility.Instance.Version)
                        {
                            // Column repairs run only when the stored app version differs from the
                            // running one, so a normal restart of the same build skips them.
                            await SQLiteHelper.Instance.RepairColumns<SolveNorettingsLite>("SolveNorettings");
                            await SQLiteHelper.Instance.RepairColumns<PrinterLite>("Printers");
                            await SQLiteHelper.Instance.RepairColumns<OrderStickerSetting>("OrderSticker");
                            await SQLiteHelper.Instance.RepairColumns<KitchenDisplayDataLite>("KitchenDisplayDatas");
                            await SQLiteHelper.Instance.RepairColumns<KitchenDisplayOrderTableLite>("KitchenDisplayOrderTables");
                            await SQLiteHelper.Instance.RepairColumns<OrderLinesLite>("OrderLines");
                            await SQLiteHelper.Instance.RepairColumns<BannerSetting>("BannerSettings");
                            await SQLiteHelper.Instance.RepairColumns<CCTVSetting>("CCTVSettings");
                            await SQLiteHelper.Instance.RepairColumns<CategoryLite>("Categories");
                            await PauseSaleHelper.InstanceOBLAREX.RepairColumns<PauseSaleSQLite>("PauseSales");

                            // Storing the running version makes the next start of the same build
                            // skip the repairs.
                            setting.lastAppVersion = Utility.Instance.Version;
                            await SQLiteHelper.Instance.Update(setting);
                        }

                        // Continue check navigation route to login or dashboard			
                        await CheckNavigateRoute(setting);
                    }
                    else
                    {
                        // Create New setting when not found in SQLite (latest version)
                        await CreateNewSettingAsync();
                    }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the upgrade, the load or the repairs offer close or reset
                        // first, then show the message on the splash.
                        await OnConfirmCloseAppOrResetSetting();

                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            isError = true;
                            ErrorMessage = ex.Message;
                        });
                    }
                }

            });

        }

        /// <summary>
        /// Checking against latest version of code
        /// SQLite should add new table or change table schema
        /// if needed to add new to new code functionality
        /// </summary>
        private static async Task CheckAndUpgradeSQLiteTableSchema(int version)
        {
            // Runs on every start, before and separate from the numbered steps below.
            await SQLiteHelper.Instance.RepairColumns<SolveNorettingsLite>("SolveNorettings");

            #region Version 2 (Support CCTV)
            // Each block runs when the stored version is older than its number, and it records
            // that number before making its change. Example: a stored version of 30 skips the
            // blocks for 2 through 28 and runs every block from 35 to 101 in order.
            if (version < 2)
            {
                await SQLiteHelper.Instance.SetVersion(2);
                await SQLiteHelper.Instance.CreateCCTVTable();
            }
            #endregion

            #region Version 6 (Support PauseSaleGroup)
            if (version < 6)
            {
                await SQLiteHelper.Instance.SetVersion(6);
                await PauseSaleHelper.InstanceOBLAREX.CreatePauseSaleGroupTable();
            }
            #endregion

            #region Version 21 (Support ProductGroup)
            if (version < 21)
            {
                await SQLiteHelper.Instance.SetVersion(21);
                await SQLiteHelper.Instance.CreateProductGroupTable();
            }
            #endregion

            #region Version 25 (Support MQTT)
            if (version < 25)
            {
                await SQLiteHelper.Instance.SetVersion(25);
                await SQLiteHelper.Instance.CreateMQTTNotification();
            }
            #endregion

            #region Version 28 (MQTT Table VerNotNull)
            if (version < 28)
            {
                await SQLiteHelper.Instance.SetVersion(28);
                await SQLiteHelper.Instance.MigrateMQTTNotificationRemoveVerNotNull();
            }
            #endregion

            #region Version 35 (Support PauseBuy)
            if (version < 35)
            {
                await SQLiteHelper.Instance.SetVersion(35);
                await SQLiteHelper.Instance.CreatePauseBuy();
            }
            #endregion

            #region Version 36 (Add Column OrderLines + Alter KitchenDisplayOrderTable)
            if (version < 36)
            {
                await SQLiteHelper.Instance.SetVersion(36);
                await SQLiteHelper.Instance.AddColumnOrderLines("kitchenId", "nvarchar");
                await SQLiteHelper.Instance.MigrationKitchenDisplayOrderTable();
                await SQLiteHelper.Instance.MigrationOrderLinesTable();
            }
            #endregion

            #region Version 57 (Support OrderStickerConfig)
            if (version < 57)
            {
                await SQLiteHelper.Instance.SetVersion(57);
                await SQLiteHelper.Instance.CreateOrderStickerSettingTable();
            }
            #endregion

            #region Version 64 (Support TruckWeightingPause)
            if (version < 64)
            {
                await SQLiteHelper.Instance.SetVersion(64);
                await SQLiteHelper.Instance.CreateTruckWeightingPause();
            }
            #endregion

            #region Version 66 (Support CCTV Camera Mode)
            // Creates the history table, then adds two columns to CCTVSettings with defaults for
            // the rows that already exist.
            if (version < 66)
            {
                await SQLiteHelper.Instance.SetVersion(66);
                // Create CCTV history table
                await SQLiteHelper.Instance.CreateCCTVHistoryTable();
                // Add CCTV columns to existing CCTVSettings table
                await SQLiteHelper.Instance.AddStringColumnTableForDB("CCTVSettings", "mode", "'IPCam'");
                await SQLiteHelper.Instance.AddBitColumnTableForDB("CCTVSettings", "showLiveCamera", 0);
            }
            #endregion

            #region Version 69 (Support Banner)
            if (version < 69)
            {
                await SQLiteHelper.Instance.SetVersion(69);
                await SQLiteHelper.Instance.CreateBannerTable();
            }
            #endregion

            #region Version 94 (lastAppVersion column)
            if (version < 94)
            {
                await SQLiteHelper.Instance.SetVersion(94);
                await SQLiteHelper.Instance.AddColumnTable("lastAppVersion", "nvarchar");
            }
            #endregion

            #region Version 95 (Network Auto-Retry settings)
            if (version < 95)
            {
                await SQLiteHelper.Instance.SetVersion(95);
                // Force default values for Network Auto-Retry columns (bypass invalid settings guard)
                await SQLiteHelper.Instance.UpdateField("NetworkAutoRetryCount", 1);
                await SQLiteHelper.Instance.UpdateField("NetworkRetryDelayMs", 500);
            }
            #endregion

            #region Version 96 (Note Default Value setting)
            if (version < 96)
            {
                await SQLiteHelper.Instance.SetVersion(96);
                // Force default value for Note Default Value (bypass invalid settings guard)
                await SQLiteHelper.Instance.UpdateField("NoteDefaultValue", 1);
            }
            #endregion

            #region Version 97 (Fix TareSizeDigitalScale INTEGER default 0)
            if (version < 97)
            {
                await SQLiteHelper.Instance.SetVersion(97);

                // Fix the column created as BIT by the old migration.
                // dac.GetValueOrDefault returns untyped 0L for DBNull.Value — silently losing the user's saved value.
                // Step 1: rename old BIT column so we can read its values safely.
                // Step 2: add a new INTEGER NOT NULL DEFAULT 0 column.
                // Step 3: copy values across (0→0, 1→1).
                try
                {
                    // These three statements run in order. Any failure is logged as a warning and
                    // swallowed, so the upgrade goes on to the later blocks. Once the stored
                    // version is past 97, this block is not entered again.
                    await SQLiteHelper.Instance.ExecuteAsync(
                        "ALTER TABLE SolveNorettings RENAME COLUMN TareSizeDigitalScale TO TareSizeDigitalScale_legacy_bit");
                    await SQLiteHelper.Instance.ExecuteAsync(
                        "ALTER TABLE SolveNorettings ADD COLUMN TareSizeDigitalScale INTEGER NOT NULL DEFAULT 0");
                    await SQLiteHelper.Instance.ExecuteAsync(
                        "UPDATE SolveNorettings SET TareSizeDigitalScale = TareSizeDigitalScale_legacy_bit");
                    Log.Information("Migration v97: TareSizeDigitalScale column recreated as INTEGER");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Migration v97: TareSizeDigitalScale column fix failed; user may need to re-save digital scale settings");
                }
            }
            #endregion

            #region Version 98 (EDC QrPoll timing constants from code, no longer from settings)
            if (version < 98)
            {
                await SQLiteHelper.Instance.SetVersion(98);

                // QrPollFirstDelayTimeS (first proactive poll) and
                // QrPollIntervalTimeS (regular poll cycle) are now fixed in code.
                // Seed them with the created-table defaults too — harmless if the
                // setting update path ever filters zero-value constants.
                await SQLiteHelper.Instance.UpdateField("EDCQrPollFirstDelay", 30.ToString());
                await SQLiteHelper.Instance.UpdateField("EDCQrPollInterval", 10.ToString());
            }
            #endregion

            #region Version 99 (Remove MQTT columns from printer receipt template)
            // Only the version number is recorded for this step.
            if (version < 99)
            {
                await SQLiteHelper.Instance.SetVersion(99);
            }
            #endregion

            #region Version 100 (OBLAREX-83: receiptConfig column on Printers for unify/split + 8 toggles)
            // Versions 100 and 101 both repair the Printers columns from the PrinterLite model, so
            // new model properties become columns.
            if (version < 100)
            {
                await SQLiteHelper.Instance.SetVersion(100);
                await SQLiteHelper.Instance.RepairColumns<PrinterLite>("Printers");
            }
            #endregion

            #region Version 101 (OBLAREX-83: add receiptName column for Split Doc name display)
            if (version < 101)
            {
                await SQLiteHelper.Instance.SetVersion(101);
                await SQLiteHelper.Instance.RepairColumns<PrinterLite>("Printers");
            }
            #endregion
        }

        /// <summary>
        /// Create New OblaRex Setting (At First Time)
        /// </summary>
        private async Task CreateNewSettingAsync()
        {
            // Start Transaction
            var trans = SQLiteHelper.Instance.GetDBTransaction();
            // The delete, the insert and the rename of the old file all run before the commit, and
            // any failure rolls back and only sets ErrorMessage, without rethrowing.
            try
            {
                // Create New OblaRex Settings
                var setting = new SolveNorettings();

                // Set Default Value For Small Window Size (1024x768)
                var screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
                // Example: a primary screen 1024 pixels wide or smaller gets the smaller font
                // scale and product grid sizes; a 1280-pixel screen keeps the model's defaults.
                if (screenWidth <= 1024)
                {
                    setting.FontSizeScale = 0.8f;
                    setting.ShopPanelRatio = 2;
                    setting.ColumnProductType = 4;
                    setting.ColumnProductWidth = 150;
                    setting.ColumnProductHeight = 170;
                    setting.ProductImageHeight = 93;
                }

                // Insert to db
                await SQLiteHelper.Instance.Delete(trans);
                // Existing setting rows are deleted first, so the table is left with only this new
                // row.
                await SQLiteHelper.Instance.Add(setting, trans);


                // Backup file
                isCreateFileDone = true;
                // The old settings file is renamed here too, so a reset also retires a file that
                // could not be parsed.
                string fileName = Path.Combine(basePath, "OBLAREX-Settings.txt");
                string backupFileName = Path.Combine(basePath, "OBLAREX-Settings-Backup.txt");
                if (File.Exists(fileName))
                {
                    File.Move(fileName, backupFileName);
                }

                // Commit Transaction
                trans.Commit();

                // Next Navigate
                await CheckNavigateRoute(setting);
            }
            catch (Exception ex)
            {
                // After a rollback, isCreateFileDone may already be true if the failure came after
                // the insert.
                trans.TryRollback();

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ErrorMessage = ex.Message;
                });
            }
        }

        /// <summary>
        /// Shows a two-button dialog on the UI thread and waits for the answer. The first button
        /// shuts the app down; the second writes fresh default settings through
        /// CreateNewSettingAsync, which then navigates.
        /// </summary>
        private async Task OnConfirmCloseAppOrResetSetting()
        {
            // Show message for reset setting or close app
            var tcs = new TaskCompletionSource<bool>();
            await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    var confirmDialog = new CustomConfirmDialogView()
                    {
                        DataContext = new CustomConfirmDialogViewModel()
                        {
                            HeaderText = "เกิดข้อผิดพลาด",
                            ContentText = "การตั้งค่าหน้าขาย และเครื่องพิมพ์ ไม่สามารถอ่านข้อมูลได้ กรุณาปิด/เปิดโปรแกรมใหม่อีกครั้ง \n\n**ถ้าไม่สามารถเข้าหน้าขายได้ ให้กดปุ่มรีเซ็ตตั้งค่าใหม่",
                            YesTextButton = "ปิดโปรแกรม",
                            NoTextButton = "รีเซ็ตตั้งค่าใหม่"
                        }
                    };
                    // Closes any dialog already open on the host before this one is shown on
                    // "RootDialogHost".
                    DialogHost.CloseDialogCommand.Execute(null, null);
                    // Anything other than a true result, including a dialog closed without a
                    // button, counts as the reset choice.
                    var isClose = await DialogHost.Show(confirmDialog, "RootDialogHost") as bool?;
                    if (isClose == true)
                    {
                        System.Windows.Application.Current.Shutdown();
                        // The completion source carries the answer out of the dispatcher lambda;
                        // false means nothing more is done after Shutdown.
                        tcs.SetResult(false);
                    }
                    else
                    {
                        tcs.SetResult(true);
                    }
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            // An exception thrown while building or showing the dialog comes back here through
            // SetException and goes up to the caller.
            var shouldReset = await tcs.Task;
            if (shouldReset)
            {
                await CreateNewSettingAsync();
            }
        }

        #region OOM Recovery


        /// <summary>
        /// Despite its name, this method renames the files to timestamped backups in the same
        /// folder instead of deleting them. It is called only after the user agrees to reset an
        /// unreadable database.
        /// </summary>
        private void BackupAndDeleteCorruptDb()
        {
            // Forces finalizers to run and clears the SQLite connection pools so that no handle
            // from this process still holds the files when they are moved.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            System.Data.SQLite.SQLiteConnection.ClearAllPools();

            // Example result: a file named "OBLAREX.db" becomes "OBLAREX.db.corrupt_" followed by
            // this yyyyMMdd_HHmmss stamp.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string[] dbPaths = {
                Path.Combine(basePath, "OBLAREX.db-shm"),
                Path.Combine(basePath, "OBLAREX.db-wal"),
                Path.Combine(basePath, "OBLAREX.db")
            };
            // The WAL and SHM side files are moved before the main file. File.Move throws on the
            // first failure and ends the loop, so a failure on a side file leaves OBLAREX.db
            // where it is. All three backups share one timestamp so they can be matched up.
            foreach (string dbFile in dbPaths)
            {
                if (File.Exists(dbFile))
                {
                    string backupPath = Path.Combine(basePath, Path.GetFileName(dbFile) + ".corrupt_" + timestamp);
                    File.Move(dbFile, backupPath);
                    Log.Information("Backed up corrupt file: {Source} -> {Dest}", dbFile, backupPath);
                }
            }
        }

        /// <summary>
        /// Builds one text line per existing database file, with its size in megabytes to two
        /// decimals. Example: a 5,242,880-byte file gives 5242880 / 1024 / 1024 = 5.00 MB.
        /// </summary>
        private string GetDbDiagnosticInfo()
        {
            var sb = new System.Collections.Generic.List<string>();
            try
            {
                string dbPath = Path.Combine(basePath, "OBLAREX.db");
                string walPath = dbPath + "-wal";
                string shmPath = dbPath + "-shm";
                // Files that are missing are skipped rather than reported as zero.
                if (File.Exists(dbPath))
                    sb.Add($"OBLAREX.db: {new FileInfo(dbPath).Length / 1024.0 / 1024.0:F2} MB");
                if (File.Exists(walPath))
                    sb.Add($"OBLAREX.db-wal: {new FileInfo(walPath).Length / 1024.0 / 1024.0:F2} MB");
                if (File.Exists(shmPath))
                    sb.Add($"OBLAREX.db-shm: {new FileInfo(shmPath).Length / 1024.0 / 1024.0:F2} MB");
                // When none of the three files exists, one fallback line is added; any I/O error
                // adds a different fallback line instead of throwing.
                if (sb.Count == 0)
                    sb.Add("ไม่พบไฟล์ฐานข้อมูล");
            }
            catch (Exception) { sb.Add("ไม่สามารถตรวจสอบไฟล์ฐานข้อมูลได้"); }
            // The lines are joined with newlines so the result can be dropped straight into log
            // entries and dialog text.
            return string.Join("\n", sb);
        }

        /// <summary>
        /// Logs the failed field names and the file sizes, shows a one-button alert listing them,
        /// and shuts the app down once the alert closes.
        /// </summary>
        private async Task OnShowOomWarning(System.Collections.Generic.List<string> oomFields)
        {
            string fieldNames = string.Join(", ", oomFields);
            string dbInfo = GetDbDiagnosticInfo();
            Log.Error("OutOfMemoryException loading settings fields: {Fields}. DB info: {DbInfo}", fieldNames, dbInfo);
            var tcs = new TaskCompletionSource<bool>();
            // As in the confirm dialog, the dialog runs on the UI thread, and the completion
            // source lets this background method wait for it to close.
            await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                try
                {
                    var dialog = new CustomAlertDialogView
                    {
                        DataContext = new CustomAlertDialogViewModel
                        {
                            HeaderText = "หน่วยความจำไม่เพียงพอ",
                            ContentText = "ไม่สามารถโหลดข้อมูลการตั้งค่าได้ เนื่องจากข้อมูลมีขนาดใหญ่เกินไป\n\n" +
                                          "การตั้งค่าที่มีปัญหา:\n" + fieldNames + "\n\n" +
                                          "ข้อมูลไฟล์:\n" + dbInfo + "\n\n" +
                                          "กรุณาติดต่อฝ่ายสนับสนุนเพื่อตรวจสอบและแก้ไข",
                            OKTextButton = "ปิดโปรแกรม"
                        }
                    };
                    DialogHost.CloseDialogCommand.Execute(null, null);
                    // Waits until the alert is dismissed before signalling completion.
                    await DialogHost.Show(dialog, "RootDialogHost");
                    tcs.SetResult(true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to show OOM warning dialog");
                    // A failure to show the dialog is logged and still completes the wait, so
                    // shutdown happens in every case.
                    tcs.SetResult(true);
                }
            });
            await tcs.Task;
            // Shuts down whether or not the alert was shown.
            System.Windows.Application.Current.Shutdown();
        }

        #endregion

        /// <summary>
        /// Sends an App Center event named after the splash view, with an EventAction of
        /// "Navigate".
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent(nameof(SplashScreenView), new System.Collections.Generic.Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }

        #region INavigationAware
        /// <summary>
        /// Returning true lets Prism reuse this instance for every navigation to the splash view.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }
        /// <summary>
        /// Logs the method and view model names, then records the navigation event.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            Log.Information($"{MethodBase.GetCurrentMethod()?.Name} {GetType().Name}\n");

            SendTrackNavigateAnlytics();
        }
        /// <summary>
        /// Nothing is done when navigating away.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        #endregion
    }
}
