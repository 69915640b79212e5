namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Amount still to pay of a document.
    /// </summary>
    public class ValorPendente
    {
        public string IdDoc { get; set; }
        public double Valor { get; set; }
    }
}
