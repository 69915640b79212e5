/*
 * Tests for the access record kept under the identifier "ident" and the local services around it.
 * They cover the default document-type setup, the two-way mapping between internal and service
 * document codes, the school's stored e-mail, the current year's series, the general settings,
 * per-document notes and the billing log. The services are built from "ident" alone, and each
 * test's constructor connects the shared ServicoDeTeste fixture first. Tests that write data read
 * it back through a new service instance or a raw database session, so they check what was stored
 * rather than what srv holds in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.Helpers;
using Faturacao.Services;
using Xunit;

namespace Faturacao.Tests
{
    /// <summary>
    /// Access to the invoicing service, document types, series, general settings, notes and the
    /// billing log.
    /// </summary>
    public class AcessoTests : IClassFixture<ServicoDeTeste>
    {
        /// <summary>
        /// One instance is shared by the whole class, because xUnit creates the IClassFixture once
        /// and passes it to every test's constructor.
        /// </summary>
        readonly ServicoDeTeste servico;

        public AcessoTests(ServicoDeTeste servico)
        {
            this.servico = servico;
            // Liga runs before every test, because xUnit builds a new AcessoTests for each one.
            // The AcessoServico it returns is not needed here.
            servico.Liga();
        }

        [Fact]
        public void AcessoAoServico_GuardaORegisto1ComOsTiposEAssuntosPorDefeito()
        {
            // After Liga, record 1 exists with the fixture's Url and twelve document types. Record
            // 2 does not exist, so Get returns null and its type configuration comes back as an
            // empty list, not null.
            AcessoAoServico api = new AcessoAoServico("ident");
            AcessoServico ac = api.Get(1);
            Assert.Equal(servico.Url, ac.WsUrl);
            Assert.Equal(12, ac.TipoDocs.Count);
            Assert.Equal("Documentos de venda", AcessoServico.GetAssuntoDacumentosDeVenda("ident"));
            Assert.Equal("Extrato da conta corrente relativo ao", AcessoServico.GetAssuntoDacumentosContaCorrente("ident"));
            Assert.Equal(12, api.GetConfiguracaoTipoDocs(1).Count);
            Assert.Empty(api.GetConfiguracaoTipoDocs(2));
            Assert.Null(api.Get(2));

            // The service's code for credit notes is changed; the lookups follow it both ways.
            ac.TipoDocs.Find(x => x.CodTipoDoc == "NC").Tipo = "NCR";
            // Save writes the changed mapping. Both the api lookups and the record read again
            // below see "NCR", so the change reached storage.
            api.Save(ac);
            Assert.Equal("NCR", api.GetTipoDocumentoPeloTipoCodigo(TipoDocumento.NotaDeCredito));
            Assert.Equal("NCR", api.GetTipoDocumentoPeloCodigo("NC"));
            // An unknown internal code gives an empty string. The reverse lookup by service code
            // throws ArgumentException instead, and "NC" now fails there because only the service
            // code moved to "NCR".
            Assert.Equal("", api.GetTipoDocumentoPeloCodigo("XX"));
            Assert.Equal(TipoDocumento.NotaDeCredito, api.GetTipoDocumentoPeloTipo("NCR"));
            Assert.Throws<ArgumentException>(() => api.GetTipoDocumentoPeloTipo("NC"));

            AcessoServico lido = api.Get(1);
            Assert.Equal("NCR", lido.GetTipoDocumentoPeloCodigo("NC"));
            // FR still maps to FaturaRecibo, because only the credit-note entry was changed.
            Assert.Equal(TipoDocumento.FaturaRecibo, lido.GetTipoDocumentoPeloTipo("FR"));
            Assert.Throws<ArgumentException>(() => lido.GetTipoDocumentoPeloTipo("ZZ"));
        }

        [Fact]
        public void CheckMail_GuardaOPrimeiroEmailDaEscola()
        {
            // CheckMail keeps the first address given for the identifier. A later call with
            // another address returns the stored one unchanged, and GetMail reads that same
            // address.
            Assert.Equal("escola@exemplo.pt", AcessoServico.CheckMail("ident", "escola@exemplo.pt"));
            Assert.Equal("escola@exemplo.pt", AcessoServico.CheckMail("ident", "outro@exemplo.pt"));
            Assert.Equal("escola@exemplo.pt", AcessoServico.GetMail("ident"));
        }

        [Fact]
        public void GetListaSeries_DevolveAsSeriesDoAnoCorrente()
        {
            AcessoAoServico api = new AcessoAoServico("ident");
            // Without arguments every returned series starts in the current year. With a year
            // range the list is filtered by year, so the current year alone matches the default
            // count and the three previous years match nothing.
            List<SeriesDocs> series = api.GetListaSeries();
            Assert.NotEmpty(series);
            Assert.All(series, s => Assert.Equal(DateTime.Today.Year, s.DataInicial.Year));
            Assert.NotEmpty(api.GetListaSeriesRecibos());
            Assert.Equal(series.Count, api.GetListaSeries(DateTime.Today.Year, DateTime.Today.Year).Count);
            Assert.Empty(api.GetListaSeries(DateTime.Today.Year - 3, DateTime.Today.Year - 1));
        }

        [Fact]
        public void TipoDocumentosHelper_DaOTipoDeCadaDocumentoDoServico()
        {
            // A real FA is issued through the service client so that the helper has a document id
            // whose type it can look up.
            Documento doc = new Documento { TipoDocumento = "FA", Serie = "", DataDoc = DateTime.Today, DataVencimento = DateTime.Today };
            doc.Cliente.SetIdentificacao("Ana Silva", "123456789");
            doc.LinhasDoc.Add(new LinhasDocumento("PR0001", "Propina", 100, 0, 0, 1, true, 100));
            APIResponse<Documento> criado = new WsFaturacaoDocumentosV2(new AcessoAoServico("ident").Get(1)).CriaDocumento(doc);
            Assert.True(criado.Success, criado.Message);

            // GetTipoDoc returns the service's type for a known id and falls back to the given
            // default "XX" for an empty or unknown id. GetDcIdDocTipoDocumento returns the whole
            // id-to-type map.
            Assert.Equal("FA", TipoDocumentosHelper.GetTipoDoc(criado.Dados.IDdoc, "XX", "ident"));
            Assert.Equal("XX", TipoDocumentosHelper.GetTipoDoc("", "XX", "ident"));
            Assert.Equal("XX", TipoDocumentosHelper.GetTipoDoc("DOC-QUE-NAO-EXISTE", "XX", "ident"));
            Assert.Equal("FA", TipoDocumentosHelper.GetDcIdDocTipoDocumento("ident")[criado.Dados.IDdoc]);
        }

        [Fact]
        public void ConfiguracoesGerais_DefeitoQuandoNaoHaEDepoisAsGuardadas()
        {
            ConfiguracoesGeraisService srv = new ConfiguracoesGeraisService("ident");
            // With nothing saved, the defaults come back with PermitirAnularFASoNoMes false. A new
            // service instance reads true after the save, so the value is stored and not just kept
            // in srv.
            Assert.False(srv.GetConfiguracoesGerais().PermitirAnularFASoNoMes);
            srv.SaveConfiguracoesGerais(new ConfiguracoesGerais { PermitirAnularFASoNoMes = true });
            Assert.True(new ConfiguracoesGeraisService("ident").GetConfiguracoesGerais().PermitirAnularFASoNoMes);
        }

        [Fact]
        public void Observacoes_AcrescentaNotasNovasSemRepetir()
        {
            DocumentosObservacoesService srv = new DocumentosObservacoesService("ident");
            // An id with no notes still yields an object carrying that id and an empty Observacao,
            // not null.
            DocumentoObservacoes vazia = srv.GetObservacoes("DOC1");
            Assert.Equal("DOC1", vazia.IdDoc);
            Assert.Equal("", vazia.Observacao);

            // Traced: DOC1 gets "Pago em numerário", then "Enviado por email" on a new line, and
            // the third call repeats an existing note and adds nothing. DOC2's note is kept apart
            // from DOC1's.
            srv.AtualizaObservacoes("DOC1", "Pago em numerário");
            srv.AtualizaObservacoes("DOC1", "Enviado por email");
            srv.AtualizaObservacoes("DOC1", "Pago em numerário");
            srv.AtualizaObservacoes("DOC2", "Outro");

            Assert.Equal("Pago em numerário" + Environment.NewLine + "Enviado por email", srv.GetObservacoes("DOC1").Observacao);
            Assert.Equal("Outro", srv.GetObservacoes("DOC2").Observacao);
        }

        [Fact]
        public void FacLogService_GravaCadaEntrada()
        {
            FacLogService srv = new FacLogService("ident");
            srv.GravaLog(new FacLog { log = "Emitiu FA 2026/1", FKUtilizador = 7 });
            srv.GravaLog(new FacLog { log = "Anulou FA 2026/1", FKUtilizador = 7 });
            // The log is read straight from the database and ordered by Id, so the entries must be
            // stored in the order GravaLog was called.
            using (var s = Faturacao.DAL.DB.GetSession())
            {
                Assert.Equal(new[] { "Emitiu FA 2026/1", "Anulou FA 2026/1" }, s.Query<FacLog>().ToList().OrderBy(x => x.Id).Select(x => x.log));
            }
        }
    }
}
