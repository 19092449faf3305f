/*
 * Keeps one open SQLite connection per database file and uses Dapper on it to create, migrate,
 * read and write the app's local tables. These include a single-row settings table, printers,
 * categories, kitchen displays with their order tables, order lines and alerts, CCTV records and
 * several small settings tables. Create methods use CREATE TABLE IF NOT EXISTS, so later columns
 * arrive through the AddColumn helpers, SQLiteSchemaRepair, or migrations that copy rows into a
 * new table, drop the old one and rename. Writes accept an optional transaction from
 * GetDBTransaction, and many build their column lists from a Lite model type through
 * Helper.Utility. Kitchen display reads assemble nested data by querying link, order table, order
 * line and alert rows one parent at a time. The settings row is read and written with oversized
 * string columns split out and handled one column per statement.
 */
using Dapper;
using solbeto.Model;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace solbeto.DatabaseServices
{
    /// <summary>
    /// Holds one open SQLite connection per database file. Every method on an instance runs on that
    /// one connection, so a transaction from GetDBTransaction covers all work on that connection
    /// until it ends. Instance opens the default OBLAREX file, and InstanceCustoms opens the file
    /// named by the settings DBName.
    /// </summary>
    public sealed class SQLiteHelper
    {
        /// <summary>
        /// The one connection every method uses. ReOpenDB swaps it for a new one, so a transaction
        /// begun before that call belongs to the closed connection and cannot be used with later
        /// calls.
        /// </summary>
        private SQLiteConnection _dbConnection;
        /// <summary>
        /// Base file name without the ".db" suffix. CompactIfNeeded builds the WAL path and its log
        /// lines from it, so ReOpenDB must keep it in step with the connection.
        /// </summary>
        private string _dbName;
        /// <summary>
        /// 102400 is 100 × 1024. It is compared with SQLite length(), which counts characters for
        /// text, and with string.Length. A value of exactly 102400 is not treated as large; 102401
        /// is.
        /// </summary>
        private const int LARGE_FIELD_THRESHOLD = 102400;
        /// <summary>
        /// Lazy&lt;T&gt; with only a factory is thread-safe and runs the constructor once, on the
        /// first read of Instance. If Open throws there, the exception is cached and every later
        /// read of Instance rethrows it.
        /// </summary>
        private static readonly Lazy<SQLiteHelper> lazy = new Lazy<SQLiteHelper>(() => { return new SQLiteHelper(); });
        /// <summary>
        /// DBName is read once, on the first access to InstanceCustoms. Changing the setting
        /// afterwards does not move this instance to another file; only ReOpenDB does that.
        /// </summary>
        private static readonly Lazy<SQLiteHelper> lazyCustoms = new Lazy<SQLiteHelper>(() => { return new SQLiteHelper(Helper.Utility.Instance.SolveNorettings.DBName); });
        /// <summary>
        /// Both properties hand out the same object on every read, so all callers share one
        /// connection per file.
        /// </summary>
        public static SQLiteHelper Instance => lazy.Value;
        public static SQLiteHelper InstanceCustoms => lazyCustoms.Value;

        /// <summary>
        /// Only CompactIfNeeded uses this folder. The connection strings build the same folder
        /// separately with "\\OBLAREX\\", so the two must stay in agreement for the WAL size check
        /// to find the right file.
        /// </summary>
        private static readonly string _dbFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLAREX");
        /// <summary>
        /// The Lite type's public properties define the settings column set used by the insert,
        /// update, size check and partial select.
        /// </summary>
        private static readonly PropertyInfo[] _settingsProperties = typeof(SolveNorettingsLite).GetProperties();
        /// <summary>
        /// Column names taken straight from the property names. They are placed inside square
        /// brackets in _lengthCheckSql, so each must be a real column of SolveNorettings.
        /// </summary>
        private static readonly string[] _settingsColumns = _settingsProperties.Select(p => p.Name).ToArray();
        /// <summary>
        /// Name-keyed lookup over the Lite properties.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> _settingsPropertyMap = _settingsProperties.ToDictionary(p => p.Name);
        /// <summary>
        /// Name-keyed lookup over the full settings type. Large columns are read from and written
        /// back to SolveNorettings objects through it, because those objects are the full type, not
        /// the Lite one.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> _actualSettingsPropertyMap = typeof(SolveNorettings).GetProperties().ToDictionary(p => p.Name);
        /// <summary>
        /// Built once from the SolveNorettingsLite property names, for example "SELECT
        /// length([_id]) as [_id], length([ClientID]) as [ClientID], ... FROM SolveNorettings".
        /// Every Lite property must exist as a column, otherwise the whole size check fails.
        /// </summary>
        private static readonly string _lengthCheckSql = $"SELECT {string.Join(", ", _settingsColumns.Select(c => $"length([{c}]) as [{c}]"))} FROM SolveNorettings";

        /// <summary>
        /// Opens the fixed default file, so Instance always points at OBLAREX.db in the OBLAREX
        /// folder under local application data.
        /// </summary>
        private SQLiteHelper()
        {
            // _dbName must match the file name in the connection string below, because
            // CompactIfNeeded derives the WAL file name from it.
            _dbName = "OBLAREX";
            // The OBLAREX folder must already exist; SQLite creates the .db file on Open but not
            // the folder. WAL mode keeps writes in a side .db-wal file, which CompactIfNeeded
            // watches. BusyTimeout waits up to 5000 ms for a lock before failing.
            string connectionString = "Data Source=" + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\" + "OBLAREX" + ".db;foreign keys=True;journal mode=Wal;synchronous=Normal;cache size=10000;pooling=True;BusyTimeout=5000";
            // pooling=True lets the provider keep the underlying handle for reuse after Close;
            // ReOpenDB relies on Close and a fresh connection object rather than on reusing this
            // one.
            _dbConnection = new SQLiteConnection(connectionString);
            // Opening in the constructor means a missing folder or a locked file fails at first
            // access of Instance or InstanceCustoms, not at the first query.
            _dbConnection.Open();
        }

        private SQLiteHelper(string dbname)
        {
            // Stored for CompactIfNeeded, which looks for "<dbname>.db-wal" in the same folder.
            _dbName = dbname;
            string connectionString = "Data Source=" + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\" + dbname + ".db;foreign keys=True;journal mode=Wal;synchronous=Normal;cache size=10000;pooling=True;BusyTimeout=5000";
            _dbConnection = new SQLiteConnection(connectionString);
            _dbConnection.Open();
        }

        /// <summary>
        /// Closes the current file and opens another on the same instance, so every later call on
        /// this object works on the new file. If the new Open throws, the old connection is already
        /// closed and _dbConnection holds the unopened one.
        /// </summary>
        public void ReOpenDB(string dbname)
        {
            // Closing first ends any open transaction on the old connection; uncommitted work
            // there is rolled back.
            _dbConnection.Close();
            // Updated before opening so that CompactIfNeeded checks the new file's WAL even if the
            // caller ignores an exception from Open.
            _dbName = dbname;
            string connectionString = "Data Source=" + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\" + dbname + ".db;foreign keys=True;journal mode=Wal;synchronous=Normal;cache size=10000;pooling=True;BusyTimeout=5000";
            _dbConnection = new SQLiteConnection(connectionString);
            _dbConnection.Open();
        }

        /// <summary>
        /// The caller owns the returned transaction and must Commit or Rollback and dispose it.
        /// Only methods that receive it as trans attach their commands to it. SQLite allows one
        /// transaction per connection, so a second call before the first ends fails.
        /// </summary>
        public IDbTransaction GetDBTransaction()
        {
            return _dbConnection.BeginTransaction();
        }

        public Task<int> Version()
        {
            return _dbConnection.ExecuteScalarAsync<int>(@"PRAGMA user_version");
        }

        public Task<int> SetVersion(int version)
        {
            return _dbConnection.ExecuteScalarAsync<int>(string.Format("PRAGMA user_version = {0}", version));
        }

        /// <summary>
        /// Despite the broad name, the only work here is a WAL checkpoint when the side file grows
        /// past 10 MB. The main .db file is not rewritten. No exception leaves this method;
        /// failures are logged as warnings.
        /// </summary>
        public async Task CompactIfNeeded()
        {
            // Times the whole call so the finally block can log a duration, even when no
            // checkpoint ran or the checkpoint failed.
            var overallSw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Run a truncating WAL checkpoint if the WAL file is getting large.
                var walPath = Path.Combine(_dbFolder, _dbName + ".db-wal");
                // With no WAL file present, nothing is done apart from the timing log.
                if (File.Exists(walPath))
                {
                    // Bytes to megabytes. For example, 15,728,640 bytes gives 15.0 MB.
                    var walSizeMB = new FileInfo(walPath).Length / 1024.0 / 1024.0;
                    // The comparison is strict, so a WAL of exactly 10.0 MB does not trigger a
                    // checkpoint.
                    if (walSizeMB > 10)
                    {
                        Log.Information("WAL checkpoint(TRUNCATE) start. db={Db}, WAL size: {WalSize:F1} MB", _dbName, walSizeMB);
                        var walSw = System.Diagnostics.Stopwatch.StartNew();
                        // TRUNCATE copies all WAL content into the main database file and then
                        // truncates the WAL to zero bytes. It has to wait for other readers and
                        // writers, so the 5000 ms busy timeout from the connection string applies.
                        await _dbConnection.ExecuteAsync(@"PRAGMA wal_checkpoint(TRUNCATE)");
                        walSw.Stop();

                        Log.Information("WAL checkpoint done in {Elapsed} ms", walSw.ElapsedMilliseconds);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in the size check or the checkpoint are logged and swallowed, so
                // startup or shutdown code calling this is never interrupted.
                Log.Warning(ex, "Database compact failed (db={Db})", _dbName);
            }
            finally
            {
                overallSw.Stop();
                // Written from finally, so exactly one completion line is logged per call whether
                // or not a checkpoint ran.
                Log.Information("CompactIfNeeded: db={Db}, finished in {Elapsed} ms", _dbName, overallSw.ElapsedMilliseconds);
            }
        }

        #region SolveNorettings
        /// <summary>
        /// IF NOT EXISTS leaves an existing table untouched, so columns added later must go through
        /// AddColumnTable or RepairColumns. Column names must match the SolveNorettingsLite
        /// property names, because the insert, update and size SQL are all built from those names.
        /// </summary>
        public async Task CreateSolveNorettingTable()
        {
            // SQLite chooses column affinity from the declared type: nvarchar gives TEXT, int
            // gives INTEGER, real and float give REAL, and bit gives NUMERIC. The (128) length is
            // not enforced. Every NOT NULL column has no default, so an insert must supply a value
            // for each of them.
            var createSolveNorettings = @"CREATE TABLE IF NOT EXISTS SolveNorettings (
                                        [_id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [ClientID] nvarchar,
                                        [Email] nvarchar,
                                        [Password] nvarchar,
                                        [Token] nvarchar,
                                        [DBName] nvarchar,
                                        [isLogin] bit NOT NULL,
                                        [isClearLocalStorage] bit NOT NULL,
                                        [isRememberMe] bit NOT NULL,
                                        [isClockIn] bit NOT NULL,
                                        [RoundClockIn] int NOT NULL,
                                        [PauseSaleTimestamp] nvarchar,
                                        [PauseSaleNumber] int NOT NULL,
                                        [QueueTimestamp] nvarchar,
                                        [QueueNumber] int NOT NULL,
                                        [ShopMode] nvarchar,
                                        [isLockScreen] bit NOT NULL,
                                        [PassCode] nvarchar,
                                        [ScannerSource] nvarchar,
                                        [isOpenMemberViewAutomatic] bit NOT NULL,
                                        [isSaveStaffInBill] bit NOT NULL,
                                        [ShopDisplayTemplate] nvarchar,
                                        [OrderTemplate] nvarchar,
                                        [CategoryLayoutType] int NOT NULL,
                                        [CategoryQuickLayoutType] int NOT NULL,
                                        [isShowPromotionLayout] bit NOT NULL,
                                        [isShowOnlySelectedCategory] bit NOT NULL,
                                        [EnterKeyAction] int NOT NULL,
                                        [ScaleBarcodeInReceipt] real NOT NULL,
                                        [isEnablePaymentSuccessSound] bit NOT NULL,
                                        [isPaymentSuccessSoundDefault] bit NOT NULL,
                                        [PaymentSuccessSoundPath] nvarchar,
                                        [isShowLogoShopInSummaryReport] bit NOT NULL,
                                        [isShowOrderInSummaryReport] bit NOT NULL,
                                        [isEnablePrinter] bit NOT NULL,
                                        [NumberCopyReceipt] int NOT NULL,
                                        [NumberCopyReceiptDelivery] int NOT NULL,
                                        [NumberCopyOrder] int NOT NULL,
                                        [isEnableNameMultipleLine] bit NOT NULL,
                                        [isEnableCashDrawer] bit NOT NULL,
                                        [isEnableCutPaper] bit NOT NULL,
                                        [isEnableQueueNumber] bit NOT NULL,
                                        [isEnableQueueReceipt] bit NOT NULL, 
                                        [isEnableQueueOrder] bit NOT NULL, 
                                        [isEnableReceiptDelivery] bit NOT NULL,
                                        [isEnablePauseSale] bit NOT NULL, 
                                        [NumberCopyPauseSale] int NOT NULL, 
                                        [PrintPauseSaleType] nvarchar,
                                        [isEnableReceiptNote] bit NOT NULL, 
                                        [PrinterType] int NOT NULL, 
                                        [PrinterInterface] int NOT NULL, 
                                        [PrintWidth] int NOT NULL, 
                                        [PrintScaleAllDevice] nvarchar, 
                                        [PrintScaleThermal] nvarchar, 
                                        [PrinterName] nvarchar, 
                                        [IpAddress] nvarchar, 
                                        [Port] nvarchar, 
                                        [WhiteSpaceFooterReceipt] int NOT NULL, 
                                        [WhiteSpaceFooterReceiptThermal58] int NOT NULL, 
                                        [WhiteSpaceFooterReceiptThermal80] int NOT NULL,
                                        [WhiteSpaceFooterReceiptAllDevice] int NOT NULL,
                                        [isShowProductImage] bit NOT NULL, 
                                        [isShowOrderImage] bit NOT NULL, 
                                        [isShowProductCode] bit NOT NULL, 
                                        [isShowProductStock] bit NOT NULL, 
                                        [isEnableCeilingOrderPrice] bit NOT NULL, 
                                        [isPrintOrderPauseSaleAutomatic] bit NOT NULL,
                                        [ContentModeProductImage] nvarchar,
                                        [RoundingRule] int NOT NULL, 
                                        [OrderPriceRoundingRule] int NOT NULL, 
                                        [RoundingRuleValue] float NOT NULL, 
                                        [OrderPriceRoundingRuleValue] float NOT NULL, 
                                        [FontSizeScale] real NOT NULL, 
                                        [ShopPanelRatio] int NOT NULL, 
                                        [ColumnProductType] int NOT NULL, 
                                        [ColumnProductWidth] int NOT NULL, 
                                        [ColumnProductHeight] int NOT NULL,
                                        [ProductImageHeight] int NOT NULL,
                                        [ProductImageLandscapeHeight] int NOT NULL,
                                        [CustomerDisplayName] nvarchar, 
                                        [TextLineFirstCustomerDisplay] nvarchar, 
                                        [TextLineSecondCustomerDisplay] nvarchar, 
                                        [isEnableCustomerDisplay] bit NOT NULL, 
                                        [isShowDecimal] bit NOT NULL, 
                                        [CustomerDisplayType] nvarchar,
                                        [PortCOMCustomerDisplay] nvarchar,
                                        [FontSizeScaleCustomerDisplay] real NOT NULL,
                                        [ImageSizeScaleCustomerDisplay] real NOT NULL,
                                        [FullImageSizeScaleCustomerDisplay] real NOT NULL,
                                        [isPathVideoLocal] bit NOT NULL,
                                        [VideoFolderName] nvarchar,
                                        [isEnableDigitalScale] bit NOT NULL, 
                                        [PortCOMDigitalScale] nvarchar, 
                                        [DigitalScaleModel] nvarchar, 
                                        [isSupportScanBarcode] bit NOT NULL, 
                                        [isAddProductToOrderAuto] bit NOT NULL, 
                                        [ScannerType] int NOT NULL, 
                                        [ScanBarcodeType] int NOT NULL, 
                                        [ProductCodeDigit] int NOT NULL, 
                                        [PriceDigit] int NOT NULL, 
                                        [DecimalPriceDigit] int NOT NULL, 
                                        [BarcodeTypeLength] int NOT NULL, 
                                        [CashDrawerType] nvarchar,
                                        [PortCOMCashDrawer] nvarchar,
                                        [CustomCommandOpenCashDrawer] nvarchar,
                                        [isEnableRestaurant] bit NOT NULL,
                                        [DeviceName] nvarchar,
                                        [isEnableMQTTPrivate] bit NOT NULL,
                                        [isEnableMQTTPOSPOS] bit NOT NULL,
                                        [isMQTTPOSPOSParentMode] bit NOT NULL,
                                        [isMQTTPOSPOSChildMode] bit NOT NULL,
                                        [isMQTTPrivateParentMode] bit NOT NULL,
                                        [isMQTTPrivateChildMode] bit NOT NULL,
                                        [isExceptTakeAway] bit NOT NULL,
                                        [ServiceChargeRate] float NOT NULL,
                                        [PauseSaleQueueNumber] int NOT NULL,
                                        [PauseSaleQueueTimestamp] nvarchar,
                                        [AmountTable] int NOT NULL,
                                        [HostMQTT] nvarchar,
                                        [isEnableRFIDReader] bit NOT NULL,
                                        [KeyCardIDLength] int NOT NULL,
                                        [KeyCardIDSpeed] int NOT NULL,
                                        [isHideZeroSummarySaleChannel] bit NOT NULL,
                                        [LastSelectedTabIndex] nvarchar,
                                        [isEnableCloseTransactionSuccessAuto] bit NOT NULL,
                                        [isEnablePrivateConnect] bit NOT NULL,
                                        [TimeoutCloseSuccessDialog] nvarchar,
                                        [isShowBillDiscount] bit NOT NULL,
                                        [isShowCodeFullColumn] bit NOT NULL,
                                        [isShowMemberColumn] bit NOT NULL,
                                        [isShowListCountColumn] bit NOT NULL,
                                        [isShowDateTimeColumn] bit NOT NULL,
                                        [isShowPaymentColumn] bit NOT NULL,
                                        [isShowTotalPaidIncludeVateAndDiscount] bit NOT NULL);";
            
            // No transaction is passed. Running this on an existing file leaves the table and its
            // data unchanged.
            await _dbConnection.ExecuteAsync(createSolveNorettings);
        }

        /// <summary>
        /// Always targets SolveNorettings. Other tables have their own AddColumn helpers.
        /// </summary>
        public Task AddColumnTable(string columnName, string type)
            => SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "SolveNorettings", columnName, type);

        /// <summary>
        /// Runs caller-supplied SQL as is, with no parameters and no transaction argument. Callers
        /// use it for one-off schema or data statements.
        /// </summary>
        public Task ExecuteAsync(string sql)
        {
            return _dbConnection.ExecuteAsync(sql);
        }

        /// <summary>
        /// Table name and column name are concatenated into the statement, with only the column in
        /// brackets. Any exception is caught and dropped, so the caller gets no signal whether the
        /// change applied.
        /// </summary>
        public async Task RemoveNotNullColumn(string tableName, string columnName)
        {
            try
            {
                string alterSql = "ALTER TABLE " + tableName + " ALTER COLUMN  [" + columnName + "] drop not null";
                await _dbConnection.ExecuteAsync(alterSql);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Rebuilds MQTTNotifications so that ver accepts NULL, using the pattern create new table,
        /// copy rows, drop old table, rename new table. The four statements run separately without
        /// a transaction. A failure before the DROP leaves the original table in place, because the
        /// catch skips the remaining steps.
        /// </summary>
        public async Task MigrateMQTTNotificationRemoveVerNotNull()
        {
            try
            {
                // Same columns as CreateMQTTNotification except that ver has no NOT NULL. Running
                // the method again after a successful run rebuilds the table once more with the
                // same shape.
                string createNewTableSql = @"CREATE TABLE IF NOT EXISTS MQTTNotificationsNew (
                                        [id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [ver] nvarchar,
                                        [command] nvarchar,
                                        [category] nvarchar,
                                        [subcategory] nvarchar,
                                        [title] nvarchar,
                                        [subtitle] nvarchar,
                                        [detail] nvarchar,
                                        [timestamp] nvarchar,
                                        [read] bit NOT NULL);";
                await _dbConnection.ExecuteAsync(createNewTableSql);

                // Both column lists are written out, so the copy does not depend on the column
                // order of either table.
                string copyDataSql = @"INSERT INTO MQTTNotificationsNew (id, ver, command, category, subcategory, title, subtitle, detail, timestamp, read)
                             SELECT id, ver, command, category, subcategory, title, subtitle, detail, timestamp, read FROM MQTTNotifications;";
                await _dbConnection.ExecuteAsync(copyDataSql);

                // Dropping only happens after the copy succeeded; otherwise control has already
                // moved to the catch.
                string dropOldTableSql = @"DROP TABLE MQTTNotifications;";
                await _dbConnection.ExecuteAsync(dropOldTableSql);

                // After the rename, code that uses the MQTTNotifications name sees the copied rows
                // under the relaxed schema.
                string renameTableSql = @"ALTER TABLE MQTTNotificationsNew RENAME TO MQTTNotifications;";
                await _dbConnection.ExecuteAsync(renameTableSql);
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// The argument named dbname is passed as the table name. defaultValue is appended without
        /// quoting, so a text default must carry its own quotes: "'IPCam'" gives "nvarchar DEFAULT
        /// 'IPCam'".
        /// </summary>
        public Task AddStringColumnTableForDB(string dbname, string columnName, string defaultValue)
        {
            return SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, dbname, columnName, "nvarchar DEFAULT " + defaultValue);
        }

        /// <summary>
        /// Builds the type text with a numeric default, for example 0 gives "bit DEFAULT 0".
        /// Existing rows then read that default for the new column.
        /// </summary>
        public Task AddBitColumnTableForDB(string dbname, string columnName, int defaultValue)
        {
            return SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, dbname, columnName, "bit DEFAULT " + defaultValue.ToString());
        }

        /// <summary>
        /// Measures the settings columns with length() instead of reading them, so oversized text
        /// is not loaded just to find out that it is oversized. Any error yields an empty list,
        /// which makes GetWithOomInfo fall back to a plain SELECT *.
        /// </summary>
        private async Task<List<string>> FindLargeColumnsInDb()
        {
            var largeFields = new List<string>();
            try
            {
                // Only the first row is checked. The settings table is used as a single-row table,
                // so this covers the stored settings.
                var sizeRow = await _dbConnection.QueryFirstOrDefaultAsync(_lengthCheckSql);
                if (sizeRow != null)
                {
                    // Dapper's untyped row exposes its columns as IDictionary<string, object>,
                    // keyed by the aliases set in _lengthCheckSql.
                    var dict = (IDictionary<string, object>)sizeRow;
                    foreach (var col in _settingsColumns)
                    {
                        // length() of NULL is NULL and is skipped. Only values read back as long
                        // are compared. For example, a column holding 204800 characters is over
                        // 102400 and is added.
                        if (dict.TryGetValue(col, out var val) && val is long length && length > LARGE_FIELD_THRESHOLD)
                        {
                            largeFields.Add(col);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A missing column makes the whole size query fail. That case is only logged, and
                // the main read then tries SELECT * with no columns held back.
                Log.Warning(ex, "Failed to check column sizes in SolveNorettings");
            }
            return largeFields;
        }

        /// <summary>
        /// Iterates the Lite property list but reads values through the SolveNorettings property
        /// of the same name, because the object passed in is the full type. Only string properties
        /// are measured. _id is skipped because it is the WHERE key.
        /// </summary>
        private List<string> FindLargeFieldsInObject(SolveNorettings settings)
        {
            var largeFields = new List<string>();
            foreach (var prop in _settingsProperties)
            {
                if (prop.Name == "_id") continue;
                if (prop.PropertyType != typeof(string)) continue;
                // A Lite property without a counterpart of the same name on the full type cannot
                // be read, so it is left in the normal UPDATE path.
                if (!_actualSettingsPropertyMap.TryGetValue(prop.Name, out var actualProp)) continue;
                var val = actualProp.GetValue(settings) as string;
                // A null string is never large. The threshold compares characters, matching what
                // length() counts for text in FindLargeColumnsInDb.
                if (val != null && val.Length > LARGE_FIELD_THRESHOLD)
                {
                    largeFields.Add(prop.Name);
                }
            }
            return largeFields;
        }

        /// <summary>
        /// Drops the list of fields that hit OutOfMemoryException, so callers of Get cannot tell
        /// which properties were left unloaded.
        /// </summary>
        public async Task<SolveNorettings> Get()
        {
            var (settings, _) = await GetWithOomInfo();
            return settings;
        }

        /// <summary>
        /// Reads the settings row in two phases. Phase one finds oversized columns and reads the
        /// row without them; phase two fetches each oversized column by _id in its own query. A
        /// column that throws OutOfMemoryException is named in the returned list instead of failing
        /// the whole read.
        /// </summary>
        public async Task<Tuple<SolveNorettings, List<string>>> GetWithOomInfo()
        {
            // Starts empty and is returned empty when no row exists or no large column failed.
            var oomFields = new List<string>();
            var largeFields = await FindLargeColumnsInDb();

            SolveNorettings settings;
            // With no oversized column, one SELECT * reads everything, and the loop below does
            // nothing.
            if (largeFields.Count == 0)
            {
                settings = await _dbConnection.QueryFirstOrDefaultAsync<SolveNorettings>("SELECT * FROM SolveNorettings");
            }
            else
            {
                // The column list is built from the Lite type together with the large field names.
                // The large columns are then filled in one by one below. For example, if only
                // OrderTemplate is large, the main read runs first and OrderTemplate is fetched on
                // its own.
                string value = Helper.Utility.Instance.GetSelectKeys(typeof(SolveNorettingsLite), largeFields);
                settings = await _dbConnection.QueryFirstOrDefaultAsync<SolveNorettings>($"SELECT {value} FROM SolveNorettings");
            }

            // An empty table returns null settings with an empty list, and no per-field queries
            // run.
            if (settings == null) return Tuple.Create<SolveNorettings, List<string>>(null, oomFields);

            foreach (var field in largeFields)
            {
                try
                {
                    // Each large value is fetched alone, keyed on the _id just read, so one huge
                    // column cannot push the others out of memory.
                    var val = await _dbConnection.QueryFirstOrDefaultAsync<string>($"SELECT [{field}] FROM SolveNorettings WHERE _id = @_id", new { _id = settings._id });
                    // A NULL value leaves the property as the first read set it. A name with no
                    // property on the full type is skipped.
                    if (val != null && _actualSettingsPropertyMap.TryGetValue(field, out var prop))
                    {
                        prop.SetValue(settings, val);
                    }
                }
                catch (OutOfMemoryException)
                {
                    // The field stays at whatever value the main read gave it, and the caller
                    // learns its name from the returned list.
                    oomFields.Add(field);
                    Log.Warning("OutOfMemoryException loading field {Field} from SolveNorettings", field);
                }
            }

            return Tuple.Create(settings, oomFields);
        }

        /// <summary>
        /// The column list comes from SolveNorettingsLite. Values are bound from the full object
        /// by matching property names.
        /// </summary>
        public async Task Add(SolveNorettings solveNorettings, IDbTransaction trans)
        {
            // A plain insert into a table with _id as primary key, so adding a second row with the
            // same _id fails with a constraint error. Pass the transaction so the insert joins the
            // caller's unit of work.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "SolveNorettings", typeof(SolveNorettingsLite));
            await _dbConnection.ExecuteAsync(sql, solveNorettings, transaction: trans);
        }

        public async Task Update(SolveNorettings solveNorettings, IDbTransaction trans = null)
        {
            // Large strings are found in the object, not in the database, so the value being saved
            // decides which columns go into separate statements.
            var largeFields = FindLargeFieldsInObject(solveNorettings);
            // _id is the WHERE key, so it is never part of the SET list.
            var excludedFields = new List<string> { "_id" };
            excludedFields.AddRange(largeFields);

            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(SolveNorettingsLite), excludedFields);
            // The main statement writes every remaining Lite column for the row whose _id matches.
            // If no row matches, nothing is written here, but the per-field updates below still
            // run.
            var sql = "UPDATE SolveNorettings SET " + query + " WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, solveNorettings, transaction: trans);

            // Each large field is written alone through UpdateField, which has no WHERE clause and
            // so writes to every row. For example, a 200,000-character OrderTemplate is left out
            // of the main UPDATE and sent in its own statement.
            foreach (var field in largeFields)
            {
                try
                {
                    if (_actualSettingsPropertyMap.TryGetValue(field, out var prop))
                    {
                        var value = prop.GetValue(solveNorettings);
                        await UpdateField(field, value, trans);
                    }
                }
                catch (OutOfMemoryException)
                {
                    Log.Warning("OutOfMemoryException saving field {Field} to SolveNorettings, skipping", field);
                }
            }
        }

        /// <summary>
        /// fieldName is placed directly into the SQL and also used as the parameter name, so it
        /// must be an exact column name. There is no WHERE clause, so every row in SolveNorettings
        /// receives the value. This relies on the table holding a single settings row.
        /// </summary>
        public async Task UpdateField(string fieldName, object value, IDbTransaction trans = null)
        {
            // The parameter shares the column's name, for example "Token" gives "UPDATE
            // SolveNorettings SET Token = @Token". Any value Dapper can bind may be passed.
            var parameters = new DynamicParameters();
            parameters.Add(fieldName, value);
            var sql = "UPDATE SolveNorettings SET " + fieldName + " = @" + fieldName;
            await _dbConnection.ExecuteAsync(sql, parameters, transaction: trans);
        }

        public async Task<int> UpdateFields(Dictionary<string, object> fields, IDbTransaction trans = null)
        {
            if (fields == null || fields.Count == 0) return 0;
            var setClauses = new List<string>();
            var parameters = new DynamicParameters();
            foreach (var kv in fields)
            {
                setClauses.Add(kv.Key + " = @" + kv.Key);
                parameters.Add(kv.Key, kv.Value);
            }
            var sql = "UPDATE SolveNorettings SET " + string.Join(", ", setClauses);
            // The count covers every row in the table, since the statement is not filtered.
            var rows = await _dbConnection.ExecuteAsync(sql, parameters, transaction: trans);
            return rows;
        }

        /// <summary>
        /// Removes every settings row. Get then returns null until a row is added again.
        /// </summary>
        public async Task Delete(IDbTransaction trans)
        {
            var sql = "DELETE FROM SolveNorettings";
            // Dapper's positional parameters are param then transaction, so the empty object fills
            // param and trans attaches to the transaction.
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }
        #endregion

        #region FingerPrints
        /// <summary>
        /// _id is AUTOINCREMENT, so SQLite assigns increasing ids and does not reuse ids of deleted
        /// rows.
        /// </summary>
        public async Task CreateFingerPrintsTable()
        {
            var create = @"CREATE TABLE IF NOT EXISTS FingerPrints (
                                        [_id] INTEGER PRIMARY KEY AUTOINCREMENT,
                                        [name] nvarchar NOT NULL,
                                        [encryption] nvarchar NOT NULL,
                                        [path] nvarchar NOT NULL);";
            await _dbConnection.ExecuteAsync(create);
        }

        public async Task AddFingerPrints(FingerPrint data, IDbTransaction trans = null)
        {
            // _id is left out of the insert so SQLite generates it. The object's _id is therefore
            // not written and is not set from the new row.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "FingerPrints", typeof(FingerPrint), new List<string> { "_id" });
            await _dbConnection.ExecuteAsync(sql, data, transaction: trans);
        }

        /// <summary>
        /// Deleting an id that does not exist affects no rows and raises no error.
        /// </summary>
        public async Task DeleteFingerPrints(int _id, IDbTransaction trans = null)
        {
            var sql = @"DELETE FROM FingerPrints WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, new { _id }, transaction: trans);
        }

        public async Task UpdateFingerPrints(FingerPrint setting, IDbTransaction trans = null)
        {
            // Passes no exclusion list, unlike the other update methods here that exclude their
            // key column.
            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(FingerPrint), null);
            var sql = "UPDATE FingerPrints SET " + query + " WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, setting, transaction: trans);
        }

        public async Task<List<FingerPrint>> GetFingerPrintsList()
        {
            var result = await _dbConnection.QueryAsync<FingerPrint>("SELECT * FROM FingerPrints");
            return result.ToList();
        }
        #endregion

        #region CCTVHistory

        /// <summary>
        /// id is AUTOINCREMENT and every other column is NOT NULL, so an insert must supply text
        /// for all six data columns.
        /// </summary>
        public async Task CreateCCTVHistoryTable()
        {
            var create = @"CREATE TABLE IF NOT EXISTS CCTVHistory (
                                        [id] INTEGER PRIMARY KEY AUTOINCREMENT,
                                        [time] nvarchar NOT NULL,
                                        [name] nvarchar NOT NULL,
                                        [type] nvarchar NOT NULL,
                                        [camera] nvarchar NOT NULL,
                                        [duration] nvarchar NOT NULL,
                                        [path] nvarchar NOT NULL);";
            await _dbConnection.ExecuteAsync(create);
        }

        public async Task InsertCCTVHistoryTable(CCTVHistory data, IDbTransaction trans = null)
        {
            // Unlike AddFingerPrints and AddPauseSaleProductList, no exclusion list is passed for
            // this AUTOINCREMENT table.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "CCTVHistory", typeof(CCTVHistory));
            await _dbConnection.ExecuteAsync(sql, data, transaction: trans);
        }

        /// <summary>
        /// A missing id affects no rows and raises no error.
        /// </summary>
        public async Task DeleteCCTVHistoryTable(long id)
        {
            // id is a number, so the formatted SQL can only contain a number.
            string queryStr = string.Format(@"DELETE FROM CCTVHistory WHERE id = {0}", id);
            await _dbConnection.ExecuteAsync(queryStr);
        }

        /// <summary>
        /// time is compared as text, so the stored format must sort in the same order as the times
        /// it stands for. Null becomes "", and no text is less than "", so a null time returns an
        /// empty list.
        /// </summary>
        public async Task<List<CCTVHistory>> GetCCTVHistory(string time)
        {
            string sql = "SELECT * FROM CCTVHistory WHERE time < @time ORDER BY id DESC";
            // Rows come back newest first by id, not by time.
            var result = await _dbConnection.QueryAsync<CCTVHistory>(sql, new { time = time ?? string.Empty });
            return result.ToList();
        }

        /// <summary>
        /// An empty or null search becomes '%%' and matches every row. SQLite LIKE ignores case for
        /// ASCII letters by default, and % or _ typed in the search act as wildcards.
        /// </summary>
        public async Task<List<CCTVHistory>> GetSearchedCCTVHistory(string search)
        {
            var result = await _dbConnection.QueryAsync<CCTVHistory>("SELECT * FROM CCTVHistory WHERE name LIKE '%' || @search || '%'", new { search = search ?? string.Empty });
            return result.ToList();
        }

        /// <summary>
        /// type names the column to search. It is lower-cased, wrapped in brackets and any ]
        /// doubled, so "Camera" searches [camera]. A name that is not a column makes SQLite throw.
        /// When type is null or empty the search falls back to name.
        /// </summary>
        public async Task<List<CCTVHistory>> GetSearchedTypedCCTVHistory(string search, string type, string time)
        {
            if (type != null && type != "")
            {
                // The time filter is a prefix match. A null time passes the != "" test, is bound
                // as "", and becomes LIKE '%', which matches every time. A value such as "12"
                // keeps only times starting with "12".
                string sql = "SELECT * FROM CCTVHistory WHERE [" + type.ToLower().Replace("]", "]]") + "] LIKE '%' || @search || '%' " + (time != "" ? " AND time LIKE @time || '%' ORDER BY id DESC" : "ORDER BY id DESC");
                var result1 = await _dbConnection.QueryAsync<CCTVHistory>(sql, new { search = search ?? string.Empty, time = time ?? string.Empty });
                return result1.ToList();
            }
            else
            {
                // Same time handling as the typed branch, searching the name column instead.
                string sql = "SELECT * FROM CCTVHistory WHERE name LIKE '%' || @search || '%'" + (time != "" ? " AND time LIKE @time || '%' ORDER BY id DESC" : " ORDER BY id DESC");
                var result2 = await _dbConnection.QueryAsync<CCTVHistory>(sql, new { search = search ?? string.Empty, time = time ?? string.Empty });
                return result2.ToList();
            }
        }
        #endregion

        #region PauseSaleProducts

        /// <summary>
        /// id is AUTOINCREMENT, so ordering by id in GetPauseSaleProducts gives insertion order.
        /// </summary>
        public async Task CreatePauseSaleProductsTable()
        {
            var create = @"CREATE TABLE IF NOT EXISTS PauseSaleProducts (
                                        [id] INTEGER PRIMARY KEY AUTOINCREMENT,
                                        [productId] nvarchar (128) NOT NULL,
                                        [productName] nvarchar NOT NULL,
                                        [code] nvarchar,
                                        [image] nvarchar,
                                        [startTime] nvarchar,
                                        [endTime] nvarchar,
                                        [createdAt] nvarchar NOT NULL);";
            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<TempPauseSaleProduct>> GetPauseSaleProducts()
        {
            // Ordered by id, so products come back in the order they were added.
            var result = await _dbConnection.QueryAsync<TempPauseSaleProduct>("SELECT * FROM PauseSaleProducts ORDER BY id");
            return result.ToList();
        }

        public async Task AddPauseSaleProductList(List<TempPauseSaleProduct> products, IDbTransaction trans = null)
        {
            // With a list argument Dapper runs the insert once per element. id is left out so
            // SQLite numbers the rows. An empty list runs nothing.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "PauseSaleProducts", typeof(TempPauseSaleProduct), new List<string> { "id" });
            await _dbConnection.ExecuteAsync(sql, products, transaction: trans);
        }

        public async Task DeleteAllPauseSaleProducts(IDbTransaction trans = null)
        {
            // Clears the whole table. Used as the first half of a replace when paired with
            // AddPauseSaleProductList in one transaction.
            var sql = "DELETE FROM PauseSaleProducts";
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }
        #endregion

        #region Email suggest
        public async Task CreateEmailSuggestTable()
        {
            // email is the primary key, so each address can be stored once. Text comparison there
            // is case-sensitive, so addresses that differ only in case are stored separately.
            var create = @"CREATE TABLE IF NOT EXISTS EmailSuggestions (
                                        [email] nvarchar NOT NULL PRIMARY KEY);";
            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<string>> GetEmailSuggestionAllAsync()
        {
            // Returns just the address strings, in whatever order SQLite yields without ORDER BY.
            var result = await _dbConnection.QueryAsync<EmailSuggestion>("SELECT * FROM EmailSuggestions");
            return result.Select(item => item.email).ToList();
        }

        /// <summary>
        /// Wraps one address in a list and reuses the list insert. Adding an address that is
        /// already stored throws a constraint error, because the insert has no conflict clause.
        /// </summary>
        public async Task AddEmailSuggestion(string email, IDbTransaction trans = null)
        {
            var item = new List<EmailSuggestion> {
                new EmailSuggestion
                {
                    email = email
                }
            };
            await AddEmailSuggestionList(item, trans);
        }

        public async Task AddEmailSuggestionList(List<EmailSuggestion> emails, IDbTransaction trans)
        {
            string query = "INSERT INTO EmailSuggestions (email) VALUES (@email)";
            // Runs once per list element. A duplicate in the list fails that element, and the
            // caller's transaction decides whether earlier rows stay.
            await _dbConnection.ExecuteAsync(query, emails, transaction: trans);
        }

        public async Task DeleteEmailSuggestion(string email, IDbTransaction trans = null)
        {
            var sql = @"DELETE FROM EmailSuggestions WHERE email = @email";
            // Matches the address exactly as stored. Deleting one that is not there changes
            // nothing.
            await _dbConnection.ExecuteAsync(sql, new { email }, transaction: trans);
        }
        #endregion

        #region Printers
        public async Task CreatePrinterTable()
        {
            // Printer options only. Category links are stored in SpecificPrintingCatelgories and
            // added onto each printer when it is read.
            var create = @"CREATE TABLE IF NOT EXISTS Printers (
                                        [_id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [isEnablePrinter] bit NOT NULL,
                                        [PrinterType] int NOT NULL,
                                        [PrinterInterface] int NOT NULL,
                                        [PrintWidth] int NOT NULL,
                                        [PrintScaleAllDevice] nvarchar,
                                        [PrintScaleThermal] nvarchar,
                                        [PrinterName] nvarchar,
                                        [IpAddress] nvarchar,
                                        [Port] nvarchar,
                                        [isEnableReceipt] bit NOT NULL,
                                        [NumberCopyReceipt] int NOT NULL,
                                        [NumberCopyReceiptDelivery] int NOT NULL,
                                        [NumberCopyOrder] int NOT NULL,
                                        [isEnableOrder] bit NOT NULL,
                                        [isEnableReceiptDelivery] bit NOT NULL,
                                        [ReceiptSize] nvarchar,
                                        [FontSizeScale] real NOT NULL,
                                        [HeaderImageSize] float NOT NULL,
                                        [HeaderFontSize] float NOT NULL,
                                        [OrderFontSize] float NOT NULL,
                                        [SummaryFontSize] float NOT NULL,
                                        [FooterFontSize] float NOT NULL,
                                        [isEnableNameMultipleLine] bit NOT NULL,
                                        [isEnableCashDrawer] bit NOT NULL,
                                        [isEnableCutPaper] bit NOT NULL,
                                        [isEnableBeepSound] bit NOT NULL,
                                        [isEnablePauseSale] bit NOT NULL,
                                        [NumberCopyPauseSale] int NOT NULL,
                                        [PrintPauseSaleType] nvarchar,
                                        [WhiteSpaceFooterReceipt] int NOT NULL,
                                        [isEnableQueueNumber] bit NOT NULL,
                                        [isEnableReceiptNote] bit NOT NULL,
                                        [isDefault] bit NOT NULL);";
            await _dbConnection.ExecuteAsync(create);
        }

        public Task AddColumnPrinterTable(string columnName, string type)
            => SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "Printers", columnName, type);

        #region SpecificPrintingCategory
        public async Task<List<Category>> GetCategoriesByIds(List<string> categoryIds)
        {
            if (categoryIds == null || categoryIds.Count == 0) return new List<Category>();
            string sql = "SELECT * FROM Categories WHERE _id IN @categoryIds";
            var result = await _dbConnection.QueryAsync<Category>(sql, new { categoryIds });
            return result.ToList();
        }
        #endregion

        /// <summary>
        /// Loads all printers, then, for each one, its category links, and swaps each link for the
        /// full Category object. Categories are loaded once and searched linearly. A link whose
        /// category no longer exists is dropped. The result holds one printer per row with
        /// SpecificPrintingCatelgoies set.
        /// </summary>
        public async Task<List<Printer>> GetPrinterAllAsync()
        {
            var printers = await _dbConnection.QueryAsync<Printer>("SELECT * FROM Printers");
            // A null or empty result skips the enrichment, and an empty list is returned.
            if (printers?.Count() > 0)
            {
                var categories = await GetCategoryAllAsync();
                for (int i = 0; i < printers.Count(); i++)
                {
                    // Dapper buffers query results by default, so ToList copies references to the
                    // same objects. Setting a property on printer therefore shows in the list
                    // returned at the end.
                    Printer printer = printers.ToList()[i];
                    string printerId = printer._id;
                    // One extra query per printer, keyed on the printer's _id stored in the
                    // printerId column.
                    List<SpecificPrintingCategory> specificCategories = await GetSpecificPrintingCategory(printerId);
                    List<Category> specificPrintingCategories = new List<Category>();
                    specificCategories.ForEach((item) =>
                    {
                        int index = categories.FindIndex((category) =>
                        {
                            return category._id.Equals(item.categoryId);
                        });
                        if (index > -1)
                        {
                            specificPrintingCategories.Add(categories[index]);
                        }
                    });
                    // Category order follows the link rows as SQLite returns them, not the
                    // Categories table.
                    printer.SpecificPrintingCatelgoies = specificPrintingCategories;
                }
            }
            return printers.ToList();
        }

        public async Task AddPrinter(Printer printer, IDbTransaction trans)
        {
            // Wraps one printer so single and bulk inserts share the same SQL.
            await AddPrinterList(new List<Printer> { printer }, trans);
        }

        public async Task AddPrinterList(List<Printer> printers, IDbTransaction trans)
        {
            // Columns come from PrinterLite and values are bound from the Printer objects by
            // property name, so the printer's category list is not stored here.
            // AddSpecificPrintingCategory has to be called for that.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "Printers", typeof(PrinterLite));
            await _dbConnection.ExecuteAsync(sql, printers, transaction: trans);
        }

        public async Task UpdatePrinterList(List<Printer> printers, IDbTransaction trans)
        {
            // _id is excluded from SET and used in WHERE. Dapper runs the statement once per
            // printer in the list.
            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(PrinterLite), new List<string> { "_id" });
            var sql = "UPDATE Printers SET " + query + " WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, printers, transaction: trans);
        }

        /// <summary>
        /// One DELETE per id. Link rows in SpecificPrintingCatelgories are not removed here;
        /// DeleteSpecificPrintingCategoryByIds removes them by printerId.
        /// </summary>
        public async Task DeletePrinterByIds(List<string> printerIds, IDbTransaction trans)
        {
            var sql = @"DELETE FROM Printers WHERE _id = @id";
            await _dbConnection.ExecuteAsync(sql, printerIds.Select(id => new { id }).ToList(), transaction: trans);
        }

        public async Task DeletePrinterAll(IDbTransaction trans)
        {
            // Clears every printer row. Link rows stay until removed through their own delete
            // method.
            var sql = "DELETE FROM Printers";
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }
        #endregion

        #region Category
        public async Task CreateCategoryTable()
        {
            // parent_id is plain text with no foreign key, so deleting a parent category leaves
            // children pointing at a missing id.
            var create = @"CREATE TABLE IF NOT EXISTS Categories (
                                        [_id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [name] nvarchar,
                                        [parent_id] nvarchar,
                                        [required_select_topping] bit NOT NULL,
                                        [select_multiple_topping] bit NOT NULL,
                                        [minimum_topping] int NOT NULL,
                                        [maximum_topping] int NOT NULL,
                                        [type] nvarchar,
                                        [is_exempt_from_weighting] bit NOT NULL);";
            await _dbConnection.ExecuteAsync(create);
        }

        public Task AddColumnCategoryTable(string columnName, string type, bool isRequire = false)
        {
            // isRequire appends NOT NULL, for example ("sort", "int DEFAULT 0", true) gives "int
            // DEFAULT 0 NOT NULL". SQLite refuses ADD COLUMN with NOT NULL unless a non-null
            // default is given, so type must then include one.
            string resolvedType = isRequire ? $"{type} NOT NULL" : type;
            return SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "Categories", columnName, resolvedType);
        }

        public async Task<List<Category>> GetCategoryAllAsync()
        {
            // Used as the lookup source for printer and kitchen display links; no ORDER BY is
            // applied.
            var result = await _dbConnection.QueryAsync<Category>("SELECT * FROM Categories");
            return result.ToList();
        }

        public async Task AddCategoryList(List<Category> categories, IDbTransaction trans)
        {
            // The "IGNORE" option is passed to the insert builder for the CategoryLite column set.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "Categories", typeof(CategoryLite), ignoreValues: "IGNORE");
            await _dbConnection.ExecuteAsync(sql, categories, transaction: trans);
        }

        public async Task DeleteCategoryAll(IDbTransaction trans)
        {
            // Removes all categories. Links in SpecificPrintingCatelgories remain, and the read
            // methods then drop them because no category matches.
            var sql = "DELETE FROM Categories";
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }

        #endregion

        #region SpecificPrintingCategories
        public async Task CreateSpecificPrintingCategoryTable()
        {
            // The composite key allows each printer and category pair once. The printerId column
            // holds both printer _id values and kitchen display ShowId values, so both kinds of
            // owner share this table.
            var create = @"CREATE TABLE IF NOT EXISTS SpecificPrintingCatelgories (
                                        [printerId] nvarchar (128) NOT NULL ,
                                        [categoryId] nvarchar (128) NOT NULL ,
                                        PRIMARY KEY (printerId, categoryId));";
            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<SpecificPrintingCategory>> GetSpecificPrintingCategory(string printerId)
        {
            // Returns link rows only. The read methods swap them for Category objects.
            var result = await _dbConnection.QueryAsync<SpecificPrintingCategory>("SELECT * FROM SpecificPrintingCatelgories WHERE printerId = @printerId", new { printerId });
            return result.ToList();
        }

        public async Task AddSpecificPrintingCategory(List<SpecificPrintingCategory> specificCategories, IDbTransaction trans)
        {
            // The "IGNORE" option is passed to the insert builder. Dapper runs the insert once per
            // link.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "SpecificPrintingCatelgories", typeof(SpecificPrintingCategory), ignoreValues: "IGNORE");
            await _dbConnection.ExecuteAsync(sql, specificCategories, transaction: trans);
        }

        public async Task DeleteSpecificPrintingCategoryByIds(List<string> ids, IDbTransaction trans)
        {
            // Removes every link for each given owner id, printer or kitchen display alike. An
            // empty list runs nothing.
            var sql = @"DELETE FROM SpecificPrintingCatelgories WHERE printerId = @id";
            await _dbConnection.ExecuteAsync(sql, ids.Select(id => new { id }).ToList(), transaction: trans);
        }
        #endregion

        #region KitchenDisplayData
        public async Task CreateKitchenDisplay()
        {
            // ShowId is the key used by the read, update and delete methods, while id is the
            // primary key.
            var create = @"CREATE TABLE IF NOT EXISTS KitchenDisplayDatas (
                                        [id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [KitchenName] nvarchar (255) NOT NULL ,
                                        [ShowId] nvarchar (128) NOT NULL);";
            await _dbConnection.ExecuteAsync(create);
        }

        public Task AddColumnKitchenDisplay(string columnName, string type)
        {
            // type is the full column definition text; the table is fixed to KitchenDisplayDatas.
            return SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "KitchenDisplayDatas", columnName, type);
        }
        /// <summary>
        /// Loads two kinds of children for one display: categories linked through
        /// SpecificPrintingCatelgories under showId, and order tables with their lines and alerts.
        /// Links without a matching category are dropped.
        /// </summary>
        private async Task<(List<Category>, List<KitchenDisplayOrderTable>)> GetChildrenKitchenDisplay(KitchenDisplayData kitchenDisplay, List<Category> categories, string showId, IDbTransaction trans = null)
        {
            List<SpecificPrintingCategory> res = await GetSpecificPrintingCategory(showId);
            List<Category> specificPrintingCategories = new List<Category>();
            res.ForEach((item) =>
            {
                int index = categories.FindIndex((category) =>
                {
                    return category._id.Equals(item.categoryId);
                });

                if (index > -1)
                {
                    specificPrintingCategories.Add(categories[index]);
                }
            });
            // The order table query also loads lines and alerts, so this is the expensive half of
            // the pair.
            List<KitchenDisplayOrderTable> kitchenDisplayOrderTables = await GetKitchenDisplayOrderTables(showId);
            return (specificPrintingCategories, kitchenDisplayOrderTables);

        }

        /// <summary>
        /// Returns null when no display has this ShowId. Otherwise returns it with both category
        /// links and full order tables filled in.
        /// </summary>
        public async Task<KitchenDisplayData> GetKitchenDisplayByIdAsync(string ShowId)
        {
            var kitchenDisplay = await _dbConnection.QueryFirstOrDefaultAsync<KitchenDisplayData>("SELECT * FROM KitchenDisplayDatas WHERE ShowId = @ShowId", new { ShowId });

            if (kitchenDisplay != null)
            {
                // All categories are loaded to resolve the links.
                var categories = await GetCategoryAllAsync();
                var (specificPrintingCategories, kitchenDisplayOrderTables) = await GetChildrenKitchenDisplay(kitchenDisplay, categories, kitchenDisplay.ShowId);
                kitchenDisplay.SpecificPrintingCatelgoies = specificPrintingCategories;
                kitchenDisplay.KitchenDisplayOrderTables = kitchenDisplayOrderTables;
            }
            return kitchenDisplay;
        }

        /// <summary>
        /// Fills categories for every display but sets an empty order table list, so no order line
        /// or alert queries run. Use the Full variant when orders are needed.
        /// </summary>
        public async Task<List<KitchenDisplayData>> GetKitchenDisplayLiteAllAsync()
        {
            var kitchenDisplays = await _dbConnection.QueryAsync<KitchenDisplayData>("SELECT * FROM KitchenDisplayDatas", new { });
            if (kitchenDisplays?.Count() > 0)
            {
                var categories = await GetCategoryAllAsync();
                // Runs one link query per display; see the buffering note in GetPrinterAllAsync
                // for why the changes land in the returned objects.
                for (int i = 0; i < kitchenDisplays.Count(); i++)
                {
                    KitchenDisplayData kitchenDisplay = kitchenDisplays.ToList()[i];
                    string showId = kitchenDisplay.ShowId;
                    List<SpecificPrintingCategory> specificCategories = await GetSpecificPrintingCategory(showId);
                    List<Category> specificPrintingCategories = new List<Category>();
                    specificCategories.ForEach((item) =>
                    {
                        int index = categories.FindIndex((category) =>
                        {
                            return category._id.Equals(item.categoryId);
                        });
                        if (index > -1)
                        {
                            specificPrintingCategories.Add(categories[index]);
                        }
                    });
                    kitchenDisplay.SpecificPrintingCatelgoies = specificPrintingCategories;
                    // An empty list rather than null, so callers can enumerate without a null
                    // check.
                    kitchenDisplay.KitchenDisplayOrderTables = new List<KitchenDisplayOrderTable>();
                }
            }
            return kitchenDisplays.ToList();
        }

        /// <summary>
        /// Same as the Lite variant but also loads each display's order tables with their lines and
        /// alerts, which adds queries per table and per line.
        /// </summary>
        public async Task<List<KitchenDisplayData>> GetKitchenDisplayFullAllAsync()
        {
            var kitchenDisplays = await _dbConnection.QueryAsync<KitchenDisplayData>("SELECT * FROM KitchenDisplayDatas", new { });
            if (kitchenDisplays?.Count() > 0)
            {
                var categories = await GetCategoryAllAsync();
                for (int i = 0; i < kitchenDisplays.Count(); i++)
                {
                    KitchenDisplayData kitchenDisplay = kitchenDisplays.ToList()[i];
                    string showId = kitchenDisplay.ShowId;
                    var (specificPrintingCategories, kitchenDisplayOrderTables) = await GetChildrenKitchenDisplay(kitchenDisplay, categories, showId);
                    kitchenDisplay.SpecificPrintingCatelgoies = specificPrintingCategories;
                    kitchenDisplay.KitchenDisplayOrderTables = kitchenDisplayOrderTables;
                }
            }
            return kitchenDisplays.ToList();
        }

        /// <summary>
        /// Returns the bare row with no categories or order tables, wrapped in a list of zero or
        /// one.
        /// </summary>
        public async Task<List<KitchenDisplayData>> GetKitchenDisplayForTestLink(string showId)
        {
            var kitchenDisplay = await _dbConnection.QueryFirstOrDefaultAsync<KitchenDisplayData>("SELECT * FROM KitchenDisplayDatas WHERE ShowId = @showId", new { showId });

            if (kitchenDisplay == null) return new List<KitchenDisplayData>();
            return new List<KitchenDisplayData> { kitchenDisplay };
        }

        /// <summary>
        /// Same shape as GetKitchenDisplayForTestLink, with category links filled in and an empty
        /// order table list.
        /// </summary>
        public async Task<List<KitchenDisplayData>> GetKitchenDisplayLiteByIdAsync(string showId)
        {
            var kitchenDisplay = await _dbConnection.QueryFirstOrDefaultAsync<KitchenDisplayData>("SELECT * FROM KitchenDisplayDatas WHERE ShowId = @showId", new { showId });
            if (kitchenDisplay == null) return new List<KitchenDisplayData>();
            var categories = await GetCategoryAllAsync();
            List<SpecificPrintingCategory> specificCategories = await GetSpecificPrintingCategory(showId);
            List<Category> specificPrintingCategories = new List<Category>();
            specificCategories.ForEach((item) =>
            {
                int index = categories.FindIndex((category) =>
                {
                    return category._id.Equals(item.categoryId);
                });
                if (index > -1)
                {
                    specificPrintingCategories.Add(categories[index]);
                }
            });
            kitchenDisplay.SpecificPrintingCatelgoies = specificPrintingCategories;
            kitchenDisplay.KitchenDisplayOrderTables = new List<KitchenDisplayOrderTable>();
            return new List<KitchenDisplayData> { kitchenDisplay };
        }

        /// <summary>
        /// Returns a list of zero or one display with both categories and full order tables.
        /// </summary>
        public async Task<List<KitchenDisplayData>> GetKitchenDisplayFullByIdAsync(string showId)
        {
            var kitchenDisplay = await _dbConnection.QueryFirstOrDefaultAsync<KitchenDisplayData>("SELECT * FROM KitchenDisplayDatas WHERE ShowId = @showId", new { showId });

            if (kitchenDisplay == null) return new List<KitchenDisplayData>();

            var categories = await GetCategoryAllAsync();
            var (specificPrintingCategories, kitchenDisplayOrderTables) = await GetChildrenKitchenDisplay(kitchenDisplay, categories, showId);
            kitchenDisplay.SpecificPrintingCatelgoies = specificPrintingCategories;
            kitchenDisplay.KitchenDisplayOrderTables = kitchenDisplayOrderTables;
            return new List<KitchenDisplayData> { kitchenDisplay };
        }

        public async Task AddKitchenDisplayList(List<KitchenDisplayData> kitchenDisplays, IDbTransaction trans)
        {
            // No conflict option is passed to the insert builder here, unlike
            // ReplaceKitchenDisplayList.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "KitchenDisplayDatas", typeof(KitchenDisplayDataLite));
            await _dbConnection.ExecuteAsync(sql, kitchenDisplays, transaction: trans);
        }

        public async Task ReplaceKitchenDisplayList(List<KitchenDisplayData> kitchenDisplays, IDbTransaction trans)
        {
            // Passes "IGNORE" to the insert builder, the same option used by the category and
            // order line inserts.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "KitchenDisplayDatas", typeof(KitchenDisplayDataLite), ignoreValues: "IGNORE");
            await _dbConnection.ExecuteAsync(sql, kitchenDisplays, transaction: trans);
        }

        public async Task UpdateKitchenDisplay(KitchenDisplayData kitchenDisplayData, IDbTransaction trans = null)
        {
            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(KitchenDisplayDataLite), new List<string> { "id" });
            // Only KitchenName and timestamp are written, matched on ShowId. timestamp is not in
            // the CREATE statement, so it must have been added with AddColumnKitchenDisplay before
            // this runs.
            var sql = @"UPDATE KitchenDisplayDatas SET KitchenName = @KitchenName, timestamp = @timestamp WHERE ShowId = @ShowId";
            await _dbConnection.ExecuteAsync(sql, kitchenDisplayData, transaction: trans);
        }

        /// <summary>
        /// Deletes one display and everything tied to it in order: category links, order tables
        /// (which removes their lines and alerts), then the display row. A ShowId with no display
        /// returns without deleting anything.
        /// </summary>
        public async Task DeleteKitchenDisplayById(string ShowId, IDbTransaction trans = null)
        {
            // Loads the full display only to confirm it exists. This read does not take trans.
            var kitchenDisplay = await GetKitchenDisplayByIdAsync(ShowId);
            if (kitchenDisplay == null) return;

            await DeleteSpecificPrintingCategoryByIds(new List<string> { kitchenDisplay.ShowId }, trans);
            await DeleteKitchenDisplayOrderTableByKitchenId(kitchenDisplay.ShowId, trans);
            var sql = @"DELETE FROM KitchenDisplayDatas WHERE ShowId = @ShowId";
            // Removed last, so the child deletions above run while the display row still exists.
            await _dbConnection.ExecuteAsync(sql, new { ShowId }, trans);
        }

        public async Task DeleteKitchenDisplayByTimestamp(string timestamp, IDbTransaction trans = null)
        {
            // Removes display rows whose timestamp sorts before the given text. Their links and
            // order tables are left in place.
            var sql = @"DELETE FROM KitchenDisplayDatas WHERE timestamp < @timestamp";
            await _dbConnection.ExecuteAsync(sql, new { timestamp }, trans);
        }

        #endregion

        #region KitchenDisplayOrderTable
        public async Task CreateKitchenDisplayOrderTable()
        {
            // Fresh files get id alone as the primary key. MigrationKitchenDisplayOrderTable
            // rebuilds the table with the composite key (id, kitchenId).
            var create = @"CREATE TABLE IF NOT EXISTS KitchenDisplayOrderTables (
                                        [id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [kitchenId] nvarchar (128) NOT NULL,
                                        [table_id] nvarchar (128) NOT NULL,
                                        [table_no] int NOT NULL,
                                        [table_name] nvarchar NOT NULL,
                                        [timestamp] nvarchar NOT NULL,
                                        [staff] nvarchar,
                                        [note] nvarchar,
                                        [customer_amount] int);";
            await _dbConnection.ExecuteAsync(create);
        }

        /// <summary>
        /// Rebuilds KitchenDisplayOrderTables with the primary key (id, kitchenId). First every
        /// Lite column is added to the old table so the copy can select it. Then the new table is
        /// created and given the same columns, rows are copied, the old table is dropped and the
        /// new one renamed. The steps run without a transaction.
        /// </summary>
        public async Task MigrationKitchenDisplayOrderTable()
        {
            var oldCols = await SQLiteSchemaRepair.GetExistingColumns(_dbConnection, "KitchenDisplayOrderTables");
            // No columns means the table does not exist yet, so there is nothing to migrate.
            if (oldCols.Count == 0) return;

            var liteProps = typeof(KitchenDisplayOrderTableLite).GetProperties();
            foreach (var prop in liteProps)
            {
                // Columns added this way start as NULL in existing rows. The copy below succeeds
                // only if those rows still satisfy the NOT NULL columns of the new table.
                if (!oldCols.Contains(prop.Name))
                {
                    // The SQL type comes from the property's CLR type. For example, an int
                    // property gets "int" and a string property gets "nvarchar".
                    await SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "KitchenDisplayOrderTables", prop.Name, MapClrTypeToSqlType(prop.PropertyType));
                }
            }

            string create = @"CREATE TABLE IF NOT EXISTS KitchenDisplayOrderTablesNew (
                                        [id] nvarchar (128) NOT NULL,
                                        [kitchenId] nvarchar (128) NOT NULL,
                                        [table_id] nvarchar (128) NOT NULL,
                                        [table_no] int NOT NULL,
                                        [table_name] nvarchar NOT NULL,
                                        [timestamp] nvarchar NOT NULL,
                                        [staff] nvarchar,
                                        [note] nvarchar,
                                        [customer_amount] int,
                                        PRIMARY KEY (id, kitchenId));";
            // IF NOT EXISTS means a leftover KitchenDisplayOrderTablesNew from an earlier run is
            // reused as is.
            await _dbConnection.ExecuteAsync(create);

            foreach (var prop in liteProps)
            {
                // Adds any Lite property that the fixed CREATE text lacks, so the INSERT column
                // list below exists on both sides.
                await SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "KitchenDisplayOrderTablesNew", prop.Name, MapClrTypeToSqlType(prop.PropertyType));
            }

            var selectKeysMigration = Helper.Utility.Instance.GetSelectKeys(typeof(KitchenDisplayOrderTableLite), null);
            // The same key list is used for the target columns and the SELECT, so values land in
            // matching columns no matter how either table orders them.
            string insert = "INSERT INTO KitchenDisplayOrderTablesNew (" + selectKeysMigration + ") SELECT " + selectKeysMigration + " FROM KitchenDisplayOrderTables;";
            await _dbConnection.ExecuteAsync(insert);
            await _dbConnection.ExecuteAsync("DROP TABLE KitchenDisplayOrderTables;");
            // The drop and rename complete the swap. Running the method again repeats the rebuild
            // on the already migrated table.
            await _dbConnection.ExecuteAsync("ALTER TABLE KitchenDisplayOrderTablesNew RENAME TO KitchenDisplayOrderTables;");
        }

        /// <summary>
        /// Only exact bool, int, long, float and double are recognised. Nullable types such as int?
        /// and anything else fall through to "nvarchar". For example, long maps to "integer" and
        /// DateTime maps to "nvarchar".
        /// </summary>
        private static string MapClrTypeToSqlType(Type clrType)
        {
            if (clrType == typeof(bool)) return "bit";
            if (clrType == typeof(int)) return "int";
            if (clrType == typeof(long)) return "integer";
            if (clrType == typeof(float) || clrType == typeof(double)) return "float";
            return "nvarchar";
        }

        public Task AddColumnKitchenDisplayOrderTable(string columnName, string type)
            => SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "KitchenDisplayOrderTables", columnName, type);

        /// <summary>
        /// Returns every order table of one kitchen with order_lines and alert filled in. Each
        /// table costs one line query, one alert query per line and one alert query for the table
        /// itself.
        /// </summary>
        public async Task<List<KitchenDisplayOrderTable>> GetKitchenDisplayOrderTables(string kitchenId)
        {
            var kitchenDisplayOrderTables = await _dbConnection.QueryAsync<KitchenDisplayOrderTable>("SELECT * FROM KitchenDisplayOrderTables WHERE kitchenId = @kitchenId", new { kitchenId });

            for (int i = 0; i < kitchenDisplayOrderTables.Count(); i++)
            {
                KitchenDisplayOrderTable kitchenDisplayOrderTable = kitchenDisplayOrderTables.ToList()[i];
                // One query object per table, pairing its id with the kitchen it belongs to.
                List<OrderLines> orderLines = await GetOrderLines(new List<OrderLinesQuery> { new OrderLinesQuery { orderTableId = kitchenDisplayOrderTable.id, kitchenId = kitchenId } });
                kitchenDisplayOrderTable.order_lines = orderLines;

                // OrderAlerts stores alerts for both order tables and order lines; alertId holds
                // the owner's id. Here the owner is the order table.
                List<OrderAlert> orderAlerts = await GetOrderAlerts(kitchenDisplayOrderTable.id);
                // Only the alert names are kept on the model.
                kitchenDisplayOrderTable.alert = orderAlerts.Select(alert => alert.name).ToList();
            }
            return kitchenDisplayOrderTables.ToList();
        }

        /// <summary>
        /// Same loading as GetKitchenDisplayOrderTables, across all kitchens, for tables whose
        /// timestamp sorts before the given text. Each table uses its own kitchenId for its lines.
        /// </summary>
        public async Task<List<KitchenDisplayOrderTable>> GetKitchenDisplayOrderTablesByTimestamp(string timestamp)
        {
            var kitchenDisplayOrderTables = await _dbConnection.QueryAsync<KitchenDisplayOrderTable>("SELECT * FROM KitchenDisplayOrderTables WHERE timestamp < @timestamp", new { timestamp });

            for (int i = 0; i < kitchenDisplayOrderTables.Count(); i++)
            {
                KitchenDisplayOrderTable kitchenDisplayOrderTable = kitchenDisplayOrderTables.ToList()[i];
                List<OrderLines> orderLines = await GetOrderLines(new List<OrderLinesQuery> { new OrderLinesQuery { orderTableId = kitchenDisplayOrderTable.id, kitchenId = kitchenDisplayOrderTable.kitchenId } });
                kitchenDisplayOrderTable.order_lines = orderLines;

                List<OrderAlert> orderAlerts = await GetOrderAlerts(kitchenDisplayOrderTable.id);
                kitchenDisplayOrderTable.alert = orderAlerts.Select(alert => alert.name).ToList();
            }
            return kitchenDisplayOrderTables.ToList();
        }

        /// <summary>
        /// Inserts the order tables, then each table's lines, then replaces each table's alerts.
        /// Each table's order_lines and alert must be non-null, because Select on null throws
        /// ArgumentNullException.
        /// </summary>
        public async Task AddKitchenDisplayOrderTableList(List<KitchenDisplayOrderTable> kitchenDisplayOrderTables, IDbTransaction trans)
        {
            // "group" is kept out of the insert, and the "IGNORE" option is passed to the insert
            // builder.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "KitchenDisplayOrderTables", typeof(KitchenDisplayOrderTableLite), new List<string> { "group" }, ignoreValues: "IGNORE");
            await _dbConnection.ExecuteAsync(sql, kitchenDisplayOrderTables, transaction: trans);

            for (int i = 0; i < kitchenDisplayOrderTables.Count; i++)
            {
                KitchenDisplayOrderTable kitchenDisplayOrderTable = kitchenDisplayOrderTables[i];
                // The lambda sets orderTableId and kitchenId on the caller's own OrderLines
                // objects, so those objects are changed after the call.
                List<OrderLines> orderLines = kitchenDisplayOrderTable.order_lines.Select(item =>
                {
                    item.orderTableId = kitchenDisplayOrderTable.id;
                    item.kitchenId = kitchenDisplayOrderTable.kitchenId;
                    return item;
                }).ToList();
                await AddOrderLineList(orderLines, trans);

                List<OrderAlert> orderAlerts = kitchenDisplayOrderTable.alert.Select(alert => new OrderAlert { alertId = kitchenDisplayOrderTable.id, name = alert }).ToList();
                // Alerts for this table are deleted first and then inserted, so the stored set
                // matches alert exactly.
                await UpdateOrderAlertList(new List<string> { kitchenDisplayOrderTable.id }, orderAlerts, trans);
            }
        }

        public async Task UpdateKitchenDisplayOrderrTable(KitchenDisplayOrderTable kitchenDisplayOrderTable, IDbTransaction trans)
        {
            // id and "group" are kept out of SET. The WHERE uses both id and kitchenId, matching
            // the composite key left by the migration.
            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(KitchenDisplayOrderTableLite), new List<string> { "id", "group" });
            var sql = "UPDATE KitchenDisplayOrderTables SET " + query + " WHERE id = @id AND kitchenId = @kitchenId";
            await _dbConnection.ExecuteAsync(sql, kitchenDisplayOrderTable, transaction: trans);
        }

        /// <summary>
        /// Deletes in dependency order: lines (and each line's alerts), then each table's own
        /// alerts, then the table rows. Dapper runs the final delete once per pair.
        /// </summary>
        public async Task DeleteKitchenDisplayOrderTableByIds(List<OrderLinesQuery> orderTableIds, IDbTransaction trans = null)
        {
            await DeleteOrderLineByOrderTableId(orderTableIds, trans);
            await DeleteOrderAlertByAlertIds(orderTableIds.Select(item => item.orderTableId).ToList(), trans);
            var sql = @"DELETE FROM KitchenDisplayOrderTables WHERE id = @id AND kitchenId = @kitchenId";
            await _dbConnection.ExecuteAsync(sql, orderTableIds.Select(item => new { id = item.orderTableId, kitchenId = item.kitchenId }).ToList(), transaction: trans);
        }

        public async Task DeleteKitchenDisplayOrderTableByKitchenId(string kitchenId, IDbTransaction trans = null)
        {
            // Loads the tables, with their lines and alerts, only to collect their ids. This read
            // does not take trans.
            List<KitchenDisplayOrderTable> kitchenDisplayOrderTables = await GetKitchenDisplayOrderTables(kitchenId);
            List<OrderLinesQuery> orderTableIds = kitchenDisplayOrderTables.Select(item => new OrderLinesQuery { orderTableId = item.id, kitchenId = kitchenId }).ToList();
            await DeleteKitchenDisplayOrderTableByIds(orderTableIds, trans);
        }
        #endregion

        #region OrderLines
        public async Task CreateOrderLines()
        {
            // kitchenId is not declared here, but GetOrderLines filters on it, so it must be added
            // with AddColumnOrderLines before order lines are read.
            var create = @"CREATE TABLE IF NOT EXISTS OrderLines (
                                        [orderLineId] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [id] nvarchar (128) NOT NULL,
                                        [orderTableId] nvarchar (128) NOT NULL,
                                        [title] nvarchar NOT NULL,
                                        [price] float NOT NULL,
                                        [unit] float NOT NULL,
                                        [uom] nvarchar,
                                        [note] nvarchar,
                                        [topping] nvarchar,
                                        [image] nvarchar);";
            await _dbConnection.ExecuteAsync(create);
        }

        public Task AddColumnOrderLines(string columnName, string type)
            => SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "OrderLines", columnName, type);

        /// <summary>
        /// Fills kitchenId on existing order lines from their order table. Each line is rewritten
        /// through UpdateOrderLine one at a time without a transaction. If two order tables share
        /// an id, the one processed last decides the kitchenId.
        /// </summary>
        public async Task MigrationOrderLinesTable()
        {
            var kitchenDisplayOrderTables = await _dbConnection.QueryAsync<KitchenDisplayOrderTable>("SELECT * FROM KitchenDisplayOrderTables");
            for (int i = 0; i < kitchenDisplayOrderTables.Count(); i++)
            {
                KitchenDisplayOrderTable kitchenDisplayOrderTable = kitchenDisplayOrderTables.ToList()[i];
                string kitchenId = kitchenDisplayOrderTable.kitchenId;
                string tableId = kitchenDisplayOrderTable.id;
                var orderLines = await _dbConnection.QueryAsync<OrderLines>("SELECT * FROM OrderLines WHERE orderTableId = @orderTableId", new { orderTableId = tableId });
                for (int j = 0; j < orderLines.Count(); j++)
                {
                    OrderLines orderLine = orderLines.ToList()[j];
                    orderLine.kitchenId = kitchenId;
                    await UpdateOrderLine(orderLine);
                }
            }
        }

        public async Task<List<OrderLines>> GetOrderLines(List<OrderLinesQuery> queries)
        {
            // Null ids become "" so every element Dapper expands into the IN list is a string.
            List<string> orderTableIds = queries.Select(item => item.orderTableId ?? string.Empty).ToList();
            List<string> kitchenIds = queries.Select(item => item.kitchenId ?? string.Empty).ToList();
            var orderLines = await _dbConnection.QueryAsync<OrderLines>("SELECT * FROM OrderLines WHERE orderTableId IN @orderTableIds and kitchenId In @kitchenIds", new { orderTableIds, kitchenIds });

            // One alert query per line, keyed on orderLineId.
            for (int i = 0; i < orderLines.Count(); i++)
            {
                OrderLines orderLine = orderLines.ToList()[i];
                List<OrderAlert> orderAlerts = await GetOrderAlerts(orderLine.orderLineId);
                orderLine.alert = orderAlerts.Select(alert => alert.name).ToList();
            }

            return orderLines.ToList();
        }

        /// <summary>
        /// Inserts the lines, then replaces each line's alerts keyed on orderLineId. Each line's
        /// alert list must be non-null.
        /// </summary>
        public async Task AddOrderLineList(List<OrderLines> orderLines, IDbTransaction trans)
        {
            // The "IGNORE" option is passed to the insert builder for the OrderLinesLite columns.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "OrderLines", typeof(OrderLinesLite), ignoreValues: "IGNORE");

            await _dbConnection.ExecuteAsync(sql, orderLines, transaction: trans);

            for (int i = 0; i < orderLines.Count; i++)
            {
                OrderLines orderLine = orderLines[i];
                List<OrderAlert> orderAlerts = orderLine.alert.Select(alert => new OrderAlert { alertId = orderLine.orderLineId, name = alert }).ToList();
                await UpdateOrderAlertList(new List<string> { orderLine.orderLineId }, orderAlerts, trans);
            }
        }

        public async Task UpdateOrderLine(OrderLines orderLine, IDbTransaction trans = null)
        {
            // orderLineId is kept out of SET and matched in WHERE, so every other Lite column is
            // overwritten from the object.
            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(OrderLinesLite), new List<string> { "orderLineId" });
            var sql = "UPDATE OrderLines SET " + query + " WHERE orderLineId = @orderLineId";
            await _dbConnection.ExecuteAsync(sql, orderLine, transaction: trans);
        }

        public async Task DeleteOrderLineByOrderLineIds(List<string> orderLineIds, IDbTransaction trans)
        {
            // Dapper runs the delete once per id, and the lines' alerts are removed right after.
            var sql = @"DELETE FROM OrderLines WHERE orderLineId = @id";
            await _dbConnection.ExecuteAsync(sql, orderLineIds.Select(id => new { id }).ToList(), transaction: trans);
            await DeleteOrderAlertByAlertIds(orderLineIds, trans);
        }

        public async Task DeleteOrderLineByOrderTableId(List<OrderLinesQuery> orderTableIds, IDbTransaction trans)
        {
            // Loads the lines first only to learn their ids, because the alerts are keyed by line
            // id rather than by order table.
            List<OrderLines> orderLines = await GetOrderLines(orderTableIds);
            List<string> orderLinesIds = orderLines.Select(orderLine => orderLine.orderLineId).ToList();
            await DeleteOrderLineByOrderLineIds(orderLinesIds, trans);
            return;
        }
        #endregion

        #region OrderAlert

        public async Task CreateOrderAlert()
        {
            // alertId is the owner's id, either an order table id or an order line id. Replace and
            // delete operations work by alertId, not by id.
            var create = @"CREATE TABLE IF NOT EXISTS OrderAlerts (
                                        [id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [alertId] nvarchar (128) NOT NULL,
                                        [name] nvarchar NOT NULL);";
            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<OrderAlert>> GetOrderAlerts(string alertId)
        {
            // Alerts for one owner, in the order SQLite yields them.
            var orderAlerts = await _dbConnection.QueryAsync<OrderAlert>("SELECT * FROM OrderAlerts WHERE alertId = @alertId", new { alertId });
            return orderAlerts.ToList();
        }

        /// <summary>
        /// Replace semantics: all alerts of the given owner ids are deleted, then orderAlerts is
        /// inserted. An empty list leaves the owners with no alerts.
        /// </summary>
        public async Task UpdateOrderAlertList(List<string> ids, List<OrderAlert> orderAlerts, IDbTransaction trans)
        {
            await DeleteOrderAlertByAlertIds(ids, trans);

            if (orderAlerts?.Count == 0) return;
            // The "IGNORE" option is passed to the insert builder for the OrderAlert columns.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "OrderAlerts", typeof(OrderAlert), ignoreValues: "IGNORE");
            await _dbConnection.ExecuteAsync(sql, orderAlerts, transaction: trans);
        }

        public async Task DeleteOrderAlertByAlertIds(List<string> ids, IDbTransaction trans)
        {
            var sql = @"DELETE FROM OrderAlerts WHERE alertId = @alertId";
            // One delete per owner id. An empty id list runs nothing.
            await _dbConnection.ExecuteAsync(sql, ids.Select(alertId => new { alertId }).ToList(), transaction: trans);
        }
        #endregion

        #region TemplatePauseSale

        public async Task CreateTemplatePauseSale()
        {
            // Holds the whole template as one serialized text value per row.
            var create = @"CREATE TABLE IF NOT EXISTS TemplatePauseSales (
                                        [id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [value] nvarchar NOT NULL);";

            await _dbConnection.ExecuteAsync(create);
        }

        /// <summary>
        /// Each call inserts a new row with a fresh Guid id, so repeated calls add rows rather than
        /// replacing one.
        /// </summary>
        public async Task AddTemplatePauseSale(TemplatePauseSale templatePauseSale, IDbTransaction trans)
        {
            var sql = @"INSERT INTO TemplatePauseSales (id, value) VALUES (@id, @value)";
            // Serialized with Helper.Utility.Instance.SerializeObject; GetTemplatePauseSale reads
            // it back with Newtonsoft's DeserializeObject, so the two must stay compatible.
            var str = Helper.Utility.Instance.SerializeObject(templatePauseSale);
            await _dbConnection.ExecuteAsync(sql, new { id = Guid.NewGuid().ToString(), value = str, trans = trans });
        }

        /// <summary>
        /// With no stored row, a default template is created, stored and returned, so this never
        /// returns null from an empty table. With rows present, the first one SQLite yields is
        /// deserialized.
        /// </summary>
        public async Task<TemplatePauseSale> GetTemplatePauseSale(IDbTransaction trans = null)
        {
            var res = await _dbConnection.QueryFirstOrDefaultAsync<TemplatePauseSaleLite>("SELECT * FROM TemplatePauseSales");
            if (res == null)
            {
                var newTemplatePauseSale = new TemplatePauseSale();
                await AddTemplatePauseSale(newTemplatePauseSale, trans);
                return newTemplatePauseSale;
            }
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TemplatePauseSale>(res.value);
        }

        public async Task DeleteTemplatePauseSale(IDbTransaction trans)
        {
            var sql = "DELETE FROM TemplatePauseSales";
            // Clears all stored templates. The next GetTemplatePauseSale stores a fresh default.
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }

        #endregion

        #region BannerSetting

        public async Task CreateBannerTable()
        {
            // Every path column is NOT NULL, so a BannerSetting must carry non-null strings for
            // all four paths before it is inserted or updated.
            var create = @"CREATE TABLE IF NOT EXISTS BannerSettings (
                                        [_id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [isEnableCustomDashboardBg] bit NOT NULL,
                                        [CustomDashboardBgPath] nvarchar NOT NULL,
                                        [isEnableCustomKioskBg] bit NOT NULL,
                                        [CustomKioskBgPath] nvarchar NOT NULL,
                                        [isEnableCustomKioskBanner] bit NOT NULL,
                                        [CustomKioskBannerPath] nvarchar NOT NULL,
                                        [isEnableVideoKioskBg] bit NOT NULL,
                                        [VideoKioskBgPath] nvarchar NOT NULL);";
            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<BannerSetting>> GetBannerList()
        {
            // Returns all banner rows in no set order.
            var result = await _dbConnection.QueryAsync<BannerSetting>("SELECT * FROM BannerSettings");
            return result.ToList();
        }

        public async Task AddBanner(BannerSetting setting, IDbTransaction trans = null)
        {
            // No exclusion list, so _id is written from the object.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "BannerSettings", typeof(BannerSetting));
            await _dbConnection.ExecuteAsync(sql, setting, transaction: trans);
        }

        public async Task UpdateBanner(BannerSetting setting, IDbTransaction trans)
        {
            // _id is kept out of SET and used in WHERE.
            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(BannerSetting), new List<string> { "_id" });
            var sql = "UPDATE BannerSettings SET " + query + " WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, setting, transaction: trans);
        }

        public async Task DeleteBanner(string _id, IDbTransaction trans)
        {
            // Deleting an unknown _id affects no rows.
            var sql = "DELETE FROM BannerSettings WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, new { _id }, transaction: trans);
        }

        #endregion

        #region CCTVSetting

        public async Task CreateCCTVTable()
        {
            // mode and showLiveCamera have defaults so rows from before those columns existed read
            // 'IPCam' and 0.
            var create = @"CREATE TABLE IF NOT EXISTS CCTVSettings (
                                        [_id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [isEnable] bit NOT NULL,
                                        [name] nvarchar NOT NULL,
                                        [username] nvarchar,
                                        [password] nvarchar,
                                        [address] nvarchar NOT NULL,
                                        [fileType] nvarchar NOT NULL,
                                        [outputPath] nvarchar NOT NULL,
                                        [recordType] nvarchar NOT NULL,
                                        [quality] int NOT NULL,
                                        [mode] nvarchar DEFAULT 'IPCam',
                                        [showLiveCamera] bit DEFAULT 0);";
            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<CCTVSetting>> GetCCTVList()
        {
            // Returns all camera settings in no set order.
            var result = await _dbConnection.QueryAsync<CCTVSetting>("SELECT * FROM CCTVSettings");
            return result.ToList();
        }

        public async Task AddCCTV(CCTVSetting setting, IDbTransaction trans = null)
        {
            // No exclusion list, so _id comes from the object and a duplicate fails the primary
            // key.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "CCTVSettings", typeof(CCTVSetting));
            await _dbConnection.ExecuteAsync(sql, setting, transaction: trans);
        }

        public async Task UpdateCCTV(CCTVSetting setting, IDbTransaction trans)
        {
            // _id is kept out of SET and used in WHERE.
            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(CCTVSetting), new List<string> { "_id" });
            var sql = "UPDATE CCTVSettings SET " + query + " WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, setting, transaction: trans);
        }

        public async Task DeleteCCTV(string _id, IDbTransaction trans)
        {
            // Deleting an unknown _id affects no rows.
            var sql = "DELETE FROM CCTVSettings WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, new { _id }, transaction: trans);
        }


        #endregion

        #region ProductGroup

        public async Task CreateProductGroupTable()
        {
            // name and color are NOT NULL, so a group without either cannot be stored.
            var create = @"CREATE TABLE IF NOT EXISTS ProductGroups (
                                        [_id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [name] nvarchar NOT NULL,
                                        [color] nvarchar (128) NOT NULL);";

            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<ProductGroup>> GetProductGroups()
        {
            var sql = @"SELECT * FROM ProductGroups";
            // Returns all groups in no set order.
            var result = await _dbConnection.QueryAsync<ProductGroup>(sql);

            return result.ToList();
        }

        public async Task AddProductGroup(ProductGroup group, IDbTransaction trans)
        {
            // A plain insert, so an existing _id makes it throw a constraint error.
            var sql = @"INSERT INTO ProductGroups (_id, name, color) VALUES (@_id, @name, @color)";
            await _dbConnection.ExecuteAsync(sql, group, transaction: trans);
        }

        public async Task AddProductGroupList(List<ProductGroup> groups, IDbTransaction trans)
        {
            // No column list is given, so the values must follow the table's column order (_id,
            // name, color). A table with extra columns would reject the three values. REPLACE
            // overwrites a row with the same _id.
            var sql = @"INSERT or REPLACE INTO ProductGroups VALUES (@_id, @name, @color)";
            await _dbConnection.ExecuteAsync(sql, groups, transaction: trans);
        }

        public async Task UpdateProductGroup(ProductGroup group, IDbTransaction trans = null)
        {
            // Only name and color change; an unknown _id affects no rows.
            var sql = @"UPDATE ProductGroups SET name = @name, color = @color WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, group, transaction: trans);
        }

        public async Task DeleteProductGroupByID(string id, IDbTransaction trans)
        {
            var sql = "DELETE FROM ProductGroups WHERE _id = @id";
            // The parameter is named id while the column is _id; the statement maps one to the
            // other.
            await _dbConnection.ExecuteAsync(sql, new { id }, transaction: trans);
        }

        public async Task DeleteProductGroupAll(IDbTransaction trans)
        {
            // Removes every group in one statement.
            var sql = "DELETE FROM ProductGroups";
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }

        #endregion

        #region Notification

        public async Task CreateMQTTNotification()
        {
            // ver is NOT NULL in a freshly created table. MigrateMQTTNotificationRemoveVerNotNull
            // rebuilds it to allow NULL.
            var create = @"CREATE TABLE IF NOT EXISTS MQTTNotifications (
                                        [id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [ver] nvarchar NOT NULL,
                                        [command] nvarchar,
                                        [category] nvarchar,
                                        [subcategory] nvarchar,
                                        [title] nvarchar,
                                        [subtitle] nvarchar,
                                        [detail] nvarchar,
                                        [timestamp] nvarchar,
                                        [read] bit NOT NULL);";

            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<MQTTNotification>> GetMQTTNotificationList()
        {
            // Returns all notifications in no set order.
            var result = await _dbConnection.QueryAsync<MQTTNotification>("SELECT * FROM MQTTNotifications");
            return result.ToList();
        }

        public async Task AddMQTTNotificationList(List<MQTTNotification> notifications, IDbTransaction trans = null)
        {
            // Columns come from MQTTNotificationLite; no conflict option is passed, so an existing
            // id makes the insert throw.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "MQTTNotifications", typeof(MQTTNotificationLite));
            await _dbConnection.ExecuteAsync(sql, notifications, transaction: trans);
        }

        public async Task UpdateMQTTNotification(MQTTNotification notification, IDbTransaction trans)
        {
            // id is kept out of SET and used in WHERE.
            var query = Helper.Utility.Instance.GetValueKeysForUpdate(typeof(MQTTNotificationLite), new List<string> { "id" });
            var sql = "UPDATE MQTTNotifications SET " + query + " WHERE id = @id";
            await _dbConnection.ExecuteAsync(sql, notification, transaction: trans);
        }

        public async Task DeleteMQTTNotification(IDbTransaction trans)
        {
            // Removes every notification.
            var sql = "DELETE FROM MQTTNotifications";
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }

        #endregion

        #region PauseBuy

        public async Task CreatePauseBuy()
        {
            // A single text payload per row, looked up as the first row by GetPauseBuy.
            var create = @"CREATE TABLE IF NOT EXISTS PauseBuys (
                                        [id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [data] nvarchar NOT NULL);";

            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<PauseBuy> GetPauseBuy()
        {
            // Returns null when the table is empty.
            var result = await _dbConnection.QueryFirstOrDefaultAsync<PauseBuy>("SELECT * FROM PauseBuys");
            return result;
        }

        public async Task SetPauseBuy(PauseBuy pauseBuy, IDbTransaction trans = null)
        {
            // Passes "REPLACE" to the insert builder for the PauseBuy columns.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "PauseBuys", typeof(PauseBuy), ignoreValues: "REPLACE");
            await _dbConnection.ExecuteAsync(sql, pauseBuy, transaction: trans);
        }

        public async Task DeletePauseBuy(IDbTransaction trans)
        {
            var sql = "DELETE FROM PauseBuys";
            // Clears the stored pause so GetPauseBuy returns null.
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }

        #endregion

        #region TruckWeightingPause

        public async Task CreateTruckWeightingPause()
        {
            // id is AUTOINCREMENT and all data columns are NOT NULL.
            var create = @"CREATE TABLE IF NOT EXISTS TruckWeightingPauses (
                                        [id] INTEGER PRIMARY KEY AUTOINCREMENT,
                                        [productId] nvarchar NOT NULL,
                                        [productName] nvarchar NOT NULL,
                                        [driverName] nvarchar NOT NULL,
                                        [vehicleRegisteredNumber] nvarchar NOT NULL,
                                        [weightIn] float NOT NULL,
                                        [weightOut] float NOT NULL,
                                        [weightInAt] nvarchar NOT NULL,
                                        [weightOutAt] nvarchar NOT NULL,
                                        [weightDeduct] float NOT NULL,
                                        [weightDeductType] nvarchar NOT NULL,
                                        [weightNet] float NOT NULL);";

            await _dbConnection.ExecuteAsync(create);
        }

        public async Task<List<TruckWeightingPause>> GetTruckWeightingPause()
        {
            // Returns all paused weighings in no set order.
            var result = await _dbConnection.QueryAsync<TruckWeightingPause>("SELECT * FROM TruckWeightingPauses");
            return result.ToList();
        }

        /// <summary>
        /// Passes "REPLACE" to the insert builder. Any exception is caught and discarded, so the
        /// caller cannot tell whether the row was written.
        /// </summary>
        public async Task SetTruckWeightingPause(TruckWeightingPause truckWeightingPause, IDbTransaction trans = null)
        {
            try
            {
                var sql = Helper.Utility.Instance.GetInsertSql(tableName: "TruckWeightingPauses", typeof(TruckWeightingPause), ignoreValues: "REPLACE");

                int rows = await _dbConnection.ExecuteAsync(sql, truckWeightingPause, transaction: trans);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Any exception is caught and discarded. An id that does not exist affects no rows.
        /// </summary>
        public async Task DeleteTruckWeightingPause(int id, IDbTransaction trans = null)
        {
            try
            {
                var sql = "DELETE FROM TruckWeightingPauses WHERE id = @id";
                await _dbConnection.ExecuteAsync(sql, new { id }, transaction: trans);
            }
            catch (Exception ex)
            {

            }
        }
        #endregion

        #region OrderSticker
        public async Task CreateOrderStickerSettingTable()
        {
            // The newer printer columns have defaults (printer mode, port 9100, label size 50 × 30
            // mm), so older rows read those values instead of NULL.
            string create = @"CREATE TABLE IF NOT EXISTS OrderSticker (
                                        [id] nvarchar (128) NOT NULL PRIMARY KEY,
                                        [fontSize] int NOT NULL,
                                        [barcodeHeight] int NOT NULL,
                                        [barcodeThickness] int NOT NULL,
                                        [isShowPreview] bit NOT NULL,
                                        [isAutoPrint] bit NOT NULL,
                                        [profileNumber] int,
                                        [isAutoClose] bit NOT NULL,
                                        [isPrintCenter] bit NOT NULL,
                                        [printableCategories] nvarchar NOT NULL,
                                        [printerMode] nvarchar DEFAULT 'Chrome',
                                        [ipAddress] nvarchar,
                                        [port] int DEFAULT 9100,
                                        [usbPrinterName] nvarchar,
                                        [labelWidthMM] int DEFAULT 50,
                                        [labelHeightMM] int DEFAULT 30);";
            await _dbConnection.ExecuteAsync(create);
        }

        public Task AddColumnOrderStickerSetting(string columnName, string type)
            => SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "OrderSticker", columnName, type);


        public async Task<OrderStickerSetting> GetOrderStickerSetting()
        {
            // Returns null when no setting row exists.
            var result = await _dbConnection.QueryFirstOrDefaultAsync<OrderStickerSetting>("SELECT * FROM OrderSticker");
            return result;
        }

        public async Task SetOrderStickerSetting(OrderStickerSetting orderStickerSetting, IDbTransaction trans = null)
        {
            // Passes "REPLACE" to the insert builder for the OrderStickerSetting columns.
            var sql = Helper.Utility.Instance.GetInsertSql(tableName: "OrderSticker", typeof(OrderStickerSetting), ignoreValues: "REPLACE");
            await _dbConnection.ExecuteAsync(sql, orderStickerSetting, transaction: trans);
            // Runs only after the write has returned, so the cached setting is not changed when
            // the write throws. It is set even if the caller's transaction is later rolled back.
            Helper.Utility.Instance.OrderStickerSetting = orderStickerSetting;
        }

        public async Task DeleteOrderStickeretting(IDbTransaction trans)
        {
            // Clears the stored setting but leaves Helper.Utility.Instance.OrderStickerSetting as
            // it was.
            var sql = "DELETE FROM OrderSticker";
            await _dbConnection.ExecuteAsync(sql, new { }, trans);
        }
        #endregion

        /// <summary>
        /// Defaults to the SolveNorettings table when no table name is given.
        /// </summary>
        public Task RepairColumns<T>(string tableName = "SolveNorettings")
            => SQLiteSchemaRepair.RepairColumns<T>(_dbConnection, tableName);
    }
}
