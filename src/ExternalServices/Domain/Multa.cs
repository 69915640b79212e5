namespace Faturacao.ExternalServices.Domain
{
    /// <summary>
    /// Late-payment fine tier: from day DiaDe to day DiaAte of delay (DiaAte 0 = no upper limit),
    /// Taxa in percent (5 means 5 %).
    /// </summary>
    public class Multa
    {
        public int Id { get; set; }

        public int DiaDe { get; set; }

        public int DiaAte { get; set; }

        public decimal Taxa { get; set; }
    }
}
