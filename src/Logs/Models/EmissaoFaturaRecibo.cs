namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Log model: fatura-recibo emitida.
    /// </summary>
    public class EmissaoFaturaRecibo : IDesc
    {
        public string HumanName
        {
            get { return "Emissão de fatura-recibo"; }
        }

        public string IDDoc { get; set; }

        public string NumDoc { get; set; }

        public string TipoDoc { get; set; }

        public string Serie { get; set; }

        /// <summary>
        /// Not written by the log; the readers fill it from the row's user.
        /// </summary>
        public string IDUser { get; set; }
    }
}
