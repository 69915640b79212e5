using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// A document of the billing service's history with its lines.
    /// </summary>
    public class DocLinhaDocumento
    {
        public DocumentosHistorico Doc { get; set; }
        public List<LinhaPendentes> LinhasDoc { get; set; }

        public DocLinhaDocumento(DocumentosHistorico Doc, List<LinhaPendentes> LinhasDoc)
        {
            this.Doc = Doc;
            this.LinhasDoc = LinhasDoc;
        }
    }
}
