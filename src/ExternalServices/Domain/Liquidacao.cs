/*
 * Holds the header of a settlement (receipt) from the billing service: its document type, series
 * and number, its date, the entity it belongs to and its total, with no behaviour of its own.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Settlement (receipt) header of the billing service.
    /// </summary>
    public class Liquidacao
    {
        public string IdDoc { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public DateTime DataDoc { get; set; }
        public string Entidade { get; set; }
        public double Total { get; set; }
    }
}
