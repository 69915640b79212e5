/*
 * Sends the product list from ArtigosServicos to the external invoicing service through
 * WsFaturacaoProdutos, using access record 1, and returns the error messages collected on the way.
 * The constructor loads that record once and replaces a missing record or a null WsUrl with empty
 * values, so later calls always have a non-null DadosAcesso.
 */
using System.Collections.Generic;
using Faturacao.API.V1;
using Faturacao.ExternalServices.WebServiceFaturacao;
using System;
using Faturacao.Helpers;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.Services
{
    public class ProdutosService
    {
        private ArtigosServicos ApiProdutos;
        private AcessoAoServico ApiAcesso;
        private AcessoServico DadosAcesso;

        public ProdutosService(string CnnIdent)
        {
            ApiProdutos = new ArtigosServicos(CnnIdent);
            ApiAcesso = new AcessoAoServico(CnnIdent);
           
            // Loading record 1 through Get can also save newly added document-type entries, as it
            // does in AcessoAoServico.
            DadosAcesso = ApiAcesso.Get(1);
            if(DadosAcesso == null)
            {
                // Placeholder with Id 0 and empty or false constructor arguments, used when no
                // stored access record exists.
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            }
            if(DadosAcesso.WsUrl == null)
            {
                DadosAcesso.WsUrl = "";
            }
        }

        public List<Artigos> GetProdutos()
        {
            return ApiProdutos.Get();
        }


        public List<string> CriaProdutosNoPrimavera()
        {
            List<Artigos> LstProdutos = GetProdutos();
            return CriaProdutosNoPrimavera(LstProdutos);
        }

        /// <summary>
        /// A product that fails adds the service's error text and processing continues. An
        /// exception stops the loop and adds one generic message, while errors already collected
        /// are kept. An empty result means every product was accepted or the list was empty.
        /// </summary>
        public List<string> CriaProdutosNoPrimavera(List<Artigos> LstProdutos)
        {
            List<string> lstErros = new List<string>();
            string factErro = "";
            try
            {
                WsFaturacaoProdutos wsProd = new WsFaturacaoProdutos(DadosAcesso);
                foreach (Artigos art in LstProdutos)
                {
                    if (!wsProd.GuardarProduto(art,out factErro))
                    {
                        lstErros.Add(factErro);
                    }
                }
            }
            catch (Exception)
            {
                lstErros.Add("Não foi possivel guardar o produto. Verifique se as definições estão correctas em Diversos->Faturação->Serviços Externos");
            }

            return lstErros;
        }

    }
}
