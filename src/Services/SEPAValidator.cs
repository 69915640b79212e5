/*
 * Validates SEPA direct-debit XML, given as a file path or as a string, against the
 * pain.008.001.02 schema embedded as a resource. Each run loads the schema, resets the shared
 * Mensagem, reads the document to its end so every schema problem reaches the validation handler,
 * and then raises MostraResultados. The handler appends one warning or error entry per event to
 * Mensagem, and that text is passed to subscribers as the sender, so an empty text means the
 * document passed. Because Mensagem is shared and reset per run, one instance should validate one
 * document at a time.
 */
using System;
using System.Text;
using System.Xml;
using Faturacao.Helpers;

namespace Faturacao.Services
{
    public class SEPAValidator
    {
        /// <summary>
        /// Raised once at the end of each validation, with the collected message text as the sender
        /// instead of the validator.
        /// </summary>
        public event EventHandler MostraResultados;
        private System.ComponentModel.ISynchronizeInvoke EventSyncInvoke { get; set; }

        /// <summary>
        /// Accumulates "Aviso:" or "Erro:" entries, each followed by a "Linha:" line; it is emptied
        /// at the start of each validation.
        /// </summary>
        private string Mensagem;

        public SEPAValidator()
        {
            Mensagem = "";
        }

        private void RaiseEvent(EventArgs e)
        {

            if (MostraResultados == null)
                return;

            // When a synchronizer is present, handlers run through ISynchronizeInvoke on its
            // thread; otherwise they run on the validating thread.
            if (this.EventSyncInvoke != null)
            {
                this.EventSyncInvoke.Invoke(MostraResultados, new object[] { Mensagem, e });
            }
            else
            {
                MostraResultados(Mensagem, e);
            }
        }

        public void ValidarSEPA(string XmlPath)
        {
            string Xsd = Utils.LoadEmbeddedText("pain.008.001.02.xsd", Encoding.Default);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Xsd);
            XmlReader reader = new XmlNodeReader(doc);

            Mensagem = "";

            XmlReaderSettings settings = new XmlReaderSettings();
            // The namespace given must be the schema's target namespace, or documents in the
            // pain.008.001.02 namespace are not matched to it.
            settings.Schemas.Add("urn:iso:std:iso:20022:tech:xsd:pain.008.001.02", reader);
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(Settings_ValidationEventHandler);

            // Validation happens only as the reader advances, so the empty loop that reads to the
            // end is what fires every validation event.
            using (XmlReader Validado = XmlReader.Create(XmlPath, settings))
            {
                while (Validado.Read()) ;
            }

            // Raised even when Mensagem is still empty, so subscribers always learn that
            // validation has finished.
            this.RaiseEvent(EventArgs.Empty);
        }

        public void ValidarSEPA_XML(string Xml)
        {
            string Xsd = Utils.LoadEmbeddedText("pain.008.001.02.xsd", Encoding.Default);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Xsd);
            XmlReader reader = new XmlNodeReader(doc);

            Mensagem = "";

            XmlReaderSettings settings = new XmlReaderSettings();
            settings.Schemas.Add("urn:iso:std:iso:20022:tech:xsd:pain.008.001.02", reader);
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationEventHandler += new System.Xml.Schema.ValidationEventHandler(Settings_ValidationEventHandler);

            XmlDocument virtualFile = new XmlDocument();
            // With no resolver, loading the string does not fetch external resources such as a
            // DTD.
            virtualFile.XmlResolver = null;
            virtualFile.LoadXml(Xml);
            XmlReader treader = new XmlNodeReader(virtualFile);

            // Wraps the already loaded document in a validating reader, so schema checks run over
            // the in-memory tree rather than the raw text.
            XmlReader Validado = XmlReader.Create(treader, settings);

            while (Validado.Read()) ;

            this.RaiseEvent(EventArgs.Empty);
        }

        private void Settings_ValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs e)
        {
            if (e.Severity == System.Xml.Schema.XmlSeverityType.Warning)
            {
                Mensagem += "Aviso: " + e.Message + "\r\n";
                Mensagem += "Linha: " + e.Exception.LineNumber + "\r\n";
            }
            else if (e.Severity == System.Xml.Schema.XmlSeverityType.Error)
            {
                Mensagem += "Erro: " + e.Message + "\r\n";
                Mensagem += "Linha: " + e.Exception.LineNumber + "\r\n";
            }
        }
    }
}
