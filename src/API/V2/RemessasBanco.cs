/*
 * Keeps bank direct-debit remittances (RemessaBancaria with their LinhasRem) in the database and
 * builds new ones from invoices. Candidate documents come from payment agendas, are matched to
 * active client mandates by NIF, and end up as remittance lines. Other methods read the stored
 * remittances back: they find documents whose collection was rejected and has no receipt, the
 * latest state of each mandate, and the date of its first (FRST) collection. Most queries load
 * every remittance and filter in memory. A remittance counts as exported to a CEPA file once
 * IdFicheiro is greater than zero.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using Faturacao.DAL;
using Faturacao.API.V1;

namespace Faturacao.API.V2
{
    public class RemessasBanco : API
    {
        /// <summary>
        /// Connection identifier passed on to the other API objects (MandatosCliente,
        /// AgendasDePagamentos, ResponsaveisFinanceiros) that this class creates, so they work
        /// against the same database.
        /// </summary>
        private string CnnStr;
        public RemessasBanco(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        public RemessaBancaria Get(int id)
        {
            using (var _s = DB.GetSession())
            {
                return _s.GetById<RemessaBancaria>(id);
            }
        }

        public List<RemessaBancaria> Get()
        {
            using (var _s = DB.GetSession())
            {
                return _s.Query<RemessaBancaria>().ToList();
            }
        }

        public List<RemessaBancaria> GetPagasAno(int Ano)
        {
            using (var _s = DB.GetSession())
            {
                // Filters on the Ano field only; no payment state is checked here.
                return _s.Query<RemessaBancaria>().Where(r => r.Ano == Ano).ToList();
            }
        }        

        public List<RemessaBancaria> GetExportadasCEPA()
        {
            using (var _s = DB.GetSession())
            {
                // IdFicheiro greater than zero marks a remittance already written to a CEPA file;
                // zero means not exported.
                return _s.Query<RemessaBancaria>().Where(r => r.IdFicheiro > 0).ToList();
            }
        }
        public List<RemessaBancaria> GetExportadasCEPAAno(int Ano)
        {
            using (var _s = DB.GetSession())
            {
                return _s.Query<RemessaBancaria>().Where(r => r.IdFicheiro > 0 && r.Ano == Ano).ToList();
            }
        }

        public bool TemFicheiroCEPA(int IdRemessa)
        {
            using (var _s = DB.GetSession())
            {
                // False both when the remittance does not exist and when it exists but has not
                // been exported.
                return _s.Query<RemessaBancaria>().Where(r => r.IdFicheiro > 0 && r.Id == IdRemessa).ToList().Count > 0;
            }
        }

        /// <summary>
        /// Deletes without calling PodeApagar; callers that must keep exported remittances check
        /// that first.
        /// </summary>
        public void Delete(int IdRemessa)
        {
            using (var _s = DB.GetSession())
            {
                _s.DeleteById<RemessaBancaria>(IdRemessa);
            }
        }

        public bool PodeApagar(int IdRemessa)
        {
            using (var _s = DB.GetSession())
            {
                // True only when the remittance exists and IdFicheiro is exactly 0, that is, it
                // was never exported.
                return _s.Query<RemessaBancaria>().Where(r => r.Id == IdRemessa && r.IdFicheiro == 0).ToList().Count > 0;
            }
        }

        public RemessaBancaria ProcessaRemBancariaAgendaDocs(int Ano, List<Documento> LstDocumentos, DateTime DataCobranca)
        {
            // Built in memory with Id 0; nothing is saved here, so the lines also get IdRemessa 0
            // until Save stamps them.
            RemessaBancaria RemBancaria = new RemessaBancaria(DateTime.Now.Year, DateTime.Today, 0, DataCobranca);

            var ApiMandatos = new MandatosCliente(CnnStr);
            Dictionary<string, Mandatos> DcMandatos = new Dictionary<string, Mandatos>();

            var LstResultados = ApiMandatos.GetAtivos();
            // If two active mandates share a NIF, the first one returned by GetAtivos is kept and
            // the rest are ignored.
            foreach (Mandatos mandato in LstResultados)
            {
                if (!DcMandatos.ContainsKey(mandato.NIF))
                {
                    DcMandatos.Add(mandato.NIF, mandato);
                }
            }

            // Replaces the year the constructor took from the current date with the year the
            // caller asked for.
            RemBancaria.Ano = Ano;

            // With no documents, the remittance is returned with no lines and with ValorTotal left
            // as the constructor set it.
            if (LstDocumentos.Count == 0)
            {
                return RemBancaria;
            }

            // Only documents whose TipoDocumento equals the description text of
            // TipoDocumento.Fatura become lines; every other document type is skipped.
            string TipoDoc = Utils.GetEnumDescription(TipoDocumento.Fatura);

            foreach (var doc in LstDocumentos)
            {
                if (doc.TipoDocumento == TipoDoc)
                {
                    //Fatura
                    string NifCobrancaFinal = doc.Cliente.Nif;
                    // The client's own NIF is preferred. The responsible person's NIF is used only
                    // when the client has no active mandate and the responsible person has one; if
                    // neither has one, the invoice gets no line.
                    if (!DcMandatos.ContainsKey(doc.Cliente.Nif))
                    {
                        if (DcMandatos.ContainsKey(doc.NifResponsavel))
                        {
                            NifCobrancaFinal = doc.NifResponsavel;
                        }
                    }
                    if (DcMandatos.ContainsKey(NifCobrancaFinal))
                    {
                        Mandatos mandato = DcMandatos[NifCobrancaFinal];
                        RemBancaria.LinhasRem.Add(new LinhasRemessasBanc(RemBancaria.Id, doc.IDdoc, doc.TipoDocumento, doc.Serie, doc.Numero,
                            doc.Cliente.Nif, mandato.GetMandatoStr(), doc.Cliente.Nome, mandato.IBAN, mandato.BIC, doc.TotalDocumento,
                            mandato.EstadoEnvio, mandato.DataAssinatura, mandato.EstadoEnvio));
                    }
                }
            }

            // Sum of TotalDocumento over the lines that were added; invoices without a mandate do
            // not count toward it.
            RemBancaria.ValorTotal = RemBancaria.LinhasRem.Sum(x => x.TotalDocumento);

            return RemBancaria;
        }

        public RemessaBancaria Save(RemessaBancaria Dados)
        {
            using (var _s = DB.GetSession())
            {
                if (_s.Exists<RemessaBancaria>(Dados.Id))
                {
                    _s.Update<RemessaBancaria>(Dados);
                }
                else
                {
                    _s.Insert<RemessaBancaria>(Dados);
                }
                // Lines created before the header had an Id carry IdRemessa 0. If any line has 0,
                // every line is set to Dados.Id as it stands after the insert or update, and the
                // remittance is updated again so the lines are stored with it.
                if (Dados.LinhasRem != null)
                {
                    bool ExisteLinhaSemIdRemessa = Dados.LinhasRem.Exists(x => x.IdRemessa == 0);
                    if(ExisteLinhaSemIdRemessa)
                    {
                        foreach (LinhasRemessasBanc LinhaRem in Dados.LinhasRem)
                        {
                            LinhaRem.IdRemessa = Dados.Id;
                        }
                        _s.Update<RemessaBancaria>(Dados);
                    }
                }
                
                return Dados;
            }
        }

        /// <summary>
        /// Records the CEPA file that the remittance was exported to. From then on IdFicheiro &gt;
        /// 0, PodeApagar returns false and the export queries return this remittance.
        /// </summary>
        public RemessaBancaria UpdateIdFicheiro(RemessaBancaria Dados, int IdFicheiro)
        {
            Dados.IdFicheiro = IdFicheiro;
            return Save(Dados);
        }

        public List<string> GetListaIdsDocumentos()
        {
            List<RemessaBancaria> lstCobrancas = Get();
            List<string> Lista = new List<string>();
            foreach (RemessaBancaria cobranca in lstCobrancas)
            {
                // Distinct only within each remittance, so a document collected in two remittances
                // appears twice in the result.
                List<string> LstDocs = cobranca.LinhasRem.Select(x => x.IDDocOrig).Distinct().ToList();
                Lista.AddRange(LstDocs);
            }
            return Lista;
        }

        public List<Documento> GetDocsTotalmenteRejeitadosParaNovaCobranca(DateTime DataCobranca)
        {
            List<Documento> Lista = new List<Documento>();

            MandatosCliente MandatosApi = new MandatosCliente(CnnStr);

            // Keyed by mandate string; used below to keep only lines whose mandate is still known
            // and to find the NIF that the new collection goes to.
            Dictionary<string, Mandatos> DcIDStrMandatos = MandatosApi.GetDcIdStrMandato();

            using (var _s = DB.GetSession())
            {
                List<RemessaBancaria> LstCobrancasRecibo = _s.Query<RemessaBancaria>().Where(r => r.IdFicheiro > 0).ToList();
                // Candidates are exported remittances whose header was rejected (code "M002" or
                // the TotalmenteRejeitada flag), marked ReExportar and not yet FoiReExportado.
                List<RemessaBancaria> LstCobrancas = LstCobrancasRecibo.FindAll(x =>
                    (x.RespCodigoMsgCabecalho == "M002" || x.TotalmenteRejeitada) && x.ReExportar && !x.FoiReExportado);

                AgendasDePagamentos AgendaApi = new AgendasDePagamentos(CnnStr);

                Dictionary<string, List<Recibos>> DcIdDocRecibos = AgendaApi.GetDcIdDocsRecibos();                

                foreach (RemessaBancaria cobranca in LstCobrancas)
                {
                    // "0000" is the return code the code treats as accepted, so only lines with
                    // any other code are considered for a new collection.
                    foreach (LinhasRemessasBanc LinhaRem in cobranca.LinhasRem.FindAll(x => x.CodigoReversao != "0000"))
                    {
                        // Documents that already have at least one receipt are skipped, because
                        // they are taken as paid some other way.
                        if (!DcIdDocRecibos.ContainsKey(LinhaRem.IDDocOrig) || DcIdDocRecibos[LinhaRem.IDDocOrig].Count <= 0)
                        {
                            // The line's mandate must be numeric and present among the current
                            // mandates; otherwise no new document is produced for it.
                            if (Utils.IsNumeric(LinhaRem.Mandato)) //Mandato válido
                            {
                                if (DcIDStrMandatos.ContainsKey(LinhaRem.Mandato))
                                {
                                    Documento DocLinhaRem = new Documento();
                                    DocLinhaRem.IDdoc = LinhaRem.IDDocOrig;
                                    DocLinhaRem.TipoDocumento = LinhaRem.TipoDocOrig;
                                    DocLinhaRem.Serie = LinhaRem.SerieOrig;
                                    DocLinhaRem.Numero = LinhaRem.NumeroOrig;
                                    DocLinhaRem.TotalDocumento = LinhaRem.TotalDocumento;

                                    DocLinhaRem.Cliente.Nif = LinhaRem.NIF;
                                    DocLinhaRem.Cliente.Nome = LinhaRem.NomeCliente;

                                    // The rebuilt document is due on the new collection date,
                                    // marked for direct debit ("DD"), and linked back to the
                                    // remittance it was rejected in.
                                    DocLinhaRem.DataVencimento = DataCobranca;
                                    DocLinhaRem.ModoPag = "DD";
                                    DocLinhaRem.IdCobrancaBancaria = cobranca.Id;                                    

                                    DocLinhaRem.NifResponsavel = DcIDStrMandatos[LinhaRem.Mandato].NIF;
                                    // One document line carries the whole original amount, so the
                                    // new document totals exactly what the rejected line did.
                                    DocLinhaRem.LinhasDoc.Add(new LinhasDocumento("", "", DocLinhaRem.TotalDocumento, 0, 0, 1, true, 0));
                                    Lista.Add(DocLinhaRem);
                                }
                            }
                        }
                    }
                }

                return Lista;
            }
        }

        public List<string> GetListaIdsDocsExistentesNasCobrancas()
        {
            List<string> Lista = new List<string>();
            using (var _s = DB.GetSession())
            {
                // Get opens its own session; the session above plays no part in the result. Ids
                // are not deduplicated.
                List<RemessaBancaria> LstCobrancas = Get();
                foreach (RemessaBancaria cobranca in LstCobrancas)
                {
                    foreach (LinhasRemessasBanc LinhaRem in cobranca.LinhasRem)
                    {
                        Lista.Add(LinhaRem.IDDocOrig);
                    }
                }
            }
            return Lista;
        }

        public List<Documento> GetDocumentosParaCobrancas()
        {
            AgendasDePagamentos AgendaApi = new AgendasDePagamentos(CnnStr);
            List<AgendaPagamento> LstAgenda = AgendaApi.Get();

            List<Documento> Lista = new List<Documento>();

            ResponsaveisFinanceiros ResponsaveisApi = new ResponsaveisFinanceiros(CnnStr);

            MandatosCliente ApiMandatos = new MandatosCliente(CnnStr);

            Dictionary<int, Responsavel> DcResponsaveis = ResponsaveisApi.GetDc();
            Dictionary<string, Mandatos> DcNifMandaros = ApiMandatos.GetDcNifsAtivos();

            // Only agendas of students who appear as IdAluno of some financial responsible person
            // give documents; agendas of all other students are skipped.
            var LstIdsAlunosComResponsaveis = DcResponsaveis.Select(x => x.Value.IdAluno).Distinct().ToList();
            Dictionary<int, List<string>> DcIdAgendaListNifsResp = AgendaApi.GetDcIdAgendaNifsResponsaveis(LstAgenda, DcResponsaveis);

            foreach (AgendaPagamento Agenda in LstAgenda)
            {
                if (LstIdsAlunosComResponsaveis.Contains(Agenda.IdAluno))
                {
                    Lista.AddRange(Agenda.GetDocumentosVendaDebitoDireto(true));
                }
            }

            // Any document that already appears on a line of any remittance, exported or not, is
            // dropped so it is never collected twice.
            var LstIds = GetListaIdsDocsExistentesNasCobrancas();
            if (LstIds.Count > 0)
            {
                Lista.RemoveAll(x => LstIds.Contains(x.IDdoc));
            }

            List<string> LstIdsDocRemover = new List<string>();

            foreach (Documento doc in Lista)
            {
                string NifResponsavelOuFaturado = "";
                // No known responsible person on the document: fall back to the first responsible
                // NIF listed for its agenda, and drop the document if that NIF has no active
                // mandate. If the agenda is not in the map, NifResponsavel ends up as an empty
                // string and the document is kept.
                if (!DcResponsaveis.ContainsKey(doc.RefIdResponsavel))
                {
                    if (DcIdAgendaListNifsResp.ContainsKey(doc.RefIdAgenda))
                    {
                        NifResponsavelOuFaturado = DcIdAgendaListNifsResp[doc.RefIdAgenda].FirstOrDefault();
                        if (!DcNifMandaros.ContainsKey(NifResponsavelOuFaturado))
                        {
                            LstIdsDocRemover.Add(doc.IDdoc);
                            continue;
                        }
                    }

                    doc.NifResponsavel = NifResponsavelOuFaturado;
                }
                else
                {
                    // Known responsible person: the document is kept only when that person's NIF
                    // has an active mandate, and then NifResponsavel is set to that NIF.
                    NifResponsavelOuFaturado = DcResponsaveis[doc.RefIdResponsavel].Nif;
                    if (!DcNifMandaros.ContainsKey(NifResponsavelOuFaturado))
                    {
                        LstIdsDocRemover.Add(doc.IDdoc);
                    }
                    else
                    {
                        doc.NifResponsavel = NifResponsavelOuFaturado;
                    }
                }
            }


            // Removal is deferred to this point because the list cannot be changed while the
            // foreach loop above runs over it.
            if (LstIdsDocRemover.Count > 0)
            {
                Lista.RemoveAll(x => LstIdsDocRemover.Contains(x.IDdoc));
            }

            // Sorted by document number so the caller gets the candidates in numbering order.
            Lista = Lista.OrderBy(x => x.Numero).ToList();

            return Lista;
        }

        public List<LinhasRemessasBanc> GetLinhasDocsRejeitadosNaCobrancas(bool VerificaSeTemRecibos)
        {
            List<LinhasRemessasBanc> Lista = new List<LinhasRemessasBanc>();

            using (var _s = DB.GetSession())
            {
                // Highest Id first. Because of this, the line kept for each document further down
                // comes from the remittance with the highest Id.
                List<RemessaBancaria> LstCobrancasRecibo = Get().OrderByDescending(x => x.Id).ToList();
                List<LinhasRemessasBanc> LstLinhasSemResposta = new List<LinhasRemessasBanc>();
                foreach (RemessaBancaria Cobranca in LstCobrancasRecibo.FindAll(x => string.IsNullOrWhiteSpace(x.RespCodigoMsgCabecalho)))
                {
                    LstLinhasSemResposta.AddRange(Cobranca.LinhasRem);
                }
                List<LinhasRemessasBanc> LstTodasLinhas = new List<LinhasRemessasBanc>();
                foreach (RemessaBancaria Cobranca in LstCobrancasRecibo)
                {
                    LstTodasLinhas.AddRange(Cobranca.LinhasRem);
                }
                // A document counts as settled if any remittance accepted it (code "0000"), or if
                // it is on a remittance whose header has no response yet and whose outcome is
                // therefore still open.
                List<LinhasRemessasBanc> LstLinhasAceites = LstTodasLinhas.FindAll(x => x.CodigoReversao == "0000");

                List<string> LstIdsDocsAceites = LstLinhasAceites.Select(x => x.IDDocOrig).Distinct().ToList();

                List<string> LstIdsDocsSemResposta = LstLinhasSemResposta.Select(x => x.IDDocOrig).Distinct().ToList();

                // Both groups are merged into one exclusion list; a document in either group is
                // never reported as rejected.
                LstIdsDocsAceites.AddRange(LstIdsDocsSemResposta);

                List<RemessaBancaria> LstCobrancas = LstCobrancasRecibo.FindAll(x => x.IdFicheiro > 0);

                Dictionary<string, List<Recibos>> DcIdDocRecibos = new Dictionary<string, List<Recibos>>();
                // When receipts are not checked the dictionary stays empty, so the receipt test
                // below lets every line through.
                if (VerificaSeTemRecibos)
                {
                    AgendasDePagamentos AgendaApi = new AgendasDePagamentos(CnnStr);
                    DcIdDocRecibos = AgendaApi.GetDcIdDocsRecibos();
                }                

                foreach (RemessaBancaria cobranca in LstCobrancas)
                {
                    foreach (LinhasRemessasBanc LinhaRem in cobranca.LinhasRem.FindAll(x => x.CodigoReversao != "0000"))
                    {
                        // A line qualifies only when it has a document id and a non-blank return
                        // code, and its document is in neither excluded group.
                        if (!LstIdsDocsAceites.Contains(LinhaRem.IDDocOrig) && !string.IsNullOrEmpty(LinhaRem.IDDocOrig) && !string.IsNullOrWhiteSpace(LinhaRem.CodigoReversao))
                        {
                           if (!DcIdDocRecibos.ContainsKey(LinhaRem.IDDocOrig) || DcIdDocRecibos[LinhaRem.IDDocOrig].Count <= 0)
                           {
                               // Example: document D rejected in remittances 7 and 4 gives only
                               // the line from 7, since 7 is visited first.
                               LinhasRemessasBanc LinhaNaLista = Lista.Find(x => x.IDDocOrig == LinhaRem.IDDocOrig);
                               if (LinhaNaLista == null)
                               {
                                   Lista.Add(LinhaRem);
                               }                               
                           }
                        }
                    }
                }
                
                return Lista;
            }
        }

        public Dictionary<string, EstadoCobranca> GetInformacaoMandatosUltimaCobranca()
        {
            Dictionary<string, EstadoCobranca> DcInfo = new Dictionary<string, EstadoCobranca>();
            // Visiting the highest Id first means the first line seen for a mandate is its most
            // recent one. Example: mandate M on lines in remittances 3 and 8 gets the state and
            // date from 8.
            List<RemessaBancaria> LstCobrancas = Get().OrderByDescending(x => x.Id).ToList();
            foreach (RemessaBancaria cobranca in LstCobrancas)
            {
                foreach (LinhasRemessasBanc LinhaRem in cobranca.LinhasRem)
                {
                    // Later (lower-Id) lines for a mandate that is already recorded are ignored.
                    if (!DcInfo.ContainsKey(LinhaRem.Mandato))
                    {
                       DcInfo.Add(LinhaRem.Mandato, new EstadoCobranca(LinhaRem.Mandato, cobranca.DataCobranca, LinhaRem.EstadoCobranca, LinhaRem.CodigoReversao, LinhaRem.DescricaoReversao));
                    }
                }
            }
            return DcInfo;
        }


        public Dictionary<string, DateTime> GetDcMandatos_DataCobrancasInicias()
        {
            Dictionary<string, DateTime> Dc = new Dictionary<string, DateTime>();

            // Only lines with EstadoCobranca "FRST" count. For each mandate, the date kept comes
            // from the remittance with the highest Id that has a FRST line for it.
            List<RemessaBancaria> LstCobrancas = Get().FindAll(x => x.LinhasRem.Any(y => y.EstadoCobranca == "FRST")).OrderByDescending(x => x.Id).ToList();
            foreach (RemessaBancaria cobranca in LstCobrancas)
            {
                foreach (LinhasRemessasBanc LinhaRem in cobranca.LinhasRem)
                {
                    if (LinhaRem.EstadoCobranca == "FRST" && !Dc.ContainsKey(LinhaRem.Mandato))
                    {
                        Dc.Add(LinhaRem.Mandato, cobranca.DataCobranca);
                    }
                }
            }

            return Dc;
        }


        public EstadoCobranca GetInformacaoMandatoUltimaCobranca(string Mandato)
        {
            EstadoCobranca UltimoEstado = null;
            // Same highest-Id-first rule as GetInformacaoMandatosUltimaCobranca, but for a single
            // mandate; both loops stop at its first matching line.
            List<RemessaBancaria> LstCobrancas = Get().FindAll(x => x.LinhasRem.Any(y => y.Mandato == Mandato)).OrderByDescending(x => x.Id).ToList();
            foreach (RemessaBancaria cobranca in LstCobrancas)
            {
                foreach (LinhasRemessasBanc LinhaRem in cobranca.LinhasRem)
                {
                    if (LinhaRem.Mandato == Mandato)
                    {
                        UltimoEstado = new EstadoCobranca(LinhaRem.Mandato, cobranca.DataCobranca, LinhaRem.EstadoCobranca, LinhaRem.CodigoReversao, LinhaRem.DescricaoReversao);
                        break;
                    }
                }
                if (UltimoEstado != null)
                {
                    break;
                }
            }
            // Null when the mandate does not appear on any remittance line.
            return UltimoEstado;
        }
    }
}
