using System;

namespace Faturacao.Logs.Models
{
    /// <summary>
    /// Envelope of one activity-log entry: the model is stored as text and ClassName, the model's
    /// type name, is what the readers select the rows by.
    /// </summary>
    public class GenericLog<T> where T : IDesc
    {
        public T Model { get; set; }

        public string ClassName { get; set; }

        public string IDUtilizador { get; set; }

        public DateTime Data { get; set; }

        /// <summary>
        /// The model's HumanName; null while there is no model.
        /// </summary>
        public string ActionDetailsDescription
        {
            get { return Model == null ? null : Model.HumanName; }
        }

        public string FromMenu { get; set; }

        public GenericLog()
        {
            ClassName = typeof(T).Name;
        }
    }
}
