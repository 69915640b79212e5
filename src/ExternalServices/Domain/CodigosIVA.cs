/*
 * Holds a code, description, numeric rate, rate type, and exemption reason text and code. The
 * parameterless constructor sets every string to empty and the rate to zero.
 */
using System;

namespace Faturacao.ExternalServices.Domain
{
    public class CodigosIVA
    {      
        public String CodIva { get; set; }
        public String Descricao { get; set; }
        public Double Taxa { get; set; }
        public String MotivoIsencao { get; set; }
        public String TipoTaxa { get; set; }
        public String CodigoMotivoIsencao { get; set; }

        public CodigosIVA()
        {
            CodIva = ""; Descricao = ""; Taxa = 0; MotivoIsencao = ""; TipoTaxa = "";  CodigoMotivoIsencao = "";
        }

        /// <summary>
        /// Assigns each argument one to one without checks, so a null passed here stays null,
        /// unlike the empty defaults above.
        /// </summary>
        public CodigosIVA(string CodIVA, string Descricao, double Taxa, string MotivoIsencao, string TipoTaxa, string CodigoMotivoIsencao)
        {

            this.CodIva = CodIVA;
            this.Descricao = Descricao;
            this.Taxa = Taxa;
            this.MotivoIsencao = MotivoIsencao;
            this.TipoTaxa = TipoTaxa;
            this.CodigoMotivoIsencao = CodigoMotivoIsencao;
        }
           
    }
}
