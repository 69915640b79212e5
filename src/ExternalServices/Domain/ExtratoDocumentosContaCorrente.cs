/*
 * Holds two flat result records. ResultadosDD is one line of a direct-debit report, with header,
 * batch and transaction codes and messages. ExtratoDocumentosContaCorrente is one document in a
 * current-account statement, with its totals, dates and receipt dates.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Every value except DataHoraReport is a string, including totals, counts and the collection
    /// date, so callers must parse them before comparing or summing.
    /// </summary>
    public class ResultadosDD
    {
        public string CreDtTm { get; set; }

        public string GrpMsgId { get; set; }

        public string GrpNumeroTansacoes { get; set; }

        public string GrpTotal { get; set; }

        public string CodigoCabecalho { get; set; }

        public string DescricaoCodigoCabecalho { get; set; }

        public string CodigoLotePagamento { get; set; }

        public string DescricaoCodigoLotePagamento { get; set; }

        public string ReferenciaDoc { get; set; }

        public string CodigoMensagemServico { get; set; }

        public string MensagemCodigoMensagemServico { get; set; }

        public string CodigoMotivoReversao { get; set; }

        public string MensagemCodigoMotivoReversao { get; set; }

        public string TotalLotePagto { get; set; }

        public string DataCobranca { get; set; }

        public string TipoCobranca { get; set; }

        public string Mandato { get; set; }

        public string NomeDevedor { get; set; }

        public string IBANDev { get; set; }

        public string BICDev { get; set; }

        /// <summary>
        /// This is the only typed field, and it stays DateTime.MinValue until set.
        /// </summary>
        public DateTime DataHoraReport { get; set; }
    }
    /// <summary>
    /// Unlike AnaliseVendasLiq, the amounts here are double rather than decimal, so sums may carry
    /// binary rounding.
    /// </summary>
    public class ExtratoDocumentosContaCorrente
    {
        public string IdDoc { get; set; }
        public string Documento { get; set; }
        public double Total { get; set; }
        public double Pendente { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataVenc { get; set; }
        public DateTime DataLiq { get; set; }
        public string Nif { get; set; }
        public String TipoDoc { get; set; }
        public String Serie { get; set; }
        public int Numero { get; set; }
        public string NomeCliente { get; set; }
        public string ModoPag { get; set; }
        public string Filial { get; set; }
        public double ValorDesconto { get; set; }
        public bool Anulado { get; set; }
        public List<DateTime> LstDataRec { get; set; }
        public string IdUtilizador { get; set; }


        /// <summary>
        /// Only LstDataRec is created. The strings stay null and the dates stay DateTime.MinValue.
        /// </summary>
        public ExtratoDocumentosContaCorrente()
        {
            LstDataRec = new List<DateTime>();
        }
        /// <summary>
        /// The Id argument fills IdDoc. IdUtilizador is not set and stays null. LstDataRec is kept
        /// by reference, so a null argument leaves the list null.
        /// </summary>
        public ExtratoDocumentosContaCorrente(string Id, DateTime DataDoc, DateTime DataVenc, DateTime DataLiq, string Documento, double Total, double Pendente, string Nif, int Numero, string TipoDoc, string Serie, string NomeCliente, string ModoPag, string Filial, double ValorDesconto, bool Anulado, List<DateTime> LstDataRec)
        {
            this.IdDoc = Id;
            this.DataDoc = DataDoc;
            this.DataVenc = DataVenc;
            this.DataLiq = DataLiq;
            this.Documento = Documento;
            this.Total = Total;
            this.Pendente = Pendente;
            this.Nif = Nif;
            this.Numero = Numero;
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            this.NomeCliente = NomeCliente;
            this.ModoPag = ModoPag;
            this.Filial = Filial;
            this.ValorDesconto = ValorDesconto;
            this.Anulado = Anulado;
            this.LstDataRec = LstDataRec;
        }

    }
}
