/*
 * Holds one line record: entity, document type, number, series and date, the original, received,
 * pending and discount amounts, and the originating document's type, number and series. Keys link
 * the line to a header (idCabLiq) and a history entry. Amounts are float, so they keep only about
 * seven significant digits, and sums of many lines can drift in the last cents.
 */
using System;

namespace Faturacao
{

	public class LinhasLiq
	{
		public string Entidade { get; set; }
		public string TipoDoc {get; set;}
        public int NumDoc { get; set; }
        public DateTime DataDoc { get; set; }
        public float ValorOrig { get; set; }
        public float ValorRec { get; set; }
        public float ValorPend { get; set; }
        public float ValorDesconto { get; set; }
        public string TipoDocOrig { get; set; }
        public int NumDocOrig { get; set; }
        public string Serie { get; set; }
        public string id { get; set; }
        public string idCabLiq { get; set; }
        public string SerieOrig { get; set; }
        public float valorDoRecibo { get; set; }
        public string IdHistorico { get; set; }


        /// <summary>
        /// Defaults are empty strings and zero numbers. DataDoc starts at 1 January 1900 rather
        /// than at DateTime's own default of year 1.
        /// </summary>
        public LinhasLiq()
        {
            Entidade = "";
            TipoDoc = "";
            NumDoc = 0;
            DataDoc = new DateTime(1900, 1, 1);
            ValorOrig = 0;
            ValorRec = 0;
            ValorPend = 0;
            ValorDesconto = 0;
            TipoDocOrig = "";
            NumDocOrig = 0;
            Serie = "";
            id = "";
            idCabLiq = "";
            SerieOrig = "";
            valorDoRecibo = 0;
            IdHistorico = "";
        }

        /// <summary>
        /// The sixteen arguments follow the property declaration order. Neighbouring ones share
        /// types (four float amounts, several string keys), so swapped arguments still compile.
        /// Nothing is checked or derived: ValorPend is stored as given, not computed from ValorOrig
        /// and ValorRec.
        /// </summary>
        public LinhasLiq(string _Entidade, string _TipoDoc, int _NumDoc, DateTime _DataDoc, float _ValorOrig, float _ValorRec, float _ValorPend, float _ValorDesconto, string _TipoDocOrig, int _NumDocOrig, string _Serie, string _id, string _idCabLiq, string _SerieOrig, float _valorDoRecibo, string _IdHistorico)
        {            
            Entidade = _Entidade;
            TipoDoc = _TipoDoc;            
            NumDoc = _NumDoc;           
            DataDoc = _DataDoc;            
            ValorOrig = _ValorOrig;
            ValorRec = _ValorRec;
            ValorPend = _ValorPend;
            ValorDesconto = _ValorDesconto;            
            TipoDocOrig = _TipoDocOrig;            
            NumDocOrig = _NumDocOrig;           
            Serie = _Serie;            
            id = _id;            
            idCabLiq = _idCabLiq;            
            SerieOrig = _SerieOrig;            
            valorDoRecibo = _valorDoRecibo;            
            IdHistorico = _IdHistorico;
        }                
        
	}
	

}
