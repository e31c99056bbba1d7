/*
 * Learns which short prefixes in Revit type names are noise, across the host model and each loaded
 * linked model. Aprender runs _AprenderDeUmDoc on the host and then once per distinct link
 * document, all filling one shared ContextoProjeto. Each pass marks short piping-system
 * abbreviations and names as noise, then counts leading tokens of family and type names and adds
 * frequent code-like ones unless they match a protected manufacturer word. ResultadoNome is a
 * plain result holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace ListaMateriaisCore
{
    public class ResultadoNome
    {
        public string Nome;
        public string Bruto;
        public string Fonte;
        public int Score;
        public List<string> Alternativas = new List<string>();
    }

    /// <summary>
    /// Aprende, uma vez por projeto, o que é ruído nos nomes dos tipos.
    /// Passa por todos os vínculos.
    /// </summary>
    public class ContextoProjeto
    {
        /// <summary>
        /// Learned noise tokens, compared ignoring case; filled by both passes and checked before
        /// frequency tokens are added, so a token is never entered twice.
        /// </summary>
        public HashSet<string> PrefixosRuido = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys carry the source as '[sistema] ' or '[frequencia] ' before the token; values are 1
        /// for system entries or the token's count.
        /// </summary>
        public Dictionary<string, int> PrefixosDetectados = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Marcas de fabricante - nunca podem ser tratadas como ruído, mesmo sendo curtas.</summary>
        public HashSet<string> MarcasProtegidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Aprende a partir do documento e de cada vínculo .rvt carregado.</summary>
        public static ContextoProjeto Aprender(Document doc, IEnumerable<BuiltInCategory> cats)
        {
            ContextoProjeto ctx = new ContextoProjeto();
            // With no document the context stays empty rather than throwing.
            if (doc == null) return ctx;

            _AprenderDeUmDoc(ctx, doc, cats);

            try
            {
                HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Element e in new FilteredElementCollector(doc)
                         .OfClass(typeof(RevitLinkInstance)).ToElements())
                {
                    RevitLinkInstance li = e as RevitLinkInstance;
                    if (li == null) continue;
                    Document vdoc = null;
                    try { vdoc = li.GetLinkDocument(); } catch { }
                    // Link instances whose document is not loaded, or whose lookup throws, are
                    // skipped.
                    if (vdoc == null) continue;

                    string chave = "";
                    try { chave = vdoc.PathName ?? vdoc.Title; } catch { continue; }
                    // The dedup key is PathName, or Title when PathName is null, so a model placed
                    // several times is read only once.
                    if (!vistos.Add(chave)) continue;

                    _AprenderDeUmDoc(ctx, vdoc, cats);
                }
            }
            catch { /* só o documento hospedeiro */ }

            // An exception while walking links keeps whatever the host and earlier links already
            // contributed.
            return ctx;
        }

        private static void _AprenderDeUmDoc(ContextoProjeto ctx, Document doc, IEnumerable<BuiltInCategory> cats)
        {
            // 1 - prefixos dos tipos de sistema de tubulação (abreviação e nome).
            try
            {
                foreach (Element e in new FilteredElementCollector(doc)
                         .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType)).Cast<ElementType>())
                {
                    string s1 = null;
                    try
                    {
                        Parameter p = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM);
                        if (p != null && p.HasValue) s1 = (p.AsString() ?? "").Trim();
                    }
                    catch { }

                    bool primeiro = true;
                    // The abbreviation comes first and is the only one flagged primeiroFormal; the
                    // type name is always second and never flagged.
                    foreach (string s in new string[] { s1, e.Name })
                    {
                        bool primeiroFormal = primeiro;
                        primeiro = false;
                        if (string.IsNullOrWhiteSpace(s)) continue;
                        string limpo = s.Trim();
                        // curto, sem espaço, não é material - e é a abreviação, ou tem até 4
                        // caracteres, ou não tem vogal.
                        if (limpo.Length <= 8 && !limpo.Contains(" ") &&
                            !NomenclaturaInteligente.EhMaterialConhecido(limpo) &&
                            (primeiroFormal || limpo.Length <= 4 || limpo.ToLowerInvariant()
                                .IndexOfAny("aeiouáéíóúâêôãõü".ToCharArray()) < 0))
                        {
                            // Besides not being a known material: abbreviation 'AFR' qualifies at
                            // up to 8 characters, a name 'ESG' qualifies by length, and a name
                            // 'Esgoto' does not, having vowels and more than 4 characters.
                            ctx.PrefixosRuido.Add(limpo);
                            ctx.PrefixosDetectados["[sistema] " + limpo] = 1;
                        }
                    }
                }
            }
            catch { }

            // 2 - frequência de prefixo entre os nomes de família e de tipo.
            //  Um token vira ruído só se aparecer em pelo menos 25 nomes, passar por
            //  PareceCodigo() e não for parte de uma marca de fabricante.
            try
            {
                // Case-insensitive set: a name used as both family and type name, or by many
                // types, counts once.
                HashSet<string> nomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                ElementMulticategoryFilter mf = new ElementMulticategoryFilter(
                    new List<BuiltInCategory>(cats ?? NomenclaturaInteligente.CATS_PADRAO));
                foreach (Element e in new FilteredElementCollector(doc)
                         .WherePasses(mf).WhereElementIsElementType().ToElements())
                {
                    ElementType t = e as ElementType;
                    if (t == null) continue;
                    if (!string.IsNullOrWhiteSpace(t.FamilyName)) nomes.Add(t.FamilyName);
                    if (!string.IsNullOrWhiteSpace(t.Name))       nomes.Add(t.Name);

                    // Cada palavra (3+ caracteres) do fabricante fica protegida.
                    foreach (string pf in new string[] { "Fabricante", "Manufacturer", "Marca" })
                    {
                        try
                        {
                            Parameter p = t.LookupParameter(pf);
                            if (p == null || !p.HasValue) continue;
                            string v = (p.AsString() ?? "").Trim();
                            if (string.IsNullOrWhiteSpace(v)) continue;

                            foreach (string tok in v.Split(new[] { ' ', '/', ',', '.', '-' },
                                      StringSplitOptions.RemoveEmptyEntries))
                            {
                                // Words under 3 characters are not protected, e.g. 'Abc S.A.'
                                // protects only 'Abc'.
                                if (tok.Length >= 3) ctx.MarcasProtegidas.Add(tok.Trim());
                            }
                        }
                        catch { }
                    }
                }

                Dictionary<string, int> freq = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (string nome in nomes)
                {
                    foreach (string tok in _TokensIniciais(nome))
                    {
                        if (!freq.ContainsKey(tok)) freq[tok] = 0;
                        // Counts occurrences, so 'AB_AB_X' adds 2 to AB.
                        freq[tok]++;
                    }
                }
                foreach (KeyValuePair<string, int> kv in freq)
                {
                    // Counts are per document, so 25 must be reached within one model; tokens
                    // already marked by the piping pass or an earlier document are skipped.
                    if (kv.Value < 25) continue;
                    if (ctx.PrefixosRuido.Contains(kv.Key)) continue;
                    if (!NomenclaturaInteligente.PareceCodigo(kv.Key)) continue;
                    // Protection covers manufacturer words gathered in this document or earlier
                    // ones, and only when the whole token matches, ignoring case.
                    if (ctx.MarcasProtegidas.Contains(kv.Key)) continue;
                    ctx.PrefixosRuido.Add(kv.Key);
                    ctx.PrefixosDetectados["[frequencia] " + kv.Key] = kv.Value;
                }
            }
            catch { }
        }

        private static IEnumerable<string> _TokensIniciais(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) yield break;
            // até 4 tokens do começo do nome, separados por _ ou -, nunca o último
            string[] partes = nome.Split(new[] { '_', '-' }, StringSplitOptions.RemoveEmptyEntries);
            // Stops before the last part and after four: 'HID_PVC_Tubo_50mm' yields HID, PVC,
            // Tubo, and a name with no '_' or '-' yields nothing.
            for (int i = 0; i < partes.Length - 1 && i < 4; i++)
            {
                string t = partes[i].Trim();
                // The first part longer than 8 characters ends the sequence: 'AF_Tubulacao_PVC'
                // yields only AF.
                if (t.Length == 0 || t.Length > 8) yield break;
                yield return t;
            }
        }
    }
}
