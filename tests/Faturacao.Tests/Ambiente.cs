using System;
using System.IO;
using Faturacao.DAL;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Faturacao.Tests
{
    /// <summary>
    /// One temporary SQLite store for the test run: BD_Faturacao points at it before the library
    /// first opens it, and the LogFat schema shipped with the library is applied to it.
    /// </summary>
    public static class Ambiente
    {
        static readonly object Trinco = new object();
        static string pasta;

        public static string Pasta
        {
            get { Prepara(); return pasta; }
        }

        public static void Prepara()
        {
            lock (Trinco)
            {
                if (pasta != null)
                    return;
                string p = Path.Combine(Path.GetTempPath(), "faturacao-testes-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(p);
                string cnn = "Data Source=" + Path.Combine(p, "faturacao.db");
                Environment.SetEnvironmentVariable("BD_Faturacao", cnn);
                Executa(cnn, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "LogFat.sql")));
                pasta = p;
            }
        }

        /// <summary>
        /// Empties the document store and the log table.
        /// </summary>
        public static void Limpa()
        {
            Prepara();
            DB.ResetData();
            Executa(Environment.GetEnvironmentVariable("BD_Faturacao"), "DELETE FROM LogFat");
        }

        public static void Executa(string cnn, string sql)
        {
            using (SqliteConnection c = new SqliteConnection(cnn))
            {
                c.Open();
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
