/*
 * A flat record of one historical document: its identity, entity, dates, amounts, payment terms,
 * cancellation flag and taxpayer number. It can be built empty or in a single positional call.
 * GetNomeDoc builds a display name from type, series and number.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    public class DocumentosHistorico
    {
        /// <summary>
        /// ID is a string while NumDoc is an int, so the document number alone does not identify a
        /// row; type and series are also needed.
        /// </summary>
        public string ID { get; set; }
        public string Iddoc { get; set; }
        public string Entidade { get; set; }
        public string TipoDoc { get; set; }
        public int NumDoc { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataVenc { get; set; }
        public DateTime DataLiq { get; set; }
        public double ValorTotal { get; set; }
        public double ValorDesconto { get; set; }
        public string ModoPag { get; set; }
        public string CondPag { get; set; }
        public string Serie { get; set; }
        public double TotalIva { get; set; }
        public DateTime DataUltimaActualizacao { get; set; }
        public DateTime DataIntroducao { get; set; }
        public string filial { get; set; }
        public Boolean Anulado { get; set; }
        public string NomeEnt { get; set; }
        public Double ValorPendente { get; set; }
        public string NIF { get; set; }
        public string Modulo { get; set; }
        /// <summary>
        /// Leaves strings null and every DateTime at DateTime.MinValue, so an unset date is
        /// indistinguishable from a real minimum date.
        /// </summary>
        public DocumentosHistorico()
        { }

        /// <summary>
        /// Twenty-two positional parameters; swapping two of the same type, such as DataDoc and
        /// DataVenc or ValorTotal and TotalIva, compiles without complaint. Note that parameter Id
        /// fills property ID.
        /// </summary>
        public DocumentosHistorico(string Id, string Iddoc, string Entidade, string TipoDoc, int NumDoc,
            DateTime DataDoc, DateTime DataVenc, DateTime DataLiq, double ValorTotal, double ValorDesconto,
            string ModoPag, string CondPag, string Serie, double TotalIva, DateTime DataUltimaActualizacao,
            DateTime DataIntroducao, string filial, bool Anulado, string NomeEnt, Double ValorPendente, string NIF, string Modulo)
        {
            this.ID = Id;
            this.Iddoc = Iddoc;
            this.Entidade = Entidade;
            this.TipoDoc = TipoDoc;
            this.NumDoc = NumDoc;
            this.DataDoc = DataDoc;
            this.DataVenc = DataVenc;
            this.DataLiq = DataLiq;
            this.ValorTotal = ValorTotal;
            this.ValorDesconto = ValorDesconto;
            this.ModoPag = ModoPag;
            this.CondPag = CondPag;
            this.Serie = Serie;
            this.TotalIva = TotalIva;
            this.DataUltimaActualizacao = DataUltimaActualizacao;
            this.DataIntroducao = DataIntroducao;
            this.filial = filial;
            this.Anulado = Anulado;
            this.NomeEnt = NomeEnt;
            this.ValorPendente = ValorPendente;
            this.NIF = NIF;
            this.Modulo = Modulo;
        }

        /// <summary>
        /// For TipoDoc "FT", Serie "A" and NumDoc 12 it returns "FT A/12"; a null Serie gives "FT
        /// /12", because string concatenation treats null as empty.
        /// </summary>
        public string GetNomeDoc()
        {
            return this.TipoDoc + " " + this.Serie + "/" + this.NumDoc;
        }
    }
}
