/*
 * Finds overdue documents that should be fined and then issues the fines as new invoices.
 * GetDocumentosPendentesComMulta reads the fine tiers and known article references and fetches
 * pending documents from the billing web service. It keeps only lines with known references and
 * prices a fine from the days overdue through GetPercentagemMulta. CriarMultas creates one invoice
 * per entry through the same web service, then adds each created invoice to the school schedule.
 * Both methods share the connection identifier, the school year and the access data loaded once in
 * the constructor.
 */
using Faturacao.API.V1;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.Services
{
    public class DocumentosPendentesParaMultaService
    {
        string CnnIdent;
        AcessoServico DadosAcesso;
        AcessoAoServico ApiAcesso;
        int AnoLetivo;
        /// <summary>
        /// The access data is fetched once here and reused by every web-service client the methods
        /// create.
        /// </summary>
        public DocumentosPendentesParaMultaService(string cnnIdent, int anoLetivo)
        {
            CnnIdent = cnnIdent;
            AnoLetivo = anoLetivo;
            ApiAcesso = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            DadosAcesso = ApiAcesso.Get(1);
        }

        /// <summary>
        /// Obtem documentos pendentes com multa.
        /// </summary>
        /// <returns>Lista de documentos com multa</returns>
        public List<DocumentoComMulta> GetDocumentosPendentesComMulta()
        {
            MultasServices ms = new MultasServices(CnnIdent);
            List<Multa> confMultas = ms.GetMultas();
            ArtigosServicos aser = new ArtigosServicos(CnnIdent);
            var artigos = aser.GetDcArtigosReferencia();
            WsFaturacaoDocumentosV2 wsDoc = new WsFaturacaoDocumentosV2(DadosAcesso);
            List<DocumentosPendentes> docsPendentes = wsDoc.GetDocumentosPendentesParaMultas();
            List<DocumentoComMulta> docsAteMultar = new List<DocumentoComMulta>();
            
            foreach (DocumentosPendentes dp in docsPendentes)
            {
                if (dp.TipoDoc != "NCR")
                {
                    // This mutates the pending document's own line list, which is later handed on
                    // in LinhasPendentes. Documents left with no lines are skipped.
                    dp.LinhasPendentes.RemoveAll(x => !artigos.ContainsKey(x.Referencia));
                    if (dp.LinhasPendentes.Count > 0)
                    {

                        // Credit-note line totals count only when a note is linked and its header
                        // is active. They are added to the pending amount, so a Pendente of 800
                        // with 200 in such lines gives a base of 1000.
                        var linhaPendentes = dp.LinhasPendentes.Where(x => x.TemNotaDeCreditoAssociada && x.CabecalhoNotaDeCreditoAtiva);
                        double valorNC = 0;
                        if (linhaPendentes.Any())
                        {
                            valorNC = linhaPendentes.Select(x => x.TotalLinhaNotaDeCredito).Sum();
                        }

                        double pendente = dp.Pendente;
                        double valorPendente = pendente + valorNC;

                        // The due date is expected as day-month-year separated by hyphens, and any
                        // other number of parts skips the document. A part that fails to parse
                        // leaves 0, and DateTime rejects a zero day or month with
                        // ArgumentOutOfRangeException.
                        var dataVencStr = dp.DataVencStr.Split('-');
                        if (dataVencStr.Length == 3)
                        {
                            int ano = 0, mes = 0, dia = 0;
                            int.TryParse(dataVencStr[0], out dia);
                            int.TryParse(dataVencStr[1], out mes);
                            int.TryParse(dataVencStr[2], out ano);
                            DateTime dataDoc = new DateTime(ano, mes, dia);
                            //obter Percentagem de multa e N.dias de Atraso                        
                            Tuple<int, decimal> percMulta = GetPercentagemMulta(dataDoc, confMultas);
                            int diasAtraso = percMulta.Item1;
                            decimal percentagemMulta = percMulta.Item2;
                            if (percentagemMulta != 0)
                            {
                                // Rounded to cents away from zero. A base of 1000 at 0.05 gives
                                // 50, while 0.10 at 0.02 gives 0.002, which rounds to 0 and
                                // produces no entry.
                                double valorMulta = Math.Round(valorPendente * (double)percentagemMulta, 2, MidpointRounding.AwayFromZero);
                                if (valorMulta != 0)
                                {
                                    // The rate came back as a fraction, so it is multiplied by 100
                                    // again for the text.
                                    string decsParaRecibo = string.Format("Multa por falta de pagamento em {0}%", percentagemMulta * 100);
                                    // NumProcesso, AnoCurricular, Turma and IdAluno, which
                                    // CriarMultas reads, are not set here.
                                    DocumentoComMulta docAux = new DocumentoComMulta()
                                    {
                                        DataDoc = dataDoc,
                                        DiasAtraso = diasAtraso,
                                        IdDoc = dp.IdDoc,
                                        Nif = dp.Nif,
                                        Nome = dp.NomeCliente,
                                        ValorEmDivida = valorPendente,
                                        ValorMulta = valorMulta,
                                        ValorTotalDivida = dp.Total,
                                        LinhasPendentes = dp.LinhasPendentes,
                                        DescricaoParaRecibo = decsParaRecibo,
                                        Doc = dp.Documento,
                                        PerMulta = percentagemMulta

                                    };
                                    docsAteMultar.Add(docAux);
                                }
                            }
                        }
                    }
                }
            }
            return docsAteMultar;
        }

        /// <summary>
        /// cria multas dos documentos pendentes.
        /// </summary>
        /// <param name="documentosAMultar"></param>
        /// <returns></returns>
        public List<ResultadoOperacao> CriarMultas(List<DocumentoComMulta> documentosAMultar)
        {
            MultasServices ms = new MultasServices(CnnIdent);
            List<Multa> confMultas = ms.GetMultas();
            // Without any tiers, nothing is created and the caller gets a single failed result.
            if (confMultas == null || !confMultas.Any())
            {
                return new List<ResultadoOperacao>() { new ResultadoOperacao { Mensagem = "Falta configurar as multas", Sucesso = false } };
            }
            string tipoDoc = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.Fatura);
            WsFaturacaoDocumentosV2 wsDoc = new WsFaturacaoDocumentosV2(DadosAcesso);
            var resultado = new List<ResultadoOperacao>();
            DadosCliente dadosCliente;
            LinhasDocumento linhaDocumento;
            Documento documento;
            APIResponse<Documento> doc;
            string DocumentoMulta;
            List<Documento> docsMultas = new List<Documento>();
            List<int> idsAlunos = new List<int>();
            // A failed creation adds its message and the loop moves on. The result list therefore
            // holds one entry per input, plus possibly one schedule failure.
            foreach (var docMulta in documentosAMultar)
            {
                dadosCliente = new DadosCliente()
                {
                    Nome = docMulta.Nome,
                    Nif = docMulta.Nif,
                    NumProcesso = docMulta.NumProcesso,
                    Country = "MZ",
                };
                // Each fine is a single line of quantity 1 valued at the computed fine, and that
                // value is also the document total.
                linhaDocumento = new LinhasDocumento()
                {
                    Descricao = "Multa referente ao documento " + docMulta.Doc,
                    Referencia = "PR0006",
                    Quantidade = 1,
                    Valor = docMulta.ValorMulta
                };
                documento = new Documento(dadosCliente, new List<LinhasDocumento>() { linhaDocumento });
                // The series is the current calendar year as text, and a new GUID tags each
                // document.
                documento.Serie = DateTime.Now.Year.ToString();
                documento.CDU_ANO = docMulta.AnoCurricular;
                documento.CDU_TURMA = docMulta.Turma;
                documento.TipoDocumento = tipoDoc;
                documento.TotalDocumento = linhaDocumento.Valor;
                documento.DocGuid = Guid.NewGuid().ToString();
                documento.NifResponsavel = docMulta.Nif;
                doc = wsDoc.CriaDocumento(documento);
                if (doc.Success && doc.Dados != null)
                {
                    DocumentoMulta = doc.Dados.TipoDocumento + " " + doc.Dados.Serie + "/" + doc.Dados.Numero;
                    // The NIF and GUID are written onto the returned document, because the
                    // schedule step reads NifResponsavel from it.
                    doc.Dados.NifResponsavel = docMulta.Nif;
                    doc.Dados.DocGuid = documento.DocGuid;
                    // docsMultas and idsAlunos grow together, so index i in one matches index i in
                    // the other.
                    docsMultas.Add(doc.Dados);
                    idsAlunos.Add(docMulta.IdAluno);
                    resultado.Add(new ResultadoOperacao() { Mensagem = string.Format(" Multa referente ao documento {0} gerada com sucesso {1}", docMulta.Doc, DocumentoMulta), Sucesso = true });
                }
                else
                {
                    resultado.Add(new ResultadoOperacao() { Mensagem = doc.Message, Sucesso = false });
                }
            }
            // Each issued fine goes on its own student's schedule (siblings share the guardian's
            // NIF); the first failure there is reported as one more result.
            AgendaService agendas = new AgendaService(CnnIdent, AnoLetivo);
            // Starting at success means no entry is added when no fine was created. The loop stops
            // at the first failure, which leaves later fines off the schedule.
            ResultadoOperacao resAgenda = new ResultadoOperacao() { Sucesso = true };
            for (int i = 0; i < docsMultas.Count && resAgenda.Sucesso; i++)
            {
                // A new one-entry dictionary per call lets two fines under one NIF point to
                // different students, which a single dictionary keyed by NIF could not hold.
                resAgenda = agendas.CriaLinhaNaAgenda(new List<Documento>() { docsMultas[i] }, new Dictionary<string, int>() { { docsMultas[i].NifResponsavel, idsAlunos[i] } });
            }
            if (!resAgenda.Sucesso)
            {
                resultado.Add(resAgenda);
            }
            return resultado;
        }

        /// <summary>
        /// Dada a data do documento vai buscar a percentagem correspondente.
        /// </summary>
        /// <param name="dataDoc">Data do doc em questao</param>
        /// <returns>Percentagem de multa e diferença em dias da data atual e data do doc(numero de dias de atraso)</returns>
        private Tuple<int, decimal> GetPercentagemMulta(DateTime dataDoc, List<Multa> confMultas)
        {
            // Days late are the whole days since the due date, 0 on the due date itself.
            var dias = (DateTime.Today - dataDoc.Date).Days;
            // Closed tiers are tried first, inclusive at both ends. If tiers overlap, the first in
            // list order wins.
            var multa = confMultas.FirstOrDefault(x => dias >= x.DiaDe && dias <= x.DiaAte);
            if (multa != null)
            {
                return Tuple.Create<int, decimal>(dias, multa.Taxa / 100);
            }
            // A tier with DiaAte 0 is open-ended. With tiers for 1 to 30 days and for 31 onward,
            // 45 days misses the first and matches the second.
            multa = confMultas.FirstOrDefault(x => dias >= x.DiaDe && x.DiaAte == 0);
            if (multa != null)
            {
                return Tuple.Create<int, decimal>(dias, multa.Taxa / 100);
            }
            // No tier matched, which covers negative days before the due date unless a tier
            // includes them. The rate is then 0, and the caller adds nothing.
            return Tuple.Create<int, decimal>(dias, 0);

        }
    }
}
