/*
 * Reads and saves a single DadosCredor record by id, each call opening and disposing its own
 * database session from DB.GetSession.
 */
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using Faturacao.DAL;

namespace Faturacao.API.V2
{
    public class DadosDoCredor : API
    {
        private string CnnStr;
        public DadosDoCredor(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        public DadosCredor Get(int id)
        {
            using (var _s = DB.GetSession())
            {
                return _s.GetById<DadosCredor>(id);
            }
        }
        public DadosCredor Save(DadosCredor Dados)
        {
            using (var _s = DB.GetSession())
            {
                // Upserts the record: if a row with this Id already exists it is updated,
                // otherwise a new one is inserted, and the same object is returned.
                if (_s.Exists<DadosCredor>(Dados.Id))
                {
                    _s.Update<DadosCredor>(Dados);
                }
                else
                {
                    _s.Insert<DadosCredor>(Dados);
                }
                return Dados;
            }
        }
    }
}
