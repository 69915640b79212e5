namespace Faturacao
{
    /// <summary>
    /// Document-type entry of AcessoServico.TipoDocs: the internal code (the TipoDocumento
    /// Description), the code the billing service uses for it, a label and the default series.
    /// </summary>
    public class ConfigTipoDoc
    {
        public string CodTipoDoc { get; set; }
        public string Tipo { get; set; }
        public string Descricao { get; set; }
        public string SeriePorDefeito { get; set; }

        public ConfigTipoDoc()
        {
        }

        public ConfigTipoDoc(string CodTipoDoc, string Tipo, string Descricao, string SeriePorDefeito)
        {
            this.CodTipoDoc = CodTipoDoc;
            this.Tipo = Tipo;
            this.Descricao = Descricao;
            this.SeriePorDefeito = SeriePorDefeito;
        }
    }
}
