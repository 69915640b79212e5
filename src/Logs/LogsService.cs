/*
 * Records audit entries for document and plan actions. Each entry is built as a GenericLog around
 * a small typed model, the model is serialized to a JSON string, and the result is stored as a
 * LogFat row through LogDBService. Read methods select rows by model class name and deserialize
 * the JSON back, taking the user id from the row rather than from the JSON. The dispatching method
 * and the annul, plan and agenda writers swallow all exceptions; the three emission writers and
 * Save let them propagate.
 */
using Faturacao.DBASE.Models;
using Faturacao.ExternalServices;
using Faturacao.ExternalServices.Domain;
using Faturacao.Helpers;
using Faturacao.Logs.Models;
using Faturacao.Services;
using ServiceStack;
using ServiceStack.Text;
using System;
using System.Collections.Generic;

namespace Faturacao.Logs
{
    public class LogsService
    {
        /// <summary>
        /// ClassName is copied from the log as given, and readers filter on it, so it must equal
        /// the model type's Name for the row to be found later. A new LogDBService is created on
        /// every call.
        /// </summary>
        public void Save<T>(Faturacao.Logs.Models.GenericLog<T> log) where T : IDesc
        {
            var logFat = new LogFat
            {
                DataMember = log.Model.SerializeToString(),
                ClassName = log.ClassName,
                IDUtilizador = log.IDUtilizador,
                Data = log.Data,
                ActionDetailsDescription = log.ActionDetailsDescription,
                FromMenu = log.FromMenu
            };
            var db = new DBASE.LogDBService();
            db.Save(logFat);
        }
        /// <summary>
        /// First collects the ids of users who wrote logs under the given class names in the date
        /// range, then resolves them to names through PermissoesService using conUsers.
        /// </summary>
        public Dictionary<string, string> GetDicNomeUtilizador(string conUsers, string[] logName, DateTime start, DateTime ends)
        {
            var users = new Faturacao.DBASE.LogDBService().Users(logName, start, ends);
            return PermissoesService.GetUtilizadores(users, conUsers);
        }

        /// <summary>
        /// Retorn fatura e rc com lidos da base de dados LogFat 
        /// </summary>
        /// <returns></returns>
        public IEnumerable<EmissaoFaturaRecibo> GetEmissaoFaturaRecibo(string idUser)
        {
            List<EmissaoFaturaRecibo> result = new List<EmissaoFaturaRecibo>();
            // Names come from the runtime type names, so they follow class renames and match what
            // Save stores.
            string[] names = new string[] {
                new EmissaoFaturaRecibo().GetType().Name,
                new EmissaoRecibo().GetType().Name
            };
             
            var dbModel = new DBASE.LogDBService().ReadAll(names, idUser);
            // deserealiza | carrega info 
            foreach (var item in dbModel)
            {
                // Rows logged as EmissaoRecibo are also read into EmissaoFaturaRecibo, so only the
                // JSON fields that type declares are filled.
                var t = item.DataMember.FromJson<EmissaoFaturaRecibo>();
                // The user id lives in its own column, not in the serialized model, so it has to
                // be copied back here.
                t.IDUser = item.IDUtilizador; 
                result.Add(t);
            }
            return result;
        }

        public IEnumerable<EmissaoFaturaRecibo> ReadAll()
        {
            List<EmissaoFaturaRecibo> result = new List<EmissaoFaturaRecibo>();
            string[] names = new string[] {
                new EmissaoFaturaRecibo().GetType().Name,
                new EmissaoRecibo().GetType().Name
            };

            // Same as GetEmissaoFaturaRecibo but without a user filter, so it returns entries from
            // every user.
            var dbModel = new DBASE.LogDBService().ReadAll(names);
            // deserealiza | carrega info 
            foreach (var item in dbModel)
            {
                var t = item.DataMember.FromJson<EmissaoFaturaRecibo>();
                t.IDUser = item.IDUtilizador;
                result.Add(t);
            }
            return result;
        }

