using System.Collections.Generic;
using System;
using Faturacao.Helpers;

namespace Faturacao
{
    public class AcessoServico
    {
        /// <summary>
        /// Chave do cliente de acesso
        /// </summary>
        public int Id
        {
            get; set;
        }

        /// <summary>
        /// Secret do cliente de acesso
        /// </summary>
        public string Secret
        {
            get; set;
        }

        /// <summary>
        /// Url do serviço de acesso
        /// </summary>
        public string WsUrl
        {
            get; set;
        }

        /// <summary>
        /// Nif do cliente de acesso
        /// </summary>
        public string Nif
        {
            get; set;
        }

        /// <summary>
        /// Lista de tipo de documentos que o cliente usa
        /// </summary>
        public List<ConfigTipoDoc> TipoDocs
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica se o cliente acede a produtos do contexto infantil
        /// </summary>
        public bool UsaProdutosExternos
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica se o cliente usa faturação pùblica
        /// </summary>
        public bool UsaFaturacaoPublica
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica a conta de email que o cliente usa para enviar emails a partir do programa
        /// </summary>
        public string EmailSMTP
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica a password da conta de email do cliente
        /// </summary>
        public string EmailPass
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica a porta de acesso à conta de email do cliente
        /// </summary>
        public int EmailPorta
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica se a conta do email necessita de comunicação por SSL
        /// </summary>
        public bool EmailSSL
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica o login do email do cliente
        /// </summary>
        public string EmailLogin
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica o email a que os clientes irão responder quando receberem um email enviado pela aplicação do cliente
        /// </summary>
        public string MsgEmailCC
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que insdica a mensagem do email a enviar com documentos de venda
        /// </summary>
        public string MsgEmaiDocsVenda
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica o email que se irá usar em tudo dos clientes
        /// </summary>
        public string EmailEscola
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica o assunto do email que será enviado para o encarregado de educação com os documentos de venda
        /// </summary>
        public string AssuntoDocsVenda
        {
            get;
            set;
        }

        /// <summary>
        /// Propriedade que indica o assunto do email que será enviado para o encarregado de educação com a conta corrente
        /// </summary>
        public string AssuntoContaCorrente
        {
            get;
            set;
        }

        /// <summary>
        /// Verifica se existe o mail da Escola caso contrario coloca mail do cliente se este não existir retorna ""
        /// </summary>
        /// <param name="Email"></param>
        /// <returns></returns>
        public static string CheckMail(string CnnIdent, string Email)
        {
            // Each call builds its own API object and reads the access record with id 1.
            var api = new API.V1.AcessoAoServico(CnnIdent);
            AcessoServico a =api.Get(1);

            // With no access record, the given email is returned and nothing is saved.
            if (a == null)
                return Email;

            // Only null counts as missing; an empty string is kept and returned as it is.
            if (a.EmailEscola == null)
            {
                a.EmailEscola = Email;
                // The first call stores the given address, so later calls return the saved one
                // even if a different email is passed in.
                api.Save(a);
            }

            return a.EmailEscola;
        }

        /// <summary>
        /// Devolve o mail do Cliente
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public static string GetMail(string CnnIdent)
        {
            var api = new API.V1.AcessoAoServico(CnnIdent);
            AcessoServico a = api.Get(1);
            // No null check: if record 1 does not exist, this throws NullReferenceException; the
            // two methods below behave the same.
            return a.EmailEscola;
        }
        
        /// <summary>
        /// Devolve o assunto do email de documentos de venda
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public static string GetAssuntoDacumentosDeVenda(string CnnIdent)
        {
            var api = new API.V1.AcessoAoServico(CnnIdent);
            AcessoServico a = api.Get(1);
            return a.AssuntoDocsVenda;
        }

        /// <summary>
        /// Devolve o assunto do email de conta corrente
        /// </summary>
        /// <param name="CnnIdent"></param>
        /// <returns></returns>
        public static string GetAssuntoDacumentosContaCorrente(string CnnIdent)
        {
            var api = new API.V1.AcessoAoServico(CnnIdent);
            AcessoServico a = api.Get(1);
            return a.AssuntoContaCorrente;
        }


        /// <summary>
        /// Construtor por parametros
        /// </summary>
        /// <param name="Id">Id do cliente de acesso</param>
        /// <param name="Nif">Nif do cliente de acesso</param>
        /// <param name="Secret">Password do cliente de acesso</param>
        /// <param name="WSUrl">Url do cliente de acesso</param>
        /// <param name="_usaProdutosExternos">Usa produtos de contexto infantil sim/nao</param>
        /// <param name="_usaFaturacaoPublica">Usa faturacao publca sim/nao</param>
        public AcessoServico(int Id, string Nif, string Secret, string WsUrl, bool _usaProdutosExternos, bool _usaFaturacaoPublica)
        {
            this.Id = Id;
            this.Nif = Nif;
            this.Secret = Secret;
            this.WsUrl = WsUrl;
            // TipoDocs is always a non-null list after construction, so the lookups below can call
            // Find without a check.
            this.TipoDocs = new List<ConfigTipoDoc>();
            this.UsaProdutosExternos = _usaProdutosExternos;
            this.UsaFaturacaoPublica = _usaFaturacaoPublica;
        }

        /// <summary>
        /// Construdor por defeito que inicializa a instancia com valores iniciais
        /// </summary>
        public AcessoServico()
        {
            Id = 0;
            Nif = "";
            Secret = "";
            WsUrl = "";
            TipoDocs = new List<ConfigTipoDoc>();
            UsaProdutosExternos = false;
            UsaFaturacaoPublica = false;
        }

        /// <summary>
        /// Metodo que devolve o cod de tipo documento atraves do seu codigo no tipo documento webService
        /// </summary>
        /// <param name="CodigoTipo">Codigo Tipo de Documento no WebSerice</param>
        /// <returns>Codigo Tipo de Documento</returns>
        public string GetTipoDocumentoPeloCodigo(string CodigoTipo)
        {
            // Maps the service code to the internal type; an unknown code gives an empty string
            // rather than an error.
            var Tipo = TipoDocs.Find(x => x.CodTipoDoc == CodigoTipo);
            if (Tipo == null)
                return "";

            return Tipo.Tipo;
        }

        /// <summary>
        /// Obter o tipo de documento interno de acordo com o Tipo Documento no WebService
        /// </summary>
        /// <param name="CodigoTipoExterno"></param>
        /// <returns></returns>
        public ExternalServices.TipoDocumento GetTipoDocumentoPeloTipo(string CodigoTipoExterno)
        {
            // The reverse lookup throws ArgumentException when the type is not configured, unlike
            // the method above.
            var Tipo = TipoDocs.Find(x => x.Tipo == CodigoTipoExterno);

            if (Tipo == null)
                throw new ArgumentException();
            
            // The enum member is chosen by matching its Description attribute to CodTipoDoc.
            return Utils.GetEnumValueFromDescription<ExternalServices.TipoDocumento>(Tipo.CodTipoDoc);
        }
    }
}
