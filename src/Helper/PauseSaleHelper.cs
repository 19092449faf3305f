using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using solbeto.Extensions;
using solbeto.Model;
using Weakly;
namespace solbeto.Helper
{
    // Sealed class representing a helper for pause sales
    public sealed class PauseSaleHelper
    {
        // Lazy initialization for the instance of PauseSaleHelper
        private static readonly Lazy<PauseSaleHelper> lazy = new Lazy<PauseSaleHelper>(() => new PauseSaleHelper());

        // Lazy initialization for the root instance of PauseSaleHelper
        private static readonly Lazy<PauseSaleHelper> lazyRoot = new Lazy<PauseSaleHelper>(() => new PauseSaleHelper("OBLAREX"));

        // Database connection object
        private SQLiteConnection _dbConnection;

        // Property to get the instance of PauseSaleHelper
        public static PauseSaleHelper Instance => lazy.Value;

        // Property to get the root instance of PauseSaleHelper
        public static PauseSaleHelper InstanceOBLAREX => lazyRoot.Value;

        // Private constructor to initialize _dbConnection
        // Example: PauseSaleHelper.Instance
        // This creates a new SQLite database connection using the provided file path
        private PauseSaleHelper() {
            var dbPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Every connection opens with foreign keys on, WAL journaling and a 5000 ms busy
            // timeout. The file is LocalApplicationData\OBLAREX\<DBName>.db, with the name read
            // once, on first access to Instance.
            string connectionString = @"Data Source=" + dbPath + "\\OBLAREX\\" + Utility.Instance.SolveNorettings.DBName + ".db;foreign keys=True;journal mode=Wal;synchronous=Normal;cache size=10000;pooling=True;BusyTimeout=5000";
            _dbConnection = new SQLiteConnection(connectionString);
            // The connection stays open for the life of the singleton. If opening fails, Lazy
            // caches the exception, so later reads of Instance rethrow it.
            _dbConnection.Open();
         }
        
         /// <summary>
         /// The root instance always uses the fixed file name OBLAREX, whatever the settings say.
         /// </summary>
         private PauseSaleHelper(string dbname) {
             var dbPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
             string connectionString = @"Data Source=" + dbPath + "\\OBLAREX\\" + dbname + ".db;foreign keys=True;journal mode=Wal;synchronous=Normal;cache size=10000;pooling=True;BusyTimeout=5000";
             _dbConnection = new SQLiteConnection(connectionString);
             _dbConnection.Open();
         }

        /// <summary>
        /// This replaces the shared connection. A transaction from GetDBTransaction belongs to the
        /// connection it was begun on, so begin a new one after reopening.
        /// </summary>
        public void ReOpenDB(String dbname) {
            _dbConnection.Close();
            var dbPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
             string connectionString = @"Data Source=" + dbPath + "\\OBLAREX\\" + dbname + ".db;foreign keys=True;journal mode=Wal;synchronous=Normal;cache size=10000;pooling=True;BusyTimeout=5000";
             _dbConnection = new SQLiteConnection(connectionString);
             _dbConnection.Open();
         }

        /// <summary>
        /// The transaction is begun on the shared connection. Pass it to the write methods so their
        /// statements run inside it.
        /// </summary>
        public IDbTransaction GetDBTransaction() {
            return _dbConnection.BeginTransaction();
        }
    
        // Method to get the count of pause sales asynchronously
        public async Task<int> Count() {
            return await _dbConnection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM PauseSales");
        }

        public async Task<int> Version() {
            return await _dbConnection.ExecuteScalarAsync<int>("PRAGMA user_version");
        }

        public async Task<int> SetVersion(int version) {
            return await _dbConnection.ExecuteScalarAsync<int>($"PRAGMA user_version = {version}");
        }

