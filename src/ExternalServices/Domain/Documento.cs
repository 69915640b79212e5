/*
 * Carries an invoicing document with its client, lines and settlement data, plus DocRequestInfo, a
 * small record of type, series, number, message and success flag. Documento is built either empty
 * or from a client and lines. SetDadosGravacao sets its saved number, signature and dates, and
 * SetTotaisGravacao sets its totals. It is duplicated either by the copy constructor or by Clone,
 * which copy different sets of fields. AtribuiDadosDocumentoParaVerificacao ties each line to the
 * document through a shared GUID.
 */
using System;
using System.Collections.Generic;
using Faturacao.ExternalServices.WebServiceFaturacao;

namespace Faturacao.ExternalServices.Domain
{
    public class Documento
    {
        public string TipoDocumento { get; set; }
        public string Exercicio { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public string TipoEntidade { get; set; }
        public DadosCliente Cliente { get; set; }
        public List<LinhasDocumento> LinhasDoc { get; set; }
        public string PaisFaturacao { get; set; }
        public string NumDocOriginal { get; set; }
        public string CondicoesPag { get; set; }
        public DateTime DataDoc { get; set; }
        public string IDdoc { get; set; }
        public string DescricaoDoc { get; set; }
        public DateTime DataGravacao { get; set; }
        public string Assinatura { get; set; }
        public double TotalDocumento { get; set; }
        public double TotalIva { get; set; }
        public double ValorPendente { get; set; }
        public DateTime DataVencimento { get; set; }
        public int RefIdAgenda { get; set; }
        public string NifResponsavel { get; set; }
        public string Obs { get; set; }
        public string DocGuid { get; set; }
        public string AnoEconomico { get; set; }
        public DocumentoLiquidacao DocLiquidacao { get; set; }
        public string ModoPag { get; set; }

        public int IdCobrancaBancaria { get; set; }
       
        public int RefIdResponsavel { get; set; }
        public string CDU_ENTFINANCEIRA { get; set; }
        public bool EmitirNC { get; set; }
        public double PercDescNC { get; set; }
        public string CAE { get; set; }
        public bool Anulado { get; set; }
        public string CDU_ANO { get; set; }
        public string CDU_TURMA { get; set; }


        public string ContaBanc { get; set; }

        /// <summary>
        /// Creates the client, the line list and the settlement object but leaves every string
        /// null, unlike the two-argument constructor.
        /// </summary>
        public Documento ()
        {
            Cliente = new DadosCliente();
            LinhasDoc = new List<LinhasDocumento>();
            DocLiquidacao = new DocumentoLiquidacao();
        }
        /// <summary>
        /// Sets the listed strings to empty, and DocLiquidacao is always a new object. The client
        /// is kept as passed, even when null, while a null line list is replaced by an empty one.
        /// CDU_ENTFINANCEIRA, CDU_ANO, CDU_TURMA and ContaBanc are not set and stay null.
        /// </summary>
        public Documento (DadosCliente Cliente, List<LinhasDocumento> LinhasDoc)
        {
            this.TipoDocumento = "";
            Exercicio = "";
            Serie = "";
            TipoEntidade = "";
            this.Cliente = Cliente;
            this.LinhasDoc = LinhasDoc;
            PaisFaturacao = "";
            CondicoesPag = "";
            NumDocOriginal = "";
            IDdoc = "";
            DescricaoDoc = "";
            Assinatura = "";
            Obs = "";
            NifResponsavel = "";
            DocGuid = "";
            AnoEconomico = "";
            DocLiquidacao = new DocumentoLiquidacao();
            ModoPag = "";
            if (this.LinhasDoc == null)
            {
                this.LinhasDoc = new List<LinhasDocumento>();
            }
            CAE = "";
        }
        /// <summary>
        /// Records the values known after saving: identifier, number, description, document date,
        /// save time and signature.
        /// </summary>
        public void SetDadosGravacao(string IDDoc, int Numero, string DescricaoDoc, DateTime DataDoc, DateTime DataGravacao, string Assinatura)
        {
            IDdoc = IDDoc;
            this.DescricaoDoc = DescricaoDoc;
            this.DataGravacao = DataGravacao;
            this.Assinatura = Assinatura;
            this.Numero = Numero;
            this.DataDoc = DataDoc;
        }
        public void SetTotaisGravacao(double TotalDocumento, double TotalIva)
        {
            this.TotalDocumento = TotalDocumento;
            this.TotalIva = TotalIva;
        }
        /// <summary>
        /// A null source returns at once and leaves Cliente and LinhasDoc null, because this
        /// constructor does not call the parameterless one. Otherwise Doc.Cliente must be non-null,
        /// since it is cloned without a check.
        /// </summary>
        public Documento(Documento Doc)
        {
            if (Doc == null)
            {
                return;
            }
            this.TipoDocumento = Doc.TipoDocumento;
            Exercicio = Doc.Exercicio;
            Serie = Doc.Serie;
            Numero = Doc.Numero;
            TipoEntidade = Doc.TipoEntidade;
            DataDoc = Doc.DataDoc;
            IDdoc = Doc.IDdoc;
            DescricaoDoc = Doc.DescricaoDoc;
            DataGravacao = Doc.DataGravacao;
            Assinatura = Doc.Assinatura;
            PaisFaturacao = Doc.PaisFaturacao;
            NumDocOriginal = Doc.NumDocOriginal;
            CondicoesPag = Doc.CondicoesPag;
            DataVencimento = Doc.DataVencimento;
            Obs = Doc.Obs;
            NifResponsavel = Doc.NifResponsavel;
            Anulado = Doc.Anulado;
            CAE = Doc.CAE;
            Cliente = Doc.Cliente.Clone();
            // The line list always exists from here on. A source with no lines yields an empty
            // list, and each source line is added through its own Clone.
            LinhasDoc = new List<LinhasDocumento>();
            if (Doc.LinhasDoc == null)
            {
                return;
            }
            foreach(LinhasDocumento x in Doc.LinhasDoc)
            {
                LinhasDoc.Add(x.Clone());
            }
        }
        /// <summary>
        /// Each call makes a new GUID, stores it in DocGuid and writes it to every line's
        /// RefLinhaAgenda.LinhaGuid, replacing any earlier value. Every line must have a non-null
        /// RefLinhaAgenda.
        /// </summary>
        public void AtribuiDadosDocumentoParaVerificacao()
        {
            DocGuid = Guid.NewGuid().ToString();
            foreach (LinhasDocumento item in LinhasDoc)
            {
                item.RefLinhaAgenda.LinhaGuid = DocGuid;
            }
        }
        /// <summary>
        /// Copies more than the copy constructor does: RefIdAgenda, the CDU fields, EmitirNC,
        /// PercDescNC and TotalDocumento. TotalIva, ValorPendente, DocGuid, ModoPag, AnoEconomico,
        /// ContaBanc and the id fields stay at their defaults, and DocLiquidacao is a new object.
        /// Cliente and LinhasDoc must be non-null.
        /// </summary>
        public Documento Clone()
        {
            Documento docClone = new Documento();
            docClone.TipoDocumento = TipoDocumento;
            docClone.Exercicio = Exercicio;
            docClone.Serie = Serie;
            docClone.Numero = Numero;
            docClone.TipoEntidade = TipoEntidade;
            docClone.DataDoc = DataDoc;
            docClone.IDdoc = IDdoc;
            docClone.DescricaoDoc = DescricaoDoc;
            docClone.DataGravacao = DataGravacao;
            docClone.Assinatura = Assinatura;
            docClone.PaisFaturacao = PaisFaturacao;
            docClone.NumDocOriginal = NumDocOriginal;
            docClone.CondicoesPag = CondicoesPag;
            docClone.DataVencimento = DataVencimento;
            docClone.Obs = Obs;
            docClone.NifResponsavel = NifResponsavel;
            docClone.Anulado = Anulado;
            docClone.Cliente = Cliente.Clone();
            docClone.LinhasDoc = new List<LinhasDocumento>();
            docClone.RefIdAgenda = RefIdAgenda;
            docClone.CDU_ENTFINANCEIRA = CDU_ENTFINANCEIRA;
            docClone.CDU_ANO = CDU_ANO;
            docClone.CDU_TURMA = CDU_TURMA;
            docClone.EmitirNC = EmitirNC;
            docClone.PercDescNC = PercDescNC;
            docClone.TotalDocumento = TotalDocumento;
            docClone.CAE = CAE;
            foreach (LinhasDocumento x in LinhasDoc)
            {
                docClone.LinhasDoc.Add(x.Clone());
            }
            return docClone;
        }

    }

