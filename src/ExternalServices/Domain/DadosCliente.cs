/*
 * Holds the client data that travels with a document. The Set methods each fill one related group
 * of properties in a single call, and Clone gives an independent copy.
 */
namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Client data sent with a document.
    /// </summary>
    public class DadosCliente
    {
        public string Nome { get; set; }
        public string Nif { get; set; }
        public string Telefone { get; set; }
        public string Email { get; set; }
        public string Moeda { get; set; }
        public string Country { get; set; }
        public string Morada { get; set; }
        public string Localidade { get; set; }
        public string CodPostal { get; set; }
        /// <summary>
        /// No Set method covers NumProcesso. It is assigned only through its property and otherwise
        /// stays 0.
        /// </summary>
        public int NumProcesso { get; set; }

        /// <summary>
        /// The parameters share the property names, so `this.` is what sends each value to the
        /// property rather than back to the parameter. The same holds in every setter below.
        /// </summary>
        public void SetIdentificacao(string Nome, string Nif)
        {
            this.Nome = Nome;
            this.Nif = Nif;
        }

        public void SetContacto(string Telefone, string Email)
        {
            this.Telefone = Telefone;
            this.Email = Email;
        }

        public void SetDadosComerciais(string Moeda)
        {
            this.Moeda = Moeda;
        }

        public void SetInfoMorada(string Country, string Morada, string Localidade, string CodPostal)
        {
            this.Country = Country;
            this.Morada = Morada;
            this.Localidade = Localidade;
            this.CodPostal = CodPostal;
        }

        /// <summary>
        /// MemberwiseClone copies each field. All fields are strings or an int, so changing a
        /// property on the copy leaves the original as it was.
        /// </summary>
        public DadosCliente Clone()
        {
            return (DadosCliente)MemberwiseClone();
        }
    }
}
