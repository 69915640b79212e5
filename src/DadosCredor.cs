namespace Faturacao
{
    /// <summary>
    /// Dados SEPA do credor (a escola); o registo usado é o de Id 1.
    /// </summary>
    public class DadosCredor
    {
        public int Id { get; set; }

        public string NomeCredor { get; set; }

        public string IBAN { get; set; }

        public string BIC { get; set; }

        /// <summary>
        /// Identificador de credor SEPA, ex: PT00ZZZ000000.
        /// </summary>
        public string NumSEPA { get; set; }

        public DadosCredor()
        {
            Id = 0;
            NomeCredor = "";
            IBAN = "";
            BIC = "";
            NumSEPA = "";
        }
    }
}