        public IEnumerable<EnvioDeEmail> ReadAllEnvioDeEmail()
        {
            List<EnvioDeEmail> result = new List<EnvioDeEmail>();
            // Both entries are the same name, so only EnvioDeEmail rows are selected.
            string[] names = new string[] {
                new EnvioDeEmail().GetType().Name,
                new EnvioDeEmail().GetType().Name
            };

            var dbModel = new DBASE.LogDBService().ReadAll(names);
            // deserealiza | carrega info 
            foreach (var item in dbModel)
            {
                var t = item.DataMember.FromJson<EnvioDeEmail>();
                t.IDUser = item.IDUtilizador;
                result.Add(t);
            }
            return result;
        }

        /// <summary>
        /// Chooses the writer by exact, case-sensitive comparison of TipoDocumento with enum
        /// descriptions. A FaturaRecibo goes to GravaLogEmissaoFaturaRecibo, either receipt type
        /// goes to GravaLogEmissaoRecibo, and an invoice or credit note goes to
        /// GravaLogEmissaoDocumento. Any other type writes nothing. The empty catch hides any
        /// failure, including one from the database.
        /// </summary>
        public void GravaLogDocumento(Documento DadosDoc, string IDUtilizador, string FromMenu)
        {
            try
            {
                string FatDesc = Utils.GetEnumDescription(TipoDocumento.Fatura);
                string FaturaReciboDesc = Utils.GetEnumDescription(TipoDocumento.FaturaRecibo);
                string ReciboDesc = Utils.GetEnumDescription(TipoDocumento.Recibo);
                string ReciboDesc2 = Utils.GetEnumDescription(TipoDocumento.RecebimentoClientes2);
                string DescNotaCredito = Utils.GetEnumDescription(TipoDocumento.NotaDeCredito);

                if (DadosDoc.TipoDocumento == FaturaReciboDesc)
                {
                    GravaLogEmissaoFaturaRecibo(DadosDoc, IDUtilizador, FromMenu);
                }
                else if (DadosDoc.TipoDocumento == ReciboDesc || DadosDoc.TipoDocumento == ReciboDesc2)
                {
                    GravaLogEmissaoRecibo(DadosDoc, IDUtilizador, FromMenu);
                }
                else if (DadosDoc.TipoDocumento == FatDesc || DadosDoc.TipoDocumento == DescNotaCredito)
                {
                    GravaLogEmissaoDocumento(DadosDoc, IDUtilizador, FromMenu);
                }
            }
            catch { }
        }
        /// <summary>
        /// Has no try block, so callers that use it directly see database and serialization
        /// exceptions, unlike callers going through GravaLogDocumento.
        /// </summary>
        public void GravaLogEmissaoFaturaRecibo(Documento DadosDoc, string IDUtilizador, string FromMenu)
        {
            GenericLog<EmissaoFaturaRecibo> log = new GenericLog<EmissaoFaturaRecibo>();
            // Only the local date at midnight is stored, so entries from the same day share one
            // Data value and cannot be ordered by it.
            log.Data = DateTime.Now.Date;
            log.IDUtilizador = IDUtilizador;
            log.FromMenu = FromMenu;
            log.Model = new EmissaoFaturaRecibo();
            log.Model.IDDoc = DadosDoc.IDdoc;
            log.Model.NumDoc = DadosDoc.Numero.ToString();
            log.Model.TipoDoc = DadosDoc.TipoDocumento;
            log.Model.Serie = DadosDoc.Serie;
            Save(log);
        }
        /// <summary>
        /// Same shape as the invoice-receipt writer, but stored under the EmissaoRecibo class name
        /// so readers can select it.
        /// </summary>
        public void GravaLogEmissaoRecibo(Documento DadosDoc, string IDUtilizador, string FromMenu)
        {
            GenericLog<EmissaoRecibo> log = new GenericLog<EmissaoRecibo>();
            log.Data = DateTime.Now.Date;
            log.IDUtilizador = IDUtilizador;
            log.FromMenu = FromMenu;
            log.Model = new EmissaoRecibo();
            log.Model.IDDoc = DadosDoc.IDdoc;
            log.Model.NumDoc = DadosDoc.Numero.ToString();
            log.Model.TipoDoc = DadosDoc.TipoDocumento;
            log.Model.Serie = DadosDoc.Serie;
            Save(log);
        }
        /// <summary>
        /// Used for invoices and credit notes; its class name EmissaoDocumento is not among the
        /// names the read methods here query.
        /// </summary>
        public void GravaLogEmissaoDocumento(Documento DadosDoc, string IDUtilizador, string FromMenu)
        {
            GenericLog<EmissaoDocumento> log = new GenericLog<EmissaoDocumento>();
            log.Data = DateTime.Now.Date;
            log.IDUtilizador = IDUtilizador;
            log.FromMenu = FromMenu;
            log.Model = new EmissaoDocumento();
            log.Model.IDDoc = DadosDoc.IDdoc;
            log.Model.NumDoc = DadosDoc.Numero.ToString();
            log.Model.TipoDoc = DadosDoc.TipoDocumento;
            log.Model.Serie = DadosDoc.Serie;
            Save(log);
        }
        /// <summary>
        /// Adds the operation result text to the usual document fields; failures are swallowed, so
        /// a lost log never interrupts the annulment.
        /// </summary>
        public void GravaLogAnularDocumento(Documento DadosDoc, string IDUtilizador, string FromMenu, string ResuldadoOperacao)
        {

            try
            {
                GenericLog<AnularDocumento> log = new GenericLog<AnularDocumento>();
                log.Data = DateTime.Now.Date;
                log.IDUtilizador = IDUtilizador;
                log.FromMenu = FromMenu;
                log.Model = new AnularDocumento();
                log.Model.IDDoc = DadosDoc.IDdoc;
                log.Model.NumDoc = DadosDoc.Numero.ToString();
                log.Model.TipoDoc = DadosDoc.TipoDocumento;
                log.Model.Serie = DadosDoc.Serie;
                log.Model.Resultado = ResuldadoOperacao;
                Save(log);
            }
            catch
            { }
        }

