using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.ExternalServices.Domain;
using ServiceStack.Text;
using System.Xml.Serialization;
namespace Faturacao
{
    /// <summary>
    /// Classe que armazena os dados referentes a uma fatura da agenda
    /// </summary>
    /// <remarks>
    ///Instancia uma classe com todos os campos referentes a uma fatura, tais como: 
    ///id do produto, a quantidade, o valor, datas de faturação e de aplicação, recibos 
    ///gerados e o campo Fatura, que faz a ligação entre os campos dos documentos gerados
    /// e os recibos da aplicação para a sua tabela
    /// </remarks>
    public class LinhaAgenda
    {
        public string IdLinha
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defina o Id do Plano de Agenda
        /// </summary>
        public int IdPlano
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que define o ID do produto da linha de agenda
        /// </summary>
        public int IdProduto
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que define o Nome do produto da linha de agenda
        /// </summary>
        public string NomeProd
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que definie a Descrição linha da fatura
        /// </summary>
        public string Descricao
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que define a taxa de IVA correspondete ao produto da linha de agenda
        /// </summary>
        public int Iva
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines a data de faturação esperada da linha de agenda
        /// </summary>
        public DateTime DataFaturacaoEsperada
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines o valor da linha da fatura
        /// </summary>
        public double Valor
        {
            get; set;
        }
        /// <summary>
        /// Propriedade que define o valor da coluna Fatura que faz a ligação com a fatura correspondente das aplicações
        /// </summary>
        public string Fatura
        {
            get; set;
        }
        /// <summary>
        /// Lista de recibos Associados a uma fatura
        /// </summary>
        public List<Recibos> Recibos
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que define o ID do responsável da linha da agenda
        /// </summary>
        public int IdResponsavel
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que define a data aplicavel da linha de agenda
        /// </summary>
        public DateTime DataAplicavel
        {
            get; set;
        }
        /// <summary>
        /// Propriedade que guarda o ID da fatura gerada na linha da agenda
        /// </summary>
        public string IDdoc
        {
            get; set;
        }
        /// <summary>
        /// Propriedade que guarda o documento gerado associado à linha da agenda
        /// </summary>
        public InfoDocGerado DocGerado
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que define o desconto de uma linha da agenda
        /// </summary>
        public double Desconto
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que define o id do documento Pro forma caso exista
        /// </summary>
        public string IdDocProForma
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines o ID da Agenda com que a fatura se encontra associada
        /// </summary>
        public int IdAgenda
        {
            get; set;
        }

        /// <summary>
        /// Propriedada que defines o GUID da linha da agenda
        /// </summary>
        public string LinhaGuid
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines o Preço Sem Desconto da Linha de Agenda
        /// </summary>
        public double PrSD
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines a Referencia do Produto da Linha de Agenda
        /// </summary>
        public string Referencia
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines a quantidade da Linha de Agenda
        /// </summary>
        public double Quantidade
        {
            get; set;
        }

        #region Novos NC e ND

        /// <summary>
        /// Propriedade que defines se a fatura será alvo de Nota de Crédito
        /// </summary>
        public bool NC
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines o valor da Nota de Crédito futura
        /// </summary>
        public double ValorNC
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines o ID do documento da Nota de Crédito, caso esta já se encontre emitida
        /// </summary>
        public string IdDocNC
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines a data provável de emissão da Nota de Crédito
        /// </summary>
        public DateTime DataPrevNC
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines a descrição em texto Livre do motivo da Nota de Crédito
        /// </summary>
        public string DescrNC
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines se a fatura será alvo de Nota de Débito
        /// </summary>
        public bool ND
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines o valor da Nota de Débito futura
        /// </summary>
        public double ValorND
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines o ID do documento da Nota de Débito, caso esta já se encontre emitida
        /// </summary>
        public string IdDocND
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines a data provável de emissão da Nota de Débito
        /// </summary>
        public DateTime DataPrevND
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que defines a descrição em texto Livre do motivo da Nota de Débito
        /// </summary>
        public string DescrND
        {
            get; set;
        }

