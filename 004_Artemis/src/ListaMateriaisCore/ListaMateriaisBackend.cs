using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.DB;
using System.Runtime.InteropServices;
using Artemis.Produtividade;
using ComprasDoMeuJeito;
using ListaMateriaisCore;

namespace ListaMateriaisCore
{
    public static partial class ListaMateriaisBackend
    {
        /// <summary>Um número PT-BR/EN, aceitando "DN25" e "25,4"/"25.4".</summary>
        private const string RX_NUM = @"(\d{1,3}(?:\.\d{3})+(?:,\d+)?|\d+(?:[.,]\d+)?)";
        /// <summary>Relógio de diagnóstico de tempo. <see cref="_Tempo"/> grava em lm_tempo.log na pasta do app,
        /// só com a saída de dados ligada.</summary>
        private static Stopwatch _Relogio;
        private static StringBuilder _TempoLog;

        // Parâmetros de descrição
        private const string RX_DESCR_PARAM     = @"(?i)descri|model|linha|capacid|volume\s*nominal";
        private static int _ConferenciaPendente;
        private const string MSG_CONF_PENDENTE = "Há uma Lista de Materiais esperando a conferência dos nomes (janela \"Confira os nomes\"). Conclua ou cancele essa janela antes de gerar outra lista.";

        private static Autodesk.Revit.ApplicationServices.Application _vigiaApp;
        private static Document _vigiaDoc;
        private static volatile bool _modeloMudou;

        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hWnd, out _RECT r);

        /// <summary>Interpreta um número em PT-BR ("3.430,42" → 3430,42; "314,44" → 314,44) ou neutro ("3.43" → 3,43;
        /// "1200" → 1200). Retorna null se não parece número.</summary>
        private static double? _ParseNumBr(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return null;
            v = v.Trim();
            string t;
            // Both separators present means PT-BR thousands dots plus a decimal comma: drop the
            // dots, then turn the comma into the decimal point.
            if (v.Contains(".") && v.Contains(","))       t = v.Replace(".", "").Replace(',', '.');     // "3.430,42" → "3430.42"
            else if (v.Contains(","))                     t = v.Replace(',', '.');                      // "314,44"   → "314.44"
            else if (Regex.IsMatch(v, @"^\d{1,3}(\.\d{3})+$")) t = v.Replace(".", "");                  // "1.200"    → "1200"
            else                                          t = v;                                       // "3.43" ou "1200"
            // Parsing is culture-invariant, so "3.43" reads as 3.43 whatever the Windows locale
            // is.
            if (double.TryParse(t, System.Globalization.NumberStyles.Float, INV, out var x)) return x;
            return null;
        }

        /// <summary>
        /// Lista branca das fontes de "nome final": o valor ainda parece um nome de produto de verdade? Descarta
        /// cota/desenho ("190X60X170 MM", "M50"), gabarito de detalhe/nível ("(X7)", "NIVEL: 580"), instrução que
        /// escapou da limpeza ("NAO LISTAR (PEÇA ESPECIAL)"); e, se o autor declarou prefixos de ruído na ficha do
        /// projeto, descarta o que é só isso.
        /// </summary>
        private static bool _OpcaoDecente(string v, ContextoProjeto ctx)
        {
            if (string.IsNullOrWhiteSpace(v))
                return false;
            string vn = NomenclaturaInteligente.Normalizar(v);
            if (string.IsNullOrEmpty(vn))
                return false;
            // só cota / tamanho de desenho
            if (Regex.IsMatch(v, @"^[\d\s.,x×\-/'""]*(mm|cm|m|pol|dn|ø|⌀)?[\d\s.,x×\-/'""ømm⌀]*$", RegexOptions.IgnoreCase))
                return false;
            // gabarito de nível/pavimento
            if (Regex.IsMatch(v, @"(?i)\b(n[ií]vel|level|pavimento|pav\.)\s*:"))
                return false;
            // gabarito de detalhe: "(x7)"
            if (Regex.IsMatch(v, @"\(x\d+\)"))
                return false;
            // instrução que escapou da limpeza: "NAO LISTAR (...)", "NÃO UTILIZAR", "NÃO USAR"
            if (Regex.IsMatch(vn, @"nao\s*(listar|utilizar|usar|quantificar)"))
                return false;
            try
            {
                if (ctx?.PrefixosRuido != null)
                    foreach (var pr in ctx.PrefixosRuido)
                    {
                        if (string.IsNullOrWhiteSpace(pr)) continue;
                        // The noise prefix is normalized the same way as the value, and trailing
                        // spaces or digits are ignored too, so "PREFIX 12" counts as pure noise.
                        string resto = Regex.Replace(vn, "^" + Regex.Escape(NomenclaturaInteligente.Normalizar(pr)) + @"[\s\d]*$", "");
                        // An empty remainder means the value is only a declared noise prefix with
                        // nothing after it, so it is dropped.
                        if (resto.Length == 0) return false;      // é *só* ruído
                    }
            }
            catch { }
            // At least three letters in a row are needed, so a code made only of digits and one or
            // two letters fails as a product name.
            return Regex.IsMatch(v, @"[A-Za-zÀ-ÿ]{3,}");
        }

