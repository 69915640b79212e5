/*
 * Checks the logging layer and the employee-permissions service. LogsService turns each model or
 * document into a LogFat row whose ClassName names the model and whose DataMember holds it as
 * JSON, and LogDBService reads those rows back by class name. PermissoesService builds each
 * employee's list of functionalities from a users database and a school database. No fixture is
 * shared: each test instance resets Ambiente and creates its own two database files, seeded in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Faturacao.DBASE;
using Faturacao.DBASE.Models;
using Faturacao.ExternalServices.Domain;
using Faturacao.Logs;
using Faturacao.Logs.Models;
using Faturacao.Services;
using ServiceStack;
using Xunit;

namespace Faturacao.Tests
{
    public class LogsPermissoesTests
    {
        readonly string cnnUtilizadores, cnnEscola;

        public LogsPermissoesTests()
        {
            Ambiente.Limpa();
            // A new GUID per instance gives every test its own pair of files, so seeded rows and
            // saved permissions never carry over between tests.
            string id = Guid.NewGuid().ToString("N");
            cnnUtilizadores = "Data Source=" + Path.Combine(Ambiente.Pasta, "utilizadores-" + id + ".db");
            cnnEscola = "Data Source=" + Path.Combine(Ambiente.Pasta, "escola-" + id + ".db");
            // 1 and 2 are employees; 5 is left out by rule, 6 has a teacher's profile, 7 is linked to a
            // teacher in the school's database, 8 only uses another application.
            Ambiente.Executa(cnnUtilizadores, @"
                CREATE TABLE utilizador (PK_Utilizador INTEGER PRIMARY KEY);
                CREATE TABLE NomesUtilizadores (FK_Utilizador INTEGER, Nome TEXT);
                CREATE TABLE UtilizadorNoPerfil (FK_Utilizador INTEGER, FK_PerfilDaAplicacao INTEGER);
                CREATE TABLE PerfilDaAplicacao (PK_PerfilDaAplicacao INTEGER PRIMARY KEY, FK_Aplicacao INTEGER, Nome TEXT);
                CREATE TABLE Aplicacao (PK_Aplicacao INTEGER PRIMARY KEY);
                INSERT INTO Aplicacao VALUES (3), (4);
                INSERT INTO PerfilDaAplicacao VALUES (1, 3, 'Secretaria'), (2, 3, 'Docentes'), (3, 4, 'Outra');
                INSERT INTO utilizador VALUES (1), (2), (5), (6), (7), (8);
                INSERT INTO NomesUtilizadores VALUES (1, 'Zé'), (2, 'Ana'), (5, 'Admin'), (6, 'Rui'), (7, 'Marta'), (8, 'Luís');
                INSERT INTO UtilizadorNoPerfil VALUES (1, 1), (2, 1), (5, 1), (6, 2), (7, 1), (8, 3);");
            // User 8's link points at teacher 11, who is absent from D_Professor, while user 7's
            // link points at teacher 10, who exists.
            Ambiente.Executa(cnnEscola, @"
                CREATE TABLE D_Professor (PK_Professor INTEGER PRIMARY KEY);
                CREATE TABLE D_LigacaoUtilizadorProfessor (FK_Utilizador INTEGER, FK_Professor INTEGER);
                INSERT INTO D_Professor VALUES (10);
                INSERT INTO D_LigacaoUtilizadorProfessor VALUES (7, 10), (8, 11);");
        }

        static Documento Doc(string tipo, string id)
        {
            // Fills only the fields the log models copy; series and number are the same for every
            // document.
            return new Documento { TipoDocumento = tipo, IDdoc = id, Serie = "A", Numero = 3 };
        }

        static List<LogFat> Linhas(params string[] classes)
        {
            // Reads raw rows for the given class names, so tests can inspect the JSON in
            // DataMember directly.
            return new LogDBService().ReadAll(classes).ToList();
        }

        static void Regista<T>(T model, string user, DateTime data) where T : IDesc
        {
            // Takes the date explicitly so the period filters can be exercised with past days.
            new LogsService().Save(new GenericLog<T> { Model = model, IDUtilizador = user, Data = data, FromMenu = "m" });
        }

        [Fact]
        public void GravaLogs_EncaminhaCadaDocumentoParaOSeuModelo()
        {
            LogsService logs = new LogsService();
            // FR goes to EmissaoFaturaRecibo, RE and REC go to EmissaoRecibo, and FA and NC go to
            // EmissaoDocumento; FP is expected under none of the class names read below.
            foreach (string tipo in new[] { "FR", "RE", "REC", "FA", "NC", "FP" })
            {
                logs.GravaLogDocumento(Doc(tipo, "id-" + tipo), "1", "menu");
            }
            // A null document must be accepted without an exception.
            logs.GravaLogDocumento(null, "1", "menu");
            logs.GravaLogAnularDocumento(Doc("FA", "id-FA"), "2", "menu", "Anulado");
            logs.GravaLogAplicarPlano(4, "2", "menu", new List<int> { 7, 8 });
            logs.GravaLogAuxInserirDocumentoAgenda(Doc("FA", "id-FA"), 12, "2", "menu", "Inserido");

            LogFat fr = Assert.Single(Linhas("EmissaoFaturaRecibo"));
            Assert.Contains("\"IDDoc\":\"id-FR\"", fr.DataMember);
            // The log date is DateTime.Today rather than the current time, so equality with Today
            // holds.
            Assert.Equal(("1", "menu", DateTime.Today, "Emissão de fatura-recibo"), (fr.IDUtilizador, fr.FromMenu, fr.Data, fr.ActionDetailsDescription));
            // DataMember deserializes back into the model with ServiceStack's FromJson, and rows
            // come back in the order they were written.
            Assert.Equal(new[] { "id-RE", "id-REC" }, Linhas("EmissaoRecibo").Select(x => x.DataMember.FromJson<EmissaoRecibo>().IDDoc));
            Assert.Equal(new[] { "id-FA", "id-NC" }, Linhas("EmissaoDocumento").Select(x => x.DataMember.FromJson<EmissaoDocumento>().IDDoc));
            Assert.Contains("\"Resultado\":\"Anulado\"", Assert.Single(Linhas("AnularDocumento")).DataMember);
            // The list of pupil ids is serialized as a JSON array.
            Assert.Contains("\"IdsAlunos\":[7,8]", Assert.Single(Linhas("AplicarPlano")).DataMember);
            LogFat aux = Assert.Single(Linhas("AuxInseriuDocAgenda"));
            Assert.Contains("\"IdAgenda\":12", aux.DataMember);
            Assert.Contains("\"Mensagem\":\"Inserido\"", aux.DataMember);
        }

        [Fact]
        public void LogDBService_Save_InsereEDepoisAtualizaMantendoACriacao()
        {
            LogDBService db = new LogDBService();
            LogFat log = db.Save(new LogFat { ClassName = "Teste", IDUtilizador = "1", FromMenu = "a", Data = DateTime.Today });
            // The first save inserts the row and fills in a positive ID.
            Assert.True(log.ID > 0);
            DateTime criado = log.CreatedOn;

            log.CreatedOn = DateTime.Today.AddYears(-1);
            log.FromMenu = "b";
            // The second save of the same ID is an update: the new FromMenu is kept but the
            // changed CreatedOn is not, and ModifiedOn is not earlier than the creation time.
            db.Save(log);

            LogFat lido = Assert.Single(Linhas("Teste"));
            Assert.Equal((log.ID, "b", criado), (lido.ID, lido.FromMenu, lido.CreatedOn));
            Assert.True(lido.ModifiedOn >= criado);
        }

        [Fact]
        public void LeituraDosLogs_PorUtilizadorEPorPeriodo()
        {
            DateTime hoje = DateTime.Today;
            Regista(new EmissaoFaturaRecibo { IDDoc = "fr1", IDUser = "x" }, "1", hoje);
            Regista(new EmissaoRecibo { IDDoc = "re2" }, "2", hoje.AddDays(-1));
            Regista(new EmissaoRecibo { IDDoc = "re1" }, "1", hoje.AddDays(-2));
            Regista(new EmissaoFaturaRecibo { IDDoc = "fr8" }, "8", hoje.AddDays(-10));
            Regista(new EmissaoFaturaRecibo { IDDoc = "frA" }, "5.0", hoje);
            Regista(new AnularDocumento { IDDoc = "an6" }, "6", hoje);
            Regista(new EnvioDeEmail(), "5", hoje);
            LogsService logs = new LogsService();

            // The result mixes invoice-receipt and receipt entries of user "1" in writing order.
            // IDUser is taken from the log's user: fr1 was written with "x" and re1 without one,
            // yet both read "1".
            List<EmissaoFaturaRecibo> doUser1 = logs.GetEmissaoFaturaRecibo("1").ToList();
            Assert.Equal(new[] { "fr1", "re1" }, doUser1.Select(x => x.IDDoc));
            Assert.All(doUser1, x => Assert.Equal("1", x.IDUser));
            // ReadAll returns every invoice-receipt and receipt entry in writing order, regardless
            // of date (frA, written today, comes last). It leaves out AnularDocumento and
            // EnvioDeEmail.
            Assert.Equal(new[] { "fr1", "re2", "re1", "fr8", "frA" }, logs.ReadAll().Select(x => x.IDDoc));
            Assert.Equal("5", Assert.Single(logs.ReadAllEnvioDeEmail()).IDUser);
            // Users are distinct strings in first-seen order, so "5.0" and "5" count as two users.
            Assert.Equal(new[] { "1", "2", "8", "5.0", "6", "5" }, new LogDBService().Users());
            Assert.Equal(new[] { "EmissaoFaturaRecibo", "EmissaoRecibo", "AnularDocumento", "EnvioDeEmail" }, new LogDBService().Logs());

            string[] nomes = { "EmissaoFaturaRecibo", "EmissaoRecibo" };
            // Users 1 and 2 have such entries within the two days. User 8's entry lies ten days
            // back and user 6's is an AnularDocumento, so neither is listed, and the "5.0" entry
            // gets no name either.
            Dictionary<string, string> dic = logs.GetDicNomeUtilizador(cnnUtilizadores, nomes, hoje.AddDays(-2), hoje);
            Assert.Equal(new Dictionary<string, string> { { "1", "Zé" }, { "2", "Ana" } }, dic);
            // An empty users connection string yields an empty dictionary instead of failing.
            Assert.Empty(logs.GetDicNomeUtilizador("", nomes, hoje.AddDays(-2), hoje));
            Assert.Empty(logs.GetDicNomeUtilizador(cnnUtilizadores, nomes, hoje.AddDays(-30), hoje.AddDays(-20)));
        }

        [Fact]
        public void Permissoes_DosFuncionarios_GuardaLeEApaga()
        {
            PermissoesService ps = new PermissoesService(cnnEscola, cnnUtilizadores);
            // Each employee gets one permission per TipoFuncionalidade value.
            int nFunc = Enum.GetValues(typeof(TipoFuncionalidade)).Length;

            List<FuncionarioPermissoes> todos = ps.GetAllPessoalConfiguracoes();
            // Only users 1 and 2 count as employees, ordered by name so that 2 comes first. Every
            // permission starts denied and carries the employee's id.
            Assert.Equal(new[] { (2, "Ana"), (1, "Zé") }, todos.Select(x => (x.FK_Funcionario, x.Nome)));
            Assert.All(todos, f => Assert.Equal(nFunc, f.Permissoes.Count(p => !p.Permite && p.FK_Func == f.FK_Funcionario)));
            // Nothing is stored until SetFuncionariosConfiguracoes runs.
            Assert.False(ps.TemPermisssoesConfiguradas());

            todos[0].Permissoes.Single(p => p.Funcionalidade == TipoFuncionalidade.CriarFA).Permite = true;
            ps.SetFuncionariosConfiguracoes(todos);
            Assert.True(ps.TemPermisssoesConfiguradas());

            FuncionarioPermissoes ana = ps.GetFuncionarioConfiguracoes(2);
            Assert.Equal("Ana", ana.Nome);
            Assert.Equal(new[] { TipoFuncionalidade.CriarFA }, ana.Permissoes.Where(p => p.Permite).Select(p => p.Funcionalidade));
            // The stored grant shows in the full list too: one allowed entry for user 2 and none
            // for user 1.
            Assert.Equal(new[] { 1, 0 }, ps.GetAllPessoalConfiguracoes().Select(x => x.Permissoes.Count(p => p.Permite)));
            FuncionarioPermissoes desconhecido = ps.GetFuncionarioConfiguracoes(6);
            // User 6 is not an employee, so the result has FK_Funcionario 0 and every permission
            // denied, rather than being null.
            Assert.Equal(0, desconhecido.FK_Funcionario);
            Assert.Equal(nFunc, desconhecido.Permissoes.Count(p => !p.Permite));

            ps.DeleteAll();
            Assert.False(ps.TemPermisssoesConfiguradas());
            // After DeleteAll the employee is still found, with all permissions back to denied.
            Assert.All(ps.GetFuncionarioConfiguracoes(2).Permissoes, p => Assert.False(p.Permite));
            // Without a users connection string there are no employees, and a single lookup again
            // falls back to id 0.
            Assert.Empty(new PermissoesService(cnnEscola, "").GetAllPessoalConfiguracoes());
            Assert.Equal(0, new PermissoesService(cnnEscola, "").GetFuncionarioConfiguracoes(2).FK_Funcionario);
        }
    }
}
