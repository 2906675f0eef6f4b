// Stand-in for Entity Framework 6's model and value mapping (EF6 cannot run here): maps an entity class
// to its SQLite table and columns by name or by [Table]/[Key]/[Column]/[NotMapped], and converts values
// between .NET and what System.Data.SQLite stores (Guids as lowercase text, enums by name, bools 1/0).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TrainingManager.Stubs;

namespace System.Data.Entity
{
    internal sealed class ColumnMap
    {
        public PropertyInfo Property;
        public string Name;
        public object Get(object entity) { return Property.GetValue(entity, null); }
        public void Set(object entity, object dbValue) { Property.SetValue(entity, EntityMap.FromDb(dbValue, Property.PropertyType), null); }
    }

    internal sealed class EntityMap
    {
        private static readonly ConcurrentDictionary<Type, EntityMap> _maps = new ConcurrentDictionary<Type, EntityMap>();
        private static readonly ConcurrentDictionary<string, HashSet<string>> _tableColumns = new ConcurrentDictionary<string, HashSet<string>>();

        public Type Type;
        public string Table;
        public List<ColumnMap> Columns = new List<ColumnMap>();
        public List<ColumnMap> Keys = new List<ColumnMap>();

        public string QuotedTable { get { return "[" + Table + "]"; } }

        public static EntityMap For(Type type) { return _maps.GetOrAdd(type, Build); }

        private static EntityMap Build(Type type)
        {
            var map = new EntityMap { Type = type };
            var table = type.GetCustomAttribute<TableAttribute>(true);
            var name = table != null ? table.Name : type.Name;
            map.Table = name.Contains(".") ? name.Substring(name.LastIndexOf('.') + 1) : name;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || property.GetGetMethod() == null || property.GetSetMethod(true) == null) continue;
                if (!IsSimple(property.PropertyType) || property.IsDefined(typeof(NotMappedAttribute), true)) continue;
                var column = property.GetCustomAttribute<ColumnAttribute>(true);
                var columnName = column != null && !string.IsNullOrEmpty(column.Name) ? column.Name : property.Name;
                if (!seen.Add(columnName)) continue;
                map.Columns.Add(new ColumnMap { Property = property, Name = columnName });
            }

