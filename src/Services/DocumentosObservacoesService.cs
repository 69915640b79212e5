/*
 * Reads and appends a document's observations. Observations are fetched by document id, and a new
 * record is created when none exists. New text is appended on its own line unless it is already
 * present, and the result is persisted through SaveObservacao.
 */
using System;

using System.Linq;
using Faturacao.ExternalServices.Domain;
using Faturacao.API.V1;
using System.Data.SqlClient;




namespace Faturacao.Services
{
    public class DocumentosObservacoesService
    {
        private Faturacao.API.V1.APIDocumentoObservacoes APIDocsObs;
        private Faturacao.API.V1.AcessoAoServico ApiAcesso;
        AcessoServico DadosAcesso;
        private string CnnIdent;

        public DocumentosObservacoesService(string cnnIdent)
        {
            CnnIdent = cnnIdent;

            APIDocsObs = new Faturacao.API.V1.APIDocumentoObservacoes(CnnIdent);

            ApiAcesso = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
            DadosAcesso = ApiAcesso.Get(1);

            // Gives null-safe defaults for the access record and its WsUrl.
            if (DadosAcesso == null)
            {
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            }
            if (DadosAcesso.WsUrl == null)
            {
                DadosAcesso.WsUrl = "";
            }

         
        }

        /// <summary>
        /// When nothing is stored, the new record carries the requested IdDoc with Id 0, so a later
        /// save can create it.
        /// </summary>
        public DocumentoObservacoes GetObservacoes(string IdDoc)
        {
            DocumentoObservacoes dObs = APIDocsObs.Get(IdDoc);

            if (dObs == null)
            {
                return new DocumentoObservacoes() { IdDoc = IdDoc }; 
            }

            return dObs;

        }

        /// <summary>
        /// Creates the record on first use or appends to it otherwise, and always saves in both
        /// cases except when the text is skipped.
        /// </summary>
        public void AtualizaObservacoes(string IdDoc, string Observ)
        {
            DocumentoObservacoes dObs = APIDocsObs.Get(IdDoc);

            if (dObs == null)
            {
                dObs = new DocumentoObservacoes() { IdDoc = IdDoc, Observacao = Observ };
            }
            else
            {
                // The substring test skips duplicates. If "Pago parcial" is stored, adding "Pago"
                // is ignored, whereas adding "Novo" gives "Pago parcial" + newline + "Novo".
                if(dObs.Observacao.Contains(Observ)) return;

                dObs.Observacao = dObs.Observacao + Environment.NewLine + Observ;
            }

            SaveObservacao(dObs);
        }

        public DocumentoObservacoes SaveObservacao(DocumentoObservacoes obsDoc)
        {
            return APIDocsObs.Save(obsDoc);
        }

    }

}
