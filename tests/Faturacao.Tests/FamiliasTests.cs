using System.Linq;
using Faturacao.API.V2;
using Faturacao.ExternalServices.Domain;
using Xunit;

namespace Faturacao.Tests
{
    public class FamiliasTests
    {
        public FamiliasTests()
        {
            Ambiente.Limpa();
        }

        [Fact]
        public void APIFamilias_GuardaLeFiltraEApaga()
        {
            APIFamilias api = new APIFamilias("ident");
            Familias propinas = api.SaveFamilia(new Familias { Familia = "PROP", Descricao = "Propinas" });
            api.SaveFamilia(new Familias { Familia = "REF", Descricao = "Refeições" });
            api.SaveSubFamilia(new SubFamilias { Familia = "PROP", SubFamilia = "MENS", Descricao = "Mensalidades" });
            api.SaveSubFamilia(new SubFamilias { Familia = "REF", SubFamilia = "ALM", Descricao = "Almoços" });

            propinas.Descricao = "Propinas escolares";
            api.SaveFamilia(propinas);

            Assert.Equal(new[] { "Propinas escolares", "Refeições" }, api.GetFamilias().OrderBy(x => x.Familia).Select(x => x.Descricao));
            Assert.Equal("MENS", Assert.Single(api.GetSubFamilias("PROP")).SubFamilia);
            Assert.Empty(api.GetSubFamilias("OUTRA"));

            api.ApagaFamilia(propinas);
            Assert.Equal("REF", Assert.Single(api.GetFamilias()).Familia);
            Assert.Equal(2, api.GetSubFamilias().Count);
        }
    }
}
