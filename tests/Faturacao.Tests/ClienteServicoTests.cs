/*
 * Tests for the invoicing client WsFaturacaoDocumentosV2 and the product client
 * WsFaturacaoProdutos against the fixture's service. They cover issuing, reading and verifying
 * documents, type conversion, receipts, cancellations, PDF printing, SAF-T export, statements and
 * pending amounts, reference tables, products and access errors. Each test instance connects
 * through Liga and builds one client from the AcessoServico it returns. Novo builds an unsent
 * document with one line per value, dated today, due in ten days, in economic year "2031"; Emite
 * sends it and fails the test unless the call succeeds. Documents stay for the whole class, so
 * assertions filter by each test's NIF or document id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.Services;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Faturacao.Tests
{
    /// <summary>
    /// Every call of the invoicing client against the stand-in. The stand-in keeps its documents for
    /// the whole class, so each test works with its own client NIF.
    /// </summary>
    public class ClienteServicoTests : IClassFixture<ServicoDeTeste>
    {
        readonly ServicoDeTeste servico;
        readonly AcessoServico ac;
        readonly WsFaturacaoDocumentosV2 ws;
        /// <summary>
        /// Read once when the class is first used. Every date sent and every date expected is built
        /// from it.
        /// </summary>
        static readonly DateTime Hoje = DateTime.Today;

        public ClienteServicoTests(ServicoDeTeste servico)
        {
            this.servico = servico;
            ac = servico.Liga();
            ws = new WsFaturacaoDocumentosV2(ac);
        }

        static Documento Novo(string tipo, string nif, params double[] valores)
        {
            DadosCliente c = new DadosCliente();
            c.SetIdentificacao("Cliente " + nif, nif);
            // One line per value, named "Propina 1", "Propina 2" and so on. No values give a
            // document with no lines.
            Documento d = new Documento(c, valores.Select((v, i) => new LinhasDocumento("PROPINA", "Propina " + (i + 1), v, 0, 0, 1, true, v)).ToList());
            d.TipoDocumento = tipo;
            d.DataDoc = Hoje;
            d.DataVencimento = Hoje.AddDays(10);
            d.AnoEconomico = "2031";
            return d;
        }

        Documento Emite(string tipo, string nif, params double[] valores)
        {
            APIResponse<Documento> r = ws.CriaDocumento(Novo(tipo, nif, valores));
            Assert.True(r.Success, r.Message);
            return r.Dados;
        }

        static string Texto(byte[] b)
        {
            // Latin1 maps each byte to one character, so PDF bytes can be searched as text for
            // "%PDF" and for printed strings.
            return Encoding.Latin1.GetString(b);
        }

        [Fact]
        public void Documento_EmiteLeEVerifica()
        {
            Documento env = Novo("FA", "100000001", 100, 50);
            // This gives env the DocGuid that VerificarPedidos later matches against the stored
            // document.
            env.AtribuiDadosDocumentoParaVerificacao();
            APIResponse<Documento> r = ws.CriaDocumento(env);
            Assert.True(r.Success, r.Message);
            Documento fa = r.Dados;
            Assert.Equal("FA", fa.TipoDocumento);
            Assert.Equal(150, fa.TotalDocumento);
            Assert.Equal(Hoje, fa.DataDoc);
            Assert.Equal("100000001", fa.Cliente.Nif);
            Documento seguinte = Emite("FA", "100000001", 10);
            // Numbers run on consecutively, so the next FA gets the previous number plus one.
            Assert.Equal(fa.Numero + 1, seguinte.Numero);

            string msg;
            Documento lido = ws.GetDadosDocumento("FA", fa.Serie, fa.Numero, out msg);
            Assert.Equal(fa.IDdoc, lido.IDdoc);
            Assert.Equal(2, lido.LinhasDoc.Count);
            Assert.Equal(Hoje.AddDays(10), lido.DataVencimento);
            Assert.Equal("FA", ws.GetDcIdDocTipoDOC(fa.IDdoc, out msg));
            Assert.Equal("FA", ws.GetDcIdDocTipoDOC(out msg)[fa.IDdoc]);

            // Traced: of the two guids only env's matches a document, so one result comes back,
            // carrying its IDdoc, the same guid and the total of 150.
            List<DocRequestInfo> ver = ws.VerificarPedidos(new List<GuidPedidos> { new GuidPedidos("2031", env.DocGuid), new GuidPedidos("2031", Guid.NewGuid().ToString()) }, false);
            DocRequestInfo info = Assert.Single(ver);
            Assert.Equal(fa.IDdoc, info.IDdoc);
            Assert.Equal(env.DocGuid, info.LinhaAgGuid);
            Assert.Equal(150, info.Valor);

            // CriaPendente creates the document through its own call, and the service records it
            // as FAC.
            Documento pend = ws.CriaPendente(Novo("FAC", "100000001", 30), out msg);
            Assert.Equal("FAC", pend.TipoDocumento);
            Assert.Equal(30, pend.TotalDocumento);
            Assert.Equal("FAC", ws.GetDcIdDocTipoDOC(pend.IDdoc, out msg));
        }

        [Fact]
        public void Documento_ConverteOTipoOuRecusa()
        {
            // Traced: ND is sent as the service's FA, and the service records FA. The caller's
            // document, the returned one and a read by "ND" all show "ND".
            ac.TipoDocs.Single(t => t.CodTipoDoc == "ND").Tipo = "FA";
            Documento nd = Novo("ND", "100000002", 10);
            APIResponse<Documento> r = ws.CriaDocumento(nd);
            Assert.True(r.Success, r.Message);
            Assert.Equal("ND", r.Dados.TipoDocumento);
            Assert.Equal("ND", nd.TipoDocumento);
            string msg;
            Assert.Equal("FA", ws.GetDcIdDocTipoDOC(r.Dados.IDdoc, out msg));
            Documento lido = ws.GetDadosDocumento("ND", r.Dados.Serie, r.Dados.Numero, out msg);
            Assert.Equal(r.Dados.IDdoc, lido.IDdoc);
            Assert.Equal("ND", lido.TipoDocumento);

            // A code with no mapping is refused with a message, not an exception.
            Documento d = Novo("XX", "100000002", 10);
            r = ws.CriaDocumento(d);
            Assert.False(r.Success);
            Assert.Contains("Tipo de documento inválido", r.Message);

            // A refused document keeps the caller's code, so a retry converts it again.
            Documento semLinhas = Novo("ND", "100000002");
            r = ws.CriaDocumento(semLinhas);
            Assert.False(r.Success);
            // An empty document is refused with this exact message and no Dados.
            Assert.Equal("O documento não tem linhas", r.Message);
            Assert.Null(r.Dados);
            Assert.Equal("ND", semLinhas.TipoDocumento);
        }

        [Fact]
        public void FaturaRecibo_TrazALiquidacaoQueSeRecupera()
        {
            Documento fr = Emite("FR", "100000003", 80);
            // An FR comes back with its AUL settlement for the same total. The AUL can be found
            // again from the FR's type, series and number alone.
            Assert.Equal("AUL", fr.DocLiquidacao.TipoDocumento);
            Assert.Equal(80, fr.DocLiquidacao.TotalDocumento);

            string msg;
            DocumentoLiquidacao aul = ws.RecuperaAUL_FaturaRecibo(new DocumentoLiquidacao { TipoDocumento = "FR", Serie = fr.Serie, Numero = fr.Numero }, out msg);
            Assert.Equal(fr.DocLiquidacao.IDdoc, aul.IDdoc);
            Assert.Equal(fr.DocLiquidacao.Numero, aul.Numero);
            Assert.Equal(Hoje, aul.DataDoc);
        }

        [Fact]
        public void Recibo_LiquidaListaEAnula()
        {
            string nif = "100000004";
            Documento fa = Emite("FA", nif, 100);
            Emite("FR", "100000014", 5);
            // Traced: ValorPendente 40 makes the receipt settle 40 of the 100, leaving 60 pending.
            fa.ValorPendente = 40;
            string msg;
            Documento re = ws.CriaRecibo(new List<Documento> { fa }, "NUM", "A", TipoDocumento.Recibo, out msg, "CGD");
            Assert.Equal("RE", re.TipoDocumento);
            Assert.Equal(40, re.TotalDocumento);
            Assert.Equal(60, Assert.Single(ws.ValorPendente(new List<string> { fa.IDdoc }, out msg)).Valor);

            LinhasLiq paraCorrigir = Assert.Single(ws.GetRecibosParaCorrigir(out msg), l => l.id == re.IDdoc);
            // GetRecibosParaCorrigir reports the amount as a float, hence 40f.
            Assert.Equal(40f, paraCorrigir.ValorRec);
            Assert.Contains(ws.GetLiquidacoes(ref msg), l => l.IdDoc == re.IDdoc);
            Assert.Equal(re.IDdoc, Assert.Single(ws.GetLiquidacoes(ref msg, nif)).IdDoc);
            LinhasLiquidacao linha = Assert.Single(ws.GetLinhasLiquidacoes(ref msg, nif));
            Assert.Equal(fa.IDdoc, linha.IdDoc);
            Assert.Equal(40, linha.ValorRecebido);
            Assert.Contains(ws.GetLinhasLiquidacoes(ref msg), l => l.IdRecibo == re.IDdoc);

            DocumentoLiquidacao anular = new DocumentoLiquidacao { TipoDocumento = "RE", Serie = re.Serie, Numero = re.Numero };
            // Cancelling the receipt restores the full 100 pending. A second cancellation returns
            // false with a message about it being cancelled.
            Assert.True(ws.AnularRecibo(anular, out msg), msg);
            Assert.Equal(100, ws.ValorPendente(new List<string> { fa.IDdoc }, out msg)[0].Valor);
            Assert.False(ws.AnularRecibo(anular, out msg));
            Assert.Contains("anulado", msg);
        }

        [Fact]
        public void Anulacao_DocumentoENotaDeLancamento()
        {
            string msg;
            Documento fa = Emite("FA", "100000005", 20);
            Documento fac = ws.CriaPendente(Novo("FAC", "100000005", 5), out msg);
            // Issued documents are cancelled with AnulaDoc, and the FAC from CriaPendente with
            // AnulaNotaLancamento. Both then show as Anulado, and cancelling the FA again fails.
            Assert.True(ws.AnulaDoc(fa.IDdoc, out msg), msg);
            Assert.True(ws.AnulaNotaLancamento(fac.IDdoc, out msg), msg);
            List<EstadoDocumento> estados = ws.GetDocsAnuladosOuTerminados(out msg);
            Assert.True(Assert.Single(estados, e => e.IdCabecDoc == fa.IDdoc).Anulado);
            Assert.True(Assert.Single(estados, e => e.IdCabecDoc == fac.IDdoc).Anulado);
            Assert.False(ws.AnulaDoc(fa.IDdoc, out msg));
            Assert.Contains("já está anulado", msg);
        }

        [Fact]
        public void Impressao_DocumentoReciboEListaNumSoPdf()
        {
            string msg;
            Documento fa = Emite("FA", "100000006", 25);
            Documento fr = Emite("FR", "100000006", 15);
            Documento fac = ws.CriaPendente(Novo("FAC", "100000006", 5), out msg);
            Documento re = ws.CriaRecibo(new List<Documento> { fa }, "NUM", "A", TipoDocumento.Recibo, out msg, "CGD");

            // The printed text carries the document's series and number marked "Duplicado", plus
            // the IBAN passed in.
            byte[] pdf = ws.ImprimirDocumentos(fa, true, false, "PT50 0001", "ident", 2, 0);
            Assert.StartsWith("%PDF", Texto(pdf));
            Assert.Contains("FA A/" + fa.Numero + " - Duplicado", Texto(pdf));
            Assert.Contains("IBAN: PT50 0001", Texto(pdf));
            Assert.Contains("RE A/" + re.Numero, Texto(ws.ImprimirRecibo(re.IDdoc, false, false)));
            // An unknown receipt id prints nothing and returns null.
            Assert.Null(ws.ImprimirRecibo("nao-existe", false, false));

            Documento semId = new Documento(new DadosCliente(), null) { TipoDocumento = "FA", IDdoc = "nao-existe" };
            // Traced: four known documents give four pages, so the document with an unknown id
            // adds no page.
            byte[] junto = ws.ImprimirListaDocumentosVenda(new List<Documento> { fa, fr, fac, re, semId }, 1, false, true, "", "ident", 0);
            using (var doc = PdfReader.Open(new MemoryStream(junto), PdfDocumentOpenMode.Import))
                Assert.Equal(4, doc.PageCount);
        }

        [Fact]
        public void Saft_DoPeriodo()
        {
            Documento antigo = Novo("FA", "100000007", 8);
            antigo.DataDoc = Hoje.AddDays(-3);
            antigo = ws.CriaDocumento(antigo).Dados;
            Documento fa = Emite("FA", "100000007", 12);
            string msg, nome;
            // The file name is "SAFT", the company NIF, then the start and end dates as yyyyMMdd.
            // Traced: the document from three days ago falls outside -1..0 and inside -4..-2, and
            // today's document the reverse.
            string xml = Encoding.UTF8.GetString(ws.CriarSAFT(Hoje.AddDays(-1), Hoje, 0, out msg, out nome));
            Assert.Equal("SAFT" + ServicoDeTeste.Nif + "_" + Hoje.AddDays(-1).ToString("yyyyMMdd") + "-" + Hoje.ToString("yyyyMMdd") + ".xml", nome);
            Assert.Contains("<InvoiceNo>FA A/" + fa.Numero + "</InvoiceNo>", xml);
            Assert.DoesNotContain("<InvoiceNo>FA A/" + antigo.Numero + "</InvoiceNo>", xml);
            xml = Encoding.UTF8.GetString(ws.CriarSAFT(Hoje.AddDays(-4), Hoje.AddDays(-2), 0, out msg, out nome));
            Assert.Contains("<InvoiceNo>FA A/" + antigo.Numero + "</InvoiceNo>", xml);
            Assert.DoesNotContain("<InvoiceNo>FA A/" + fa.Numero + "</InvoiceNo>", xml);
        }

        [Fact]
        public void Extratos_EPendentes()
        {
            string nif = "100000008", msg;
            Documento fa = Emite("FA", nif, 100, 20);
            Documento fa2 = Emite("FA", nif, 50);
            Documento re = ws.CriaRecibo(new List<Documento> { fa2 }, "MB", "A", TipoDocumento.Recibo, out msg, "CGD");
            Documento fac = ws.CriaPendente(Novo("FAC", nif, 7), out msg);

            List<ExtratoDocumentosContaCorrente> ext = ws.GetExtratoDocumentosContaCorrente(nif, Hoje, Hoje, out msg);
            // Traced in order: fa is 100+20 = 120, fa2 is 50, its receipt is -50, and the FAC is
            // 7. A later period has no entries.
            Assert.Equal(new[] { 120.0, 50, -50, 7 }, ext.Select(x => x.Total));
            Assert.Empty(ws.GetExtratoDocumentosContaCorrente(nif, Hoje.AddDays(1), Hoje.AddDays(2), out msg));

            // Only unsettled lines are listed: fa's 100 and 20 and the FAC's 7. fa2 is fully paid,
            // so ValorPendente gives 120 and 0.
            Assert.Equal(new[] { 100.0, 20, 7 }, ws.GetLinhasPendentes(nif, out msg).Select(l => l.TotalLinha));
            Assert.Equal(3, ws.GetLinhasPendentes(out msg).Count(l => l.NIF == nif));
            Assert.Equal(4, ws.GetLinhasDocumentos(Hoje, Hoje, out msg).Count(l => l.NIF == nif));
            Assert.Equal(re.IDdoc, Assert.Single(ws.GetLinhasRecibosSemValores(Hoje, Hoje, out msg), l => l.IdHistorico == fa2.IDdoc).id);
            Assert.Contains(ws.GetNotasLancamento(out msg), x => x.IdDoc == fac.IDdoc);
            Assert.Equal(new[] { 120.0, 0 }, ws.ValorPendente(new List<string> { fa.IDdoc, fa2.IDdoc }, out msg).Select(v => v.Valor));

            // fa appears for penalties with both its pending lines, and its due date is formatted
            // dd-MM-yyyy.
            DocumentosPendentes multa = Assert.Single(ws.GetDocumentosPendentesParaMultas(), p => p.IdDoc == fa.IDdoc);
            Assert.Equal(2, multa.LinhasPendentes.Count);
            Assert.Equal(Hoje.AddDays(10).ToString("dd-MM-yyyy"), multa.DataVencStr);

            DadosFiltro filtro = new DadosFiltro(new List<string> { nif }, Hoje, Hoje, false);
            Assert.Equal(4, ws.GetDocumentosHistorico(ref msg, filtro).Count);
            ContaCorrenteEstruturadaV2 cc = Assert.Single(ws.GetContaCorrente(ref msg, filtro));
            Assert.Equal(nif, cc.LinhaCabecalho.NifCliente);
            // Traced: the balance is 120 + 50 − 50 + 7 = 127. The general statement by NIF ends on
            // the same balance.
            Assert.Equal(127m, cc.LinhaCabecalho.Saldo);
            Assert.Equal(4, cc.LinhasDetalhe.Count);
            APIResponse<List<ContaCorrenteEstruturada>> geral = new FaturacaoService().GetContaCorrenteGeralByNIF("ident", nif);
            Assert.True(geral.Success, geral.Message);
            Assert.Equal(127, Assert.Single(geral.Dados).LinhasDetalhe.Last().Saldo);

            // The agenda document list is filtered by economic year: "2031" from Novo matches, and
            // 1999 matches nothing.
            Assert.Contains(ws.GetListaDocumentosAgendas(ref msg, 2031), h => h.Iddoc == fa.IDdoc);
            Assert.Empty(ws.GetListaDocumentosAgendas(ref msg, 1999));
            DataUltimoDocumento ult = Assert.Single(ws.DaUltimaDataDocumento(out msg, new List<DocSerie> { new DocSerie { Serie = "A" } }, TipoDocumento.Fatura));
            Assert.Equal(Hoje, ult.Data);
        }

        [Fact]
        public void Tabelas_DeReferencia()
        {
            string msg = "";
            // Every FA, RE and other series ends in the current year. msg stays empty only if
            // every call below succeeds.
            Assert.All(ws.GetSeriesTipoDOC(out msg), s => Assert.Equal(Hoje.Year, s.DataFinal.Year));
            Assert.Contains(ws.GetSeriesTipoDOC(out msg), s => s.TipoDoc == "FA" && s.Serie == "A");
            Assert.Contains(ws.GetSeriesTipoDOCRE(out msg), s => s.TipoDoc == "RE");
            Assert.Equal("C", ws.GetNaturezaDocs(out msg).Single(n => n.Documento == "NC").Natureza);
            Assert.Contains("85100", ws.GetCAE(out msg));
            Assert.Contains(ws.GetModosPagamento(ref msg), m => m.CodMov == "MB");
            Assert.Equal(23, ws.GetCodigosIVA(ref msg).Single(c => c.CodIva == "23").Taxa);
            Assert.Contains(ws.GetContasBancarias(ref msg), c => c.Conta == "CGD");
            Assert.Equal("", msg);
        }

        [Fact]
        public void Produtos_GuardaLeERemove()
        {
            WsFaturacaoProdutos wp = new WsFaturacaoProdutos(ac);
            string msg;
            Artigos novo = new Artigos { Referencia = "TRANSP", Descricao = "Transporte", Preco = 12.5, Iva = 6, IvaTexto = "06", Unidade = "UN", IvaIncluido = false, Familia = "PROP" };
            // The product is read back with its price, VAT rate, VAT-included flag and family. The
            // clone keeps IvaTexto.
            Assert.True(wp.GuardarProduto(novo, out msg), msg);
            Artigos lido = wp.GetProduto("TRANSP", out msg);
            Assert.Equal(12.5, lido.Preco);
            Assert.Equal(6, lido.Iva);
            Assert.False(lido.IvaIncluido);
            Assert.Equal("PROP", lido.Familia);
            Assert.Contains(wp.GetProdutos(out msg), a => a.Referencia == "TRANSP");
            Assert.Equal("TRANSP", Assert.Single(wp.GetProdutosListaIds(new List<string> { "TRANSP" }, out msg)).Referencia);
            Assert.Equal("06", wp.GetLstProdutos(out msg).Single(a => a.Referencia == "TRANSP").Clone().IvaTexto);

            // After removal GetProduto returns null, and a second removal fails with a not-found
            // message.
            Assert.True(wp.RemoveProduto("TRANSP", out msg), msg);
            Assert.Null(wp.GetProduto("TRANSP", out msg));
            Assert.False(wp.RemoveProduto("TRANSP", out msg));
            Assert.Contains("não encontrado", msg);
        }

        [Fact]
        public void Acesso_SemDadosOuSegredoErrado()
        {
            string msg;
            // An empty AcessoServico returns null with "Sem dados de acesso". A wrong secret
            // instead returns an empty list with "Credenciais invalidas".
            Assert.Null(new WsFaturacaoDocumentosV2(new AcessoServico()).GetCAE(out msg));
            Assert.Equal("Sem dados de acesso", msg);

            AcessoServico errado = servico.Liga("errado");
            Assert.Empty(new WsFaturacaoDocumentosV2(errado).GetCAE(out msg));
            Assert.Equal("Credenciais invalidas", msg);
        }
    }
}