        /// <summary>
        /// Monta a lista de opções do ContextMenu para UMA peça, já na ordem em que deve aparecer: "nome final atual"
        /// primeiro (topo), depois as alternativas que o Analisador trouxe, depois os rótulos do cabeçalho da
        /// família/tipo e, se houver diâmetro plausível, a primeira opção com o diâmetro. Cada opção passa pela
        /// limpeza e pela lista branca; duplicatas por chave normalizada saem.
        /// </summary>
        private static List<string> _MontarSugestoes(string nomeFinal, List<string> alternativas, string famN,
            string typN, string diam, ContextoProjeto ctx)
        {
            var saida = new List<string>();
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = (v) =>
            {
                if (string.IsNullOrWhiteSpace(v))
                    return;
                // The bracket tag is stripped before the length and whitelist checks, so "Nome
                // [ativo]" and "Nome" share one key.
                v = Regex.Replace(v, @"\s*\[[^\]]*\]\s*$", "").Trim();  // "Nome [ativo]" do ElementType
                v = Regex.Replace(v, @"\s+", " ").Trim();
                if (v.Length < 3 || v.Length > 160)
                    return;
                if (!_OpcaoDecente(v, ctx))           // ← a lista branca: cota/"NAO LISTAR"/"NIVEL:"/ruído da ficha
                    return;
                var chave = NomenclaturaInteligente.Normalizar(v);
                // Duplicates are found on the normalized key, so "Tubo PVC" and "TUBO  pvc" count
                // as one option and the first one seen is kept.
                if (string.IsNullOrEmpty(chave) || !vistos.Add(chave))   // duplicata da mesma peça
                    return;
                saida.Add(v);
            };

            // The current final name is added first so it sits at the top of the menu, if it
            // passes the filters.
            add(nomeFinal);
            if (alternativas != null)
                foreach (var a in alternativas)
                {
                    // Alternatives stop once six options exist, which leaves room for the
                    // family/type labels and the diameter variant.
                    if (saida.Count >= 6)
                        break;
                    add(a);
                }

            // rótulos do cabeçalho da família/tipo
            try
            {
                // Cleanup may throw on odd family or type names; the catch just skips these
                // labels.
                string fc = NomenclaturaInteligente.Limpar(famN, ctx), tc = NomenclaturaInteligente.Limpar(typN, ctx);
                add(NomenclaturaInteligente.CombinarSemRepetir(fc, tc));
                add(fc);
                add(tc);
            }
            catch { }

            // junta "primeira opção - diâmetro" quando o diâmetro ainda não aparece nela
            if (!string.IsNullOrWhiteSpace(diam) && _DiamPlausivel(diam) && saida.Count > 0 && saida.Count < 8)
            {
                string dBonito = _DiamBonito(diam);
                if (!string.IsNullOrWhiteSpace(dBonito) &&
                    saida[0].IndexOf(dBonito, StringComparison.OrdinalIgnoreCase) < 0)
                    add(saida[0] + " - " + dBonito);
            }

            // Last resort so the menu is never empty. It goes through the same filters, so the
            // list can still come back empty.
            if (saida.Count == 0)
                add(famN + " - " + typN);
            return saida;
        }

        /// <summary>Medida (mm) do primeiro parâmetro de comprimento plausível, na peça ou no seu tipo.</summary>
        private static double _MedidaMm(Element el, params string[] nomes)
        {
            ElementType tipo = null;
            try { tipo = el.Document.GetElement(el.GetTypeId()) as ElementType; } catch { }
            return _MedidaMmT(el, tipo, nomes);
        }

