// Stand-in for the remote invoicing service (another program, not rebuilt here); it listens on
// 127.0.0.1 only. This file holds the host: options, HTTP basic auth, the JSON envelope
// {"Success","Message","Dados"}, reading request bodies, and the PDF and SAF-T bytes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ServicoFaturacao
{
    public static class Program
    {
        /// <summary>dotnet run --project stubs/ServicoFaturacao -- --urls http://127.0.0.1:5080 [--nif N] [--secret S] [--seed path]</summary>
        public static void Main(string[] args)
        {
            WebApplication app = ServicoFaturacaoApp.Build(args);
            app.Start();
            Console.WriteLine("ServicoFaturacao (stand-in) em " + ServicoFaturacaoApp.Endereco(app) + " NIF " + app.Services.GetRequiredService<Store>().Nif);
            app.WaitForShutdown();
        }
    }

    public static class ServicoFaturacaoApp
    {
        public const string NifPorDefeito = "500000000";
        public const string SecretPorDefeito = "segredo";
        public const string UrlPorDefeito = "http://127.0.0.1:5080";

        /// <summary>Reads --urls, --nif, --secret and --seed (command line or any configuration source).</summary>
        public static WebApplication Build(string[] args)
        {
            IConfiguration c = new ConfigurationBuilder().AddCommandLine(args ?? new string[0]).Build();
            return Build(c["urls"] ?? UrlPorDefeito, c["nif"] ?? NifPorDefeito, c["secret"] ?? SecretPorDefeito, c["seed"]);
        }

        /// <summary>Builds (does not start) the stand-in. url: "http://127.0.0.1:0" picks a free port;
        /// the host is always 127.0.0.1. seedPath null: seed.json beside the assembly.</summary>
        public static WebApplication Build(string url, string nif = NifPorDefeito, string secret = SecretPorDefeito, string seedPath = null)
        {
            int porta = 5080;
            string primeira = (url ?? "").Split(';')[0].Trim();
            if (primeira != "" && Uri.TryCreate(primeira.Replace("*", "x").Replace("+", "x"), UriKind.Absolute, out Uri u)) porta = u.Port;
            var store = new Store(nif ?? NifPorDefeito, LerSeed(seedPath));
            WebApplicationBuilder b = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, Args = new string[0] });
            b.Logging.SetMinimumLevel(LogLevel.Warning);
            b.WebHost.UseUrls("http://127.0.0.1:" + porta.ToString(CultureInfo.InvariantCulture));
            b.Services.AddSingleton(store);
            WebApplication app = b.Build();
            string esperado = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((nif ?? NifPorDefeito) + ":" + (secret ?? SecretPorDefeito)));
            app.Run(ctx => Tratar(ctx, store, esperado));
            return app;
        }

        /// <summary>Builds and starts; the address is then Endereco(app).</summary>
        public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:0", string nif = NifPorDefeito, string secret = SecretPorDefeito, string seedPath = null)
        {
            WebApplication app = Build(url, nif, secret, seedPath);
            await app.StartAsync();
            return app;
        }

        /// <summary>The bound base address after start, e.g. "http://127.0.0.1:41234/" (the value for AcessoServico.WsUrl).</summary>
        public static string Endereco(WebApplication app)
        {
            IServerAddressesFeature f = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
            string a = f == null ? app.Urls.FirstOrDefault() : f.Addresses.FirstOrDefault();
            return a == null ? null : a.TrimEnd('/') + "/";
        }

        static JsonObject LerSeed(string caminho)
        {
            string texto = File.ReadAllText(string.IsNullOrWhiteSpace(caminho) ? Path.Combine(AppContext.BaseDirectory, "seed.json") : caminho);
            return (JsonObject)JsonNode.Parse(texto, null, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        }

        static readonly JsonSerializerOptions Opcoes = new JsonSerializerOptions { PropertyNamingPolicy = null, Converters = { new DataConv() } };

        sealed class DataConv : JsonConverter<DateTime>
        {
            public override DateTime Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) { return J.ParseDate(r.GetString()); }
            public override void Write(Utf8JsonWriter w, DateTime v, JsonSerializerOptions o) { w.WriteStringValue(v.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)); }
        }

        static async Task Escrever(HttpContext ctx, int estado, string razao, bool ok, string msg, object dados)
        {
            ctx.Response.StatusCode = estado;
            if (razao != null) ctx.Features.Get<IHttpResponseFeature>().ReasonPhrase = razao;
            ctx.Response.ContentType = "application/json";
            var env = new Dictionary<string, object> { { "Success", ok }, { "Message", msg ?? "" }, { "Dados", dados } };
            await ctx.Response.WriteAsync(JsonSerializer.Serialize(env, Opcoes));
        }

        static async Task Tratar(HttpContext ctx, Store store, string esperado)
        {
            string caminho = ctx.Request.Path.HasValue ? ctx.Request.Path.Value : "";
            const string prefixo = "/api/Primavera/";
            if (!caminho.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
            {
                await Escrever(ctx, 404, "Rota desconhecida", false, "Rota desconhecida: " + caminho, null);
                return;
            }
            if (!string.Equals(ctx.Request.Headers["Authorization"].ToString().Trim(), esperado, StringComparison.Ordinal))
            {
                ctx.Response.Headers["WWW-Authenticate"] = "Basic realm=\"ServicoFaturacao\"";
                await Escrever(ctx, 401, "Credenciais invalidas", false, "Credenciais inválidas (NIF ou segredo)", null);
                return;
            }
            string corpo;
            using (var r = new StreamReader(ctx.Request.Body, Encoding.UTF8)) corpo = await r.ReadToEndAsync();
            var p = new Pedido(ctx.Request, caminho.Substring(prefixo.Length), corpo);
            Resposta res;
            try
            {
                lock (store.Lock) res = Api.Despachar(p, store);
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is XmlException || e is InvalidCastException || e is InvalidOperationException)
            {
                res = Resposta.Erro("Pedido inválido: " + e.Message);
            }
            if (res == null)
            {
                await Escrever(ctx, 404, "Rota desconhecida", false, "Rota desconhecida: " + ctx.Request.Method + " " + caminho, null);
                return;
            }
            await Escrever(ctx, 200, null, res.Success, res.Message, res.Dados);
        }
    }

    internal sealed class Resposta
    {
        public bool Success;
        public string Message = "";
        public object Dados;
        public static Resposta Ok(object dados) { return new Resposta { Success = true, Dados = dados }; }
        public static Resposta Erro(string msg) { return new Resposta { Success = false, Message = msg }; }
        /// <summary>Bytes go as a JSON array of integers 0-255 (a base64 string breaks the client).</summary>
        public static Resposta Bytes(byte[] b) { return Ok(b.Select(x => (int)x).ToArray()); }
    }

    /// <summary>One request: path segments after api/Primavera/ (empty segments dropped, so a
    /// trailing slash or "//" does not matter), headers, query and body.</summary>
    internal sealed class Pedido
    {
        readonly HttpRequest req;
        public readonly string Metodo, Corpo;
        public readonly string[] Seg;
        public string[] Args = new string[0];

        public Pedido(HttpRequest req, string resto, string corpo)
        {
            this.req = req;
            Metodo = req.Method.ToUpperInvariant();
            Seg = resto.Split('/', StringSplitOptions.RemoveEmptyEntries);
            Corpo = corpo ?? "";
        }

        /// <summary>Literal segments match ignoring case; {x} takes one segment; ** takes the rest.</summary>
        public bool E(string metodo, string padrao)
        {
            if (metodo != Metodo) return false;
            string[] ps = padrao.Split('/');
            var a = new List<string>();
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i] == "**") { a.Add(string.Join("/", Seg.Skip(i))); Args = a.ToArray(); return true; }
                if (i >= Seg.Length) return false;
                if (ps[i].StartsWith("{")) a.Add(Seg[i]);
                else if (!string.Equals(ps[i], Seg[i], StringComparison.OrdinalIgnoreCase)) return false;
            }
            if (ps.Length != Seg.Length) return false;
            Args = a.ToArray();
            return true;
        }

        public string H(string nome) { string v = req.Headers[nome].ToString(); return v == "" ? null : v; }
        public string Q(string nome) { string v = req.Query[nome].ToString(); return v == "" ? null : v; }
        public JsonNode Json() { return Corpo.Trim() == "" ? null : JsonNode.Parse(Corpo); }
    }

    /// <summary>Lenient readers of request JSON: names exact first, then ignoring case.</summary>
    internal static class J
    {
        public static JsonNode Get(JsonNode n, string nome)
        {
            if (!(n is JsonObject o)) return null;
            if (o.TryGetPropertyValue(nome, out JsonNode v)) return v;
            foreach (KeyValuePair<string, JsonNode> kv in o) if (string.Equals(kv.Key, nome, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        public static string Texto(JsonNode v)
        {
            if (!(v is JsonValue jv)) return null;
            switch (jv.GetValueKind())
            {
                case JsonValueKind.String: return jv.GetValue<string>();
                case JsonValueKind.Null: return null;
                default: return jv.ToJsonString();
            }
        }

        public static string S(JsonNode n, string nome) { return Texto(Get(n, nome)); }
        public static double D(JsonNode n, string nome) { return ParseNum(S(n, nome)); }
        public static int I(JsonNode n, string nome) { return ParseInt(S(n, nome)); }
        public static DateTime T(JsonNode n, string nome) { return ParseDate(S(n, nome)); }
        public static bool B(JsonNode n, string nome, bool porDefeito)
        {
            string s = S(n, nome);
            return s != null && bool.TryParse(s.Trim(), out bool b) ? b : porDefeito;
        }

        public static double ParseNum(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            s = s.Trim();
            if (!s.Contains('.') && s.Contains(',')) s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }

        public static int ParseInt(string s) { return (int)Math.Round(ParseNum(s)); }

        static readonly Regex MsDate = new Regex(@"^\\?/?Date\((-?\d+)([+-]\d{4})?\)\\?/?$");

        /// <summary>"/Date(ms+hhmm)/" (UTC instant plus the client's offset: gives its wall clock),
        /// "/Date(ms)/", ISO without offset (kept as is), ISO with Z or offset (converted to this
        /// machine's local time, the client's in the tests).</summary>
        public static DateTime ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return DateTime.MinValue;
            s = s.Trim();
            Match m = MsDate.Match(s);
            if (m.Success)
            {
                long ms = long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (ms <= -62135596800000) return DateTime.MinValue;
                DateTime t = DateTime.SpecifyKind(DateTime.UnixEpoch.AddMilliseconds(ms), DateTimeKind.Unspecified);
                if (m.Groups[2].Success)
                {
                    string o = m.Groups[2].Value;
                    int sinal = o[0] == '-' ? -1 : 1;
                    t = t.AddHours(sinal * int.Parse(o.Substring(1, 2), CultureInfo.InvariantCulture)).AddMinutes(sinal * int.Parse(o.Substring(3, 2), CultureInfo.InvariantCulture));
                }
                return t;
            }
            bool comZona = s.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(s, @"T.*[+-]\d{2}:?\d{2}$");
            if (comZona && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset dto))
                return DateTime.SpecifyKind(dto.LocalDateTime, DateTimeKind.Unspecified);
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)) return DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
            throw new FormatException("Data inválida: " + s);
        }

        /// <summary>Culture-formatted text (the SAF-T query): this machine's culture first, then others.</summary>
        public static bool ParseDataLivre(string s, out DateTime d)
        {
            d = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(s)) return false;
            foreach (CultureInfo c in new[] { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture, new CultureInfo("pt-PT"), new CultureInfo("en-US") })
                if (DateTime.TryParse(s, c, DateTimeStyles.AllowWhiteSpaces, out d)) return true;
            return DateTime.TryParseExact(s.Trim(), new[] { "yyyyMMdd", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>A yyyyMMdd header (datainicio/datafim); missing means open.</summary>
        public static DateTime DataCabecalho(string s, DateTime porDefeito)
        {
            if (string.IsNullOrWhiteSpace(s)) return porDefeito;
            if (DateTime.TryParseExact(s.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)) return d;
            return ParseDataLivre(s, out d) ? d : throw new FormatException("Data inválida: " + s);
        }
    }

    /// <summary>Minimal valid PDF 1.4 (one page, Helvetica text, correct xref) and SAF-T XML.</summary>
    internal static class Ficheiros
    {
        public static byte[] Pdf(IList<string> linhas, bool a5)
        {
            int largura = a5 ? 420 : 595, altura = a5 ? 595 : 842;
            var c = new StringBuilder();
            c.Append("BT /F1 10 Tf 14 TL 40 ").Append(altura - 50).Append(" Td\n");
            foreach (string l in linhas.Take((altura - 80) / 14))
                c.Append('(').Append((l ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ")).Append(") Tj T*\n");
            c.Append("ET\n");
            byte[] conteudo = Encoding.Latin1.GetBytes(c.ToString());
            var objs = new List<byte[]>
            {
                Encoding.Latin1.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
                Encoding.Latin1.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
                Encoding.Latin1.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + largura + " " + altura + "] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>"),
                Encoding.Latin1.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
                Encoding.Latin1.GetBytes("<< /Length " + conteudo.Length + " >>\nstream\n").Concat(conteudo).Concat(Encoding.Latin1.GetBytes("endstream")).ToArray()
            };
            var ms = new MemoryStream();
            void W(string s) { byte[] b = Encoding.Latin1.GetBytes(s); ms.Write(b, 0, b.Length); }
            W("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            var pos = new List<long>();
            for (int i = 0; i < objs.Count; i++)
            {
                pos.Add(ms.Position);
                W((i + 1) + " 0 obj\n");
                ms.Write(objs[i], 0, objs[i].Length);
                W("\nendobj\n");
            }
            long xref = ms.Position;
            W("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long p in pos) W(p.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            W("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return ms.ToArray();
        }

        /// <summary>A small SAF-T (PT 1.04) with the stored documents dated in [di, df].</summary>
        public static byte[] Saft(Store st, DateTime di, DateTime df, int tipo)
        {
            List<Doc> docs = st.Docs.Where(d => d.DataDoc.Date >= di.Date && d.DataDoc.Date <= df.Date).OrderBy(d => d.DataDoc).ThenBy(d => d.Nome).ToList();
            List<Doc> vendas = docs.Where(d => !d.Liquidacao && st.Natureza(d.Tipo) != "" && !new[] { "FAC", "RGC" }.Contains(d.Tipo)).ToList();
            List<Doc> recibos = docs.Where(d => d.Liquidacao).ToList();
            string F(double v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }
            var ms = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                const string ns = "urn:OECD:StandardAuditFile-Tax:PT_1.04_01";
                w.WriteStartElement("AuditFile", ns);
                w.WriteStartElement("Header", ns);
                w.WriteElementString("AuditFileVersion", ns, "1.04_01");
                w.WriteElementString("TaxRegistrationNumber", ns, st.Nif);
                w.WriteElementString("TaxAccountingBasis", ns, tipo == 1 ? "C" : "F");
                w.WriteElementString("CompanyName", ns, st.NomeEmpresa);
                w.WriteElementString("FiscalYear", ns, di.Year.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("StartDate", ns, di.ToString("yyyy-MM-dd"));
                w.WriteElementString("EndDate", ns, df.ToString("yyyy-MM-dd"));
                w.WriteElementString("CurrencyCode", ns, "EUR");
                w.WriteElementString("DateCreated", ns, DateTime.Today.ToString("yyyy-MM-dd"));
                w.WriteElementString("ProductCompanyTaxID", ns, st.Nif);
                w.WriteEndElement();
                w.WriteStartElement("MasterFiles", ns);
                foreach (Cliente c in docs.Select(d => d.Cliente).GroupBy(c => c.Nif + "|" + c.Nome).Select(g => g.First()))
                {
                    w.WriteStartElement("Customer", ns);
                    w.WriteElementString("CustomerID", ns, c.Nif != "" ? c.Nif : c.Nome);
                    w.WriteElementString("CustomerTaxID", ns, c.Nif);
                    w.WriteElementString("CompanyName", ns, c.Nome);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteStartElement("SourceDocuments", ns);
                w.WriteStartElement("SalesInvoices", ns);
                w.WriteElementString("NumberOfEntries", ns, vendas.Count.ToString(CultureInfo.InvariantCulture));
                w.WriteElementString("TotalDebit", ns, F(vendas.Where(d => !d.Anulado && st.Natureza(d.Tipo) == "C").Sum(d => d.Total - d.TotalIva)));
                w.WriteElementString("TotalCredit", ns, F(vendas.Where(d => !d.Anulado && st.Natureza(d.Tipo) == "D").Sum(d => d.Total - d.TotalIva)));
                foreach (Doc d in vendas)
                {
                    w.WriteStartElement("Invoice", ns);
                    w.WriteElementString("InvoiceNo", ns, d.Nome);
                    w.WriteStartElement("DocumentStatus", ns);
                    w.WriteElementString("InvoiceStatus", ns, d.Anulado ? "A" : "N");
                    w.WriteEndElement();
                    w.WriteElementString("Hash", ns, d.Assinatura);
                    w.WriteElementString("InvoiceDate", ns, d.DataDoc.ToString("yyyy-MM-dd"));
                    w.WriteElementString("InvoiceType", ns, d.Tipo);
                    w.WriteElementString("SystemEntryDate", ns, d.DataGravacao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    w.WriteElementString("CustomerID", ns, d.Cliente.Nif != "" ? d.Cliente.Nif : d.Cliente.Nome);
                    int n = 0;
                    foreach (Linha l in d.Linhas.Where(l => !l.LinhaComentario))
                    {
                        w.WriteStartElement("Line", ns);
                        w.WriteElementString("LineNumber", ns, (++n).ToString(CultureInfo.InvariantCulture));
                        w.WriteElementString("ProductCode", ns, l.Referencia);
                        w.WriteElementString("ProductDescription", ns, l.Descricao);
                        w.WriteElementString("Quantity", ns, l.Quantidade.ToString(CultureInfo.InvariantCulture));
                        w.WriteElementString(st.Natureza(d.Tipo) == "C" ? "DebitAmount" : "CreditAmount", ns, F(l.Total - l.TotalIva));
                        w.WriteStartElement("Tax", ns);
                        w.WriteElementString("TaxPercentage", ns, l.Iva.ToString(CultureInfo.InvariantCulture));
                        w.WriteEndElement();
                        w.WriteEndElement();
                    }
                    w.WriteStartElement("DocumentTotals", ns);
                    w.WriteElementString("TaxPayable", ns, F(d.TotalIva));
                    w.WriteElementString("NetTotal", ns, F(d.Total - d.TotalIva));
                    w.WriteElementString("GrossTotal", ns, F(d.Total));
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteStartElement("Payments", ns);
                w.WriteElementString("NumberOfEntries", ns, recibos.Count.ToString(CultureInfo.InvariantCulture));
                foreach (Doc r in recibos)
                {
                    w.WriteStartElement("Payment", ns);
                    w.WriteElementString("PaymentRefNo", ns, r.Nome);
                    w.WriteElementString("TransactionDate", ns, r.DataDoc.ToString("yyyy-MM-dd"));
                    w.WriteElementString("PaymentStatus", ns, r.Anulado ? "A" : "N");
                    w.WriteElementString("PaymentMechanism", ns, r.ModoPag);
                    w.WriteElementString("GrossTotal", ns, F(r.Total));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            return ms.ToArray();
        }
    }
}
