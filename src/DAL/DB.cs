// ** SisoDb** 
using SisoDb;
using SisoDb.Sql2005;



namespace Faturacao.DAL
{
    /// <summary>
    /// SQL Server Database Connexion
    /// </summary>
    internal static class DB
    {
        static object InitLock = new object();
        static bool Created = false;
        static ISisoDatabase Connection = null;

        internal static ISession GetSession()
        {
            Init();
            return Connection.BeginSession();
        }

        internal static ISisoDatabase GetConnection()
        {
            Init();
            return Connection;
        }

        /// <summary>
        /// Resets the whole SisoDb store through its maintenance API. It calls Init first, so it
        /// works on first use too.
        /// </summary>
        internal static void ResetData()
        {
            Init();
            Connection.Maintenance.Reset();
        }

        /// <summary>
        /// Double-checked lock: the first test skips the lock once the database exists, and the
        /// second stops two threads that both waited on the lock from creating it twice.
        /// </summary>
        static void Init()
        {
            if (Created)
                return;

            lock (InitLock)
            {
                if (Created)
                    return;

                var connectionInfo = new Sql2005ConnectionInfo(InovarMais.Core.SQL.GetConnectionString(InovarMais.Core.Shared.BdItem.Faturacao));
                Connection = new Sql2005DbFactory().CreateDatabase(connectionInfo);
                Connection.InitializeExisting();
                // Set only after InitializeExisting succeeds, so if an exception occurs the next
                // call tries again.
                Created = true;
            }
        }
    }
}
