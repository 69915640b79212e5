/*
 * Turns payment-schedule (agenda) lines into grouped rows and into invoice or credit-note
 * documents. It also builds SEPA direct-debit files, validates creditor, mandate and
 * collection-date data, and reshapes extracts from the remote billing web service into account
 * statements, receipt maps and lookup dictionaries. Most methods load the access record with
 * AcessoAoServico(CnnIdent).Get(1), wrap it in WsFaturacaoDocumentosV2, and then regroup the
 * returned lists by document id or NIF. DevLinhasAgendaAgrupada joins the regular grouping to a
 * credit-note grouping that runs the same private routine over a synthetic agenda.
 * GerarSepaCobranca saves the file record and links the remittance to it before it writes the XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Faturacao.API.V1;
using RestSharp.Authenticators;
using System.IO;
using RestSharp;
using Faturacao.API.V2;
using Faturacao.Helpers;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.Logs;
using Faturacao.Logs.Models;

   

namespace Faturacao.Services
{
    /// <summary>
    /// Holds no fields. Each method builds its own API helpers from the connection identifier it is
    /// given, so calls share no state through the instance.
    /// </summary>
    public class FaturacaoService
    {
        /// <summary>
        /// Groups the agenda lines by the key IdPlano#IdProduto#DataFaturacaoEsperada. In each
        /// group the principal line is the first line with IdResponsavel 0 (the student's line), or
        /// the first line of the group when there is none. Linhas then holds the other student
        /// lines, followed by every line with IdResponsavel &gt; 0. Example: a key with student
        /// lines A and B and responsible line C gives LinhaPrincipal A and Linhas [B, C].
        /// </summary>
        private List<LinhaAgendaAgrupada> DevLinhasAgendaAgrupadaSemNC(AgendaPagamento Agenda, string CnnIdent, bool TratarDescricao)
        {
            // Both callers in this class pass true, so the document descriptions are prepared
            // before any grouping happens.
            if (TratarDescricao)
                Agenda.TrataDescricaoDocumentos(CnnIdent);
            List<LinhaAgendaAgrupada> LinhasAgendaAgrupada = new List<LinhaAgendaAgrupada>();
            // The key is a plain concatenation, and the date uses its default string form. The
            // FindAll below builds the key with the identical expression, so each key matches
            // exactly the lines it came from.
            List<string> Chaves = Agenda.LinhasAgenda.Select(x => x.IdPlano + "#" + x.IdProduto + "#" + x.DataFaturacaoEsperada).Distinct().ToList();
            LinhaAgendaAgrupada LaA;
            List<LinhaAgenda> LinhasAluno;
            foreach (string Chave in Chaves)
            {
                LaA = new LinhaAgendaAgrupada();
                ///DEVOLVE EM PRIMEIRO LUGAR TODOS AS LINHAS QUE TÊM IDRESPONSAVEL = 0, QUE CORRESPONDEM ÁS DO ALUNO.
                ///DE SEGUIDA DEVOLVE TODAS AS DO RESPONSÁVEL
                List<LinhaAgenda> LinhasDaChave = Agenda.LinhasAgenda.FindAll(x => x.IdPlano + "#" + x.IdProduto + "#" + x.DataFaturacaoEsperada == Chave);
                // Keys come from the same list, so a group has at least one line. This guard also
                // lets PrLinha be dereferenced below without a null check.
                if (LinhasDaChave.Count == 0) continue;
                LinhasAluno = LinhasDaChave.FindAll(x => x.IdResponsavel == 0);
                LinhaAgenda PrLinha = null;
                // With no student lines, the principal is a responsible line. The loop below adds
                // every responsible line, so in this case the principal also appears in Linhas.
                if (LinhasAluno.Count == 0)
                {
                    PrLinha = LinhasDaChave.FirstOrDefault();
                }
                else
                {
                    PrLinha = LinhasAluno.FirstOrDefault();
                    if (LinhasAluno.Count > 1)
                    {
                        LaA.Linhas = new List<LinhaAgenda>();
                        // Starts at index 1 because index 0 is already the principal line.
                        for (int x = 1; x < LinhasAluno.Count; x++)
                        {
                            LaA.Linhas.Add(LinhasAluno[x]);
                        }
                    }
                }
                LaA.LinhaPrincipal = PrLinha;
                
                // Responsible lines are appended after the extra student lines, in their order in
                // the agenda, so Linhas keeps the student-first order that the comments above
                // describe.
                if (LinhasDaChave.Exists(x => x.IdResponsavel > 0))
                {
                    if (LaA.Linhas == null)
                        LaA.Linhas = new List<LinhaAgenda>();
                    foreach (LinhaAgenda Lin in LinhasDaChave.Where(x => x.IdResponsavel > 0))
                    {
                        LaA.Linhas.Add(Lin);
                    }
                }
                // An already invoiced principal (non-empty Fatura) is also added to Linhas, unless
                // a line there already carries the same Fatura. When Linhas is still null (one
                // student line and no responsible lines), nothing is added.
                if (!string.IsNullOrEmpty(PrLinha.Fatura))
                {
                    if (LaA.Linhas != null)
                        if (!LaA.Linhas.Exists(x => x.Fatura == PrLinha.Fatura))
                        {
                            LaA.Linhas.Add(PrLinha);
                        }
                }
                LinhasAgendaAgrupada.Add(LaA);
            }
            return LinhasAgendaAgrupada;
        }

        /// <summary>
        /// FUNÇÃO QUE DEVOLVE AS LINHAS AGRUPADAS DA AGENDA.
        /// CALCULA AS LINHAS COM RESPONSAVEL 0, E COM RESPONSAVEL DIFERENTE DE 0, ALUNO E RESPONSÁVEL.
        /// FAZ RELAÇÃO DA LINHA PRINCIPAL COM O ALUNO
        /// A LINHA PRINCIPAL É A LINHA QUE QUANDO FATURADO DÁ ORIGEM AO DOCUMENTO NA AGENDA.
        /// AS PRESTAÇÕES DE ALUNO E RESPONSÁVEL QUE TÊM IVA, TÊM COMO ASSOCIADO O DOCUMENTO DA LINHA PRINCIPAL.
        /// </summary>
        /// <param name="Agenda"></param>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public List<LinhaAgendaAgrupada> DevLinhasAgendaAgrupada(AgendaPagamento Agenda, string CnnIdent)
        {
            // Regular groups come first in the result and credit-note groups follow. Callers can
            // tell the two apart through SaoNotasDeCredito.
            List<LinhaAgendaAgrupada> LinhasAgendaAgrupada = DevLinhasAgendaAgrupadaSemNC(Agenda, CnnIdent, true);
            LinhasAgendaAgrupada.AddRange(DevLinhasAgendaAgrupadaNC(Agenda, CnnIdent));
            return LinhasAgendaAgrupada;
        }

        //FUNÇÃO PARA DEVOLVER AS NOTAS DE CRÉDITO QUE RESTAM ATÉ ABATER O VALOR AO DOCUMENTO. 
        public List<LinhaAgendaAgrupada> DevLinhasAgendaAgrupadaNC(AgendaPagamento Agenda, string CnnIdent)
        {
            // The synthetic agenda copies only Id, IdAluno, AnoLetivo and NIF. Its lists start
            // empty, so only the rebuilt credit-note lines take part in the grouping.
            AgendaPagamento AgendaNC = new AgendaPagamento(Agenda.Id, Agenda.IdAluno, Agenda.AnoLetivo, Agenda.NIF);
            // Selects every line flagged NC. Each selected line gives exactly one rebuilt line
            // below.
            List<LinhaAgenda> LinhasNC = Agenda.LinhasAgenda.FindAll(x=>x.NC);
            AgendaNC.LinhasAgenda = new List<LinhaAgenda>();
            AgendaNC.LstPendentes = new List<DetalheDocPendendes>();
            AgendaNC.LstNotasCredito = new List<DetalheNotaCredito>();

            foreach (LinhaAgenda LinNC in LinhasNC)
            {
                // Rebuilds the line from its credit-note fields. It passes DescrNC first, the
                // negated ValorNC twice and DataPrevNC three times, so a credit note with ValorNC
                // 25 gets a value of -25 in the synthetic agenda.
                LinhaAgenda LinhaNC = new LinhaAgenda(LinNC.DescrNC, LinNC.IdPlano, LinNC.IdProduto, LinNC.NomeProd, LinNC.Iva, -LinNC.ValorNC, LinNC.DataPrevNC, LinNC.DataPrevNC, LinNC.IdResponsavel, LinNC.Descricao, LinNC.Desconto, LinNC.IdAgenda, LinNC.PrSD, LinNC.Referencia, LinNC.NC, -LinNC.ValorNC, LinNC.DataPrevNC, LinNC.ND, LinNC.ValorND, LinNC.DataPrevND, LinNC.TxDescontoNC);
                // With no credit-note document id the line counts as not yet invoiced: Fatura ""
                // makes the grouping skip the step that adds the principal to Linhas.
                if (string.IsNullOrEmpty(LinNC.IdDocNC))
                    LinhaNC.Fatura = "";
                else
                {
                    LinhaNC.IDdoc = LinNC.IdDocNC;
                    LinhaNC.DocGerado.IDdoc = LinNC.IdDocNC;
                    // The generated-document type is set to the description of NotaDeCredito. The
                    // parsing below strips that text from the description.
                    LinhaNC.DocGerado.TipoDoc = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
                    LinhaNC.DocGerado.NomeCliente = LinNC.DocGerado.NomeCliente;
                    LinhaNC.DescrNC = LinNC.DescrNC;
                    LinhaNC.DocGerado.NifEntidade = LinNC.DocGerado.NifEntidade;
                    // Derives series and number from the description. Every occurrence of the type
                    // text is removed, the rest is trimmed and then split on '/'. Example: "<type>
                    // S1/15" leaves "S1/15", which gives Serie "S1" and Numero 15.
                    string desc = LinhaNC.DescrNC.Replace(LinhaNC.DocGerado.TipoDoc, "").Trim();
                    string[] part = desc.Split('/');
                    // Any other count of '/' parts leaves Serie and Numero unset, and a
                    // non-numeric second part leaves only Numero unset.
                    if (part.Length == 2)
                    {
                        LinhaNC.DocGerado.Serie = part[0];
                        if (Utils.IsNumeric(part[1]))
                        {
                            LinhaNC.DocGerado.Numero = Convert.ToInt32(part[1]);
                        }
                    }
                }
                AgendaNC.LinhasAgenda.Add(LinhaNC);
            }
            // Reuses the regular grouping, so credit notes group by the same plan#product#date
            // key. Their dates come from DataPrevNC.
            List<LinhaAgendaAgrupada> ListNC = DevLinhasAgendaAgrupadaSemNC(AgendaNC, CnnIdent, true);
            foreach (LinhaAgendaAgrupada NC in ListNC)
            {
                NC.SaoNotasDeCredito = true;
            }
            return ListNC;
        }

        /// <summary>
        /// Returns the default series configured for a document type, or "" when the access record
        /// has no matching configuration. When NC is true, the credit-note type code is used and
        /// the TipoDocumento argument is ignored.
        /// </summary>
        private string GetSeriePorDefeito(AcessoServico Ac, bool NC, string TipoDocumento)
        {
            string Serie = "";
            string TipoNC = Utils.GetEnumDescription(ExternalServices.TipoDocumento.NotaDeCredito);
            if (NC)
            {
                ConfigTipoDoc ConfTipo = Ac.TipoDocs.Find(x => x.CodTipoDoc == TipoNC);
                if (ConfTipo != null)
                {
                    Serie = ConfTipo.SeriePorDefeito;
                }
            }
            else
            {
                ConfigTipoDoc ConfTipo = Ac.TipoDocs.Find(x => x.CodTipoDoc == TipoDocumento);
                if (ConfTipo != null)
                {
                    Serie = ConfTipo.SeriePorDefeito;
                }
            }
            return Serie;
        }

        /// <summary>
        /// Returns the printed document as bytes from the billing web service. The type code
        /// chooses between receipt printing and general document printing. IdVia is passed through
        /// to both paths.
        /// </summary>
        public byte[] ImprimirDocumentos(string cnnIdent, string idDocumento, string tipoDocumento, bool A5, bool ComLogotipo, string IBAN, int IdVia = 1)
        {
            AcessoAoServico ServAc = new AcessoAoServico(cnnIdent);
            AcessoServico Ac = ServAc.Get(1);

            // For this one access NIF the longer type codes collapse to short ones before routing:
            // FAC and FAP become FA, FAR becomes FR, NCR becomes NC, REC becomes RE.
            if(Ac.Nif=="600063500")
            {
                if (tipoDocumento == "FAC" || tipoDocumento == "FAP")
                    tipoDocumento = "FA";
                if (tipoDocumento == "FAR")
                    tipoDocumento = "FR";
                if (tipoDocumento == "NCR")
                    tipoDocumento = "NC";
                if (tipoDocumento == "REC")
                    tipoDocumento = "RE";
            }

            // Types in this list go to ImprimirRecibo, which takes no type or IBAN argument. Every
            // other code goes to ImprimirDocumentos.
            List<string> ImprimeRecibos = new List<string>() { "RE", "AUL", "REC", "NPC", "NCL"};
            
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            if (ImprimeRecibos.Contains(tipoDocumento))
                return FaturacaoDoc.ImprimirRecibo(idDocumento, A5, ComLogotipo,IdVia);                
            else
                return FaturacaoDoc.ImprimirDocumentos(idDocumento, tipoDocumento, A5, ComLogotipo, IBAN, cnnIdent, IdVia);   
        }

        /// <summary>
        /// Calls the web service directly with RestSharp and HTTP basic authentication, using the
        /// access NIF and secret as credentials. Every failure comes back as Success false with a
        /// message, never as an exception from this method.
        /// </summary>
        public APIResponse<List<ContaCorrenteEstruturada>> GetContaCorrenteGeralByNIF(string cnnIdent, string nif)
        {
            AcessoAoServico ServAc = new AcessoAoServico(cnnIdent);
            AcessoServico Ac = ServAc.Get(1);
            // Checked first, so no request is built when the access data is missing.
            if (!Utils.TemDadosAcesso(Ac))
                return new APIResponse<List<ContaCorrenteEstruturada>>
                {
                    Success = false,
                    Message = "Sem dados de acesso"
                };
            var client = new RestClient(Ac.WsUrl);
            client.Authenticator = new HttpBasicAuthenticator(Ac.Nif, Ac.Secret);
            // The NIF is appended as the last path segment of the general statement endpoint.
            var request = new RestRequest("api/Primavera/Documentosv2/ExtratoCCGeral/"+nif, Method.GET);

            IRestResponse<APIResponse<List<ContaCorrenteEstruturada>>> response = client.Execute<APIResponse<List<ContaCorrenteEstruturada>>>(request);
            
            // RestSharp also reports a status other than OK when no response arrives at all. In
            // that case StatusDescription may be empty.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                return new APIResponse<List<ContaCorrenteEstruturada>>
                {
                    Success = false,
                    Message = response.StatusDescription
                };
            // Data is null when the body could not be deserialized into the response type, even if
            // the status was OK.
            if (response.Data == null)
                return new APIResponse<List<ContaCorrenteEstruturada>>
                {
                    Success = false,
                    Message = "Erro ao Processar Pedido"
                };
            // The remote call can succeed at the HTTP level and still report a failure in its own
            // payload. That message is passed on unchanged.
            if (response.Data.Success == false)
                return new APIResponse<List<ContaCorrenteEstruturada>>
                {
                    Success = false,
                    Message = response.Data.Message
                };

            // Rewraps the remote payload with a fixed success message, so only Dados comes from
            // the service.
            return new APIResponse<List<ContaCorrenteEstruturada>>
            {
                Success = true,
                Message = "Sucesso",
                Dados = response.Data.Dados
            };
        }

        /// <summary>
        /// Gera Lista de Notas de Crédito, com base nas agendas passadas.
        /// Verifica no Primavera se a nota de crédito que está nas linhas para processar, foi anulada
        /// </summary>
        /// <param name="DataDocumento"></param>
        /// <param name="LstAg"></param>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public List<Documento> GeraListaNotasDeCredito(DateTime DataDocumento, List<AgendaPagamento> LstAg, string CnnIdent)
        {
            // An empty agenda list returns at once, before any plan or web-service call.
            List<Documento> ListaRetorno = new List<Documento>();
            if (LstAg.Count == 0) return ListaRetorno;
            PlanosDePagamento PlanosAPI = new PlanosDePagamento(CnnIdent);
            AcessoAoServico ServAPI = new AcessoAoServico(CnnIdent);
            // Plan ids are collected across all lines of all agendas. Each plan is fetched once
            // and shared by every agenda.
            List<int> IdPlanos = LstAg.SelectMany(x => x.LinhasAgenda).Select(y => y.IdPlano).Distinct().ToList();
            List<PlanoPagamento> LstPlanos = PlanosAPI.GetPorIds(IdPlanos);
            // ToDictionary throws if GetPorIds returns two plans with the same Id.
            Dictionary<int, PlanoPagamento> DcPlanos = LstPlanos.ToDictionary(x => x.Id, y => y);
            AcessoServico Ac = ServAPI.Get(1);
            WsFaturacaoDocumentosV2 Fatu = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            // Gets cancelled or terminated documents from the web service once, so each agenda can
            // check its pending credit notes against them.
            List<EstadoDocumento> LstEst = Fatu.GetDocsAnuladosOuTerminados(out Erros);
            Dictionary<string, EstadoDocumento> DcEst = new Dictionary<string, EstadoDocumento>();
            // When two states share an IdCabecDoc, the first one returned is kept.
            foreach (EstadoDocumento E in LstEst)
            {
                if (!DcEst.ContainsKey(E.IdCabecDoc))
                    DcEst.Add(E.IdCabecDoc, E);
            }
            foreach (AgendaPagamento Ag in LstAg)
            {
                // Each agenda builds its own credit notes from the shared plans, the state
                // dictionary and the document date. The results are appended in agenda order.
                ListaRetorno.AddRange(Ag.GeraNotasCreditoProcessar(Ac, DcPlanos, DataDocumento, DcEst,CnnIdent));
            }
            return ListaRetorno;


        }
        /// <summary>
        /// Builds one document per distinct combination of client NIF, responsible NIF, agenda,
        /// series and document type, from the lines of one agenda not yet invoiced. Lines that
        /// share a combination become lines of the same document.
        /// </summary>
        public List<Documento> GeraListaDocumentosAgendaAgrupado(int IdAgenda, int Ano, DadosCliente DadosClienteAluno, string TipoDocumento, DateTime DataDocumento, DateTime DataVencimento, Dictionary<int, Artigos> DcProdutos, Dictionary<int, Responsavel> DcResponsaveis, List<LinhaAgenda> Linhas,bool SetorPublico,string CnnIdent,bool Angola)
        {
            // The document date is clamped so it never falls after the due date.
            if (DataDocumento > DataVencimento)
                DataDocumento = DataVencimento;
            // Only lines of this agenda with Fatura "" and LinhaGuid "" are processed. A null
            // value is not equal to "", so such lines are skipped too.
            List<LinhaAgenda> LinhasEditar = Linhas.FindAll(x => x.Fatura == "" && x.IdAgenda == IdAgenda && x.LinhaGuid == "");
            List<Documento> ListaDoc = new List<Documento>();
            // Plans are loaded for all the given lines, not only the editable ones, so every
            // series lookup below finds its plan when one exists.
            List<int> IdPlanos = Linhas.Select(x => x.IdPlano).Distinct().ToList();
            PlanosDePagamento Planos = new PlanosDePagamento(CnnIdent);
            List<PlanoPagamento> ListPlanos = Planos.GetPorIds(IdPlanos);
            Dictionary<int, PlanoPagamento> DcPlanos = ListPlanos.ToDictionary(x => x.Id, y => y);
            string TipoDocumentoUsar = TipoDocumento;//documento a processar, Fatura ou Fatura Proforma
            //processamento da Fatura, para cada linha de venda
            foreach (LinhaAgenda Linha in LinhasEditar)
            {
                // Lines whose product is not in DcProdutos are skipped without any document or
                // error.
                if (!DcProdutos.ContainsKey(Linha.IdProduto)) continue;
                Artigos Artg = DcProdutos[Linha.IdProduto];
                string NifResponsavel = "";
                string NomeResponsavel = "";
                int IdResponsavel = 0;
                string Obs = "";
                string SerieDoc = "";
                //ver se o plano tem serie mnt

                if (DcPlanos.ContainsKey(Linha.IdPlano))
                {
                    PlanoPagamento Plano = DcPlanos[Linha.IdPlano];
                    // The series comes from the line's plan for the requested type. It stays ""
                    // when the plan was not returned.
                    SerieDoc = Plano.EscolheSeriePlano(TipoDocumentoUsar);
                }

                //processamento do responsável pelo pagamento
                DadosCliente _cliente = new DadosCliente();

                // IdResponsavel 0, or an id missing from DcResponsaveis, bills the student.
                if (!DcResponsaveis.ContainsKey(Linha.IdResponsavel))//obter os dados do aluno
                {
                    _cliente = DadosClienteAluno;
                }
                else
                {  //obter os dados do Responsável pelo pagamento
                    Responsavel Resp = DcResponsaveis[Linha.IdResponsavel];
                    NifResponsavel = Resp.Nif;
                    NomeResponsavel = Resp.NomeResponsavel;
                    IdResponsavel = Resp.Id;
                    // Builds the observation text: Angola uses a name/client format, a
                    // public-sector client gets "Ent" in place of "NIF", and the other cases use
                    // the NIF wording.
                    if(Angola)
                        Obs= "Nome: " + NomeResponsavel + ", Cliente: " + Resp.Nif;
                    else
                    {
                        Obs = "Responsável pelo Pagamento NIF: " + Resp.Nif + ", " + NomeResponsavel;
                        if (SetorPublico)
                        {
                            Obs = "Responsável pelo Pagamento Ent: " + Resp.Nif + ", " + NomeResponsavel;
                        }
                    }
                    // Unless the responsible is set to bill in the student's name, the document
                    // goes to the responsible's name, NIF and address. In Angola the observation
                    // then names the student and the student's NIF.
                    if (!Resp.FaturarEmNomeAluno)
                    {
                        _cliente.Nome = Resp.NomeResponsavel;
                        _cliente.Nif = Resp.Nif;
                        _cliente.CodPostal = Resp.CodPostal;
                        _cliente.Localidade = Resp.Localidade;
                        _cliente.Moeda = Resp.Moeda;
                        _cliente.Morada = Resp.Morada;
                        _cliente.Country = Resp.Country;

                        if (Angola)
                            Obs = "Nome: " + DadosClienteAluno.Nome + ", Processo: " + DadosClienteAluno.Nif;
                    }
                    else
                        _cliente = DadosClienteAluno;
                }

                // Finds an open document for the same grouping key. Example: two lines for the
                // same responsible NIF and series give one document with two lines, whose total is
                // their sum.
                Documento Doc = ListaDoc.Find(x => x.Cliente.Nif == _cliente.Nif && x.NifResponsavel == NifResponsavel
                    && x.RefIdAgenda == IdAgenda && x.Serie == SerieDoc && x.TipoDocumento==TipoDocumentoUsar);
                if (Doc == null)
                {
                    Doc = new Documento();
                    Doc.AnoEconomico = Ano.ToString();
                    Doc.RefIdAgenda = IdAgenda;
                    Doc.NifResponsavel = NifResponsavel;
                    Doc.RefIdResponsavel = IdResponsavel;
                    Doc.Obs = Obs;
                    Doc.DataDoc = DataDocumento;
                    Doc.DataVencimento = DataVencimento;
                    Doc.LinhasDoc = new List<LinhasDocumento>();
                    Doc.TipoDocumento = TipoDocumentoUsar;
                    Doc.Serie = SerieDoc;
                    //faz apenas alterações na propria linha de venda
                    Linha.Iva = Artg.Iva;
                    LinhasDocumento DocLinha = Linha.ConvertLinhaDocumento(Artg.Referencia);
                        

                    DocLinha.Iva = Artg.Iva;
            
                    DocLinha.RefLinhaAgenda = Linha;
                    DocLinha.CodigoIva = Artg.MotivoIsencao;
                    Doc.Cliente = _cliente;
                    // The value is stored as an absolute value, so a schedule line of -30 becomes
                    // a document line of 30.
                    DocLinha.Valor = Math.Abs(DocLinha.Valor);
                    Doc.LinhasDoc.Add(DocLinha);


                    // The total is recomputed from every line of the document, not incremented.
                    Doc.TotalDocumento = Doc.LinhasDoc.Sum(x => x.Valor);
                    ListaDoc.Add(Doc);
                }
                else //atribuir a linha a documento já existente
                {
                    // Same line conversion as the new-document branch. Observation, client and
                    // dates stay as set by the first line of the group.
                    Linha.Iva = Artg.Iva;
                    LinhasDocumento DocLinha = Linha.ConvertLinhaDocumento(Artg.Referencia);
                    DocLinha.Iva = Artg.Iva;
                    DocLinha.RefLinhaAgenda = Linha;
                    DocLinha.CodigoIva = Artg.MotivoIsencao;
                    DocLinha.Valor = Math.Abs(DocLinha.Valor);
                    Doc.LinhasDoc.Add(DocLinha);
                    // Recalculated after each added line, so the total always matches the current
                    // lines.
                    Doc.TotalDocumento = Doc.LinhasDoc.Sum(x=>x.Valor);
                }
            }


            return ListaDoc;
        }
        /// <summary>
        /// Same selection, client choice and line conversion as the grouped version, but every
        /// editable line gets its own one-line document.
        /// </summary>
        public List<Documento> GeraListaDocumentosAgendaIndividual(int IdAgenda, int Ano, DadosCliente DadosClienteAluno, string TipoDocumento, DateTime DataDocumento, DateTime DataVencimento, Dictionary<int, Artigos> DcProdutos, Dictionary<int, Responsavel> DcResponsaveis, List<LinhaAgenda> Linhas, bool SetorPublico, string CnnIdent, bool Angola)
        {
            if (DataDocumento > DataVencimento)
                DataDocumento = DataVencimento;
            List<LinhaAgenda> LinhasEditar = Linhas.FindAll(x => x.Fatura == "" && x.IdAgenda == IdAgenda && x.LinhaGuid == "");
            List<Documento> ListaDoc = new List<Documento>();
            List<int> IdPlanos = Linhas.Select(x => x.IdPlano).Distinct().ToList();
            PlanosDePagamento Planos = new PlanosDePagamento(CnnIdent);
            List<PlanoPagamento> ListPlanos = Planos.GetPorIds(IdPlanos);
            Dictionary<int, PlanoPagamento> DcPlanos = ListPlanos.ToDictionary(x => x.Id, y => y);
            string TipoDocumentoUsar = TipoDocumento;//documento a processar, Fatura ou Fatura Proforma
            //processamento da Fatura, para cada linha de venda
            foreach (LinhaAgenda Linha in LinhasEditar)
            {

                if (!DcProdutos.ContainsKey(Linha.IdProduto)) continue;
                DadosCliente DadosClienteUsar = new DadosCliente();

                Artigos Artg = DcProdutos[Linha.IdProduto];
                string NifResponsavel = "";
                string NomeResponsavel = "";
                int IdResponsavel = 0;
                string Obs = "";
                string SerieDoc = "";
                //ver se o plano tem serie mnt

                if (DcPlanos.ContainsKey(Linha.IdPlano))
                {
                    PlanoPagamento Plano = DcPlanos[Linha.IdPlano];
                    SerieDoc = Plano.EscolheSeriePlano(TipoDocumentoUsar);
                }

                //processamento do responsável pelo pagamento


                if (!DcResponsaveis.ContainsKey(Linha.IdResponsavel))//obter os dados do aluno
                {
                    // Missing or zero IdResponsavel bills the student, as in the grouped version.
                    DadosClienteUsar = DadosClienteAluno;
                }
                else
                {  //obter os dados do Responsável pelo pagamento
                    Responsavel Resp = DcResponsaveis[Linha.IdResponsavel];
                    NifResponsavel = Resp.Nif;
                    NomeResponsavel = Resp.NomeResponsavel;
                    IdResponsavel = Resp.Id;
                    if (Angola)
                    {
                        Obs = "Nome: " + NomeResponsavel + ", Cliente: " + Resp.Nif;
                    }
                    else
                    {
                        Obs = "Responsável pelo Pagamento NIF: " + Resp.Nif + ", " + NomeResponsavel;
                        if (SetorPublico)
                        {
                            Obs = "Responsável pelo Pagamento Ent: " + Resp.Nif + ", " + NomeResponsavel;
                        }
                    }
                    // Billing directly to the responsible clears the observation text built above.
                    // Angola then puts in the student's name and NIF, and the other cases keep no
                    // observation.
                    if (!Resp.FaturarEmNomeAluno)
                    {
                        DadosClienteUsar.Nome = Resp.NomeResponsavel;
                        DadosClienteUsar.Nif = Resp.Nif;
                        DadosClienteUsar.CodPostal = Resp.CodPostal;
                        DadosClienteUsar.Localidade = Resp.Localidade;
                        DadosClienteUsar.Moeda = Resp.Moeda;
                        DadosClienteUsar.Morada = Resp.Morada;
                        DadosClienteUsar.Country = Resp.Country;
                        Obs = "";
                        if (Angola)
                            Obs = "Nome: " + DadosClienteAluno.Nome + ", Processo: " + DadosClienteAluno.Nif;
                    }
                    else
                        DadosClienteUsar = DadosClienteAluno;

                }
                // A new document for every line, with no lookup of existing documents, so two
                // lines of the same client give two documents.
                Documento Doc = new Documento();
                Doc.AnoEconomico = Ano.ToString();
                Doc.RefIdAgenda = IdAgenda;
                Doc.NifResponsavel = NifResponsavel;
                Doc.RefIdResponsavel = IdResponsavel;
                Doc.Obs = Obs;
                Doc.DataDoc = DataDocumento;
                Doc.DataVencimento = DataVencimento;
                Doc.LinhasDoc = new List<LinhasDocumento>();
                Doc.TipoDocumento = TipoDocumentoUsar;
                Doc.Serie = SerieDoc;
                //faz apenas alterações na propria linha de venda
                Linha.Iva = Artg.Iva;
                LinhasDocumento DocLinha = Linha.ConvertLinhaDocumento(Artg.Referencia);


                DocLinha.Iva = Artg.Iva;
                DocLinha.RefLinhaAgenda = Linha;
                DocLinha.CodigoIva = Artg.MotivoIsencao;
                Doc.Cliente = DadosClienteUsar;
                // Absolute value again, so negative schedule amounts become positive document
                // values.
                DocLinha.Valor = Math.Abs(DocLinha.Valor);
                Doc.LinhasDoc.Add(DocLinha);
                // The total equals this single line's value.
                Doc.TotalDocumento = Doc.LinhasDoc.Sum(x => x.Valor);
                ListaDoc.Add(Doc);

            }


            return ListaDoc;
        }
        /// <summary>
        /// Calls AtribuiDadosDocumentoParaVerificacao on every document except pro-forma invoices,
        /// whose type is matched by the enum description.
        /// </summary>
        public void AtribuirGuidsDocumentosLinhaAgenda(List<Documento> ListaDocs)
        {
            foreach (Documento Doc in ListaDocs)
            {
                if (Doc.TipoDocumento != Utils.GetEnumDescription(TipoDocumento.FaturaProForma))
                    Doc.AtribuiDadosDocumentoParaVerificacao();
            }
        }


        /// <summary>
        /// Creates the FICHEIROS_SEPA folder under the web root if it is missing. Any exception
        /// during the check or creation returns false instead of propagating.
        /// </summary>
        public bool CriaCaminhoSEPA(string PhysicalWebPath)
        {
            try
            {
                string PathSEPA = Path.Combine(PhysicalWebPath, "FICHEIROS_SEPA");
                //faz a verificação do caminho da pasta dos ficheiros SEPA
                if (!Directory.Exists(PathSEPA))
                {
                    Directory.CreateDirectory(PathSEPA);
                }
                return true;
            }
            catch
            {
                return false;
            }
          
        }
        //geração do ficheiro SEPA para débito direto
        public FicheiroSEPA GerarSepaCobranca(ref RemessaBancaria Remessa, string PhysicalWebPath, string CnnIdent)
        {
            // A null remittance returns null before any folder or database work.
            if (Remessa == null) return null;
            DateTime Data = DateTime.Now;
            CEPAservice CEPA = new CEPAservice();
            //faz a verificação do caminho da pasta dos ficheiros SEPA
            string PathSEPA = Path.Combine(PhysicalWebPath, "FICHEIROS_SEPA");
            // Repeats the folder check, so this method does not depend on CriaCaminhoSEPA being
            // called first.
            if (!Directory.Exists(PathSEPA))
            {
                Directory.CreateDirectory(PathSEPA);
            }
            FichSEPA SepaAPI = new FichSEPA(CnnIdent);
            RemessasBanco RemApi = new RemessasBanco(CnnIdent);
            DadosDoCredor Credor = new DadosDoCredor(CnnIdent);
            // Loads the file record linked to the remittance. When none exists, a new record with
            // Id 0 takes its place.
            FicheiroSEPA Ficheiro = SepaAPI.Get(Remessa.IdFicheiro);
            if (Ficheiro == null)
                Ficheiro = new FicheiroSEPA();
            // An existing record keeps its stored path, so generating again for the same
            // remittance overwrites the same file.
            string PathFileSEPA = Ficheiro.PathFile;
            //caso seja um novo documento
            if (Ficheiro.Id==0)
            {
                string DataAnsi = Data.ToString("yyyyMMddHHmmss");
                string NomeFicheiro = DataAnsi + "PAIN008.xml";
                PathFileSEPA = Path.Combine(PathSEPA, NomeFicheiro);
                Ficheiro.DataCriacao = Data;
                Ficheiro.NomeFicheiro = NomeFicheiro;
                Ficheiro.PathFile = PathFileSEPA;
                // Saving first assigns Ficheiro.Id. Only then can the remittance be linked to the
                // file through UpdateIdFicheiro.
                Ficheiro = SepaAPI.Save(Ficheiro);
                Remessa = RemApi.UpdateIdFicheiro(Remessa, Ficheiro.Id);
            }
            //Processamento do ficheiro
            DadosCredor Cred = Credor.Get(1);
            List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento> Informacao = new List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento>();

            List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos> Movimentos = new List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos>();
            // Each remittance line becomes one movement with its IBAN, BIC, amount, mandate,
            // authorisation date, client name, reference, collection type and collection state.
            foreach (LinhasRemessasBanc Linha in Remessa.LinhasRem)
            {
                ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos M = new ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos(Linha.IBAN, Linha.SwiftBIC, Linha.TotalDocumento, Linha.Mandato, Linha.DataAutorizacao, Linha.NomeCliente, Linha.Referencia, Linha.TipoCobranca, Linha.EstadoCobranca);
                Movimentos.Add(M);
            }

            // One payment-information block is built for each distinct collection state. Its id is
            // MsgId-state-RemessaId, e.g. MsgId "M1", state "RCUR", remittance 7 gives
            // "M1-RCUR-7".
            List<string> TiposCob = Movimentos.Select(x => x.EstadoCobranca).Distinct().ToList();
            foreach (string Tipo in TiposCob)
            {
                List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos> LinhasDoTipo = Movimentos.FindAll(x=>x.EstadoCobranca==Tipo);
                string IdInformacao = Ficheiro.MsgId + "-" + Tipo + "-" + Remessa.Id.ToString();
                // Each block carries the remittance collection date and the creditor's name, IBAN,
                // BIC and SEPA number, plus the movements in that state.
                ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento InfoPag = new ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento(Tipo, IdInformacao, Remessa.DataCobranca, Cred.NomeCredor, Cred.IBAN, Cred.BIC, Cred.NumSEPA, LinhasDoTipo);
               Informacao.Add(InfoPag);
            }
            
            // The group header uses the same timestamp and MsgId that the block ids were built
            // from.
            ExternalServices.Domain.DadosFicheiroBanco Para = new ExternalServices.Domain.DadosFicheiroBanco(Data, Ficheiro.MsgId, Cred.NomeCredor, Informacao);
            CEPA.GeraFicheiroSEPA(Para, PathFileSEPA);
            // Returns the file record, not the file contents. The XML is written at PathFileSEPA.
            return Ficheiro;
        }

        //apenas para obter o ficheiro gerado nos parâmetros do próximo débito direto.
        public string GerarSepaXMLCobrancaPrevisao(ref RemessaBancaria Remessa, string CnnIdent)
        {
            if (Remessa == null) return "";
            DateTime Data = DateTime.Now;
            CEPAservice CEPA = new CEPAservice();
            DadosDoCredor Credor = new DadosDoCredor(CnnIdent);
            // An in-memory record with Id 0. SetMsgId gives it the message id that the block ids
            // below are built from.
            FicheiroSEPA Ficheiro = new FicheiroSEPA(0, "", Data, "");
            Ficheiro.SetMsgId();

            //Processamento do ficheiro
            DadosCredor Cred = Credor.Get(1);
            List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento> Informacao = new List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento>();

            List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos> Movimentos = new List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos>();
            // Movement and block construction mirror GerarSepaCobranca, so the preview and the
            // real file group the lines the same way.
            foreach (LinhasRemessasBanc Linha in Remessa.LinhasRem)
            {
                ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos M = new ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos(Linha.IBAN, Linha.SwiftBIC, Linha.TotalDocumento, Linha.Mandato, Linha.DataAutorizacao, Linha.NomeCliente, Linha.Referencia, Linha.TipoCobranca, Linha.EstadoCobranca);
                Movimentos.Add(M);
            }

            List<string> TiposCob = Movimentos.Select(x => x.EstadoCobranca).Distinct().ToList();
            foreach (string Tipo in TiposCob)
            {
                List<ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento.Movimentos> LinhasDoTipo = Movimentos.FindAll(x => x.EstadoCobranca == Tipo);
                string IdInformacao = Ficheiro.MsgId + "-" + Tipo + "-" + Remessa.Id.ToString();
                ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento InfoPag = new ExternalServices.Domain.DadosFicheiroBanco.InformacaoPagamento(Tipo, IdInformacao, Remessa.DataCobranca, Cred.NomeCredor, Cred.IBAN, Cred.BIC, Cred.NumSEPA, LinhasDoTipo);
                Informacao.Add(InfoPag);
            }

            ExternalServices.Domain.DadosFicheiroBanco Para = new ExternalServices.Domain.DadosFicheiroBanco(Data, Ficheiro.MsgId, Cred.NomeCredor, Informacao);
            return CEPA.GeraFicheiroSEPA_XML(Para);
        }

        public RemessaBancaria CriaRemessaComBaseDocumentos(List<Documento> LstDocs, int Ano, string CnnIdent)
        {
            // No documents gives an empty remittance without calling the remittance API.
            if (LstDocs.Count == 0) return new RemessaBancaria();
            //cada fatura tem dados do id da Agenda
            DateTime DataToma = LstDocs.FirstOrDefault().DataVencimento;
            string TipoFatura = Utils.GetEnumDescription(TipoDocumento.Fatura);
            // Only documents whose ModoPag is "DD" and whose type is the invoice description go
            // into the remittance.
            List<Documento> DocsFatura = LstDocs.FindAll(x => x.ModoPag == "DD" && x.TipoDocumento == TipoFatura);
            if (DocsFatura.Count == 0) return new RemessaBancaria();
            RemessasBanco RemApi = new RemessasBanco(CnnIdent);

            return RemApi.ProcessaRemBancariaAgendaDocs(Ano, DocsFatura, DataToma);

        }
        /// <summary>
        /// Collects every problem found instead of stopping at the first. It returns early only
        /// when the NIF list is empty or the creditor record is missing.
        /// </summary>
        public List<string> ValidaContasBancarias(List<string> LstNifs, string CnnIdent)
        {
            List<string> Erros = new List<string>();
            if (LstNifs.Count == 0)
            {
                Erros.Add("Não há dados para validar.");
                return Erros;
            }

            MandatosCliente MandApi = new MandatosCliente(CnnIdent);
            DadosDoCredor Credr = new DadosDoCredor(CnnIdent);
            // Checks only active mandates whose NIF is in the list. A NIF with no active mandate
            // produces no message.
            List<Mandatos> Mandatos = MandApi.GetAtivos().FindAll(x=> LstNifs.Contains(x.NIF));
            DadosCredor Credor = Credr.Get(1);
            if (Credor == null)
            {
                Erros.Add("Não há dados referentes ao Credor.");
                return Erros;
            }
            //validações da conta do Credor
            if (string.IsNullOrWhiteSpace(Credor.NumSEPA))
            {
                Erros.Add("O Nº de identificação de credor CEPA é inválido.");
            }
            if (string.IsNullOrWhiteSpace(Credor.NomeCredor))
            {
                Erros.Add("O Nome do Credor é inválido.");
            }
            if (!Utils.IsValidateIBAN(Credor.IBAN))
            {
                Erros.Add("O IBAN do Credor " + Credor.NomeCredor + " é inválido.");
            }
            if (!Utils.IsValidSwift(Credor.BIC))
            {
                Erros.Add("O B.I.C do Credor " + Credor.NomeCredor + " é inválido.");
            }


            ///validações das contas dos alunos
            foreach (Mandatos Mand in Mandatos)
            {

                // Each mandate gets three independent checks (mandate number, IBAN, BIC), and the
                // messages name the client and NIF.
                if (string.IsNullOrWhiteSpace(Mand.GetMandatoStr()))
                {
                    Erros.Add("O Cliente " + Mand.NomeCliente + ", NIF " + Mand.NIF + ", Não tem nº autorizacao para débito direto.");
                }
                if (!Utils.IsValidateIBAN(Mand.IBAN))
                {
                    Erros.Add("O Cliente " + Mand.NomeCliente + ", NIF " + Mand.NIF + ", Nº Autorizacao " + Mand.GetMandatoStr() + ", Tem o IBAN inválido.");
                }
                if (!Utils.IsValidSwift(Mand.BIC))
                {
                    Erros.Add("O Cliente " + Mand.NomeCliente + ", NIF " + Mand.NIF + ", Nº Autorizacao " + Mand.GetMandatoStr() + ", Tem o B.I.C inválido.");
                }


                


            }

            return Erros;

         }

        /// <summary>
        /// Validates a remittance's collection date against each mandate's last collection.
        /// ListaErrosNifs is replaced with a new list and gets one NIF per error message, so the
        /// same NIF can appear more than once.
        /// </summary>
        public List<string> ValidaDataCobranca(RemessaBancaria Rem,string CnnIdent, ref List<string> ListaErrosNifs)
        {
            ListaErrosNifs = new List<string>();
            List<string> Erros = new List<string>();
            RemessasBanco RemApi = new RemessasBanco(CnnIdent);
            //obter dados da última cobrança de cada mandato
            Dictionary<string, EstadoCobranca> Estados = RemApi.GetInformacaoMandatosUltimaCobranca();
            List<string> MandatosFRST = new List<string>();
            // First pass: a mandate with more than one first (FRST) collection in the remittance
            // gets an error for each occurrence after the first.
            foreach (LinhasRemessasBanc Li in Rem.LinhasRem.FindAll(x=>x.EstadoCobranca=="FRST"))
            {
                //verifica se já tem outra cobrança nesta data com mandatos iguais.
                if(MandatosFRST.Contains(Li.Mandato))
                {
                    string Erro = "O Mandato Nº" + Li.Mandato + ", tem mais que uma cobrança INICIAL para " + Rem.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                    Erro += "Só pode enviar uma cobrança INICIAL nesta data para o Mandato Nº " + Li.Mandato;
                    Erros.Add(Erro);
                    ListaErrosNifs.Add(Li.NIF);
                }
                MandatosFRST.Add(Li.Mandato);
            }
            // Second pass: the branches below are tried in order, so each line gets at most one of
            // the first four errors.
            foreach (LinhasRemessasBanc Li in Rem.LinhasRem)
            {
                if (Estados.ContainsKey(Li.Mandato))
                {
                    EstadoCobranca Est = Estados[Li.Mandato];
                    //Se o código de reversão for RS01, e o estado atual da linha que vai ser cobrada for RCUR, não pode.
                    if (Est.CodigoReversao == "RS01" && Li.EstadoCobranca == "RCUR")
                    {
                        Erros.Add("O Mandato Nº" + Li.Mandato + ", estado da cobrança " + Li.EstadoCobranca + ", não será válido para ficheiro. Recomenda-se que se crie um novo mandato.");
                        ListaErrosNifs.Add(Li.NIF);

                    }
                    else if (Rem.DataCobranca == Est.DataCobranca && Li.EstadoCobranca == "FRST" && Est.EstadoTipoCobranca == "FRST")
                    {
                        Erros.Add("O Mandato Nº" + Li.Mandato + ", já tem uma cobrança inicial nesta data e não pode ser cobrado.");
                        ListaErrosNifs.Add(Li.NIF);
                    }
                    else if (Li.EstadoCobranca=="FRST" && Est.EstadoTipoCobranca=="RCUR")
                    {
                        string Erro = "O Mandato Nº" + Li.Mandato + ", tem como ultima cobrança o estado " + Est.EstadoTipoCobranca + ", na data " + Est.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                        Erro += "e foi alterado para FRST. Esta alteração irá dar origem a rejeição no CEPA.";
                        Erros.Add(Erro);
                        ListaErrosNifs.Add(Li.NIF);
                    }
                    else if(Li.EstadoCobranca=="FRST" && Est.EstadoTipoCobranca=="FRST")
                    {
                        string Erro = "O Mandato Nº" + Li.Mandato + ", tem como ultima cobrança o estado " + Est.EstadoTipoCobranca + ", na data " + Est.DataCobranca.ToString("dd-MM-yyyy") + ".\r\n";
                        Erro += "Deve alterar este estado para RCUR, ou criar um novo mandato.";
                        Erros.Add(Erro);
                        ListaErrosNifs.Add(Li.NIF);
                    }
                    else
                    {
                        //verificar se uma cobrança recorrente tem 4 dias uteis de intervalo da anterior
                        if (Li.EstadoCobranca == "RCUR" && Est.EstadoTipoCobranca == "FRST")
                        {
                            // Uses TimeSpan.Days, so calendar days are counted. Example: last FRST
                            // on day 10 and a RCUR on day 12 gives 2, which is rejected with day
                            // 14 as the first valid date.
                            int DiasDif = (Rem.DataCobranca - Est.DataCobranca).Days;
                            if (DiasDif < 4)
                            {
                                DateTime DataValida = Est.DataCobranca.AddDays(4);
                                string Erro = "O Mandato Nº" + Li.Mandato + ", tem uma cobrança inicial em " + Est.DataCobranca.ToString("dd-MM-yyyy") + " e está a tentar fazer uma cobrança recorrente em " + Rem.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                                Erro += "Esta cobrança deve ser efetuada a partir de " + DataValida.ToString("dd-MM-yyyy");
                                Erros.Add(Erro);
                                ListaErrosNifs.Add(Li.NIF);
                                // Skips the rest of the checks for this line once the spacing
                                // error is recorded.
                                continue;
                            }
                        }
                        else if (Li.EstadoCobranca == "RCUR" && Est.EstadoTipoCobranca == "RCUR")
                        {
                            // RCUR after RCUR only needs the new date to be the same as or later
                            // than the last one. A difference of 0 days passes.
                            int DiasDif = (Rem.DataCobranca - Est.DataCobranca).Days;
                            if (DiasDif < 0)
                            {
                                string Erro = "O Mandato Nº" + Li.Mandato + ", tem uma cobrança anterior em " + Est.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                                Erro += "A data de cobrança deve ser superior ou igual a " + Est.DataCobranca.ToString("dd-MM-yyyy");
                                Erros.Add(Erro);
                                ListaErrosNifs.Add(Li.NIF);
                                continue;
                            }
                        }
                        else if (Li.EstadoCobranca == "FRST" && Est.EstadoTipoCobranca == "RCUR")
                        {
                            int DiasDif = (Rem.DataCobranca - Est.DataCobranca).Days;
                            if (DiasDif < 0)
                            {
                                string Erro = "O Mandato Nº" + Li.Mandato + ", tem uma cobrança anterior em " + Est.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                                Erro += "A data de cobrança deve ser superior ou igual a " + Est.DataCobranca.ToString("dd-MM-yyyy");
                                Erros.Add(Erro);
                                ListaErrosNifs.Add(Li.NIF);
                                continue;
                            }
                        }
                        // In this path a FRST line is also reported when the remittance holds more
                        // than one FRST line for its mandate.
                        if (Li.EstadoCobranca == "FRST")
                        {
                            List<LinhasRemessasBanc> LinhasProcessar = Rem.LinhasRem.FindAll(x => x.Mandato == Li.Mandato && x.EstadoCobranca == "FRST");
                            if (LinhasProcessar.Count > 1)
                            {
                                string Erro = "O Mandato Nº" + Li.Mandato + ", tem mais que uma cobrança INICIAL para " + Rem.DataCobranca.ToString("dd-MM-yyyy") + "\r\n";
                                Erro += "Só pode enviar uma cobrança INICIAL nesta data para o Mandato Nº " + Li.Mandato;
                                Erros.Add(Erro);
                                ListaErrosNifs.Add(Li.NIF);
                            }
                        }
                    }
                }
            }
            return Erros;
        }

        /// <summary>
        /// Retorna o extrato geral do cliente com todos os documentos que estão na conta corrente primavera.
        /// Utiliza o NIF como chave primária para verificar os documentos.
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public List<ContaCorrenteEstruturada> GetContaCorrenteGeral(string CnnIdent,string NifProcurar,DateTime DataInicio, DateTime DataFim)
        {
            List<ContaCorrenteEstruturada> ListaRetorno = new List<ContaCorrenteEstruturada>();
            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);//null verifica-se enquanto não houver ligação a primavera via WS
            // A missing access record is replaced by an empty one, so the web-service wrapper can
            // still be created.
            if (Ac == null)
                Ac = new AcessoServico(0, "", "", "", false, false);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            List<ExtratoDocumentosContaCorrente> Lista = FaturacaoDoc.GetExtratoDocumentosContaCorrente(NifProcurar, DataInicio, DataFim, out Erros);
            // A null extract returns an empty list. An empty extract produces no statements.
            if (Lista == null) return ListaRetorno;
            // Sorting by NIF keeps each client's documents in their original relative order,
            // because OrderBy is stable.
            Lista = Lista.OrderBy(x => x.Nif).ToList();
            DateTime Hoje = DateTime.Now;
            // Document lines are fetched from the fixed start year in the code up to today at
            // midnight, regardless of the requested range.
            Dictionary<string, List<LinhaPendentes>> DcLinhaPendentesDoc = GetDcIdDocLinhasDocumento(new DateTime(2000, 01, 01), new DateTime(Hoje.Year, Hoje.Month, Hoje.Day), CnnIdent);
            Dictionary<string, List<LinhasLiq>> DcLinhas = GetDcIdLinhasRecibosSemValores(new DateTime(2000, 01, 01), new DateTime(Hoje.Year, Hoje.Month, Hoje.Day), CnnIdent);
            Dictionary<string, ExtratoDocumentosContaCorrente> DcAnulacao = new Dictionary<string, ExtratoDocumentosContaCorrente>();
            // A document name that appears twice in the extract marks both entries as cancelled.
            // The first entry stays in the dictionary, and its flag is set when the second one
            // arrives.
            foreach (ExtratoDocumentosContaCorrente Extrato in Lista)
            {
                if (!DcAnulacao.ContainsKey(Extrato.Documento))
                {
                    Extrato.Anulado = false;
                    DcAnulacao.Add(Extrato.Documento, Extrato);
                }
                else
                {
                    Extrato.Anulado = true;
                    DcAnulacao[Extrato.Documento].Anulado = true;
                }
            }
            //obter os nifs diferentes presentes no extrato
            List<string> NifsCliente = Lista.Select(x => x.Nif).Distinct().ToList();
            List<TipoDocNatureza> NaturezaDocs = FaturacaoDoc.GetNaturezaDocs(out Erros);
            string TipoFA = ServAcc.GetTipoDocumentoPeloTipoCodigo(TipoDocumento.Fatura);
            string TipoFAC = ServAcc.GetTipoDocumentoPeloTipoCodigo(TipoDocumento.MovDebitoContaCorrenteFac);
            string TipoRGC = ServAcc.GetTipoDocumentoPeloTipoCodigo(TipoDocumento.MovCreditoContaCorrenteRGC);
            string TipoNC = ServAcc.GetTipoDocumentoPeloTipoCodigo(TipoDocumento.NotaDeCredito);
            string TipoND = ServAcc.GetTipoDocumentoPeloTipoCodigo(TipoDocumento.NotaDeDebito);
            string TipoRE = ServAcc.GetTipoDocumentoPeloTipoCodigo(TipoDocumento.Recibo);
            // The document natures from the service decide which types count as debit (D) and
            // which as credit (C). Types in neither list add nothing.
            List<string> DocsDebito = NaturezaDocs.FindAll(x => x.Natureza == "D").Select(y => y.Documento).ToList();
            List<string> DocsCredito = NaturezaDocs.FindAll(x => x.Natureza == "C").Select(y => y.Documento).ToList();
            // Pending lines by NIF are fetched only when the extract holds FAC or RGC documents,
            // which avoids that remote call otherwise.
            bool AtivaFAC = Lista.Exists(x => x.TipoDoc == TipoFAC || x.TipoDoc == TipoRGC);
            Dictionary<string, List<LinhaPendentes>> DcNifLinhaP = new Dictionary<string, List<LinhaPendentes>>();
            if (AtivaFAC)
                DcNifLinhaP = GetDcNifLinhasPendendentes(CnnIdent);
            foreach (string Nif in NifsCliente)
            {
                List<ExtratoDocumentosContaCorrente> Documentos = Lista.FindAll(x => x.Nif == Nif);
                if (Documentos.Count == 0) continue;
                ExtratoDocumentosContaCorrente Ex = Documentos.FirstOrDefault();
                // Header example: debit documents totalling 100 and credit documents totalling -40
                // give Credito 40 and Saldo 60.
                decimal ValorDebito = Documentos.FindAll(x => DocsDebito.Contains(x.TipoDoc)).Sum(x => (decimal)x.Total);
                decimal ValorCredito = Documentos.FindAll(x => DocsCredito.Contains(x.TipoDoc)).Sum(x => (decimal)x.Total);
                ValorCredito = Math.Abs(ValorCredito);
                decimal VAlorSaldo = ValorDebito - ValorCredito;
                ContaCorrenteEstruturada ContaEstruturada = new ContaCorrenteEstruturada();
                //cabeçalho
                ContaEstruturada.LinhaCabecalho.NifCliente = Nif;
                ContaEstruturada.LinhaCabecalho.Credito = (double)ValorCredito;
                ContaEstruturada.LinhaCabecalho.Debito = (double)ValorDebito;
                ContaEstruturada.LinhaCabecalho.Documento = "";
                ContaEstruturada.LinhaCabecalho.NomeCliente = Ex.NomeCliente;
                ContaEstruturada.LinhaCabecalho.Saldo = (double)VAlorSaldo;
                ContaEstruturada.LinhaCabecalho.TipoDoc = "";
                ContaEstruturada.LinhaCabecalho.Serie = "";
                ContaEstruturada.LinhaCabecalho.IdDoc = "";
                ContaEstruturada.LinhaCabecalho.Obs = "";
                //cabeçalho
                decimal SaldoAcumulado = 0;
                // The running balance restarts at zero for each NIF and follows the extract order.
                foreach (ExtratoDocumentosContaCorrente Extrato in Documentos)
                {
                    ContaCorrente LinhaExtrato = new ContaCorrente();
                    LinhaExtrato.NomeCliente = Extrato.NomeCliente;
                    LinhaExtrato.Numero = Extrato.Numero;
                    LinhaExtrato.Serie = Extrato.Serie;
                    LinhaExtrato.Documento = Extrato.Documento;
                    LinhaExtrato.IdDoc = Extrato.IdDoc;
                    LinhaExtrato.TipoDoc = Extrato.TipoDoc;
                    LinhaExtrato.DataDoc = Extrato.DataDoc;
                    LinhaExtrato.NifCliente = Extrato.Nif;
                    decimal Debito = 0;
                    decimal Credito = 0;
                    if (DocsDebito.Contains(Extrato.TipoDoc))
                        Debito = (decimal)Extrato.Total;
                    if (DocsCredito.Contains(Extrato.TipoDoc))
                        Credito = ((decimal)Extrato.Total) * -1;
                    if (Debito != 0) SaldoAcumulado += Debito;
                    if (Credito != 0) SaldoAcumulado -= Credito;
                    LinhaExtrato.Debito = (double)Debito;
                    LinhaExtrato.Credito = (double)Credito;
                    LinhaExtrato.Saldo = (double)SaldoAcumulado;
                    LinhaExtrato.Obs = "";
                    // FAC and RGC lines take their observation from the client's pending lines
                    // with the same IdDoc, joined with "; ".
                    if ((LinhaExtrato.TipoDoc == TipoFAC || LinhaExtrato.TipoDoc == TipoRGC) && AtivaFAC)
                    {
                        if (DcNifLinhaP.ContainsKey(LinhaExtrato.NifCliente))
                        {
                            List<LinhaPendentes> ListLinhas = DcNifLinhaP[LinhaExtrato.NifCliente].FindAll(x => x.IdDoc == LinhaExtrato.IdDoc);
                            List<string> ListaDescr = ListLinhas.Select(y => y.Descricao).ToList();
                            LinhaExtrato.Obs = String.Join("; ", ListaDescr);
                        }
                    }
                    // Invoices, credit notes and debit notes take their observation from their own
                    // document lines, one description per line. This replaces any earlier
                    // observation.
                    if ((LinhaExtrato.TipoDoc == TipoFA || LinhaExtrato.TipoDoc == TipoNC || LinhaExtrato.TipoDoc == TipoND) && DcLinhaPendentesDoc.ContainsKey(LinhaExtrato.IdDoc))
                    {
                        List<LinhaPendentes> ListLinhas = DcLinhaPendentesDoc[LinhaExtrato.IdDoc].FindAll(x => x.IdDoc == LinhaExtrato.IdDoc);
                        List<string> ListaDescr = ListLinhas.Select(y => y.Descricao).ToList();
                        LinhaExtrato.Obs = String.Join(Environment.NewLine, ListaDescr);
                    }
                    // Receipts list each settled document as type, series, a backslash and number,
                    // e.g. "FA A\12", one per line.
                    if (LinhaExtrato.TipoDoc == TipoRE && DcLinhas.ContainsKey(LinhaExtrato.IdDoc))
                    {
                        List<LinhasLiq> ListLinhas = DcLinhas[LinhaExtrato.IdDoc];
                        StringBuilder Sb = new StringBuilder();
                        foreach (LinhasLiq Linha in ListLinhas)
                        {
                            Sb.AppendLine(string.Format("{0} {1}\\{2}", Linha.TipoDocOrig, Linha.SerieOrig, Linha.NumDocOrig));
                        }
                        LinhaExtrato.Obs = Sb.ToString();
                    }
                    ContaEstruturada.LinhasDetalhe.Add(LinhaExtrato);
                }
                ListaRetorno.Add(ContaEstruturada);
            }
            return ListaRetorno;
        }

        /// <summary>
        /// Reports receipts per payment mode. Matching documents in the range get a user from the
        /// emission logs, and then one row per payment mode, NIF, date and user holds the rounded,
        /// sign-flipped sum of its documents.
        /// </summary>
        public List<ExtratoDocumentosContaCorrente> GetMapaRecebimentosModoPagamento(string CnnIdent, DateTime DataInicial, DateTime DataFinal,string IdUtilizador)
        {
            List<ExtratoDocumentosContaCorrente> ListaRetorno = new List<ExtratoDocumentosContaCorrente>();
            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);//null verifica-se enquanto não houver ligação a primavera via WS
            if (Ac == null)
                Ac = new AcessoServico(0, "", "", "", false, false);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            string TipoFactRec = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);
            string TipoRecibo = Utils.GetEnumDescription(TipoDocumento.Recibo);
            string TipoDesp = Utils.GetEnumDescription(TipoDocumento.PagamentoAClientes);
            string TipoRec = Utils.GetEnumDescription(TipoDocumento.RecebimentoClientes2);
            List<string> DocsRecebimentos = new List<string>() { TipoFactRec, TipoRecibo, TipoDesp, TipoRec };
            // An empty NIF asks for the extract of all clients. The date and type filters are
            // applied afterwards.
            List<ExtratoDocumentosContaCorrente> Lista = FaturacaoDoc.GetExtratoDocumentosContaCorrente("", DataInicial, DataFinal, out Erros);

            if (Lista == null) return ListaRetorno;
            Lista = Lista.OrderBy(x=>x.DataDoc).ThenBy(y=>y.ModoPag).ToList();
            // Keeps only invoice-receipts, receipts, client payments and client receipts with a
            // document date inside the range.
            Lista = Lista.FindAll(x => x.DataDoc >= DataInicial && x.DataDoc <= DataFinal && DocsRecebimentos.Contains(x.TipoDoc));
            Dictionary<string, string> DcModos = new Dictionary<string, string>();
            List<ModosPagamento> LstModosPag = FaturacaoDoc.GetModosPagamento(ref Erros);
            foreach (ModosPagamento Modos in LstModosPag)
            {
                // The first description returned for each mode code is kept.
                if (!DcModos.ContainsKey(Modos.CodMov))
                    DcModos.Add(Modos.CodMov, Modos.Desc);
            }
            List<EmissaoFaturaRecibo> ListEmissao = new List<EmissaoFaturaRecibo>();
            // "0" means every user: all emission logs are read. Any other id limits the documents
            // to those logged for that user.
            if (IdUtilizador != "0")
            {

                IEnumerable<EmissaoFaturaRecibo> logsByUserId = new LogsService().GetEmissaoFaturaRecibo(IdUtilizador);
                var idsDocsUser = logsByUserId.Select(x => x.IDDoc);
                Lista = Lista.Where(x => idsDocsUser.Contains(x.IdDoc)).ToList();
                ListEmissao = logsByUserId.ToList();
                
            }
            else
            {
                ListEmissao = new LogsService().ReadAll().ToList();
              
            }
                
            Dictionary<string, string> DrLogEmiFatRec = new Dictionary<string, string>();
            foreach(EmissaoFaturaRecibo efr in ListEmissao)
            {
                // A null user becomes "" so the grouping key and the comparison below treat it as
                // a normal value.
                if (efr.IDUser == null)
                    efr.IDUser = "";
                // The first log for each document decides its user.
                if (!DrLogEmiFatRec.ContainsKey(efr.IDDoc))
                    DrLogEmiFatRec.Add(efr.IDDoc, efr.IDUser);
            }

            foreach(ExtratoDocumentosContaCorrente l in Lista)
            {
                string idUser = "";
                if (DrLogEmiFatRec.ContainsKey(l.IdDoc))
                    idUser = DrLogEmiFatRec[l.IdDoc];
                l.IdUtilizador = idUser;
                // Invoice-receipt totals are negated here and negated again when the rows are
                // aggregated, so an invoice-receipt of 50 ends up as +50.
                if (l.TipoDoc == TipoFactRec)
                    l.Total = -l.Total;
            }
            

            Dictionary<string, string> DrDetalheDocsRetorno = new Dictionary<string, string>();
            foreach (ExtratoDocumentosContaCorrente Doc in Lista)
            {
                string idUserLinha = Doc.IdUtilizador;
                // The first document of each mode/NIF/date/user combination builds the row. Later
                // documents with the same key are skipped because they are already summed into it.
                string key = Doc.ModoPag + "#" + Doc.Nif + "#" + Doc.DataDoc + "#"+ idUserLinha;
                if (!DrDetalheDocsRetorno.ContainsKey(key))
                    DrDetalheDocsRetorno.Add(key, key);
                else
                    continue;

                List<ExtratoDocumentosContaCorrente> DocsPorModo = Lista.FindAll(x => x.Nif == Doc.Nif && x.ModoPag == Doc.ModoPag && x.DataDoc == Doc.DataDoc && x.IdUtilizador == idUserLinha);
                
                if (DocsPorModo.Count == 0) continue;
                ExtratoDocumentosContaCorrente DocOut = new ExtratoDocumentosContaCorrente();
                DocOut.DataDoc = Doc.DataDoc;
                DocOut.DataLiq = Doc.DataLiq;
                DocOut.DataVenc = Doc.DataVenc;
                DocOut.Documento = Doc.Documento;
                DocOut.Filial = Doc.Filial;
                DocOut.IdDoc = Doc.IdDoc;
                DocOut.ModoPag = Doc.ModoPag;
                // The mode code is replaced by its description when one is known.
                if (DcModos.ContainsKey(Doc.ModoPag))
                    DocOut.ModoPag = DcModos[Doc.ModoPag];
                if (DocOut.ModoPag == "")
                    DocOut.ModoPag = "Recebimento sem modo definido";
                DocOut.Nif = Doc.Nif;
                DocOut.NomeCliente = Doc.NomeCliente;
                DocOut.Numero = Doc.Numero;
                DocOut.Pendente = 0;
                DocOut.Serie = Doc.Serie;
                DocOut.TipoDoc = Doc.TipoDoc;
                // The group total is rounded to 2 decimals and negated. Example: two documents of
                // -20.005 and -10 give -30.01 before negation, which becomes 30.01.
                DocOut.Total = Math.Round(DocsPorModo.Sum(x => x.Total), 2);
                DocOut.Total = DocOut.Total * -1;
                DocOut.ValorDesconto = 0;
                DocOut.IdUtilizador = idUserLinha;
                ListaRetorno.Add(DocOut);
            }
            return ListaRetorno;
        }

        /// <summary>
        /// Vai buscar dados da Primavera ,e efetua agrupamento das linhas de documento por cada Iddoc, concatenando as descrições com "; "
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <param name="Nif"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetDcIdDocDescricaoLinhasPendendentes(string CnnIdent,string Nif)
        {
            Dictionary<string, string> DcIdDocLinhasPendentes = new Dictionary<string, string>();

            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);//null verifica-se enquanto não houver ligação a primavera via WS
            if (Ac == null)
                Ac = new AcessoServico(0, "", "", "", false, false);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            List<LinhaPendentes> LinhasPendentes = FaturacaoDoc.GetLinhasPendentes(Nif,out Erros);
            if (LinhasPendentes == null)
                return DcIdDocLinhasPendentes;


            foreach (LinhaPendentes Linha in LinhasPendentes)
            {
                if (!DcIdDocLinhasPendentes.ContainsKey(Linha.IdDoc))
                    DcIdDocLinhasPendentes.Add(Linha.IdDoc, Linha.Descricao);
                else
                    DcIdDocLinhasPendentes[Linha.IdDoc] = DcIdDocLinhasPendentes[Linha.IdDoc] + "; " + Linha.Descricao;
            }

            return DcIdDocLinhasPendentes;
        }
        /// <summary>
        /// Groups all pending lines by NIF, keeping the order the service returned them in. A null
        /// result returns an empty dictionary.
        /// </summary>
        public Dictionary<string,List<LinhaPendentes>> GetDcNifLinhasPendendentes(string CnnIdent)
        {
            Dictionary<string, List<LinhaPendentes>> DcNifLinhas= new Dictionary<string, List<LinhaPendentes>>();

            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);//null verifica-se enquanto não houver ligação a primavera via WS
            if (Ac == null)
                Ac = new AcessoServico(0, "", "", "", false, false);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            List<LinhaPendentes> LinhasPendentes = FaturacaoDoc.GetLinhasPendentes(out Erros);
            if (LinhasPendentes == null)
                return DcNifLinhas;

            foreach (LinhaPendentes Linha in LinhasPendentes)
            {
                if (!DcNifLinhas.ContainsKey(Linha.NIF))
                    DcNifLinhas.Add(Linha.NIF, new List<LinhaPendentes>());
                DcNifLinhas[Linha.NIF].Add(Linha);
            }

            return DcNifLinhas;
        }

        /// <summary>
        /// Collects, across every agenda, the sales documents with an empty client NIF or a
        /// document date equal to the SemData sentinel.
        /// </summary>
        public List<Documento> GetDocumentosVendaInvalidos(string CnnIdent)
        {
            List<Documento> ListaRetorno = new List<Documento>();
            AgendasDePagamentos APIAgendas = new AgendasDePagamentos(CnnIdent);
            List<AgendaPagamento> Agendas = APIAgendas.Get();
            DateTime SemData = new DateTime(1900, 01, 01);
            List<Documento> ListaAg;
            foreach(AgendaPagamento Agenda in Agendas)
            {
                ListaAg = Agenda.GetDocumentosVenda(CnnIdent);
                List<Documento> Lsta = ListaAg.FindAll(x => string.IsNullOrEmpty(x.Cliente.Nif)||x.DataDoc==SemData);
                ListaRetorno.AddRange(Lsta);
            }
            return ListaRetorno;
        }
        /// <summary>
        /// Repairs the chosen invalid documents. It copies client NIF, name, document date and due
        /// date from the billing extract onto the agenda lines that reference each document, then
        /// saves the agenda.
        /// </summary>
        public void AtualizaDocumentosVendaInvalidos(string CnnIdent, List<string> LstIdsDoc)
        {
            if (LstIdsDoc.Count == 0) return;
            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            Dictionary<string, Documento> DcDocs = new Dictionary<string, Documento>();
            // Reads every client's documents from the fixed start year in the code to the end of
            // the current year, so it can look each one up by id.
            List<ExtratoDocumentosContaCorrente> DocsCC = FaturacaoDoc.GetExtratoDocumentosContaCorrente("", new DateTime(2000,01,01), new DateTime(DateTime.Today.Year, 12, 31), out Erros);
            DateTime SemData = new DateTime(1900, 01, 01);
            if (DocsCC == null) return;
            foreach (ExtratoDocumentosContaCorrente D in DocsCC)
            {
                // The first extract entry for each IdDoc is kept.
                if(!DcDocs.ContainsKey(D.IdDoc))
                {
                    Documento Do = new Documento();
                    DadosCliente ClienteDoc = new DadosCliente();
                    ClienteDoc.Nif = D.Nif;
                    ClienteDoc.Nome = D.NomeCliente;
                    Do.Cliente = ClienteDoc;
                    Do.DataDoc = D.DataDoc;
                    Do.DataVencimento = D.DataVenc;
                    // A due date that is unset (MinValue or the SemData sentinel) falls back to
                    // the document date.
                    if (Do.DataVencimento == DateTime.MinValue || Do.DataVencimento == SemData)
                        Do.DataVencimento = Do.DataDoc;
                    DcDocs.Add(D.IdDoc, Do);
                }
            }

            List<Documento> DocumentosInvalidos = GetDocumentosVendaInvalidos(CnnIdent);
            // Only documents that are both invalid and listed in LstIdsDoc are repaired.
            DocumentosInvalidos = DocumentosInvalidos.FindAll(x => LstIdsDoc.Contains(x.IDdoc));
            if (DocumentosInvalidos.Count == 0) return;
            List<int> IdAgendas = DocumentosInvalidos.Select(x => x.RefIdAgenda).Distinct().ToList();
            if (IdAgendas.Count == 0) return;
            AgendasDePagamentos APIAgendas = new AgendasDePagamentos(CnnIdent);
            List<AgendaPagamento> LstAg = APIAgendas.GetAgendasLstIds(IdAgendas);
            Dictionary<int, AgendaPagamento> DcAgendas = LstAg.ToDictionary(x => x.Id,y=>y);
            foreach (Documento Doc in DocumentosInvalidos)
            {
                // A document is skipped when its agenda was not loaded or its id is not in the
                // extract.
                if(DcAgendas.ContainsKey(Doc.RefIdAgenda)&& DcDocs.ContainsKey(Doc.IDdoc))
                {
                    AgendaPagamento Ag = DcAgendas[Doc.RefIdAgenda];
                    Documento Do = DcDocs[Doc.IDdoc];
                    foreach(LinhaAgenda LinhaA in Ag.LinhasAgenda)
                    {
                        // Every line of the agenda that points to this document is updated, not
                        // only the first.
                        if(LinhaA.DocGerado.IDdoc == Doc.IDdoc)
                        {
                            LinhaA.DocGerado.NifEntidade = Do.Cliente.Nif;
                            LinhaA.DocGerado.NomeCliente = Do.Cliente.Nome;
                            LinhaA.DocGerado.DataDoc = Do.DataDoc;
                            LinhaA.DocGerado.DataVencimento = Do.DataVencimento;
                        }
                    }
                    // The agenda is saved once for each repaired document, so an agenda with two
                    // repaired documents is saved twice.
                    APIAgendas.Save(Ag);
                }
            }
        }

        /// <summary>
        /// Retorna um dicionario como complemento das descrições de recibos.
        /// Devido a os recibos emitidos com meio de pagamento "REAC", nao tem informação no Primaveira de que documento é liquidação.
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public Dictionary<string, List<LinhasLiq>> GetDcIdLinhasRecibosSemValores(DateTime DataInicio,DateTime DataFim,string CnnIdent)
        {
            Dictionary<string, List<LinhasLiq>> DcIdLinhas = new Dictionary<string, List<LinhasLiq>>();

            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);//null verifica-se enquanto não houver ligação a primavera via WS
            if (Ac == null)
                Ac = new AcessoServico(0, "", "", "", false, false);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            List<LinhasLiq> LinhasLiquidacoes = FaturacaoDoc.GetLinhasRecibosSemValores(DataInicio,DataFim, out Erros);
            if (LinhasLiquidacoes == null)
                return DcIdLinhas;

            // Lines keep the order the service returned them in within each group.
            return LinhasLiquidacoes.GroupBy(x => x.id).ToDictionary(x => x.Key, x => x.ToList());
        }

        /// <summary>
        /// Vai buscar dados da Primavera de todas as linhas de documentos existentes
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public Dictionary<string, List<LinhaPendentes>> GetDcIdDocLinhasDocumento(DateTime DataInicio, DateTime DataFim, string CnnIdent)
        {
            Dictionary<string, List<LinhaPendentes>> DcIdDocLinhas = new Dictionary<string, List<LinhaPendentes>>();

            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);//null verifica-se enquanto não houver ligação a primavera via WS
            if (Ac == null)
                Ac = new AcessoServico(0, "", "", "", false, false);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            List<LinhaPendentes> LinhasDocumentos = FaturacaoDoc.GetLinhasDocumentos(DataInicio, DataFim,out Erros);
            if (LinhasDocumentos == null)
                return DcIdDocLinhas;

            foreach (LinhaPendentes Linha in LinhasDocumentos)
            {
                if (!DcIdDocLinhas.ContainsKey(Linha.IdDoc))
                    DcIdDocLinhas.Add(Linha.IdDoc, new List<LinhaPendentes>());
                DcIdDocLinhas[Linha.IdDoc].Add(Linha);
            }

            return DcIdDocLinhas;
        }

        /// <summary>
        /// Vai buscar dados da Primavera de todas as linhas pendentes existentes
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public Dictionary<string, List<LinhaPendentes>> GetDcIdDocLinhasPendendentes(string CnnIdent)
        {
            Dictionary<string, List<LinhaPendentes>> DcIdDocLinhas = new Dictionary<string, List<LinhaPendentes>>();

            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);//null verifica-se enquanto não houver ligação a primavera via WS
            if (Ac == null)
                Ac = new AcessoServico(0, "", "", "", false, false);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            List<LinhaPendentes> LinhasPendentes = FaturacaoDoc.GetLinhasPendentes(out Erros);
            if (LinhasPendentes == null)
                return DcIdDocLinhas;

            foreach (LinhaPendentes Linha in LinhasPendentes)
            {
                if (!DcIdDocLinhas.ContainsKey(Linha.IdDoc))
                    DcIdDocLinhas.Add(Linha.IdDoc, new List<LinhaPendentes>());
                DcIdDocLinhas[Linha.IdDoc].Add(Linha);
            }

            return DcIdDocLinhas;
        }

        /// <summary>
        /// Returns the remote documents of the school year that no agenda line references. The
        /// result is ordered by last update date.
        /// </summary>
        public List<DocumentosHistorico> GetDocsPrimaveraNaoPresentesAgenda(string CnnIdent, int AnoLetivo,string NIFEscola)
        {
            List<DocumentosHistorico> ListaDocsPrimavera = new List<DocumentosHistorico>();
            AcessoAoServico ServAcc = new AcessoAoServico(CnnIdent);
            AcessoServico Ac = ServAcc.Get(1);//null verifica-se enquanto não houver ligação a primavera via WS
            if (Ac == null)
                Ac = new AcessoServico(0, "", "", "", false, false);
            WsFaturacaoDocumentosV2 FaturacaoDoc = new WsFaturacaoDocumentosV2(Ac);
            string Erros = "";
            List<DocumentosHistorico> ListaDocsPrimaveraTotal = FaturacaoDoc.GetListaDocumentosAgendas(ref Erros,AnoLetivo);
            AgendasDePagamentos AgAPI = new AgendasDePagamentos(CnnIdent);
            // Agendas with Id 0 or less are left out of the reference set.
            List<AgendaPagamento> ListaAgendasAll = AgAPI.GetAgendasAnoLetivo(AnoLetivo).FindAll(x=>x.Id>0);
            Dictionary<string, int> DcLinhasInAgenda = new Dictionary<string, int>();
            List<string> TiposDoc = new List<string>() { "FA", "FR" };
            foreach (AgendaPagamento Ag in ListaAgendasAll)
            {
                foreach (LinhaAgenda Linha in Ag.LinhasAgenda)
                {
                    // A line counts as a reference only if it has a document id, no credit-note
                    // id, and a generated document of type FA or FR. The first agenda found for
                    // each id is kept.
                    if (!string.IsNullOrEmpty(Linha.IDdoc) && string.IsNullOrEmpty(Linha.IdDocNC) && TiposDoc.Contains(Linha.DocGerado.TipoDoc) && !DcLinhasInAgenda.ContainsKey(Linha.IDdoc))
                    {
                        DcLinhasInAgenda.Add(Linha.IDdoc, Linha.IdAgenda);
                    }
                        
                }
            }

            foreach(DocumentosHistorico Doc in ListaDocsPrimaveraTotal)
            {
                // A document without a NIF takes its Entidade value, so the caller always receives
                // an identifier when Entidade is set.
                if (string.IsNullOrEmpty(Doc.NIF))
                    Doc.NIF = Doc.Entidade;
                if(!DcLinhasInAgenda.ContainsKey(Doc.Iddoc))
                {
                    ListaDocsPrimavera.Add(Doc);
                }
            }
            return ListaDocsPrimavera.OrderBy(x => x.DataUltimaActualizacao).ToList();

        }
    }
}
