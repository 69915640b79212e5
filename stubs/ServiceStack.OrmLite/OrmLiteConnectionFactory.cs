// Stand-in for ServiceStack.OrmLite (v3 API, not served as a package): opens connections to an
// SQLite database (Microsoft.Data.Sqlite); the dialect given is accepted and not used.

using System;
using System.Data;
using Microsoft.Data.Sqlite;

namespace ServiceStack.OrmLite
{
    /// <summary>
    /// The SQL dialect a factory was built with. Only SQLite is spoken here, whatever the dialect.
    /// </summary>
    public interface IOrmLiteDialectProvider
    {
    }

    public static class SqlServerDialect
    {
        static readonly IOrmLiteDialectProvider provider = new SqlServerOrmLiteDialectProvider();

        public static IOrmLiteDialectProvider Provider
        {
            get { return provider; }
        }

        sealed class SqlServerOrmLiteDialectProvider : IOrmLiteDialectProvider
        {
        }
    }

    public class OrmLiteConnectionFactory
    {
        /// <summary>
        /// How long a statement waits for another connection's lock before failing.
        /// </summary>
        const int BusyTimeoutMilliseconds = 30000;

        readonly string connectionString;

        /// <summary>
        /// connectionString is an SQLite one, for example "Data Source=/var/lib/faturacao/faturacao.db".
        /// </summary>
        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider)
        {
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("An SQLite connection string is needed.", "connectionString");
            }
            this.connectionString = connectionString;
        }

        /// <summary>
        /// A new, open SQLite connection; the caller disposes it.
        /// </summary>
        public IDbConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            try
            {
                connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA busy_timeout = " + BusyTimeoutMilliseconds;
                    command.ExecuteNonQuery();
                }
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }
    }
}
