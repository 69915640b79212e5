using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Document series of the billing service with the dates it is valid between.
    /// </summary>
    public class SeriesDocs
    {
        public string Serie { get; set; }
        public string TipoDoc { get; set; }
        public DateTime DataInicial { get; set; }
        public DateTime DataFinal { get; set; }
    }
}
