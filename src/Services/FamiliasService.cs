using System.Collections.Generic;
using Faturacao.ExternalServices.Domain;
using Faturacao.ExternalServices.WebServiceFaturacao;
using System.Data;
using Faturacao.API.V1;
using Faturacao.API.V2;

namespace Faturacao.Services
{
    /// <summary>
    /// Every write goes to the remote service first and only touches the local store when the
    /// service returns no message; reads come only from the local store.
    /// </summary>
    public class FamiliasService
    {
        private string CnnIdent { get; set; }
        private AcessoServico DadosAcesso;
        private AcessoAoServico ApiAcesso;
        private APIFamilias apifamilias;
        private WsFamiliasService Servico;
        
        /// <summary>
        /// Classe que Trabalha com as familias de produtos
        /// </summary>
        /// <param name="cnnIdent">Ident da Conexão</param>
        public FamiliasService(string cnnIdent)
        {
            this.CnnIdent = cnnIdent;
            this.ApiAcesso = new AcessoAoServico(CnnIdent);
            // Access settings are always read from the record with id 1; if that record is null
            // the remote service is built with null settings.
            this.DadosAcesso = ApiAcesso.Get(1);
            this.apifamilias = new APIFamilias(CnnIdent);
            this.Servico = new WsFamiliasService(DadosAcesso);
           
        }

        /// <summary>
        /// Metodo que devolve lista de familias de produto
        /// </summary>
        /// <returns></returns>
        public List<Familias> GetFamilias()
        {
            return apifamilias.GetFamilias();
        }
        
        /// <summary>
        /// Gravar uma familia
        /// </summary>
        /// <param name="familia">Objeto de familia WS</param>
        /// <returns></returns>
        public string GravaFamilia(Familias familia)
        {
            var outDados = "";
            // An empty or whitespace message means success; any text is an error message from the
            // service, returned to the caller unchanged.
            Servico.SaveFamilias(familia, out outDados);
            if (string.IsNullOrWhiteSpace(outDados))
            {
                //atualiza na api local
                familia = this.apifamilias.SaveFamilia(familia);
            }
            return outDados;
        }

        /// <summary>
        /// Obter todas as sub familias
        /// </summary>
        /// <returns></returns>
        public List<SubFamilias> GetSubFamilias()
        {
            return apifamilias.GetSubFamilias();
        }

        /// <summary>
        /// Obter as subFamilias de uma familia
        /// </summary>
        /// <param name="familia"></param>
        /// <returns></returns>
        public List<SubFamilias> GetSubFamilias(string familia)
        {
            return apifamilias.GetSubFamilias(familia);
        }

        /// <summary>
        /// Gravar subFamilia
        /// </summary>
        /// <param name="subFamilia"></param>
        /// <returns></returns>
        public string GravaSubFamilia(SubFamilias subFamilia)
        {
            var outDados = "";
            Servico.SaveSubFamilias(subFamilia, out outDados);
            if (string.IsNullOrWhiteSpace(outDados))
            {
                //atualiza na api local
                subFamilia = this.apifamilias.SaveSubFamilia(subFamilia);
            }
            return outDados;
        }

        /// <summary>
        /// Apagar uma Sub Familia
        /// </summary>
        /// <param name="subFamilia"></param>
        /// <returns></returns>
        public string ApagarSubFamilia(SubFamilias subFamilia)
        {
            var outDados = "";
            Servico.ApagarSubFamilias(subFamilia, out outDados);
            //se a resposta foi true 
            if (string.IsNullOrWhiteSpace(outDados))
            {
                //apaga na api local
                this.apifamilias.ApagaSubFamilia(subFamilia);
            }
            return outDados;
        }

        /// <summary>
        /// Apagar uma Familia
        /// </summary>
        /// <param name="familia"></param>
        /// <returns></returns>
        public string ApagarFamilia(Familias familia)
        {
            var outDados = "";
            Servico.ApagarFamilias(familia, out outDados);
            //se a resposta foi true 
            if (string.IsNullOrWhiteSpace(outDados))
            {
                //apaga na api local
                this.apifamilias.ApagaFamilia(familia);
            }
            return outDados;
        }

        public DataTable GetDTFamilia()
        {
            var dt = new DataTable();
            dt.Columns.Add("ID", typeof(string));
            dt.Columns.Add("Descricao", typeof(string));
            dt.AcceptChanges();

            //adiciona linha em branco
            dt.Rows.Add("", "");
            
            foreach (Familias familia in GetFamilias())
            {
                dt.Rows.Add(familia.Familia, familia.Descricao);
            }
            // Accepting changes marks all rows as unchanged, so later edit tracking starts from
            // this filled state.
            dt.AcceptChanges();
            return dt;
        }

        public DataTable GetDTSubFamilias(string familia)
        {
            var dt = new DataTable();
            dt.Columns.Add("ID", typeof(string));
            dt.Columns.Add("Descricao", typeof(string));
            dt.AcceptChanges();

            //adiciona linha em branco
            dt.Rows.Add("", "");
            
            // A family with no subfamilies still yields a table holding only the blank row.
            foreach (SubFamilias subFamilia in GetSubFamilias(familia))
            {
                dt.Rows.Add(subFamilia.SubFamilia, subFamilia.Descricao);
            }
            dt.AcceptChanges();
            return dt;
        }
    }
}
