/*
 * Records the outcome of issuing one document in a run: the agenda, the user and the processing
 * time, the document's identity and total, the client, whether it succeeded, and the message.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// One row of the report of a document-issuing run.
    /// </summary>
    public class RelatorioProcessamentoDocs
    {
        public int IdAgenda { get; set; }
        public DateTime DataProcessamento { get; set; }
        public string DocGuid { get; set; }
        public DateTime DataDoc { get; set; }
        public string IdDoc { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public string Mensagem { get; set; }
        public string NomeCliente { get; set; }
        public string NifCliente { get; set; }
        public bool Sucesso { get; set; }
        public string IdUtilizador { get; set; }
        public double TotalDocumento { get; set; }

        /// <summary>
        /// Every property is set from the positional argument of the same name. Neighbouring
        /// parameters share types (DataProcessamento and DataDoc; IdDoc, TipoDoc and Serie;
        /// Mensagem, NomeCliente and NifCliente), so swapping two of them still compiles and
        /// silently stores the wrong value. Named arguments at call sites avoid this. There is no
        /// parameterless constructor.
        /// </summary>
        public RelatorioProcessamentoDocs(int IdAgenda, DateTime DataProcessamento, string DocGuid, DateTime DataDoc, string IdDoc, string TipoDoc, string Serie, int Numero, string Mensagem, string NomeCliente, string NifCliente, bool Sucesso, string IdUtilizador, double TotalDocumento)
        {
            this.IdAgenda = IdAgenda;
            this.DataProcessamento = DataProcessamento;
            this.DocGuid = DocGuid;
            this.DataDoc = DataDoc;
            this.IdDoc = IdDoc;
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            this.Numero = Numero;
            this.Mensagem = Mensagem;
            this.NomeCliente = NomeCliente;
            this.NifCliente = NifCliente;
            this.Sucesso = Sucesso;
            this.IdUtilizador = IdUtilizador;
            this.TotalDocumento = TotalDocumento;
        }
    }
}