        // Method to create the PauseSales table in the database
        public async Task CreateTable() {
            // Because of IF NOT EXISTS, an existing table keeps its old columns. Columns added
            // later arrive only through AddColumnTable or RepairColumns.
            var sql = @"CREATE TABLE IF NOT EXISTS PauseSales (" +
                "[_id] nvarchar (128) NOT NULL PRIMARY KEY, " +
                "[table_no] int NOT NULL, " +
                "[title] nvarchar, " +
                "[name] nvarchar, " +
                "[timestamp] nvarchar, " +
                "[createAt] nvarchar, " +
                "[member] nvarchar, " +
                "[staff] nvarchar, " +
                "[note] nvarchar, " +
                "[last_selected] nvarchar, " +
                "[product_list] nvarchar, " +
                "[total] float NOT NULL, " +
                "[discount_type] int NOT NULL, " +
                "[discount_rate] float NOT NULL, " +
                "[use_point_value] float NOT NULL, " +
                "[discount_point] float NOT NULL, " +
                "[discount_all] float NOT NULL, " +
                "[point_history_list] nvarchar, " +
                "[increment_number] int NOT NULL, " +
                "[queue_number] int NOT NULL, " +
                "[service_charge_rate] float NOT NULL, " +
                "[service_charge_percent] float NOT NULL, " +
                "[before_service_charge] float NOT NULL, " +
                "[service_charge_total] float NOT NULL, " +
                "[is_use_service_charge] bit NOT NULL, " +
                "[sub_total] float NOT NULL, " +
                "[enable_rounding] bit NOT NULL, " +
                "[rounding_amount] float NOT NULL, " +
                "[customer_amount] int NOT NULL, " +
                "[enable_avoid_vat] bit NOT NULL, " +
                "[discount_coupon] nvarchar, " +
                "[amount] int NOT NULL, " +
                "[bill_discount] float NOT NULL, " +
                "[promotion_discount] float NOT NULL, " +
                "[new_point] float NOT NULL, " +
                "[timestamp_android] nvarchar, " +
                "[is_selected] bit NOT NULL, " +
                "[name_length] int NOT NULL, " +
                "[alert_list] nvarchar)";
            await _dbConnection.ExecuteAsync(sql);
        }

        public Task AddColumnTable(string columnName, string type)
                => solbeto.DatabaseServices.SQLiteSchemaRepair.AddColumnIfNotExists(
                        _dbConnection, "PauseSales", columnName, type);

        // Method to get a PauseSale object by its ID
        public async Task<PauseSale> GetById(string id, string transactionId = "") {
            var res = await _dbConnection.GetAsync<PauseSale>(id);
            if (res == null) return null;
            var pauseSale = ConvertAlertStringToList(res);
            return pauseSale;
        }

        // Method to get a PauseSale object by its table number
        public async Task<PauseSale> GetByTableNo(int table_no, string transactionId = "") {
            var sql = "SELECT * FROM PauseSales WHERE table_no=@table_no";
            var param = new
            {
                table_no = table_no
            };
            var res = await _dbConnection.QueryAsync<PauseSale>(sql, param);
            // table_no is not unique in this schema, and there is no ORDER BY. With several rows
            // for one table, which one comes first is not fixed.
            var data = res.FirstOrDefault();
            if (data == null) return null;
            var pauseSale = ConvertAlertStringToList(data);
            return pauseSale;
        }
    
        // Method to get a list of PauseSale objects by a list of table numbers
        public async Task<List<PauseSale>> GetByTableNoList(List<int> table_no_list, string transactionId = "") {
            // Dapper expands the list into one parameter per element, and an empty list returns no
            // rows.
            var sql = "SELECT * FROM PauseSales WHERE table_no IN @table_no_list";
            var res = await _dbConnection.QueryAsync<PauseSale>(sql, new { table_no_list });
            var data = res.ToList();
            return data.Select<PauseSale, PauseSale>((pauseSale) => {
                return ConvertAlertStringToList(pauseSale);
            }).ToList();
        }

        // Method to get a list of all PauseSale objects
        public async Task<List<PauseSale>> GetAll() {
            var res = await _dbConnection.GetAllAsync<PauseSale>();
            var data = res.ToList();
            return data.Select<PauseSale, PauseSale>((pauseSale) => {
                return ConvertAlertStringToList(pauseSale);
            }).ToList();
        }