        #endregion


        /// <summary>
        /// Propriedade que da descrição do documento a utilizar
        /// </summary>
        public string Observacao
        {
            get; set;
        }

        public double TxDescontoNC
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica se a Linha do plano foi Removida do Plano
        /// </summary>
        public bool PlanoRemovido
        {
            get; set;
        }

        /// <summary>
        /// Construtor por Defeito que inicializa os campos com valores iniciais
        /// </summary>
        public LinhaAgenda()
        {
            this.Fatura = "";
            this.Recibos = new List<Recibos>();
            this.NomeProd = "";
            this.DocGerado = new InfoDocGerado();
            this.IdDocProForma = "";
            this.LinhaGuid = "";
            // Every new line gets a fresh GUID string; Clone also makes a new one, so a copy never
            // shares IdLinha with its source.
            IdLinha = Guid.NewGuid().ToString();
            this.DataPrevNC = new DateTime(1900, 1, 1);
            this.DataPrevND = new DateTime(1900, 1, 1);

            this.DescrNC = "";
            this.Observacao = "";
            // Quantidade is always 0 at this point, so it always becomes 1.
            Quantidade = Quantidade == 0 ? 1 : Quantidade;
        }

        /// <summary>
        /// Construtor por Parâmetros
        /// </summary>
        /// <param name="Fatura">ID fatura</param>
        /// <param name="IdPlano">ID do plano com que a fatura se encontra associada</param>
        /// <param name="IdProduto">ID do produto da fatura</param>
        /// <param name="NomeProd">Nome do produto da fatura</param>
        /// <param name="Iva">Iva do produto</param>
        /// <param name="Valor">Valor do produto</param>
        /// <param name="DataFaturacaoEsperada">Data de faturação esperada</param>
        /// <param name="IdResponsavel">ID do responsável do produto/fatura</param>
        /// <param name="DataAplicavel">Data aplicavel do produto/fatura</param>
        /// <param name="Descricao">Descricao do produto/fatura</param>
        /// <param name="Desconto">Desconto a aplicar no produto/fatura</param>
        /// <param name="IdAgenda">ID do plano de agenda a que o produto/fatura se encontra associada</param>
        /// <param name="PrecoSemDesconto">Preço sem desconto do produto/fatura</param>
        /// <param name="Referencia">Referencia do produto/fatura</param>
        public LinhaAgenda(string Fatura, int IdPlano, int IdProduto, string NomeProd, int Iva, double Valor, DateTime DataFaturacaoEsperada, DateTime DataAplicavel, int IdResponsavel, string Descricao, double Desconto, int IdAgenda, double PrecoSemDesconto, string Referencia, bool NotaDeCredito,double ValorNC, DateTime DataPrevNC, bool NotaDeDebito, double ValorND, DateTime DataPrevND, double TxDescontoNC)
        {
            this.Fatura = Fatura;
            this.IdPlano = IdPlano;
            this.IdProduto = IdProduto;
            this.NomeProd = NomeProd;
            this.Iva = Iva;
            this.DataFaturacaoEsperada = DataFaturacaoEsperada;
            this.IdResponsavel = IdResponsavel;
            this.Valor = Valor;
            this.DataAplicavel = DataAplicavel;
            this.Descricao = Descricao;
            this.Desconto = Desconto;
            IdDocProForma = "";

            if (this.Fatura == null)
                this.Fatura = "";
            // IDdoc is never assigned before this check in the constructor, so it always ends up
            // as the empty string.
            if (this.IDdoc == null)
                this.IDdoc = "";

            this.LinhaGuid = "";
            this.IdAgenda = IdAgenda;
            // DescrNC and DescrND are reset to empty and IdDocNC, IdDocND and Observacao are not
            // taken from arguments, so callers must set them after construction.
            NC = NotaDeCredito;
            DocGerado = new InfoDocGerado();
            this.Recibos = new List<Recibos>();
            this.PrSD = PrecoSemDesconto;
            this.Referencia = Referencia;
            this.IdLinha = Guid.NewGuid().ToString();

            this.ValorNC = ValorNC;
            this.DataPrevNC = DataPrevNC;
            this.DescrNC = "";

            ND = NotaDeDebito;
            this.ValorND = ValorND;
            this.DataPrevND = DataPrevND;
            this.DescrND = "";


            this.TxDescontoNC = TxDescontoNC;
            // As in the default constructor, this always sets the quantity to 1.
            Quantidade = Quantidade == 0 ? 1 : Quantidade;
        }

