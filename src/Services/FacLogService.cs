/*
 * Forwards logs to the V2 log API for one connection identifier. On construction it loads access
 * record 1, replaces a missing record with an empty default and a null WsUrl with an empty string.
 */
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.Services
{
    public class FacLogService
    {
        Faturacao.API.V2.APIFacLog logAPi;
        Faturacao.API.V1.AcessoAoServico ApiAcesso;
        Faturacao.AcessoServico DadosAcesso;

        public FacLogService(string CnnIdent)
        {
            logAPi = new API.V2.APIFacLog(CnnIdent);
            ApiAcesso = new API.V1.AcessoAoServico(CnnIdent);
            DadosAcesso = ApiAcesso.Get(1);
            if (DadosAcesso == null)
            {
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            }
            if (DadosAcesso.WsUrl == null)
                DadosAcesso.WsUrl = "";
        }
        /// <summary>
        /// Passes the log straight to the API without handling errors, so failures reach the
        /// caller.
        /// </summary>
        public void GravaLog(Faturacao.ExternalServices.Domain.FacLog log)
        {
            logAPi.Save(log);
        }
    }
}
