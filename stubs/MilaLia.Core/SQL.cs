// Stand-in for MilaLia.Core (the maker's library, not served as a package): SQL.Q runs a query on
// an SQLite database (Microsoft.Data.Sqlite) and returns the rows as a DataTable.

using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace MilaLia.Core
{
    public static class SQL
    {
        /// <summary>
        /// Runs sql, as written, on the SQLite database of connectionString and returns its result
        /// rows; each column holds the values as SQLite gives them (long, double, string).
        /// </summary>
        public static DataTable Q(string connectionString, string sql)
        {
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("An SQLite connection string is needed.", "connectionString");
            }

            DataTable table = new DataTable();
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
                            table.Columns.Add(reader.GetName(i), typeof(object));
                        }
                        while (reader.Read())
                        {
                            object[] values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            table.Rows.Add(values);
                        }
                    }
                }
            }
            table.AcceptChanges();
            return table;
        }
    }
}
