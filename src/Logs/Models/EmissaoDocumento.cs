namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Log model: fatura ou nota de crédito emitida.
    /// </summary>
    public class EmissaoDocumento : IDesc
    {
        public string HumanName
        {
            get { return "Emissão de documento"; }
        }

        public string IDDoc { get; set; }

        public string NumDoc { get; set; }

        public string TipoDoc { get; set; }

        public string Serie { get; set; }
    }
}
