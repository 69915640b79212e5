/*
 * Shares one OrmLite SQL Server connection factory, built from the Faturacao connection string,
 * with derived services.
 */
using ServiceStack.OrmLite;
using InovarMais.Core;
using Faturacao.DBASE.Models;

namespace Faturacao.DBASE
{
    public class BaseService
    {
        public static OrmLiteConnectionFactory DBFactory = new OrmLiteConnectionFactory(SQL.GetConnectionString(InovarMais.Core.Shared.BdItem.Faturacao), SqlServerDialect.Provider);
    }
}
