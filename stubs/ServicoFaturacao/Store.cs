// Stand-in for the remote invoicing service (another program, not rebuilt here); it listens on
// 127.0.0.1 only. This file holds its in-memory state: the documents it was sent, the settlements
// between them, products and families, plus the reference tables read from seed.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ServicoFaturacao
{
    /// <summary>
    /// Keeps the service's documents in memory and tracks what each still owes through its Pendente
    /// and the Liq records that link a settling document to the one it settles. CriarDocumento
    /// checks a body, totals its lines and passes it to Registar, which numbers it within its type
    /// and series and chains its hash to the last stored document. Invoice-receipts then get an
    /// auto-settlement document, and credit notes are applied to their original. CriarRecibo lowers
    /// Pendente per listed document, and Anular reverses this by flagging the Liqs and adding their
    /// values back. Families are seeded before subfamilies, since a subfamily whose family is
    /// absent is skipped.
    /// </summary>
    internal sealed class Cliente
    {
        public string Nome = "", Nif = "", Morada = "", CodPostal = "", Localidade = "", Moeda = "", Country = "";
        public int NumProcesso;
    }

    internal sealed class Linha
    {
        public string Referencia = "", Descricao = "", CodigoIva = "", IDDoc = "", Guid = "";
        public double Valor, Quantidade, Desconto, Total, TotalIva;
        public int Iva;
        public bool LinhaComentario, IvaIncluido = true;
    }

    internal sealed class Doc
    {
        public string Id, Tipo, Serie, Exercicio, DocGuid = "", AnoEconomico = "", ModoPag = "", CondicoesPag = "",
            NumDocOriginal = "", DescricaoDoc = "", Obs = "", NifResponsavel = "", CAE = "", ContaBanc = "",
            PaisFaturacao = "", Assinatura = "", CduAno = "", CduTurma = "", CduEntFinanceira = "", AulId;
        public int Numero, RefIdAgenda, RefIdResponsavel, IdCobrancaBancaria;
        public DateTime DataDoc, DataVenc, DataGravacao, DataUltimaAct;
        public double Total, TotalIva, Pendente;
        public bool Anulado, Liquidacao;
        public Cliente Cliente = new Cliente();
        public List<Linha> Linhas = new List<Linha>();
        public string Nome { get { return Tipo + " " + Serie + "/" + Numero; } }
        public string Entidade { get { return Cliente.Nif != "" ? Cliente.Nif : Cliente.NumProcesso.ToString(CultureInfo.InvariantCulture); } }
    }

    /// <summary>One settlement: document ReciboId (a receipt, an AUL, or a credit note when Nota)
    /// settles Valor of document DocId.</summary>
    internal sealed class Liq
    {
        public string ReciboId, DocId;
        public double Valor;
        public bool Nota, Anulada;
    }

    internal sealed class Artigo
    {
        public int Id, Iva;
        public string Referencia = "", Descricao = "", IvaTexto = "", MotivoIsencao = "", Unidade = "", Familia = "", SubFamilia = "";
        public double Preco;
        public bool IvaIncluido = true;
    }

    internal sealed class Familia { public int Id; public string Codigo = "", Descricao = ""; }
    internal sealed class SubFamilia { public int Id; public string Familia = "", Codigo = "", Descricao = ""; }

    internal sealed class Store
    {
        public readonly object Lock = new object();
        public readonly string Nif;
        public readonly JsonObject Seed;
        public readonly List<Doc> Docs = new List<Doc>();
        public readonly List<Liq> Liqs = new List<Liq>();
        public readonly List<Artigo> Artigos = new List<Artigo>();
        public readonly List<Familia> Familias = new List<Familia>();
        public readonly List<SubFamilia> SubFamilias = new List<SubFamilia>();
        static readonly string[] TiposFaturaRecibo = { "FR", "FAR" };

        public Store(string nif, JsonObject seed)
        {
            Nif = nif;
            Seed = seed;
            foreach (JsonNode a in Lista("Artigos")) GuardarArtigo(a, J.S);
            foreach (JsonNode f in Lista("Familias")) GuardarFamilia(f);
            foreach (JsonNode s in Lista("SubFamilias")) GuardarSubFamilia(s);
        }

        public JsonArray Lista(string nome)
        {
            return J.Get(Seed, nome) as JsonArray ?? new JsonArray();
        }

        public string NomeEmpresa { get { return J.S(J.Get(Seed, "Empresa"), "Nome") ?? ""; } }

        static double R2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
        static string T(string s) { return (s ?? "").Trim(); }

        // ---------- reference data ----------

        IEnumerable<JsonNode> TodasSeries() { return Lista("Series").Concat(Lista("SeriesRecibos")); }

        public bool TipoConhecido(string tipo)
        {
            return TodasSeries().Any(s => string.Equals(J.S(s, "TipoDoc"), tipo, StringComparison.OrdinalIgnoreCase));
        }

        public string SeriePorDefeito(string tipo)
        {
            JsonNode s = TodasSeries().FirstOrDefault(x => string.Equals(J.S(x, "TipoDoc"), tipo, StringComparison.OrdinalIgnoreCase) && J.B(x, "PorDefeito", false))
                ?? TodasSeries().FirstOrDefault(x => string.Equals(J.S(x, "TipoDoc"), tipo, StringComparison.OrdinalIgnoreCase));
            return s == null ? "A" : (J.S(s, "Serie") ?? "A");
        }

        /// <summary>"D" (debit), "C" (credit) or "" (not in the current account, e.g. pro forma).</summary>
        public string Natureza(string tipo)
        {
            JsonNode n = Lista("TipoDocNatureza").FirstOrDefault(x => string.Equals(J.S(x, "Documento"), tipo, StringComparison.OrdinalIgnoreCase));
            return n == null ? "" : (J.S(n, "Natureza") ?? "");
        }

        public double Sinal(Doc d) { return Natureza(d.Tipo) == "C" ? -1 : 1; }

        // ---------- documents ----------

        public Doc Find(string id)
        {
            return id == null ? null : Docs.FirstOrDefault(d => string.Equals(d.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public Doc Find(string tipo, string serie, int numero)
        {
            return Docs.FirstOrDefault(d => string.Equals(d.Tipo, T(tipo), StringComparison.OrdinalIgnoreCase)
                && string.Equals(d.Serie, T(serie), StringComparison.OrdinalIgnoreCase) && d.Numero == numero);
        }

        /// <summary>By IDdoc when given, else by TipoDocumento/Serie/Numero of the body.</summary>
        public Doc Find(JsonNode b, string tipoAlternativo)
        {
            Doc d = Find(J.S(b, "IDdoc"));
            if (d != null) return d;
            int num = J.I(b, "Numero");
            return Find(J.S(b, "TipoDocumento"), J.S(b, "Serie"), num) ?? (tipoAlternativo == null ? null : Find(tipoAlternativo, J.S(b, "Serie"), num));
        }

        public IEnumerable<Liq> LiqsAtivas { get { return Liqs.Where(l => !l.Anulada); } }

        void Registar(Doc d)
        {
            if (string.IsNullOrEmpty(d.Serie)) d.Serie = SeriePorDefeito(d.Tipo);
            d.Id = Guid.NewGuid().ToString().ToUpperInvariant();
            d.Numero = Docs.Where(x => string.Equals(x.Tipo, d.Tipo, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Serie, d.Serie, StringComparison.OrdinalIgnoreCase))
                           .Select(x => x.Numero).DefaultIfEmpty(0).Max() + 1;
            d.Exercicio = d.DataDoc.Year.ToString(CultureInfo.InvariantCulture);
            d.DataGravacao = d.DataUltimaAct = Agora();
            if (d.DescricaoDoc == "") d.DescricaoDoc = d.Nome;
            // A hash chained to the previous document, like a fiscal signature (not a real one).
            string anterior = Docs.Count == 0 ? "" : Docs[Docs.Count - 1].Assinatura;
            string texto = string.Join(";", d.DataDoc.ToString("yyyy-MM-dd"), d.DataGravacao.ToString("s"), d.Nome,
                d.Total.ToString("0.00", CultureInfo.InvariantCulture), anterior);
            d.Assinatura = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(texto)));
            Docs.Add(d);
        }

        public static DateTime Agora()
        {
            DateTime n = DateTime.Now;
            return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second);
        }

        static Cliente LerCliente(JsonNode c)
        {
            var r = new Cliente();
            if (c == null) return r;
            r.Nome = T(J.S(c, "Nome")); r.Nif = T(J.S(c, "Nif")); r.Morada = T(J.S(c, "Morada"));
            r.CodPostal = T(J.S(c, "CodPostal")); r.Localidade = T(J.S(c, "Localidade"));
            r.Moeda = T(J.S(c, "Moeda")); r.Country = T(J.S(c, "Country")); r.NumProcesso = J.I(c, "NumProcesso");
            return r;
        }

        /// <summary>Line total = Valor x Quantidade (0 counts as 1), VAT included unless IvaIncluido
        /// is false. Valor is taken as the net unit price: the discount is already in it (the
        /// client sends the pre-discount price apart, as PrSD).</summary>
        static Linha LerLinha(JsonNode l)
        {
            var r = new Linha
            {
                Referencia = T(J.S(l, "Referencia")), Descricao = J.S(l, "Descricao") ?? "", CodigoIva = T(J.S(l, "CodigoIva")),
                IDDoc = T(J.S(l, "IDDoc")), Valor = J.D(l, "Valor"), Quantidade = J.D(l, "Quantidade"), Desconto = J.D(l, "Desconto"),
                Iva = J.I(l, "Iva"), LinhaComentario = J.B(l, "LinhaComentario", false), IvaIncluido = J.B(l, "IvaIncluido", true),
                Guid = T(J.S(J.Get(l, "RefLinhaAgenda"), "LinhaGuid"))
            };
            if (r.Quantidade == 0) r.Quantidade = 1;
            if (r.LinhaComentario) return r;
            double bruto = r.Valor * r.Quantidade;
            if (r.IvaIncluido) { r.Total = R2(bruto); r.TotalIva = R2(bruto - bruto / (1 + r.Iva / 100.0)); }
            else { r.TotalIva = R2(bruto * r.Iva / 100.0); r.Total = R2(bruto + r.TotalIva); }
            return r;
        }

        /// <summary>Creates a document from a Documento body. The type is the one
        /// in the body (the service code) or else the route's. An invoice-receipt gets its
        /// auto-settlement (type tipoAul); a credit note naming its original is applied to it.</summary>
        public Doc CriarDocumento(JsonNode b, string tipoRota, string tipoAul, out string erro)
        {
            erro = null;
            if (!(b is JsonObject)) { erro = "Pedido inválido: falta o documento"; return null; }
            string tipo = T(J.S(b, "TipoDocumento"));
            if (tipo == "") tipo = T(tipoRota);
            if (!TipoConhecido(tipo)) { erro = "Tipo de documento inválido: " + tipo; return null; }
            tipo = TodasSeries().Select(s => J.S(s, "TipoDoc")).First(s => string.Equals(s, tipo, StringComparison.OrdinalIgnoreCase));
            var d = new Doc
            {
                Tipo = tipo, Serie = T(J.S(b, "Serie")), Cliente = LerCliente(J.Get(b, "Cliente")),
                DataDoc = J.T(b, "DataDoc"), DataVenc = J.T(b, "DataVencimento"), DocGuid = T(J.S(b, "DocGuid")),
                AnoEconomico = T(J.S(b, "AnoEconomico")), ModoPag = T(J.S(b, "ModoPag")), CondicoesPag = T(J.S(b, "CondicoesPag")),
                NumDocOriginal = T(J.S(b, "NumDocOriginal")), DescricaoDoc = T(J.S(b, "DescricaoDoc")), Obs = J.S(b, "Obs") ?? "",
                NifResponsavel = T(J.S(b, "NifResponsavel")), CAE = T(J.S(b, "CAE")), ContaBanc = T(J.S(b, "ContaBanc")),
                PaisFaturacao = T(J.S(b, "PaisFaturacao")), CduAno = T(J.S(b, "CDU_ANO")), CduTurma = T(J.S(b, "CDU_TURMA")),
                CduEntFinanceira = T(J.S(b, "CDU_ENTFINANCEIRA")), RefIdAgenda = J.I(b, "RefIdAgenda"),
                RefIdResponsavel = J.I(b, "RefIdResponsavel"), IdCobrancaBancaria = J.I(b, "IdCobrancaBancaria")
            };
            if (J.Get(b, "LinhasDoc") is JsonArray linhas)
                foreach (JsonNode l in linhas) if (l is JsonObject) d.Linhas.Add(LerLinha(l));
            if (!d.Linhas.Any(l => !l.LinhaComentario)) { erro = "O documento não tem linhas"; return null; }
            if (d.Cliente.Nome == "" && d.Cliente.Nif == "") { erro = "O documento não tem cliente (nome ou NIF)"; return null; }
            if (d.DataDoc.Year < 1901) d.DataDoc = DateTime.Today;
            if (d.DataVenc.Year < 1901) d.DataVenc = d.DataDoc;
            d.Total = R2(d.Linhas.Sum(l => l.Total));
            d.TotalIva = R2(d.Linhas.Sum(l => l.TotalIva));
            d.Pendente = Natureza(tipo) == "" ? 0 : d.Total;
            Registar(d);

            if (TiposFaturaRecibo.Contains(tipo.ToUpperInvariant()) || (T(tipoRota).ToUpperInvariant() == "FR" && Natureza(tipo) == "D"))
            {
                string ta = string.IsNullOrWhiteSpace(tipoAul) ? "AUL" : tipoAul.Trim();
                var aul = new Doc
                {
                    Tipo = ta, Cliente = d.Cliente, DataDoc = d.DataDoc, DataVenc = d.DataDoc, Total = d.Total, ModoPag = d.ModoPag,
                    ContaBanc = d.ContaBanc, AnoEconomico = d.AnoEconomico, Liquidacao = true
                };
                aul.Linhas.Add(new Linha { Descricao = "Liquidação de " + d.Nome, Valor = d.Total, Quantidade = 1, Total = d.Total, IDDoc = d.Id });
                Registar(aul);
                Liqs.Add(new Liq { ReciboId = aul.Id, DocId = d.Id, Valor = d.Total });
                d.Pendente = 0;
                d.AulId = aul.Id;
            }
            else if (Natureza(tipo) == "C")
            {
                string idOrig = d.NumDocOriginal != "" ? d.NumDocOriginal : d.Linhas.Select(l => l.IDDoc).FirstOrDefault(x => x != "");
                Doc orig = Find(idOrig);
                if (orig != null && !orig.Anulado && Natureza(orig.Tipo) == "D" && orig.Pendente > 0)
                {
                    double v = R2(Math.Min(orig.Pendente, d.Pendente));
                    orig.Pendente = R2(orig.Pendente - v);
                    d.Pendente = R2(d.Pendente - v);
                    Liqs.Add(new Liq { ReciboId = d.Id, DocId = orig.Id, Valor = v, Nota = true });
                }
            }
            return d;
        }

        /// <summary>A receipt settling the documents of the body, each by its
        /// ValorPendente when given (capped at what is still pending), else all that is pending.
        /// Credit documents in the list count against the receipt.</summary>
        public Doc CriarRecibo(JsonNode b, string tipo, string serie, string modoPag, string conta, out string erro)
        {
            erro = null;
            if (!(b is JsonArray lista) || lista.Count == 0) { erro = "Não foram indicados documentos a liquidar"; return null; }
            tipo = string.IsNullOrWhiteSpace(tipo) ? "RE" : tipo.Trim();
            if (!TipoConhecido(tipo)) { erro = "Tipo de documento inválido: " + tipo; return null; }
            var aLiquidar = new List<KeyValuePair<Doc, double>>();
            foreach (JsonNode x in lista)
            {
                Doc d = Find(x, null);
                if (d == null) { erro = "Documento não encontrado: " + (J.S(x, "IDdoc") ?? (J.S(x, "TipoDocumento") + " " + J.S(x, "Serie") + "/" + J.S(x, "Numero"))); return null; }
                if (d.Anulado) { erro = "O documento " + d.Nome + " está anulado"; return null; }
                if (d.Pendente <= 0 || aLiquidar.Any(p => p.Key == d)) { erro = "O documento " + d.Nome + " não tem valor pendente"; return null; }
                double v = J.D(x, "ValorPendente");
                v = v > 0 ? Math.Min(v, d.Pendente) : d.Pendente;
                aLiquidar.Add(new KeyValuePair<Doc, double>(d, R2(v)));
            }
            double total = R2(aLiquidar.Sum(p => Sinal(p.Key) * p.Value));
            if (total <= 0) { erro = "O valor do recibo tem de ser positivo"; return null; }
            Doc primeiro = aLiquidar[0].Key;
            var rec = new Doc
            {
                Tipo = TodasSeries().Select(s => J.S(s, "TipoDoc")).First(s => string.Equals(s, tipo, StringComparison.OrdinalIgnoreCase)),
                Serie = T(serie), Cliente = primeiro.Cliente, DataDoc = DateTime.Today, DataVenc = DateTime.Today, Total = total,
                ModoPag = T(modoPag), ContaBanc = T(conta), AnoEconomico = primeiro.AnoEconomico, Liquidacao = true
            };
            foreach (var p in aLiquidar)
                rec.Linhas.Add(new Linha { Descricao = "Liquidação de " + p.Key.Nome, Valor = p.Value, Quantidade = 1, Total = R2(Sinal(p.Key) * p.Value), IDDoc = p.Key.Id });
            Registar(rec);
            foreach (var p in aLiquidar)
            {
                p.Key.Pendente = R2(p.Key.Pendente - p.Value);
                p.Key.DataUltimaAct = rec.DataGravacao;
                Liqs.Add(new Liq { ReciboId = rec.Id, DocId = p.Key.Id, Valor = p.Value });
            }
            return rec;
        }

        /// <summary>Cancels a document. A document still settled by a live
        /// receipt or credit note is refused; cancelling a receipt (or AUL, or credit note) gives
        /// back what it settled; cancelling an invoice-receipt cancels its AUL too.</summary>
        public string Anular(Doc d)
        {
            if (d.Anulado) return "O documento " + d.Nome + " já está anulado";
            List<Liq> contra = LiqsAtivas.Where(l => l.DocId == d.Id && l.ReciboId != d.AulId).ToList();
            if (contra.Count > 0)
                return "O documento " + d.Nome + " tem liquidações ativas: " + string.Join(", ", contra.Select(l => Find(l.ReciboId).Nome));
            foreach (Liq l in LiqsAtivas.Where(l => l.ReciboId == d.Id).ToList())
            {
                l.Anulada = true;
                Doc alvo = Find(l.DocId);
                if (alvo != null && !alvo.Anulado) { alvo.Pendente = R2(alvo.Pendente + l.Valor); alvo.DataUltimaAct = Agora(); }
            }
            Doc aul = Find(d.AulId);
            if (aul != null && !aul.Anulado)
            {
                aul.Anulado = true;
                aul.DataUltimaAct = Agora();
                foreach (Liq l in LiqsAtivas.Where(l => l.ReciboId == aul.Id)) l.Anulada = true;
            }
            d.Anulado = true;
            d.Pendente = 0;
            d.DataUltimaAct = Agora();
            return null;
        }

        /// <summary>Receipt dates of the live settlements of a document.</summary>
        public List<DateTime> DatasRecebimento(Doc d)
        {
            return LiqsAtivas.Where(l => l.DocId == d.Id && !l.Nota).Select(l => Find(l.ReciboId)).Where(r => r != null)
                             .Select(r => r.DataDoc).OrderBy(x => x).ToList();
        }

        // ---------- products and families ----------

        /// <summary>Insert or update by Referencia; get reads one field of the body.</summary>
        public Artigo GuardarArtigo(JsonNode src, Func<JsonNode, string, string> get)
        {
            return GuardarArtigo(n => get(src, n));
        }

        public Artigo GuardarArtigo(Func<string, string> get)
        {
            string referencia = T(get("Referencia"));
            if (referencia == "") return null;
            Artigo a = Artigos.FirstOrDefault(x => string.Equals(x.Referencia, referencia, StringComparison.OrdinalIgnoreCase));
            if (a == null)
            {
                a = new Artigo { Referencia = referencia };
                int id = J.ParseInt(get("Id"));
                a.Id = id > 0 && !Artigos.Any(x => x.Id == id) ? id : Artigos.Select(x => x.Id).DefaultIfEmpty(0).Max() + 1;
                Artigos.Add(a);
            }
            a.Descricao = get("Descricao") ?? a.Descricao;
            a.Preco = J.ParseNum(get("Preco"));
            a.Iva = J.ParseInt(get("Iva"));
            a.IvaTexto = get("IvaTexto") ?? a.Iva.ToString(CultureInfo.InvariantCulture);
            a.MotivoIsencao = get("MotivoIsencao") ?? "";
            a.Unidade = get("Unidade") ?? "";
            string ivaInc = get("IvaIncluido");
            a.IvaIncluido = string.IsNullOrWhiteSpace(ivaInc) || !bool.TryParse(ivaInc.Trim(), out bool inc) || inc;
            a.Familia = T(get("Familia"));
            a.SubFamilia = T(get("SubFamilia"));
            return a;
        }

        public bool ArtigoEmUso(Artigo a)
        {
            return Docs.Any(d => d.Linhas.Any(l => string.Equals(l.Referencia, a.Referencia, StringComparison.OrdinalIgnoreCase)));
        }

        public Familia GuardarFamilia(JsonNode f)
        {
            string cod = T(J.S(f, "Familia"));
            if (cod == "") return null;
            Familia x = Familias.FirstOrDefault(y => string.Equals(y.Codigo, cod, StringComparison.OrdinalIgnoreCase));
            if (x == null) { x = new Familia { Id = Familias.Select(y => y.Id).DefaultIfEmpty(0).Max() + 1, Codigo = cod }; Familias.Add(x); }
            x.Descricao = J.S(f, "Descricao") ?? "";
            return x;
        }

        public SubFamilia GuardarSubFamilia(JsonNode s)
        {
            string fam = T(J.S(s, "Familia")), cod = T(J.S(s, "SubFamilia"));
            if (cod == "" || !Familias.Any(f => string.Equals(f.Codigo, fam, StringComparison.OrdinalIgnoreCase))) return null;
            SubFamilia x = SubFamilias.FirstOrDefault(y => string.Equals(y.Familia, fam, StringComparison.OrdinalIgnoreCase) && string.Equals(y.Codigo, cod, StringComparison.OrdinalIgnoreCase));
            if (x == null) { x = new SubFamilia { Id = SubFamilias.Select(y => y.Id).DefaultIfEmpty(0).Max() + 1, Familia = fam, Codigo = cod }; SubFamilias.Add(x); }
            x.Descricao = J.S(s, "Descricao") ?? "";
            return x;
        }
    }
}
