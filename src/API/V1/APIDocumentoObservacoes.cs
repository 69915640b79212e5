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
        /// Updates when a record with this Id exists and inserts otherwise.
        /// </summary>
        public DocumentoObservacoes Save(DocumentoObservacoes obs)
        {
            using (ISession session = DB.GetSession())
            {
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
