using System;

namespace Faturacao
{
    /// <summary>
    /// Classe que representa um recibo
    /// </summary>
    /// <remarks>
    ///  Armazena os dados do recibo, onte é que a sua base de dados
    /// </remarks>
    public class Recibos
    {
        /// <summary>
        /// Propriedade que designa o Recibo referente ao valor do documento
        /// </summary>
        public string Recibo
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que designa o id do documento a que o recibo se encontra associado
        /// </summary>
        public string Id
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que designa o valor pago pelo recibo
        /// </summary>
        public double ValorPago
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que designa a data do recibo
        /// </summary>
        public DateTime Data
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que designa a serie do documento a que o recibo se encontra associado
        /// </summary>
        public string Serie
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que designa o numero do documento a que o recibo se encontra associado do documento original
        /// </summary>
        public int Numero
        {
            get; set;
        }

        /// <summary>
        /// Propriedade que designa o Tipo de documento a que o recibo se encontra associado
        /// </summary>
        public string TipoDoc
        {
            get; set;
        }

        /// <summary>
        /// Construtor por defeito que inicia todas as inscrições a string ""
        /// </summary>
        public Recibos()
            : base()
        {
            this.Id = "";
            // 1900-01-01 stands in for "no date" so that the value is never DateTime.MinValue,
            // which the other constructor also replaces with the same date.
            this.Data = new DateTime(1900, 1, 1);
            this.Recibo = "";
            this.Serie = "";
            this.TipoDoc = "";
        }

        /// <summary>
        /// Construtor por parâmetros ID, nome do recibo, valor pago, data do recibo, tipo de documento, serie e numero
        /// </summary>
        /// <returns>Objecto do tipo Recibo</returns>
        /// <example>Faturacao.Recibos(Id = testeID, Recibo = testeRecibo, ValorPago = 0.5f, Data = 11-05-2009, ...)</example>
        public Recibos(string Id, string Recibo, double ValorPago, DateTime Data, string TipoDoc, string Serie, int Numero = 0)
        {
            // A default DateTime passed in is replaced by 1900-01-01, so both constructors agree
            // on the marker for an unset date.
            if (Data == DateTime.MinValue)
                Data = new DateTime(1900, 1, 1);

            this.Id = Id;
            this.Recibo = Recibo;
            this.ValorPago = ValorPago;
            this.Data = Data;
            this.Serie = Serie;
            this.TipoDoc = TipoDoc;
            this.Numero = Numero;
        }

        /// <summary>
        /// Metódo que devolve um objecto da classe Recibos com os mesmos campos do objeto foi instanciado através dele
        /// </summary>
        /// <returns>Objecto do tipo Recibo</returns>
        public Recibos Clone()
        {
            // ValorPago is left at zero by the default constructor, while Numero stays zero until
            // set; Clone copies every field, so the copy's date is never DateTime.MinValue.
            return new Recibos(this.Id, this.Recibo, this.ValorPago, this.Data, this.TipoDoc, this.Serie, this.Numero);
        }
    }   
}
