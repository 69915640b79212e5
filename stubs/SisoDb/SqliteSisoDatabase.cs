// Stand-in for SisoDb (not served as a package): a document store kept in SQLite. One table per
// stored type (named after the type) with the columns Id and Json; the table SisoDbStructures
// lists those tables so that Reset empties them and nothing else in the same database file.

using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace SisoDb
{
    sealed class SqliteSisoDatabase : ISisoDatabase, ISisoDbMaintenance
    {
        const string StructuresTable = "SisoDbStructures";

        /// <summary>
        /// How long an operation waits for another connection's lock before failing.
        /// </summary>
        const int BusyTimeoutMilliseconds = 30000;

        readonly string connectionString;

        internal SqliteSisoDatabase(string connectionString)
        {
            // Fails early, with SQLite's own message, on a connection string that isn't SQLite's.
            new SqliteConnectionStringBuilder(connectionString);
            this.connectionString = connectionString;
        }

        public ISisoDbMaintenance Maintenance
        {
            get { return this; }
        }

        public ISession BeginSession()
        {
            return new SqliteSession(this);
        }

        public void InitializeExisting()
        {
            using (SqliteConnection connection = Open())
            {
                Execute(connection, null, "CREATE TABLE IF NOT EXISTS " + StructuresTable + " (Name TEXT PRIMARY KEY NOT NULL)");
            }
        }

        public void Reset()
        {
            using (SqliteConnection connection = Open())
            {
                Execute(connection, null, "CREATE TABLE IF NOT EXISTS " + StructuresTable + " (Name TEXT PRIMARY KEY NOT NULL)");
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    List<string> names = new List<string>();
                    using (SqliteCommand command = Command(connection, transaction,
                        "SELECT s.Name FROM " + StructuresTable + " s JOIN sqlite_master m ON m.type = 'table' AND m.name = s.Name"))
                    {
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                names.Add(reader.GetString(0));
                            }
                        }
                    }
                    foreach (string name in names)
                    {
                        Execute(connection, transaction, "DELETE FROM \"" + name.Replace("\"", "\"\"") + "\"");
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// A new open connection; each operation uses its own, so sessions share nothing.
        /// </summary>
        internal SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            try
            {
                connection.Open();
                Execute(connection, null, "PRAGMA busy_timeout = " + BusyTimeoutMilliseconds);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Creates the table of a stored type when it is missing. Called outside any transaction.
        /// </summary>
        internal void EnsureTable(SqliteConnection connection, StructureSchema schema)
        {
            using (SqliteCommand command = Command(connection, null, "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $name"))
            {
                command.Parameters.AddWithValue("$name", schema.Name);
                if (Convert.ToInt64(command.ExecuteScalar()) > 0)
                {
                    return;
                }
            }
            using (SqliteTransaction transaction = connection.BeginTransaction())
            {
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS " + StructuresTable + " (Name TEXT PRIMARY KEY NOT NULL)");
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS " + schema.QuotedName
                    + " (Id INTEGER PRIMARY KEY NOT NULL, Json TEXT NOT NULL)");
                using (SqliteCommand command = Command(connection, transaction, "INSERT OR IGNORE INTO " + StructuresTable + " (Name) VALUES ($name)"))
                {
                    command.Parameters.AddWithValue("$name", schema.Name);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        internal static SqliteCommand Command(SqliteConnection connection, SqliteTransaction transaction, string sql)
        {
            SqliteCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            command.CommandTimeout = BusyTimeoutMilliseconds / 1000;
            return command;
        }

        internal static int Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
        {
            using (SqliteCommand command = Command(connection, transaction, sql))
            {
                return command.ExecuteNonQuery();
            }
        }
    }
}
