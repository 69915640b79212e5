using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Faturacao.Helpers
{
    /// <summary>
    /// Shared helpers: enum Description codes, access-data check, number, IBAN and BIC checks,
    /// SQL IN lists, PDF merge and embedded resources.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// The Description attribute of an enum value, or its name when it has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attr = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return attr == null ? value.ToString() : attr.Description;
        }

        /// <summary>
        /// The enum value whose Description (or name) is the given text; ArgumentException when
        /// there is none.
        /// </summary>
        public static T GetEnumValueFromDescription<T>(string description) where T : struct, Enum
        {
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                if (GetEnumDescription(value) == description)
                {
                    return value;
                }
            }
            throw new ArgumentException("Sem valor de " + typeof(T).Name + " com a descrição '" + description + "'");
        }

        /// <summary>
        /// True when the service address, NIF and secret are all filled in.
        /// </summary>
        public static bool TemDadosAcesso(AcessoServico dadosAcesso)
        {
            return dadosAcesso != null
                && !string.IsNullOrWhiteSpace(dadosAcesso.WsUrl)
                && !string.IsNullOrWhiteSpace(dadosAcesso.Nif)
                && !string.IsNullOrWhiteSpace(dadosAcesso.Secret);
        }

        /// <summary>
        /// True when the text is a whole number.
        /// </summary>
        public static bool IsNumeric(string value)
        {
            int n;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
        }

        /// <summary>
        /// IBAN check: country code, check digits, then the mod 97 rule of ISO 13616.
        /// </summary>
        public static bool IsValidateIBAN(string iban)
        {
            if (string.IsNullOrWhiteSpace(iban))
            {
                return false;
            }
            string value = iban.Replace(" ", "").ToUpperInvariant();
            if (!Regex.IsMatch(value, "^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$"))
            {
                return false;
            }
            StringBuilder digits = new StringBuilder();
            foreach (char c in value.Substring(4) + value.Substring(0, 4))
            {
                digits.Append(char.IsDigit(c) ? c.ToString() : (c - 'A' + 10).ToString());
            }
            return BigInteger.Parse(digits.ToString()) % 97 == 1;
        }

        /// <summary>
        /// BIC check: 4 letters of bank, 2 of country, 2 of place and an optional branch of 3.
        /// </summary>
        public static bool IsValidSwift(string bic)
        {
            return !string.IsNullOrWhiteSpace(bic) && Regex.IsMatch(bic.Trim().ToUpperInvariant(), "^[A-Z]{6}[A-Z0-9]{2}([A-Z0-9]{3})?$");
        }

        /// <summary>
        /// SQL list "(a,b,...)": numbers as they are, other values quoted. An empty or null list
        /// gives the quoted empty value, so the SQL stays valid and matches no id.
        /// </summary>
        public static string BuildIN<T>(IEnumerable<T> valores, string valorVazio)
        {
            List<string> itens = valores == null ? new List<string>() : valores.Select(v => v is int || v is long
                ? Convert.ToString(v, CultureInfo.InvariantCulture)
                : "'" + Convert.ToString(v, CultureInfo.InvariantCulture).Replace("'", "''") + "'").ToList();
            if (itens.Count == 0)
            {
                itens.Add("'" + (valorVazio ?? "").Replace("'", "''") + "'");
            }
            return "(" + string.Join(",", itens) + ")";
        }

        /// <summary>
        /// Joins the PDFs in list order into one; null when the list holds none.
        /// </summary>
        public static byte[] JuntarVariosPDFsNumSo(List<Stream> pdfs)
        {
            if (pdfs == null || pdfs.Count == 0)
            {
                return null;
            }
            using (PdfDocument resultado = new PdfDocument())
            {
                foreach (Stream pdf in pdfs)
                {
                    using (PdfDocument origem = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
                    {
                        foreach (PdfPage pagina in origem.Pages)
                        {
                            resultado.AddPage(pagina);
                        }
                    }
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    resultado.Save(ms, false);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Text of the resource embedded in this assembly whose name ends with the given file name.
        /// </summary>
        public static string LoadEmbeddedText(string resourceName, Encoding encoding)
        {
            Assembly assembly = typeof(Utils).Assembly;
            string nome = assembly.GetManifestResourceNames().FirstOrDefault(x => x == resourceName || x.EndsWith("." + resourceName));
            if (nome == null)
            {
                throw new FileNotFoundException("Recurso não encontrado: " + resourceName);
            }
            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(nome), encoding))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
