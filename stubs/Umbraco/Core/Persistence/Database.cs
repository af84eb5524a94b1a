// Stand-in for the CMS host: a PetaPoco-style database over the ADO.NET provider that the
// connection string names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Umbraco.Core.Persistence
{
    public class Database : IDisposable
    {
        private static readonly Regex ParameterPattern = new Regex(@"'(?:[^']|'')*'|(?<!@)@(\w+)", RegexOptions.Compiled);
        private readonly DbProviderFactory _factory;

        public Database(string connectionString, string providerName)
        {
            ConnectionString = connectionString;
            ProviderName = providerName;
            _factory = DbProviderFactories.GetFactory(providerName);
        }

        public string ConnectionString { get; private set; }

        public string ProviderName { get; private set; }

        /// <summary>
        /// Runs a statement; `@0`, `@1`… take the arguments by position, `@name` the member of an
        /// object argument, and a list argument expands into a comma-separated list (an @ in a
        /// quoted string is text).
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            return Run(sql, args, command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// The first column of the first row; no row or NULL gives the type's default.
        /// </summary>
        public T ExecuteScalar<T>(string sql, params object[] args)
        {
            return Run(sql, args, command => ConvertValue<T>(command.ExecuteScalar()));
        }

        /// <summary>
        /// A simple type takes the first column of each row; any other type is filled from the
        /// columns whose names match its properties, ignoring case.
        /// </summary>
        public List<T> Fetch<T>(string sql, params object[] args)
        {
            return Run(sql, args, command =>
            {
                var result = new List<T>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(IsSimple(typeof(T)) ? ConvertValue<T>(reader.GetValue(0)) : Map<T>(reader));
                }
                return result;
            });
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Each call opens and closes its own connection, so no two calls share a transaction and
        /// Dispose has nothing to release. PetaPoco's Database can instead keep one shared
        /// connection open across calls and run them inside a transaction.
        /// </summary>
        private TResult Run<TResult>(string sql, object[] args, Func<DbCommand, TResult> action)
        {
            using (var connection = _factory.CreateConnection())
            {
                connection.ConnectionString = ConnectionString;
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = BindParameters(command, sql, args ?? new object[0]);
                    return action(command);
                }
            }
        }

        private static string BindParameters(DbCommand command, string sql, object[] args)
        {
            return ParameterPattern.Replace(sql, match =>
            {
                if (!match.Groups[1].Success)
                    return match.Value;
                var name = match.Groups[1].Value;
                int index;
                object value;
                if (int.TryParse(name, out index))
                {
                    value = args[index];
                }
                else
                {
                    var owner = args.FirstOrDefault(a => a != null && a.GetType().GetProperty(name) != null);
                    if (owner == null)
                        throw new ArgumentException("No argument gives a value for @" + name);
                    value = owner.GetType().GetProperty(name).GetValue(owner);
                }
                var list = value as IEnumerable;
                if (list != null && !(value is string) && !(value is byte[]))
                    return string.Join(",", list.Cast<object>().Select(item => AddParameter(command, item)));
                return AddParameter(command, value);
            });
        }

        private static string AddParameter(DbCommand command, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@p" + command.Parameters.Count;
            if (value is Guid)
            {
                value = value.ToString();
            }
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
            return parameter.ParameterName;
        }

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(object);
        }

        private static T ConvertValue<T>(object value)
        {
            return (T)ConvertValue(value, typeof(T));
        }

        private static object ConvertValue(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(object) || type.IsInstanceOfType(value))
                return value;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(Guid))
                return value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
            if (target.IsEnum)
                return Enum.ToObject(target, value);
            return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        private static T Map<T>(IDataRecord record)
        {
            var item = Activator.CreateInstance<T>();
            for (var i = 0; i < record.FieldCount; i++)
            {
                var property = typeof(T).GetProperties().FirstOrDefault(p => p.CanWrite && string.Equals(p.Name, record.GetName(i), StringComparison.OrdinalIgnoreCase));
                if (property != null)
                    property.SetValue(item, ConvertValue(record.GetValue(i), property.PropertyType));
            }
            return item;
        }
    }

    public class UmbracoDatabase : Database
    {
        public UmbracoDatabase(string connectionString, string providerName)
            : base(connectionString, providerName)
        {
        }
    }

    public interface IDatabaseFactory : IDisposable
    {
        UmbracoDatabase CreateDatabase();
    }
}
