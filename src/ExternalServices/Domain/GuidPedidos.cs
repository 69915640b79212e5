namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Request GUID of a document asked of the billing service, with its school year.
    /// </summary>
    public class GuidPedidos
    {
        public string AnoLetivo { get; set; }
        public string Guid { get; set; }

        public GuidPedidos(string AnoLetivo, string Guid)
        {
            this.AnoLetivo = AnoLetivo;
            this.Guid = Guid;
        }
    }
}
