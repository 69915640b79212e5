/*
 * A receipt header with its lines, whose total is recomputed on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.ExternalServices.Domain
{
    public class Recibos
    {
        public string Id { get; set; }
        public string DescricaoDoc { get; set; }
        public DateTime DataDoc { get; set; }
        public double Total { get; set; }
        public string NifEntidade { get; set; }
        public List<LinhaRecibo> Linhas { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public string TipoDoc { get; set; }
        /// <summary>
        /// Sums line Valor into Total and returns it. Null Linhas returns 0 without touching Total,
        /// while an empty list sets Total to 0.
        /// </summary>
        public double GetTotal()
        {
            if (Linhas == null)
            {
                return 0;
            }
            this.Total = Linhas.Sum(x => x.Valor);
            return this.Total;
        }
        
    }
}
