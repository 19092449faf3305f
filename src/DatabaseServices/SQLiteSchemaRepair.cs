using Dapper;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Reflection;
using System.Threading.Tasks;

namespace solbeto.DatabaseServices
{
    /// <summary>
    /// Shared helper for SQLite schema discovery and column repair.
    /// </summary>
    internal static class SQLiteSchemaRepair
    {
        /// <summary>
        /// Query PRAGMA table_info to get the set of existing column names (case-insensitive).
        /// </summary>
        public static async Task<HashSet<string>> GetExistingColumns(IDbConnection connection, string tableName)
        {
            // Case-insensitive so a property named "IsSync" matches an existing column "isSync".
            // SQLite column names are compared without regard to case too.
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var result = await connection.QueryAsync($"PRAGMA table_info({tableName})");
                foreach (var row in result)
                {
                    var name = (string)row.name;
                    if (name != null) columns.Add(name);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. The caller then gets an empty or partial set
                // and treats those columns as missing.
                Log.Error(ex, "GetExistingColumns failed for {Table}", tableName);
            }
            return columns;
        }

        /// <summary>
        /// Add a column that is not yet present in the table. No-op if the column already exists.
        /// Includes the same connection-invalidation workaround for Dapper SQLite.
        /// </summary>
        public static async Task AddColumnIfNotExists(IDbConnection connection, string tableName, string columnName, string columnDef)
        {
            try
            {
                var columns = await GetExistingColumns(connection, tableName);
                // The membership check comes first, so ALTER runs only for an absent column.
                // Calling this again for a column that now exists does nothing.
                if (columns.Contains(columnName)) return;

                var sql = $"ALTER TABLE {tableName} ADD COLUMN [{columnName}] {columnDef}";
                await connection.ExecuteAsync(sql);
                Log.Information("AddColumn {Table}.{Column} ({Type})", tableName, columnName, columnDef);

                // Reached only after the ALTER succeeds. A thrown ALTER skips the refresh and
                // lands in the catch below.
                OnSchemaChanged(connection);
            }
            catch (Exception ex)
            {
                // Failures are swallowed, so callers cannot tell whether the column was added.
                Log.Warning(ex, "AddColumnIfNotExists failed for {Table}.{Column}", tableName, columnName);
            }
        }

        /// <summary>
        /// Compare a POCO's public properties against the live table schema and ADD any
        /// missing columns.
        /// </summary>
        public static async Task RepairColumns<T>(IDbConnection connection, string tableName)
        {
            var overallSw = System.Diagnostics.Stopwatch.StartNew();
            var existingColumns = await GetExistingColumns(connection, tableName);
            var schemaChanged = false;
            var addedCount = 0;

            // Every public property of T is checked, whether or not it is ever written to the
            // table.
            foreach (var prop in typeof(T).GetProperties())
            {
                if (existingColumns.Contains(prop.Name)) continue;

                // Map CLR types to SQLite storage types
                var colType = "nvarchar";
                // The match is on exact type. string, decimal, DateTime and nullable types such as
                // int? all fall through to nvarchar. long is stored as integer.
                if (prop.PropertyType == typeof(bool))
                    colType = "bit";
                else if (prop.PropertyType == typeof(int))
                    colType = "int";
                else if (prop.PropertyType == typeof(long))
                    colType = "integer";
                else if (prop.PropertyType == typeof(float) || prop.PropertyType == typeof(double))
                    colType = "float";

                // Each column has its own try, so one failed ALTER does not stop the columns after
                // it.
                try
                {
                    var sql = $"ALTER TABLE {tableName} ADD COLUMN [{prop.Name}] {colType}";
                    await connection.ExecuteAsync(sql);
                    schemaChanged = true;
                    addedCount++;
                    Log.Information("RepairColumns added {Table}.{Column} ({Type})", tableName, prop.Name, colType);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "RepairColumns failed for {Table}.{Column}", tableName, prop.Name);
                }
            }

            // The connection is refreshed once after the loop, not once per added column.
            if (schemaChanged)
            {
                OnSchemaChanged(connection);
            }

            overallSw.Stop();
            if (addedCount > 0)
            {
                Log.Information("RepairColumns: {Table} added {Added} column(s) in {Elapsed} ms",
                    tableName, addedCount, overallSw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Defensive measure after ALTER TABLE: flush Dapper's internal query cache and
        /// force-refresh the bound SQLite connection (Close + Open), so the next command
        /// does not run against a stale connection.
        /// No-op for non-SQLite connections.
        /// </summary>
        private static void OnSchemaChanged(IDbConnection connection)
        {
            // The purge runs before the SQLite check, so it applies to every connection type and
            // state.
            SqlMapper.PurgeQueryCache();
            // A closed connection, or one that is not SQLite, is left exactly as it is.
            if (!(connection is SQLiteConnection sqlite) || sqlite.State != ConnectionState.Open) return;
            try
            {
                sqlite.Close();
                sqlite.Open();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "OnSchemaChanged: failed to refresh connection after ALTER TABLE");
            }
        }
    }
}
