namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Plain product record with no defaults: every string stays null unless the constructor is
    /// given a value.
    /// </summary>
    public class Produto
    {
        public int IdProduto
        {
            get; set;
        }

        public string CodigoReferencia
        {
            get; set;
        }

        public string Descricao
        {
            get; set;
        }

        public string Familia
        {
            get; set;
        }

        public string SubFamilia
        {
            get; set;
        }

        /// <summary>
        /// Construtor de um Produto
        /// </summary>
        /// <param name="IdProduto">ID do produto</param>
        /// <param name="CodReferencia">CodReferencia do produto</param>
        /// <param name="Descricao">Nome/Descricao do produto a gravar</param>
        public Produto(int IdProduto, string CodReferencia, string Descricao, string familia, string subFamilia)
        {
            // The parameter names differ from the property names (CodReferencia, familia,
            // subFamilia), so each value is mapped by hand here.
            this.IdProduto = IdProduto;
            this.CodigoReferencia = CodReferencia;
            this.Descricao = Descricao;
            this.Familia = familia;
            this.SubFamilia = subFamilia;
        }
    }
}
