namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Receipt line: the document it pays and the amount.
    /// </summary>
    public class LinhaRecibo
    {
        public InfoDocGerado DocOriginal { get; set; }
        public double Valor { get; set; }
    }
}
