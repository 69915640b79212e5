/*
 * Fetches lists of T from a REST endpoint with RestSharp. The base URL and Basic credentials (Nif,
 * Secret) come from the AcessoServico given at construction, and APIURL supplies the relative
 * path. Both fetch methods unwrap an APIResponse envelope and hand back its message, but they fail
 * differently. GetTabela returns null on any failure. GET_Dados returns null only when access data
 * is missing and an empty list for the other failures.
 */
using System.Collections.Generic;
using RestSharp;
using System.Net;
using RestSharp.Authenticators;
using Faturacao.Helpers;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.ExternalServices.WebServiceFaturacao
{
    public class WsService
    {
        private AcessoServico DadosAcesso;
        private string APIURL;
        public WsService()
        {
        }
       
        public WsService(AcessoServico DadosAcesso,string _apiURL)
        {
            this.DadosAcesso = DadosAcesso;
            APIURL = _apiURL;
        }
        /// <summary>
        /// This overload discards the message.
        /// </summary>
        public List<T> GetTabela<T>()
        {
            string MSG = "";
            return GetTabela<T>(out MSG);
        }

        public List<T> GetTabela<T>(out string MSG)
        {
          
            // No request is sent when the access-data check fails, and the caller gets null.
            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                MSG = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest(APIURL, Method.GET)
            {
                RequestFormat = DataFormat.Json
            };

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);
            // The response is expected to wrap the list in APIResponse; its Dados holds the
            // rows.
            var response = client.Execute<APIResponse<List<T>>>(request);

            // Any status other than 200 OK returns null, with the HTTP status description as the
            // message.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                MSG = response.StatusDescription;
                return null;
            }

            if (response.Data == null)
            {
                MSG = "Erro ao Processar Pedido";
                return null;
            }

            // A 200 response whose envelope lacks rows is also treated as a failure here.
            if (response.Data.Dados == null)
            {
                MSG = "Erro ao Processar Pedido";
                return null;
            }

            MSG = response.Data.Message;
            return response.Data.Dados;
        }

        /// <summary>
        /// Msg is cleared first, so a message from an earlier call never carries over. After the
        /// access check, a failure returns an empty list, and the caller can tell an error apart
        /// from having no rows only through Msg.
        /// </summary>
        public List<T> GET_Dados<T>(ref string Msg)
        {

            Msg = "";

            if (!Utils.TemDadosAcesso(DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var client = new RestClient(DadosAcesso.WsUrl);
            var request = new RestRequest(APIURL, Method.GET);

            client.Authenticator = new HttpBasicAuthenticator(DadosAcesso.Nif, DadosAcesso.Secret);
            var response = client.Execute<APIResponse<List<T>>>(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                Msg = response.StatusDescription;
                return new List<T>();
            }

            if (response.Data == null)
            {
                Msg = "Erro ao processar pedido";
                return new List<T>();
            }

            // The message is taken before the Dados check, so a reply whose row list is null still
            // passes on the server's message.
            Msg = response.Data.Message;

            if (response.Data.Dados == null)
            {
                return new List<T>();
            }

            return response.Data.Dados;
        }
    }
}
