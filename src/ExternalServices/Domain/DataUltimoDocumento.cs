using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Date of the last document of a series.
    /// </summary>
    public class DataUltimoDocumento
    {
        public string Serie { get; set; }
        public DateTime Data { get; set; }
    }
}
