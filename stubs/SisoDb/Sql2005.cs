// Stand-in for SisoDb.Sql2005 (not served as a package): builds the SQLite-backed document store
// of SisoDb; the "Sql2005" connection string here is an SQLite one ("Data Source=/path/file.db").

using System;

namespace SisoDb.Sql2005
{
    public class Sql2005ConnectionInfo
    {
        /// <summary>
        /// An SQLite connection string, for example "Data Source=/var/lib/faturacao/faturacao.db".
        /// </summary>
        public Sql2005ConnectionInfo(string connectionString)
        {
            if (String.IsNullOrWhiteSpace(connectionString))
            {
                throw new ArgumentException("An SQLite connection string is needed.", "connectionString");
            }
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; private set; }
    }

    public class Sql2005DbFactory
    {
        public ISisoDatabase CreateDatabase(Sql2005ConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }
            return new SqliteSisoDatabase(connectionInfo.ConnectionString);
        }
    }
}