            map.Keys = map.Columns.Where(c => c.Property.IsDefined(typeof(KeyAttribute), true))
                .OrderBy(c => { var a = c.Property.GetCustomAttribute<ColumnAttribute>(true); return a != null ? a.Order : 0; })
                .ToList();
            // A type with no [Key] and no Id or <TypeName>Id column keeps an empty Keys list here
            // (KeyString then gives null), while EF6 rejects such an entity type when it builds
            // the model.
            if (map.Keys.Count == 0)
            {
                var key = map.Columns.FirstOrDefault(c => string.Equals(c.Property.Name, "Id", StringComparison.OrdinalIgnoreCase))
                          ?? map.Columns.FirstOrDefault(c => string.Equals(c.Property.Name, type.Name + "Id", StringComparison.OrdinalIgnoreCase));
                if (key != null) map.Keys.Add(key);
            }
            return map;
        }

        public static bool IsSimple(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) || t.IsEnum || t == typeof(string) || t == typeof(decimal)
                   || t == typeof(Guid) || t == typeof(DateTime) || t == typeof(byte[]);
        }

        /// <summary>True when the key is an int/long the database makes (0 on a new entity).</summary>
        public bool IsGeneratedKey(ColumnMap key, object entity)
        {
            var t = Nullable.GetUnderlyingType(key.Property.PropertyType) ?? key.Property.PropertyType;
            if (Keys.Count != 1 || (t != typeof(int) && t != typeof(long))) return false;
            var generated = key.Property.GetCustomAttribute<DatabaseGeneratedAttribute>(true);
            if (generated != null && generated.DatabaseGeneratedOption == DatabaseGeneratedOption.None) return false;
            var value = key.Get(entity);
            return value == null || Convert.ToInt64(value) == 0;
        }

        /// <summary>A text form of the entity's key, equal for equal keys (Guids and strings compared without case).</summary>
        public string KeyString(object entity)
        {
            return Keys.Count == 0 ? null : string.Join("\u0001", Keys.Select(k => Convert.ToString(ToDb(k.Get(entity)), CultureInfo.InvariantCulture).ToLowerInvariant()));
        }

        /// <summary>The columns of the table in the data file, read once (an empty set when the table is missing).</summary>
        public HashSet<string> TableColumnNames(SQLiteConnection connection)
        {
            return _tableColumns.GetOrAdd(SqliteDatabase.FilePath + "|" + Table.ToLowerInvariant(), _ =>
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA table_info(" + QuotedTable + ")";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read()) names.Add(Convert.ToString(reader["name"]));
                }
                return names;
            });
        }

        /// <summary>The mapped columns that the table has (all mapped columns if the table cannot be read).</summary>
        public List<ColumnMap> WritableColumns(SQLiteConnection connection)
        {
            var names = TableColumnNames(connection);
            // Mapped columns that the table lacks are left out of writes here, whereas EF6 writes
            // every mapped property and the database then fails on the unknown column.
            return names.Count == 0 ? Columns : Columns.Where(c => names.Contains(c.Name)).ToList();
        }

        public object Materialize(IDataRecord record)
        {
            var entity = Activator.CreateInstance(Type, true);
            var byName = Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < record.FieldCount; i++)
            {
                ColumnMap column;
                // Row fields with no mapped property are ignored here, and mapped properties
                // missing from the row keep their defaults, while EF6's SqlQuery materialization
                // throws when a mapped property has no matching column.
                if (byName.TryGetValue(record.GetName(i), out column)) column.Set(entity, ReadValue(record, i));
            }
            return entity;
        }

        /// <summary>Reads a field; System.Data.SQLite converts by declared type and throws on stored text it cannot parse, so fall back to the text.</summary>
        public static object ReadValue(IDataRecord record, int index)
        {
            try { return record.GetValue(index); }
            catch (FormatException) { }
            catch (InvalidCastException) { }
            try { return record.GetString(index); }
            catch (Exception) { return DBNull.Value; }
        }

        public static object ToDb(object value)
        {
            if (value == null || value is DBNull) return DBNull.Value;
            if (value is Guid) return ((Guid)value).ToString("D");
            // Enums are written by name here, while EF6 stores an enum property as its underlying
            // integer; FromDb reads either form back.
            if (value is Enum) return value.ToString();
            if (value is bool) return (bool)value ? 1L : 0L;
            return value;
        }

        public static object FromDb(object value, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || value is DBNull)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (t.IsInstanceOfType(value)) return value;
            var text = value as string;
            if (t == typeof(Guid))
            {
                var bytes = value as byte[];
                if (bytes != null && bytes.Length == 16) return new Guid(bytes);
                return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            if (t.IsEnum)
            {
                long number;
                if (text == null) return Enum.ToObject(t, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return Enum.ToObject(t, number);
                return Enum.Parse(t, text, true);
            }
            if (t == typeof(bool))
            {
                if (text == null) return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
                text = text.Trim();
                if (text == "1") return true;
                if (text == "0") return false;
                return bool.Parse(text);
            }
            if (t == typeof(DateTime))
            {
                if (text != null) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                if (value is long) return new DateTime((long)value);
                return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            }
            if (t == typeof(string))
            {
                if (value is Guid) return ((Guid)value).ToString("D");
                if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (t == typeof(byte[])) return text != null ? System.Text.Encoding.UTF8.GetBytes(text) : value;
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }

        public static void AddParameter(SQLiteCommand command, string name, object value)
        {
            command.Parameters.Add(new SQLiteParameter(name, ToDb(value)));
        }
    }
}
