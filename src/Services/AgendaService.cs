/*
 * Adds fine documents to the payment agendas for one school year. The constructor binds every API
 * object to the same connection identifier. CriaLinhaNaAgenda first resolves the fine product. It
 * then loads each student's agenda, groups the documents by the responsible party's NIF, turns
 * each document into an agenda line carrying its generated-document info, and saves the agenda.
 */
using System.Collections.Generic;
using System.Linq;
using Faturacao.ExternalServices.Domain;
using Faturacao.API.V1;
using System.Data;
using System.Data.SqlClient;

namespace Faturacao.Services
{
    public class AgendaService
    {
        private string CnnIdent;
        private AcessoServico DadosAcesso;
        private Faturacao.API.V1.AcessoAoServico ApiAcesso;
        private Faturacao.API.V1.AgendasDePagamentos APIAgendas;
        /// <summary>
        /// Every agenda lookup uses this year, so one instance only ever touches a single school
        /// year's agendas.
        /// </summary>
        private int AnoLetivo;

        public AgendaService(string cnnIdent, int anoLetivo)
        {
            CnnIdent = cnnIdent;
            AnoLetivo = anoLetivo;

            ApiAcesso = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            // Loads access record 1 at construction; unlike other services, it is not checked for
            // null here.
            DadosAcesso = ApiAcesso.Get(1);

            APIAgendas = new Faturacao.API.V1.AgendasDePagamentos(cnnIdent);
        }


        /// <summary>
        /// Cria as linhas de agenda de pagamentos para transitar para a faturação as multas
        /// datas do documento
        /// valores do documento
        /// </summary>
        public ResultadoOperacao CriaLinhaNaAgenda(List<Documento> lstDocs, Dictionary<string, int> DicNifPKAlunos)
        {

            Faturacao.API.V1.ArtigosServicos apiArtServ = new Faturacao.API.V1.ArtigosServicos(CnnIdent);

            Artigos artProd = apiArtServ.Get("PR0006");

            if (artProd == null)
            {
                return new ResultadoOperacao() { Sucesso = false, Mensagem = "O produto multa não está sincronizado" };
            }

            int idProdMulta = artProd.Id;

            // If there are two NIFs, one with an agenda and three matching documents, three lines
            // are added and one Save is made. A NIF without an agenda is skipped silently, and the
            // result is still success.
            foreach (KeyValuePair<string, int> item in DicNifPKAlunos)
            {

                AgendaPagamento apag = APIAgendas.Get(item.Value, AnoLetivo);
                //check if the NIF matches
                List<Documento> LstDocCLiente = lstDocs.Where(x => x.NifResponsavel == item.Key).ToList<Documento>();

                if (apag != null)
                {
                    
                    foreach (Documento docMulta in LstDocCLiente)
                    {
                        LinhaAgenda linDoc = new LinhaAgenda();

                        // First() throws if a document has no lines, which aborts the whole run
                        // after earlier agendas were already saved.
                        linDoc.Descricao = docMulta.LinhasDoc.First().Descricao;
                        linDoc.DataAplicavel = docMulta.DataDoc;
                        // The document date serves as both the applicable date and the expected
                        // invoicing date.
                        linDoc.DataFaturacaoEsperada = docMulta.DataDoc;
                        linDoc.IdAgenda = apag.Id;
                        linDoc.IDdoc = docMulta.IDdoc;
                        linDoc.IdProduto = idProdMulta;
                        linDoc.Referencia = "PR0006";
                        linDoc.Valor = docMulta.TotalDocumento;
                        linDoc.NomeProd = "Multa";

                        linDoc.ControiNomeFatura(docMulta.TipoDocumento, docMulta.Serie, docMulta.Numero);
                        linDoc.LinhaGuid = docMulta.DocGuid;
                        
                        InfoDocGerado infDocGeradoMulta = new InfoDocGerado();

                        // CodigoEntidade is taken from the agenda's NIF, while NifEntidade comes
                        // from the document.
                        infDocGeradoMulta.CodigoEntidade = apag.NIF;
                        infDocGeradoMulta.DataDoc = docMulta.DataDoc;
                        infDocGeradoMulta.DataGravacao = docMulta.DataGravacao;
                        infDocGeradoMulta.DataVencimento = docMulta.DataVencimento;
                        infDocGeradoMulta.IDdoc = docMulta.IDdoc;
                        infDocGeradoMulta.NifEntidade = docMulta.NifResponsavel;
                        infDocGeradoMulta.NomeCliente = docMulta.Cliente.Nome;
                        infDocGeradoMulta.Numero = docMulta.Numero;
                        infDocGeradoMulta.Serie = docMulta.Serie;
                        infDocGeradoMulta.TipoDoc = docMulta.TipoDocumento;
                        infDocGeradoMulta.TotalDocumento = docMulta.TotalDocumento;
                        infDocGeradoMulta.ModoPag = docMulta.ModoPag;

                        linDoc.DocGerado = infDocGeradoMulta;

                        apag.LinhasAgenda.Add(linDoc);
                    }


                    // Runs once per agenda found, even when no documents matched and nothing was
                    // added.
                    APIAgendas.Save(apag);

                }

            }
            return new ResultadoOperacao() { Sucesso = true, Mensagem = "" };
        }

    }

}
