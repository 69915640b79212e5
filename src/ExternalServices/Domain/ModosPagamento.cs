namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Payment mode of the billing service.
    /// </summary>
    public class ModosPagamento
    {
        public string CodMov { get; set; }
        public string Desc { get; set; }
    }
}
