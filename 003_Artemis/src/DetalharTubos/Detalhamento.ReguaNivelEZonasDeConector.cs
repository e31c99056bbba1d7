using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Reaproximacao dos longes: depois de todos escolhidos, quem passou do limiar tenta, na janela do
        /// seu leque, posicao que encurte o leader SEM piorar nenhuma regra e SEM criar choque com quem ja
        /// tinha escolhido. Os contadores de choque sao restaurados ao fim.
        /// </summary>
        private int ReaproximarLongesTubo(List<EscolhaTuboNego> cols, int[] idx)
        {
            // A threshold of zero or less turns the feature off entirely. The summary line is
            // still logged.
            bool ativo = REAPROX_ALEM_MM_TUBO > 0;
            int n = cols.Count;
            int aproximados = 0;
            int candidatos = 0;
            long testesChoque = 0;
            var sw = RelogioMotor.StartNew();
            // These five counters are snapshotted here because every NegoChoqueTubo call below
            // adds to them. The finally block puts them back, so the shock statistics reflect only
            // the negotiation and not these extra tests.
            long chqT0 = _chqTestesTubo, chqC0 = _chqConflitosTubo;
            long chqS0 = _chqSoCabecaTubo, chqL0 = _chqComLeaderTubo;
            long cruz0 = _negoAnuladasCruzTubo;
            try
            {
            // With a single tube there is nothing to collide with and nothing to reorder, so the
            // loop is skipped.
            if (ativo && n > 1)
            {
                for (int passada = 0; passada < REAPROX_PASSADAS_TUBO; passada++)
                {
                    // mais longos primeiro
                    var ordem = new List<int>();
                    // The list is rebuilt each pass, because a tube shortened below the threshold
                    // must drop out.
                    for (int i = 0; i < n; i++)
                        if (cols[i].leque[idx[i]].leaderMm > REAPROX_ALEM_MM_TUBO) ordem.Add(i);
                    // Sorted by leader length, longest first. Ties go by tube index, so the order
                    // and the result are deterministic.
                    ordem.Sort((a, b) =>
                    {
                        int c = cols[b].leque[idx[b]].leaderMm.CompareTo(cols[a].leque[idx[a]].leaderMm);
                        return c != 0 ? c : a.CompareTo(b);
                    });
                    // Only the first pass reports how many tubes started above the threshold.
                    // Later passes see fewer.
                    if (passada == 0) candidatos = ordem.Count;
                    bool trocou = false;
                    foreach (int i in ordem)
                    {
                        var cols_i = cols[i];
                        var leque = cols_i.leque;
                        var meu = leque[idx[i]];
                        // Only the first jan positions of the leque are searched. The current
                        // position may lie outside this window; it is still compared but never
                        // revisited.
                        int jan = Math.Min(leque.Count, REAPROX_JANELA_TUBO);
                        for (int g = 0; g < jan; g++)
                        {
                            // The current position is skipped, since it cannot shorten itself.
                            if (g == idx[i]) continue;
                            var cand = leque[g];
                            // so candidato que ENCURTA o leader, sem piorar nenhuma regra
                            if (cand.leaderMm >= meu.leaderMm - 1e-9) continue;
                            // Each score is compared on its own: base nota, preference penalty,
                            // leader nota and nota plus ruler. A gain in one never pays for a loss
                            // in another.
                            if (cand.nota > meu.nota || cand.penalPref > meu.penalPref
                                || cand.notaLeader > meu.notaLeader
                                || NotaComReguaTubo(cand) > NotaComReguaTubo(meu)) continue;
                            bool ok = true;
                            // Each tube is checked against the position every other tube holds
                            // right now. Tubes already moved earlier in this pass are checked at
                            // their new index, because idx is updated in place.
                            for (int j = 0; j < n && ok; j++)
                            {
                                if (j == i) continue;
                                testesChoque++;
                                if (NegoChoqueTubo(cand, cols[j].leque[idx[j]])) ok = false;
                            }
                            if (!ok) continue;
                            LogTubo(string.Format(CultureInfo.InvariantCulture,
                                "  [REAPROX-TUBO] tubo {0}: idx {1}->{2}  {3} -> {4}  leader {5:F1}->{6:F1}mm  nota {7}->{8}  penalPref {9}->{10}  dist {11:F1}->{12:F1}mm  nota+leader+regua {13}->{14}",
                                cols[i].id, idx[i], g, meu.Rotulo, cand.Rotulo,
                                meu.leaderMm, cand.leaderMm, meu.nota, cand.nota,
                                meu.penalPref, cand.penalPref, meu.distMm, cand.distMm,
                                NotaComReguaTubo(meu), NotaComReguaTubo(cand)));
                            idx[i] = g;
                            aproximados++;
                            trocou = true;
                            // The first acceptable position in leque order is taken, not the
                            // shortest one. Later passes can shorten the leader again.
                            break;
                        }
                    }
                    // Passes stop early once a whole pass moves nothing. REAPROX_PASSADAS_TUBO is
                    // only the upper bound.
                    if (!trocou) break;
                }
            }
            } finally
            {
                // teste de choque da reaproximacao nao conta nos contadores do choque
                _chqTestesTubo = chqT0; _chqConflitosTubo = chqC0;
                _chqSoCabecaTubo = chqS0; _chqComLeaderTubo = chqL0;
                _negoAnuladasCruzTubo = cruz0;
            }
            // The timer covers the restore in the finally block as well. When the feature is off,
            // the time spent is near zero.
            sw.Stop();
            LogTubo(!ativo
                ? "  [REAPROX-TUBO] DESLIGADO (cfg tubo_reaproximar_alem_mm<=0) - os tubos ficam onde a negociacao deixou"
                : string.Format(CultureInfo.InvariantCulture,
                    "  [REAPROX-TUBO] limiar {0:F0}mm: {1} tubo(s) alem dele, {2} reaproximado(s), {3:N0} teste(s) de choque, {4}ms - cfg tubo_reaproximar_alem_mm / _janela / _passadas",
                    REAPROX_ALEM_MM_TUBO, candidatos, aproximados, testesChoque, sw.ElapsedMilliseconds));
            return aproximados;
        }
        #region Regua de distancia do tubo (CERCA DIRIGIDA)
        /// <summary>
        /// Le as flags da regua de distancia e do nivel do tubo, prepara a telemetria da regua e zera os
        /// contadores do teto de nota.
        /// </summary>
        private void CarregarFlagsDaReguaENivelTubo()
        {
            REGUA_DIST_TUBO = LerBoolCfgTubo("tubo_regua_distancia", true);
            // At least 2 tags are required before the ruler treats a group statistically. The
            // upper bound stops a config typo from disabling it silently.
            REGUA_MIN_TAGS_TUBO = ClampITubo(CfgLeitura.LerIntCfg("tubo_regua_min_tags", 5), 2, 1000);
            REGUA_PASSO_TUBO = ClampITubo(CfgLeitura.LerIntCfg("tubo_regua_passo_nota", 1), 0, 1000);
            // The absolute distance limit is expressed in multiples of the tag size and is clamped
            // between 0.5 and PRIORIDADE_ESCOLHA_PONTO_TUBO.
            REGUA_X_LIM_ABS_TUBO = ClampD(LerDoubleCfgTubo("tubo_dist_limite_abs_x_tag", 4.0), 0.5, PRIORIDADE_ESCOLHA_PONTO_TUBO);
            REGUA_X_DEGRAU_ABS_TUBO = ClampD(LerDoubleCfgTubo("tubo_dist_degrau_abs_x_tag", 1.0), 0.05, PRIORIDADE_ESCOLHA_PONTO_TUBO);
            REGUA_PISO_CERCA_TUBO = LerBoolCfgTubo("tubo_regua_cerca_piso", true);
            _reguaCercaPisoTubo = 0;
            _telReguaTubo.Zerar();
            _telReguaTubo.Ligado = REGUA_DIST_TUBO;
            _telReguaTubo.MinTags = REGUA_MIN_TAGS_TUBO;
            _telReguaTubo.Passo = REGUA_PASSO_TUBO;
            _telReguaTubo.XLimite = REGUA_X_LIM_ABS_TUBO;
            _telReguaTubo.XDegrau = REGUA_X_DEGRAU_ABS_TUBO;
            NIVEL_NO_MOTOR_TUBO = LerBoolCfgTubo("tubo_nivel_no_motor", true);
            TUBO_LEQUE_MAX = ClampITubo(CfgLeitura.LerIntCfg("tubo_leque_max", 20000), 10, PESO_LEX_CABECA_ANOTACAO_TUBO);
            TETO_NOTA_DURO_TUBO = ClampITubo(CfgLeitura.LerIntCfg("tubo_teto_nota_duro", 1000), 1, PESO_LEX_CABECA_ANOTACAO_TUBO);
            TETO_NOTA_RESGATE_MAX_TUBO = ClampITubo(CfgLeitura.LerIntCfg("tubo_teto_nota_resgate_max", 24), 1, PESO_ANEL_D388);
            _nivelAplicadoTubo = Artemis.BackEnd.Detalhamento.NivelProcessamento.Atual;
            _nivelTetoLequeTubo = TUBO_LEQUE_MAX;
            if (NIVEL_NO_MOTOR_TUBO)
            {
                // o nivel de processamento limita o teto do leque
                int tetoNivel = Artemis.BackEnd.Detalhamento.NivelProcessamento.PosRamificamMax(_nivelAplicadoTubo);
                // The processing level can only lower the leque ceiling set by tubo_leque_max,
                // never raise it.
                if (tetoNivel < _nivelTetoLequeTubo) _nivelTetoLequeTubo = tetoNivel;
            }
            // The hard-cap counters are reset here, so ResumoNivelTubo reports this view only.
            _tetoNotaBarradasTubo = 0;
            _tetoNotaAlarmesTubo = _tetoNotaElementosTubo = 0;
            // Alarm ids from the previous view are cleared here.
            _idsAlarmeNotaTubo.Clear();
        }
        /// <summary>
        /// O teto do leque que vale AGORA (o nivel de hoje manda no leque).
        /// </summary>
        private int TetoDoLequeTubo() { return _nivelTetoLequeTubo; }
        /// <summary>
        /// Recalcula notaRegua de cada uma das posicoes do leque, tratando o leque como um grupo de uma tag.
        /// </summary>
        private void AplicarReguaNoLequeTubo(List<PossibilidadeTagTubo> leque, double dimMm)
        {
            if (leque == null || leque.Count == 0) return;
            // With the ruler off, every notaRegua is forced to 0. Ruler-inclusive scores then
            // equal the other scores, and no stale value survives.
            if (!REGUA_DIST_TUBO)
            {
                for (int i = 0; i < leque.Count; i++)
                    leque[i].notaRegua = 0;
                return;
            }
            double minD = double.MaxValue;
            for (int i = 0; i < leque.Count; i++)
                if (leque[i].distMm < minD) minD = leque[i].distMm;
            // This guards the case where no distance is below MaxValue, for example when all are
            // NaN. The floor then falls back to 0.
            if (minD == double.MaxValue) minD = 0;
            // A zero, negative or NaN dimension is replaced by the largest variant of this leque.
            if (!(dimMm > 0)) dimMm = DimReguaDoLequeTuboMm(leque);
            // Passing a null list means the leque is treated as a one-tag group. The limit and
            // step then rest on minD and the dimension, not on a Tukey fence.
            ReguaDistancia.LimiteEDegrau(null, REGUA_MIN_TAGS_TUBO, dimMm, minD, out double limite, out double degrau, out _);
            int pagaram = 0, maiorItem = 0;
            for (int i = 0; i < leque.Count; i++)
            {
                var o = leque[i];
                int nota = ReguaDistancia.Nota(o.distMm, limite, degrau, dimMm, REGUA_X_LIM_ABS_TUBO, REGUA_X_DEGRAU_ABS_TUBO, REGUA_PASSO_TUBO);
                o.notaRegua = nota;
                if (nota > 0) pagaram++;
                if (nota > maiorItem) maiorItem = nota;
            }
            // This is reported as a group of size 1 that either paid (1) or did not (0), so it
            // counts the same way as cluster groups.
            _telReguaTubo.Grupo(1, limite, degrau, false, pagaram > 0 ? 1 : 0, maiorItem, dimMm);
            _telReguaTubo.Tag(maiorItem);
        }
        /// <summary>Dimensao do leque do tubo em mm (a maior variante × fator de folha).</summary>
        private double DimReguaDoLequeTuboMm(List<PossibilidadeTagTubo> leque)
        {
            if (leque == null) return 0;
            double maxW = 0, maxH = 0;
            for (int i = 0; i < leque.Count; i++)
            {
                if (leque[i].w > maxW) maxW = leque[i].w;
                if (leque[i].h > maxH) maxH = leque[i].h;
            }
            // Example: the largest variant is w 12, h 8 and the sheet factor is 100, so max(12, 8)
            // × 100 = 1200 mm. The larger side is used, regardless of orientation.
            return Math.Max(maxW, maxH) * FatorMmDeFolhaTubo();
        }
        /// <summary>
        /// Dimensao do tubo em mm, para a regua: a ja guardada; senao a maior do seu leque (e guarda).
        /// </summary>
        private double DimReguaTuboMm(EscolhaTuboNego c)
        {
            if (c == null) return 0;
            // The value is cached on the choice the first time it is computed. Zero, negative and
            // NaN count as not yet computed.
            if (!(c.dimReguaMm > 0)) c.dimReguaMm = DimReguaDoLequeTuboMm(c.leque);
            return c.dimReguaMm;
        }
        /// <summary>Resumo dos testes da regua do tubo.</summary>
        private string ResumoReguaTubo()
        {
            return _telReguaTubo.Resumo()
                + string.Format(" | tubo: dimensao UMA por tubo (a maior variante); piso da cerca de Tukey {0} ({1} vez(es) nesta vista)",
                    REGUA_PISO_CERCA_TUBO ? "LIGADO (cfg tubo_regua_cerca_piso)" : "DESLIGADO (cfg tubo_regua_cerca_piso=false)",
                    _reguaCercaPisoTubo);
        }
        /// <summary>Como <see cref="AplicarReguaNoCluster"/>, na dimensao DO TUBO em mm.</summary>
        private void AplicarReguaNoClusterTubo(List<EscolhaTuboNego> cols, List<int> comp, int[] idx)
        {
            AplicarReguaNoClusterTuboNucleo(cols, comp, idx, null);
        }
        /// <summary>
        /// A cerca DIRIGIDA da regua para um grupo de tubos: monta a lista das menores distancias de cada
        /// tubo, calcula limite e degrau, coloca a nota da regua em cada posicao, reordena cada leque e
        /// reancora as posicoes (idx vivo, escolhido e partida). Com <paramref name="guardar"/> o resultado
        /// fica guardado; senao vai para a telemetria.
        /// </summary>
        private void AplicarReguaNoClusterTuboNucleo(List<EscolhaTuboNego> cols, List<int> comp, int[] idx, ReguaGuardadaTubo guardar)
        {
            if (!REGUA_DIST_TUBO || cols == null || comp == null || comp.Count == 0) return;
            var allMin = new List<double>(comp.Count);
            double dimMm = 0;
            for (int k = 0; k < comp.Count; k++)
            {
                var c = cols[comp[k]];
                if (c == null || c.leque == null || c.leque.Count == 0) continue;
                double minD = double.MaxValue;
                for (int j = 0; j < c.leque.Count; j++)
                    if (c.leque[j].distMm < minD) minD = c.leque[j].distMm;
                // A tube whose distances are all MaxValue adds no minimum, so it does not shift
                // the fence.
                if (minD != double.MaxValue) allMin.Add(minD);
                // The group dimension is the widest tube in the group. Each tube is still scored
                // with its own dimension below.
                double di = DimReguaTuboMm(c);
                if (di > dimMm) dimMm = di;
            }
            if (allMin.Count == 0) return;
            // The fence floor is the smallest per-tube minimum distance in the group.
            double pisoCerca = allMin[0];
            for (int k = 1; k < allMin.Count; k++) if (allMin[k] < pisoCerca) pisoCerca = allMin[k];
            ReguaDistancia.LimiteEDegrau(allMin, REGUA_MIN_TAGS_TUBO, dimMm, pisoCerca, out double limite, out double degrau, out bool porTukey);
            if (porTukey && REGUA_PISO_CERCA_TUBO)
            {
                // o limite e pelo menos o piso mais a dimensao da tag mais larga do grupo
                double piso = pisoCerca + (dimMm > 0 ? dimMm : 1.0);
                if (limite < piso) { limite = piso; _reguaCercaPisoTubo++; }
            }
            int pagaram = 0, maiorItem = 0;
            for (int k = 0; k < comp.Count; k++)
            {
                int i = comp[k];
                var c = cols[i];
                if (c == null || c.leque == null || c.leque.Count == 0) continue;
                double dimT = DimReguaTuboMm(c);
                bool algumPagou = false;
                for (int j = 0; j < c.leque.Count; j++)
                {
                    var o = c.leque[j];
                    int nota = ReguaDistancia.Nota(o.distMm, limite, degrau, dimT, REGUA_X_LIM_ABS_TUBO, REGUA_X_DEGRAU_ABS_TUBO, REGUA_PASSO_TUBO);
                    o.notaRegua = nota;
                    if (nota > 0) algumPagou = true;
                    if (nota > maiorItem) maiorItem = nota;
                }
                if (algumPagou) pagaram++;
                // The live idx array is used when it covers this tube. Otherwise the chosen c.idx
                // stands in as the position to re-anchor.
                int atual = idx != null && i < idx.Length ? idx[i] : c.idx;
                // The position objects are captured before sorting, because sorting invalidates
                // every index.
                var amarrado = atual >= 0 && atual < c.leque.Count ? c.leque[atual] : null;
                var escolhido = c.idx >= 0 && c.idx < c.leque.Count ? c.leque[c.idx] : null;
                var partida = c.idxPartida >= 0 && c.idxPartida < c.leque.Count ? c.leque[c.idxPartida] : null;
                // The order is snapshotted before sorting, so MarcarOrdemMudouSeMudouTubo can tell
                // whether it actually changed.
                var antes = OrdemDeIdsNegoTubo(c.leque);
                OrdenarLequeTubo(c.leque);
                // reancora as posicoes pelo OBJETO: (a) o idx vivo; (b) o ESCOLHIDO; (c) a PARTIDA da negociacao
                if (amarrado != null && idx != null && i < idx.Length)
                {
                    int nova = c.leque.IndexOf(amarrado);
                    // The object should still be in the leque. If it is not, index 0 keeps the
                    // index in range.
                    idx[i] = nova < 0 ? 0 : nova;
                }
                if (escolhido != null)
                {
                    int novo = c.leque.IndexOf(escolhido);
                    c.idx = novo < 0 ? 0 : novo;
                }
                if (partida != null)
                {
                    int novo = c.leque.IndexOf(partida);
                    c.idxPartida = novo < 0 ? 0 : novo;
                }
                MarcarOrdemMudouSeMudouTubo(i, antes, c.leque);
            }
            // A result is either stored for reuse or sent to telemetry, never both, so reused
            // groups are not counted twice.
            if (guardar != null)
            {
                guardar.Valida = true;
                guardar.K = comp.Count;
                guardar.Limite = limite;
                guardar.Degrau = degrau;
                guardar.PorTukey = porTukey;
                guardar.Pagaram = pagaram;
                guardar.NotaMax = maiorItem;
                guardar.Dim = dimMm;
            }
            else _telReguaTubo.Grupo(comp.Count, limite, degrau, porTukey, pagaram, maiorItem, dimMm);
        }
        #endregion
        #region Nivel do painel de colorir como politica do motor (D-087)
        /// <summary>
        /// O CORTE DURO de nota do leque do TUBO (D-087): as posicoes com nota >= TETO_NOTA_DURO_TUBO
        /// SAEM do leque. Quando o corte deixaria o leque VAZIO, ficam as <see cref="TETO_NOTA_RESGATE_MAX_TUBO"/>
        /// de MENOR nota e dispara o <b>alarme</b>. Devolve o leque filtrado; o objeto de entrada e devolvido
        /// como esta quando nada sai.
        /// </summary>
        private List<PossibilidadeTagTubo> CorteDuroDeNotaTubo(List<PossibilidadeTagTubo> leque, long idTubo)
        {
            // A null or empty leque is returned unchanged and is not counted as an element.
            if (leque == null || leque.Count == 0) return leque;
            _tetoNotaElementosTubo++;
            int barradas = 0;
            for (int i = 0; i < leque.Count; i++)
                if (leque[i].nota >= TETO_NOTA_DURO_TUBO) barradas++;
            // Nothing was cut, so the same list object comes back and the caller can detect that
            // by reference.
            if (barradas == 0) return leque;
            _tetoNotaBarradasTubo += barradas;
            var menores = new List<PossibilidadeTagTubo>(leque.Count - barradas);
            var barradasLista = new List<PossibilidadeTagTubo>(barradas);
            for (int i = 0; i < leque.Count; i++)
            {
                if (leque[i].nota >= TETO_NOTA_DURO_TUBO) barradasLista.Add(leque[i]);
                else menores.Add(leque[i]);
            }
            // At least one position survives the cap, so a new list holding only those positions
            // is returned.
            if (menores.Count > 0) return menores;
            // so sobraram posicoes barradas: as de menor nota ficam e levantam o ALARME
            barradasLista.Sort((a, b) =>
            {
                int c = a.nota.CompareTo(b.nota);
                // Ties in nota are broken by geracao, so the rescued set is deterministic.
                return c != 0 ? c : a.geracao.CompareTo(b.geracao);
            });
            // At most TETO_NOTA_RESGATE_MAX_TUBO positions are kept. Fewer are kept when fewer
            // exist.
            int resgate = Math.Min(TETO_NOTA_RESGATE_MAX_TUBO, barradasLista.Count);
            var resg = barradasLista.GetRange(0, resgate);
            _tetoNotaAlarmesTubo++;
            // At most 32 ids are kept, and the summary prints only the first 12.
            if (_idsAlarmeNotaTubo.Count < 32) _idsAlarmeNotaTubo.Add(idTubo);
            LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  ⚠️ [ALARME-NOTA-TUBO] tubo {0}: TODAS as {1} posicao(oes) tinham nota >= {2} (o teto duro D-076) - a menor era {3}. Resgatadas as {4} melhores para o leque NAO ficar vazio (o START exige nota 0: o tubo fica sem tag, como hoje). No tubo a nota e so obstaculo estatico (maximo 12 por obstaculo): isto e um amontoado de >= 84 obstaculos sobre a tag - confira o mapa ([GEOM-TUBO]).",
                idTubo, barradasLista.Count, TETO_NOTA_DURO_TUBO, resg.Count > 0 ? resg[0].nota : -1, resg.Count));
            return resg;
        }
        /// <summary>Resumo da politica do nivel do painel de colorir (D-087) para a nota do tubo.</summary>
        private string ResumoNivelTubo()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _idsAlarmeNotaTubo.Count && i < 12; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(_idsAlarmeNotaTubo[i]);
            }
            // The ellipsis shows that more alarmed ids exist than are printed.
            if (_idsAlarmeNotaTubo.Count > 12) sb.Append(",...");
            string ids = _idsAlarmeNotaTubo.Count == 0 ? "nenhum" : sb.ToString();
            return string.Format(CultureInfo.InvariantCulture,
                "  [NIVEL-TUBO] nivel {0} % ({1}) | teto do leque {2} posicao(oes) por tubo (cfg tubo_leque_max {3}) | grade NAO segue o nivel (a do guloso, para o START ser comparavel) | corte DURO de nota (>= {4}) barrou {5} posicao(oes) em {6} tubo(s) | ALARME de nota: {7} tubo(s) (ids {8})",
                _nivelAplicadoTubo,
                NIVEL_NO_MOTOR_TUBO ? "o nivel manda no leque" : "cfg tubo_nivel_no_motor=false",
                _nivelTetoLequeTubo, TUBO_LEQUE_MAX, TETO_NOTA_DURO_TUBO,
                _tetoNotaBarradasTubo, _tetoNotaElementosTubo, _tetoNotaAlarmesTubo, ids);
        }
        #endregion
        #region Painel de progresso
        /// <summary>Painel de progresso compartilhado, criado na primeira vez que e pedido.</summary>
        private Artemis.BackEnd.Detalhamento.ProgressoMotorTags _prog => _progCampo ?? (_progCampo = new Artemis.BackEnd.Detalhamento.ProgressoMotorTags("tubos"));
        #endregion
        #region Zona de conector do HIDRO e do ACESSORIO (D-115)
        /// <summary>
        /// LE as flags e zera os contadores do conector, e prepara a memoria dos corpos (D-112b).
        /// </summary>
        private void PrepararZonasConectorTubo()
        {
            TUBO_OBST_SO_CONECTOR = LerBoolCfgTubo("tubo_obst_so_conector", true);
            TUBO_CONECTOR_ZONA_MM = ClampD(LerDoubleCfgTubo("tubo_conector_peca_zona_mm", 3.0), 0.1, 50);
            _conTuboZonas = _conTuboPecaComZona = _conTuboAcessComZona = 0;
            _conTuboPecaSemZona = _conTuboAcessSemZona = _conTuboFalhas = 0;
            PrepararCorposD372();
        }
        /// <summary>
        /// Diz se o corpo da PECA HIDRO ou do ACESSORIO sai do mapa de obstaculos, trocado pelas zonas de
        /// conector das pontas. Devolve true so quando as zonas foram adicionadas.
        /// </summary>
        private bool CorpoTrocadoPelasZonasTubo(Element el, BuiltInCategory cat)
        {
            if (!TUBO_OBST_SO_CONECTOR || el == null) return false;
            // Categories are compared as long values.
            long vCatPeca = (long)BuiltInCategory.OST_PlumbingFixtures;
            long vCatAcess = (long)BuiltInCategory.OST_PipeAccessory;
            if ((long)cat != vCatPeca && (long)cat != vCatAcess) return false;
            string rotulo = RotuloDaCategoriaFisica(cat);
            // When no zone was added, the body stays in the obstacle map and nothing is stored.
            if (!AdicionarZonasConectorTubo(ElementIdCompat.ValorId(el.Id), rotulo, ConectoresUvDaPecaTubo(el))) return false;
            // o acessorio sempre guarda o corpo; a peca hidro so quando o corpo fica no meio
            if ((long)cat == vCatAcess || CorpoDaPecaNoMeioD372()) GuardarCorpoD372(el);
            else if ((long)cat == vCatPeca) _corposD372PecasFora++;
            return true;
        }
        /// <summary>
        /// Empurra uma zona quadrada por conector no mapa de obstaculos. Sem conector: conta 'sem zona' e
        /// devolve false (o corpo segue no mapa).
        /// </summary>
        private bool AdicionarZonasConectorTubo(long idEl, string rotulo, double[] conUv)
        {
            bool ePeca = rotulo == "PECA HIDRO", eAcess = rotulo == "acessorio";
            if (!TUBO_OBST_SO_CONECTOR || (!ePeca && !eAcess)) return false;
            // The array holds u,v pairs. An odd trailing value is ignored.
            int nCon = conUv == null ? 0 : conUv.Length / 2;
            if (nCon == 0)
            {
                if (ePeca) _conTuboPecaSemZona++; else _conTuboAcessSemZona++;
                return false;
            }
            // The configured size is the side of the square, so half of it goes on each side.
            // Example: 3 mm gives ±1.5 mm around the connector, converted by MmP.
            double halfMm = MmP(Math.Max(0.1, TUBO_CONECTOR_ZONA_MM) * 0.5);
            for (int k = 0; k < nCon; k++)
            {
                double u = conUv[2 * k], v = conUv[2 * k + 1];
                long zid = IdDaZonaConectorTubo(idEl, k);
                _obstaculos.Add(ObstaculoRect.FromAABB(u - halfMm, v - halfMm, u + halfMm, v + halfMm, zid));
                _rotuloObst[zid] = "CONECTOR PECA";
                _conTuboZonas++;
            }
            if (ePeca) _conTuboPecaComZona++; else _conTuboAcessComZona++;
            return true;
        }
        /// <summary id="IdDaZonaConectorTubo">
        /// Id NEGATIVO estavel da zona de conector k do elemento. Id do elemento positivo => a zona
        /// nunca colide com o id de um elemento real.
        /// </summary>
        private static long IdDaZonaConectorTubo(long idEl, int k)
        {
            // Example: element 1000, connector k 0 gives -(64000 + 1) = -64001. Ids stay distinct
            // between elements while k is below 64.
            return -(idEl * 64 + (k + 1));
        }
        /// <summary id="ConectoresUvDaPecaTubo">
        /// Pontos UV de cada conector (Origin) da peca, lidos do <c>MEPModel.ConnectorManager</c> do
        /// <see cref="FamilyInstance"/>. Conector de referencia e pulado. Falhas de leitura sao contadas
        /// no resumo.
        /// </summary>
        private double[] ConectoresUvDaPecaTubo(Element el)
        {
            ConnectorManager cm = null;
            try
            {
                var fi = el as FamilyInstance;
                cm = (fi != null && fi.MEPModel != null) ? fi.MEPModel.ConnectorManager : null;
            }
            catch
            {
                // A failure while reading the MEP model is counted, and the element is treated as
                // having no connectors.
                cm = null;
                _conTuboFalhas++;
            }
            if (cm == null) return null;
            var uvs = new List<double>(4);
            try
            {
                foreach (Connector cn in cm.Connectors)
                {
                    try
                    {
                        // Reference connectors are skipped, so only physical ends get a zone.
                        if (cn.ConnectorType == ConnectorType.Reference) continue;
                        XYZ orig = cn.Origin;
                        if (orig == null) continue;
                        UvDePt(orig, out double u, out double v);
                        uvs.Add(u); uvs.Add(v);
                    }
                    catch { _conTuboFalhas++; }
                }
            }
            catch { _conTuboFalhas++; }  // Connectors pode estourar no getter com MEP model ruim
            // An empty array, like a null one, makes the caller count the element as having no
            // zone.
            return uvs.ToArray();
        }
        /// <summary>
        /// Linha de resumo da zona de conector de hidro e acessorio (1 linha curta).
        /// </summary>
        private string ResumoZonaConectorTubo()
        {
            // A failure in the body summary must not stop the connector summary line.
            try { LogTubo(ResumoCorposD372()); } catch { }
            if (!TUBO_OBST_SO_CONECTOR)
                return "  [CONECTOR-TUBO] (D-115) DESLIGADO (cfg tubo_obst_so_conector=false) - peca hidrossanitaria e acessorio entram pelo CORPO (o de antes de 26/09)";
            return string.Format(CultureInfo.InvariantCulture,
                "  [CONECTOR-TUBO] (D-115) {0} zona(s) de conector ({1:0.0} mm de folha, peso cabeca {2} / leader {3}) em {4} peca(s) hidrossanitaria(s) + {5} acessorio(s) - o CORPO delas NAO entra no mapa (peso 0 no guloso e no leque) | pelo CORPO (sem conector fisico, D-102b): {6} peca(s), {7} acessorio(s) | falha lendo conector: {8} - cfg tubo_obst_so_conector / tubo_conector_peca_zona_mm / tubo_peso_obst_conector_peca",
                _conTuboZonas, TUBO_CONECTOR_ZONA_MM,
                PesoObstaculoTubo(TipoObstaculoTubo.ConectorPecaHidro),
                PesoLeaderObstaculoTubo(TipoObstaculoTubo.ConectorPecaHidro),
                _conTuboPecaComZona, _conTuboAcessComZona, _conTuboPecaSemZona, _conTuboAcessSemZona, _conTuboFalhas);
        }
        #endregion
    }
}
