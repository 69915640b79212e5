using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// An employee with his permission per functionality, as shown on the permissions screen.
    /// </summary>
    public class FuncionarioPermissoes
    {
        public int FK_Funcionario { get; set; }

        public string Nome { get; set; }

        public List<PermissaoFuncionario> Permissoes { get; set; }
    }
}
