// Stand-in for ServiceStack.OrmLite (v3 API, not served as a package): reads and writes the rows
// of a class's table (table = class name, one column per public property) in SQLite. It creates
// no table: the schema is made by the caller.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ServiceStack.DataAnnotations;

namespace ServiceStack.OrmLite
{
    public static class OrmLiteReadExtensions
    {
        /// <summary>
        /// Every row of T's table, columns matched to properties by name (ignoring case).
        /// </summary>
        public static List<T> Select<T>(this IDbConnection db) where T : new()
        {
            ModelDefinition model = ModelDefinition.For(typeof(T));
            using (IDbCommand command = db.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + model.QuotedTable;
                return Read<T>(command, model);
            }
        }

        /// <summary>
        /// The row of T's table whose primary key is id, or default(T) when there is none.
        /// </summary>
        public static T GetById<T>(this IDbConnection db, object id) where T : new()
        {
            ModelDefinition model = ModelDefinition.For(typeof(T));
            using (IDbCommand command = db.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + model.QuotedTable + " WHERE "
                    + ModelDefinition.Quote(model.PrimaryKey.Name) + " = @id";
                ModelDefinition.AddParameter(command, "@id", id);
                List<T> rows = Read<T>(command, model);
                return rows.Count > 0 ? rows[0] : default(T);
            }
        }

        /// <summary>
        /// The rowid of the last row this connection inserted (SQLite's last_insert_rowid()).
        /// </summary>
        public static long GetLastInsertId(this IDbConnection db)
        {
            using (IDbCommand command = db.CreateCommand())
            {
                command.CommandText = "SELECT last_insert_rowid()";
                return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }

        static List<T> Read<T>(IDbCommand command, ModelDefinition model) where T : new()
        {
            List<T> list = new List<T>();
            using (IDataReader reader = command.ExecuteReader())
            {
                PropertyInfo[] targets = new PropertyInfo[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    targets[i] = model.Find(reader.GetName(i));
                }
                while (reader.Read())
                {
                    object item = new T();
                    for (int i = 0; i < targets.Length; i++)
                    {
                        if (targets[i] == null || reader.IsDBNull(i))
                        {
                            continue;
                        }
                        targets[i].SetValue(item, ModelDefinition.FromDb(reader.GetValue(i), targets[i].PropertyType));
                    }
                    list.Add((T)item);
                }
            }
            return list;
        }
    }

    public static class OrmLiteWriteExtensions
    {
        /// <summary>
        /// Inserts obj as a new row of T's table: every public property except [AutoIncrement]
        /// ones. Returns the number of rows inserted; the new id is read with GetLastInsertId.
        /// </summary>
        public static long Insert<T>(this IDbConnection db, T obj)
        {
            ModelDefinition model = ModelDefinition.For(typeof(T));
            List<PropertyInfo> columns = model.Columns.Where(p => !model.IsAutoIncrement(p)).ToList();
            using (IDbCommand command = db.CreateCommand())
            {
                List<string> names = new List<string>();
                List<string> values = new List<string>();
                for (int i = 0; i < columns.Count; i++)
                {
                    names.Add(ModelDefinition.Quote(columns[i].Name));
                    values.Add("@p" + i);
                    ModelDefinition.AddParameter(command, "@p" + i, columns[i].GetValue(obj));
                }
                command.CommandText = "INSERT INTO " + model.QuotedTable + " (" + String.Join(", ", names) + ") VALUES (" + String.Join(", ", values) + ")";
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes every other public property of obj to the row with obj's primary key. Returns the
        /// number of rows changed (0 when there is no such row).
        /// </summary>
        public static int Update<T>(this IDbConnection db, T obj)
        {
            ModelDefinition model = ModelDefinition.For(typeof(T));
            PropertyInfo key = model.PrimaryKey;
            List<PropertyInfo> columns = model.Columns.Where(p => p != key && !model.IsAutoIncrement(p)).ToList();
            using (IDbCommand command = db.CreateCommand())
            {
                List<string> sets = new List<string>();
                for (int i = 0; i < columns.Count; i++)
                {
                    sets.Add(ModelDefinition.Quote(columns[i].Name) + " = @p" + i);
                    ModelDefinition.AddParameter(command, "@p" + i, columns[i].GetValue(obj));
                }
                ModelDefinition.AddParameter(command, "@id", key.GetValue(obj));
                command.CommandText = "UPDATE " + model.QuotedTable + " SET " + String.Join(", ", sets)
                    + " WHERE " + ModelDefinition.Quote(key.Name) + " = @id";
                return command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// A class as a table: its name, its public read-write properties as columns, its key.
    /// </summary>
    sealed class ModelDefinition
    {
        static readonly ConcurrentDictionary<Type, ModelDefinition> Cache = new ConcurrentDictionary<Type, ModelDefinition>();

        ModelDefinition(Type type)
        {
            QuotedTable = Quote(type.Name);
            Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetGetMethod() != null && p.GetSetMethod() != null
                    && p.GetIndexParameters().Length == 0)
                .ToList();
            PrimaryKey = Columns.First(p => p.IsDefined(typeof(PrimaryKeyAttribute), true));
        }

        internal static ModelDefinition For(Type type)
        {
            return Cache.GetOrAdd(type, t => new ModelDefinition(t));
        }

        internal string QuotedTable { get; private set; }

        internal List<PropertyInfo> Columns { get; private set; }

        /// <summary>
        /// The [PrimaryKey] property.
        /// </summary>
        internal PropertyInfo PrimaryKey { get; private set; }

        internal bool IsAutoIncrement(PropertyInfo property)
        {
            return property.IsDefined(typeof(AutoIncrementAttribute), true);
        }

        internal PropertyInfo Find(string column)
        {
            return Columns.FirstOrDefault(p => String.Equals(p.Name, column, StringComparison.OrdinalIgnoreCase));
        }

        internal static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        internal static void AddParameter(IDbCommand command, string name, object value)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = ToDb(value);
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// A property value as SQLite stores it: DateTime as ISO text, bool as 0/1, null as NULL.
        /// </summary>
        static object ToDb(object value)
        {
            if (value == null)
            {
                return DBNull.Value;
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return (bool)value ? 1L : 0L;
            }
            return value;
        }

        /// <summary>
        /// A value read from SQLite (long, double or string) as the property's type.
        /// </summary>
        internal static object FromDb(object value, Type propertyType)
        {
            if (propertyType == typeof(DateTime))
            {
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (propertyType == typeof(bool))
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
            return Convert.ChangeType(value, propertyType, CultureInfo.InvariantCulture);
        }
    }
}
