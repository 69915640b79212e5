using System.Linq;
using Faturacao.DAL;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V1
{
    /// <summary>
    /// SisoDb-backed storage of the notes of each document: one record per document id (IdDoc),
    /// stored under its own int Id.
    /// </summary>
    public class APIDocumentoObservacoes : API
    {
        private string CnnStr;

        public APIDocumentoObservacoes(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        /// <summary>
        /// The notes stored for the document, or null when there are none.
        /// </summary>
        public DocumentoObservacoes Get(string idDoc)
        {
            using (ISession session = DB.GetSession())
            {
                return session.Query<DocumentoObservacoes>().Where(x => x.IdDoc == idDoc).FirstOrDefault();
            }
        }

        /// <summary>
        /// Upsert by Id. A new record (Id 0) takes the Id of the notes already stored for its
        /// IdDoc, so a document never has two.
        /// </summary>
        public DocumentoObservacoes Save(DocumentoObservacoes obs)
        {
            using (ISession session = DB.GetSession())
            {
                if (obs.Id == 0)
                {
                    string idDoc = obs.IdDoc;
                    DocumentoObservacoes guardada = session.Query<DocumentoObservacoes>().Where(x => x.IdDoc == idDoc).FirstOrDefault();
                    if (guardada != null)
                    {
                        obs.Id = guardada.Id;
                    }
                }

                if (session.Exists<DocumentoObservacoes>(obs.Id))
                {
                    session.Update(obs);
                }
                else
                {
                    session.Insert(obs);
                }
                return obs;
            }
        }
    }
}