        /// <summary>
        /// Metódo que insere os dados nos respetivos campos para dar a ligação à tabela de recibos
        /// </summary>
        /// <param name="IDDoc">ID documento</param>
        /// <param name="TipoDoc">Tipo do documento</param>
        /// <param name="Serie">Serie do documento</param>
        /// <param name="Exercicio">Exercicio do documento</param>
        /// <param name="Numero">Numero do documento</param>
        /// <param name="DataDoc">Data de emissão do documento</param>
        /// <param name="DataGravacao">Data de gravaçãodo documento</param>
        /// <param name="TotalDocumento">Total do documento</param>
        /// <param name="CodigoEntidade">Código de entidade do cliente</param>
        /// <param name="NifEntidade">Nif do cliente</param>
        /// <param name="DataVencimento">Data de vencimento do documento</param>
        /// <param name="_anulado">Indica se o documento está anulado ou não</param>
        public void SetDadosFatura(string IDDoc, string TipoDoc, string Serie, string Exercicio, int Numero, DateTime DataDoc, DateTime DataGravacao,
            double TotalDocumento, string CodigoEntidade, string NifEntidade, DateTime DataVencimento, bool _anulado)
        {
            // MinValue dates are replaced by 1900-01-01, the same "no date" marker used by the
            // constructors.
            if (DataGravacao == DateTime.MinValue)
                DataGravacao = new DateTime(1900, 1, 1);

            if (DataDoc == DateTime.MinValue)
                DataDoc = new DateTime(1900, 1, 1);

            if (DataVencimento == DateTime.MinValue)
                DataVencimento = new DateTime(1900, 1, 1);


            // DocGerado may have been cleared by deserialisation or assignment, so it is created
            // again before being filled.
            if (DocGerado == null)
                DocGerado = new InfoDocGerado();

            DocGerado.IDdoc = IDDoc;
            DocGerado.DataGravacao = DataGravacao;
            DocGerado.Numero = Numero;
            DocGerado.DataDoc = DataDoc;
            DocGerado.Serie = Serie;
            DocGerado.TipoDoc = TipoDoc;
            DocGerado.CodigoEntidade = CodigoEntidade;
            DocGerado.NifEntidade = NifEntidade;
            DocGerado.TotalDocumento = TotalDocumento;
            DocGerado.DataVencimento = DataVencimento;
            DocGerado.Anulado = _anulado;
            // IDdoc and Fatura are kept in step with DocGerado, since the receipt and payment
            // methods read Fatura to decide whether a document exists.
            IDdoc = DocGerado.IDdoc;
            ControiNomeFatura(TipoDoc, Serie, Numero);
            // Once a real document is attached, the pro forma link is cleared, so
            // DocumentoProFormaEmitido returns false.
            IdDocProForma = "";
        }

        /// <summary>
        /// Metódo que verifica se existe algum documento criado na fatura da agenda
        /// </summary>
        /// <returns>Retorna true caso exista, caso contrário retorna false</returns>
        /// <example>
        /// Fatura.DocumentoProFormaEmitido(); 
        /// </example>
        public bool DocumentoProFormaEmitido()
        {
            return IdDocProForma != "";
        }

