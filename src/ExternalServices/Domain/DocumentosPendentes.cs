using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Class que armazena dados de um documento pendente de pagamento de um cliente
    /// </summary>
    public class DocumentosPendentes
    {
       
        /// <summary>
        /// Id do documento original
        /// </summary>
        public string IdDoc
        {
            // LinhasPendentes is never created by either constructor and stays null until a caller
            // assigns it.
            get; set;
        }

        /// <summary>
        /// Identificação do documento original
        /// </summary>
        public string Documento
        {
            get; set;
        }

        /// <summary>
        /// Valor Total do documento original
        /// </summary>
        public double Total
        {
            get; set;
        }

        /// <summary>
        /// Valor pendente do documento original
        /// </summary>
        public double Pendente
        {
            get; set;
        }

        /// <summary>
        /// Data de emissão do documento original
        /// </summary>
        public DateTime DataDoc
        {
            get; set;
        }

        /// <summary>
        /// Data de Vencimento do documento origianal
        /// </summary>
        public DateTime DataVenc
        {
            get; set;
        }

        /// <summary>
        /// Data de emissão do documento original em string
        /// </summary>
        public string DataDocStr
        {
            get; set;
        }

        /// <summary>
        /// Data de vencimento do documento original em string
        /// </summary>
        public string DataVencStr
        {
            get; set;
        }

        /// <summary>
        /// NIF da entidade
        /// </summary>
        public string Nif
        {
            get; set;
        }

        /// <summary>
        /// Tipo de documento
        /// </summary>
        public string TipoDoc
        {
            get; set;
        }

        /// <summary>
        /// Serie do documento
        /// </summary>
        public string Serie
        {
            get; set;
        }

        /// <summary>
        /// Número do documento
        /// </summary>
        public int Numero
        {
            get; set;
        }

        /// <summary>
        /// Valor a pagar do documento
        /// </summary>
        public double ValorAPagar
        {
            get; set;
        }

        /// <summary>
        /// Nome do cliente
        /// </summary>
        public string NomeCliente
        {
            get; set;
        }

        /// <summary>
        /// Modo de pagamento
        /// </summary>
        public string ModoPag
        {
            get; set;
        }

        /// <summary>
        /// Nome da empresa
        /// </summary>
        public string NomeEmpresa
        {
            get; set;
        }

        /// <summary>
        /// Lista de linhas de documentos pendentes
        /// </summary>
        public List<LinhaPendentes> LinhasPendentes
        {
            get; set;
        }

        /// <summary>
        /// Construtor por defeito
        /// </summary>
        public DocumentosPendentes()
        {
        }

        /// <summary>
        /// Construtor por parametros
        /// </summary>
        /// <param name="Id">Id do documento</param>
        /// <param name="DataDoc">Data de emissão do documento</param>
        /// <param name="Documento">Identificação do documento</param>
        /// <param name="Total">Total do documento</param>
        /// <param name="Pendente">Valor pendente do documento</param>
        /// <param name="Nif">NIF da entidade</param>
        /// <param name="Numero">Número do documento</param>
        /// <param name="TipoDoc">Tipo do documento</param>
        /// <param name="Serie">Serie do documento</param>
        /// <param name="NomeCliente">Nome do cliente</param>
        /// <param name="ModoPag">Modo de pagamento</param>
        public DocumentosPendentes(string Id, DateTime DataDoc, string Documento, double Total, double Pendente, string Nif, int Numero, string TipoDoc, string Serie, string NomeCliente, string ModoPag)
        {
            this.IdDoc = Id;
            this.DataDoc = DataDoc;
            this.Documento = Documento;
            this.Total = Total;
            this.Pendente = Pendente;
            this.Nif = Nif;
            this.Numero = Numero;
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            // The amount to pay starts equal to the pending amount, so a caller that wants a
            // partial payment must lower ValorAPagar after construction.
            this.ValorAPagar = this.Pendente;
            this.NomeCliente = NomeCliente;
            this.ModoPag = ModoPag;
            // NomeEmpresa is not a constructor argument, so it starts empty here, while the
            // default constructor leaves it null.
            this.NomeEmpresa = "";
            // Dates are shown day first, e.g. 5 March 2024 becomes "05-03-2024".
            this.DataDocStr = DataDoc.ToString("dd-MM-yyyy");
            // DataVenc is never assigned in this constructor, so this formats the default DateTime
            // as "01-01-0001"; set DataVenc and DataVencStr together afterwards if a due date is
            // known.
            this.DataVencStr = DataVenc.ToString("dd-MM-yyyy");
        }
    }
}