        // Método para obter a lista de PauseSaleForSummaryTopic
        public async Task<List<PauseSaleForSummaryTopic>> GetSummaryAll() {
            // alert is not a column, so it is left out of the selected keys and rebuilt from
            // alert_list below.
            var keys = Utility.Instance.GetSelectKeys(typeof(PauseSaleForSummaryTopic), new List<string>() { "alert" });
            var res = await _dbConnection.QueryAsync<PauseSaleForSummaryTopic>("SELECT " + keys + " FROM PauseSales");
            res.ForEach((pauseSale) => {
                // The stored sub-table contents are dropped here. A non-empty value such as
                // "[3,4]" becomes "[]" and an empty one becomes null, so the summary only shows
                // whether sub tables exist.
                pauseSale.sub_table_list = string.IsNullOrEmpty(pauseSale.sub_table_list) ? null : "[]";
                pauseSale.alert = Utility.Instance.DeserializeObjectList<string>(pauseSale.alert_list);
            });
            return res.ToList();
        }

        // Method to add a PauseSale object to the database
        public async Task Add(PauseSale pauseSale, IDbTransaction trans = null) {
            await AddList(new List<PauseSale> { pauseSale }, trans);
        }
    
        // Method to add a list of PauseSale objects to the database
        public async Task AddList(List<PauseSale> pauseSales, IDbTransaction trans) {
            var sql = Utility.Instance.GetInsertSql("PauseSales", typeof(PauseSaleSQLite), null, null);
            var pauseSaleList = pauseSales.Select<PauseSale, PauseSale>((pauseSale) => {
                // The conversion writes the serialized fields back onto the caller's objects, so
                // the passed list is changed in place.
                return ConvertAlertListToStringForSaveDB(pauseSale);
            }).ToList();
            // Dapper runs the insert once per element. Pass a transaction when adding many rows so
            // they commit or roll back together.
            await _dbConnection.ExecuteAsync(sql, pauseSaleList, trans);
        }
    
        // Method to check if a PauseSale object exists by its table number and update it, otherwise add it
        public async Task AddOrUpdateByTableNo(PauseSale pauseSale, IDbTransaction trans = null) {
            // Insert or update depends only on whether some row has this table_no. The update then
            // rewrites every row with that table_no.
            var check = await GetByTableNo(pauseSale.table_no);
            if (check != null) {
                await UpdateByTableNo(pauseSale, trans);
            } else {
                await Add(pauseSale, trans);
            }
        }

        // Method to update a PauseSale object by its ID
        public async Task UpdateById(PauseSale pauseSale, List<string> ignoreKeys = null, IDbTransaction trans = null) {
            var item = await GetById(pauseSale._id);
            if (item != null) {
                // _id is always excluded so the key is never rewritten. ignoreKeys adds further
                // columns that keep their stored values.
                var ignores = new List<string>() { "_id" };
                ignoreKeys?.ForEach((key) => {
                    ignores.Add(key);
                });
                var valueKeys = Utility.Instance.GetValueKeysForUpdate(typeof(PauseSaleSQLite), ignores);
                // If no row has this _id, nothing is written and no error is raised.
                var sql = "UPDATE PauseSales SET " + valueKeys + " WHERE _id = @_id";
                var param = ConvertAlertListToStringForSaveDB(pauseSale);
                await _dbConnection.ExecuteAsync(sql, param, trans);
            }
         }
    
        // Method to update a PauseSale object associated with a specific table number
        public async Task ManageByTableNo(PauseSale pauseSale, IDbTransaction trans = null) {
            var item = await GetByTableNo(pauseSale.table_no);
            if (item != null) {
                var valueKeys = Utility.Instance.GetValueKeysForUpdate(typeof(PauseSaleSQLite), new List<string>() { "_id" });
                // Only these columns change; totals, product list and the other fields keep their
                // stored values. The WHERE matches every row with this table_no.
                var sql = "UPDATE PauseSales SET timestamp = @timestamp, staff = @staff, actual_staff_detail = @actual_staff_detail, note = @note, increment_number = @increment_number, customer_amount = @customer_amount, timestamp_android = @timestamp_android, transaction_id_list = @transaction_id_list WHERE table_no = @table_no";
                var param = ConvertAlertListToStringForSaveDB(pauseSale);
                await _dbConnection.ExecuteAsync(sql, param, trans);
            }
        }
    
