/*
 * Keeps the payment schedule identified by Id, IdAluno and AnoLetivo. It holds schedule lines
 * (LinhasAgenda), each tied to a generated document through DocGerado, plus three side lists:
 * LstNotasCredito, LstNotasDebito and LstPendentes, each entry carrying its own receipts. The
 * query methods walk these four collections to build pending-balance lists, receipt groupings,
 * current-account rows and document lists, with labels made of TipoDocumentosHelper.GetTipoDoc
 * plus series and number. The recovery methods send the GUIDs of earlier generation requests to
 * WsFaturacaoDocumentosV2, copy the identity of each document found back onto its line or note,
 * clear GUIDs that produced nothing and save through AgendasDePagamentos. Some readers also write:
 * GetRecibos and GetContaCorrente first add placeholder self-liquidation receipts, so the results
 * of later calls depend on whether these ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.ExternalServices.Domain;
using InovarMais.Core.Extensions.Collections;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.Helpers;
using Faturacao.API.V1;

namespace Faturacao
{
    /// <summary>
    /// Every collection here is a plain public List, so other code can replace any of them with
    /// null; the Adiciona* methods re-create a null list before adding, but most query methods call
    /// FindAll on the lists directly.
    /// </summary>
    public class AgendaPagamento
    {
        /// <summary>
        /// Written onto each line copied by CopiaLinhasPlano or CriaLinhasDocumento as its
        /// IdAgenda, and onto generated credit-note documents as RefIdAgenda; a value of 0 makes
        /// ReparaLinhasAgendaSemIdAgenda do nothing.
        /// </summary>
        public Int32 Id { get; set; }
        

        public Int32 IdAluno { get; set; }


        /// <summary>
        /// Turned into a string to form the year of every GuidPedidos request and the AnoEconomico
        /// of the documents built in GeraNotasCreditoProcessar.
        /// </summary>
        public int AnoLetivo { get; set; }

        /// <summary>
        /// Several lines can point to the same generated document, so most readers drop repeats by
        /// DocGerado.IDdoc, by the built label or by Fatura before they emit anything per document.
        /// </summary>
        public List<LinhaAgenda> LinhasAgenda { get; set; }

        /// <summary>
        /// Credit notes recovered from the service are stored with a negative Valor; readers that
        /// must not depend on the sign use Math.Abs.
        /// </summary>
        public List<DetalheNotaCredito> LstNotasCredito { get; set; }

        /// <summary>
        /// Debit notes use the same DetalheNotaCredito type as credit notes; only the list an entry
        /// sits in tells the two apart.
        /// </summary>
        public List<DetalheNotaCredito> LstNotasDebito { get; set; }

        /// <summary>
        /// Other pending documents per client. In GetContaCorrente their side of the ledger depends
        /// on TipoDoc, not on the sign of Valor.
        /// </summary>
        public List<DetalheDocPendendes> LstPendentes { get; set; }



        public Guid ConcurrencyToken { get; set; }

        /// <summary>
        /// Creating all four lists here lets the methods that call FindAll, Find or Count with no
        /// null check work on a freshly built instance.
        /// </summary>
        public AgendaPagamento()
        {
            LinhasAgenda = new List<LinhaAgenda>();
            LstNotasCredito = new List<DetalheNotaCredito>();
            LstNotasDebito= new List<DetalheNotaCredito>();
            LstPendentes = new List<DetalheDocPendendes>();
            // Starting NIF as an empty string rather than null keeps the comparison in
            // VerificaAlterouNifAlunoComDocumentos a plain string comparison.
            NIF = "";
        }

        /// <summary>
        /// Compared by VerificaAlterouNifAlunoComDocumentos with the incoming NIF to detect a
        /// change of client once documents exist.
        /// </summary>
        public string NIF { get; set; }

        /// <summary>
        /// Chaining to this() creates the four empty lists before the identifying fields are
        /// assigned.
        /// </summary>
        public AgendaPagamento(Int32 IdAgenda, Int32 IdAluno, int AnoLetivo,string Nif) : this()
        {
            this.IdAluno = IdAluno;
            this.AnoLetivo = AnoLetivo;
            this.Id = IdAgenda;
            this.NIF = Nif;

           
        }

        


        /// <summary>
        /// Appends a fully described credit note and passes false as the last constructor argument.
        /// Nothing checks for an existing entry with the same LinhaGuid or number, so calling twice
        /// stores two entries.
        /// </summary>
        public void AdicionaNotaCredito(DateTime DataDoc, string Id, string TipoDoc, string Serie, int Numero, double valor, string Nif, string LinhaGuid)
        {
            // Re-created when null because the property has a public setter and may have been
            // replaced after construction.
            if (this.LstNotasCredito==null)
            {
                this.LstNotasCredito=new List<DetalheNotaCredito>();
            }
            DetalheNotaCredito NotaCredito = new DetalheNotaCredito(DataDoc, Id, TipoDoc, Serie, Numero, valor, Nif,LinhaGuid,false);
            this.LstNotasCredito.Add(NotaCredito);
        }
        /// <summary>
        /// Same as AdicionaNotaCredito but targets LstNotasDebito; the entry is still a
        /// DetalheNotaCredito.
        /// </summary>
        public void AdicionaNotaDebito(DateTime DataDoc, string Id, string TipoDoc, string Serie, int Numero, double valor, string Nif, string LinhaGuid)
        {
            if (this.LstNotasDebito == null)
            {
                this.LstNotasDebito = new List<DetalheNotaCredito>();
            }
            DetalheNotaCredito NotaDebito = new DetalheNotaCredito(DataDoc, Id, TipoDoc, Serie, Numero, valor, Nif, LinhaGuid, false);
            this.LstNotasDebito.Add(NotaDebito);
        }
        /// <summary>
        /// Same pattern for LstPendentes, with the client name stored as well.
        /// </summary>
        public void AdicionaDocumentoPendente(DateTime DataDoc, string Id, string TipoDoc, string Serie, int Numero, double valor, string Nif, string LinhaGuid,string NomeCliente)
        {
            if (this.LstPendentes == null)
            {
                this.LstPendentes = new List<DetalheDocPendendes>();
            }
            DetalheDocPendendes Pen = new DetalheDocPendendes(DataDoc, Id, TipoDoc, Serie, Numero, valor, Nif, LinhaGuid, NomeCliente,false);
            this.LstPendentes.Add(Pen);
        }

        /// <summary>
        /// Overload that adds a placeholder holding only LinhaGuid and the NIF, and returns the
        /// same instance that sits in the list, so the caller can fill it in later with
        /// SetDetalhesNota and the list sees the change.
        /// </summary>
        public DetalheNotaCredito AdicionaNotaCredito(string LinhaGuid, string Nif)
        {
            if (this.LstNotasCredito == null)
            {
                this.LstNotasCredito = new List<DetalheNotaCredito>();
            }
            // The other fields keep the defaults of DetalheNotaCredito until SetDetalhesNota or
            // VerificaRecuperaDocumentos fills them; while IdDoc is empty and LinhaGuid is set,
            // GetListaGuidsNC reports the entry as an open request.
            DetalheNotaCredito NotaCredito = new DetalheNotaCredito();
            NotaCredito.LinhaGuid = LinhaGuid;
            NotaCredito.NifEntidade = Nif;
            this.LstNotasCredito.Add(NotaCredito);
            return NotaCredito;
        }
        /// <summary>
        /// Placeholder debit note, found later through GetListaGuidsND while its IdDoc is still
        /// empty.
        /// </summary>
        public DetalheNotaCredito AdicionaNotaDebito(string LinhaGuid, string Nif)
        {
            if (this.LstNotasDebito == null)
            {
                this.LstNotasDebito = new List<DetalheNotaCredito>();
            }
            DetalheNotaCredito NotaDebito = new DetalheNotaCredito();
            NotaDebito.LinhaGuid = LinhaGuid;
            NotaDebito.NifEntidade = Nif;
            this.LstNotasDebito.Add(NotaDebito);
            return NotaDebito;
        }
        /// <summary>
        /// Placeholder pending document. It is created without a document id, and GetContaCorrente
        /// and GetNotasLancamento still list it.
        /// </summary>
        public DetalheDocPendendes AdicionaDocumentoPendente(string LinhaGuid, string Nif, string NomeCliente)
        {
            if (this.LstPendentes == null)
            {
                this.LstPendentes = new List<DetalheDocPendendes>();
            }
            DetalheDocPendendes Pen = new DetalheDocPendendes();
            Pen.LinhaGuid = LinhaGuid;
            Pen.NifEntidade = Nif;
            Pen.NomeCliente = NomeCliente;
            this.LstPendentes.Add(Pen);
            return Pen;
        }

        /// <summary>
        /// Fills a note created by the placeholder overloads, and works for notes taken from either
        /// list. A null note is ignored without error; NifEntidade is overwritten, so the NIF given
        /// at creation can change here.
        /// </summary>
        public void SetDetalhesNota(ref DetalheNotaCredito NotaCredito, DateTime DataDoc, string Id, string TipoDoc, string Serie, int Numero, double valor, string Nif)
        {
            if (NotaCredito==null)
            {
                return;
            }

                NotaCredito.DataDoc = DataDoc;
            NotaCredito.IdDoc =Id;
            NotaCredito.TipoDoc = TipoDoc;
            NotaCredito.Serie = Serie;
            NotaCredito.Numero = Numero;
            NotaCredito.Valor = valor;
            NotaCredito.NifEntidade = Nif;
        }
        /// <summary>
        /// Pending-document counterpart of SetDetalhesNota, which also overwrites NomeCliente; a
        /// null entry is ignored.
        /// </summary>
        public void SetDetalhesDocumentoPendente(ref DetalheDocPendendes Pen, DateTime DataDoc, string Id, string TipoDoc, string Serie, int Numero, double valor, string Nif, string NomeCliente)
        {
            if (Pen == null)
            {
                return;
            }

            Pen.DataDoc = DataDoc;
            Pen.IdDoc = Id;
            Pen.TipoDoc = TipoDoc;
            Pen.Serie = Serie;
            Pen.Numero = Numero;
            Pen.Valor = valor;
            Pen.NifEntidade = Nif;
            Pen.NomeCliente = NomeCliente;
        }

        
        /// <summary>
        /// Turns each plan line into a schedule line and appends it, so existing lines are kept and
        /// calling twice duplicates them. The first argument is an empty string and the ninth is 0,
        /// the position that CopiaLinhasAgendaDocumento fills with IdResponsavel. The current Id
        /// goes in as the line's IdAgenda, so copying before Id is known leaves 0 there.
        /// </summary>
        public void CopiaLinhasPlano(List<LinhasPlano> Linhas)
        {
            if (this.LinhasAgenda == null)
            {
                this.LinhasAgenda = new List<LinhaAgenda>();
            }
            foreach (LinhasPlano linhaPlano in Linhas)
            {
                // The plan's credit-note and debit-note settings (flags, values, planned dates,
                // TxDescontoNC) are carried onto the line; GeraNotasCreditoProcessar later reads
                // NC and ValorNC from here.
                LinhaAgenda newLinha = new LinhaAgenda("", linhaPlano.IdPlano, linhaPlano.IdProduto, linhaPlano.NomeProduto, linhaPlano.Iva, linhaPlano.Valor, linhaPlano.DataFaturacaoEsperada, linhaPlano.AplicavelAte, 0, linhaPlano.Descricao, linhaPlano.Desconto, Id, linhaPlano.PrSD, linhaPlano.Referencia,linhaPlano.NotaCredito, linhaPlano.ValorNC,linhaPlano.DataPrevNC,linhaPlano.NotaDebito, linhaPlano.ValorND, linhaPlano.DataPrevND, linhaPlano.TxDescontoNC);
                this.LinhasAgenda.Add(newLinha);



            }
        }

        /// <summary>
        /// Adiciona Id da AgendaPagamentosa a todas as linhas caso estas estejaqm a 0
        /// </summary>
        /// <returns></returns>
        public int ReparaLinhasAgendaSemIdAgenda()
        {
            // An unsaved schedule (Id 0) has no id to spread, so the method returns 0 and changes
            // nothing.
            if (this.Id==0)
            {
                return 0;
            }
            if (this.LinhasAgenda!=null)
            {
                // A single line with IdAgenda 0 triggers the rewrite, and the loop then writes
                // this.Id onto every line, not only the zero ones. Example: Id 57 and lines with
                // IdAgenda 0, 57 and 12 all end with 57; with no zero line nothing is touched.
                bool Fix = this.LinhasAgenda.Exists(x => x.IdAgenda == 0);
                if (Fix)
                {
                    foreach (LinhaAgenda LinhaAgenda in this.LinhasAgenda)
                    {
                        LinhaAgenda.IdAgenda = this.Id;
                    }
                }
            }
            // Returns the schedule Id whether or not any line was rewritten, so the caller cannot
            // tell from the result whether a change happened.
            return this.Id;
        }

        /// <summary>
        /// Builds the open items of one client from four sources, in this order: schedule
        /// documents, credit notes, pending documents, debit notes. The result is not sorted.
        /// </summary>
        public List<DocumentosPendentes> GetPendentes(string Nif, string CnnIdent)
        {
            // Document types are stored as the description strings of TipoDocumento, so every type
            // filter in this class compares against GetEnumDescription output.
            string TipoNC = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);

            
            List<DocumentosPendentes> LstPendentes = new List<DocumentosPendentes>();
            // Lines count only while DevValorPorRegularizar() is strictly positive; credit-note
            // lines are excluded because credit notes are reported from LstNotasCredito below.
            List<LinhaAgenda> Lst = this.LinhasAgenda.FindAll(x=>x.DevValorPorRegularizar()>0 && x.DocGerado.NifEntidade ==Nif && x.DocGerado.TipoDoc!=TipoNC);

            // Only the key is used to drop repeats. Lines of the same document build the same
            // label, so the first line met decides the document's entry, including the outstanding
            // value taken from that line's DevValorPorRegularizar().
            Dictionary<string, string> DcIdJaExiste = new Dictionary<string, string>();
            foreach (LinhaAgenda LinhaAgenda in Lst)
            {
                DocumentosPendentes LinhaDocPendente;
                string Descricao = TipoDocumentosHelper.GetTipoDoc(LinhaAgenda.DocGerado.IDdoc, LinhaAgenda.DocGerado.TipoDoc, CnnIdent) +
                            " " + LinhaAgenda.DocGerado.Serie + "/" + LinhaAgenda.DocGerado.Numero;
                // Example: two lines of one document both build the same label; only the first
                // creates an entry, and the second is skipped.
                if (!DcIdJaExiste.ContainsKey(Descricao))
                {
                    LinhaDocPendente = new DocumentosPendentes(LinhaAgenda.DocGerado.IDdoc, LinhaAgenda.DocGerado.DataDoc, Descricao,
                     LinhaAgenda.DocGerado.TotalDocumento, LinhaAgenda.DevValorPorRegularizar(), LinhaAgenda.DocGerado.NifEntidade, LinhaAgenda.DocGerado.Numero, LinhaAgenda.DocGerado.TipoDoc, 
                     LinhaAgenda.DocGerado.Serie, LinhaAgenda.DocGerado.NomeCliente, LinhaAgenda.DocGerado.ModoPag);
                    LstPendentes.Add(LinhaDocPendente);
                    DcIdJaExiste.Add(Descricao, LinhaAgenda.IdResponsavel.ToString());
                }
            }
            // Notes count while their outstanding amount is non-zero in either direction, because
            // credit notes carry negative values. Notes are not checked for repeats, and each
            // matching note gives one entry with empty client name and payment mode.
            List<DetalheNotaCredito> LstNC = this.LstNotasCredito.FindAll(x=>Math.Abs(x.DevValorPorRegularizar())>0 && x.NifEntidade== Nif);
            foreach (DetalheNotaCredito Nota in LstNC)
            {

                string Descricao = TipoDocumentosHelper.GetTipoDoc(Nota.IdDoc, Nota.TipoDoc, CnnIdent) + " " + Nota.Serie + "/" + Nota.Numero;
                DocumentosPendentes LinhaDocPendente = new DocumentosPendentes(Nota.IdDoc, Nota.DataDoc, Descricao,
                 Nota.Valor, Nota.DevValorPorRegularizar(), Nota.NifEntidade, Nota.Numero, Nota.TipoDoc, Nota.Serie,"","");
                LstPendentes.Add(LinhaDocPendente);
            }
            // Pending documents pass their stored NomeCliente through; payment mode stays empty.
            List<DetalheDocPendendes> LstPen = this.LstPendentes.FindAll(x => Math.Abs(x.DevValorPorRegularizar()) > 0 && x.NifEntidade == Nif);
            foreach (DetalheDocPendendes Nota in LstPen)
            {

                string Descricao = TipoDocumentosHelper.GetTipoDoc(Nota.IdDoc, Nota.TipoDoc, CnnIdent) + " " + Nota.Serie + "/" + Nota.Numero;
                DocumentosPendentes LinhaDocPendente = new DocumentosPendentes(Nota.IdDoc, Nota.DataDoc, Descricao,
                 Nota.Valor, Nota.DevValorPorRegularizar(), Nota.NifEntidade, Nota.Numero, Nota.TipoDoc, Nota.Serie, Nota.NomeCliente,"");
                LstPendentes.Add(LinhaDocPendente);
            }
            // Debit notes follow the same rule as credit notes, so a non-zero outstanding amount
            // of either sign is listed.
            List<DetalheNotaCredito> LstND = this.LstNotasDebito.FindAll(x=>Math.Abs(x.DevValorPorRegularizar())>0 && x.NifEntidade == Nif);
            foreach (DetalheNotaCredito Nota in LstND)
            {

                string Descricao = TipoDocumentosHelper.GetTipoDoc(Nota.IdDoc, Nota.TipoDoc, CnnIdent) + " " + Nota.Serie + "/" + Nota.Numero;
                DocumentosPendentes LinhaDocPendente = new DocumentosPendentes(Nota.IdDoc, Nota.DataDoc, Descricao,
                 Nota.Valor, Nota.DevValorPorRegularizar(), Nota.NifEntidade, Nota.Numero, Nota.TipoDoc, Nota.Serie,"","");
                LstPendentes.Add(LinhaDocPendente);
            }
            // The local list hides the LstPendentes field inside this method; only the field is
            // read in the loop above.
            return LstPendentes;
        }
        #region Recibos de Venda
        /// <summary>
        /// Lists the entries of LstPendentes as Documento objects, whatever their outstanding
        /// value, with cancelled ones flagged through Anulado.
        /// </summary>
        public List<Documento> GetNotasLancamento(string CnnIdent)
        {
            List<Documento> LDoc = new List<Documento>();
            if (LinhasAgenda == null)
            {
                return LDoc;
            }
            // Iterates LstPendentes directly; the guard above returns early only when LinhasAgenda
            // is null.
            foreach (DetalheDocPendendes Nota in this.LstPendentes)
            {
                Documento LinhaDoc = new Documento();
                LinhaDoc.Cliente.Nif = Nota.NifEntidade;
                LinhaDoc.Cliente.Nome = Nota.NomeCliente;
                LinhaDoc.IDdoc = Nota.IdDoc;

                LinhaDoc.Numero = Nota.Numero;
                LinhaDoc.TipoDocumento = Nota.TipoDoc;
                LinhaDoc.Serie = Nota.Serie;
                LinhaDoc.DataDoc = Nota.DataDoc;
                LinhaDoc.TotalDocumento = Nota.Valor;
                // The label is rebuilt from the document id and type through TipoDocumentosHelper
                // and the connection named by CnnIdent, not read from a stored description.
                LinhaDoc.DescricaoDoc = TipoDocumentosHelper.GetTipoDoc(LinhaDoc.IDdoc, LinhaDoc.TipoDocumento, CnnIdent) + " " + LinhaDoc.Serie + "/" + LinhaDoc.Numero;

                LinhaDoc.ModoPag = "";
                LinhaDoc.Anulado = Nota.Anulado;

                LDoc.Add(LinhaDoc);
            }
            // Sorting by client name and then NIF groups each client's entries; OrderBy is stable,
            // so entries with the same name and NIF keep their list order.
            LDoc = LDoc.OrderBy(x => x.Cliente.Nome).ThenBy(y => y.Cliente.Nif).ToList();
            return LDoc;
        }
        /// <summary>
        /// Same collection as GetPendentes(Nif, CnnIdent) with no NIF filter. The repeat check is
        /// still by label, so two clients' documents with the same label would collapse into one
        /// entry.
        /// </summary>
        public List<DocumentosPendentes> GetPendentes(string CnnIdent)
        {
            string TipoNC = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);


            List<DocumentosPendentes> LstPendentes = new List<DocumentosPendentes>();
            // As in the NIF overload, lines count only while DevValorPorRegularizar() is above
            // zero, and credit-note lines are left to LstNotasCredito.
            List<LinhaAgenda> Lst = this.LinhasAgenda.FindAll(x => x.DevValorPorRegularizar() > 0 && x.DocGerado.TipoDoc != TipoNC);

            Dictionary<string, string> DcIdJaExiste = new Dictionary<string, string>();
            foreach (LinhaAgenda LinhaAgenda in Lst)
            {
                DocumentosPendentes LinhaDocPendente;
                string Descricao = TipoDocumentosHelper.GetTipoDoc(LinhaAgenda.DocGerado.IDdoc, LinhaAgenda.DocGerado.TipoDoc, CnnIdent) +
                            " " + LinhaAgenda.DocGerado.Serie + "/" + LinhaAgenda.DocGerado.Numero;
                if (!DcIdJaExiste.ContainsKey(Descricao))
                {
                    LinhaDocPendente = new DocumentosPendentes(LinhaAgenda.DocGerado.IDdoc, LinhaAgenda.DocGerado.DataDoc, Descricao,
                     LinhaAgenda.DocGerado.TotalDocumento, LinhaAgenda.DevValorPorRegularizar(), LinhaAgenda.DocGerado.NifEntidade, LinhaAgenda.DocGerado.Numero, LinhaAgenda.DocGerado.TipoDoc,
                     LinhaAgenda.DocGerado.Serie, LinhaAgenda.DocGerado.NomeCliente, LinhaAgenda.DocGerado.ModoPag);
                    LstPendentes.Add(LinhaDocPendente);
                    DcIdJaExiste.Add(Descricao, LinhaAgenda.IdResponsavel.ToString());
                }
            }
            // Every note and pending document with a non-zero outstanding amount is listed, for
            // all clients.
            List<DetalheNotaCredito> LstNC = this.LstNotasCredito.FindAll(x => Math.Abs(x.DevValorPorRegularizar()) > 0);
            foreach (DetalheNotaCredito Nota in LstNC)
            {

                string Descricao = TipoDocumentosHelper.GetTipoDoc(Nota.IdDoc, Nota.TipoDoc, CnnIdent) + " " + Nota.Serie + "/" + Nota.Numero;
                DocumentosPendentes LinhaDocPendente = new DocumentosPendentes(Nota.IdDoc, Nota.DataDoc, Descricao,
                 Nota.Valor, Nota.DevValorPorRegularizar(), Nota.NifEntidade, Nota.Numero, Nota.TipoDoc, Nota.Serie,"","");
                LstPendentes.Add(LinhaDocPendente);
            }
            List<DetalheDocPendendes> LstPen = this.LstPendentes.FindAll(x => Math.Abs(x.DevValorPorRegularizar()) > 0);
            foreach (DetalheDocPendendes Nota in LstPen)
            {

                string Descricao = TipoDocumentosHelper.GetTipoDoc(Nota.IdDoc, Nota.TipoDoc, CnnIdent) + " " + Nota.Serie + "/" + Nota.Numero;
                DocumentosPendentes LinhaDocPendente = new DocumentosPendentes(Nota.IdDoc, Nota.DataDoc, Descricao,
                 Nota.Valor, Nota.DevValorPorRegularizar(), Nota.NifEntidade, Nota.Numero, Nota.TipoDoc, Nota.Serie, Nota.NomeCliente,"");
                LstPendentes.Add(LinhaDocPendente);
            }
            List<DetalheNotaCredito> LstND = this.LstNotasDebito.FindAll(x => Math.Abs(x.DevValorPorRegularizar()) > 0);
            foreach (DetalheNotaCredito Nota in LstND)
            {

                string Descricao = TipoDocumentosHelper.GetTipoDoc(Nota.IdDoc, Nota.TipoDoc, CnnIdent) + " " + Nota.Serie + "/" + Nota.Numero;
                DocumentosPendentes LinhaDocPendente = new DocumentosPendentes(Nota.IdDoc, Nota.DataDoc, Descricao,
                 Nota.Valor, Nota.DevValorPorRegularizar(), Nota.NifEntidade, Nota.Numero, Nota.TipoDoc, Nota.Serie,"","");
                LstPendentes.Add(LinhaDocPendente);
            }
            return LstPendentes;
        }
        /// <summary>
        /// Picks schedule documents that have no receipt yet, are of the Fatura type and have
        /// ModoPag "DD". DevValorPorRegularizar is reported but not used as a filter.
        /// </summary>
        public List<DocumentosPendentes> GetPendentesParaRemessasBancarias()
        {
            List<DocumentosPendentes> LstPendentes = new List<DocumentosPendentes>();
            // Only schedule lines are searched here, so notes and pending documents never appear
            // in this list.
            List<LinhaAgenda> Lst = this.LinhasAgenda.FindAll(x => x.Recibos.Count == 0 && x.DocGerado.TipoDoc == Utils.GetEnumDescription(TipoDocumento.Fatura) && x.DocGerado.ModoPag == "DD");

            Dictionary<string, string> DcIdJaExiste = new Dictionary<string, string>();
            foreach (LinhaAgenda LinhaAgenda in Lst)
            {
                DocumentosPendentes LinhaDocPendente;
                // The stored Fatura text is both the label and the repeat key, so no CnnIdent
                // lookup is needed; lines whose Fatura is equal merge into one entry.
                string Descricao = LinhaAgenda.Fatura;
                if (!DcIdJaExiste.ContainsKey(Descricao))
                {
                    LinhaDocPendente = new DocumentosPendentes(LinhaAgenda.DocGerado.IDdoc, LinhaAgenda.DocGerado.DataDoc, Descricao,
                     LinhaAgenda.DocGerado.TotalDocumento, LinhaAgenda.DevValorPorRegularizar(), LinhaAgenda.DocGerado.NifEntidade, LinhaAgenda.DocGerado.Numero, LinhaAgenda.DocGerado.TipoDoc,
                     LinhaAgenda.DocGerado.Serie, LinhaAgenda.DocGerado.NomeCliente, LinhaAgenda.DocGerado.ModoPag);
                    LstPendentes.Add(LinhaDocPendente);
                    DcIdJaExiste.Add(LinhaAgenda.Fatura, LinhaAgenda.IdResponsavel.ToString());
                }
            }
            return LstPendentes;
        }
        /// <summary>
        /// Groups every receipt attached anywhere in the schedule into Recibos objects keyed by
        /// receipt Id, each with one LinhaRecibo per document it pays, sorted by date and then
        /// label. Returns null, not an empty list, when LinhasAgenda is null.
        /// </summary>
        public List<Faturacao.ExternalServices.Domain.Recibos> GetRecibos(string CnnIdent)
        {
            if (this.LinhasAgenda == null)
            {
                return null;
            }

            
            string TipoNC = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);

            // Adds placeholder self-liquidation receipts to uncancelled Fatura-Recibo lines before
            // reading, so those documents show as settled; this change stays on the lines after
            // the call.
            AdicionaLiqFaturasReciboSemRecibos();
            // Credit-note lines are skipped here because their receipts are read from
            // LstNotasCredito.
            List<LinhaAgenda> LAg = this.LinhasAgenda.FindAll(x => x.Recibos.Count > 0 && x.DocGerado.TipoDoc!=TipoNC);
            List<DetalheNotaCredito> LNc = this.LstNotasCredito.FindAll(x => x.ListaRecibos.Count > 0);
            List<DetalheDocPendendes> LPen = this.LstPendentes.FindAll(x => x.ListaRecibos.Count > 0);
            List<DetalheNotaCredito> LNd = this.LstNotasDebito.FindAll(x => x.ListaRecibos.Count > 0);
            // AdicionaRecibo attaches the same receipt to every line of a document, so lines are
            // reduced to one per DocGerado.IDdoc. Example: a three-line document paid by R1 for
            // 100 yields one LinhaRecibo of 100 instead of three.
            Dictionary<string, string> DcDocs = new Dictionary<string, string>();
            List<LinhaAgenda> Lst = new List<LinhaAgenda>();
            foreach (LinhaAgenda Ag in LAg)
            {
                if (!DcDocs.ContainsKey(Ag.DocGerado.IDdoc))
                {
                    Lst.Add(Ag);
                    DcDocs.Add(Ag.DocGerado.IDdoc, Ag.DocGerado.IDdoc);
                }
            }

            List<Faturacao.ExternalServices.Domain.Recibos> lstRecibos = new List<Faturacao.ExternalServices.Domain.Recibos>();

            // Receipts are merged by Id: a receipt found again under another document only gains a
            // line. Entries with equal Id, including placeholders that share an empty Id, become
            // lines of one Recibos.
            foreach (LinhaAgenda LinhaAg in Lst)
            {
                foreach (Recibos Rec in LinhaAg.Recibos)
                {

                    // A linear search over the receipts built so far, repeated for every receipt
                    // on every document.
                    Faturacao.ExternalServices.Domain.Recibos Recibo = lstRecibos.Find(x => x.Id == Rec.Id );
                    if (Recibo == null)
                    {
                        Recibo = new Faturacao.ExternalServices.Domain.Recibos();
                        Recibo.Id = Rec.Id;
                        Recibo.DataDoc = Rec.Data;
                        Recibo.DescricaoDoc = TipoDocumentosHelper.GetTipoDoc(Rec.Id, Rec.TipoDoc, CnnIdent) + " " + Rec.Serie + "/" + Rec.Numero;
                        Recibo.NifEntidade = "";
                        // The receipt's NifEntidade comes from the first document that brought it
                        // in; later documents paid by the same receipt do not change it.
                        if (LinhaAg.DocGerado != null)
                        {
                            Recibo.NifEntidade = LinhaAg.DocGerado.NifEntidade;
                        }
                        Recibo.TipoDoc = Rec.TipoDoc;
                        Recibo.Serie = Rec.Serie;
                        Recibo.Numero = Rec.Numero;
                        Recibo.Linhas = new List<LinhaRecibo>();
                        LinhaRecibo LinhaRecibo = new LinhaRecibo();
                        // Only receipt lines that come from schedule documents keep a DocOriginal
                        // reference; the lines built for notes and pending documents carry only a
                        // value.
                        LinhaRecibo.DocOriginal = LinhaAg.DocGerado;
                        LinhaRecibo.Valor = Rec.ValorPago;
                        Recibo.Linhas.Add(LinhaRecibo);
                        lstRecibos.Add(Recibo);
                    }
                    else
                    {
                        Faturacao.ExternalServices.Domain.LinhaRecibo LinhaRecibo = new LinhaRecibo();
                        LinhaRecibo.DocOriginal = LinhaAg.DocGerado;
                        LinhaRecibo.Valor = Rec.ValorPago;
                        Recibo.Linhas.Add(LinhaRecibo);
                    }
                }


            }
            // Credit notes are not reduced by IDdoc, since AdicionaRecibo attaches a receipt to at
            // most one matching note per call.
            foreach (DetalheNotaCredito Nota in LNc)
            {
                foreach (Recibos Rec in Nota.ListaRecibos)
                {

                    Faturacao.ExternalServices.Domain.Recibos Recibo = lstRecibos.Find(x => x.Id == Rec.Id );
                    if (Recibo == null)
                    {
                        Recibo = new Faturacao.ExternalServices.Domain.Recibos();
                        Recibo.Id = Rec.Id;
                        Recibo.DataDoc = Rec.Data;
                        Recibo.DescricaoDoc = TipoDocumentosHelper.GetTipoDoc(Rec.Id, Rec.TipoDoc, CnnIdent) + " " + Rec.Serie + "/" + Rec.Numero;
                        Recibo.NifEntidade = Nota.NifEntidade;
                        Recibo.TipoDoc = Rec.TipoDoc;
                        Recibo.Serie = Rec.Serie;
                        Recibo.Numero = Rec.Numero;
                        Recibo.Linhas = new List<LinhaRecibo>();


                        Faturacao.ExternalServices.Domain.LinhaRecibo LinhaRecibo = new LinhaRecibo();
                        LinhaRecibo.Valor = Rec.ValorPago;
                        Recibo.Linhas.Add(LinhaRecibo);
                        lstRecibos.Add(Recibo);
                    }
                    else
                    {
                        Faturacao.ExternalServices.Domain.LinhaRecibo LinhaRecibo = new LinhaRecibo();
                        LinhaRecibo.Valor = Rec.ValorPago;
                        Recibo.Linhas.Add(LinhaRecibo);
                    }
                    
                }


            }
            // Pending documents contribute their receipts the same way, with the receipt's NIF
            // taken from the document when the receipt is first seen.
            foreach (DetalheDocPendendes Doc in LPen)
            {
                foreach (Recibos Rec in Doc.ListaRecibos)
                {
                    
                    Faturacao.ExternalServices.Domain.Recibos Recibo = lstRecibos.Find(x => x.Id == Rec.Id);
                    if (Recibo == null)
                    {
                        Recibo = new Faturacao.ExternalServices.Domain.Recibos();
                        Recibo.Id = Rec.Id;
                        Recibo.DataDoc = Rec.Data;
                        Recibo.DescricaoDoc = TipoDocumentosHelper.GetTipoDoc(Rec.Id, Rec.TipoDoc, CnnIdent) + " " + Rec.Serie + "/" + Rec.Numero;
                        Recibo.NifEntidade = Doc.NifEntidade;
                        Recibo.TipoDoc = Rec.TipoDoc;
                        Recibo.Serie = Rec.Serie;
                        Recibo.Numero = Rec.Numero;
                        Recibo.Linhas = new List<LinhaRecibo>();
                        LinhaRecibo LinhaRecibo = new LinhaRecibo();
                        LinhaRecibo.Valor = Rec.ValorPago;
                        Recibo.Linhas.Add(LinhaRecibo);
                        lstRecibos.Add(Recibo);
                    }
                    else
                    {
                        Faturacao.ExternalServices.Domain.LinhaRecibo LinhaRecibo = new LinhaRecibo();
                        LinhaRecibo.Valor = Rec.ValorPago;
                        Recibo.Linhas.Add(LinhaRecibo);
                    }
                    
                }


            }

            // Debit notes are processed last, so a receipt already created from an earlier source
            // keeps that source's NIF and date.
            foreach (DetalheNotaCredito Doc in LNd)
            {
                foreach (Recibos Rec in Doc.ListaRecibos)
                {
                    
                    Faturacao.ExternalServices.Domain.Recibos Recibo = lstRecibos.Find(x => x.Id == Rec.Id );
                    if (Recibo == null)
                    {
                        Recibo = new Faturacao.ExternalServices.Domain.Recibos();
                        Recibo.Id = Rec.Id;
                        Recibo.DataDoc = Rec.Data;
                        Recibo.DescricaoDoc = TipoDocumentosHelper.GetTipoDoc(Rec.Id, Rec.TipoDoc, CnnIdent) + " " + Rec.Serie + "/" + Rec.Numero;
                        Recibo.NifEntidade = Doc.NifEntidade;
                        Recibo.TipoDoc = Rec.TipoDoc;
                        Recibo.Serie = Rec.Serie;
                        Recibo.Numero = Rec.Numero;
                        Recibo.Linhas = new List<LinhaRecibo>();
                        LinhaRecibo LinhaRecibo = new LinhaRecibo();
                        LinhaRecibo.Valor = Rec.ValorPago;
                        Recibo.Linhas.Add(LinhaRecibo);
                        lstRecibos.Add(Recibo);
                    }
                    else
                    {
                        Faturacao.ExternalServices.Domain.LinhaRecibo LinhaRecibo = new LinhaRecibo();
                        LinhaRecibo.Valor = Rec.ValorPago;
                        Recibo.Linhas.Add(LinhaRecibo);
                    }
                    
                }


            }

            // Sorting by date and then label gives the order that GetContaCorrente later merges
            // into its rows.
            lstRecibos= lstRecibos.OrderBy(x => x.DataDoc).ThenBy(y => y.DescricaoDoc).ToList();
            return lstRecibos;
        }
        #endregion
        /// <summary>
        /// Sums GetTotal() of every grouped receipt, for all clients. It relies on GetRecibos and
        /// so triggers its placeholder side effect.
        /// </summary>
        public double GetTotalLiquidado(string CnnIdent)
        {
            return GetRecibos(CnnIdent).Sum(x => x.GetTotal());
        }

        /// <summary>
        /// Filters on the receipt's NifEntidade, which GetRecibos takes from the first document the
        /// receipt pays.
        /// </summary>
        public double GetTotalLiquidado(string Nif, string CnnIdent)
        {
            return GetRecibos(CnnIdent).FindAll(y => y.NifEntidade == Nif).Sum(x => x.GetTotal());
        }

        /// <summary>
        /// Sums the line values, not the document totals, of lines that carry a document id and
        /// whose generated document belongs to the NIF. The filter reads the line's IDdoc while the
        /// NIF comes from DocGerado.
        /// </summary>
        public double GetTotalFaturado(string Nif)
        {
            List<LinhaAgenda> Linhas = this.LinhasAgenda.FindAll(x => x.DocGerado.NifEntidade == Nif && x.IDdoc != "");
            return Linhas.Sum(y => y.Valor);

        }

        /// <summary>
        /// Adds up the Pendente of every entry from GetPendentes(Nif, CnnIdent); notes enter with
        /// whatever sign they carry, so negative credit-note amounts lower the total.
        /// </summary>
        public double GetTotalDivida(string Nif, string CnnIdent)
        {

            return GetPendentes(Nif, CnnIdent).Sum(x => x.Pendente);
        }
        /// <summary>
        /// Math.Abs makes the total independent of the sign convention of stored credit notes; a
        /// null list gives 0.
        /// </summary>
        public double GetTotalNotasCreditoCliente(string Nif)
        {
            if (this.LstNotasCredito == null)
            {
                return 0;
            }
            return this.LstNotasCredito.FindAll(x => x.NifEntidade == Nif).Sum(y => Math.Abs(y.Valor));
        }
        /// <summary>
        /// Same calculation over LstNotasDebito; a null list gives 0.
        /// </summary>
        public double GetTotalNotasDebitoCliente(string Nif)
        {
            if (this.LstNotasDebito == null)
            {
                return 0;
            }
            return this.LstNotasDebito.FindAll(x => x.NifEntidade == Nif).Sum(y => Math.Abs(y.Valor));
        }


            /// <summary>
            /// Builds the client ledger rows: each document is a debit, each receipt and credit
            /// note a credit, and pending documents and debit notes follow their own rules. Every
            /// row's Saldo is Credito minus Debito for that row alone. The rows are merged and
            /// sorted by date and label. Returns null when LinhasAgenda is null.
            /// </summary>
            public List<ContaCorrente> GetContaCorrente(string CnnIdent)
        {
            List<ContaCorrente> LstContaCorrente = new List<ContaCorrente>();
            if (LinhasAgenda == null)
            {
                // Unlike the Get* document lists, which return an empty list, this early exit
                // returns null.
                return null;
            }
            string TipoNC = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
            // Lines without a document id and credit-note lines are skipped; each remaining
            // document is kept once, through the first of its lines.
            List<LinhaAgenda> Lst = this.LinhasAgenda.FindAll(x => x.DocGerado.IDdoc != "" && x.DocGerado.TipoDoc != TipoNC);
            Dictionary<string, string> DcDocs = new Dictionary<string, string>();
            List<LinhaAgenda> LstComValorSemDuplicação = new List<LinhaAgenda>();
            foreach (LinhaAgenda Ag in Lst)
            {
                if (!DcDocs.ContainsKey(Ag.DocGerado.IDdoc))
                {
                    LstComValorSemDuplicação.Add(Ag);
                    DcDocs.Add(Ag.DocGerado.IDdoc, Ag.DocGerado.IDdoc);
                }
            }

            #region Documentos

            // Calling GetRecibos here also adds the placeholder self-liquidation receipts to the
            // lines.
            List<Faturacao.ExternalServices.Domain.Recibos> LstRecibos = GetRecibos(CnnIdent);
            foreach (LinhaAgenda LinhaAg in LstComValorSemDuplicação)
            {
                ContaCorrente ObjCc = new ContaCorrente();
                ObjCc.Documento = TipoDocumentosHelper.GetTipoDoc(LinhaAg.DocGerado.IDdoc, LinhaAg.DocGerado.TipoDoc, CnnIdent) +
                    " " + LinhaAg.DocGerado.Serie + "/" + LinhaAg.DocGerado.Numero;
                ObjCc.DataDoc = LinhaAg.DocGerado.DataDoc;
                ObjCc.Credito = 0;
                // The document total, not the line value, is the debit. Example: TotalDocumento
                // 120 gives Debito 120 and Saldo -120.
                ObjCc.Debito = LinhaAg.DocGerado.TotalDocumento;
                ObjCc.IdDoc = LinhaAg.DocGerado.IDdoc;
                ObjCc.NifCliente = LinhaAg.DocGerado.NifEntidade;
                ObjCc.Numero = LinhaAg.DocGerado.Numero;
                ObjCc.Saldo = ObjCc.Credito - ObjCc.Debito;
                ObjCc.Serie = LinhaAg.DocGerado.Serie;
                ObjCc.TipoDoc = LinhaAg.DocGerado.TipoDoc;
                ObjCc.NomeCliente = LinhaAg.DocGerado.NomeCliente;
                LstContaCorrente.Add(ObjCc);

                // A cancelled document keeps its original row and gets an opposite row, so the two
                // cancel out in the running balance.
                if (LinhaAg.DocGerado.Anulado)
                {
                    ContaCorrente ObjCcAnulado = new ContaCorrente();
                    ObjCcAnulado.Documento = TipoDocumentosHelper.GetTipoDoc(LinhaAg.DocGerado.IDdoc, LinhaAg.DocGerado.TipoDoc, CnnIdent) +
                        " " + LinhaAg.DocGerado.Serie + "/" + LinhaAg.DocGerado.Numero;
                    ObjCcAnulado.DataDoc = LinhaAg.DocGerado.DataDoc;
                    ObjCcAnulado.Credito = 0;
                    ObjCcAnulado.Debito = LinhaAg.DocGerado.TotalDocumento*-1;
                    ObjCcAnulado.IdDoc = LinhaAg.DocGerado.IDdoc;
                    ObjCcAnulado.NifCliente = LinhaAg.DocGerado.NifEntidade;
                    ObjCcAnulado.Numero = LinhaAg.DocGerado.Numero;
                    ObjCcAnulado.Saldo = ObjCcAnulado.Credito - ObjCcAnulado.Debito;
                    ObjCcAnulado.Serie = LinhaAg.DocGerado.Serie;
                    ObjCcAnulado.TipoDoc = LinhaAg.DocGerado.TipoDoc;
                    ObjCcAnulado.NomeCliente = LinhaAg.DocGerado.NomeCliente;
                    LstContaCorrente.Add(ObjCcAnulado);
                }
            }
            #endregion
            #region recibos

            // One row per grouped receipt, using GetTotal() over all its lines.
            foreach (Faturacao.ExternalServices.Domain.Recibos Recibo in LstRecibos)
            {
                ContaCorrente ObjCC = new ContaCorrente();
                ObjCC.Documento = TipoDocumentosHelper.GetTipoDoc(Recibo.Id, Recibo.TipoDoc, CnnIdent) + " " + Recibo.Serie + "/" + Recibo.Numero;
                ObjCC.DataDoc = Recibo.DataDoc;
                double totalRecibo = Recibo.GetTotal();
                // A receipt of type "NPC" with a negative total moves to the debit side as a
                // positive amount; every other receipt is a credit of its total. Example: NPC
                // total -50 gives Debito 50 and Saldo -50; another type with total 80 gives
                // Credito 80 and Saldo 80.
                if (Recibo.TipoDoc=="NPC" && totalRecibo<0)
                {
           
                    ObjCC.Credito = 0;
                    ObjCC.Debito = Math.Abs(totalRecibo);
                }
                else
                {
                    // A negative total of a type other than "NPC" stays on the credit side as a
                    // negative credit.
                    ObjCC.Credito = totalRecibo;
                    ObjCC.Debito = 0;
                }
                ObjCC.IdDoc = Recibo.Id;
                ObjCC.NifCliente = Recibo.NifEntidade;
                ObjCC.Numero = Recibo.Numero;
                ObjCC.Saldo = ObjCC.Credito - ObjCC.Debito;
                ObjCC.Serie = Recibo.Serie;
                ObjCC.TipoDoc = Recibo.TipoDoc;
                LstContaCorrente.Add(ObjCC);
            }
            #endregion
            #region NotasCredito

            // Every credit note produces a row, including those whose IdDoc is still empty because
            // their generation request has no answer yet.
            foreach (Faturacao.ExternalServices.Domain.DetalheNotaCredito DetCredito in this.LstNotasCredito)
            {
                ContaCorrente ObjCC = new Faturacao.ExternalServices.Domain.ContaCorrente();
                ObjCC.Documento = TipoDocumentosHelper.GetTipoDoc(DetCredito.IdDoc, DetCredito.TipoDoc, CnnIdent) + " " + DetCredito.Serie + "/" + DetCredito.Numero;
                ObjCC.DataDoc = DetCredito.DataDoc;
                // Credit notes are stored negative, so the absolute value is used to post a
                // positive credit.
                ObjCC.Credito = Math.Abs(DetCredito.Valor);
                ObjCC.Debito = 0;
                ObjCC.IdDoc = DetCredito.IdDoc;
                ObjCC.NifCliente = DetCredito.NifEntidade;
                ObjCC.Numero = DetCredito.Numero;
                ObjCC.Saldo = ObjCC.Credito - ObjCC.Debito;
                ObjCC.Serie = DetCredito.Serie;
                ObjCC.TipoDoc = DetCredito.TipoDoc;
                LstContaCorrente.Add(ObjCC);
                //anulados deverão sair no registo
                if (DetCredito.Anulado)
                {
                    ContaCorrente ObjCCAnulado = new Faturacao.ExternalServices.Domain.ContaCorrente();
                    ObjCCAnulado.Documento = TipoDocumentosHelper.GetTipoDoc(DetCredito.IdDoc, DetCredito.TipoDoc, CnnIdent) + " " + DetCredito.Serie + "/" + DetCredito.Numero;
                    ObjCCAnulado.DataDoc = DetCredito.DataDoc;
                    // The reversing row is a negative credit. Example: Valor -30 gives rows with
                    // Credito 30 and Credito -30, whose Saldo values sum to zero.
                    ObjCCAnulado.Credito = Math.Abs(DetCredito.Valor) *-1;
                    ObjCCAnulado.Debito = 0;
                    ObjCCAnulado.IdDoc = DetCredito.IdDoc;
                    ObjCCAnulado.NifCliente = DetCredito.NifEntidade;
                    ObjCCAnulado.Numero = DetCredito.Numero;
                    ObjCCAnulado.Saldo = ObjCCAnulado.Credito - ObjCCAnulado.Debito;
                    ObjCCAnulado.Serie = DetCredito.Serie;
                    ObjCCAnulado.TipoDoc = DetCredito.TipoDoc;
                    LstContaCorrente.Add(ObjCCAnulado);
                }
            }
            #endregion
            #region Doc.Pendentes

            // Reads the LstPendentes field; pending documents have no Anulado branch, so each
            // produces exactly one row.
            foreach (Faturacao.ExternalServices.Domain.DetalheDocPendendes Doc in LstPendentes)
            {
                ContaCorrente ObjCC = new Faturacao.ExternalServices.Domain.ContaCorrente();
                ObjCC.Documento = TipoDocumentosHelper.GetTipoDoc(Doc.IdDoc, Doc.TipoDoc, CnnIdent) + " " + Doc.Serie + "/" + Doc.Numero;
                ObjCC.DataDoc = Doc.DataDoc;
                // Only the MovDebitoContaCorrenteFac type becomes a debit, using Valor as stored
                // (sign kept); any other type is credited with the absolute value.
                if (Doc.TipoDoc==Utils.GetEnumDescription(TipoDocumento.MovDebitoContaCorrenteFac))
                {
                    ObjCC.Credito = 0;
                    ObjCC.Debito = Doc.Valor;
                }
                else
                {
                    ObjCC.Credito = Math.Abs(Doc.Valor);
                    ObjCC.Debito = 0;
                }
                ObjCC.IdDoc = Doc.IdDoc;
                ObjCC.NifCliente = Doc.NifEntidade;
                ObjCC.Numero = Doc.Numero;
                ObjCC.Saldo = ObjCC.Credito - ObjCC.Debito;
                ObjCC.Serie = Doc.Serie;
                ObjCC.TipoDoc = Doc.TipoDoc;
                ObjCC.NomeCliente = Doc.NomeCliente;
                LstContaCorrente.Add(ObjCC);
            }
            #endregion
            #region NotasDebito

            // Debit notes are posted as positive debits whatever the sign of Valor, since recovery
            // stores them negative.
            foreach (Faturacao.ExternalServices.Domain.DetalheNotaCredito DetDebito in this.LstNotasDebito)
            {
                ContaCorrente ObjCC = new Faturacao.ExternalServices.Domain.ContaCorrente();
                ObjCC.Documento = TipoDocumentosHelper.GetTipoDoc(DetDebito.IdDoc, DetDebito.TipoDoc, CnnIdent) + " " + DetDebito.Serie + "/" + DetDebito.Numero;
                ObjCC.DataDoc = DetDebito.DataDoc;
                ObjCC.Credito = 0;
                ObjCC.Debito = Math.Abs(DetDebito.Valor);
                ObjCC.IdDoc = DetDebito.IdDoc;
                ObjCC.NifCliente = DetDebito.NifEntidade;
                ObjCC.Numero = DetDebito.Numero;
                ObjCC.Saldo = ObjCC.Credito - ObjCC.Debito;
                ObjCC.Serie = DetDebito.Serie;
                ObjCC.TipoDoc = DetDebito.TipoDoc;
                LstContaCorrente.Add(ObjCC);
                // A cancelled debit note gets a negative-debit row, so its two rows sum to a Saldo
                // of zero.
                if (DetDebito.Anulado)
                {
                    ContaCorrente ObjCCAnulado = new Faturacao.ExternalServices.Domain.ContaCorrente();
                    ObjCCAnulado.Documento = TipoDocumentosHelper.GetTipoDoc(DetDebito.IdDoc, DetDebito.TipoDoc, CnnIdent) + " " + DetDebito.Serie + "/" + DetDebito.Numero;
                    ObjCCAnulado.DataDoc = DetDebito.DataDoc;
                    ObjCCAnulado.Credito = 0;
                    ObjCCAnulado.Debito = Math.Abs(DetDebito.Valor) *-1;
                    ObjCCAnulado.IdDoc = DetDebito.IdDoc;
                    ObjCCAnulado.NifCliente = DetDebito.NifEntidade;
                    ObjCCAnulado.Numero = DetDebito.Numero;
                    ObjCCAnulado.Saldo = ObjCCAnulado.Credito - ObjCCAnulado.Debito;
                    ObjCCAnulado.Serie = DetDebito.Serie;
                    ObjCCAnulado.TipoDoc = DetDebito.TipoDoc;
                    LstContaCorrente.Add(ObjCCAnulado);
                }
            }
            #endregion

            // Rows from all sources are interleaved by date, and rows with the same date are
            // ordered by label; a document and its reversing row share both and stay in insertion
            // order.
            LstContaCorrente = LstContaCorrente.OrderBy(x => x.DataDoc).ThenBy(y => y.Documento).ToList();
            return LstContaCorrente;
        }

        /// <summary>
        /// Retorna uma lista com os pedidos associados a uma agenda que estão  a 0
        /// </summary>
        public List<GuidPedidos> GetListaGuidsSemDocumento()
        {
            // Each returned GuidPedidos pairs AnoLetivo as text with one line GUID;
            // VerificaRecuperaDocumentos sends these to the service and also uses them to decide
            // which GUIDs to clear.
            string TipoNC = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
            // Lines with a guid but no document name are requests that were sent and still have no
            // answer. Credit-note lines are left out. Duplicate guids are not removed here.
            List<LinhaAgenda> LstSemDocuemnto = this.LinhasAgenda.FindAll(x =>string.IsNullOrEmpty(x.Fatura) && !string.IsNullOrEmpty(x.LinhaGuid)  && x.DocGerado.TipoDoc!=TipoNC);
            List<GuidPedidos> LstGuids = new List<GuidPedidos>();
            List<string> LGuids = LstSemDocuemnto.Select(x => x.LinhaGuid).ToList();
            foreach (string Linha in LGuids)
            {
                // One request per line, so a document whose lines share a GUID yields that GUID
                // several times; callers that need distinct values apply Distinct themselves.
                LstGuids.Add(new GuidPedidos(this.AnoLetivo.ToString(), Linha));
            }
            return LstGuids;
        }
        /// <summary>
        /// Coloca a 0 o GUID das linhas que não existem no repositório
        /// Guarda agenda
        /// </summary>
        /// <param name="lstGuids"></param>
        public void CorrigeListaGuidsSemDocumento(List<string> lstGuids, AgendasDePagamentos ApiAgenda)
        {
            // Clears the GUID of every schedule line with no Fatura text whose GUID is in
            // lstGuids, skipping credit-note lines, and then saves the whole schedule through
            // ApiAgenda.
            string TipoNC = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
            List<LinhaAgenda> LstSemDocumento = this.LinhasAgenda.FindAll(x => string.IsNullOrEmpty(x.Fatura) && lstGuids.Contains(x.LinhaGuid) && x.DocGerado.TipoDoc!=TipoNC);
            // Lines with an empty GUID drop out of GetListaGuidsSemDocumento, so they are no
            // longer sent to the service on the next check.
            LstSemDocumento.ForEach(x => x.LinhaGuid = "");
            // The save runs even when no line matched, including when lstGuids is empty.
            ApiAgenda.Save(this);
        }

        /// <summary>
        /// Credit notes that have a request GUID but no IdDoc yet are the open credit-note
        /// requests; each becomes one GuidPedidos with AnoLetivo as its year.
        /// </summary>
        public List<GuidPedidos> GetListaGuidsNC()
        {
            List<DetalheNotaCredito> Lst = this.LstNotasCredito.FindAll(x => string.IsNullOrEmpty(x.IdDoc) && !string.IsNullOrEmpty(x.LinhaGuid));
            List<GuidPedidos> LstGuids = new List<GuidPedidos>();
            List<string> LGuids = Lst.Select(x => x.LinhaGuid).ToList();
            foreach (string Linha in LGuids)
            {
                LstGuids.Add(new GuidPedidos(this.AnoLetivo.ToString(), Linha));
            }
            return LstGuids;
        }
        /// <summary>
        /// Same selection over LstNotasDebito: a GUID present and IdDoc still empty.
        /// </summary>
        public List<GuidPedidos> GetListaGuidsND()
        {
            List<DetalheNotaCredito> Lst = this.LstNotasDebito.FindAll(x => string.IsNullOrEmpty(x.IdDoc) && !string.IsNullOrEmpty(x.LinhaGuid));
            List<GuidPedidos> LstGuids = new List<GuidPedidos>();
            List<string> LGuids = Lst.Select(x => x.LinhaGuid).ToList();
            foreach (string Linha in LGuids)
            {
                LstGuids.Add(new GuidPedidos(this.AnoLetivo.ToString(), Linha));
            }
            return LstGuids;
        }

        /// <summary>
        /// Retorna uma lista de documentos que estão na agenda passada como parametro.
        /// </summary>
        /// <returns></returns>
        public List<Documento> GetDocumentosVenda(string CnnIdent)
        {
            // Returns one Documento per generated sale document, excluding credit-note lines,
            // sorted by client name and then NIF; an empty list when LinhasAgenda is null.
            List<Documento> LDoc = new List<Documento>();
            if (LinhasAgenda == null)
            {
                return LDoc;
            }
            string TipoNC = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);

            // IsNullOrWhiteSpace treats a blank IDdoc the same as a missing one.
            List<LinhaAgenda> Lst = this.LinhasAgenda.FindAll(x => !string.IsNullOrWhiteSpace(x.DocGerado.IDdoc) && x.DocGerado.TipoDoc!=TipoNC);
            // Grouping keys on the stored Fatura label, not on IDdoc, and keeps the first line of
            // each group; that line supplies RefIdAgenda and RefIdResponsavel.
            Lst = Lst.Select(x => x).GroupBy(x => x.Fatura).Select(y => y.First()).ToList();
            foreach (LinhaAgenda LinhaAgenda in Lst)
            {
                InfoDocGerado LinhaDoc = LinhaAgenda.DocGerado;
                Documento LinhaVenda = new Documento();

                LinhaVenda.Cliente.Nif = LinhaDoc.NifEntidade;
                LinhaVenda.Cliente.Nome = LinhaDoc.NomeCliente;
                LinhaVenda.IDdoc = LinhaDoc.IDdoc;

                LinhaVenda.Numero = LinhaDoc.Numero;
                LinhaVenda.TipoDocumento = LinhaDoc.TipoDoc;
                LinhaVenda.Serie = LinhaDoc.Serie;
                LinhaVenda.DataDoc = LinhaDoc.DataDoc;
                LinhaVenda.TotalDocumento = LinhaDoc.TotalDocumento;
                // DescricaoDoc is rebuilt through TipoDocumentosHelper rather than copied from
                // Fatura, so it can differ from Fatura until TrataDescricaoDocumentos refreshes
                // the stored labels.
                LinhaVenda.DescricaoDoc = TipoDocumentosHelper.GetTipoDoc(LinhaVenda.IDdoc, LinhaVenda.TipoDocumento, CnnIdent) + " " + LinhaVenda.Serie + "/" + LinhaVenda.Numero;
                LinhaVenda.ModoPag = LinhaDoc.ModoPag;
                LinhaVenda.RefIdAgenda = LinhaAgenda.IdAgenda;
                LinhaVenda.RefIdResponsavel = LinhaAgenda.IdResponsavel;
                LinhaVenda.Anulado = LinhaDoc.Anulado;
                LDoc.Add(LinhaVenda);
            }
            LDoc = LDoc.OrderBy(x => x.Cliente.Nome).ThenBy(y => y.Cliente.Nif).ToList();
            return LDoc;
        }

        /// <summary>
        /// Lists Fatura-type sale documents for direct collection. With VerificaSeTemRecibos true,
        /// a document is left out once its representative line has any receipt; with false, every
        /// such document is listed.
        /// </summary>
        public List<Documento> GetDocumentosVendaDebitoDireto(bool VerificaSeTemRecibos)
        {
            string TipoNC = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
            List<Documento> LDoc = new List<Documento>();
            if (LinhasAgenda == null)
            {
                return LDoc;
            }
            
            List<LinhaAgenda> Lst = this.LinhasAgenda.FindAll(x => !string.IsNullOrWhiteSpace(x.DocGerado.IDdoc) && x.DocGerado.TipoDoc!=TipoNC);
                                                                                   
            // As in GetDocumentosVenda, only the first line per Fatura label is kept, so the
            // receipt check looks at that line alone.
            Lst = Lst.Select(x => x).GroupBy(x => x.Fatura).Select(y => y.First()).ToList();
            foreach (LinhaAgenda LinhaAgenda in Lst)
            {
                if (!VerificaSeTemRecibos || LinhaAgenda.Recibos.Count==0)
                {
                    InfoDocGerado LinhaDoc = LinhaAgenda.DocGerado;
                    // Fatura-Recibo and other types are filtered here, after grouping, so a group
                    // whose first line is of another type produces nothing.
                    if (LinhaDoc.TipoDoc == Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.Fatura))
                    {
                        Documento LinhaVenda = new Documento();

                        LinhaVenda.Cliente.Nif = LinhaDoc.NifEntidade;
                        LinhaVenda.Cliente.Nome = LinhaDoc.NomeCliente;
                        LinhaVenda.IDdoc = LinhaDoc.IDdoc;

                        LinhaVenda.Numero = LinhaDoc.Numero;
                        LinhaVenda.TipoDocumento = LinhaDoc.TipoDoc;
                        LinhaVenda.Serie = LinhaDoc.Serie;
                        LinhaVenda.DataDoc = LinhaDoc.DataDoc;
                        LinhaVenda.DataVencimento = LinhaDoc.DataVencimento;
                        LinhaVenda.TotalDocumento = LinhaDoc.TotalDocumento;
                        // The stored Fatura text is used as the description and ModoPag is forced
                        // to "DD" regardless of the value stored on the document.
                        LinhaVenda.DescricaoDoc = LinhaAgenda.Fatura;
                        LinhaVenda.ModoPag = "DD";
                        LinhaVenda.RefIdAgenda = LinhaAgenda.IdAgenda;
                        LinhaVenda.RefIdResponsavel = LinhaAgenda.IdResponsavel;
                        LDoc.Add(LinhaVenda);
                    }
                    
                }
            }
            LDoc = LDoc.OrderBy(x => x.Cliente.Nome).ThenBy(y => y.Cliente.Nif).ToList();
            return LDoc;
        }

        /// <summary>
        /// Lists every credit note, including unfinished requests with no IdDoc and cancelled ones,
        /// with TotalDocumento keeping the stored (usually negative) sign.
        /// </summary>
        public List<Documento> GetDocumentosNC(string CnnIdent)
        {
            List<Documento> LDoc = new List<Documento>();
            if (this.LstNotasCredito == null)
            {
                return LDoc;
            }
            
            foreach (DetalheNotaCredito DetCredito in this.LstNotasCredito)
            {
                Documento LinhaNC = new Documento();

                LinhaNC.Cliente.Nif = DetCredito.NifEntidade;
                // Credit notes carry no client name here, so the later sort by name is in effect a
                // sort by NIF.
                LinhaNC.Cliente.Nome = "";
                LinhaNC.IDdoc = DetCredito.IdDoc;

                LinhaNC.Numero = DetCredito.Numero;
                LinhaNC.TipoDocumento = DetCredito.TipoDoc;
                LinhaNC.Serie = DetCredito.Serie;
                LinhaNC.DataDoc = DetCredito.DataDoc;
                LinhaNC.TotalDocumento = DetCredito.Valor;
                LinhaNC.DescricaoDoc = TipoDocumentosHelper.GetTipoDoc(DetCredito.IdDoc, DetCredito.TipoDoc, CnnIdent) + " " + DetCredito.Serie + "/" + DetCredito.Numero;
                LinhaNC.Anulado = DetCredito.Anulado;

                LDoc.Add(LinhaNC);
            }
            LDoc = LDoc.OrderBy(x => x.Cliente.Nome).ThenBy(y => y.Cliente.Nif).ToList();
            return LDoc;
        }


        /// <summary>
        /// Debit-note counterpart of GetDocumentosNC: every entry is listed, the name is blank and
        /// the stored sign of Valor is kept.
        /// </summary>
        public List<Documento> GetDocumentosND(string CnnIdent)
        {
            List<Documento> LDoc = new List<Documento>();
            if (this.LstNotasDebito == null)
            {
                return LDoc;
            }

            foreach (DetalheNotaCredito DetDebito in this.LstNotasDebito)
            {
                Documento LinhaND = new Documento();

                LinhaND.Cliente.Nif = DetDebito.NifEntidade;
                LinhaND.Cliente.Nome = "";
                LinhaND.IDdoc = DetDebito.IdDoc;

                LinhaND.Numero = DetDebito.Numero;
                LinhaND.TipoDocumento = DetDebito.TipoDoc;
                LinhaND.Serie = DetDebito.Serie;
                LinhaND.DataDoc = DetDebito.DataDoc;
                LinhaND.TotalDocumento = DetDebito.Valor;
                LinhaND.DescricaoDoc = TipoDocumentosHelper.GetTipoDoc(DetDebito.IdDoc, DetDebito.TipoDoc, CnnIdent) + " " + DetDebito.Serie + "/" + DetDebito.Numero;
                LinhaND.Anulado = DetDebito.Anulado;
                LDoc.Add(LinhaND);
            }
            LDoc = LDoc.OrderBy(x => x.Cliente.Nome).ThenBy(y => y.Cliente.Nif).ToList();
            return LDoc;
        }

        /// <summary>
        /// Devolve true caso esta Agenda esteja preenchida com produtos e tenha documentos
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public bool TemDocumentos(string CnnIdent)
        {
            // Answers whether the schedule already has document activity: a line with a document
            // id, or any credit note or pending document at all, even one whose document id is
            // still empty. Debit notes are not checked.
            if (this.LinhasAgenda == null)
            {
                return false;
            }
            bool TemLinhasComDocumento = this.LinhasAgenda.Exists(x => !string.IsNullOrWhiteSpace(x.DocGerado.IDdoc));
            if (TemLinhasComDocumento)
            {
                return true;
            }
            if (this.LstNotasCredito.Count > 0)
            {
                return true;
            }
            if (this.LstPendentes.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Verifica se existem documentos nesta agenda e se foi mudado o cliente.
        /// </summary>
        /// <param name="Nif"></param>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public bool VerificaAlterouNifAlunoComDocumentos(string Nif, string CnnIdent)
        {
            // Returns true only when documents exist and the stored NIF differs from the one
            // given; the comparison is an exact, case-sensitive string match, and with no
            // documents a changed NIF is accepted.
            if (!TemDocumentos(CnnIdent))
            {
                return false;
            }

            if (this.NIF != Nif)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Liquida todas as faturas recibo com a auto-liquidação
        /// </summary>
        public void AdicionaLiqFaturasReciboSemRecibos()
        {
            // Adds one placeholder self-liquidation receipt, with empty Id and AutoLiquidacao
            // type, to each uncancelled Fatura-Recibo line that has no receipt. A second call adds
            // nothing, because those lines then have a receipt.
            List<LinhaAgenda> LstFatRecibo = this.LinhasAgenda.FindAll(x => x.DocGerado.TipoDoc == Utils.GetEnumDescription(TipoDocumento.FaturaRecibo) && x.Recibos.Count == 0 && x.DocGerado.Anulado==false);
            string TipoAutoLiq = Utils.GetEnumDescription(TipoDocumento.AutoLiquidacao);
            foreach (LinhaAgenda LinhaAg in LstFatRecibo)
            {

                // The placeholder's empty Id is what GetLinhaAgComFaturaReciboSemAutoLiquidacao
                // and RecuperaAUL later look for when they replace it with the real document.
                LinhaAg.Recibos.Add(new Recibos("", TipoAutoLiq, 0, LinhaAg.DocGerado.DataDoc, TipoAutoLiq, ""));
            }
        }

        /// <summary>
        /// Returns the uncancelled Fatura-Recibo lines whose self-liquidation document is still
        /// unknown, adding the placeholder first when a line has no receipt.
        /// </summary>
        public List<LinhaAgenda> GetLinhaAgComFaturaReciboSemAutoLiquidacao()
        {

            List<LinhaAgenda> Resultado = new List<LinhaAgenda>();
            List<LinhaAgenda> Lst=this.LinhasAgenda.FindAll(x => x.DocGerado.TipoDoc == Utils.GetEnumDescription(TipoDocumento.FaturaRecibo) && x.DocGerado.Anulado == false);
            string TipoAul = Utils.GetEnumDescription(TipoDocumento.AutoLiquidacao);
            foreach (LinhaAgenda LinhaAg in Lst)
            {
                if (LinhaAg.Recibos.Count==0)
                {
                    LinhaAg.Recibos.Add(new Recibos("", TipoAul, 0, LinhaAg.DocGerado.DataDoc, TipoAul, ""));
                }
                // A line qualifies only with exactly one receipt that has an empty Id and the
                // AutoLiquidacao type; a line already holding the real document has none and is
                // excluded, and a line with two placeholders is excluded too.
                List<Recibos> Aux = LinhaAg.Recibos.FindAll(x => string.IsNullOrEmpty(x.Id) && x.TipoDoc==TipoAul);
                if (Aux.Count == 1)
                {
                    Resultado.Add(LinhaAg);
                }
                
            }
            return Resultado;
        }

        /// <summary>
        /// Distinct values of IdResponsavel across all lines; lines copied by CopiaLinhasPlano
        /// contribute 0.
        /// </summary>
        public List<int> GetLstIdsResponsaveis()
        {
            return LinhasAgenda.Select(x => x.IdResponsavel).Distinct().ToList();
        }


        //recibos
        public void AdicionaRecibo(string _serie, int _numDoc, TipoDocumento _tipoDocumento, Recibos _recibo)
        {
            // Attaches one receipt to the document identified by series, number and type. The same
            // Recibos instance goes onto every matching schedule line, but only onto the first
            // matching credit note, debit note and pending document, because those use Find.
            string _tipoDoc = Faturacao.Helpers.Utils.GetEnumDescription(_tipoDocumento);

            // Matching is by number, series and type description only, not by IDdoc or NIF.
            List<LinhaAgenda> LstLAg = this.LinhasAgenda.FindAll(x => x.DocGerado.Numero == _numDoc && x.DocGerado.Serie == _serie && x.DocGerado.TipoDoc == _tipoDoc);
            DetalheDocPendendes Doc = this.LstPendentes.Find(x => x.Numero == _numDoc && x.Serie == _serie && x.TipoDoc == _tipoDoc);
            DetalheNotaCredito NC = this.LstNotasCredito.Find(x => x.Numero == _numDoc && x.Serie == _serie && x.TipoDoc == _tipoDoc);
            DetalheNotaCredito ND = this.LstNotasDebito.Find(x => x.Numero == _numDoc && x.Serie == _serie && x.TipoDoc == _tipoDoc);
            // No duplicate check is made, so attaching the same receipt twice lists it twice on
            // each line; GetRecibos then gives that Recibos two lines for the document.
            foreach (LinhaAgenda LAg in LstLAg)
            {
                LAg.Recibos.Add(_recibo);
            }
            if (NC != null)
            {
                NC.ListaRecibos.Add(_recibo);
            }
            if (ND!=null)
            {
                ND.ListaRecibos.Add(_recibo); 
            }
            if (Doc != null)
            {
                Doc.ListaRecibos.Add(_recibo);
            }
        }




        /// <summary>
        /// Rewrites the stored labels: the Fatura text of every schedule line that has a label or a
        /// document id, and the Recibo text of every receipt with a non-empty Id. Labels come from
        /// TipoDocumentosHelper and the connection named by CnnIdent.
        /// </summary>
        public void TrataDescricaoDocumentos(string CnnIdent)
        {
            //Doc Normais
            foreach (var linhaAgenda in this.LinhasAgenda)
            {
                // Lines with neither a Fatura text nor a document id are skipped, so unbilled
                // lines keep an empty label.
                if (!String.IsNullOrEmpty(linhaAgenda.Fatura) || !String.IsNullOrEmpty(linhaAgenda.DocGerado.IDdoc))
                {
                    linhaAgenda.Fatura = TipoDocumentosHelper.GetTipoDoc(linhaAgenda.DocGerado.IDdoc, linhaAgenda.DocGerado.TipoDoc, CnnIdent) +
                        " " + linhaAgenda.DocGerado.Serie + "/" + linhaAgenda.DocGerado.Numero;
                    foreach (var recibo in linhaAgenda.Recibos)
                    {
                        // Placeholder receipts with an empty Id keep their current label.
                        if (!String.IsNullOrEmpty(recibo.Id))
                        {
                            recibo.Recibo = TipoDocumentosHelper.GetTipoDoc(recibo.Id, recibo.TipoDoc, CnnIdent)
                                                  + " " + recibo.Serie + "/" + recibo.Numero;
                        }

                    }
                }

            }
            //NC
            if (LstNotasCredito != null)
            {
                // For notes and pending documents only the receipt labels are refreshed, since
                // these entries have no stored label of their own.
                foreach (DetalheNotaCredito DetNc in LstNotasCredito)
                {
                    foreach (var recibo in DetNc.ListaRecibos)
                    {
                        if (!String.IsNullOrEmpty(recibo.Id))
                        {
                            recibo.Recibo = TipoDocumentosHelper.GetTipoDoc(recibo.Id, recibo.TipoDoc, CnnIdent)
                                                  + " " + recibo.Serie + "/" + recibo.Numero;
                        }
                    }
                }
            }

            if (LstNotasDebito != null)
            {
                foreach (DetalheNotaCredito DetNd in LstNotasDebito)
                {
                    foreach (var recibo in DetNd.ListaRecibos)
                    {
                        if (!String.IsNullOrEmpty(recibo.Id))
                        {
                            recibo.Recibo = TipoDocumentosHelper.GetTipoDoc(recibo.Id, recibo.TipoDoc, CnnIdent)
                                                  + " " + recibo.Serie + "/" + recibo.Numero;
                        }
                    }
                }
            }


            //Doc. pendentes
            if (this.LstPendentes != null)
            {
                foreach (DetalheDocPendendes DetPen in LstPendentes)
                {
                    foreach (var recibo in DetPen.ListaRecibos)
                    {
                        if (!String.IsNullOrEmpty(recibo.Id))
                        {
                            recibo.Recibo = TipoDocumentosHelper.GetTipoDoc(recibo.Id, recibo.TipoDoc, CnnIdent)
                                                  + " " + recibo.Serie + "/" + recibo.Numero;
                        }
                    }
                }



            }
        }

        /// <summary>
        /// Devolve as linhas da agenda que têm guid mas não têm iddoc. Estes registos anteriormente foram enviados para gerar documento.
        /// De seguida carrega todos os documentos que estão ligados a agendas e devolve a descrição dos documentos que estavam no estado de pedido efectuado.
        /// Caso nao recupere documentos deverá devolver o mesmo pedido para dentro.
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <param name="DcDocCli"></param>
        /// <returns></returns>
        public List<ResultadosFaturacao> VerificaRecuperaDocumentos(string CnnIdent, Dictionary<string, Documento> DcDocCli, bool Mocambique)
        {
            // Settles every open generation request in one pass: it asks the service about the
            // GUIDs of schedule lines, credit notes and debit notes, copies each found document
            // onto its owner, clears the GUIDs that got no usable answer and saves. Returns one
            // success entry per recovered document.
            AcessoAoServico Servico = new AcessoAoServico(CnnIdent);
            // Reads access record 1 of the connection named by CnnIdent; its data configures the
            // web service client below.
            AcessoServico DadosAcesso = Servico.Get(1);
            List<ResultadosFaturacao> LResult = new List<ResultadosFaturacao>();

            string TipoFatura = Utils.GetEnumDescription(TipoDocumento.Fatura);
            string TipoFaturaRecibo = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);
            string TipoNC = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
            string TipoND = Utils.GetEnumDescription(TipoDocumento.NotaDeDebito);
            AgendasDePagamentos ApiAgenda = new AgendasDePagamentos(CnnIdent);
            #region normal
            //com guid e sem doc
            List<GuidPedidos> LstGuidsSemDocumento = this.GetListaGuidsSemDocumento();

            // Note requests are gathered with their own selectors because they are tracked by
            // IdDoc instead of Fatura.
            List<GuidPedidos> LstGuidsNC = this.GetListaGuidsNC();
            List<GuidPedidos> LstGuidsND = this.GetListaGuidsND();

            WsFaturacaoDocumentosV2 WsDoc = new WsFaturacaoDocumentosV2(DadosAcesso);

            List<GuidPedidos> LstTodosGuids = new List<GuidPedidos>();

            LstTodosGuids.AddRange(LstGuidsSemDocumento);
            LstTodosGuids.AddRange(LstGuidsNC);
            LstTodosGuids.AddRange(LstGuidsND);
            List<DocRequestInfo> LstDocginfo = new List<DocRequestInfo>();
            // The service is called only when there is at least one GUID; otherwise LstDocginfo
            // stays empty and the next branch runs.
            if (LstTodosGuids.Count>0)
            {
                LstDocginfo = WsDoc.VerificarPedidos(LstTodosGuids, Mocambique);
            }
            // With no answers at all, the GUIDs of schedule lines are cleared and the schedule is
            // saved; GUIDs of credit and debit notes are kept as they are on this early return.
            if (LstDocginfo.Count == 0)
            {
                // Distinct is needed because several lines of one document share a GUID.
                List<string> Lista = LstGuidsSemDocumento.Select(x => x.Guid).Distinct().ToList();
                this.CorrigeListaGuidsSemDocumento(Lista, ApiAgenda);
                return LResult;
            }
            List<string> LGuids = LstGuidsSemDocumento.Select(x => x.Guid).Distinct().ToList();
            List<string> LGuidsNC = LstGuidsNC.Select(x => x.Guid).Distinct().ToList();
            List<string> LGuidsND = LstGuidsND.Select(x => x.Guid).Distinct().ToList();

            // All lines carrying a requested GUID are matched, so every line of a multi-line
            // request receives the same document data.
            List<LinhaAgenda> LstAg = this.LinhasAgenda.FindAll(x => LGuids.Contains(x.LinhaGuid));
            List<DetalheNotaCredito> LstNC = this.LstNotasCredito.FindAll(x => LGuidsNC.Contains(x.LinhaGuid));
            List<DetalheNotaCredito> LstND = this.LstNotasDebito.FindAll(x => LGuidsND.Contains(x.LinhaGuid));
            bool Alterou = false;
            List<string> LstGuidsemExito = new List<string>();
            foreach (LinhaAgenda Lag in LstAg)
            {
                // The extra conditions test the line itself: a line that already has
                // DocGerado.IDdoc, or is of the credit-note type, finds no match and goes to the
                // failed list.
                DocRequestInfo Docginfo = LstDocginfo.Find(x => x.LinhaAgGuid == Lag.LinhaGuid && string.IsNullOrEmpty(Lag.DocGerado.IDdoc) && Lag.DocGerado.TipoDoc!=TipoNC);
                if (Docginfo == null)
                {
                    LstGuidsemExito.Add(Lag.LinhaGuid);
                }
                else
                {
                    // Only Fatura and Fatura-Recibo answers are copied onto a schedule line. An
                    // answer of another type copies nothing, but still marks the schedule as
                    // changed, and the line's GUID is cleared further down.
                    if (Docginfo.TipoDoc == TipoFatura || Docginfo.TipoDoc == TipoFaturaRecibo)
                    {
                        Lag.IDdoc = Docginfo.IDdoc;
                        Lag.DocGerado.IDdoc = Docginfo.IDdoc;
                        // ControiNomeFatura rebuilds the line's Fatura label from type, series and
                        // number; it runs before DocGerado receives the same values.
                        Lag.ControiNomeFatura(Docginfo.TipoDoc, Docginfo.Serie, Docginfo.Numero);
                        Lag.DocGerado.TipoDoc = Docginfo.TipoDoc;
                        Lag.DocGerado.Serie = Docginfo.Serie;
                        Lag.DocGerado.Numero = Docginfo.Numero;
                        // Client data and dates are taken from DcDocCli when it holds the
                        // document; otherwise the NIF, name and dates already on DocGerado stay as
                        // they were.
                        if (DcDocCli.ContainsKey(Docginfo.IDdoc))
                        {
                            Documento DocAux = DcDocCli[Docginfo.IDdoc];
                            Lag.DocGerado.NifEntidade = DocAux.Cliente.Nif;
                            Lag.DocGerado.NomeCliente = DocAux.Cliente.Nome;
                            Lag.DocGerado.CodigoEntidade = DocAux.Cliente.Nif;
                            Lag.DocGerado.DataDoc = DocAux.DataDoc;
                            Lag.DocGerado.DataVencimento = DocAux.DataVencimento;
                        }
                        // A total already recorded is kept; the service value, rounded to 4
                        // decimals, is used only when the stored total is 0.
                        if (Lag.DocGerado.TotalDocumento == 0)
                        {
                            Lag.DocGerado.TotalDocumento = Math.Round(Docginfo.Valor, 4);
                        }
                        LResult.Add(new ResultadosFaturacao("", "", true, "Doc. recuperado com sucesso", Lag.DocGerado.NomeCliente, Lag.DocGerado.NifEntidade, Lag.Fatura, Lag.DocGerado.IDdoc, Lag.DocGerado.TipoDoc,
                            Lag.DocGerado.Numero, Lag.DocGerado.Serie));
                    }
                    Alterou = true;
                }
            }


            foreach (DetalheNotaCredito NC in LstNC)
            {
                // The search requires the note to still lack IdDoc, so a note already filled is
                // not overwritten.
                DocRequestInfo Docginfo = LstDocginfo.Find(x => x.LinhaAgGuid == NC.LinhaGuid && string.IsNullOrEmpty(NC.IdDoc));
                if (Docginfo != null)
                {
                    if (Docginfo.TipoDoc == TipoNC)
                    {
                        NC.IdDoc = Docginfo.IDdoc;
                        // Credit notes are always stored negative: a service value of 25 becomes
                        // -25, and -25 stays -25.
                        if (Docginfo.Valor > 0)
                        {
                            Docginfo.Valor = -1 * Docginfo.Valor;
                        }
                        NC.Valor = Docginfo.Valor;
                        NC.TipoDoc = Docginfo.TipoDoc;
                        NC.Serie = Docginfo.Serie;
                        NC.Numero = Docginfo.Numero;
                        if (DcDocCli.ContainsKey(Docginfo.IDdoc))
                        {
                            Documento DocAux = DcDocCli[Docginfo.IDdoc];
                            NC.NifEntidade = DocAux.Cliente.Nif;
                            NC.DataDoc = DocAux.DataDoc;
                        }
                        // The NIF is passed in both of the first two identity slots of the result,
                        // and the label is built from the raw type code, not through
                        // TipoDocumentosHelper.
                        LResult.Add(new ResultadosFaturacao("", "", true, "Doc. recuperado com sucesso", NC.NifEntidade, NC.NifEntidade, NC.TipoDoc + " " + NC.Serie + "/" + NC.Numero, NC.IdDoc, NC.TipoDoc,
                            NC.Numero, NC.Serie));
                    }

                    Alterou = true;
                }
            }

            foreach (DetalheNotaCredito ND in LstND)
            {
                DocRequestInfo Docginfo = LstDocginfo.Find(x => x.LinhaAgGuid == ND.LinhaGuid && string.IsNullOrEmpty(ND.IdDoc));
                if (Docginfo != null)
                {
                    if (Docginfo.TipoDoc == TipoND)
                    {
                        ND.IdDoc = Docginfo.IDdoc;
                        // Debit-note values are made negative by the same rule as credit notes: a
                        // service value of 40 is stored as -40.
                        if (Docginfo.Valor > 0)
                        {
                            Docginfo.Valor = -1 * Docginfo.Valor;
                        }
                        ND.Valor = Docginfo.Valor;
                        ND.TipoDoc = Docginfo.TipoDoc;
                        ND.Serie = Docginfo.Serie;
                        ND.Numero = Docginfo.Numero;
                        if (DcDocCli.ContainsKey(Docginfo.IDdoc))
                        {
                            Documento DocAux = DcDocCli[Docginfo.IDdoc];
                            ND.NifEntidade = DocAux.Cliente.Nif;
                            ND.DataDoc = DocAux.DataDoc;
                        }
                        LResult.Add(new ResultadosFaturacao("", "", true, "Doc. recuperado com sucesso", ND.NifEntidade, ND.NifEntidade, ND.TipoDoc + " " + ND.Serie + "/" + ND.Numero, ND.IdDoc, ND.TipoDoc,
                            ND.Numero, ND.Serie));
                    }

                    Alterou = true;
                }
            }
            //CorrigeListaGuids
            this.CorrigeListaGuidsSemDocumento(LstGuidsemExito, ApiAgenda);
            #endregion
            // The final sweep clears every GUID still without a document id, including lines that
            // matched an answer of another type, so no request survives to the next check. The
            // filter reads the line's IDdoc, not DocGerado.IDdoc.
            List<LinhaAgenda> LstLagenda = this.LinhasAgenda.FindAll(x => !string.IsNullOrEmpty(x.LinhaGuid) && string.IsNullOrEmpty(x.IDdoc));
            List<DetalheNotaCredito> LstNcLagenda = this.LstNotasCredito.FindAll(x => !string.IsNullOrEmpty(x.LinhaGuid) && string.IsNullOrEmpty(x.IdDoc));
            List<DetalheNotaCredito> LstNdLagenda = this.LstNotasDebito.FindAll(x => !string.IsNullOrEmpty(x.LinhaGuid) && string.IsNullOrEmpty(x.IdDoc));
            foreach (LinhaAgenda Lag in LstLagenda)
            {

                Lag.LinhaGuid = "";
                Alterou = true;

            }
            foreach (DetalheNotaCredito NC in LstNcLagenda)
            {

                NC.LinhaGuid = "";
                Alterou = true;

            }
            foreach (DetalheNotaCredito ND in LstNdLagenda)
            {

                ND.LinhaGuid = "";
                Alterou = true;

            }
            // CorrigeListaGuidsSemDocumento above has already saved once; this second save stores
            // the recovered documents and the cleared GUIDs when anything changed.
            if (Alterou)
            {
                ApiAgenda.Save(this);
            }
            return LResult;

        }

        #region Gerais sobre Documentos e Series
        /// <summary>
        /// Looks up the default series configured for the type in the access data; returns an empty
        /// string when the type is not configured.
        /// </summary>
        private string GetSeriePorDefeito(AcessoServico Ac, TipoDocumento TipoDocumento)
        {
            string TipoDoc = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento);
            string SeriePorDefeito = "";
            ConfigTipoDoc TipoDocumentoEncontrado = Ac.TipoDocs.Find(x => x.CodTipoDoc == TipoDoc);
            if (TipoDocumentoEncontrado != null)
            {
                SeriePorDefeito = TipoDocumentoEncontrado.SeriePorDefeito;
            }
            return SeriePorDefeito;
        }
        #endregion

        #region processar diferenças

        /// <summary>
        /// Builds, without saving, the credit-note documents still due for invoice lines flagged
        /// NC. Qualifying lines have a Fatura-type document, no IdDocNC yet, a credit value above 0
        /// and no larger than the line value, and a document id absent from DcIdDocEstado.
        /// </summary>
        public List<Documento> GeraNotasCreditoProcessar(AcessoServico Ac, Dictionary<int, PlanoPagamento> DcPlanos, DateTime DataDocumento,
            Dictionary<string, EstadoDocumento> DcIdDocEstado, string CnnIdent)
        {
            string TipoFatura = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.Fatura);
            string TipoNC = Faturacao.Helpers.Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);

            List<LinhaAgenda> LstLag = this.LinhasAgenda.FindAll(x => x.NC == true && string.IsNullOrWhiteSpace(x.IdDocNC)
                && !string.IsNullOrWhiteSpace(x.IDdoc) && x.DocGerado.TipoDoc == TipoFatura && x.ValorNC <= x.Valor && x.ValorNC > 0 && !DcIdDocEstado.ContainsKey(x.IDdoc));
            // Ordering by Fatura keeps the lines of each invoice together, so the notes come out
            // grouped by source invoice.
            LstLag = LstLag.OrderBy(x => x.Fatura).ToList();
            List<Documento> LDoc = new List<Documento>();
            foreach (LinhaAgenda Lag in LstLag)
            {

                if (!DcIdDocEstado.ContainsKey(Lag.IDdoc))
                {
                    string Obs = "";
                    // The default credit-note series is replaced by the plan's own choice when the
                    // line's plan is in DcPlanos.
                    string SerieDoc = GetSeriePorDefeito(Ac, TipoDocumento.NotaDeCredito);
                    if (DcPlanos.ContainsKey(Lag.IdPlano))
                    {
                        PlanoPagamento PlanoPagamento = DcPlanos[Lag.IdPlano];
                        SerieDoc = PlanoPagamento.EscolheSeriePlano(TipoNC);
                    }

                    string Contribuinte = Lag.DocGerado.NifEntidade;

                    string Nome = Lag.DocGerado.NomeCliente;


                    // Lines share one note only when NIF, series and source invoice id all match.
                    // Example: two lines of one invoice from plans with different credit-note
                    // series give two notes, each referencing that invoice.
                    Documento Doc = LDoc.Find(x => x.Cliente.Nif == Contribuinte && x.Serie == SerieDoc && x.NumDocOriginal == Lag.IDdoc);
                    if (Doc == null)
                    {
                        Doc = new Documento();
                        Doc.AnoEconomico = this.AnoLetivo.ToString();
                        Doc.RefIdAgenda = this.Id;

                        Doc.Obs = Obs;
                        DadosCliente DadosCliente = new DadosCliente();
                        DadosCliente.Nif = Contribuinte;
                        DadosCliente.Nome = Nome;
                        // The note's date and due date are both DataDocumento; observations and
                        // the responsible NIF stay empty.
                        Doc.DataDoc = DataDocumento;
                        Doc.DataVencimento = DataDocumento;
                        Doc.LinhasDoc = new List<LinhasDocumento>();

                        Doc.TipoDocumento = TipoNC;
                        Doc.Serie = SerieDoc;
                        LinhasDocumento LinhaDoc = Lag.ConvertLinhaDocumento(Lag.Referencia);
                        LinhaDoc.Valor = Lag.ValorNC;
                        LinhaDoc.Iva = Lag.Iva;
                        LinhaDoc.RefLinhaAgenda = Lag;
                        Doc.Cliente = DadosCliente;
                        Doc.NifResponsavel = "";
                        // The credit value is posted as a positive line amount, even though the
                        // note is stored negative once it is recovered.
                        LinhaDoc.Valor = Math.Abs(LinhaDoc.Valor);
                        LinhaDoc.IDDoc = Lag.IDdoc;
                        Doc.LinhasDoc.Add(LinhaDoc);
                        // The total is recomputed from all lines after each addition; on creation
                        // it runs before the reference comment line is appended.
                        Doc.TotalDocumento = Doc.LinhasDoc.Sum(x => x.Valor);
                        Doc.NumDocOriginal = Lag.IDdoc;
                        string DescDocOriginal =
                         TipoDocumentosHelper.GetTipoDoc(Lag.IDdoc, Lag.DocGerado.TipoDoc, CnnIdent)
                        + " " + Lag.DocGerado.Serie + "/" + Lag.DocGerado.Numero;
                        Doc.DescricaoDoc = DescDocOriginal;
                        // A comment line holding the label of the source invoice is added once,
                        // when the note is created.
                        LinhasDocumento LinhaRef = new LinhasDocumento();
                        LinhaRef.Descricao = "REF.Doc. " + DescDocOriginal;
                        LinhaRef.LinhaComentario = true;
                        Doc.LinhasDoc.Add(LinhaRef);
                        LDoc.Add(Doc);

                    }
                    else
                    {
                        LinhasDocumento LinhaDoc = Lag.ConvertLinhaDocumento(Lag.Referencia);
                        LinhaDoc.Valor = Lag.ValorNC;
                        LinhaDoc.Iva = Lag.Iva;
                        LinhaDoc.RefLinhaAgenda = Lag;
                        LinhaDoc.Valor = Math.Abs(LinhaDoc.Valor);
                        LinhaDoc.IDDoc = Lag.IDdoc;
                        Doc.LinhasDoc.Add(LinhaDoc);
                        // Later lines are appended after the comment line, and the total is
                        // recomputed over every line, the comment line included.
                        Doc.TotalDocumento = Doc.LinhasDoc.Sum(x => x.Valor);
                    }
                }

            }
            return LDoc;
        }

        #endregion

        #region Verificar Alteração de NIfs em documentos
        /// <summary>
        /// Maps each NIF that appears on a billed schedule line or a pending document to a client
        /// name; the first name met for a NIF wins. Notes are not read.
        /// </summary>
        public Dictionary<string, string> GetDcNIFNomesEmDocumentos()
        {
            Dictionary<string, string> DCIds = new Dictionary<string, string>();
            List<LinhaAgenda> LstDoc = this.LinhasAgenda.FindAll(x => !string.IsNullOrEmpty(x.IDdoc));
            foreach (LinhaAgenda LinhaAg in LstDoc)
            {
                if (!DCIds.ContainsKey(LinhaAg.DocGerado.NifEntidade))
                {
                    DCIds.Add(LinhaAg.DocGerado.NifEntidade, LinhaAg.DocGerado.NomeCliente);
                }
            }

            foreach (DetalheDocPendendes LinhaPen in this.LstPendentes)
            {
                if (!DCIds.ContainsKey(LinhaPen.NifEntidade))
                {
                    DCIds.Add(LinhaPen.NifEntidade, LinhaPen.NomeCliente);
                }
            }
            return DCIds;
        }
        #endregion

        #region
        /// <summary>
        /// Collects the ids of every document and receipt in the schedule as a set, with key and
        /// value equal.
        /// </summary>
        public Dictionary<string, string> GetDcIdsDocs()
        {
            Dictionary<string, string> DCIds = new Dictionary<string, string>();
            List<LinhaAgenda> LstDoc = this.LinhasAgenda.FindAll(x => !string.IsNullOrEmpty(x.IDdoc));
            foreach (LinhaAgenda LinhaAg in LstDoc)
            {
                if (!DCIds.ContainsKey(LinhaAg.IDdoc))
                {
                    DCIds.Add(LinhaAg.IDdoc, LinhaAg.IDdoc);
                }
                // Ids repeated across lines or sources are added once because of the ContainsKey
                // check; receipts with an empty Id, such as placeholders, add an empty key.
                foreach (var recibo in LinhaAg.Recibos)
                {
                    if (!DCIds.ContainsKey(recibo.Id))
                    {
                        DCIds.Add(recibo.Id, recibo.Id);
                    }
                }
            }

            foreach (DetalheNotaCredito LinhaPen in this.LstNotasDebito)
            {
                if (!DCIds.ContainsKey(LinhaPen.IdDoc))
                {
                    DCIds.Add(LinhaPen.IdDoc, LinhaPen.IdDoc);
                }
                foreach (var recibo in LinhaPen.ListaRecibos)
                {
                    if (!DCIds.ContainsKey(recibo.Id))
                    {
                        DCIds.Add(recibo.Id, recibo.Id);
                    }
                }
            }
            foreach (DetalheNotaCredito LinhaPen in this.LstNotasCredito)
            {
                if (!DCIds.ContainsKey(LinhaPen.IdDoc))
                {
                    DCIds.Add(LinhaPen.IdDoc, LinhaPen.IdDoc);
                }
                foreach (var recibo in LinhaPen.ListaRecibos)
                {
                    if (!DCIds.ContainsKey(recibo.Id))
                    {
                        DCIds.Add(recibo.Id, recibo.Id);
                    }
                }
            }
            foreach (DetalheDocPendendes LinhaPen in this.LstPendentes)
            {
                if (!DCIds.ContainsKey(LinhaPen.IdDoc))
                {
                    DCIds.Add(LinhaPen.IdDoc, LinhaPen.IdDoc);
                }
                foreach (var recibo in LinhaPen.ListaRecibos)
                {
                    if (!DCIds.ContainsKey(recibo.Id))
                    {
                        DCIds.Add(recibo.Id, recibo.Id);
                    }
                }
            }

            return DCIds;
        }
        #endregion

        #region recupera auto liquidação

        /// <summary>
        /// Looks up the real self-liquidation document of each Fatura-Recibo line that still holds
        /// only the placeholder and writes its data into that placeholder. Nothing is saved here,
        /// so the caller must save the schedule. Returns one message per distinct recovery.
        /// </summary>
        public List<string> RecuperaAUL(AcessoServico DadosAcesso)
        {
            WsFaturacaoDocumentosV2 WsDoc = new WsFaturacaoDocumentosV2(DadosAcesso);
            string Resultado = "";
            // This call also adds placeholders to Fatura-Recibo lines that had no receipt, so they
            // are recovered in the same pass.
            List<LinhaAgenda> LstFaturasSemAUL = GetLinhaAgComFaturaReciboSemAutoLiquidacao();
            Dictionary<string, DocumentoLiquidacao> DcJaEnviados = new Dictionary<string, DocumentoLiquidacao>();
            List<string> LstResposta = new List<string>();
            foreach (LinhaAgenda LinhaAg in LstFaturasSemAUL)
            {
                // Lines of the same document share a key such as "FR#A#12", so the service is
                // asked only once per document.
                string key = LinhaAg.DocGerado.TipoDoc + "#" + LinhaAg.DocGerado.Serie + "#" + LinhaAg.DocGerado.Numero;
                DocumentoLiquidacao Doc = null;
                if (!DcJaEnviados.ContainsKey(key))
                {
                    DocumentoLiquidacao Documento = new DocumentoLiquidacao();

                    Documento.TipoDocumento = LinhaAg.DocGerado.TipoDoc;
                    Documento.Serie = LinhaAg.DocGerado.Serie;
                    Documento.Numero = LinhaAg.DocGerado.Numero;


                    Doc = WsDoc.RecuperaAUL_FaturaRecibo(Documento, out Resultado);

                    // Null answers are cached as well, so a failed lookup is not repeated for the
                    // other lines of the same document in this call.
                    DcJaEnviados.Add(key, Doc);
                }
                Doc = DcJaEnviados[key];
                // A line is updated only when the service returned a document with an id.
                if (Doc != null && !string.IsNullOrEmpty(Doc.IDdoc) && LinhaAg.Recibos.Count != 0)
                {
                    Recibos ReciboAutoLiqu = LinhaAg.Recibos.FirstOrDefault();
                    // Only the first receipt of the line is examined; if it is not of the
                    // AutoLiquidacao type, the line is left as it was.
                    if (ReciboAutoLiqu.TipoDoc == Utils.GetEnumDescription(TipoDocumento.AutoLiquidacao))
                    {
                        ReciboAutoLiqu.Id = Doc.IDdoc;
                        ReciboAutoLiqu.Data = Doc.DataDoc;
                        ReciboAutoLiqu.Numero = Doc.Numero;
                        ReciboAutoLiqu.Recibo = Doc.TipoDocumento + " " + Doc.Serie + "/" + Doc.Numero;
                        ReciboAutoLiqu.Serie = Doc.Serie;
                        ReciboAutoLiqu.TipoDoc = Doc.TipoDocumento;
                        // The placeholder takes the real document's id, date, number, series, type
                        // and total, which makes it an ordinary receipt for GetRecibos and
                        // GetDcIdsDocs.
                        ReciboAutoLiqu.ValorPago = Doc.TotalDocumento;
                        string DescDocAuxOrigem = LinhaAg.DocGerado.TipoDoc + " " + LinhaAg.DocGerado.Serie + "/" + LinhaAg.DocGerado.Numero;
                        string LinhaResultado = "Doc.AUL recuperado com sucesso: " + ReciboAutoLiqu.TipoDoc + " " + ReciboAutoLiqu.Serie + "/" + ReciboAutoLiqu.Numero 
                            + " Doc Origem: " + DescDocAuxOrigem;
                        // Several lines of one document produce the same message, so it is added
                        // once.
                        if (!LstResposta.Contains(LinhaResultado))
                        {
                            LstResposta.Add(LinhaResultado);
                        }
                    }
                }
            }
            return LstResposta;
        }
        #endregion

        /// <summary>
        /// Metodo que importa as linhas de um Documento para dentro de uma agenda já existente.
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="CnnIdent"></param>
        /// <param name="DcIdDocLinhasDoc"></param>
        public void CriaLinhasDocumento(DocumentosHistorico Doc, string CnnIdent, Dictionary<string, List<LinhaPendentes>> DcIdDocLinhasDoc)
        {
            // Only documents of type "FA" or "FR" are accepted; any other type throws before
            // anything changes.
            if (!(Doc.TipoDoc.IsIn("FA", "FR")))
            {
                throw new Exception("Doc. " + Doc.GetNomeDoc() + ". Só é possivel inserir registos do Tipo Fatura e Fatura recibo");
            }
            //só colocar aqueles que não existem
            AgendasDePagamentos ApiAgenda= new AgendasDePagamentos(CnnIdent);
            // A document already linked to any schedule is refused, so the same invoice cannot be
            // imported twice.
            AgendaPagamento Ag = ApiAgenda.GetAgendaDoDocumento(Doc.Iddoc);
            if (Ag!=null)
            {
                throw new Exception("Este documento " + Doc.GetNomeDoc() + " já existe em agendas");
            }
            // Both a missing entry in DcIdDocLinhasDoc and an empty line list are treated as a
            // document with no products and throw.
            if (!DcIdDocLinhasDoc.ContainsKey(Doc.Iddoc))
            {
                throw new Exception("Este documento " + Doc.GetNomeDoc() + " não tem produtos");
            }
            List<LinhaPendentes> LinhasDoc=DcIdDocLinhasDoc[Doc.Iddoc];
            if (LinhasDoc.Count==0)
            {
                throw new Exception("Este documento " + Doc.GetNomeDoc() + " não tem produtos");
            }
            ArtigosServicos ApiArtigos = new ArtigosServicos(CnnIdent);
            foreach (LinhaPendentes Linha in LinhasDoc)
            {
                // Document lines without Referencia are skipped silently; the exceptions above
                // cover only the case where the document has no lines at all.
                if (!string.IsNullOrEmpty(Linha.Referencia))
                {
                    // When no article is found for the reference, the line is created with product
                    // id 0.
                    int IdArtigo = 0;
                    Artigos Art = ApiArtigos.Get(Linha.Referencia);
                    if (Art!=null)
                    {
                        IdArtigo = Art.Id;
                    }
                    // TotalLinha fills both the value and the PrSD slot; VAT, discount, plan and
                    // responsible are 0, and the NC and ND flags start false with fixed early
                    // dates.
                    LinhaAgenda LinhaAg = new LinhaAgenda("", 0, IdArtigo, Linha.Descricao, 0, Linha.TotalLinha, Doc.DataDoc, Doc.DataDoc, 0, Linha.Descricao, 0, this.Id,
                        Linha.TotalLinha, Linha.Referencia, false, 0, new DateTime(1900, 1, 1), false, 0, new DateTime(1900, 1, 1), 0 );
                    // AplicaDocumento links the new line to the document; the new lines are added
                    // to LinhasAgenda but not saved here.
                    LinhaAg.AplicaDocumento(Doc);
                    LinhasAgenda.Add(LinhaAg);
                }
            }
            //recupera aul
            if (Doc.TipoDoc == "FR")
            {
                AcessoAoServico AcessoAoServico = new AcessoAoServico(CnnIdent);
                AcessoServico DadosAcesso = AcessoAoServico.Get(1);
                // For "FR" documents the self-liquidation receipt is recovered right away; the
                // returned messages are discarded.
                RecuperaAUL(DadosAcesso);
            }
        }

        /// <summary>
        /// Copia Recibos para agenda somente aqueles que por ventura tenham sido criados au
        /// </summary>
        /// <param name="IdDoc"></param>
        /// <param name="LstLinhasLiquidacao"></param>
        public void CriaLinhasReciboDoDocumento(string IdDoc,List<LinhasLiquidacao> LstLinhasLiquidacao)
        {
            // Replaces the receipts of every schedule line of document IdDoc with receipts built
            // from the matching liquidation lines; when there is no list, no line of the document
            // or no matching liquidation line, nothing changes.
            if (LstLinhasLiquidacao==null)
            {
                return;
            }
            List<LinhaAgenda> AuxLinhas = this.LinhasAgenda.FindAll(x => x.IDdoc == IdDoc);
            if (AuxLinhas.Count == 0)
            {
                return ;
            }
            List<LinhasLiquidacao> AuxLinhaLiquidacao = LstLinhasLiquidacao.FindAll(x => x.IdDoc == IdDoc);
            if (AuxLinhaLiquidacao.Count == 0)
            {
                return;
            }
            // The receipt list is built once; each line then gets its own List holding the same
            // Recibos objects, so editing one receipt is seen on all lines of the document.
            List<Recibos> LinhasRecibo = new List<Recibos>();
            foreach (LinhasLiquidacao Linha in AuxLinhaLiquidacao)
            {
                Recibos Recibo = new Recibos();
                Recibo.Data = Linha.DataRecibo;
                Recibo.Id = Linha.IdRecibo;
                Recibo.Numero = Linha.NumDoc;
                // The Recibo label starts empty; TrataDescricaoDocumentos fills it later for
                // receipts that have an Id.
                Recibo.Recibo = "";
                Recibo.Serie = Linha.Serie;
                Recibo.TipoDoc = Linha.TipoDoc;
                Recibo.ValorPago = Linha.ValorRecebido;
                LinhasRecibo.Add(Recibo);
            }
            foreach (LinhaAgenda Lag in AuxLinhas)
            {
                
                // Every line of the document is given its own copy of the list. Any receipts
                // those lines already had are replaced.
                Lag.Recibos = new List<Recibos>(LinhasRecibo);
            }
            
        }

        /// <summary>
        /// Por defeito cria a linha agenda com os valores do documento, para depois ser colocada na agenda de pagamentos.
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public List<LinhaAgenda> CopiaLinhasAgendaDocumento(DocumentosHistorico Doc, string CnnIdent)
        {
            // Returns new schedule lines modelled on this schedule's lines for the given document,
            // without adding them to LinhasAgenda.
            List<LinhaAgenda> LResultado = new List<LinhaAgenda>();
            // Only "FA" and "FR" documents are accepted, and the document must already have lines
            // in this schedule; otherwise the method throws.
            if (!(Doc.TipoDoc.IsIn("FA", "FR")))
            {
                throw new Exception("Doc. " + Doc.GetNomeDoc() + ". Só é possivel inserir registos do Tipo Fatura e Fatura recibo");
            }
            List<LinhaAgenda> AuxLinhas = this.LinhasAgenda.FindAll(x=>x.IDdoc== Doc.Iddoc);
            if (AuxLinhas.Count == 0)
            {
                throw new Exception("Este documento " + Doc.GetNomeDoc() + " não tem produtos na agenda");
            }
            foreach (LinhaAgenda Linha in AuxLinhas)
            {
                // Value, VAT, discount, PrSD and IdResponsavel are kept; both dates become the
                // document date, NC and ND are reset, and IdAgenda is this schedule's Id.
                LinhaAgenda LinhaAg = new LinhaAgenda("", Linha.IdPlano, Linha.IdProduto, Linha.NomeProd, Linha.Iva, Linha.Valor, Doc.DataDoc, Doc.DataDoc, Linha.IdResponsavel, Linha.Descricao, Linha.Desconto, Id,
                     Linha.PrSD, Linha.Referencia, false, 0, new DateTime(1900, 1, 1), false, 0, new DateTime(1900, 1, 1), 0);
                LResultado.Add(LinhaAg);
            }
            return LResultado;
            


        }


    }
}
