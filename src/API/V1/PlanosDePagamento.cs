using System.Collections.Generic;
using System.Linq;
using Faturacao.DAL;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Payment plans kept in the document store. Each call reads fresh copies, so a caller may
    /// change what it gets.
    /// </summary>
    public class PlanosDePagamento : API
    {
        private string CnnStr;

        public PlanosDePagamento(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        /// <summary>
        /// The plan, or null when there is none with that id.
        /// </summary>
        public PlanoPagamento Get(int IdPlano)
        {
            using (var session = DB.GetSession())
            {
                return session.GetById<PlanoPagamento>(IdPlano);
            }
        }

        public List<PlanoPagamento> GetPorIds(List<int> IdsPlanos)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<PlanoPagamento>().Where(x => IdsPlanos.Contains(x.Id)).ToList();
            }
        }
    }
}
