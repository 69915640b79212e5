/*
 * Reads and saves the single service-access record, with id 1 fixed in every helper here, and
 * keeps its document-type configuration complete. Get loads the record, and
 * VerificaExistenciaConfigTipoDocs appends any of twelve TipoDocumento codes missing from
 * TipoDocs, saving through Save only when something was added. Get then fills blank email subjects
 * with defaults. The lookup methods translate between a TipoDocumento's description and its
 * configured Tipo through GetConfiguracaoTipoDocs(1). The series methods pass the same record to
 * WsFaturacaoDocumentosV2 and filter the returned series by year.
 */
using System;
using System.Linq.Expressions;
using System.Web;
using System.Collections.Generic;
using System.Xml.Serialization;
using Faturacao.DAL;
using Faturacao.Helpers;
using Faturacao.API.V2;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.WebServiceFaturacao;
using Faturacao.ExternalServices.Domain;



namespace Faturacao.API.V1
{
    public class AcessoAoServico : API
    {
        /// <summary>
        /// Holds the connection identifier passed to the constructor; the base constructor receives
        /// the same value.
        /// </summary>
        private string CnnStr;

        public AcessoAoServico(string identCnn) : base(identCnn)
        {
            CnnStr = identCnn;
        }

        //##BEGIN FUNCTIONS

        #region Get
        public AcessoServico Get(int id)
        {
            using (var session = DB.GetSession())
            {
                AcessoServico ac = session.GetById<AcessoServico>(id);
                // Runs before the null check because it returns at once on null or Id 0. Any
                // document types it adds are saved before the subject defaults below are applied,
                // so those defaults exist only in the returned object unless a caller saves it.
                VerificaExistenciaConfigTipoDocs(ac);
                if (ac == null)
                {
                    return null;
                }
                // Blank subjects are replaced only in memory; the stored row keeps its empty
                // value.
                if(string.IsNullOrEmpty(ac.AssuntoDocsVenda))
                {
                    ac.AssuntoDocsVenda = "Documentos de venda";
                }
                if (string.IsNullOrEmpty(ac.AssuntoContaCorrente))
                {
                    ac.AssuntoContaCorrente = "Extrato da conta corrente relativo ao";
                }
                return ac;
            }
        }

        #endregion

        #region Save

        /// <summary>
        /// Works as an upsert on Id: the row is updated if one with that Id exists, otherwise
        /// inserted. The return value is read from Dados.Id after the write.
        /// </summary>
        public int Save(AcessoServico Dados)
        {
            using (var session = DB.GetSession())
            {
                if (session.Exists<AcessoServico>(Dados.Id))
                {
                    session.Update(Dados);
                }
                else
                {
                    session.Insert(Dados);
                }
                return Dados.Id;
            }
        }

        #endregion

        #region Outras
        /// <summary>
        /// Returns an empty list when no record has this id; otherwise it returns the record's own
        /// TipoDocs list, not a copy made here.
        /// </summary>
        public List<ConfigTipoDoc> GetConfiguracaoTipoDocs(int id)
        {
            List<ConfigTipoDoc> lstDados = new List<ConfigTipoDoc>();

            AcessoServico acc = Get(id);
            if (acc != null)
            {
                lstDados = acc.TipoDocs;
            }
            return lstDados;
        }
        /// <summary>
        /// Ensures TipoDocs holds one entry per listed TipoDocumento, keyed by CodTipoDoc, which is
        /// the enum description. A record with Id 0 is skipped, so an unsaved record is never saved
        /// from here.
        /// </summary>
        public void VerificaExistenciaConfigTipoDocs(AcessoServico Ac)
        {
            if (Ac == null || Ac.Id ==0)
            {
                return;
            }
            // Becomes true as soon as any entry is appended, so Save runs at most once per call
            // and not at all when the list is already complete.
            bool edit = false;
            string CodTipoFatura = Utils.GetEnumDescription(TipoDocumento.Fatura);
            string CodTipoFaturaRec = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);
            string CodTipoFaturaProF = Utils.GetEnumDescription(TipoDocumento.FaturaProForma);
            string CodTipoNC = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);
            string CodTipoND = Utils.GetEnumDescription(TipoDocumento.NotaDeDebito);
            string CodTipoRec = Utils.GetEnumDescription(TipoDocumento.Recibo);
            string CodTipoAul = Utils.GetEnumDescription(TipoDocumento.AutoLiquidacao);
            string CodTipoFac = Utils.GetEnumDescription(TipoDocumento.MovDebitoContaCorrenteFac);
            string CodTipoRGC = Utils.GetEnumDescription(TipoDocumento.MovCreditoContaCorrenteRGC);
            string CodTipoDV = Utils.GetEnumDescription(TipoDocumento.DevolucaoDinheiro);
            string CodTipoNPC = Utils.GetEnumDescription(TipoDocumento.PagamentoAClientes);
            string CodTipoRec2 = Utils.GetEnumDescription(TipoDocumento.RecebimentoClientes2);

