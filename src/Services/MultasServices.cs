/*
 * Wraps APIMultas for Multa records and replaces null results from the getters with empty objects,
 * so callers get no nulls from them. The constructor also loads access settings through
 * AcessoAoServico with key 1. It falls back to a blank AcessoServico and an empty WsUrl, so these
 * fields are never null after construction.
 */
using System.Collections.Generic;
using Faturacao.DAL;
using Faturacao.DBASE.Models;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;

using Faturacao.API.V1;

using Faturacao.API.V2;

using Faturacao.ExternalServices.WebServiceFaturacao;
using MilaLia.Core;
using MilaLia.Core.Extensions.Data;
using RestSharp;
using SisoDb;
using Faturacao.Helpers;


namespace Faturacao.Services
{
    public class MultasServices
    {
        private APIMultas APIMultas;
        private AcessoAoServico ApiAcesso;
        private AcessoServico DadosAcesso;
        private string CnnIdent;

        public MultasServices(string cnnIdent)
        {
            CnnIdent = cnnIdent;
            APIMultas = new APIMultas(CnnIdent);
            ApiAcesso = new AcessoAoServico(CnnIdent);

            // When no settings record exists, a blank AcessoServico is substituted, and a null
            // WsUrl then becomes an empty string.
            DadosAcesso = ApiAcesso.Get(1);
            if (DadosAcesso == null)
            {
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            }
            if (DadosAcesso.WsUrl == null)
            {
                DadosAcesso.WsUrl = "";
            }
        }

        public List<Multa> GetMultas()
        {
            List<Multa> mul = APIMultas.GetAll();
            // A null result from the API becomes an empty list.
            if (mul == null)
            {
                return new List<Multa>();
            }
            return mul;
        }

        public Multa GetMulta(int id)
        {
            Multa mul = APIMultas.Get(id);
            // A missing id yields a new blank Multa, so absence shows only through that object's
            // default fields.
            if (mul == null)
            {
                return new Multa();
            }
            return mul;
        }

        public Multa SaveMulta(Multa multa)
        {
            return APIMultas.Save(multa);
        }

        public void DeleteMulta(Multa multa)
        {
            // Only the Id of the given Multa is used for the delete.
            APIMultas.Delete(multa.Id);
        }
    }



}
