using System;

namespace Faturacao
{
    /// <summary>
    /// Line of a payment plan: the charge it puts on a schedule line when the plan is applied.
    /// </summary>
    public class LinhasPlano
    {
        public int IdPlano { get; set; }
        public int IdProduto { get; set; }
        public string NomeProduto { get; set; }
        public string Descricao { get; set; }
        public string Referencia { get; set; }
        public int Iva { get; set; }
        public double Valor { get; set; }
        public double Desconto { get; set; }
        public double PrSD { get; set; }
        public DateTime DataFaturacaoEsperada { get; set; }
        public DateTime AplicavelAte { get; set; }
        public bool NotaCredito { get; set; }
        public double ValorNC { get; set; }
        public DateTime DataPrevNC { get; set; }
        public double TxDescontoNC { get; set; }
        public bool NotaDebito { get; set; }
        public double ValorND { get; set; }
        public DateTime DataPrevND { get; set; }
    }
}
