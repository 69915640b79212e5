/*
 * Holds one article's description, reference, price, VAT and family data as plain settable
 * properties. It can be built empty, from explicit values or from an Artigos record, and two Clone
 * methods copy it field by field. The text form of the VAT rate, IvaTexto, is kept alongside the
 * numeric Iva and is set differently by each construction path.
 */
namespace Faturacao
{
    public class ArtigoExterno
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public string MotivoIsencao { get; set; }
        public string IvaTexto { get; set; }
        public int Iva { get; set; }
        public string Referencia { get; set; }
        public double Preco { get; set; }
        public string Unidade { get; set; }
        public bool IvaIncluido { get; set; }
        public bool EmUso { get; set; }
        public string Familia { get; set; }
        public string SubFamilia { get; set; }
        /// <summary>
        /// Every string except Familia and SubFamilia starts empty, and IvaIncluido starts true.
        /// Numbers start at 0, EmUso at false, and the two family strings stay null.
        /// </summary>
        public ArtigoExterno()
        {
            this.Descricao = "";
            this.MotivoIsencao = "";
            this.IvaTexto = "";
            this.Referencia = "";
            this.Unidade = "";
            this.IvaIncluido = true;
        }
        public ArtigoExterno(int IdProduto, string Descricao, string Referencia, double Preco, int Iva, string MotivoIse, string Unidade, bool IvaIncluido, bool EmUso,string familia,string subFamilia)
        {
            this.Id = IdProduto;
            this.Descricao = Descricao;
            this.Referencia = Referencia;
            this.Preco = Preco;
            this.Iva = Iva;
            // IvaTexto is derived from the number here, so 23 becomes "23". Both Clone methods
            // overwrite it afterwards, which keeps a text that may differ from the number.
            this.IvaTexto = Iva.ToString();
            this.MotivoIsencao = MotivoIse;
            this.Unidade = Unidade;
            this.IvaIncluido = IvaIncluido;
            this.EmUso = EmUso;
            this.Familia = familia;
            this.SubFamilia = subFamilia;
        }

        public ArtigoExterno(Artigos _artigo)
        {
            this.Id = _artigo.Id;
            this.Descricao = _artigo.Descricao;
            this.Referencia = _artigo.Referencia;
            this.Preco = _artigo.Preco;
            this.Iva = _artigo.Iva;
            this.IvaTexto = _artigo.IvaTexto;
            this.MotivoIsencao = _artigo.MotivoIsencao;
            this.Unidade = _artigo.Unidade;
            this.IvaIncluido = _artigo.IvaIncluido;
            // EmUso is reset to false whatever the source article holds.
            this.EmUso = false;
            this.SubFamilia = _artigo.SubFamilia;
            this.Familia = _artigo.Familia;
        }

        public ArtigoExterno Clone()
        {

            return new ArtigoExterno(Id, Descricao, Referencia, Preco, Iva, MotivoIsencao, Unidade, IvaIncluido, EmUso,Familia,SubFamilia) { IvaTexto = IvaTexto };
        }

        public static ArtigoExterno Clone(ArtigoExterno Artigo)
        {

            return new ArtigoExterno(Artigo.Id, Artigo.Descricao, Artigo.Referencia, Artigo.Preco, Artigo.Iva, Artigo.MotivoIsencao, Artigo.Unidade, Artigo.IvaIncluido, Artigo.EmUso,Artigo.Familia,Artigo.SubFamilia) { IvaTexto = Artigo.IvaTexto };
        }
    }
}
