/*
 * Manages students' payment agendas stored as SisoDb documents, where an agenda belongs to one
 * student and school year and holds charge lines, credit notes, pending documents and the receipts
 * attached to them. Payment plans are expanded into agenda lines, and each charge is split among
 * the student's financial guardians by percentage share. Plan application runs under a static
 * lock, so within the process one application runs at a time. Invoices, credit notes, pro-formas
 * and invoice-receipts are issued through the billing web service, and the returned ids, numbers,
 * totals and receipts are written back onto the agenda before it is saved again. Changes made in
 * memory are persisted through Save, which will not store a second agenda for a student and year
 * that already has one. A batch path finds issued zero-VAT invoices whose agenda lines carry VAT,
 * credits each of them and reissues it from the same lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.DAL;
using Faturacao.Helpers;
using Faturacao.Services;
using SisoDb;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.ExternalServices.Domain;
using Faturacao.Logs;

namespace Faturacao.API.V1
{
    /// <summary>
    /// Every session here is opened through DB, which this class gets from its base API class,
    /// built from the same connection identifier.
    /// </summary>
    public class AgendasDePagamentos : API
    {
        #region ctor
        /// <summary>
        /// The same connection identifier is handed to every helper service created here
        /// (guardians, plans, service access, articles, conta-corrente), so they all read the same
        /// store as this class.
        /// </summary>
        private string CnnStr;

        public AgendasDePagamentos(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }
        #endregion

        /// <summary>
        /// Static, so it is shared by every instance in the process. Both AplicarPlano and
        /// RegenerarAgendasComPlano lock it. RegenerarAgendasComPlano calls the public AplicarPlano
        /// while already holding it, which works because a C# lock can be re-entered by the thread
        /// that holds it.
        /// </summary>
        static object Semaforo = new object();

        #region Métodos Públicos

        /// <summary>
        /// Callers such as VerificaSeHaAlteracoesPorOutroUtilizador and VerificaReciboExisteAgenda
        /// treat a null result as an agenda that is not stored.
        /// </summary>
        public AgendaPagamento Get(Int32 idAgenda)
        {
            using (var session = DB.GetSession())
            {
                return session.GetById<AgendaPagamento>(idAgenda);
            }
        }

        public List<AgendaPagamento> Get()
        {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().ToList();
            }
        }

        /// <summary>
        /// Save returns the stored agenda's id instead of writing a second one for the same student
        /// and year. FirstOrDefault therefore normally finds that single agenda, and it gives null
        /// when the student has none for that year.
        /// </summary>
        public AgendaPagamento Get(Int32 idAluno, Int32 anoLetivo)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().Where(r => r.IdAluno == idAluno && r.AnoLetivo == anoLetivo).FirstOrDefault();
            }
        }

        /// <summary>
        /// The agenda that holds the document id on a line, a credit note or a pending document,
        /// or null.
        /// </summary>
        public AgendaPagamento GetAgendaDoDocumento(string IdDoc)
        {
            // Every agenda is loaded into memory before filtering, so the cost grows with the
            // whole collection. The id is matched against each line's own IDdoc, each line's
            // generated document, the credit notes and the pending documents. When several agendas
            // match, the first one in query order is returned.
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().ToList().FirstOrDefault(r =>
                    (r.LinhasAgenda != null && r.LinhasAgenda.Any(x => x.IDdoc == IdDoc || x.DocGerado.IDdoc == IdDoc))
                    || (r.LstNotasCredito != null && r.LstNotasCredito.Any(x => x.IdDoc == IdDoc))
                    || (r.LstPendentes != null && r.LstPendentes.Any(x => x.IdDoc == IdDoc)));
            }
        }

        /// <summary>
        /// An empty id list yields an empty result. Ids with no stored agenda are simply absent
        /// from the result.
        /// </summary>
        public List<AgendaPagamento> GetAgendasLstIds(List<int> IdsAgendas)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().Where(r => IdsAgendas.Contains(r.Id)).ToList();
            }
        }

        public List<AgendaPagamento> GetSemNIF()
        {
            List<AgendaPagamento> lstAgendas;
            using (var session = DB.GetSession())
            {
                // Only a null or empty NIF matches. A NIF of whitespace or "0" is not returned
                // here, although TrataNIFAluno treats both as missing.
                lstAgendas = session.Query<AgendaPagamento>().Where(r => r.NIF == null || r.NIF == "").ToList();
            }

            return lstAgendas;
        }

        public List<AgendaPagamento> GetAgendasAnoLetivo(Int32 anoLetivo)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().Where(r => r.AnoLetivo == anoLetivo).ToList();
            }
        }

        public AgendaPagamento GetAgendaAnoLetivoNifAluno(Int32 anoLetivo, String Nif)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>()
                    .Where(r => r.AnoLetivo == anoLetivo && r.NIF == Nif).FirstOrDefault();
            }
        }

        public List<Int32> GetIdsAlunosComAgenda()
        {
            using (var session = DB.GetSession())
            {
                // Each student appears once, even with agendas in several school years, because
                // Distinct runs in memory after all agendas are loaded.
                return session.Query<AgendaPagamento>().ToList().Select(y => y.IdAluno).Distinct().ToList();
            }
        }

        public bool TemFaturasPorRegularizar(Int32 IdAluno, Int32 AnoLetivo)
        {
            // The lookup by student and year opens its own session through Get.
            var Agenda = Get(IdAluno, AnoLetivo); 
            if (Agenda == null) return false;
            // True as soon as any line reports that it is not fully paid. With no agenda for the
            // pair, the answer is false.
            return (Agenda.LinhasAgenda.Find(x => x.EstaTotalmentePago() == false) != null); 
        }

        public List<LinhaAgenda> GetLinhasAgendaPorRegularizar(Int32 IdAluno, Int32 AnoLetivo)
        {
            var Agenda = Get(IdAluno, AnoLetivo);
            // A new empty list is returned when there is no agenda, so callers can iterate without
            // a null check.
            if (Agenda == null) return new List<LinhaAgenda>();
            return Agenda.LinhasAgenda.FindAll(x => x.EstaTotalmentePago() == false);
        }

        public bool PlanoAgendaRegularizado(Int32 IdAluno, Int32 AnoLetivo, Int32 IdPlano)
        {
            var Agenda = Get(IdAluno, AnoLetivo);
            if (Agenda == null) return false;
            // Going by the code, the result is true when at least one line of this plan is not
            // fully paid. It is false when the agenda is missing or every line of the plan is
            // paid.
            return (Agenda.LinhasAgenda.Find(x => x.IdPlano == IdPlano && x.EstaTotalmentePago() == false) != null); 
        }


        /// <summary>
        /// Makes every line point back to its agenda. Nothing is done unless the agenda is already
        /// stored and has a line list. If any line's IdAgenda differs, all lines are stamped and a
        /// single Update is issued. For example, agenda 12 with lines holding 0 and 12 gets both
        /// set to 12. The id is returned whether or not anything changed.
        /// </summary>
        public int ReparaLinhasAgendaSemIdAgenda(AgendaPagamento agenda)
        {
            using (var session = DB.GetSession())
            {
                if (session.Exists<AgendaPagamento>(agenda.Id) && agenda.LinhasAgenda!=null)
                {
                 
                    if (agenda.LinhasAgenda.Exists(x => (x.IdAgenda != agenda.Id)))
                    {
                        foreach (LinhaAgenda li in agenda.LinhasAgenda)
                        {
                            li.IdAgenda = agenda.Id; 
                        }
                        session.Update(agenda);
                    }
                }

                return agenda.Id;
            }
        }

        public void ReparaLinhasAgendaSemIdAgenda(List<AgendaPagamento> LstAgenda)
        {
            // Each agenda is repaired separately, each in its own session. A failure part way
            // leaves the earlier agendas already updated.
            foreach(AgendaPagamento a in LstAgenda)
            {
                ReparaLinhasAgendaSemIdAgenda(a); 
            }
        }

        /// <summary>
        /// Persists an agenda and returns the id under which its student and year are stored. For
        /// example, if agenda 7 is already stored for the pair, an incoming agenda with Id 0, or
        /// with Id 9, is not written, and 7 is returned. Callers must use the returned id rather
        /// than assume their object was saved.
        /// </summary>
        public int Save(AgendaPagamento agenda)
        {
            using (var session = DB.GetSession())
            {
                // The duplicate lookup runs through Get in a session of its own, before anything
                // is written.
                AgendaPagamento ag = this.Get(agenda.IdAluno, agenda.AnoLetivo);
                // With an incoming Id of 0, a stored agenda for the same pair wins and nothing is
                // inserted.
                if (ag != null && ag.Id > 0 && agenda.Id == 0)
                    return ag.Id; 

                if (ag != null && ag.Id > 0 && ag.Id!=agenda.Id)
                    return ag.Id;

                // Exists decides between Update and Insert by id. A new agenda has Id 0 and goes
                // to Insert.
                if (session.Exists<AgendaPagamento>(agenda.Id))
                {
                    session.Update(agenda);
                } else
                {
                    session.Insert(agenda);
                }

                // Lines built for a new agenda carry IdAgenda 0, because they were created while
                // the agenda's Id was still 0. After the Insert, agenda.Id holds the stored id.
                // The lines are then stamped with it and a second Update stores them, so each line
                // of agenda 15 ends with IdAgenda 15.
                if (agenda.LinhasAgenda != null)
                {
                    if (agenda.LinhasAgenda.Exists(x => (x.IdAgenda != agenda.Id)))
                    {
                        foreach (LinhaAgenda li in agenda.LinhasAgenda)
                        {
                            li.IdAgenda = agenda.Id;
                        }
                        session.Update(agenda);
                    }
                }

                return agenda.Id;
            }
        }

        /// <summary>
        /// Unlike Save, this method has no check for another agenda of the same student and year.
        /// The line ids are rewritten only when some line still has IdAgenda 0, and then every line
        /// is rewritten. The concurrency token it returns is what
        /// VerificaSeHaAlteracoesPorOutroUtilizador later compares.
        /// </summary>
        public Guid SaveGetGuid(AgendaPagamento agenda)
        {
            using (var session = DB.GetSession())
            {


                if (session.Exists<AgendaPagamento>(agenda.Id))
                {
                    session.Update(agenda);
                }
                else
                {
                    session.Insert(agenda);
                }

                if (agenda.LinhasAgenda != null)
                {
                    if (agenda.LinhasAgenda.Exists(x => x.IdAgenda == 0))
                    {
                        foreach (LinhaAgenda li in agenda.LinhasAgenda)
                        {
                            li.IdAgenda = agenda.Id;
                        }
                        session.Update(agenda);
                    }
                }

                // The token is read after the last write, so it reflects the final stored state.
                return agenda.ConcurrencyToken;
            }
        }

        /// <summary>
        /// Compares the caller's copy with the stored copy through their concurrency tokens. The
        /// result is true only when both exist and the tokens differ. A null argument gives false,
        /// and so does an agenda no longer stored, as the existing note says.
        /// </summary>
        public bool VerificaSeHaAlteracoesPorOutroUtilizador(AgendaPagamento Agenda)
        {
            if (Agenda == null)
                return false;

            AgendaPagamento Ag = Get(Agenda.Id);
            if (Ag == null) //A agenda foi removida por outro utilizador
                return false;

            return (Agenda.ConcurrencyToken != Ag.ConcurrencyToken); 
        }

        public List<AgendaPagamento> GetAgendasComPlano(Int32 IdPlano)
        {
            // Loads every agenda and tests the lines in memory.
            var Agendas = Get();
            var resultado = new List<AgendaPagamento>();

            foreach (AgendaPagamento Ag in Agendas)
            {
                if (Ag.LinhasAgenda.Exists(x => x.IdPlano == IdPlano))
                    resultado.Add(Ag); 
            }

            return resultado; 
        }

        public bool PlanoNaAgenda(AgendaPagamento Ag, int IdPlano)
        {
            // True when at least one line of the agenda belongs to the plan, billed or not.
            return Ag.LinhasAgenda.Exists(x => x.IdPlano == IdPlano); 
        }

        public bool PlanoNaAgendaComFatura(AgendaPagamento Ag, int IdPlano)
        {
            // True when the plan has no unbilled line in this agenda, and therefore also true when
            // the plan has no lines here at all. EstePlanoTemFaturasNestaAgenda uses the same
            // predicate.
            return !Ag.LinhasAgenda.Exists(x => x.IdPlano == IdPlano && String.IsNullOrEmpty(x.Fatura));  
        }

        public bool PlanoNaAgendaSoComFatura(AgendaPagamento Ag, int IdPlano)
        {
            // True only when the plan has lines here and every one of them is both billed and
            // flagged PlanoRemovido. For example, three lines with two billed and removed give 3
            // != 2, so the result is false. A plan with no lines also gives false.
            var LinhasDoPlano = Ag.LinhasAgenda.Where(x => x.IdPlano == IdPlano);
            var NumItems = LinhasDoPlano.Count();
            if (NumItems == 0)
            {
                return false;
            }
            else
            {
                var NumItemsFaturadosRemovidos = LinhasDoPlano.Where(x => !String.IsNullOrEmpty(x.Fatura) && x.PlanoRemovido == true).Count(); 
                return NumItems == NumItemsFaturadosRemovidos;
            }  
        }

        public bool EstePlanoTemFaturasNestaAgenda(AgendaPagamento Ag, int IdPlano)
        {
            return !Ag.LinhasAgenda.Exists(x => x.IdPlano == IdPlano  && String.IsNullOrEmpty(x.Fatura));
        }

        public bool TodasAsLinhasDestePlanoTemFaturasNestaAgenda(AgendaPagamento Ag, int IdPlano)
        {
            // All runs over the whole line list. The result is therefore true only when every line
            // in the agenda is of this plan and billed, and an empty list also gives true.
            return Ag.LinhasAgenda.All(x => x.IdPlano == IdPlano && !String.IsNullOrEmpty(x.Fatura));
        }

        /// <summary>
        /// Re-applies one plan to every agenda that already contains it, with removal and force
        /// off, so billed lines keep their PlanoRemovido flag. DataInicial decides which plan lines
        /// are still applicable. A single log entry is written per call, naming each affected
        /// student once.
        /// </summary>
        public void RegenerarAgendasComPlano(Int32 IdPlano, DateTime DataInicial, String IDUtilizador, String FromMenu)
        {
            lock (Semaforo)
            {
                List<AgendaPagamento> Agendas = GetAgendasComPlano(IdPlano);
                List<Int32> IdAlunos = new List<int>();
                foreach (AgendaPagamento Ag in Agendas)
                {
                    // Each agenda exists at this point. The NIF passed along is only used when
                    // AplicarPlano has to create an agenda.
                    this.AplicarPlano(IdPlano, Ag.IdAluno, Ag.AnoLetivo, DataInicial, Ag.NIF, false, false);
                    IdAlunos.Add(Ag.IdAluno); 
                }

                if (IdAlunos.Count > 0)
                {
                    // A student holding the plan in several school years would otherwise appear
                    // once per agenda in the log.
                    IdAlunos = IdAlunos.Distinct().ToList();
                    LogsService LogService = new LogsService();
                    LogService.GravaLogAplicarPlano(IdPlano, IDUtilizador, FromMenu, IdAlunos);
                }
            }
        }


        public List<AgendaPagamento> GetAgendasAluno(Int32 IdAluno) {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().Where(x => x.IdAluno == IdAluno).ToList();
            }
        }

        public List<AgendaPagamento> GetAgendasAluno(Int32 IdAluno, Int32 AnoLetivo)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<AgendaPagamento>().Where(x => x.IdAluno == IdAluno && x.AnoLetivo == AnoLetivo).ToList();
            }
        }

        public void Delete(int IdAgenda)
        {
            using (var session = DB.GetSession())
            {
                // Removes the agenda and everything stored inside it, including the lines, credit
                // notes, pending documents and receipts.
                session.DeleteById<AgendaPagamento>(IdAgenda);
            }
        }

        public void Delete(Int32 IdAluno, int AnoLetivo)
        {
            using (var session = DB.GetSession())
            {
                // Removes every agenda matching the student and year, however many there are.
                session.DeleteByQuery<AgendaPagamento>(x => x.IdAluno == IdAluno && x.AnoLetivo == AnoLetivo);
            }
        }

        public void DeletePlanosAgenda(AgendaPagamento Agenda)
        {
            // Billed lines are dropped too. Save's duplicate check still applies to the write.
            Agenda.LinhasAgenda.Clear();
            this.Save(Agenda);
        }

        public bool DeletePlanoAgenda(AgendaPagamento Agenda, int IdPlano)
        {
            // Billed lines of the plan are removed as well, unlike in
            // DeletePlanoAgendaManterFaturas. When nothing matched, nothing is saved and false is
            // returned.
            if (Agenda.LinhasAgenda.RemoveAll(x => x.IdPlano == IdPlano) > 0)
            {
                this.Save(Agenda); 
                return true; 
            }
            else
                return false;

            
        }

        /// <summary>
        /// Keeps the billed lines of the plan but flags them PlanoRemovido, and drops the unbilled
        /// ones. A null Fatura passes the != "" test, so such a line is kept and flagged rather
        /// than removed. The agenda is saved only when something was flagged or removed.
        /// </summary>
        public bool DeletePlanoAgendaManterFaturas(AgendaPagamento Agenda, int IdPlano)
        {
            bool RemovidosPlanos = Agenda.LinhasAgenda.Where(x => x.IdPlano == IdPlano && x.Fatura != "").Any();

            var LinhasComFaturaRemovidas = Agenda.LinhasAgenda.Where(x => x.IdPlano == IdPlano && x.Fatura != "");
            foreach (LinhaAgenda Li in LinhasComFaturaRemovidas)
                Li.PlanoRemovido = true;

            var RemovidosLinhas= Agenda.LinhasAgenda.RemoveAll(x => x.IdPlano == IdPlano && x.Fatura == "");
            if (RemovidosPlanos || RemovidosLinhas > 0)
            {
                this.Save(Agenda);
                return true;
            }
            else
                return false; 
        }

        public void DeleteLinhaAgenda(AgendaPagamento Agenda, LinhaAgenda Linha)
        {
            // A billed line is left in place and nothing is saved.
            if (!String.IsNullOrEmpty(Linha.Fatura))
                return;

            // List.Remove takes out the first element equal to Linha, so the instance passed must
            // match one held in this agenda's list.
            Agenda.LinhasAgenda.Remove(Linha);

            this.Save(Agenda); 
        }

        public void DeleteAll()
        {
            using (var session = DB.GetSession())
            {
                session.Clear<AgendaPagamento>();
            }
        }

        /// <summary>
        /// Outcome of a validation: OK false comes with the reason in Msg, OK true with a success
        /// message.
        /// </summary>
        public class Resp
        {
            public bool OK { get; set; }
            public string Msg { get; set; }
            public Resp()
            {
            }
        }

        /// <summary>
        /// Any existing line with the same expected billing date, product and plan blocks creation,
        /// billed or not. AplicarLinhaAgenda is looser and only rejects a duplicate that is still
        /// unbilled.
        /// </summary>
        public Resp VerificaSePodeCriarLinhaAgenda(AgendaPagamento Agenda, LinhaAgenda Li)
        {
            Resp Resp = new Resp(); 
            if (Agenda == null) {
                Resp.OK = false;
                Resp.Msg = "A agenda não existe";
                return Resp;
            }

            LinhaAgenda LinhaOriginal = Agenda.LinhasAgenda.Find(x => x.DataFaturacaoEsperada == Li.DataFaturacaoEsperada && x.IdProduto == Li.IdProduto && x.IdPlano == Li.IdPlano);
            if (LinhaOriginal != null)
            {
                Resp.OK = false;
                Resp.Msg = "Já Existe uma Linha com o mesmo produto e Data";
                return Resp;
            }        

            Resp.OK = true;
            Resp.Msg = "Sucesso";
            return Resp; 
        }

        /// <summary>
        /// Adds one hand-made charge to the agenda, split among the student's guardians, and saves
        /// it. It returns false for a null agenda or line, or for a line already tied to an invoice
        /// or guid. It throws when an unbilled line with the same date, product and plan already
        /// exists.
        /// </summary>
        public bool AplicarLinhaAgenda(AgendaPagamento Agenda, LinhaAgenda Li)
        {
            if (Agenda == null)
                return false;


            if (Li == null)
                return false;

            // The values must be exactly "", so a null Fatura or LinhaGuid also leads to false.
            if (Li.Fatura != "") return false;
            if (Li.LinhaGuid != "") return false;

            // Only unbilled duplicates block the new charge, so a charge can be added again next
            // to a billed line with the same key.
            LinhaAgenda LinhaOriginal = Agenda.LinhasAgenda.Find(x => x.DataFaturacaoEsperada == Li.DataFaturacaoEsperada && x.IdProduto == Li.IdProduto && x.IdPlano == Li.IdPlano && String.IsNullOrEmpty(x.Fatura));
            if (LinhaOriginal != null)
                throw new Exception("Já Existe uma Linha com o mesmo produto e Data"); 

            Int32 IdAluno = Agenda.IdAluno; 
            ResponsaveisFinanceiros resps = new ResponsaveisFinanceiros(this.CnnStr);
            List<Responsavel> LstRespAluno = resps.GetResponsaveisAluno(IdAluno);

            // The fields are checked again on the clone before any split is computed from it.
            LinhaAgenda tmp = Li.Clone(false);
            if (tmp.Fatura != "") return false;
            if (tmp.LinhaGuid != "") return false;

            // Kept aside because the first share overwrites tmp.Valor, and every later share must
            // be computed from the undivided amount.
            double ValorTmp = tmp.Valor; 

            bool AtribuiuOriginal = true; 

            // With no guardian holding a share above zero, the charge stays whole with no guardian.
            if (LstRespAluno.Any(x => x.ContribuicaoPerc > 0))
            {
                
                foreach (Responsavel Resp in LstRespAluno)
                {
                    Int32 IdResponsavel = Resp.Id;
                    if (Resp.ContribuicaoPerc > 0)
                    {
                        // When a discount applies, PrSD is the share's price before discount. For
                        // example, a share of 60 at Desconto 10 gives 60 / 0.9 = 66.67.
                        double ValorTmpCont = tmp.Valor * (Resp.ContribuicaoPerc / 100);

                        if (tmp.Desconto > 0)
                        {
                            tmp.PrSD = ValorTmpCont / (1 - tmp.Desconto / 100);
                        }

                        // The first guardian with a positive share also becomes the clone's
                        // guardian, and the clone's value becomes that share.
                        if (AtribuiuOriginal)
                        {
                            tmp.IdResponsavel = Resp.Id;
                            tmp.Valor = ValorTmpCont;
                            AtribuiuOriginal = false;
                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", tmp.IdPlano, tmp.IdProduto, tmp.NomeProd, tmp.Iva, tmp.Valor, tmp.DataFaturacaoEsperada, tmp.DataAplicavel, IdResponsavel, tmp.Descricao, tmp.Desconto, Agenda.Id, tmp.PrSD, tmp.Referencia, tmp.NC, tmp.ValorNC, tmp.DataPrevNC, tmp.ND, tmp.ValorND, tmp.DataPrevND, tmp.TxDescontoNC));
                        }
                        else
                        {
                            // Recomputed from the saved full amount. A 40% share of 100 gives 40
                            // here, whereas taking it from the already reduced tmp.Valor of 60
                            // would give 24.
                            ValorTmpCont = ValorTmp * (Resp.ContribuicaoPerc / 100);
                            if (tmp.Desconto > 0)
                            {
                                tmp.PrSD = ValorTmpCont / (1 - tmp.Desconto / 100);
                            }
                            
                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", tmp.IdPlano, tmp.IdProduto, tmp.NomeProd, tmp.Iva, ValorTmpCont, tmp.DataFaturacaoEsperada, tmp.DataAplicavel, IdResponsavel, tmp.Descricao, tmp.Desconto, Agenda.Id, tmp.PrSD, tmp.Referencia, tmp.NC, tmp.ValorNC, tmp.DataPrevNC, tmp.ND, tmp.ValorND, tmp.DataPrevND, tmp.TxDescontoNC));
                        }

                    }

                }                
            }
            else
            {
                // The whole charge goes on one line with guardian 0.
                Agenda.LinhasAgenda.Add(new LinhaAgenda("", tmp.IdPlano, tmp.IdProduto, tmp.NomeProd, tmp.Iva, tmp.Valor, tmp.DataFaturacaoEsperada, tmp.DataAplicavel, 0, tmp.Descricao, tmp.Desconto, Agenda.Id, tmp.PrSD, tmp.Referencia, tmp.NC, tmp.ValorNC, tmp.DataPrevNC, tmp.ND, tmp.ValorND, tmp.DataPrevND, tmp.TxDescontoNC));
            }
            // The agenda is saved through Save, so its duplicate check and line stamping apply.
            this.Save(Agenda);
            return true;
        }

        /// <summary>
        /// Replaces a charge by removing its unbilled lines and re-splitting it among the current
        /// guardians. The agenda is returned unchanged and unsaved when it or the line is null,
        /// when the line carries an invoice or guid, or when no unbilled line matches.
        /// </summary>
        public AgendaPagamento AlterarLinhaAgenda(AgendaPagamento Agenda, LinhaAgenda Li)
        {
            if (Agenda == null)
                return Agenda;


            if (Li == null)
                return Agenda;

            if (Li.Fatura != "") return Agenda;
            if (Li.LinhaGuid != "") return Agenda;

            // Every unbilled split of the charge goes, whichever guardian it belongs to, while
            // billed splits stay. When nothing matched, the method returns before adding anything.
            var Removidos = Agenda.LinhasAgenda.RemoveAll(x => x.DataFaturacaoEsperada == Li.DataFaturacaoEsperada && x.IdProduto == Li.IdProduto && x.IdPlano == Li.IdPlano && String.IsNullOrEmpty(x.Fatura));
            if (Removidos == 0)
                return Agenda;

            Int32 IdAluno = Agenda.IdAluno;
            ResponsaveisFinanceiros resps = new ResponsaveisFinanceiros(this.CnnStr);
            // Guardians are loaded fresh, so the new split follows the current shares.
            List<Responsavel> LstRespAluno = resps.GetResponsaveisAluno(IdAluno);

            LinhaAgenda tmp = Li.Clone(false);
            if (tmp.Fatura != "") return Agenda;
            if (tmp.LinhaGuid != "") return Agenda;

            // Holds the undivided amount for the second and later shares, as in
            // AplicarLinhaAgenda.
            double ValorTmp = tmp.Valor;

            bool AtribuiuOriginal = true;

            if (LstRespAluno.Any(x => x.ContribuicaoPerc > 0))
            {

                foreach (Responsavel Resp in LstRespAluno)
                {
                    Int32 IdResponsavel = Resp.Id;
                    if (Resp.ContribuicaoPerc > 0)
                    {
                        // Same split as in AplicarLinhaAgenda. The first positive share also
                        // rewrites the clone, and PrSD is the share divided by (1 - Desconto/100).
                        double ValorTmpCont = tmp.Valor * (Resp.ContribuicaoPerc / 100);
                        if (tmp.Desconto > 0)
                        {
                            tmp.PrSD = ValorTmpCont / (1 - tmp.Desconto / 100);
                        }

                        if (AtribuiuOriginal)
                        {
                            tmp.IdResponsavel = Resp.Id;
                            tmp.Valor = ValorTmpCont;
                            AtribuiuOriginal = false;
                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", tmp.IdPlano, tmp.IdProduto, tmp.NomeProd, tmp.Iva, tmp.Valor, tmp.DataFaturacaoEsperada, tmp.DataAplicavel, IdResponsavel, tmp.Descricao, tmp.Desconto, Agenda.Id, tmp.PrSD, tmp.Referencia, tmp.NC, tmp.ValorNC, tmp.DataPrevNC, tmp.ND, tmp.ValorND, tmp.DataPrevND, tmp.TxDescontoNC));
                        }
                        else
                        {
                            // Later shares are computed from ValorTmp, not from the clone's
                            // reduced value.
                            ValorTmpCont = ValorTmp * (Resp.ContribuicaoPerc / 100);
                            if (tmp.Desconto > 0)
                            {
                                tmp.PrSD = ValorTmpCont / (1 - tmp.Desconto / 100);
                            }
                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", tmp.IdPlano, tmp.IdProduto, tmp.NomeProd, tmp.Iva, ValorTmpCont, tmp.DataFaturacaoEsperada, tmp.DataAplicavel, IdResponsavel, tmp.Descricao, tmp.Desconto, Agenda.Id, tmp.PrSD, tmp.Referencia, tmp.NC, tmp.ValorNC, tmp.DataPrevNC, tmp.ND, tmp.ValorND, tmp.DataPrevND, tmp.TxDescontoNC));
                        }

                    }

                }
            }
            else
            {
                // With no positive share the charge stays whole, with guardian 0.
                Agenda.LinhasAgenda.Add(new LinhaAgenda("", tmp.IdPlano, tmp.IdProduto, tmp.NomeProd, tmp.Iva, tmp.Valor, tmp.DataFaturacaoEsperada, tmp.DataAplicavel, 0, tmp.Descricao, tmp.Desconto, Agenda.Id, tmp.PrSD, tmp.Referencia, tmp.NC, tmp.ValorNC, tmp.DataPrevNC, tmp.ND, tmp.ValorND, tmp.DataPrevND, tmp.TxDescontoNC));
            }
            // Saved once, after all new splits are in place.
            this.Save(Agenda);
            return Agenda;
        }

        /// <summary>
        /// Builds warnings shown before a plan is applied and changes nothing. An empty list means
        /// there is nothing to warn about. A missing plan returns its message at once.
        /// </summary>
        public List<string> PreValidarAplicarPlano(PlanoPagamento Plano, AgendaPagamento Agenda, DateTime DataInicial)
        {
            List<string> Msgs = new List<string>(); 
            if (Plano == null)
            {
                Msgs.Add("O Plano não existe e não pode ser aplicado"); 
                return Msgs; 
            }

            // The time of day is dropped from DataInicial. A plan line valid until the day before
            // is reported, while one valid until that day itself is still applied. AplicarPlano
            // uses the same cut-off.
            var LinhasProdutosComdataExpirada = Plano.LinhasPlano.FindAll(x => x.AplicavelAte < new DateTime(DataInicial.Year, DataInicial.Month, DataInicial.Day));
            if ( LinhasProdutosComdataExpirada.Count > 0)
            {
                foreach (var x in LinhasProdutosComdataExpirada)
                {
                    var Msg = "Plano - " + Plano.Nome + ": O Produto " + x.NomeProduto + " - " + x.Descricao + " não será aplicado porque a data de aplicabilidade expirou em " + x.AplicavelAte.ToString("dd-MM-yyyy");

                    // The same text can arise from repeated product lines, so each message is
                    // added once.
                    if (!Msgs.Contains(Msg))
                        Msgs.Add(Msg);
                }
            }

            if (Plano.LinhasPlano.Count == 0)
                Msgs.Add("O Plano " + Plano.Nome + " não tem Produtos e não será aplicado."); 

            if (Agenda != null)
            {
                // Billed lines of this plan are reported because AplicarPlano neither removes them
                // nor applies them again.
                var LinhasProdutosComFatura = Agenda.LinhasAgenda.FindAll(x => x.Fatura != "" && x.IdPlano == Plano.Id);
                foreach (var x in LinhasProdutosComFatura)
                {
                    var Msg = "Plano - " + Plano.Nome + ": O Produto " + x.NomeProd + " - " + x.Descricao + ", Data " + x.DataFaturacaoEsperada.ToString("dd-MM-yyyy") + " não será removido/aplicado porque já foi faturado";

                    if (!Msgs.Contains(Msg))
                        Msgs.Add(Msg);
                }
                
            }
            return Msgs; 
        }

        /// <summary>
        /// Lists the billed lines of the plan that a removal will keep. The null-plan message is
        /// the same text used by PreValidarAplicarPlano.
        /// </summary>
        public List<string> PreValidarRemovarPlano(PlanoPagamento Plano, AgendaPagamento Agenda)
        {
            List<string> Msgs = new List<string>();
            if (Plano == null)
            {
                Msgs.Add("O Plano não existe e não pode ser aplicado");
                return Msgs;
            }

            if (Agenda != null)
            {
                var LinhasProdutosComFatura = Agenda.LinhasAgenda.FindAll(x => x.Fatura != "" && x.IdPlano == Plano.Id);
                foreach (var x in LinhasProdutosComFatura)
                {
                    var Msg = "Plano - " + Plano.Nome + ": O Produto " + x.NomeProd + " - " + x.Descricao + ", Data " + x.DataFaturacaoEsperada.ToString("dd-MM-yyyy") + " não será removido/aplicado porque já foi faturado";

                    if (!Msgs.Contains(Msg))
                        Msgs.Add(Msg);
                }

            }
            return Msgs;
        }

        /// <summary>
        /// Works on an already loaded plan, agenda and guardian list, and saves the result. With no
        /// stored agenda it builds a new one from the plan. Otherwise it replaces the plan's
        /// unbilled lines, keeps the billed ones, and adds the plan lines not yet present, split by
        /// guardian share. It returns null only when the plan is null.
        /// </summary>
        private AgendaPagamento AplicarPlano(PlanoPagamento Plano, AgendaPagamento Agenda, List<Responsavel> LstRespAluno, Int32 IdAluno, Int32 AnoLetivo, DateTime DataInicial, String Nif, bool planoRemovido, bool forceApply)
        {
           
            if (Plano == null)
                return null;

            if (Agenda == null)
            {
                // A new agenda starts with Id 0. This is the only place where Nif is used.
                Agenda = new AgendaPagamento(0, IdAluno, AnoLetivo, Nif);
                //Neste caso E a agenda nao existe. Todas as datas de aplicabilidade ficam para de junho do ano seguinte. Logo tem que ser removidas.
                Plano.LinhasPlano.RemoveAll(x => x.AplicavelAte < new DateTime(DataInicial.Year, DataInicial.Month, DataInicial.Day));
                // The expired lines were removed from the loaded plan object itself before being
                // copied.
                Agenda.CopiaLinhasPlano(Plano.LinhasPlano);
                // The returned list holds a line per guardian share (100 split 60/40 gives 60 and
                // 40). With no guardians, or none above zero, it is empty and the lines stay whole.
                List<LinhaAgenda> LinhasResp = CriarLinhasResponsaveis(Agenda.LinhasAgenda, LstRespAluno);
                if (LinhasResp.Count > 0)
                    Agenda.LinhasAgenda = LinhasResp;

                
                //Ordena por idPlano, depois IdProd, depois IdRespFin
                Agenda.LinhasAgenda = Agenda.LinhasAgenda.OrderBy(x => x.IdPlano).ThenBy(y => y.IdProduto).ThenBy(z => z.IdResponsavel).ToList();
                // Save inserts the agenda and stamps its lines. If another agenda for the same
                // student and year is stored, Save returns that id without writing this one.
                Agenda.Id = this.Save(Agenda);
                return Agenda;
            }
            // Unbilled lines of the plan are dropped so they can be rebuilt from the current plan.
            // Billed lines stay and later block re-adding the same product and date.
            Agenda.LinhasAgenda.RemoveAll(x => x.Fatura == "" && x.IdPlano == Plano.Id);

            // With forceApply, every billed line of the plan takes the planoRemovido value, either
            // setting or clearing the flag. Without it, the flags are left as they are.
            if (forceApply)
            {
                foreach (LinhaAgenda linha in Agenda.LinhasAgenda.Where(x => x.Fatura != "" && x.IdPlano == Plano.Id))
                {
                    linha.PlanoRemovido = planoRemovido;
                }
            }

            var LinhasComFatura = Agenda.LinhasAgenda.Where(x=> x.IdPlano == Plano.Id);

            // When every remaining line of the plan is billed and flagged removed, the plan is not
            // expanded again. The agenda is only sorted and saved.
            if (LinhasComFatura.Any() && LinhasComFatura.All(x => !String.IsNullOrEmpty(x.Fatura) && x.PlanoRemovido))
            {
                //Ordena por idPlano, depois IdProd, depois IdRespFin
                Agenda.LinhasAgenda = Agenda.LinhasAgenda.OrderBy(x => x.IdPlano).ThenBy(y => y.IdProduto).ThenBy(z => z.IdResponsavel).ToList();

                this.Save(Agenda);
                return Agenda; 
            }

            List<LinhasPlano> Lst = new List<LinhasPlano>();
            foreach (LinhasPlano Li in Plano.LinhasPlano)
            {
                //Nao vai aplicar linhas que ja exista com o mesmo produto e data
                LinhaAgenda LinhaOriginal = Agenda.LinhasAgenda.Find(x => x.IdProduto == Li.IdProduto && x.DataFaturacaoEsperada == Li.DataFaturacaoEsperada && x.IdPlano == Li.IdPlano);
                // A plan line is skipped when a line with the same product, date and plan is still
                // present, which can only be a billed one at this point. It is also skipped when
                // it expired before DataInicial.
                if (LinhaOriginal == null && Li.AplicavelAte >= new DateTime(DataInicial.Year, DataInicial.Month, DataInicial.Day))
                {
                    Lst.Add(Li);
                }
            }

            //Nos restantes agora ficarão divididos pelos responsaveis caso existam. 
            //            Se nao existirem responsaveis ficarão no aluno
            List<LinhasPlano> lstPlanosNaoAplicados = new List<LinhasPlano>(); 
            foreach (var li in Lst)
            {
                // Each guardian with a positive share gets a line for that share of the full plan
                // value. With guardians listed but none above zero, the plan line is queued for
                // the fallback below.
                if (LstRespAluno.Count > 0)
                {
                     bool planoAplicado = false;
                    foreach (Responsavel Resp in LstRespAluno)
                    {
                        if(Resp.ContribuicaoPerc > 0)
                        {
                            // Every share is taken from li.Valor, which is never changed here. For
                            // example, 100 split 70/30 gives 70 and 30.
                            double ValorTmpCont = li.Valor * (Resp.ContribuicaoPerc / 100);
                            //PrecoUnit = Valor original da linha Plano
                            Agenda.LinhasAgenda.Add(new LinhaAgenda("", li.IdPlano, li.IdProduto, li.NomeProduto, li.Iva, ValorTmpCont, li.DataFaturacaoEsperada, li.AplicavelAte, Resp.Id, li.Descricao, li.Desconto, Agenda.Id, li.PrSD, li.Referencia, li.NotaCredito, li.ValorNC, li.DataPrevNC, li.NotaDebito, li.ValorND, li.DataPrevND, li.TxDescontoNC));
                            planoAplicado = true;
                        }
                        
                    }
                    if (!planoAplicado)
                    {
                        lstPlanosNaoAplicados.Add(li);
                    }
                }
                else
                {
                    //Não atualiza o pr uni
                    Agenda.LinhasAgenda.Add(new LinhaAgenda("", li.IdPlano, li.IdProduto, li.NomeProduto, li.Iva, li.Valor, li.DataFaturacaoEsperada, li.AplicavelAte, 0, li.Descricao, li.Desconto, Agenda.Id, li.PrSD, li.Referencia, li.NotaCredito, li.ValorNC, li.DataPrevNC, li.NotaDebito, li.ValorND, li.DataPrevND, li.TxDescontoNC));
                }
            }

            // Queued plan lines are added whole with guardian 0. The check keeps two plan lines
            // with the same key from producing two agenda lines.
            foreach (var li in lstPlanosNaoAplicados)
            {

                LinhaAgenda LinhaOriginal = Agenda.LinhasAgenda.Find(x => x.IdPlano == li.IdPlano && x.DataFaturacaoEsperada == li.DataFaturacaoEsperada && x.IdProduto == li.IdProduto);
                if (LinhaOriginal == null)
                {
                    Agenda.LinhasAgenda.Add(new LinhaAgenda("", li.IdPlano, li.IdProduto, li.NomeProduto, li.Iva, li.Valor, li.DataFaturacaoEsperada, li.AplicavelAte, 0, li.Descricao, li.Desconto, Agenda.Id, li.PrSD, li.Referencia, li.NotaCredito, li.ValorNC, li.DataPrevNC, li.NotaDebito, li.ValorND, li.DataPrevND, li.TxDescontoNC));
                }
            }

            //Ordena por idPlano, depois IdProd, depois IdRespFin
            Agenda.LinhasAgenda = Agenda.LinhasAgenda.OrderBy(x => x.IdPlano).ThenBy(y => y.IdProduto).ThenBy(z => z.IdResponsavel).ToList();


            // Saved once, after the lines are sorted by plan, product and guardian.
            this.Save(Agenda);
            return Agenda;
            
        }

        /// <summary>
        /// Public entry point, serialized on Semaforo. It loads the student's guardians, the plan
        /// and the stored agenda, then applies the plan when it exists. If the plan is missing, the
        /// agenda is used as loaded. Afterwards it re-splits the unbilled charges that belong to no
        /// plan, so they follow the current guardian shares.
        /// </summary>
        public AgendaPagamento AplicarPlano(Int32 IdPlano, Int32 IdAluno, Int32 AnoLetivo, DateTime DataInicial, String Nif, bool removerPlano, bool forceApply)
        {
            lock (Semaforo)
            {
                ResponsaveisFinanceiros resps = new ResponsaveisFinanceiros(this.CnnStr);
                List<Responsavel> LstRespAluno = resps.GetResponsaveisAluno(IdAluno);

                PlanosDePagamento PlanosBL = new PlanosDePagamento(this.CnnStr);
                PlanoPagamento Plano = PlanosBL.Get(IdPlano);
                AgendaPagamento Agenda = this.Get(IdAluno, AnoLetivo);

                if (Plano != null)
                    Agenda = this.AplicarPlano(Plano, Agenda, LstRespAluno, IdAluno, AnoLetivo, DataInicial, Nif, removerPlano, forceApply);

                // Lines with IdPlano 0 are not tied to a plan. Each unbilled charge (its splits
                // summed) is passed once through AlterarLinhaAgenda, which removes its unbilled
                // splits and divides it again among the current guardians. This keeps hand-added
                // charges in step with any change to the shares.
                var CobrancasSemPlano = Agenda.LinhasAgenda.Where(x => x.IdPlano == 0 && x.Fatura == "").GroupBy(x => new { x.DataFaturacaoEsperada, x.IdProduto }).ToList();
                foreach (var g in CobrancasSemPlano)
                {
                    // The splits of one charge are recombined. For example, lines of 60 and 40 for
                    // the same date and product go back in as a single value of 100.
                    var x = g.First().Clone(false);
                    x.Valor = g.Sum(y => y.Valor);
                    // A non-empty LinhaGuid makes AlterarLinhaAgenda return without changes, so
                    // such charges keep their current split.
                    x.LinhaGuid = g.First().LinhaGuid;
                    // Each call that changes the agenda saves it, and the returned agenda is
                    // carried into the next group.
                    Agenda = this.AlterarLinhaAgenda(Agenda, x);
                }

                return Agenda; 
            }
        }

        /// <summary>
        /// Splits plan-derived lines into one line per guardian with a positive share. A null
        /// guardian list gives an empty result. Since every line sees the same guardians, the
        /// result either covers every unbilled line or is empty. Billed lines never appear in it.
        /// </summary>
        private List<LinhaAgenda> CriarLinhasResponsaveis(List<LinhaAgenda> LinhaAgenda, List<Responsavel> LstResp)
        {
            List<LinhaAgenda> LstRes = new List<LinhaAgenda>(); 
            if (LstResp == null)
                return LstRes; 

            foreach (LinhaAgenda Li in LinhaAgenda)
            {
                // Billed lines are skipped and so are missing from the result.
                if (Li.Fatura != "") continue;

                double ValorTmp = Li.Valor;
                bool AtribuiuOriginal = true; 

                foreach (Responsavel Resp in LstResp)
                {
                    Int32 IdResponsavel = Resp.Id;
                    if(Resp.ContribuicaoPerc > 0)
                    {
                        double ValorTmpCont = Li.Valor * (Resp.ContribuicaoPerc / 100);
                        if (AtribuiuOriginal)
                        {
                            // The first positive share is also written back onto the source line,
                            // changing its guardian and value in the caller's list.
                            Li.IdResponsavel = Resp.Id;
                            Li.Valor = ValorTmpCont;
                            AtribuiuOriginal = false; 
                            LstRes.Add(new LinhaAgenda("", Li.IdPlano, Li.IdProduto, Li.NomeProd, Li.Iva, Li.Valor, Li.DataFaturacaoEsperada, Li.DataAplicavel,
                                IdResponsavel, Li.Descricao, Li.Desconto, Li.IdAgenda, Li.PrSD, Li.Referencia, Li.NC, Li.ValorNC, Li.DataPrevNC, Li.ND, Li.ValorND, Li.DataPrevND, Li.TxDescontoNC));
                        }
                        else
                        {
                            // Later shares use ValorTmp because Li.Valor already holds the first
                            // share.
                            ValorTmpCont = ValorTmp * (Resp.ContribuicaoPerc / 100);
                            LstRes.Add(new LinhaAgenda("", Li.IdPlano, Li.IdProduto, Li.NomeProd, Li.Iva, ValorTmpCont, Li.DataFaturacaoEsperada, Li.DataAplicavel,
                                IdResponsavel, Li.Descricao, Li.Desconto, Li.IdAgenda, Li.PrSD, Li.Referencia, Li.NC, Li.ValorNC, Li.DataPrevNC, Li.ND, Li.ValorND, Li.DataPrevND, Li.TxDescontoNC));
                        }

                    }
                    
                }
            }

            return LstRes; 
        }

        //Retorna um dicionario onde a chave é  o Id da agenda, e o valor é o ano letivo
        public Dictionary<Int32,Int32> GetDcIdAgendaAno()
        {
            // Loads every agenda to build the map.
            return Get().ToDictionary(k=> k.Id, v => v.AnoLetivo); 
        }


        //Retorna um dicionario onde a chave é  o Id do documento, e o valor é a lista de Recibos
        public Dictionary<string, List<Recibos>> GetDcIdDocsRecibos()
        {
            // Maps each document id to its receipts, gathered from every agenda's lines, credit
            // notes and pending documents.
            Dictionary<string, List<Recibos>> DcIdDocRecibos = new Dictionary<string, List<Recibos>>();
            using (var session = DB.GetSession())
            {
                var lstAgendas = session.Query<AgendaPagamento>().ToList();

                foreach (var agenda in lstAgendas)
                {
                    //Percorrer as linhas da agenda
                    foreach(var linha in agenda.LinhasAgenda)
                    {
                        // Only the first line of a document supplies its list. CriarRecibo adds
                        // each receipt to every line of the document, so taking one line per
                        // document avoids counting a receipt once per line.
                        if (!DcIdDocRecibos.ContainsKey(linha.DocGerado.IDdoc))
                            DcIdDocRecibos[linha.DocGerado.IDdoc] = linha.Recibos;
                    }

                    foreach(var nc in agenda.LstNotasCredito)
                    {
                        // A repeated credit-note id appends its receipts into the list object
                        // stored for the first occurrence.
                        if (!DcIdDocRecibos.ContainsKey(nc.IdDoc))
                            DcIdDocRecibos[nc.IdDoc] = nc.ListaRecibos;
                        else
                            DcIdDocRecibos[nc.IdDoc].AddRange(nc.ListaRecibos);
                    }

                    foreach(var pendente in agenda.LstPendentes)
                    {
                        // Pending documents follow the same first-or-append rule as credit notes.
                        if (!DcIdDocRecibos.ContainsKey(pendente.IdDoc))
                            DcIdDocRecibos[pendente.IdDoc] = pendente.ListaRecibos;
                        else
                            DcIdDocRecibos[pendente.IdDoc].AddRange(pendente.ListaRecibos);
                    }
                }

            }
            return DcIdDocRecibos; 
        }
        /// <summary>
        /// Attaches a receipt to the agenda that holds the document. Nothing happens when no agenda
        /// holds it.
        /// </summary>
        public void CriarRecibo(string IdDoc, Recibos Recibo)
        {
            var Ag = GetAgendaDoDocumento(IdDoc); 
            if (Ag == null)
                return;

            // Only lines whose generated document has this id receive the receipt. Credit notes
            // and pending documents are not touched here.
            var LinhasRecibo = Ag.LinhasAgenda.FindAll(x => x.DocGerado.IDdoc == IdDoc);

            foreach (LinhaAgenda li in LinhasRecibo)
            {
                // A line with no receipt list gets an empty one before the add.
                if (li.Recibos == null)
                    li.Recibos = new List<Recibos>();
                li.Recibos.Add(Recibo); 
            }
            Save(Ag);
        }

        /// <summary>
        /// Fills the agenda's NIF only while it is blank or "0", and an existing real NIF is never
        /// overwritten. An incoming NIF that is blank or "0" is ignored. The agenda is saved only
        /// when it changes.
        /// </summary>
        public void TrataNIFAluno(AgendaPagamento Agenda, String Nif)
        {
            if (Agenda == null)
                return; 
            if (String.IsNullOrWhiteSpace(Nif) || Nif == "0")
                return;

            if (String.IsNullOrWhiteSpace(Agenda.NIF))
            {
                Agenda.NIF = Nif;
                this.Save(Agenda);
            }
            else
            {
                if (Agenda.NIF == "0")
                {
                    Agenda.NIF = Nif;
                    this.Save(Agenda);
                }
            } 
        }

        /// <summary>
        /// Removes every document reference from every agenda: credit notes, pending documents,
        /// receipts, generated documents, invoice and pro-forma ids, and guids. The lines
        /// themselves remain.
        /// </summary>
        public void LimparDocumentosAgendas()
        {
            var agendas = Get();

            foreach(AgendaPagamento ag in agendas)
            {
                ag.LstNotasCredito = new List<DetalheNotaCredito>();
                ag.LstPendentes = new List<DetalheDocPendendes>();
                foreach (LinhaAgenda li in ag.LinhasAgenda)
                {
                    // Clear assumes each line already has a receipt list.
                    li.Recibos.Clear();
                    li.DocGerado = new InfoDocGerado();
                    li.Fatura = "";
                    li.IDdoc = "";
                    li.IdDocProForma = "";
                    li.LinhaGuid = "";
                }
                // Each agenda is saved on its own, so a failure part way leaves the earlier
                // agendas already cleared.
                this.Save(ag);
            }
        }
        
        /// <summary>
        /// Stops at the first agenda whose conta-corrente has any entry.
        /// </summary>
        public bool VerificaAgendasSeTemDocumentos()
        {
            var agendas = Get();
            var lstContaCorrente = new List<ContaCorrente>(); 
            bool res= false; 
            foreach(AgendaPagamento ag in agendas)
            {
                lstContaCorrente = ag.GetContaCorrente(this.CnnStr); 
                if (lstContaCorrente.Count > 0)
                {
                    res = true;
                    break; 
                }
            }
            
            return res; 
        }

        /// <summary>
        /// Adds up the conta-corrente entries of every agenda, and each agenda's entries are
        /// fetched through the connection identifier.
        /// </summary>
        public int DevNumeroDocumentosExistentes()
        {
            var agendas = Get();
            var lstContaCorrente = new List<ContaCorrente>();
            int res =0;
            foreach (AgendaPagamento ag in agendas)
            {
                lstContaCorrente = ag.GetContaCorrente(this.CnnStr);
                res = res + lstContaCorrente.Count;
            }

            return res;

        }

        /// <summary>
        /// For each agenda, collects the guardians in the dictionary whose IdAluno is the agenda's
        /// student. The whole dictionary is scanned once per agenda. An agenda id repeated in the
        /// input gets its guardians appended again.
        /// </summary>
        public Dictionary<int, List<Responsavel>> GetDcIdAgendaResponsaveis(List<AgendaPagamento> LstAgenda, Dictionary<int, Responsavel> DcResponsaveis)
        {
            Dictionary<int, List<Responsavel>> DcIdAgendaResponsaveis= new Dictionary<int, List<Responsavel>>();
            //Lista dos IdAlunos na agenda superior atual. InovarMais.Core nao suporta joins. Logo, cruzaçao terá de ser efetuada por codigo.
            List<int> lstAlunos = LstAgenda.Select(x => x.IdAluno).Distinct().ToList();

            foreach (var Ag in LstAgenda)
            {
                if (!DcIdAgendaResponsaveis.ContainsKey(Ag.Id))
                    DcIdAgendaResponsaveis.Add(Ag.Id, new List<Responsavel>());

                var lst = DcResponsaveis.Where(x => x.Value.IdAluno == Ag.IdAluno).Select(y => y.Value).ToList();

                DcIdAgendaResponsaveis[Ag.Id].AddRange(lst); 
            }
           
            return DcIdAgendaResponsaveis; 
        }

        /// <summary>
        /// Same grouping as GetDcIdAgendaResponsaveis, but keeping the distinct guardian NIFs of
        /// each agenda.
        /// </summary>
        public Dictionary<int, List<string>> GetDcIdAgendaNifsResponsaveis(List<AgendaPagamento> LstAgenda, Dictionary<int, Responsavel> DcResponsaveis)
        {
            Dictionary<int, List<string>> DcIdAgendaResponsaveis = new Dictionary<int, List<string>>();
            //Lista dos IdAlunos na agenda superior atual. InovarMais.Core nao suporta joins. Logo, cruzaçao terá de ser efetuada por codigo.
            List<int> lstAlunos = LstAgenda.Select(x => x.IdAluno).Distinct().ToList();

            foreach (var Ag in LstAgenda)
            {
                if (!DcIdAgendaResponsaveis.ContainsKey(Ag.Id))
                    DcIdAgendaResponsaveis.Add(Ag.Id, new List<string>());

                var lst = DcResponsaveis.Where(x => x.Value.IdAluno == Ag.IdAluno).Select(y => y.Value).ToList();

                DcIdAgendaResponsaveis[Ag.Id].AddRange(lst.Select(x => x.Nif).Distinct());
            }

            return DcIdAgendaResponsaveis;
        }


        /// <summary>
        /// Removes the pending documents with this id and saves only when something was removed. It
        /// returns true whether or not a match was found, and false only when an exception was
        /// caught.
        /// </summary>
        public bool RetiraNotaLancamento(string IdDoc, AgendaPagamento Ag)
        {
            try
            {
                int res = Ag.LstPendentes.RemoveAll(x => x.IdDoc == IdDoc);

                if (res > 0)
                {
                    Save(Ag);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Removes a receipt by Id from the lines, credit notes and pending documents of one
        /// agenda, summing the removal counts. The agenda is saved only when the total is above
        /// zero. The return value reports only whether an exception was caught.
        /// </summary>
        public bool RetiraReciboAgenda(string IdRecibo, AgendaPagamento Ag)
        {
            try
            {
                int res = 0;
                List<LinhaAgenda> LinhasComRecibo = Ag.LinhasAgenda.FindAll(x => x.Recibos.Count > 0);
                List<DetalheNotaCredito> NotasComRecibo = Ag.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
                List<DetalheDocPendendes> PendentesComRecibo = Ag.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);

                foreach (var li in LinhasComRecibo)
                {
                    res = res+ li.Recibos.RemoveAll(x => x.Id == IdRecibo);
                }

                foreach (var nc in NotasComRecibo)
                {
                    res = res+ nc.ListaRecibos.RemoveAll(x => x.Id == IdRecibo);
                }

                foreach (var pendente in PendentesComRecibo)
                {
                    res = res+ pendente.ListaRecibos.RemoveAll(x => x.Id == IdRecibo);
                }

                if (res > 0)
                {
                    Save(Ag);
                }
                return true;
            }
            catch
            {
                return false; 
            }
        }

        /// <summary>
        /// Same as the overload taking a receipt id, but a receipt matches on type, series and
        /// number together.
        /// </summary>
        public bool RetiraReciboAgenda(string TipoDoc, string Serie, Int32 NumDoc, AgendaPagamento Ag)
        {
            try
            {
                var res =0;
                List<LinhaAgenda> LinhasComRecibo = Ag.LinhasAgenda.FindAll(x => x.Recibos.Count > 0);
                List<DetalheNotaCredito> NotasComRecibo = Ag.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
                List<DetalheDocPendendes> PendentesComRecibo = Ag.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);

                foreach (var li in LinhasComRecibo)
                {
                    res = res+ li.Recibos.RemoveAll(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                }

                foreach(var nc in NotasComRecibo)
                {
                    res = res + nc.ListaRecibos.RemoveAll(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                }

                foreach (var pendente in PendentesComRecibo)
                {
                    res = res + pendente.ListaRecibos.RemoveAll(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                }

                if (res > 0)
                {
                    Save(Ag);
                }
                return true; 
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans every agenda for a receipt matching all four values. Lines are searched first,
        /// then credit notes, then pending documents, and the search stops at the first agenda that
        /// holds it. It returns 0 when none does.
        /// </summary>
        public int GetIdAgendaDoRecibo(string IdRecibo, string TipoDoc, string Serie, int Num)
        {
            
            var res = 0; 
            var agendas = Get();
            bool achou; 
            foreach(var ag in agendas)
            {
                achou = false;
                var LinhasComRecibo = ag.LinhasAgenda.FindAll(x => x.Recibos.Count > 0);
                var NotasComRecibo = ag.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
                var PendentesComRecibo = ag.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);

                foreach (var li in LinhasComRecibo)
                {
                    achou = li.Recibos.Exists(x => x.Id == IdRecibo &&  x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                    // The break keeps a true result from being overwritten by a later line's
                    // false.
                    if (achou) break; 
                }

                if (!achou)
                {
                    
                    foreach (var nc in NotasComRecibo)
                    {
                        achou = nc.ListaRecibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                        if (achou) break;
                    }
                }

                if (!achou)
                {
                    foreach (var pendente in PendentesComRecibo)
                    {
                        achou = pendente.ListaRecibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                        if (achou) break;
                    }
                }

                if (achou)
                {
                    res = ag.Id;
                    break;
                }
                    

            }
            return res; 
        }

        /// <summary>
        /// Checks one agenda for a receipt matching id, type, series and number. An IdAgenda of 0
        /// or an agenda that is not stored gives false.
        /// </summary>
        public bool VerificaReciboExisteAgenda(Int32 IdAgenda, String IdRecibo, string TipoDoc, string Serie, int Num)
        {
            if (IdAgenda == 0)
                return false; 

            var Ag = Get(IdAgenda);
            if (Ag == null)
                return false;

            var LinhasComRecibo = Ag.LinhasAgenda.FindAll(x => x.Recibos.Count > 0);
            var NotasComRecibo = Ag.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
            var PendentesComRecibo = Ag.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);

            foreach (var li in LinhasComRecibo)
            {
                var achou = li.Recibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                if (achou) return true; 
            }

            
            foreach (var nc in NotasComRecibo)
            {
                var achou = nc.ListaRecibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                if (achou) return true;
            }


            foreach (var pendente in PendentesComRecibo)
            {
                var achou = pendente.ListaRecibos.Exists(x => x.Id == IdRecibo && x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == Num);
                if (achou) return true;
                
            }


            return false;
        }

        /// <summary>
        /// Checks the id against the line document ids, credit-note ids, the receipt ids on lines
        /// and credit notes, and the pending-document ids of one agenda.
        /// </summary>
        public bool VerificaDocumentoExternoExisteAgenda(Int32 IdAgenda, String IdDocumentoExterno)
        {
            if (IdAgenda == 0)
                return false;

            var Ag = Get(IdAgenda);
            if (Ag == null)
                return false;

            var DocsExternos = new List<string>();

            DocsExternos.AddRange(Ag.LinhasAgenda.Select(x=>x.IDdoc).ToList());
            DocsExternos.AddRange(Ag.LstNotasCredito.Select(z=>z.IdDoc).ToList());

            DocsExternos.AddRange(Ag.LinhasAgenda.SelectMany(x => x.Recibos).Select(x => x.Id).ToList());
            DocsExternos.AddRange(Ag.LstNotasCredito.SelectMany(z => z.ListaRecibos).Select(z => z.Id).ToList());
            
            DocsExternos.AddRange(Ag.LstPendentes.Select(z => z.IdDoc).ToList());
        
            return DocsExternos.Contains(IdDocumentoExterno); 
        }

        /// <summary>
        /// A document can be cancelled when some line with that IDdoc, or some credit note with
        /// that id, has no receipts. A single receipt-free line is enough even if other lines of
        /// the document have receipts.
        /// </summary>
        public bool PossoAnularDocumentoExterno(int IdAgenda, string idDocumentoExterno)
        {
            if (IdAgenda == 0)
                return false;

            var Ag = Get(IdAgenda);
            if (Ag == null)
                return false;

            bool LinhaSemRecibos = Ag.LinhasAgenda.Any(x => x.IDdoc == idDocumentoExterno && x.Recibos.Count == 0);
            bool NotaCreditoSemRecibos = Ag.LstNotasCredito.Any(x => x.IdDoc == idDocumentoExterno && x.ListaRecibos.Count == 0);
            if (!LinhaSemRecibos)
                return NotaCreditoSemRecibos;

            else
                return true; 
           

        }

        /// <summary>
        /// Returns 0 when no agenda holds the document.
        /// </summary>
        public int GetIdAgendaDoDocumentoExterno(string IdDoc)
        {
            var Ag = GetAgendaDoDocumento(IdDoc);
            if (Ag == null)
                return 0;

            return Ag.Id; 
        }

        /// <summary>
        /// Marks a document as cancelled, looking first among the lines' generated documents, then
        /// the credit notes, then the pending documents. Only the first kind that matches is
        /// changed and saved. The result is false when nothing matches or an exception was caught.
        /// </summary>
        public bool AnulaDocumento(string TipoDoc, string Serie, Int32 NumDoc, AgendaPagamento Ag)
        {
            try
            {
                string FR = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);
                var LinhaComDoc = Ag.LinhasAgenda.Find(x => x.DocGerado.TipoDoc == TipoDoc && x.DocGerado.Serie == Serie && x.DocGerado.Numero == NumDoc);
                if (LinhaComDoc != null)
                {
                    var Linhas = Ag.LinhasAgenda.Where(x => x.DocGerado.TipoDoc == TipoDoc && x.DocGerado.Serie == Serie && x.DocGerado.Numero == NumDoc).ToList();
                    foreach (var item in Linhas)
                    {
                        item.DocGerado.Anulado = true;
                        // For an invoice-receipt, the receipts are also cleared from the cancelled
                        // lines. CriaDocumento adds the invoice-receipt's own settlement as a
                        // receipt on each of its lines.
                        if (TipoDoc == FR)
                            item.Recibos.Clear(); 
                    }
                    Save(Ag);
                    return true;
                }

                var DocComDoc = Ag.LstNotasCredito.Find(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                if (DocComDoc != null)
                {
                    var Notas = Ag.LstNotasCredito.Where(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc).ToList();
                    foreach (var item in Notas)
                    {
                        item.Anulado = true;
                    }
                    Save(Ag);

                    return true;
                }

                var DocumentoPendenteComDoc = Ag.LstPendentes.Find(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc);
                if (DocumentoPendenteComDoc != null)
                {
                    var Pendentes = Ag.LstPendentes.Where(x => x.TipoDoc == TipoDoc && x.Serie == Serie && x.Numero == NumDoc).ToList();
                    foreach (var item in Pendentes)
                    {
                        item.Anulado = true;
                    }
                    Save(Ag);
                    return true;
                }

              
                return false; 
            }
            catch
            {
                return false;
            }
        }

        public void LimparAtributoNifSemDocumentos()
        {
            var agendas = this.Get(); 
            foreach(AgendaPagamento Ag in agendas)
            {
               // Only agendas without documents lose their NIF, and each is saved on its own.
               if (!Ag.TemDocumentos(this.CnnStr))
                {
                    Ag.NIF = "";
                    this.Save(Ag);
                }
            }
        }

        public void LimparAtributoNif()
        {
            var agendas = this.Get();
            foreach (AgendaPagamento Ag in agendas)
            {
                
                    // Every agenda's NIF is blanked whether or not it has documents.
                    Ag.NIF = "";
                    this.Save(Ag);
                
            }
        }

        /// <summary>
        /// Finds the documents of a school year that were issued with zero VAT although their
        /// agenda lines carry VAT and have no credit note yet. Each result pairs the agenda id with
        /// the document. An empty list is returned early when the year has no agendas or the
        /// service has no candidate documents.
        /// </summary>
        public List<AgendaDocumento> GetDocumentosSemIVA_Errados(Int32 AnoLetivo, String NIFEscola)
        {
            var lst = new List<AgendaDocumento>(); 
            List<AgendaPagamento> lstAgendas = this.GetAgendasAnoLetivo(AnoLetivo);
            if (lstAgendas.Count == 0)
                return lst; 

            var _AcessoAoServicoDadosBl = new AcessoAoServico(this.CnnStr);
            // The billing service's access settings are read from the record with id 1.
            var _AcessoServicoDados = _AcessoAoServicoDadosBl.Get(1);
            WsFaturacaoDocumentosV2 _WsFaturacaodocumentos = new WsFaturacaoDocumentosV2(_AcessoServicoDados);
            
            //Obter todos os documentos desde 1/1/2000 até ao fim do ano corrente
            string mensagemDevolvidaPorWebService = "";


            // The history is requested from the start of 2000 up to the last day of the current
            // year.
            DateTime FCDataI = new DateTime(2000, 1, 1);
            DateTime FCDataF = new DateTime(DateTime.Today.Year, 12, 31);


            List<DocumentosHistorico> LstDocs = _WsFaturacaodocumentos.GetDocumentosHistorico(ref mensagemDevolvidaPorWebService, new DadosFiltro(new List<string>(), FCDataI, FCDataF, true));
            // Sorted ascending by last update, so the first entry kept for a repeated Iddoc below
            // is the least recently updated one.
            LstDocs = LstDocs.OrderBy(x => x.DataUltimaActualizacao).ToList();

            var LTiposDoc = new List<string>() { "FA", "FR" };
            // For that one NIFEscola value, the invoice type codes FAC and FAR are used instead of
            // FA and FR.
            if(NIFEscola=="600063500") LTiposDoc = new List<string>() { "FAC", "FAR" };

            // Only non-cancelled invoices and invoice-receipts with a VAT total of exactly zero
            // stay candidates.
            LstDocs = LstDocs.FindAll(x => LTiposDoc.Contains(x.TipoDoc) && x.Anulado == false && x.TotalIva == 0); 
            if (LstDocs.Count == 0)
                return lst; 

            //Como isto apanha os docs com valor de iva 0, percorrer este e remover aqueles que entretanto foram anulados
            mensagemDevolvidaPorWebService = "";
            // Documents that the service lists as cancelled or terminated are left out below, even
            // when the history returned them as active.
            var lstEstadoDocumentos = _WsFaturacaodocumentos.GetDocsAnuladosOuTerminados(out mensagemDevolvidaPorWebService);
            Dictionary<string, EstadoDocumento> DcEstadoDocs = new Dictionary<string, EstadoDocumento>();

            foreach (EstadoDocumento ED in lstEstadoDocumentos)
            {
                if (!DcEstadoDocs.ContainsKey(ED.IdCabecDoc))
                    DcEstadoDocs.Add(ED.IdCabecDoc, ED); 
            }


            Dictionary<string, DocumentosHistorico> DcDocs = new Dictionary<string, DocumentosHistorico>();

            foreach (var doc in LstDocs)
            {
                // A document without a NIF takes its Entidade value, and the credit note and
                // reissue later use that value as the client's NIF.
                if (String.IsNullOrEmpty(doc.NIF))
                    doc.NIF = doc.Entidade; 

                //Pode dar o caso de existir estado mas nao ter vindo pelo GetDocumentosHistorico por erro. 
                if (!DcEstadoDocs.ContainsKey(doc.Iddoc) && !DcDocs.ContainsKey(doc.Iddoc))
                    DcDocs.Add(doc.Iddoc, doc);
            }

            foreach (AgendaPagamento Ag in lstAgendas)
            {
                // Only lines with VAT above zero, a document id and no credit note are compared
                // against the service's documents.
                var Linhas = Ag.LinhasAgenda.FindAll(x => x.Iva > 0 && String.IsNullOrEmpty(x.IdDocNC) && !String.IsNullOrEmpty(x.IDdoc));
                if (Linhas.Count == 0)
                    continue;

                var LiIds = Linhas.Select(x => x.IDdoc).Distinct().ToList();
                if (LiIds.Count == 0)
                    continue;

                foreach (var IdDoc in LiIds)
                {
                    if (DcDocs.ContainsKey(IdDoc))
                    {
                        var doc = DcDocs[IdDoc];
                        if(doc.TotalIva==0)
                            lst.Add(new AgendaDocumento(Ag.Id, doc));
                    }
                }
            }


            return lst;
        }

        /// <summary>
        /// Issues a credit note for one document, with one line per document line at its line total
        /// and a closing comment line naming the original. A placeholder carrying a new guid is
        /// saved on the agenda before the service call. On failure the placeholder is removed and
        /// an exception is thrown; on success it is filled in and the credited lines are marked.
        /// </summary>
        public Documento CriaNotaCredito(AgendaPagamento Agenda, DateTime DataDoc, String Serie, String Obs, DocLinhaDocumento DocumentoInserir, String IDUtilizador, String FromMenu)
        {
            var _AcessoAoServicoDadosBl = new AcessoAoServico(this.CnnStr);
            var AcessoServicodados = _AcessoAoServicoDadosBl.Get(1);

            var clienteDados = new DadosCliente();
            clienteDados.Nif = DocumentoInserir.Doc.NIF; 
            clienteDados.Nome = DocumentoInserir.Doc.NomeEnt; 


            if (clienteDados == null)
                throw new Exception("O Cliente não está definido para a criação da nota de crédito referente ao documento " + DocumentoInserir.Doc.GetNomeDoc());


            // The agenda lines of the credited document are collected now, so they can be marked
            // with the credit note once it exists.
            var LstLinhasDocsOriginais = Agenda.LinhasAgenda.FindAll(x => x.IDdoc == DocumentoInserir.Doc.Iddoc);

            // A document whose line list is empty cannot be credited, and the batch records the
            // thrown message as a failed entry.
            if(DocumentoInserir.LinhasDoc.Count==0)
                throw new Exception("Não foi possivel criar a nota de crédito referente ao documento " + DocumentoInserir.Doc.GetNomeDoc() + ". Motivo: Não foram encontrados produtos no documento.");


            var LstLinhas = new List<LinhasDocumento>();
            foreach (LinhaPendentes Pend in DocumentoInserir.LinhasDoc)
            {
                LinhasDocumento Li = new LinhasDocumento(Pend.Referencia, Pend.Descricao, Pend.TotalLinha, 0, 0, 1, true, Pend.TotalLinha);
                Li.IDDoc = Pend.IdDoc;
                LstLinhas.Add(Li);
            }

            LinhasDocumento LinhaRef = new LinhasDocumento();
            LinhaRef.LinhaComentario = true;
            LinhaRef.Descricao = "Ref.Doc. " + DocumentoInserir.Doc.GetNomeDoc();

            LstLinhas.Add(LinhaRef);


            string DocGuid = Guid.NewGuid().ToString();
            // The placeholder is persisted before the remote call, so while the call runs the
            // agenda already holds a credit-note entry keyed by DocGuid.
            DetalheNotaCredito DetNota = Agenda.AdicionaNotaCredito(DocGuid, clienteDados.Nif);

            this.Save(Agenda); 

            var _DocDados = new Documento(clienteDados, LstLinhas);
            _DocDados.TipoDocumento = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);

            _DocDados.DataDoc = DataDoc;
            _DocDados.DocGuid = DocGuid;
            _DocDados.Serie = Serie;
            _DocDados.Obs = Obs;
            _DocDados.AnoEconomico = Agenda.AnoLetivo.ToString();

            WsFaturacaoDocumentosV2 _WsFaturacaodocumentos = new WsFaturacaoDocumentosV2(AcessoServicodados);
            var Resposta = _WsFaturacaodocumentos.CriaDocumento(_DocDados);

            var Dados = Resposta.Dados;

            if (Dados == null)
            {
                // Only a placeholder that is still without a document id is removed, and the
                // agenda is saved again only when one was.
                var FoiRemovido =Agenda.LstNotasCredito.RemoveAll(x => x.LinhaGuid == DocGuid && String.IsNullOrEmpty(x.IdDoc));
                if (FoiRemovido > 0)
                    this.Save(Agenda); 
                    
              
                throw new Exception("Não foi possivel criar a nota de crédito referente ao documento " + DocumentoInserir.Doc.GetNomeDoc() + ". Motivo: " + Resposta.Message);
            }

            // Credit-note values are kept negative on the agenda.
            Agenda.SetDetalhesNota(ref DetNota, Dados.DataDoc, Dados.IDdoc, _DocDados.TipoDocumento, Dados.Serie, Dados.Numero, -Math.Abs(Dados.TotalDocumento), clienteDados.Nif);

            // Each credited line records the credit note's id and a label of the form type,
            // series/number.
            foreach (LinhaAgenda Li in LstLinhasDocsOriginais)
            {
                Li.IdDocNC = Dados.IDdoc;
                Li.DescrNC = Dados.TipoDocumento + " " + Dados.Serie + "/" + Dados.Numero;
            }
           
            Save(Agenda);



            // The guid is copied onto the result so the caller can match it to the placeholder.
            Dados.DocGuid = DocGuid; 


            var logs = new LogsService();
            logs.GravaLogDocumento(Dados, IDUtilizador, FromMenu);

            return Dados;
        }

        /// <summary>
        /// Batch correction for one school year. Each zero-VAT invoice found is credited, its
        /// agenda lines are copied, and a corrected document is issued from the copies. Every
        /// attempt is reported as a success or failure entry instead of being thrown, so one
        /// failing document does not stop the rest.
        /// </summary>
        public List<RelatorioProcessamentoDocs> CriaNotasCredito_FaturasDocumentosSemIVA(Int32 AnoLetivo, String NIFEscola, DateTime DataDoc, DateTime DataVencimento, String Serie, String IDUtilizador, String FromMenu, AcessoServico DadosAcesso, Boolean SetorPublico, Boolean IsNIFGalnozo)
        {
            var resultado = new List<RelatorioProcessamentoDocs>();

            var LstDocs = GetDocumentosSemIVA_Errados(AnoLetivo, NIFEscola);
            var LstIdsAgenda = LstDocs.Select(x => x.IdAgenda).Distinct().ToList();

            var _FaturacaoService = new FaturacaoService();

            DateTime DataInicio = new DateTime(2000, 1, 1);
            DateTime DataFim = new DateTime(DateTime.Today.Year, 12, 31);
            // Document lines, guardians and articles are loaded once for the whole batch rather
            // than once per document.
            var DcDocsLinhasDocs = _FaturacaoService.GetDcIdDocLinhasDocumento(DataInicio, DataFim, this.CnnStr);

            ResponsaveisFinanceiros _ResponsaveisFinanceiros = new ResponsaveisFinanceiros(this.CnnStr);
            var DcIdRespons = _ResponsaveisFinanceiros.GetDc();

            ArtigosServicos _Artigos = new ArtigosServicos(this.CnnStr);
            var DcArtigos = _Artigos.GetDcArtigos();

            foreach (var IdAgenda in LstIdsAgenda)
            {
                // The agenda is loaded once per id, so later documents of the same agenda see the
                // changes made for the earlier ones.
                AgendaPagamento Ag = this.Get(IdAgenda);
                var DocsDaAgenda = LstDocs.FindAll(x => x.IdAgenda == IdAgenda);
                foreach (var DocAgenda in DocsDaAgenda)
                {
                    DateTime Dt = DateTime.Now;

                    List<LinhaPendentes> LstLinhasDocumento = new List<LinhaPendentes>();
                    // A document with no known lines gets an empty list, which makes
                    // CriaNotaCredito throw and produces a failure entry.
                    if (DcDocsLinhasDocs.ContainsKey(DocAgenda.Doc.Iddoc))
                        LstLinhasDocumento = DcDocsLinhasDocs[DocAgenda.Doc.Iddoc];

                    DocLinhaDocumento DocumentoInserir = new DocLinhaDocumento(DocAgenda.Doc, LstLinhasDocumento);

                    var Criou = false; 
                    try
                    {
                        string Obs = "";
                        Documento NotaCredito = this.CriaNotaCredito(Ag, DataDoc, Serie, Obs, DocumentoInserir, IDUtilizador, FromMenu);

                        string Doc = NotaCredito.TipoDocumento + " " + NotaCredito.Serie + "/" + NotaCredito.Numero;
                        string Mensagem = "Nota de crédito criada com sucesso. Doc." + Doc + " , referente ao documento " + DocAgenda.Doc.GetNomeDoc();

                        resultado.Add(new RelatorioProcessamentoDocs(Ag.Id, Dt, NotaCredito.DocGuid, DataDoc, NotaCredito.IDdoc, NotaCredito.TipoDocumento, Serie, NotaCredito.Numero, Mensagem,
                            DocumentoInserir.Doc.NomeEnt, DocumentoInserir.Doc.NIF, true, IDUtilizador, NotaCredito.TotalDocumento));

                        Criou = true;
                    }
                    catch (Exception ex)
                    {
                        resultado.Add(new RelatorioProcessamentoDocs(Ag.Id, Dt, "", DataDoc, "", "", Serie, 0, ex.Message,
                         DocumentoInserir.Doc.NomeEnt, DocumentoInserir.Doc.NIF, false, IDUtilizador, 0));
                    }

                    // Reissuing is attempted only after the credit note was created.
                    if (Criou)
                    {
                        // The copied lines are added to the agenda in memory. They are stored by
                        // the Save before the reissue.
                        var LinhasFaturar = Ag.CopiaLinhasAgendaDocumento(DocAgenda.Doc, this.CnnStr);
                        Ag.LinhasAgenda.AddRange(LinhasFaturar);

                        DadosCliente Dadoscliente = new DadosCliente();
                        Dadoscliente.Nif = DocAgenda.Doc.NIF;
                        Dadoscliente.Nome = DocAgenda.Doc.NomeEnt;

                        string TipoDoc = DocAgenda.Doc.TipoDoc;
                        var LstDocsFaturar = _FaturacaoService.GeraListaDocumentosAgendaAgrupado(IdAgenda, AnoLetivo, Dadoscliente, TipoDoc, DataDoc, DataVencimento, DcArtigos, DcIdRespons, LinhasFaturar, SetorPublico, this.CnnStr, IsNIFGalnozo);
                        // With no document generated from the copied lines, the failure is
                        // reported and nothing is issued.
                        if (LstDocsFaturar.Count == 0)
                            resultado.Add(new RelatorioProcessamentoDocs(Ag.Id, Dt, "", DataDoc, "", "", "", 0, "Não foi possivel criar o documento de correção relativo ao Doc. " + DocAgenda.Doc.GetNomeDoc(),
                                DocAgenda.Doc.NomeEnt, DocAgenda.Doc.NIF, false, IDUtilizador, 0.0));
                        else
                        {
                            this.Save(Ag);
                            // Only the first generated document is issued, and it is billed to the
                            // original document's client.
                            var DocFaturar = LstDocsFaturar[0];
                            DocFaturar.Cliente = Dadoscliente;
                            try
                            {
                                var Resultado = this.CriaDocumento(Ag, DocFaturar, IDUtilizador, FromMenu, DadosAcesso);
                                var Documento = Resultado.Dados;
                                resultado.Add(new RelatorioProcessamentoDocs(Ag.Id, Dt, DocFaturar.DocGuid, Documento.DataDoc, Documento.IDdoc, DocFaturar.TipoDocumento, DocFaturar.Serie, Documento.Numero, Resultado.Message,
                                    DocFaturar.Cliente.Nome, DocFaturar.Cliente.Nif, true, IDUtilizador, Documento.TotalDocumento));

                                

                            }
                            catch (Exception ex)
                            {
                                resultado.Add(new RelatorioProcessamentoDocs(Ag.Id, Dt, DocFaturar.DocGuid, DocFaturar.DataDoc, "", DocFaturar.TipoDocumento, DocFaturar.Serie, DocFaturar.Numero, ex.Message,
                                    DocFaturar.Cliente.Nome, DocFaturar.Cliente.Nif, false, IDUtilizador, 0));
                            }
                        }
                    }



      
                }
            }

            return resultado; 
        }

        /// <summary>
        /// Issues one document through the service and writes the result back onto the agenda. Each
        /// LinhasDocumento refers through RefLinhaAgenda to an agenda line. Those updates reach the
        /// store only when they are the same objects held in Agenda.LinhasAgenda, because Save
        /// persists the agenda. A failed call throws with the service's message.
        /// </summary>
        public APIResponse<Documento> CriaDocumento(AgendaPagamento Agenda, Documento DadosDoc, String IDUtilizador, String FromMenu, AcessoServico DadosAcesso)
        {
            string FA = Utils.GetEnumDescription(TipoDocumento.Fatura);
            string FR = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);
            string NC = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
            string PF = Utils.GetEnumDescription(TipoDocumento.FaturaProForma);
            string AL = Utils.GetEnumDescription(TipoDocumento.AutoLiquidacao);

            #region Gerar guids para os documentos
            FaturacaoService _FaturacaoService = new FaturacaoService();
            var ListaDocs = new List<Documento>();
            ListaDocs.Add(DadosDoc);
            // Guids are assigned for the one-document list and the agenda is saved before the
            // remote call, so the lines carry their guids even if the call fails.
            _FaturacaoService.AtribuirGuidsDocumentosLinhaAgenda(ListaDocs);

            Save(Agenda);
            #endregion Gerar guids para os documentos

            var _DocDados = DadosDoc;
            WsFaturacaoDocumentosV2 _WsFaturacaodocumentos = new WsFaturacaoDocumentosV2(DadosAcesso);
            var Resposta = _WsFaturacaodocumentos.CriaDocumento(_DocDados);

            if (Resposta.Dados == null)
                throw new Exception(Resposta.Message);

            var Dados = Resposta.Dados;

            // Invoices and invoice-receipts record the issued document on each source line. A
            // pro-forma records only its Id and clears the payment method. A credit note is
            // recorded on the agenda with a negative value, and named on each credited line.
            if (_DocDados.TipoDocumento == FA)
            {
                foreach (LinhasDocumento Li in _DocDados.LinhasDoc)
                {
                    Li.RefLinhaAgenda.SetDadosFatura(Dados.IDdoc, Dados.TipoDocumento, Dados.Serie, Dados.Exercicio, Dados.Numero, Dados.DataDoc, Dados.DataGravacao, Dados.TotalDocumento, Dados.Cliente.Nif, Dados.Cliente.Nif, Dados.DataVencimento, Dados.Anulado);
                    Li.RefLinhaAgenda.DocGerado.NomeCliente = Dados.Cliente.Nome;
                    Li.RefLinhaAgenda.DocGerado.ModoPag = _DocDados.ModoPag;
                    Li.RefLinhaAgenda.ControiNomeFatura(Dados.TipoDocumento, Dados.Serie, Dados.Numero);
                }
            } else if (_DocDados.TipoDocumento == NC)
            {
                Agenda.AdicionaNotaCredito(Dados.DataDoc, Dados.IDdoc, Dados.TipoDocumento, Dados.Serie, Dados.Numero, -Math.Abs(Dados.TotalDocumento), Dados.Cliente.Nif, _DocDados.DocGuid);
                foreach (LinhasDocumento Li in _DocDados.LinhasDoc)
                {
                    Li.RefLinhaAgenda.IdDocNC = Dados.IDdoc;
                    Li.RefLinhaAgenda.DescrNC = Dados.TipoDocumento + " " + Dados.Serie + "/" + Dados.Numero;
                }
            } else if (_DocDados.TipoDocumento == PF)
            {
                foreach (LinhasDocumento Li in _DocDados.LinhasDoc)
                {
                    Li.RefLinhaAgenda.IdDocProForma = Dados.IDdoc;
                    Li.RefLinhaAgenda.DocGerado.ModoPag = "";
                }
            } else if (_DocDados.TipoDocumento == FR)
            {
                foreach (LinhasDocumento Li in _DocDados.LinhasDoc)
                {
                    Li.RefLinhaAgenda.SetDadosFatura(Dados.IDdoc, Dados.TipoDocumento, Dados.Serie, Dados.Exercicio, Dados.Numero, Dados.DataDoc, Dados.DataGravacao, Dados.TotalDocumento, Dados.Cliente.Nif, Dados.Cliente.Nif, Dados.DataVencimento, Dados.Anulado);
                    Li.RefLinhaAgenda.DocGerado.NomeCliente = Dados.Cliente.Nome;
                    Li.RefLinhaAgenda.DocGerado.ModoPag = _DocDados.ModoPag;
                    Li.RefLinhaAgenda.ControiNomeFatura(Dados.TipoDocumento, Dados.Serie, Dados.Numero);

                    // The settlement returned with the invoice-receipt is used when present.
                    // Otherwise one is built from the invoice's date and total, typed as
                    // auto-settlement. Its id, series and number are then left at their defaults.
                    var doc = Dados.DocLiquidacao;

                    if (doc == null)
                    {
                        doc = new DocumentoLiquidacao();
                        doc.DataDoc = Dados.DataDoc;
                        doc.TotalDocumento = Dados.TotalDocumento;
                        doc.TipoDocumento = AL;
                    }
                    
                    if (Li.RefLinhaAgenda.Recibos == null)
                        Li.RefLinhaAgenda.Recibos = new List<Recibos>();

                    // The settlement is recorded as a receipt on every line of the
                    // invoice-receipt, which is what AnulaDocumento clears when the
                    // invoice-receipt is cancelled.
                    Li.RefLinhaAgenda.Recibos.Add(new Recibos(doc.IDdoc, doc.TipoDocumento + " " + doc.Serie + "/" + doc.Numero, doc.TotalDocumento, doc.DataDoc, doc.TipoDocumento, doc.Serie, doc.Numero));
                
                }
            }

            // The issued id, series, type and number are copied back into the caller's document,
            // so the caller and the log see the final values.
            _DocDados.IDdoc = Dados.IDdoc;
            _DocDados.Serie = Dados.Serie;
            _DocDados.TipoDocumento = Dados.TipoDocumento;
            _DocDados.Numero = Dados.Numero;

            // Saved again after the write-back, then the issued document is logged.
            Save(Agenda);

            LogsService LogService = new LogsService();
            LogService.GravaLogDocumento(_DocDados, IDUtilizador, FromMenu);
            return Resposta;
        }

        /// <summary>
        /// Issues each document in turn through CriaDocumento. A failure becomes a report entry
        /// carrying the exception message and does not undo documents already issued.
        /// </summary>
        public List<RelatorioProcessamentoDocs> CriaDocumentos(AgendaPagamento Agenda, List<Documento> LstDadosDoc, String IDUtilizador, String FromMenu, AcessoServico DadosAcesso)
        {
            var resultado = new List<RelatorioProcessamentoDocs>(); 

            foreach (Documento DadosDoc in LstDadosDoc)
            {
                DateTime Dt = DateTime.Now; 
                try
                {
                    var Resultado = CriaDocumento(Agenda, DadosDoc, IDUtilizador, FromMenu, DadosAcesso);
                    Documento Documento = Resultado.Dados;
                    resultado.Add(new RelatorioProcessamentoDocs(Agenda.Id, Dt, DadosDoc.DocGuid, Documento.DataDoc, Documento.IDdoc,
                        DadosDoc.TipoDocumento, DadosDoc.Serie, Documento.Numero, Resultado.Message, DadosDoc.Cliente.Nome, DadosDoc.Cliente.Nif, true, IDUtilizador, Documento.TotalDocumento));
                    
                }
                catch (Exception ex)
                {
                    resultado.Add(new RelatorioProcessamentoDocs(Agenda.Id, Dt, DadosDoc.DocGuid, DadosDoc.DataDoc, "", DadosDoc.TipoDocumento, DadosDoc.Serie, DadosDoc.Numero, ex.Message,
                        DadosDoc.Cliente.Nome, DadosDoc.Cliente.Nif, false, IDUtilizador, 0));
                }
            }
            
            return resultado; 
        }
        #endregion

    }
}
