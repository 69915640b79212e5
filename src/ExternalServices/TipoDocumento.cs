/*
 * Each document type carries a short code in a DescriptionAttribute that can be read by
 * reflection. Numeric values follow declaration order from zero, so Fatura is 0 and
 * RecebimentoClientes2 is 11, and inserting a member shifts every later value.
 */
using System.ComponentModel;

namespace Faturacao.ExternalServices
{

        public enum TipoDocumento
        {
            [Description("FA")]Fatura,
            [Description("FR")]FaturaRecibo,
            [Description("NC")]NotaDeCredito,
            [Description("ND")]NotaDeDebito,
            [Description("FP")]FaturaProForma,
            [Description("RE")]Recibo,
            [Description("AUL")]AutoLiquidacao,
            [Description("FAC")]MovDebitoContaCorrenteFac,
            [Description("RGC")]MovCreditoContaCorrenteRGC,
            [Description("DV")]DevolucaoDinheiro,
            [Description("NPC")]PagamentoAClientes,
            [Description("REC")]RecebimentoClientes2
        }
   
}
