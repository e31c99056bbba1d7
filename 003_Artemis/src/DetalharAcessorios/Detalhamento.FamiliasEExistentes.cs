/*
 * Supports the pipe-accessory tagging run: it reads configuration flags, decides which tag
 * families exist and which should receive written values, writes diameter/height values, re-places
 * tags whose leaders are long, and turns annotations already in the view into obstacles. The class
 * fields carry state between methods. `GravarSiglaDiametroAltura` sets `_gravacaoTag`, which
 * `GarantirPontaDeSetaDaTagAcessorio` reads. `ResolverTagsPorRegraAcessorio` fills
 * `_tagsPorRegraAcc`, which `SymPorRegraAcessorio` reads. `MapearAnotacoesExistentesAcessorio`
 * appends to `_obstAnnot` before `RetratarAnotacoesExistentesAcessorio` classifies it. That
 * snapshot must exist before `ReguaConflitoExistenteAcessorio` measures against it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Artemis.Shared;
using Artemis.BackEnd.Detalhamento;

namespace DetalharAcessorios {

    public partial class Detalhamento : IExternalCommand {
        // resumo do [SILH-ACESSORIO] em 1 linha
        private string ResumoSilhuetaAcessorio() {
            // Adds the four fallback reasons into the single total printed as placeholder {2};
            // each reason is also printed separately as {3} to {6}.
            int fallbacks = _silhFbSemGeomAcessorio + _silhFbPoucosPontosAcessorio + _silhFbErroAcessorio + _silhFbSemInversaAcessorio;
            // Converts accumulated Stopwatch ticks to milliseconds; with a frequency of 10,000,000
            // ticks per second, 25,000,000 ticks give 2500 ms.
            double tessMs = _silhTessTicksAcessorio * 1000.0 / Stopwatch.Frequency;
            // Applied plus rejected straight runs form the denominator of the usage percentage,
            // which is forced to 0 when both counts are zero.
            long totalRetas = _silhRetaAplicadaAcessorio + _silhRetaRejeitadaTolAcessorio;
            // Placeholder {21} sits out of order in the text but maps to the last counter argument
            // (`_silhMedidasPobresAcessorio`). Both averages fall back to 0 when their denominator
            // is zero, so no division by zero occurs. The per-edge ceiling is concatenated into
            // the format text rather than passed as an argument.
            return string.Format(
                "  [SILH-ACESSORIO] silhueta real ({0}): {1} acessorio(s) MEDIDA(s) ({21} com POUCOS pontos) x {2} FALLBACK-BB (sem-geometria {3}, poucos-pontos {4}, erro {5}, caixa-sem-inversa {6}) | media {7:F0} ponto(s)/acessorio retidos (teto {8}) | cortados: {9} pela section box + {10} pelo crop da vista | tesselagem total (inclui get_Geometry) {11:F0} ms | FAIXA RETA: {12} aplicada(s) x {13} rejeitada(s) pela tolerancia ({14:F0}% aproveitada), {15} ponta(s) levada(s) a ponto REAL, {16} sem ponto real na banda | banda: {17} consulta(s), media {18:F2} passo(s) (1,00 = bin cheio, O(1)) | {19} slot(s) de cobertura vazios | {20} reta(s) sem corpo para entrar | DENSIFICACAO {22}: {23} aresta(s) subdividida(s), {24} ponto(s) novo(s) SOBREVIVERAM as peneiras, {25} aresta(s) batendo no teto de " + SILH_DENS_MAX_POR_ARESTA_ACESSORIO + " — cfg acessorio_toque_geometria_real, acessorio_silhueta_densificar_mm",
                TOQUE_GEOM_REAL_ACESSORIO ? "LIGADA" : "DESLIGADA",
                _silhMedidasAcessorio, fallbacks, _silhFbSemGeomAcessorio, _silhFbPoucosPontosAcessorio, _silhFbErroAcessorio, _silhFbSemInversaAcessorio,
                _silhMedidasAcessorio > 0 ? (double)_silhPontosRetidosAcessorio / _silhMedidasAcessorio : 0,
                TOQUE_MAX_PONTOS_ACESSORIO,
                _silhPontosCortadosAcessorio, _silhPontosForaCropAcessorio,
                tessMs,
                _silhRetaAplicadaAcessorio, _silhRetaRejeitadaTolAcessorio,
                totalRetas > 0 ? 100.0 * _silhRetaAplicadaAcessorio / totalRetas : 0,
                _silhRetaSnapAcessorio, _silhRetaSemPontoRealAcessorio,
                _silhBandaConsultasAcessorio, _silhBandaConsultasAcessorio > 0 ? (double)_silhBandaPassosAcessorio / _silhBandaConsultasAcessorio : 0,
                _silhCoberturaDescartadosAcessorio, _silhMeioSemCorpoAcessorio, _silhMedidasPobresAcessorio,
                SILHUETA_DENSIFICAR_MM_ACESSORIO > 0 ? string.Format("a {0:F2}mm de folha", SILHUETA_DENSIFICAR_MM_ACESSORIO) : "DESLIGADA",
                _silhDensArestasAcessorio, _silhDensPontosAcessorio, _silhDensTetoAcessorio);
        }

        // Reaproximacao dos acessorios com LEADER longo: para cada escolha alem do limiar, troca pela
        // candidata de leader mais curto (nota igual ou melhor) que nao choca com as escolhas dos outros
        private void CarregarFlagsDaReaproxAcessorio() {
            // Each value keeps its current field value as the default when the key is absent.
            REAPROX_ALEM_MM_ACESSORIO = LerDoubleCfg("acessorio_reaproximar_alem_mm", REAPROX_ALEM_MM_ACESSORIO);
            // The integer settings are read as doubles and truncated by the cast, so 12.9 becomes
            // 12.
            REAPROX_JANELA_ACESSORIO = (int)LerDoubleCfg("acessorio_reaproximar_janela", REAPROX_JANELA_ACESSORIO);
            REAPROX_PASSADAS_ACESSORIO = (int)LerDoubleCfg("acessorio_reaproximar_passadas", REAPROX_PASSADAS_ACESSORIO);
            // Clamps the window to at least 10 fan entries and the passes to 1..5; a configured 0
            // passes becomes 1, and 8 becomes 5.
            if (REAPROX_JANELA_ACESSORIO < 10) REAPROX_JANELA_ACESSORIO = 10;
            if (REAPROX_PASSADAS_ACESSORIO < 1) REAPROX_PASSADAS_ACESSORIO = 1;
            if (REAPROX_PASSADAS_ACESSORIO > 5) REAPROX_PASSADAS_ACESSORIO = 5;
        }
        /// <summary>
        /// `cols` and `idx` are parallel: `idx[c]` is the position of the current choice inside
        /// `cols[c].leque`, and it is rewritten in place. The method returns how many times a
        /// choice was swapped, counting repeats on the same accessory across passes.
        /// </summary>
        private int ReaproximarLongesAcessorio(
            List<EscolhaAcessorioNego> cols,
            int[] idx) {
            // A threshold of 0 or less disables the whole search, as does having a single
            // accessory, since nothing would be long relative to anything.
            bool temLimiar = REAPROX_ALEM_MM_ACESSORIO > 0;
            int n = cols.Count;
            int mudances = 0, disparos = 0;
            long testes = 0L;

            var cronReap = RelogioMotor.StartNew();
            // Snapshots the shared clash and negotiation counters so the finally block can put
            // them back, undoing whatever the clash checks made here added, even when an exception
            // escapes.
            long chqTestesReap0 = _chqTestesAcessorio, chqConflitosReap0 = _chqConflitosAcessorio;
            long chqSoCabecaReap0 = _chqSoCabecaAcessorio, chqComLeaderReap0 = _chqComLeaderAcessorio;
            long anuladasCruzReap0 = _negoAnuladasCruzAcessorio;
            try {
                if (temLimiar && n > 1) {
                    for (int passada = 0; passada < REAPROX_PASSADAS_ACESSORIO; passada++) {
                        var candidatos = new List<int>();
                        // Each pass rebuilds the candidate list from the current choices, so an
                        // accessory already moved but still beyond the threshold can be tried
                        // again.
                        for (int c = 0; c < n; c++)
                            if (cols[c].leque[idx[c]].leaderMm > REAPROX_ALEM_MM_ACESSORIO) candidatos.Add(c);
                        // Orders candidates by longest leader first, ties broken by ascending
                        // index, so the worst leaders get first pick and the order is
                        // deterministic.
                        candidatos.Sort((a, b) => {
                            int comp = cols[b].leque[idx[b]].leaderMm.CompareTo(cols[a].leque[idx[a]].leaderMm);
                            if (comp != 0) return comp;
                            return a.CompareTo(b);
                        });
                        // Only the first pass sets the count used in the summary, before any
                        // choice has changed.
                        if (passada == 0) disparos = candidatos.Count; // quantos estavam alem do limiar antes de mexer em nada

                        bool houveMudanca = false;
                        foreach (int c in candidatos) {
                            var leque = cols[c].leque;
                            var atual = leque[idx[c]];
                            // Only the first `REAPROX_JANELA_ACESSORIO` fan entries are tried;
                            // with 30 entries and a window of 10, `d` runs from 0 to 9.
                            int limite = Math.Min(leque.Count, REAPROX_JANELA_ACESSORIO);
                            for (int d = 0; d < limite; d++) {
                                if (d == idx[c]) continue;
                                var cand = leque[d];
                                // so continua se a candidata tem leader mais curto e nota igual ou melhor
                                if (cand.leaderMm >= atual.leaderMm - LEADER_SEG_MIN_FT) continue;
                                // A higher score is rejected, so lower score counts as better
                                // here.
                                if (cand.nota > atual.nota) continue;
                                bool compativel = true;
                                // Checks the candidate against every other accessory's current
                                // choice and stops at the first clash; `testes` counts each pair
                                // tested.
                                for (int o = 0; o < n && compativel; o++) {
                                    if (o == c) continue;
                                    testes++;
                                    if (NegoChoqueAcessorio(cand, cols[c].entry, cols[o].leque[idx[o]], cols[o].entry)) compativel = false;
                                }
                                if (compativel) {
                                    NegLogAcessorio(string.Format(
                                        "  [REAPROX-ACESSORIO] acessorio {0}: idx {1}->{2}  leader {3:F1}->{4:F1}mm  nota {5}->{6}  dist {7:F1}->{8:F1}mm",
                                        cols[c].id, idx[c], d, atual.leaderMm, cand.leaderMm, atual.nota, cand.nota, atual.distMm, cand.distMm));
                                    // The new index takes effect at once, so later candidates in
                                    // the same pass are tested against this updated position.
                                    idx[c] = d;
                                    mudances++;
                                    houveMudanca = true;
                                    // Takes the first compatible entry in fan order, not
                                    // necessarily the one with the shortest leader.
                                    break;
                                }
                            }
                        }
                        // Ends early when a full pass changed nothing; otherwise up to
                        // `REAPROX_PASSADAS_ACESSORIO` passes run.
                        if (!houveMudanca) break; // nada mudou nessa passada (convergiu)
                    }
                }
            } finally {
                _chqTestesAcessorio = chqTestesReap0;
                _chqConflitosAcessorio = chqConflitosReap0;
                _chqSoCabecaAcessorio = chqSoCabecaReap0;
                _chqComLeaderAcessorio = chqComLeaderReap0;
                _negoAnuladasCruzAcessorio = anuladasCruzReap0;
            }
            // When the threshold is off, the method still logs a single line saying the step is
            // disabled.
            cronReap.Stop();
            NegLogAcessorio(temLimiar ? string.Format(
                "  [REAPROX-ACESSORIO] limiar {0:F0}mm: {1} acessorio(s) alem dele, {2} reaproximado(s), {3:N0} teste(s) de choque, {4}ms — cfg acessorio_reaproximar_alem_mm / _janela / _passadas",
                REAPROX_ALEM_MM_ACESSORIO, disparos, mudances, testes, cronReap.ElapsedMilliseconds)
                : "  [REAPROX-ACESSORIO] DESLIGADO (cfg acessorio_reaproximar_alem_mm<=0) — acessorios ficam onde a negociacao deixou");
            return mudances;
        }

        // Categoria das familias de tag de acessorio de tubulacao
        private static List<long> CategoriasTagAcessorio() => new List<long> { (long)BuiltInCategory.OST_PipeAccessoryTags };
        // Preferencia do usuario vem primeiro; o nome antigo fica como fallback de versoes ainda no disco.
        private IList<string> TiposPreferidosAcessorio() {
            // The configured type is listed only when non-empty, and `TIPO_TAG_PREFERIDO` is
            // always appended after it; if both are equal, the name appears twice.
            var lista = new List<string>();
            if (!string.IsNullOrEmpty(_cfgTipoTagAcc)) lista.Add(_cfgTipoTagAcc);
            lista.Add(TIPO_TAG_PREFERIDO);
            return lista;
        }
        /// <summary>
        /// Returns a fresh copy on each call, so callers may change it freely.
        /// </summary>
        private IList<string> FallbackLegadoAcessorio() => new List<string>(FAMILIAS_TAG_FALLBACK);

        /// <summary>
        /// Keeps the families of the pipe-accessory tag category whose names were requested: the
        /// configured family plus any family named by a rule condition.
        /// </summary>
        private Dictionary<string, Family> ColetarFamiliasTagAcessorio(IEnumerable<Family> todasFamilias) {
            // as familias de tag pedidas pelas condicoes das regras tambem entram na coleta
            var pedidosExtras = new List<string>();
            // Null conditions are skipped, but a null family name on a non-null condition is still
            // passed along.
            if (_condicoes != null)
                foreach (var c in _condicoes)
                    if (c != null) pedidosExtras.Add(c.TagFamiliaNome);
            return FamiliaTagPecaAcessorio.FamiliasDeTag(todasFamilias,
                CategoriasTagAcessorio(), FamiliaTagPecaAcessorio.NomesPedidos(CategoriaTagRaltaTix.AcessorioTubulacao, _cfgFamiliaAcc, pedidosExtras));
        }

        // Checa se as familias de tag de acessorio estao no modelo: sem familia (ou a pedida sumiu) carrega
        // as familias de tag; se falta a familia de alguma regra, resolve as tags por regra
        private bool FamiliaDaTagAntesDeGravar() {
            // Returns whatever loading or per-rule resolution returns, or true when neither is
            // needed. Any exception during the check returns true, so the detailing still runs.
            Dictionary<string, Family> famsAccTag;
            bool carregarFamilias = false;
            bool resolverPorRegra = false;
            try {
                List<Family> fams = new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>().ToList();
                famsAccTag = ColetarFamiliasTagAcessorio(fams);
                // An empty map means no accessory tag family is in the model, so the families must
                // be loaded.
                if (famsAccTag.Count == 0) carregarFamilias = true;   // nenhuma familia de tag de acessorio no modelo
                else {
                    EscolhaFamiliaTagConexao modo;
                    FamilySymbol resolvida = ResolverTagPrincipalAcessorio(famsAccTag, out modo);
                    // Loading is also triggered when the requested family disappeared or when no
                    // main symbol resolves; only otherwise are the per-rule families examined.
                    if (modo == EscolhaFamiliaTagConexao.PedidaSumiu || resolvida == null)
                        carregarFamilias = true;
                    else
                        resolverPorRegra = FamiliaTagPecaAcessorio.ResolverPorRegra(_doc, CategoriaTagRaltaTix.AcessorioTubulacao, famsAccTag, TiposPreferidosAcessorio()).FamiliaAusente != null;
                }
            } catch { return true; }                              // falha numa checagem nao deve impedir o detalhamento de rodar mesmo assim
            // Loading takes precedence; per-rule resolution runs only when the main family is fine
            // but a rule's family is absent.
            if (carregarFamilias) return CarregarFamiliasTag();
            if (resolverPorRegra) return ResolverTagsPorRegraAcessorio(famsAccTag);
            return true;
        }
        private FamilySymbol ResolverTagPrincipalAcessorio(Dictionary<string, Family> famsAccTag, out EscolhaFamiliaTagConexao modo)
            => FamiliaTagPecaAcessorio.ResolverPrincipal(_doc, CategoriaTagRaltaTix.AcessorioTubulacao,
                famsAccTag, _cfgFamiliaAcc, TiposPreferidosAcessorio(), FallbackLegadoAcessorio(), out modo);

        // Resolucao por REGRA das tags: se a regra pede uma familia que NAO existe no modelo, loga o ERRO e
        // devolve false; senao ativa as tags das regras
        private bool ResolverTagsPorRegraAcessorio(Dictionary<string, Family> famsAccTag) {
            // Clears the per-element symbol cache because the rule resolution is about to be
            // replaced, and cached symbols could come from the previous one.
            _symPorRegraCache.Clear();
            _tagsPorRegraAcc = FamiliaTagPecaAcessorio.ResolverPorRegra(_doc, CategoriaTagRaltaTix.AcessorioTubulacao, famsAccTag, TiposPreferidosAcessorio());
            foreach (var aviso in _tagsPorRegraAcc.Avisos) LogarSaidaSilenciosa("[regra-tag] " + aviso);
            // A rule naming a family absent from the project stops here with false, before any tag
            // is activated.
            if (_tagsPorRegraAcc.FamiliaAusente != null) {
                LogarSaidaSilenciosa("ERRO: família de tag de acessório \"" + _tagsPorRegraAcc.FamiliaAusente + "\" da " + _tagsPorRegraAcc.RotuloAusente
                    + " (Preferências) não existe neste projeto - o detalhamento não troca de tag sozinho.");
                return false;
            }
            if (_tagsPorRegraAcc.Tem) {
                // `Ativar` returns how many rule symbols it activated; the log line reports this
                // next to the number of rule keys.
                int ativouRegra = FamiliaTagPecaAcessorio.Ativar(_doc, _tagsPorRegraAcc.AAtivar, "Ativar tags das regras de sigla");
                LogarSaidaSilenciosa("[regra-tag] " + _tagsPorRegraAcc.PorChave.Count + " tag(s) por regra (D-020), "
                    + ativouRegra + " ativada(s) agora");
            }
            return true;
        }
        // Tag a colocar para o elemento conforme as regras resolvidas
        private FamilySymbol SymPorRegraAcessorio(Element el) => FamiliaTagPecaAcessorio.SimboloPorRegra(_doc, _tagsPorRegraAcc, el, _symPorRegraCache);

        // Familias de tag que devem receber os valores gravados: a principal, as das regras e as pedidas
        // pelas condicoes
        private List<Family> FamiliasDeTagQueLancamAcessorio() {
            // Every step below swallows its own exception. A collector failure leaves an empty
            // list, which ends in an empty result. Failed resolutions leave null for
            // `FamiliasQueLancam`.
            List<Family> todasFamilias = new List<Family>();
            try {
                foreach (var elTagFam in new FilteredElementCollector(_doc).OfClass(typeof(Family))) {
                    var famTag = elTagFam as Family;
                    if (famTag != null) todasFamilias.Add(famTag);
                }
            } catch { }
            var famsAccTag = ColetarFamiliasTagAcessorio(todasFamilias);
            // Without any accessory tag family there is nothing to write into, so an empty list is
            // returned before any resolution.
            if (famsAccTag.Count == 0) return new List<Family>();
            FamilySymbol symTagPadrao = null;
            try {
                EscolhaFamiliaTagConexao modo;
                symTagPadrao = ResolverTagPrincipalAcessorio(famsAccTag, out modo);
            } catch { }
            TagsPorRegra tagsPorRegraLocal = null;
            try {
                tagsPorRegraLocal = FamiliaTagPecaAcessorio.ResolverPorRegra(_doc, CategoriaTagRaltaTix.AcessorioTubulacao, famsAccTag, TiposPreferidosAcessorio());
            } catch { }
            var condicoesSemCachear = new List<Family>();
            if (_condicoes != null)
                foreach (var c in _condicoes) {
                    Family fam;
                    // Only condition families actually present among the collected tag families
                    // are added.
                    if (c != null && c.TagFamiliaNome != null && famsAccTag.TryGetValue(c.TagFamiliaNome, out fam))
                        condicoesSemCachear.Add(fam);
                }
            return FamiliaTagPecaAcessorio.FamiliasQueLancam(symTagPadrao, tagsPorRegraLocal, condicoesSemCachear);
        }

        // Grava agora os alvos da vista que ficaram fora do conjunto do lote
        private void GravarAlvosForaDoConjuntoDoLote(List<Element> alvos) {
            try {
                // `FaltamNoConjunto` returns the view targets absent from the batch set; when none
                // are missing, nothing is written or logged.
                List<Element> foraDoConjunto = LoteDoModelo.FaltamNoConjunto(BuiltInCategory.OST_PipeAccessory, alvos);
                if (foraDoConjunto.Count == 0) return;
                BatchLog.Log("  [ET04B-VISTA] 05.5: " + foraDoConjunto.Count + " alvo(s) da vista fora do conjunto do lote: gravados agora");
                // Recomputes the receiving families at call time rather than reusing an earlier
                // list.
                GravacaoTagPecaAcessorio.Executar(_doc, CategoriaTagRaltaTix.AcessorioTubulacao, foraDoConjunto, FamiliasDeTagQueLancamAcessorio(), "05.5",
                    s => BatchLog.Log("  " + s));
            } catch (Exception exForaConjunto) {
                LogarSaidaSilenciosa("[ET04B-VISTA] 05.5 falhou gravando os alvos fora do conjunto: " + exForaConjunto.GetType().Name + ": " + exForaConjunto.Message);
            }
        }

        /// <summary>
        /// The outer try turns any failure into a logged line, so a write error never aborts the
        /// command. The inner try lets the boundary flags fail without stopping the write.
        /// </summary>
        private void GravarSiglaDiametroAltura() {
            try {
            try { CarregarFlagsDaFronteiraAcessorio(); } catch { }
            // modo continuo: se o mesmo arquivo ja foi gravado nesta rodada, reaproveita o resultado guardado
            object cacheDaAnterior;
            // In continuous mode, the key combines step and document path, so a second call for
            // the same file in this run reuses the stored result.
            if (Artemis.BackEnd.Detalhamento.MedidasDoLote.TentarObj("et04b|05.5|" + _doc.PathName, out cacheDaAnterior)) {
                var gravAnt = cacheDaAnterior as Artemis.BackEnd.Detalhamento.ResultadoGravacaoTag;
                // A cached object of another type is ignored, and the write runs again.
                if (gravAnt != null) {
                    _gravacaoTag = gravAnt;
                    BatchLog.Log("  [DIAM-ALT] ET.04b (05.5) ja gravado nesta rodada (modo continuo, D-449): reaproveitado, nada regravado");
                    return;
                }
            }
            var elementosParaTag = new List<Element>();
            var elsPlContadores = LoteDoModelo.ElementosDoLote(_doc, BuiltInCategory.OST_PipeAccessory, "05.5");
            // When the batch returns null, every pipe-accessory instance in the document is used
            // instead, with element types excluded.
            foreach (var el in (IEnumerable<Element>)elsPlContadores ?? new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType()) {
                // Skips anything that is not a family instance or that `AlvoDeveSkip` rejects. It
                // also skips accessories that `AcessorioEhDominioDoConexoes` assigns to the
                // fittings detailing. A failure in that check counts as not belonging to fittings.
                if (!(el is FamilyInstance)) continue;
                if (AlvoDeveSkip(el)) continue;
                bool dominioDoConexoes = false;
                try { dominioDoConexoes = AcessorioEhDominioDoConexoes(el); } catch { }
                if (dominioDoConexoes) continue;
                elementosParaTag.Add(el);
            }
            var famsTagGrav = FamiliasDeTagQueLancamAcessorio();
            _gravacaoTag = GravacaoTagPecaAcessorio.Executar(_doc, CategoriaTagRaltaTix.AcessorioTubulacao, elementosParaTag, famsTagGrav, "05.5",
                s => BatchLog.Log("  " + s));
            // Stores the result under the same key that the check above reads, so the next call
            // for this path returns early.
            Artemis.BackEnd.Detalhamento.MedidasDoLote.GuardarObj("et04b|05.5|" + _doc.PathName, _gravacaoTag);
            } catch (Exception exTagDiamMain) {
                LogarSaidaSilenciosa("[DIAM-ALT] ET.04b nao rodou: " + exTagDiamMain.GetType().Name + ": " + exTagDiamMain.Message);
            }
        }

        // Garante a ponta de seta das tags de acessorio (so por instancia, sem abrir o .rfa)
        private void GarantirPontaDeSetaDaTagAcessorio(List<AlvoEntry> entries) {
            // Collects the tag symbol of each entry. Null entries and per-entry failures are
            // skipped, and a null list gives an empty symbol list.
            try {
                var symsTags = new List<FamilySymbol>();
                if (entries != null)
                    foreach (var ent in entries) { try { var symT = ent != null ? GetSymForEl(ent.el) : null; if (symT != null) symsTags.Add(symT); } catch { } }
                // Passes `_gravacaoTag.Garantir` only when the value write has already produced a
                // result; otherwise null is passed.
                PontaDeSetaTagPecaAcessorio.Garantir(_doc, CategoriaTagRaltaTix.AcessorioTubulacao, symsTags,
                    _gravacaoTag != null ? _gravacaoTag.Garantir : null, s => BatchLog.Log("  [SETA] [05.5] " + s));
            } catch (Exception exSeta) {
                LogarSaidaSilenciosa("[SETA] ET.08c nao rodou: " + exSeta.GetType().Name + ": " + exSeta.Message);
            }
        }

        // Leader de saida real das tags de acessorio (sempre no modo cabeca)
        private void CarregarFlagsDaSaidaRealT07Acessorio() {
            LEADER_SAIDA_REAL_ACESSORIO = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("acessorio_leader_saida_real", true);
            // Accessories always use head mode, whatever the configuration says; only the
            // real-exit switch and the orthogonal correction are configurable.
            _telSaidaAcessorio.ModoCabeca = true;          // acessorio sempre: cabeca down+right fora da peca
            _telSaidaAcessorio.SaidaRealLigada = LEADER_SAIDA_REAL_ACESSORIO;
            _telSaidaAcessorio.RedeCorrige = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("acessorio_leader_rede_ortogonal", false);
            double limiarTag = Artemis.BackEnd.Detalhamento.CfgLeitura.LerDoubleCfg("acessorio_leader_rede_limiar_graus", 0.5);
            // The negated comparison also catches NaN, clamping the threshold to 0.05..10 degrees;
            // 0 becomes 0.05 and 30 becomes 10.
            if (!(limiarTag >= 0.05)) limiarTag = 0.05;    // mesmo clamp do tubo (<=0 desligaria a correcao sem querer)
            if (limiarTag > 10)       limiarTag = 10;
            _telSaidaAcessorio.LimiarGraus = limiarTag;
            _telSaidaAcessorio.Escala = _escala;
        }

        // Mapa das anotacoes ja existentes na vista
        private void CarregarFlagsDoMapaExistenteAcessorio() {
            OBST_CABECA_REAL_ACESSORIO = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("acessorio_obst_cabeca_real", true);
            OBST_LEADER_ALHEIO_ACESSORIO = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("acessorio_obst_leader_alheio", true);
            OBST_COTAS_ACESSORIO = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("acessorio_obst_cotas", true);
        }
        /// <summary>
        /// The existing-annotation map counts as on when any of the three obstacle kinds is
        /// enabled.
        /// </summary>
        private bool MapaExistenteT06LigadoAcessorio => OBST_CABECA_REAL_ACESSORIO || OBST_LEADER_ALHEIO_ACESSORIO || OBST_COTAS_ACESSORIO;

        // Mapa das anotacoes existentes -> true se o coletor rodou; falso mantem o ramo que o
        // detalhamento tinha antes
        private bool MapearAnotacoesExistentesAcessorio(List<IndependentTag> tagsExistentes) {
            ResultadoMapaExistente mapaEx;
            try {
                // When `dv_acessorio_primeiro` is true, the collector receives null instead of the
                // "acessorio" label.
                bool naoMapearEsta = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg("dv_acessorio_primeiro", false);
                mapaEx = ColetorMapaExistente.Coletar(_doc, _view, tagsExistentes, _right, _up, _escala,
                    OBST_CABECA_REAL_ACESSORIO, OBST_LEADER_ALHEIO_ACESSORIO, OBST_COTAS_ACESSORIO, naoMapearEsta ? null : "acessorio");
            } catch (Exception exMapaExist) {
                // On collector failure, the map is nulled and false is returned;
                // `RetratarAnotacoesExistentesAcessorio` then gives class 0 to the tag range.
                _mapaExistAcessorio = null;
                try { BatchLog.Log("  [MAPA-EXIST] 05.5 acessorios | ERRO no coletor (" + exMapaExist.GetType().Name
                    + ": " + exMapaExist.Message + ") - caiu no laco antigo (so a cabeca pela heuristica)"); } catch { }
                return false;
            }
            _mapaExistAcessorio = mapaEx;
            // Collected shapes are appended to the end of `_obstAnnot` in collector order.
            // `RetratarAnotacoesExistentesAcessorio` relies on this order to map indices back to
            // `Formas`.
            foreach (var fx in mapaEx.Formas) _obstAnnot.Add(ParaObstaculoAcessorio(fx)); // as caixas existentes viram obstaculo
            try { BatchLog.Log(mapaEx.Resumo("05.5 acessorios")); } catch { }
            return true;
        }

        // FormaExistente -> ObstaculoRect (AABB ou OBB)
        private static ObstaculoRect ParaObstaculoAcessorio(FormaExistente f) {
            // Axis-aligned shapes keep their min/max corners; oriented ones keep center, half
            // length, half width and angle.
            if (!f.Obb) return ObstaculoRect.FromAABB(f.UMin, f.VMin, f.UMax, f.VMax, f.Id);
            return ObstaculoRect.FromOBB(f.CU, f.CV, f.HLen, f.HWid, f.Ang, f.Id);
        }

        // ObstaculoRect -> FormaExistente, com a classe informada
        private static FormaExistente DeObstaculoAcessorio(ObstaculoRect ob, int classe) {
            // A zero sine is treated as axis-aligned, with corners at center plus or minus the
            // half extents. Otherwise the angle is rebuilt with Atan2; for example, sinA 1 and
            // cosA 0 give pi/2.
            if (ob.sinA == 0) return MapaExistenteComum.Aabb(ob.cU - ob.hU, ob.cV - ob.hV, ob.cU + ob.hU, ob.cV + ob.hV, ob.id, classe);
            return MapaExistenteComum.Obb(ob.cU, ob.cV, ob.hU, ob.hV, Math.Atan2(ob.sinA, ob.cosA), ob.id, classe);
        }

        // Retrato das anotacoes por faixa (geracao 6 / nivel 7 / tags com a classe do coletor / resto 5)
        private void RetratarAnotacoesExistentesAcessorio(int nGen, int nNivel, int nTags, bool usouColetor) {
            // Both lists are rebuilt from scratch and filled in step, one class and one shape per
            // obstacle in `_obstAnnot`.
            _retratoAnnotAcessorio.Clear();
            _classeAnnotAcessorio.Clear();
            try {
                for (int ix = 0; ix < _obstAnnot.Count; ix++) {
                    int classeIx;
                    // `nGen`, `nNivel` and `nTags` are cumulative end indices. With 3, 5, 9 and 12
                    // obstacles, indices 0-2 get class 6, 3-4 class 7, 5-8 the collector class of
                    // `Formas[ix-5]`, and 9-11 class 5.
                    if (ix < nGen) classeIx = 6;
                    else if (ix < nNivel) classeIx = 7;
                    else if (ix < nTags) classeIx = usouColetor && _mapaExistAcessorio != null
                        && (ix - nNivel) < _mapaExistAcessorio.Formas.Count ? _mapaExistAcessorio.Formas[ix - nNivel].Classe : 0;
                    else classeIx = 5;
                    _classeAnnotAcessorio.Add(classeIx);
                    _retratoAnnotAcessorio.Add(DeObstaculoAcessorio(_obstAnnot[ix], classeIx));
                }
            } catch { }
        }

        // Regua de conflito das tags inseridas contra o retrato das anotacoes existentes
        private string ReguaConflitoExistenteAcessorio(List<TagInseridaT07> inseridas) {
            // Measures the inserted tags against the snapshot built by
            // `RetratarAnotacoesExistentesAcessorio`, in view right/up coordinates. The snapshot
            // count is passed into the summary.
            var regua = new ReguaConflitoExistente();
            regua.MedirDoDocumento(inseridas, _retratoAnnotAcessorio, _right, _up);
            return regua.Resumo("05.5 acessorios", _retratoAnnotAcessorio.Count);
        }
    }
}
