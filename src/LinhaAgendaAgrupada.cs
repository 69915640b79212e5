using System.Collections.Generic;

namespace Faturacao
{
    /// <summary>
    /// Schedule lines invoiced together: the principal line and the others of the same charge.
    /// Linhas stays null for a single student line with no guardians.
    /// </summary>
    public class LinhaAgendaAgrupada
    {
        public LinhaAgenda LinhaPrincipal { get; set; }
        public List<LinhaAgenda> Linhas { get; set; }
        public bool SaoNotasDeCredito { get; set; }
    }
}
