/*
 * Reads and writes Mandatos rows, with each method opening its own session. The Get methods return
 * all rows, rows for one NIF, active rows, or active rows still in first collection, where
 * EstadoEnvio is empty or "FRST". The dictionary builders index these lists by Id, by
 * GetMandatoStr or by NIF, keeping the first row per key. SetAtivo leaves one active mandate per
 * NIF and resets the send state of all of that NIF's mandates to "FRST". MudaEstadoTipoCobranca
 * later moves selected first-collection mandates to their TipoCobranca state.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Collections.Generic;
using Faturacao.DAL;
using ICSharpCode.SharpZipLib.Zip;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Xml.Xsl;
using Faturacao.Helpers;
using Faturacao.API.V2;

namespace Faturacao.API.V2
{
    public class MandatosCliente : API
    {
        private string CnnStr;

        public MandatosCliente(string identCnn) : base(identCnn)
        {
            CnnStr = identCnn;
        }

        //##BEGIN FUNCTIONS

        #region Get
        public Mandatos Get(int id)
        {
            using (var session = DB.GetSession())
            {
                return session.GetById<Mandatos>(id);
            }
                
        }
        public List<Mandatos> Get()
        {
            using (var session = DB.GetSession())
            {
                return session.Query<Mandatos>().ToList().ToList();
            }

        }

        public Dictionary<int, Mandatos> GetDcIdMandato()
        {
            Dictionary<int, Mandatos> dcMandatos = new Dictionary<int, Mandatos>();
            List<Mandatos> lstMAndatos = Get();
            foreach (Mandatos mand in lstMAndatos)
            {
                // Duplicate keys are skipped instead of throwing, so the first row in query order
                // wins.
                if (!dcMandatos.ContainsKey(mand.Id))
                {
                    dcMandatos.Add(mand.Id, mand);
                }
            }
            return dcMandatos;
        }

        public Dictionary<string, Mandatos> GetDcIdStrMandato()
        {
            Dictionary<string, Mandatos> dcMandatos = new Dictionary<string, Mandatos>();
            List<Mandatos> lstMAndatos = Get();
            foreach (Mandatos mand in lstMAndatos)
            {
                // Two mandates with the same GetMandatoStr value collapse to whichever comes
                // first.
                string str = mand.GetMandatoStr();
                if (!dcMandatos.ContainsKey(str))
                {
                    dcMandatos.Add(str, mand);
                }
            }
            return dcMandatos;
        }

        public Dictionary<string, Mandatos> GetDcNifsAtivos()
        {
            Dictionary<string, Mandatos> dcMandatos = new Dictionary<string, Mandatos>();
            List<Mandatos> lstMAndatos = GetAtivos();
            foreach (Mandatos mand in lstMAndatos)
            {
                // If two active mandates share a NIF, only the first from GetAtivos is kept; the
                // others cannot be reached through this dictionary.
                if (!dcMandatos.ContainsKey(mand.NIF))
                {
                    dcMandatos.Add(mand.NIF, mand);
                }
            }
            return dcMandatos;
        }

        public List<Mandatos> GetNIF(string NIF)
        {
            using (var session = DB.GetSession())
            {
                return session.Query<Mandatos>().Where(x => x.NIF == NIF).ToList().ToList();
            }

        }

        public List<Mandatos> GetAtivos()
        {
            List<Mandatos> lstDados;
            using (var session = DB.GetSession())
            {
                lstDados = session.Query<Mandatos>().Where(x => x.AutorizacaoAtiva == true).ToList().ToList();
            }

            return lstDados;
        }

        public List<Mandatos> GetAtivosPrimeiraCobranca()
        {
            List<Mandatos> lstDados;
            using (var session = DB.GetSession())
            {
                // Selects active mandates whose EstadoEnvio is still the empty string or "FRST",
                // which are the ones MudaEstadoTipoCobranca may advance.
                lstDados = session.Query<Mandatos>().Where(x => x.AutorizacaoAtiva == true && (x.EstadoEnvio == "" || x.EstadoEnvio == "FRST")).ToList().ToList();
            }

            return lstDados;
        }

        public Mandatos GetNIFAtivo(string NIF)
        {
            using (var session = DB.GetSession())
            {
                // Returns null when the NIF has no active mandate, or the first match when it has
                // several.
                return session.Query<Mandatos>().Where(x => x.NIF == NIF && x.AutorizacaoAtiva == true).FirstOrDefault();
            }
        }
        #endregion

        #region Delete
        public void Delete(int Id)
        {
            using (var session = DB.GetSession())
            {
                session.DeleteById<Mandatos>(Id);
            }
                
        }
        #endregion

        #region Set
        /// <summary>
        /// Throws if Id does not exist, because mand.NIF is read without a null check.
        /// </summary>
        public Mandatos SetAtivo(int Id)
        {
            Mandatos mand = Get(Id);

            //desativa os outros registos com o mesmo NIF
            List<Mandatos> lstMand = GetNIF(mand.NIF);
            // The result of GetNIF includes the chosen mandate itself, so it is first saved as
            // inactive here and then reactivated below.
            foreach (Mandatos m in lstMand)
            {
                m.EstadoEnvio = "FRST";
                m.AutorizacaoAtiva = false;
                Save(m);
            }

            // This must run after the loop: the loop saves separate instances loaded by GetNIF,
            // and a later save of the chosen row from there would otherwise overwrite its active
            // state.
            mand.EstadoEnvio = "FRST";
            mand.AutorizacaoAtiva = true;
            Save(mand);
            return mand;
        }

        /// <summary>
        /// An empty list returns early without querying. Otherwise only ids that are also active
        /// and in first collection change. For example, with ids 3 and 7 where mandate 7 is
        /// inactive, only mandate 3 gets EstadoEnvio = TipoCobranca.
        /// </summary>
        public void MudaEstadoTipoCobranca(List<int> ListaIdsMand)
        {
            if (ListaIdsMand.Count == 0)
            {
                return;
            }
            List<Mandatos> lstMand = GetAtivosPrimeiraCobranca();
            lstMand = lstMand.FindAll(x => ListaIdsMand.Contains(x.Id));
            foreach (Mandatos m in lstMand)
            {
                // After this, the mandate leaves GetAtivosPrimeiraCobranca unless its TipoCobranca
                // is itself "" or "FRST".
                m.EstadoEnvio = m.TipoCobranca;
                Save(m);
            }

        }

        #endregion

        #region Save
        /// <summary>
        /// Upsert on Id, like Save in AcessoAoServico, but it returns the same object it received.
        /// </summary>
        public Mandatos Save(Mandatos Dados)
        {
            using (var session = DB.GetSession())
            {
                if (session.Exists<Mandatos>(Dados.Id))
                {
                    session.Update(Dados);
                }
                else
                {
                    session.Insert(Dados);
                }
                return Dados;
            }
        }
        #endregion

        //##END FUNCTIONS
    }
}
