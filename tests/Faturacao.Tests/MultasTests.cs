/*
 * Covers late-payment fines. MultasServices stores the tiers, each a day range and a percentage.
 * DocumentosPendentesParaMultaService reads overdue invoices issued through the invoicing service
 * and applies the matching tier. Its CriarMultas then issues one fine invoice per document and
 * adds a line to the pupil's payment schedule when one exists. The shared ServicoDeTeste fixture
 * supplies the AcessoServico used to issue the source documents.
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
    public class MultasTests : IClassFixture<ServicoDeTeste>
    {
        /// <summary>
        /// The school year passed to the fines service and to every schedule read or written.
        /// </summary>
        const int Ano = 2024;
        readonly AcessoServico acesso;

        public MultasTests(ServicoDeTeste servico)
        {
            acesso = servico.Liga();
        }

        /// <summary>
        /// Inserts a local article with a chosen Id; the fine tests rely on the article with Id 6
        /// being present.
        /// </summary>
        static void Artigo(int id, string referencia)
        {
            using (var s = DB.GetSession())
            {
                s.Insert(new Artigos { Id = id, Referencia = referencia, Descricao = referencia });
            }
        }

        /// <summary>
        /// The tiers are saved out of order. DiaAte 0 marks the open-ended last tier, and Taxa is a
        /// percentage that reads back as PerMulta 0.05 for 5.
        /// </summary>
        static void Escaloes(MultasServices ms)
        {
            ms.SaveMulta(new Multa { DiaDe = 1, DiaAte = 30, Taxa = 5 });
            ms.SaveMulta(new Multa { DiaDe = 61, DiaAte = 0, Taxa = 20 });
            ms.SaveMulta(new Multa { DiaDe = 31, DiaAte = 60, Taxa = 10 });
        }

        /// <summary>
        /// Issues a document dated 100 days ago and due diasVencido days ago, so a negative count
        /// puts the due date in the future. With idOriginal set, the header and every line point at
        /// the credited document. The test fails at once if the service refuses the document.
        /// </summary>
        Documento Emite(string tipo, string nif, int diasVencido, string idOriginal, params (string Ref, double Valor)[] linhas)
        {
            Documento d = new Documento(new DadosCliente { Nome = "Cliente " + nif, Nif = nif },
                linhas.Select(l => new LinhasDocumento(l.Ref, "Linha " + l.Ref, l.Valor, 0, 0, 1, true, l.Valor)).ToList());
            d.TipoDocumento = tipo;
            d.DataDoc = DateTime.Today.AddDays(-100);
            d.DataVencimento = DateTime.Today.AddDays(-diasVencido);
            if (idOriginal != null)
            {
                d.NumDocOriginal = idOriginal;
                d.LinhasDoc.ForEach(l => l.IDDoc = idOriginal);
            }
            APIResponse<Documento> r = new WsFaturacaoDocumentosV2(acesso).CriaDocumento(d);
            Assert.True(r.Success, r.Message);
            return r.Dados;
        }

        [Fact]
        public void Escaloes_GuardaLeAlteraEApaga()
        {
            MultasServices ms = new MultasServices("ident");
            Assert.Empty(ms.GetMultas());
            Escaloes(ms);
            Multa m = ms.GetMultas().Single(x => x.DiaDe == 31);
            Assert.True(m.Id > 0);

            m.Taxa = 12.5m;
            ms.SaveMulta(m);
            // Taxa is a decimal and round-trips exactly.
            Assert.Equal(12.5m, ms.GetMulta(m.Id).Taxa);
            Assert.Equal(3, ms.GetMultas().Count);

            ms.DeleteMulta(m);
            // A missing tier comes back as an empty Multa with Id 0, not null, and a second delete
            // of it is tolerated.
            Assert.Equal(0, ms.GetMulta(m.Id).Id);
            ms.DeleteMulta(m);
            Assert.Equal(new[] { 1, 61 }, ms.GetMultas().Select(x => x.DiaDe).OrderBy(x => x));
        }

        [Fact]
        public void DocumentosPendentes_CalculaAMultaPorEscalao()
        {
            Artigo(1, "PROPINA");
            Escaloes(new MultasServices("ident"));
            // 10 days late (5%), with a line of an unknown article dropped from the lines but not from the base
            Documento a = Emite("FA", "111111111", 10, null, ("PROPINA", 33.33), ("XPTO", 50));
            // 90 days late (open-ended 20%), 50 credited back by an active credit note
            Documento b = Emite("FA", "222222222", 90, null, ("PROPINA", 200));
            Emite("NC", "222222222", 0, b.IDdoc, ("PROPINA", 50));
            // only unknown articles; not yet due
            Emite("FA", "333333333", 40, null, ("XPTO", 80));
            Emite("FA", "444444444", -5, null, ("PROPINA", 70));
            // due today: 0 days late; due 30 days ago: still the first tier
            Emite("FA", "555555555", 0, null, ("PROPINA", 70));
            Documento c = Emite("FA", "666666666", 30, null, ("PROPINA", 100));

            // Only 111111111, 222222222 and 666666666 qualify. 333333333 has only unknown
            // articles, 444444444 is not yet due, 555555555 is 0 days late and no tier covers that
            // (the first starts at day 1), and the credit note is not listed itself.
            List<DocumentoComMulta> docs = new DocumentosPendentesParaMultaService("ident", Ano).GetDocumentosPendentesComMulta();

            Assert.Equal(new[] { "111111111", "222222222", "666666666" }, docs.Select(x => x.Nif).OrderBy(x => x));
            DocumentoComMulta mc = docs.Single(x => x.IdDoc == c.IDdoc);
            Assert.Equal((30, 0.05m), (mc.DiasAtraso, mc.PerMulta));
            DocumentoComMulta ma = docs.Single(x => x.IdDoc == a.IDdoc);
            // Worked numbers for a: the base keeps both lines, 33.33 + 50 = 83.33, and 5% of that
            // is 4.1665, expected as 4.17.
            Assert.Equal(4.17, ma.ValorMulta);
            Assert.Equal(83.33, ma.ValorEmDivida, 2);
            Assert.Equal("PROPINA", Assert.Single(ma.LinhasPendentes).Referencia);
            Assert.Equal(10, ma.DiasAtraso);
            // The label is type, series and number, as in "FA A/12".
            Assert.Equal("FA A/" + a.Numero, ma.Doc);
            DocumentoComMulta mb = docs.Single(x => x.IdDoc == b.IDdoc);
            // For b the expected debt stays 200 despite the credit note, and 20% of 200 gives a
            // fine of 40.
            Assert.Equal(200, mb.ValorEmDivida, 2);
            Assert.Equal(40, mb.ValorMulta);
            Assert.Equal(0.2m, mb.PerMulta);
        }

        [Fact]
        public void CriarMultas_EmiteUmaFaturaPorDocumentoEPoeNaAgendaDoAluno()
        {
            DocumentosPendentesParaMultaService dpm = new DocumentosPendentesParaMultaService("ident", Ano);
            List<DocumentoComMulta> docs = new List<DocumentoComMulta>
            {
                new DocumentoComMulta { Nif = "111111111", Nome = "Ana", IdAluno = 7, Doc = "FA A/1", ValorMulta = 7.5, AnoCurricular = "5", Turma = "B" },
                new DocumentoComMulta { Nif = "222222222", Nome = "Rui", IdAluno = 8, Doc = "FA A/2", ValorMulta = 12 },
                // Ana's sibling, same guardian
                new DocumentoComMulta { Nif = "111111111", Nome = "Ana", IdAluno = 9, Doc = "FA A/3", ValorMulta = 3 }
            };
            // Without tiers, a single failure comes back no matter how many documents were given.
            ResultadoOperacao falta = Assert.Single(dpm.CriarMultas(docs));
            Assert.False(falta.Sucesso);
            Assert.Equal("Falta configurar as multas", falta.Mensagem);

            Escaloes(new MultasServices("ident"));
            // Article 6 is what the fines are issued against; schedules exist for pupils 7 and 9
            // but not for 8.
            Artigo(6, "PR0006");
            AgendasDePagamentos apiAg = new AgendasDePagamentos("ident");
            apiAg.Save(new AgendaPagamento { IdAluno = 7, AnoLetivo = Ano, NIF = "111111111" });
            apiAg.Save(new AgendaPagamento { IdAluno = 9, AnoLetivo = Ano, NIF = "111111111" });

            List<ResultadoOperacao> res = dpm.CriarMultas(docs);

            // There is one result per document. Pupils 7 and 9 share a NIF, yet each gets a
            // separate fine line with its own value.
            Assert.Equal(3, res.Count);
            Assert.Equal(3, Assert.Single(apiAg.Get(9, Ano).LinhasAgenda).Valor);
            Assert.All(res, r => Assert.True(r.Sucesso, r.Mensagem));
            LinhaAgenda l = Assert.Single(apiAg.Get(7, Ano).LinhasAgenda);
            // The success message ends with the issued invoice's label, which is also stored in
            // the schedule line's Fatura.
            Assert.EndsWith("FA A/1 gerada com sucesso " + l.Fatura, res[0].Mensagem);
            // Pupil 8 has no schedule, yet the invoice is still issued; the message carries an FA
            // label with the current year.
            Assert.Contains("FA A/2 gerada com sucesso FA " + DateTime.Now.Year + "/", res[1].Mensagem);
            // Fetches the fine invoice through the service, using the series and number kept in
            // the schedule line.
            Documento fa = new WsFaturacaoDocumentosV2(acesso).GetDadosDocumento("FA", l.DocGerado.Serie, l.DocGerado.Numero, out string msg);
            Assert.Equal(new[] { "PR0006" }, fa.LinhasDoc.Select(x => x.Referencia));
            // The client is the document's NIF, CDU_ANO and CDU_TURMA come from AnoCurricular and
            // Turma, and the total equals ValorMulta.
            Assert.Equal(("111111111", "5", "B", 7.5), (fa.Cliente.Nif, fa.CDU_ANO, fa.CDU_TURMA, fa.TotalDocumento));
            Assert.Equal(fa.IDdoc, l.IDdoc);
            Assert.Equal("PR0006", l.Referencia);
            Assert.Equal(6, l.IdProduto);
            Assert.Equal(7.5, l.Valor);
            Assert.Equal("Multa referente ao documento FA A/1", l.Descricao);
            Assert.False(string.IsNullOrEmpty(fa.DocGuid));
            // The schedule line is tied to the invoice by its IDdoc and by a LinhaGuid equal to
            // the invoice's DocGuid.
            Assert.Equal(fa.DocGuid, l.LinhaGuid);
            Assert.Equal("111111111", l.DocGerado.NifEntidade);
            Assert.Equal("Ana", l.DocGerado.NomeCliente);
            // No schedule is created for a pupil who had none.
            Assert.Null(apiAg.Get(8, Ano));
        }

        [Fact]
        public void CriarMultas_SemProdutoMulta_EmiteMasNaoMexeNaAgenda()
        {
            Escaloes(new MultasServices("ident"));
            AgendasDePagamentos apiAg = new AgendasDePagamentos("ident");
            apiAg.Save(new AgendaPagamento { IdAluno = 7, AnoLetivo = Ano, NIF = "111111111" });
            List<DocumentoComMulta> docs = new List<DocumentoComMulta> { new DocumentoComMulta { Nif = "111111111", Nome = "Ana", IdAluno = 7, Doc = "FA A/1", ValorMulta = 5 } };

            List<ResultadoOperacao> res = new DocumentosPendentesParaMultaService("ident", Ano).CriarMultas(docs);

            // Without article 6, one document yields two results: the issued invoice, then the
            // failure over the fine product. The schedule is left empty.
            Assert.Equal(new[] { true, false }, res.Select(x => x.Sucesso));
            Assert.Equal("O produto multa não está sincronizado", res[1].Mensagem);
            Assert.Empty(apiAg.Get(7, Ano).LinhasAgenda);
        }
    }
}
