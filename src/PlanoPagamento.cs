using System.Collections.Generic;

namespace Faturacao
{
    /// <summary>
    /// Payment plan: the lines applied to a schedule and the series to use per document type.
    /// </summary>
    public class PlanoPagamento
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public List<LinhasPlano> LinhasPlano { get; set; }

        /// <summary>
        /// Series per document type code (FA, FR, FP, NC).
        /// </summary>
        public Dictionary<string, string> Series { get; set; }

        public PlanoPagamento()
        {
            Nome = "";
            LinhasPlano = new List<LinhasPlano>();
            Series = new Dictionary<string, string>();
        }

        /// <summary>
        /// The plan's series for the document type, or "" when it has none.
        /// </summary>
        public string EscolheSeriePlano(string TipoDocumento)
        {
            string Serie;
            if (Series != null && Series.TryGetValue(TipoDocumento, out Serie) && Serie != null)
            {
                return Serie;
            }
            return "";
        }
    }
}
