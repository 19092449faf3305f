// Stand-in for SQLite.CodeFirst (SqliteCreateDatabaseIfNotExists<TContext>), handing on to
// EntityFramework 6: when the SQLite database file does not exist yet, it creates one table per
// entity set of the context's model (columns, NOT NULL, primary key), then runs Seed and saves.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Text;

namespace SQLite.CodeFirst
{
    public class SqliteCreateDatabaseIfNotExists<TContext> : IDatabaseInitializer<TContext> where TContext : DbContext
    {
        private readonly DbModelBuilder _modelBuilder;

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder)
        {
            _modelBuilder = modelBuilder ?? throw new ArgumentNullException(nameof(modelBuilder));
        }

        public virtual void InitializeDatabase(TContext context)
        {
            var path = DatabaseFilePath(context.Database.Connection);
            if (path != null && File.Exists(path))
            {
                return;
            }
            if (path != null)
            {
                var directory = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }

            var model = _modelBuilder.Build(context.Database.Connection);
            var sql = CreateTablesSql(model.StoreModel.Container);
            if (sql.Length > 0)
            {
                context.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, sql);
            }

            Seed(context);
            context.SaveChanges();
        }

        protected virtual void Seed(TContext context)
        {
        }

        // The file named by the connection's "data source"; null for an in-memory database.
        private static string DatabaseFilePath(DbConnection connection)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connection.ConnectionString };
            if (!builder.TryGetValue("data source", out var value))
            {
                return null;
            }
            var path = Convert.ToString(value);
            if (string.IsNullOrWhiteSpace(path) || path.Equals(":memory:", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return path;
        }

        /// <summary>
        /// Only tables, primary keys, AUTOINCREMENT and NOT NULL are written here. SQLite.CodeFirst
        /// also creates foreign keys, indexes and unique constraints, but this stub creates none of
        /// them.
        /// </summary>
        private static string CreateTablesSql(EntityContainer container)
        {
            var sql = new StringBuilder();
            foreach (var entitySet in container.EntitySets)
            {
                var type = entitySet.ElementType;
                var keys = type.KeyProperties.Select(k => k.Name).ToList();
                var inlineKey = keys.Count == 1 && type.KeyProperties[0].IsStoreGeneratedIdentity;
                var columns = new List<string>();
                foreach (var property in type.Properties)
                {
                    var column = Quote(property.Name) + " " + property.TypeName;
                    if (inlineKey && keys[0] == property.Name)
                    {
                        // SQLite allows AUTOINCREMENT only on a column typed INTEGER.
                        column = Quote(property.Name) + " INTEGER PRIMARY KEY AUTOINCREMENT";
                    }
                    if (!property.Nullable)
                    {
                        column += " NOT NULL";
                    }
                    columns.Add(column);
                }
                if (!inlineKey && keys.Count > 0)
                {
                    columns.Add("PRIMARY KEY (" + string.Join(", ", keys.Select(Quote)) + ")");
                }
                sql.Append("CREATE TABLE ").Append(Quote(entitySet.Table ?? entitySet.Name))
                   .Append(" (").Append(string.Join(", ", columns)).Append(");\n");
            }
            return sql.ToString();
        }

        private static string Quote(string name)
        {
            return "\"" + name + "\"";
        }
    }
}
