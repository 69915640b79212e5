namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Log model: documento anulado, com o resultado da operação.
    /// </summary>
    public class AnularDocumento : IDesc
    {
        public string HumanName
        {
            get { return "Anulação de documento"; }
        }

        public string IDDoc { get; set; }

        public string NumDoc { get; set; }

        public string TipoDoc { get; set; }

        public string Serie { get; set; }

        public string Resultado { get; set; }
    }
}
