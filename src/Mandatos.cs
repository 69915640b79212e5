using System;

namespace Faturacao
{
    /// <summary>
    /// Mandato (autorização de débito direto SEPA) de um pagador: NIF, conta (IBAN/BIC), data de
    /// assinatura e estado de envio. Só um mandato por NIF deve estar ativo.
    /// </summary>
    public class Mandatos
    {
        public int Id { get; set; }

        public string NIF { get; set; }

        public string NomeCliente { get; set; }

        public string IBAN { get; set; }

        public string BIC { get; set; }

        public DateTime DataAssinatura { get; set; }

        public bool AutorizacaoAtiva { get; set; }

        /// <summary>
        /// Tipo da próxima cobrança enviada: "" ou FRST (primeira cobrança), RCUR, FNAL, OOFF.
        /// </summary>
        public string EstadoEnvio { get; set; }

        /// <summary>
        /// Estado para que o mandato passa depois da primeira cobrança, ex: RCUR.
        /// </summary>
        public string TipoCobranca { get; set; }

        public Mandatos()
        {
            NIF = "";
            NomeCliente = "";
            IBAN = "";
            BIC = "";
            // 1900-01-01 marca uma data de assinatura ainda não preenchida.
            DataAssinatura = new DateTime(1900, 1, 1);
            AutorizacaoAtiva = false;
            EstadoEnvio = "FRST";
            TipoCobranca = "RCUR";
        }

        /// <summary>
        /// Número do mandato/autorização (MndtId do ficheiro SEPA): o Id do registo, ex: "27".
        /// Vazio enquanto o mandato não está guardado (Id 0).
        /// </summary>
        public string GetMandatoStr()
        {
            return Id > 0 ? Id.ToString() : "";
        }
    }
}
