/*
 * Holds the free-text observations attached to one document, keyed by its document id.
 */
namespace Faturacao.ExternalServices.Domain
{
    public class DocumentoObservacoes
    {

        public int Id
        {
            get;
            set;
        }

        public string IdDoc
        {
            get;
            set;
        }

        public string Observacao
        {
            get;
            set;
        }

        /// <summary>
        /// Starts with Id 0 and empty strings rather than null.
        /// </summary>
        public DocumentoObservacoes()
        {
            Id = 0;
            IdDoc = "";
            Observacao = "";
        }
    }


}
