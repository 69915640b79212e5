using Faturacao.DAL;

namespace Faturacao.API.V2
{
    /// <summary>
    /// Guarda os ficheiros SEPA gerados (FicheiroSEPA).
    /// </summary>
    public class FichSEPA : API
    {
        private string CnnStr;
        public FichSEPA(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        /// <summary>
        /// Null quando não existe (por exemplo Id 0, remessa ainda sem ficheiro).
        /// </summary>
        public FicheiroSEPA Get(int id)
        {
            using (var _s = DB.GetSession())
            {
                return _s.GetById<FicheiroSEPA>(id);
            }
        }

        /// <summary>
        /// Insere ou atualiza pelo Id. Um ficheiro novo sem MsgId recebe um (SetMsgId) antes de ser
        /// inserido.
        /// </summary>
        public FicheiroSEPA Save(FicheiroSEPA Dados)
        {
            using (var _s = DB.GetSession())
            {
                if (_s.Exists<FicheiroSEPA>(Dados.Id))
                {
                    _s.Update<FicheiroSEPA>(Dados);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(Dados.MsgId))
                    {
                        Dados.SetMsgId();
                    }
                    _s.Insert<FicheiroSEPA>(Dados);
                }
                return Dados;
            }
        }
    }
}
