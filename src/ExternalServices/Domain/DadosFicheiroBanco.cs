using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Dados de um ficheiro SEPA de débito direto (pain.008): cabeçalho do grupo e um bloco de
    /// informação de pagamento por tipo de cobrança (FRST, RCUR...).
    /// </summary>
    public class DadosFicheiroBanco
    {
        public DateTime DataCriacao { get; set; }

        public string MsgId { get; set; }

        /// <summary>
        /// Nome de quem inicia a cobrança (o credor).
        /// </summary>
        public string NomeIniciador { get; set; }

        public List<InformacaoPagamento> ListaInformacao { get; set; }

        public DadosFicheiroBanco(DateTime DataCriacao, string MsgId, string NomeIniciador, List<InformacaoPagamento> ListaInformacao)
        {
            this.DataCriacao = DataCriacao;
            this.MsgId = MsgId;
            this.NomeIniciador = NomeIniciador;
            this.ListaInformacao = ListaInformacao ?? new List<InformacaoPagamento>();
        }

        /// <summary>
        /// Bloco de pagamento (PmtInf): um tipo de cobrança, uma data de cobrança e a conta do
        /// credor, com os seus movimentos.
        /// </summary>
        public class InformacaoPagamento
        {
            /// <summary>
            /// Tipo de sequência SEPA do bloco: FRST, RCUR, FNAL ou OOFF.
            /// </summary>
            public string TipoCobranca { get; set; }

            public string IdInformacao { get; set; }

            public DateTime DataCobranca { get; set; }

            public string NomeCredor { get; set; }

            public string IBANCredor { get; set; }

            public string BICCredor { get; set; }

            /// <summary>
            /// Identificador de credor SEPA, ex: PT00ZZZ000000.
            /// </summary>
            public string NumSEPACredor { get; set; }

            public List<Movimentos> ListaMovimentos { get; set; }

            public InformacaoPagamento(string TipoCobranca, string IdInformacao, DateTime DataCobranca, string NomeCredor, string IBANCredor, string BICCredor, string NumSEPACredor, List<Movimentos> ListaMovimentos)
            {
                this.TipoCobranca = TipoCobranca;
                this.IdInformacao = IdInformacao;
                this.DataCobranca = DataCobranca;
                this.NomeCredor = NomeCredor;
                this.IBANCredor = IBANCredor;
                this.BICCredor = BICCredor;
                this.NumSEPACredor = NumSEPACredor;
                this.ListaMovimentos = ListaMovimentos ?? new List<Movimentos>();
            }

            /// <summary>
            /// Uma cobrança (DrctDbtTxInf) a um devedor.
            /// </summary>
            public class Movimentos
            {
                public string IBAN { get; set; }

                public string BIC { get; set; }

                public double Valor { get; set; }

                public string Mandato { get; set; }

                public DateTime DataAssinatura { get; set; }

                public string NomeDevedor { get; set; }

                public string Referencia { get; set; }

                public string TipoCobranca { get; set; }

                /// <summary>
                /// Estado da cobrança da linha (FRST, RCUR...); os movimentos são agrupados em
                /// blocos por este valor.
                /// </summary>
                public string EstadoCobranca { get; set; }

                public Movimentos(string IBAN, string BIC, double Valor, string Mandato, DateTime DataAssinatura, string NomeDevedor, string Referencia, string TipoCobranca, string EstadoCobranca)
                {
                    this.IBAN = IBAN;
                    this.BIC = BIC;
                    this.Valor = Valor;
                    this.Mandato = Mandato;
                    this.DataAssinatura = DataAssinatura;
                    this.NomeDevedor = NomeDevedor;
                    this.Referencia = Referencia;
                    this.TipoCobranca = TipoCobranca;
                    this.EstadoCobranca = EstadoCobranca;
                }
            }
        }
    }
}
