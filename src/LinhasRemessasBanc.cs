using System;
namespace Faturacao
{
    /// <summary>
    /// Classe que representa a estrutura de armazanamento de dados da tabela remessas bancarias
    /// </summary>
    /// <remarks> A Classe permite armazenar uma linha da tabela de remessas bancarias, bem como manipular os dados e filtra-los
    /// baseado nos campos da tabela.
    /// <example>Ao guardar uma linha, deve ser criado um objeto da classe LinhasRemessasBanc e deve-se preencher os campos necessarios,
    /// através do método save no objeto Banco, guarda-se a linha na base de dados do cliente.
    /// </example>
    /// A classe também é utilizada para saber quais é que as linhas da tabela que obedecem à condição filtro, para tal deve ser
    /// criado um objeto da classe LinhasRemessasBanc para receber os dados preenchidos de um objeto da classe Banco com o método
    /// GetLinhasRemessas(int IdRemessa), onde a lista de linhas irá conter todas as linhas de uma remessa bancaria, que depois pode
    /// ser filtrada com linQtoObjects no objeto da lista de linha para filtrar e apresentar apenas as linhas que o utilizador deseja.  
    /// </remarks>
    public class LinhasRemessasBanc
    {
        public int IdRemessa
        {
            get;
            set;
        }
        public string IDDocOrig
        {
            get;
            set;
        }

        public string TipoDocOrig
        {
            get;
            set;
        }

        public string SerieOrig
        {
            get;
            set;
        }

        public int NumeroOrig
        {
            get;
            set;
        }

        public double TotalDocumento
        {
            get;
            set;
        }
        public string NIF
        {
            get;
            set;
        }

        public string NomeCliente
        {
            get;
            set;
        }

        public string Mandato
        {
            get;
            set;
        }

        public string IBAN
        {
            get;
            set;
        }

        public string SwiftBIC
        {
            get;
            set;
        }

        public string Referencia
        {
            get;
            set;
        }

        public string EstadoCobranca
        {
            get;
            set;
        }

        public DateTime DataAutorizacao
        {
            get;
            set;
        }

        public string TipoCobranca
        {
            get;
            set;
        }

        public string CodigoReversao
        {
            get;
            set;
        }

        public string DescricaoReversao
        {
            get;
            set;
        }

        /// <summary>
        /// Construtor da Classe LinhasRemessasBanc class.
        /// </summary>
        /// <returns>LinhasRemessasBanc object</returns>
        public LinhasRemessasBanc()
        {
            this.IDDocOrig = "";
            this.TipoDocOrig = "";
            this.SerieOrig = "";
            this.NIF = "";
            this.IBAN = "";
            this.Mandato = "";
            this.SwiftBIC = "";
            this.NomeCliente = "";
            this.Referencia = "";
            this.EstadoCobranca = "";
            // 1900-01-01 marks a mandate date that has not been set.
            this.DataAutorizacao = new DateTime(1900, 1, 1);
            // New lines default to the "FRST" collection type, the first collection under a
            // mandate.
            this.TipoCobranca = "FRST";
            CodigoReversao = "";
            DescricaoReversao = "";
        }

        /// <summary>
        /// Construtor completo da classe LinhasRemessasBanc 
        /// </summary>
        /// <param name="IdRemessa">Identifica a remessa bancaria associada a Linha.</param>
        /// <param name="IDDocOrig">Identificação do documento original que está a ser enviado para cobrança.</param>
        /// <param name="TipoDocOrig">Identificação do tipo de documento, FA/NC/ND, Ex:FA</param>
        /// <param name="SerieOrig">Identificação da Serie, S2 </param>
        /// <param name="NumeroOrig"> Identificação do número do documento original.</param>
        /// <param name="Nif">Identificação do Nif da entidade/cliente original do documento.</param>
        /// <param name="Mandato">Identificação do Mandato do cliente/entidade associado o Nif.</param>
        /// <param name="NomeCliente">Identificação do Cliente associado ao NIF.</param>
        /// <param name="IBAN">Identificação do IBAN associado ao cliente no Mandato</param>
        /// <param name="SwiftBIC">Identificação do  SwiftBIC associado ao cliente no Mandato</param>
        /// <param name="TotalDocumento"> Total a pagar no documento original</param>
        /// <param name="EstadoCobranca">Estado atual do documento original no processo de cobrança.</param>
        /// <param name="DataAutorizacao">Data em que o Mandato foi assinado.</param>
        /// <param name="TipoCobranca">Identificação do tipo de cobrança do documento: Ex: FRST - primeira cobrança do Mandatado </param>
        /// <returns> Objeto LinhasRemessasBanc</returns>
        /// <remarks>O objeto criado a partir deste construtor, é passado a um objeto Banco, para guarda-lo na base de dados</remarks>
        public LinhasRemessasBanc(int IdRemessa, string IDDocOrig, string TipoDocOrig, string SerieOrig, int NumeroOrig, string Nif, string Mandato, string NomeCliente, string IBAN, string SwiftBIC, double TotalDocumento, string EstadoCobranca, DateTime DataAutorizacao, string TipoCobranca)
        {
            this.IdRemessa = IdRemessa;
            this.IDDocOrig = IDDocOrig;
            this.TipoDocOrig = TipoDocOrig;
            this.SerieOrig = SerieOrig;
            this.NumeroOrig = NumeroOrig;
            this.TotalDocumento = TotalDocumento;
            this.NIF = Nif;
            this.IBAN = IBAN;
            this.Mandato = Mandato;
            this.SwiftBIC = SwiftBIC;
            this.NomeCliente = NomeCliente;
            // Example: type "FA", series "S2" and number 15 give the reference "TFASS2N15".
            Referencia = "T" + TipoDocOrig + "S" + SerieOrig + "N" + NumeroOrig;
            this.EstadoCobranca = EstadoCobranca;
            this.DataAutorizacao = DataAutorizacao;
            this.TipoCobranca = TipoCobranca;
            CodigoReversao = "";
            DescricaoReversao = "";

        }
        public string GetNomeDocOrigem()
        {
            // Example: "FA S2/15"; this is the same layout used for Fatura in LinhaAgenda.
            return TipoDocOrig + " " + SerieOrig + "/" + NumeroOrig;
        }

    }
}