            // Entries are appended to the record's own list, so the caller's object changes even
            // before it is saved.
            List<ConfigTipoDoc> lstD = Ac.TipoDocs;
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoFatura))
            {
                edit = true;
                // The code fills the first two constructor arguments, the empty string the fourth,
                // and the readable label the third. Each of the twelve blocks below follows the
                // same pattern, so a record missing several codes gains them in the order of these
                // checks.
                lstD.Add(new ConfigTipoDoc(CodTipoFatura, CodTipoFatura, "Fatura", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoFaturaRec))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoFaturaRec, CodTipoFaturaRec, "Fatura Recibo", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoFaturaProF))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoFaturaProF, CodTipoFaturaProF, "Fatura-Próforma", ""));
            }

            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoNC))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoNC, CodTipoNC, "Nota de crédito", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoND))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoND, CodTipoND, "Nota de débito", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoRec))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoRec, CodTipoRec, "Recibo", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoAul))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoAul, CodTipoAul, "Auto-Liquidação", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoFac))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoFac, CodTipoFac, "Mov. a débito - Acertos CC", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoRGC))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoRGC, CodTipoRGC, "Mov. a crédito - Acertos CC", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoDV))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoDV, CodTipoDV, "Devolução a dinheiro", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoNPC))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoNPC, CodTipoNPC, "Pagamento a cliente", ""));
            }
            if (!lstD.Exists(x => x.CodTipoDoc == CodTipoRec2))
            {
                edit = true;
                lstD.Add(new ConfigTipoDoc(CodTipoRec2, CodTipoRec2, "REC - Recebimento", ""));
            }
            

            // Saving here writes the whole record, including any other unsaved changes the caller
            // made to it.
            if(edit)
            {
                Save(Ac);
            }
        }
        public string GetTipoDocumentoPeloTipoCodigo(TipoDocumento CodigoTipo )
        {
            // Each call reloads record 1 through Get, so it can also trigger the save in
            // VerificaExistenciaConfigTipoDocs.
            List<ConfigTipoDoc> lstTD = GetConfiguracaoTipoDocs(1);
            // Matches on the enum's description, the same value stored as CodTipoDoc; an unmatched
            // type yields an empty string instead of an exception.
            ConfigTipoDoc cT = lstTD.Find(x => x.CodTipoDoc == Utils.GetEnumDescription(CodigoTipo));
            if(cT == null)
            {
                return "";
            }
            return cT.Tipo;
        }


        /// <summary>
        /// Same lookup as the previous method, but the caller passes the stored code directly
        /// instead of an enum value.
        /// </summary>
        public string GetTipoDocumentoPeloCodigo(string CodigoTipo)
        {
            List<ConfigTipoDoc> lstTD = GetConfiguracaoTipoDocs(1);
            ConfigTipoDoc cT = lstTD.Find(x => x.CodTipoDoc == CodigoTipo);
            if (cT == null)
            {
                return ""; 
            }
            return cT.Tipo;
        }

        /// <summary>
        /// Reverse lookup from a configured Tipo back to the enum. Unlike the two methods above, an
        /// unknown Tipo throws ArgumentException, and when several entries share a Tipo the first
        /// one in the list wins.
        /// </summary>
        public TipoDocumento GetTipoDocumentoPeloTipo(string CodigoTipoExterno)
        {
            List<ConfigTipoDoc> lstTD = GetConfiguracaoTipoDocs(1);
            ConfigTipoDoc cT = lstTD.Find(x => x.Tipo == CodigoTipoExterno);
            if (cT == null)
            {
                throw new ArgumentException();
            }
            // Converts the stored code back into the enum value whose description it matches.
            return Helpers.Utils.GetEnumValueFromDescription<TipoDocumento>(cT.CodTipoDoc);
        }

        #endregion

        /// <summary>
        /// retorna uma lista com as series de documentos de venda com data inicial e final no ano corrente
        /// </summary>
        /// <returns></returns>
        public List<SeriesDocs> GetListaSeries()
        {
            AcessoServico acc = Get(1);
            WsFaturacaoDocumentosV2 WS = new WsFaturacaoDocumentosV2(acc);
            string Erro;
            // The error text from the web service is returned through Erro but is not read here.
            List<SeriesDocs> Lst = WS.GetSeriesTipoDOC(out Erro);

            // Both the start and end year must equal the current year, so a series that spans two
            // years is excluded.
            Lst = Lst.FindAll(x => x.DataInicial.Year == DateTime.Today.Year && x.DataFinal.Year == DateTime.Today.Year);

            return Lst;
        }


        /// <summary>
        /// Retorna a lista de series de documentos de venda entre os anos recebidos
        /// </summary>
        /// <param name="AnoInicial">Ano Inicial</param>
        /// <param name="AnoFinal">Ano Final</param>
        /// <returns></returns>
        public List<SeriesDocs> GetListaSeries(int AnoInicial, int AnoFinal)
        {
            AcessoServico acc = Get(1);
            WsFaturacaoDocumentosV2 WS = new WsFaturacaoDocumentosV2(acc);

            string Erro;
            List<SeriesDocs> Lst = WS.GetSeriesTipoDOC(out Erro);
            // A series is kept only if it lies wholly inside the range. For example, with
            // AnoInicial 5 and AnoFinal 6, a series running from year 4 to year 5 is dropped,
            // while one from 5 to 6 is kept.
            Lst = Lst.FindAll(x => ( x.DataInicial.Year >= AnoInicial && x.DataFinal.Year <= AnoFinal));

            return Lst;
        }

        /// <summary>
        ///  Retorna a lista de series de recibos com data inicial e final no ano corrente
        /// </summary>
        /// <returns></returns>
        public List<SeriesDocs> GetListaSeriesRecibos()
        {
            AcessoServico acc = Get(1);
            WsFaturacaoDocumentosV2 WS = new WsFaturacaoDocumentosV2(acc);

            string Erro;
            // Same as GetListaSeries without parameters, except that the series come from
            // GetSeriesTipoDOCRE.
            List<SeriesDocs> Lst = WS.GetSeriesTipoDOCRE(out Erro);

            Lst = Lst.FindAll(x => x.DataInicial.Year == DateTime.Today.Year && x.DataFinal.Year == DateTime.Today.Year);

            return Lst;
        }

        //##END FUNCTIONS
    }
}