        /// <summary>
        /// Metódo que guarda o nome da fatura com o tipo de documento, serie e número do documento gerado
        /// </summary>
        /// <remarks>Devolve a informação num formato predefinido para ProFormas e para Faturas no momento de guarda-las em agenda</remarks>
        /// <param name="TipoDoc">Tipo do documento</param>
        /// <param name="Serie">Serie do documento</param>
        /// <param name="Numero">Numero do documento</param>
        /// <example>
        ///Fatura.Fatura = "FA 2009/1"; 
        /// </example>
        public void ControiNomeFatura(string TipoDoc, string Serie, int NumeroDoc)
        {
            // Example: type "FA", series "2009" and number 1 give "FA 2009/1".
            this.Fatura = TipoDoc + " " + Serie + "/" + NumeroDoc;
        }

        /// <summary>
        /// Método que calcula o valor total dos recibos de uma fatura
        /// </summary>
        /// <returns>Retorna o valor total dos recibos</returns>
        /// <example>
        /// LinhaAgenda.DevValorTotalRecibos();
        /// </example>
        public double DevValorTotalRecibos()
        {
            // An empty Fatura means no document has been issued, so no receipts count.
            if (Fatura == "" || Fatura == null) return 0;
            if (this.Recibos == null)
                return 0;
            return Math.Round(this.Recibos.Sum(x => x.ValorPago), 4);
        }

        /// <summary>
        /// Método que faz a diferença entre o valor presente na fatura da agenda e o valor total da soma dos recibos 
        /// </summary>
        /// <remarks>Grava o valor numa variavel que serve para o envio de cobrança por email e para a utilização nos recibos</remarks>
        /// <returns>Retorna o valor</returns>
        /// <example>
        /// LinhaAgenda.DevValorPorRegularizar(); 
        /// </example>
        public double DevValorPorRegularizar()
        {
            // DocGerado is read without a null check; after a clear it holds a total of 0 and the
            // amount left is only the negative of any receipts.
            if (Fatura == "" || Fatura == null || DocGerado.Anulado) return 0;

            // Example: a total of 120 with receipts of 50 and 70 gives 0.
            return Math.Round(DocGerado.TotalDocumento - DevValorTotalRecibos(), 4);
        }

        /// <summary>
        /// Metódo que verifica se a fatura está totalmente paga 
        /// </summary>
        /// <returns>True se valor por regularizar for igual a 0</returns>
        public bool EstaTotalmentePago()
        {
            if (this.Recibos == null)
                return false;
            if (Fatura == "" || Fatura == null) return false;
            // Uses >= so an overpaid document still counts as paid.
            return DevValorTotalRecibos() >= DocGerado.TotalDocumento;
        }

        /// <summary>
        /// Metódo que devolve um objecto da classe LinhaAgenda com os mesmos campos do objeto foi instanciado através dele
        /// </summary>
        /// <returns>Objecto do tipo LinhaAgenda</returns>
        public LinhaAgenda Clone(bool ClonarRecibos = true)
        {
            // With ClonarRecibos false the copy's Recibos is null rather than empty, so its
            // DevValorTotalRecibos returns 0 and EstaTotalmentePago returns false.
            List<Recibos> _recibos = null;
            if (ClonarRecibos)
            {
                _recibos = new List<Recibos>();
                // Throws if Recibos is null and cloning of receipts was requested.
                foreach (var r in this.Recibos)
                {
                    _recibos.Add(r.Clone());
                }
            }
            // The copy keeps the issued document (Fatura, IDdoc and a copy of DocGerado) but not
            // LinhaGuid, Quantidade, the NC/ND ids or descriptions, or PlanoRemovido.
            return new LinhaAgenda(this.Fatura, this.IdPlano, this.IdProduto, this.NomeProd, this.Iva, this.Valor, this.DataFaturacaoEsperada, this.DataAplicavel, this.IdResponsavel, this.Descricao, this.Desconto, this.IdAgenda, this.PrSD, this.Referencia, this.NC, this.ValorNC, this.DataPrevNC, this.ND, this.ValorND, this.DataPrevND, this.TxDescontoNC) { Observacao = Observacao, Recibos = _recibos, IDdoc = IDdoc, DocGerado = DocGerado.Clone() };
        }

