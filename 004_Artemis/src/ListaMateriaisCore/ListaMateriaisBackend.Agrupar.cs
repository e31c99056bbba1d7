using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using ComprasDoMeuJeito;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
namespace ListaMateriaisCore
{
    public static partial class ListaMateriaisBackend
    {
        static List<ResumoLM> _FundirPorSubconjunto(List<ResumoLM> lista)
        {
            if (lista == null || lista.Count < 2) return lista;
            // Pré-calcula tokens/bitolas/cabeça de cada item (senão tudo é re-extraído a cada comparação)
            var info = lista.Select(r =>
            {
                string mk;
                var toks = _TokensSig(r.Descricao, out mk);
                // Cabeça: 1ª sigla alfabética (2+ letras) da descrição, descontando o que está entre PARÊNTESES. Letra SOZINHA (M,P,K…) não serve.
                string semPar = Regex.Replace(_SemAcento(r.Descricao ?? ""), "\\([^)]*\\)", " ").ToUpperInvariant();
                var mCab = Regex.Match(semPar, "\\b[A-Z]{2,}\\b");
                string cab = mCab.Success ? mCab.Value : "";
                return new { R = r, T = toks, M = mk, Cab = cab, Bit = new HashSet<string>(toks.Where(x => Regex.IsMatch(x, @"\d"))), BitP = _BitolaPrincipal(r.Descricao) };
            }).ToList();
            var foldedSet = new bool[info.Count];
            // Bucketiza por (Unidade, Categoria, Angulo, Cabeça): itens de buckets diferentes nunca fundem, então só compara dentro do bucket.
            var _fsBuckets = _Buckets(info.Count, k => { var m = info[k]; return m.R.Unidade + "\u0001" + m.R.Categoria + "\u0001" + m.R.Angulo + "\u0001" + m.Cab; });
            for (int f = 0; f < info.Count; f++)
            {
                if (foldedSet[f]) continue;
                // Fewer than three tokens means a short description whose tokens are easily
                // contained in many others, so it would be absorbed by the wrong item.
                if (info[f].T.Count < 3) continue; // com poucos tokens, fundir é perigoso demais
                foreach (int h in _fsBuckets[f])
                {
                    if (f == h || foldedSet[h] || foldedSet[f]) continue;
                    var pobre = info[f]; var rico = info[h];
                    if (pobre.R.Unidade != rico.R.Unidade) continue;
                    if ((pobre.R.Categoria ?? "") != (rico.R.Categoria ?? "")) continue;
                    var ang = pobre.R.Angulo ?? "";
                    if (ang != (rico.R.Angulo ?? "")) continue;
                    // O rico precisa ter ao menos tantos tokens quanto o pobre — e descrição mais longa como desempate
                    if (rico.T.Count < pobre.T.Count) continue;
                    // On equal token counts the strictly longer description wins, so two items
                    // never absorb each other and identical pairs never fold.
                    if (rico.T.Count == pobre.T.Count && (rico.R.Descricao ?? "").Length <= (pobre.R.Descricao ?? "").Length) continue;
                    // Se o pobre não tem cabeça conhecida, nao funde: nao tem como saber quem e quem
                    if (pobre.Cab.Length == 0) continue;
                    // Conflito de cabeça BLOQUEIA: o rico tem q ter a MESMA cabeça do pobre.
                    if (pobre.Cab != rico.Cab) continue;
                    // Fabricante: se AMBOS declaram marca e elas são diferentes, não é a mesma peça
                    if (pobre.M.Length > 0 && rico.M.Length > 0 && !string.Equals(pobre.M, rico.M, StringComparison.OrdinalIgnoreCase)) continue;
                    // Diagnóstico de fusão
                    if (_DiagParams && pobre.Cab.Length > 0 && pobre.Cab == rico.Cab)
                    {
                        try
                        {
                            string motivo = !pobre.T.IsSubsetOf(rico.T) ? ("nao e subconjunto | falta no rico: " + string.Join(",", pobre.T.Except(rico.T)))
                            : !pobre.Bit.IsSubsetOf(rico.Bit) ? "bitola do pobre fora do rico"
                            : (pobre.BitP > 0 && rico.BitP > 0 && Math.Abs(pobre.BitP - rico.BitP) > 0.6) ? ("bitola principal " + pobre.BitP + " x " + rico.BitP)
                            : rico.T.Except(pobre.T).Any(t => _QUALIF_MUDA_PRODUTO.Contains(t)) ? ("qualificador que muda produto: " + string.Join(",", rico.T.Except(pobre.T).Where(t => _QUALIF_MUDA_PRODUTO.Contains(t))))
                            : "FUNDE";
                            string diagF = @"C:\Temp\artx3\diag_fusao.txt";
                            File.AppendAllText(diagF, string.Format("POBRE: {0}\r\n RICO: {1}\r\n  -> {2}\r\n   tokP={3}\r\n   tokR={4}\r\n\r\n",
                                pobre.R.Descricao + "   [norm: " + _LimparParenteses(_SemAcento(_NormalizaDescricao(pobre.R.Descricao))) + "]",
                                rico.R.Descricao + "   [norm: " + _LimparParenteses(_SemAcento(_NormalizaDescricao(rico.R.Descricao))) + "]",
                                motivo,
                                string.Join("|", pobre.T),
                                string.Join("|", rico.T)), Encoding.UTF8);
                        }
                        catch { }
                    }
                    bool subset = pobre.T.IsSubsetOf(rico.T);
                    // As bitolas do pobre têm q estar todas no rico
                    bool bitOk = pobre.Bit.IsSubsetOf(rico.Bit);
                    // Descrição com medidas cruzadas (ex.: "40X20"): o conjunto de bitolas tem q ser idêntico.
                    if (Regex.IsMatch(pobre.R.Descricao ?? "", @"\d\s*[x×]\s*\d") && !pobre.Bit.SetEquals(rico.Bit)) continue;
                    // Mesma bitola PRINCIPAL (tolerância de 0,6)
                    if (pobre.BitP > 0 && rico.BitP > 0 && Math.Abs(pobre.BitP - rico.BitP) > 0.6) continue;
                    if (!subset || !bitOk) continue;
                    // Qualificador que muda o produto, presente só no rico, bloqueia
                    if (rico.T.Except(pobre.T).Any(t => _QUALIF_MUDA_PRODUTO.Contains(t))) continue;
                    // Fundiu: conta no rico (quantidade somada)
                    rico.R.Quantidade = (rico.R.Unidade == "m" || rico.R.Unidade == "m³") ? Math.Round(rico.R.Quantidade + pobre.R.Quantidade, 2, MidpointRounding.AwayFromZero) : Math.Ceiling(rico.R.Quantidade + pobre.R.Quantidade);
                    foldedSet[f] = true;
                    // Once folded, the poor item stops looking; each item folds into at most one
                    // rich item.
                    break;
                }
            }
            // Kept items stay in their input order; folded ones are dropped because their quantity
            // already lives in the rich item.
            var res = new List<ResumoLM>();
            for (int i = 0; i < info.Count; i++)
                if (!foldedSet[i]) res.Add(info[i].R);
            return res;
}
static List<ResumoLM> _FundirGemeas(List<ResumoLM> lista)
        {
            if (lista == null || lista.Count < 2) return lista;
            var saida = new List<ResumoLM>();
            // Pré-calcula token canônico + marca de cada item
            var tokC = new Dictionary<ResumoLM, string>();
            var mkC = new Dictionary<ResumoLM, string>();
            foreach (var r in lista)
            {
                // Guards against the same instance appearing twice in the list, since the
                // dictionaries key on the object.
                if (tokC.ContainsKey(r)) continue;
                string mk;
                tokC[r] = _TokensCanonicos(r.Descricao, out mk);
                mkC[r] = mk;
            }
            // Grouping key is a value tuple, so two items fall together only when unit, category,
            // angle and canonical tokens all match; null category and angle count as empty.
            foreach (var g in lista.GroupBy(r => (r.Unidade, Cat: r.Categoria ?? "", Ang: r.Angulo ?? "", Tok: tokC[r])))
            {
                var g2 = g.ToList();
                if (g2.Count == 1) { saida.Add(g2[0]); continue; }
                // Fabricante diferente = não funde: se o grupo tem mais de uma marca CONHECIDA, devolve tudo solto. Itens SEM marca convivem em qualquer grupo.
                var marcasDistintas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var x in g2)
                {
                    var mk = mkC[x];
                    if (mk.Length > 0) marcasDistintas.Add(mk);
                }
                // Two or more known brands in one group means different parts with the same shape,
                // so every item is emitted unchanged.
                if (marcasDistintas.Count > 1) { saida.AddRange(g2); continue; }
                // Desempate: com marca > sem marca, descrição mais rica
                var rep = g2.OrderByDescending(x => mkC[x].Length > 0 ? 1 : 0).ThenByDescending(x => (x.Descricao ?? "").Length).First();
                double sum = g2.Sum(x => x.Quantidade);
                saida.Add(new ResumoLM
                {
                    Descricao = rep.Descricao,
                    Unidade = g.Key.Unidade,
                    Quantidade = (g.Key.Unidade == "m" || g.Key.Unidade == "m³") ? Math.Round(sum, 2, MidpointRounding.AwayFromZero) : Math.Ceiling(sum),
                    Categoria = rep.Categoria,
                    Angulo = rep.Angulo,
                    TamanhoBarra = rep.TamanhoBarra
                });
            }
            // Re-sorts with the same keys as the raw grouping so the later passes and the printed
            // list keep a stable order.
            return saida.OrderBy(r => r.Categoria ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(r => (r.Descricao ?? "").Trim(), StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Angulo ?? "", StringComparer.OrdinalIgnoreCase).ToList();
        }
        /// <summary>Monta o resumo a partir dos itens: agrupamento bruto seguido das fusões (gêmeas, fabricante, subconjunto).</summary>
        public static List<ResumoLM> AgruparSimples(IEnumerable<_Item> itens) => _FundirPorSubconjunto(_FundirPorFabricante(_FundirGemeas(_AgruparSimplesBruto(itens))));
        /// <summary>Agrupamento bruto (sem fusões).</summary>
        static List<ResumoLM> _AgruparSimplesBruto(IEnumerable<_Item> itens)
        {
            // Items are grouped by the normalized description but the printed text comes from the
            // first item of each group, with whitespace collapsed.
            return itens.GroupBy(i => new
            {
                Desc = _NormalizaDescricao(i.Descricao),
                Unidade = i.Unidade,
                Cat = i.Categoria ?? "Sem categoria",
                Ang = i.Angulo ?? ""
            })
            .Select(g =>
            {
                double tot = g.Sum(x => x.Quantidade);
                // Same rounding rule as the merge passes: metres and cubic metres to two decimals
                // away from zero, counts rounded up.
                double arr = (g.Key.Unidade == "m" || g.Key.Unidade == "m³") ? Math.Round(tot, 2, MidpointRounding.AwayFromZero) : Math.Ceiling(tot);
                var primeiro = g.First();
                return new ResumoLM
                {
                    Descricao = Regex.Replace(primeiro.Descricao ?? "", @"\s+", " ").Trim(),
                    Unidade = g.Key.Unidade,
                    Quantidade = arr,
                    Categoria = g.Key.Cat,
                    Angulo = g.Key.Ang,
                    TamanhoBarra = _BarraDoNome(primeiro.Descricao)
                };
            })
            .OrderBy(r => r.Categoria ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => (r.Descricao ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Angulo ?? "", StringComparer.OrdinalIgnoreCase)
            .ToList();
        }
        static string _NotaMarcados()
        {
            int n = _MarcadosQueEntraram.Count;
            return n + " " + (n == 1 ? "item saiu" : "itens saíram") + " nesta lista com o nome comercial corrigido — no projeto " + (n == 1 ? "estava" : "estavam") + " com nome de uso interno.";
        }
        static string _NotaExcluidos()
        {
            int n = _ExcluidosPorMarcador.Count;
            return n + " " + (n == 1 ? "peça" : "peças") + " do projeto " + (n == 1 ? "ficou" : "ficaram") + " fora desta lista porque " + (n == 1 ? "está" : "estão") + " marcad" + (n == 1 ? "a" : "as") + " para não usar. Se sentir falta de alguma, confirme com o projetista.";
        }
        /// <summary>Inclui o ângulo na descrição (não é atributo) — evita duas linhas idênticas de tubo 90°.</summary>
        static string _DescricaoComAngulo(ResumoLM r)
        {
            if (r == null) return "";
            string desc = r.Descricao ?? "";
            if (string.IsNullOrWhiteSpace(r.Angulo)) return desc;
            // Junção e TÊ não recebem o "— XX°": o ângulo já é característico da peça.
            if (Regex.IsMatch(desc, "(?i)\\bjun[cç][aã]o\\b|\\bt[eê]\\b")) return desc;
            // A marker value beginning with "[INEXISTENTE" carries the angle inside free text, so
            // only the first number found is shown, e.g. "45,5" gives "— 45,5°".
            if (r.Angulo.StartsWith("[INEXISTENTE"))
            {
                // Ângulo inexistente: se a descrição já leva o grau, fica como está.
                if (Regex.IsMatch(desc, @"\d+\s*[°º]")) return desc;
                // Pega só o número, pra não exibir o texto cru.
                var m = Regex.Match(r.Angulo, @"(\d+(?:[.,]\d+)?)");
                if (!m.Success) return desc;
                return desc + "  — " + m.Groups[1].Value + "°";
            }
            // The second test also covers the first; any occurrence of the angle text, even inside
            // a gauge, suppresses the suffix.
            if (desc.Contains(r.Angulo + "°") || desc.Contains(r.Angulo)) return desc;
            return desc + "  — " + r.Angulo + "°";
        }
        /// <summary>Nomes das categorias em PT-BR (fallback)</summary>
        static string _NomeCategoriaPtBr(Category cat)
        {
            if (cat == null) return "Sem categoria";
            try
            {
                // Only built-in categories map to a fixed name; a cast or lookup failure falls
                // through to the category's own name.
                var bic = (BuiltInCategory)ElementIdCompat.ValorId(cat.Id);
                switch (bic)
                {
                    case BuiltInCategory.OST_PipeCurves: return "Tubos";
                    case BuiltInCategory.OST_PipeFitting: return "Conexões";
                    case BuiltInCategory.OST_PipeAccessory: return "Acessórios de Tubos";
                    case BuiltInCategory.OST_PlumbingFixtures: return "Peças Hidrossanitárias";
                    case BuiltInCategory.OST_GenericModel: return "Modelo Genérico";
                }
            }
            catch { }
            return cat.Name ?? "Sem categoria";
        }
        public static void GerarPdf(string path, string titulo, Dictionary<string, List<ResumoLM>> dados, ListaMateriaisConfig cfg)
        {
            System.IO.Stream fundo;
            // The letterhead stream is wrapped so the user sees a readable message while the
            // original exception stays as inner cause.
            try { fundo = FundoPdfManager.AbrirFundoStream(); }
            catch (Exception ex) { throw new InvalidOperationException("Nao foi possivel abrir o Fundo PDF (papel timbrado).\n\nDetalhe: " + ex.Message, ex); }
            using (fundo)
            using (var logoDoc = PdfReader.Open(fundo, PdfDocumentOpenMode.Import))
            {
                // Only the first page of the letterhead is used, as the background of every
                // generated page.
                if (logoDoc.PageCount == 0) throw new InvalidOperationException("O Fundo PDF nao contem paginas.");
                PdfPage logoPage = logoDoc.Pages[0];
                using (PdfDocument doc = new PdfDocument())
                {
                    doc.Info.Title = "Lista de Materiais - " + titulo;
                    doc.Info.Author = "Artemis";
                    doc.Info.Subject = "Lista de Materiais gerada pelo plugin Artemis";
                    doc.Info.Creator = "Artemis";
                    doc.Info.CreationDate = DateTime.Now;

                    PdfEstilo estilo = PdfEstiloManager.Carregar();
                    // Modo contínuo renderiza tudo em UM bloco; nos demais, uma seção por entrada dos dados
                    if (cfg != null && cfg.ModoLayoutPavimentos == ModoLayoutPavimentos.Continuo) _GerarPdfContinuo(doc, logoPage, titulo, dados, estilo, cfg);
                    else
                        foreach (var kv in dados)
                            _RenderizarSecao(doc, logoPage, titulo, kv.Key, kv.Value, doc.PageCount == 0, estilo, cfg);

                    // An empty dictionary, or sections that render nothing, would leave a document
                    // with no pages, so a single placeholder page is added before saving.
                    if (doc.PageCount == 0)
                    {
                        var fb = doc.AddPage(logoPage);
                        using (var gfb = XGraphics.FromPdfPage(fb))
                        {
                            var f = _TentarFonte(estilo.FonteFamilia, estilo.TamanhoSecao, XFontStyleEx.Regular);
                            gfb.DrawString("(sem dados na Lista de Materiais)", f, XBrushes.Gray,
                                new XRect(0, 80, fb.Width.Point, 50), XStringFormats.Center);
                        }
                    }
                    doc.Save(path);
                }
            }
        }
    }
}
