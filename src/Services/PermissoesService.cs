/*
 * Builds and saves per-employee permission lists. Employees are read from a separate users
 * database (CnnUtilizadores), users linked to D_Professor rows are read from CnnIdent to be
 * excluded, and stored PermissaoFuncionario rows come from APIPermissoes. Reads fetch the
 * employees and their stored rows, then PermissoesFuncionario merges those rows with every
 * TipoFuncionalidade value, so each employee gets one entry per value, denied by default. Writes
 * pass each employee's list to APIPermissoes.SaveAll and keep the list it returns. The constructor
 * loads access settings with the same fallbacks as the other services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.API.V2;
using Faturacao.ExternalServices.Domain;
using MilaLia.Core;
using MilaLia.Core.Extensions.Data;
using System.Data;
using Faturacao.Helpers;

namespace Faturacao.Services
{
    public class PermissoesService
    {
        private APIPermissoes APIPermissoes;
        private AcessoAoServico ApiAcesso;
        private AcessoServico DadosAcesso;
        private string CnnUtilizadores;
        private string CnnIdent;

        /// <summary>
        /// cnnUtilizadores may be blank. The employee lookups then return empty results without
        /// querying.
        /// </summary>
        public PermissoesService(string cnnIdent, string cnnUtilizadores)
        {
            CnnUtilizadores = cnnUtilizadores;
            CnnIdent = cnnIdent;
            APIPermissoes = new APIPermissoes(CnnIdent);
            ApiAcesso = new AcessoAoServico(CnnIdent);
            // A missing settings record becomes a blank AcessoServico, and a null WsUrl becomes
            // empty, so neither is null afterwards.
            DadosAcesso = ApiAcesso.Get(1);
            if (DadosAcesso == null)
            {
                DadosAcesso = new AcessoServico(0, "", "", "", false, false);
            }
            if (DadosAcesso.WsUrl == null)
            {
                DadosAcesso.WsUrl = "";
            }
        }

        /// <summary>
        /// Stored permissions are loaded once and filtered in memory per employee rather than
        /// fetched per employee. An employee with no stored rows still gets a full list of denied
        /// entries.
        /// </summary>
        public List<FuncionarioPermissoes> GetAllPessoalConfiguracoes()
        {
            List<PermissaoFuncionario> permissoesGuardadas = APIPermissoes.Get();
            List<Funcionario> funcionarios = GetFuncionarios();
            List<FuncionarioPermissoes> perms = new List<FuncionarioPermissoes>();

            foreach (Funcionario func in funcionarios)
            {
                FuncionarioPermissoes permFunc = new FuncionarioPermissoes
                {
                    FK_Funcionario = func.PK_Funcionario,
                    Nome = func.Nome
                };

                // Only this employee's rows reach PermissoesFuncionario, which still matches on
                // FK_Func itself.
                List<PermissaoFuncionario> permissoesFunc = permissoesGuardadas.FindAll(x => x.FK_Func == func.PK_Funcionario);
                permFunc.Permissoes = PermissoesFuncionario(func, permissoesFunc);

                perms.Add(permFunc);
            }

            // The SQL already orders by nu.Nome, and this re-sorts the built objects by Nome with
            // the default string comparer.
            return perms.OrderBy(x => x.Nome).ToList();
        }

        public FuncionarioPermissoes GetFuncionarioConfiguracoes(int fkFuncionario)
        {
            List<PermissaoFuncionario> permissoesGuardadas = APIPermissoes.Get(fkFuncionario);
            // With a blank users connection, or an id that fails the query's filters,
            // GetFuncionario returns a blank Funcionario. The result then carries that object's
            // default Nome and key rather than fkFuncionario.
            Funcionario func = GetFuncionario(fkFuncionario);
            FuncionarioPermissoes permsFunc = new FuncionarioPermissoes
            {
                Nome = func.Nome,
                FK_Funcionario = func.PK_Funcionario
            };

            permsFunc.Permissoes = PermissoesFuncionario(func, permissoesGuardadas);

            return permsFunc;
        }

        /// <summary>
        /// Makes one SaveAll call per employee and replaces each list with what it returns. The
        /// same conf list is changed in place and returned.
        /// </summary>
        public List<FuncionarioPermissoes> SetFuncionariosConfiguracoes(List<FuncionarioPermissoes> conf)
        {

            foreach (FuncionarioPermissoes func in conf)
            {
                func.Permissoes = APIPermissoes.SaveAll(func.Permissoes);
            }
            return conf;
        }

        public void DeleteAll()
        {
            APIPermissoes.DeleteAll();
        }

    /// <summary>
    /// Walks Enum.GetValues in enum order and takes the stored row matching both the employee and
    /// the functionality, or else a new denied row. Example: with three values and a stored row
    /// only for the second, the result has three entries, the stored object in the middle and new
    /// denied rows first and last. A null stored list gives every value a denied row.
    /// </summary>
    private List<PermissaoFuncionario> PermissoesFuncionario(Funcionario funcionario, List<PermissaoFuncionario> permissoesGuardadas)
            {
                List<PermissaoFuncionario> perms = new List<PermissaoFuncionario>();
                PermissaoFuncionario perm;
                foreach (var x in Enum.GetValues(typeof(TipoFuncionalidade)))
                {
                    TipoFuncionalidade tipo = (TipoFuncionalidade)x;
                    if (permissoesGuardadas == null)
                    {
                        perm = new PermissaoFuncionario
                        {
                            FK_Func = funcionario.PK_Funcionario,
                            Funcionalidade = tipo,
                            Permite = false
                        };
                    }
                    else
                    {
                        // Find returns the first match, so if duplicate stored rows exist for one
                        // functionality, only the first is kept.
                        perm = permissoesGuardadas.Find(
                            f => f.FK_Func == funcionario.PK_Funcionario && f.Funcionalidade == tipo);

                        if (perm == null)
                        {
                            perm = new PermissaoFuncionario
                            {
                                FK_Func = funcionario.PK_Funcionario,
                                Funcionalidade = tipo,
                                Permite = false
                            };
                        }
                    }
                    perms.Add(perm);
                }
                return perms;
            }



        /// <summary>
        /// Maps each user key, read from PK_Utilizador as a string, to Nome for the given ids. A
        /// blank connection string returns an empty dictionary without querying.
        /// </summary>
        public static Dictionary<String, String> GetUtilizadores(IEnumerable<String> idsUtilizadores, String conUsers)
        {
            Dictionary<String, String> utilizadores = new Dictionary<String, String>();

            if (String.IsNullOrWhiteSpace(conUsers))
            {
                return utilizadores;
            }

            // Ids that do not parse as Int32 are dropped before the IN list is built. For example,
            // {"12", "abc", "7"} keeps "12" and "7".
            IEnumerable<String> idsNumericos = idsUtilizadores == null
                ? idsUtilizadores
                : idsUtilizadores.Where(id => { int n; return Int32.TryParse(id, out n); }).ToList();
            
            // This query has no application or profile-name filter, but the inner joins still
            // require each user to have a name and at least one profile in some application.
            String cmd = String.Format(@"select distinct u.PK_Utilizador , nu.Nome
                         from utilizador u 
	                        inner join NomesUtilizadores nu on nu.FK_Utilizador = u.PK_Utilizador
	                        inner join UtilizadorNoPerfil unp on unp.FK_Utilizador = u.PK_Utilizador
	                        inner join PerfilDaAplicacao pda on pda.PK_PerfilDaAplicacao = unp.FK_PerfilDaAplicacao
	                        inner join Aplicacao app on app.PK_Aplicacao = pda.FK_Aplicacao
                        where PK_Utilizador  in {0}
                        order by nu.Nome", Utils.BuildIN(idsNumericos, ""));

            
            DataTable dt = SQL.Q(conUsers, cmd);

            foreach (DataRow dr in dt.Rows)
            {
                // The indexer overwrites a repeated key instead of throwing as Add would. A user
                // with several names therefore ends with the last Nome in name order.
                utilizadores[dr.Try("PK_Utilizador")] = dr.Try("Nome");
            }
            return utilizadores;
        }

        /// <summary>
        /// Lists users that match the fixed application and user keys in the WHERE clause and are
        /// not among the D_Professor-linked keys from GetDocentes. Because of DISTINCT over profile
        /// rows, a user with a profile named like 'docente' still appears through any other
        /// profile.
        /// </summary>
        private List<Funcionario> GetFuncionarios()
        {
            List<int> fkDocentes = GetDocentes();
            //Se nao tivermos ligação ao ERP (convidados por ex n tem), retorna uma lista vzai
            if (String.IsNullOrWhiteSpace(CnnUtilizadores))
            {
                return new List<Funcionario>();
            }

            // The alias PK_Funcionario lets ToTypedList fill Funcionario.PK_Funcionario by column
            // name.
            String cmd = String.Format(@"select distinct u.PK_Utilizador AS 'PK_Funcionario', nu.Nome
                         from utilizador u 
	                        inner join NomesUtilizadores nu on nu.FK_Utilizador = u.PK_Utilizador
	                        inner join UtilizadorNoPerfil unp on unp.FK_Utilizador = u.PK_Utilizador
	                        inner join PerfilDaAplicacao pda on pda.PK_PerfilDaAplicacao = unp.FK_PerfilDaAplicacao
	                        inner join Aplicacao app on app.PK_Aplicacao = pda.FK_Aplicacao
                            where app.PK_Aplicacao = 3 and PK_Utilizador <> 5 and not pda.Nome like '%docente%'
                        and PK_Utilizador not in {0}
                        order by nu.Nome", Utils.BuildIN(fkDocentes, ""));

            DataTable dt = SQL.Q(CnnUtilizadores, cmd);

            return dt.ToTypedList<Funcionario>();
        }

        /// <summary>
        /// Applies the same filters as GetFuncionarios except the D_Professor exclusion, so a user
        /// linked there can still be found here. No matching row yields a blank Funcionario.
        /// </summary>
        private Funcionario GetFuncionario(int FK_Funcionario)
        {
            if (String.IsNullOrWhiteSpace(CnnUtilizadores))
            {
                return new Funcionario();
            }

            String cmd = String.Format(@"select distinct u.PK_Utilizador, nu.Nome
                    from utilizador u 
	                inner join NomesUtilizadores nu on nu.FK_Utilizador = u.PK_Utilizador
	                inner join UtilizadorNoPerfil unp on unp.FK_Utilizador = u.PK_Utilizador
	                inner join PerfilDaAplicacao pda on pda.PK_PerfilDaAplicacao = unp.FK_PerfilDaAplicacao
	                inner join Aplicacao app on app.PK_Aplicacao = pda.FK_Aplicacao
                    where app.PK_Aplicacao = 3 and PK_Utilizador <> 5 and not pda.Nome like '%docente%'
                        AND u.PK_Utilizador = {0}
                order by nu.Nome", (FK_Funcionario));

            DataTable dt = SQL.Q(CnnUtilizadores, cmd);

            if (dt.Rows.Count == 0)
            {
                return new Funcionario();
            }

            // Only the first row is used. With several names for one user, the first in Nome order
            // wins, and missing values fall back to 0 and "".
            return new Funcionario()
            {
                PK_Funcionario = dt.Rows[0].Try<int>("PK_Utilizador", 0),
                Nome = dt.Rows[0].Try<string>("Nome", "")
            };
        }

        /// <summary>
        /// Collects the distinct FK_Utilizador of every user linked to a D_Professor row, reading
        /// from CnnIdent rather than from the users database.
        /// </summary>
        private List<int> GetDocentes()
        {
            String cmd = @" select distinct FK_Utilizador
	                      from D_LigacaoUtilizadorProfessor up 
		                    inner join D_Professor p on p.PK_Professor = up.FK_Professor";

            DataTable dt = SQL.Q(CnnIdent, cmd);

            return dt.Distinct("FK_Utilizador").ToList();
        }

        public Boolean TemPermisssoesConfiguradas()
        {
            // Delegates entirely to APIPermissoes. The users database is not consulted.
            return APIPermissoes.HaConfiguracoesGuardadas();   
        }

    }
}
