/*
 * Plain data row of a client current-account statement: the source document, its credit, debit and
 * balance, and the client's NIF and name. The amounts are double, so sums of them can carry binary
 * rounding error.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Flat current-account row with the amounts as double.
    /// </summary>
    public class ContaCorrente
    {
        public string Documento { get; set; }
        public DateTime DataDoc { get; set; }
        public double Credito { get; set; }
        public double Debito { get; set; }
        public double Saldo { get; set; }
        public string IdDoc { get; set; }
        public string NifCliente { get; set; }
        public string NomeCliente { get; set; }
        public int Numero { get; set; }
        public string Serie { get; set; }
        public string TipoDoc { get; set; }
        public string Obs { get; set; }
    }
}
