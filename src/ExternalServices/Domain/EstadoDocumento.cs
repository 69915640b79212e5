namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que armazena dados relativos a um documento
    /// </summary>
    /// <remarks>
    /// Armazena o estado do documento, tipo de documento, serie, numero, origem e outros dadops
    /// </remarks>
    public class EstadoDocumento
    {
        /// <summary>
        /// Propriedade que representa a identificação do documento
        /// </summary>
        public string Documento
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa o ID do Documento
        /// </summary>
        public string IdCabecDoc
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa o estado do documento
        /// </summary>
        public string Estado
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que indica se o documento se encontra anulado
        /// </summary>
        public bool Anulado
        {
            get;
            set;
        }

        /// <summary>
        /// Construtor por defeito que inicializa as inscrições com ""
        /// </summary>
        public EstadoDocumento()
        {
            this.Documento = "";
            this.IdCabecDoc = "";
            // Anulado is not set here and defaults to false.
            this.Estado = "";
        }

        /// <summary>
        /// Construtor por parâmetros
        /// </summary>
        /// <returns>Objecto estado documento</returns>
        /// <param name="Doc">Documento</param>
        /// <param name="Id">ID documento</param>
        /// <param name="Estado">Estado documento</param>
        public EstadoDocumento(string Doc, string Id, string Estado, bool Anulado)
        {
            this.Documento = Doc;
            this.IdCabecDoc = Id;
            this.Estado = Estado;
            this.Anulado = Anulado;
        }
    }
}
