/*
 * Enumerates the create and cancel operations for documents, each with a fixed number and a
 * Portuguese label that can be read through DescriptionAttribute.
 */
namespace Faturacao.ExternalServices.Domain
{
    using System.ComponentModel;

    public enum TipoFuncionalidade
    {
        /// <summary>
        /// Numbering starts at 1, so the default value 0 matches no member.
        /// </summary>
        [Description("Criar notas de crédito")]
        CriarNC = 1,

        [Description("Criar faturas")]
        CriarFA = 2,

        [Description("Criar recibos")]
        CriarRE = 3,

        [Description("Anular notas de crédito")]
        AnularNC = 4,

        [Description("Anular FAC")]
        AnularFAC = 5,

        [Description("Anular faturas")]
        AnularFA = 6,

        [Description("Anular recibos")]
        AnularRE = 7
    }
}
