namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Series whose last document date is asked of the billing service.
    /// </summary>
    public class DocSerie
    {
        public string Serie { get; set; }
    }
}
