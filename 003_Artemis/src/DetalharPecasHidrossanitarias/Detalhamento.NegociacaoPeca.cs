/*
 * Negotiates tag positions among pieces whose chosen placements clash, by moving each piece to
 * another index inside its own list of possibilities (leque). Each round tests every pair of
 * current choices and joins clashing pieces into clusters with a union-find. Each clashing cluster
 * then goes to a resolver, which is handed the shared idx array. In frozen-terminal mode, clusters
 * that resolve are frozen and their choices become fixed obstacles for later ones. Rounds stop
 * when no clash is left, nothing moves, the view clock runs out or the round cap is reached, and
 * only then are new indices copied into the entries and tagsPos.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Artemis.BackEnd.Detalhamento;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        /// <summary>
        /// Created on first read and reused afterwards.
        /// </summary>
        private ProgressoMotorTags _prog => _progCampo ?? (_progCampo = new ProgressoMotorTags("pecas"));

        /// <summary>
        /// Offset of the possibility from the element, rounded to whole units of MmP(1.0). The
        /// format always shows a sign and prints zero as +0, so a u offset of 3 units and a v
        /// offset of -2 reads (+3,-2).
        /// </summary>
        private string NegPosMmPeca(PossibilidadeTagPeca p, AlvoEntry e)
        {
            double k = MmP(1.0);
            return string.Format("({0:+0;-0;+0},{1:+0;-0;+0})", (p.u - e.uEl) / k, (p.v - e.vEl) / k);
        }

        /// <summary>
        /// Inheritance is built only when negotiation is on, at least two pieces have a leque and
        /// incremental mode is set. The finally block clears it and the fixed obstacles even when
        /// the inner run throws, so neither carries into later calls.
        /// </summary>
        private void NegociarEntreTagsPeca(List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            try
            {
                _herancaNegoPeca = null;
                List<EscolhaPecaNego> colsRig = _escolhasNegoPeca;
                if (NEGOCIACAO_PECA && colsRig != null && colsRig.Count >= 2 && NEGO_INCREMENTAL_PECA)
                {
                    AtribuirIdsNegoPeca(colsRig);
                    _herancaNegoPeca = NovaHerancaNegociacaoPeca(colsRig, NEGO_HERANCA_PECA);
                }
                NegociarEntreTagsPecaInterno(tagsPos);
            }
            finally
            {
                _herancaNegoPeca = null;
                DefinirFixosNegoPeca(null);
            }
        }

        private void NegociarEntreTagsPecaInterno(List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            var cols = _escolhasNegoPeca;
            int n = cols.Count;
            // Counters are zeroed before the early returns, so a run with negotiation off or fewer
            // than two pieces does not report the previous run's counts.
            _chqTestesPeca = _chqConflitosPeca = 0L;
            _chqSoCabecaPeca = _chqComLeaderPeca = 0L;
            _negoAnuladasCruzPeca = 0L;
            if (!NEGOCIACAO_PECA) { LogNegociacaoDesligadaPeca(); return; }
            if (n < 2) { NegLogPeca($"  [NEGOCIA-PECA] LIGADA (cfg peca_negociacao) — {n} peca(s) com leque: nada a negociar (precisa de 2+)."); return; }
            // Registra o trabalho no medidor logo cedo (visivel na hora).
            try { Artemis.BackEnd.Detalhamento.BatchMetrics.IncrementarCombinacoes(0L); } catch { }
            var cron = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
            NegLogPeca($"  [NEGOCIA-PECA] LIGADA (cfg peca_negociacao) | {n} peca(s), universo medio {cols.Average(c => (double)c.leque.Count):F0} possibilidade(s) | janela {NEGO_JANELA_PECA} (+{NEGO_PASSO_POS_LIVRE_PECA} apos a 1a livre) | tetos: {NEGO_MS_CLUSTER_PECA} ms/cluster (+{NEGO_MS_POR_TAG_PECA} por tag, abs {NEGO_MS_TETO_ABS_PECA}), {(NEGO_MS_VISTA_PECA <= 0 ? "SEM teto de vista" : NEGO_MS_VISTA_PECA + " ms/VISTA")} | orcamento {NEGO_ORCAMENTO_PECA:N0} nos, {NEGO_ORC_PARES_PECA:N0} pares");
            LogPoliticaNegociacaoPeca(n);

            // Starting index per piece is iaPartida when iaOrdem is non-zero and iaPartida is not
            // negative, otherwise the current idx. The rounds work on this array, and cols[i].idx
            // changes only in the apply loop at the end.
            var idx = new int[n];
            for (int i = 0; i < n; i++)
                idx[i] = cols[i].iaOrdem != 0 && cols[i].iaPartida >= 0 ? cols[i].iaPartida : cols[i].idx;

            var pai = new int[n];
            for (int i = 0; i < n; i++) pai[i] = i;
            Func<int, int> raiz = null;
            // Union-find root with path compression: with pai = [1,2,2], raiz(0) returns 2 and
            // sets pai[0] and pai[1] to 2. pai is not reset between rounds, so clusters only grow
            // from one round to the next.
            raiz = x => pai[x] != x ? (pai[x] = raiz(pai[x])) : x;
            // subsIguais keeps clusters that resolved and subsFracasso those that failed; both are
            // used below to skip repeat attempts.
            var subsIguais = new List<HashSet<int>>();
            var subsFracasso = new List<HashSet<int>>();
            bool congelarTerminal = NEGO_INCREMENTAL_PECA && NEGO_CONGELAR_TERMINAL_PECA;
            var congelado = new bool[n];
            // As escolhidas das tags congeladas fora de excl (todas, com excl null): espaço fixo ocupado.
            List<(PossibilidadeTagPeca, AlvoEntry)> FixosForaDoCompPeca(HashSet<int> excl)
            {
                var ocupa = new List<(PossibilidadeTagPeca, AlvoEntry)>();
                for (int m = 0; m < n; m++)
                    if (congelado[m] && (excl == null || !excl.Contains(m))) ocupa.Add((cols[m].leque[idx[m]], cols[m].entry));
                return ocupa;
            }
            ZerarTelemetriaD089Peca();
            ZerarTelemetriaParaleloPeca();
            var fixosFora = new Func<HashSet<int>, List<(PossibilidadeTagPeca, AlvoEntry)>>(FixosForaDoCompPeca);
            long nChq = 0;
            int movimentos = 0;
            int rodadasFeitas = 0;
            bool semChoque = false;
            bool cortouPorRelogio = false;

            int rodada = 1;
            // Each round retests every pair on the current choices, n(n-1)/2 tests, e.g. 45 for 10
            // pieces.
            for (; rodada <= NEGO_TETO_RODADAS_PECA; rodada++)
            {
                var veioDeCluster = new bool[n];
                bool houveChoque = false;
                for (int i = 0; i < n; i++)
                {
                    var ti = cols[i];
                    var pi = ti.leque[idx[i]];
                    for (int j = i + 1; j < n; j++)
                    {
                        nChq++;
                        var tj = cols[j];
                        if (!NegoChoquePeca(pi, ti.entry, tj.leque[idx[j]], tj.entry)) continue;
                        // In frozen-terminal mode a clash with a frozen piece does not merge
                        // clusters. The free piece is only marked as clashing, and a clash between
                        // two frozen pieces is ignored.
                        if (congelarTerminal && (congelado[i] || congelado[j]))
                        {
                            if (congelado[i] && congelado[j]) continue;
                            if (!congelado[i]) { veioDeCluster[i] = true; }
                            else { veioDeCluster[j] = true; }
                            houveChoque = true;
                            continue;
                        }
                        int ri = raiz(i), rj = raiz(j);
                        // The root of i is linked under the root of j.
                        if (ri != rj) pai[ri] = rj; // uniao
                        veioDeCluster[i] = veioDeCluster[j] = true;
                        houveChoque = true;
                    }
                }
                if (!houveChoque) { semChoque = true; break; }
                var comps = new Dictionary<int, List<int>>();
                var compsComInicial = new HashSet<int>();
                for (int i = 0; i < n; i++)
                {
                    int r = raiz(i);
                    if (!comps.TryGetValue(r, out var lst)) { lst = new List<int>(); comps[r] = lst; }
                    lst.Add(i);
                    // A cluster counts as clashing if any member clashed this round; clusters
                    // merged earlier but quiet now are skipped below.
                    if (veioDeCluster[i]) compsComInicial.Add(r);
                }
                bool houveMov = false;
                _prog.NegociacaoRodada(rodada, NEGO_TETO_RODADAS_PECA, comps, compsComInicial);
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                FotoRodadaNegoPeca fotoRodada = null;

                // The round's speculation runs before any cluster is handled, and its result goes
                // to the incremental resolver.
                var especPeca = EspecularRodadaPeca(cols, idx, comps, compsComInicial, congelarTerminal, congelado, subsIguais, subsFracasso, fixosFora, out fotoRodada);
                foreach (var kv in comps)
                {
                    var comp = kv.Value;
                    if (comp.Count < 2)
                    {
                        // Sozinha em choque contra os fixos: reescolhe ou congela.
                        if (congelarTerminal && comp.Count == 1 && compsComInicial.Contains(kv.Key) && !congelado[comp[0]])
                        {
                            // A lone clashing piece is resolved against all frozen choices as
                            // fixed obstacles, which are cleared right after. A negative result
                            // freezes the piece where it ended up.
                            int ia = comp[0];
                            DefinirFixosNegoPeca(fixosFora(null));
                            int idxAnt = idx[ia];
                            int rS = ResolverSozinhaContraFixosPeca(cols[ia], ref idx[ia]);
                            DefinirFixosNegoPeca(null);
                            if (idx[ia] != idxAnt) { houveMov = true; movimentos++; }
                            if (rS < 0) { congelado[ia] = true; _nCongeladosPeca++; _nConjCongeladosPeca++; }
                        }
                        continue;
                    }
                    if (!compsComInicial.Contains(kv.Key)) continue;
                    // Only the first member's flag is checked, since a cluster is frozen as a
                    // whole.
                    if (congelarTerminal && congelado[comp[0]]) continue; // cluster ja congelado
                    _prog.NegociacaoGrupo(comp.Count);
                    Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                    // Remaining view budget: with a 5000 ms cap and 4200 ms spent, the cluster
                    // gets 800 ms; a cap of zero or less means no limit. Reaching zero ends this
                    // round and, through cortouPorRelogio, the whole loop.
                    long restVistaNego = NEGO_MS_VISTA_PECA <= 0 ? long.MaxValue : NEGO_MS_VISTA_PECA - cron.ElapsedMilliseconds;
                    if (restVistaNego <= 0) { cortouPorRelogio = true; break; }
                    // A cluster inside one that already resolved, or equal to one that failed, is
                    // not tried again.
                    if (EhSubconjuntoDe(subsIguais, comp) || EhIgualAAlgum(subsFracasso, comp)) continue;
                    comp.Sort();
                    rodadasFeitas++;
                    if (congelarTerminal) DefinirFixosNegoPeca(fixosFora(null));
                    // The resolver reports success in clOk and failure in clFr. Its returned move
                    // count feeds movimentos and decides whether the round moved anything.
                    int nMov = NEGO_INCREMENTAL_PECA
                        ? ResolverOuUsarEspeculadoPeca(cols, comp, idx, ref nChq, restVistaNego, out bool clOk, out bool clFr, kv.Key, especPeca, fotoRodada, congelado)
                        : ResolverClusterNegociacaoPeca(cols, comp, idx, ref nChq, restVistaNego, out clOk, out clFr);
                    DefinirFixosNegoPeca(null);
                    movimentos += nMov;
                    if (nMov > 0) houveMov = true;

                    // Relaxacao do terminal.
                    if (congelarTerminal && clOk && NEGO_RELAXAR_PECA && comp.Count >= 3)
                    {
                        var compAqui = new HashSet<int>(comp);
                        // Relaxation gets a lambda listing frozen choices outside this cluster, so
                        // the cluster's own members are not treated as obstacles.
                        int movR = RelaxarTerminalNegoPeca(cols, comp, idx, ref nChq, () => FixosForaDoCompPeca(compAqui));
                        movimentos += movR;
                        if (movR > 0) houveMov = true;
                    }

                    if (congelarTerminal && clOk)
                    {
                        // Freezing after success turns these choices into fixed obstacles for
                        // clusters in later rounds.
                        foreach (int m in comp) congelado[m] = true;
                        _nCongeladosPeca += comp.Count;
                        _nConjCongeladosPeca++;
                    }
                    if (clOk) subsIguais.Add(new HashSet<int>(comp));
                    if (clFr) subsFracasso.Add(new HashSet<int>(comp));
                }
                // A round that moved nothing also ends the loop, since the next round would test
                // the same choices.
                if (cortouPorRelogio || !houveMov) break;
            }
            cron.Stop();
            DefinirFixosNegoPeca(null);
            LogCongelamentoNegoPeca();
            LogParaleloPeca();
            _prog.NegociacaoFim();

            // Reaproximacao das pecas longes apos a negociacao.
            try { ReaproximarLongesPeca(cols, idx); }
            catch (Exception exRap) { NegLogPeca("  [REAPROX-PECA] FALHOU (" + exRap.GetType().Name + ": " + exRap.Message + ") — as pecas ficam onde a negociacao deixou"); }
            int aplicados = 0;
            for (int i = 0; i < n; i++)
            {
                var ct = cols[i];
                // Unchanged pieces are skipped. A changed one takes position, grade, touch point
                // and dimension point from its new possibility, and ct.idx follows so later reads
                // see the new choice.
                if (idx[i] == ct.idx) continue;
                var pNew = ct.leque[idx[i]];
                var e = ct.entry;
                var pOld = ct.leque[ct.idx];
                NegLogPeca($"  [NEGOCIA-PECA] mov peca {ct.id}: idx {ct.idx}->{idx[i]}  {NegPosMmPeca(pOld, e)}->{NegPosMmPeca(pNew, e)}mm  nota {pOld.nota}->{pNew.nota}  leader {pOld.leaderMm:F1}->{pNew.leaderMm:F1}mm");
                e.uTag = pNew.u; e.vTag = pNew.v; e.conflitos = pNew.nota;
                e.UToque = pNew.uFim; e.VToque = pNew.vFim; e.UCot = pNew.rot.cotU; e.VCot = pNew.rot.cotV; e.PtToqueRef = pNew.rot.pFim;
                ct.idx = idx[i];
                aplicados++;
                // Resincroniza tagsPos; casa por referencia do AlvoEntry.
                for (int k = 0; k < tagsPos.Count; k++)
                    if (ReferenceEquals(tagsPos[k].e, e)) { tagsPos[k] = (pNew.u, pNew.v, e); break; }
            }
            // After the loop runs out, rodada is one past the cap, which picks the cap message. A
            // break on the last round without moves keeps rodada at the cap and reports
            // stagnation. Math.Min below keeps the printed round count within the cap.
            string estado = semChoque ? "SEM choque restante entre as tags"
                : cortouPorRelogio ? $"CORTADA pelo RELOGIO DA VISTA ({NEGO_MS_VISTA_PECA} ms) — pode restar choque nao resolvido (cfg peca_negociacao_ms_vista)"
                : rodada > NEGO_TETO_RODADAS_PECA ? $"TETO de {NEGO_TETO_RODADAS_PECA} rodadas atingido — pode restar choque nao resolvido"
                : "estagnou (so terminais) — pode restar choque nao resolvido";
            NegLogPeca($"  [NEGOCIA-PECA] fim: {Math.Min(rodada, NEGO_TETO_RODADAS_PECA)} rodada(s), {rodadasFeitas} cluster(s), {movimentos} movimento(s) ({aplicados} aplicado(s)), {nChq} par(es) testado(s), {cron.ElapsedMilliseconds} ms — {estado}" + (_m_sim.DominioBits > 0 ? $" | dominio de bits {_m_sim.DominioBits:N0} byte(s)" : ""));

            // The line is left out when no real test ran, and the shares of conflicts are guarded
            // against zero conflicts.
            if (_chqTestesPeca > 0)
                NegLogPeca($"  [NEGOCIA-PECA] CHOQUE: {_chqTestesPeca:N0} teste(s) real(is), {_chqConflitosPeca:N0} conflito(s) ({(double)_chqConflitosPeca / _chqTestesPeca:P1}) | SO cabeca x cabeca: {_chqSoCabecaPeca:N0} ({(_chqConflitosPeca > 0 ? (double)_chqSoCabecaPeca / _chqConflitosPeca : 0):P1}) | com leader: {_chqComLeaderPeca:N0} ({(_chqConflitosPeca > 0 ? (double)_chqComLeaderPeca / _chqConflitosPeca : 0):P1}) | {_negoAnuladasCruzPeca:N0} combinacao(oes) ANULADA(s) por leader x leader");
            LogHerancaDaVistaPeca();
        }
    }
}
