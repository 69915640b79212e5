/*
 * Holds one pending document with its amount and the receipts paid against it, and derives the
 * paid total, the remaining balance and whether it is fully paid. All three calculations treat an
 * empty IdDoc as no document; the balance and paid checks both build on the receipt total.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.ExternalServices.Domain
{
    public class DetalheDocPendendes
    {

        public String IdDoc { get; set; }
        public Double Valor { get; set; }

        public String TipoDoc { get; set; }
        public String Serie { get; set; }
        public int Numero { get; set; }
        public String NifEntidade { get; set; }

        public DateTime DataDoc { get; set; }
        public List<Faturacao.Recibos> ListaRecibos { get; set; }
        public String LinhaGuid { get; set; }
        public String NomeCliente { get; set; }
        public bool Anulado { get; set; }


        /// <summary>
        /// Strings start empty so a new instance counts as no document in the IdDoc checks, and the
        /// receipt list starts empty rather than null.
        /// </summary>
        public DetalheDocPendendes()
        {
            TipoDoc = "";
            Serie = "";
            NifEntidade = "";
            IdDoc = "";
            DataDoc = new DateTime(1900, 1, 1);
            ListaRecibos = new List<Faturacao.Recibos>();
            LinhaGuid = "";
            NomeCliente = "";
            Anulado = false;
        }

        /// <summary>
        /// This constructor leaves ListaRecibos null, so DevValorPorRegularizar returns the full
        /// Valor and EstaTotalmentePago returns false until a list is assigned.
        /// </summary>
        public DetalheDocPendendes(DateTime DataDoc, String Id, String TipoDoc, String Serie, int Numero, Double valor, String Nif, String LinhaGuid, string NomeCliente, bool _anulado)
        {
            this.TipoDoc = TipoDoc;
            this.Serie = Serie;
            this.NifEntidade = Nif;
            this.IdDoc = Id;
            this.Numero = Numero;
            this.DataDoc = DataDoc;
            this.Valor = valor;
            this.LinhaGuid = LinhaGuid;
            this.NomeCliente = NomeCliente;
            Anulado = _anulado;
        }

        public double DevValorTotalRecibos()
        {
            if (IdDoc == "") return 0;
            if (ListaRecibos == null) return 0;
            // Sums ValorPago over all receipts, rounded to four decimals; receipts of 10.5 and
            // 4.25 give 14.75.
            return Math.Round(ListaRecibos.Sum(x => x.ValorPago), 4);
        }

        public double DevValorPorRegularizar()
        {
            if (IdDoc == "") return 0;
            if (ListaRecibos == null) return Valor;
            // Valor of 100 with receipts of 40 and 25 leaves 35; overpayment gives a negative
            // result.
            return Math.Round((Valor - DevValorTotalRecibos()), 4);
        }

        public bool EstaTotalmentePago()
        {
            if (ListaRecibos == null) return false;
            if (IdDoc == "") return false;
            // Because of >=, an overpaid document also counts as fully paid.
            return DevValorTotalRecibos() >= Valor;
        }
    }
}
