// Stand-in for SisoDb (not served as a package): a document store kept in SQLite. A query reads
// all documents of its type and keeps those that meet its Where conditions, in memory.

using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SisoDb
{
    sealed class SqliteQueryable<T> : ISisoQueryable<T> where T : class
    {
        readonly SqliteSession session;
        readonly StructureSchema schema;
        readonly List<Func<T, bool>> conditions;

        internal SqliteQueryable(SqliteSession session, StructureSchema schema, List<Func<T, bool>> conditions)
        {
            this.session = session;
            this.schema = schema;
            this.conditions = conditions;
        }

        public ISisoQueryable<T> Where(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException("predicate");
            }
            List<Func<T, bool>> more = new List<Func<T, bool>>(conditions);
            more.Add(predicate.Compile());
            return new SqliteQueryable<T>(session, schema, more);
        }

        public List<T> ToList()
        {
            return session.Load<T>(schema, conditions, false);
        }

        public T FirstOrDefault()
        {
            List<T> found = session.Load<T>(schema, conditions, true);
            return found.Count > 0 ? found[0] : null;
        }
    }
}
