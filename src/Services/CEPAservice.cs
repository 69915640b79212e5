/*
 * Builds a SEPA direct-debit XML message from a DadosFicheiroBanco and either writes it to a file
 * or returns it as text. Both entry points go through GeraBytes, so their output is identical.
 * GeraBytes first flattens every movement of every payment block, which gives the group header its
 * transaction count and control sum. It then writes each block through EscreveBloco. Static
 * helpers normalise values on the way out: Arredonda and Valor fix amounts to two decimals, Texto
 * trims and cuts text, Conta strips spaces and upper-cases IBAN and BIC, and Elemento turns null
 * into an empty element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Faturacao.ExternalServices.Domain;

namespace Faturacao.Services
{
    /// <summary>
    /// Escreve o ficheiro SEPA de débito direto (ISO 20022 pain.008.001.02, SEPA CORE) a partir de
    /// um DadosFicheiroBanco: um PmtInf por InformacaoPagamento e um DrctDbtTxInf por movimento.
    /// </summary>
    public class CEPAservice
    {
        /// <summary>
        /// Every element, including those opened directly with WriteStartElement, is written in
        /// this namespace, so the whole message shares one default namespace.
        /// </summary>
        private const string NS = "urn:iso:std:iso:20022:tech:xsd:pain.008.001.02";

        /// <summary>
        /// Grava o ficheiro em path (UTF-8, sem BOM), substituindo o que lá estiver.
        /// </summary>
        public void GeraFicheiroSEPA(DadosFicheiroBanco Dados, string path)
        {
            File.WriteAllBytes(path, GeraBytes(Dados));
        }

        /// <summary>
        /// Devolve o mesmo XML que GeraFicheiroSEPA grava, como texto (sem BOM).
        /// </summary>
        public string GeraFicheiroSEPA_XML(DadosFicheiroBanco Dados)
        {
            // This decodes with the same BOM-less UTF-8 that GeraBytes writes with, so the text
            // matches the file content exactly.
            return new UTF8Encoding(false).GetString(GeraBytes(Dados));
        }

        private byte[] GeraBytes(DadosFicheiroBanco Dados)
        {
            // A null block list gives an empty message with NbOfTxs 0 and CtrlSum 0.00 rather than
            // an exception.
            List<DadosFicheiroBanco.InformacaoPagamento> Blocos = Dados.ListaInformacao ?? new List<DadosFicheiroBanco.InformacaoPagamento>();
            // All movements are gathered before any writing, because the group header, written
            // first, needs their count and sum.
            List<DadosFicheiroBanco.InformacaoPagamento.Movimentos> Todos = Blocos.SelectMany(x => Movs(x)).ToList();

            XmlWriterSettings Settings = new XmlWriterSettings();
            Settings.Encoding = new UTF8Encoding(false);
            Settings.Indent = true;

            using (MemoryStream Ms = new MemoryStream())
            {
                using (XmlWriter W = XmlWriter.Create(Ms, Settings))
                {
                    W.WriteStartDocument();
                    W.WriteStartElement("Document", NS);
                    W.WriteStartElement("CstmrDrctDbtInitn", NS);

                    //cabeçalho do grupo
                    W.WriteStartElement("GrpHdr", NS);
                    Elemento(W, "MsgId", Dados.MsgId);
                    Elemento(W, "CreDtTm", Dados.DataCriacao.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                    Elemento(W, "NbOfTxs", Todos.Count.ToString(CultureInfo.InvariantCulture));
                    // Each amount is rounded before summing, the same way each InstdAmt is
                    // written. For example, 10.005 and 2.004 round to 10.01 and 2.00, so CtrlSum
                    // is 12.01. That matches the written amounts, and it also equals the sum of
                    // the block CtrlSums.
                    Elemento(W, "CtrlSum", Valor(Todos.Sum(x => Arredonda(x.Valor))));
                    W.WriteStartElement("InitgPty", NS);
                    Elemento(W, "Nm", Texto(Dados.NomeIniciador, 70));
                    W.WriteEndElement();
                    W.WriteEndElement();

                    foreach (DadosFicheiroBanco.InformacaoPagamento Info in Blocos)
                    {
                        EscreveBloco(W, Info);
                    }

                    W.WriteEndElement();
                    W.WriteEndElement();
                    W.WriteEndDocument();
                }
                // ToArray runs only after the inner using has disposed the writer, which flushes
                // its remaining output to the stream. Reading the stream earlier would lose the
                // closing tags.
                return Ms.ToArray();
            }
        }

        private void EscreveBloco(XmlWriter W, DadosFicheiroBanco.InformacaoPagamento Info)
        {
            // The same list feeds this block's count, its sum and the transaction loop, so the
            // three always agree.
            List<DadosFicheiroBanco.InformacaoPagamento.Movimentos> Lista = Movs(Info);

            W.WriteStartElement("PmtInf", NS);
            Elemento(W, "PmtInfId", Info.IdInformacao);
            Elemento(W, "PmtMtd", "DD");
            Elemento(W, "NbOfTxs", Lista.Count.ToString(CultureInfo.InvariantCulture));
            Elemento(W, "CtrlSum", Valor(Lista.Sum(x => Arredonda(x.Valor))));

            W.WriteStartElement("PmtTpInf", NS);
            W.WriteStartElement("SvcLvl", NS);
            Elemento(W, "Cd", "SEPA");
            W.WriteEndElement();
            W.WriteStartElement("LclInstrm", NS);
            Elemento(W, "Cd", "CORE");
            W.WriteEndElement();
            // TipoCobranca goes into SeqTp unchanged, and a null value becomes an empty element.
            Elemento(W, "SeqTp", Info.TipoCobranca);
            W.WriteEndElement();

            Elemento(W, "ReqdColltnDt", Info.DataCobranca.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

            W.WriteStartElement("Cdtr", NS);
            Elemento(W, "Nm", Texto(Info.NomeCredor, 70));
            W.WriteStartElement("PstlAdr", NS);
            // The creditor's country comes from the normalised creditor IBAN. An IBAN shorter than
            // two characters, including a null one, gives "PT".
            Elemento(W, "Ctry", Pais(Conta(Info.IBANCredor)));
            W.WriteEndElement();
            W.WriteEndElement();

            ContaIBAN(W, "CdtrAcct", Info.IBANCredor);

            W.WriteStartElement("CdtrAgt", NS);
            Banco(W, Info.BICCredor);
            W.WriteEndElement();

            // The charge bearer is SLEV for every block.
            Elemento(W, "ChrgBr", "SLEV");

            W.WriteStartElement("CdtrSchmeId", NS);
            W.WriteStartElement("Id", NS);
            W.WriteStartElement("PrvtId", NS);
            W.WriteStartElement("Othr", NS);
            Elemento(W, "Id", Info.NumSEPACredor);
            W.WriteStartElement("SchmeNm", NS);
            Elemento(W, "Prtry", "SEPA");
            W.WriteEndElement();
            W.WriteEndElement();
            W.WriteEndElement();
            W.WriteEndElement();
            // The five closing calls unwind SchmeNm, Othr, PrvtId, Id and CdtrSchmeId in that
            // order. Adding an element inside this structure needs a matching close at the right
            // depth.
            W.WriteEndElement();

            foreach (DadosFicheiroBanco.InformacaoPagamento.Movimentos M in Lista)
            {
                W.WriteStartElement("DrctDbtTxInf", NS);

                W.WriteStartElement("PmtId", NS);
                // Referencia serves twice: here as EndToEndId, raw and uncut, and below in Ustrd,
                // trimmed and cut to 140 characters.
                Elemento(W, "EndToEndId", M.Referencia);
                W.WriteEndElement();

                W.WriteStartElement("InstdAmt", NS);
                // The currency is always EUR, whatever the movement holds.
                W.WriteAttributeString("Ccy", "EUR");
                W.WriteString(Valor(Arredonda(M.Valor)));
                W.WriteEndElement();

                W.WriteStartElement("DrctDbtTx", NS);
                W.WriteStartElement("MndtRltdInf", NS);
                Elemento(W, "MndtId", M.Mandato);
                Elemento(W, "DtOfSgntr", M.DataAssinatura.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Elemento(W, "AmdmntInd", "false");
                W.WriteEndElement();
                W.WriteEndElement();

                W.WriteStartElement("DbtrAgt", NS);
                Banco(W, M.BIC);
                W.WriteEndElement();

                W.WriteStartElement("Dbtr", NS);
                Elemento(W, "Nm", Texto(M.NomeDevedor, 70));
                W.WriteEndElement();

                ContaIBAN(W, "DbtrAcct", M.IBAN);

                W.WriteStartElement("RmtInf", NS);
                Elemento(W, "Ustrd", Texto(M.Referencia, 140));
                W.WriteEndElement();

                W.WriteEndElement();
            }

            W.WriteEndElement();
        }

        /// <summary>
        /// Returns a new empty list when ListaMovimentos is null, so callers can count, sum and
        /// iterate without null checks.
        /// </summary>
        private static List<DadosFicheiroBanco.InformacaoPagamento.Movimentos> Movs(DadosFicheiroBanco.InformacaoPagamento Info)
        {
            return Info.ListaMovimentos ?? new List<DadosFicheiroBanco.InformacaoPagamento.Movimentos>();
        }

        /// <summary>
        /// FinInstnId com o BIC; sem BIC vai Othr/Id NOTPROVIDED (um BIC vazio não é válido).
        /// </summary>
        private static void Banco(XmlWriter W, string BIC)
        {
            W.WriteStartElement("FinInstnId", NS);
            // A BIC that is empty or only whitespace counts as missing and gets the NOTPROVIDED
            // identifier.
            if (string.IsNullOrWhiteSpace(BIC))
            {
                W.WriteStartElement("Othr", NS);
                Elemento(W, "Id", "NOTPROVIDED");
                W.WriteEndElement();
            }
            else
            {
                Elemento(W, "BIC", Conta(BIC));
            }
            W.WriteEndElement();
        }

        /// <summary>
        /// Conta (CdtrAcct ou DbtrAcct) identificada pelo IBAN.
        /// </summary>
        private static void ContaIBAN(XmlWriter W, string Nome, string IBAN)
        {
            W.WriteStartElement(Nome, NS);
            W.WriteStartElement("Id", NS);
            Elemento(W, "IBAN", Conta(IBAN));
            W.WriteEndElement();
            W.WriteEndElement();
        }

        private static void Elemento(XmlWriter W, string Nome, string Valor)
        {
            // A null value still produces the element, with empty content, so the element order
            // stays fixed.
            W.WriteElementString(Nome, NS, Valor ?? "");
        }

        // Os valores são arredondados a 2 casas antes de somar, para que CtrlSum seja a soma exata
        // dos montantes escritos.
        private static decimal Arredonda(double Valor)
        {
            // The double is converted to decimal first, so the rounding happens in decimal.
            // AwayFromZero turns 2.345 into 2.35, where the default banker's rounding would give
            // 2.34.
            return Math.Round((decimal)Valor, 2, MidpointRounding.AwayFromZero);
        }

        private static string Valor(decimal Valor)
        {
            // The invariant culture always gives a dot and no thousands separator. For example,
            // 1234.5 becomes "1234.50".
            return Valor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Texto(string Valor, int Max)
        {
            string T = (Valor ?? "").Trim();
            // Trims before cutting, so leading spaces do not use up the limit. The cut counts
            // UTF-16 characters.
            return T.Length > Max ? T.Substring(0, Max) : T;
        }

        // IBAN e BIC vão sem espaços e em maiúsculas (ex: "pt50 0002 ..." dá "PT500002...").
        private static string Conta(string Valor)
        {
            // Only plain spaces are removed; tabs and hyphens stay in the value.
            return (Valor ?? "").Replace(" ", "").ToUpperInvariant();
        }

        // País do credor tirado do seu IBAN (ex: PT50... dá PT).
        private static string Pais(string IBAN)
        {
            // The value arrives through Conta, so it is never null. Only its length is checked,
            // not whether the first two characters are letters.
            return IBAN.Length >= 2 ? IBAN.Substring(0, 2) : "PT";
        }
    }
}
