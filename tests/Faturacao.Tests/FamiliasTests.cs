/*
 * Exercises product families, sub-families and products against the shared ServicoDeTeste fixture.
 * APIFamilias works on the local store, while FamiliasService also goes through the invoicing
 * service and reports each outcome as a string that is empty on success. ProdutosService sends
 * stored articles to the service. Each test builds its own service objects with the same "ident"
 * argument.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Faturacao.API.V2;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.Services;
using Xunit;

namespace Faturacao.Tests
{
    /// <summary>
    /// Product families and products: the local store and the invoicing service.
    /// </summary>
    public class FamiliasTests : IClassFixture<ServicoDeTeste>
    {
        readonly ServicoDeTeste servico;

        public FamiliasTests(ServicoDeTeste servico)
        {
            this.servico = servico;
            // xUnit builds a new test-class instance per test, so Liga runs before every test,
            // including the one that follows a test that reconnects with "errado".
            servico.Liga();
        }

        [Fact]
        public void APIFamilias_GuardaLeFiltraEApaga()
        {
            APIFamilias api = new APIFamilias("ident");
            Familias propinas = api.SaveFamilia(new Familias { Familia = "PROP", Descricao = "Propinas" });
            api.SaveFamilia(new Familias { Familia = "REF", Descricao = "Refeições" });
            api.SaveSubFamilia(new SubFamilias { Familia = "PROP", SubFamilia = "MENS", Descricao = "Mensalidades" });
            api.SaveSubFamilia(new SubFamilias { Familia = "REF", SubFamilia = "ALM", Descricao = "Almoços" });

            propinas.Descricao = "Propinas escolares";
            // Saving the instance returned by SaveFamilia again updates that family rather than
            // adding one, which is why only two families are read back next.
            api.SaveFamilia(propinas);

            // Ordered by code, PROP sorts before REF, and that fixes the order of the expected
            // descriptions.
            Assert.Equal(new[] { "Propinas escolares", "Refeições" }, api.GetFamilias().OrderBy(x => x.Familia).Select(x => x.Descricao));
            Assert.Equal("MENS", Assert.Single(api.GetSubFamilias("PROP")).SubFamilia);
            // An unknown family yields an empty list, not null.
            Assert.Empty(api.GetSubFamilias("OUTRA"));

            api.ApagaFamilia(propinas);
            Assert.Equal("REF", Assert.Single(api.GetFamilias()).Familia);
            // Deleting a family leaves its sub-families in place: both are still returned by the
            // unfiltered call.
            Assert.Equal(2, api.GetSubFamilias().Count);
        }

        [Fact]
        public void FamiliasService_GuardaNoServicoENoLocal_EApaga()
        {
            FamiliasService srv = new FamiliasService("ident");
            Familias transp = new Familias { Familia = "TRANSP", Descricao = "Transportes" };
            SubFamilias mensal = new SubFamilias { Familia = "TRANSP", SubFamilia = "MENSAL", Descricao = "Passe mensal" };
            // Each Grava and Apagar call returns "" when the service and the local store both
            // accepted it.
            Assert.Equal("", srv.GravaFamilia(transp));
            Assert.Equal("", srv.GravaSubFamilia(mensal));
            Assert.Equal("", srv.GravaSubFamilia(new SubFamilias { Familia = "TRANSP", SubFamilia = "ANUAL", Descricao = "Passe anual" }));

            DataTable dt = srv.GetDTFamilia();
            // The table always starts with a row of empty strings, and the real families follow
            // it.
            Assert.Equal(new object[] { "", "" }, dt.Rows[0].ItemArray);
            Assert.Equal(new object[] { "TRANSP", "Transportes" }, dt.Rows[1].ItemArray);
            Assert.Equal(new[] { "", "MENSAL", "ANUAL" }, srv.GetDTSubFamilias("TRANSP").Rows.Cast<DataRow>().Select(r => (string)r["ID"]));
            // Even for an unknown family the sub-family table keeps that leading empty row, so it
            // is never empty.
            Assert.Single(srv.GetDTSubFamilias("OUTRA").Rows);

            Assert.Equal("", srv.ApagarSubFamilia(mensal));
            Assert.Equal("ANUAL", Assert.Single(srv.GetSubFamilias("TRANSP")).SubFamilia);
            Assert.Equal("", srv.ApagarFamilia(transp));
            Assert.Empty(srv.GetFamilias());
        }

        [Fact]
        public void FamiliasService_RecusaDoServicoNaoMexeNoLocal()
        {
            FamiliasService srv = new FamiliasService("ident");
            // The service rejects a sub-family whose family it does not know; the non-empty
            // message comes back and nothing is stored locally.
            string msg = srv.GravaSubFamilia(new SubFamilias { Familia = "NAOEXISTE", SubFamilia = "X", Descricao = "X" });
            Assert.NotEqual("", msg);
            Assert.Empty(srv.GetSubFamilias());
            Assert.NotEqual("", srv.ApagarFamilia(new Familias { Familia = "NAOEXISTE" }));

            servico.Liga("errado");
            // With the fixture reconnected through "errado", a fresh service's save fails and the
            // local store stays empty.
            string semAcesso = new FamiliasService("ident").GravaFamilia(new Familias { Familia = "F", Descricao = "F" });
            Assert.NotEqual("", semAcesso);
            Assert.Empty(srv.GetFamilias());
        }

        [Fact]
        public void ProdutosService_EnviaOsProdutosEReportaOQueFalha()
        {
            using (var s = Faturacao.DAL.DB.GetSession())
            {
                s.Insert(new Artigos { Referencia = "PR0101", Descricao = "Propina", Preco = 150, Iva = 0, MotivoIsencao = "M07", IvaIncluido = true });
                s.Insert(new Artigos { Referencia = "PR0102", Descricao = "Almoço", Preco = 2.5, Iva = 13, IvaIncluido = true });
            }
            ProdutosService srv = new ProdutosService("ident");
            Assert.Equal(2, srv.GetProdutos().Count);
            // Without arguments, the call sends the two articles inserted above and returns no
            // error messages.
            Assert.Empty(srv.CriaProdutosNoPrimavera());

            List<string> erros = srv.CriaProdutosNoPrimavera(new List<Artigos>
            {
                new Artigos { Referencia = "", Descricao = "Sem referência" },
                new Artigos { Referencia = "PR0103", Descricao = "Visita de estudo", Preco = 12 }
            });
            // There is one message per failing article: only the one with an empty reference
            // fails, while PR0103 still reaches the service.
            Assert.Single(erros);

            string msg;
            // Reads back through the service client to confirm the stored price of PR0101 and the
            // description sent for PR0103.
            WsFaturacaoProdutos ws = new WsFaturacaoProdutos(new API.V1.AcessoAoServico("ident").Get(1));
            Assert.Equal(150, ws.GetProduto("PR0101", out msg).Preco);
            Assert.Equal("Visita de estudo", ws.GetProduto("PR0103", out msg).Descricao);
        }
    }
}
