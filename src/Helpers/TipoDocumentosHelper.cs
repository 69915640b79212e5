/*
 * Resolves the document type for a document identifier through a process-wide cache. The first
 * call loads the whole identifier-to-type map from the invoicing web service. Later misses ask the
 * service about one identifier and store the answer, or the given default, so that identifier is
 * not fetched again.
 */
using System;
using System.Collections.Generic;
using Faturacao.API.V1;

namespace Faturacao.Helpers
{
    public static class TipoDocumentosHelper
    {
        /// <summary>
        /// Shared across every connection identifier, so whichever CnnIdent triggers the first load
        /// decides the initial content.
        /// </summary>
        private static Dictionary<string, string> DcIdsDocTipoDoc;
        private static readonly object Semaforo = new object();

        public static string GetTipoDoc(string IdDoc, string TipoPorDefeito, string CnnIdent)
        {
            if (String.IsNullOrEmpty(IdDoc))
            {
                return TipoPorDefeito;
            }

            // This check runs without the lock, but GetDcIdDocTipoDocumento repeats it under
            // Semaforo, so two racing callers still load the map only once.
            if (DcIdsDocTipoDoc == null)
            {
                DcIdsDocTipoDoc = GetDcIdDocTipoDocumento(CnnIdent);
            }

            //adicioná-lo á lista pq não existe
            // The lookup and the add run under the lock, so concurrent callers never see the
            // shared dictionary half-written.
            lock (Semaforo)
            {
                if (!DcIdsDocTipoDoc.ContainsKey(IdDoc))
                {
                    // The service call runs while the lock is held, so other callers wait for it.
                    // An empty answer is cached as the default; for example, an unknown id with
                    // default "X" stores "X".
                    string TipoDoc = GetTipoDocumento(IdDoc, TipoPorDefeito, CnnIdent);
                    if (TipoDoc == "")
                    {
                        TipoDoc = TipoPorDefeito;
                    }
                    DcIdsDocTipoDoc.Add(IdDoc, TipoDoc);
                }
                return DcIdsDocTipoDoc[IdDoc];
            }
        }

        public static Dictionary<string, string> GetDcIdDocTipoDocumento(string CnnIdent)
        {
            lock (Semaforo)
            {
                if (DcIdsDocTipoDoc == null)
                {
                    var acss = new AcessoAoServico(CnnIdent);
                    // When acss.Get(1) returns null, an AcessoServico with zero and empty values
                    // is used, so the service object is still constructed.
                    AcessoServico servico = acss.Get(1);

                    if (servico == null)
                    {
                        servico = new AcessoServico(0, "", "", "", false, false);
                    }
                    var servDocs = new ExternalServices.WebServiceFaturacao.WsFaturacaoDocumentosV2(servico);
                    String erro = "";
                    DcIdsDocTipoDoc = servDocs.GetDcIdDocTipoDOC(out erro);
                }

                return DcIdsDocTipoDoc;
            }
        }

        private static string GetTipoDocumento(string IdDoc, string TipoPorDefeito, string CnnIdent)
        {
            if (String.IsNullOrEmpty(IdDoc))
            {
                return TipoPorDefeito;
            }

            var acss = new AcessoAoServico(CnnIdent);
            AcessoServico servico = acss.Get(1);

            if (servico == null)
            {
                servico = new AcessoServico(0, "", "", "", false, false);
            }
            var servDocs = new ExternalServices.WebServiceFaturacao.WsFaturacaoDocumentosV2(servico);
            String erro = "";
            return servDocs.GetDcIdDocTipoDOC(IdDoc, out erro);
        }
    }
}
