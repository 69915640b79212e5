using System;

namespace Faturacao
{
    /// <summary>
    /// Estado da última cobrança de um mandato: data, tipo (FRST/RCUR...) e a reversão devolvida
    /// pelo banco.
    /// </summary>
    public class EstadoCobranca
    {
        public string Mandato { get; set; }

        public DateTime DataCobranca { get; set; }

        public string EstadoTipoCobranca { get; set; }

        public string CodigoReversao { get; set; }

        public string DescricaoReversao { get; set; }

        public EstadoCobranca(string Mandato, DateTime DataCobranca, string EstadoTipoCobranca, string CodigoReversao, string DescricaoReversao)
        {
            this.Mandato = Mandato;
            this.DataCobranca = DataCobranca;
            this.EstadoTipoCobranca = EstadoTipoCobranca;
            this.CodigoReversao = CodigoReversao;
            this.DescricaoReversao = DescricaoReversao;
        }
    }
}
