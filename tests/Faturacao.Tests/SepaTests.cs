/*
 * Tests SEPA direct debits end to end. DadosDoCredor keeps the single creditor record,
 * MandatosCliente the clients' mandates with one active per NIF and a FRST or RCUR sequence state,
 * and RemessasBanco the remittances, their lines, their exported-file link and the bank's answers.
 * FaturacaoService builds remittances from invoices, validates accounts and collection dates
 * against earlier remittances, and writes pain.008.001.02 XML, which SEPAValidator checks. Helpers
 * create mandates, the creditor, schedule invoices, payers and remittance lines copied from a
 * mandate, and the shared fixture supplies the AcessoServico used to issue invoices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Faturacao.API.V1;
using Faturacao.API.V2;
using Faturacao.DAL;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;
using Xunit;

namespace Faturacao.Tests
{
    public class SepaTests : IClassFixture<ServicoDeTeste>
    {
        const string C = "ident";
        /// <summary>
        /// Fixed account numbers used as data. One test replaces "27" with "28" in IbanCredor, and
        /// another uses IbanA with a different last digit, to get invalid accounts.
        /// </summary>
        const string IbanA = "PT50000201231234567890154", IbanB = "PT42003506510000000000011", IbanCredor = "PT27001800000000000000022";
        readonly AcessoServico acesso;

        public SepaTests(ServicoDeTeste servico)
        {
            acesso = servico.Liga();
        }

        static Mandatos Mandato(string nif, bool ativo, string iban = IbanA, string estado = "FRST")
        {
            // Saves the mandate and returns it with its Id; the signature date is what the XML
            // later shows as DtOfSgntr.
            return new MandatosCliente(C).Save(new Mandatos { NIF = nif, NomeCliente = "Cliente " + nif, IBAN = iban, BIC = "CGDIPTPL", AutorizacaoAtiva = ativo, EstadoEnvio = estado, DataAssinatura = new DateTime(2023, 9, 1) });
        }

        static DadosCredor Credor()
        {
            // Always uses Id 1, so calling it again updates the same record instead of adding one.
            return new DadosDoCredor(C).Save(new DadosCredor { Id = 1, NomeCredor = "Escola Teste", IBAN = IbanCredor, BIC = "BESCPTPL", NumSEPA = "PT12ZZZ123456" });
        }

        // Schedule of a pupil with one invoice issued through the service on a line billed to
        // the guardian idResp, as the owning program issues it.
        Documento Fatura(int idAluno, int idResp, string nif, double valor)
        {
            AgendasDePagamentos api = new AgendasDePagamentos(C);
            // Reuses the pupil's 2024 schedule when there is one, so repeated calls for the same
            // pupil add lines to it.
            AgendaPagamento ag = api.Get(idAluno, 2024) ?? new AgendaPagamento { IdAluno = idAluno, AnoLetivo = 2024 };
            LinhaAgenda li = new LinhaAgenda { Descricao = "Propina", Valor = valor, PrSD = valor, IdResponsavel = idResp, Referencia = "PROP" };
            ag.LinhasAgenda.Add(li);
            api.Save(ag);
            // A direct-debit invoice in series A, due 2024-03-10; that due date becomes the
            // collection date of remittances built from it.
            Documento doc = new Documento(new DadosCliente { Nif = nif, Nome = "Cliente " + nif }, null) { TipoDocumento = "FA", Serie = "A", ModoPag = "DD", DataDoc = new DateTime(2024, 3, 1), DataVencimento = new DateTime(2024, 3, 10) };
            LinhasDocumento ld = li.ConvertLinhaDocumento("PROP");
            ld.RefLinhaAgenda = li;
            doc.LinhasDoc.Add(ld);
            // The same Documento is returned and the tests read its IDdoc afterwards, so
            // CriaDocumento is expected to fill it in.
            api.CriaDocumento(ag, doc, "1", "testes", acesso);
            return doc;
        }

        static void Pagador(int id, int idAluno, string nif)
        {
            using (var s = DB.GetSession())
            {
                // Registers guardian id for the pupil with the given NIF; this is the payer whose
                // mandate the collection tests look up.
                s.Insert(new Responsavel(id, idAluno, "Resp " + nif, nif, 100, false, "Pai", "", "", "", "", "", ""));
            }
        }

        static LinhasRemessasBanc Linha(string idDoc, int num, Mandatos m, string estado, double valor = 10, string codigo = "")
        {
            // estado is passed for two parameters. The mandate string, name, IBAN, BIC and
            // signature date all come from m, and an empty codigo means no reversal code.
            return new LinhasRemessasBanc(0, idDoc, "FA", "A", num, m.NIF, m.GetMandatoStr(), m.NomeCliente, m.IBAN, m.BIC, valor, estado, m.DataAssinatura, estado) { CodigoReversao = codigo };
        }

        static RemessaBancaria Remessa(DateTime data, int idFicheiro, string resposta, params LinhasRemessasBanc[] linhas)
        {
            // The year comes from the collection date. A non-zero IdFicheiro marks an exported
            // remittance, and resposta is stored as the file-level answer code.
            RemessaBancaria r = new RemessaBancaria(data.Year, DateTime.Today, 0, data) { IdFicheiro = idFicheiro, RespCodigoMsgCabecalho = resposta };
            r.LinhasRem.AddRange(linhas);
            // The total is the sum of the lines' TotalDocumento.
            r.ValorTotal = linhas.Sum(x => x.TotalDocumento);
            return r;
        }

        static RemessaBancaria Guarda(RemessaBancaria r)
        {
            return new RemessasBanco(C).Save(r);
        }

        static Documento Doc(string id, int num, string tipo, string modo, string nif, string resp, double total, int dia)
        {
            // Built in memory only, with a due date on the given day of March 2024.
            return new Documento(new DadosCliente { Nif = nif, Nome = "Aluno " + nif }, null) { IDdoc = id, Numero = num, TipoDocumento = tipo, Serie = "A", ModoPag = modo, NifResponsavel = resp, TotalDocumento = total, DataVencimento = new DateTime(2024, 3, dia) };
        }

        [Fact]
        public void DadosDoCredor_GuardaEAtualizaPeloId()
        {
            DadosDoCredor api = new DadosDoCredor(C);
            // No creditor exists before the first save.
            Assert.Null(api.Get(1));
            DadosCredor cr = Credor();
            cr.NomeCredor = "Escola Nova";
            api.Save(cr);

            DadosCredor lido = api.Get(1);
            Assert.Equal(new[] { "Escola Nova", IbanCredor, "BESCPTPL", "PT12ZZZ123456" }, new[] { lido.NomeCredor, lido.IBAN, lido.BIC, lido.NumSEPA });
            using (var s = DB.GetSession())
            {
                // Saving by Id 1 twice leaves exactly one creditor row.
                Assert.Single(s.Query<DadosCredor>().ToList());
            }
        }

        [Fact]
        public void MandatosCliente_UmAtivoPorNifEPassagemARecorrente()
        {
            MandatosCliente api = new MandatosCliente(C);
            Mandatos m1 = Mandato("211111111", true);
            Mandatos m2 = Mandato("211111111", false, IbanB, "RCUR");
            Mandatos m3 = Mandato("222222222", true, estado: "RCUR");

            // Activating m2 deactivates m1, the other mandate of the same NIF.
            api.SetAtivo(m2.Id);
            Assert.False(api.Get(m1.Id).AutorizacaoAtiva);
            // By this point both mandates of the NIF read FRST, although m2 was saved as RCUR.
            Assert.Equal(new[] { "FRST", "FRST" }, api.GetNIF("211111111").Select(x => x.EstadoEnvio));
            Assert.Equal(m2.Id, api.GetNIFAtivo("211111111").Id);
            Assert.Null(api.GetNIFAtivo("299999999"));
            // Active mandates come back in Id order.
            Assert.Equal(new[] { m2.Id, m3.Id }, api.GetAtivos().Select(x => x.Id));
            Assert.Equal(IbanB, api.GetDcNifsAtivos()["211111111"].IBAN);
            // Only active mandates still in FRST count for a first collection; m3 is RCUR.
            Assert.Equal(m2.Id, Assert.Single(api.GetAtivosPrimeiraCobranca()).Id);

            // the inactive m1 and the already recurring m3 are left as they are
            api.MudaEstadoTipoCobranca(new List<int> { m1.Id, m2.Id, m3.Id });
            Assert.Equal(new[] { "FRST", "RCUR", "RCUR" }, api.Get().OrderBy(x => x.Id).Select(x => x.EstadoEnvio));
            Assert.Empty(api.GetAtivosPrimeiraCobranca());

            api.Delete(m1.Id);
            // After m1 is deleted, the Id-keyed dictionary holds m2 and m3, and the second
            // dictionary is keyed by GetMandatoStr.
            Assert.Equal(new[] { m2.Id, m3.Id }, api.GetDcIdMandato().Keys.OrderBy(x => x));
            Assert.Equal("222222222", api.GetDcIdStrMandato()[m3.GetMandatoStr()].NIF);
        }

        [Fact]
        public void RemessasBanco_GuardaConsultaLigaAoFicheiroEApaga()
        {
            RemessasBanco api = new RemessasBanco(C);
            Mandatos m = Mandato("211111111", true);
            // r1 holds D1 twice and D2 once; r2 collects D2 again.
            RemessaBancaria r1 = Guarda(Remessa(new DateTime(2023, 10, 5), 0, "", Linha("D1", 1, m, "FRST"), Linha("D1", 1, m, "FRST"), Linha("D2", 2, m, "FRST")));
            RemessaBancaria r2 = Guarda(Remessa(new DateTime(2024, 1, 5), 0, "", Linha("D2", 2, m, "RCUR")));

            // Saving assigns increasing Ids and stamps every line with its remittance Id.
            Assert.True(r1.Id > 0 && r2.Id > r1.Id);
            Assert.All(api.Get(r1.Id).LinhasRem, x => Assert.Equal(r1.Id, x.IdRemessa));
            // Only r2 falls in 2024; r1 was collected in 2023.
            Assert.Equal(r2.Id, Assert.Single(api.GetPagasAno(2024)).Id);
            // A saved remittance without a file can be deleted; an unknown Id cannot.
            Assert.True(api.PodeApagar(r2.Id));
            Assert.False(api.PodeApagar(999));

            // Linking file 7 makes r2 undeletable and marks it as exported.
            api.UpdateIdFicheiro(r2, 7);
            Assert.False(api.PodeApagar(r2.Id));
            Assert.True(api.TemFicheiroCEPA(r2.Id));
            Assert.False(api.TemFicheiroCEPA(r1.Id));
            Assert.Equal(r2.Id, Assert.Single(api.GetExportadasCEPA()).Id);
            Assert.Single(api.GetExportadasCEPAAno(2024));
            Assert.Empty(api.GetExportadasCEPAAno(2023));
            // The repeated D1 inside r1 is listed once, while D2 appears once for each remittance.
            Assert.Equal(new[] { "D1", "D2", "D2" }, api.GetListaIdsDocumentos().OrderBy(x => x));
            // This list keeps one entry per line, four in all.
            Assert.Equal(4, api.GetListaIdsDocsExistentesNasCobrancas().Count);

            api.Delete(r1.Id);
            Assert.Equal(r2.Id, Assert.Single(api.Get()).Id);
        }

        [Fact]
        public void GetDocumentosParaCobrancas_FaturasDeAlunosComResponsavelComMandatoAtivo()
        {
            Mandato("211111111", true);
            Mandato("233333333", false);
            Pagador(1, 10, "211111111");
            Pagador(2, 20, "233333333");
            // Invoice a (40) is billed to guardian 1, whose mandate is active. Invoice a2 (25) is
            // billed to NIF 100000001 with no guardian, but it still belongs to pupil 10, whose
            // payer has that mandate.
            Documento a = Fatura(10, 1, "211111111", 40);
            Documento a2 = Fatura(10, 0, "100000001", 25);
            Documento pago = Fatura(10, 1, "211111111", 5);
            Documento cobrado = Fatura(10, 1, "211111111", 6);
            Fatura(20, 2, "233333333", 30);
            Fatura(30, 0, "244444444", 50);
            // A receipt settles "pago", which drops it from collection.
            new AgendasDePagamentos(C).CriarRecibo(pago.IDdoc, new Recibos("R1", "RE A/1", 5, DateTime.Today, "RE", "A", 1));
            // A remittance line carrying only the IDDocOrig of "cobrado" is enough to exclude it;
            // pupil 20's invoice is excluded by its inactive mandate, and pupil 30's by having no
            // payer.
            Guarda(Remessa(new DateTime(2024, 3, 10), 0, "", new LinhasRemessasBanc { IDDocOrig = cobrado.IDdoc }));

            List<Documento> docs = new RemessasBanco(C).GetDocumentosParaCobrancas();

            Assert.Equal(new[] { a.IDdoc, a2.IDdoc }, docs.Select(x => x.IDdoc));
            // Each document carries the payer's NIF in NifResponsavel, even a2, which was issued
            // to another NIF.
            Assert.All(docs, x => Assert.Equal("211111111", x.NifResponsavel));
            Assert.Equal(new[] { 40.0, 25.0 }, docs.Select(x => x.TotalDocumento));
            // The remittance built from them is collected on their due date, 2024-03-10.
            Assert.Equal(new DateTime(2024, 3, 10), new FaturacaoService().CriaRemessaComBaseDocumentos(docs, 2024, C).DataCobranca);
        }

        [Fact]
        public void CriaRemessaComBaseDocumentos_UmaLinhaPorFaturaDDComMandato()
        {
            Mandato("211111111", true);
            Mandatos resp = Mandato("222222222", true, IbanB, "RCUR");
            FaturacaoService fs = new FaturacaoService();
            List<Documento> docs = new List<Documento>
            {
                Doc("F1", 1, "FA", "DD", "211111111", "", 50, 10),
                Doc("F2", 2, "FA", "DD", "100000001", "222222222", 25.5, 12),
                Doc("F3", 3, "FA", "NU", "211111111", "", 9, 1),
                Doc("N1", 1, "NC", "DD", "211111111", "", 9, 1),
                Doc("F4", 4, "FA", "DD", "100000002", "299999999", 9, 1)
            };

            // Only F1 and F2 are direct-debit invoices with a mandate: F3 is paid by NU, N1 is a
            // credit note, and F4's guardian 299999999 has no mandate. Worked: 50 + 25.5 = 75.5,
            // the date is day 10 of F1 rather than day 12 of F2, and Id 0 shows nothing was saved.
            RemessaBancaria r = fs.CriaRemessaComBaseDocumentos(docs, 2024, C);

            Assert.Equal((0, 2024, new DateTime(2024, 3, 10), 75.5), (r.Id, r.Ano, r.DataCobranca, r.ValorTotal));
            Assert.Equal(new[] { "F1", "F2" }, r.LinhasRem.Select(x => x.IDDocOrig));
            LinhasRemessasBanc l = r.LinhasRem[1];
            // The line keeps the pupil's NIF and name but takes the mandate, the IBAN and the RCUR
            // state from the guardian's mandate.
            Assert.Equal(new[] { "100000001", "Aluno 100000001", resp.GetMandatoStr(), IbanB, "RCUR", "TFASAN2" }, new[] { l.NIF, l.NomeCliente, l.Mandato, l.IBAN, l.EstadoCobranca, l.Referencia });
            // no documents, or none to be collected by direct debit
            Assert.Empty(fs.CriaRemessaComBaseDocumentos(new List<Documento>(), 2024, C).LinhasRem);
            Assert.Empty(fs.CriaRemessaComBaseDocumentos(docs.GetRange(2, 2), 2024, C).LinhasRem);
            // Building remittances never stores them.
            Assert.Empty(new RemessasBanco(C).Get());
        }

        [Fact]
        public void Rejeitados_VoltamACobrancaEListamALinhaMaisRecente()
        {
            RemessasBanco api = new RemessasBanco(C);
            Mandatos m = Mandato("211111111", true, estado: "RCUR");
            Mandatos outro = Mandato("222222222", true);
            Mandatos apagado = Mandato("233333333", true);
            Documento pago = Fatura(10, 0, "211111111", 7);
            new AgendasDePagamentos(C).CriarRecibo(pago.IDdoc, new Recibos("R1", "RE A/1", 7, DateTime.Today, "RE", "A", 1));
            new MandatosCliente(C).Delete(apagado.Id);
            // the whole file came back rejected (M002) and the caller marked it for re-export
            RemessaBancaria r1 = Remessa(new DateTime(2024, 2, 5), 1, "M002", Linha("D1", 1, m, "RCUR", 10, "MD01"), Linha("D2", 2, outro, "FRST", 20, "0000"),
                Linha("D3", 3, m, "RCUR", 30, "AM04"), Linha(pago.IDdoc, 4, m, "RCUR", 7, "MD01"), Linha("D5", 5, apagado, "FRST", 9, "MD01"));
            r1.ReExportar = true;
            Guarda(r1);
            // This remittance is already re-exported, so its D6 line must not come back for
            // collection.
            RemessaBancaria feita = Remessa(new DateTime(2024, 2, 6), 2, "", Linha("D6", 6, m, "RCUR", 6, "MD01"));
            feita.TotalmenteRejeitada = feita.ReExportar = feita.FoiReExportado = true;
            Guarda(feita);

            // Only D1 and D3 come back. D2's code 0000 is not a rejection, the pago document is
            // settled, D5's mandate was deleted, and D6 sits in a remittance already marked
            // FoiReExportado.
            List<Documento> docs = api.GetDocsTotalmenteRejeitadosParaNovaCobranca(new DateTime(2024, 3, 1));

            Assert.Equal(new[] { "D1", "D3" }, docs.Select(x => x.IDdoc));
            Documento d = docs[1];
            // A returned document is rebuilt as DD, due on the given date, and tied to r1 and to
            // the mandate's NIF, with the line's amount and number.
            Assert.Equal(("DD", new DateTime(2024, 3, 1), r1.Id, "211111111", 30.0, 3), (d.ModoPag, d.DataVencimento, d.IdCobrancaBancaria, d.NifResponsavel, d.TotalDocumento, d.Numero));
            RemessaBancaria nova = new FaturacaoService().CriaRemessaComBaseDocumentos(docs, 2024, C);
            // 10 + 30 = 40, collected on the new due date.
            Assert.Equal((40.0, new DateTime(2024, 3, 1)), (nova.ValorTotal, nova.DataCobranca));

            // later answers: D1 rejected again, D3 accepted; D6 sits in a file with no answer yet
            Guarda(Remessa(new DateTime(2024, 3, 1), 3, "M000", Linha("D1", 1, m, "RCUR", 10, "AM04"), Linha("D3", 3, m, "RCUR", 30, "0000")));
            Guarda(Remessa(new DateTime(2024, 3, 2), 4, "", Linha("D6", 6, m, "RCUR", 6)));
            // With true, each document's most recent line decides. D1 is listed with its later
            // AM04, D3 drops out once accepted, D6's latest line has no answer yet, D5 stays with
            // MD01, and the settled document is left out.
            List<LinhasRemessasBanc> linhas = api.GetLinhasDocsRejeitadosNaCobrancas(true);
            Assert.Equal(new[] { "D1:AM04", "D5:MD01" }, linhas.Select(x => x.IDDocOrig + ":" + x.CodigoReversao));
            // With false, the settled document is listed as well.
            Assert.Contains(api.GetLinhasDocsRejeitadosNaCobrancas(false), x => x.IDDocOrig == pago.IDdoc);
        }

        [Fact]
        public void HistoricoDosMandatos_UltimaCobrancaEDataDaInicial()
        {
            RemessasBanco api = new RemessasBanco(C);
            // GetMandatoStr parses as an int that Get accepts as the mandate Id, which is how the
            // mandates are read back.
            string a = Mandato("211111111", true).GetMandatoStr(), b = Mandato("222222222", true).GetMandatoStr();
            Mandatos ma = new MandatosCliente(C).Get(int.Parse(a)), mb = new MandatosCliente(C).Get(int.Parse(b));
            Guarda(Remessa(new DateTime(2024, 1, 5), 1, "", Linha("D1", 1, ma, "FRST"), Linha("D2", 2, mb, "FRST")));
            Guarda(Remessa(new DateTime(2024, 2, 5), 2, "", Linha("D3", 3, ma, "RCUR")));
            Guarda(Remessa(new DateTime(2024, 3, 5), 3, "", Linha("D4", 4, mb, "FRST", 10, "MD01")));

            Dictionary<string, EstadoCobranca> dc = api.GetInformacaoMandatosUltimaCobranca();
            // Mandate a's latest collection is the February RCUR, not its January FRST.
            Assert.Equal(("RCUR", new DateTime(2024, 2, 5)), (dc[a].EstadoTipoCobranca, dc[a].DataCobranca));
            // For b the latest line is the March FRST, rejected with MD01, and its reversal code
            // is reported.
            Assert.Equal(("FRST", new DateTime(2024, 3, 5), "MD01"), (dc[b].EstadoTipoCobranca, dc[b].DataCobranca, dc[b].CodigoReversao));
            Dictionary<string, DateTime> ini = api.GetDcMandatos_DataCobrancasInicias();
            // b's initial date is 2024-03-05, the later of its two FRST collections.
            Assert.Equal((new DateTime(2024, 1, 5), new DateTime(2024, 3, 5)), (ini[a], ini[b]));
            Assert.Equal(new DateTime(2024, 2, 5), api.GetInformacaoMandatoUltimaCobranca(a).DataCobranca);
            // An unknown mandate string gives null.
            Assert.Null(api.GetInformacaoMandatoUltimaCobranca("999"));
        }

        [Fact]
        public void ValidaContasBancarias_CredorEMandatosDosNifs()
        {
            FaturacaoService fs = new FaturacaoService();
            // Empty input and a missing creditor each produce a single message before any mandate
            // is checked.
            Assert.Equal(new[] { "Não há dados para validar." }, fs.ValidaContasBancarias(new List<string>(), C));
            Assert.Equal(new[] { "Não há dados referentes ao Credor." }, fs.ValidaContasBancarias(new List<string> { "211111111" }, C));
            Credor();
            Mandato("211111111", true);
            // This IBAN differs from IbanA only in its last digit, and the validation must reject
            // it.
            Mandato("222222222", true, "PT50000201231234567890155");
            Mandatos semBic = Mandato("233333333", true);
            semBic.BIC = "CGD";
            // The BIC is shortened to "CGD" and saved again, so it fails the BIC check.
            new MandatosCliente(C).Save(semBic);
            Mandato("244444444", false, "PT00");

            // The inactive mandate's "PT00" IBAN is not checked, so these two NIFs pass.
            Assert.Empty(fs.ValidaContasBancarias(new List<string> { "211111111", "244444444" }, C));
            // There is one error per failing NIF, in input order, and each one names its NIF.
            List<string> erros = fs.ValidaContasBancarias(new List<string> { "211111111", "222222222", "233333333" }, C);
            Assert.Equal(2, erros.Count);
            Assert.Contains("NIF 222222222", erros[0]);
            Assert.EndsWith("Tem o IBAN inválido.", erros[0]);
            Assert.Contains("NIF 233333333", erros[1]);
            Assert.EndsWith("Tem o B.I.C inválido.", erros[1]);

            // The creditor is saved again with only a changed IBAN and a BIC. NumSEPA, the name
            // and the IBAN then all fail, reported in that order.
            new DadosDoCredor(C).Save(new DadosCredor { Id = 1, IBAN = IbanCredor.Replace("27", "28"), BIC = "BESCPTPL" });
            erros = fs.ValidaContasBancarias(new List<string> { "211111111" }, C);
            Assert.Equal(new[] { "O Nº de identificação de credor CEPA é inválido.", "O Nome do Credor é inválido.", "O IBAN do Credor  é inválido." }, erros);
        }

        [Fact]
        public void ValidaDataCobranca_RegrasDeSequenciaEDatas()
        {
            FaturacaoService fs = new FaturacaoService();
            // Seven mandates, with NIFs 200000001 to 200000007.
            Mandatos[] m = Enumerable.Range(1, 7).Select(i => Mandato("20000000" + i, true)).ToArray();
            // An earlier remittance on 01-03-2024 with file 1: m0 and m1 as FRST, m2 as RCUR, m3
            // as RCUR reversed with RS01, and m4 with an empty state.
            Guarda(Remessa(new DateTime(2024, 3, 1), 1, "", Linha("D1", 1, m[0], "FRST"), Linha("D2", 2, m[1], "FRST"), Linha("D3", 3, m[2], "RCUR"),
                Linha("D4", 4, m[3], "RCUR", 10, "RS01"), Linha("D5", 5, m[4], "")));
            // ValidaDataCobranca fills nifs through ref with one NIF per error, in error order.
            List<string> nifs = null;

            // a recurring collection too soon after the first, FRST after FRST, RS01 then RCUR,
            // a recurring one after a recurring one (fine), and a mandate twice as FRST
            RemessaBancaria r = Remessa(new DateTime(2024, 3, 3), 0, "", Linha("N1", 1, m[0], "RCUR"), Linha("N2", 2, m[1], "FRST"), Linha("N3", 3, m[2], "RCUR"),
                Linha("N4", 4, m[3], "RCUR"), Linha("N5", 5, m[4], "FRST"), Linha("N6", 6, m[4], "FRST"), Linha("N7", 7, m[5], "RCUR"));
            List<string> erros = fs.ValidaDataCobranca(r, C, ref nifs);

            // There are six errors: erros[1] is for m0, erros[2] for m1, erros[3] for m3, and
            // three duplicate-FRST messages for m4 sit at positions 0, 4 and 5. m2 and m5 raise
            // none.
            Assert.Equal(new[] { m[4].NIF, m[0].NIF, m[1].NIF, m[3].NIF, m[4].NIF, m[4].NIF }, nifs);
            // The FRST collected on 01-03 makes 05-03 the earliest RCUR date, so 03-03 is too
            // soon.
            Assert.EndsWith("Esta cobrança deve ser efetuada a partir de 05-03-2024", erros[1]);
            Assert.EndsWith("Deve alterar este estado para RCUR, ou criar um novo mandato.", erros[2]);
            Assert.EndsWith("Recomenda-se que se crie um novo mandato.", erros[3]);
            // every duplicate-FRST message names the date being collected
            Assert.Equal(3, erros.Count(x => x.StartsWith("O Mandato Nº" + m[4].GetMandatoStr() + ", tem mais que uma cobrança INICIAL para 03-03-2024")));

            // FRST again on the same date, FRST after RCUR, and a date before the last collection
            r = Remessa(new DateTime(2024, 3, 1), 0, "", Linha("N1", 1, m[0], "FRST"), Linha("N3", 3, m[2], "FRST"));
            // Each call replaces nifs rather than appending to it.
            erros = fs.ValidaDataCobranca(r, C, ref nifs);
            Assert.Equal(new[] { m[0].NIF, m[2].NIF }, nifs);
            Assert.EndsWith("já tem uma cobrança inicial nesta data e não pode ser cobrado.", erros[0]);
            Assert.EndsWith("Esta alteração irá dar origem a rejeição no CEPA.", erros[1]);
            r = Remessa(new DateTime(2024, 2, 28), 0, "", Linha("N3", 3, m[2], "RCUR"), Linha("N7", 7, m[6], "FRST"));
            // 28-02 precedes the last collection on 01-03, and that is the only error: m6's FRST
            // as a new mandate passes.
            Assert.EndsWith("A data de cobrança deve ser superior ou igual a 01-03-2024", Assert.Single(fs.ValidaDataCobranca(r, C, ref nifs)));
        }

        /// <summary>
        /// Creates the creditor and two mandates and clears b's BIC only in memory, so the lines
        /// copy an empty BIC. It then writes three lines of 40, 25.5 and 10.25 into a file under
        /// pasta and returns the remittance through r.
        /// </summary>
        FicheiroSEPA Gera(string pasta, out RemessaBancaria r)
        {
            Credor();
            Mandatos a = Mandato("211111111", true), b = Mandato("222222222", true, IbanB, "RCUR");
            b.BIC = "";
            r = Remessa(new DateTime(2024, 3, 10), 0, "", Linha("D1", 1, a, "FRST", 40), Linha("D2", 2, b, "RCUR", 25.5), Linha("D3", 3, b, "RCUR", 10.25));
            return new FaturacaoService().GerarSepaCobranca(ref r, pasta, C);
        }

        static string[] Valores(XContainer x, string nome)
        {
            // Returns the text of every descendant with that local name in the pain.008 namespace,
            // in document order.
            return x.Descendants(Ns + nome).Select(e => e.Value).ToArray();
        }

        static readonly XNamespace Ns = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";

        [Fact]
        public void GerarSepaCobranca_EscreveOPain008EmFICHEIROS_SEPAELigaARemessa()
        {
            FaturacaoService fs = new FaturacaoService();
            string pasta = Path.Combine(Ambiente.Pasta, Guid.NewGuid().ToString("N"));
            // Creates the FICHEIROS_SEPA subfolder; the faturacao.db path inside Ambiente.Pasta
            // returns false instead.
            Assert.True(fs.CriaCaminhoSEPA(pasta));
            Assert.True(Directory.Exists(Path.Combine(pasta, "FICHEIROS_SEPA")));
            Assert.False(fs.CriaCaminhoSEPA(Path.Combine(Ambiente.Pasta, "faturacao.db")));

            RemessaBancaria r;
            FicheiroSEPA f = Gera(pasta, out r);

            // Generating the file saves the remittance and links it to the file record.
            Assert.True(r.Id > 0);
            Assert.Equal(f.Id, new RemessasBanco(C).Get(r.Id).IdFicheiro);
            // The file name is fourteen digits followed by PAIN008.xml, and the file sits inside
            // FICHEIROS_SEPA.
            Assert.Matches(@"^\d{14}PAIN008\.xml$", f.NomeFicheiro);
            Assert.Equal(Path.Combine(pasta, "FICHEIROS_SEPA", f.NomeFicheiro), f.PathFile);
            XDocument x = XDocument.Load(f.PathFile);
            XElement grp = x.Descendants(Ns + "GrpHdr").Single();
            // The group header holds three transactions and a control sum of 40 + 25.5 + 10.25 =
            // 75.75.
            Assert.Equal(new[] { f.MsgId, "3", "75.75", "Escola Teste" }, new[] { Valores(grp, "MsgId")[0], Valores(grp, "NbOfTxs")[0], Valores(grp, "CtrlSum")[0], Valores(grp, "Nm")[0] });
            List<XElement> blocos = x.Descendants(Ns + "PmtInf").ToList();
            // There is one payment block per sequence type, FRST first, identified by MsgId, type
            // and remittance Id.
            Assert.Equal(new[] { f.MsgId + "-FRST-" + r.Id, f.MsgId + "-RCUR-" + r.Id }, blocos.Select(b => Valores(b, "PmtInfId")[0]));
            Assert.Equal(new[] { "1", "2" }, blocos.Select(b => Valores(b, "NbOfTxs")[0]));
            // Amounts have two decimals: FRST is 40.00 and RCUR is 25.50 + 10.25 = 35.75.
            Assert.Equal(new[] { "40.00", "35.75" }, blocos.Select(b => Valores(b, "CtrlSum")[0]));
            Assert.Equal(new[] { "FRST", "RCUR" }, Valores(x, "SeqTp"));
            Assert.Equal(new[] { "2024-03-10", "2024-03-10" }, Valores(x, "ReqdColltnDt"));
            XElement tx = blocos[1].Element(Ns + "DrctDbtTxInf");
            // b's empty BIC comes out as NOTPROVIDED; the name, IBAN, mandate and signature date
            // come from the line.
            Assert.Equal(new[] { "TFASAN2", "25.50", r.LinhasRem[1].Mandato, "2023-09-01", "NOTPROVIDED", "Cliente 222222222", IbanB }, new[] { "EndToEndId", "InstdAmt", "MndtId", "DtOfSgntr", "Id", "Nm", "IBAN" }.Select(n => Valores(tx, n)[0]));

            // a second run rewrites the same file and keeps the link
            FicheiroSEPA f2 = new FaturacaoService().GerarSepaCobranca(ref r, pasta, C);
            // A second run reuses the file record, path and MsgId, leaving one file and one
            // remittance.
            Assert.Equal((f.Id, f.PathFile, f.MsgId), (f2.Id, f2.PathFile, f2.MsgId));
            Assert.Single(Directory.GetFiles(Path.Combine(pasta, "FICHEIROS_SEPA")));
            Assert.Single(new RemessasBanco(C).Get());

            // The preview returns XML text with a new MsgId and the same totals, and writes no
            // file.
            XDocument p = XDocument.Parse(fs.GerarSepaXMLCobrancaPrevisao(ref r, C));
            Assert.Equal(new[] { "3", "75.75" }, new[] { Valores(p, "NbOfTxs")[0], Valores(p, "CtrlSum")[0] });
            Assert.NotEqual(f.MsgId, Valores(p, "MsgId")[0]);
            RemessaBancaria nula = null;
            // A null remittance gives null from generation and an empty string from the preview.
            Assert.Null(fs.GerarSepaCobranca(ref nula, pasta, C));
            Assert.Equal("", fs.GerarSepaXMLCobrancaPrevisao(ref nula, C));
        }

        [Fact]
        public void SEPAValidator_OFicheiroEscritoPassaEOEstragadoDaErros()
        {
            RemessaBancaria r;
            FicheiroSEPA f = Gera(Path.Combine(Ambiente.Pasta, Guid.NewGuid().ToString("N")), out r);
            SEPAValidator v = new SEPAValidator();
            List<string> res = new List<string>();
            // Each validation raises MostraResultados with the result text as sender; an empty
            // string means no errors.
            v.MostraResultados += (s, e) => res.Add((string)s);

            v.ValidarSEPA(f.PathFile);
            v.ValidarSEPA_XML(new FaturacaoService().GerarSepaXMLCobrancaPrevisao(ref r, C));
            Assert.Equal(new[] { "", "" }, res);

            // Corrupts the single FRST SeqTp and b's IBAN, which appears in two transactions, so
            // three errors are expected.
            string mau = File.ReadAllText(f.PathFile).Replace("<SeqTp>FRST</SeqTp>", "<SeqTp>XXXX</SeqTp>").Replace(IbanB, "PTXX");
            string caminho = f.PathFile + ".mau.xml";
            File.WriteAllText(caminho, mau);
            v.ValidarSEPA(caminho);
            v.ValidarSEPA_XML(mau);
            Assert.Equal(4, res.Count);
            Assert.Equal(3, res[2].Split("Erro: ").Length - 1);
            Assert.Contains("SeqTp", res[2]);
            Assert.DoesNotContain("Linha: 0", res[2]);
            Assert.Equal(3, res[3].Split("Erro: ").Length - 1);

            // Malformed XML throws an XmlException and raises no event, so the count stays at
            // four.
            Assert.ThrowsAny<XmlException>(() => v.ValidarSEPA_XML("<Document>"));
            Assert.Equal(4, res.Count);
        }
    }
}