        // Method to update a PauseSale object associated with a specific table number
        public async Task UpdateByTableNo(PauseSale pauseSale, IDbTransaction trans = null) {
            var item = await GetByTableNo(pauseSale.table_no);
            if (item != null) {
                var valueKeys = Utility.Instance.GetValueKeysForUpdate(typeof(PauseSaleSQLite), new List<string>() { "_id" });
                // Every column except _id is overwritten on all rows with this table_no, and each
                // row keeps its own _id.
                var sql = "UPDATE PauseSales SET " + valueKeys + " WHERE table_no = @table_no";
                var param = ConvertAlertListToStringForSaveDB(pauseSale);
                await _dbConnection.ExecuteAsync(sql, param, trans);
            }
        }
        

        public async Task Move(PauseSale pauseSale, IDbTransaction trans = null) {
            var item = await GetById(pauseSale._id);
            if (item != null) {
                var valueKeys = Utility.Instance.GetValueKeysForUpdate(typeof(PauseSaleSQLite), new List<string>() { "_id" });
                // The row is found by _id and every other column is rewritten, so a new table_no
                // on the object moves the held order to that table.
                var sql = "UPDATE PauseSales SET " + valueKeys + " WHERE _id = @_id";
                var param = ConvertAlertListToStringForSaveDB(pauseSale);
                await _dbConnection.ExecuteAsync(sql, param, trans);
            }
         }
    
        // Merges the held bills of a list into its last bill (the caller adds the bill being
        // merged into last). The other bills' orders are folded into it and they are deleted.
        public async Task UpdateOrderListByTableNo(List<PauseSale> pauseSales) {
            if (pauseSales == null || pauseSales.Count < 2) return;
            var pauseSaleTo = pauseSales[pauseSales.Count - 1];
            var pauseSaleFromList = pauseSales.Take(pauseSales.Count - 1).Where((item) => item.table_no != pauseSaleTo.table_no).ToList();
            await MergeByTableNo(pauseSaleTo, pauseSaleFromList);
        }

        // Merges the held bills of the given tables into pauseSaleTo: their orders are folded
        // into it, it is saved by its table number and the merged bills are deleted.
        public async Task MergePauseSaleBill(PauseSale pauseSaleTo, List<int> tableNoList, string token, string staff) {
            var pauseSaleFromList = (await GetByTableNoList(tableNoList)).Where((item) => item.table_no != pauseSaleTo.table_no).ToList();
            await MergeByTableNo(pauseSaleTo, pauseSaleFromList);
        }

