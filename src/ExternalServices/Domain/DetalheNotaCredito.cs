using System;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Classe que armazena o detalhe de uma nota de credito
    /// </summary>
    /// <remarks>
    /// Armazena os dados referentes aos recibos pagos, valor monetário da nota de crédito e o ID da nota de crédito
    /// </remarks>
    public class DetalheNotaCredito
    {
        /// <summary>
        /// Propriedade que representa o ID da nota de crédito
        /// </summary>
        public string IdDoc
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa o valor monetário da nota de crédito
        /// </summary>
        public double Valor
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa o tipo de documento de uma nota de crédito
        /// </summary>
        public string TipoDoc
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa a serie do documento de uma nota de crédito
        /// </summary>
        public string Serie
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa o número da nota de crédito
        /// </summary>
        public int Numero
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa o NIF da entidade de uma nota de crédito
        /// </summary>
        public string NifEntidade
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa a data do documento de uma nota de crédito
        /// </summary>
        public DateTime DataDoc
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa a lista de recibos de um documento original
        /// </summary>
        public List<Faturacao.Recibos> ListaRecibos
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que representa o guid da linha da nota de credito
        /// </summary>
        public string LinhaGuid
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
        /// Construtor por defeito que inicia todas as inscrições a string ""
        /// </summary>
        public DetalheNotaCredito()
        {
            this.TipoDoc = "";
            this.Serie = "";
            this.NifEntidade = "";
            this.IdDoc = "";
            this.DataDoc = new DateTime(1900, 1, 1);
            // The parameterised constructor does not create this list, so ListaRecibos is null
            // there; the methods below guard against that.
            this.ListaRecibos = new List<Faturacao.Recibos>();
            this.LinhaGuid = "";
            this.Anulado = false;
        }

        /// <summary>
        /// Construtor por parâmetros
        /// </summary>
        /// <returns>Objecto do tipo DetalheNotaCredito</returns>
        /// <remarks>Tipo de Documento, Serie, Nif da Entidade, Id do Documento</remarks>
        /// <example>Faturacao.ExternalServices.Domain.DetalheNotaCredito(TipoDoc = FA S1 1122, Serie = 2009, Nif = 111111111, ...)</example>
        public DetalheNotaCredito(DateTime DataDoc, string Id, string TipoDoc, string Serie, int Numero, double valor, string Nif, string LinhaGuid, bool _anulado)
        {
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            this.NifEntidade = Nif;
            this.IdDoc = Id;
            this.Numero = Numero;
            this.DataDoc = DataDoc;
            this.Valor = valor;
            this.LinhaGuid = LinhaGuid;
            this.Anulado = _anulado;
        }

        /// <summary>
        /// Método que calcula o valor total dos recibos de um documento
        /// </summary>
        /// <returns>Valor total dos recibos</returns>
        public double DevValorTotalRecibos()
        {
            // With no document id there is nothing to pay, so the total is zero; a null IdDoc is
            // not caught here, only the empty string.
            if (IdDoc == "") return 0;
            if (ListaRecibos == null) return 0;
            // Rounding to 4 decimals removes double noise from the sum, e.g. 0.1 + 0.2 gives 0.3
            // rather than 0.30000000000000004.
            return Math.Round(ListaRecibos.Sum(x => x.ValorPago), 4);
        }

        /// <summary>
        /// Método que faz a diferença entre o valor presente no documento e o valor total da soma dos recibos 
        /// </summary>
        /// <returns>Valor de diferença</returns>
        public double DevValorPorRegularizar()
        {
            // A cancelled document or one with no id counts as having nothing left to settle.
            if (IdDoc == "" || String.IsNullOrEmpty(IdDoc) || Anulado) return 0;
            // With no receipt list the whole value is still outstanding.
            if (ListaRecibos == null) return Valor;
            // Example: Valor 100 with receipts of 30 and 20.5 leaves 49.5.
            return Math.Round(Valor - DevValorTotalRecibos(), 4);
        }

        /// <summary>
        /// Verifica se o documento está totalmente pago
        /// </summary>
        /// <returns>True se valor por regularizar for igual a 0</returns>
        public bool EstaTotalmentePago()
        {
            // The checks run in a different order from DevValorPorRegularizar, and Anulado is not
            // considered here.
            if (ListaRecibos == null) return false;
            if (IdDoc == "") return false;
            // Uses >= so overpayment also counts as fully paid.
            return DevValorTotalRecibos() >= Valor;
        }
    }
}
