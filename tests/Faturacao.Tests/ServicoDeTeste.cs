using System;
using Faturacao.API.V1;
using Microsoft.AspNetCore.Builder;
using ServicoFaturacao;

namespace Faturacao.Tests
{
    /// <summary>
    /// The invoicing-service stand-in started in this process on a free loopback port, one per
    /// test class; Liga() stores the access record 1 that points the library at it.
    /// </summary>
    public class ServicoDeTeste : IDisposable
    {
        public const string Nif = "500000000";
        public const string Secret = "segredo";

        readonly WebApplication app;

        public string Url { get; private set; }

        public ServicoDeTeste()
        {
            app = ServicoFaturacaoApp.StartAsync("http://127.0.0.1:0", Nif, Secret).GetAwaiter().GetResult();
            Url = ServicoFaturacaoApp.Endereco(app);
        }

        /// <summary>
        /// Empties the store and saves the access record 1 for this service.
        /// </summary>
        public AcessoServico Liga(string secret = Secret)
        {
            Ambiente.Limpa();
            AcessoServico ac = new AcessoServico(1, Nif, secret, Url, false, false);
            new AcessoAoServico("ident").Save(ac);
            return new AcessoAoServico("ident").Get(1);
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }
}
