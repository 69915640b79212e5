using System.Collections.Generic;
using System.Linq;
using Faturacao.DAL;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Local catalogue of products and services kept in the document store.
    /// </summary>
    public class ArtigosServicos : API
    {
        private string CnnStr;

        public ArtigosServicos(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        public List<Artigos> Get()
        {
            using (var session = DB.GetSession())
            {
                return session.Query<Artigos>().ToList();
            }
        }

        /// <summary>
        /// The product with that reference, or null.
        /// </summary>
        public Artigos Get(string Referencia)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<Artigos>().Where(x => x.Referencia == Referencia).FirstOrDefault();
            }
        }

        public Dictionary<int, Artigos> GetDcArtigos()
        {
            return Get().ToDictionary(x => x.Id);
        }

        /// <summary>
        /// Products by reference; of two with the same reference the first is kept.
        /// </summary>
        public Dictionary<string, Artigos> GetDcArtigosReferencia()
        {
            Dictionary<string, Artigos> Dc = new Dictionary<string, Artigos>();
            foreach (Artigos Art in Get().Where(x => x.Referencia != null))
            {
                if (!Dc.ContainsKey(Art.Referencia))
                {
                    Dc.Add(Art.Referencia, Art);
                }
            }
            return Dc;
        }
    }
}
