// Stand-in for Entity Framework 6's System.Data.Entity.Database (EF6 cannot run here): runs raw SQL
// on the SQLite database (TrainingManager.Stubs.SqliteDatabase) and maps rows to objects by column name.
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TrainingManager.Stubs;

namespace System.Data.Entity
{
    public class Database
    {
        internal Database() { }

        /// <summary>
        /// Runs the query and reads all rows before returning; EF6 returns a DbRawSqlQuery that
        /// runs only when enumerated, and again on each enumeration.
        /// </summary>
        public IEnumerable<TElement> SqlQuery<TElement>(string sql, params object[] parameters)
        {
            var result = new List<TElement>();
            var type = typeof(TElement);
            using (var connection = SqliteDatabase.Open())
            using (var command = CreateCommand(connection, sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                if (EntityMap.IsSimple(type))
                {
                    while (reader.Read()) result.Add((TElement)EntityMap.FromDb(EntityMap.ReadValue(reader, 0), type));
                    return result;
                }
                var setters = new Dictionary<int, PropertyInfo>();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    var property = FindProperty(type, reader.GetName(i));
                    // Properties without a matching column keep their default value in this stub;
                    // EF6 throws when a property of a non-entity result type has no column of the
                    // same name.
                    if (property != null) setters[i] = property;
                }
                while (reader.Read())
                {
                    var item = (TElement)Activator.CreateInstance(type, true);
                    foreach (var setter in setters)
                        setter.Value.SetValue(item, EntityMap.FromDb(EntityMap.ReadValue(reader, setter.Key), setter.Value.PropertyType), null);
                    result.Add(item);
                }
            }
            return result;
        }

        private static PropertyInfo FindProperty(Type type, string column)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.GetSetMethod(true) != null && EntityMap.IsSimple(p.PropertyType))
                .ToList();
            return properties.FirstOrDefault(p => string.Equals(p.Name, column, StringComparison.OrdinalIgnoreCase))
                   ?? properties.FirstOrDefault(p =>
                   {
                       var a = p.GetCustomAttribute<ColumnAttribute>(true);
                       return a != null && string.Equals(a.Name, column, StringComparison.OrdinalIgnoreCase);
                   });
        }

        /// <summary>DbParameters (SqlParameter included) keep their names; plain values become @p0, @p1... (and {0}, {1}... in the SQL).</summary>
        private static SQLiteCommand CreateCommand(SQLiteConnection connection, string sql, object[] parameters)
        {
            var command = connection.CreateCommand();
            for (var i = 0; parameters != null && i < parameters.Length; i++)
            {
                var parameter = parameters[i] as DbParameter;
                if (parameter != null)
                {
                    var name = parameter.ParameterName ?? "";
                    if (name.Length == 0 || "@:$".IndexOf(name[0]) < 0) name = "@" + name;
                    EntityMap.AddParameter(command, name, parameter.Value);
                }
                else
                {
                    var name = "@p" + i.ToString(CultureInfo.InvariantCulture);
                    sql = sql.Replace("{" + i.ToString(CultureInfo.InvariantCulture) + "}", name);
                    EntityMap.AddParameter(command, name, parameters[i]);
                }
            }
            command.CommandText = sql;
            return command;
        }
    }
}
