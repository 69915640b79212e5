// Stand-in for MilaLia.Core (the maker's library, not served as a package): SQL.Q runs a query on
// an SQLite database (Microsoft.Data.Sqlite) and returns the rows as a DataTable.

using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;

namespace MilaLia.Core
{
    public static class SQL
    {
        /// <summary>
        /// Runs sql, as written, on the SQLite database of connectionString and returns its result
        /// rows (empty table, no columns, for a statement that returns none). Column types come from
        /// the values read: integers give long, integers mixed with reals give double, text gives
        /// string, blobs give byte[]; a column with mixed or no non-null values is typeof(object).
        /// </summary>
        public static DataTable Q(string connectionString, string sql)
        {
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("An SQLite connection string is needed.", "connectionString");
            }

            List<string> names = new List<string>();
            List<object[]> rows = new List<object[]>();

            using (SqliteConnection connection = new SqliteConnection(connectionString))
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            names.Add(reader.GetName(i));
                        }
                        while (reader.Read())
                        {
                            object[] values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            rows.Add(values);
                        }
                    }
                }
            }

            DataTable table = new DataTable();
            for (int i = 0; i < names.Count; i++)
            {
                table.Columns.Add(UniqueName(table, names[i]), ColumnType(rows, i));
            }

            table.BeginLoadData();
            foreach (object[] values in rows)
            {
                object[] converted = new object[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    Type type = table.Columns[i].DataType;
                    object value = values[i];
                    if (value == null || value is DBNull || type == typeof(object) || type.IsInstanceOfType(value))
                    {
                        converted[i] = value ?? DBNull.Value;
                    }
                    else
                    {
                        converted[i] = Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                table.Rows.Add(converted);
            }
            table.EndLoadData();
            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// SQLite allows two result columns of the same name; a DataTable does not, so a repeated
        /// name gets a number after it (Nome, Nome1, ...).
        /// </summary>
        static string UniqueName(DataTable table, string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                name = "Column";
            }
            string candidate = name;
            int n = 1;
            while (table.Columns.Contains(candidate))
            {
                candidate = name + n;
                n++;
            }
            return candidate;
        }

        static Type ColumnType(List<object[]> rows, int column)
        {
            Type found = null;
            foreach (object[] values in rows)
            {
                object value = values[column];
                if (value == null || value is DBNull)
                {
                    continue;
                }
                Type type = value.GetType();
                if (found == null || found == type)
                {
                    found = type;
                }
                else if ((found == typeof(long) && type == typeof(double)) || (found == typeof(double) && type == typeof(long)))
                {
                    found = typeof(double);
                }
                else
                {
                    return typeof(object);
                }
            }
            return found ?? typeof(object);
        }
    }
}
