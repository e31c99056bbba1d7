/*
 * Loads a set of factory default settings, grouped by section, from a text resource embedded in
 * the assembly, plus a second resource listing earlier default values per key, and caches both on
 * first use. Callers read single values with typed fallbacks, or pass in a user cfg dictionary so
 * that missing keys of the layer groups are filled in (R1) and, when a switch is on and the group
 * is not marked, old default values are swapped for the current one (R3). Groups are marked by
 * writing a marker key holding VERSAO; marked groups skip R3. AplicarNaCarga stores the counters
 * and change list of the most recent load for TextoDiario to report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Artemis.FrontEnd.Shared
{
    // Padrao de fabrica por grupo: lido uma vez do recurso PadraoFabrica.cfg embutido na DLL
    // (valores antigos de fabrica em PadraoFabrica.anteriores.cfg). Cada grupo da camada tem uma
    // linha de marca padraofab_<grupo>=D366 no cfg do usuario.
    public static class PadraoFabrica
    {
        public const string VERSAO = "D366";
        public const string VERSAO_RECURSO = "D371";
        public const string PREFIXO_MARCA = "padraofab_";
        public const string NOME_RECURSO = "PadraoFabrica.cfg";
        public const string NOME_RECURSO_ANTERIORES = "PadraoFabrica.anteriores.cfg";
        public const string G_VISTAS = "vistas";
        public const string G_DET = "det";
        public const string G_METODOS = "metodos";
        public const string G_DENSIDADE = "densidade";
        public const string G_CORES = "cores";
        public const string G_TUBO = "tubo";
        public const string G_MOTOR = "motor";

        /// <summary>
        /// Parsed contents of both resources; once built, an instance is only read, never changed.
        /// </summary>
        private sealed class Dados
        {
            /// <summary>
            /// Text after "versao=" in a "#" comment line of the main resource; null when no such
            /// line exists.
            /// </summary>
            public string Versao;
            /// <summary>
            /// Set when a resource is missing or loading throws; the data parsed before the failure
            /// stays usable.
            /// </summary>
            public string Erro;
            /// <summary>
            /// Keeps resource order; a repeated key replaces its earlier entry in place instead of
            /// being appended.
            /// </summary>
            public readonly List<string[]> Linhas = new List<string[]>(); // {grupo, chave, valor}
            /// <summary>
            /// Maps a key, ignoring case, to its position in Linhas, so "Foo" and "foo" count as
            /// one key.
            /// </summary>
            public readonly Dictionary<string, int> Indice = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Earlier default values per key, without duplicates, in the order they first appear
            /// in the resource.
            /// </summary>
            public readonly Dictionary<string, List<string>> Anteriores = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Filled once and never reset, so a failed or partial load stays cached for the process
        /// lifetime.
        /// </summary>
        private static Dados _dados;
        private static readonly object _lock = new object();

        /// <summary>
        /// Double-checked lookup: the lock is only taken while the cache is still empty, and only
        /// one thread runs the load.
        /// </summary>
        private static Dados _D()
        {
            var d = _dados;
            if (d != null) return d;
            lock (_lock)
            {
                if (_dados == null) _dados = _CarregarDoRecurso();
                return _dados;
            }
        }
        private static Dados _CarregarDoRecurso()
        {
            // Always returns an object, even on failure, so _D never stores null and never retries
            // the load.
            var d = new Dados();
            try
            {
                var txt = _LerRecurso(NOME_RECURSO);
                if (txt == null) { d.Erro = "recurso " + NOME_RECURSO + " ausente na DLL"; return d; }
                _Interpretar(d, txt);
                var anteriores = _LerRecurso(NOME_RECURSO_ANTERIORES);
                // A missing earlier-values resource does not block the main data; only Erro
                // records it.
                if (anteriores != null) _InterpretarAnteriores(d, anteriores);
                else d.Erro = "recurso " + NOME_RECURSO_ANTERIORES + " ausente na DLL";
            }
            catch (Exception ex) { d.Erro = ex.GetType().Name + ": " + ex.Message; }
            return d;
        }
        /// <summary>
        /// Resource names usually carry a namespace prefix, so the first name ending with the
        /// suffix, ignoring case, is taken.
        /// </summary>
        private static string _LerRecurso(string sufixo)
        {
            var asm = typeof(PadraoFabrica).Assembly;
            string nomeRec = null;
            foreach (var n in asm.GetManifestResourceNames())
            {
                if (n.EndsWith(sufixo, StringComparison.OrdinalIgnoreCase)) { nomeRec = n; break; }
            }
            if (nomeRec == null) return null;
            using (var st = asm.GetManifestResourceStream(nomeRec))
            {
                if (st == null) return null;
                // Reads as UTF-8 unless a byte order mark selects another encoding; a UTF-8 mark
                // is not kept in the text.
                using (var sr = new StreamReader(st, new UTF8Encoding(false), true))
                    return sr.ReadToEnd();
            }
        }
        /// <summary>
        /// Lines are "key=value"; "#" lines are comments, except "# versao=..." for the version and
        /// "# [name]" to start a group.
        /// </summary>
        private static void _Interpretar(Dados d, string txt)
        {
            // Keys before any "# [name]" header belong to the empty group "".
            var grupo = "";
            foreach (var raw in txt.Split('\n'))
            {
                var ln = raw.TrimEnd('\r').Trim();
                if (ln.Length == 0) continue;
                if (ln.StartsWith("#"))
                {
                    var com = ln.Substring(1).Trim();
                    // Substring(7) skips the seven characters of "versao=", whatever their case.
                    if (com.StartsWith("versao=", StringComparison.OrdinalIgnoreCase)) d.Versao = com.Substring(7).Trim();
                    else if (com.StartsWith("[") && com.EndsWith("]") && com.Length > 2)
                        grupo = com.Substring(1, com.Length - 2).Trim().ToLowerInvariant();
                    continue;
                }
                var eq = ln.IndexOf('=');
                // Skips lines with no '=' and lines starting with '=', which would give an empty
                // key.
                if (eq < 1) continue;
                var ch = ln.Substring(0, eq).Trim();
                // Only the first '=' splits, so "a=b=c" gives key "a" and value "b=c".
                var va = ln.Substring(eq + 1).Trim();
                int ix;
                // A later line for the same key overwrites value and group but keeps the first
                // position.
                if (d.Indice.TryGetValue(ch, out ix)) d.Linhas[ix] = new[] { grupo, ch, va };
                else { d.Indice[ch] = d.Linhas.Count; d.Linhas.Add(new[] { grupo, ch, va }); }
            }
        }
        /// <summary>
        /// Same line rules as _Interpretar, but without groups or version lines; every line adds
        /// one old value.
        /// </summary>
        private static void _InterpretarAnteriores(Dados d, string txt)
        {
            foreach (var raw in txt.Split('\n'))
            {
                var ln = raw.TrimEnd('\r').Trim();
                if (ln.Length == 0 || ln.StartsWith("#")) continue;
                var eq = ln.IndexOf('=');
                if (eq < 1) continue;
                var ch = ln.Substring(0, eq).Trim();
                var va = ln.Substring(eq + 1).Trim();
                List<string> lista;
                if (!d.Anteriores.TryGetValue(ch, out lista))
                {
                    lista = new List<string>();
                    d.Anteriores[ch] = lista;
                }
                // Duplicates are dropped by exact, case-sensitive comparison.
                if (!lista.Contains(va)) lista.Add(va);
            }
        }

        /// <summary>
        /// False both when the main resource is missing and when it holds no key lines.
        /// </summary>
        public static bool Disponivel { get { return _D().Linhas.Count > 0; } }
        public static string VersaoDoRecurso { get { return _D().Versao; } }
        public static string ErroDoRecurso { get { return _D().Erro; } }
        /// <summary>
        /// Distinct groups in order of first appearance, which may include "" for keys before any
        /// header.
        /// </summary>
        public static List<string> Grupos()
        {
            var o = new List<string>();
            foreach (var l in _D().Linhas) if (!o.Contains(l[0])) o.Add(l[0]);
            return o;
        }
        public static List<KeyValuePair<string, string>> Linhas(string grupo)
        {
            var o = new List<KeyValuePair<string, string>>();
            // Stored groups are lowercase, so the name is normalised before the exact comparison;
            // null or blank matches group "".
            var g = (grupo ?? "").Trim().ToLowerInvariant();
            foreach (var l in _D().Linhas) if (l[0] == g) o.Add(new KeyValuePair<string, string>(l[1], l[2]));
            return o;
        }

        // Todas as linhas do fabrica na ordem do recurso, como {grupo, chave, valor}.
        public static List<string[]> TodasAsLinhas()
        {
            var o = new List<string[]>();
            // Each row is copied so callers cannot change the cached arrays.
            foreach (var l in _D().Linhas) o.Add(new[] { l[0], l[1], l[2] });
            return o;
        }
        // A chave esta no padrao de fabrica?
        public static bool Tem(string chave)
        {
            return !string.IsNullOrEmpty(chave) && _D().Indice.ContainsKey(chave.Trim());
        }
        // Grupo do recurso que cobre a chave, ou null se a chave nao esta no fabrica.
        public static string GrupoDe(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return null;
            int ix;
            return _D().Indice.TryGetValue(chave.Trim(), out ix) ? _D().Linhas[ix][0] : null;
        }
        /// <summary>
        /// The key is trimmed but matched ignoring case through Indice; null, empty or unknown keys
        /// give padrao.
        /// </summary>
        public static string Valor(string chave, string padrao)
        {
            if (string.IsNullOrEmpty(chave)) return padrao;
            int ix;
            return _D().Indice.TryGetValue(chave.Trim(), out ix) ? _D().Linhas[ix][2] : padrao;
        }
        public static int ValorInt(string chave, int padrao)
        {
            var raw = Valor(chave, null);
            if (string.IsNullOrEmpty(raw)) return padrao;
            // Integer part only, with no rounding: "12,7" becomes "12.7", then "12", giving 12;
            // ",5" becomes "" and falls back to padrao.
            raw = raw.Replace(",", ".").Split('.')[0];
            int v;
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : padrao;
        }
        public static double ValorDouble(string chave, double padrao)
        {
            var raw = Valor(chave, null);
            if (string.IsNullOrEmpty(raw)) return padrao;
            double v;
            // Accepts a comma as decimal separator: "1,5" gives 1.5; "1.234,5" becomes "1.234.5",
            // fails to parse and gives padrao.
            return double.TryParse(raw.Trim().Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : padrao;
        }
        public static bool ValorBool(string chave, bool padrao)
        {
            // Only 1, 0, true and false (any case) are read; any other value or a missing key
            // gives padrao.
            var raw = (Valor(chave, null) ?? "").Trim();
            if (raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (raw == "0" || raw.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return padrao;
        }
        // R3: valores de fabrica antigos da chave (recurso PadraoFabrica.anteriores.cfg). Um valor de
        // usuario fora dessa lista nunca e mexido. Lista vazia = chave sem antigo.
        public static List<string> Anteriores(string chave)
        {
            List<string> v;
            // Returns a copy, so changing the list does not touch the cache.
            return !string.IsNullOrEmpty(chave) && _D().Anteriores.TryGetValue(chave.Trim(), out v)
                ? new List<string>(v) : new List<string>();
        }
        public static int ChavesComAnteriores { get { return _D().Anteriores.Count; } }

        // Grupos que a carga escreve e marca: det, metodos e densidade.
        public static List<string> GruposDaCamada()
        {
            // A fresh list on each call; groups outside these three are never filled in or marked
            // by Aplicar.
            return new List<string> { G_DET, G_METODOS, G_DENSIDADE };
        }
        public static bool EhGrupoDaCamada(string grupo)
        {
            var g = (grupo ?? "").Trim().ToLowerInvariant();
            return g == G_DET || g == G_METODOS || g == G_DENSIDADE;
        }

        /// <summary>
        /// With grupo "Det " the key is "padraofab_det"; null gives just the prefix.
        /// </summary>
        public static string ChaveMarca(string grupo) { return PREFIXO_MARCA + (grupo ?? "").Trim().ToLowerInvariant(); }
        public static string LinhaDaMarca(string grupo) { return ChaveMarca(grupo) + "=" + VERSAO; }
        public static bool EhChaveDeMarca(string chave)
        {
            return !string.IsNullOrEmpty(chave) && chave.Trim().StartsWith(PREFIXO_MARCA, StringComparison.OrdinalIgnoreCase);
        }
        public const string CHAVE_TROCAR_ANTIGA = "padraofab_trocar_fabrica_antiga";
        // R3: a troca da fabrica antiga so vale com a chave ligada (1/true) no cfg.
        public static bool TrocaDaFabricaAntigaLigada(IDictionary<string, string> vals)
        {
            try
            {
                string val;
                // Lookup goes through _TentarValor, so the key is found even if its case or
                // surrounding spaces differ in the cfg.
                if (vals == null || !_TentarValor(vals, CHAVE_TROCAR_ANTIGA, out val)) return false;
                var t = (val ?? "").Trim();
                // Anything other than 1 or true, including an empty value, keeps R3 off; any
                // exception also counts as off.
                return t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        // vals = dicionario do LER (chave+valor gravados no cfg). Marcado = grupo com marca igual ao
        // codigo compilado.
        public static bool Marcado(IDictionary<string, string> vals, string grupo)
        {
            if (vals == null) return false;
            string val;
            if (!_TentarValor(vals, ChaveMarca(grupo), out val)) return false;
            // A marker holding an earlier version counts as unmarked, so R3 can run again for that
            // group.
            return string.Equals((val ?? "").Trim(), VERSAO, StringComparison.OrdinalIgnoreCase);
        }
        // Insere no dicionario (in-place) o que falta de fabrica de TODOS os grupos da camada.
        // Conta o que colocou.
        public static int Aplicar(IDictionary<string, string> vals)
        {
            return Aplicar(vals, (IEnumerable<string>)null, null);
        }
        // Variante restrita aos grupos pedidos; relatorio recebe as linhas R1/R3.
        public static int Aplicar(IDictionary<string, string> vals, IEnumerable<string> grupos, List<string> relatorio)
        {
            // n counts both R1 inserts and R3 swaps, and is returned as it stands even if an
            // exception stops the loop midway.
            var n = 0;
            try
            {
                // Nothing is changed when the factory resource is missing or has no keys.
                if (vals == null || !Disponivel) return 0;
                // Read once, before any writes, so the swap setting holds for the whole run.
                var trocaAntiga = TrocaDaFabricaAntigaLigada(vals);
                var alvo = new List<string>();
                // A null list means all layer groups; otherwise names are normalised, non-layer
                // ones dropped and duplicates removed.
                if (grupos == null) alvo.AddRange(GruposDaCamada());
                else foreach (var g in grupos)
                {
                    var gg = (g ?? "").Trim().ToLowerInvariant();
                    if (EhGrupoDaCamada(gg) && !alvo.Contains(gg)) alvo.Add(gg);
                }
                foreach (var g in alvo)
                {
                    // Read before the group's keys are processed; Aplicar never writes the marker,
                    // so it stays the same for the whole group.
                    var marcado = Marcado(vals, g);
                    foreach (var par in Linhas(g))
                    {
                        string vAtual;
                        // Absent key: R1 inserts the factory value. Present key: only R3 may
                        // change it, and never when the group is marked or the switch is off.
                        if (!_TentarValor(vals, par.Key, out vAtual))
                        {
                            // Chave fabrica nova com a chave legada correspondente ja presente no cfg:
                            // nao reintroduz.
                            if (g == G_DET)
                            {
                                string legada = null;
                                // Any failure of the lookup counts as having no legacy key.
                                try { legada = Artemis.Shared.TravaDetalhamento.ChaveLegada(par.Key); } catch { legada = null; }
                                string vLegada;
                                if (legada != null && _TentarValor(vals, legada, out vLegada)) continue;
                            }
                            // Writes under the factory spelling of the key, which is how
                            // _TentarValor failed to find it.
                            vals[par.Key] = par.Value; // ausente: embute o fabrica
                            n++;
                            if (relatorio != null) relatorio.Add("R1 " + par.Key + "=" + par.Value);
                        }
                        else if (trocaAntiga && !marcado)
                        {
                            var atual = (vAtual ?? "").Trim();
                            // A value already equal to the factory one is left alone and not
                            // counted.
                            if (!string.Equals(atual, par.Value, StringComparison.Ordinal))
                            {
                                var antigo = false;
                                // The current value is replaced only if it matches, exactly and
                                // after trimming, one of the earlier factory values, so
                                // user-chosen values are kept.
                                foreach (var vAnt in Anteriores(par.Key))
                                    if (string.Equals(atual, vAnt, StringComparison.Ordinal)) { antigo = true; break; }
                                if (antigo)
                                {
                                    vals[par.Key] = par.Value; // R3: valor de fabrica antigo -> o nominal vale
                                    n++;
                                    if (relatorio != null) relatorio.Add("R3 " + par.Key + ": " + atual + " -> " + par.Value);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return n;
        }

        // A chave esta no dicionario? Na falta da chave exata, compara ignorando caixa e espaco
        // inicial/final da CHAVE do dicionario.
        private static bool _TentarValor(IDictionary<string, string> vals, string chave, out string v)
        {
            v = null;
            if (vals == null || chave == null) return false;
            // Exact lookup first, using the dictionary's own comparer; the scan is the fallback
            // and costs one pass over all entries per missing key.
            if (vals.TryGetValue(chave, out v)) return true;
            foreach (var kv in vals)
                if (string.Equals((kv.Key ?? "").Trim(), chave, StringComparison.OrdinalIgnoreCase))
                { v = kv.Value; return true; }
            return false;
        }

        /// <summary>
        /// Backs UltimaCargaMudancas; the setter never stores null.
        /// </summary>
        private static List<string> _ultimas = new List<string>();
        // Aplica os grupos da camada na carga e guarda os contadores e as mudancas da ultima carga.
        public static int AplicarNaCarga(IDictionary<string, string> vals)
        {
            // Recorded separately because Aplicar does not report whether the switch was on.
            UltimaCargaTrocaLigada = TrocaDaFabricaAntigaLigada(vals);
            var relatorio = new List<string>();
            // The returned count equals nR1 plus nR3, since Aplicar adds one report line per
            // counted change.
            int inseridas = Aplicar(vals, (IEnumerable<string>)null, relatorio);
            int nR1 = 0, nR3 = 0;
            foreach (var linha in relatorio)
            {
                if (linha.StartsWith("R1 ")) nR1++;
                else if (linha.StartsWith("R3 ")) nR3++;
            }
            UltimaCargaR1 = nR1; UltimaCargaR3 = nR3; UltimaCargaMudancas = relatorio;
            return inseridas;
        }
        /// <summary>
        /// Clears the last-load state when the cfg could not be read, so TextoDiario does not
        /// report an older load.
        /// </summary>
        public static void RegistrarLeituraFalhou()
        {
            UltimaCargaR1 = 0; UltimaCargaR3 = 0; UltimaCargaMudancas = new List<string>();
            UltimaCargaTrocaLigada = false;
        }
        public static bool UltimaCargaTrocaLigada { get; private set; }
        public static int UltimaCargaR1 { get; private set; }
        public static int UltimaCargaR3 { get; private set; }
        public static List<string> UltimaCargaMudancas
        {
            // Returns a copy, so callers cannot change the stored list.
            get { return new List<string>(_ultimas); }
            private set { _ultimas = value ?? new List<string>(); }
        }
        // Linha de diario: recurso disponivel + ultima carga (R1 ausentes de fabrica embutidas,
        // R3 valores de fabrica antiga trocados).
        public static string TextoDiario()
        {
            // Calling this forces the resource to load if nothing has loaded it yet.
            var d = _D();
            return "[PADRAO-FABRICA] D366: recurso " + d.Linhas.Count.ToString() + " chave(s) (" +
                (d.Versao ?? "sem versao") + (d.Erro != null ? ", " + d.Erro : "") + "); ultima carga: " +
                UltimaCargaR1.ToString() + " ausente(s) de fabrica, " + UltimaCargaR3.ToString() +
                " da fabrica antiga trocada(s) (R3 " + (UltimaCargaTrocaLigada ? "religada por " +
                "padraofab_trocar_fabrica_antiga" : "desligada: a chave gravada vale") + ")";
        }

        // Linhas de cfg sem as marcas dos grupos pedidos, com as marcas da versao atual no fim.
        public static List<string> LinhasComMarca(IEnumerable<string> linhas, params string[] grupos)
        {
            // Marker keys are matched ignoring case; non-layer group names are accepted too,
            // unlike in Aplicar.
            var marcas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (grupos != null) foreach (var g in grupos) if (!string.IsNullOrEmpty(g)) marcas.Add(ChaveMarca(g));
            var o = new List<string>();
            if (linhas != null)
                foreach (var ln in linhas)
                {
                    var raw = (ln ?? "").Trim();
                    var eq = raw.IndexOf('=');
                    // Comments, lines without a key and lines with other keys are kept untouched
                    // in their original form, including surrounding spaces.
                    if (raw.StartsWith("#") || eq <= 0 || !marcas.Contains(raw.Substring(0, eq).Trim()))
                        o.Add(ln);
                }
            // With grupos {"det"}, the lines ["a=1", "padraofab_det=X"] become ["a=1",
            // "padraofab_det=" + VERSAO]; a group named twice gives two marker lines.
            if (grupos != null) foreach (var g in grupos) if (!string.IsNullOrEmpty(g)) o.Add(LinhaDaMarca(g));
            return o;
        }

        // Backup de seguranca antes de marcar: copia o cfg intacto para
        // '<nome>.bak-padrao-D366-yyyyMMdd-HHmmss' se algum grupo pedido nao esta marcado.
        // Retorna o caminho da copia ou null (nada a fazer / ja existe copia / arquivo ausente).
        public static string CopiarAntesDeMarcar(string caminhoCfg, params string[] grupos)
        {
            try
            {
                if (string.IsNullOrEmpty(caminhoCfg) || !File.Exists(caminhoCfg)) return null;
                var vals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Later lines for the same key win, as in a normal cfg read.
                foreach (var raw in CfgTexto.LerLinhas(caminhoCfg))
                {
                    var ln = (raw ?? "").Trim();
                    if (ln.Length == 0 || ln.StartsWith("#")) continue;
                    var eq = ln.IndexOf('=');
                    if (eq < 1) continue;
                    vals[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
                }
                var falta = false;
                if (grupos != null)
                    foreach (var g in grupos) if (!Marcado(vals, g)) { falta = true; break; }
                if (!falta) return null; // tudo ja na versao atual: nada vai ser gravado
                var dir = Path.GetDirectoryName(caminhoCfg);
                var prefixo = Path.GetFileName(caminhoCfg) + ".bak-padrao-" + VERSAO + "-";
                // Any earlier copy for this file and VERSAO, whatever its timestamp, stops a new
                // one, so at most one copy per version is made.
                if (Directory.GetFiles(string.IsNullOrEmpty(dir) ? "." : dir, prefixo + "*").Length > 0)
                    return null;
                // The timestamp uses local time, and the copy goes in the same folder as the cfg.
                var bak = Path.Combine(dir ?? "", prefixo + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
                CfgTexto.CopiarIntacto(caminhoCfg, bak);
                // Null is returned when the copy did not appear, so callers cannot tell that case
                // apart from nothing to do.
                return File.Exists(bak) ? bak : null;
            }
            catch { return null; }
        }

        // Marca, no dicionario importado, os grupos da camada cobertos pelas chaves importadas
        // com a versao atual.
        public static int MarcarGruposImportados(IDictionary<string, string> selecionadas)
        {
            var n = 0;
            try
            {
                if (selecionadas == null) return 0;
                var grupos = new List<string>();
                // Loops over a copy of the keys, so writing the markers later does not affect this
                // pass.
                foreach (var ch in new List<string>(selecionadas.Keys))
                {
                    // The group comes from the factory resource, so imported keys it does not know
                    // mark no group.
                    var g = GrupoDe(ch);
                    if (g != null && EhGrupoDaCamada(g) && !grupos.Contains(g)) grupos.Add(g);
                }
                foreach (var g in grupos)
                {
                    // Overwrites any marker already present, so a group imported again gets the
                    // current VERSAO.
                    selecionadas[ChaveMarca(g)] = VERSAO;
                    n++;
                }
            }
            catch { }
            // Counts groups marked, not keys; if an exception occurs, the markers already written
            // stay.
            return n;
        }
    }
}
