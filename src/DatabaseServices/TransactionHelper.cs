/*
 * Keeps one open SQLite connection for the whole process and uses it to store, read, filter and
 * delete offline sale records in the TransactionOfflines table. Callers reach it only through
 * Instance, whose first use runs the constructor and opens the database named in settings;
 * ReOpenDB later swaps the connection to another file. Writes flatten a TransactionData into a
 * TransactionOffline row, turning nested objects and lists into serialized strings, and reads
 * rebuild the nested data from those strings. Schema upkeep goes through SQLiteSchemaRepair:
 * CreateTable makes the base table, and AddColumnTable or RepairColumns add columns to an existing
 * one. Transactions from GetDBTransaction are begun on whatever connection is current at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using Dapper;
using Dapper.Contrib.Extensions;
using solbeto.Model;
using solbeto.Helper;
using System.Threading.Tasks;
using solbeto.Model.Enum;
using System.Windows.Forms;
using System.Data;

namespace solbeto.DatabaseServices
{
    /// <summary>
    /// Sealed with a private constructor, so the only instance is the one that lazy builds.
    /// </summary>
    public sealed class TransactionHelper
    {
        // Thread-safe singleton property
        public static TransactionHelper Instance { get { return lazy.Value; } }
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safety mode runs the factory once even when
        /// several threads read Instance at the same time.
        /// </summary>
        static readonly Lazy<TransactionHelper> lazy = new Lazy<TransactionHelper>(() => new TransactionHelper());

        /// <summary>
        /// Shared by every method here. ReOpenDB replaces it, and SQLiteSchemaRepair closes and
        /// reopens it after a successful ALTER TABLE.
        /// </summary>
        private SQLiteConnection _dbConnection;

        private TransactionHelper()
        {
            // The file sits under LocalApplicationData\OBLAREX\<DBName>.db. BusyTimeout=5000
            // makes a locked database wait up to 5 seconds before failing. ReOpenDB builds the
            // same string and must be kept in step with this one.
            string connStr = $"Data Source={Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\\OBLAREX\\{Helper.Utility.Instance.SolveNorettings.DBName}.db;" +
                "foreign keys=True;" +
                "journal mode=Wal;" +
                "synchronous=Normal;" +
                "cache size=10000;" +
                "pooling=True;" +
                "BusyTimeout=5000";

            // Opened straight away, so a missing folder or a locked or unreadable file shows up as
            // an exception on the first read of Instance.
            _dbConnection = new SQLiteConnection(connStr);
            _dbConnection.Open();
        }

        /// <summary>
        /// Closes the current connection and opens a new one with the same options on another file;
        /// for example dbname "shopA" opens LocalApplicationData\OBLAREX\shopA.db. Any transaction
        /// begun before this call belongs to the closed connection.
        /// </summary>
        public void ReOpenDB(string dbname)
        {
            _dbConnection.Close();
            string connStr = $"Data Source={Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)}\\OBLAREX\\{dbname}.db;" +
                "foreign keys=True;" +
                "journal mode=Wal;" +
                "synchronous=Normal;" +
                "cache size=10000;" +
                "pooling=True;" +
                "BusyTimeout=5000";

            _dbConnection = new SQLiteConnection(connStr);
            _dbConnection.Open();
        }

        /// <summary>
        /// Begins on the current shared connection; pass the result to AddTransactionOfflineList or
        /// the delete methods so that their statements join it.
        /// </summary>
        public IDbTransaction GetDBTransaction()
        {
            return _dbConnection.BeginTransaction();
        }

        /// <summary>
        /// Counts every row in the table, whatever its isSync value.
        /// </summary>
        public int Count()
        {
            const string sql = "SELECT COUNT(*) FROM TransactionOfflines";
            return _dbConnection.ExecuteScalar<int>(sql);
        }

        /// <summary>
        /// IF NOT EXISTS leaves an existing table as it is, so running this again never changes the
        /// columns of a table created earlier. transaction_id is the primary key, so inserting a
        /// second row with the same id fails.
        /// </summary>
        public async Task CreateTable()
        {
            // Only these columns are created here. TransactionOffline properties such as
            // installment_status or vat_layout are not in this list;
            // RepairColumns<TransactionOffline> can add any that are missing.
            const string sql = @"CREATE TABLE IF NOT EXISTS TransactionOfflines ([transaction_id] nvarchar (128) NOT NULL PRIMARY KEY, [code] nvarchar, [codeTmp] nvarchar, [_id] nvarchar, [discount] float NOT NULL, [discount_by_points] float NOT NULL, [discount_by_promotion] float NOT NULL, [discount_by_bill] float NOT NULL, [point_status] bit NOT NULL, [tax_percent] float NOT NULL, [total_weight] float NOT NULL, [sub_total] float NOT NULL, [sub_total_exclude_vat] float NOT NULL, [grand_total] float NOT NULL, [paid] float NOT NULL, [change] float NOT NULL, [order_list] nvarchar, [promotions] nvarchar, [staff] nvarchar, [buyer] nvarchar, [staff_detail] nvarchar, [cash_register] nvarchar, [buyer_detail] nvarchar, [timestamp] nvarchar, [status] nvarchar, [comment] nvarchar, [tax_invoice] bit NOT NULL, [register_vat] bit NOT NULL, [segment_type] int NOT NULL, [segment_detail_type] nvarchar, [segment_detail_type_list] nvarchar, [log] nvarchar, [sumvat] bit NOT NULL, [return_date] nvarchar, [ceiling_status] bit NOT NULL, [order_price_rounding_rule] int NOT NULL, [order_price_rounding_rule_value] float NOT NULL, [rounding_rule] int NOT NULL, [rounding_rule_value] float NOT NULL, [rounding_amount] float NOT NULL, [number_of_order_list] float NOT NULL, [shipping_information] nvarchar, [reference_quotation] nvarchar, [reference_credit_delivery] nvarchar, [version] nvarchar, [platform] nvarchar, [service_charge_percent] float NOT NULL, [service_charge_total] float NOT NULL, [before_service_charge] float NOT NULL, [sales_channel] nvarchar, [shopping_cart] nvarchar, [currency] nvarchar, [multi_channel_payment] bit NOT NULL, [client_uuid] nvarchar, [product_tax_inclusive] bit NOT NULL, [enable_avoid_vat] bit NOT NULL, [setting_shop_tax_inclusive] bit NOT NULL, [is_have_sku_product] bit NOT NULL, [isSync] bit NOT NULL)";
            await _dbConnection.ExecuteAsync(sql);
        }

        /// <summary>
        /// Builds ALTER TABLE TransactionOfflines ADD COLUMN [columnName] type, with the type text
        /// used as given; for example ("vat_layout", "nvarchar") adds [vat_layout] nvarchar. It
        /// does nothing when the column already exists, and it logs failures as warnings instead of
        /// throwing.
        /// </summary>
        public Task AddColumnTable(string columnName, string type)
        {
            return SQLiteSchemaRepair.AddColumnIfNotExists(_dbConnection, "TransactionOfflines", columnName, type);
        }

        /// <summary>
        /// Dapper.Contrib's Get looks the row up by its key; null is returned when no row has that
        /// id, and otherwise the row is converted back to TransactionData.
        /// </summary>
        public TransactionData GetTransactionOfflineByID(string transaction_id)
        {
            var result = _dbConnection.Get<TransactionOffline>(transaction_id);
            if (result == null)
            {
                return null;
            }
            return ConvertTransactionOfflineToHistory(result);
        }

        /// <summary>
        /// Loads the whole table into memory and converts each row; there is no filter and no
        /// ordering.
        /// </summary>
        public List<TransactionData> GetTransactionOfflineAll(bool isConvert = true)
        {
            var result = _dbConnection.GetAll<TransactionOffline>().ToList();
            return result.Select(transaction => ConvertTransactionOfflineToHistory(transaction)).ToList();
        }

        /// <summary>
        /// Maps the day count to a filter: 1 gives Daily, 7 gives Weekly, 30 gives Monthly, and
        /// every other value, including 0 and 365, gives Yearly. All rows are loaded, and the
        /// filtering and sorting happen in memory.
        /// </summary>
        public List<TransactionData> GetTransactionOfflineAllByFilter(int SelectedFilterTransaction)
        {
            DateTime now = DateTime.Now;
            TransactionFilter transactionFilter = TransactionFilter.Daily;
            switch (SelectedFilterTransaction)
            {
                case 1:
                    transactionFilter = TransactionFilter.Daily;
                    break;
                case 7:
                    transactionFilter = TransactionFilter.Weekly;
                    break;
                case 30:
                    transactionFilter = TransactionFilter.Monthly;
                    break;
                default:
                    transactionFilter = TransactionFilter.Yearly;
                    break;
            }
            var result = _dbConnection.GetAll<TransactionOffline>();
            result = result.Where(transaction =>
            {
                // DateTime.Parse uses the current culture and throws a FormatException on a
                // timestamp it can't read, which stops the whole query.
                DateTime date = DateTime.Parse(transaction.timestamp);
                // The age is a fractional number of days; for example, a sale 2.5 days ago gives
                // 2.5.
                var dayLost = (now - date).TotalDays;
                // The cutoff is the integer value of the chosen TransactionFilter member, and the
                // test is inclusive. A 2.5-day-old sale is kept whenever that value is 3 or more.
                return dayLost <= (int)transactionFilter;
            }).OrderByDescending((transaction) => transaction.timestamp);
            return result.Select(transaction => ConvertTransactionOfflineToHistory(transaction)).ToList();
        }

        /// <summary>
        /// A single record goes through the list insert, so the single and batch paths share one
        /// INSERT statement. When trans is null the insert runs without an explicit transaction.
        /// </summary>
        public void AddTransactionOffline(TransactionData transaction, IDbTransaction trans = null)
        {
            var transactionOffline = ConvertTransactionHistoryToOffline(transaction);
            AddTransactionOfflineList(new List<TransactionOffline>() { transactionOffline }, trans);
        }

        /// <summary>
        /// The table name is nameof(TransactionOffline) plus "s", giving TransactionOfflines. The
        /// column list comes from Utility.GetInsertSql for TransactionOfflineSQLite, not for
        /// TransactionOffline. Passing a list to Dapper's Execute runs the statement once per
        /// element.
        /// </summary>
        public void AddTransactionOfflineList(List<TransactionOffline> transactions, IDbTransaction trans)
        {
            string sql = Utility.Instance.GetInsertSql(nameof(TransactionOffline) + "s", typeof(TransactionOfflineSQLite));
            
            // trans must come from the current _dbConnection for these inserts to join it.
            _dbConnection.Execute(sql, transactions, trans);
        }

        public bool DeleteTransactionOfflineById(string id, IDbTransaction trans)
        {
            // The lookup runs without trans, so inside an open transaction it reads through the
            // connection outside that transaction.
            var transaction = _dbConnection.Get<TransactionOffline>(id);
            var result = _dbConnection.Delete<TransactionOffline>(transaction, trans);
            return result;
        }

        public bool DeleteTransactionOfflineByIds(List<string> ids, IDbTransaction trans)
        {
            // Dapper expands @ids into one parameter per list item; for example, two ids become IN
            // (@ids1, @ids2).
            const string sql = @"SELECT * FROM TransactionOfflines WHERE transaction_id IN @ids";
            var transaction = _dbConnection.Query<TransactionOffline>(sql, new { ids = ids }).ToList();
            // Dapper.Contrib deletes each fetched row by its key inside trans.
            var result = _dbConnection.Delete<List<TransactionOffline>>(transaction, trans);
            return result;
        }

        /// <summary>
        /// Scalar fields are copied as they are. Each nested object or list is stored as a string
        /// through Utility.SerializeObject, and ConvertTransactionOfflineToHistory reverses this.
        /// Note that staff is copied directly while staff_detail is serialized.
        /// </summary>
        public TransactionOffline ConvertTransactionHistoryToOffline(TransactionData transaction)
        {
            return new TransactionOffline
            {
                transaction_id = transaction.transaction_id,
                code = transaction.code,
                codeTmp = transaction.codeTmp,
                _id = transaction._id,

                discount = transaction.discount,
                discount_by_points = transaction.discount_by_points,
                discount_by_promotion = transaction.discount_by_promotion,
                discount_by_bill = transaction.discount_by_bill,
                point_status = transaction.point_status,
                tax_percent = transaction.tax_percent,
                total_weight = transaction.total_weight,
                sub_total = transaction.sub_total,
                sub_total_exclude_vat = transaction.sub_total_exclude_vat,
                grand_total = transaction.grand_total,
                paid = transaction.paid,
                change = transaction.change,
                order_list = Utility.Instance.SerializeObject(transaction.order_list),
                promotions = Utility.Instance.SerializeObject(transaction.promotions),
                staff = transaction.staff,
                buyer = Utility.Instance.SerializeObject(transaction.buyer),
                staff_detail = Utility.Instance.SerializeObject(transaction.staff_detail),
                cash_register = Utility.Instance.SerializeObject(transaction.cash_register),
                buyer_detail = Utility.Instance.SerializeObject(transaction.buyer_detail),
                timestamp = transaction.timestamp,
                status = transaction.status,
                comment = transaction.comment,
                
                tax_invoice = transaction.tax_invoice,
                register_vat = transaction.register_vat, 
                segment_type = transaction.segment_type,
                segment_detail_type = Utility.Instance.SerializeObject(transaction.segment_detail_type),
                segment_detail_type_list = Utility.Instance.SerializeObject(transaction.segment_detail_type_list),
                
                log = transaction.log,
                sumvat = transaction.sumvat,
                return_date = transaction.return_date,
                ceiling_status = transaction.ceiling_status,

                order_price_rounding_rule = transaction.order_price_rounding_rule,
                order_price_rounding_rule_value = transaction.order_price_rounding_rule_value,
                rounding_rule = transaction.rounding_rule,
                rounding_rule_value = transaction.rounding_rule_value,
                order_discount_rounding_rule = transaction.order_discount_rounding_rule,
                order_discount_rounding_rule_value = transaction.order_discount_rounding_rule_value,
                discount_rounding_rule = transaction.discount_rounding_rule,
                discount_rounding_rule_value = transaction.discount_rounding_rule_value,
                rounding_amount = transaction.rounding_amount,
                number_of_order_list = transaction.number_of_order_list,
                
                shipping_information = Utility.Instance.SerializeObject(transaction.shipping_information),
                installment_status = transaction.installment_status,
                installment_balance = transaction.installment_balance,
                reference_quotation = Utility.Instance.SerializeObject(transaction.reference_quotation),
                reference_credit_delivery = Utility.Instance.SerializeObject(transaction.reference_credit_delivery),
                
                version = transaction.version,
                platform = transaction.platform,
                service_charge_percent = transaction.service_charge_percent,
                service_charge_total = transaction.service_charge_total,
                before_service_charge = transaction.before_service_charge,
                foreign_exchange = Utility.Instance.SerializeObject(transaction.foreign_exchange),
                sales_channel = transaction.sales_channel,
                shopping_cart = Utility.Instance.SerializeObject(transaction.shopping_cart),
                product_tax_inclusive = transaction.product_tax_inclusive,
                vat_layout = transaction.vat_layout,
                enable_avoid_vat = transaction.enable_avoid_vat,
                setting_shop_tax_inclusive = transaction.setting_shop_tax_inclusive,
                is_have_sku_product = transaction.is_have_sku_product,
                currency = Utility.Instance.SerializeObject(transaction.currency),
                multi_channel_payment = transaction.multi_channel_payment,
                client_uuid = transaction.client_uuid,
                isSync = transaction.isSync,
                
                actual_staff_detail = Utility.Instance.SerializeObject(transaction.actual_staff_detail),
                start_timestamp = transaction.start_timestamp,
                table_name = transaction.table_name,
                member_type_on_transaction = transaction.member_type_on_transaction,
                version_code = transaction.version_code,
                total_vat = transaction.total_vat,
                rounding_amount_exclude_vat = transaction.rounding_amount_exclude_vat,
                merchant_fee = Utility.Instance.SerializeObject(transaction.merchant_fee),
                merchant_fee_total = transaction.merchant_fee_total,
                merchant_fee_total_exclude_vat = transaction.merchant_fee_total_exclude_vat,
            };
        }

        /// <summary>
        /// Rebuilds a TransactionData from a stored row. Scalar fields are copied in the
        /// initializer, and the serialized columns are decoded afterwards with the Utility
        /// deserializers.
        /// </summary>
        public TransactionData ConvertTransactionOfflineToHistory(TransactionOffline transaction)
        {
            var newTransaction = new TransactionData()
            {
                transaction_id = transaction.transaction_id,
                code = transaction.code,
                codeTmp = transaction.codeTmp,
                _id = transaction._id,

                discount = transaction.discount,
                discount_by_points = transaction.discount_by_points,
                discount_by_promotion = transaction.discount_by_promotion,
                discount_by_bill = transaction.discount_by_bill,
                point_status = transaction.point_status,
                tax_percent = transaction.tax_percent,
                total_weight = transaction.total_weight,
                sub_total = transaction.sub_total,
                sub_total_exclude_vat = transaction.sub_total_exclude_vat,
                grand_total = transaction.grand_total,
                paid = transaction.paid,
                change = transaction.change,
                timestamp = transaction.timestamp,
                status = transaction.status,
                comment = transaction.comment,
                staff = transaction.staff,
                tax_invoice = transaction.tax_invoice,
                register_vat = transaction.register_vat,
                segment_type = transaction.segment_type,
                log = transaction.log,
                sumvat = transaction.sumvat,
                return_date = transaction.return_date,
                ceiling_status = transaction.ceiling_status,
                order_price_rounding_rule = transaction.order_price_rounding_rule,
                order_price_rounding_rule_value = transaction.order_price_rounding_rule_value,
                rounding_rule = transaction.rounding_rule,
                rounding_rule_value = transaction.rounding_rule_value,
                order_discount_rounding_rule = transaction.order_discount_rounding_rule,
                order_discount_rounding_rule_value = transaction.order_discount_rounding_rule_value,
                discount_rounding_rule = transaction.discount_rounding_rule,
                discount_rounding_rule_value = transaction.discount_rounding_rule_value,
                rounding_amount = transaction.rounding_amount,
                number_of_order_list = transaction.number_of_order_list,
                installment_status = transaction.installment_status,
                installment_balance = transaction.installment_balance,
                version = transaction.version,
                platform = transaction.platform,
                service_charge_percent = transaction.service_charge_percent,
                service_charge_total = transaction.service_charge_total,
                before_service_charge = transaction.before_service_charge,
                sales_channel = transaction.sales_channel,
                product_tax_inclusive = transaction.product_tax_inclusive,
                vat_layout = transaction.vat_layout,
                enable_avoid_vat = transaction.enable_avoid_vat,
                setting_shop_tax_inclusive = transaction.setting_shop_tax_inclusive,
                is_have_sku_product = transaction.is_have_sku_product,
                multi_channel_payment = transaction.multi_channel_payment,
                client_uuid = transaction.client_uuid,
                isSync = transaction.isSync,
                start_timestamp = transaction.start_timestamp,
                table_name = transaction.table_name,
                member_type_on_transaction = transaction.member_type_on_transaction,
                version_code = transaction.version_code,
                total_vat = transaction.total_vat,
                rounding_amount_exclude_vat = transaction.rounding_amount_exclude_vat,
                merchant_fee_total = transaction.merchant_fee_total,
                merchant_fee_total_exclude_vat = transaction.merchant_fee_total_exclude_vat,
            };

            // Deserialize complex fields
            newTransaction.segment_detail_type = Utility.Instance.DeserializeObject<SegmentDetail>(transaction.segment_detail_type);
            // Each column is turned back into the type it was serialized from in
            // ConvertTransactionHistoryToOffline; the result depends on what
            // Utility.DeserializeObject does with a null or empty column.
            newTransaction.cash_register = Utility.Instance.DeserializeObject<CashRegister>(transaction.cash_register);
            newTransaction.buyer = Utility.Instance.DeserializeObject<Member>(transaction.buyer);
            newTransaction.buyer_detail = Utility.Instance.DeserializeObject<Member>(transaction.buyer_detail);
            newTransaction.staff_detail = Utility.Instance.DeserializeObject<Staff>(transaction.staff_detail);
            newTransaction.shopping_cart = Utility.Instance.DeserializeObject<ShoppingCart>(transaction.shopping_cart);
            newTransaction.actual_staff_detail = Utility.Instance.DeserializeObject<Staff>(transaction.actual_staff_detail);
            newTransaction.currency = Utility.Instance.DeserializeObject<ShopCurrency>(transaction.currency);
            newTransaction.shipping_information = Utility.Instance.DeserializeObject<ShippingInfomationData>(transaction.shipping_information);
            newTransaction.reference_quotation = Utility.Instance.DeserializeObject<TransactionQuotation>(transaction.reference_quotation);
            newTransaction.reference_credit_delivery = Utility.Instance.DeserializeObject<TransactionDeliveryInvoice>(transaction.reference_credit_delivery);
            newTransaction.merchant_fee = Utility.Instance.DeserializeObject<MerchantFeeData>(transaction.merchant_fee);
            newTransaction.foreign_exchange = Utility.Instance.DeserializeObject<ForeignExchange>(transaction.foreign_exchange);

            // Deserialize Lists
            var orderList = Utility.Instance.DeserializeObjectList<Order>(transaction.order_list);
            // Items are appended to the order_list collection already held by the new
            // TransactionData, so that collection must exist after construction.
            orderList.ToList().ForEach((order) => { newTransaction.order_list.Add(order); });

            var promotions = Utility.Instance.DeserializeObjectList<Promotion>(transaction.promotions);
            // Promotions are appended the same way to the existing promotions collection.
            promotions.ToList().ForEach((promotion) => { newTransaction.promotions.Add(promotion); });

            var segmentDetailList = Utility.Instance.DeserializeObjectList<SegmentDetail>(transaction.segment_detail_type_list);
            // segment_detail_type_list is filled the same way from its own column.
            segmentDetailList.ForEach((segmentDetail) => { newTransaction.segment_detail_type_list.Add(segmentDetail); });
            
            // Fallback for transactions that only carry the single segment detail
            if(segmentDetailList?.Count == 0)
            {
                 // With an empty stored list, the single segment_detail_type is added, so the list
                 // has exactly one entry; that entry can be null when the single column held
                 // nothing.
                 newTransaction.segment_detail_type_list.Add(newTransaction.segment_detail_type); 
            }

            return newTransaction;
        }

        /// <summary>
        /// Compares T's public properties with the live table and adds each missing column, using
        /// bit, int, integer or float for exact matches and nvarchar for everything else. A column
        /// that fails is logged and skipped, and the rest are still tried.
        /// </summary>
        public Task RepairColumns<T>(string tableName = "TransactionOfflines")
        {
            return SQLiteSchemaRepair.RepairColumns<T>(_dbConnection, tableName);
        }
    }
}
