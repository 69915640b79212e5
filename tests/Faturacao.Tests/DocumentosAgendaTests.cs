/*
 * Tests for the schedule-driven billing flow, run against the service the shared `ServicoDeTeste`
 * fixture connects to. Each test builds a schedule with `Nova` from lines made by `L` or `F`,
 * turns its unbilled lines into documents with `Gera`, sends them through `api` or straight
 * through `WsFaturacaoDocumentosV2`, and then reads the saved schedule back with `api.Get` to
 * check what was written onto its lines. All helpers share `Cnn`, the fixed school year and
 * student NIF, and the products and guardians the constructor inserts. Tests that compare totals
 * or line positions depend on the order in which lines were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.DAL;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.Services;
using Xunit;

namespace Faturacao.Tests
{
    /// <summary>
    /// Documents built from a student's schedule, issued through the stand-in
    /// service and written back, recovered, credited, settled, listed, reconciled and printed.
    /// </summary>
    public class DocumentosAgendaTests : IClassFixture<ServicoDeTeste>
    {
        /// <summary>
        /// Connection identifier passed to every API, service and store call in these tests.
        /// </summary>
        const string Cnn = "ident";
        const int Ano = 2024;
        const string NifAluno = "123456789";
        /// <summary>
        /// Used by `L` as the empty value for the line's optional date fields.
        /// </summary>
        static readonly DateTime D0 = new DateTime(1900, 1, 1);
        /// <summary>
        /// Start and end date of every line built by `L` and `F`, and the date of notes and
        /// receipts.
        /// </summary>
        static readonly DateTime Dia = new DateTime(Ano, 10, 1);

        /// <summary>
        /// Session to the fixture's service; its `Nif` is used later as the school NIF.
        /// </summary>
        readonly AcessoServico ac;
        readonly AgendasDePagamentos api = new AgendasDePagamentos(Cnn);
        readonly FaturacaoService fs = new FaturacaoService();
        /// <summary>
        /// Both guardians use 7, the `IdAluno` that `Nova` gives every schedule. They differ in
        /// name, NIF, the percentage argument and the boolean. The tests require Pai's documents to
        /// go to his own NIF and Mae's to the student's NIF, with Mae recorded as responsible.
        /// </summary>
        readonly Responsavel pai = new Responsavel(0, 7, "Pai", "111111111", 60, false, "", "", "", "", "", "", "");
        readonly Responsavel mae = new Responsavel(0, 7, "Mae", "222222222", 40, true, "", "", "", "", "", "", "");

        public DocumentosAgendaTests(ServicoDeTeste servico)
        {
            // `Liga` runs before the inserts, so the service is reachable before any data exists.
            ac = servico.Liga();
            // Products, the plan (its invoices go in series B) and the guardians, as their own programs keep them.
            using (var s = DB.GetSession())
            {
                // Products 1 and 2 are the only ones `L` can find. A line with any other product
                // id, such as 99, is left out of generated documents.
                s.Insert(new Artigos { Id = 1, Referencia = "PROPINA", Descricao = "Propina", Iva = 0, MotivoIsencao = "M07" });
                s.Insert(new Artigos { Id = 2, Referencia = "ALMOCO", Descricao = "Almoço", Iva = 13, MotivoIsencao = "" });
                var plano = new PlanoPagamento { Id = 1, Nome = "Mensal" };
                // Only type FA is mapped to a series. FR and FP documents get an empty series and
                // come back issued in series A.
                plano.Series["FA"] = "B";
                s.Insert(plano);
                s.Insert(pai);
                s.Insert(mae);
            }
        }

        /// <summary>
        /// `resp` 0 means the line belongs to the student. Any other value is a guardian's id. The
        /// description "Linha &lt;valor&gt;" comes back later as the `Obs` of statement rows.
        /// </summary>
        static LinhaAgenda L(int produto, double valor, int resp = 0)
        {
            return new LinhaAgenda("", 1, produto, "P" + produto, 0, valor, Dia, Dia, resp, "Linha " + valor, 0, 0, valor, "", false, 0, D0, false, 0, D0, 0);
        }

        /// <summary>
        /// `Save` runs before return so that `ag.Id` is set for the later `api.Get` calls.
        /// </summary>
        AgendaPagamento Nova(params LinhaAgenda[] linhas)
        {
            var ag = new AgendaPagamento { IdAluno = 7, AnoLetivo = Ano, NIF = NifAluno };
            ag.LinhasAgenda.AddRange(linhas);
            api.Save(ag);
            return ag;
        }

        static DadosCliente Aluno()
        {
            return new DadosCliente { Nome = "Aluno", Nif = NifAluno };
        }

        /// <summary>
        /// The document date (5 November) and due date (1 November) differ on purpose: the first
        /// test checks that the issued `DataDoc` equals the due date. The two methods differ only
        /// in grouping: by client, or one document per line.
        /// </summary>
        List<Documento> Gera(AgendaPagamento ag, string tipo, bool agrupado = true)
        {
            var art = new ArtigosServicos(Cnn).GetDcArtigos();
            var resp = new ResponsaveisFinanceiros(Cnn).GetDc();
            DateTime data = new DateTime(Ano, 11, 5), venc = new DateTime(Ano, 11, 1);
            return agrupado
                ? fs.GeraListaDocumentosAgendaAgrupado(ag.Id, Ano, Aluno(), tipo, data, venc, art, resp, ag.LinhasAgenda, false, Cnn, false)
                : fs.GeraListaDocumentosAgendaIndividual(ag.Id, Ano, Aluno(), tipo, data, venc, art, resp, ag.LinhasAgenda, false, Cnn, false);
        }

        /// <summary>
        /// Returns only the `Dados` of the response, so any failure message is dropped here.
        /// </summary>
        Documento Emite(AgendaPagamento ag, Documento doc)
        {
            return api.CriaDocumento(ag, doc, "u1", "menu", ac).Dados;
        }

        [Fact]
        public void GeraDocumentos_AgrupaPorClienteOuUmPorLinha_SoComLinhasPorFaturar()
        {
            // A line that already has a `Fatura`, or already has a `LinhaGuid` from a pending
            // request, must not be billed again. Together with the unknown product 99, this leaves
            // exactly three documents.
            var faturada = L(1, 7);
            faturada.Fatura = "FA B/9";
            var comPedido = L(1, 8);
            comPedido.LinhaGuid = Guid.NewGuid().ToString();
            var ag = Nova(L(1, 60, pai.Id), L(2, 40, mae.Id), L(1, 100), L(2, 20), L(99, 5), faturada, comPedido);

            List<Documento> docs = Gera(ag, "FA");
            Assert.Equal(3, docs.Count);
            // Pai's 60 becomes his own document, and the responsible guardian is named in `Obs`.
            Documento dPai = docs.Single(d => d.Cliente.Nif == pai.Nif);
            Assert.Equal(60, dPai.TotalDocumento);
            Assert.Equal("Responsável pelo Pagamento NIF: 111111111, Pai", dPai.Obs);
            Documento dMae = docs.Single(d => d.NifResponsavel == mae.Nif);
            Assert.Equal(NifAluno, dMae.Cliente.Nif);
            Documento dAluno = docs.Single(d => d.NifResponsavel == "");
            // The student's two lines, 100 and 20, are grouped into one document totalling 120.
            Assert.Equal(new double[] { 100, 20 }, dAluno.LinhasDoc.Select(x => x.Valor));
            Assert.Equal(120, dAluno.TotalDocumento);
            // `Assert.Same` requires that each document line keep a reference to the very agenda
            // line object, which is how issued data is later written back.
            Assert.Same(ag.LinhasAgenda[3], dAluno.LinhasDoc[1].RefLinhaAgenda);
            Assert.All(docs, d => Assert.Equal("B", d.Serie));
            // The date is held to the due date; VAT comes from the product onto the line.
            Assert.All(docs, d => Assert.Equal(new DateTime(Ano, 11, 1), d.DataDoc));
            // Generation changes the agenda line itself, copying product 2's VAT of 13 onto it.
            Assert.Equal(13, ag.LinhasAgenda[3].Iva);
            Assert.Equal("M07", dAluno.LinhasDoc[0].CodigoIva);

            List<Documento> um = Gera(ag, "FR", false);
            // Without grouping, each of the four billable lines becomes its own document. These
            // documents carry no guardian note in `Obs` and no series.
            Assert.Equal(new double[] { 60, 40, 100, 20 }, um.Select(d => d.TotalDocumento));
            Assert.Equal("", um[0].Obs);
            Assert.Equal("", um[0].Serie);
        }

        // Display groups per plan, product and date; the student's line heads its group.
        [Fact]
        public void DevLinhasAgendaAgrupada_LinhaDoAlunoPrincipalENotasDeCreditoAParte()
        {
            // A line flagged for a credit note of 5, planned for 1 December.
            var nc = L(2, 20);
            nc.NC = true;
            nc.ValorNC = 5;
            nc.DataPrevNC = new DateTime(Ano, 12, 1);
            var ag = Nova(L(1, 60, pai.Id), L(1, 100), L(1, 30, mae.Id), nc);

            List<LinhaAgendaAgrupada> g = fs.DevLinhasAgendaAgrupada(ag, Cnn);
            // Expected groups: product 1 with the student's 100 as head and the guardians' 60 and
            // 30 under it; product 2 alone, with `Linhas` null; and the credit note group, whose
            // head shows the note as -5.
            Assert.Equal(3, g.Count);
            Assert.Equal(100, g[0].LinhaPrincipal.Valor);
            Assert.Equal(new double[] { 60, 30 }, g[0].Linhas.Select(x => x.Valor));
            Assert.Null(g[1].Linhas);
            Assert.True(g[2].SaoNotasDeCredito);
            Assert.Equal(-5, g[2].LinhaPrincipal.Valor);
            Assert.Single(fs.DevLinhasAgendaAgrupadaNC(ag, Cnn));
            // Grouping for display adds no lines to the schedule.
            Assert.Equal(4, ag.LinhasAgenda.Count);
        }

        [Fact]
        public void CriaDocumentos_EmiteRelataEEscreveNasLinhas()
        {
            var ag = Nova(L(1, 60, pai.Id), L(1, 100), L(2, 20));
            List<Documento> docs = Gera(ag, "FA");
            // An empty client makes the second request fail. The result list keeps the order of
            // `docs`, so `rel[1]` is that failure.
            docs[1].Cliente = new DadosCliente();

            List<RelatorioProcessamentoDocs> rel = api.CriaDocumentos(ag, docs, "u1", "menu", ac);
            Assert.True(rel[0].Sucesso);
            Assert.Equal(60, rel[0].TotalDocumento);
            Assert.False(rel[1].Sucesso);
            Assert.Contains("cliente", rel[1].Mensagem);

            AgendaPagamento guardada = api.Get(ag.Id);
            LinhaAgenda lPai = guardada.LinhasAgenda[0];
            // A line's `Fatura` text is built as type, series, a slash, and the issued number, for
            // example "FA B/" followed by the number.
            Assert.Equal("FA B/" + rel[0].Numero, lPai.Fatura);
            Assert.Equal(rel[0].IdDoc, lPai.DocGerado.IDdoc);
            Assert.Equal("Pai", lPai.DocGerado.NomeCliente);
            // Nothing has been paid yet, so the full 60 is still to be settled.
            Assert.Equal(60, lPai.DevValorPorRegularizar());
            // The failed request stays pending: its lines carry the request's GUID, no document.
            Assert.Equal("", guardada.LinhasAgenda[1].Fatura);
            Assert.Equal(docs[1].DocGuid, guardada.LinhasAgenda[1].LinhaGuid);

            // An invoice-receipt gets its settlement receipt; a pro forma only its id.
            ag.LinhasAgenda.Add(L(1, 50, pai.Id));
            ag.LinhasAgenda.Add(L(2, 10));
            api.Save(ag);
            Documento fr = Emite(ag, Gera(ag, "FR").Single(d => d.Cliente.Nif == pai.Nif));
            LinhaAgenda lFr = api.Get(ag.Id).LinhasAgenda[3];
            Assert.Equal("FR A/" + fr.Numero, lFr.Fatura);
            // An issued FR brings an AUL settlement. It is stored on the line as a receipt for the
            // line's full 50, which leaves the line fully paid.
            Recibos aul = Assert.Single(lFr.Recibos);
            Assert.Equal(fr.DocLiquidacao.IDdoc, aul.Id);
            Assert.Equal("AUL", aul.TipoDoc);
            Assert.Equal(50, aul.ValorPago);
            Assert.True(lFr.EstaTotalmentePago());

            // Only the student's 10 line is still billable, so `Single` holds. A pro forma sets
            // `IdDocProForma` and leaves both `Fatura` and `LinhaGuid` empty.
            Documento fp = Emite(ag, Gera(ag, "FP").Single());
            LinhaAgenda lFp = api.Get(ag.Id).LinhasAgenda[4];
            Assert.Equal(fp.IDdoc, lFp.IdDocProForma);
            Assert.Equal("", lFp.Fatura);
            Assert.Equal("", lFp.LinhaGuid);
        }

        /// <summary>
        /// Builds a note with a single PROPINA line of the given value, addressed to Pai's name
        /// with the given NIF and GUID.
        /// </summary>
        Documento Nota(string tipo, string guid, string nif, double valor)
        {
            var linhas = new List<LinhasDocumento> { new LinhasDocumento("PROPINA", "Acerto", valor, 0, 0, 1, true, valor) };
            return new Documento(new DadosCliente { Nome = "Pai", Nif = nif }, linhas) { TipoDocumento = tipo, DocGuid = guid, DataDoc = Dia };
        }

        // Requests whose answer was lost are matched by GUID; unknown ones are freed.
        [Fact]
        public void VerificaRecuperaDocumentos_RecuperaOsEmitidosELibertaOsOutros()
        {
            var ag = Nova(L(1, 60, pai.Id), L(1, 100));
            var ws = new WsFaturacaoDocumentosV2(ac);
            List<Documento> docs = Gera(ag, "FA");
            // GUIDs are written onto the agenda lines only in memory. They are saved next, giving
            // two pending GUIDs, one per document.
            fs.AtribuirGuidsDocumentosLinhaAgenda(docs);
            api.Save(ag);
            Assert.Equal(2, ag.GetListaGuidsSemDocumento().Count);
            // Nothing reached the service: every pending line is freed.
            Assert.Empty(ag.VerificaRecuperaDocumentos(Cnn, new Dictionary<string, Documento>(), false));
            // The empty dictionary and the fact that nothing was issued mean nothing is recovered,
            // and every line's GUID is cleared.
            Assert.All(api.Get(ag.Id).LinhasAgenda, l => Assert.Equal("", l.LinhaGuid));

            docs = Gera(ag, "FA");
            fs.AtribuirGuidsDocumentosLinhaAgenda(docs);
            string gNC = Guid.NewGuid().ToString(), gND = Guid.NewGuid().ToString();
            ag.AdicionaNotaCredito(gNC, pai.Nif);
            ag.AdicionaNotaDebito(gND, pai.Nif);
            api.Save(ag);
            // The invoice and notes are issued directly through the web service, so the schedule
            // never receives the answers. Only the invoice is passed in as a known client
            // document.
            Documento fa = ws.CriaDocumento(docs[0]).Dados;
            Documento nc = ws.CriaDocumento(Nota("NC", gNC, pai.Nif, 15)).Dados;
            Documento nd = ws.CriaDocumento(Nota("ND", gND, pai.Nif, 8)).Dados;

            var cli = new Dictionary<string, Documento> { { fa.IDdoc, fa } };
            List<ResultadosFaturacao> res = ag.VerificaRecuperaDocumentos(Cnn, cli, false);
            // Recovered items come back in the order invoice, credit note, debit note.
            Assert.Equal(new[] { "FA", "NC", "ND" }, res.Select(r => r.TipoDoc));
            AgendaPagamento g = api.Get(ag.Id);
            Assert.Equal("FA B/" + fa.Numero, g.LinhasAgenda[0].Fatura);
            Assert.Equal(fa.IDdoc, g.LinhasAgenda[0].DocGerado.IDdoc);
            Assert.Equal(60, g.LinhasAgenda[0].DocGerado.TotalDocumento);
            Assert.Equal(pai.Nif, g.LinhasAgenda[0].DocGerado.NifEntidade);
            // The student's request was never issued, so its line is freed.
            Assert.Equal("", g.LinhasAgenda[1].LinhaGuid);
            Assert.Equal("", g.LinhasAgenda[1].Fatura);
            Assert.Equal(nc.IDdoc, g.LstNotasCredito[0].IdDoc);
            // Both notes are recorded with negative values, the debit note included.
            Assert.Equal(-15, g.LstNotasCredito[0].Valor);
            Assert.Equal(nd.IDdoc, g.LstNotasDebito[0].IdDoc);
            Assert.Equal(-8, g.LstNotasDebito[0].Valor);
        }

        // The settlement (AUL) of an invoice-receipt that has none on the schedule.
        [Fact]
        public void RecuperaAUL_PreencheALiquidacaoDaFaturaRecibo()
        {
            var ag = Nova(L(1, 50), L(2, 10));
            Documento fr = Emite(ag, Gera(ag, "FR").Single());
            // Clearing the receipts puts the schedule into the state of an FR with no settlement
            // recorded. The next call puts an empty-id placeholder receipt on each of its two
            // lines.
            ag.LinhasAgenda.ForEach(l => l.Recibos.Clear());
            ag.AdicionaLiqFaturasReciboSemRecibos();
            Assert.All(ag.LinhasAgenda, l => Assert.Equal("", Assert.Single(l.Recibos).Id));
            Assert.Equal(2, ag.GetLinhaAgComFaturaReciboSemAutoLiquidacao().Count);

            List<string> msg = ag.RecuperaAUL(ac);
            // One message is produced per document, not per line, even though both lines share the
            // FR.
            Assert.Equal(new[] { "Doc.AUL recuperado com sucesso: AUL A/" + fr.DocLiquidacao.Numero + " Doc Origem: FR A/" + fr.Numero }, msg);
            Assert.All(ag.LinhasAgenda, l => Assert.Equal(fr.DocLiquidacao.IDdoc, l.Recibos[0].Id));
            // Each line's recovered receipt carries the document's total of 60, not the line's own
            // 50.
            Assert.Equal(60, ag.LinhasAgenda[0].Recibos[0].ValorPago);
            Assert.Empty(ag.GetLinhaAgComFaturaReciboSemAutoLiquidacao());
        }

        // Planned credit notes of invoiced lines, proposed and issued.
        [Fact]
        public void GeraListaNotasDeCredito_PropoeENotaEmitida()
        {
            // Line a plans a credit of 30 on 100. Line b plans 80 on 50, which exceeds the line
            // and so is not proposed.
            var a = L(1, 100);
            a.NC = true;
            a.ValorNC = 30;
            var b = L(2, 50);
            b.NC = true;
            b.ValorNC = 80;
            var ag = Nova(a, b, L(1, 40, pai.Id));
            // Lines a and b belong to the student and are invoiced together, while Pai's line gets
            // its own invoice. `CriaDocumentos` writes `Fatura` and `IDdoc` onto the in-memory
            // lines, which the next lines read.
            api.CriaDocumentos(ag, Gera(ag, "FA"), "u1", "menu", ac);
            string nome = ag.LinhasAgenda[0].Fatura;

            // A credit note bigger than the line it credits is not proposed.
            Documento nc = Assert.Single(fs.GeraListaNotasDeCredito(new DateTime(Ano, 12, 1), new List<AgendaPagamento> { ag }, Cnn));
            Assert.Equal("NC", nc.TipoDocumento);
            Assert.Equal(NifAluno, nc.Cliente.Nif);
            Assert.Equal(30, nc.TotalDocumento);
            // The note's second line is a comment line that names the credited invoice.
            // `NumDocOriginal` points to that invoice's id.
            Assert.Equal("REF.Doc. " + nome, nc.LinhasDoc[1].Descricao);
            Assert.True(nc.LinhasDoc[1].LinhaComentario);
            Assert.Equal(ag.LinhasAgenda[0].IDdoc, nc.NumDocOriginal);
            Documento emitida = Emite(ag, nc);
            Assert.Equal(30, emitida.TotalDocumento);
            AgendaPagamento g = api.Get(ag.Id);
            // Issuing the note leaves the credited line's invoice untouched.
            Assert.Equal(nome, g.LinhasAgenda[0].Fatura);
            // Recorded, negative, on the agenda and on the credited line: not proposed again.
            Assert.Equal((emitida.IDdoc, -30.0), (Assert.Single(g.LstNotasCredito).IdDoc, g.LstNotasCredito[0].Valor));
            Assert.Equal("NC A/" + emitida.Numero, g.LinhasAgenda[0].DescrNC);
            // A schedule list with no schedules yields no proposals.
            Assert.Empty(fs.GeraListaNotasDeCredito(new DateTime(Ano, 12, 1), new List<AgendaPagamento> { g }, Cnn));
            Assert.Empty(fs.GeraListaNotasDeCredito(Dia, new List<AgendaPagamento>(), Cnn));
        }

        // A whole document credited, its lines read back from the service.
        [Fact]
        public void CriaNotaCredito_CreditaODocumentoInteiro()
        {
            var ag = Nova(L(1, 40, pai.Id), L(2, 20, pai.Id));
            Documento fa = Emite(ag, Gera(ag, "FA").Single());
            string m = "";
            // The service's list of documents for the year gives the history entry. The line
            // dictionary, keyed by document id, gives that invoice's lines.
            DocumentosHistorico h = new WsFaturacaoDocumentosV2(ac).GetListaDocumentosAgendas(ref m, Ano).Single(x => x.Iddoc == fa.IDdoc);
            List<LinhaPendentes> linhas = fs.GetDcIdDocLinhasDocumento(new DateTime(2000, 1, 1), DateTime.Today, Cnn)[fa.IDdoc];

            // Without lines nothing is written.
            Assert.Throws<Exception>(() => api.CriaNotaCredito(ag, Dia, "A", "", new DocLinhaDocumento(h, new List<LinhaPendentes>()), "u1", "menu"));
            Assert.Empty(api.Get(ag.Id).LstNotasCredito);

            Documento nc = api.CriaNotaCredito(ag, Dia, "A", "Anulação", new DocLinhaDocumento(h, linhas), "u1", "menu");
            // The note credits both lines, 40 + 20 = 60, and is recorded as -60 against Pai. This
            // brings his debt to 0.
            Assert.Equal(60, nc.TotalDocumento);
            AgendaPagamento g = api.Get(ag.Id);
            DetalheNotaCredito det = Assert.Single(g.LstNotasCredito);
            Assert.Equal(nc.IDdoc, det.IdDoc);
            Assert.Equal((pai.Nif, -60.0), (det.NifEntidade, det.Valor));
            Assert.Equal(0, g.GetTotalDivida(pai.Nif, Cnn));
            Assert.All(g.LinhasAgenda, l => Assert.Equal("NC A/" + nc.Numero, l.DescrNC));
            Assert.All(g.LinhasAgenda, l => Assert.Equal(nc.IDdoc, l.IdDocNC));
        }

        // Invoices issued without VAT for lines that carry it are found, credited and reissued.
        [Fact]
        public void FaturasSemIVA_EncontradasCreditadasECorrigidas()
        {
            // Product 2 carries VAT of 13. Its line's generated document is forced to VAT 0 before
            // issuing, which makes it the wrongly issued invoice.
            var ag = Nova(L(2, 30), L(1, 100, pai.Id));
            List<Documento> docs = Gera(ag, "FA");
            docs.Single(d => d.TotalDocumento == 30).LinhasDoc[0].Iva = 0;
            api.CriaDocumentos(ag, docs, "u1", "menu", ac);
            string errada = ag.LinhasAgenda[0].IDdoc;

            AgendaDocumento ad = Assert.Single(api.GetDocumentosSemIVA_Errados(Ano, ac.Nif));
            Assert.Equal(errada, ad.Doc.Iddoc);
            Assert.Equal(ag.Id, ad.IdAgenda);

            // For each wrong invoice, a credit note is issued first and then a replacement
            // invoice, in that order.
            List<RelatorioProcessamentoDocs> rel = api.CriaNotasCredito_FaturasDocumentosSemIVA(Ano, ac.Nif, Dia, Dia, "A", "u1", "menu", ac, false, false);
            Assert.Equal(new[] { "NC", "FA" }, rel.Select(r => r.TipoDoc));
            Assert.All(rel, r => Assert.True(r.Sucesso, r.Mensagem));
            AgendaPagamento g = api.Get(ag.Id);
            Assert.Equal(rel[0].IdDoc, g.LinhasAgenda[0].IdDocNC);
            // The replacement is appended as a new third line with the original value, product
            // name and the product's VAT, while the old line records the credit note.
            LinhaAgenda nova = g.LinhasAgenda[2];
            Assert.Equal(rel[1].IdDoc, nova.IDdoc);
            Assert.Equal((30.0, "P2"), (nova.Valor, nova.NomeProd));
            Assert.Equal(13, nova.Iva);
            Assert.Empty(api.GetDocumentosSemIVA_Errados(Ano, ac.Nif));
        }

        /// <summary>
        /// Sets invoice data directly on a line. Several lines given the same id belong to one
        /// document.
        /// </summary>
        static LinhaAgenda F(string id, string tipo, int num, double total, bool anulado = false)
        {
            LinhaAgenda l = L(1, total);
            l.SetDadosFatura(id, tipo, "A", "2024", num, Dia, Dia, total, NifAluno, NifAluno, Dia, anulado);
            return l;
        }

        // Receipts put on and taken off documents, cancellations and look-ups, all in the store.
        [Fact]
        public void RecibosEAnulacoes_DentroDasAgendas()
        {
            // F1 spans two lines, F2 is an FR and F3 is a plain invoice. A pending external
            // document P1 of 20 is also added.
            AgendaPagamento ag = Nova(F("F1", "FA", 1, 100), F("F1", "FA", 1, 100), F("F2", "FR", 2, 50), F("F3", "FA", 3, 30));
            DetalheDocPendendes pen = ag.AdicionaDocumentoPendente("g0", NifAluno, "Aluno");
            ag.SetDetalhesDocumentoPendente(ref pen, Dia, "P1", "FAC", "A", 1, 20, NifAluno, "Aluno");
            api.Save(ag);
            var re = new Recibos("R1", "RE A/1", 40, Dia, "RE", "A", 1);
            api.CriarRecibo("F1", re);
            api.CriarRecibo("F2", new Recibos("R2", "AUL A/2", 50, Dia, "AUL", "A", 2));
            // A receipt for a document no schedule holds changes nothing; `X9` is later reported
            // as belonging to no schedule.
            api.CriarRecibo("X9", re);

            AgendaPagamento g = api.Get(ag.Id);
            // 100 − 40 = 60 is left on F1 once receipt R1 is applied.
            Assert.Equal(60, g.LinhasAgenda[1].DevValorPorRegularizar());
            Assert.Equal(ag.Id, api.GetIdAgendaDoRecibo("R1", "RE", "A", 1));
            // Look-ups by type, series and number must match the number too, and return 0 when
            // nothing matches.
            Assert.Equal(0, api.GetIdAgendaDoRecibo("R1", "RE", "A", 2));
            Assert.True(api.VerificaReciboExisteAgenda(ag.Id, "R1", "RE", "A", 1));
            Assert.True(api.VerificaDocumentoExternoExisteAgenda(ag.Id, "P1"));
            Assert.Equal(ag.Id, api.GetIdAgendaDoDocumentoExterno("F3"));
            Assert.Equal(0, api.GetIdAgendaDoDocumentoExterno("X9"));
            // A document that has a receipt cannot be cancelled; F3 has none and can be.
            Assert.False(api.PossoAnularDocumentoExterno(ag.Id, "F1"));
            Assert.True(api.PossoAnularDocumentoExterno(ag.Id, "F3"));
            Assert.Equal("R1", api.GetDcIdDocsRecibos()["F1"].Single().Id);

            Assert.True(api.RetiraReciboAgenda("R1", g));
            Assert.Equal(100, api.Get(ag.Id).LinhasAgenda[0].DevValorPorRegularizar());
            api.CriarRecibo("F1", re);
            g = api.Get(ag.Id);
            // The receipt can be removed either by id or by type, series and number. The second
            // form is used after R1 has been added again.
            Assert.True(api.RetiraReciboAgenda("RE", "A", 1, g));
            Assert.Empty(api.Get(ag.Id).LinhasAgenda[1].Recibos);

            // Cancelling an invoice-receipt drops its settlement; an unknown document is refused.
            Assert.True(api.AnulaDocumento("FR", "A", 2, g));
            Assert.False(api.AnulaDocumento("FA", "A", 9, g));
            Assert.True(api.RetiraNotaLancamento("P1", g));
            g = api.Get(ag.Id);
            Assert.True(g.LinhasAgenda[2].DocGerado.Anulado);
            Assert.Empty(g.LinhasAgenda[2].Recibos);
            Assert.Empty(g.LstPendentes);

            api.LimparDocumentosAgendas();
            // Clearing resets invoice data on the stored schedules, not on the local `ag`.
            Assert.All(api.Get(ag.Id).LinhasAgenda, l => Assert.True(l.Fatura == "" && l.DocGerado.IDdoc == ""));

            // Settlements copied onto a two-line document, then one more receipt: each line holds two.
            ag = Nova(F("F5", "FA", 5, 100), F("F5", "FA", 5, 100));
            // The settlement is copied onto every line of F5, and `AdicionaRecibo` then finds the
            // document by series and number and adds R6 to each of its lines.
            ag.CriaLinhasReciboDoDocumento("F5", new List<LinhasLiquidacao> { new LinhasLiquidacao { IdDoc = "F5", IdRecibo = "R5", NumDoc = 5, Serie = "A", TipoDoc = "RE", ValorRecebido = 30 } });
            ag.AdicionaRecibo("A", 5, ExternalServices.TipoDocumento.Fatura, new Recibos("R6", "RE A/6", 20, Dia, "RE", "A", 6));
            Assert.All(ag.LinhasAgenda, l => Assert.Equal(new[] { "R5", "R6" }, l.Recibos.Select(r => r.Id)));
        }

        // Statement of the schedule; a cancelled document and its reversal cancel out (the
        // reversing row's balance is its own).
        [Fact]
        public void ContaCorrenteEPendentes_DaAgenda()
        {
            // C1 is an invoice of 100 with 40 received. C2 is a cancelled invoice of 50. C3 is an
            // FR of 30 settled by its AUL. Both the credit note of 20 and the debit note of 10 are
            // cancelled.
            AgendaPagamento ag = Nova(F("C1", "FA", 11, 100), F("C2", "FA", 12, 50, true), F("C3", "FR", 13, 30));
            ag.LinhasAgenda[0].Recibos.Add(new Recibos("CR1", "RE A/11", 40, Dia, "RE", "A", 11));
            ag.LinhasAgenda[2].Recibos.Add(new Recibos("CA1", "AUL A/13", 30, Dia, "AUL", "A", 13));
            DetalheNotaCredito nc = ag.AdicionaNotaCredito("g1", NifAluno);
            ag.SetDetalhesNota(ref nc, Dia, "CN1", "NC", "A", 11, -20, NifAluno);
            nc.Anulado = true;
            DetalheNotaCredito nd = ag.AdicionaNotaDebito("g2", NifAluno);
            ag.SetDetalhesNota(ref nd, Dia, "CD1", "ND", "A", 11, 10, NifAluno);
            nd.Anulado = true;
            api.Save(ag);

            List<ContaCorrente> cc = ag.GetContaCorrente(Cnn);
            Assert.Equal(10, cc.Count);
            // Each row's balance is credit minus debit, so amounts owed show as negative. The
            // total of -60 is the 60 still owed on C1.
            Assert.All(cc, x => Assert.Equal(x.Credito - x.Debito, x.Saldo));
            Assert.Equal(-60, cc.Sum(x => x.Saldo));

            // Pending: the invoice's balance; cancelled notes and paid documents are left out.
            DocumentosPendentes p = Assert.Single(ag.GetPendentes(NifAluno, Cnn));
            Assert.Equal("FA A/11", p.Documento);
            // 100 − 40 = 60. The cancelled invoice, the cancelled notes and the settled FR are
            // left out.
            Assert.Equal(60, p.Pendente);
            Assert.Equal(60, ag.GetTotalDivida(NifAluno, Cnn));
            Assert.Single(ag.GetPendentes(Cnn));
            Assert.Equal(new[] { "AUL A/13", "RE A/11" }, ag.GetRecibos(Cnn).Select(r => r.DescricaoDoc).OrderBy(x => x));
            // 40 + 30 = 70 received.
            Assert.Equal(70, ag.GetTotalLiquidado(NifAluno, Cnn));
            // 100 + 50 + 30 = 180, which counts the cancelled invoice too. The note totals that
            // follow also count cancelled notes and are positive, 20 and 10.
            Assert.Equal(180, ag.GetTotalFaturado(NifAluno));
            Assert.Equal(20, ag.GetTotalNotasCreditoCliente(NifAluno));
            Assert.Equal(10, ag.GetTotalNotasDebitoCliente(NifAluno));
            Assert.Equal(new[] { "FA A/11", "FA A/12", "FR A/13" }, ag.GetDocumentosVenda(Cnn).Select(d => d.DescricaoDoc).OrderBy(x => x));
            Assert.Equal("NC A/11", Assert.Single(ag.GetDocumentosNC(Cnn)).DescricaoDoc);
            Assert.True(Assert.Single(ag.GetDocumentosND(Cnn)).Anulado);
            Assert.True(ag.TemDocumentos(Cnn));
            Assert.True(api.VerificaAgendasSeTemDocumentos());
            Assert.Equal(10, api.DevNumeroDocumentosExistentes());
        }

        // A client's current account, the receipts map and the line dictionaries, read from the service.
        [Fact]
        public void ContaCorrenteGeralEMapaDeRecebimentos_DoServico()
        {
            var tia = new DadosCliente { Nome = "Tia", Nif = "333333333" };
            DateTime di = new DateTime(2000, 1, 1), df = DateTime.Today.AddDays(1);
            var ag = Nova(L(1, 100));
            Documento fa = Gera(ag, "FA").Single();
            fa.Cliente = tia;
            fa = Emite(ag, fa);
            ag.LinhasAgenda.Add(L(2, 40));
            api.Save(ag);
            Documento fr = Gera(ag, "FR").Single();
            fr.Cliente = tia;
            // The FR is paid in cash ("NUM"). Invoice `fa` is then settled 30 by an "MB" receipt
            // issued straight through the web service, with no user.
            fr.ModoPag = "NUM";
            fr = Emite(ag, fr);
            fa.ValorPendente = 30;
            string m;
            Documento re = new WsFaturacaoDocumentosV2(ac).CriaRecibo(new List<Documento> { fa }, "MB", "A", ExternalServices.TipoDocumento.Recibo, out m, "");

            ContaCorrenteEstruturada cc = Assert.Single(fs.GetContaCorrenteGeral(Cnn, tia.Nif, di, df));
            // Here the header's balance is debit minus credit: 140 invoiced (100 + 40) less 70
            // received (40 AUL + 30 RE) gives 70.
            Assert.Equal(new double[] { 140, 70, 70 }, new[] { cc.LinhaCabecalho.Debito, cc.LinhaCabecalho.Credito, cc.LinhaCabecalho.Saldo });
            Assert.Equal(new[] { "FA", "FR", "AUL", "RE" }, cc.LinhasDetalhe.Select(x => x.TipoDoc));
            Assert.Equal(70, cc.LinhasDetalhe.Last().Saldo);
            Assert.Equal("Linha 100", cc.LinhasDetalhe[0].Obs);
            // The receipt row's `Obs` names the document it settles, with a backslash between
            // series and number.
            Assert.Contains("FA B\\" + fa.Numero, cc.LinhasDetalhe[3].Obs);
            APIResponse<List<ContaCorrenteEstruturada>> porNif = fs.GetContaCorrenteGeralByNIF(Cnn, tia.Nif);
            Assert.True(porNif.Success);
            Assert.Equal(70, Assert.Single(porNif.Dados).LinhaCabecalho.Saldo);

            List<ExtratoDocumentosContaCorrente> mapa = fs.GetMapaRecebimentosModoPagamento(Cnn, di, df, "0").FindAll(x => x.Nif == tia.Nif);
            // With user filter "0", both receipts are listed. With "u1", only the FR's settlement
            // is listed, because the RE was issued without a user.
            Assert.Equal(new[] { "Numerário 40", "Multibanco 30" }, mapa.Select(x => x.ModoPag + " " + x.Total));
            Assert.Equal("u1", mapa[0].IdUtilizador);
            Assert.Equal(fr.IDdoc, Assert.Single(fs.GetMapaRecebimentosModoPagamento(Cnn, di, df, "u1"), x => x.Nif == tia.Nif).IdDoc);

            Assert.Equal("Linha 100", fs.GetDcIdDocDescricaoLinhasPendendentes(Cnn, tia.Nif)[fa.IDdoc]);
            Assert.Equal(fa.IDdoc, Assert.Single(fs.GetDcNifLinhasPendendentes(Cnn)[tia.Nif]).IdDoc);
            Assert.Single(fs.GetDcIdDocLinhasPendendentes(Cnn)[fa.IDdoc]);
            Assert.Equal(40, Assert.Single(fs.GetDcIdDocLinhasDocumento(di, df, Cnn)[fr.IDdoc]).TotalLinha);
            Assert.Equal(fa.Numero, Assert.Single(fs.GetDcIdLinhasRecibosSemValores(di, df, Cnn)[re.IDdoc]).NumDocOrig);
        }

        // Documents recovered without client data are mended from the service; documents of the
        // year missing from the schedules are listed and can be brought in.
        [Fact]
        public void Reconciliacao_ComOsDocumentosDoServico()
        {
            var ws = new WsFaturacaoDocumentosV2(ac);
            var ag = Nova(L(1, 100));
            List<Documento> docs = Gera(ag, "FA");
            fs.AtribuirGuidsDocumentosLinhaAgenda(docs);
            api.Save(ag);
            Documento fa = ws.CriaDocumento(docs[0]).Dados;
            // Recovering with an empty client dictionary writes the document onto the line without
            // client data, which is what makes it invalid below.
            ag.VerificaRecuperaDocumentos(Cnn, new Dictionary<string, Documento>(), false);
            Documento fora = Nota("FR", "", pai.Nif, 50);
            fora.AnoEconomico = Ano.ToString();
            fora = ws.CriaDocumento(fora).Dados;

            Assert.Equal(fa.IDdoc, Assert.Single(fs.GetDocumentosVendaInvalidos(Cnn)).IDdoc);
            // Updating fills NIF, name and date from the service, and the date is the due date.
            fs.AtualizaDocumentosVendaInvalidos(Cnn, new List<string> { fa.IDdoc });
            Assert.Empty(fs.GetDocumentosVendaInvalidos(Cnn));
            InfoDocGerado dg = api.Get(ag.Id).LinhasAgenda[0].DocGerado;
            Assert.Equal(NifAluno + " Aluno " + new DateTime(Ano, 11, 1), dg.NifEntidade + " " + dg.NomeCliente + " " + dg.DataDoc);

            // For either school NIF, the document already on a schedule is not reported.
            foreach (string nifEscola in new[] { ac.Nif, "600063500" })
            {
                List<DocumentosHistorico> faltam = fs.GetDocsPrimaveraNaoPresentesAgenda(Cnn, Ano, nifEscola);
                Assert.Contains(faltam, x => x.Iddoc == fora.IDdoc);
                Assert.DoesNotContain(faltam, x => x.Iddoc == fa.IDdoc);
            }

            DocumentosHistorico h = fs.GetDocsPrimaveraNaoPresentesAgenda(Cnn, Ano, ac.Nif).Single(x => x.Iddoc == fora.IDdoc);
            var linhas = fs.GetDcIdDocLinhasDocumento(new DateTime(2000, 1, 1), DateTime.Today, Cnn);
            ag = api.Get(ag.Id);
            // The line is built from the history entry. Its PROPINA reference resolves to product
            // 1, and the FR's settlement becomes its receipt.
            ag.CriaLinhasDocumento(h, Cnn, linhas);
            api.Save(ag);
            LinhaAgenda nova = ag.LinhasAgenda[1];
            Assert.Equal("FR A/" + fora.Numero, nova.Fatura);
            Assert.Equal(1, nova.IdProduto);
            Assert.Equal(fora.DocLiquidacao.IDdoc, nova.Recibos[0].Id);
            // Bringing in the same document a second time throws.
            Assert.Throws<Exception>(() => ag.CriaLinhasDocumento(h, Cnn, linhas));
            Assert.DoesNotContain(fs.GetDocsPrimaveraNaoPresentesAgenda(Cnn, Ano, ac.Nif), x => x.Iddoc == fora.IDdoc);
            // A copy keeps the value but has no invoice data.
            LinhaAgenda copia = Assert.Single(ag.CopiaLinhasAgendaDocumento(h, Cnn));
            Assert.Equal(50, copia.Valor);
            Assert.Equal("", copia.Fatura);
        }

        [Fact]
        public void ImprimirDocumentos_DevolveOPdfDoDocumentoOuDoRecibo()
        {
            var ag = Nova(L(1, 50));
            Documento fr = Emite(ag, Gera(ag, "FR").Single());
            // Latin-1 maps each byte to one character, so the PDF text can be searched as a
            // string. With both flags true, the FR's print includes the given IBAN.
            string pdf = System.Text.Encoding.Latin1.GetString(fs.ImprimirDocumentos(Cnn, fr.IDdoc, "FR", true, true, "PT50 123"));
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("FR A/" + fr.Numero, pdf);
            Assert.Contains("IBAN: PT50 123", pdf);
            string aul = System.Text.Encoding.Latin1.GetString(fs.ImprimirDocumentos(Cnn, fr.DocLiquidacao.IDdoc, "AUL", false, false, ""));
            Assert.Contains("AUL A/" + fr.DocLiquidacao.Numero, aul);
            // An unknown document id gives null rather than a PDF.
            Assert.Null(fs.ImprimirDocumentos(Cnn, "nao-existe", "FA", false, false, ""));
        }
    }
}