        /// <summary>Como _MedidaMm mas aceita o próprio tipo (quando a peça é uma instância) e vários nomes de parâmetro.</summary>
        private static double _MedidaMmT(Element el, ElementType tipo, params string[] nomes)
        {
            // The instance is checked before its type, so an instance value overrides the type
            // value.
            foreach (var src in new object[] { el, tipo })
            {
                if (src == null) continue;
                foreach (var nm in nomes)
                    try
                    {
                        Parameter p = (src as Element)?.LookupParameter(nm);
                        if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                        {
                            // Revit keeps lengths in internal feet; 304.8 turns them into mm.
                            double mm = p.AsDouble() * 304.8;
                            // Values outside 5 to 3000 mm are passed over, and the next name or
                            // source is tried.
                            if (mm >= 5 && mm <= 3000) return mm;
                        }
                    }
                    catch { }
            }
            // 0 means no plausible length was found.
            return 0;
        }

        /// <summary>Diagnóstico (uma vez por família/tipo): despeja todos os parâmetros de instância e de tipo em
        /// C:\Temp\artx3\diag_params.txt.</summary>
        private static void _DespejaParametros(Element el, ElementType tipo, string famN, string typN)
        {
            string chave = famN + "|" + typN;
            // The lock keeps each family|type pair dumped only once, even when calls overlap.
            lock (_DiagVistos)
            {
                if (_DiagVistos.Contains(chave)) return;
                _DiagVistos.Add(chave);
            }
            var sb = new StringBuilder();
            sb.AppendLine(new string('=', 78));
            sb.AppendLine("FAMILIA: " + famN);
            sb.AppendLine("TIPO   : " + typN);
            sb.AppendLine("CATEG  : " + (el.Category?.Name ?? "?"));
            foreach (var src in new[] { new { S = el, R = "inst" }, new { S = (Element)tipo, R = "tipo" } })
            {
                if (src.S == null) continue;
                foreach (Parameter p in src.S.Parameters)
                {
                    try
                    {
                        string nome = p.Definition?.Name ?? "?";
                        string val = (p.StorageType == StorageType.String) ? p.AsString() : p.AsValueString();
                        if (string.IsNullOrWhiteSpace(val)) continue;
                        // Zero values are left out so the dump holds only parameters that carry
                        // information.
                        if (val == "0" || val == "0,00" || val == "0.00") continue;
                        sb.AppendLine($"   [{src.R}] {nome} = {val}");
                    }
                    catch { }
                }
            }
            // An error while writing the dump, such as a missing folder, is swallowed and the
            // listing goes on.
            try { File.AppendAllText(@"C:\Temp\artx3\diag_params.txt", sb.ToString(), System.Text.Encoding.UTF8); } catch { }
        }

        public static IReadOnlyDictionary<string, SugestaoNome> UltimaColheita { get; private set; }

        public static IReadOnlyDictionary<string, string> UltimaColheitaDeRegra { get; private set; }

        public static IReadOnlyDictionary<string, HashSet<string>> UltimaColheitaNomesPorChave
        {
            get { return _NomesPorChave; }
        }

        public static IReadOnlyDictionary<string, int> UltimaColheitaOcorrencias
        {
            get { return _OcorrenciasPorChave; }
        }

        /// <summary>Nota com os volumes a granel somados (maior primeiro), ou "" se não há nenhum.</summary>
        private static string _NotaVolumes()
        {
            if (_VolumesTotais.Count == 0)
                return "";
            var partes = _VolumesTotais
                .Where(kv => kv.Value > 0.0005)
                .OrderByDescending(kv => kv.Value)
                .Select(kv => string.Format(BR, "{0} {1:0.00} m³", kv.Key, kv.Value));
            string soma = string.Join(" + ", partes);
            if (string.IsNullOrEmpty(soma))
                return "";
            return "Material a granel das caixas moldadas em obra, somado: " + soma + ".";
        }

