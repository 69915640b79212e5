/*
 * Tests for AgendasDePagamentos, which keeps one payment agenda per student and school year. They
 * cover its lines, the split of each charge among the student's guardians by percentage, and how
 * payment plans are applied, re-applied and removed without touching invoiced lines. The helpers
 * write guardians and plans straight into the database through DB sessions, build manual lines,
 * and mark lines as invoiced in memory only. An agenda must therefore be saved after Fatura before
 * the invoice counts. Log reads the LogFat table directly over SQLite, using the connection string
 * in the BD_Faturacao environment variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Faturacao.API.V1;
using Faturacao.DAL;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Faturacao.Tests
{
    public class AgendasTests
    {
        static readonly DateTime D1900 = new DateTime(1900, 1, 1);
        /// <summary>
        /// Set and Out are the September and October charge dates. Inicio is the date plans are
        /// applied from, after the July line that expires on 31-07-2024 and before both charge
        /// dates.
        /// </summary>
        static readonly DateTime Set = new DateTime(2024, 9, 5), Out = new DateTime(2024, 10, 5), Inicio = new DateTime(2024, 9, 1);
        /// <summary>
        /// A new api is built for each test instance, and every call uses the identifier "ident".
        /// </summary>
        readonly AgendasDePagamentos api = new AgendasDePagamentos("ident");

        public AgendasTests()
        {
            // Limpa runs before every test, because xUnit creates a new instance per test. The
            // assertions rely on starting empty, for example GetAgendasAnoLetivo(2024) returning
            // exactly the two agendas saved in that test.
            Ambiente.Limpa();
        }

        /// <summary>
        /// Each insert uses its own session. Callers read obj's Id afterwards, so Insert is
        /// expected to fill the key on the object passed in.
        /// </summary>
        static T Guarda<T>(T obj) where T : class
        {
            using (var s = DB.GetSession())
            {
                s.Insert(obj);
            }
            return obj;
        }

        // The guardians of a student, each with its share, as the program that owns them keeps them.
        static int[] Responsaveis(int idAluno, params double[] percs)
        {
            // Each percentage gives one guardian for the student. The ids come back in the order
            // given, which is the order the split lines are expected in.
            return percs.Select(p => Guarda(new Responsavel { IdAluno = idAluno, NomeResponsavel = "R" + p, ContribuicaoPerc = p }).Id).ToArray();
        }

        static PlanoPagamento GuardaPlano(params LinhasPlano[] linhas)
        {
            // The plan is inserted first so it has an Id. Each line then gets that IdPlano before
            // the update stores the lines with the plan; lines added before the insert would carry
            // IdPlano 0.
            PlanoPagamento p = Guarda(new PlanoPagamento { Nome = "Propinas" });
            foreach (LinhasPlano l in linhas)
            {
                l.IdPlano = p.Id;
                p.LinhasPlano.Add(l);
            }
            using (var s = DB.GetSession())
            {
                s.Update(p);
            }
            return p;
        }

        static LinhasPlano LinhaPlano(int idProduto, double valor, DateTime data, DateTime ate)
        {
            // PrSD equals Valor, so these plan lines carry no discount.
            return new LinhasPlano { IdProduto = idProduto, NomeProduto = "Propina", Descricao = "P" + idProduto, Valor = valor, PrSD = valor, DataFaturacaoEsperada = data, AplicavelAte = ate, DataPrevNC = D1900, DataPrevND = D1900 };
        }

        static LinhaAgenda Manual(int idProduto, double valor, DateTime data)
        {
            // A charge built by hand, not tied to a plan. Later asserts find such lines by IdPlano
            // being 0.
            return new LinhaAgenda("", 0, idProduto, "Visita", 0, valor, data, data, 0, "Visita de estudo", 0, 0, valor, "VIS", false, 0, D1900, false, 0, D1900, 0);
        }

        static void Fatura(LinhaAgenda li, string nome)
        {
            // Marks the line as invoiced in memory only: an invoice name, a document id, and a
            // document total equal to the line's value.
            li.Fatura = nome;
            li.DocGerado.IDdoc = nome;
            li.DocGerado.TotalDocumento = li.Valor;
        }

        static double[] Valores(AgendaPagamento ag, Func<LinhaAgenda, bool> filtro)
        {
            // Values are rounded to two decimals, so split shares such as 133.333… compare
            // exactly.
            return ag.LinhasAgenda.Where(filtro).Select(x => Math.Round(x.Valor, 2)).ToArray();
        }

        [Fact]
        public void Agenda_UmaPorAlunoEAno_ProcuraLimpaNifEApaga()
        {
            AgendaPagamento ag = new AgendaPagamento { IdAluno = 7, AnoLetivo = 2024 };
            ag.LinhasAgenda.Add(Manual(10, 50, Set));
            // Save returns the stored Id and stamps it as IdAgenda on each line.
            int id = api.Save(ag);
            Assert.Equal(id, Assert.Single(api.Get(id).LinhasAgenda).IdAgenda);
            // A second agenda for the same student and year is not written: the stored one's Id comes back.
            Assert.Equal(id, api.Save(new AgendaPagamento { IdAluno = 7, AnoLetivo = 2024, NIF = "999999990" }));
            Assert.Equal(id, api.Save(new AgendaPagamento { Id = 500, IdAluno = 7, AnoLetivo = 2024 }));
            // The refused saves changed nothing: the stored NIF is still empty rather than
            // "999999990", and no agenda with Id 500 was created.
            Assert.Equal("", api.Get(7, 2024).NIF);
            Assert.Null(api.Get(500));
            int id8 = api.Save(new AgendaPagamento { IdAluno = 8, AnoLetivo = 2024, NIF = "123456789" });
            int id25 = api.Save(new AgendaPagamento { IdAluno = 7, AnoLetivo = 2025 });

            Assert.Null(api.Get(9, 2024));
            // Both lists come back in Id order. GetSemNIF returns only student 7's agendas,
            // because id8 was saved with a NIF.
            Assert.Equal(new[] { id, id8 }, api.GetAgendasAnoLetivo(2024).Select(x => x.Id));
            Assert.Equal(id8, api.GetAgendaAnoLetivoNifAluno(2024, "123456789").Id);
            Assert.Equal(new[] { id, id25 }, api.GetSemNIF().Select(x => x.Id));
            Assert.Equal(new[] { 7, 8 }, api.GetIdsAlunosComAgenda().OrderBy(x => x));
            Assert.Equal(id25, Assert.Single(api.GetAgendasAluno(7, 2025)).Id);
            Assert.Equal(2, api.GetAgendasAluno(7).Count);
            Assert.Equal(2025, api.GetDcIdAgendaAno()[id25]);

            // The NIF is set only where there is none; "0" is no NIF.
            api.TrataNIFAluno(api.Get(id), "0");
            api.TrataNIFAluno(api.Get(id), "111111111");
            api.TrataNIFAluno(api.Get(id), "222222222");
            Assert.Equal("111111111", api.Get(id).NIF);

            // Agendas with documents keep their NIF unless every NIF is cleared.
            AgendaPagamento com = api.Get(id);
            Fatura(com.LinhasAgenda[0], "FA 2024/1");
            api.Save(com);
            // Only agendas without invoiced lines lose their NIF here: id keeps its NIF through FA
            // 2024/1, while id8 is cleared. LimparAtributoNif below then clears every agenda.
            api.LimparAtributoNifSemDocumentos();
            Assert.Equal("111111111", api.Get(id).NIF);
            Assert.Equal("", api.Get(id8).NIF);
            api.TrataNIFAluno(api.Get(id8), "123456789");
            api.LimparAtributoNif();
            Assert.All(api.Get(), x => Assert.Equal("", x.NIF));

            // An agenda is deleted either by Id or by student and year; DeleteAll then leaves the
            // table empty.
            api.Delete(id8);
            api.Delete(7, 2025);
            Assert.Equal(id, Assert.Single(api.Get()).Id);
            api.DeleteAll();
            Assert.Empty(api.Get());
        }

        [Fact]
        public void Agenda_TokenDeConcorrenciaEReparacaoDasLinhas()
        {
            AgendaPagamento ag = new AgendaPagamento { IdAluno = 7, AnoLetivo = 2024 };
            ag.LinhasAgenda.Add(Manual(10, 50, Set));
            // SaveGetGuid returns the new concurrency token, which is the one stored on the
            // agenda. It also fills ag.Id and each line's IdAgenda.
            Guid token = api.SaveGetGuid(ag);
            Assert.Equal(token, api.Get(ag.Id).ConcurrencyToken);
            Assert.Equal(ag.Id, ag.LinhasAgenda[0].IdAgenda);

            // Both copies are read with the same token. minha is never saved, so it stays stale
            // once outra is written.
            AgendaPagamento minha = api.Get(ag.Id), outra = api.Get(ag.Id);
            Assert.False(api.VerificaSeHaAlteracoesPorOutroUtilizador(minha));
            // Another user saves a line that points to another agenda; the repair puts it right.
            outra.LinhasAgenda[0].IdAgenda = 99;
            api.SaveGetGuid(outra);
            // Saving outra issued a new token, so minha no longer matches the stored one.
            Assert.True(api.VerificaSeHaAlteracoesPorOutroUtilizador(minha));
            api.ReparaLinhasAgendaSemIdAgenda(new List<AgendaPagamento> { api.Get(ag.Id) });
            Assert.Equal(ag.Id, api.Get(ag.Id).LinhasAgenda[0].IdAgenda);
            // An agenda that is not stored is not written.
            AgendaPagamento solta = new AgendaPagamento { Id = 500, IdAluno = 9, AnoLetivo = 2024 };
            solta.LinhasAgenda.Add(Manual(10, 50, Set));
            // For an agenda that was never stored, the repair just returns its Id.
            Assert.Equal(500, api.ReparaLinhasAgendaSemIdAgenda(solta));
            Assert.Null(api.Get(500));

            // A deleted agenda counts as not changed.
            api.Delete(ag.Id);
            // With the agenda gone there is no stored token to compare against, so the check
            // returns false.
            Assert.False(api.VerificaSeHaAlteracoesPorOutroUtilizador(minha));
        }

        [Fact]
        public void LinhaAgenda_DivididaPelosResponsaveis_AlteradaEApagada()
        {
            // Student 8's guardian is created too, so the split must pick only student 7's
            // guardians.
            int[] r = Responsaveis(7, 60, 40);
            Responsaveis(8, 100);
            AgendaPagamento ag = api.Get(api.Save(new AgendaPagamento { IdAluno = 7, AnoLetivo = 2024 }));
            LinhaAgenda li = Manual(10, 100, Set);

            // Traced: the 100 charge becomes one line per guardian, 60 and 40, in guardian order.
            Assert.True(api.VerificaSePodeCriarLinhaAgenda(ag, li).OK);
            Assert.True(api.AplicarLinhaAgenda(ag, li));
            ag = api.Get(ag.Id);
            Assert.Equal(new[] { r[0], r[1] }, ag.GetLstIdsResponsaveis());
            Assert.Equal(new[] { 60.0, 40.0 }, Valores(ag, x => true));

            // The same charge twice is refused.
            Assert.Equal("Já Existe uma Linha com o mesmo produto e Data", api.VerificaSePodeCriarLinhaAgenda(ag, li).Msg);
            // Applying a duplicate throws exactly Exception, since Assert.Throws does not accept
            // derived types. A null agenda makes the check not OK instead of throwing.
            Assert.Throws<Exception>(() => api.AplicarLinhaAgenda(ag, li));
            Assert.False(api.VerificaSePodeCriarLinhaAgenda(null, li).OK);

            // Changed to 200 with 10 % discount: each share's price before discount is recomputed.
            LinhaAgenda nova = li.Clone();
            nova.Valor = 200;
            nova.Desconto = 10;
            api.AlterarLinhaAgenda(ag, nova);
            ag = api.Get(ag.Id);
            Assert.Equal(new[] { 120.0, 80.0 }, Valores(ag, x => true));
            Assert.Equal(new[] { 133.33, 88.89 }, ag.LinhasAgenda.Select(x => Math.Round(x.PrSD, 2)));

            // Once a share is invoiced, changing or deleting leaves it as it is.
            Fatura(ag.LinhasAgenda[0], "FA 2024/1");
            api.Save(ag);
            nova.Valor = 300;
            nova.Desconto = 0;
            api.AlterarLinhaAgenda(ag, nova);
            api.DeleteLinhaAgenda(ag, ag.LinhasAgenda[0]);
            ag = api.Get(ag.Id);
            Assert.Equal(new[] { 120.0 }, Valores(ag, x => x.Fatura != ""));
            Assert.Equal(new[] { 180.0, 120.0 }, Valores(ag, x => x.Fatura == ""));
            // A clone of the invoiced line makes AplicarLinhaAgenda return false here instead of
            // throwing. Deleting the last uninvoiced line then leaves two lines.
            Assert.False(api.AplicarLinhaAgenda(ag, ag.LinhasAgenda[0].Clone()));
            api.DeleteLinhaAgenda(ag, ag.LinhasAgenda.Last());
            Assert.Equal(2, api.Get(ag.Id).LinhasAgenda.Count);

            // The invoice is to settle until its receipts reach its total.
            Assert.Contains(api.GetLinhasAgendaPorRegularizar(7, 2024), x => x.Fatura != "");
            ag = api.Get(ag.Id);
            // The receipt of 120 equals the invoice's total, which Fatura set to the line's 120,
            // so nothing is left to settle.
            ag.LinhasAgenda[0].Recibos.Add(new Recibos("R1", "RE 2024/1", 120, Set, "RE", "2024", 1));
            api.Save(ag);
            Assert.DoesNotContain(api.GetLinhasAgendaPorRegularizar(7, 2024), x => x.Fatura != "");

            // Copies keep the issued document and the guardian's entity reference; a copy without
            // receipts can still have its document taken off.
            LinhaAgenda faturada = Manual(11, 50, Set);
            Fatura(faturada, "FA 2024/2");
            // With the invoice kept and no receipts, the whole 50 is still to settle.
            Assert.Equal(50, faturada.Clone().DevValorPorRegularizar());
            LinhaAgenda semRecibos = faturada.Clone(false);
            semRecibos.RetirarDocumento();
            Assert.Equal("", semRecibos.Fatura);
            Assert.Equal("E1", new Responsavel { EntRef = "E1" }.Clone().EntRef);

            // A student without guardians gets the whole charge.
            AgendaPagamento ag9 = api.Get(api.Save(new AgendaPagamento { IdAluno = 9, AnoLetivo = 2024 }));
            api.AplicarLinhaAgenda(ag9, Manual(10, 100, Set));
            LinhaAgenda inteira = Assert.Single(api.Get(ag9.Id).LinhasAgenda);
            // With no guardians, IdResponsavel is 0 and the line keeps the full 100.
            Assert.Equal(0, inteira.IdResponsavel);
            Assert.Equal(100, inteira.Valor);
        }

        [Fact]
        public void Plano_AplicadoReaplicadoERemovido()
        {
            int[] r = Responsaveis(7, 60, 40);
            // Product 10 is charged in September and October at 100 each until 30-06-2025. Product
            // 11 is a July charge valid only until 31-07-2024, which is before Inicio.
            PlanoPagamento plano = GuardaPlano(LinhaPlano(10, 100, Set, new DateTime(2025, 6, 30)), LinhaPlano(10, 100, Out, new DateTime(2025, 6, 30)),
                LinhaPlano(11, 30, new DateTime(2024, 7, 5), new DateTime(2024, 7, 31)));

            // With no agenda yet, the only warning is for the expired product-11 line.
            List<string> avisos = api.PreValidarAplicarPlano(plano, null, Inicio);
            Assert.Contains("expirou em 31-07-2024", Assert.Single(avisos));

            // New agenda: each plan line split 60/40, the expired product left out.
            AgendaPagamento ag = api.AplicarPlano(plano.Id, 7, 2024, Inicio, "123456789", false, false);
            // Nothing has been invoiced yet, so the new agenda has no documents.
            Assert.False(ag.TemDocumentos("ident"));
            ag = api.Get(7, 2024);
            Assert.Equal("123456789", ag.NIF);
            Assert.Equal(new[] { r[0], r[1], r[0], r[1] }, ag.LinhasAgenda.OrderBy(x => x.DataFaturacaoEsperada).Select(x => x.IdResponsavel));
            Assert.Equal(200, ag.LinhasAgenda.Sum(x => x.Valor), 6);
            Assert.DoesNotContain(ag.LinhasAgenda, x => x.IdProduto == 11);

            // September invoiced, a manual charge added, October's price raised; the plan is re-applied.
            foreach (LinhaAgenda li in ag.LinhasAgenda.Where(x => x.DataFaturacaoEsperada == Set))
                Fatura(li, "FA 2024/1");
            api.Save(ag);
            api.AplicarLinhaAgenda(ag, Manual(20, 50, Set));
            // LinhasPlano[1] is the October charge of product 10.
            plano.LinhasPlano[1].Valor = 120;
            using (var s = DB.GetSession())
            {
                s.Update(plano);
            }
            // Traced after two regenerations: the invoiced September shares stay 60/40, October's
            // 120 becomes 72/48, and the manual 50 splits 30/20. Running it twice adds no
            // duplicate lines, and the log entry names student 7.
            api.RegenerarAgendasComPlano(plano.Id, Inicio, "u1", "Planos");
            api.RegenerarAgendasComPlano(plano.Id, Inicio, "u1", "Planos");
            ag = api.Get(7, 2024);
            Assert.Equal(new[] { 60.0, 40.0 }, Valores(ag, x => x.Fatura != ""));
            Assert.Equal(new[] { 72.0, 48.0 }, Valores(ag, x => x.IdPlano == plano.Id && x.Fatura == ""));
            Assert.Equal(new[] { 30.0, 20.0 }, Valores(ag, x => x.IdPlano == 0));
            Assert.Contains("[7]", Log("AplicarPlano"));

            Assert.Contains("não será removido/aplicado porque já foi faturado", Assert.Single(api.PreValidarRemovarPlano(plano, ag)));
            // Applying the plan to this agenda gives two warnings.
            Assert.Equal(2, api.PreValidarAplicarPlano(plano, ag, Inicio).Count);
            Assert.Equal(ag.Id, Assert.Single(api.GetAgendasComPlano(plano.Id)).Id);
            Assert.True(api.PlanoNaAgenda(ag, plano.Id));
            Assert.False(api.PlanoNaAgendaComFatura(ag, plano.Id));
            Assert.False(api.EstePlanoTemFaturasNestaAgenda(ag, plano.Id));
            Assert.False(api.TodasAsLinhasDestePlanoTemFaturasNestaAgenda(ag, plano.Id));

            // Removed keeping the invoices: those stay, flagged, and a re-application adds nothing
            // unless forced.
            Assert.True(api.DeletePlanoAgendaManterFaturas(ag, plano.Id));
            ag = api.Get(7, 2024);
            Assert.True(api.PlanoNaAgendaSoComFatura(ag, plano.Id));
            Assert.True(api.PlanoNaAgendaComFatura(ag, plano.Id));
            Assert.Equal(4, api.AplicarPlano(plano.Id, 7, 2024, Inicio, "", false, false).LinhasAgenda.Count);
            ag = api.AplicarPlano(plano.Id, 7, 2024, Inicio, "", false, true);
            Assert.Equal(6, ag.LinhasAgenda.Count);
            Assert.DoesNotContain(ag.LinhasAgenda, x => x.PlanoRemovido);

            // Removed altogether; a plan that is not there (or does not exist) is not removed.
            Assert.True(api.DeletePlanoAgenda(ag, plano.Id));
            Assert.False(api.DeletePlanoAgenda(ag, plano.Id));
            Assert.Equal(new[] { 0, 0 }, api.Get(7, 2024).LinhasAgenda.Select(x => x.IdPlano));
            Assert.Equal("O Plano não existe e não pode ser aplicado", Assert.Single(api.PreValidarRemovarPlano(null, ag)));
            Assert.Empty(api.GetAgendasComPlano(plano.Id));
        }

        [Fact]
        public void Plano_ResponsaveisSemQuota_LinhaInteiraNoAluno()
        {
            // The student's only guardian has a 0 % share.
            Responsaveis(7, 0);
            // Applicable until the start day itself: still applied when started later that day.
            PlanoPagamento plano = GuardaPlano(LinhaPlano(10, 100, Set, Inicio));
            // Traced: with no guardian holding a share, the single line goes to IdResponsavel 0 at
            // the full 100. The second call adds no duplicate line.
            api.AplicarPlano(plano.Id, 7, 2024, Inicio.AddHours(15), "", false, false);
            api.AplicarPlano(plano.Id, 7, 2024, Inicio.AddHours(15), "", false, false);
            LinhaAgenda li = Assert.Single(api.Get(7, 2024).LinhasAgenda);
            Assert.Equal(0, li.IdResponsavel);
            Assert.Equal(100, li.Valor);
            Assert.Empty(api.PreValidarAplicarPlano(plano, null, Inicio.AddHours(15)));
            // So does a charge added by hand, and it stays whole when the plan is applied again.
            Assert.True(api.AplicarLinhaAgenda(api.Get(7, 2024), Manual(20, 80, Set)));
            api.AplicarPlano(plano.Id, 7, 2024, Inicio, "", false, false);
            // The manual 80 charge also stays whole with IdResponsavel 0 after the plan is applied
            // again.
            Assert.Equal((0, 80.0), api.Get(7, 2024).LinhasAgenda.Where(x => x.IdPlano == 0).Select(x => (x.IdResponsavel, x.Valor)).Single());
        }

        static string Log(string classe)
        {
            // ExecuteScalar returns the first DataMember found for the class name, or null when
            // there is none, in which case the cast gives a null string.
            using (SqliteConnection c = new SqliteConnection(Environment.GetEnvironmentVariable("BD_Faturacao")))
            {
                c.Open();
                SqliteCommand cmd = c.CreateCommand();
                cmd.CommandText = "SELECT DataMember FROM LogFat WHERE ClassName = $c";
                cmd.Parameters.AddWithValue("$c", classe);
                return (string)cmd.ExecuteScalar();
            }
        }
    }
}
