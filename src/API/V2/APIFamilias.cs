/*
 * Reads, upserts and deletes Familias and SubFamilias documents through SisoDb. Each method opens
 * an ISession and disposes it before returning, so no session or state is shared between calls.
 * Subfamilies are tied to a family only by their Familia string, which the filtered GetSubFamilias
 * overload compares for equality. Both Save methods and both Apaga methods key on the entity's Id.
 */
using System.Collections.Generic;
using System.Linq;
using Faturacao.DAL;
using Faturacao.ExternalServices.Domain;
using MilaLia.Core;
using MilaLia.Core.Extensions.Data;
using SisoDb;






namespace Faturacao.API.V2
{
    public class APIFamilias : API
    {
        private string CnnStr;
        
        public APIFamilias(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }
        
        public List<Familias> GetFamilias()
        {
            using (ISession session = DB.GetSession())
            {
                return session.Query<Familias>().ToList().ToList();
            }
        }

        public List<SubFamilias> GetSubFamilias(string familia)
        {
            using (ISession session = DB.GetSession())
            {
                // Exact equality on Familia, so case or spacing differences do not match, and a
                // family with no subfamilies yields an empty list rather than null.
                return session.Query<SubFamilias>().Where(x => x.Familia == familia).ToList().ToList();
            }
        }

        public List<SubFamilias> GetSubFamilias()
        {
            using (ISession session = DB.GetSession())
            {
                return session.Query<SubFamilias>().ToList().ToList();
            }
        }

        public Familias SaveFamilia(Familias familia)
        {

            using (ISession session = DB.GetSession())
            {
                // Upsert by Id: an existing document is updated, otherwise it is inserted, and the
                // same instance passed in is returned.
                if (session.Exists<Familias>(familia.Id))
                {
                    session.Update(familia);
                }
                else
                {                   
                    session.Insert(familia);
                }
                return familia;
            }
        }

        public SubFamilias SaveSubFamilia(SubFamilias subfamilia)
        {

            using (ISession session = DB.GetSession())
            {
                // Same upsert rule as SaveFamilia, keyed on the subfamily's Id.
                if (session.Exists<SubFamilias>(subfamilia.Id))
                {
                    session.Update(subfamilia);
                }
                else                
                {
                    session.Insert(subfamilia);                   
                }
                return subfamilia;
            }


        }

        public void ApagaSubFamilia(SubFamilias subfamilia)
        {
            using (ISession session = DB.GetSession())
            {
                // The existence check makes deleting an Id that is not stored a silent no-op, so
                // DeleteById is never called for it.
                if (session.Exists<SubFamilias>(subfamilia.Id))
                {
                    session.DeleteById<SubFamilias>(subfamilia.Id);
                }                
            }
        }

        public void ApagaFamilia(Familias familia)
        {
            using (ISession session = DB.GetSession())
            {
                // Deleting a missing family is likewise a no-op.
                if (session.Exists<Familias>(familia.Id))
                {
                    session.DeleteById<Familias>(familia.Id);
                }
            }
        } 
    }
}
