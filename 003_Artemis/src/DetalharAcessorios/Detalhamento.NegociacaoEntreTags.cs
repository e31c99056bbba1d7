/*
 * Resolves clashes between the chosen placements of accessory tags, each a head box plus a
 * two-segment leader, by pair-testing every tag, merging clashing tags into clusters with a
 * union-find, and handing each cluster to a resolver that picks other indices in each tag's leque.
 * The clash test first rejects pairs whose envelopes are apart, then checks head-box overlap,
 * leader crossings and leaders passing through the other head, and counts the outcomes.
 * NegociarEntreTagsAcessorio is the entry point: it prepares the inheritance state and clears it
 * and the fixed-obstacle list afterwards, even on exceptions. Indices are negotiated in a working
 * array and written back into the AlvoEntry objects and tagsPos only at the end, after an optional
 * reapproximation pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using WinForms = System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
namespace DetalharAcessorios
{
    public partial class Detalhamento : IExternalCommand
    {
        // ================================================================
        //  NEGOCIACAO ENTRE AS TAGS DE ACESSORIO (cliques de acessorio)
        // ================================================================

        private static void CalcularEnvolventeAcessorio(PossibilidadeTagAcessorio p, AlvoEntry e)
        {
            // Starts from the head box centred on (u, v) with half sizes meiaU and meiaV, then
            // widens it so the elbow point and the leader tip also fall inside;
            // NegoChoqueAcessorio reads these env fields for its quick rejection, so they must be
            // filled before negotiation.
            double uMin = p.u - e.meiaU, uMax = p.u + e.meiaU, vMin = p.v - e.meiaV, vMax = p.v + e.meiaV;
            // Ponta da cotovelo + toque do leader como caixa (limitante conservador; infla o cinto um pouco).
            if (p.rot.cotU < uMin) uMin = p.rot.cotU;
            if (p.rot.cotU > uMax) uMax = p.rot.cotU;
            if (p.rot.uFim < uMin) uMin = p.rot.uFim;
            if (p.rot.uFim > uMax) uMax = p.rot.uFim;
            if (p.rot.cotV < vMin) vMin = p.rot.cotV;
            if (p.rot.cotV > vMax) vMax = p.rot.cotV;
            if (p.rot.vFim < vMin) vMin = p.rot.vFim;
            if (p.rot.vFim > vMax) vMax = p.rot.vFim;
            // Example: head at u = 10 with meiaU = 2 gives 8..12; an elbow at u = 15 widens it to
            // 8..15.
            p.envUMin = uMin; p.envUMax = uMax; p.envVMin = vMin; p.envVMax = vMax;
        }

        /// <summary>
        /// The leader is two segments: head centre to elbow (cot), then elbow to tip (uFim, vFim).
        /// </summary>
        private static void SegmentosDaPossibilidadeAcessorio(PossibilidadeTagAcessorio p,
            out double s1aU, out double s1aV, out double s1bU, out double s1bV,
            out double s2aU, out double s2aV, out double s2bU, out double s2bV)
        {
            s1aU = p.u; s1aV = p.v; s1bU = p.rot.cotU; s1bV = p.rot.cotV;
            s2aU = p.rot.cotU; s2aV = p.rot.cotV; s2bU = p.rot.uFim; s2bV = p.rot.vFim;
        }

        /// <summary>
        /// Returns true when any of three tests hits and reports which ones: cc for head overlap,
        /// ll for leader against leader, lc for a leader through the other head; lc is only
        /// evaluated when ll is false, so both are never true together.
        /// </summary>
        private bool TestarParChoqueAcessorio(PossibilidadeTagAcessorio a, AlvoEntry ea,
            PossibilidadeTagAcessorio b, AlvoEntry eb, out bool cc, out bool ll, out bool lc)
        {
            // Only b's box is grown by _margem on each side; a's box is used as is, so the margin
            // is applied once per pair.
            cc = (b.u - eb.meiaU - _margem) < (a.u + ea.meiaU) && (b.u + eb.meiaU + _margem) > (a.u - ea.meiaU)
              && (b.v - eb.meiaV - _margem) < (a.v + ea.meiaV) && (b.v + eb.meiaV + _margem) > (a.v - ea.meiaV);
            double s1aU, s1aV, s1bU, s1bV, s2aU, s2aV, s2bU, s2bV;
            SegmentosDaPossibilidadeAcessorio(a, out s1aU, out s1aV, out s1bU, out s1bV, out s2aU, out s2aV, out s2bU, out s2bV);
            double t1aU, t1aV, t1bU, t1bV, t2aU, t2aV, t2bU, t2bV;
            SegmentosDaPossibilidadeAcessorio(b, out t1aU, out t1aV, out t1bU, out t1bV, out t2aU, out t2aV, out t2bU, out t2bV);
            // All four pairings of a's two segments with b's two segments are checked, both for
            // strict crossing and for overlapping parallel runs.
            ll = SegmentosSeCruzamUv(s1aU, s1aV, s1bU, s1bV, t1aU, t1aV, t1bU, t1bV) || SegmentosSeCruzamUv(s1aU, s1aV, s1bU, s1bV, t2aU, t2aV, t2bU, t2bV)
              || SegmentosSeCruzamUv(s2aU, s2aV, s2bU, s2bV, t1aU, t1aV, t1bU, t1bV) || SegmentosSeCruzamUv(s2aU, s2aV, s2bU, s2bV, t2aU, t2aV, t2bU, t2bV)
              // Leaders PARALELOS COLADOS nao passam na cruzada estrita do produto vetorial.
              || SegmentosParalelosColados(s1aU, s1aV, s1bU, s1bV, t1aU, t1aV, t1bU, t1bV) || SegmentosParalelosColados(s1aU, s1aV, s1bU, s1bV, t2aU, t2aV, t2bU, t2bV)
              || SegmentosParalelosColados(s2aU, s2aV, s2bU, s2bV, t1aU, t1aV, t1bU, t1bV) || SegmentosParalelosColados(s2aU, s2aV, s2bU, s2bV, t2aU, t2aV, t2bU, t2bV);
            lc = false;
            if (!ll)
            {
                // The head box is built with id 0L and used only as a local obstacle for the
                // segment test.
                ObstaculoRect blocoB = ObstaculoRect.FromAABB(b.u - eb.meiaU, b.v - eb.meiaV, b.u + eb.meiaU, b.v + eb.meiaV, 0L);
                lc = SegmentoCruzaObstaculoUv(s1aU, s1aV, s1bU, s1bV, blocoB) || SegmentoCruzaObstaculoUv(s2aU, s2aV, s2bU, s2bV, blocoB);
                if (!lc)
                {
                    // The reverse check runs only if a's leader missed b's head, testing b's
                    // leader against a's head.
                    ObstaculoRect blocoA = ObstaculoRect.FromAABB(a.u - ea.meiaU, a.v - ea.meiaV, a.u + ea.meiaU, a.v + ea.meiaV, 0L);
                    lc = SegmentoCruzaObstaculoUv(t1aU, t1aV, t1bU, t1bV, blocoA) || SegmentoCruzaObstaculoUv(t2aU, t2aV, t2bU, t2bV, blocoA);
                }
            }
            return cc || ll || lc;
        }

        /// <summary>
        /// When _choqueDoRigAcessorio is set it replaces the geometric test entirely and only the
        /// totals are counted. Counters go to the per-task context when one exists, otherwise to
        /// the instance fields that NegociarEntreTagsAcessorioInterno reports at the end.
        /// </summary>
        private bool NegoChoqueAcessorio(PossibilidadeTagAcessorio a, AlvoEntry ea, PossibilidadeTagAcessorio b, AlvoEntry eb)
        {
            CtxTarefaNegoAcessorio ctx = _tsCtxNegoAcessorio;
            if (_choqueDoRigAcessorio != null)
            {
                bool rig = _choqueDoRigAcessorio(a, b);
                if (ctx == null)
                {
                    _chqTestesAcessorio++;
                    if (rig) _chqConflitosAcessorio++;
                }
                else
                {
                    ctx.ChqTestes++;
                    if (rig) ctx.ChqConflitos++;
                }
                return rig;
            }
            // The gap allowed between envelopes is the larger of _margem and Mm1JuizAcessorio;
            // pairs rejected here are not counted as tests.
            double meio = Math.Max(_margem, Mm1JuizAcessorio);
            // Example: a.envUMax = 10, b.envUMin = 11 and meio = 0.5 gives 10.5 < 11, so the pair
            // cannot clash and is rejected.
            if (a.envUMax + meio < b.envUMin || a.envUMin - meio > b.envUMax || a.envVMax + meio < b.envVMin || a.envVMin - meio > b.envVMax)
                return false;
            bool semLead;
            bool leadLead;
            bool leadCab;
            bool conflito = TestarParChoqueAcessorio(a, ea, b, eb, out semLead, out leadLead, out leadCab);
            if (ctx == null)
            {
                _chqTestesAcessorio++;
                if (conflito)
                {
                    _chqConflitosAcessorio++;
                    // A head-only conflict means the boxes overlap with neither leader test
                    // hitting; any leader hit counts as a leader conflict, and
                    // leader-versus-leader hits are also counted as annulled combinations.
                    if (semLead && !leadLead && !leadCab) _chqSoCabecaAcessorio++;
                    if (leadLead || leadCab) _chqComLeaderAcessorio++;
                    if (leadLead) _negoAnuladasCruzAcessorio++;
                }
            }
            else
            {
                ctx.ChqTestes++;
                if (conflito)
                {
                    ctx.ChqConflitos++;
                    if (semLead && !leadLead && !leadCab) ctx.ChqSoCabeca++;
                    if (leadLead || leadCab) ctx.ChqComLeader++;
                    if (leadLead) ctx.ChqAnuladas++;
                }
            }
            return conflito;
        }

        /// <summary>
        /// Adds n to the batch metrics counter and swallows any exception so metering cannot stop
        /// the negotiation.
        /// </summary>
        private static void SomarCombinacoesNegoAcessorio(long n)
        {
            try { Artemis.BackEnd.Detalhamento.BatchMetrics.IncrementarCombinacoes(n); } catch { }
        }

        private static void NegLogAcessorio(string msg)
        {
            // If the buffering helper takes the message it is not also written to the batch log;
            // log failures are ignored.
            if (NegLogBufferizadoAcessorio(msg)) return;
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log(msg); } catch { }
        }

        /// <summary>
        /// Gives the tag offset from its element in millimetres with an explicit sign, dividing by
        /// the size of 1 mm from MmP; for example offsets of 12.3 and -3.6 mm print as "(+12,-4)".
        /// </summary>
        private string NegPosMmAcessorio(PossibilidadeTagAcessorio p, AlvoEntry e)
        {
            double k = MmP(1.0);
            return string.Format("({0:+0;-0;+0},{1:+0;-0;+0})", (p.u - e.uEl) / k, (p.v - e.vEl) / k);
        }

        private void NegociarEntreTagsAcessorio(List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            try
            {
                // The inheritance state is rebuilt only for incremental negotiation with at least
                // two tags; otherwise it stays null for the inner loop.
                _herancaNegoAcessorio = null;
                List<EscolhaAcessorioNego> colsRig = _escolhasNegoAcessorio;
                IAPosInicioNegoAcessorio(colsRig);
                if (NEGOCIACAO_ACESSORIO && colsRig != null && colsRig.Count >= 2 && NEGO_INCREMENTAL_ACESSORIO)
                {
                    AtribuirIdsNegoAcessorio(colsRig);
                    _herancaNegoAcessorio = NovaHerancaNegociacaoAcessorio(colsRig, NEGO_HERANCA_ACESSORIO);
                }
                // If this throws, IAPosFimNegoAcessorio is skipped, but the finally block still
                // clears the inheritance state and the fixed list.
                NegociarEntreTagsAcessorioInterno(tagsPos);
                IAPosFimNegoAcessorio(colsRig);
            }
            finally
            {
                _herancaNegoAcessorio = null;
                DefinirFixosNegoAcessorio(null);
            }
        }

        /// <summary>
        /// Runs up to NEGO_TETO_RODADAS_ACESSORIO rounds over the working index array idx, merges
        /// clashing tags into clusters and resolves each cluster once per round. It then applies
        /// the changed indices to the entries and logs the totals.
        /// </summary>
        private void NegociarEntreTagsAcessorioInterno(List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            var cols = _escolhasNegoAcessorio;
            int n = cols.Count;
            // Counters are reset before the early returns so the final report never shows values
            // from a previous view.
            _chqTestesAcessorio = _chqConflitosAcessorio = 0L;
            _chqSoCabecaAcessorio = _chqComLeaderAcessorio = 0L;
            _negoAnuladasCruzAcessorio = 0L;
            if (!NEGOCIACAO_ACESSORIO) { LogNegociacaoDesligadaAcessorio(); return; }
            if (n < 2) { NegLogAcessorio($"  [NEGOCIA-ACESSORIO] LIGADA (cfg acessorio_negociacao) — {n} acessorio(s) com leque: nada a negociar (precisa de 2+)."); return; }
            // Registra o trabalho no medidor logo cedo (visivel na hora).
            try { Artemis.BackEnd.Detalhamento.BatchMetrics.IncrementarCombinacoes(0L); } catch { }
            var cron = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
            NegLogAcessorio($"  [NEGOCIA-ACESSORIO] LIGADA (cfg acessorio_negociacao) | {n} acessorio(s), universo medio {cols.Average(c => (double)c.leque.Count):F0} possibilidade(s) | janela {NEGO_JANELA_ACESSORIO} (+{NEGO_PASSO_POS_LIVRE_ACESSORIO} apos a 1a livre) | tetos: {NEGO_MS_CLUSTER_ACESSORIO} ms/cluster (+{NEGO_MS_POR_TAG_ACESSORIO} por tag, abs {NEGO_MS_TETO_ABS_ACESSORIO}), {(NEGO_MS_VISTA_ACESSORIO <= 0 ? "SEM teto de vista" : NEGO_MS_VISTA_ACESSORIO + " ms/VISTA")} | orcamento {NEGO_ORCAMENTO_ACESSORIO:N0} nos, {NEGO_ORC_PARES_ACESSORIO:N0} pares");
            LogPoliticaNegociacaoAcessorio(n);

            // Each tag starts from its IA starting index when it has a nonzero IA order and a
            // valid iaPartida, otherwise from its current index; cols[i].idx keeps the original
            // until the apply step.
            var idx = new int[n];
            for (int i = 0; i < n; i++)
                idx[i] = cols[i].iaOrdem != 0 && cols[i].iaPartida >= 0 ? cols[i].iaPartida : cols[i].idx;

            // Union-find with path compression; pai is not reset between rounds, so clusters only
            // grow and tags stay merged with every tag they ever clashed with.
            var pai = new int[n];
            for (int i = 0; i < n; i++) pai[i] = i;
            Func<int, int> raiz = null;
            raiz = x => pai[x] != x ? (pai[x] = raiz(pai[x])) : x;
            // subsIguais holds clusters already resolved, so any later cluster inside one is
            // skipped; subsFracasso holds failed clusters, skipped only on exact match.
            var subsIguais = new List<HashSet<int>>();
            var subsFracasso = new List<HashSet<int>>();
            // Freezing applies only to incremental negotiation; frozen tags keep their index and
            // act as fixed obstacles for the rest.
            bool congelarTerminal = NEGO_INCREMENTAL_ACESSORIO && NEGO_CONGELAR_TERMINAL_ACESSORIO;
            var congelado = new bool[n];
            // As escolhidas das tags congeladas fora de excl (todas, com excl null): espaço fixo ocupado.
            List<(PossibilidadeTagAcessorio, AlvoEntry)> FixosForaDoCompAcessorio(HashSet<int> excl)
            {
                var ocupa = new List<(PossibilidadeTagAcessorio, AlvoEntry)>();
                for (int m = 0; m < n; m++)
                    if (congelado[m] && (excl == null || !excl.Contains(m))) ocupa.Add((cols[m].leque[idx[m]], cols[m].entry));
                return ocupa;
            }
            ZerarTelemetriaD089Acessorio();
            ZerarTelemetriaParaleloAcessorio();
            var fixosFora = new Func<HashSet<int>, List<(PossibilidadeTagAcessorio, AlvoEntry)>>(FixosForaDoCompAcessorio);
            // nChq counts every pair visited, including envelope rejections, unlike the clash test
            // counters.
            long nChq = 0;
            int movimentos = 0;
            int rodadasFeitas = 0;
            bool semChoque = false;
            bool cortouPorRelogio = false;

            int rodada = 1;
            for (; rodada <= NEGO_TETO_RODADAS_ACESSORIO; rodada++)
            {
                // veioDeCluster marks tags that clashed in this round; a cluster is worked on only
                // if one of its members is marked.
                var veioDeCluster = new bool[n];
                bool houveChoque = false;
                for (int i = 0; i < n; i++)
                {
                    var ti = cols[i];
                    var pi = ti.leque[idx[i]];
                    // Every pair i < j is tested, so a round costs n(n-1)/2 clash tests, e.g. 45
                    // for 10 tags.
                    for (int j = i + 1; j < n; j++)
                    {
                        nChq++;
                        var tj = cols[j];
                        if (!NegoChoqueAcessorio(pi, ti.entry, tj.leque[idx[j]], tj.entry)) continue;
                        // A clash with a frozen tag never merges clusters; only the unfrozen side
                        // is marked, so it can be handled as a singleton against the fixed tags.
                        if (congelarTerminal && (congelado[i] || congelado[j]))
                        {
                            if (congelado[i] && congelado[j]) continue;
                            if (!congelado[i]) { veioDeCluster[i] = true; }
                            else { veioDeCluster[j] = true; }
                            houveChoque = true;
                            continue;
                        }
                        int ri = raiz(i), rj = raiz(j);
                        if (ri != rj) pai[ri] = rj; // uniao
                        veioDeCluster[i] = veioDeCluster[j] = true;
                        houveChoque = true;
                    }
                }
                // With no clash left anywhere the loop stops early and the final state reports no
                // remaining clash.
                if (!houveChoque) { semChoque = true; break; }
                // Groups tags by root; compsComInicial collects the roots whose cluster had a
                // clash in this round.
                var comps = new Dictionary<int, List<int>>();
                var compsComInicial = new HashSet<int>();
                for (int i = 0; i < n; i++)
                {
                    int r = raiz(i);
                    if (!comps.TryGetValue(r, out var lst)) { lst = new List<int>(); comps[r] = lst; }
                    lst.Add(i);
                    if (veioDeCluster[i]) compsComInicial.Add(r);
                }
                bool houveMov = false;
                _prog.NegociacaoRodada(rodada, NEGO_TETO_RODADAS_ACESSORIO, comps, compsComInicial);
                // Cancellation is checked here and again per cluster; an abort leaves idx
                // unapplied.
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                FotoRodadaNegoAcessorio fotoRodada = null;

                // Speculative results for the round are prepared before the clusters are walked
                // and are only consumed by the incremental resolver.
                var especAcessorio = EspecularRodadaAcessorio(cols, idx, comps, compsComInicial, congelarTerminal, congelado, subsIguais, subsFracasso, fixosFora, out fotoRodada);
                foreach (var kv in comps)
                {
                    var comp = kv.Value;
                    // A singleton with a clash this round can only have hit a frozen tag, since
                    // any other clash would have merged it into a larger cluster.
                    if (comp.Count < 2)
                    {
                        // Sozinha em choque contra os fixos: reescolhe ou congela.
                        if (congelarTerminal && comp.Count == 1 && compsComInicial.Contains(kv.Key) && !congelado[comp[0]])
                        {
                            int ia = comp[0];
                            DefinirFixosNegoAcessorio(fixosFora(null));
                            int idxAnt = idx[ia];
                            // The resolver may change idx[ia] in place; a negative result means it
                            // could not clear the clash, so the tag is frozen where it stands.
                            int rS = ResolverSozinhaContraFixosAcessorio(cols[ia], ref idx[ia]);
                            DefinirFixosNegoAcessorio(null);
                            if (idx[ia] != idxAnt) { houveMov = true; movimentos++; }
                            if (rS < 0) { congelado[ia] = true; _nCongeladosAcessorio++; _nConjCongeladosAcessorio++; }
                        }
                        continue;
                    }
                    // Clusters whose members did not clash this round are left as they are.
                    if (!compsComInicial.Contains(kv.Key)) continue;
                    // Checking the first member is enough because a resolved cluster is frozen as
                    // a whole, and frozen tags are never merged again.
                    if (congelarTerminal && congelado[comp[0]]) continue; // cluster ja congelado
                    _prog.NegociacaoGrupo(comp.Count);
                    Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                    // A zero or negative view budget means no limit; otherwise the remaining
                    // milliseconds are passed to the resolver, and an exhausted budget stops this
                    // round and the whole loop.
                    long restVistaNego = NEGO_MS_VISTA_ACESSORIO <= 0 ? long.MaxValue : NEGO_MS_VISTA_ACESSORIO - cron.ElapsedMilliseconds;
                    if (restVistaNego <= 0) { cortouPorRelogio = true; break; }
                    if (EhSubconjuntoDe(subsIguais, comp) || EhIgualAAlgum(subsFracasso, comp)) continue;
                    // Sorting gives the resolver and the success and failure sets a stable member
                    // order.
                    comp.Sort();
                    rodadasFeitas++;
                    if (congelarTerminal) DefinirFixosNegoAcessorio(fixosFora(null));
                    // Both resolvers update idx in place, return the number of moves and report
                    // success (clOk) and failure (clFr).
                    int nMov = NEGO_INCREMENTAL_ACESSORIO
                        ? ResolverOuUsarEspeculadoAcessorio(cols, comp, idx, ref nChq, restVistaNego, out bool clOk, out bool clFr, kv.Key, especAcessorio, fotoRodada, congelado)
                        : ResolverClusterNegociacaoAcessorio(cols, comp, idx, ref nChq, restVistaNego, out clOk, out clFr);
                    DefinirFixosNegoAcessorio(null);
                    movimentos += nMov;
                    if (nMov > 0) houveMov = true;

                    // Relaxacao do terminal.
                    if (congelarTerminal && clOk && NEGO_RELAXAR_ACESSORIO && comp.Count >= 3)
                    {
                        var compAqui = new HashSet<int>(comp);
                        // The lambda excludes this cluster's own tags, so relaxation sees only the
                        // other frozen tags as fixed.
                        int movR = RelaxarTerminalNegoAcessorio(cols, comp, idx, ref nChq, () => FixosForaDoCompAcessorio(compAqui));
                        movimentos += movR;
                        if (movR > 0) houveMov = true;
                    }

                    if (congelarTerminal && clOk)
                    {
                        // A resolved cluster is frozen whole, which makes every later clash
                        // against it a singleton case for the other tag.
                        foreach (int m in comp) congelado[m] = true;
                        _nCongeladosAcessorio += comp.Count;
                        _nConjCongeladosAcessorio++;
                    }
                    if (clOk) subsIguais.Add(new HashSet<int>(comp));
                    if (clFr) subsFracasso.Add(new HashSet<int>(comp));
                }
                // A round with no move at all means negotiation has stalled, so more rounds would
                // repeat the same result.
                if (cortouPorRelogio || !houveMov) break;
            }
            cron.Stop();
            DefinirFixosNegoAcessorio(null);
            LogCongelamentoNegoAcessorio();
            LogParaleloAcessorio();
            _prog.NegociacaoFim();

            // Reaproximacao dos acessorios longes apos a negociacao.
            try { ReaproximarLongesAcessorio(cols, idx); }
            catch (Exception exRap) { NegLogAcessorio("  [REAPROX-ACESSORIO] FALHOU (" + exRap.GetType().Name + ": " + exRap.Message + ") — os acessorios ficam onde a negociacao deixou"); }
            // Only tags whose working index differs from the original are applied; each copies the
            // new position, elbow, tip and note into its AlvoEntry.
            int aplicados = 0;
            for (int i = 0; i < n; i++)
            {
                var ct = cols[i];
                if (idx[i] == ct.idx) continue;
                var pNew = ct.leque[idx[i]];
                var e = ct.entry;
                var pOld = ct.leque[ct.idx];
                NegLogAcessorio($"  [NEGOCIA-ACESSORIO] mov acessorio {ct.id}: idx {ct.idx}->{idx[i]}  {NegPosMmAcessorio(pOld, e)}->{NegPosMmAcessorio(pNew, e)}mm  nota {pOld.nota}->{pNew.nota}  leader {pOld.leaderMm:F1}->{pNew.leaderMm:F1}mm");
                e.uTag = pNew.u; e.vTag = pNew.v; e.conflitos = pNew.nota;
                e.UToque = pNew.uFim; e.VToque = pNew.vFim; e.UCot = pNew.rot.cotU; e.VCot = pNew.rot.cotV; e.PtToqueRef = pNew.rot.pFim;
                ct.idx = idx[i];
                aplicados++;
                // Resincroniza tagsPos; casa por referencia do AlvoEntry.
                for (int k = 0; k < tagsPos.Count; k++)
                    if (ReferenceEquals(tagsPos[k].e, e)) { tagsPos[k] = (pNew.u, pNew.v, e); break; }
            }
            // Priority of the reported outcome: no clash, then time cut, then round ceiling, then
            // stagnation. The ceiling case shows up as rodada exceeding the limit because the for
            // loop ran out.
            string estado = semChoque ? "SEM choque restante entre as tags"
                : cortouPorRelogio ? $"CORTADA pelo RELOGIO DA VISTA ({NEGO_MS_VISTA_ACESSORIO} ms) — pode restar choque nao resolvido (cfg acessorio_negociacao_ms_vista)"
                : rodada > NEGO_TETO_RODADAS_ACESSORIO ? $"TETO de {NEGO_TETO_RODADAS_ACESSORIO} rodadas atingido — pode restar choque nao resolvido"
                : "estagnou (so terminais) — pode restar choque nao resolvido";
            // rodada is clamped for the report; with a ceiling of 5 the loop can end with rodada =
            // 6, which is shown as 5.
            NegLogAcessorio($"  [NEGOCIA-ACESSORIO] fim: {Math.Min(rodada, NEGO_TETO_RODADAS_ACESSORIO)} rodada(s), {rodadasFeitas} cluster(s), {movimentos} movimento(s) ({aplicados} aplicado(s)), {nChq} par(es) testado(s), {cron.ElapsedMilliseconds} ms — {estado}");

            // Percentages over conflicts fall back to 0 when there were none, avoiding a division
            // by zero.
            if (_chqTestesAcessorio > 0)
                NegLogAcessorio($"  [NEGOCIA-ACESSORIO] CHOQUE: {_chqTestesAcessorio:N0} teste(s) real(is), {_chqConflitosAcessorio:N0} conflito(s) ({(double)_chqConflitosAcessorio / _chqTestesAcessorio:P1}) | SO cabeca x cabeca: {_chqSoCabecaAcessorio:N0} ({(_chqConflitosAcessorio > 0 ? (double)_chqSoCabecaAcessorio / _chqConflitosAcessorio : 0):P1}) | com leader: {_chqComLeaderAcessorio:N0} ({(_chqConflitosAcessorio > 0 ? (double)_chqComLeaderAcessorio / _chqConflitosAcessorio : 0):P1}) | {_negoAnuladasCruzAcessorio:N0} combinacao(oes) ANULADA(s) por leader x leader");
            LogHerancaDaVistaAcessorio();
        }

        /// <summary>
        /// True when every member of comp lies in one recorded set, e.g. comp [1, 3] against {1, 2,
        /// 3}; an empty comp matches as soon as any set exists.
        /// </summary>
        private static bool EhSubconjuntoDe(List<HashSet<int>> conjuntos, List<int> comp)
        {
            for (int k = 0; k < conjuntos.Count; k++)
            {
                var c = conjuntos[k]; bool todos = true;
                for (int q = 0; q < comp.Count && todos; q++) todos = c.Contains(comp[q]);
                if (todos) return true;
            }
            return false;
        }

        /// <summary>
        /// Equal sizes plus full containment mean the sets are equal, which holds because comp
        /// never holds duplicates; e.g. [2, 5] matches {2, 5} but not {2, 5, 7}.
        /// </summary>
        private static bool EhIgualAAlgum(List<HashSet<int>> conjuntos, List<int> comp)
        {
            for (int k = 0; k < conjuntos.Count; k++)
            {
                var c = conjuntos[k]; if (c.Count != comp.Count) continue;
                bool todos = true;
                for (int q = 0; q < comp.Count && todos; q++) todos = c.Contains(comp[q]);
                if (todos) return true;
            }
            return false;
        }
    }
}
