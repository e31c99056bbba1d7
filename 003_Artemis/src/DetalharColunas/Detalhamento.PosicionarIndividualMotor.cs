/*
 * For each entry in the list, it builds candidate tag positions from a dense sweep plus extreme
 * candidates, and screens them with QualPosicao, in parallel when there are many. The survivors
 * are trimmed by Tukey outlier limits and first-quartile ceilings on score and distance, widened
 * again by a density "zones" branch, and then expanded into leader branches by
 * GerarRamificacoesPosicao. The branches are sorted, limited to LIMITE_FAM_MM, and the first one
 * is written back to the entry, to resultado and to tagsPosicionadas. Fields shared across columns
 * are _lequeMotor, _arestasMotor and the _pf* timers. The final step is
 * PosicionarIndividualMotorParte2, which either runs at once or is stored for later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        /// <summary>
        /// Entries are handled in list order. Each entry either gets a chosen (u, v) appended to
        /// tagsPosicionadas or is added to semPosicao, unless the loop breaks early.
        /// </summary>
        private void PosicionarIndividualMotor(List<TuboEntry> paraTagear, List<(double u, double v, TuboEntry e)> tagsPosicionadas)
        {
            // Clearing both collections means _lequeMotor holds only this run's columns, and the
            // edge baseline taken later per column starts from this run.
            _lequeMotor.Clear();
            _arestasMotor.Clear();
            DumpAbrir();
            // The grid exists only when GRAFO_CHOQUES is set, and ColetarArestasChoque is called
            // only under the same flag, so the null value is never passed to it.
            GradeChoques gradeMemoria = GRAFO_CHOQUES ? new GradeChoques(MmP(25), System.Math.Max(_margem, MmP(1))) : null;
            var semPosicao = new List<TuboEntry>();
            var resultado = new ResultadoFase1();

            foreach (var tubo in paraTagear)
            {
                // When both flags hold, the loop stops. Entries not yet reached are neither tagged
                // nor added to semPosicao.
                if (EtapasEmVoo.LoteEncerrado && _calculandoNaVagaColuna)
                    break;
                _prog.ProximoElemento(paraTagear.Count);
                CancelamentoRapido.AbortarSeCancelado();
                EfeitoTentativas.Pulso();
                // This id set is passed to both QualPosicao and GerarRamificacoesPosicao, and it
                // starts with this entry's own ElId.
                var ignorar = new HashSet<long> { tubo.ElId };

                // ===== VARREDURA DENSA =====
                var cands = GerarCandidatosVarredura(tubo);
                // nVar is captured before the extreme candidates are appended, so cands.Count -
                // nVar is later logged as the number of extreme candidates.
                int nVar = cands.Count;
                cands.AddRange(CandidatosExtremos(tubo));

                var possiveis = new List<PossibilidadeTag>();
                int nPos = cands.Count;
                int porVistaP = 0, porVistaF = 0, comPos = 0, semRam = 0, porDens = 0, porCabeca = 0;
                int nDens = 0, nRots = 0, nFora = 0, nSobre = 0, nConfl = 0, nFis = 0, nEnv = 0;

                // ===== CONTADORES DE PERFORMANCE DESTA COLUNA =====
                long perfIni = Stopwatch.GetTimestamp();
                var posOk = new List<PosicaoCandidata>();
                // Each iteration writes only its own slot in these per-candidate arrays. That lets
                // the parallel loop run without locks, and posOk is then filled serially in
                // candidate order.
                var motivoPos = new byte[cands.Count];
                var posPar = new PosicaoCandidata[cands.Count];
                double meiaU = _meiaU + _margem, meiaV = _meiaV + _margem;
                // The obstacle index is built once, before any QualPosicao call, using the tag
                // half-sizes enlarged by _margem on each side.
                IndiceObstaculos(meiaU, meiaV);
                System.Action<int> acaoPos = i =>
                {
                    var (u, v, _) = cands[i];
                    EfeitoTentativas.Pulso();
                    EfeitoTentativas.EmBuffer(out _);
                    motivoPos[i] = QualPosicao(tubo, u, v, ignorar, out double dMm, out bool extremo, out double notaP, out int entortMm, out int tamanhoLeaderMm, out double folgaBloqMm, out string rotP, out double vRefCauda, out int toqueTramo);
                    // Only reason code 9 produces a PosicaoCandidata. For every other code the
                    // slot stays empty, and only codes 1 to 4 are tallied below.
                    if (motivoPos[i] == 9) posPar[i] = new PosicaoCandidata(u, v, notaP, dMm, extremo, rotP, vRefCauda, entortMm, tamanhoLeaderMm, folgaBloqMm, toqueTramo);
                };

                // Parallelism is used only from 256 candidates up, with at least 2 workers and
                // otherwise one less than the processor count.
                if (PARALELO_COLUNA && cands.Count >= 256)
                    Parallel.For(0, cands.Count, new ParallelOptions { MaxDegreeOfParallelism = System.Math.Max(2, Environment.ProcessorCount - 1) }, acaoPos);
                else
                    for (int i = 0; i < cands.Count; i++) acaoPos(i);

                for (int i = 0; i < cands.Count; i++)
                {
                    switch (motivoPos[i])
                    {
                        case 1: porVistaP++; break;
                        case 2: porVistaF++; break;
                        case 3: porDens++; break;
                        case 4: porCabeca++; break;
                        case 9:
                            comPos++;
                            posOk.Add(posPar[i]);
                            break;
                    }
                }

                // When every candidate is rejected, the entry is logged and recorded as untagged,
                // and the loop moves to the next entry.
                if (posOk.Count == 0)
                {
                    semPosicao.Add(tubo);
                    try { BatchLog.Log("  [MOTOR] tag " + tubo.ElId + " NENHUMA posicao sobreviveu aos filtros de cabeca"); } catch { }
                    continue;
                }

                if (DUMP_BRUTO)
                {
                    long bId; try { bId = tubo.ElId; } catch { bId = 0; }
                    for (int k = 0; k < posOk.Count; k++) DumpLinha(bId, "POS", posOk[k].u, posOk[k].v, posOk[k].nota, posOk[k].distMm, 0.0, posOk[k].rot);
                }

                // ===== CORTES POR QUARTIL (OUTLIER SUPERIOR + TETO NO 1o QUARTIL) =====
                LogVarredura(tubo, nVar, cands.Count, porVistaP, porVistaF, porDens, porCabeca, comPos);
                // Extreme candidates are split off here, skip every quartile cut, and are appended
                // unfiltered to the final union.
                var posOkExtremos = posOk.FindAll(p => p.extremo);
                posOk = posOk.FindAll(p => !p.extremo);

                long perfPos = Stopwatch.GetTimestamp();
                int nAntNota = posOk.Count; var notas = new List<double>(posOk.Count);
                for (int i = 0; i < posOk.Count; i++) notas.Add(posOk[i].nota);

                // (a) OUTLIER SUPERIOR — Tukey IQR, aplicado uma vez
                var limOutNota = LimiteOutlierTukey(notas);
                // Positions above the Tukey upper limit are dropped. The log below prints -1 when
                // this limit is double.MaxValue.
                posOk = posOk.FindAll(p => p.nota <= limOutNota);
                int nOutNota = nAntNota - posOk.Count;

                // (b) TETO NO 1o QUARTIL — entre os DISTINTOS do eixo ja recortado
                var distintasNota = new List<double>();
                // Quartiles are taken over distinct scores, so many positions sharing one score do
                // not drag Q1 toward that value.
                for (int i = 0; i < posOk.Count; i++) if (!distintasNota.Contains(posOk[i].nota)) distintasNota.Add(posOk[i].nota);
                distintasNota.Sort();
                double q1Nota = PrimeiroQuartil(distintasNota);
                // Comparing ceilings keeps everything up to the next integer. For example, Q1 =
                // 2.3 gives a ceiling of 3, so a score of 2.9 (ceiling 3) stays and 3.1 (ceiling
                // 4) is removed.
                double tetoNota = System.Math.Ceiling(q1Nota);

                posOk = posOk.FindAll(p => !(System.Math.Ceiling(p.nota) > tetoNota));
                int nNotaBoa = posOk.Count;

                // ---- RAMO PROXIMAS: distancia, outlier superior + teto no 1o quartil da faixa ----
                var proximas = new List<PosicaoCandidata>(posOk);
                var distancias = new List<double>(proximas.Count);
                for (int i = 0; i < proximas.Count; i++) distancias.Add(proximas[i].distMm);
                var limOutDist = LimiteOutlierTukey(distancias);
                proximas = proximas.FindAll(p => p.distMm <= limOutDist);
                var distintasDist = new List<double>();
                // Distances are mapped through FaixaQuartil before the distinct and quartile step.
                // The same mapping is used in the filter below, so the ceiling is compared with
                // values of the same kind.
                for (int i = 0; i < proximas.Count; i++) { double z = FaixaQuartil(proximas[i].distMm); if (!distintasDist.Contains(z)) distintasDist.Add(z); }
                distintasDist.Sort();
                double q1Dist = PrimeiroQuartil(distintasDist);
                double tetoDist = System.Math.Ceiling(q1Dist);
                proximas = proximas.FindAll(p => !(FaixaQuartil(p.distMm) > tetoDist));

                long perfCortes = Stopwatch.GetTimestamp();

                // ---- RAMO ZONAS: densidade entre posicoes, no complemento das proximas ----
                int nPos2 = 0;
                var zonas = new List<PosicaoCandidata>();
                var jaProximas = new HashSet<PosicaoCandidata>(proximas);
                // The complement is posOk minus proximas, with membership decided by
                // PosicaoCandidata equality through the HashSet.
                var complemento = posOk.FindAll(p => !jaProximas.Contains(p));
                nPos2 = complemento.Count;
                // At least four positions are required before density quartiles are computed. With
                // fewer, zonas stays empty.
                if (complemento.Count >= 4)
                {
                    var dens = new double[complemento.Count];
                    DensidadeEntrePosicoes(complemento, dens);
                    var densLista = new List<double>(dens);
                    double q1Dens = PercentilOrdenado(densLista.OrderBy(x => x).ToList(), 0.25);
                    double q3Dens = PercentilOrdenado(densLista.OrderBy(x => x).ToList(), 0.75);
                    double iqrDens = q3Dens - q1Dens;
                    // For example, Q1 = 0.2 and Q3 = 0.6 give an IQR of 0.4 and a limit of 0.6 +
                    // 0.6 = 1.2. A zero IQR disables the cut.
                    double limOutDens = iqrDens > 0 ? q3Dens + 1.5 * iqrDens : double.MaxValue;
                    var distintasDens = new List<double>();
                    for (int i = 0; i < dens.Length; i++)
                    {
                        if (!(dens[i] > limOutDens))
                        {
                            // Densities are rounded to three decimals so near-equal values
                            // collapse into one distinct value. The keep test below uses the same
                            // rounding.
                            double z = System.Math.Round(dens[i], 3);
                            if (!distintasDens.Contains(z)) distintasDens.Add(z);
                        }
                    }
                    distintasDens.Sort();
                    // The last-quartile value acts as a floor, lowered by LEADER_SEG_MIN_FT. A
                    // position is kept only if it is within the outlier limit and its rounded
                    // density reaches that floor.
                    double pisoDens = UltimoQuartil(distintasDens);
                    for (int i = 0; i < complemento.Count; i++)
                        if (dens[i] <= limOutDens && System.Math.Round(dens[i], 3) >= pisoDens - LEADER_SEG_MIN_FT)
                            zonas.Add(complemento[i]);
                }

                // The union starts from proximas and adds zone positions not already present, so
                // nSoZona counts only the additions. The extremes are appended afterwards without
                // a duplicate check.
                var uniao = new List<PosicaoCandidata>(proximas);
                foreach (var p in zonas)
                    if (!uniao.Contains(p)) uniao.Add(p);
                int nSoZona = uniao.Count - proximas.Count;
                uniao.AddRange(posOkExtremos);
                posOk = uniao;

                try
                {
                    long el = tubo.ElId;
                    BatchLog.Log(string.Format("  [VARRE] coluna {0} | [N] NOTA: Tukey corta acima de {1:F1} (-{2}), quartil Q1={3:F2} teto={4:F0} => {5} de nota boa",
                        el, limOutNota == double.MaxValue ? -1.0 : limOutNota, nOutNota, q1Nota, tetoNota, nNotaBoa));
                    BatchLog.Log(string.Format("  [VARRE] coluna {0} | RAMO PROXIMAS: Tukey dist <= {1:F1}mm, quartil Q1={2:F2} teto={3:F0} (corta acima de {3:F0}mm de faixa) => {4} posicao(oes)",
                        el, limOutDist == double.MaxValue ? -1.0 : limOutDist, q1Dist, tetoDist, proximas.Count));
                    BatchLog.Log(string.Format("  [VARRE] coluna {0} | RAMO ZONAS (no COMPLEMENTO, {1} posicoes sem o continente): densidade^5 + ultimo quartil => {2} posicao(oes), {3} que so existem por este ramo",
                        el, complemento.Count, zonas.Count, nSoZona));
                    if (zonas.Count > 0)
                    {
                        var porFaixa = new SortedDictionary<int, int>();
                        foreach (var p in zonas)
                        {
                            // Distances are grouped into 5 mm bands for the log. For example, 12.7
                            // mm gives floor(2.54) = 2, so band 10, printed as "10-15mm".
                            int faixa = (int)System.Math.Floor(p.distMm / 5.0) * 5;
                            porFaixa.TryGetValue(faixa, out int qtd);
                            porFaixa[faixa] = qtd + 1;
                        }
                        var onde = new StringBuilder();
                        foreach (var kv in porFaixa)
                        {
                            if (onde.Length > 0) onde.Append("  ");
                            onde.Append(kv.Key).Append('-').Append(kv.Key + 5).Append("mm:").Append(kv.Value);
                        }
                        var exemplos = new StringBuilder();
                        int nEx = 0;
                        foreach (var p in zonas)
                        {
                            // At most twelve zone labels are listed as examples.
                            if (nEx++ >= 12) break;
                            if (exemplos.Length > 0) exemplos.Append(' ');
                            exemplos.Append('(').Append(p.rot ?? "?").Append(')');
                        }
                        BatchLog.Log(string.Format("  [VARRE] coluna {0} | ZONAS onde: {1} | ex: {2}", el, onde.ToString(), exemplos.ToString()));
                    }
                    BatchLog.Log(string.Format("  [VARRE] coluna {0} | UNIAO: {1} proximas + {2} de zona + {3} extremos => {4} posicao(oes) para gerar leader",
                        el, proximas.Count, nSoZona, posOkExtremos.Count, posOk.Count));
                }
                catch { }

                long perfZon = Stopwatch.GetTimestamp();
                // The _pf* timers are zeroed before the branch step and read back in the profile
                // log after it, so the log covers only this column.
                _pfNRams = _pfEnv = _pfFis = _pfConfl = _pfSobre = _pfFora = _pfRots = _pfDens = 0L;
                var ramsPar = new List<PossibilidadeTag>[posOk.Count];
                // There is one row of seven counters per position, so parallel iterations never
                // write the same cell. The rows are summed serially below.
                var cntPar = new int[posOk.Count, 7];
                {
                    // This call runs once, before the branch loop starts.
                    TagForaDoCropDaVista(0, 0);

                    // Both values are copied into locals that the lambda captures.
                    var entryR = tubo; var ignR = ignorar;
                    System.Action<int> acaoRam = i =>
                    {
                        var p = posOk[i];
                        EfeitoTentativas.Pulso();
                        EfeitoTentativas.EmBuffer(out _);
                        int c0, c1, c2, c3, c4, c5, c6;
                        ramsPar[i] = GerarRamificacoesPosicao(entryR, p.u, p.v, ignR, out c0, out c1, out c2, out c3, out c4, out c5, out c6);
                        cntPar[i, 0] = c0; cntPar[i, 1] = c1; cntPar[i, 2] = c2; cntPar[i, 3] = c3;
                        cntPar[i, 4] = c4; cntPar[i, 5] = c5; cntPar[i, 6] = c6;
                    };

                    if (PARALELO_COLUNA && posOk.Count >= 32)
                        Parallel.For(0, posOk.Count, new ParallelOptions { MaxDegreeOfParallelism = System.Math.Max(2, Environment.ProcessorCount - 1) }, acaoRam);
                    else
                        for (int i = 0; i < posOk.Count; i++) acaoRam.Invoke(i);

                    for (int i = 0; i < posOk.Count; i++)
                    {
                        nDens += cntPar[i, 0]; nRots += cntPar[i, 1]; nFora += cntPar[i, 2]; nSobre += cntPar[i, 3]; nConfl += cntPar[i, 4];
                        // A position with no branches adds to semRam. Counters 5 and 6 are summed
                        // only for positions that yielded branches, while counters 0 to 4 are
                        // summed for all positions.
                        if (ramsPar[i] == null || ramsPar[i].Count == 0) { semRam++; continue; }
                        nFis += cntPar[i, 5]; nEnv += cntPar[i, 6];
                        possiveis.AddRange(ramsPar[i]);
                    }

                    try
                    {
                        // Stopwatch ticks are converted to milliseconds by dividing 1000 by
                        // Stopwatch.Frequency.
                        double msPorTick = 1000.0 / Stopwatch.Frequency;
                        long t5 = Stopwatch.GetTimestamp();
                        var inv = CultureInfo.InvariantCulture;
                        BatchLog.Log(string.Format(inv, "  [COLUNA-PERFIL] coluna {0} | posicoes (fase A) {1:F0} ms ({2} geradas) | "
                            + "cortes+proximas {3:F0} ms | zonas (densidade entre posicoes) {4:F0} ms ({5} no complemento) | ramificacoes {6:F0} ms ({7} posicoes) | total {8:F0} ms",
                            tubo.ElId, (perfPos - perfIni) * msPorTick, cands.Count, (perfCortes - perfPos) * msPorTick, (perfZon - perfCortes) * msPorTick, nPos2,
                            (t5 - perfZon) * msPorTick, posOk.Count, (t5 - perfIni) * msPorTick)
                        + string.Format(inv, " | soma nas threads: densidade {0:F0} | roteamentos {1:F0} ({2} rams) | fora da vista {3:F0} | sobre outra coluna {4:F0} | anotacao {5:F0} | fisicos {6:F0} | envolvente {7:F0} ms",
                            _pfDens * msPorTick, _pfRots * msPorTick, _pfNRams, _pfFora * msPorTick, _pfSobre * msPorTick, _pfConfl * msPorTick, _pfFis * msPorTick, _pfEnv * msPorTick));
                    }
                    catch { }
                    // With no branches at all, LogFunil is called with zero edges, zero prior
                    // count and a default CorteQuartil, and the entry is marked as untagged.
                    if (possiveis.Count == 0)
                    {
                        semPosicao.Add(tubo);
                        // Coluna que nao tagueia precisa de um motivo no log.
                        try
                        {
                            LogFunil(tubo, nPos, porVistaP, porVistaF, porDens, porCabeca, comPos, semRam, cands.Count - nVar, 0,
                                nDens, nRots, nFora, nSobre, nConfl, nFis, nEnv, 0, default(CorteQuartil));
                            BatchLog.Log("  [MOTOR] tag " + tubo.ElId + " SEM ramificacao valida (vista poluida?) — coluna NAO tagueada");
                        }
                        catch { }
                        continue;
                    }

                    if (DUMP_BRUTO)
                    {
                        long bId; try { bId = tubo.ElId; } catch { bId = 0; }
                        for (int k = 0; k < possiveis.Count; k++)
                            DumpLinha(bId, "RAM", possiveis[k].u, possiveis[k].v, possiveis[k].nota, possiveis[k].distMm, possiveis[k].leaderMm, possiveis[k].dir);
                    }

                    if (_d466Coluna)
                    {
                        long d7;
                        try { d7 = tubo.ElId; } catch { d7 = 0; }
                        // A copy of every branch, taken before any cut or ordering, is kept per
                        // ElId. An ElId that cannot be read is stored under 0.
                        _lequePreCorteD466Coluna[d7] = new List<PossibilidadeTag>(possiveis);
                    }

                    var notasB = new List<double>();
                    for (int i = 0; i < possiveis.Count; i++)
                    {
                        double n = possiveis[i].nota;
                        if (!notasB.Contains(n)) notasB.Add(n);
                    }
                    notasB.Sort();
                    double q1NotaB = PrimeiroQuartil(notasB);
                    double tetoNotaB = System.Math.Ceiling(q1NotaB);
                    // This ceiling uses the same rule as the position cuts, applied to distinct
                    // branch scores. Its before and after counts travel in corteB to LogFunil.
                    var pasNotaB = possiveis.FindAll(p => !(System.Math.Ceiling((double)p.nota) > tetoNotaB));
                    var corteB = new CorteQuartil { rotulo = "NOTA", distintos = notasB, q1 = q1NotaB, antes = possiveis.Count, depois = pasNotaB.Count, fmt = "F0", unid = "" };

                    int antNota = possiveis.Count;
                    // The sort priority decides the winner, because santo[0] is chosen. Branches
                    // inside the crop come first (false sorts before true), then lower score,
                    // leader band, density and distance.
                    var ordPas = possiveis.OrderBy(p => p.foraCrop).ThenBy(p => p.nota).ThenBy(p => FaixaLeader(p.leaderMm)).ThenBy(p => p.densidade).ThenBy(p => p.distMm).ToList();

                    // FindAll keeps the sorted order, so santo stays ranked after dropping leaders
                    // longer than LIMITE_FAM_MM.
                    var santo = ordPas.FindAll(p => p.leaderMm <= LIMITE_FAM_MM);

                    // The edge count is recorded before collection, so LogFunil receives only the
                    // edges added for this column.
                    int nArestasIni = _arestasMotor.Count;
                    if (GRAFO_CHOQUES)
                        ColetarArestasChoque(tubo.ElId, santo, gradeMemoria);
                    // The ranked fan is stored even when it is empty.
                    _lequeMotor[tubo.ElId] = santo;

                    LogFunil(tubo, nPos, porVistaP, porVistaF, porDens, porCabeca, comPos, semRam, cands.Count - nVar, _arestasMotor.Count - nArestasIni,
                        nDens, nRots, nFora, nSobre, nConfl, nFis, nEnv, antNota, corteB);
                    LogLeque(tubo, santo.Count, santo);

                    if (santo.Count == 0)
                    {
                        semPosicao.Add(tubo);
                        continue;
                    }
                    var escolhido = santo[0];
                    tubo.uTag = escolhido.u; tubo.vTag = escolhido.v;
                    tubo.conflitos = escolhido.nota;
                    // Side is taken relative to the pipe's u. A tag exactly at uPipe counts as
                    // "DIR".
                    tubo.lado = escolhido.u < tubo.uPipe ? "ESQ" : "DIR";
                    tubo.leaderVertical = escolhido.rot.leaderVertical;
                    tubo.vToque = escolhido.rot.vToque;

                    // Both the kept fan and the full ordered list are recorded, so later steps can
                    // pick alternatives beyond santo.
                    resultado.posicionadas.Add(new ColunaPosicionada
                    {
                        entry = tubo,
                        uTag = escolhido.u, vTag = escolhido.v,
                        rot = escolhido.rot,
                        nota = escolhido.nota,
                        leaderMm = escolhido.leaderMm,
                        distMm = escolhido.distMm,
                        densidade = escolhido.densidade,
                        leque = santo,
                        lequeAmplo = ordPas
                    });
                    tagsPosicionadas.Add((escolhido.u, escolhido.v, tubo));
                }
            }

            // With _d466Coluna set and nothing stored yet, the second part is saved as a closure
            // over these same lists and the method returns without running it. Otherwise the
            // second part runs immediately.
            if (_d466Coluna && _parte2IndividualColuna == null)
            {
                _parte2IndividualColuna = () => PosicionarIndividualMotorParte2(paraTagear, tagsPosicionadas, semPosicao, resultado);
                return;
            }
            PosicionarIndividualMotorParte2(paraTagear, tagsPosicionadas, semPosicao, resultado);
        }
    }
}