        // The target's order list gets every source line: a line it already has (same match as
        // Utility.FindIndexOrder) has its quantity added, any other line is appended. Customers
        // and the bills' amounts are added up; the target keeps its own rates, member and name.
        private async Task MergeByTableNo(PauseSale pauseSaleTo, List<PauseSale> pauseSaleFromList) {
            if (pauseSaleFromList.Count == 0) return;
            var productToList = Utility.Instance.DeserializeObjectList<Product>(pauseSaleTo.product_list);
            pauseSaleFromList.ForEach((pauseSaleFrom) => {
                MergeOrderList(productToList, Utility.Instance.DeserializeObjectList<Product>(pauseSaleFrom.product_list));
                pauseSaleTo.customer_amount += pauseSaleFrom.customer_amount;
                pauseSaleTo.sub_total = pauseSaleTo.sub_total.Addition(pauseSaleFrom.sub_total).ToDouble();
                pauseSaleTo.sub_total_include_vat = pauseSaleTo.sub_total_include_vat.Addition(pauseSaleFrom.sub_total_include_vat).ToDouble();
                pauseSaleTo.sub_total_exclude_vat = pauseSaleTo.sub_total_exclude_vat.Addition(pauseSaleFrom.sub_total_exclude_vat).ToDouble();
                pauseSaleTo.total_vat = pauseSaleTo.total_vat.Addition(pauseSaleFrom.total_vat).ToDouble();
                pauseSaleTo.before_service_charge = pauseSaleTo.before_service_charge.Addition(pauseSaleFrom.before_service_charge).ToDouble();
                pauseSaleTo.service_charge_total = pauseSaleTo.service_charge_total.Addition(pauseSaleFrom.service_charge_total).ToDouble();
                pauseSaleTo.promotion_discount = pauseSaleTo.promotion_discount.Addition(pauseSaleFrom.promotion_discount).ToDouble();
                pauseSaleTo.bill_discount = pauseSaleTo.bill_discount.Addition(pauseSaleFrom.bill_discount).ToDouble();
                pauseSaleTo.rounding_amount = pauseSaleTo.rounding_amount.Addition(pauseSaleFrom.rounding_amount).ToDouble();
                pauseSaleTo.total = pauseSaleTo.total.Addition(pauseSaleFrom.total).ToDouble();
            });
            pauseSaleTo.discount_all = pauseSaleTo.bill_discount.Addition(pauseSaleTo.promotion_discount).Addition(pauseSaleTo.discount_point).ToDouble();
            pauseSaleTo.product_list = Utility.Instance.SerializeObject(productToList);
            pauseSaleTo.amount = productToList.Count;
            pauseSaleTo.increment_number = pauseSaleTo.increment_number + 1;
            pauseSaleTo.timestamp = Utility.Instance.GetDateTimeCurrent();
            pauseSaleTo.timestamp_android = Utility.Instance.GetDateTimeCurrentForAndroid();
            // The merged bills are deleted and the target saved in one transaction.
            var trans = GetDBTransaction();
            try {
                await DeleteList(pauseSaleFromList, trans);
                await UpdateByTableNo(pauseSaleTo, trans);
                trans.Commit();
            } catch (Exception) {
                trans.Rollback();
                throw;
            }
        }

        // Folds productFromList into productToList. For example 2 on the target plus 3 merged in
        // gives 5; for attribute products the first SKU follows the line quantity.
        public static void MergeOrderList(List<Product> productToList, List<Product> productFromList) {
            productFromList.ForEach((productFrom) => {
                var index = Utility.Instance.FindIndexOrder(productFrom, productToList);
                if (index > -1) {
                    productToList[index].stock = productToList[index].stock.Addition(productFrom.stock).ToDouble();
                    if (productToList[index].attribute_status && productToList[index].sku_list?.Count > 0) {
                        productToList[index].sku_list[0].stock = productToList[index].stock;
                    }
                } else {
                    productToList.Add(productFrom);
                }
            });
        }

        // Method to delete a PauseSale object by its ID
        public async Task Delete(PauseSale pauseSale, IDbTransaction trans = null) {
            // Dapper.Contrib deletes by the key it maps on PauseSale.
            await _dbConnection.DeleteAsync(pauseSale, trans);
        }

        // Método para excluir uma lista de objetos PauseSale da tabela PauseSales
        public async Task DeleteList(List<PauseSale> pauseSales, IDbTransaction trans) {
            await _dbConnection.DeleteAsync(pauseSales, trans);
        }
    
        // Method to delete all PauseSale objects from the database
        public async Task DeleteAll(IDbTransaction trans = null) {
            // This removes every row of the table Dapper.Contrib maps to PauseSale.
            await _dbConnection.DeleteAllAsync<PauseSale>(trans);
        }

        // Método para converter os atributos do objeto PauseSale de List para string em formato de texto, como JSON, a fim de salvar no banco de dados
        public PauseSale ConvertAlertListToStringForSaveDB(PauseSale pauseSale) {
            // Lists are stored as serialized text. ConvertAlertStringToList reverses this on read.
            pauseSale.transaction_id_list = Utility.Instance.SerializeObject<string>(pauseSale.transactionIds);
            pauseSale.alert_list = Utility.Instance.SerializeObject<string>(pauseSale.alert);
            pauseSale.group_string = Utility.Instance.SerializeObject(pauseSale.group);
            return pauseSale;
        }

