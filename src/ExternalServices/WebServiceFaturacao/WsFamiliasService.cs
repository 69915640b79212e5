using System;
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using RestSharp;
using RestSharp.Authenticators;

namespace Faturacao.ExternalServices.WebServiceFaturacao
{
    /// <summary>
    /// Client for the remote family and sub-family endpoints. Each call builds a new RestClient
    /// with HTTP basic authentication from the access data. The out Msg is empty on success and
    /// holds the reason on any failure, since the callers take an empty Msg as success.
    /// </summary>
    public class WsFamiliasService
    {
        AcessoServico DadosAcesso;

        public WsFamiliasService(AcessoServico DadosAcesso)
        {
            this.DadosAcesso = DadosAcesso;
        }

        public void SaveFamilias(Familias familia, out string Msg)
        {
            Msg = Envia("api/Primavera/Familias/Novo", Method.POST, familia);
        }

        public void SaveSubFamilias(SubFamilias subFamilia, out string Msg)
        {
            Msg = Envia("api/Primavera/SubFamilias/Novo", Method.POST, subFamilia);
        }

        /// <summary>
        /// The family code goes in the route, escaped.
        /// </summary>
        public void ApagarFamilias(Familias familia, out string Msg)
        {
            Msg = Envia(string.Concat("api/Primavera/Familias/", Uri.EscapeDataString(familia.Familia ?? "")), Method.DELETE, null);
        }

        /// <summary>
        /// The family and sub-family codes go in the route, escaped.
        /// </summary>
        public void ApagarSubFamilias(SubFamilias subFamilia, out string Msg)
        {
            Msg = Envia(string.Concat("api/Primavera/SubFamilias/", Uri.EscapeDataString(subFamilia.Familia ?? ""), "/", Uri.EscapeDataString(subFamilia.SubFamilia ?? "")), Method.DELETE, null);
        }

        /// <summary>
        /// Sends one request, with the body as JSON when there is one, and gives its message.
        /// </summary>
        private string Envia(string recurso, Method metodo, object corpo)
        {
            if (!Utils.TemDadosAcesso(this.DadosAcesso))
            {
                return "Sem dados de acesso";
            }

            var cliente = new RestClient(this.DadosAcesso.WsUrl);
            var pedido = new RestRequest(recurso, metodo);

            cliente.Authenticator = new HttpBasicAuthenticator(this.DadosAcesso.Nif, this.DadosAcesso.Secret);
            if (corpo != null)
            {
                pedido.RequestFormat = DataFormat.Json;
                pedido.AddBody(corpo);
            }

            return MensagemErro(cliente.Execute<APIResponse<string>>(pedido));
        }

        /// <summary>
        /// Empty only for a 200 answer whose Success is true. Otherwise the status description,
        /// the transport error when there was no answer at all (status 0), the server's message
        /// or a generic text: never empty, so no failure passes for success. Dados is read as a
        /// string so that any shape the server sends back is accepted; it is not used.
        /// </summary>
        private static string MensagemErro(IRestResponse<APIResponse<string>> r)
        {
            if (r.StatusCode != System.Net.HttpStatusCode.OK)
            {
                if (!string.IsNullOrWhiteSpace(r.StatusDescription))
                {
                    return r.StatusDescription;
                }
                if (!string.IsNullOrWhiteSpace(r.ErrorMessage))
                {
                    return r.ErrorMessage;
                }
                return "Sem resposta do serviço";
            }

            if (r.Data == null)
            {
                return "Erro ao Processar Pedido";
            }

            if (!r.Data.Success)
            {
                return string.IsNullOrWhiteSpace(r.Data.Message) ? "Erro ao Processar Pedido" : r.Data.Message;
            }

            return "";
        }
    }
}
