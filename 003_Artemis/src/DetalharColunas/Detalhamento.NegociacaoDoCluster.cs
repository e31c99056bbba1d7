/*
 * Resolves collisions between column tags, where each placed tag has a ranked list of candidate
 * positions from Universo and index 0 is the preferred one. NegociarEntreTagsInterno keeps one
 * chosen index per tag in a shared idx array. Each round it tests every pair of current choices,
 * joins colliding tags into clusters with union-find, and hands each changed cluster to a solver:
 * a speculated result, the incremental solver, or the window-ladder ResolverClusterNegociacao. The
 * solvers write new indices into idx. When the rounds stop, the winning candidates are copied into
 * the tube entries, the placed-column records and the separate tuple list.
 */
using Artemis.Acesso;
using Artemis.BackEnd;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Changes resultado.posicionadas, their entries and tagsPosicionadas in place. It returns
        /// at once with fewer than two tags, because then there is no pair to test.
        /// </summary>
        private void NegociarEntreTagsInterno(ResultadoFase1 resultado, System.Collections.Generic.List<(double U, double V, TuboEntry Tubo)> tagsPosicionadas)
        {
            var posicionadas = resultado.posicionadas;
            int n = posicionadas.Count;
            if (n < 2) return;
            // The metrics call is wrapped so that any exception it throws is swallowed and the
            // negotiation still runs.
            try
            {
                Artemis.BackEnd.Detalhamento.BatchMetrics.IncrementarCombinacoes(0, "C:\\Users\\usuario\\source\\repos\\projeto\\integ-2411\\BackEnd\\02. Detalhamento\\05.1 Detalhar Colunas\\05.1.22 - Negociacao entre Tags (E3.2).cs");
            }
            catch
            {
            }
            var relNego = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
            // These shared counters are reset on every call, so the summary lines at the end
            // report only this negotiation.
            _chqTestes = _chqConflitos = _chqSoCabeca = _chqComLeader = 0;
            _parRodadas = _parClusters = _parUsados = _parDescartadas = 0; _parMsSecao = 0; _parUltimoDescarte = "";
            _parDesligadaNaVista = false; _parPicoCelulasRodada = 0;
            LogPoliticaNegociacao(n);

            // indice da tentativa atual por tag (0 = preferida — fast-path)
            int[] idx = new int[n];
            for (int k = 0; k < n; ++k)
            {
                // A tag starts from iaPartida only when iaOrdem is nonzero and iaPartida is
                // positive; for example iaOrdem 1 and iaPartida 3 gives a start index of 3,
                // otherwise 0.
                idx[k] = (posicionadas[k].iaOrdem != 0 && posicionadas[k].iaPartida > 0) ? posicionadas[k].iaPartida : 0;
            }
            // Union-Find por cluster conflitante.
            var pai = new int[n];
            for (int k = 0; k < n; ++k) pai[k] = k;
            // Finds the root with path compression. pai lives across all rounds, so clusters only
            // grow: tags once joined stay in the same component even after they stop colliding.
            int raiz(int x) { return pai[x] == x ? x : (pai[x] = raiz(pai[x])); }

            // Memorando: a rodada de refinamento so (re)avalia clusters onde alguma tag recebeu
            // movimento — o resto e identico ao teste ja feito na rodada anterior.
            var laudoCombos = new System.Collections.Generic.List<System.Collections.Generic.HashSet<int>>();
            // laudoCombos holds clusters that a solver reported as terminal, and any later cluster
            // contained in one of them is skipped. fullyExhausted holds exhausted clusters, which
            // are skipped only when the exact same member set comes back.
            var fullyExhausted = new System.Collections.Generic.List<System.Collections.Generic.HashSet<int>>();
            long paresTestados = 0;
            int idxMov = 0;
            // The round cap is at least 10; for example n = 4 gives 10 and n = 25 gives 25.
            int maxCiclos = Math.Max(10, n);
            bool convergiu = false;

            // relogio de parede da secao de negociacao (cfg coluna_negociacao_ms_vista)
            var esperaNego = System.Diagnostics.Stopwatch.StartNew();
            // A negative config value is clamped to 0, and 0 turns off both wall-clock checks in
            // the loop; the default is 300000 ms.
            long limiarNego = Math.Max(0, LerIntCfg("coluna_negociacao_ms_vista", 300000));
            bool estourouVista = false;
            int ciclo;
            // ciclo is declared outside the loop so that its final value survives. If every round
            // runs, it ends at maxCiclos + 1, which the ceiling check after the loop depends on.
            for (ciclo = 1; ciclo <= maxCiclos; ++ciclo)
            {
                if (limiarNego > 0 && esperaNego.ElapsedMilliseconds > limiarNego) { estourouVista = true; break; }
                // detectar clusters conflitantes e unir em Union-Find
                var moved = new bool[n];
                bool houveConflito = false;
                // Tests all n·(n−1)/2 pairs of current choices, for example 435 pairs when n = 30.
                for (int i = 0; i < n; i++)
                {
                    var ti = Universo(posicionadas[i])[idx[i]];
                    for (int j = i + 1; j < n; j++)
                    {
                        paresTestados++;
                        if (NegoChoque(ti, Universo(posicionadas[j])[idx[j]]))
                        {
                            int a = raiz(i), b = raiz(j);
                            // A collision merges the two roots, so transitively colliding tags end
                            // up in one cluster.
                            if (a != b) pai[a] = b;
                            moved[i] = moved[j] = true;
                            houveConflito = true;
                        }
                    }
                }
                // A round with no collision means every current choice is compatible, and only
                // that case counts as converged.
                if (!houveConflito)
                {
                    convergiu = true;
                    break;
                }

                // agrupa por cluster e aplica greedy/backtracking onde preciso
                var porComp = new Dictionary<int, List<int>>();
                var compSuja = new HashSet<int>();
                // Groups tags by root. A component is dirty if any member collided this round;
                // only dirty components are solved again, and results for the others stay as they
                // were.
                for (int i = 0; i < n; i++)
                {
                    int r = raiz(i);
                    if (!porComp.TryGetValue(r, out var l)) { l = new List<int>(); porComp[r] = l; }
                    l.Add(i);
                    if (moved[i]) compSuja.Add(r);
                }

                bool maisMovimento = false;
                // Speculative results are computed for the whole round before the per-cluster
                // loop, from a copy of the current pair count.
                var especuladas = EspecularRodadaColuna(posicionadas, porComp, compSuja, laudoCombos, fullyExhausted, idx, paresTestados);
                _prog.NegociacaoRodada(ciclo, maxCiclos, porComp, compSuja);
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                foreach (var kvp in porComp)
                {
                    var comp = kvp.Value;
                    if (comp.Count < 2) continue;        // tags isoladas: ficam com a preferida
                    if (!compSuja.Contains(kvp.Key)) continue;   // memorando: cluster intacto, resultado intacto
                    _prog.NegociacaoGrupo(comp.Count);
                    Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();

                    bool jaLaudado = false;
                    // Skips a cluster whose members all lie inside a set already solved
                    // terminally.
                    foreach (var con in laudoCombos) { bool contido = true; foreach (var m in comp) if (!con.Contains(m)) { contido = false; break; } if (contido) { jaLaudado = true; break; } }
                    if (jaLaudado) continue;
                    bool jaEsgotado = false;
                    // An exhausted set matches only when the sizes are equal and every member is
                    // present.
                    foreach (var con in fullyExhausted) { if (con.Count == comp.Count) { bool igual = true; for (int k = 0; k < comp.Count; k++) if (!con.Contains(comp[k])) { igual = false; break; } if (igual) { jaEsgotado = true; break; } } }
                    if (jaEsgotado) continue;
                    // This break leaves only the cluster loop. If something moved, the next
                    // round's check at its start ends the outer loop.
                    if (limiarNego > 0 && esperaNego.ElapsedMilliseconds > limiarNego) { estourouVista = true; break; }

                    // Sorting makes the member order deterministic, and the solvers' choice arrays
                    // are indexed in this order (escolha[k] belongs to comp[k]).
                    comp.Sort();
                    var usado = UsarEspeculadoColuna(especuladas, kvp.Key, comp, idx, ref paresTestados, out bool resolveu, out bool esgot);
                    // A negative speculated value means there is no usable speculation, so the
                    // cluster is solved directly. The returned count of moved tags feeds the
                    // totals and decides whether another round is needed.
                    int idxTags = usado < 0 ? (NEGO_INCREMENTAL ? ResolverClusterIncremental(posicionadas, comp, idx, ref paresTestados, out resolveu, out esgot)
                                                                : ResolverClusterNegociacao(posicionadas, comp, idx, ref paresTestados, out resolveu, out esgot)) : usado; idxMov += idxTags; maisMovimento |= idxTags > 0;
                    if (resolveu) laudoCombos.Add(new System.Collections.Generic.HashSet<int>(comp));
                    if (esgot) fullyExhausted.Add(new System.Collections.Generic.HashSet<int>(comp));
                }
                // If no cluster changed any index this round, more rounds would only repeat the
                // same tests.
                if (!maisMovimento) break; // mínimos locais idle
            }
            relNego.Stop();
            if (estourouVista)
                NegLog($"  [NEGOCIA] CORTADA pelo RELOGIO DA VISTA ({limiarNego} ms de parede, cfg coluna_negociacao_ms_vista) na rodada {ciclo} - ficam as escolhas de agora (as melhores achadas ate aqui)");
            _prog.NegociacaoFim();
            LogParaleloColuna();
            // The ceiling message appears only when the loop ran all rounds without converging,
            // not when it stopped early because of the clock or because nothing moved.
            if (!convergiu && ciclo > maxCiclos)
                NegLog($"  [NEGOCIA] TETO de {maxCiclos} rodadas atingido — pode restar conflito nao resolvido (ver movimentos acima)");

            // aplica a escolha vencedora (move posições das TubeEntry & recompõe coisas)
            for (int k = 0; k < n; ++k)
            {
                // Any nonzero index is applied, including a tag that kept its iaPartida start.
                if (idx[k] == 0) continue; // mantém a tentativa 0 (já em posicionadas)
                var pc = posicionadas[k];
                var nova = Universo(pc)[idx[k]];
                var t = pc.entry;
                NegLog($"  [NEGOCIA] mov coluna {pc.Id}: idx 0->{idx[k]}  {NegPosMm(Universo(pc)[0], t)}->{NegPosMm(nova, t)}mm  nota {Universo(pc)[0].nota}->{nova.nota}  leader {Universo(pc)[0].leaderMm:F1}->{nova.leaderMm:F1}mm");

                t.uTag = nova.u;
                t.vTag = nova.v;
                // The side is derived from the chosen u compared with the pipe's u: a smaller u
                // gives ESQ, an equal or larger u gives DIR.
                t.lado = (nova.u < t.uPipe) ? "ESQ" : "DIR";
                t.leaderVertical = nova.rot.leaderVertical;
                t.vToque = nova.rot.vToque;

                // também atualiza posicionadas (para logs posteriores)
                pc.uTag = nova.u;
                pc.vTag = nova.v;
                pc.rot = nova.rot;
                pc.nota = nova.nota;
                pc.leaderMm = nova.leaderMm;
                pc.distMm = nova.distMm;
                pc.densidade = nova.densidade;
                // sincroniza tambem a tupla da lista separada (posicao da escolha vencedora)
                for (int ti2 = 0; ti2 < tagsPosicionadas.Count; ti2++) if (ReferenceEquals(tagsPosicionadas[ti2].Tubo, t)) { tagsPosicionadas[ti2] = (nova.u, nova.v, t); break; }
            }
            // Receives the final idx after all positions have been written.
            IAPosEscolhasColuna(posicionadas, idx);

            // Math.Min corrects the round count, because ciclo overshoots by one when every round
            // has run.
            NegLog($"  [NEGOCIA] fim: {Math.Min(ciclo, maxCiclos)} rodada(s), {idxMov} movimento(s), {paresTestados} par(es) testado(s), {relNego.ElapsedMilliseconds}ms{ (convergiu ? " — SEM conflito restante entre as novas" : " — com conflito residual (ver logs de cluster)") }");
            // The zero guards keep the percentages from dividing by zero when there were no
            // conflicts.
            if (_chqTestes > 0)
                NegLog($"  [CHOQUE] {_chqTestes:N0} teste(s) reais, {_chqConflitos:N0} conflito(s) ({(double)_chqConflitos / _chqTestes:P1}) | SO cabeca x cabeca: {_chqSoCabeca:N0} ({(_chqConflitos > 0 ? (double)_chqSoCabeca / _chqConflitos : 0):P1} dos conflitos — elegiveis ao raio) | com leader: {_chqComLeader:N0} ({(_chqConflitos > 0 ? (double)_chqComLeader / _chqConflitos : 0):P1} — raio NAO se aplica)");
            LogHerancaDaVista();
        }

        // negociacao de um cluster por ESCADA de janelas: alarga a janela de tentativas ate achar
        // uma combinacao LIVRE e continua enquanto ela melhora; relogio e teto de pares cortam a busca.
        private int ResolverClusterNegociacao(List<ColunaPosicionada> cols, List<int> comp, int[] idx, ref long paresTestados, out bool terminal, out bool esgotado)
        {
            // terminal is set only when the full candidate fan was searched and shown to have no
            // free combination. esgotado is set when a budget or time cut with no record led to a
            // fallback that also found no free combination.
            terminal = false;
            esgotado = false;
            int n = comp.Count;
            var relogio = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego("coluna", n);
            long paresInicio = paresTestados;
            string idsCluster = string.Join(",", comp.Select(c => cols[c].Id));

            int maxLeque = 0;
            // maxLeque is the largest candidate count among the members, and the window never
            // grows beyond it.
            for (int k = 0; k < n; k++) maxLeque = Math.Max(maxLeque, Universo(cols[comp[k]]).Count);
            int janela = Math.Max(1, NEGO_JANELA);
            int[] escolha = null;
            bool livre = false;
            bool estourouOrcamento = false;
            int violacoes = 0;
            // The node budget is at least 1000. The time limit adds NEGO_MS_POR_TAG for each
            // member beyond four and is capped by NEGO_MS_TETO_ABS; for example n = 7 gives
            // NEGO_MS_CLUSTER + 3·NEGO_MS_POR_TAG.
            int orcamento = Math.Max(1000, NEGO_ORCAMENTO);
            int msLimite = NEGO_MS_CLUSTER + Math.Max(0, n - 4) * NEGO_MS_POR_TAG;
            Artemis.BackEnd.Detalhamento.RelogioMotor.ContextoNego("coluna", n);
            if (msLimite > NEGO_MS_TETO_ABS) msLimite = NEGO_MS_TETO_ABS;

            // recorde: melhor combinacao LIVRE achada ate aqui
            int[] recorde = null;
            // The record fields start at their maximum values, so the first free combination
            // always becomes the record.
            int recNota = int.MaxValue;
            double recDist = double.MaxValue;
            int recFaixa = int.MaxValue;
            int recSomaFaixa = int.MaxValue;
            int recForaCrop = int.MaxValue;

            // memo de pares por (membro a, membro b): 1 = conflita, 2 = livre
            var memo = new Dictionary<int, byte>[n, n];
            long pares = paresTestados;
            // The ceiling is absolute: it sits at least 100000 fresh pair tests above the count
            // passed in.
            long tetoPares = pares + Math.Max(100000, NEGO_ORC_PARES);
            bool paresEstourados = false;
            long chamadasAresta = 0;
            Func<int, int, int, int, bool> conflita = (ma, pa, mb, pb) =>
            {
                chamadasAresta++;
                // Checks for cancellation and abort every 16384 edge queries, so long searches can
                // still be interrupted.
                if ((chamadasAresta & 16383L) == 0)
                {
                    Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                    ConferirAbortoColuna();
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                }
                // Putting the members in order lets (a,b) and (b,a) share one memo cell.
                if (ma > mb)
                {
                    int tm = ma; ma = mb; mb = tm;
                    int tp = pa; pa = pb; pb = tp;
                }
                var celulas = memo[ma, mb];
                if (celulas == null) { celulas = new Dictionary<int, byte>(); memo[ma, mb] = celulas; }
                // The key is unique because pb is always less than the candidate count of mb; for
                // example with 12 candidates, pa = 2 and pb = 5 give 29.
                int chave = pa * Universo(cols[comp[mb]]).Count + pb;
                if (celulas.TryGetValue(chave, out byte visto)) return visto == 1;
                // Only cache misses count toward the pair total and the ceiling.
                pares++;
                if (pares > tetoPares) paresEstourados = true;
                bool choca = NegoChoque(Universo(cols[comp[ma]])[pa], Universo(cols[comp[mb]])[pb]);
                // A stored 1 means conflict and 2 means free; a missing key means the pair has not
                // been tested.
                celulas[chave] = choca ? (byte)1 : (byte)2;
                return choca;
            };

            while (true)
            {
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                int[] tam = new int[n];
                // Each member only sees its first janela candidates; for example janela 3 and a
                // member with 2 candidates gives 2.
                for (int k = 0; k < n; k++) tam[k] = Math.Min(janela, Universo(cols[comp[k]]).Count);
                bool[][] MatrizViva()
                {
                    var mz = new bool[n][];
                    for (int k = 0; k < n; k++)
                    {
                        mz[k] = new bool[tam[k]];
                        for (int p = 0; p < tam[k]; p++) mz[k][p] = true;
                    }
                    return mz;
                }
                // MatrizViva returns a new all-live matrix each time, so pruning one copy does not
                // affect the fallback searches.
                bool[][] vivo = MatrizViva();

                // poda: tentativa sem nenhuma vizinha livre em algum membro sai da janela
                bool mudou = true;
                bool vazio = false;
                while (mudou && !vazio && !paresEstourados)
                {
                    mudou = false;
                    for (int a = 0; a < n && !vazio && !paresEstourados; a++)
                    {
                        int vivos = 0;
                        for (int pa = 0; pa < tam[a] && !paresEstourados; pa++)
                        {
                            if (!vivo[a][pa]) continue;
                            bool apoiada = true;
                            for (int b = 0; b < n && apoiada; b++)
                            {
                                if (b == a) continue;
                                bool temApoio = false;
                                for (int pb = 0; pb < tam[b] && !temApoio; pb++)
                                    if (vivo[b][pb] && !conflita(a, pa, b, pb)) temApoio = true;
                                apoiada = temApoio;
                            }
                            if (!apoiada) { vivo[a][pa] = false; mudou = true; }
                            else vivos++;
                        }
                        // A member left with no live candidate proves that this window cannot hold
                        // a free combination.
                        if (vivos == 0) vazio = true;
                    }
                }

                // When the time or pair budget runs out, the record is used if there is one.
                // Otherwise a final search runs over the unpruned window with a separate clock.
                if (paresEstourados || relogio.ElapsedMilliseconds > msLimite)
                {
                    if (recorde != null)
                    {
                        escolha = recorde;
                        livre = true;
                        violacoes = 0;
                        estourouOrcamento = true;
                        break;
                    }
                    bool[][] todas = MatrizViva();
                    var relFinal = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
                    // The final search gets at least 2000 ms, or a tenth of the cluster limit if
                    // that is larger.
                    int msFinal = Math.Max(2000, msLimite / 10);
                    int[] sementeFinal = SeedGreedyLivre(comp, cols, todas, tam, conflita);
                    escolha = BuscarMelhorCombinacao(comp, cols, todas, tam, conflita, false, orcamento, sementeFinal, relFinal, msFinal, out livre, out violacoes, out _, int.MaxValue, -1, -1, true, null, null, null);
                    estourouOrcamento = true;
                    esgotado = !livre;
                    break;
                }

                bool provadoSemLivre = vazio;
                bool achouLivre = false;
                bool melhorou = false;
                if (!vazio)
                {
                    // Seeds the search with the record when there is one, so that wider windows
                    // start from the best free combination found so far.
                    int[] semente = recorde ?? SeedGreedyLivre(comp, cols, vivo, tam, conflita);
                    bool truncou = false;
                    int[] combo = null;
                    // Search by rank layers runs only before the first record. When it returns a
                    // result, truncou is set, so its result never counts as proof of absence.
                    if (NEGO_BOTTOMUP && recorde == null)
                    {
                        combo = BuscarPorCamadasDeRank(comp, cols, vivo, tam, conflita, orcamento, relogio, msLimite, out bool livreCamadas, out int violCamadas);
                        if (combo != null)
                        {
                            livre = livreCamadas;
                            violacoes = violCamadas;
                            truncou = true;
                        }
                    }
                    if (combo == null)
                        combo = BuscarMelhorCombinacao(comp, cols, vivo, tam, conflita, true, orcamento, semente, relogio, msLimite, out livre, out violacoes, out truncou, int.MaxValue, -1, -1, true, null, null, null);
                    if (combo != null && livre)
                    {
                        // Sums the cost fields over the chosen candidates. For leader bands it
                        // keeps both the largest band and the total, and CmpCusto compares them
                        // against the record.
                        int nota = 0;
                        double dist = 0;
                        int maiorFaixa = 0;
                        int somaFaixa = 0;
                        int foraCrop = 0;
                        for (int k = 0; k < n; k++)
                        {
                            var pt = Universo(cols[comp[k]])[combo[k]];
                            nota += pt.nota;
                            dist += pt.distMm;
                            foraCrop += pt.foraCrop;
                            int faixa = FaixaLeader(pt.leaderMm);
                            if (faixa > maiorFaixa) maiorFaixa = faixa;
                            somaFaixa += faixa;
                        }
                        if (recorde == null || CmpCusto(0, foraCrop, nota, maiorFaixa, somaFaixa, dist, 0, recForaCrop, recNota, recFaixa, recSomaFaixa, recDist) < 0)
                        {
                            string motivo = recorde == null ? "1a livre" : string.Format("melhorou de nota {0}/faixa {1}/dist {2:F1}", recNota, recFaixa, recDist);
                            recorde = combo;
                            recNota = nota;
                            recDist = dist;
                            recFaixa = maiorFaixa;
                            recSomaFaixa = somaFaixa;
                            recForaCrop = foraCrop;
                            melhorou = true;
                            NegLog(string.Format("  [NEGOCIA] cluster [{0}] janela {1}: combinacao LIVRE ({2}) -> nota {3}, maior faixa {4}, dist {5:F1}mm; CONTINUA alargando para procurar melhor", idsCluster, janela, motivo, nota, maiorFaixa, dist));
                        }
                        achouLivre = true;
                    }
                    // Absence is only proved when the search finished without truncation.
                    provadoSemLivre = !truncou;
                }

                // At the full window: the record is used if there is one; otherwise, if absence
                // was not proved, the same window is retried with double the budget.
                if (janela >= maxLeque)
                {
                    if (recorde != null)
                    {
                        escolha = recorde;
                        livre = true;
                        violacoes = 0;
                        NegLog(string.Format("  [NEGOCIA] cluster [{0}] escada COMPLETA (leque inteiro = {1}): melhor combinacao LIVRE tem nota {2}, dist {3:F1}mm", idsCluster, janela, recNota, recDist));
                        break;
                    }
                    if (!provadoSemLivre)
                    {
                        // The threshold keeps the doubling from overflowing int; for example
                        // 600000 becomes 1200000, and anything at or above 1073741823 becomes
                        // int.MaxValue.
                        orcamento = orcamento >= 1073741823 ? int.MaxValue : orcamento * 2;
                        NegLog(string.Format("  [NEGOCIA] cluster [{0}] leque INTEIRO ({1}) sem combinacao livre e sem prova -> orcamento DOBRADO para {2} nos (tentando mais)", idsCluster, janela, orcamento));
                        continue;
                    }
                    // With absence proved, the search takes the combination with the fewest
                    // violations over the whole fan and marks the cluster terminal.
                    bool[][] todas = MatrizViva();
                    var relFinal = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
                    int msFinal = Math.Max(2000, msLimite / 10);
                    escolha = BuscarMelhorCombinacao(comp, cols, todas, tam, conflita, false, orcamento, SeedGreedyLivre(comp, cols, todas, tam, conflita), relFinal, msFinal, out livre, out violacoes, out _, int.MaxValue, -1, -1, true, null, null, null);
                    terminal = true;
                    break;
                }

                // Once a record exists, a window that does not beat it stops the ladder.
                if (recorde != null && !melhorou)
                {
                    escolha = recorde;
                    livre = true;
                    violacoes = 0;
                    NegLog(string.Format("  [NEGOCIA] cluster [{0}] janela {1} NAO melhorou o recorde (nota {2}, dist {3:F1}mm) -> PARA de alargar", idsCluster, janela, recNota, recDist));
                    break;
                }

                // Before the first free combination the window grows by NEGO_JANELA, and
                // afterwards by NEGO_PASSO_POS_LIVRE, capped at maxLeque; for example window 4,
                // step 2 and fan 5 gives 5.
                int passo = recorde == null ? Math.Max(1, NEGO_JANELA) : Math.Max(1, NEGO_PASSO_POS_LIVRE);
                int novaJanela = Math.Min(maxLeque, janela + passo);
                if (!achouLivre)
                    NegLog(string.Format("  [NEGOCIA] cluster [{0}] janela {1} sem combinacao livre ({2}) -> alarga para {3}", idsCluster, janela, provadoSemLivre ? "ausencia PROVADA na janela" : "orcamento estourou — ausencia NAO provada", novaJanela));
                janela = novaJanela;
            }

            // Passes the updated count back to the caller, including the fresh tests made by the
            // fallback searches.
            paresTestados = pares;
            int movimentos = 0;
            if (escolha != null)
            {
                for (int k = 0; k < n; k++)
                {
                    // Only changed indices are written and counted, so an unchanged best choice
                    // returns 0.
                    if (idx[comp[k]] != escolha[k])
                    {
                        idx[comp[k]] = escolha[k];
                        movimentos++;
                    }
                }
            }
            relogio.Stop();

            string desfecho;
            if (livre)
                desfecho = string.Format("combinacao LIVRE, {0} movimento(s)", movimentos);
            else if (estourouOrcamento)
                desfecho = string.Format("orcamento estourado (esgotamento NAO provado) — aplicada a melhor achada ({0} violacao(oes)), {1} movimento(s); aumentar coluna_negociacao_orcamento(_pares) pode destravar", violacoes == int.MaxValue ? -1 : violacoes, movimentos);
            else
                desfecho = string.Format("SEM combinacao livre no leque inteiro (PROVADO) — aplicada a de menos violacoes ({0}), {1} movimento(s)", violacoes == int.MaxValue ? -1 : violacoes, movimentos);
            // A violation count of int.MaxValue is shown as −1 in the outcome message.
            NegLog(string.Format("  [NEGOCIA] cluster [{0}] k={1} janela={2}: {3} par(es), {4} celula(s) memoizada(s), {5}ms -> {6}",
                idsCluster, n, Math.Min(janela, maxLeque), paresTestados - paresInicio, CelulasMemo(memo, n), relogio.ElapsedMilliseconds, desfecho));
            // The caller adds this to its movement total, and a zero from every cluster ends the
            // outer rounds.
            return movimentos;
        }
    }
}
