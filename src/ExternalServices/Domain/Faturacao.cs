/*
 * Plain data holders for the external services: an employee's key and name, and an agenda id
 * paired with a document history entry so both travel together.
 */
namespace Faturacao.ExternalServices.Domain
{
    public class Funcionario
    {
        public int PK_Funcionario { get; set; }
        public string Nome { get; set; }

        public Funcionario() { }
    }


    /// <summary>
    /// Classe Auxiliar com relacionamento documento-agenda
    /// </summary>
    public class AgendaDocumento
    {
        public int IdAgenda { get; set; }
        public DocumentosHistorico Doc { get; set; }

        /// <summary>
        /// Stores both arguments as given; neither is checked, so Doc may be null.
        /// </summary>
        public AgendaDocumento(int IdAgenda, DocumentosHistorico Doc)
        {
            this.IdAgenda = IdAgenda;
            this.Doc = Doc;
        }
    }
}
