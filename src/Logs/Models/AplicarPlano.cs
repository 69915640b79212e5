using System.Collections.Generic;

namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Log model: plano de pagamento aplicado aos alunos.
    /// </summary>
    public class AplicarPlano : IDesc
    {
        public string HumanName
        {
            get { return "Aplicação de plano de pagamento"; }
        }

        public int IDPlano { get; set; }

        public List<int> IdsAlunos { get; set; }
    }
}
