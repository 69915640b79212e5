namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Log model: email enviado.
    /// </summary>
    public class EnvioDeEmail : IDesc
    {
        public string HumanName
        {
            get { return "Envio de email"; }
        }

        /// <summary>
        /// The readers fill it from the row's user.
        /// </summary>
        public string IDUser { get; set; }
    }
}
