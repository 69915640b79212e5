/*
 * Carries one document's identifiers, debt and fine amounts, days of delay and pending lines, with
 * no logic of its own; every value is set from outside.
 */
using System;
using System.Collections.Generic;
namespace Faturacao.ExternalServices.Domain
{
    public class DocumentoComMulta
    {
        public string Nif
        {
            get; set;
        }

        public int NumProcesso
        {
            get; set;
        }

        public int IdAluno
        {
            get; set;
        }

        public string Nome
        {
            get; set;
        }

        public string IdDoc
        {
            get; set;
        }

        public string Doc
        {
            get; set;
        }

        public double ValorTotalDivida
        {
            get; set;
        }

        public double ValorEmDivida
        {
            get; set;
        }

        public DateTime DataDoc
        {
            get; set;
        }

        public int DiasAtraso
        {
            get; set;
        }

        public double ValorMulta
        {
            get; set;
        }
        public string DescricaoParaRecibo
        {
            get; set;
        }

        public string AnoCurricular
        {
            get; set;
        }

        public string Turma
        {
            get; set;
        }

        /// <summary>
        /// PerMulta is decimal while the other amounts are double, so mixing it with ValorMulta in
        /// arithmetic needs an explicit cast.
        /// </summary>
        public decimal PerMulta
        {
            get; set;
        }

        public List<LinhaPendentes> LinhasPendentes
        {
            get; set;
        }

        public bool selec
        {
            get; set;
        }

        /// <summary>
        /// Sets nothing, so strings and LinhasPendentes start as null and DataDoc as
        /// DateTime.MinValue; fill LinhasPendentes before iterating it.
        /// </summary>
        public DocumentoComMulta()
        {
        }


    }
}
