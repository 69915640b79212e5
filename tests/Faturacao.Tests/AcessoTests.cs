using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Xunit;

namespace Faturacao.Tests
{
    public class AcessoTests : IClassFixture<ServicoDeTeste>
    {
        readonly ServicoDeTeste servico;

        public AcessoTests(ServicoDeTeste servico)
        {
            this.servico = servico;
            servico.Liga();
        }

        [Fact]
        public void GetListaSeries_DevolveAsSeriesDoAnoCorrente()
        {
            AcessoAoServico api = new AcessoAoServico("ident");
            List<SeriesDocs> series = api.GetListaSeries();
            Assert.NotEmpty(series);
            Assert.All(series, s => Assert.Equal(DateTime.Today.Year, s.DataInicial.Year));
            Assert.NotEmpty(api.GetListaSeriesRecibos());
            Assert.Empty(api.GetListaSeries(DateTime.Today.Year - 3, DateTime.Today.Year - 1));
        }
    }
}
