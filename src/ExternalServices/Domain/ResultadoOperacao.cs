namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Outcome of one operation: whether it succeeded and the message to show.
    /// </summary>
    public class ResultadoOperacao
    {
        public bool Sucesso { get; set; }

        public string Mensagem { get; set; }
    }
}
