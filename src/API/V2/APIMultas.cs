using System.Collections.Generic;
using System.Linq;
using Faturacao.DAL;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// SisoDb-backed storage of the late-payment fine tiers.
    /// </summary>
    public class APIMultas : API
    {
        private string CnnStr;

        public APIMultas(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        public List<Multa> GetAll()
        {
            using (ISession session = DB.GetSession())
            {
                return session.Query<Multa>().ToList();
            }
        }

        /// <summary>
        /// Null when no fine has this Id.
        /// </summary>
        public Multa Get(int id)
        {
            using (ISession session = DB.GetSession())
            {
                return session.GetById<Multa>(id);
            }
        }

        /// <summary>
        /// Upsert by Id, like the family saves; a new fine (Id 0) gets its Id on insert.
        /// </summary>
        public Multa Save(Multa multa)
        {
            using (ISession session = DB.GetSession())
            {
                if (session.Exists<Multa>(multa.Id))
                {
                    session.Update(multa);
                }
                else
                {
                    session.Insert(multa);
                }
                return multa;
            }
        }

        /// <summary>
        /// Deleting a fine that does not exist does nothing.
        /// </summary>
        public void Delete(int id)
        {
            using (ISession session = DB.GetSession())
            {
                if (session.Exists<Multa>(id))
                {
                    session.DeleteById<Multa>(id);
                }
            }
        }
    }
}
