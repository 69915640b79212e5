using System.Collections.Generic;
using System.Linq;
using Faturacao.DAL;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Students' financial guardians kept in the document store.
    /// </summary>
    public class ResponsaveisFinanceiros : API
    {
        private string CnnStr;

        public ResponsaveisFinanceiros(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        /// <summary>
        /// The student's guardians in the order of their ids.
        /// </summary>
        public List<Responsavel> GetResponsaveisAluno(int IdAluno)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<Responsavel>().Where(x => x.IdAluno == IdAluno).ToList().OrderBy(x => x.Id).ToList();
            }
        }

        public Dictionary<int, Responsavel> GetDc()
        {
            using (var session = DB.GetSession())
            {
                return session.Query<Responsavel>().ToList().ToDictionary(x => x.Id);
            }
        }
    }
}
