using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Settlement line: which receipt paid how much of which document.
    /// </summary>
    public class LinhasLiquidacao
    {
        public string IdDoc { get; set; }
        public string IdRecibo { get; set; }
        public DateTime DataRecibo { get; set; }
        public int NumDoc { get; set; }
        public string Serie { get; set; }
        public string TipoDoc { get; set; }
        public double ValorRecebido { get; set; }
    }
}
