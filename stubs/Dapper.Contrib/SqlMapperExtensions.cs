// Stand-in for Dapper.Contrib (Dapper.Contrib.Extensions.SqlMapperExtensions): Get, GetAll, Delete
// and DeleteAll by the table and key of an entity type, handed on to Dapper with the key value as a
// parameter. The table of type T is named T + "s"; its key is the property marked [Key], else the
// property named Id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dapper.Contrib.Extensions
{
    public static class SqlMapperExtensions
    {
        public static T Get<T>(this IDbConnection connection, object id, IDbTransaction transaction = null) where T : class
        {
            return connection.QueryFirstOrDefault<T>(GetSql(typeof(T)), IdParameter(id), transaction);
        }

        public static Task<T> GetAsync<T>(this IDbConnection connection, object id, IDbTransaction transaction = null) where T : class
        {
            return connection.QueryFirstOrDefaultAsync<T>(GetSql(typeof(T)), IdParameter(id), transaction);
        }

        public static IEnumerable<T> GetAll<T>(this IDbConnection connection, IDbTransaction transaction = null) where T : class
        {
            return connection.Query<T>("SELECT * FROM " + Quote(TableName(typeof(T))), null, transaction);
        }

        public static Task<IEnumerable<T>> GetAllAsync<T>(this IDbConnection connection, IDbTransaction transaction = null) where T : class
        {
            return connection.QueryAsync<T>("SELECT * FROM " + Quote(TableName(typeof(T))), null, transaction);
        }

        public static bool Delete<T>(this IDbConnection connection, T entityToDelete, IDbTransaction transaction = null) where T : class
        {
            if (entityToDelete == null)
            {
                throw new ArgumentException("Cannot Delete null Object", nameof(entityToDelete));
            }
            var (sql, parameters) = DeleteCommand(entityToDelete);
            return parameters.Count > 0 && connection.Execute(sql, parameters, transaction) > 0;
        }

        public static async Task<bool> DeleteAsync<T>(this IDbConnection connection, T entityToDelete, IDbTransaction transaction = null) where T : class
        {
            if (entityToDelete == null)
            {
                throw new ArgumentException("Cannot Delete null Object", nameof(entityToDelete));
            }
            var (sql, parameters) = DeleteCommand(entityToDelete);
            return parameters.Count > 0 && await connection.ExecuteAsync(sql, parameters, transaction).ConfigureAwait(false) > 0;
        }

        public static async Task<bool> DeleteAllAsync<T>(this IDbConnection connection, IDbTransaction transaction = null) where T : class
        {
            return await connection.ExecuteAsync("DELETE FROM " + Quote(TableName(typeof(T))), null, transaction).ConfigureAwait(false) > 0;
        }

        private static string GetSql(Type type)
        {
            return "SELECT * FROM " + Quote(TableName(type)) + " WHERE " + Quote(KeyProperty(type).Name) + " = @id";
        }

        private static DynamicParameters IdParameter(object id)
        {
            var parameters = new DynamicParameters();
            parameters.Add("id", id);
            return parameters;
        }

        // One entity, or a list of entities (one row per item), deleted by key.
        private static (string sql, List<DynamicParameters> parameters) DeleteCommand(object entityToDelete)
        {
            var type = entityToDelete.GetType();
            IEnumerable items = new[] { entityToDelete };
            if (entityToDelete is IEnumerable list && type != typeof(string))
            {
                type = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                items = list;
            }

            var key = KeyProperty(type);
            var sql = "DELETE FROM " + Quote(TableName(type)) + " WHERE " + Quote(key.Name) + " = @id";
            var parameters = new List<DynamicParameters>();
            foreach (var item in items)
            {
                parameters.Add(IdParameter(key.GetValue(item)));
            }
            return (sql, parameters);
        }

        private static string TableName(Type type)
        {
            var name = type.Name;
            if (type.IsInterface && name.StartsWith("I"))
            {
                name = name.Substring(1);
            }
            return name + "s";
        }

        private static PropertyInfo KeyProperty(Type type)
        {
            var properties = type.GetProperties();
            var keys = properties.Where(p => p.GetCustomAttribute<KeyAttribute>(true) != null).ToList();
            if (keys.Count == 0)
            {
                keys = properties.Where(p => string.Equals(p.Name, "id", StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // Exactly one key is required, for Delete too; Dapper.Contrib deletes by every key
            // column joined with AND and also accepts [ExplicitKey], which is not looked for here.
            if (keys.Count != 1)
            {
                throw new DataException($"{type.Name} must have exactly one [Key] property (or a property named Id).");
            }
            return keys[0];
        }

        private static string Quote(string name)
        {
            return "\"" + name + "\"";
        }
    }
}
