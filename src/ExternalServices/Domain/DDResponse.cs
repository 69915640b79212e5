/*
 * Models a direct-debit payment status report as nested classes whose property names follow the
 * ISO 20022 customer payment status report elements, so a deserializer that matches by name can
 * fill them. RootObject is the entry point. It holds CstmrPmtStsRpt, which carries a group header,
 * the status of the original group, and the status of the original payment batch with its list of
 * per-transaction statuses. Every class is a bare holder with a public parameterless constructor
 * and no logic, so every reference starts null.
 */
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// The outer class only groups the report types and holds no data of its own.
    /// </summary>
    public  class DDResponse
    {
    
        public DDResponse() { }

        public class GrpHdr
        {
            public string MsgId { get; set; }
            public string CreDtTm { get; set; }
            public GrpHdr() { }
        }
       
        /// <summary>
        /// Rsn and Rsn2 have the same shape, a single Prtry string, while Rsn3 holds a Cd string
        /// instead.
        /// </summary>
        public class Rsn
        {
            public string Prtry { get; set; }
            public Rsn() { }
        }

        public class StsRsnInf
        {
            public Rsn Rsn { get; set; }
            public StsRsnInf() { }
        }

        /// <summary>
        /// Counts and control sums are strings, so callers must parse OrgnlNbOfTxs and OrgnlCtrlSum
        /// before doing any arithmetic.
        /// </summary>
        public class OrgnlGrpInfAndSts
        {
            public string OrgnlMsgId { get; set; }
            public string OrgnlMsgNmId { get; set; }
            public string OrgnlNbOfTxs { get; set; }
            public string OrgnlCtrlSum { get; set; }
            public StsRsnInf StsRsnInf { get; set; }
            public OrgnlGrpInfAndSts() { }       
        }
       
        public class Rsn2
        {
            public string Prtry { get; set; }
            public Rsn2() { }
        }

        public class StsRsnInf2
        {
            public Rsn2 Rsn { get; set; }
            public StsRsnInf2() { }
        }

        public class Rsn3
        {
            public string Cd { get; set; }
            public Rsn3() { }
        }

        public class StsRsnInf3
        {
            public Rsn3 Rsn { get; set; }
            public StsRsnInf3() { }
        }

        public class Amt
        {
            /// <summary>
            /// InstdAmt is typed as object, so it keeps whatever the deserializer produces for the
            /// amount, such as a number, a string or a nested object. Callers must check its
            /// runtime type before using it.
            /// </summary>
            public object InstdAmt { get; set; }
            public Amt() { }
        }

        public class Othr
        {
            public string Id { get; set; }
            public Othr() { }
        }

        public class PrvtId
        {
            public Othr Othr { get; set; }
            public PrvtId() { }
        }

        /// <summary>
        /// Id leads through PrvtId and Othr to a single Id string, while Id2 and Id3 each hold an
        /// IBAN directly. Reading the scheme identifier therefore takes
        /// CdtrSchmeId.Id.PrvtId.Othr.Id, with a null check at every step.
        /// </summary>
        public class Id
        {
            public PrvtId PrvtId { get; set; }
            public Id() { }
        }

        public class CdtrSchmeId
        {
            public Id Id { get; set; }
            public CdtrSchmeId() { }
        }

        public class PmtTpInf
        {
            public string SeqTp { get; set; }
            public PmtTpInf() { }
        }

        public class MndtRltdInf
        {
            public string MndtId { get; set; }
            public string DtOfSgntr { get; set; }
            public MndtRltdInf() { }
        }

        public class RmtInf
        {
            public string Ustrd { get; set; }
            public RmtInf() { }
        }

        public class Dbtr
        {
            public string Nm { get; set; }
            public Dbtr() { }
        }

        public class Id2
        {
            public string IBAN { get; set; }
            public Id2() { }
        }

        public class DbtrAcct
        {
            public Id2 Id { get; set; }
            public DbtrAcct() { }
        }
        
        public class FinInstnId
        {
            public string BIC { get; set; }
            public FinInstnId() { }
        }

        public class DbtrAgt
        {
            public FinInstnId FinInstnId { get; set; }
            public DbtrAgt() { }
        }

        public class FinInstnId2
        {
            public string BIC { get; set; }
            public FinInstnId2() { }
        }

        public class CdtrAgt
        {
            public FinInstnId2 FinInstnId { get; set; }
            public CdtrAgt() { }
        }

        public class Cdtr
        {
            public string Nm { get; set; }
            public Cdtr() { }
        }

        public class Id3
        {
            public string IBAN { get; set; }
            public Id3() { }
        }

        public class CdtrAcct
        {
            public Id3 Id { get; set; }
            public CdtrAcct() { }
        }

        /// <summary>
        /// Echoes the original collection: amount, requested collection date, mandate, remittance
        /// text, and the debtor and creditor with their accounts and agents. Dates such as
        /// ReqdColltnDt and DtOfSgntr are strings too.
        /// </summary>
        public class OrgnlTxRef
        {
            public Amt Amt { get; set; }
            public string ReqdColltnDt { get; set; }
            public CdtrSchmeId CdtrSchmeId { get; set; }
            public PmtTpInf PmtTpInf { get; set; }
            public string PmtMtd { get; set; }
            public MndtRltdInf MndtRltdInf { get; set; }
            public RmtInf RmtInf { get; set; }
            public Dbtr Dbtr { get; set; }
            public DbtrAcct DbtrAcct { get; set; }
            public DbtrAgt DbtrAgt { get; set; }
            public CdtrAgt CdtrAgt { get; set; }
            public Cdtr Cdtr { get; set; }
            public CdtrAcct CdtrAcct { get; set; }
            public OrgnlTxRef() { }
        }

        /// <summary>
        /// One status entry per transaction, matched to its item by OrgnlEndToEndId. StsId and the
        /// Cd code in StsRsnInf give its outcome.
        /// </summary>
        public class TxInfAndSt
        {
            public string StsId { get; set; }
            public string OrgnlEndToEndId { get; set; }
            public StsRsnInf3 StsRsnInf { get; set; }
            public string AcctSvcrRef { get; set; }
            public OrgnlTxRef OrgnlTxRef { get; set; }
            public TxInfAndSt() { }
        }
       
        /// <summary>
        /// TxInfAndSts starts null and stays null unless the deserializer fills it, so check it
        /// before iterating.
        /// </summary>
        public class OrgnlPmtInfAndSts
        {
            public string OrgnlPmtInfId { get; set; }
            public string OrgnlNbOfTxs { get; set; }
            public string OrgnlCtrlSum { get; set; }
            public StsRsnInf2 StsRsnInf { get; set; }
            public List<TxInfAndSt> TxInfAndSts { get; set; }
            public OrgnlPmtInfAndSts() { }
        }

        public class CstmrPmtStsRpt
        {
            public GrpHdr GrpHdr { get; set; }
            public OrgnlGrpInfAndSts OrgnlGrpInfAndSts { get; set; }
            public OrgnlPmtInfAndSts OrgnlPmtInfAndSts { get; set; }
            public CstmrPmtStsRpt() { }
        }

        public class RootObject
        {
            public CstmrPmtStsRpt CstmrPmtStsRpt { get; set; }
            public RootObject() { }
        }
    }
}
