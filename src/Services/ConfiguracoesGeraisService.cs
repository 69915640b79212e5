/*
 * Reads and saves the general configuration through the V2 API using one connection identifier.
 * The constructor also loads access record 1 and replaces a null record or a null WsUrl with empty
 * defaults, so those values are never null afterwards.
 */
using Faturacao.ExternalServices.Domain;
using Faturacao.API.V1;
using System.Data.SqlClient;



namespace Faturacao.Services
{
    public class ConfiguracoesGeraisService
    {
        private Faturacao.API.V2.APIConfiguracoesGerais APIConfiguracoesGerais;
        private Faturacao.API.V1.AcessoAoServico ApiAcesso;
        AcessoServico DadosAcesso;
        private string CnnIdent;

        public ConfiguracoesGeraisService(string cnnIdent)
        {
            CnnIdent = cnnIdent;
                     
            APIConfiguracoesGerais = new Faturacao.API.V2.APIConfiguracoesGerais(CnnIdent);
            
            ApiAcesso = new Faturacao.API.V1.AcessoAoServico(CnnIdent);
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

        /// <summary>
        /// Never returns null: when nothing is stored, a freshly constructed default configuration
        /// is returned instead.
        /// </summary>
        public ConfiguracoesGerais GetConfiguracoesGerais()
        {
            ConfiguracoesGerais conf = APIConfiguracoesGerais.Get();

            if (conf == null)
            {
                return new ConfiguracoesGerais(); 
            }

            return conf;
        }

        /// <summary>
        /// Passes the configuration straight through and returns whatever the API's Save returns.
        /// </summary>
        public ConfiguracoesGerais SaveConfiguracoesGerais(ConfiguracoesGerais conf)
        {
            return APIConfiguracoesGerais.Save(conf);
        }

 
        }

    }
