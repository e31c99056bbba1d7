/*
 * Evaluates the configured conditions against one element's context and turns the result into a
 * value per category plus a composed description. Each condition is a tree of rule and group
 * nodes. Avaliar runs AvaliarInterno, which walks active conditions from highest priority down and
 * recurses through AvaliarNo into AvaliarRegra. The first condition that fires for a category sets
 * that category's value. Categories left without a value then take their template default and, if
 * enabled, a material-name fallback. Once HabilitarAceleracao has run, Avaliar goes through
 * AvaliarAcelerado instead. That path builds a signature from only the context fields and custom
 * parameters the conditions and templates read, and caches results by that signature. While it
 * evaluates, pre-read parameter values sit in shared fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ListaMateriaisCore.CondicoesAvancadas
{
    /// <summary>
    /// Holds the configuration, caches and counters for one rule set. The per-call fields
    /// _lidoValor and _lidoExiste are instance state, so a call's pre-read values live on the
    /// engine while that call runs.
    /// </summary>
    public class CondicoesEngine
    {
        /// <summary>
        /// Precomputed data built by HabilitarAceleracao. It fixes the condition order and the set
        /// of inputs that can change a result, which is what the memo signature is built from.
        /// </summary>
        private sealed class _Aceleracao
        {
            public List<Condicao> Ordenadas;

            /// <summary>
            /// Per condition, whether its tree contains an Existe or NaoExiste operator. This
            /// spares AvaliarInterno from walking the tree again on each call.
            /// </summary>
            public Dictionary<Condicao, bool> TemExiste;

            /// <summary>
            /// Flags indexed by the integer value of CampoRegra that mark fields read by rules or
            /// templates. AvaliarAcelerado adds a field to the signature only when its flag is set.
            /// </summary>
            public bool[] Campo = new bool[16];

            public bool CampoNumDiam;
            public bool CampoNumAng;
            public bool NomeMaterialFallback;

            /// <summary>
            /// Custom parameter names whose value or existence is read. Each name appears once, in
            /// first-seen order, so every signature lists them in the same order.
            /// </summary>
            public List<string> CustomValor = new List<string>();
            public List<string> CustomExiste = new List<string>();

            /// <summary>
            /// Maps a signature to the evaluated result, compared ordinally. Entries are added on
            /// each miss and no code here removes them.
            /// </summary>
            public Dictionary<string, ResultadoAvaliacao> Memo =
                new Dictionary<string, ResultadoAvaliacao>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Nodes with depth greater than 8 evaluate to false and add no dependencies. The root is
        /// depth 0, so nine levels are usable.
        /// </summary>
        public const int MAX_PROFUNDIDADE = 8;

        private readonly ConfiguracaoAvancada _cfg;
        /// <summary>
        /// Compiled patterns keyed by a case-mode prefix plus the pattern text, filled by
        /// ObterRegex.
        /// </summary>
        private readonly Dictionary<string, Regex> _regexCache;
        private readonly Func<object, string, string> _resolvedorParametroCustom;
        private readonly Func<object, string, bool> _existeParametroCustom;
        /// <summary>
        /// Category lookup by Id. When Ids repeat, the first category in configuration order is
        /// kept.
        /// </summary>
        private readonly Dictionary<string, Categoria> _catPorId;

        /// <summary>
        /// Stays null until HabilitarAceleracao succeeds; null means every call evaluates directly.
        /// </summary>
        private _Aceleracao _acel;

        /// <summary>
        /// Set only while AvaliarAcelerado runs AvaliarInterno, so rule evaluation reuses exactly
        /// the custom values that went into the signature. Null at all other times.
        /// </summary>
        private Dictionary<string, string> _lidoValor;
        private Dictionary<string, bool?> _lidoExiste;

        /// <summary>
        /// Matches placeholders written as letters in braces, such as {Diametro}.
        /// </summary>
        private static readonly Regex _rxPh = new Regex(@"\{([A-Za-z]+)\}", RegexOptions.Compiled);

        /// <summary>
        /// Finds the first signed number, with either '.' or ',' as the decimal mark. A match over
        /// 50 ms throws, and ParsearNumero catches that and returns null.
        /// </summary>
        private static readonly Regex _rxNum =
            new Regex(@"[-+]?\d+([\.,]\d+)?", RegexOptions.Compiled,
                      TimeSpan.FromMilliseconds(50));

        /// <summary>
        /// Without an existence predicate, SemLeituraDeExistencia is always true, so any condition
        /// that uses Existe or NaoExiste is discarded.
        /// </summary>
        public CondicoesEngine(ConfiguracaoAvancada cfg,
                               Func<object, string, string> resolvedorParametroCustom = null)
            : this(cfg, resolvedorParametroCustom, null) { }

        public CondicoesEngine(ConfiguracaoAvancada cfg,
                               Func<object, string, string> resolvedorParametroCustom,
                               Func<object, string, bool> existeParametroCustom)
        {
            _existeParametroCustom = existeParametroCustom;

            // A null configuration, or null lists inside it, are replaced with empty ones. The
            // lists are written back onto the passed object, so later code can iterate without
            // null checks.
            _cfg = cfg ?? new ConfiguracaoAvancada();
            if (_cfg.Condicoes == null) _cfg.Condicoes = new List<Condicao>();
            if (_cfg.Categorias == null) _cfg.Categorias = new List<Categoria>();
            _regexCache = new Dictionary<string, Regex>(StringComparer.Ordinal);
            _resolvedorParametroCustom = resolvedorParametroCustom;

            _catPorId = new Dictionary<string, Categoria>(StringComparer.Ordinal);
            foreach (var c in _cfg.Categorias)
            {
                if (c == null || string.IsNullOrEmpty(c.Id)) continue;
                if (!_catPorId.ContainsKey(c.Id)) _catPorId[c.Id] = c;
            }
        }

        /// <summary>
        /// Uses the memo only when acceleration is on and ctx is not null. A null ctx yields an
        /// empty result from AvaliarInterno.
        /// </summary>
        public ResultadoAvaliacao Avaliar(CondicaoContext ctx)
        {
            if (_acel != null && ctx != null)
                return AvaliarAcelerado(ctx);
            return AvaliarInterno(ctx, false);
        }

        /// <summary>
        /// Counts memo misses that were actually evaluated. Only the accelerated path increments
        /// it.
        /// </summary>
        public int AvaliacoesReais { get; private set; }

        public int MemoHits { get; private set; }

        public int AssinaturasDistintas
        {
            get { return _acel == null ? 0 : _acel.Memo.Count; }
        }

        public bool AceleracaoLigada { get { return _acel != null; } }

        /// <summary>
        /// Without acceleration, every field counts as used, so the answer is never a wrong
        /// "false". With acceleration, it reports the dependency flag, and an index outside the
        /// flag array gives false.
        /// </summary>
        public bool UsaCampo(CampoRegra c)
        {
            if (_acel == null) return true;
            int i = (int)c;
            return i >= 0 && i < _acel.Campo.Length && _acel.Campo[i];
        }

        /// <summary>
        /// Builds all data into a local first and assigns _acel only at the end, so a failure
        /// leaves acceleration off and returns false. Calling it again replaces the sorted list and
        /// starts an empty memo. Without a new call, neither reflects later configuration changes.
        /// </summary>
        public bool HabilitarAceleracao()
        {
            try
            {
                var a = new _Aceleracao();

                // Uses the same filter and ordering as AvaliarInterno's direct path, so both paths
                // choose the same winning conditions.
                a.Ordenadas = _cfg.Condicoes
                    .Where(c => c != null && c.Ativa)
                    .OrderByDescending(c => c.Prioridade)
                    .ThenBy(c => c.Nome ?? "")
                    .ToList();

                a.TemExiste = new Dictionary<Condicao, bool>();
                var varsV = new HashSet<string>(StringComparer.Ordinal);
                var varsE = new HashSet<string>(StringComparer.Ordinal);

                foreach (var c in a.Ordenadas)
                {
                    if (!a.TemExiste.ContainsKey(c))
                        a.TemExiste[c] = TemExisteNaArvore(c.Raiz, 0);
                    _ColherDeps(c.Raiz, 0, a, varsV, varsE);
                    // Placeholders in an assigned value read context fields when resolved, so
                    // those fields must be in the signature too.
                    _DepsDeTemplate(c.ValorAtribuido, a);
                }

                foreach (var cat in _cfg.Categorias)
                {
                    if (cat == null) continue;
                    _DepsDeTemplate(cat.ValorPadrao, a);
                    // A null separator is treated as a single space here, matching
                    // MontarDescricaoFinal.
                    _DepsDeTemplate(cat.Separador ?? " ", a);
                }

                a.NomeMaterialFallback = _cfg.UsarFallbackDicionario;
                // The fallback copies NomeMaterial into a category, so the material name (flag
                // index 0 in _DepsDeTemplate's mapping) must be part of the signature.
                if (a.NomeMaterialFallback) a.Campo[0] = true;

                _acel = a;
                return true;
            }
            catch
            {
                _acel = null;
                return false;
            }
        }

        /// <summary>
        /// Walks the tree with the same depth cutoff as AvaliarNo, so nodes that are never
        /// evaluated add nothing. Like AvaliarRegra, a rule node counts only when both Campo and
        /// Operador are set. The HashSets remove duplicates while the lists in a keep first-seen
        /// order.
        /// </summary>
        private static void _ColherDeps(No no, int prof, _Aceleracao a,
                                        HashSet<string> vV, HashSet<string> vE)
        {
            if (no == null || prof > MAX_PROFUNDIDADE) return;

            if ((no.Tipo ?? "").Trim() == "Regra" && no.Campo.HasValue && no.Operador.HasValue)
            {
                OperadorRegra op = no.Operador.Value;
                CampoRegra enumCampo = no.Campo.Value;
                bool existenciaControl =
                    (op == OperadorRegra.Existe || op == OperadorRegra.NaoExiste);

                // Existence checks do not read the field's value, so no field flag is set. Only
                // custom parameter names are recorded, trimmed the same way ExisteParametro trims
                // them.
                if (existenciaControl)
                {
                    if (enumCampo == CampoRegra.ParametroCustom)
                    {
                        string n = (no.NomeParametroCustom ?? "").Trim();
                        if (n.Length > 0 && vE.Add(n)) a.CustomExiste.Add(n);
                    }
                }
                else
                {
                    int ci = (int)enumCampo;
                    if (ci >= 0 && ci < a.Campo.Length) a.Campo[ci] = true;

                    bool numerica = (op == OperadorRegra.Maior || op == OperadorRegra.Menor
                                 || op == OperadorRegra.IgualNum || op == OperadorRegra.Entre);
                    if (numerica && enumCampo == CampoRegra.Diametro) a.CampoNumDiam = true;
                    if (numerica && enumCampo == CampoRegra.Angulo) a.CampoNumAng = true;

                    // The name is kept untrimmed here because ExtrairValorTexto looks up
                    // _lidoValor by the raw NomeParametroCustom.
                    if (enumCampo == CampoRegra.ParametroCustom)
                    {
                        string n = no.NomeParametroCustom ?? "";
                        if (vV.Add(n)) a.CustomValor.Add(n);
                    }
                }
            }
            if (no.Filhos != null)
                foreach (var f in no.Filhos) _ColherDeps(f, prof + 1, a, vV, vE);
        }

        /// <summary>
        /// Marks context fields named by placeholders, compared case-insensitively; unknown names
        /// add nothing. For example, "{DiametroNum} mm" sets flag 5 and CampoNumDiam.
        /// </summary>
        private static void _DepsDeTemplate(string tpl, _Aceleracao a)
        {
            if (string.IsNullOrEmpty(tpl) || tpl.IndexOf('{') < 0) return;
            foreach (Match m in _rxPh.Matches(tpl))
            {
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "nomematerial":  a.Campo[0] = true; break;
                    case "nomefamilia":   a.Campo[1] = true; break;
                    case "nometipo":      a.Campo[2] = true; break;
                    case "nomesistema":   a.Campo[3] = true; break;
                    case "descricao":     a.Campo[4] = true; break;
                    case "diametro":      a.Campo[5] = true; break;
                    case "diametronum":   a.Campo[5] = true; a.CampoNumDiam = true; break;
                    case "angulo":        a.Campo[6] = true; break;
                    case "angulolimpo":   a.Campo[6] = true; break;
                    case "classerevit":   a.Campo[8] = true; break;
                    case "categoria":     a.Campo[9] = true; break;
                }
            }
        }

        private static void _K(System.Text.StringBuilder sb, string s)
        {
            if (s == null) sb.Append('\u0002');
            else sb.Append(s);
            sb.Append('\u0001');
        }

        /// <summary>
        /// The "R" round-trip format with invariant culture keeps distinct doubles distinct in the
        /// key.
        /// </summary>
        private static void _K(System.Text.StringBuilder sb, double d)
        {
            sb.Append(d.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
              .Append('\u0001');
        }

        /// <summary>
        /// Reads every needed custom value and existence flag once, turning failures into "" or
        /// null. It then builds a signature from only the flagged inputs and returns a copy of the
        /// memoized result on a hit. On a miss, it evaluates with the pre-read values, stores the
        /// result, and returns a copy so callers cannot alter the cached one.
        /// </summary>
        private ResultadoAvaliacao AvaliarAcelerado(CondicaoContext ctx)
        {
            var a = _acel;

            Dictionary<string, string> valCust = null;
            if (a.CustomValor.Count > 0)
            {
                valCust = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var n in a.CustomValor)
                {
                    string v = "";
                    if (_resolvedorParametroCustom != null && ctx.ElementoRaw != null)
                    {
                        try { v = _resolvedorParametroCustom(ctx.ElementoRaw, n) ?? ""; }
                        catch { v = ""; }
                    }
                    valCust[n] = v;
                }
            }

            Dictionary<string, bool?> exCust = null;
            if (a.CustomExiste.Count > 0)
            {
                exCust = new Dictionary<string, bool?>(StringComparer.Ordinal);
                foreach (var n in a.CustomExiste)
                {
                    bool? r = null;
                    if (ctx.ElementoRaw != null && _existeParametroCustom != null)
                    {
                        try { r = _existeParametroCustom(ctx.ElementoRaw, n); }
                        catch { r = null; }
                    }
                    exCust[n] = r;
                }
            }

            var sb = new System.Text.StringBuilder(128);
            // Whether a raw element is present changes the existence discard and custom reads, so
            // it leads the signature.
            sb.Append(ctx.ElementoRaw == null ? '0' : '1');
            if (a.Campo[0]) _K(sb, ctx.NomeMaterial);
            if (a.Campo[1]) _K(sb, ctx.NomeFamilia);
            if (a.Campo[2]) _K(sb, ctx.NomeTipo);
            if (a.Campo[3]) _K(sb, ctx.NomeSistema);
            if (a.Campo[4]) _K(sb, ctx.Descricao);
            // Both forms go in because numeric rules prefer DiametroNum while text rules and
            // placeholders use Diametro.
            if (a.Campo[5]) { _K(sb, ctx.Diametro); _K(sb, ctx.DiametroNum); }
            if (a.Campo[6]) { _K(sb, ctx.Angulo); _K(sb, ctx.AnguloNum); }
            if (a.Campo[7]) _K(sb, ctx.Comprimento);
            if (a.Campo[8]) _K(sb, ctx.ClasseRevit);
            if (a.Campo[9]) _K(sb, ctx.Categoria);
            if (a.Campo[11]) _K(sb, ctx.NomeParametro);

            if (valCust != null)
                foreach (var n in a.CustomValor) _K(sb, valCust[n]);
            if (exCust != null)
                foreach (var n in a.CustomExiste)
                {
                    var r = exCust[n];
                    // Existence is encoded as T, F or N, where N means it could not be determined.
                    sb.Append(r == null ? 'N' : (r.Value ? 'T' : 'F')).Append('\u0001');
                }

            string sig = sb.ToString();

            ResultadoAvaliacao r0;
            if (a.Memo.TryGetValue(sig, out r0))
            {
                MemoHits++;
                return _Copia(r0);
            }

            // The pre-read maps are installed for this one evaluation. The finally block clears
            // them even if evaluation throws, and in that case nothing is cached or counted.
            _lidoValor = valCust;
            _lidoExiste = exCust;
            try
            {
                r0 = AvaliarInterno(ctx, false);
            }
            finally
            {
                _lidoValor = null;
                _lidoExiste = null;
            }

            AvaliacoesReais++;
            a.Memo[sig] = r0;
            return _Copia(r0);
        }

        /// <summary>
        /// Builds a new result with its own dictionary, lists and CondicaoDisparada objects, copied
        /// field by field from the cached one.
        /// </summary>
        private static ResultadoAvaliacao _Copia(ResultadoAvaliacao r)
        {
            var o = new ResultadoAvaliacao { DescricaoComposta = r.DescricaoComposta };
            foreach (var kv in r.AtribuicoesPorCategoriaId)
                o.AtribuicoesPorCategoriaId[kv.Key] = kv.Value;
            foreach (var d in r.CondicoesQueDispararam)
                o.CondicoesQueDispararam.Add(new CondicaoDisparada
                {
                    CondicaoId = d.CondicaoId,
                    CondicaoNome = d.CondicaoNome,
                    CategoriaAlvo = d.CategoriaAlvo,
                    CategoriaNome = d.CategoriaNome,
                    ValorAtribuido = d.ValorAtribuido,

                    TrilhaAvaliacao = d.TrilhaAvaliacao
                });
            foreach (var t in r.TrilhaCondicoesNaoDisparadas)
                o.TrilhaCondicoesNaoDisparadas.Add(t);
            return o;
        }

        /// <summary>
        /// Always bypasses the memo, since the trace text is built during evaluation and is not
        /// part of a cached result.
        /// </summary>
        public ResultadoAvaliacao AvaliarComTrilha(CondicaoContext ctx)
        {
            return AvaliarInterno(ctx, true);
        }

        /// <summary>
        /// Builds a context from the parsed key's family, type, diameter and angle, with no raw
        /// element. Custom parameter rules therefore read "", and conditions with existence checks
        /// are discarded. The call goes through Avaliar, so the memo applies when enabled.
        /// </summary>
        public ResultadoAvaliacao AvaliarChave(string chaveOriginal)
        {

            var parsed = ChaveDicionarioParser.Parsear(chaveOriginal);

            var ctx = new CondicaoContext
            {
                NomeMaterial = "",
                NomeFamilia = parsed.NomeFamilia ?? "",
                NomeTipo = parsed.NomeTipo ?? "",
                NomeSistema = "",
                Descricao = "",
                Diametro = parsed.Diametro ?? "",
                DiametroNum = parsed.DiametroNum,
                Angulo = parsed.Angulo ?? "",
                AnguloNum = parsed.AnguloNum,
                Comprimento = 0,
                ClasseRevit = "",
                Categoria = "",
                ElementoRaw = null
            };

            return Avaliar(ctx);
        }

        private ResultadoAvaliacao AvaliarInterno(CondicaoContext ctx, bool registrarTrilha)
        {
            var r = new ResultadoAvaliacao();
            if (ctx == null) return r;

            var vencedoras = new Dictionary<string, Condicao>(StringComparer.Ordinal);
            var trilhaPorCond = new Dictionary<string, string>(StringComparer.Ordinal);

            // Reuses the precomputed order when accelerated; otherwise the active conditions are
            // sorted by priority descending, then by name.
            var condOrdenadas = _acel != null
                ? _acel.Ordenadas
                : _cfg.Condicoes
                    .Where(c => c != null && c.Ativa)
                    .OrderByDescending(c => c.Prioridade)
                    .ThenBy(c => c.Nome ?? "")
                    .ToList();
            foreach (var cond in condOrdenadas)
            {
                // Conditions whose category is missing or unknown never fire.
                if (string.IsNullOrEmpty(cond.CategoriaId)) continue;
                if (!_catPorId.ContainsKey(cond.CategoriaId)) continue;

                var trilha = registrarTrilha ? new System.Text.StringBuilder() : null;
                if (registrarTrilha)
                {
                    trilha.Append("Condicao: ").Append(cond.Nome ?? "?")
                          .Append(" (prio=").Append(cond.Prioridade).Append(")").AppendLine();
                }

                bool temExiste;
                if (_acel == null || !_acel.TemExiste.TryGetValue(cond, out temExiste))
                    temExiste = TemExisteNaArvore(cond.Raiz, 0);
                // When existence cannot be read, the whole condition is dropped, even if the
                // Existe node sits in an Ou branch that another child could satisfy.
                bool descartar = SemLeituraDeExistencia(ctx) && temExiste;
                if (descartar && registrarTrilha)
                    trilha.AppendLine("  [existe/nao existe sem leitura do elemento] -> nao dispara");

                bool dispara = !descartar && AvaliarNo(cond.Raiz, ctx, 0, trilha, registrarTrilha);
                if (dispara)
                {
                    // Conditions arrive by descending priority, so the first one to fire owns the
                    // category. Later conditions that fire for the same category are ignored and
                    // are not listed as not fired.
                    if (!vencedoras.ContainsKey(cond.CategoriaId))
                    {
                        vencedoras[cond.CategoriaId] = cond;
                        if (registrarTrilha) trilhaPorCond[cond.Id ?? ""] = trilha.ToString();
                    }
                }
                else if (registrarTrilha)
                {
                    r.TrilhaCondicoesNaoDisparadas.Add(trilha.ToString());
                }
            }

            foreach (var kv in vencedoras)
            {
                var cond = kv.Value;
                var cat = _catPorId[kv.Key];
                // The assigned value is resolved against the current context, so a template such
                // as "DN{Diametro}" yields a different text per element.
                string valorTratado = PlaceholderResolver.Resolver(cond.ValorAtribuido ?? "", ctx);
                r.AtribuicoesPorCategoriaId[kv.Key] = valorTratado;
                var d = new CondicaoDisparada
                {
                    CondicaoId = cond.Id,
                    CondicaoNome = cond.Nome,
                    CategoriaAlvo = cat.Id,
                    CategoriaNome = cat.Nome,
                    ValorAtribuido = valorTratado
                };
                if (registrarTrilha)
                {
                    if (trilhaPorCond.ContainsKey(cond.Id ?? ""))
                        d.TrilhaAvaliacao = trilhaPorCond[cond.Id ?? ""];
                }
                r.CondicoesQueDispararam.Add(d);
            }

            // A category with no winner takes its resolved ValorPadrao when that is non-empty;
            // otherwise it stays unassigned.
            foreach (var cat in _cfg.Categorias)
            {
                if (cat == null || string.IsNullOrEmpty(cat.Id)) continue;
                if (r.AtribuicoesPorCategoriaId.ContainsKey(cat.Id)) continue;
                if (!string.IsNullOrEmpty(cat.ValorPadrao))
                {
                    string vp = PlaceholderResolver.Resolver(cat.ValorPadrao, ctx);
                    r.AtribuicoesPorCategoriaId[cat.Id] = vp;
                }
            }

            // Fallback applies only with a non-blank material name and the option on. The first
            // category flagged to receive it gets the material name only if neither a condition
            // nor a default already filled it.
            if (!string.IsNullOrWhiteSpace(ctx.NomeMaterial) && _cfg.UsarFallbackDicionario)
            {
                var fB = _cfg.Categorias?.FirstOrDefault(c => c != null && c.RecebeFallbackDicionario) ?? null;
                if (fB != null && !string.IsNullOrEmpty(fB.Id) && !r.AtribuicoesPorCategoriaId.ContainsKey(fB.Id))
                {
                    r.AtribuicoesPorCategoriaId[fB.Id] = ctx.NomeMaterial;
                }
            }

            r.DescricaoComposta = MontarDescricaoFinal(r.AtribuicoesPorCategoriaId, ctx);
            return r;
        }

        /// <summary>
        /// Groups combine children with E (the default when Composicao is null) or otherwise as
        /// any-true. An empty E group is true and any other empty group is false. Outside tracing,
        /// evaluation stops at the first decisive child; with tracing, every child is evaluated so
        /// each appears in the trace. Negation is applied last, including to unknown node types.
        /// </summary>
        private bool AvaliarNo(No no, CondicaoContext ctx, int prof,
                               System.Text.StringBuilder trilha, bool registrarTrilha)
        {
            if (no == null) return false;

            if (prof > MAX_PROFUNDIDADE)
            {
                if (registrarTrilha)
                    AppendTrilha(trilha, prof, "[profundidade > " + MAX_PROFUNDIDADE + "] -> false");
                return false;
            }

            string tipo = (no.Tipo ?? "").Trim();
            bool resultado;

            if (tipo == "Regra")
            {
                resultado = AvaliarRegra(no, ctx, trilha, registrarTrilha, prof);
            }
            else if (tipo == "Grupo")
            {
                TipoComposicao comp = no.Composicao ?? TipoComposicao.E;
                if (registrarTrilha) AppendTrilha(trilha, prof, "Grupo " + comp + (no.Negado ? " [NEG]" : "") + ":");

                if (no.Filhos == null || no.Filhos.Count == 0)
                {

                    resultado = (comp == TipoComposicao.E);
                }
                else if (comp == TipoComposicao.E)
                {
                    resultado = true;
                    foreach (var f in no.Filhos)
                    {
                        if (!AvaliarNo(f, ctx, prof + 1, trilha, registrarTrilha))
                        {
                            resultado = false;
                            if (!registrarTrilha) break;
                        }
                    }
                }
                else
                {
                    resultado = false;
                    foreach (var f in no.Filhos)
                    {
                        if (AvaliarNo(f, ctx, prof + 1, trilha, registrarTrilha))
                        {
                            resultado = true;
                            if (!registrarTrilha) break;
                        }
                    }
                }
            }
            else
            {
                if (registrarTrilha) AppendTrilha(trilha, prof, "[No tipo invalido: '" + tipo + "'] -> false");
                resultado = false;
            }

            if (no.Negado) resultado = !resultado;

            if (registrarTrilha)
                AppendTrilha(trilha, prof, "=> " + (resultado ? "true" : "false"));

            return resultado;
        }

        /// <summary>
        /// Returns the comparison before negation, because AvaliarNo applies Negado. When a value
        /// cannot be read, it returns Negado itself, so the flip in AvaliarNo always gives false.
        /// For example, Negado true with unknown existence returns true, which becomes false.
        /// </summary>
        private bool AvaliarRegra(No regra, CondicaoContext ctx, System.Text.StringBuilder trilha, bool registrar, int prof)
        {
            if (!regra.Campo.HasValue || !regra.Operador.HasValue)
            {
                if (registrar) AppendTrilha(trilha, prof, "[regra incompleta] -> false");
                return false;
            }

            OperadorRegra op = regra.Operador.Value;
            bool ign = regra.IgnorarCase;
            bool resultado;
            string descComparacao;

            if (op == OperadorRegra.Existe || op == OperadorRegra.NaoExiste)
            {
                bool? existe = ExisteParametro(regra, ctx);
                if (existe == null)
                {
                    if (registrar) AppendTrilha(trilha, prof, "Regra " + regra.Campo + " " + op + ": nao da para saber se o parametro existe -> false");
                    return regra.Negado ? true : false;
                }
                resultado = op == OperadorRegra.Existe ? existe.Value : !existe.Value;
                if (registrar)
                    AppendTrilha(trilha, prof, "Regra '" + regra.NomeParametroCustom + "' " + op + " | existe=" + existe.Value + " -> " + resultado + (regra.Negado ? " [NEG no no -> " + !resultado + "]" : ""));
                return resultado;
            }

            if (op == OperadorRegra.Maior || op == OperadorRegra.Menor || op == OperadorRegra.IgualNum || op == OperadorRegra.Entre)
            {
                double? valExtraido = ExtrairValorNumerico(regra, ctx);
                if (valExtraido == null)
                {
                    if (registrar) AppendTrilha(trilha, prof, "Regra " + regra.Campo + " " + op + ": valor nao numerico -> false");
                    return regra.Negado ? true : false;
                }
                double val = valExtraido.Value;
                // Missing bounds default to 0. Entre accepts bounds in either order: with 50 and
                // 20, a value of 32 is true. IgualNum allows a 1e-9 tolerance.
                double v1 = regra.ValorNum1 ?? 0, v2 = regra.ValorNum2 ?? 0;
                switch (op)
                {
                    case OperadorRegra.Maior:    resultado = val > v1; break;
                    case OperadorRegra.Menor:    resultado = val < v1; break;
                    case OperadorRegra.IgualNum: resultado = Math.Abs(val - v1) < 1e-9; break;
                    case OperadorRegra.Entre:    resultado = val >= Math.Min(v1, v2) && val <= Math.Max(v1, v2); break;
                    default: resultado = false; break;
                }
                descComparacao = "Regra " + regra.Campo + " " + op + " " + Fmt(v1) + (op == OperadorRegra.Entre ? "-" + Fmt(v2) : "") + " | extraido=" + Fmt(val) + " -> " + resultado;
            }
            else
            {
                string val = ExtrairValorTexto(regra, ctx) ?? "";
                string alvo = regra.ValorTexto ?? "";
                // With IgnorarCase, both sides are lowercased invariantly and then compared
                // ordinally. An empty target makes Contem and ComecaCom true and NaoContem false.
                string a = ign ? val.ToLowerInvariant() : val;
                string b = ign ? alvo.ToLowerInvariant() : alvo;
                switch (op)
                {
                    case OperadorRegra.Contem:     resultado = a.Contains(b); break;
                    case OperadorRegra.NaoContem:  resultado = !a.Contains(b); break;
                    case OperadorRegra.Igual:      resultado = a == b; break;
                    case OperadorRegra.Diferente:  resultado = a != b; break;
                    case OperadorRegra.ComecaCom:  resultado = a.StartsWith(b, StringComparison.Ordinal); break;
                    case OperadorRegra.TerminaCom: resultado = a.EndsWith(b, StringComparison.Ordinal); break;
                    case OperadorRegra.Regex:
                        try
                        {
                            // The pattern is matched against the unlowered value, with case
                            // handled by RegexOptions. A timeout, or an invalid pattern throwing
                            // while being built, makes the rule false.
                            var re = ObterRegex(alvo, ign);
                            resultado = re.IsMatch(val);
                        }
                        catch (RegexMatchTimeoutException)
                        {
                            if (registrar) AppendTrilha(trilha, prof, "Regra Regex: TIMEOUT (>100ms) -> false");
                            resultado = false;
                        }
                        catch { resultado = false; }
                        break;
                    default: resultado = false; break;
                }
                descComparacao = "Regra " + regra.Campo + " " + op + " '" + alvo + "' | extraido='" + val + "' -> " + resultado;
            }

            // final only feeds the trace text; the un-negated result is returned.
            bool final = regra.Negado ? !resultado : resultado;
            if (registrar)
                AppendTrilha(trilha, prof, descComparacao + (regra.Negado ? " [NEG -> " + final + "]" : ""));
            return resultado;
        }

        /// <summary>
        /// True when no element or no predicate is available, so existence cannot be determined.
        /// </summary>
        private bool SemLeituraDeExistencia(CondicaoContext ctx)
        {
            return ctx == null || ctx.ElementoRaw == null || _existeParametroCustom == null;
        }

        /// <summary>
        /// Checks the operator on every node whatever its Tipo or Campo, down to the same depth
        /// limit as AvaliarNo.
        /// </summary>
        private static bool TemExisteNaArvore(No no, int prof)
        {
            if (no == null || prof > MAX_PROFUNDIDADE) return false;
            if (no.Operador != null &&
                (no.Operador.Value == OperadorRegra.Existe || no.Operador.Value == OperadorRegra.NaoExiste))
                return true;
            if (no.Filhos != null)
                foreach (var f in no.Filhos)
                    if (TemExisteNaArvore(f, prof + 1)) return true;
            return false;
        }

        /// <summary>
        /// Returns null for unknown: a field that is not a custom parameter, a blank name, or no
        /// element or predicate. The pre-read map is keyed by trimmed name; a name missing from it
        /// is read live, and a thrown exception also means unknown.
        /// </summary>
        private bool? ExisteParametro(No regra, CondicaoContext ctx)
        {
            if (regra.Campo != CampoRegra.ParametroCustom) return null;

            string nome = (regra.NomeParametroCustom ?? "").Trim();
            if (nome.Length == 0) return null;
            if (ctx == null || ctx.ElementoRaw == null || _existeParametroCustom == null) return null;

            bool? lido;
            if (_lidoExiste != null && _lidoExiste.TryGetValue(nome, out lido))
                return lido;

            try { return _existeParametroCustom(ctx.ElementoRaw, nome); }
            catch { return null; }
        }

        private string ExtrairValorTexto(No regra, CondicaoContext ctx)
        {
            // A null Campo falls back to NomeMaterial. Comprimento is formatted with up to three
            // decimals, so 1234.5678 becomes "1234.568".
            switch (regra.Campo ?? CampoRegra.NomeMaterial)
            {
                case CampoRegra.NomeMaterial:   return ctx.NomeMaterial ?? "";
                case CampoRegra.NomeFamilia:    return ctx.NomeFamilia ?? "";
                case CampoRegra.NomeTipo:       return ctx.NomeTipo ?? "";
                case CampoRegra.NomeSistema:    return ctx.NomeSistema ?? "";
                case CampoRegra.Descricao:      return ctx.Descricao ?? "";
                case CampoRegra.Diametro:       return ctx.Diametro ?? "";
                case CampoRegra.Angulo:         return ctx.Angulo ?? "";
                case CampoRegra.Comprimento:    return ctx.Comprimento.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                case CampoRegra.ClasseRevit:    return ctx.ClasseRevit ?? "";
                case CampoRegra.Categoria:      return ctx.Categoria ?? "";
                case CampoRegra.NomeParametro:  return ctx.NomeParametro ?? "";
                case CampoRegra.ParametroCustom:
                    // Custom values read "" without a resolver or element. Otherwise the pre-read
                    // map is used first and the resolver is called live on a miss, with any
                    // exception turning into "".
                    if (_resolvedorParametroCustom == null || ctx.ElementoRaw == null) return "";
                    if (_lidoValor != null)
                    {
                        string lido;
                        if (_lidoValor.TryGetValue(regra.NomeParametroCustom ?? "", out lido))
                            return lido;
                    }
                    try { return _resolvedorParametroCustom(ctx.ElementoRaw, regra.NomeParametroCustom ?? "") ?? ""; }
                    catch { return ""; }
                default: return "";
            }
        }

        /// <summary>
        /// A numeric value of 0 for diameter or angle is treated as unset, so the text is parsed
        /// instead. With DiametroNum 0 and Diametro "DN 25", the result is 25. Comprimento is
        /// always returned as is, 0 included.
        /// </summary>
        private double? ExtrairValorNumerico(No regra, CondicaoContext ctx)
        {
            if (regra.Campo == CampoRegra.Comprimento) return ctx.Comprimento;
            if (regra.Campo == CampoRegra.Diametro)
            {
                if (ctx.DiametroNum != 0) return ctx.DiametroNum;
                return ParsearNumero(ctx.Diametro);
            }
            if (regra.Campo == CampoRegra.Angulo)
            {
                if (ctx.AnguloNum != 0) return ctx.AnguloNum;
                return ParsearNumero(ctx.Angulo);
            }
            string s = ExtrairValorTexto(regra, ctx);
            return ParsearNumero(s);
        }

        /// <summary>
        /// Takes only the first number in the text and turns a comma decimal into a point. "aprox
        /// 12,5 mm" gives 12.5, and text with no digits gives null.
        /// </summary>
        private static double? ParsearNumero(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            try
            {
                var m = _rxNum.Match(s);
                if (!m.Success) return null;
                string raw = m.Value.Replace(',', '.');
                double v;
                if (double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v))
                    return v;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Joins category values in OrdemDescricao order; OrderBy is stable, so ties keep
        /// configuration order. Empty or missing values are skipped unless the category is
        /// Obrigatoria, in which case only its resolved separator is added. Trailing whitespace is
        /// trimmed: "Tubo" and "DN25" with single-space separators give "Tubo DN25".
        /// </summary>
        private string MontarDescricaoFinal(Dictionary<string, string> atribuicoes, CondicaoContext ctx)
        {
            if (atribuicoes == null || _cfg.Categorias == null) return "";

            var ordenadas = _cfg.Categorias
                .Where(c => c != null && !string.IsNullOrEmpty(c.Id))
                .OrderBy(c => c.OrdemDescricao)
                .ToList();

            var sb = new System.Text.StringBuilder();
            foreach (var cat in ordenadas)
            {
                string v;
                if (!atribuicoes.TryGetValue(cat.Id, out v) || string.IsNullOrEmpty(v))
                {
                    if (!cat.Obrigatoria) continue;
                    v = "";
                }
                sb.Append(v);
                string sep = cat.Separador ?? " ";
                
                sb.Append(PlaceholderResolver.Resolver(sep, ctx));
            }

            return sb.ToString().TrimEnd();
        }

        private Regex ObterRegex(string padrao, bool ignoreCase)
        {
            // The "i:" or "s:" prefix keeps one pattern's case-sensitive and case-insensitive
            // forms apart. A pattern that fails to build throws before it is stored.
            string chave = (ignoreCase ? "i:" : "s:") + padrao;
            Regex cached;
            if (_regexCache.TryGetValue(chave, out cached)) return cached;

            RegexOptions opts = RegexOptions.Compiled;
            if (ignoreCase) opts |= RegexOptions.IgnoreCase;
            var r = new Regex(padrao, opts, TimeSpan.FromMilliseconds(100));
            _regexCache[chave] = r;
            return r;
        }

        /// <summary>
        /// Indents two spaces per depth level. A null builder is ignored, so callers pass null when
        /// not tracing.
        /// </summary>
        private static void AppendTrilha(System.Text.StringBuilder sb, int prof, string txt)
        {
            if (sb == null) return;
            sb.Append(new string(' ', Math.Max(0, prof) * 2));
            sb.AppendLine(txt);
        }

        /// <summary>
        /// Formats with up to three decimals and invariant culture: 2.5 becomes "2.5", and 1/3
        /// becomes "0.333".
        /// </summary>
        private static string Fmt(double v)
        {
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