    /// <summary>
    /// Describes one document touched by a request: type, series, number, identifier, agenda line
    /// GUID, value, and an outcome message with a success flag.
    /// </summary>
    public class DocRequestInfo
    {
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public string IDdoc { get; set; }
        public string LinhaAgGuid { get; set; }
        public string Mensagem { get; set; }
        public bool Sucesso { get; set; }
        public double Valor { get; set; }

        /// <summary>
        /// Starts as a success with empty strings, while Numero and Valor stay 0.
        /// </summary>
        public DocRequestInfo()
        {
            TipoDoc = "";
            Serie = "";
            IDdoc = "";
            LinhaAgGuid = "";
            Mensagem = "";
            Sucesso = true;
        }

        /// <summary>
        /// The argument order differs from the property order: the line GUID comes first, and Valor
        /// comes before Mensagem.
        /// </summary>
        public DocRequestInfo(string LinhaAgGuid, string IDdoc, string TipoDoc, string Serie, int Numero, double Valor, string Mensagem, bool Sucesso)
        {
            this.IDdoc = IDdoc;
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            this.Numero = Numero;
            this.LinhaAgGuid = LinhaAgGuid;
            this.Mensagem = Mensagem;
            this.Sucesso = Sucesso;
            this.Valor = Valor;
        }
    }
}
