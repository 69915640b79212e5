/*
 * Records whether one employee, identified by FK_Func, may use one functionality, with Permite as
 * the yes/no flag.
 */
namespace Faturacao.ExternalServices.Domain
{
    public class PermissaoFuncionario
    {

        public int Id
        {
            get;
            set;
        }

        public int FK_Func
        {
            get;
            set;
        }

        public TipoFuncionalidade Funcionalidade
        {
            get;
            set;
        }

        public bool Permite
        {
            get;
            set;
        }

        /// <summary>
        /// Without arguments, the record denies by default: Permite is false, the ids are 0 and
        /// Funcionalidade is set to AnularFA.
        /// </summary>
        public PermissaoFuncionario()
        {
            Id = 0;
            FK_Func = 0;
            Permite = false;
            Funcionalidade = TipoFuncionalidade.AnularFA;
        }

        /// <summary>
        /// Sets all four values exactly as given, with no validation.
        /// </summary>
        public PermissaoFuncionario(int id, int fkFunc, TipoFuncionalidade tipo, bool permite)
        {
            Id = id;
            FK_Func = fkFunc;
            Permite = permite;
            Funcionalidade = tipo;
        }

    }

 

   
}