        /// <summary>O nome já traz a bitola do diâmetro ("25 mm" ou "DN25", com meio milímetro de folga)?</summary>
        private static bool _BitolaDoNomeCasa(string nome, string diam)
        {
            try
            {
                var m = Regex.Match(diam ?? "", @"\d+([.,]\d+)?");
                if (!m.Success)
                    return false;
                // The first number in the diameter is parsed after turning its comma into a point,
                // so "25,4 mm" gives 25.4.
                double d = double.Parse(m.Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                foreach (Match mm in Regex.Matches(nome ?? "", @"(?i)\b(\d+([.,]\d+)?)\s*mm\b"))
                    if (Math.Abs(double.Parse(mm.Groups[1].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture) - d) < 0.51)
                        return true;
                // DN is matched on whole numbers only, so "DN25" matches a diameter of "25,4" as
                // well.
                foreach (Match dn in Regex.Matches(nome ?? "", @"(?i)\bDN\s*(\d+)"))
                    if (Math.Abs(double.Parse(dn.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) - d) < 0.51)
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>Algum parâmetro de texto "descrição" do elemento diz "Não listar"/"Não utilizar"?</summary>
        private static bool _DizNaoListar(Element e)
        {
            if (e == null) return false;
            try
            {
                foreach (Parameter p in e.Parameters)
                    try
                    {
                        if (p.StorageType != StorageType.String || !p.HasValue) continue;
                        if ((p.Definition?.Name ?? "").IndexOf("descri", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // The whole value must be the instruction, with an optional dot at the
                        // end, so a longer text that just contains "não listar" does not match.
                        if (Regex.IsMatch((p.AsString() ?? "").Trim(), @"(?i)^n[aã]o\s*(listar|utilizar)\.?$")) return true;
                    }
                    catch { }
            }
            catch { }
            return false;
        }

        /// <summary>A descrição do fabricante mais longa (parâmetro ": descri...", com número e sem "inexistente").</summary>
        private static string _DescricaoDoFabricante(Element el)
        {
            if (el == null) return "";
            string best = "";
            foreach (Parameter p in el.Parameters)
            {
                try
                {
                    // The colon is required, so only names like "X : descrição" are read, not a
                    // plain "Descrição".
                    if (!Regex.IsMatch(p.Definition?.Name ?? "", @"(?i):\s*descri")) continue;
                    string ds = (p.StorageType == StorageType.String) ? p.AsString() : p.AsValueString();
                    if (string.IsNullOrWhiteSpace(ds)) continue;
                    // A description with no digit is skipped, since it carries no size to compare.
                    if (!Regex.IsMatch(ds, @"\d")) continue;
                    if (Regex.IsMatch(ds, @"(?i)inexistente|n[ãa]o\s*cont[ée]m")) continue;
                    // The longest one wins; on a tie the first one seen is kept.
                    if (ds.Length > best.Length) best = ds;
                }
                catch { }
            }
            return best;
        }

        /// <summary>Tokens de uma descrição do fabricante, sem marcas nem palavras de ligação; números de 8 a 400
        /// viram "NNMM".</summary>
        private static SortedSet<string> _TokensFab(string d)
        {
            var tokens = new SortedSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(d))
                return tokens;
            // Joins in dimensions lose their "X", so "25X20" splits into the tokens 25 and 20.
            string texto = Regex.Replace(_SemAcento(_NormalizaDescricao(d)), @"(?<=\d)\s*[X×]\s*(?=\d)", " ");
            var ignorar = new[] { "PVC", "DE", "DA", "DO", "E", "COM", "EM", "A", "O", "PARA", "BSP", "MM", "CM", "POL", "UN" };
            foreach (string bruto in Regex.Split(texto, @"[^A-Z0-9/\.""']+"))
            {
                string t = bruto.Replace("''", "").Replace("\"", "").Replace("'", "");
                if (t.Length == 0 || t == "X" || _MARCAS.Contains(t) || Array.IndexOf(ignorar, t) >= 0)
                    continue;
                // 8 to 400 is read as a size in mm, so "25" becomes "25MM". Numbers outside that
                // range stay as bare numbers.
                if (Regex.IsMatch(t, @"^\d+$") && int.TryParse(t, out int n) && n >= 8 && n <= 400)
                    tokens.Add(n.ToString() + "MM");
                else
                    tokens.Add(t);
            }
            return tokens;
        }

        /// <summary>Varre os PARÂMETROS da peça (instância e tipo) e junta o texto de todos os que casam
        /// com <see cref="RX_DESCR_PARAM"/>.</summary>
        private static string _TextoDeDescricao(Element el, ElementType tipo)
        {
            var sb = new StringBuilder();
            foreach (var src in new Element[] { el, tipo })
            {
                if (src == null) continue;
                foreach (Parameter p in src.Parameters)
                    try
                    {
                        // RX_DESCR_PARAM is matched anywhere in the name, so a name like "Modelo"
                        // or "Volume nominal" counts too.
                        if (!Regex.IsMatch(p.Definition?.Name ?? "", RX_DESCR_PARAM)) continue;
                        string val = (p.StorageType == StorageType.String) ? p.AsString() : p.AsValueString();
                        // The values are joined with " | " and a separator is left at the end;
                        // callers search this text and do not split it.
                        if (!string.IsNullOrWhiteSpace(val)) sb.Append(val).Append(" | ");
                    }
                    catch { }
            }
            return sb.ToString();
        }

        /// <summary>Largura/comprimento/profundidade dos parâmetros deste elemento (metros, em cm) — p/ distinguir caixas próximas.</summary>
        private static string _DimensoesDeParametros(Element el, ElementType tipo)
        {
            double l = 0, c = 0, p2 = 0;
            foreach (var src in new Element[] { el, tipo })
            {
                if (src == null) continue;
                foreach (Parameter p in src.Parameters)
                    try
                    {
                        if (p.StorageType != StorageType.Double || !p.HasValue) continue;
                        string nm = p.Definition?.Name ?? "";
                        // Feet are turned into metres; 0.3048 m per foot.
                        double v = p.AsDouble() * 0.3048;
                        // Only the range above 0.05 m and up to 20 m is kept, which drops tiny
                        // offsets and nonsense values.
                        if (v <= 0.05 || v > 20) continue;
                        // Each of the three fields takes the first match; instance parameters come
                        // before type parameters.
                        if (l <= 0 && Regex.IsMatch(nm, @"(?i)\blargura\b")) l = v;
                        else if (c <= 0 && Regex.IsMatch(nm, @"(?i)\bcomprimento\b")) c = v;
                        else if (p2 <= 0 && Regex.IsMatch(nm, @"(?i)\b(profundidade|altura)\b")) p2 = v;
                    }
                    catch { }
            }
            // Width and length are both needed; depth is optional.
            if (l <= 0 || c <= 0) return "";
            var br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            // Metres are shown in cm with a PT-BR comma, for example 0.6 × 0.45 m gives "60 x 45
            // cm".
            string s = string.Format(br, "{0:0.##} x {1:0.##} cm", l * 100, c * 100);
            if (p2 > 0) s += string.Format(br, " (prof. {0:0.00} m)", p2);
            return s;
        }

        /// <summary>
        /// Comprimento REAL da peça (m), lido do texto de um parâmetro "descrição" da instância, do tipo, do pai ou
        /// do tipo do pai ("... 6 m de comprimento" ou "COMPRIMENTO: 6m"). Só vale entre 0,2 e 12 m; senão 0.
        /// </summary>
        private static double _ComprimentoDaPeca(Element el, ElementType tipo, Element pai)
        {
            var srcs = new List<Element> { el, tipo, pai };
            // The parent's type is checked last; a failure here just leaves it out.
            try { if (pai != null) srcs.Add(_DocDe(pai).GetElement(pai.GetTypeId())); } catch { }
            foreach (var src in srcs)
            {
                if (src == null) continue;
                foreach (Parameter p in src.Parameters)
                    try
                    {
                        if (p.StorageType != StorageType.String || !p.HasValue) continue;
                        if ((p.Definition?.Name ?? "").IndexOf("descri", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        string texto = p.AsString() ?? "";
                        // The first form is "6 m de comprimento"; the second is "COMPRIMENTO: 6m",
                        // with at most 14 characters without digits between the word and the
                        // number.
                        var m = Regex.Match(texto, @"(?i)(\d+(?:[.,]\d+)?)\s*(mm|cm|m)\b\s*(?:de\s+)?comprimento\b");
                        if (!m.Success)
                            m = Regex.Match(texto, @"(?i)\bcomprimento\b[^\d]{0,14}(\d+(?:[.,]\d+)?)\s*(mm|cm|m)\b");
                        if (!m.Success) continue;
                        if (!double.TryParse(m.Groups[1].Value.Replace(",", "."),
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out double num)) continue;
                        string unid = m.Groups[2].Value.ToLowerInvariant();
                        // For example, "600 cm" gives 6 m and "6000 mm" gives 6 m.
                        double metros = unid == "mm" ? num / 1000d : (unid == "cm" ? num / 100d : num);
                        // A match outside 0.2 to 12 m does not end the search; the next parameter
                        // is tried.
                        if (metros >= 0.2 && metros <= 12) return metros;
                    }
                    catch { }
            }
            return 0;
        }

        /// <summary>Comprimento "X comprimento" lido de um parâmetro de descrição —
        /// igual ao extrator de <see cref="_ComprimentoDaPeca"/>, para um parâmetro só.
        /// Retorna 0 se o parâmetro não é descrição ou não declara comprimento conhecido.</summary>
        private static double _CompDeParam(Parameter p)
        {
            return _CompDeParam(p, null);
        }
        /// <summary>Mesmo da sobrecarga de cima, mas recebe o NOME do parâmetro já lido pelo chamador.</summary>
        private static double _CompDeParam(Parameter p, string nomeJa)
        {
            try
            {
                if (p.StorageType != StorageType.String || !p.HasValue) return 0;
                // A name the caller already read is used so it is not read from Definition again.
                if ((nomeJa ?? (p.Definition?.Name ?? "")).IndexOf("descri", StringComparison.OrdinalIgnoreCase) < 0)
                    return 0;
                string texto = p.AsString() ?? "";
                var m = Regex.Match(texto, @"(?i)(\d+(?:[.,]\d+)?)\s*(mm|cm|m)\b\s*(?:de\s+)?comprimento\b");
                if (!m.Success)
                    m = Regex.Match(texto, @"(?i)\bcomprimento\b[^\d]{0,14}(\d+(?:[.,]\d+)?)\s*(mm|cm|m)\b");
                if (!m.Success) return 0;
                if (!double.TryParse(m.Groups[1].Value.Replace(",", "."),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double num)) return 0;
                string unid = m.Groups[2].Value.ToLowerInvariant();
                double metros = unid == "mm" ? num / 1000d : (unid == "cm" ? num / 100d : num);
                if (metros >= 0.2 && metros <= 12) return metros;
            }
            catch { }
            return 0;
        }

        /// <summary>Examina as descrições de um elemento e devolve o PRIMEIRO comprimento plausível.</summary>
        private static double _CompDeFonte(Element src)
        {
            if (src == null) return 0;
            try
            {
                foreach (Parameter p in src.Parameters)
                {
                    double v = _CompDeParam(p);
                    if (v > 0) return v;
                }
            }
            catch { }
            return 0;
        }

        private static double _ComprimentoDaPecaRapido(List<KeyValuePair<Parameter, string>> descri,
            _FichaTipo f, Element pai)
        {
            foreach (var kv in descri)
            {
                // The order is the instance's description parameters, then the type cached on the
                // card, then the parent and then the parent's type.
                double v = _CompDeParam(kv.Key, kv.Value);
                if (v > 0) return v;
            }
            // The type's length is read once per card. A result of 0 is cached too, so a type with
            // no length is not scanned again.
            if (!f.CompTipoLido)
            {
                f.CompTipoLido = true;
                f.CompTipo = _CompDeFonte(f.Tipo);
            }
            if (f.CompTipo > 0) return f.CompTipo;
            if (pai != null)
            {
                string chavePai = null;
                try { chavePai = _DocChave(_DocDe(pai)) + "|" + Autodesk.Revit.DB.ElementIdCompat.ValorId(pai.Id); }
                catch { chavePai = null; }
                // The parent's result is kept per document and id, including 0, so parents shared
                // by many parts are read only once.
                if (chavePai != null && _CompPaiMemo.TryGetValue(chavePai, out double cached))
                    return cached;
                // o próprio pai primeiro, depois o tipo do pai
                double cp = _CompDeFonte(pai);
                if (cp <= 0) try { cp = _CompDeFonte(_DocDe(pai).GetElement(pai.GetTypeId())); } catch { cp = 0; }
                if (cp < 0) cp = 0;
                if (chavePai != null) _CompPaiMemo[chavePai] = cp;   // cada pai é lido uma vez só
                if (cp > 0) return cp;
            }
            return 0;
        }

        /// <summary>Versão enxuta de <see cref="_DescricaoDoFabricante"/> que reusa a coleta de parâmetros:
        /// devolve a descrição mais longa que tenha número.
        /// </summary>
        private static string _DescricaoDoFabricanteRapido(Element el, List<KeyValuePair<Parameter, string>> descri)
        {
            if (el == null) return "";
            string best = "";
            foreach (var kv in descri)
            {
                Parameter p = kv.Key;
                try
                {
                    // The name the caller already read takes priority; the colon rule is the same
                    // as in _DescricaoDoFabricante.
                    if (!Regex.IsMatch(kv.Value ?? p.Definition?.Name ?? "", @"(?i):\s*descri")) continue;
                    string ds = (p.StorageType == StorageType.String) ? p.AsString() : p.AsValueString();
                    if (string.IsNullOrWhiteSpace(ds)) continue;
                    if (!System.Text.RegularExpressions.Regex.IsMatch(ds, @"\d")) continue;
                    if (System.Text.RegularExpressions.Regex.IsMatch(ds, @"(?i)inexistente|n[ãa]o\s*cont[ée]m")) continue;
                    if (ds.Length > best.Length) best = ds;
                }
                catch { }
            }
            return best;
        }

        /// <summary>Versão por parâmetro de <see cref="_DizNaoListar"/>: um <c>Descrição</c> de texto
        /// que diz "Não listar".</summary>
        private static bool _ValorDizNaoListar(Parameter pD) { return _ValorDizNaoListar(pD, null); }
        private static bool _ValorDizNaoListar(Parameter pD, string nomeJa)
        {
            try
            {
                if (pD.StorageType != StorageType.String || !pD.HasValue) return false;
                if ((nomeJa ?? (pD.Definition?.Name ?? "")).IndexOf("descri", StringComparison.OrdinalIgnoreCase) < 0) return false;
                // The same exact-match rule as _DizNaoListar.
                return Regex.IsMatch((pD.AsString() ?? "").Trim(), @"(?i)^n[aã]o\s*(listar|utilizar)\.?$");
            }
            catch { return false; }
        }
        private static bool _DescDizNaoListarRapido(List<KeyValuePair<Parameter, string>> descri, _FichaTipo f)
        {
            foreach (var kv in descri)
                if (_ValorDizNaoListar(kv.Key, kv.Value)) return true;
            // The type's "do not list" flag is worked out once and cached on the card. An instance
            // hit returns before the type is read.
            if (!f.NaoListarTipoLido)
            {
                f.NaoListarTipoLido = true;
                f.NaoListarTipo = false;
                if (f.Tipo != null)
                    try
                    {
                        foreach (Parameter p in f.Tipo.Parameters)
                            if (_ValorDizNaoListar(p)) { f.NaoListarTipo = true; break; }
                    }
                    catch { }
            }
            return f.NaoListarTipo;
        }

        /// <summary>Documento do elemento, ou null se a leitura falhar.</summary>
        private static Document _DocDe(Element e)
        {
            try { return e.Document; } catch { return null; }
        }

        /// <summary>Chave do TIPO de elemento (caminho do arquivo + título do documento + id do tipo + nome do
        /// parâmetro). Devolve null se não foi possível montar a chave.</summary>
        private static string _ChaveTipoRegra(Element el, string nomeParam)
        {
            try
            {
                ElementId tid = el.GetTypeId();
                // No valid type means no key, so callers do not share a rule across untyped
                // elements.
                if (tid == null || tid == ElementId.InvalidElementId) return null;
                // The path and the title together tell apart documents that share one of them,
                // such as unsaved ones with an empty path.
                return el.Document.PathName + "|" + el.Document.Title + "|" + Autodesk.Revit.DB.ElementIdCompat.ValorId(tid) + "|" + nomeParam;
            }
            catch { return null; }
        }

        /// <summary>Comprimento de barra pelo NOME do tipo, ou 0 se o nome não está no banco curado.</summary>
        /// <remarks>Normaliza espaços no lookup.</remarks>
        private static double _BarraDoNome(string nome)
        {
            if (string.IsNullOrEmpty(nome))
                return 0;
            double v;
            // Whitespace is collapsed so "Barra  6m" finds the entry "Barra 6m".
            return _BarraPorNome.TryGetValue(System.Text.RegularExpressions.Regex.Replace(nome, @"\s+", " ").Trim(), out v) ? v : 0;
        }

        /// <summary>Tipo do elemento ou null se a leitura falhar.</summary>
        private static ElementType _TipoDe(Element e)
        {
            try { return e.Document.GetElement(e.GetTypeId()) as ElementType; } catch { return null; }
        }

        /// <summary>
        /// O diâmetro parece medida real? Polegada passa direto; senão o primeiro número tem de ficar entre 5 e 2000.
        /// </summary>
        private static bool _DiamPlausivel(string diam)
        {
            if (string.IsNullOrWhiteSpace(diam))
                return false;
            // Inch values carry no mm to check, so they are accepted as they are.
            if (diam.Contains("\"") || diam.Contains("'") || diam.IndexOf("pol", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;     // inch - deixa passar sem mexer
            try
            {
                var m = Regex.Match(diam, RX_NUM);
                if (!m.Success) return false;
                double? v = _ParseNumBr(m.Groups[1].Value);
                // Only the first number is checked, so in "25 x 20 mm" just 25 is tested.
                return v.HasValue && v.Value >= 5 && v.Value <= 2000;   // faixa sã para diâmetro em mm
            }
            catch { return false; }
        }

        /// <summary>
        /// Reformata um diâmetro em mm ("25,40 mm" -> "25 mm", "25 x 20 mm" -> "25x20 mm");
        /// feet/inch/polegada ficam como vieram.
        /// </summary>
        private static string _DiamBonito(string diam)
        {
            if (string.IsNullOrWhiteSpace(diam))
                return diam;
            try
            {
                // Only numbers followed by "mm" are reformatted.
                var ms = Regex.Matches(diam, RX_NUM + @"(?=\s*(?:[xX×]\s*\d[\d.,]*\s*)?mm)");
                if (ms.Count == 0)
                    return diam.Trim();   // feet/inch/polegada - como veio
                Func<string, string> fmt = (v) =>
                {
                    double? n = _ParseNumBr(v);
                    if (n == null) return v;
                    // Whole numbers lose their decimals. The rest keep up to two, with a comma:
                    // "25,40" gives "25" only when its value is whole, so 25.4 gives "25,4".
                    return (n.Value == Math.Floor(n.Value))
                        ? ((int)n.Value).ToString(INV)
                        : n.Value.ToString("0.##", INV).Replace('.', ',');
                };
                if (ms.Count == 1)
                    return fmt(ms[0].Groups[1].Value) + " mm";
                string a = fmt(ms[0].Groups[1].Value), b = fmt(ms[1].Groups[1].Value);
                // Equal sizes collapse, so "25 x 25 mm" gives "25 mm".
                return (a == b) ? (a + " mm") : (a + "x" + b + " mm");
            }
            catch { return diam; }
        }

        /// <summary>Zera as memórias da geração e reinicia o relógio de diagnóstico.</summary>
        private static void _AcelLimpar()
        {
            _Fichas.Clear();
            _MemoTxt.Clear();
            _CatNomeMemo.Clear();
            _DefsPorLista.Clear();
            _AnguloPorPeca.Clear();
            _FichaPorPeca.Clear();
            _TipoPorDoc.Clear();
            _DocChaveMemo.Clear();
            _DescriPorPeca.Clear();
            _TextoInstPorPeca.Clear();
            _CompPaiMemo.Clear();
            try { NomenclaturaInteligente.LimparMemoriasTexto(); } catch { }
            _NormDescMemo.Clear();
            try
            {
                // The cache only grows, so the many fixed patterns used above stay compiled across
                // calls.
                if (Regex.CacheSize < 512)
                    Regex.CacheSize = 512;
            }
            catch { }
            // The clock restarts here, so _Tempo reports time since this generation began.
            _Relogio = Stopwatch.StartNew();
            _TempoLog = new StringBuilder();
        }

        /// <summary>Anota uma etapa com o tempo decorrido em lm_tempo.log, se a saída de dados estiver ligada.</summary>
        private static void _Tempo(string etapa)
        {
            try
            {
                if (!Artemis.SaidaDeDados.Ligada || _Relogio == null)
                    return;
                string linha = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0:HH:mm:ss.fff}  +{1,9:0.000} s  {2}\r\n", DateTime.Now, _Relogio.Elapsed.TotalSeconds, etapa);
                string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
                Directory.CreateDirectory(pasta);
                // The lock serializes appends to the shared log file.
                lock (_TempoTrava)
                    File.AppendAllText(Path.Combine(pasta, "lm_tempo.log"), linha, System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }
}
