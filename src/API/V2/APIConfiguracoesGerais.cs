/*
 * Reads and upserts the single stored ConfiguracoesGerais document through SisoDb, with each call
 * opening its own ISession and disposing it before it returns.
 */
using System.Linq;
using Faturacao.DAL;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V2
{
    public class APIConfiguracoesGerais : API
    {
        private string CnnStr;

        public APIConfiguracoesGerais(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        public ConfiguracoesGerais Get()
        {
            using (ISession session = DB.GetSession())
            {
                // Returns the first stored document, or null when none has been saved yet.
                return session.Query<ConfiguracoesGerais>().FirstOrDefault();
            }
        }

        public ConfiguracoesGerais Save(ConfiguracoesGerais Dados)
        {

            using (ISession session = DB.GetSession())
            {
                // Upsert keyed by Dados.Id: updates when a document with that Id exists, otherwise
                // inserts, and returns the caller's own instance.
                if (session.Exists<ConfiguracoesGerais>(Dados.Id))
                {
                    session.Update(Dados);
                }
                else
                {
                    session.Insert(Dados);
                }
                return Dados;
            }
        }
        
    }
}
