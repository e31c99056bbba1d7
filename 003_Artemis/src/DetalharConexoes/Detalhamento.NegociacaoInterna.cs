/*
 * Negotiates the tag positions of connections already placed by phase 1 so that no two chosen
 * candidates collide, then applies the winners. Each connection keeps an index into its candidate
 * list (Universo). Each round tests every pair with NegoChoque, merges colliding connections into
 * clusters with a union-find, and passes each conflicting cluster to a resolver that changes those
 * indices. In incremental terminal mode, resolved clusters are frozen, and the frozen arrangement
 * is set through DefinirFixosNego before each resolver call and cleared after it. Rounds end on no
 * conflict, on a round with no moves, at the round cap, or at the time budget, which rolls back to
 * the round's start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Takes the phase 1 result and the tag list, and rewrites both for every connection whose
        /// final index differs from idxInicial.
        /// </summary>
        private void NegociarEntreTagsInterno(Detalhamento.ResultadoFase1 resultado,
            List<(double u, double v, ElementEntry entry)> tagsPosicionadas)
        {
            var cols = resultado.posicionadas;
            int n = cols.Count;
            // With fewer than two connections there is no pair to test, so it returns before any
            // counter, log or write-back runs.
            if (n < 2) return;
            SomarCombinacoesNego(0);
            var rlg = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
            // These choke counters feed the [CHOQUE] summary at the end, which prints only when
            // _chqTestes is above zero.
            _chqTestes = _chqConflitos = _chqSoCabeca = _chqComLeader = 0;
            LogPoliticaNegociacao(n);

            int[] idx = new int[n];
            for (int i = 0; i < n; i++)
                idx[i] = (cols[i].iaOrdem != 0 && cols[i].iaPartida >= 0) ? cols[i].iaPartida : cols[i].idxInicial;
            // Union-find parents persist across rounds, so clusters only grow; a merge is never
            // undone.
            var pai = new int[n];
            for (int i = 0; i < n; i++) pai[i] = i;
            Func<int, int> raiz = null;
            // Recursive find with path compression: each visited node is relinked straight to the
            // root.
            raiz = x => pai[x] == x ? x : (pai[x] = raiz(pai[x]));
            // fixos holds clusters the resolver solved, and any later cluster contained in one is
            // skipped. fixosNao holds clusters the resolver asked to register, and an exactly
            // equal cluster is skipped.
            var fixos = new List<HashSet<int>>();
            var fixosNao = new List<HashSet<int>>();

            bool incTerm = NEGO_INCREMENTAL && NEGO_CONGELAR_TERMINAL;
            var congelado = new bool[n];
            _nCongelados = _nConjCongelados = _nSozinhasContraFixo = 0;
            _nReparos = _nReparoMovs = 0;
            _nRelax = _nRelaxLivre = _nSacrificadas = _nSacrificadasLivres = _nRelaxRejeitado = 0;
            ZerarTelemetriaParaleloNego();
            DefinirFixosNego(null);
            // Estado FIXO = arranjo atual dos congelados (muda entre rodadas).
            Func<List<PossibilidadeTag>> estadoFixos = () =>
            {
                var f = new List<PossibilidadeTag>();
                // Built from idx at call time, so it includes moves and freezes made earlier in
                // the same round.
                for (int k = 0; k < n; k++) if (congelado[k]) f.Add(Universo(cols[k])[idx[k]]);
                return f;
            };

            long testes = 0;
            int mudTotal = 0;
            int teto = NEGO_TETO_RODADAS;
            bool estourouTempo = false, resolveu = false;
            int rodada = 1;
            for (; rodada <= teto; rodada++)
            {
                // Time is checked before a round starts; stopping here needs no rollback because
                // the round has not changed anything.
                if (NEGO_MS_VISTA > 0 && rlg.ElapsedMilliseconds > NEGO_MS_VISTA) { estourouTempo = true; break; }
                // Snapshot do arranjo no início da rodada, para restaurar se o tempo estourar no meio.
                var snapIdx = (int[])idx.Clone();
                // Keeps the chosen candidate objects as well as the indices. A rollback looks each
                // one up again with IndexOf and uses the saved index only if it is not found.
                var snapAlgs = new PossibilidadeTag[n];
                for (int k = 0; k < n; k++) snapAlgs[k] = Universo(cols[k])[idx[k]];
                var conflito = new bool[n];
                bool algumConflito = false;
                for (int i = 0; i < n; i++)
                {
                    var al = Universo(cols[i])[idx[i]];
                    // Starting at i+1 tests each unordered pair once, so n=4 gives 6 tests per
                    // round.
                    for (int j = i + 1; j < n; j++)
                    {
                        testes++;
                        if (NegoChoque(al, Universo(cols[j])[idx[j]]))
                        {
                            // A pair that involves a frozen connection never merges clusters, so
                            // the unfrozen side can end up alone in its own cluster. If both are
                            // frozen, the pair is ignored and does not count as a conflict.
                            if (incTerm && (congelado[i] || congelado[j]))
                            {
                                // Conflito contra terminal congelado: só a não-congelada reage.
                                if (congelado[i] && congelado[j]) continue;
                                if (!congelado[i]) conflito[i] = true; else conflito[j] = true;
                            }
                            else
                            {
                            int ri = raiz(i), rj = raiz(j);
                            if (ri != rj) pai[ri] = rj;
                            conflito[i] = true;
                            conflito[j] = true;
                            }
                            algumConflito = true;
                        }
                    }
                }
                // A round with no flagged pair is the only way resolveu becomes true.
                if (!algumConflito) { resolveu = true; break; }
                // Agrupa por cluster.
                var cbrModo = new Dictionary<int, List<int>>();
                var raizesConflito = new HashSet<int>();
                // Every connection is grouped by root, including those without a conflict.
                // raizesConflito marks the roots that have at least one flagged member this round.
                for (int i = 0; i < n; i++)
                {
                    int r = raiz(i);
                    if (!cbrModo.TryGetValue(r, out var lst)) { lst = new List<int>(); cbrModo[r] = lst; }
                    lst.Add(i);
                    if (conflito[i]) raizesConflito.Add(r);
                }
                int mudRodada = 0;
                _prog.NegociacaoRodada(rodada, teto, cbrModo, raizesConflito);
                // May abort the whole command if cancellation was requested.
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();

                // Speculation runs once per round on the current state. Its result and
                // specbEMelhor are used only by the incremental resolver below.
                var specbrModo = EspecularRodadaNego(cols, idx, cbrModo, raizesConflito, incTerm, congelado,
                    fixos, fixosNao, estadoFixos, out var specbEMelhor);

                foreach (var kv in cbrModo)
                {
                    var comp = kv.Value;
                    // Single-member clusters are handled only in terminal mode. There, a flagged
                    // lone connection can only have collided with a frozen one, so it is resolved
                    // against the frozen arrangement alone.
                    if (comp.Count < 2)
                    {
                        // Conexão sozinha no cluster: sua colisão é contra um terminal congelado.
                        if (incTerm && comp.Count == 1 && raizesConflito.Contains(kv.Key))
                        {
                            int si = comp[0];
                            if (!congelado[si])
                            {
                                DefinirFixosNego(estadoFixos());
                                int idxAntSozinha = idx[si];
                                int ftZero = ResolverSozinhaContraFixos(cols[si], ref idx[si]);
                                DefinirFixosNego(null);
                                if (idx[si] != idxAntSozinha)
                                {
                                    mudRodada++;
                                    mudTotal++;
                                }
                                // A negative return freezes this connection, so later rounds treat
                                // it as terminal.
                                if (ftZero < 0)
                                {
                                    congelado[si] = true;
                                    _nCongelados++; _nConjCongelados++;
                                }
                            }
                        }
                        continue;
                    }
                    // Only the first member is checked to skip an already frozen cluster.
                    if (incTerm && congelado[comp[0]]) continue;
                    if (!raizesConflito.Contains(kv.Key)) continue;
                    _prog.NegociacaoGrupo(comp.Count);
                    Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                    // Conjunto já contido num conjunto consistente: não roda.
                    bool jaConsistente = false;
                    for (int ci = 0; ci < fixos.Count && !jaConsistente; ci++)
                    {
                        var cc = fixos[ci];
                        bool todos = true;
                        // Subset test: the cluster is skipped when all of its members lie in one
                        // resolved set.
                        for (int ch = 0; ch < comp.Count && todos; ch++) todos = cc.Contains(comp[ch]);
                        jaConsistente = todos;
                    }
                    if (jaConsistente) continue;
                    // Mesmo conjunto exato já registrado: não roda de novo.
                    bool jaRegistrado = false;
                    for (int ci = 0; ci < fixosNao.Count && !jaRegistrado; ci++)
                    {
                        var cj = fixosNao[ci];
                        // Equal size plus containment means the same set, because both are sets of
                        // distinct indices.
                        if (cj.Count == comp.Count)
                        {
                            bool todos = true;
                            for (int cm = 0; cm < comp.Count && todos; cm++) todos = cj.Contains(comp[cm]);
                            jaRegistrado = todos;
                        }
                    }
                    if (jaRegistrado) continue;
                    // A timeout inside the cluster loop leaves idx partly changed, so it breaks to
                    // the rollback below.
                    if (NEGO_MS_VISTA > 0 && rlg.ElapsedMilliseconds > NEGO_MS_VISTA) { estourouTempo = true; break; }
                    // Sorted so that the resolver receives the members in ascending index order.
                    comp.Sort();
                    if (incTerm) DefinirFixosNego(estadoFixos());
                    bool resolvido, registrar;
                    int movidas = NEGO_INCREMENTAL
                        ? ResolverOuUsarEspeculadoNego(cols, comp, idx, ref testes, out resolvido, out registrar, kv.Key, specbrModo, specbEMelhor, congelado)
                        : ResolverClusterNegociacao(cols, comp, idx, ref testes, out resolvido, out registrar);
                    DefinirFixosNego(null);
                    // Relaxation runs only for resolved clusters of three or more. Its fixed state
                    // excludes this cluster's own members, which are frozen only after this step.
                    if (incTerm && resolvido && NEGO_RELAXAR && comp.Count >= 3)
                    {
                        var compAqui = new HashSet<int>(comp);
                        int relaxMovs = RelaxarTerminalNego(cols, comp, idx, ref testes, () =>
                        {
                            var f = new List<PossibilidadeTag>();
                            for (int k = 0; k < n; k++)
                                if (congelado[k] && !compAqui.Contains(k)) f.Add(Universo(cols[k])[idx[k]]);
                            return f;
                        });
                        mudTotal += relaxMovs;
                        if (relaxMovs > 0) { mudRodada++; }
                    }
                    if (incTerm && resolvido)
                    {
                        // Frozen clusters skip the pair flags and the resolver in later rounds.
                        foreach (int k in comp) congelado[k] = true;
                        _nCongelados += comp.Count; _nConjCongelados++;
                    }
                    mudTotal += movidas;
                    if (movidas > 0) { mudRodada++; }
                    if (resolvido) fixos.Add(new HashSet<int>(comp));
                    if (registrar) fixosNao.Add(new HashSet<int>(comp));
                }
                // Restores the arrangement from the start of this round, discarding every move
                // made in it.
                if (estourouTempo)
                {
                    for (int i = 0; i < n; i++)
                    {
                        int pos = Universo(cols[i]).IndexOf(snapAlgs[i]);
                        idx[i] = pos >= 0 ? pos : snapIdx[i];
                    }
                    NegLog(string.Format("  [NEGOCIA] TETO DE TEMPO DA VISTA ({0} ms) atingido no meio da rodada {1} — voltou ao arranjo do fim da rodada {2} (Nivel de processamento)",
                        NEGO_MS_VISTA, rodada, rodada - 1));
                    break;
                }
                // A round that moved nothing would repeat the same arrangement, so the loop stops
                // even if conflicts remain.
                if (mudRodada == 0) break;
            }
            rlg.Stop();
            DefinirFixosNego(null);
            LogCongelamentoNego();
            LogParaleloNego();
            _prog.NegociacaoFim();
            if (estourouTempo)
                NegLog(string.Format("  [NEGOCIA] TETO DE TEMPO DA VISTA ({0} ms) — {1} rodada(s) completada(s) de {2} (Nivel de processamento)",
                    NEGO_MS_VISTA, Math.Max(0, rodada - 1), teto));
            // rodada exceeds teto only when the loop ran out of rounds without a break.
            if (!resolveu && rodada > teto)
                NegLog(string.Format("  [NEGOCIA] TETO de {0} rodadas atingido — pode restar conflito nao resolvido (ver movimentos acima)", teto));

            // Runs on the negotiated indices before the write-back, so its changes are the ones
            // applied.
            ReaproximarLonges(cols, idx);
            for (int i = 0; i < n; i++)
            {
                // Connections back at their initial candidate are neither logged nor written.
                if (idx[i] == cols[i].idxInicial) continue;
                var con = cols[i];
                var nova = Universo(con)[idx[i]];
                var entry = con.entry;
                var inicial = Universo(con)[con.idxInicial];
                NegLog(string.Format("  [NEGOCIA] mov conexao {0}: idx " + con.idxInicial.ToString() + "->{1} de {2}  {3}->{4}mm  nota {5}->{6}  fx {7}->{8}  leader {9:F1}->{10:F1}mm  dist {11:F1}->{12:F1}mm",
                    con.Id, idx[i], Universo(con).Count,
                    NegPosMm(inicial, entry), NegPosMm(nova, entry),
                    inicial.nota, nova.nota,
                    FaixaLeader(inicial.leaderMm), FaixaLeader(nova.leaderMm),
                    inicial.leaderMm, nova.leaderMm,
                    inicial.distMm, nova.distMm));
                if (LOG_ESCOLHA_ATE > 0)
                {
                    var universo = Universo(con);
                    // Caps the candidate listing. For example, idx=10 with LOG_ESCOLHA_ATE=5 gives
                    // ultimo=4, so #1 to #5 are listed and marked truncated, while idx=2 lists #1
                    // to #3.
                    int ultimo = Math.Min(idx[i], LOG_ESCOLHA_ATE - 1);
                    // The index counts the candidates ahead of the chosen one, so index 3 reports
                    // three rejected and #4 kept.
                    NegLog(string.Format("  [ESCOLHA] conexao {0} | rejeitou {1} e ficou com a #{2} de {3}{4} — as candidatas ate a decisao:",
                        con.Id, idx[i], idx[i] + 1, universo.Count,
                        ultimo < idx[i] ? " | TRUNCADO em " + LOG_ESCOLHA_ATE.ToString() + " (cfg conexao_log_escolha_ate)" : ""));
                    for (int c = 0; c <= ultimo; c++)
                    {
                        var cand = universo[c];
                        NegLog(string.Format("      #{0,-4} {1} nota={2} fx={3} leader={4:F1}mm dist={5:F1}mm dens={6:F3}{7}{8}",
                            c + 1, NegPosMm(cand, entry), cand.nota, FaixaLeader(cand.leaderMm),
                            cand.leaderMm, cand.distMm, cand.densidade,
                            cand.foraCrop == 1 ? " FORA-CROP" : "",
                            c == idx[i] ? "   <== ESCOLHIDA" : ""));
                    }
                }
                entry.UTag = nova.u;
                entry.VTag = nova.v;
                // The side is ESQ only when the tag is strictly left of UEl; equal values give
                // DIR.
                entry.Lado = nova.u < entry.UEl ? "ESQ" : "DIR";
                entry.LeaderVertical = nova.rot.leaderVertical;
                entry.UToque = nova.rot.uToque;
                entry.VToque = nova.rot.vToque;
                entry.UCot = nova.rot.cotU;
                entry.VCot = nova.rot.cotV;
                con.uTag = nova.u;
                con.vTag = nova.v;
                con.rot = nova.rot;
                con.nota = nova.nota;
                con.leaderMm = nova.leaderMm;
                con.distMm = nova.distMm;
                con.densidade = nova.densidade;
                // Tuples are values, so the list element is replaced. Only the first tuple that
                // holds this exact entry object is updated.
                for (int t = 0; t < tagsPosicionadas.Count; t++)
                {
                    if (ReferenceEquals(tagsPosicionadas[t].entry, entry))
                    {
                        tagsPosicionadas[t] = (nova.u, nova.v, entry);
                        break;
                    }
                }
            }
            IAPosEscolhasConexao(cols, idx);
            // When the round cap is exhausted rodada ends at teto+1, so Math.Min reports teto.
            NegLog(string.Format("  [NEGOCIA] fim: {0} rodada(s), {1} movimento(s), {2} par(es) testado(s), {3}ms{4}",
                Math.Min(rodada, teto), mudTotal, testes, rlg.ElapsedMilliseconds,
                resolveu ? " — SEM conflito restante entre as novas" : " — com conflito residual (ver logs de cluster)"));
            // Skipped when no choke test ran, which avoids dividing by zero; the shares of
            // conflicts are guarded the same way.
            if (_chqTestes > 0)
            {
                NegLog(string.Format("  [CHOQUE] {0:N0} teste(s) reais, {1:N0} conflito(s) ({2:P1}) | SO cabeca x cabeca: {3:N0} ({4:P1} dos conflitos — elegiveis ao raio) | com leader: {5:N0} ({6:P1} — raio NAO se aplica)",
                    _chqTestes, _chqConflitos, (double)_chqConflitos / _chqTestes,
                    _chqSoCabeca, _chqConflitos > 0 ? (double)_chqSoCabeca / _chqConflitos : 0d,
                    _chqComLeader, _chqConflitos > 0 ? (double)_chqComLeader / _chqConflitos : 0d));
            }
            LogHerancaDaVista();
        }
    }
}
