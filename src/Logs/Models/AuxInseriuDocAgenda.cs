/*
 * Log entry for a document inserted into an agenda. HumanName returns a fixed label, and the
 * settable properties carry the document id, number, type, series, agenda id and a message.
 */
namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Log model: documento inserido numa agenda.
    /// </summary>
    public class AuxInseriuDocAgenda : IDesc
    {
        public string HumanName
        {
            get { return "Inserção de documento na agenda"; }
        }

        public string IDDoc { get; set; }

        public string NumDoc { get; set; }

        public string TipoDoc { get; set; }

        public string Serie { get; set; }

        public int IdAgenda { get; set; }

        public string Mensagem { get; set; }
    }
}
