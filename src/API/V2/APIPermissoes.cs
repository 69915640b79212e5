using System.Collections.Generic;
using System.Linq;
using Faturacao.DAL;
using Faturacao.ExternalServices.Domain;
using SisoDb;

namespace Faturacao.API.V2
{
    /// <summary>
    /// SisoDb-backed storage of the employees' permissions, one document per employee and
    /// functionality.
    /// </summary>
    public class APIPermissoes : API
    {
        private string CnnStr;

        public APIPermissoes(string identCnn)
            : base(identCnn)
        {
            CnnStr = identCnn;
        }

        /// <summary>
        /// Every saved permission; an empty list, never null, when none is saved.
        /// </summary>
        public List<PermissaoFuncionario> Get()
        {
            using (ISession session = DB.GetSession())
            {
                return session.Query<PermissaoFuncionario>().ToList();
            }
        }

        public List<PermissaoFuncionario> Get(int fkFuncionario)
        {
            using (ISession session = DB.GetSession())
            {
                return session.Query<PermissaoFuncionario>().Where(x => x.FK_Func == fkFuncionario).ToList();
            }
        }

        /// <summary>
        /// Upsert of each permission: update when its Id exists, insert otherwise. The same list is
        /// returned, new items carrying their Ids.
        /// </summary>
        public List<PermissaoFuncionario> SaveAll(List<PermissaoFuncionario> permissoes)
        {
            if (permissoes == null)
            {
                return permissoes;
            }

            using (ISession session = DB.GetSession())
            {
                foreach (PermissaoFuncionario permissao in permissoes)
                {
                    if (session.Exists<PermissaoFuncionario>(permissao.Id))
                    {
                        session.Update(permissao);
                    }
                    else
                    {
                        session.Insert(permissao);
                    }
                }
                return permissoes;
            }
        }

        public void DeleteAll()
        {
            using (ISession session = DB.GetSession())
            {
                session.Clear<PermissaoFuncionario>();
            }
        }

        /// <summary>
        /// True when at least one permission is saved.
        /// </summary>
        public bool HaConfiguracoesGuardadas()
        {
            using (ISession session = DB.GetSession())
            {
                return session.Query<PermissaoFuncionario>().FirstOrDefault() != null;
            }
        }
    }
}
