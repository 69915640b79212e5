using System;

namespace Faturacao
{
    /// <summary>
    /// Ficheiro SEPA de débito direto gerado (pain.008): nome, caminho, data de criação e o
    /// identificador da mensagem (MsgId) escrito no ficheiro.
    /// </summary>
    public class FicheiroSEPA
    {
        public int Id { get; set; }

        public string NomeFicheiro { get; set; }

        public DateTime DataCriacao { get; set; }

        public string PathFile { get; set; }

        public string MsgId { get; set; }

        public FicheiroSEPA()
        {
            Id = 0;
            NomeFicheiro = "";
            DataCriacao = DateTime.Now;
            PathFile = "";
            MsgId = "";
        }

        public FicheiroSEPA(int Id, string NomeFicheiro, DateTime DataCriacao, string PathFile)
        {
            this.Id = Id;
            this.NomeFicheiro = NomeFicheiro;
            this.DataCriacao = DataCriacao;
            this.PathFile = PathFile;
            MsgId = "";
        }

        /// <summary>
        /// Dá ao ficheiro um MsgId novo: a data/hora de criação e 4 caracteres aleatórios, ex:
        /// "20240115093005A3F9" (18 caracteres). Curto de propósito: os blocos de pagamento usam
        /// MsgId + "-" + tipo + "-" + Id da remessa, que não pode passar de 35 caracteres.
        /// </summary>
        public void SetMsgId()
        {
            MsgId = DataCriacao.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N").Substring(0, 4).ToUpperInvariant();
        }
    }
}
