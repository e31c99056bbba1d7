/*
 * Filters pipes and sets up tag state for the main tagging pass and for each later session pass.
 * `_sessaoTubo` is null in the main pass and set in a session. `_ctxPassadasTubo` carries data
 * across passes: the main pass's family|type pairs, measured tag sizes, measure-by-point keys and
 * tags already placed. A pass narrows the collected pipes by slope (and by arrow for arrow-only
 * sessions). It decides which existing tags mean "already tagged" and pulls in measurements
 * inherited from earlier passes. It treats earlier tags as fixed obstacles and counts clashes
 * before and after. At the end it writes measurements and inserted tags back.
 * `HerdarMedidasDaVistaTubo` must run before `JaMedidoNaVistaTubo` for inherited sizes to be seen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
    public partial class Detalhamento
    {
        // Cada sessao e uma instancia nova do motor que corre depois da passada principal; as tags que as passadas
        // anteriores gravaram (TagsAnteriores) viram obstaculo FIXO desta passada.

        internal static string LinhaUniversoDaVistaTubo(string quem, int coletados, int ficam, int fora, int universo, string quemGravou, long vistaDoUniverso, long vista, IList<long> idsFora)
        {
            // Builds one invariant-culture log line: how many pipes the view collector returned,
            // how many are dropped for lying outside the universe recorded by `quemGravou`, and
            // whether the current view is the one that universe was recorded on.
            var ci = CultureInfo.InvariantCulture;
            string descVista = vista == vistaDoUniverso
                ? "a MESMA (id " + vista.ToString(ci) + ")"
                : "OUTRA: id " + vista.ToString(ci) + " x " + vistaDoUniverso.ToString(ci) + " da " + quemGravou;
            // The id list may be shorter than the drop count; then ",..." is appended. For
            // example, `fora` 12 with 10 ids listed ends in ",...".
            string descFora = idsFora == null || idsFora.Count == 0
                ? ""
                : " | ids fora: " + string.Join(",", idsFora.Select(x => x.ToString(ci))) + (fora > idsFora.Count ? ",..." : "");
            return string.Format(ci,
                "  [TUBO-SESSAO] (17/10) universo, {0}: o coletor da vista deu {1} tubo(s); {2} FORA do universo da {3} ({4} tubo(s)) NAO entram (a passada so tagueia tubo que a {3} via) | {5} ficam | vista {6}{7}",
                quem, coletados, fora, quemGravou, universo, ficam, descVista, descFora);
        }

        /// <summary>
        /// In the main pass this delegates to the main-pass rule, using the context's pairs or,
        /// without a context, pairs loaded once from the configured models. In a session, family
        /// and type are trimmed and lowercased, then matched as "family|type" or as the family-wide
        /// key "family|". For example, " Tag Tubo " and "DN" gives "tag tubo|dn". An empty family
        /// never counts in a session.
        /// </summary>
        private bool TagContaComoJaTagueadoTubo(string familia, string tipo)
        {
            if (_sessaoTubo == null)
                return ContaParaAPrincipalD373(familia, tipo, _ctxPassadasTubo != null ? _ctxPassadasTubo.ParesDaPrincipal : ParesDaPrincipalSemSessaoD373());
            string fam = (familia ?? "").Trim().ToLowerInvariant();
            string tp = (tipo ?? "").Trim().ToLowerInvariant();
            return fam.Length > 0 && (_sessaoTubo.Pares.Contains(fam + "|" + tp) || _sessaoTubo.Pares.Contains(fam + "|"));
        }

        /// <summary>
        /// Same key matching as the session branch, but lenient. A null pair set, or a tag with no
        /// family, counts as already tagged.
        /// </summary>
        internal static bool ContaParaAPrincipalD373(string familia, string tipo, ICollection<string> paresPrincipal)
        {
            if (paresPrincipal == null) return true;
            string fam = (familia ?? "").Trim().ToLowerInvariant();
            string tp = (tipo ?? "").Trim().ToLowerInvariant();
            if (fam.Length == 0) return true;
            return paresPrincipal.Contains(fam + "|" + tp) || paresPrincipal.Contains(fam + "|");
        }

        /// <summary>
        /// Loads the main-pass pairs lazily. The flag is set before the work, so a failed load is
        /// not retried. Any failure leaves null, which makes `ContaParaAPrincipalD373` count every
        /// tag.
        /// </summary>
        private HashSet<string> ParesDaPrincipalSemSessaoD373()
        {
            if (_paresPrincipalD373Lidos) return _paresPrincipalD373;
            _paresPrincipalD373Lidos = true;
            try
            {
                IDictionary<string, List<TipoDaFamiliaTubo>> tiposPorFamilia = null;
                try
                {
                    // If the tag symbol cache cannot be built, the pair list is still produced,
                    // with a null type map.
                    tiposPorFamilia = TiposDeTagPorFamiliaTubo(ConstruirCacheTagSymbols());
                }
                catch
                {
                    tiposPorFamilia = null;
                }
                var pares = new List<string>();
                // Pairs from both slope groups (with and without slope) are merged into one set.
                foreach (string grupo in new[] { "cominc", "seminc" })
                {
                    List<ModeloTagTubo> modelos = ModelosTagTubo.Carregar(grupo);
                    if (modelos != null)
                        pares.AddRange(ParesDaListaTubo(modelos, tiposPorFamilia, out int _));
                }
                // Ordinal comparison is enough because the keys are built already lowercased.
                _paresPrincipalD373 = new HashSet<string>(pares, StringComparer.Ordinal);
            }
            catch
            {
                _paresPrincipalD373 = null;
            }
            return _paresPrincipalD373;
        }

        /// <summary>
        /// Reads family and type names from the symbol, each read guarded on its own. Family comes
        /// from `Family.Name`, or `FamilyName` when `Family` is null. Type comes from
        /// `SYMBOL_NAME_PARAM`, falling back to `Name` when that is empty. A family that could not
        /// be read ends up null, which counts in the main pass but not in a session.
        /// </summary>
        private bool TagContaComoJaTagueadoTubo(FamilySymbol tp)
        {
            string familia = null;
            string tipo = null;
            try
            {
                familia = tp.Family != null ? tp.Family.Name : tp.FamilyName;
            }
            catch { }
            try
            {
                tipo = tp.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
            }
            catch { }
            if (string.IsNullOrEmpty(tipo))
            {
                try
                {
                    tipo = tp.Name;
                }
                catch { }
            }
            return TagContaComoJaTagueadoTubo(familia, tipo);
        }

        /// <summary>
        /// In a session, the already-tagged count is derived as pipes in view minus those kept. For
        /// example, 40 in view and 31 kept gives 9. In the main pass with a context, only the
        /// exempt count is stored. With neither, nothing is recorded.
        /// </summary>
        private void RegistrarJaTagueadosTubo(int naVista, int ficam, int isentos)
        {
            if (_sessaoTubo != null)
            {
                _sessaoTubo.TubosNaVista = naVista;
                _sessaoTubo.JaTagueados = naVista - ficam;
                _sessaoTubo.Elegiveis = ficam;
                return;
            }
            if (_ctxPassadasTubo != null)
                _isentosDaPrincipalTubo = isentos;
        }

        /// <summary>
        /// A session asks its own "usar" rule. The main pass keeps a pipe unless the flag for its
        /// slope group is on.
        /// </summary>
        private bool FicaNaPassadaTubo(bool comInc)
        {
            if (_sessaoTubo != null)
                return SessoesTagTubo.ValeParaTubo(_sessaoTubo.Sessao, comInc);
            if (!comInc) return !_filtraSemTubo;
            return !_filtraComTubo;
        }

        /// <summary>
        /// Applies the slope filter first. Arrow-only sessions then narrow the result again, and
        /// `Elegiveis` is overwritten so it reflects the final count.
        /// </summary>
        private List<Element> FiltrarPassadaTubo(List<Element> tubos)
        {
            if (tubos == null) return tubos;
            List<Element> ficam = FiltrarQuandoUsarTubo(tubos);
            if (_sessaoTubo != null && _sessaoTubo.SoSeta && ficam != null && ficam.Count > 0)
            {
                ficam = FiltrarSetaDaPrincipalTubo(ficam);
                _sessaoTubo.Elegiveis = ficam.Count;
            }
            return ficam;
        }

        private List<Element> FiltrarQuandoUsarTubo(List<Element> tubos)
        {
            if (tubos == null) return tubos;
            // A session filters unless its usar is "ambos". The main pass filters when either
            // slope subitem is flagged.
            bool filtra = _sessaoTubo != null ? _sessaoTubo.Usar != "ambos" : _filtraComTubo || _filtraSemTubo;
            if (!filtra)
            {
                // `Elegiveis` is recorded even when nothing is filtered, so session stats stay
                // complete.
                if (_sessaoTubo != null)
                    _sessaoTubo.Elegiveis = tubos.Count;
                return tubos;
            }
            var ficam = new List<Element>(tubos.Count);
            int foraCom = 0, foraSem = 0;
            foreach (Element tubo in tubos)
            {
                bool vertical;
                // Classifies the pipe by slope in this view and reports whether it is vertical.
                bool comInc = TuboComInclinacaoNaVista(tubo, out vertical);
                if (FicaNaPassadaTubo(comInc))
                {
                    ficam.Add(tubo);
                }
                else
                {
                    if (comInc) foraCom++; else foraSem++;
                    // Dropped vertical pipes are counted separately, and only while
                    // `TUBO_VERTICAL_FORA_PLANTA` is set.
                    if (vertical && TUBO_VERTICAL_FORA_PLANTA)
                        _d282ForaDaPassada++;
                }
            }
            if (_sessaoTubo != null)
            {
                _sessaoTubo.ForaDoUsar = foraCom + foraSem;
                _sessaoTubo.Elegiveis = ficam.Count;
            }
            else
            {
                // Only the main pass logs here. A session keeps its counts in `_sessaoTubo`
                // instead. The subitem text names both subitems, or the single one with its config
                // key.
                string aba = AbaDaVistaTubo(_view) ?? "?";
                string subitem = _filtraComTubo && _filtraSemTubo
                    ? "s Com e Sem inclinacao"
                    : _filtraComTubo
                        ? " Com inclinacao (" + ArtemisConfig.ChaveDetTuboSubitem(aba, "cominc") + ")"
                        : " Sem inclinacao (" + ArtemisConfig.ChaveDetTuboSubitem(aba, "seminc") + ")";
                LogTubo(string.Format(CultureInfo.InvariantCulture,
                    "  [TUBO-SESSAO] (D-151) principal, aba {0}: subitem{1} DESLIGADO - {2} tubo(s) com inclinacao + {3} sem inclinacao FORA (nao medidos, nao planejados, NAO descem para a flecha) | {4} ficam",
                    aba, subitem, foraCom, foraSem, ficam.Count));
            }
            return ficam;
        }

        /// <summary>
        /// A session always uses its own id as the group. The main pass returns no group unless
        /// `subitemPrincipalGravado0` is true, and then picks the group by slope.
        /// </summary>
        private string GrupoPblDaPassadaTubo(bool comInc, bool subitemPrincipalGravado0)
        {
            if (_sessaoTubo != null) return _sessaoTubo.Id;
            if (!subitemPrincipalGravado0) return null;
            return comInc ? "cominc" : "seminc";
        }

        /// <summary>
        /// Returns null whenever there is no group, so callers get no config key.
        /// </summary>
        private string ChavePblDaPassadaTubo(bool comInc, bool subitemPrincipalGravado0)
        {
            string grupo = GrupoPblDaPassadaTubo(comInc, subitemPrincipalGravado0);
            return grupo != null ? ArtemisConfig.ChaveDetTuboSubitem("pbl", grupo) : null;
        }

        /// <summary>
        /// True when at least one of the pbl with-slope and without-slope subitems is not recorded
        /// in the config. A config error yields false.
        /// </summary>
        private static bool SubitemPrincipalPblGravado0Tubo()
        {
            try
            {
                return !ArtemisConfig.DetTuboSubitemGravado("pbl", "cominc") || !ArtemisConfig.DetTuboSubitemGravado("pbl", "seminc");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Session only. Copies the context's measurements per symbol into `_cacheDimMedido`, using
        /// a fresh inner dictionary so later edits to the cache do not touch the context's
        /// dictionaries. Existing cache entries for those symbols are replaced. The stored total is
        /// the number of symbol x pipe-type entries copied.
        /// </summary>
        private void HerdarMedidasDaVistaTubo()
        {
            if (_sessaoTubo == null || _ctxPassadasTubo == null) return;
            int herdadas = 0;
            foreach (var porSimbolo in _ctxPassadasTubo.Medidas)
            {
                var copia = new Dictionary<long, (double, double, double, double)>();
                foreach (var medida in porSimbolo.Value)
                {
                    copia[medida.Key] = medida.Value;
                    herdadas++;
                }
                _cacheDimMedido[porSimbolo.Key] = copia;
            }
            _sessaoTubo.MedidasHerdadas = herdadas;
        }

        /// <summary>
        /// True only in a session with a context, when the cache holds this symbol and pipe type. A
        /// pair listed in `MedidasDePonto` is evicted from the cache and reported as not measured,
        /// so it gets measured again in this pass.
        /// </summary>
        private bool JaMedidoNaVistaTubo(long symId, long pipeTypeId)
        {
            if (_sessaoTubo == null || _ctxPassadasTubo == null) return false;
            if (!_cacheDimMedido.TryGetValue(symId, out var porTipo) || !porTipo.ContainsKey(pipeTypeId)) return false;
            if (_ctxPassadasTubo.MedidasDePonto != null && _ctxPassadasTubo.MedidasDePonto.Contains(ChaveMedidaTubo(symId, pipeTypeId)))
            {
                porTipo.Remove(pipeTypeId);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Merges the cache back into the context after measuring; this also runs in the main pass
        /// when a context exists. New pairs are added. An existing pair is overwritten only if it
        /// is in `MedidasDePonto` and its recorded mode passes `ModoDaMedidaDoaTubo`. It is then
        /// removed from that set, so later passes reuse it.
        /// </summary>
        private void GuardarMedidasDaVistaTubo()
        {
            ContextoPassadasTubo ctx = _ctxPassadasTubo;
            if (ctx == null) return;
            int novas = 0;
            foreach (var porSimbolo in _cacheDimMedido)
            {
                if (!ctx.Medidas.TryGetValue(porSimbolo.Key, out var guardadas))
                {
                    guardadas = new Dictionary<long, (double, double, double, double)>();
                    ctx.Medidas[porSimbolo.Key] = guardadas;
                }
                foreach (var medida in porSimbolo.Value)
                {
                    if (!guardadas.ContainsKey(medida.Key))
                    {
                        guardadas[medida.Key] = medida.Value;
                        novas++;
                    }
                    else
                    {
                        string chave = ChaveMedidaTubo(porSimbolo.Key, medida.Key);
                        if (ctx.MedidasDePonto != null && ctx.MedidasDePonto.Contains(chave)
                            && _modoMedidaTubo != null && _modoMedidaTubo.TryGetValue(chave, out var modo) && ModoDaMedidaDoaTubo(modo))
                        {
                            guardadas[medida.Key] = medida.Value;
                            ctx.MedidasDePonto.Remove(chave);
                            novas++;
                        }
                    }
                }
            }
            // Only sessions record the count of new measurements.
            if (_sessaoTubo != null)
                _sessaoTubo.MedidasNovas = novas;
        }

        /// <summary>
        /// The main pass has no fixed tags. A session gets the context's own list of tags placed by
        /// earlier passes.
        /// </summary>
        private List<ElementId> TagsFixasDaPassadaTubo()
        {
            if (_sessaoTubo == null || _ctxPassadasTubo == null)
                return new List<ElementId>();
            return _ctxPassadasTubo.TagsAnteriores;
        }

        /// <summary>
        /// Each earlier tag whose rectangle can be resolved becomes a non-movable horizontal
        /// `RetTag`. Its leader, if present, is added as extra non-movable pieces built by
        /// `PedacosDaLinhaTubo`. `Fixas` counts tags, not pieces.
        /// </summary>
        private void AcrescentarTagsFixasTubo(List<RetTag> rets)
        {
            List<ElementId> fixas = TagsFixasDaPassadaTubo();
            if (fixas.Count == 0 || rets == null) return;
            int n = 0;
            foreach (ElementId id in fixas)
            {
                if (!RetanguloDaTagFixaTubo(id, out double u0, out double v0, out double u1, out double v1)) continue;
                rets.Add(new RetTag { UMin = u0, VMin = v0, UMax = u1, VMax = v1, Id = id, DuDir = 1d, DvDir = 0d, Movivel = false });
                if (LinhaFixaDaTagTubo(id, out double lu0, out double lv0, out double lu1, out double lv1))
                {
                    foreach (double[] pedaco in PedacosDaLinhaTubo(lu0, lv0, lu1, lv1, MmP(1d), MmP(0.15)))
                        rets.Add(new RetTag { UMin = pedaco[0], VMin = pedaco[1], UMax = pedaco[2], VMax = pedaco[3], Id = id, DuDir = 1d, DvDir = 0d, Movivel = false });
                }
                n++;
            }
            if (_sessaoTubo != null)
                _sessaoTubo.Fixas = n;
        }

        /// <summary>
        /// Same as the `RetTag` version, but feeds the head-negotiation list. It optionally
        /// collects the ids and returns how many fixed tags were added.
        /// </summary>
        private int AcrescentarFixasCabecaTubo(List<TagCorrNegoTubo> t, List<ElementId> ids)
        {
            List<ElementId> fixas = TagsFixasDaPassadaTubo();
            if (fixas.Count == 0 || t == null) return 0;
            int n = 0;
            foreach (ElementId id in fixas)
            {
                if (!RetanguloDaTagFixaTubo(id, out double u0, out double v0, out double u1, out double v1)) continue;
                if (LinhaFixaDaTagTubo(id, out double lu0, out double lv0, out double lu1, out double lv1))
                    t.Add(NovaTagFixaCabecaTubo(u0, v0, u1, v1, lu0, lv0, lu1, lv1));
                else
                    t.Add(NovaTagFixaCabecaTubo(u0, v0, u1, v1));
                ids?.Add(id);
                n++;
            }
            if (_sessaoTubo != null)
                _sessaoTubo.Fixas = n;
            return n;
        }

        /// <summary>
        /// Passing NaN as the first leader coordinate marks "no leader" for the full overload.
        /// </summary>
        private static TagCorrNegoTubo NovaTagFixaCabecaTubo(double u0, double v0, double u1, double v1)
        {
            return NovaTagFixaCabecaTubo(u0, v0, u1, v1, double.NaN, 0d, 0d, 0d);
        }

        /// <summary>
        /// Builds an unrotated possibility centred on the rectangle. For example, u0=2 and u1=6
        /// give u=4, meiaLen=2 and w=4. Phase 1 without a leader, 2 with one. The result has pipe
        /// id -1, is marked fixed and measured, and shares one possibility object as `Base`, `Des`
        /// and `DesEntrada`.
        /// </summary>
        private static TagCorrNegoTubo NovaTagFixaCabecaTubo(double u0, double v0, double u1, double v1, double lu0, double lv0, double lu1, double lv1)
        {
            var p = new PossibilidadeTagTubo
            {
                u = (u0 + u1) * 0.5,
                v = (v0 + v1) * 0.5,
                cosT = 1d,
                sinT = 0d,
                meiaLen = (u1 - u0) * 0.5,
                meiaAlt = (v1 - v0) * 0.5,
                w = u1 - u0,
                h = v1 - v0,
                aabbHU = (u1 - u0) * 0.5,
                aabbHV = (v1 - v0) * 0.5,
                altura = "?",
                fase = 1
            };
            if (!double.IsNaN(lu0))
            {
                p.comLeader = true;
                p.fase = 2;
                p.ldU0 = lu0;
                p.ldV0 = lv0;
                p.ldU1 = lu1;
                p.ldV1 = lv1;
            }
            // The drawing envelope is computed on the possibility before it is shared by the three
            // fields.
            EnvelopeDoDesenhoTubo(p);
            return new TagCorrNegoTubo
            {
                UMin = u0, VMin = v0, UMax = u1, VMax = v1,
                DuDir = 1d, DvDir = 0d,
                IdTubo = -1L,
                Fixa = true,
                Base = p, Des = p, DesEntrada = p,
                Medida = true
            };
        }

        /// <summary>
        /// Counts clashing pairs in which exactly one tag is fixed, using the head inflation
        /// margin. Fixed-fixed and movable-movable pairs are ignored. Every pair is checked, so the
        /// cost grows with the square of the list size.
        /// </summary>
        private int ParesComFixasCabecaTubo(List<TagCorrNegoTubo> t)
        {
            if (t == null) return 0;
            double infl = InflCabecaTubo();
            int pares = 0;
            for (int i = 0; i < t.Count; i++)
                for (int j = i + 1; j < t.Count; j++)
                    if (t[i].Fixa != t[j].Fixa && ParChoqueDesenhoTubo(t[i].Des, t[j].Des, infl, out bool _, out bool _, out bool _))
                        pares++;
            return pares;
        }

        /// <summary>
        /// Rectangle counterpart: counts crossing pairs with exactly one non-movable member.
        /// </summary>
        private static int ParesComFixasRetTubo(List<RetTag> rets)
        {
            if (rets == null) return 0;
            int pares = 0;
            for (int i = 0; i < rets.Count; i++)
                for (int j = i + 1; j < rets.Count; j++)
                    if (rets[i].Movivel != rets[j].Movivel && SeCruzam(rets[i], rets[j]))
                        pares++;
            return pares;
        }

        /// <summary>
        /// Session-only stats of fixed-tag clashes before and after placement.
        /// </summary>
        private void RegistrarParesComFixasTubo(int antes, int depois)
        {
            if (_sessaoTubo == null) return;
            _sessaoTubo.ParesFixasAntes = antes;
            _sessaoTubo.ParesFixasDepois = depois;
        }

        /// <summary>
        /// Returns one match flag per model for a pipe. With an id, the result is cached and reused
        /// only for the same list instance at the same length. Models without conditions match
        /// without a context. The connection context is built at most once, and only when a model
        /// has conditions. A failed build leaves it null and is counted. Null models stay false.
        /// </summary>
        private bool[] CasamentoDoTuboPorId(long id, bool temId, List<ModeloResolvidoTubo> modelos, Func<ContextoConexao> montar)
        {
            if (_casaModeloPorTubo == null)
                _casaModeloPorTubo = new Dictionary<long, CasamentoTubo>();
            if (modelos == null)
                modelos = new List<ModeloResolvidoTubo>();
            if (temId && _casaModeloPorTubo.TryGetValue(id, out var guardado) && guardado != null
                && ReferenceEquals(guardado.Lista, modelos) && guardado.Casa != null && guardado.Casa.Length == modelos.Count)
                return guardado.Casa;

            var casa = new bool[modelos.Count];
            ContextoConexao ctx = null;
            bool montado = false;
            if (_modTubo == null)
                _modTubo = new EstadoModelosTubo();
            for (int i = 0; i < modelos.Count; i++)
            {
                ModeloResolvidoTubo modelo = modelos[i];
                if (modelo == null) continue;
                if (modelo.SemCondicao)
                {
                    casa[i] = true;
                    continue;
                }
                if (!montado)
                {
                    montado = true;
                    try
                    {
                        ctx = montar != null ? montar() : null;
                    }
                    catch
                    {
                        ctx = null;
                    }
                    _modTubo.Contextos++;
                    if (ctx == null)
                        _modTubo.ContextosFalhos++;
                }
                _modTubo.Avaliacoes++;
                casa[i] = CasaModeloTubo(modelo.Condicoes, ctx);
            }
            if (temId)
                _casaModeloPorTubo[id] = new CasamentoTubo { Lista = modelos, Casa = casa };
            return casa;
        }

        /// <summary>
        /// Skips invalid tag ids. For each tag with a leader, it stores the readable direction and
        /// the head-derived centre relative to the origin. The array layout is: centre u, centre v,
        /// du, dv, half width, half height, pipe id (-1 when unknown). Errors for one tag are
        /// swallowed so the others are still recorded.
        /// </summary>
        private void RegistrarTagsDaPassadaTubo(int planejados, List<(Plano, ElementId)> inseridas)
        {
            if (inseridas != null)
            {
                foreach (var (plano, tagId) in inseridas)
                {
                    if (tagId == null || tagId == ElementId.InvalidElementId) continue;
                    _idsDaPassadaTubo.Add(tagId);
                    try
                    {
                        if (plano != null && TemLeader(plano))
                        {
                            DirLegivelTubo(plano.DuDir, plano.DvDir, out double du, out double dv);
                            CentroRigidoPelaCabecaTubo(0d, 0d, plano.DuDir, plano.DvDir, plano.HeadOffU, plano.HeadOffV, out double cu, out double cv);
                            long tuboId = -1L;
                            try
                            {
                                tuboId = plano.Pipe != null ? ElementIdCompat.ValorId(plano.Pipe.Id) : -1L;
                            }
                            catch { }
                            _retPlanejadosDaPassadaTubo[ElementIdCompat.ValorId(tagId)] = new double[] { cu, cv, du, dv, plano.TagW / 2d, plano.TagH / 2d, tuboId };
                        }
                    }
                    catch { }
                }
            }
            if (_sessaoTubo != null)
                _sessaoTubo.Planejados = planejados;
            // Inserted tags are exported only while global negotiation is on.
            if (NegociacaoGlobal.Ligada)
                ExportarParaNegGlobalTubo(inseridas);
        }

        /// <summary>
        /// A session with no configured model in the document records why and returns `Cancelled`.
        /// The main pass logs and returns `Succeeded`, so the sessions still run after it.
        /// </summary>
        private Result PassadaSemTagConfiguradaTubo()
        {
            if (_sessaoTubo != null)
            {
                _sessaoTubo.Fim = "nenhum modelo da sessao com familia/tipo no documento ([TUBO-MODELOS] acima) - passada pulada, sem caixa";
                return Result.Cancelled;
            }
            LogTubo("  [TUBO-SESSAO] principal: nenhuma tag de Com/Sem inclinacao configurada no documento - SEM o aviso (as sessoes rodam a seguir)");
            return Result.Succeeded;
        }

        /// <summary>
        /// Main-pass start log line. The state text checks the main pass being off first, then the
        /// with-slope flag, then the without-slope flag. With both flags set while the main pass is
        /// on, only the with-slope text shows.
        /// </summary>
        private static string LinhaInicioDaPrincipalTubo(ContextoPassadasTubo c)
        {
            IEnumerable<string> sessoes = c.Sessoes.Select(s => s.Id + " '" + s.Nome + "' (usar " + s.Usar + ", " + s.Ativos + " modelo(s) ativo(s))");
            string estado = !c.PrincipalLigada
                ? ": DESLIGADA, os 2 subitens"
                : c.FiltraCom
                    ? ": subitem Com inclinacao desligado"
                    : c.FiltraSem ? ": subitem Sem inclinacao desligado" : "";
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-SESSAO] (D-140/D-151) aba {0}: 1o a PRINCIPAL (Com/Sem inclinacao{1}), depois {2} sessao(oes): {3} | no cfg {4} sessao(oes): {5} desligada(s) nesta aba, {6} sem modelo ativo | a principal NAO conta como ja tagueado {7} par(es) familia+tipo de sessao ({8} par(es) tambem de Com/Sem continuam protegendo o tubo; {9} par(es) de tipo IRMAO do documento incluido(s))",
                c.Aba, estado, c.Sessoes.Count, string.Join(", ", sessoes), c.SessoesNoCfg, c.Desligadas, c.SemModeloAtivo,
                c.ParesIsentosDaPrincipal.Count, c.ParesRepetidosComPrincipal, c.ParesIrmaos);
        }

        /// <summary>
        /// Main-pass end log line with launched tags, exempt pipes and elapsed ms from the context.
        /// </summary>
        private static string LinhaFimDaPrincipalTubo(ContextoPassadasTubo c)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-SESSAO] principal FIM: {0} tag(s) lancada(s) (texto + flecha; viram obstaculo FIXO das sessoes) | {1} tubo(s) que so tinham tag de sessao NAO foram pulados | {2} ms",
                c.LancadasPrincipal, c.IsentosPrincipal, c.MsPrincipal);
        }

        /// <summary>
        /// Session start log line. The measured-pair count sums the inner dictionary sizes; for
        /// example, two symbols with 3 and 4 pipe types give 7.
        /// </summary>
        private static string LinhaInicioDaSessaoTubo(SessaoDaPassadaTubo s, ContextoPassadasTubo c)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-SESSAO] {0} '{1}' INICIO (instancia nova do motor; subitem {2} ligado; usar {3}; {4} modelo(s) ativo(s); {5} tag(s) de passadas anteriores = obstaculo FIXO; {6} par(es) simbolo x tipo de tubo ja medidos) - as linhas abaixo ate o FIM sao desta sessao",
                s.Id, s.Nome, s.Chave, s.Usar, s.Ativos, c.TagsAnteriores.Count, c.Medidas.Values.Sum(d => d.Count));
        }
    }
}
