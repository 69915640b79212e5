/*
 * Log entry for an issued receipt: a fixed HumanName label plus the receipt's id, number, type and
 * series.
 */
namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Log model: recibo emitido.
    /// </summary>
    public class EmissaoRecibo : IDesc
    {
        public string HumanName
        {
            get { return "Emissão de recibo"; }
        }

        public string IDDoc { get; set; }

        public string NumDoc { get; set; }

        public string TipoDoc { get; set; }

        public string Serie { get; set; }
    }
}
