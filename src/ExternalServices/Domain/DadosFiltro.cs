using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Filter of the history and statement requests: client NIFs (empty with Todas for every
    /// client) and a date range.
    /// </summary>
    public class DadosFiltro
    {
        public List<string> Entidades { get; set; }
        public DateTime DataInicial { get; set; }
        public DateTime DataFinal { get; set; }
        public bool Todas { get; set; }

        public DadosFiltro(List<string> Entidades, DateTime DataInicial, DateTime DataFinal, bool Todas)
        {
            this.Entidades = Entidades;
            this.DataInicial = DataInicial;
            this.DataFinal = DataFinal;
            this.Todas = Todas;
        }
    }
}
