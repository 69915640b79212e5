/*
 * Two plain records. TipoDocNatureza pairs a document type code with its description and nature,
 * and the parameterless constructor starts all three empty. ResultadosFaturacao reports one
 * outcome as a success flag and message, together with the product, entity, tax number and
 * document identity. It has only the full constructor, so it cannot be created without arguments.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    public class TipoDocNatureza
    {
        public String Documento { get; set; }
        public String Descricao { get; set; }
        public String Natureza { get; set; }

        public TipoDocNatureza()
        {
            Documento = "";
            Descricao = "";
            Natureza = "";
        }

        /// <summary>
        /// TipoDoc and Desc are stored in Documento and Descricao.
        /// </summary>
        public TipoDocNatureza(string TipoDoc, string Desc, string Natureza)
        {
            Documento = TipoDoc;
            Descricao = Desc;
            this.Natureza = Natureza;
        }
        
    }

    public class ResultadosFaturacao
    {
        public string IdDoc { get; set; }
        public string Produto { get; set; }
        public string DescricaoProd { get; set; }
        public bool Sucesso { get; set; }
        public string Mensagem { get; set; }
        public string Entidade { get; set; }
        public string Nif { get; set; }
        public string Documento { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public double Valor { get; set; }
        public int NumeroProcesso { get; set; }
        public double TaxaIVA { get; set; }
        

        /// <summary>
        /// Prod is stored in Produto. Valor, NumeroProcesso and TaxaIVA are not set here and stay
        /// zero until assigned.
        /// </summary>
        public ResultadosFaturacao(string Prod, string DescricaoProd, bool Sucesso, string Mensagem, string Entidade, string Nif, string Documento, string IdDoc, string TipoDoc, int Numero, string Serie)
        {
            this.Produto = Prod;
            this.DescricaoProd = DescricaoProd;
            this.Sucesso = Sucesso;
            this.Mensagem = Mensagem;
            this.Entidade = Entidade;
            this.Nif = Nif;
            this.Documento = Documento;
            this.IdDoc = IdDoc;
            this.TipoDoc = TipoDoc;
            this.Numero = Numero;
            this.Serie = Serie;
        }
    }
}
