/*
 * Detects which version of the factory tube-tag defaults a key/value configuration holds and, on
 * load, rewrites it with the current defaults when it is still an untouched older default. Estado
 * keeps only tube-tag keys, sets aside empty legacy entries, and compares the rest with the
 * hard-coded V1 rows, the current rows and an older factory shape. AplicarNaLeitura acts on that
 * state through _AplicarPadrao, which rewrites model, session and density keys in place, and then
 * fills in per-session detail flags that are absent. The outcome of the last load is kept in
 * static properties that TextoAviso reads, so its notice only fits the configuration most recently
 * passed to AplicarNaLeitura or RegistrarLeituraFalhou.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Artemis.FrontEnd.Shared
{
    public static class PadraoFabricaTagTubo
    {
        /// <summary>
        /// Mark key. Estado returns Marcado whenever it is present, unless its value equals
        /// VALOR_MARCA_V1 and the remaining entries equal a V1 default. Linhas leaves it out of the
        /// current defaults, so _AplicarPadrao never writes it.
        /// </summary>
        public const string CHAVE_MARCA        = "tag_tubo_padrao_fabrica";
        public const string VALOR_MARCA        = "D366";
        public const string VALOR_MARCA_V1     = "D284";
        /// <summary>
        /// Every key starting with this prefix or PREFIXO_SESSAO is removed by _AplicarPadrao
        /// before the defaults are written back.
        /// </summary>
        public const string PREFIXO_MODELO     = "tag_tubo_modelo_";
        public const string PREFIXO_SESSAO     = "tag_tubo_sessao_";
        /// <summary>
        /// The exact key and any key made of it plus "_" and more text count as density, e.g.
        /// "poluicao_tubo_cominc".
        /// </summary>
        public const string CHAVE_DENSIDADE_LEGADA = "poluicao_tubo";

        /// <summary>
        /// Family name that _M writes into every model entry.
        /// </summary>
        private const string FAM = "RaltaTix - Tubo em Planta";
        private const string T_DIAM_POS_INC = "Ø + ↑→ + i";
        private const string T_DIAM_NEG_INC = "Ø + ←↓ + i";
        private const string T_DIAM_POS     = "Ø + ↑→";
        private const string T_DIAM_NEG     = "Ø + ←↓";
        private const string T_SETA_POS     = "↑→";
        private const string T_SETA_NEG     = "←↓";

        /// <summary>
        /// Builds one model entry as JSON text by plain concatenation. Offsets are written
        /// unquoted, so they must already be numeric text. A null offset leaves out that property,
        /// so _M("Abaixo", …, "abaixo", null, null) ends right after "Posicao":"abaixo".
        /// </summary>
        static string _M(string nome, string pos, string neg, string posicao, string offPos, string offNeg)
        {
            string s = "{\"Ativo\":true,\"Nome\":\"" + nome + "\",\"Familia\":\"" + FAM
                     + "\",\"TipoPositivo\":\"" + pos + "\",\"TipoNegativo\":\"" + neg
                     + "\",\"Posicao\":\"" + posicao + "\"";
            if (offPos != null)        s += ",\"OffsetPositivoMm\":" + offPos;
            if (offNeg != null)        s += ",\"OffsetNegativoMm\":" + offNeg;
            return s + "}";
        }

        /// <summary>
        /// Current defaults are the rows from PadraoFabrica.Linhas("tubo") that EhChaveDaTagTubo
        /// accepts, minus the mark. If that call throws or yields nothing, LinhasV1 is returned
        /// instead, so the result is never empty.
        /// </summary>
        public static List<KeyValuePair<string, string>> Linhas()
        {
            var lista = new List<KeyValuePair<string, string>>();
            // A failure midway clears the rows already gathered, so a partial set is never
            // returned.
            try
            {
                foreach (var p in PadraoFabrica.Linhas("tubo"))
                    if (EhChaveDaTagTubo(p.Key)
                        && !string.Equals(p.Key, CHAVE_MARCA, StringComparison.OrdinalIgnoreCase))
                        lista.Add(p);
            }
            catch { lista.Clear(); }
            return lista.Count > 0 ? lista : LinhasV1();
        }

        /// <summary>
        /// V1 defaults: two density values, two model groups of four entries, and two sessions (s01
        /// and s03) with two models each. Each *_total must equal the number of indexed rows,
        /// because _SessoesDe ignores indexes at or beyond the total. Estado compares these rows as
        /// exact text, so editing any value changes which configurations are classified as
        /// FabricaV1.
        /// </summary>
        public static List<KeyValuePair<string, string>> LinhasV1()
        {
            return new List<KeyValuePair<string, string>>
            {
                _KV("poluicao_tubo",      "50"),
                _KV("poluicao_tubo_cominc", "100"),

                _KV("tag_tubo_modelo_cominc_total", "4"),
                _KV("tag_tubo_modelo_cominc_00", _M("Acima",             T_DIAM_POS_INC, T_DIAM_NEG_INC, "acima",  "0.75", "0.5")),
                _KV("tag_tubo_modelo_cominc_01", _M("Centralizada",      T_DIAM_POS_INC, T_DIAM_NEG_INC, "meio",   "0.5",  "0.5")),
                _KV("tag_tubo_modelo_cominc_02", _M("Abaixo",            T_DIAM_POS_INC, T_DIAM_NEG_INC, "abaixo", null,   null)),
                _KV("tag_tubo_modelo_cominc_03", _M("Fluxo Centralizado", T_SETA_POS,     T_SETA_NEG,     "meio",   "0.5",  "0.5")),

                _KV("tag_tubo_modelo_seminc_total", "4"),
                _KV("tag_tubo_modelo_seminc_00", _M("Acima",             T_DIAM_POS, T_DIAM_NEG, "acima",  "0.75", "0.75")),
                _KV("tag_tubo_modelo_seminc_01", _M("Centralizada",      T_DIAM_POS, T_DIAM_NEG, "meio",   "0.5",  "0.5")),
                _KV("tag_tubo_modelo_seminc_02", _M("Abaixo",            T_DIAM_POS, T_DIAM_NEG, "abaixo", "-0.25", "-0.25")),
                _KV("tag_tubo_modelo_seminc_03", _M("Fluxo Centralizado", T_SETA_POS, T_SETA_NEG, "meio",   "0.5",  "0.5")),

                _KV("tag_tubo_sessao_total",      "2"),
                _KV("tag_tubo_sessao_00_id",      "s01"),
                _KV("tag_tubo_sessao_00_nome",    "Materiais"),
                _KV("tag_tubo_sessao_00_usar",    "ambos"),
                _KV("tag_tubo_sessao_01_id",      "s03"),
                _KV("tag_tubo_sessao_01_nome",    "Comprimento"),
                _KV("tag_tubo_sessao_01_usar",    "ambos"),
                _KV("tag_tubo_sessao_ultimoid",   "4"),

                _KV("tag_tubo_modelo_s01_total",  "2"),
                _KV("tag_tubo_modelo_s01_00", _M("Material Acima",    "Material",    "Material",    "acima",  "0.25",  "0.25")),
                _KV("tag_tubo_modelo_s01_01", _M("Material Abaixo",   "Material",    "Material",    "abaixo", "-0.25", "-0.25")),
                _KV("tag_tubo_modelo_s03_total",  "2"),
                _KV("tag_tubo_modelo_s03_00", _M("Comprimento Acima", "Comprimento", "Comprimento", "acima",  "0.25",  "0.25")),
                _KV("tag_tubo_modelo_s03_01", _M("Comprimento Abaixo","Comprimento", "Comprimento", "abaixo","-0.25", "-0.25")),
            };
        }

        static KeyValuePair<string, string> _KV(string k, string v)
            => new KeyValuePair<string, string>(k, v);

        /// <summary>
        /// Same as V1, except that "seminc_01" uses the positive label on both sides. Estado
        /// accepts either form as FabricaV1.
        /// </summary>
        static List<KeyValuePair<string, string>> _LinhasV1AntesD300()
        {
            var l = LinhasV1();
            var r = new List<KeyValuePair<string, string>>();
            foreach (var p in l)
                r.Add(p.Key == "tag_tubo_modelo_seminc_01"
                    ? _KV(p.Key, _M("Centralizada", T_DIAM_POS, T_DIAM_POS, "meio", "0.5", "0.5"))
                    : p);
            return r;
        }

        /// <summary>
        /// Density rows of the current defaults, which come from Linhas and so may be the V1
        /// fallback.
        /// </summary>
        public static List<KeyValuePair<string, string>> LinhasDeDensidade()
        {
            var lista = new List<KeyValuePair<string, string>>();
            foreach (var p in Linhas())
                if (_EhDensidade(p.Key)) lista.Add(p);
            return lista;
        }
        /// <summary>
        /// Uses the same fallback pattern as Linhas, but keeps only the keys that
        /// EhChaveDetDeSessao accepts.
        /// </summary>
        public static List<KeyValuePair<string, string>> LinhasDetSessoes()
        {
            var lista = new List<KeyValuePair<string, string>>();
            try
            {
                foreach (var p in PadraoFabrica.Linhas("tubo"))
                    if (EhChaveDetDeSessao(p.Key)) lista.Add(p);
            }
            catch { lista.Clear(); }
            return lista.Count > 0 ? lista : LinhasDetSessoesV1();
        }
        /// <summary>
        /// Detail flags for sessions s01 and s03 under five det_*_tubos_ prefixes, used when the
        /// configuration matches the V1 sessions.
        /// </summary>
        public static List<KeyValuePair<string, string>> LinhasDetSessoesV1()
        {
            return new List<KeyValuePair<string, string>>
            {
                _KV("det_3d_tubos_s01", "0"), _KV("det_3d_tubos_s03", "1"),
                _KV("det_corte_tubos_s01", "0"), _KV("det_corte_tubos_s03", "1"),
                _KV("det_elev_tubos_s01", "0"), _KV("det_elev_tubos_s03", "1"),
                _KV("det_pb_tubos_s01", "0"), _KV("det_pb_tubos_s03", "0"),
                _KV("det_pbl_tubos_s01", "1"), _KV("det_pbl_tubos_s03", "1"),
            };
        }
        /// <summary>
        /// Returns the default detail flags whose keys are absent from efetivo and never overwrites
        /// a present key. The current detail set applies if efetivo holds every session of Linhas.
        /// Otherwise the V1 set applies if it holds every V1 session. If neither matches, nothing
        /// is returned.
        /// </summary>
        public static List<KeyValuePair<string, string>> DetSessoesQueFaltam(IDictionary<string, string> efetivo)
        {
            var falt = new List<KeyValuePair<string, string>>();
            if (efetivo == null) return falt;
            List<KeyValuePair<string, string>> padrao = null;
            if (_SessoesVivas(efetivo, Linhas())) padrao = LinhasDetSessoes();
            else if (_SessoesVivas(efetivo, LinhasV1())) padrao = LinhasDetSessoesV1();
            if (padrao == null) return falt;
            var presente = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys are trimmed and matched ignoring case, so " DET_3D_TUBOS_S01" counts as present
            // for det_3d_tubos_s01.
            foreach (var k in efetivo.Keys) presente.Add((k ?? "").Trim());
            foreach (var p in padrao) if (!presente.Contains(p.Key)) falt.Add(p);
            return falt;
        }
        /// <summary>
        /// Predicts which detail flags loading arquivo would add, without touching arquivo. It
        /// copies the entries with trimmed keys into a case-insensitive view, runs the elevation
        /// migration and the same default rewrite a load performs, then asks DetSessoesQueFaltam.
        /// </summary>
        public static List<KeyValuePair<string, string>> DetSessoesDoArquivo(IDictionary<string, string> arquivo)
        {
            var visao = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Keys that differ only in case or surrounding spaces collapse into one entry, and
                // the last one enumerated wins.
                if (arquivo != null) foreach (var e in arquivo) visao[(e.Key ?? "").Trim()] = e.Value;
                ArtemisConfig.MigrarElevacaoD312(visao);
                bool _;
                // The rewrite must run first, because the sessions it writes decide which detail
                // set DetSessoesQueFaltam uses. Errors here are ignored, and the check runs on
                // whatever the view holds.
                _AplicarPadrao(visao, Estado(visao), out _);
            }
            catch { }
            try
            {
                return DetSessoesQueFaltam(visao);
            }
            catch { return new List<KeyValuePair<string, string>>(); }
        }
        /// <summary>
        /// Keeps the flags from DetSessoesDoArquivo whose session id (the text after the last
        /// "_tubos_") is among idsNaTela. With ids {"s03"}, det_3d_tubos_s03 is kept and
        /// det_3d_tubos_s01 is dropped.
        /// </summary>
        public static List<KeyValuePair<string, string>> DetSessoesParaGravar(
            IDictionary<string, string> arquivo, IEnumerable<string> idsNaTela)
        {
            var gravar = new List<KeyValuePair<string, string>>();
            var ids    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (idsNaTela != null) foreach (var s in idsNaTela)
                if (!string.IsNullOrEmpty(s)) ids.Add(s.Trim());
            // With no usable ids, returns early without reading the file.
            if (ids.Count == 0) return gravar;
            foreach (var p in DetSessoesDoArquivo(arquivo))
            {
                int i = p.Key.LastIndexOf("_tubos_", StringComparison.OrdinalIgnoreCase);
                if (i < 0) continue;
                if (ids.Contains(p.Key.Substring(i + "_tubos_".Length))) gravar.Add(p);
            }
            return gravar;
        }
        /// <summary>
        /// True when ArtemisConfig.EhChaveDetTuboSubitem accepts the key and the text after the
        /// last "_tubos_" is "s" or "S" followed by one or more digits. "det_pb_tubos_s01" passes,
        /// while "…_tubos_s" and "…_tubos_s1a" fail.
        /// </summary>
        public static bool EhChaveDetDeSessao(string chave)
        {
            if (!ArtemisConfig.EhChaveDetTuboSubitem(chave)) return false;
            var c = chave.Trim();
            int i = c.LastIndexOf("_tubos_", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            var seg = c.Substring(i + "_tubos_".Length);
            if (seg.Length < 2 || (seg[0] != 's' && seg[0] != 'S')) return false;
            for (int n = 1; n < seg.Length; n++)
                if (seg[n] < '0' || seg[n] > '9') return false;
            return true;
        }
        /// <summary>
        /// True when every (id, name) session of the default rows appears in cfg with the same
        /// trimmed name, compared case-sensitively. Extra sessions in cfg are allowed. A default
        /// without sessions never matches.
        /// </summary>
        static bool _SessoesVivas(IDictionary<string, string> cfg,
            List<KeyValuePair<string, string>> linhasPadrao)
        {
            var efet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in cfg) efet[(e.Key ?? "").Trim()] = (e.Value ?? "").Trim();
            var esperado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _SessoesDe(linhasPadrao)) esperado[p.Key] = p.Value;
            var atual = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _SessoesDe(efet)) atual[p.Key] = p.Value;
            if (esperado.Count == 0) return false;
            foreach (var e in esperado)
            {
                string v;
                if (!atual.TryGetValue(e.Key, out v)) return false;
                if (!string.Equals(v, e.Value, StringComparison.Ordinal)) return false;
            }
            return true;
        }
        /// <summary>
        /// Extracts (id, name) pairs from the session keys. "total" gives the count, and "NN_id"
        /// and "NN_nome" fill index NN. Other subkeys such as "00_usar" are skipped, and so is
        /// "ultimoid", which has no underscore. Indexes not below the total and empty ids are
        /// dropped, and a missing name becomes "". V1 yields (s01, Materiais) and (s03,
        /// Comprimento).
        /// </summary>
        static List<KeyValuePair<string, string>> _SessoesDe(
            IEnumerable<KeyValuePair<string, string>> linhas)
        {
            var r = new List<KeyValuePair<string, string>>();
            var ids   = new Dictionary<int, string>();
            var nomes = new Dictionary<int, string>();
            string total = null;
            foreach (var p in linhas)
            {
                var k = (p.Key ?? "").Trim();
                if (!k.StartsWith(PREFIXO_SESSAO, StringComparison.OrdinalIgnoreCase)) continue;
                var sub = k.Substring(PREFIXO_SESSAO.Length);   // '00_id', 'total', 'ultimoid'
                if (string.Equals(sub, "total", StringComparison.OrdinalIgnoreCase))
                { total = (p.Value ?? "").Trim(); continue; }
                int u = sub.IndexOf('_');
                int ix;
                // u < 1 rejects "_id". NumberStyles.None accepts digits only, so "-1_id" and "
                // 1_id" are skipped.
                if (u < 1 || !int.TryParse(sub.Substring(0, u),
                          NumberStyles.None, CultureInfo.InvariantCulture, out ix)) continue;
                var cp = sub.Substring(u + 1);
                if (string.Equals(cp, "id", StringComparison.OrdinalIgnoreCase))
                    ids[ix] = (p.Value ?? "").Trim();
                else if (string.Equals(cp, "nome", StringComparison.OrdinalIgnoreCase))
                    nomes[ix] = (p.Value ?? "").Trim();
            }
            int tot;
            // A missing or non-numeric total yields no sessions at all, even if ids are present.
            if (total == null || !int.TryParse(total, NumberStyles.None,
                CultureInfo.InvariantCulture, out tot)) return r;
            foreach (var ix in ids)
            {
                if (ix.Key >= tot || ix.Value.Length == 0) continue;
                string nm; if (!nomes.TryGetValue(ix.Key, out nm)) nm = "";
                r.Add(_KV(ix.Value, nm));
            }
            return r;
        }
        public static bool EhChaveDaTagTubo(string chave)
        {
            if (string.IsNullOrEmpty(chave)) return false;
            var k = chave.Trim();
            if (k.StartsWith(PREFIXO_MODELO, StringComparison.OrdinalIgnoreCase)) return true;
            if (k.StartsWith(PREFIXO_SESSAO, StringComparison.OrdinalIgnoreCase)) return true;
            if (_EhDensidade(k)) return true;
            if (string.Equals(k, CHAVE_MARCA, StringComparison.OrdinalIgnoreCase)) return true;
            return _EhLegada(k);
        }

        static bool _EhDensidade(string k)
        {
            return string.Equals(k, CHAVE_DENSIDADE_LEGADA, StringComparison.OrdinalIgnoreCase)
                || k.StartsWith(CHAVE_DENSIDADE_LEGADA + "_", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// A legacy key equals a base or is a base followed by "_" and more text.
        /// "tag_tubo_media_familia" matches, but "tag_tubo_mediana" does not. The length test keeps
        /// k[b.Length] in range.
        /// </summary>
        static bool _EhLegada(string k)
        {
            foreach (var b in _BasesLegadas())
            {
                if (string.Equals(k, b, StringComparison.OrdinalIgnoreCase)) return true;
                if (k.Length > b.Length && k[b.Length] == '_' &&
                    k.StartsWith(b, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        static List<string> _BasesLegadas() => new List<string>
        {
            "tag_tubo_comprida", "tag_tubo_media", "tag_tubo_compacta"
        };

        /// <summary>
        /// Classifies cfg, and the order of the checks decides ties. First an untouched V1 set
        /// (unmarked or carrying the V1 mark) gives FabricaV1. Then any other mark gives Marcado,
        /// nothing left gives Ausente, and a match with the current defaults gives IgualAoPadrao.
        /// After that come Editado, DensidadeEditada and FabricaAntiga. A null cfg gives Ausente.
        /// </summary>
        public static EstadoTagTuboD284 Estado(IDictionary<string, string> cfg)
        {
            var efet = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (cfg != null)
                foreach (var kv in cfg)
                {
                    var k = (kv.Key ?? "").Trim();
                    if (EhChaveDaTagTubo(k)) efet[k] = (kv.Value ?? "").Trim();
                }

            var tubo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in efet)
            {
                // A legacy entry survives only if it is structural (its key contains "_familia" or
                // "_tipos", or is a bare base) and its value has content besides '|' and spaces.
                // So "tag_tubo_media_tipos" = "| |" is dropped. Dropped entries count in no later
                // comparison.
                if (_EhLegada(kv.Key))
                {
                    bool estrutural =
                           kv.Key.IndexOf("_familia", StringComparison.OrdinalIgnoreCase) >= 0
                        || kv.Key.IndexOf("_tipos",   StringComparison.OrdinalIgnoreCase) >= 0
                        || string.Equals(kv.Key, "tag_tubo_comprida", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(kv.Key, "tag_tubo_media",    StringComparison.OrdinalIgnoreCase)
                        || string.Equals(kv.Key, "tag_tubo_compacta", StringComparison.OrdinalIgnoreCase);
                    if (!estrutural || kv.Value.Replace("|", "").Trim().Length == 0) continue;
                }
                tubo[kv.Key] = kv.Value;
            }

            string marca;
            bool marcado = efet.TryGetValue(CHAVE_MARCA, out marca);

            if (!marcado || string.Equals(marca, VALOR_MARCA_V1, StringComparison.OrdinalIgnoreCase))
            {
                // The mark is removed before comparing, because the V1 rows do not contain it.
                var semMarca = new Dictionary<string, string>(tubo, StringComparer.OrdinalIgnoreCase);
                semMarca.Remove(CHAVE_MARCA);
                if (semMarca.Count > 0
                    && (_IgualA(semMarca, LinhasV1()) || _IgualA(semMarca, _LinhasV1AntesD300())))
                    return EstadoTagTuboD284.FabricaV1;
            }
            if (marcado) return EstadoTagTuboD284.Marcado;
            if (tubo.Count == 0) return EstadoTagTuboD284.Ausente;
            if (_IgualAoPadrao(tubo)) return EstadoTagTuboD284.IgualAoPadrao;
            // Any entry outside the older factory shape makes the set Editado, before density is
            // looked at.
            if (!_ModelosDaFabricaAntigaOuVazios(tubo)) return EstadoTagTuboD284.Editado;
            if (!_DensidadeDaFabricaAntigaOuVazia(tubo))
                return EstadoTagTuboD284.DensidadeEditada;
            return EstadoTagTuboD284.FabricaAntiga;
        }
        static bool _IgualAoPadrao(Dictionary<string, string> tubo)
            => _IgualA(tubo, Linhas());

        /// <summary>
        /// Equal when the counts match and every default key is present with an ordinally equal
        /// value. Since dictionary keys are unique, the key sets are then the same. Values are
        /// compared case-sensitively, so "0.5" and "0.50" differ.
        /// </summary>
        static bool _IgualA(Dictionary<string, string> tubo, List<KeyValuePair<string, string>> padrao)
        {
            if (tubo.Count != padrao.Count) return false;
            foreach (var p in padrao)
            {
                string v;
                if (!tubo.TryGetValue(p.Key, out v)) return false;
                if (!string.Equals(v, p.Value, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        /// <summary>
        /// True when every density value parses as the integer 100; NumberStyles.Integer allows a
        /// sign and surrounding whitespace. Having no density keys also passes. V1's
        /// "poluicao_tubo" = "50" fails.
        /// </summary>
        static bool _DensidadeDaFabricaAntigaOuVazia(Dictionary<string, string> efetivas)
        {
            foreach (var kv in efetivas)
            {
                if (!_EhDensidade(kv.Key)) continue;
                int v;
                if (!int.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return false;
                if (v != 100) return false;
            }
            return true;
        }

        /// <summary>
        /// Older factory shape: model keys may only be "*_total" with value "0". Session keys are
        /// optional, but if any are present they must be exactly one session s01 named "Materiais"
        /// with "ambos", plus an optional ultimoid of "1". Any other key fails, including a kept
        /// structural legacy entry.
        /// </summary>
        static bool _ModelosDaFabricaAntigaOuVazios(Dictionary<string, string> efetivas)
        {
            var ses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in efetivas)
            {
                var k = kv.Key;
                if (_EhDensidade(k)) continue;

                if (k.StartsWith(PREFIXO_MODELO, StringComparison.OrdinalIgnoreCase))
                {
                    if (!k.EndsWith("_total", StringComparison.OrdinalIgnoreCase)) return false;
                    if (!string.Equals(kv.Value, "0", StringComparison.Ordinal)) return false;
                    continue;
                }
                if (k.StartsWith(PREFIXO_SESSAO, StringComparison.OrdinalIgnoreCase))
                {
                    ses[k.Substring(PREFIXO_SESSAO.Length)] = kv.Value;
                    continue;
                }
                return false;
            }

            if (ses.Count == 0) return true;

            string v2;
            // Ordinal text comparison: "01" is not accepted as "1".
            if (!ses.TryGetValue("total", out v2) || v2 != "1") return false;
            if (!ses.TryGetValue("00_id", out v2) || !string.Equals(v2, "s01", StringComparison.OrdinalIgnoreCase)) return false;
            if (!ses.TryGetValue("00_nome", out v2) || !string.Equals(v2, "Materiais", StringComparison.Ordinal)) return false;
            if (!ses.TryGetValue("00_usar", out v2) || !string.Equals(v2, "ambos", StringComparison.OrdinalIgnoreCase)) return false;
            if (ses.TryGetValue("ultimoid", out v2) && v2 != "1") return false;
            foreach (var k in ses.Keys)
            {
                if (string.Equals(k, "total",  StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(k, "00_id",   StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(k, "00_nome", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(k, "00_usar", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(k, "ultimoid", StringComparison.OrdinalIgnoreCase)) continue;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Static results of the last load, shared by all callers and overwritten by
        /// AplicarNaLeitura and RegistrarLeituraFalhou. TextoAviso reads UltimaCargaAplicou.
        /// </summary>
        public static EstadoTagTuboD284 UltimoEstado { get; private set; }
        public static bool UltimaCargaAplicou { get; private set; }
        public static bool UltimaCargaAplicouDensidade { get; private set; }

        /// <summary>
        /// Loads a configuration. It classifies and rewrites vals, records the outcome, then adds
        /// the missing detail flags into vals and counts them in UltimaCargaDetSessoes. It returns
        /// whether the defaults were rewritten. Each step has its own catch, so a failure in the
        /// first does not stop the flags from being added.
        /// </summary>
        public static bool AplicarNaLeitura(IDictionary<string, string> vals)
        {
            bool aplicou = false;
            UltimaCargaDetSessoes = 0;
            try
            {
                // If Estado throws, UltimoEstado and both applied flags keep their values from the
                // previous load.
                var e = Estado(vals);
                UltimoEstado = e;
                UltimaCargaAplicou = false;
                UltimaCargaAplicouDensidade = false;
                bool apDens;
                aplicou          = _AplicarPadrao(vals, e, out apDens);
                UltimaCargaAplicou = aplicou;
                // Density counts as applied only when the rewrite itself happened.
                UltimaCargaAplicouDensidade = aplicou && apDens;
            }
            catch { aplicou = false; }
            try
            {
                // This runs after the rewrite so that DetSessoesQueFaltam sees the sessions just
                // written.
                if (vals != null)
                    foreach (var p in DetSessoesQueFaltam(vals))
                    { vals[p.Key] = p.Value; UltimaCargaDetSessoes++; }
            }
            catch { }
            return aplicou;
        }
        public static int UltimaCargaDetSessoes { get; private set; }
        /// <summary>
        /// Full replacement (v2) happens for VazioOuAusente, FabricaAntiga, or FabricaV1 when
        /// PadraoFabrica.TrocaDaFabricaAntigaLigada(vals) is true. It removes all model, session
        /// and density keys and writes all of Linhas. For DensidadeEditada, models and sessions are
        /// replaced but the user's density keys stay. Any other state leaves vals untouched and
        /// returns false. Legacy keys and the mark are never touched.
        /// </summary>
        static bool _AplicarPadrao(IDictionary<string, string> vals, EstadoTagTuboD284 e,
                                   out bool aplicouDensidade)
        {
            aplicouDensidade = false;
            if (vals == null) return false;
            bool v1trocaV2 = (e == EstadoTagTuboD284.FabricaV1) && PadraoFabrica.TrocaDaFabricaAntigaLigada(vals);
            bool v2 = (e == EstadoTagTuboD284.VazioOuAusente)
                   || (e == EstadoTagTuboD284.FabricaAntiga)
                   || v1trocaV2;
            bool densAuto = (e == EstadoTagTuboD284.DensidadeEditada);
            if (!v2 && !densAuto) return false;

            // Keys are collected first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws. The stored key is removed as is, so entries
            // with surrounding spaces are still found.
            var remover = new List<string>();
            foreach (var kv in vals)
            {
                var k = (kv.Key ?? "").Trim();
                if (k.StartsWith(PREFIXO_MODELO, StringComparison.OrdinalIgnoreCase)
                 || k.StartsWith(PREFIXO_SESSAO, StringComparison.OrdinalIgnoreCase)
                 || (v2 && _EhDensidade(k)))
                    remover.Add(kv.Key);
            }
            foreach (var k in remover) vals.Remove(k);

            // In the density-only case the density defaults are skipped, so the values the user
            // kept are not overwritten.
            foreach (var p in Linhas())
                if (v2 || !_EhDensidade(p.Key))
                    vals[p.Key] = p.Value;
            aplicouDensidade = v2;
            return true;
        }
        /// <summary>
        /// Records an unreadable configuration and clears the flags, so results from an earlier
        /// load are not reported for it.
        /// </summary>
        public static void RegistrarLeituraFalhou()
        {
            UltimoEstado = EstadoTagTuboD284.Ilegivel;
            UltimaCargaAplicou = false;
            UltimaCargaAplicouDensidade = false;
            UltimaCargaDetSessoes = 0;
        }
        /// <summary>
        /// Returns a notice that a newer default exists, that the current configuration was kept,
        /// and how to adopt it. It is returned for Editado, and for FabricaV1 when the last load
        /// did not rewrite; otherwise the result is null. It relies on UltimaCargaAplicou, so call
        /// it after AplicarNaLeitura for the same configuration.
        /// </summary>
        public static string TextoAviso(EstadoTagTuboD284 e)
        {
            bool trocaV1_ficou = (e == EstadoTagTuboD284.FabricaV1) && !UltimaCargaAplicou;
            if (e != EstadoTagTuboD284.Editado && !trocaV1_ficou) return null;
            return "Há um padrão RaltaTix novo para a Tag de Tubo; sua configuração foi mantida."
                 + " Para usá-lo: Restaurar padrões > Tudo.";
        }
    }
}
