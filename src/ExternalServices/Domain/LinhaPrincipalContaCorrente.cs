namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Header of a client's structured statement.
    /// </summary>
    public class LinhaPrincipalContaCorrente
    {
        public string NifCliente { get; set; }
        public string NomeCliente { get; set; }
        public decimal Saldo { get; set; }
    }
}
