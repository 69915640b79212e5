/*
 * Stores FacLog records through a database session. Save updates the row when a record with the
 * same Id already exists and inserts it otherwise.
 */
using System;
using Faturacao.DAL;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.API.V2
{
    public class APIFacLog : API
    {

        private string CnnStr;

        public APIFacLog(String identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        public void Save(FacLog Dados)
        {
            using (var db = DB.GetSession())
            {
                // The check by Id picks update or insert, so one Save call handles both new and
                // changed records.
                if (db.Exists<FacLog>(Dados.Id))
                {
                    db.Update(Dados);
                }
                else
                {
                    db.Insert(Dados);                    
                }
            }
        }
    }
}
