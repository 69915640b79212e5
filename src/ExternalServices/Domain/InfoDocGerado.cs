/*
 * Describes the document issued for a schedule line: its identity, dates, total, entity, payment
 * mode and cancellation flag. The constructor sets the empty defaults, and Clone copies the
 * object.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// The document issued for a schedule line. Strings start empty and dates at 1900-01-01, the
    /// "no document" values.
    /// </summary>
    public class InfoDocGerado
    {
        public string IDdoc { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int Numero { get; set; }
        public DateTime DataDoc { get; set; }
        public DateTime DataGravacao { get; set; }
        public DateTime DataVencimento { get; set; }
        public double TotalDocumento { get; set; }
        public string CodigoEntidade { get; set; }
        public string NifEntidade { get; set; }
        public string NomeCliente { get; set; }
        public string ModoPag { get; set; }
        public bool Anulado { get; set; }

        /// <summary>
        /// Numero, TotalDocumento and Anulado are not set here and keep 0, 0 and false. Only the
        /// strings and dates get explicit defaults, so no string property starts as null.
        /// </summary>
        public InfoDocGerado()
        {
            IDdoc = "";
            TipoDoc = "";
            Serie = "";
            CodigoEntidade = "";
            NifEntidade = "";
            NomeCliente = "";
            ModoPag = "";
            DataDoc = new DateTime(1900, 1, 1);
            DataGravacao = new DateTime(1900, 1, 1);
            DataVencimento = new DateTime(1900, 1, 1);
        }

        /// <summary>
        /// This is a shallow copy, but every field is a string, number, bool or DateTime, so the
        /// copy can be edited without affecting the source.
        /// </summary>
        public InfoDocGerado Clone()
        {
            return (InfoDocGerado)MemberwiseClone();
        }
    }
}
