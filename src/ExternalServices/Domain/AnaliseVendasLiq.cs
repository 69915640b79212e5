/*
 * Holds one row of a sales-and-settlement analysis: a document line with its product, value,
 * student, year and class, plus the document totals, the settled and pending amounts, and the
 * receipt dates. It carries data only. The parameterless constructor fills every reference with a
 * non-null empty value, and the full constructor takes every field at once.
 */
using System;
using System.Collections.Generic;

namespace Faturacao.ExternalServices.Domain
{
    public class AnaliseVendasLiq
    {
        public string Referencia { get; set; }
        public DateTime Data { get; set; }
        public int Dias { get; set; }
        public string Produto { get; set; }
        public decimal Valor { get; set; }
        public string Documento { get; set; }
        public string Aluno { get; set; }
        public string Ano { get; set; }
        public string Turma { get; set; }
        public decimal TotalDoc { get; set; }
        public decimal Liquidado { get; set; }
        public decimal PorLiquidar { get; set; }
        public DateTime DataLiq { get; set; }
        public string NIF { get; set; }
        public int IdAluno { get; set; }
        public string Serie { get; set; }
        public string TipoDoc { get; set; }
        public bool NC { get; set; }
        public bool Anulado { get; set; }
        public string IdDoc { get; set; }
        public int NumeroDoc { get; set; }

        public string NumeroProcesso { get; set; }
        
        public List<DateTime> LstDataRec { get; set; }

        /// <summary>
        /// Strings start as empty, not null, and both dates start as 1 January 1900 rather than the
        /// DateTime default. LstDataRec starts as an empty list. Dias, Valor, the amounts, IdAluno
        /// and NumeroDoc stay 0, and NC and Anulado stay false.
        /// </summary>
        public AnaliseVendasLiq()
        {
            Referencia = "";
            Data = new DateTime(1900, 1, 1);
            Produto = "";
            Documento = "";
            Aluno = "";
            Ano = "";
            Turma = "";
            DataLiq = new DateTime(1900, 1, 1);
            NIF = "";
            Serie = "";
            TipoDoc = "";
            NumeroProcesso = "";
            IdDoc = "";
            LstDataRec = new List<DateTime>();
        }

        /// <summary>
        /// Assigns every property from its argument with no checks, so a null string or a null
        /// LstDataRec passes straight through. The list is kept by reference, so later changes made
        /// by the caller show up here.
        /// </summary>
        public AnaliseVendasLiq(string Referencia, DateTime Data, int Dias, string Produto, decimal Valor, string Documento, string Aluno, string Ano, string Turma,
            decimal TotalDoc, decimal Liquidado, decimal PorLiquidar, DateTime DataLiq, string NIF, int IdAluno, string Serie, string TipoDoc, bool NC, bool Anulado,
            string IdDoc, int NumeroDoc, string NumProcesso, List<DateTime> LstDataRec)
        {
            this.Referencia = Referencia;
            this.Data = Data;
            this.Dias = Dias;
            this.Produto = Produto;
            this.Valor = Valor;
            this.Documento = Documento;
            this.Aluno = Aluno;
            this.Ano = Ano;
            this.Turma = Turma;
            this.TotalDoc = TotalDoc;
            this.Liquidado = Liquidado;
            this.PorLiquidar = PorLiquidar;
            this.DataLiq = DataLiq;
            this.IdAluno = IdAluno;
            this.NIF = NIF;
            this.Serie = Serie;
            this.TipoDoc = TipoDoc;
            this.NC = NC;
            this.Anulado = Anulado;
            this.IdDoc = IdDoc;
            this.NumeroDoc = NumeroDoc;
            // The NumProcesso argument fills NumeroProcesso.
            NumeroProcesso = NumProcesso;
            this.LstDataRec = LstDataRec;
        }
    }
}
