namespace Faturacao
{
    /// <summary>
    /// Product or service of the local catalogue, also sent to the billing service.
    /// </summary>
    public class Artigos
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public string Referencia { get; set; }
        public double Preco { get; set; }
        public int Iva { get; set; }
        public string IvaTexto { get; set; }
        public string MotivoIsencao { get; set; }
        public string Unidade { get; set; }
        public bool IvaIncluido { get; set; }
        public string Familia { get; set; }
        public string SubFamilia { get; set; }
    }
}
