/*
 * Carries one current-account movement with decimal amounts and converts it into a ContaCorrente
 * for a given client name and NIF.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    public class LinhaContaCorrente
    {
        public decimal Credito { get; set; }
        public decimal Debito { get; set; }
        public decimal Saldo { get; set; }
        public string Documento { get; set; }
        public DateTime DataDoc { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public string IdDoc { get; set; }
        public double Pendente { get; set; }
        public LinhaContaCorrente()
        {

        }
        /// <summary>
        /// Builds a fresh ContaCorrente. The amounts are cast from decimal to double, and the
        /// client name and NIF come from the arguments rather than the line. Pendente is not
        /// carried over.
        /// </summary>
        public static ContaCorrente ToLinhaContaCorrente(LinhaContaCorrente Linha, string Nome, string NIF)
        {
            return new ContaCorrente()
            {
                Documento = Linha.Documento,
                DataDoc = Linha.DataDoc,
                Credito = (double)Linha.Credito,
                Debito = (double)Linha.Debito,
                IdDoc = Linha.IdDoc,
                NifCliente = NIF,
                Numero = Linha.Numero,
                Saldo = (double)Linha.Saldo,
                Serie = Linha.Serie,
                TipoDoc = Linha.TipoDoc,
                NomeCliente = Nome
            };
        }
    }
}
