using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Current account of one client: a header row and its detail rows, both created here.
    /// </summary>
    public class ContaCorrenteEstruturada
    {
        public ContaCorrente LinhaCabecalho { get; set; }

        public List<ContaCorrente> LinhasDetalhe { get; set; }

        public ContaCorrenteEstruturada()
        {
            LinhaCabecalho = new ContaCorrente();
            LinhasDetalhe = new List<ContaCorrente>();
        }
    }
}
