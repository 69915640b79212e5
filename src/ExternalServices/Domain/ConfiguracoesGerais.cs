/*
 * A settings record with an Id and one flag, which start at 0 and false.
 */
namespace Faturacao.ExternalServices.Domain
{
    public class ConfiguracoesGerais
    {
        public int Id { get; set; }
        public bool PermitirAnularFASoNoMes { get; set; }

        public ConfiguracoesGerais()
        {
            this.Id = 0;
            this.PermitirAnularFASoNoMes = false;
        }
    }
}