        /// <summary>
        /// Stores the plan id and the list of affected ids; the list is serialized when Save runs,
        /// so later changes to it do not alter the stored entry.
        /// </summary>
        public void GravaLogAplicarPlano(int IdPlano, string IDUtilizador, string FromMenu,List<int> IdsAlunos)
        {

            try
            {
                GenericLog<AplicarPlano> log = new GenericLog<AplicarPlano>();
                log.Data = DateTime.Now.Date;
                log.IDUtilizador = IDUtilizador;
                log.FromMenu = FromMenu;
                log.Model = new AplicarPlano();
                log.Model.IDPlano = IdPlano;
                log.Model.IdsAlunos = IdsAlunos;
                Save(log);
            }
            catch
            { }
        }
                
        /// <summary>
        /// Records the document together with the agenda id and a free-text message; errors are
        /// discarded.
        /// </summary>
        public void GravaLogAuxInserirDocumentoAgenda(Documento DadosDoc, int IdAgenda, string IDUtilizador, string FromMenu, string Mensagem)
        {

            try
            {
                GenericLog<AuxInseriuDocAgenda> log = new GenericLog<AuxInseriuDocAgenda>();
                log.Data = DateTime.Now.Date;
                log.IDUtilizador = IDUtilizador;
                log.FromMenu = FromMenu;
                log.Model = new AuxInseriuDocAgenda();
                log.Model.IDDoc = DadosDoc.IDdoc;
                log.Model.NumDoc = DadosDoc.Numero.ToString();
                log.Model.TipoDoc = DadosDoc.TipoDocumento;
                log.Model.Serie = DadosDoc.Serie;
                log.Model.IdAgenda = IdAgenda;
                log.Model.Mensagem = Mensagem;
                Save(log);
            }
            catch
            { }
        }

    }
}
