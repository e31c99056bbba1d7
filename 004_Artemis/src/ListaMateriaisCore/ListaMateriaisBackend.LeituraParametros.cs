/*
 * Derives a part's model, manufacturer and description text from Revit element and type
 * parameters, and gives the final name a last polish. A per-type record comes from _Ficha, which
 * checks a per-element cache and otherwise calls _FichaCru. _FichaCru keys the record by document,
 * category and type id, and collects the instance parameter names that may hold model,
 * manufacturer or description. The reading methods then use that record. Type parameters are
 * scanned once per record, with a flag set on the record. Instance parameters are looked up by the
 * collected names on every call, because their values differ per element. Nearly every cache is an
 * unbounded dictionary shared across calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace ListaMateriaisCore
{
    public static partial class ListaMateriaisBackend
    {
        /// <summary>
        /// Caches a string function's result under its tag plus the input, joined by a control
        /// character so tag and input cannot run together. A null input skips the cache, because
        /// its key would collide with the empty string's. Example: _NormNome("Modelo") is stored
        /// under "norm", the separator and "Modelo".
        /// </summary>
        private static string _Memo(string fn, string s, Func<string, string> f)
        {
            if (s == null) return f(s);
            var k = fn + "\x01" + s;
            string r;
            if (_MemoTxt.TryGetValue(k, out r)) return r;
            r = f(s);
            _MemoTxt[k] = r;
            return r;
        }
        private static string _NormNome(string s)
        { return _Memo("norm", s ?? "", NomenclaturaInteligente.Normalizar); }
        /// <summary>
        /// Category names are cached by category id value. An element whose Category is null or
        /// throws is named by _NomeCategoriaPtBr(null) on each call, without caching.
        /// </summary>
        private static string _CatNome(Element el)
        {
            Category c = null;
            try { c = el.Category; } catch { }
            if (c == null)
                return _NomeCategoriaPtBr(null);
            var k = c.Id.ValorId();
            string o;
            if (!_CatNomeMemo.TryGetValue(k, out o)) _CatNomeMemo[k] = o = _NomeCategoriaPtBr(c);
            return o;
        }

        /// <summary>
        /// The per-element cache is keyed by the Element instance. A null element is never cached,
        /// and _FichaCru then returns an empty record because every read inside it is wrapped in
        /// try.
        /// </summary>
        private static _FichaTipo _Ficha(Element el)
        {
            _FichaTipo f;
            if (el != null && _FichaPorPeca.TryGetValue(el, out f)) return f;
            f = _FichaCru(el);
            if (el != null) _FichaPorPeca[el] = f;
            return f;
        }
        /// <summary>
        /// Keeps a cache of types per document. A null result is stored too, so a missing or
        /// non-type element is looked up only once per document and id.
        /// </summary>
        private static ElementType _TipoDaPeca(Document d, Element el)
        {
            var id = el.GetTypeId();
            Dictionary<long, ElementType> porId;
            if (!_TipoPorDoc.TryGetValue(d, out porId)) _TipoPorDoc[d] = porId = new Dictionary<long, ElementType>();
            var chave = id.ValorId();
            ElementType t;
            if (!porId.TryGetValue(chave, out t)) { t = d.GetElement(id) as ElementType; porId[chave] = t; }
            return t;
        }
        private static string _DocChave(Document d)
        {
            string ch;
            if (_DocChaveMemo.TryGetValue(d, out ch)) return ch;
            // Adding the title keeps documents apart when they share the same path, including the
            // empty one.
            ch = d.PathName + "|" + d.Title;
            _DocChaveMemo[d] = ch;
            return ch;
        }
        /// <summary>
        /// Builds the record shared by all elements of the same document, category and type. The
        /// instance name lists come from whichever element is scanned first, so later elements of
        /// that type reuse those names. Elements without a valid type id get a fresh record that is
        /// not stored in _Fichas.
        /// </summary>
        private static _FichaTipo _FichaCru(Element el)
        {
            string chave = null;
            ElementId typeId = null;
            try
            {
                typeId = el.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    // -1 stands in for an unreadable category, so the key can still be formed, for
                    // example "path|title|-1|typeId".
                    var catChave = -1L;
                    try { var cat = el.Category; if (cat != null) catChave = cat.Id.ValorId(); } catch { }
                    chave = _DocChave(el.Document) + "|" + catChave + "|" + typeId.ValorId();
                }
            }
            catch { chave = null; }
            _FichaTipo cacheada;
            if (chave != null && _Fichas.TryGetValue(chave, out cacheada)) return cacheada;
            var f = new _FichaTipo();
            try { if (typeId != null) f.Tipo = el.Document.GetElement(typeId) as ElementType; } catch { }
            try { f.FamilyName = f.Tipo?.FamilyName ?? ""; } catch { }
            try { f.TypeName = f.Tipo?.Name ?? ""; } catch { }
            f.NomesModeloInst = new List<string>();
            f.NomesFabInst = new List<string>();
            f.NomesDescrInst = new List<string>();
            f.NomesDescriAmploInst = new List<string>();
            try
            {
                // Ordinal de-duplication lists a name only once even when several parameters share
                // it. LookupParameter later returns a single parameter per name anyway.
                var vistos = new HashSet<string>(StringComparer.Ordinal);
                foreach (Parameter p in el.Parameters)
                {
                    try
                    {
                        var nome = p.Definition != null ? p.Definition.Name : "";
                        if (!vistos.Add(nome)) continue;
                        var n = _NormNome(nome);
                        // The four tests are independent, so one name can land in several lists.
                        // The broad list only needs "descri" anywhere in the name, ignoring case.
                        if (n == "modelo" || n == "model") f.NomesModeloInst.Add(nome);
                        if (n == "fabricante" || n == "manufacturer") f.NomesFabInst.Add(nome);
                        if (Regex.IsMatch(nome, RX_DESCR_PARAM)) f.NomesDescrInst.Add(nome);
                        if (nome.IndexOf("descri", StringComparison.OrdinalIgnoreCase) >= 0) f.NomesDescriAmploInst.Add(nome);
                    }
                    catch { }
                }
            }
            catch { }
            if (chave != null) _Fichas[chave] = f;
            return f;
        }

        /// <summary>
        /// Returns a folder only when output is switched on and the environment variable names a
        /// path. The folder is created if needed. Any failure returns null, which callers can take
        /// as "no dump".
        /// </summary>
        private static string _PastaDump()
        {
            try
            {
                if (!Artemis.SaidaDeDados.Ligada) return null;
                var p = Environment.GetEnvironmentVariable("RALTATIX_LM_DUMP");
                if (string.IsNullOrWhiteSpace(p)) return null;
                Directory.CreateDirectory(p);
                return p;
            }
            catch { return null; }
        }
        /// <summary>
        /// Turns tabs and line breaks into spaces, so a value stays inside one tab-separated cell
        /// and one row. Null becomes "".
        /// </summary>
        private static string _Tsv(string s)
        { return (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " "); }
        /// <summary>Parâmetros de instância com o nome indicado (na ordem), para leitura em cascata.</summary>
        private static IEnumerable<Parameter> _ParamsInst(Element el, List<string> nomes)
        {
            // Same lookup as _ParamsInstN, with the value strings dropped.
            foreach (var kv in _ParamsInstN(el, nomes)) yield return kv.Key;
        }

        /// <summary>Parâmetros de instância cujo nome contém "descri", com o texto de exibição já resolvido (AsString/AsValueString).</summary>
        private static List<KeyValuePair<Parameter, string>> _DescriDaPeca(Element el, _FichaTipo f)
        {
            var outV = new List<KeyValuePair<Parameter, string>>();
            // If enumeration throws partway, the pairs already added are kept.
            try { foreach (var kv in _ParamsInstN(el, f.NomesDescriAmploInst)) outV.Add(kv); }
            catch { }
            return outV;
        }
        /// <summary>
        /// Lazy. Each name is looked up only when the enumeration reaches it, in list order. Names
        /// the element lacks are skipped. The display value falls back to null if reading fails.
        /// </summary>
        private static IEnumerable<KeyValuePair<Parameter, string>> _ParamsInstN(Element el, List<string> nomes)
        {
            if (el == null || nomes == null || nomes.Count == 0) { yield break; }
            for (var i = 0; i < nomes.Count; i++)
            {
                Parameter p = null;
                try { p = el.LookupParameter(nomes[i]); } catch { p = null; }
                if (p == null) continue;
                string valorUi;
                try { valorUi = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(); }
                catch { valorUi = null; }
                yield return new KeyValuePair<Parameter, string>(p, valorUi);
            }
        }
        /// <summary>
        /// Accepts only a string parameter whose normalized name is "modelo" or "model". The
        /// trimmed value must be 2–40 characters and must not be only digits, spaces, dots or
        /// hyphens, a web or placeholder text, or a bare discipline or material word. So "PVC" and
        /// "123-45" are rejected, while "DN50 Série R" passes.
        /// </summary>
        private static string _ModeloDe(Parameter pM)
        {
            try
            {
                if (pM.StorageType != StorageType.String || !pM.HasValue) return null;
                var n = _NormNome(pM.Definition != null ? pM.Definition.Name : "");
                if (n != "modelo" && n != "model") return null;
                var v = (pM.AsString() ?? "").Trim();
                if (v.Length >= 2 && v.Length <= 40 && !Regex.IsMatch(v, @"^[\d\s.\-]+$") && !Regex.IsMatch(v, @"(?i)\.com|www\.|http|generic|padrao|^n/?a$|^z+$") && !Regex.IsMatch(v, @"(?i)^(hidr[aá]ulic[ao]|hidrossanit[aá]ri[ao]|sanit[aá]ri[ao]|pluvial|esgoto|el[eé]tric[ao]|inc[eê]ndio|g[aá]s|[aá]gua(\s+(fria|quente))?|metal|pvc|a[cç]o)$")) return v;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Accepts only a string parameter whose normalized name is "fabricante" or "manufacturer".
        /// A value longer than 30 characters containing " - " keeps the part before it if that part
        /// has at least 3 characters. Then a trailing company suffix is cut, so "Exemplo Ltda."
        /// becomes "Exemplo". The result must be 3–30 characters and must not be a placeholder, an
        /// authoring-tool word, a numbered label such as "nº 12", or the type's own name or family
        /// name.
        /// </summary>
        private static string _FabDe(Parameter pF, ElementType tipoFab)
        {
            try
            {
                if (pF.StorageType != StorageType.String || !pF.HasValue) return null;
                var n = _NormNome(pF.Definition != null ? pF.Definition.Name : "");
                if (n != "fabricante" && n != "manufacturer") return null;
                var v = (pF.AsString() ?? "").Trim();
                if (v.Length > 30 && v.Contains(" - "))
                {
                    var antes = v.Split(new[] { " - " }, StringSplitOptions.None)[0].Trim();
                    if (antes.Length >= 3) v = antes;
                }
                v = Regex.Replace(v, @"(?i)\s+(S\.?\s*/?\s*A\.?|Ltda\.?|EIRELI|ME)$", "").Trim();
                if (v.Length >= 3 && v.Length <= 30 && !v.Contains("©") && !Regex.IsMatch(v, @"^\d+$") && !Regex.IsMatch(v, @"(?i)^z+$|generic|padrao|^n/?a$|copyright|in\s*loco|moldad|\.com|www\.") && !Regex.IsMatch(v, @"(?i)\bbim\b|bim$|^@|unmep|ofcdesk|autodesk|revit") && !Regex.IsMatch(v, @"(?i)^n(um|º|°)?\.?\s*\d+$") && !v.Equals(tipoFab != null ? tipoFab.Name : null, StringComparison.OrdinalIgnoreCase) && !v.Equals(tipoFab != null ? tipoFab.FamilyName : null, StringComparison.OrdinalIgnoreCase)) return v;
            }
            catch { }
            return null;
        }
        /// <summary>Modelo de uma peça: parâmetro do tipo; se não, parâmetros de instância (catálogo personalizado).</summary>
        private static string _ModeloDaPeca(Element el, _FichaTipo f)
        {
            // The flag is set before scanning, so a throwing scan is not retried. When no type
            // value is found, ModeloDoTipo stays null and the instance parameters are tried on
            // every call.
            if (!f.ModeloLido)
            {
                f.ModeloLido = true;
                if (f.Tipo != null)
                    try { foreach (Parameter p in f.Tipo.Parameters) { var v = _ModeloDe(p); if (v != null) { f.ModeloDoTipo = v; break; } } } catch { }
            }
            if (f.ModeloDoTipo != null) return f.ModeloDoTipo;
            foreach (var p in _ParamsInst(el, f.NomesModeloInst))
            { var v = _ModeloDe(p); if (v != null) return v; }
            return null;
        }
        /// <summary>Fabricante: instância primeiro (peça específica), senão tipo.</summary>
        private static string _FabDaPeca(Element el, _FichaTipo f)
        {
            // Instance values win because they are specific to this element. They are re-read on
            // each call, while the type fallback is scanned once and cached on the record.
            foreach (var p in _ParamsInst(el, f.NomesFabInst))
            { var v = _FabDe(p, f.Tipo); if (v != null) return v; }
            if (!f.FabLido)
            {
                f.FabLido = true;
                if (f.Tipo != null)
                    try { foreach (Parameter p in f.Tipo.Parameters) { var v = _FabDe(p, f.Tipo); if (v != null) { f.FabDoTipo = v; break; } } } catch { }
            }
            return f.FabDoTipo;
        }

        /// <summary>Texto dos parâmetros de instância da peça (onde modelo/fabricante muitas vezes vêm preenchidos no catálogo personalizado).</summary>
        private static string _TextoInst(Element el, _FichaTipo f)
        {
            // Joins the non-blank values with " | ", leaving a trailing separator that later text
            // is appended after.
            var b = new StringBuilder();
            foreach (var p in _ParamsInst(el, f.NomesDescrInst))
            {
                try
                {
                    var s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(s)) b.Append(s).Append(" | ");
                }
                catch { }
            }
            return b.ToString();
        }

        /// <summary>Texto de instância + texto do tipo. Usa o texto já guardado em _TextoInstPorPeca; senão, quando as listas de nomes coincidem, reaproveita os parâmetros guardados em _DescriPorPeca.</summary>
        private static string _TextoDeDescricaoRapido(Element el, _FichaTipo f)
        {
            var b = new StringBuilder();
            string escaneio;
            // Fast path: instance text already gathered for this element is reused, and only the
            // type text is added.
            if (el != null && _TextoInstPorPeca.TryGetValue(el, out escaneio))
            {
                b.Append(escaneio);
                return b.Append(_TextoDoTipo(f)).ToString();
            }
            IEnumerable<Parameter> fallbackMap = null;
            // The parameters stored in _DescriPorPeca are reused only when both name lists are
            // equal in the same order, since that cache holds pairs from the broad list. The
            // comparison is computed once per record.
            if (!f.DescrIgualDescri.HasValue)
                f.DescrIgualDescri = f.NomesDescrInst != null && f.NomesDescriAmploInst != null && f.NomesDescrInst.SequenceEqual(f.NomesDescriAmploInst, StringComparer.Ordinal);
            List<KeyValuePair<Parameter, string>> lambidas;
            if (f.DescrIgualDescri.Value && el != null && _DescriPorPeca.TryGetValue(el, out lambidas))
                fallbackMap = lambidas.Select(kv => kv.Key);
            // Without reusable parameters, the description names are looked up again on the
            // element.
            foreach (var p in fallbackMap ?? _ParamsInst(el, f.NomesDescrInst))
            {
                try
                {
                    var s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(s)) b.Append(s).Append(" | ");
                }
                catch { }
            }
            return b.Append(_TextoDoTipo(f)).ToString();
        }

        /// <summary>Parâmetros do tipo que são a descrição (escaneio único por tipo distinto).</summary>
        private static string _TextoDoTipo(_FichaTipo f)
        {
            // The type's description is built once per record, from the parameters whose name
            // matches RX_DESCR_PARAM. An empty string is cached when nothing matches or the type
            // is null.
            if (!f.DescrLida)
            {
                f.DescrLida = true;
                var sb = new StringBuilder();
                if (f.Tipo != null)
                {
                    try
                    {
                        foreach (Parameter p in f.Tipo.Parameters)
                        {
                            try
                            {
                                if (!Regex.IsMatch(p.Definition != null ? p.Definition.Name : "", RX_DESCR_PARAM)) continue;
                                var s = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                                if (!string.IsNullOrWhiteSpace(s)) sb.Append(s).Append(" | ");
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
                f.DescricaoDoTipo = sb.ToString();
            }
            return f.DescricaoDoTipo;
        }
        /// <summary>
        /// f1 is the name after brand and typo normalization, softened upper case and marker
        /// removal. f2 starts as f1 and may also have a protected brand moved from the middle to
        /// the end.
        /// </summary>
        private static void _PolimentoFinal(string pre, ContextoProjeto ctx, out string f1, out string f2)
        {
            f1 = NomenclaturaInteligente.NormalizarMarcaETypos(pre);
            f1 = NomenclaturaInteligente.SuavizarCaixaAlta(f1);
            f1 = MarcadorNome.Tirar(f1);
            f2 = f1;
            try
            {
                if (ctx != null && f2 != null)
                    foreach (var m in ctx.MarcasProtegidas)
                    {
                        // Brands shorter than 3 characters are skipped, to avoid matching
                        // fragments inside words. The first brand whose pattern matches ends the
                        // loop.
                        if (m.Length < 3 || f2.IndexOf(m, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Matches "text - Brand - size mm", where size is one number or a pair
                        // such as "20x30", with dot or comma decimals. Example: "Tubo - Marca - 50
                        // mm" becomes "Tubo - 50 mm - Marca".
                        var mp = Regex.Match(f2, @"^(.*?)\s*[-–]\s*(" + Regex.Escape(m) + @")\s*[-–]\s*(\d+(?:[.,]\d+)?(?:\s*[xX×]\s*\d+(?:[.,]\d+)?)?\s*mm)\s*$", RegexOptions.IgnoreCase);
                        if (mp.Success) { f2 = mp.Groups[1].Value.TrimEnd() + " - " + mp.Groups[3].Value.Trim() + " - " + mp.Groups[2].Value.Trim(); break; }
                    }
            }
            catch { }
        }
    }
}
