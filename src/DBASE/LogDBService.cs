using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Faturacao.DBASE.Models;
using InovarMais.Core;

namespace Faturacao.DBASE
{
    public class LogDBService : BaseService
    {
        IEnumerable<LogFat> ReadAll()
        {
            using (IDbConnection db = DBFactory.Open())
            {
                var shipments = db.Select<LogFat>();
                return shipments;
            }
        }

        /// <summary>
        /// Loads every log row into memory and then removes duplicate user ids. The cost grows with
        /// the size of the table.
        /// </summary>
        public IEnumerable<string> Users()
        {
            using (IDbConnection db = DBFactory.Open())
            {
                var shipments = db.Select<LogFat>();
				return shipments.ToArray().Select(x=>x.IDUtilizador).Distinct();
            }
        }

        /// <summary>
        /// Distinct class names, found the same way by loading the full table.
        /// </summary>
        public IEnumerable<string> Logs()
        {
            using (IDbConnection db = DBFactory.Open())
            {
                var shipments = db.Select<LogFat>();
                return shipments.ToArray().Select(x => x.ClassName).Distinct();
            }
        }


        /// <summary>
        /// Grava logs diretamente na db
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        public LogFat Save(LogFat log)
        {
            using (IDbConnection db = DBFactory.Open())
            {
                // OrmLite's Save inserts or updates by primary key; the connection is closed when
                // the call returns.
                return db.Save(log);
            }
        }
    }
}
