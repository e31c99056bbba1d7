/*
 * Keeps per-link display overrides (general colour, colour and visibility per material, colour per
 * category, and metallic/roughness per material) in five static dictionaries keyed first by link
 * id, and mirrors them in a pipe-separated text file under the user's application-data folder.
 * Getters and setters call GarantirCarregado before touching the dictionaries, so the file is read
 * lazily on first use and only once per process. Every change then calls Salvar, which rewrites
 * the whole file from memory rather than appending, so the file holds a full snapshot. Disk errors
 * on load or save are swallowed and the in-memory values stay in use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Artemis.Exportar.Sketchfab
{
    /// <summary>
    /// Overrides de display dos vínculos, guardados num arquivo .cfg na pasta de
    /// configurações do usuário.
    /// Chaves: cg (cor geral), cm (cor de material), cc (cor de categoria, v2.7), vm
    /// (visibilidade de material), pm (PBR metalicidade/rugosidade, v2.9).
    /// </summary>
    public static class LinkOverrideStore
    {
        /// <summary>
        /// Resolves to &lt;ApplicationData&gt;/Artemis/sketchfab_overrides.cfg; the Artemis folder
        /// may not exist yet, which _SalvarNoDisco handles by creating it before writing.
        /// </summary>
        private static readonly string PERSIST_PATH = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "sketchfab_overrides.cfg");

        private static bool _carregado = false;
        /// <summary>
        /// Link id to a three-byte RGB array.
        /// </summary>
        private static readonly Dictionary<long, byte[]> _corGeral = new Dictionary<long, byte[]>();
        /// <summary>
        /// Link id, then material name, to RGB; inner dictionaries are created on the first set for
        /// a link and removed only by LimparVinculo or LimparTudo.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, byte[]>> _coresMateriais = new Dictionary<long, Dictionary<string, byte[]>>();
        /// <summary>
        /// A material with no entry here counts as visible, so only an explicit false hides
        /// anything.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, bool>> _visMateriais = new Dictionary<long, Dictionary<string, bool>>();
        /// <summary>
        /// Link id, then category name, to RGB.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, byte[]>> _coresCategorias = new Dictionary<long, Dictionary<string, byte[]>>();
        /// <summary>
        /// Values are two-element arrays in the order [metallic, roughness].
        /// </summary>
        private static readonly Dictionary<long, Dictionary<string, float[]>> _pbrMateriais = new Dictionary<long, Dictionary<string, float[]>>();

        /// <summary>Idempotente: carrega o cfg uma vez.</summary>
        public static void GarantirCarregado()
        {
            if (_carregado) return;
            // The flag is set before loading, so if reading the file throws, later calls do not
            // retry and the store works from empty dictionaries.
            _carregado = true;
            try { _CarregarDoDisco(); } catch { /* best-effort */ }
        }

        /// <summary>Grava o estado em memória no cfg.</summary>
        public static void Salvar()
        {
            // A failed save (IO or permission error) is silent; memory and file then differ until
            // the next successful save rewrites everything.
            try { _SalvarNoDisco(); } catch { /* best-effort */ }
        }

        // ------------------------------------------------------------------ cor geral
        public static void SetCorGeral(long linkId, byte r, byte g, byte b)
        {
            GarantirCarregado();
            // Overwrites any earlier colour for the link; the getter returns this same array, not
            // a copy.
            _corGeral[linkId] = new[] { r, g, b };
            Salvar();
        }
        public static byte[] GetCorGeral(long linkId)
        {
            GarantirCarregado();
            return _corGeral.TryGetValue(linkId, out var c) ? c : null;
        }
        public static bool TemCorGeral(long linkId) { GarantirCarregado(); return _corGeral.ContainsKey(linkId); }

        // ------------------------------------------------------------------ cor por material
        public static void SetCorMaterial(long linkId, string materialName, byte r, byte g, byte b)
        {
            // A null or empty name is ignored and nothing is saved, matching the getters, which
            // return null for such names.
            if (string.IsNullOrEmpty(materialName)) return;
            GarantirCarregado();
            if (!_coresMateriais.TryGetValue(linkId, out var d))
                _coresMateriais[linkId] = d = new Dictionary<string, byte[]>();
            // Names use the default case-sensitive comparer, so "Vidro" and "vidro" are separate
            // overrides.
            d[materialName] = new[] { r, g, b };
            Salvar();
        }
        public static byte[] GetCorMaterial(long linkId, string materialName)
        {
            if (string.IsNullOrEmpty(materialName)) return null;
            GarantirCarregado();
            return _coresMateriais.TryGetValue(linkId, out var d) && d.TryGetValue(materialName, out var c) ? c : null;
        }

        // ------------------------------------------------------------------ visibilidade por material
        public static void SetVisivelMaterial(long linkId, string materialName, bool visivel)
        {
            if (string.IsNullOrEmpty(materialName)) return;
            GarantirCarregado();
            if (!_visMateriais.TryGetValue(linkId, out var d))
                _visMateriais[linkId] = d = new Dictionary<string, bool>();
            d[materialName] = visivel;
            Salvar();
        }
        public static bool GetVisivelMaterial(long linkId, string materialName)
        {
            // Null or empty names, unknown links and unknown materials all read as visible (true).
            if (string.IsNullOrEmpty(materialName)) return true;
            GarantirCarregado();
            return _visMateriais.TryGetValue(linkId, out var d) && d.TryGetValue(materialName, out var v) ? v : true;
        }

        // ------------------------------------------------------------------ PBR (metalicidade/rugosidade, v2.9)
        public static void SetPbrMaterial(long linkId, string materialName, float metallic, float roughness)
        {
            if (string.IsNullOrEmpty(materialName)) return;
            GarantirCarregado();
            if (!_pbrMateriais.TryGetValue(linkId, out var d))
                _pbrMateriais[linkId] = d = new Dictionary<string, float[]>();
            // Values are clamped before storing: metallic 1.3 becomes 1 and -0.2 becomes 0;
            // roughness 0 becomes 0.04 and 2 becomes 1, so roughness never reaches zero.
            d[materialName] = new[]
            {
                Math.Max(0f, Math.Min(1f, metallic)),
                Math.Max(0.04f, Math.Min(1f, roughness))
            };
            Salvar();
        }

        /// <summary>Retorna [metallic, roughness] ou null se não há PBR customizado pra esse material.</summary>
        public static float[] GetPbrMaterial(long linkId, string materialName)
        {
            if (string.IsNullOrEmpty(materialName)) return null;
            GarantirCarregado();
            return _pbrMateriais.TryGetValue(linkId, out var d) && d.TryGetValue(materialName, out var v) ? v : null;
        }

        // ------------------------------------------------------------------ cor por categoria (v2.7)
        public static void SetCorCategoria(long linkId, string nomeCat, byte r, byte g, byte b)
        {
            if (string.IsNullOrEmpty(nomeCat)) return;
            GarantirCarregado();
            if (!_coresCategorias.TryGetValue(linkId, out var d))
                _coresCategorias[linkId] = d = new Dictionary<string, byte[]>();
            d[nomeCat] = new[] { r, g, b };
            Salvar();
        }
        public static byte[] GetCorCategoria(long linkId, string nomeCat)
        {
            if (string.IsNullOrEmpty(nomeCat)) return null;
            GarantirCarregado();
            return _coresCategorias.TryGetValue(linkId, out var d) && d.TryGetValue(nomeCat, out var c) ? c : null;
        }

        /// <summary>
        /// Removes all five kinds of override for one link and saves; other links are untouched.
        /// </summary>
        public static void LimparVinculo(long linkId)
        {
            GarantirCarregado();
            _corGeral.Remove(linkId);
            _coresMateriais.Remove(linkId);
            _visMateriais.Remove(linkId);
            _coresCategorias.Remove(linkId);
            _pbrMateriais.Remove(linkId);
            Salvar();
        }
        // Entre sessões o cfg guarda overrides de cada corpo visto já. "Limpar tudo" sem isso
        // não desfaz o que realmente foi ao export anterior — overrides sobrevivem e recolorem
        // o corpo na próxima varredura.
        public static void LimparTudo()
        {
            _corGeral.Clear(); _coresMateriais.Clear(); _visMateriais.Clear(); _coresCategorias.Clear(); _pbrMateriais.Clear();
            Salvar();
        }

        // ------------------------------------------------------------------ persistência em arquivo .cfg
        // Chaves: cg (cor geral), cm (cor de material), cc (cor de categoria, v2.7), vm (visibilidade de material),
        // pm (PBR, v2.9).
        // linkId|cg|r,g,b | linkId|cm|nome|r,g,b | linkId|cc|nome|r,g,b | linkId|vm|nome|true|false | linkId|pm|nome|m,r.
        // Nome escapado: | -> \p, \n -> \n (literal).

        private static void _SalvarNoDisco()
        {
            string dir = Path.GetDirectoryName(PERSIST_PATH);
            // The folder is created on demand so the first save works on a fresh profile.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            // Header and timestamp lines start with '#', which _CarregarDoDisco skips, so they
            // never affect loading.
            sb.AppendLine("# RaltaTix Sketchfab — overrides de vinculos");
            sb.AppendLine("# Gerado " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine();
            // One line per entry, e.g. "42|cg|176,176,176"; section order is irrelevant on load
            // because each line carries its own key.
            foreach (var kv in _corGeral)
                sb.AppendLine($"{kv.Key}|cg|{_Rgb(kv.Value)}");
            foreach (var kv in _coresMateriais)
                foreach (var m in kv.Value)
                    sb.AppendLine($"{kv.Key}|cm|{_Esc(m.Key)}|{_Rgb(m.Value)}");
            foreach (var kv in _coresCategorias)
                foreach (var m in kv.Value)
                    sb.AppendLine($"{kv.Key}|cc|{_Esc(m.Key)}|{_Rgb(m.Value)}");
            foreach (var kv in _visMateriais)
                foreach (var m in kv.Value)
                    sb.AppendLine($"{kv.Key}|vm|{_Esc(m.Key)}|{(m.Value ? "true" : "false")}");
            foreach (var kv in _pbrMateriais)
                foreach (var m in kv.Value)
                    sb.AppendLine($"{kv.Key}|pm|{_Esc(m.Key)}|{m.Value[0].ToString(CultureInfo.InvariantCulture)},{m.Value[1].ToString(CultureInfo.InvariantCulture)}");
            // The whole file is replaced each time, so removed entries disappear from disk.
            File.WriteAllText(PERSIST_PATH, sb.ToString(), Encoding.UTF8);
        }
        private static void _CarregarDoDisco()
        {
            // With no file, every getter returns its default (null, or true for visibility).
            if (!File.Exists(PERSIST_PATH)) return;
            foreach (var linha in File.ReadAllLines(PERSIST_PATH, Encoding.UTF8))
            {
                var t = linha?.Trim();
                if (string.IsNullOrEmpty(t) || t.StartsWith("#")) continue;
                // Escaped names contain no '|', so a well-formed line splits into 3 fields (cg) or
                // 4 (the others); extra fields are ignored.
                var p = t.Split('|');
                if (p.Length < 3) continue;
                // Lines whose first field is not a long integer are skipped.
                if (!long.TryParse(p[0], out long lid)) continue;
                string chave = p[1];
                try
                {
                    if (chave == "cg" && p.Length >= 3)
                    {
                        var rgb = _ParseRgb(p[2]);
                        if (rgb != null) _corGeral[lid] = rgb;
                    }
                    else if (chave == "cm" && p.Length >= 4)
                    {
                        var rgb = _ParseRgb(p[3]);
                        // continue here skips to the next line of the file.
                        if (rgb == null) continue;
                        if (!_coresMateriais.TryGetValue(lid, out var d))
                            _coresMateriais[lid] = d = new Dictionary<string, byte[]>();
                        d[_Unesc(p[2])] = rgb;
                    }
                    else if (chave == "cc" && p.Length >= 4)
                    {
                        var rgb = _ParseRgb(p[3]);
                        if (rgb == null) continue;
                        if (!_coresCategorias.TryGetValue(lid, out var d))
                            _coresCategorias[lid] = d = new Dictionary<string, byte[]>();
                        d[_Unesc(p[2])] = rgb;
                    }
                    else if (chave == "vm" && p.Length >= 4)
                    {
                        // Only "true", in any letter case, gives true; "yes" or "1" gives false.
                        bool vis = string.Equals(p[3], "true", StringComparison.OrdinalIgnoreCase);
                        if (!_visMateriais.TryGetValue(lid, out var d))
                            _visMateriais[lid] = d = new Dictionary<string, bool>();
                        d[_Unesc(p[2])] = vis;
                    }
                    else if (chave == "pm" && p.Length >= 4)
                    {
                        // formato: m,r (metallic,roughness)
                        var pbr = p[3].Split(',');
                        if (pbr.Length != 2) continue;
                        // Parsing with invariant culture mirrors how _SalvarNoDisco writes the
                        // numbers; a malformed number skips the line.
                        if (!float.TryParse(pbr[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float m)) continue;
                        if (!float.TryParse(pbr[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float rg)) continue;
                        if (!_pbrMateriais.TryGetValue(lid, out var d))
                            _pbrMateriais[lid] = d = new Dictionary<string, float[]>();
                        d[_Unesc(p[2])] = new[] { m, rg };
                    }
                }
                catch { /* linha corrompida: ignora */ }
            }
        }
        /// <summary>
        /// A null or short array is written as "0,0,0".
        /// </summary>
        private static string _Rgb(byte[] c) => (c != null && c.Length >= 3) ? $"{c[0]},{c[1]},{c[2]}" : "0,0,0";
        private static byte[] _ParseRgb(string s)
        {
            try
            {
                var p = s.Split(',');
                if (p.Length != 3) return null;
                // byte.Parse throws for values above 255, negatives or non-numbers, and the catch
                // turns that into null; e.g. "256,0,0" yields null and the caller skips the line.
                return new[] { byte.Parse(p[0]), byte.Parse(p[1]), byte.Parse(p[2]) };
            }
            catch { return null; }
        }

        /// <summary>
        /// "A|B" is written as "A\pB" and a newline as the two characters backslash-n; _Unesc
        /// reverses both so names round-trip through the pipe-split format.
        /// </summary>
        private static string _Esc(string s) => (s ?? "").Replace("|", "\\p").Replace("\n", "\\n");
        private static string _Unesc(string s) => (s ?? "").Replace("\\p", "|").Replace("\\n", "\n");

        /// <summary>Enumera materiais com cor customizada para um vínculo.</summary>
        public static IReadOnlyDictionary<string, byte[]> ListarCoresMateriais(long linkId)
        {
            // The stored dictionary itself is returned, not a copy, so later setter calls show up
            // through it. The file is loaded first if needed.
            GarantirCarregado();
            // When the link has no material colours a new empty dictionary is returned rather than
            // null; it is not stored in the map.
            return _coresMateriais.TryGetValue(linkId, out var d) ? d : new Dictionary<string, byte[]>();
        }
    }
}
