/*
 * Checks the Utils rules for IBAN and SWIFT/BIC validation, SQL IN-list building, and the two-way
 * mapping between TipoDocumento values and their description codes.
 */
using System.Collections.Generic;
using Faturacao.ExternalServices;
using Faturacao.Helpers;
using Xunit;

namespace Faturacao.Tests
{
    /// <summary>
    /// The rules of Utils that the SEPA checks, the permissions SQL and the document-type
    /// mapping rest on.
    /// </summary>
    public class UtilsTests
    {
        [Fact]
        public void IBANeBIC_ValidamOControloEOFormato()
        {
            Assert.True(Utils.IsValidateIBAN("PT50000201231234567890154"));
            // Spaces between groups are accepted, so the value must be read with them ignored.
            Assert.True(Utils.IsValidateIBAN("DE89 3704 0044 0532 0130 00"));
            // This differs from the valid IBAN above only in its last digit, so rejecting it shows
            // the check digits are verified.
            Assert.False(Utils.IsValidateIBAN("PT50000201231234567890155"));
            Assert.False(Utils.IsValidateIBAN("PT5000020123"));
            Assert.False(Utils.IsValidateIBAN(""));

            Assert.True(Utils.IsValidSwift("CGDIPTPL"));
            Assert.True(Utils.IsValidSwift("CGDIPTPLXXX"));
            // Seven characters is rejected, while both eight and eleven are accepted above.
            Assert.False(Utils.IsValidSwift("CGDIPTP"));
            // A digit among the first letters makes it invalid.
            Assert.False(Utils.IsValidSwift("CGD1PTPL"));
        }

        [Fact]
        public void BuildIN_ListaVaziaDaSQLValida()
        {
            Assert.Equal("(1,2)", Utils.BuildIN(new List<int> { 1, 2 }, ""));
            // Strings are quoted and an embedded single quote is doubled.
            Assert.Equal("('3','o''neil')", Utils.BuildIN(new[] { "3", "o'neil" }, ""));
            // An empty list still yields a non-empty IN list, so the SQL stays valid.
            Assert.Equal("('')", Utils.BuildIN(new List<int>(), ""));
            Assert.Equal("('')", Utils.BuildIN<string>(null, ""));
        }

        [Fact]
        public void Descricao_DoEnumNosDoisSentidos()
        {
            Assert.Equal("AUL", Utils.GetEnumDescription(TipoDocumento.AutoLiquidacao));
            Assert.Equal(TipoDocumento.MovCreditoContaCorrenteRGC, Utils.GetEnumValueFromDescription<TipoDocumento>("RGC"));
            // An unknown code raises ArgumentException instead of returning a default value.
            Assert.Throws<System.ArgumentException>(() => Utils.GetEnumValueFromDescription<TipoDocumento>("XYZ"));
        }
    }
}
