/*
 * Describes one pending document line together with its document header data. When a credit note
 * is linked, it also holds that note's line total and whether the note's header is active. The
 * pending-fines service drops lines by Referencia and sums the credit-note totals where both flags
 * are true.
 */
namespace Faturacao.ExternalServices.Domain
{
    public class LinhaPendentes
    {
        public string Descricao { get; set; }
        public double TotalLinha { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public string NumDoc { get; set; }
        public double ValorTotal { get; set; }
        public string Entidade { get; set; }
        public string IdDoc { get; set; }
        public string NIF { get; set; }
        public string Referencia { get; set; }
        public bool TemNotaDeCreditoAssociada { get; set; }
        public double TotalLinhaNotaDeCredito { get; set; }
        public bool CabecalhoNotaDeCreditoAtiva { get; set; }
        public string IdDocCabecalhoNC { get; set; }

        public LinhaPendentes()
        { }
        /// <summary>
        /// Fills only the document and line fields. The four credit-note properties keep their
        /// defaults of false, 0, false and null.
        /// </summary>
        public LinhaPendentes(
            string Entidade,
            string NIF,
            string IdDoc,
            string TipoDoc,
            string Serie,  
            string NumDoc,
            double ValorTotal,
            string DescricaoLinha,
            double TotalLinha,
            string Referencia)
        {
          
            this.Entidade = Entidade;
            this.IdDoc = IdDoc;
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            this.NumDoc = NumDoc;
            this.ValorTotal = ValorTotal;
            this.TotalLinha = TotalLinha;
            this.Descricao = DescricaoLinha;
            this.NIF = NIF;
            this.Referencia = Referencia;
        }

    }
}
