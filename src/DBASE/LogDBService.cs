using ServiceStack.OrmLite;
using System;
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
                return db.Select<LogFat>();
            }
        }

        /// <summary>
        /// Rows whose ClassName is one of the given names.
        /// </summary>
        public IEnumerable<LogFat> ReadAll(string[] classNames)
        {
            return ReadAll().Where(x => classNames.Contains(x.ClassName)).ToList();
        }

        /// <summary>
        /// Rows of the given class names recorded for one user.
        /// </summary>
        public IEnumerable<LogFat> ReadAll(string[] classNames, string idUtilizador)
        {
            return ReadAll(classNames).Where(x => x.IDUtilizador == idUtilizador).ToList();
        }

        /// <summary>
        /// Loads every log row into memory and then removes duplicate user ids. The cost grows with
        /// the size of the table.
        /// </summary>
        public IEnumerable<string> Users()
        {
            using (IDbConnection db = DBFactory.Open())
            {
                var rows = db.Select<LogFat>();
				return rows.ToArray().Select(x=>x.IDUtilizador).Distinct();
            }
        }

        /// <summary>
        /// Distinct user ids of the rows of the given class names whose Data falls between start
        /// and end, both days included: Data holds only the day.
        /// </summary>
        public IEnumerable<string> Users(string[] classNames, DateTime start, DateTime end)
        {
            return ReadAll(classNames)
                .Where(x => x.Data.Date >= start.Date && x.Data.Date <= end.Date)
                .Select(x => x.IDUtilizador)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Distinct class names, found the same way by loading the full table.
        /// </summary>
        public IEnumerable<string> Logs()
        {
            using (IDbConnection db = DBFactory.Open())
            {
                var rows = db.Select<LogFat>();
                return rows.ToArray().Select(x => x.ClassName).Distinct();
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
