/*
 * Calls a remote product REST API with RestSharp to list, fetch, save and delete articles. Each
 * call first checks the stored access data, then builds a new RestClient against WsUrl with HTTP
 * basic authentication, runs the request and maps the outcome. A non-200 status puts the status
 * description in Msg, a 200 whose body does not deserialize puts a generic message there, and
 * otherwise Msg takes the server's message and the method returns Dados or Success. The access
 * data is the only state kept, so the calls can be made in any order.
 */
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Faturacao.ExternalServices.WebServiceFaturacao
{
    public class WsFaturacaoProdutos
    {
        /// <summary>
        /// Supplies the URL and credentials for every request; it is set once in the constructor
        /// and only read afterwards.
        /// </summary>
        AcessoServico DadosAcesso;

        public WsFaturacaoProdutos(AcessoServico DadosAcesso)
        {
            this.DadosAcesso = DadosAcesso;
        }

        /// <summary>
        /// Posts the list of product codes as a JSON body and returns the matching articles, or
        /// null with the reason in Msg.
        /// </summary>
        public List<Artigos> GetProdutosListaIds(List<string> Lids, out string Msg)
        {
            Msg = "";

            // Checked before any client is built, so missing access data returns at once without a
            // network call.
            if (!Utils.TemDadosAcesso(this.DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var cliente = new RestClient(this.DadosAcesso.WsUrl);
            var pedido = new RestRequest("api/Primavera/Produtos/Get/Lista", Method.POST);

            // Nif is sent as the basic-auth user name and Secret as the password.
            cliente.Authenticator = new HttpBasicAuthenticator(this.DadosAcesso.Nif, this.DadosAcesso.Secret);
            pedido.RequestFormat = DataFormat.Json;

            // AddBody serializes according to RequestFormat, which is why the format is set to
            // Json before this line.
            pedido.AddBody(Lids);

            var r = cliente.Execute<APIResponse<List<Artigos>>>(pedido);

            // Any status other than 200 ends here, including other 2xx codes, and null is returned
            // even if a body came back.
            if (r.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Msg = r.StatusDescription;
                return null;
            }

            // A 200 response whose body does not fit APIResponse gives null Data, so a generic
            // message is used here.
            if (r.Data == null)
            {
                Msg = "Erro ao Processar Pedido";
                return null;
            }

            // Msg carries whatever message the server sent alongside the data, so callers should
            // test the returned list rather than an empty Msg.
            Msg = r.Data.Message;
            return r.Data.Dados;
        }

        /// <summary>
        /// Delegates to WsService for the GetLista endpoint, so the access check and error handling
        /// for this call are done there; it returns ArtigoExterno rather than Artigos.
        /// </summary>
        public List<ArtigoExterno> GetLstProdutos(out string Msg)
        {
            WsService InterfaceWs = new WsService(DadosAcesso, "api/Primavera/Produtos/GetLista");
            return InterfaceWs.GetTabela<ArtigoExterno>(out Msg);
        }

        public List<Artigos> GetProdutos(out string Msg)
        {
            Msg = "";

            if (!Utils.TemDadosAcesso(this.DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var cliente = new RestClient(this.DadosAcesso.WsUrl);
            var pedido = new RestRequest("api/Primavera/Produtos/Get/Todos", Method.GET);

            cliente.Authenticator = new HttpBasicAuthenticator(this.DadosAcesso.Nif, this.DadosAcesso.Secret);
            pedido.RequestFormat = DataFormat.Json;

            var r = cliente.Execute<APIResponse<List<Artigos>>>(pedido);

            if (r.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Msg = r.StatusDescription;
                return null;
            }

            if (r.Data == null)
            {
                Msg = "Erro ao Processar Pedido";
                return null;
            }

            Msg = r.Data.Message;
            return r.Data.Dados;
        }

        public Artigos GetProduto(string Cod, out string Msg)
        {
            Msg = "";

            if (!Utils.TemDadosAcesso(this.DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return null;
            }

            var cliente = new RestClient(this.DadosAcesso.WsUrl);
            // The product code becomes the last path segment; for example, Cod "A100" requests
            // api/Primavera/Produtos/A100.
            var pedido = new RestRequest(string.Concat("api/Primavera/Produtos/", Cod), Method.GET);

            cliente.Authenticator = new HttpBasicAuthenticator(this.DadosAcesso.Nif, this.DadosAcesso.Secret);

            var r = cliente.Execute<APIResponse<Artigos>>(pedido);

            if (r.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Msg = r.StatusDescription;
                return null;
            }

            if (r.Data == null)
            {
                Msg = "Erro ao Processar Pedido";
                return null;
            }

            Msg = r.Data.Message;
            return r.Data.Dados;
        }

        /// <summary>
        /// Returns the server's Success flag rather than the saved article, so a 200 reply with
        /// Success false gives false together with the server's message.
        /// </summary>
        public Boolean GuardarProduto(Artigos Produto, out string Msg)
        {
            Msg = "";

            if (!Utils.TemDadosAcesso(this.DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return false;
            }

            var cliente = new RestClient(this.DadosAcesso.WsUrl);
            var pedido = new RestRequest("api/Primavera/Produtos/Novo", Method.POST);
            // Set before AddBody so the product is serialized as JSON.
            pedido.RequestFormat = DataFormat.Json;
            pedido.AddBody(Produto);

            cliente.Authenticator = new HttpBasicAuthenticator(this.DadosAcesso.Nif, this.DadosAcesso.Secret);

            var r = cliente.Execute<APIResponse<Artigos>>(pedido);

            if (r.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Msg = r.StatusDescription;
                return false;
            }

            if (r.Data == null)
            {
                Msg = "Erro ao Processar Pedido";
                return false;
            }

            Msg = r.Data.Message;
            return r.Data.Success;
        }

        /// <summary>
        /// Sends DELETE to the same path GetProduto reads from; only Success and Message of the
        /// reply are used.
        /// </summary>
        public Boolean RemoveProduto(string Cod, out string Msg)
        {
            Msg = "";

            if (!Utils.TemDadosAcesso(this.DadosAcesso))
            {
                Msg = "Sem dados de acesso";
                return false;
            }

            var cliente = new RestClient(this.DadosAcesso.WsUrl);
            var pedido = new RestRequest(string.Concat("api/Primavera/Produtos/", Cod), Method.DELETE);

            cliente.Authenticator = new HttpBasicAuthenticator(this.DadosAcesso.Nif, this.DadosAcesso.Secret);

            var r = cliente.Execute<APIResponse<string>>(pedido);

            if (r.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Msg = r.StatusDescription;
                return false;
            }

            if (r.Data == null)
            {
                Msg = "Erro ao Processar Pedido";
                return false;
            }

            Msg = r.Data.Message;
            return r.Data.Success;
        }
    }
}