        /// <summary>
        /// Converte 'Linha da Fatura' em 'LinhaDocumento'
        /// </summary>
        /// <returns></returns>
        public LinhasDocumento ConvertLinhaDocumento(string ReferenciaProd)
        {
            // Quantity is always sent as 1, whatever Quantidade holds.
            return new ExternalServices.Domain.LinhasDocumento(ReferenciaProd, this.Descricao, this.Valor, this.Iva, this.Desconto, 1, true, PrSD);
        }

        /// <summary>
        /// Aplicar dados do documento na Linha do Documento
        /// </summary>
        /// <param name="DadosDoc">Dados Documento</param>
        public void AplicaDocumento(DocumentosHistorico DadosDoc)
        {
            // When the document has no NIF, the entity code is used in its place, and the DadosDoc
            // passed in is changed by this.
            if (String.IsNullOrEmpty(DadosDoc.NIF))
                DadosDoc.NIF = DadosDoc.Entidade; 

            IDdoc = DadosDoc.Iddoc;
            // Uses the same "TIPO SERIE/NUMERO" format as ControiNomeFatura.
            Fatura = DadosDoc.TipoDoc + " " + DadosDoc.Serie + "/" + DadosDoc.NumDoc;
            DocGerado.Anulado = DadosDoc.Anulado;
            DocGerado.CodigoEntidade = DadosDoc.Entidade;
            DocGerado.DataDoc = DadosDoc.DataDoc;
            DocGerado.DataGravacao = DadosDoc.DataIntroducao;
            DocGerado.DataVencimento = DadosDoc.DataVenc;
            DocGerado.IDdoc = DadosDoc.Iddoc;
            DocGerado.ModoPag = DadosDoc.ModoPag;
            DocGerado.NifEntidade = DadosDoc.NIF;
            DocGerado.NomeCliente = DadosDoc.NomeEnt;
            DocGerado.Numero = DadosDoc.NumDoc;
            DocGerado.Serie = DadosDoc.Serie;
            DocGerado.TipoDoc = DadosDoc.TipoDoc;
            DocGerado.TotalDocumento = DadosDoc.ValorTotal;
        }

        /// <summary>
        /// Retira o documento (FA/NC/ND) da Linha do Documento, na qual o recibos teoricamente já foram retirados
        /// </summary>
        public void RetirarDocumento()
        {
            this.LinhaGuid = "";
            this.IDdoc = "";
            this.Fatura = "";
            // Resets every document field to its "no document" value, including the 1900-01-01
            // date marker, so the line reads as never invoiced.
            DocGerado.Anulado = false;
            DocGerado.CodigoEntidade = "";
            DocGerado.DataDoc = new DateTime(1900, 1, 1);
            DocGerado.DataGravacao = new DateTime(1900, 1, 1);
            DocGerado.DataVencimento = new DateTime(1900, 1, 1);
            DocGerado.IDdoc = "";
            DocGerado.ModoPag = "";
            DocGerado.NifEntidade = "";
            DocGerado.NomeCliente = "";
            DocGerado.Numero = 0;
            DocGerado.Serie = "";
            DocGerado.TipoDoc = "";
            DocGerado.TotalDocumento = 0;
            // Receipts are cleared here even though the caller is expected to have removed them
            // already. A copy made without receipts holds none, so it gets an empty list.
            this.Recibos = new List<Recibos>();

            this.IdDocNC = "";
            this.IdDocND = "";
            // Pending credit and debit note plans are dropped as well, but DataPrevNC and
            // DataPrevND are kept.
            this.NC = false;
            this.ND = false;
            this.ValorNC = 0;
            this.ValorND = 0;
            this.DescrNC = "";
            this.DescrND = "";
        }
    }
}
