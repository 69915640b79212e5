using System;
using Faturacao;
using Faturacao.API.V1;
using Faturacao.ExternalServices.Domain;
using Faturacao.Services;

namespace Exemplo
{
    /// <summary>
    /// Saves the access record for a running invoicing service, then a product family and a
    /// sub-family through FamiliasService, and prints them read back from the store.
    /// Arguments: the service's address, NIF and secret. BD_Faturacao names the store.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";
            string nif = args.Length > 1 ? args[1] : "500000000";
            string secret = args.Length > 2 ? args[2] : "segredo";

            new AcessoAoServico("ident").Save(new AcessoServico(1, nif, secret, url, false, false));

            FamiliasService familias = new FamiliasService("ident");
            string msg = familias.GravaFamilia(new Familias { Familia = "PROP", Descricao = "Propinas" });
            if (msg == "")
            {
                msg = familias.GravaSubFamilia(new SubFamilias { Familia = "PROP", SubFamilia = "MENS", Descricao = "Mensalidades" });
            }
            if (msg != "")
            {
                Console.WriteLine("O serviço recusou: " + msg);
                return 1;
            }

            foreach (Familias f in familias.GetFamilias())
            {
                Console.WriteLine("Família " + f.Familia + " - " + f.Descricao);
                foreach (SubFamilias s in familias.GetSubFamilias(f.Familia))
                {
                    Console.WriteLine("  Subfamília " + s.SubFamilia + " - " + s.Descricao);
                }
            }
            return 0;
        }
    }
}