        // Method to convert the attributes of the object PauseSale stored as strings in the database back into lists
        public PauseSale ConvertAlertStringToList(PauseSale pauseSale) {
            // Entries are appended to the lists already on the object rather than replacing them,
            // so converting the same instance twice doubles them.
            var transactioIds = Utility.Instance.DeserializeObjectList<string>(pauseSale.transaction_id_list);
            transactioIds.ForEach((id) => {
                pauseSale.transactionIds.Add(id);
            });
            var itemList = Utility.Instance.DeserializeObjectList<string>(pauseSale.alert_list);
            itemList.ForEach((item) => {
                pauseSale.alert.Add(item);
            });
            pauseSale.group = Utility.Instance.DeserializeObject<PauseSaleGroup>(pauseSale.group_string);
            return pauseSale;
        }

        // Método para criar a tabela PauseSaleGroups na base de dados
        public async Task CreatePauseSaleGroupTable() {
            var sql = @"CREATE TABLE IF NOT EXISTS PauseSaleGroups (" +
                "[_id] nvarchar (128) NOT NULL PRIMARY KEY, " +
                "[name] nvarchar NOT NULL, " +
                "[color] nvarchar (128) NOT NULL);";
            await _dbConnection.ExecuteAsync(sql);
        }

        // Método para obter a lista de grupos em espera
        public async Task<List<PauseSaleGroup>> GetPauseSaleGroups() {
            var sql = "SELECT * FROM PauseSaleGroups";
            var res = await _dbConnection.QueryAsync<PauseSaleGroup>(sql);
            return res.ToList();
        }
        
        // Método para adicionar um grupo em espera
        public async Task AddPauseSaleGroup(PauseSaleGroup group, IDbTransaction trans) {
            // A second group with an existing _id fails on the primary key here, while
            // AddPauseSaleGroupList replaces it.
            var sql = "INSERT INTO PauseSaleGroups (_id, name, color) VALUES (@_id, @name, @color)";
            await _dbConnection.ExecuteAsync(sql, group, trans);
        }

        // Método para adicionar uma lista de grupos em espera
        public async Task AddPauseSaleGroupList(List<PauseSaleGroup> groups, IDbTransaction trans) {
            // With no column list, the values go by position and must stay in the table's column
            // order: _id, name, color.
            var sql = "INSERT or REPLACE INTO PauseSaleGroups VALUES (@_id, @name, @color)";
            await _dbConnection.ExecuteAsync(sql, groups, trans);
        }

        // Método para atualizar um grupo em espera associado a um determinado ID
        public async Task UpdatePauseSaleGroup(PauseSaleGroup group, IDbTransaction trans = null) {
            var sql = "UPDATE PauseSaleGroups SET name = @name, color = @color WHERE _id = @_id";
            await _dbConnection.ExecuteAsync(sql, group, trans);
        }

        // Método para excluir um grupo em espera associado a um determinado ID
        public async Task DeletePauseSaleGroupByID(string id, IDbTransaction trans) {
            // The parameter is named id, so the anonymous object must use that name and not _id.
            var sql = "DELETE FROM PauseSaleGroups WHERE _id = @id";
            var param = new
            {
                id = id
            };
            await _dbConnection.ExecuteAsync(sql, param, trans);
        }

        public async Task DeletePauseSaleGroupAll(IDbTransaction trans) {
            var sql = "DELETE FROM PauseSaleGroups";
            var param = new
            {
            };
            await _dbConnection.ExecuteAsync(sql, param, trans);
        }

        public Task RepairColumns<T>(string tableName = "PauseSales")
               => solbeto.DatabaseServices.SQLiteSchemaRepair.RepairColumns<T>(
                        _dbConnection, tableName);

    }
}
