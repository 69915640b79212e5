// Stand-in for the remote invoicing service (another program, not rebuilt here); it listens on
// 127.0.0.1 only. This file is the dispatch table (literal routes before the ones with a
// parameter, as in shared/reference/service-contract.md) and the views of the stored documents,
// written with the exact C# property names the client deserializes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace ServicoFaturacao
{
    internal static class Api
    {
        static readonly DateTime Min = DateTime.MinValue, Max = DateTime.MaxValue;

        /// <summary>null = no such route (answered 404).</summary>
        public static Resposta Despachar(Pedido p, Store st)
        {
            // ---- products ----
            if (p.E("GET", "Produtos/GetLista")) return Resposta.Ok(st.Artigos.Select(a => ArtigoOut(a, st.ArtigoEmUso(a))).ToList());
            if (p.E("GET", "Produtos/Get/Todos")) return Resposta.Ok(st.Artigos.Select(a => ArtigoOut(a, null)).ToList());
            if (p.E("POST", "Produtos/Get/Lista"))
            {
                var ids = ((p.Json() as JsonArray) ?? new JsonArray()).Select(J.Texto).Where(x => x != null).Select(x => x.Trim()).ToList();
                return Resposta.Ok(st.Artigos.Where(a => ids.Contains(a.Id.ToString(CultureInfo.InvariantCulture)) || ids.Contains(a.Referencia, StringComparer.OrdinalIgnoreCase))
                                             .Select(a => ArtigoOut(a, null)).ToList());
            }
            if (p.E("POST", "Produtos/Novo"))
            {
                Artigo a = st.GuardarArtigo(p.Json(), J.S);
                return a == null ? Resposta.Erro("Artigo sem referência") : Resposta.Ok(ArtigoOut(a, null));
            }
            if (p.E("GET", "Produtos/{cod}"))
            {
                Artigo a = AcharArtigo(st, p.Args[0]);
                return a == null ? Resposta.Erro("Artigo não encontrado: " + p.Args[0]) : Resposta.Ok(ArtigoOut(a, null));
            }
            if (p.E("DELETE", "Produtos/{cod}"))
            {
                Artigo a = AcharArtigo(st, p.Args[0]);
                if (a == null) return Resposta.Erro("Artigo não encontrado: " + p.Args[0]);
                if (st.ArtigoEmUso(a)) return Resposta.Erro("O artigo " + a.Referencia + " está em uso em documentos");
                st.Artigos.Remove(a);
                return Resposta.Ok(a.Referencia);
            }

            // ---- families (inferred routes; Dados is the code as a string) ----
            if (p.E("GET", "Familias")) return Resposta.Ok(st.Familias.Select(f => new { f.Id, Familia = f.Codigo, f.Descricao }).ToList());
            if (p.E("GET", "SubFamilias")) return Resposta.Ok(st.SubFamilias.Select(s => new { s.Id, s.Familia, SubFamilia = s.Codigo, s.Descricao }).ToList());
            if (p.E("POST", "Familias/Novo"))
            {
                Familia f = st.GuardarFamilia(p.Json());
                return f == null ? Resposta.Erro("Família sem código") : Resposta.Ok(f.Codigo);
            }
            if (p.E("POST", "SubFamilias/Novo"))
            {
                JsonNode b = p.Json();
                if (string.IsNullOrWhiteSpace(J.S(b, "SubFamilia"))) return Resposta.Erro("Subfamília sem código");
                SubFamilia s = st.GuardarSubFamilia(b);
                return s == null ? Resposta.Erro("A família " + J.S(b, "Familia") + " não existe") : Resposta.Ok(s.Codigo);
            }
            if (p.E("DELETE", "Familias/{f}"))
            {
                Familia f = st.Familias.FirstOrDefault(x => string.Equals(x.Codigo, p.Args[0], StringComparison.OrdinalIgnoreCase));
                if (f == null) return Resposta.Erro("A família " + p.Args[0] + " não existe");
                st.Familias.Remove(f);
                st.SubFamilias.RemoveAll(s => string.Equals(s.Familia, f.Codigo, StringComparison.OrdinalIgnoreCase));
                return Resposta.Ok(f.Codigo);
            }
            if (p.E("DELETE", "SubFamilias/{f}/{s}"))
            {
                SubFamilia s = st.SubFamilias.FirstOrDefault(x => string.Equals(x.Familia, p.Args[0], StringComparison.OrdinalIgnoreCase) && string.Equals(x.Codigo, p.Args[1], StringComparison.OrdinalIgnoreCase));
                if (s == null) return Resposta.Erro("A subfamília " + p.Args[0] + "/" + p.Args[1] + " não existe");
                st.SubFamilias.Remove(s);
                return Resposta.Ok(s.Codigo);
            }

            // ---- documents: GET, literal routes first ----
            if (p.E("GET", "Documentosv2/FaturaRecibo/{id}/**")) return Imprimir(p, st);
            if (p.E("GET", "Documentosv2/Pendentes/LinhasDocPendentes")) return Resposta.Ok(LinhasPendentes(p, st, null));
            if (p.E("GET", "Documentosv2/Pendentes/LinhasDocPendentes/{nif}")) return Resposta.Ok(LinhasPendentes(p, st, p.Args[0]));
            if (p.E("GET", "Documentosv2/Pendentes/{id}/**")) return Imprimir(p, st);
            if (p.E("GET", "Documentosv2/Recibos/LinhasSemValores"))
            {
                DateTime di = J.DataCabecalho(p.H("datainicio"), Min), df = J.DataCabecalho(p.H("datafim"), Max);
                return Resposta.Ok(LinhasLiq(st, r => r.DataDoc.Date >= di && r.DataDoc.Date <= df));
            }
            if (p.E("GET", "Documentosv2/Recibos/Rep/{tipo}"))
                return Resposta.Ok(LinhasLiq(st, r => string.Equals(r.Tipo, p.Args[0], StringComparison.OrdinalIgnoreCase)));
            if (p.E("GET", "Documentosv2/Recibos/{id}")) return Imprimir(p, st);
            if (p.E("GET", "Documentosv2/exp/saft"))
            {
                if (!J.ParseDataLivre(p.Q("di"), out DateTime di) || !J.ParseDataLivre(p.Q("df"), out DateTime df))
                    return Resposta.Erro("Datas inválidas: di=" + p.Q("di") + " df=" + p.Q("df"));
                return Resposta.Bytes(Ficheiros.Saft(st, di, df, J.ParseInt(p.Q("tipo"))));
            }
            if (p.E("GET", "Documentosv2/Dados/{tipo}/{serie}/{num}"))
            {
                Doc d = st.Find(p.Args[0], p.Args[1], J.ParseInt(p.Args[2]));
                return d == null ? Resposta.Erro("Documento não encontrado: " + string.Join(" ", p.Args)) : Resposta.Ok(DocOut(st, d));
            }
            if (p.E("GET", "Documentosv2/ExtratoCC"))
            {
                string nif = (p.Q("NIF") ?? "").Trim();
                DateTime di = J.DataCabecalho(p.H("datainicio"), Min), df = J.DataCabecalho(p.H("datafim"), Max);
                return Resposta.Ok(Extrato(st, d => (nif == "" || d.Cliente.Nif == nif) && d.DataDoc.Date >= di && d.DataDoc.Date <= df).Select(r => ExtratoOut(st, r)).ToList());
            }
            if (p.E("GET", "Documentosv2/ExtratoCCGeral")) return Resposta.Ok(ContaCorrente(st, d => true, false));
            if (p.E("GET", "Documentosv2/ExtratoCCGeral/{nif}")) return Resposta.Ok(ContaCorrente(st, d => d.Cliente.Nif == p.Args[0].Trim(), false));
            if (p.E("GET", "Documentosv2/TipoDoc/{id}"))
            {
                Doc d = st.Find(p.Args[0]);
                return d == null ? Resposta.Erro("Documento não encontrado: " + p.Args[0]) : Resposta.Ok(d.Tipo);
            }
            if (p.E("GET", "Documentosv2/TipoDoc")) return Resposta.Ok(st.Docs.ToDictionary(d => d.Id, d => d.Tipo));
            if (p.E("GET", "Documentosv2/Series/Lista")) return Resposta.Ok(Series(st.Lista("Series")));
            if (p.E("GET", "Documentosv2/SeriesRecibos/Lista")) return Resposta.Ok(Series(st.Lista("SeriesRecibos")));
            if (p.E("GET", "Documentosv2/LinhasDocumentos"))
            {
                DateTime di = J.DataCabecalho(p.H("datainicio"), Min), df = J.DataCabecalho(p.H("datafim"), Max);
                return Resposta.Ok(st.Docs.Where(d => !d.Liquidacao && d.DataDoc.Date >= di && d.DataDoc.Date <= df).SelectMany(d => LinhasOut(st, d)).ToList());
            }
            if (p.E("GET", "Documentosv2/EstadoDocumentos"))
                return Resposta.Ok(st.Docs.Where(d => d.Anulado || (st.Natureza(d.Tipo) == "D" && d.Pendente <= 0.005))
                                          .Select(d => new { Documento = d.Nome, IdCabecDoc = d.Id, Estado = d.Anulado ? "A" : "T", d.Anulado }).ToList());
            if (p.E("GET", "Documentosv2/TipoDocNatureza")) return Resposta.Ok(st.Lista("TipoDocNatureza"));
            if (p.E("GET", "Documentosv2/CAE")) return Resposta.Ok(st.Lista("CAE"));
            if (p.E("GET", "Documentosv2/ModosPagamento")) return Resposta.Ok(st.Lista("ModosPagamento"));
            if (p.E("GET", "Documentosv2/codigosIVA")) return Resposta.Ok(st.Lista("CodigosIVA"));
            if (p.E("GET", "Documentosv2/ContasBancarias")) return Resposta.Ok(st.Lista("ContasBancarias"));
            if (p.E("GET", "Documentosv2/GetNotasLancamento"))
            {
                string[] tipos = { p.H("tipofac") ?? "FAC", p.H("tiporgc") ?? "RGC" };
                return Resposta.Ok(Extrato(st, d => tipos.Contains(d.Tipo, StringComparer.OrdinalIgnoreCase)).Select(r => ExtratoOut(st, r)).ToList());
            }
            if (p.E("GET", "Documentosv2/PendentesParaMultas"))
                return Resposta.Ok(st.Docs.Where(d => !d.Anulado && st.Natureza(d.Tipo) == "D" && d.Pendente > 0).OrderBy(d => d.DataVenc).Select(d => new
                {
                    IdDoc = d.Id, Documento = d.Nome, d.Total, d.Pendente, d.DataDoc, DataVenc = d.DataVenc,
                    DataDocStr = d.DataDoc.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), DataVencStr = d.DataVenc.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                    d.Cliente.Nif, TipoDoc = d.Tipo, d.Serie, d.Numero, ValorAPagar = d.Pendente, NomeCliente = d.Cliente.Nome, d.ModoPag,
                    NomeEmpresa = st.NomeEmpresa, LinhasPendentes = LinhasOut(st, d)
                }).ToList());
            if (p.E("GET", "Documentosv2/Liquidacoes")) return Resposta.Ok(Liquidacoes(st, null));
            if (p.E("GET", "Documentosv2/Liquidacoes/entidade/{cod}")) return Resposta.Ok(Liquidacoes(st, p.Args[0]));
            if (p.E("GET", "Documentosv2/LinhasLiquidacoes")) return Resposta.Ok(LinhasLiquidacao(st, null));
            if (p.E("GET", "Documentosv2/LinhasLiquidacoes/entidade/{cod}")) return Resposta.Ok(LinhasLiquidacao(st, p.Args[0]));
            if (p.E("GET", "Documentosv2/Agendas/Anoletivo/{ano}"))
                return Resposta.Ok(st.Docs.Where(d => d.AnoEconomico == p.Args[0].Trim()).Select(d => HistoricoOut(st, d)).ToList());
            if (p.E("GET", "Documentosv2/{id}/**")) return Imprimir(p, st);

            // ---- documents: POST, literal routes first, then POST Documentosv2/{TipoDoc} ----
            if (p.E("POST", "Documentosv2/Pendentes"))
            {
                Doc d = st.CriarDocumento(p.Json(), null, null, out string erro);
                return d == null ? Resposta.Erro(erro) : Resposta.Ok(DocOut(st, d));
            }
            if (p.E("POST", "Documentosv2/Recibos/Anular"))
            {
                JsonNode b = p.Json();
                Doc d = st.Find(b, "RE");
                if (d == null || !d.Liquidacao) return Resposta.Erro("Recibo não encontrado: " + J.S(b, "TipoDocumento") + " " + J.S(b, "Serie") + "/" + J.S(b, "Numero"));
                string erro = st.Anular(d);
                return erro == null ? Resposta.Ok(d.Nome + " anulado") : Resposta.Erro(erro);
            }
            if (p.E("POST", "Documentosv2/Recibos"))
            {
                Doc r = st.CriarRecibo(p.Json(), p.H("tipodoc"), p.H("serie"), p.H("modopag"), p.H("Contabanc"), out string erro);
                return r == null ? Resposta.Erro(erro) : Resposta.Ok(DocOut(st, r));
            }
            if (p.E("POST", "Documentosv2/verificar"))
            {
                var guids = ((p.Json() as JsonArray) ?? new JsonArray()).Select(g => g is JsonObject ? J.S(g, "Guid") : J.Texto(g))
                                                                      .Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim()).Distinct().ToList();
                var res = new List<object>();
                foreach (string g in guids)
                    foreach (Doc d in st.Docs.Where(d => !d.Anulado && (string.Equals(d.DocGuid, g, StringComparison.OrdinalIgnoreCase) || d.Linhas.Any(l => string.Equals(l.Guid, g, StringComparison.OrdinalIgnoreCase)))))
                        res.Add(new { TipoDoc = d.Tipo, d.Serie, d.Numero, IDdoc = d.Id, LinhaAgGuid = g, Mensagem = "", Sucesso = true, Valor = d.Total });
                return Resposta.Ok(res);
            }
            if (p.E("POST", "Documentosv2/recuperar/AUL/FR"))
            {
                JsonNode b = p.Json();
                Doc fr = st.Find(b, "FR");
                Doc aul = fr == null ? null : st.Find(fr.AulId);
                if (aul == null) return Resposta.Erro("Auto-liquidação não encontrada para " + J.S(b, "TipoDocumento") + " " + J.S(b, "Serie") + "/" + J.S(b, "Numero"));
                return Resposta.Ok(LiqOut(aul));
            }
            if (p.E("POST", "Documentosv2/Documentos/Anula") || p.E("POST", "Documentosv2/Documentos/AnulaNotaLancamento"))
            {
                Doc d = st.Find(p.H("IdDoc"));
                if (d == null) return Resposta.Erro("Documento não encontrado: " + p.H("IdDoc"));
                string erro = st.Anular(d);
                return erro == null ? Resposta.Ok(d.Nome + " anulado") : Resposta.Erro(erro);
            }
            if (p.E("POST", "Documentosv2/DataUtltimodocumentoPorSerie") || p.E("POST", "Documentosv2/DataUtltimodocumentoPorSerie/{tipo}"))
                return Resposta.Ok(UltimasDatas(st, p.Args.Length > 0 ? p.Args[0] : null, p.Json() as JsonArray));
            if (p.E("POST", "Documentosv2/GetValorPendente"))
            {
                var ids = ((p.Json() as JsonArray) ?? new JsonArray()).Select(J.Texto).ToList();
                return Resposta.Ok(ids.Select(i => st.Find(i)).Where(d => d != null).Select(d => new { IdDoc = d.Id, Documento = d.Nome, Valor = d.Pendente }).ToList());
            }
            if (p.E("POST", "Documentosv2/Historico"))
                return Resposta.Ok(st.Docs.Where(Filtro(p.Json())).Select(d => HistoricoOut(st, d)).ToList());
            if (p.E("POST", "Documentosv2/ExtratoCCGeral/v2")) return Resposta.Ok(ContaCorrente(st, Filtro(p.Json()), true));
            if (p.E("POST", "Documentosv2/{tipo}"))
            {
                Doc d = st.CriarDocumento(p.Json(), p.Args[0], p.H("tipoaul"), out string erro);
                return d == null ? Resposta.Erro(erro) : Resposta.Ok(DocOut(st, d));
            }
            return null;
        }

        static Artigo AcharArtigo(Store st, string cod)
        {
            return st.Artigos.FirstOrDefault(a => string.Equals(a.Referencia, cod, StringComparison.OrdinalIgnoreCase))
                ?? st.Artigos.FirstOrDefault(a => a.Id.ToString(CultureInfo.InvariantCulture) == cod);
        }

        /// <summary>Artigos; with emUso given, ArtigoExterno (which adds EmUso).</summary>
        static object ArtigoOut(Artigo a, bool? emUso)
        {
            var o = new Dictionary<string, object>
            {
                { "Id", a.Id }, { "Descricao", a.Descricao }, { "Referencia", a.Referencia }, { "Preco", a.Preco }, { "Iva", a.Iva },
                { "IvaTexto", a.IvaTexto }, { "MotivoIsencao", a.MotivoIsencao }, { "Unidade", a.Unidade }, { "IvaIncluido", a.IvaIncluido },
                { "Familia", a.Familia }, { "SubFamilia", a.SubFamilia }
            };
            if (emUso.HasValue) o["EmUso"] = emUso.Value;
            return o;
        }

        static List<object> Series(JsonArray seed)
        {
            int ano = DateTime.Today.Year;
            return seed.Select(s => (object)new
            {
                TipoDoc = J.S(s, "TipoDoc"), Serie = J.S(s, "Serie"), Descricao = J.S(s, "Descricao") ?? "",
                DataInicial = new DateTime(ano, 1, 1), DataFinal = new DateTime(ano, 12, 31)
            }).ToList();
        }

        // ---------- prints ----------

        static Resposta Imprimir(Pedido p, Store st)
        {
            Doc d = st.Find(p.Args[0]);
            if (d == null) return Resposta.Erro("Documento não encontrado: " + p.Args[0]);
            int via = J.ParseInt(p.Q("Via"));
            var l = new List<string>
            {
                st.NomeEmpresa + " - NIF " + st.Nif,
                d.Nome + (d.Anulado ? " (ANULADO)" : "") + " - " + (via <= 1 ? "Original" : via == 2 ? "Duplicado" : via + ".ª via"),
                "Data: " + d.DataDoc.ToString("dd-MM-yyyy") + "   Vencimento: " + d.DataVenc.ToString("dd-MM-yyyy"),
                "Cliente: " + d.Cliente.Nome + "   NIF: " + d.Cliente.Nif,
                ""
            };
            foreach (Linha x in d.Linhas)
                l.Add(x.LinhaComentario ? x.Descricao : x.Descricao + "  " + x.Quantidade.ToString(CultureInfo.InvariantCulture) + " x " + x.Valor.ToString("0.00", CultureInfo.InvariantCulture) + "  IVA " + x.Iva + "%  = " + x.Total.ToString("0.00", CultureInfo.InvariantCulture));
            l.Add("");
            l.Add("Total: " + d.Total.ToString("0.00", CultureInfo.InvariantCulture) + "   IVA: " + d.TotalIva.ToString("0.00", CultureInfo.InvariantCulture));
            if (!string.IsNullOrWhiteSpace(p.H("IBAN"))) l.Add("IBAN: " + p.H("IBAN"));
            if (p.Args.Length > 1 && p.Args[1] != "") l.Add("Taxas: " + p.Args[1].Replace("/", " / "));
            if (string.Equals(p.H("ComLogotipo"), "True", StringComparison.OrdinalIgnoreCase)) l.Insert(0, "[logotipo]");
            return Resposta.Bytes(Ficheiros.Pdf(l, p.Q("A5") == "1"));
        }

        // ---------- documents ----------

        static object ClienteOut(Cliente c)
        {
            return new { c.Nome, c.Nif, c.Morada, c.CodPostal, c.Localidade, c.Moeda, c.Country, c.NumProcesso };
        }

        static object LiqOut(Doc a)
        {
            return new { IDdoc = a.Id, TipoDocumento = a.Tipo, a.Serie, a.Numero, a.Exercicio, a.DataDoc, TotalDocumento = a.Total };
        }

        static object DocOut(Store st, Doc d)
        {
            Doc aul = st.Find(d.AulId);
            return new
            {
                TipoDocumento = d.Tipo, d.Exercicio, d.Serie, d.Numero, TipoEntidade = "C", Cliente = ClienteOut(d.Cliente),
                LinhasDoc = d.Linhas.Select(l => new
                {
                    l.Referencia, l.Descricao, l.Quantidade, l.Valor, l.Iva, l.CodigoIva, l.Desconto, l.IDDoc, l.LinhaComentario, l.IvaIncluido,
                    TotalLinha = l.Total, TotalIvaLinha = l.TotalIva
                }).ToList(),
                d.PaisFaturacao, d.NumDocOriginal, d.CondicoesPag, d.DataDoc, IDdoc = d.Id, d.DescricaoDoc, d.DataGravacao, d.Assinatura,
                TotalDocumento = d.Total, d.TotalIva, ValorPendente = d.Pendente, DataVencimento = d.DataVenc, d.RefIdAgenda, d.NifResponsavel,
                d.Obs, d.DocGuid, d.AnoEconomico, DocLiquidacao = aul == null ? null : LiqOut(aul), d.ModoPag, d.IdCobrancaBancaria,
                d.RefIdResponsavel, CDU_ENTFINANCEIRA = d.CduEntFinanceira, EmitirNC = false, PercDescNC = 0.0, d.CAE, d.Anulado,
                CDU_ANO = d.CduAno, CDU_TURMA = d.CduTurma, d.ContaBanc
            };
        }

        /// <summary>LinhaPendentes of a document, with the credit notes that name it.</summary>
        static List<object> LinhasOut(Store st, Doc d)
        {
            List<Doc> notas = st.Docs.Where(n => st.Natureza(n.Tipo) == "C" && !n.Liquidacao && n.Id != d.Id
                && (n.NumDocOriginal == d.Id || n.Linhas.Any(l => l.IDDoc == d.Id))).ToList();
            return d.Linhas.Where(l => !l.LinhaComentario).Select(l =>
            {
                var nl = notas.SelectMany(n => n.Linhas.Where(x => !x.LinhaComentario && string.Equals(x.Referencia, l.Referencia, StringComparison.OrdinalIgnoreCase)
                                                               && (x.IDDoc == d.Id || x.IDDoc == "")).Select(x => new { n, x })).ToList();
                var ativa = nl.FirstOrDefault(z => !z.n.Anulado) ?? nl.FirstOrDefault();
                return (object)new
                {
                    l.Descricao, TotalLinha = l.Total, TipoDoc = d.Tipo, d.Serie, NumDoc = d.Numero.ToString(CultureInfo.InvariantCulture),
                    ValorTotal = d.Total, Entidade = d.Entidade, IdDoc = d.Id, NIF = d.Cliente.Nif, l.Referencia,
                    TemNotaDeCreditoAssociada = nl.Count > 0, TotalLinhaNotaDeCredito = nl.Where(z => !z.n.Anulado).Sum(z => z.x.Total),
                    CabecalhoNotaDeCreditoAtiva = nl.Any(z => !z.n.Anulado), IdDocCabecalhoNC = ativa == null ? "" : ativa.n.Id
                };
            }).ToList();
        }

        static List<object> LinhasPendentes(Pedido p, Store st, string nif)
        {
            string[] tipos = { p.H("tipofa") ?? "FA", p.H("tipofac") ?? "FAC", p.H("tiporgc") ?? "RGC" };
            return st.Docs.Where(d => !d.Anulado && d.Pendente > 0 && tipos.Contains(d.Tipo, StringComparer.OrdinalIgnoreCase) && (nif == null || d.Cliente.Nif == nif.Trim()))
                          .SelectMany(d => LinhasOut(st, d)).ToList();
        }

        static object HistoricoOut(Store st, Doc d)
        {
            List<DateTime> rec = st.DatasRecebimento(d);
            return new
            {
                ID = d.Id, Iddoc = d.Id, Entidade = d.Entidade, TipoDoc = d.Tipo, NumDoc = d.Numero, d.DataDoc, DataVenc = d.DataVenc,
                DataLiq = rec.Count > 0 ? rec.Last() : Min, ValorTotal = d.Total, ValorDesconto = 0.0, d.ModoPag, CondPag = d.CondicoesPag,
                d.Serie, d.TotalIva, DataUltimaActualizacao = d.DataUltimaAct, DataIntroducao = d.DataGravacao, filial = "000", d.Anulado,
                NomeEnt = d.Cliente.Nome, ValorPendente = d.Pendente, NIF = d.Cliente.Nif, Modulo = d.Liquidacao ? "L" : "V"
            };
        }

        /// <summary>DadosFiltro (member names unknown): the first string array is a list of NIFs,
        /// entity codes or document ids (empty = all); the first two dates are the period.</summary>
        static Func<Doc, bool> Filtro(JsonNode f)
        {
            var lista = new List<string>();
            var datas = new List<DateTime>();
            if (f is JsonObject o)
                foreach (KeyValuePair<string, JsonNode> kv in o)
                {
                    if (kv.Value is JsonArray a && lista.Count == 0) lista = a.Select(J.Texto).Where(x => x != null).Select(x => x.Trim()).ToList();
                    else if (kv.Value is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String)
                    {
                        string s = v.GetValue<string>();
                        if (s.Contains("Date(") || System.Text.RegularExpressions.Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}")) datas.Add(J.ParseDate(s));
                    }
                }
            DateTime di = datas.Count > 0 ? datas[0].Date : Min, df = datas.Count > 1 ? datas[1].Date : Max;
            return d => d.DataDoc.Date >= di && d.DataDoc.Date <= df && (lista.Count == 0 || lista.Contains(d.Cliente.Nif) || lista.Contains(d.Entidade) || lista.Contains(d.Id));
        }

        // ---------- current account ----------

        sealed class Mov { public Doc D; public double Total, Pendente; public bool Estorno; }

        /// <summary>Statement rows: documents with a nature, debits positive and credits negative;
        /// a cancelled document appears twice (the second row reverses it), as the client expects.</summary>
        static List<Mov> Extrato(Store st, Func<Doc, bool> filtro)
        {
            var res = new List<Mov>();
            foreach (Doc d in st.Docs.Where(d => st.Natureza(d.Tipo) != "" && filtro(d)).OrderBy(d => d.DataDoc).ThenBy(d => d.DataGravacao))
            {
                res.Add(new Mov { D = d, Total = st.Sinal(d) * d.Total, Pendente = st.Sinal(d) * d.Pendente });
                if (d.Anulado) res.Add(new Mov { D = d, Total = -st.Sinal(d) * d.Total, Estorno = true });
            }
            return res;
        }

        static object ExtratoOut(Store st, Mov m)
        {
            List<DateTime> rec = st.DatasRecebimento(m.D);
            return new
            {
                IdDoc = m.D.Id, Documento = m.D.Nome, m.Total, m.Pendente, m.D.DataDoc, DataVenc = m.D.DataVenc,
                DataLiq = rec.Count > 0 ? rec.Last() : Min, Nif = m.D.Cliente.Nif, TipoDoc = m.D.Tipo, m.D.Serie, m.D.Numero,
                NomeCliente = m.D.Cliente.Nome, m.D.ModoPag, Filial = "000", ValorDesconto = 0.0, m.D.Anulado, LstDataRec = rec, IdUtilizador = ""
            };
        }

        /// <summary>ExtratoCCGeral: one entry per NIF, header totals and detail lines with a running
        /// balance (v2: LinhaContaCorrente; else ContaCorrente).</summary>
        static List<object> ContaCorrente(Store st, Func<Doc, bool> filtro, bool v2)
        {
            var res = new List<object>();
            foreach (IGrouping<string, Mov> g in Extrato(st, filtro).GroupBy(m => m.D.Cliente.Nif).OrderBy(g => g.Key))
            {
                double saldo = 0;
                string nome = g.First().D.Cliente.Nome;
                var linhas = new List<object>();
                foreach (Mov m in g)
                {
                    double deb = m.Total > 0 ? m.Total : 0, cred = m.Total < 0 ? -m.Total : 0;
                    saldo = Math.Round(saldo + deb - cred, 2);
                    string obs = m.Estorno ? "Anulação" : string.Join("; ", m.D.Linhas.Select(l => l.Descricao));
                    linhas.Add(v2
                        ? (object)new { Credito = cred, Debito = deb, Saldo = saldo, Documento = m.D.Nome, m.D.DataDoc, TipoDoc = m.D.Tipo, m.D.Serie, m.D.Numero, IdDoc = m.D.Id, m.Pendente }
                        : new { NomeCliente = nome, NifCliente = g.Key, m.D.Numero, m.D.Serie, Documento = m.D.Nome, IdDoc = m.D.Id, TipoDoc = m.D.Tipo, m.D.DataDoc, Debito = deb, Credito = cred, Saldo = saldo, Obs = obs });
                }
                double tDeb = g.Where(m => m.Total > 0).Sum(m => m.Total), tCred = -g.Where(m => m.Total < 0).Sum(m => m.Total);
                object cab = v2
                    ? (object)new { NifCliente = g.Key, NomeCliente = nome, Credito = tCred, Debito = tDeb, Saldo = Math.Round(tDeb - tCred, 2) }
                    : new { NifCliente = g.Key, NomeCliente = nome, Credito = tCred, Debito = tDeb, Saldo = Math.Round(tDeb - tCred, 2), Documento = "", TipoDoc = "", Serie = "", IdDoc = "", Obs = "", Numero = 0, DataDoc = Min };
                res.Add(new { LinhaCabecalho = cab, LinhasDetalhe = linhas });
            }
            return res;
        }

        // ---------- settlements ----------

        /// <summary>LinhasLiq: one per live settlement by a receipt or AUL; id = the receipt's IdDoc.</summary>
        static List<object> LinhasLiq(Store st, Func<Doc, bool> filtroRecibo)
        {
            var res = new List<object>();
            foreach (Liq l in st.LiqsAtivas.Where(l => !l.Nota))
            {
                Doc r = st.Find(l.ReciboId), o = st.Find(l.DocId);
                if (r == null || o == null || !filtroRecibo(r)) continue;
                res.Add(new
                {
                    Entidade = r.Entidade, TipoDoc = r.Tipo, NumDoc = r.Numero, r.DataDoc, ValorOrig = o.Total, ValorRec = l.Valor, ValorPend = o.Pendente,
                    ValorDesconto = 0.0, TipoDocOrig = o.Tipo, NumDocOrig = o.Numero, r.Serie, id = r.Id, idCabLiq = r.Id, SerieOrig = o.Serie,
                    valorDoRecibo = r.Total, IdHistorico = o.Id
                });
            }
            return res;
        }

        static List<object> Liquidacoes(Store st, string entidade)
        {
            return st.Docs.Where(d => d.Liquidacao && (entidade == null || d.Entidade == entidade || d.Cliente.Nif == entidade)).Select(d => (object)new
            {
                IdDoc = d.Id, TipoDoc = d.Tipo, d.Serie, d.Numero, d.DataDoc, Entidade = d.Entidade, Nif = d.Cliente.Nif, NomeCliente = d.Cliente.Nome,
                Total = d.Total, d.ModoPag, d.Anulado
            }).ToList();
        }

        static List<object> LinhasLiquidacao(Store st, string entidade)
        {
            var res = new List<object>();
            foreach (Liq l in st.LiqsAtivas.Where(l => !l.Nota))
            {
                Doc r = st.Find(l.ReciboId), o = st.Find(l.DocId);
                if (r == null || o == null || (entidade != null && r.Entidade != entidade && r.Cliente.Nif != entidade)) continue;
                res.Add(new { IdDoc = o.Id, IdRecibo = r.Id, DataRecibo = r.DataDoc, NumDoc = r.Numero, r.Serie, TipoDoc = r.Tipo, ValorRecebido = l.Valor });
            }
            return res;
        }

        /// <summary>Last DataDoc per series: the body lists series (strings, or objects with Serie and
        /// maybe TipoDoc); an empty body means every series of the type.</summary>
        static List<object> UltimasDatas(Store st, string tipo, JsonArray corpo)
        {
            var pedidos = new List<KeyValuePair<string, string>>();
            foreach (JsonNode x in corpo ?? new JsonArray())
                pedidos.Add(x is JsonObject ? new KeyValuePair<string, string>(J.S(x, "TipoDoc") ?? J.S(x, "TipoDocumento") ?? tipo, J.S(x, "Serie")) : new KeyValuePair<string, string>(tipo, J.Texto(x)));
            if (pedidos.Count == 0)
                pedidos = st.Docs.Where(d => tipo == null || string.Equals(d.Tipo, tipo, StringComparison.OrdinalIgnoreCase))
                                 .Select(d => new KeyValuePair<string, string>(d.Tipo, d.Serie)).Distinct().ToList();
            return pedidos.Select(k =>
            {
                List<Doc> ds = st.Docs.Where(d => (k.Key == null || string.Equals(d.Tipo, k.Key, StringComparison.OrdinalIgnoreCase)) && string.Equals(d.Serie, k.Value, StringComparison.OrdinalIgnoreCase)).ToList();
                return (object)new { TipoDoc = k.Key ?? "", Serie = k.Value ?? "", Data = ds.Count == 0 ? Min : ds.Max(d => d.DataDoc), Numero = ds.Count == 0 ? 0 : ds.Max(d => d.Numero) };
            }).ToList();
        }
    }
}
