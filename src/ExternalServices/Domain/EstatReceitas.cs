/*
 * Holds one row of amounts per reference, with original, received and pending values, the
 * contributor number and the entity code. The parameterless constructor starts strings empty and
 * amounts at zero.
 */
namespace Faturacao.ExternalServices.Domain
{
    public class EstatReceitas
    {
        public string Referencia { get; set; }
        public string Descricao { get; set; }                
        public double ValorOrig { get; set; }       
        public double ValorRecebido { get; set; }
        public double ValorPendente { get; set; }
        public string NumContribuinte { get; set; }
        public string Entidade { get; set; }        

        public EstatReceitas()
        {
            Referencia = ""; Descricao = ""; ValorOrig = 0; ValorRecebido = 0; ValorPendente = 0; NumContribuinte = ""; Entidade = "";
        }

        /// <summary>
        /// Argument order differs from property order: CodEntidade and NIF come before the amounts
        /// and are stored in Entidade and NumContribuinte. ValorPendente is kept as passed and is
        /// not computed from the other two values.
        /// </summary>
        public EstatReceitas(string Referencia, string Descricao, string CodEntidade, string NIF, double ValorOrig, double ValorRecebido, double ValorPendente)
        {            
            this.Referencia = Referencia;
            this.Descricao = Descricao;
            this.ValorOrig = ValorOrig;
            this.ValorRecebido = ValorRecebido;
            this.ValorPendente = ValorPendente;
            NumContribuinte = NIF;
            Entidade = CodEntidade;
        }
    }
}
