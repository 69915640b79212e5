using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Settlement document, such as the auto-settlement of an invoice-receipt.
    /// </summary>
    public class DocumentoLiquidacao
    {
        public string IDdoc { get; set; }
        public string TipoDocumento { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public DateTime DataDoc { get; set; }
        public double TotalDocumento { get; set; }
    }
}
