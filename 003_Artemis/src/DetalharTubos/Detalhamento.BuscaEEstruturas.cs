/*
 * Part of the pipe-detailing command: it holds the small value types and helper classes used while
 * placing tags on pipes, and the step that commits the negotiated tag arrangement.
 * GravarEscolhaFinal turns each queued item's chosen possibility, or its greedy START placement,
 * into a plan in entries; if building those plans throws, it restores the placed-tag lists from a
 * snapshot. BuscaNegoTubo carries the shared state of the negotiation search: a layered cache of
 * pairwise collision verdicts, stop criteria and the best free combination found so far. The
 * remaining classes are predicate holders, a sub-transaction wrapper that moves tag heads, a
 * parameter reader and a collector of existing tags.
 */
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        private struct LinhaDaNotaTubo
        {
            public int peso;
            public string tipo;
            public long id;
            public bool daRodada;
        }

        private struct RectTag { public double u, v, hu, hv; public bool leader; }

        private sealed partial class GravacaoEscolhaFinal
        {
            /// <summary>
            /// Picks the negotiated choice when negociou is set and otherwise the START plan of
            /// every queued item. It then reclassifies engine classes, runs the final checks,
            /// counts overlapping envelopes among the chosen possibilities and writes a one-line
            /// summary.
            /// </summary>
            internal void GravarEscolhaFinal()
            {
                // Remembers how many entries existed before this call, so the fallback removes
                // only the plans this method appended.
                int cT = entries.Count;
                // Both lists are copied before anything is cleared; their elements are value
                // types, so the snapshots stay intact when the originals are rebuilt.
                var tagsAntesGravar = new List<(double uMin, double vMin, double uMax, double vMax, long dono)>(dono._tagsColocadas);
                var tagsAntesGravarObb = new List<Detalhamento.ObbTagColocadaTubo>(dono._tagsColocadasObb);
                int trocas = 0, soLeader = 0, empilhadaAposNeg = 0, soLeaderObstaculo = 0;
                var possEscolhidas = new List<Detalhamento.PossibilidadeTagTubo>();
                if (negociou)
                {
                    try
                    {
                        // Emptied before the final plans are built; the summary below reports this
                        // list as rebuilt from the final choice.
                        dono._tagsColocadas.Clear();
                        foreach (var it in fila)
                        {
                            // Items without a START get no tag at all; they are reported under
                            // semTag in the summary.
                            if (it.Start == null) continue;
                            var p = it.Start;
                            Detalhamento.Plano novo;
                            // A non-negative idx selects an option from leque; with no choice the
                            // START's own fields are reused unchanged.
                            if (it.Esc != null && it.Esc.idx >= 0)
                            {
                                var escolhida = it.Esc.leque[it.Esc.idx];
                                novo = dono.MontarPlano(
                                    p.Pipe, escolhida.sym != null ? escolhida.sym.Sym : null,
                                    escolhida.u, escolhida.v,
                                    p.UPipe, p.VPipe, p.RefPt,
                                    escolhida.w, escolhida.h,
                                    p.DuDir, p.DvDir,
                                    escolhida.offU, escolhida.offV, escolhida.aabbHU, escolhida.aabbHV);
                                novo.ForcarLeader = escolhida.comLeader;
                                // Offset marking and middle registration happen only for phase-1
                                // options, and the middle registration only when altura is "meio".
                                if (escolhida.fase == 1)
                                    dono.MarcarOffsetNoPlanoTubo(novo, escolhida.sym);
                                if (escolhida.altura == "meio" && escolhida.fase == 1)
                                    dono.RegistrarMeioDoPlanoD343(novo, dono.IgnorarDoMeioJaCalculadoD343(it.Esc.ignorar, escolhida.w));
                                // Counts items whose final index differs from the starting one,
                                // e.g. idxPartida 0 and idx 3 adds one to trocas.
                                if (it.Esc.idx != it.Esc.idxPartida) trocas++;
                                if (escolhida.comLeader) soLeader++;
                                if (escolhida.nota > 0) soLeaderObstaculo++;
                                if (escolhida.notaLeader > 0) empilhadaAposNeg++;
                                // This list feeds the final overlap count below.
                                possEscolhidas.Add(escolhida);
                                // The starting option is passed only when idxPartida is a valid
                                // index into leque; otherwise null is passed.
                                dono.IAPosGravarEscolha(it.Esc.id, escolhida,
                                    it.Esc.idxPartida >= 0 && it.Esc.idxPartida < it.Esc.leque.Count
                                        ? it.Esc.leque[it.Esc.idxPartida] : null);
                                // Links the built plan back to the possibility it came from.
                                dono._possDoPlanoTubo[novo] = escolhida;
                            }
                            else
                            {
                                // Without a negotiated choice, the plan copies the START's
                                // geometry and then its leader, offset, model, direction and group
                                // settings.
                                novo = dono.MontarPlano(
                                    p.Pipe, p.Sym,
                                    p.UTag, p.VTag,
                                    p.UPipe, p.VPipe, p.RefPt,
                                    p.TagW, p.TagH,
                                    p.DuDir, p.DvDir,
                                    p.HeadOffU, p.HeadOffV, p.AabbHalfU, p.AabbHalfV);
                                novo.ForcarLeader = p.ForcarLeader;
                                novo.OffsetMm = p.OffsetMm;
                                novo.Modelo = p.Modelo;
                                novo.OffsetSentido = p.OffsetSentido;
                                dono.CopiarGrupoDoPlanoTubo(p, novo);
                            }
                            entries.Add(novo);
                        }
                    }
                    catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
                    catch (Exception exN)
                    {
                        // Fallback: the tags stay on the START (greedy) placement, restoring the state from the snapshot above.
                        negociou = false;
                        // Every column returns to its starting index, so the column state matches
                        // the START placements being kept.
                        foreach (var c in cols) c.idx = c.idxPartida;
                        dono._possDoPlanoTubo.Clear();
                        dono._tagsColocadas.Clear();
                        dono._tagsColocadas.AddRange(tagsAntesGravar);
                        dono._tagsColocadasObb.Clear();
                        dono._tagsColocadasObb.AddRange(tagsAntesGravarObb);
                        // Truncates only the plans added above, e.g. cT = 5 and three plans
                        // appended removes the range starting at 5 with count 3.
                        if (entries.Count > cT) entries.RemoveRange(cT, entries.Count - cT);
                        // Zeroed so the summary does not report counts from the abandoned attempt.
                        trocas = soLeader = empilhadaAposNeg = soLeaderObstaculo = 0;
                        possEscolhidas.Clear();
                        Detalhamento.LogTubo("  [NEGOCIA-TUBO] FALHOU ao montar o Plano da escolha final " +
                            $"({exN.GetType().Name}: {exN.Message}) - as tags ficaram no START (o guloso), que e valido.");
                    }
                }
                // Runs both when no negotiation happened and after the fallback has cleared
                // negociou.
                if (!negociou)
                {
                    foreach (var it in fila) if (it.Start != null) entries.Add(it.Start);
                }
                dono._negociouTubo = negociou;
                if (negociou)
                {
                    foreach (var it in fila)
                    {
                        // Engine reclassification needs both a start and a final index; items
                        // lacking either are skipped.
                        if (it.Start == null || it.Esc == null || it.Esc.idx < 0 || it.Esc.idxPartida < 0) continue;
                        dono.TrocarClasseDoMotorTubo(it.Esc.leque[it.Esc.idxPartida],
                            it.Esc.leque[it.Esc.idx]);
                    }
                    dono.ConferirEscolhaFinalTubo(cols);
                    dono.LogMedidaDasTagsTubo(fila);
                }
                else
                    foreach (var it in fila)
                        if (it.Start != null)
                            dono.ConferirNotaEscolhida(it.Start);
                // Pairwise test over the chosen possibilities only, so it is zero without
                // negotiation; four choices mean six pair tests.
                int cruzamentosDepois = 0;
                for (int i = 0; i < possEscolhidas.Count; i++)
                    for (int j = i + 1; j < possEscolhidas.Count; j++)
                    {
                        var A = possEscolhidas[i]; var B = possEscolhidas[j];
                        if (Detalhamento.AabbSeCruzam(A.u, A.v, A.aabbHU, A.aabbHV, B.u, B.v, B.aabbHU, B.aabbHV))
                            cruzamentosDepois++;
                    }
                dono._prog.Inserir();
                string resSum =
                    $"  [NEGOCIA-TUBO] plano: {entries.Count} tubo(s) com tag ({trocas} com a escolha TROCADA pela negociacao, {soLeader} com leader, {soLeaderObstaculo} sobre obstaculo estatico - nota > 0, {empilhadaAposNeg} com a linha de chamada sobre obstaculo estatico) | {semTag} sem tag (sem START: fica sem tag, como hoje) | {(negociou ? "_tagsColocadas REFEITO com a escolha final" : "SEM negociacao: os START ficam")} | pares de ENVOLVENTES que se sobrepoem no arranjo final: {cruzamentosDepois} (o juiz e o ORIENTADO; o PLANEJADO do [TUBO-CHOQUE] conta o orientado desde 26/09, D-116) | [TUBO-MOTOR] e [NOTA-TUBO] contam a escolha FINAL ({dono._motorClasseTrocada} tubo(s) mudaram de classe fase 1 pref/fallback/fase 2)";
                Detalhamento.LogTubo(resSum);
                dono.IAPosSombraFim();
            }
        }
        /// <summary>
        /// Search state for negotiating tag positions. ChocaPar answers whether two possibilities
        /// collide, asking in turn an L1 byte matrix, the shared per-component memo, the thread's
        /// own layer and finally the judge. The other members decide when to stop and keep the best
        /// combination accepted so far.
        /// </summary>
        private sealed class BuscaNegoTubo
        {
            public long consultas;
            public Artemis.BackEnd.Detalhamento.SondaClusterNego sonda;
            public long novas;
            /// <summary>
            /// One byte matrix per ordered column pair, indexed ma * k + mb; a cell holds 0 when
            /// unknown, 1 for a collision and 2 for no collision.
            /// </summary>
            public byte[][] l1;
            /// <summary>
            /// Per column, the number of possibility indices the L1 matrices cover; higher indices
            /// bypass L1.
            /// </summary>
            public int[] dimL1;
            public int k;
            /// <summary>
            /// Column pairs whose matrix did not fit within l1Teto, so allocation is not attempted
            /// again.
            /// </summary>
            public bool[] l1Sem;
            public long l1Bytes;
            public long l1Teto;
            public long l1Hits;
            public List<Detalhamento.PossibilidadeTagTubo>[] U;
            /// <summary>
            /// Per column-pair cache of the verdict dictionary, filled on the first query for that
            /// pair.
            /// </summary>
            public Dictionary<long, byte>[,] dPar;
            public List<int> comp;
            public Detalhamento.HerancaNegociacaoTubo h;
            public Detalhamento.CtxTarefaNegoTubo ctx;
            /// <summary>
            /// The current task's own verdict layer per column pair, used only when ctx is set.
            /// </summary>
            public Dictionary<long, byte>[,] oPar;
            public long pares;
            public long tetoPares;
            public bool paresEstourados;
            public Detalhamento dono;
            public Detalhamento.SecaoNegoTubo secao;
            public int msEstag;
            public Artemis.BackEnd.Detalhamento.RelogioMotor swc;
            public long msUltMelhoraEst;
            public int msTeto;
            public Func<bool> estagnou;
            /// <summary>
            /// Best accepted combination, one possibility index per column; the ml fields hold its
            /// cost.
            /// </summary>
            public int[] melhorLivre;
            public int mlNota, mlPenal, mlMaxFx, mlSomaFx;
            public double mlDist;
            public Detalhamento.EstatisticaBuscaNegoTubo estT0;
            public string viaT0;
            public Artemis.BackEnd.Detalhamento.ParadaRendimentoNego paradaT4;
            public List<Detalhamento.EscolhaTuboNego> cols;
            /// <summary>
            /// Returns true when possibilities pa of column ma and pb of column mb collide, taking
            /// the first memo level that holds a verdict and publishing the judge's result back
            /// into the levels that have room.
            /// </summary>
            internal bool ChocaPar(int ma, int pa, int mb, int pb)
            {
                consultas++;
                // The mask leaves bit 256 clear, so this fires when consultas mod 16384 is 0 or
                // 256: at 0 it checks for cancellation and opens a sample, at 256 it closes it;
                // e.g. 16384 opens and 16640 closes.
                if ((consultas & 16127L) == 0)
                {
                    if ((consultas & 256L) == 0)
                    {
                        Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                        sonda.AbrirAmostra(novas);
                    }
                    else
                        sonda.FecharAmostra(novas);
                }
                // Ordering the columns makes the lookup symmetric: ChocaPar(3, 7, 1, 2) is handled
                // as (1, 2, 3, 7).
                if (ma > mb) { int tx = ma; ma = mb; mb = tx; int ty = pa; pa = pb; pb = ty; }
                byte[] l1Linha = null;
                int l1Pos = -1;
                if (l1 != null && pa < dimL1[ma] && pb < dimL1[mb])
                {
                    int fL = ma * k + mb;
                    l1Linha = l1[fL];
                    if (l1Linha == null && !l1Sem[fL])
                    {
                        // A row costs one byte per index pair, e.g. 40 by 50 possibilities need
                        // 2000 bytes; past l1Teto the pair is marked in l1Sem instead.
                        long bLin = (long)dimL1[ma] * (long)dimL1[mb];
                        if (l1Bytes + bLin <= l1Teto)
                        {
                            l1Linha = new byte[bLin];
                            l1[fL] = l1Linha;
                            l1Bytes += bLin;
                        }
                        else
                            l1Sem[fL] = true;
                    }
                    if (l1Linha != null)
                    {
                        // Row-major cell: row pa, column pb, width dimL1[mb].
                        l1Pos = pa * dimL1[mb] + pb;
                        byte l1Status = l1Linha[l1Pos];
                        // 0 = not published yet -> continues below; 1/2 = memoized verdict.
                        if (l1Status != 0) { l1Hits++; return l1Status == 1; }
                    }
                }
                var A = U[ma][pa]; var B = U[mb][pb];
                var dParAB = dPar[ma, mb];
                // Found once per column pair. Without ctx a missing dictionary is created and
                // stored in the shared memo; with ctx the shared memo is left alone and
                // MemoVazioNegoTubo is used.
                if (dParAB == null)
                {
                    // Component pair key, e.g. N = 100 with components 3 and 7 gives 307.
                    long chaveComp = (long)comp[ma] * h.N + comp[mb];
                    if (!h.Memo.TryGetValue(chaveComp, out dParAB))
                    {
                        if (ctx == null)
                        {
                            dParAB = new Dictionary<long, byte>();
                            h.Memo[chaveComp] = dParAB;
                        }
                        else
                            dParAB = Detalhamento.MemoVazioNegoTubo;
                    }
                    dPar[ma, mb] = dParAB;
                }
                // Pair key within the component pair, e.g. Tamanho 20 with idNego 4 and 9 gives
                // 89.
                long chave = (long)A.idNego * h.Tamanho[comp[mb]] + B.idNego;
                byte r;
                if (dParAB.TryGetValue(chave, out r))
                {
                    // A memo hit is also copied into L1 so the next query for this cell returns
                    // there.
                    if (l1Pos >= 0) l1Linha[l1Pos] = r;
                    return r == 1;
                }
                Dictionary<long, byte> trdL2 = null;
                // In a parallel task, verdicts computed earlier by this task live in its own layer
                // and are checked before calling the judge.
                if (ctx != null) { trdL2 = oPar[ma, mb]; if (trdL2 != null && trdL2.TryGetValue(chave, out r)) { if (l1Pos >= 0) l1Linha[l1Pos] = r; return r == 1; } }
                // 'pares' counts RAW PAIR decisions; 'novas' counts FIRST ACHIEVEMENTS of the judge.
                pares++; novas++;
                // Passing tetoPares raises a flag that DeveParar and DevePararNaSecao read to end
                // the search.
                if (pares > tetoPares) paresEstourados = true;
                var t0 = Artemis.BackEnd.Detalhamento.SondaClusterNego.Agora();
                bool decisao = dono.NegoChoqueTubo(A, B);
                sonda.FimJuiz(t0);
                // Encoded to match the L1 convention, leaving 0 free for unknown.
                r = decisao ? (byte)1 : (byte)2;
                if (ctx == null)
                {
                    // Single-threaded: the verdict is kept only while h.Celulas is under
                    // CelulasMax, and L1 is written only when it is kept; otherwise NaoGuardadas
                    // counts the loss.
                    if (h.Celulas < h.CelulasMax) { dParAB[chave] = r; h.Celulas++; if (l1Pos >= 0) l1Linha[l1Pos] = r; }
                    else h.NaoGuardadas++;
                    return decisao;
                }
                // Parallel: each new cell reserves a slot with an atomic increment; the
                // reservation plus CelulasFoto must stay within CelulasMax for the verdict to be
                // stored in this task's layer.
                if (secao.CelulasFoto + Interlocked.Increment(ref secao.Reservadas) <= secao.CelulasMax)
                {
                    // The task's layer for this pair is created on demand and registered both in
                    // ctx.Camada under the component key and in oPar.
                    if (trdL2 == null)
                    {
                        trdL2 = new Dictionary<long, byte>();
                        ctx.Camada[(long)comp[ma] * h.N + comp[mb]] = trdL2;
                        oPar[ma, mb] = trdL2;
                    }
                    trdL2[chave] = r; ctx.CelulasNovas++;
                    if (l1Pos >= 0) l1Linha[l1Pos] = r;
                }
                else
                {
                    // Over budget, a single section still registers an empty layer for the pair
                    // unless the flag forbids it; the verdict itself is not stored and Recusadas
                    // counts it.
                    if (secao.Unico && trdL2 == null && !Detalhamento._rigT5SemParVazioTubo)
                    {
                        var trdTard = new Dictionary<long, byte>();
                        ctx.Camada[(long)comp[ma] * h.N + comp[mb]] = trdTard;
                        oPar[ma, mb] = trdTard;
                    }
                    ctx.Recusadas++;
                }
                return decisao;
            }

            /// <summary>
            /// True when msEstag is positive and more than msEstag ms have passed since the last
            /// improvement, e.g. msEstag 500, last improvement at 1200 and clock at 1800 gives 600
            /// &gt; 500; a negative timestamp is treated as 0.
            /// </summary>
            internal bool EstagnouPorTempo()
            {
                return msEstag > 0 &&
                       swc.ElapsedMilliseconds - Math.Max(0L, msUltMelhoraEst) > msEstag;
            }

            internal bool EstagnouPelaSonda()
            {
                return sonda.Estagnou(
                    swc.ElapsedMilliseconds, msUltMelhoraEst, msEstag);
            }

            /// <summary>
            /// Stops on the pair ceiling, the time ceiling msTeto or the estagnou predicate;
            /// DevePararNaSecao adds the section's abort flag.
            /// </summary>
            internal bool DeveParar()
            {
                return paresEstourados || swc.ElapsedMilliseconds > msTeto || estagnou();
            }

            internal bool DevePararNaSecao()
            {
                return paresEstourados || swc.ElapsedMilliseconds > msTeto
                    || estagnou() || secao.Aborto;
            }

            /// <summary>
            /// Exposes every column's choice to ctx, rejects the combination if any chosen
            /// possibility hits a fixed obstacle, and accepts it only when its cost compares
            /// strictly better than the current best; a first combination is compared only against
            /// fixed obstacles.
            /// </summary>
            internal bool AceitarSolucao(int[] ach)
            {
                if (ctx != null)
                    for (int c = 0; c < k; c++)
                        Detalhamento.ExporNegoTubo(ctx, c, ach[c]);
                if (dono._fixosNegoTubo != null)
                    for (int c = 0; c < k; c++)
                        if (dono.ChocaComFixoNegoTubo(U[c][ach[c]])) return false;
                Detalhamento.CustoDaCombinacaoNegoTubo(U, ach, out int nota, out int penal, out int maxFx, out int somaFx, out double dist);
                if (melhorLivre != null && Detalhamento.CmpCustoNegoTubo(0, nota, penal, maxFx, somaFx, dist, 0, mlNota, mlPenal, mlMaxFx, mlSomaFx, mlDist) >= 0) return false;
                // Cloned so that later changes the caller makes to ach do not alter the stored
                // best.
                melhorLivre = (int[])ach.Clone();
                // Refreshing this timestamp resets the stagnation clock used by EstagnouPorTempo.
                msUltMelhoraEst = swc.ElapsedMilliseconds;
                mlNota = nota; mlPenal = penal; mlMaxFx = maxFx; mlSomaFx = somaFx; mlDist = dist;
                sonda.Melhoria(swc.ElapsedMilliseconds,
                    estT0 != null ? estT0.Nos : 0L, viaT0,
                    Detalhamento.CustoT0Tubo(nota, penal, maxFx, somaFx, dist), false);
                if (paradaT4 != null) paradaT4.Melhoria(estT0 != null ? estT0.Nos : 0L);
                return true;
            }

            internal bool ChocaComFixo(int m, int p)
            {
                return dono.ChocaComFixoNegoTubo(U[m][p]);
            }

            /// <summary>
            /// The B, C and D accessors below return the same values as their unsuffixed
            /// counterparts.
            /// </summary>
            internal int QuantasPossibilidades(int m)
            {
                return U[m].Count;
            }

            internal double UDaPossibilidade(int m, int q)
            {
                return U[m][q].u;
            }

            internal double VDaPossibilidade(int m, int q)
            {
                return U[m][q].v;
            }

            internal int QuantasPossibilidadesB(int m)
            {
                return U[m].Count;
            }

            internal double UDaPossibilidadeB(int m, int q)
            {
                return U[m][q].u;
            }

            internal double VDaPossibilidadeB(int m, int q)
            {
                return U[m][q].v;
            }

            internal long IdDaColuna(int c)
            {
                return cols[c].id;
            }

            /// <summary>
            /// Reads melhorLivre, so it is meaningful only after AceitarSolucao has stored a
            /// combination.
            /// </summary>
            internal string CustoDaMelhorLivre()
            {
                Detalhamento.CustoDaCombinacaoNegoTubo(U, melhorLivre, out int nota, out int penal, out int maxFx, out int somaFx, out double dist);
                return Detalhamento.CustoT0Tubo(nota, penal, maxFx, somaFx, dist);
            }

            internal long IdDaColunaB(int c)
            {
                return cols[c].id;
            }

            internal long IdDaColunaC(int c0)
            {
                return cols[c0].id;
            }

            internal double UDaPossibilidadeC(int m, int q)
            {
                return U[m][q].u;
            }

            internal double VDaPossibilidadeC(int m, int q)
            {
                return U[m][q].v;
            }

            internal double UDaPossibilidadeD(int m, int q)
            {
                return U[m][q].u;
            }

            internal double VDaPossibilidadeD(int m, int q)
            {
                return U[m][q].v;
            }

            internal long IdDaColunaD(int c)
            {
                return cols[c].id;
            }

            internal string CustoDaCombinacao(int[] c)
            {
                Detalhamento.CustoDaCombinacaoNegoTubo(U, c, out int nota, out int penal, out int maxFx, out int somaFx, out double dist);
                return Detalhamento.CustoT0Tubo(nota, penal, maxFx, somaFx, dist);
            }

            /// <summary>
            /// Computes the whole cost but returns only its nota component.
            /// </summary>
            internal long NotaDaCombinacao(int[] c)
            {
                Detalhamento.CustoDaCombinacaoNegoTubo(U, c, out int nota, out int penal, out int maxFx, out int somaFx, out double dist);
                return nota;
            }
        }

        /// <summary>
        /// Filter wrapper: each queried possibility is first exposed to the search context, then
        /// passed to filtro; a null filtro rejects everything.
        /// </summary>
        private sealed class ExposicaoNegoTubo
        {
            public Func<int, int, bool> filtro;
            public BuscaNegoTubo estado;
            internal bool Aceita(int m, int p)
            {
                Detalhamento.ExporNegoTubo(estado.ctx, m, p);
                return filtro != null && filtro(m, p);
            }
        }

        private enum TipoObstaculoTubo
        {
            ElementoFisico = 0,
            Acessorio = 1,
            PecaHidro = 2,
            OutroFisico = 3,
            TextoAnotacao = 4,
            HeadTag = 5,
            ConectorPecaHidro = 6
        }

        /// <summary>
        /// Predicates for the search: NaoFixo excludes columns marked fixed, QuantasPossibilidades
        /// gives a column's option count.
        /// </summary>
        private sealed class FiltroLivresNego
        {
            public bool[] fixo;
            public List<Detalhamento.PossibilidadeTagTubo>[] U;
            internal bool NaoFixo(int m)
            {
                return !fixo[m];
            }

            internal int QuantasPossibilidades(int m)
            {
                return U[m].Count;
            }
        }

        private struct RetTag { public double UMin, VMin, UMax, VMax, DuDir, DvDir; public ElementId Id; public bool Movivel; }

        /// <summary>
        /// Id-based predicates over tags: NaoVista is true for tags absent from ja, Isenta for tags
        /// present in isentos.
        /// </summary>
        private sealed class FiltroTagsVistas
        {
            public HashSet<long> ja, isentos;
            internal bool NaoVista(Element t)
            {
                return !ja.Contains(t.Id.ValorId());
            }

            internal bool Isenta(Element t)
            {
                return isentos.Contains(t.Id.ValorId());
            }
        }

        /// <summary>
        /// Moves a batch of tag heads inside a sub-transaction. AplicarPosicoes starts it and
        /// applies the positions; Encerrar must follow to commit or roll back, and the query
        /// methods read the tags' current state.
        /// </summary>
        private sealed class LoteCabecasTubo
        {
            public Detalhamento dono;
            public List<Detalhamento.CabecaCreateTubo> lote;
            public SubTransaction sub;
            /// <summary>
            /// Returns a two-element array, u then v.
            /// </summary>
            internal double[] UvDaCabeca(int i)
            {
                dono.UvDePt(lote[i].Tag.TagHeadPosition, out double u, out double v);
                return new[] { u, v };
            }

            internal string Retrato(int i)
            {
                return Detalhamento.RetratoTagTubo(lote[i].Tag);
            }

            internal double[] CaixaUv(int i)
            {
                var caixa = ((Element)lote[i].Tag).get_BoundingBox(dono._view);
                var uv = dono.BbParaUv(caixa);
                // Null when BbParaUv yields nothing; otherwise the four components of its result
                // in order.
                return uv == null ? null : new[] { uv.Value.Item1, uv.Value.Item2, uv.Value.Item3, uv.Value.Item4 };
            }

            internal bool AplicarPosicoes(IList<int> idx)
            {
                sub = new SubTransaction(dono._doc);
                // When Start fails, sub stays set but unstarted, and Encerrar later disposes it
                // without committing.
                if (sub.Start() != TransactionStatus.Started) return false;
                foreach (var i in idx) lote[i].Tag.TagHeadPosition = lote[i].PtHead;
                // Regenerating makes the moved heads visible to bounding-box reads such as CaixaUv
                // before the transaction ends.
                dono._doc.Regenerate();
                return true;
            }

            internal void Encerrar(bool ok)
            {
                if (sub == null) return;
                // Commits or rolls back only a transaction that started and has not ended;
                // disposal always runs, its errors are swallowed and sub is cleared so a second
                // call returns early.
                try { if (sub.HasStarted() && !sub.HasEnded()) { if (ok) sub.Commit(); else sub.RollBack(); } }
                finally { try { sub.Dispose(); } catch { } sub = null; }
            }
        }

        private struct PontoDensidadeTubo
        {
            public double u, v, w;
            public long id;
        }

        private struct ObbTagColocadaTubo
        {
            public double uMin, vMin, uMax, vMax;
            public long dono;
            public double u, v, cos, sin, meiaLen, meiaAlt;
        }

        private struct PipeProj
        {
            public double U0, V0, U1, V1, MidU, MidV, DuN, DvN, Ang, Thresh;
        }

        /// <summary>
        /// Matches family types whose Tipo equals espelho under ordinal, case-sensitive comparison.
        /// </summary>
        private sealed class FiltroEspelhoTubo
        {
            public int sentido;
            public string espelho;
            internal bool EhEspelho(TipoDaFamiliaTubo t)
            {
                return string.Equals(t.Tipo, espelho, StringComparison.Ordinal);
            }

            internal bool NaoEhEspelho(TipoDaFamiliaTubo t)
            {
                return !string.Equals(t.Tipo, espelho, StringComparison.Ordinal);
            }
        }

        private struct CaixaBordaD296
        {
            public ElementId Id;
            public double cU, cV, cT, sT, hL, hA;
            public bool Ok, Fixa;
            public int Origem;
        }

        private sealed class FiltroSimboloTubo
        {
            public Detalhamento.TipoDaFamiliaTubo t;
            public Detalhamento.FiltroEspelhoTubo filtroEspelho;
            /// <summary>
            /// A symbol matches when its Ref equals the type's Ref and its Sentido equals the
            /// mirror filter's sentido.
            /// </summary>
            internal bool MesmoSimbolo(Detalhamento.SimboloDoModeloTubo x)
            {
                return object.Equals(x.Ref, t.Ref) && x.Sentido == filtroEspelho.sentido;
            }
        }

        private sealed class LeitorParametroTubo
        {
            public Element pipe;
            public Document doc;
            /// <summary>
            /// Looks on the instance first and then on its type; string parameters use AsString,
            /// others their display value. A missing parameter, a null value or any exception gives
            /// "".
            /// </summary>
            internal string Valor(string nome)
            {
                try
                {
                    var param = pipe.LookupParameter(nome);
                    if (param == null) { var tipo = doc != null ? doc.GetElement(pipe.GetTypeId()) : null; if (tipo != null) param = tipo.LookupParameter(nome); }
                    if (param == null) return "";
                    return param.StorageType == StorageType.String ? (param.AsString() ?? "") : (param.AsValueString() ?? "");
                }
                catch { return ""; }
            }

            /// <summary>
            /// Same lookup order as Valor; any exception gives false.
            /// </summary>
            internal bool Existe(string nome)
            {
                try
                {
                    if (pipe.LookupParameter(nome) != null) return true;
                    var tipo = doc != null ? doc.GetElement(pipe.GetTypeId()) : null;
                    return tipo != null && tipo.LookupParameter(nome) != null;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Gathers existing tags: each tag is read once, its type's metadata is cached in
        /// porSimbolo, and one entry per tagged element is appended to itens.
        /// </summary>
        private sealed class ColetorTagsTubo
        {
            public HashSet<long> lidas;
            public Dictionary<long, System.Tuple<string, string, int>> porSimbolo;
            public Detalhamento dono;
            public List<System.Tuple<long, string, string, int, long>> itens;
            public HashSet<long> pular;
            internal void Coletar(IndependentTag tg)
            {
                try
                {
                    long tid = tg.Id.ValorId();
                    // HashSet.Add returns false for an id already seen, so repeated tags are
                    // ignored.
                    if (!lidas.Add(tid)) return;
                    long sym = tg.GetTypeId().ValorId();
                    System.Tuple<string, string, int> meta;
                    // A type is read once; types outside the accepted category are cached as null
                    // so their tags are skipped quickly.
                    if (!porSimbolo.TryGetValue(sym, out meta))
                    {
                        meta = null;
                        var fs = dono._doc.GetElement(tg.GetTypeId()) as FamilySymbol;
                        if (fs != null && fs.Category != null
                            && fs.Category.Id.ValorId() == -2008047L)
                        {
                            string fam = null, marca = null;
                            try { fam = fs.Family != null ? fs.Family.Name : fs.FamilyName; } catch { }
                            try { marca = fs.get_Parameter((BuiltInParameter)(-1002001))?.AsString(); } catch { }
                            // Falls back to the symbol's name when the built-in parameter gives no
                            // mark.
                            if (string.IsNullOrEmpty(marca))
                            {
                                try { marca = fs.Name; } catch { }
                            }
                            meta = Tuple.Create(fam ?? "", marca ?? "", Detalhamento.ClassificarSym(fs).Item1);
                        }
                        porSimbolo[sym] = meta;
                    }
                    if (meta == null) return;
                    // Each entry holds the tagged element id, family, mark, class and the tag's
                    // own id; any exception silently ends collection for this tag.
                    foreach (var tagado in tg.GetTaggedLocalElementIds())
                        itens.Add(Tuple.Create(tagado.ValorId(), meta.Item1, meta.Item2, meta.Item3, tid));
                }
                catch { }
            }

            internal bool NaoPular(Element t)
            {
                return !pular.Contains(t.Id.ValorId());
            }
        }
    }
}
