using Newtonsoft.Json;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Document line sent to the billing service. RefLinhaAgenda links it back to the schedule
    /// line it came from; it stays in the process and is not sent. A line built without one, such
    /// as a comment line, gets a detached schedule line.
    /// </summary>
    public class LinhasDocumento
    {
        public string Referencia { get; set; }
        public string Descricao { get; set; }
        public double Valor { get; set; }
        public int Iva { get; set; }
        public string CodigoIva { get; set; }
        public double Desconto { get; set; }
        public double Quantidade { get; set; }
        public bool IvaIncluido { get; set; }
        public double PrSD { get; set; }
        public string IDDoc { get; set; }
        public bool LinhaComentario { get; set; }

        [JsonIgnore]
        public LinhaAgenda RefLinhaAgenda { get; set; }

        public LinhasDocumento()
        {
            Referencia = "";
            Descricao = "";
            CodigoIva = "";
            IDDoc = "";
            RefLinhaAgenda = new LinhaAgenda();
        }

        public LinhasDocumento(string Referencia, string Descricao, double Valor, int Iva, double Desconto, double Quantidade, bool IvaIncluido, double PrSD)
            : this()
        {
            this.Referencia = Referencia;
            this.Descricao = Descricao;
            this.Valor = Valor;
            this.Iva = Iva;
            this.Desconto = Desconto;
            this.Quantidade = Quantidade;
            this.IvaIncluido = IvaIncluido;
            this.PrSD = PrSD;
        }

        /// <summary>
        /// Copy of the line that keeps the same schedule line reference.
        /// </summary>
        public LinhasDocumento Clone()
        {
            return (LinhasDocumento)MemberwiseClone();
        }
    }
}
