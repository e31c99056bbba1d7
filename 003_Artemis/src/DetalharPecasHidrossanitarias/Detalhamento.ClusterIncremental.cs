/*
 * Negotiates one cluster of coupled tags by choosing, for each tag in comp, an index into that
 * tag's candidate list, writing the choices into idx and returning how many tags changed. A shared
 * pair oracle answers whether two candidates are compatible, caching answers locally and in the
 * inherited state h. Candidates are offered through sementeOk in a fixed order: the inherited
 * seed, the outcome memory, the pattern memory, then an incremental search that widens a rank
 * block. Each accepted candidate can replace the incumbent melhorLivre and its cost fields. If no
 * free combination is found, a short fewest-violations search and repair produce the result, which
 * is recorded in the memories, in the inheritance or task context, and in the log.
 */
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static DetalharPecasHidrossanitarias.Detalhamento;

using DataTable = System.Data.DataTable;
namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Returns the count of tags whose index changed. paresTestados carries the running pair
        /// count in and out. terminal becomes true only when the fallback search ends uncancelled
        /// without a free combination; esgotado flags that no free combination was found but
        /// absence is not proven. Passing reguaJaAplicada true skips the ruler step.
        /// </summary>
        private int ResolverClusterIncrementalPeca(
            List<EscolhaPecaNego> cols, List<int> comp,
            int[] idx, ref long paresTestados, long msRestanteVista,
            out bool terminal, out bool esgotado, bool reguaJaAplicada = false)
        {
            // Both out flags start false and are only raised on the no-free paths near the end.
            terminal = false;
            esgotado = false;
            int k = comp.Count;
            // Every time check in this method, including the cluster ceiling, the section ceiling
            // and stagnation, is measured from this stopwatch.
            var swc = RelogioMotor.StartNewNego("peca", k);
            // Local copy mutated by the oracle and the stop test; it is written back to
            // paresTestados only after the search, and paresIni keeps the entry value for the log.
            var pares = paresTestados;
            long paresIni = pares;
            var sonda = new SondaClusterNego();
            var paradaT4 = ParadaRendimentoNego.Criar("peca", k);
            // Via de obtencao do resultado deste cluster: "busca" e o caminho
            // de sempre; "semente" e a semente herdada; as memorias marcam a sua.
            string viaT0 = "busca";
            EstatisticaBuscaNegoPeca estT0 = null;
            // A non-null task context means the cluster runs as a parallel task: counters go to
            // the context instead of h, and the result is left pending rather than registered.
            var ctxT0 = _tsCtxNegoPeca;
            var secao = ctxT0 != null ? ctxT0.Secao : null;
            if (!reguaJaAplicada) AplicarReguaNoClusterPeca(cols, comp, idx);
            // Without a current inheritance a fresh one is built, so h is never null below.
            var h = _herancaNegoPeca ?? NovaHerancaNegociacaoPeca(cols, false);
            if (ctxT0 == null) h.Clusters++; else ctxT0.HClusters++;
            // Without persistence, memo, cell count and dead list are cleared per cluster; a
            // parallel task requires persistence and throws instead.
            if (!h.Persistente)
            {
                // Tarefa paralela sem heranca persistente e erro declarado.
                if (ctxT0 != null)
                    throw new InvalidOperationException("D-384: tarefa paralela sem heranca persistente");
                h.Memo.Clear(); h.Celulas = 0; h.Mortos.Clear();
            }
            else if (ctxT0 == null && h.Celulas > h.CelulasMax / 2)
            {
                // Outside a task, once the memo passes half its cell capacity, entries not
                // belonging to this cluster are released.
                SoltarMemoForaDoClusterPeca(h, comp);
            }
            // Taken before the search so the log can report how much memo this cluster inherited.
            long celulasAntes = h.Persistente ? CelulasDoClusterPeca(h, comp) : 0;
            string descConjuntos = DescreverConjuntosHerdadosPeca(h, comp);

            int[] uPos = new int[k];
            // Snapshot of the current indices before anything is changed; it is only passed to the
            // cluster dump.
            for (int j = 0; j < k; j++) uPos[j] = idx[comp[j]];

            // === leques do componente + teto de rank ===
            var possByI = new List<PossibilidadeTagPeca>[k];
            var entriesC = new AlvoEntry[k];
            // maxRank is the longest candidate list; block growth stops there. For lists of 3, 7
            // and 5 candidates it is 7.
            int maxRank = 0;
            for (int i = 0; i < k; i++)
            {
                possByI[i] = cols[comp[i]].leque;
                entriesC[i] = cols[comp[i]].entry;
                if (possByI[i].Count > maxRank) maxRank = possByI[i].Count;
            }
            // Reinicia o sentido exposto por cluster.
            if (ctxT0 != null)
            {
                // One entry per tag, reset to -1 so nothing from a previous cluster stays exposed.
                ctxT0.Exposto = new int[k];
                for (int ti = 0; ti < k; ti++) ctxT0.Exposto[ti] = -1;
            }
            // Teto de tempo do cluster: cresce com o tamanho, limitado pelo teto absoluto
            // e pelo que resta da vista.
            int msTetoCluster = NEGO_MS_CLUSTER_PECA + Math.Max(0, k - 4) * NEGO_MS_POR_TAG_PECA;
            RelogioMotor.ContextoNego("peca", k);
            if (msTetoCluster > NEGO_MS_TETO_ABS_PECA) msTetoCluster = NEGO_MS_TETO_ABS_PECA;
            // The 200 ms floor means a nearly exhausted view still gets a short search.
            if (msTetoCluster > msRestanteVista) msTetoCluster = (int)Math.Max(200L, msRestanteVista);
            // Regua de blocos.
            int janelaPeca = Math.Max(1, NEGO_JANELA_PECA);
            int extensaoAluguel = Math.Max(1, NEGO_EXTENSAO_POS_LIVRE_PECA);
            // Node budget for each sub-search, at least PESO_CONFLITO_TAG; it doubles, saturating
            // at int.MaxValue, whenever a sub-search overflows it.
            int alugelCpus4 = Math.Max(PESO_CONFLITO_TAG, NEGO_ORCAMENTO_PECA);

            bool achou = false;
            int rankPrimeira = 0;

            // Pair budget: at least 50000 newly resolved pairs beyond the count at entry; reaching
            // it stops the search and sets paresEstourados.
            long tetoPares = pares + Math.Max(50000L, NEGO_ORC_PARES_PECA);
            bool paresEstourados = false;
            long consultas = 0, consultasNovas = 0;
            // Per tag-pair caches keyed by packed candidate indices; only slots with the lower tag
            // first are used because the oracle orders its arguments.
            var dPar = new Dictionary<long, byte>[k, k];                                // par (tagA,tagB) ambos livres
            // Task-only map of pairs known to be occupied; a key found there answers false without
            // resolving.
            Dictionary<long, byte>[,] oPar = ctxT0 != null
                ? new Dictionary<long, byte>[k, k] : null;
            DominioBitsNego bits = null;
            if (DominioBitsCfg.Ligado())
            {
                long bitsMb = DominioBitsCfg.Mb();
                // Inside a section the bit-domain budget is a sixth of the configured megabytes,
                // never below one.
                if (secao != null) bitsMb = Math.Max(1L, bitsMb / 6L);
                var nCands = new int[k];
                for (int ti = 0; ti < k; ti++) nCands[ti] = possByI[ti].Count;
                // A non-negative forced byte ceiling overrides the megabyte setting.
                long bitsTeto = DominioBitsCfg.TetoBytesForcado >= 0
                    ? DominioBitsCfg.TetoBytesForcado : bitsMb * 1024L * 1024L;
                bits = new DominioBitsNego(k, nCands, bitsTeto, null, null,
                    (lo, hi) => { if (_m_sim != null) _m_sim.DominioBits += hi - lo; });
            }
            // Lookup order: local cache, task occupation map, inherited ParMemo, then the real
            // resolver. Only the resolver path stores locally and counts toward pares and
            // consultasNovas; inherited hits only count as consultations.
            Func<int, int, int, int, bool> consulta = (ti, vi, tj, vj) =>
            {
                consultas++;
                // Swapping both pairs makes (ti,vi,tj,vj) and (tj,vj,ti,vi) produce the same key
                // and cache slot.
                if (ti > tj) { (ti, tj) = (tj, ti); (vi, vj) = (vj, vi); }
                long ab = PackPar(ti, vi, tj, vj);
                var mapaPar = dPar[ti, tj];
                if (mapaPar != null && mapaPar.TryGetValue(ab, out byte livre)) return livre == 1;
                if (oPar != null)
                {
                    var ocupa = oPar[ti, tj];
                    if (ocupa != null && ocupa.ContainsKey(ab)) return false;
                }
                // Heranca: par ja provado por conjunto negociado antes.
                if (h.ParMemo.TryGetValue(ab, out byte heranca)) return heranca == 1;
                bool res = resolverParAcoplado(possByI[ti][vi], possByI[tj][vj], entriesC[ti], entriesC[tj]);
                if (mapaPar == null) dPar[ti, tj] = mapaPar = new Dictionary<long, byte>();
                mapaPar[ab] = (byte)(res ? 1 : 0);
                consultasNovas++;
                pares++;
                return res;
            };
            // Time of the last incumbent improvement, -1 until one happens; sementeOk updates it
            // through ref.
            long msUltMelhoraEst = -1;
            long msEstag = ParadaPorEstagnacaoTeste.Efetivo();
            // Stagnation never stops the search unless the probe arms for this cluster.
            Func<bool> estagnou = () => false;
            bool sondaPecaArmada = sonda.Armar("peca", k);
            if (sondaPecaArmada) estagnou = () => sonda.Estagnou(swc.ElapsedMilliseconds, msUltMelhoraEst, (int)msEstag);
            // Checks run in order: pair budget first (so the stop reason can tell pairs from
            // time), then the cluster or section time ceiling, then the probe and stagnation.
            Func<bool> deveParar = secao == null ? (Func<bool>)(() =>
            {
                if (pares >= tetoPares) { paresEstourados = true; return true; }
                if (swc.ElapsedMilliseconds >= msTetoCluster) return true;
                sonda.Consulta(pares, consultas, msTetoCluster, msEstag);
                return estagnou();
            }) : (() =>
            {
                if (pares >= tetoPares) { paresEstourados = true; return true; }
                if (swc.ElapsedMilliseconds >= secao.tetoMs) return true;
                sonda.Consulta(pares, consultas, secao.tetoMs, msEstag);
                return estagnou();
            });
            int[] melhorLivre = null;
            // Cost components start at their maxima, so the first candidate accepted by
            // consideraSolucaoPeca always becomes the incumbent.
            int mlNota = int.MaxValue, mlPenal = int.MaxValue;
            int mlMaxFx = int.MaxValue, mlSomaFx = int.MaxValue;
            double mlDist = double.MaxValue;
            // Every candidate source goes through this call; it may replace melhorLivre and its
            // costs through the refs, and the current viaT0 labels where the candidate came from.
            bool sementeOk(int[] c) => consideraSolucaoPeca(c, comp, cols, possByI, entriesC, sonda, swc, estT0, viaT0,
                ref melhorLivre, ref mlNota, ref mlPenal, ref mlMaxFx, ref mlSomaFx, ref mlDist, ref msUltMelhoraEst);

            // blocoF is the rank ceiling for the next block; it starts at one window and is
            // widened by a found combination or by a fruitless block.
            int blocoF = janelaPeca;
            string razao = "desligada (cfg peca_negociacao_semente_herdada=false)";
            if (NEGO_SEMENTE_HERDADA_PECA)
            {
                if (ctxT0 == null) h.SementesTentadas++; else ctxT0.HSementesTentadas++;
                bool fusao;
                // Rigidez ja provada so entra com a mesma aceitacao da semente.
                Func<int, int, bool> sementeFixoOk2 = _fixosNegoPeca != null
                    ? (clu, valv) => SementeRespeitaFixoPeca(clu, valv, comp, cols, possByI, entriesC) : null;
                if (ctxT0 != null)
                {
                    var sfx = sementeFixoOk2;
                    // In task mode the seed must also pass the task check, on top of any fixed-tag
                    // check.
                    sementeFixoOk2 = (clu, valv) => (sfx == null || sfx(clu, valv))
                        && SementeRespeitaTarefaPeca(ctxT0, comp, clu, valv);
                }
                // razao and fusao are filled even when no candidate comes back, so the log always
                // has a reason.
                var cand = SementeHerdadaPeca(comp, possByI, idx, consulta, h, blocoF, extensaoAluguel, out razao, out fusao,
                    sementeFixoOk2);
                if (cand != null)
                {
                    viaT0 = "semente";
                    if (sementeOk(cand))
                    {
                        // Adoption counters go to h outside a task and to the task context inside
                        // one, like the other counters.
                        if (ctxT0 == null) { h.SementesAdotadas++; if (fusao) h.FusoesSemeadas++; }
                        else { ctxT0.HSementesAdotadas++; if (fusao) ctxT0.HFusoesSemeadas++; }
                        rankPrimeira = RankDaCombinacaoNegoPeca(cand);
                        sonda.RankPrimeira = rankPrimeira;
                        // Accepting the seed widens the block once: the block ceiling of the
                        // seed's rank plus the extension, never narrower than before.
                        blocoF = Math.Max(blocoF, TetoDoBlocoNegoPeca(rankPrimeira, janelaPeca) + extensaoAluguel);
                        // Setting achou here keeps the later first-find branch from applying the
                        // extension again.
                        achou = true;
                        if (paradaT4 != null) paradaT4.TetoBase = TetoDoBlocoNegoPeca(rankPrimeira, janelaPeca);
                    }
                    else
                    {
                        // A refused seed leaves melhorLivre empty and blocoF unchanged.
                        razao += " — RECUSADA na checagem final (nao entra como incumbente, o alvo nao estica)";
                    }
                }
            }
            // Later sources set viaT0 only around their own sementeOk call and restore it to
            // "busca".
            viaT0 = "busca";

            // Forma do cluster para a memoria de desfechos: posicao media dos leques.
            bool memoriaEncerrou = false;
            int[] desfechoSemLivre = null;
            int choquesSemLivre = 0;
            var uMedio = new List<double>();
            var vMedio = new List<double>();
            for (int ti = 0; ti < k; ti++)
            {
                double somaU = 0, somaV = 0;
                int cnt = 0;
                // The shape of the cluster is the mean final (u, v) of each tag's candidates; an
                // empty list yields 0.
                foreach (var poss in possByI[ti]) { somaU += poss.uFim; somaV += poss.vFim; cnt++; }
                uMedio.Add(cnt > 0 ? somaU / cnt : 0);
                vMedio.Add(cnt > 0 ? somaV / cnt : 0);
            }
            double escalaFt = _escala / 304.8;
            // When _tagAlturaG is not positive the tag height falls back to five times escalaFt.
            double alturaTag = _tagAlturaG > 0 ? _tagAlturaG : 5 * escalaFt;
            // Records without a free combination use this key with a "!" suffix, both when looking
            // up and when recording.
            string formaChave = GRADUADO_PECA ? "peca~g" : "peca";

            // MEMORIA DE DESFECHOS: cluster ja resolvido antes com a mesma forma
            // reconstroi o desfecho; se nao for pior, encerra a busca.
            if (MemoriaDePadroesRevit.ModoUsar && k >= 2)
            {
                long msAntesMemoria = swc.ElapsedMilliseconds;
                string descMemoria = "sem registro desta forma";
                var regMem = DesfechoDeCluster.Buscar(DesfechoDeCluster.Assinatura(formaChave, uMedio, vMedio, 1 / escalaFt));
                if (regMem != null)
                {
                    // If the seed already matches or beats the recorded cost, the search ends
                    // without reconstructing anything.
                    if (melhorLivre != null && DesfechoDeCluster.NaoPior(new[] { mlNota, mlPenal, mlMaxFx, mlSomaFx }, mlDist, regMem))
                    { memoriaEncerrou = true; descMemoria = "a semente ja alcanca o custo da busca completa anterior"; }
                    else
                    {
                        var incMem = DesfechoDeCluster.Reconstruir(regMem, uMedio, vMedio, escalaFt, alturaTag,
                            ti => possByI[ti].Count, (ti, vv) => possByI[ti][vv].uFim, (ti, vv) => possByI[ti][vv].vFim,
                            consulta, out descMemoria);
                        if (incMem != null)
                        {
                            CustoDaCombinacaoNegoPeca(possByI, incMem, out var custoNotasMem, out var custoPenalMem,
                                out var custoMaxFxMem, out var custoSomaFxMem, out var custoDistMem);
                            viaT0 = "memoria de desfechos";
                            // The reconstruction is offered like any other candidate, so it only
                            // becomes the incumbent if consideraSolucaoPeca accepts it.
                            sementeOk(incMem);                                  // entra como incumbente, como todo achado
                            viaT0 = "busca";
                            bool regimeMantido = DesfechoDeCluster.NaoPior(
                                new[] { custoNotasMem, custoPenalMem, custoMaxFxMem, custoSomaFxMem }, custoDistMem, regMem);
                            // The search ends only when the reconstruction is no worse than the
                            // record and is exactly the incumbent after the offer.
                            memoriaEncerrou = regimeMantido && melhorLivre != null
                                && melhorLivre.SequenceEqual(incMem);
                            descMemoria = (memoriaEncerrou ? "reconstruido e aprovado" : regimeMantido
                                ? "reconstruido, mas a semente era melhor ou o considerar recusou"
                                : "reconstruido PIOR que o de antes - entra como incumbente")
                                + " | custo " + CustoT0Peca(custoNotasMem, custoPenalMem, custoMaxFxMem, custoSomaFxMem, custoDistMem);
                        }
                    }
                    descMemoria += $" | antes: chave {string.Join("/", regMem.Chave)}, dist {regMem.Dist:0.0} mm, {regMem.Ms} ms de busca, {regMem.Usos} uso(s)";
                }
                else if (melhorLivre == null)
                {
                    // With no free incumbent, a record of a cluster that ended without a free
                    // combination is tried, targeting its recorded conflict count.
                    var regSemLivre = DesfechoDeCluster.Buscar(DesfechoDeCluster.Assinatura(formaChave + "!", uMedio, vMedio, 1 / escalaFt));
                    if (regSemLivre != null)
                    {
                        var incSemLivre = DesfechoDeCluster.Reconstruir(regSemLivre, uMedio, vMedio, escalaFt, alturaTag,
                            ti => possByI[ti].Count, (ti, vv) => possByI[ti][vv].uFim, (ti, vv) => possByI[ti][vv].vFim,
                            consulta, regSemLivre.Chave[0], out int choquesMem, out descMemoria);
                        if (incSemLivre != null)
                        {
                            CustoDaCombinacaoNegoPeca(possByI, incSemLivre, out var sNota, out var sPenal,
                                out var sMaxFx, out var sSomaFx, out var sDist);
                            // The key puts the conflict count first, followed by the four cost
                            // parts, the same layout used when such records are written.
                            var chaveSemLivre = new List<int> { choquesMem };
                            chaveSemLivre.AddRange(new[] { sNota, sPenal, sMaxFx, sSomaFx });
                            if (DesfechoDeCluster.NaoPior(chaveSemLivre.ToArray(), sDist, regSemLivre))
                            {
                                // Kept aside rather than offered to sementeOk, because it is not
                                // free; it becomes the result after the search if nothing free
                                // appears.
                                desfechoSemLivre = incSemLivre;
                                choquesSemLivre = choquesMem;
                                memoriaEncerrou = true;
                                descMemoria = $"desfecho SEM livre reconstruido ({choquesMem} choque(s), custo {CustoT0Peca(sNota, sPenal, sMaxFx, sSomaFx, sDist)})";
                            }
                            else
                            {
                                descMemoria = "desfecho SEM livre reconstruido PIOR - busca normal";
                            }
                        }
                        descMemoria += $" | antes: chave {string.Join("/", regSemLivre.Chave)}, dist {regSemLivre.Dist:0.0} mm, {regSemLivre.Ms} ms de busca, {regSemLivre.Usos} uso(s)";
                    }
                }
                NegLogPeca($"  [PADRAO-DESFECHO] (peca) cluster [{string.Join(",", comp.Select(x => (long)x))}] k={k}: {(memoriaEncerrou ? "USADO, busca encerrada" : "nao encerrou")} - {descMemoria} | {swc.ElapsedMilliseconds - msAntesMemoria} ms");
            }

            // MEMORIA DE PADROES: ponto de partida sugerido; so encerra a busca
            // quando nao havia semente e o achado foi aceito.
            if (!memoriaEncerrou && MemoriaDePadroesRevit.ModoUsar)
            {
                bool comSemente = melhorLivre != null;
                bool memoriaUsada = false;
                bool memoriaRelaxada = false;
                Func<string> descreverSemente = () => CustoT0Peca(mlNota, mlPenal, mlMaxFx, mlSomaFx, mlDist);
                string descSemente = comSemente ? descreverSemente() : "-";
                long msAntesUso = swc.ElapsedMilliseconds;
                string descMem;
                int[] memoriaC = null;
                try
                {
                    memoriaC = TentarMemoriaPeca(cols, comp, possByI, consulta, comSemente ? 120 : 400, out descMem);
                }
                catch (Exception ex)
                {
                    descMem = "erro: " + ex.Message;
                }
                memoriaRelaxada = UsoDaMemoria.UltimoRelaxado;
                if (memoriaC != null)
                {
                    viaT0 = memoriaRelaxada ? "memoria de padroes (relaxado)" : "memoria de padroes";
                    sementeOk(memoriaC);
                    viaT0 = "busca";
                    // With a seed or a relaxed match, memory only counts as used if it became the
                    // incumbent and the search goes on; otherwise acceptance ends the search.
                    if (comSemente || memoriaRelaxada) memoriaUsada = melhorLivre != null && melhorLivre.SequenceEqual(memoriaC);
                    else memoriaEncerrou = melhorLivre != null;
                    if (!comSemente && !memoriaRelaxada && !memoriaEncerrou) descMem += " | RECUSADO pelo considerar (congelada)";
                    if (memoriaRelaxada) descMem = descMem + " | PONTO DE PARTIDA relaxado " + (memoriaUsada ? "ENTROU" : "recusado") + " | semente antes: " + descSemente;
                }
                NegLogPeca($"  [PADRAO-USO] (peca) cluster [{string.Join(",", comp.Select(x => (long)x))}] k={k}: {(memoriaEncerrou ? "USADO, busca encerrada - " + descMem : comSemente ? (memoriaC == null ? "com semente, nada aprovado, busca segue - " : memoriaUsada ? "PONTO DE PARTIDA (melhor que a semente), busca segue - " : "com semente, a semente era melhor, busca segue - ") + descMem : "nao usado, busca normal - " + descMem)} | {swc.ElapsedMilliseconds - msAntesUso} ms");
            }

            // blocoAtual counts rank layers across blocks; it starts at 2 and is clamped to the
            // block on the first one.
            int blocoAtual = 2;
            bool primeiroBloco = true;
            int fronteira = 0, camadas = 0, subBuscas = 0, dobras = 0, provadoAte = 0, blocos = 0;
            int pulosPiso = 0, provadasSemBusca = 0, mortosHerdados = 0, mortosFiltro = 0, congeladas = 0;
            bool cancelado = false, paradaPorTempo = false, paradaPorT4 = false;
            var estatT0 = new EstatisticaBuscaNegoPeca { T4 = paradaT4 };
            estT0 = estatT0;
            int[] blocoPorTag = new int[k];
            int[] gulosoBloco = null;
            bool[][] parOk = null;
            int bloco = 0;
            // Example with a window of 3, maxRank 8 and no free combination: blocks reach ranks 3,
            // 6 and then 8, after which the loop ends.
            while (!memoriaEncerrou)
            {
                CancelamentoRapido.AbortarSeCancelado();
                EfeitoTentativas.Pulso();
                // paradaPorTempo stays false when the pair budget caused the stop, which decides
                // the stop reason in the log.
                if (deveParar()) { cancelado = true; paradaPorTempo = !paresEstourados; break; }
                bloco = Math.Min(blocoF, maxRank);
                blocos++;
                if (paradaT4 != null)
                {
                    paradaT4.AbrirBloco(achou, estatT0.Nos, bloco,
                        Math.Min(blocoF, maxRank), blocoAtual);
                }
                // Tags with fewer candidates than the block only expose as many as they have.
                for (int vm = 0; vm < k; vm++) blocoPorTag[vm] = Math.Min(bloco, possByI[vm].Count);
                if (ctxT0 != null && !_rigExpostoSemJanelaPeca)
                    for (int ti = 0; ti < k; ti++) ExporNegoPeca(ctxT0, ti, blocoPorTag[ti] - 1);
                // The candidate mask is rebuilt each block, then pruned by inherited dead
                // candidates, fixed tags and the mutual filter, in that order.
                parOk = new bool[k][];
                for (int vi = 0; vi < k; vi++) { parOk[vi] = new bool[blocoPorTag[vi]]; Array.Fill(parOk[vi], true); }
                mortosHerdados += AplicarMortosHerdadosNegoPeca(h, comp, blocoPorTag, parOk, possByI);
                congeladas += AplicarFixosNoBlocoNegoPeca(k, blocoPorTag, parOk, possByI, entriesC);
                bool provouAusencia = FiltroMutuoNegoPeca(k, blocoPorTag, parOk, consulta, deveParar, out int aprendidos, out bool aborto);
                mortosFiltro += aprendidos;
                // Candidates the filter kills are stored in h so later clusters inherit them.
                GuardarMortosDoFiltroNegoPeca(h, comp, blocoPorTag, parOk, possByI);
                if (aborto || deveParar()) { cancelado = true; paradaPorTempo = !paresEstourados; break; }
                // A proven absence skips every sub-search for this block and moves the frontier
                // and layer counter past it.
                if (provouAusencia)
                {
                    // O filtro mutuo provou que nao ha livre neste bloco.
                    fronteira = bloco;
                    if (blocoAtual <= bloco) blocoAtual = bloco + 1;
                    primeiroBloco = false;
                    provadoAte = bloco;
                }
                else
                {
                    // On the first block the layer counter cannot exceed the block.
                    if (primeiroBloco && blocoAtual > bloco) blocoAtual = bloco;
                    int[] guloso = null;
                    int rankGuloso = int.MaxValue;
                    // A greedy combination is only built while there is no incumbent; the last one
                    // is kept for the final fallback.
                    if (melhorLivre == null)
                    {
                        guloso = SeedGulosoLivrePeca(comp, cols, parOk, blocoPorTag, consulta);
                        if (guloso != null)
                        {
                            rankGuloso = RankDaCombinacaoNegoPeca(guloso);
                            gulosoBloco = guloso;
                        }
                    }
                    var piso = new PisoDoBlocoNegoPeca(this, possByI, parOk, blocoPorTag, IAPosSemMonoPeca(cols, comp));
                    bool[] tagEsgotada = new bool[k];
                    // The first pass of the first block searches the whole block once (tag -1).
                    // Later passes fix each tag in turn at rank blocoAtual - 1.
                    for (; blocoAtual <= bloco; blocoAtual++)
                    {
                        if (deveParar()) { cancelado = true; paradaPorTempo = !paresEstourados; break; }
                        // 1o bloco: busca inteira; depois, uma camada por tag com o rank fixo.
                        int rankFixo = primeiroBloco ? -1 : blocoAtual - 1;
                        int tagIni = primeiroBloco ? -1 : 0;
                        int tagFim = primeiroBloco ? -1 : k - 1;
                        // A layer can only be proven without search after the first block and when
                        // an incumbent exists. Any tag that needs a search, has its fixed rank
                        // masked out, or cannot be settled by the floor clears the flag.
                        bool camadaProvada = !primeiroBloco && melhorLivre != null;
                        for (int tag = tagIni; tag <= tagFim; tag++)
                        {
                            if (tag >= 0)
                            {
                                if (rankFixo >= blocoPorTag[tag] || tagEsgotada[tag]) continue;
                                if (!parOk[tag][rankFixo]) { camadaProvada = false; continue; }
                                if (melhorLivre != null)
                                {
                                    int cmpPiso = piso.Comparar(tag, rankFixo, mlNota, mlPenal, mlMaxFx, mlSomaFx, mlDist);
                                    // Floor answer 2: this tag cannot beat the incumbent at any
                                    // remaining rank of the block, so it is skipped for the rest
                                    // of the block.
                                    if (cmpPiso == 2) { tagEsgotada[tag] = true; pulosPiso++; continue; }
                                    // Floor answer 1: only this sub-search is skipped, and the
                                    // layer no longer counts as proven.
                                    if (cmpPiso == 1) { camadaProvada = false; pulosPiso++; continue; }
                                }
                                camadaProvada = false;
                            }
                            // The greedy combination serves as incumbent only when its rank is
                            // within the current layer.
                            int[] incumbente = melhorLivre ?? (rankGuloso <= blocoAtual ? guloso : null);
                            if (paradaT4 != null)
                            {
                                paradaT4.R = blocoAtual;
                                paradaT4.RankPrimeira = rankPrimeira;
                                paradaT4.AbrirSe(blocoAtual, estatT0.Nos);
                                if (paradaT4.CruzouNaFronteira(estatT0.Nos, swc.ElapsedMilliseconds, melhorLivre))
                                { cancelado = true; paradaPorTempo = false; paradaPorT4 = true; break; }
                            }
                            // Deadline for the sub-search. Example without the probe: ceiling
                            // 3000, window 500, last improvement at 1200 gives 1700. A window of
                            // zero or less gives the full ceiling.
                            int ague = sondaPecaArmada ? sonda.Prazo(msTetoCluster, msUltMelhoraEst, (int)msEstag)
                                     : msEstag > 0 ? (int)Math.Min(msTetoCluster, Math.Max(0, msUltMelhoraEst) + msEstag) : msTetoCluster;
                            int[] achou2 = BuscarMelhorCombinacaoPeca(comp, cols, parOk, blocoPorTag, consulta,
                                true, alugelCpus4, incumbente, swc, ague,
                                out bool feito, out _, out bool porEstouro,
                                blocoAtual, rankFixo, tag, false, estatT0, bits, null);
                            subBuscas++;
                            // The result is offered only if the sub-search reports it finished.
                            if (achou2 != null && feito && sementeOk(achou2))
                            {
                                if (rankPrimeira == 0)
                                {
                                    // rankPrimeira is taken from melhorLivre after the offer, and
                                    // the block is widened only if no earlier source had already
                                    // done so.
                                    rankPrimeira = RankDaCombinacaoNegoPeca(melhorLivre);
                                    sonda.RankPrimeira = rankPrimeira;
                                    if (!achou)
                                    {
                                        blocoF = Math.Max(blocoF, TetoDoBlocoNegoPeca(rankPrimeira, janelaPeca) + extensaoAluguel);
                                        achou = true;
                                    }
                                }
                            }
                            if (paradaT4 != null)
                            {
                                paradaT4.NoPendente = -1;
                                if (porEstouro && estatT0.UltimaPorT4)
                                {
                                    if (paradaT4.DeveParar(estatT0.Nos))
                                    { cancelado = true; paradaPorTempo = false; paradaPorT4 = true; break; }
                                    // Decrementing tag makes the loop increment repeat the same
                                    // sub-search. On the first block tag goes to -2 and back to
                                    // -1, repeating the full search.
                                    tag--;
                                    continue;
                                }
                            }
                            if (porEstouro)
                            {
                                if (estatT0.UltimaPorTempo || deveParar()) { cancelado = true; paradaPorTempo = !paresEstourados; break; }
                                // Estouro do orcamento de nos: dobra e repete a mesma sub-busca.
                                alugelCpus4 = alugelCpus4 >= int.MaxValue / 2 ? int.MaxValue : alugelCpus4 * 2;
                                dobras++;
                                tag--;
                            }
                        }
                        if (cancelado) break;
                        camadas++;
                        fronteira = blocoAtual;
                        primeiroBloco = false;
                        // When every tag was excluded or settled by the floor without a search,
                        // the remaining layers of the block count as done.
                        if (camadaProvada && blocoAtual < bloco)
                        {
                            // Piso provou o resto do bloco sem busca.
                            provadasSemBusca += bloco - blocoAtual;
                            camadas += bloco - blocoAtual;
                            fronteira = bloco;
                            blocoAtual = bloco;
                        }
                    }
                    if (cancelado) break;
                }
                // Reaching the longest candidate list ends the search whether or not a free
                // combination exists.
                if (bloco >= maxRank) break;
                if (melhorLivre != null)
                {
                    // With an incumbent the loop continues only until the widened ceiling has been
                    // searched.
                    if (bloco < blocoF) continue;
                    break;
                }
                // Without an incumbent the next block is one window wider.
                blocoF = bloco + janelaPeca;
            }
            // Written back here too, so the count is correct even when a later branch does not set
            // it.
            paresTestados = pares;
            if (bits != null) bits.Fechar();
            if (ctxT0 == null)
            {
                h.Consultas += consultas;
                h.Novas += consultasNovas;
                h.MortosHerdados += mortosHerdados;
                h.MortosFiltro += mortosFiltro;
            }
            else
            {
                // A heranca e a fatia da tarefa.
                ctxT0.HConsultas += consultas; ctxT0.HNovas += consultasNovas;
                ctxT0.HMortosHerdados += mortosHerdados; ctxT0.HMortosFiltro += mortosFiltro;
            }
            // Thrown after the counters are stored, so the task's share is kept when a sibling
            // task failed.
            if (secao != null && secao.Aborto) throw new OperationCanceledException("D-384: tarefa irma falhou");
            if (estagnou())
            {
                NegLogPeca($"  [ESTAGNACAO-TESTE] (peca) cluster [{string.Join(",", comp.Select(x => (long)x))}] k={k}: parou em {swc.ElapsedMilliseconds} ms, "
                    + $"ultima melhoria em {msUltMelhoraEst} ms (janela {msEstag} ms, teto {msTetoCluster} ms)" + sonda.SufixoEstagnacao(msUltMelhoraEst, (int)msEstag));
            }
            // fixedT is the combination to apply; refT marks it free, fastC marks that optimality
            // or absence was not proven, and Assim holds its violation count.
            int[] fixedT = null;
            bool refT = false, fastC = false;
            int Assim = 0;
            // The greedy combination from the last block is the last free source offered before
            // falling back.
            if (melhorLivre == null && gulosoBloco != null)
            {
                viaT0 = "guloso do bloco (D-104)";
                sementeOk(gulosoBloco);
            }
            // A recorded result without a free combination is applied when nothing free was found.
            // When fixed tags exist it is repaired, and it becomes free only if the repair leaves
            // zero violations.
            if (melhorLivre == null && desfechoSemLivre != null)
            {
                fixedT = desfechoSemLivre;
                refT = false;
                Assim = choquesSemLivre;
                if (_fixosNegoPeca != null)
                {
                    fixedT = RepararResultadoNegoPeca(comp, possByI, entriesC, fixedT, msTetoCluster, ref Assim);
                    refT = Assim == 0;
                }
                fastC = true; esgotado = !refT;
                paresTestados = pares;
            }
            else if (melhorLivre != null)
            {
                // A free incumbent is final; fastC is true when the search was stopped before
                // finishing.
                fixedT = melhorLivre; refT = true; fastC = cancelado;
            }
            else
            {
                // Sem livre: busca curta do universo inteiro pela de menos violacoes.
                bool[][] parOkU = new bool[k][];
                // When no block ran, the per-tag sizes are computed here from the same ceiling.
                if (blocos == 0)
                    for (int vm = 0; vm < k; vm++) blocoPorTag[vm] = Math.Min(Math.Min(blocoF, maxRank), possByI[vm].Count);
                for (int ti = 0; ti < k; ti++) { parOkU[ti] = new bool[blocoPorTag[ti]]; Array.Fill(parOkU[ti], true); }
                if (_fixosNegoPeca != null) parOkU = MascaraSemFixosNegoPeca(k, blocoPorTag, possByI, entriesC);
                var swcFb = RelogioMotor.StartNewNego();
                // The fallback gets its own stopwatch and a time slice of at least 500 ms.
                int msFb = Math.Max(500, msTetoCluster / PESO_CONFLITO_FISICO);
                sonda.FbBaseMs = swc.ElapsedMilliseconds;
                // The search runs with the free flag off, so it returns the combination with the
                // fewest violations, seeded by a greedy pass on the fallback mask.
                fixedT = BuscarMelhorCombinacaoPeca(comp, cols, parOkU, blocoPorTag, consulta,
                    false, alugelCpus4, SeedGulosoLivrePeca(comp, cols, parOkU, blocoPorTag, consulta), swcFb, msFb,
                    out refT, out Assim, out _,
                    int.MaxValue, -1, -1, true, null, null, sonda.SeGravando);
                // Repair runs when the result is not free or when fixed tags exist; the clone lets
                // the probe see whether the repair changed anything.
                if (fixedT != null && (!refT || _fixosNegoPeca != null))
                {
                    int[] rw = sonda.Gravando ? (int[])fixedT.Clone() : null;
                    fixedT = RepararResultadoNegoPeca(comp, possByI, entriesC, fixedT, msTetoCluster, ref Assim);
                    refT = Assim == 0;
                    if (rw != null && sonda.ReparoMudou(rw, fixedT))
                    {
                        CustoDaCombinacaoNegoPeca(possByI, fixedT, out var cnr, out var cpr, out var cfr, out var csr, out var cdr);
                        sonda.Reparo(swc.ElapsedMilliseconds, Assim, CustoT0Peca(cnr, cpr, cfr, csr, cdr));
                    }
                }
                else if (fixedT != null && ctxT0 != null)
                {
                    ctxT0.PulouReparoSemFixos = true;
                }
                // A cancelled search without a free result is flagged as not exhausted. An
                // uncancelled one without a free result is terminal.
                if (cancelado) { fastC = true; esgotado = !refT; }
                else terminal = !refT;
                paresTestados = pares;
            }
            if (melhorLivre == null && refT && fixedT != null)
            {
                CustoDaCombinacaoNegoPeca(possByI, fixedT, out var fNota, out var fPenal, out var fMaxFx, out var fSomaFx, out var fDist);
                sonda.Melhoria(swc.ElapsedMilliseconds, estatT0.Nos, "fallback (busca curta/reparo)", CustoT0Peca(fNota, fPenal, fMaxFx, fSomaFx, fDist), true);
            }
            // Only results with a real violation count are recorded. Free ones use the plain key
            // and non-free ones the "!" key with violations first, matching the lookups above.
            if (fixedT != null && k >= 2 && Assim != int.MaxValue)
            {
                string modoMem = MemoriaDePadroesRevit.Modo;
                if (modoMem == "aprender" || modoMem == "usar")
                {
                    CustoDaCombinacaoNegoPeca(possByI, fixedT, out var gNota, out var gPenal, out var gMaxFx, out var gSomaFx, out var gDist);
                    if (refT)
                    {
                        DesfechoDeCluster.Gravar(formaChave, uMedio, vMedio, escalaFt, fixedT,
                            (ti, vv) => possByI[ti][vv].uFim, (ti, vv) => possByI[ti][vv].vFim,
                            new[] { gNota, gPenal, gMaxFx, gSomaFx }, gDist, swc.ElapsedMilliseconds);
                    }
                    else
                    {
                        var chaveGravar = new List<int> { Assim };
                        chaveGravar.AddRange(new[] { gNota, gPenal, gMaxFx, gSomaFx });
                        DesfechoDeCluster.Gravar(formaChave + "!", uMedio, vMedio, escalaFt, fixedT,
                            (ti, vv) => possByI[ti][vv].uFim, (ti, vv) => possByI[ti][vv].vFim,
                            chaveGravar.ToArray(), gDist, swc.ElapsedMilliseconds);
                    }
                }
            }
            int movimentos = 0;
            if (fixedT != null)
            {
                for (int ti = 0; ti < k; ti++)
                {
                    // Only tags whose index actually changes are written and counted.
                    if (idx[comp[ti]] != fixedT[ti])
                    {
                        idx[comp[ti]] = fixedT[ti];
                        movimentos++;
                    }
                }
            }
            if (ctxT0 != null)
            {
                // In task mode the set is left pending in the context instead of being added to h.
                ctxT0.Conj = new ConjuntoPendenteNegoPeca { Tags = k, Fronteira = fronteira, Livre = refT, Comp = comp.ToArray() };
            }
            else
            {
                // Ids are list positions, and each tag in the cluster is mapped to the new set.
                var conj = new ConjuntoNegociadoPeca { Id = h.Conjuntos.Count, Tags = k, Fronteira = fronteira, Livre = refT };
                h.Conjuntos.Add(conj);
                for (int ti = 0; ti < k; ti++) h.ConjuntoDe[comp[ti]] = conj.Id;
            }
            swc.Stop();
            string logClusterPeca = string.Join(",", comp.Select(x => (long)x));
            // The stop reason is T4 first, then time; anything else means the pair budget.
            string motivoParada = paradaPorT4 ? "PARADA POR RENDIMENTO (T4, nego_parada_modo=ligado)" : paradaPorTempo ? "teto de TEMPO" : "orcamento de pares";
            int violacoesLog = Assim == int.MaxValue ? -1 : Assim;
            string desfecho;
            // Four outcomes: free and complete, free but stopped early, not free and unproven, or
            // not free with absence proven.
            if (refT && !fastC)
                desfecho = $"combinacao LIVRE, {movimentos} movimento(s)";
            else if (refT)
                desfecho = $"combinacao LIVRE, {movimentos} movimento(s) — o {motivoParada} encerrou a procura por uma MELHOR";
            else if (fastC)
                desfecho = $"{motivoParada} sem combinacao livre (esgotamento NAO provado) — aplicada a melhor achada ({violacoesLog} violacao(oes)), {movimentos} movimento(s)";
            else
                desfecho = $"SEM combinacao livre no universo inteiro (PROVADO) — aplicada a de menos violacoes ({violacoesLog}), {movimentos} movimento(s)";
            NegLogPeca(string.Format("  [NEGOCIA-PECA] cluster [{0}] k={1} INCREMENTAL teto={2}ms: alvo {3} (bloco {4}{5}), {6} camada(s) de passo 1 ({7} sub-busca(s)) em {8} bloco(s), fronteira rank<{9} varrida INTEIRA{10} | busca: {11:N0} no(s), {12:N0} combinacao(oes) completa(s), podas {13:N0} conflito + {14:N0} custo + {15:N0} beco{16}, piso: {17:N0} sub-busca(s) pulada(s) e {18} camada(s) provada(s) sem busca | {19:N0} par(es) novo(s), {20:N0} consulta(s), {21}ms -> {22}",
                logClusterPeca, k, msTetoCluster, Math.Min(blocoF, maxRank), janelaPeca,
                rankPrimeira > 0 ? $", 1a livre no rank {rankPrimeira}, +{extensaoAluguel} uma unica vez" : ", nenhuma livre",
                camadas, subBuscas, blocos, fronteira,
                provadoAte > 0 ? $" (o filtro mutuo PROVOU ausencia ate rank<{provadoAte})" : "",
                estatT0.Nos, estatT0.Completas, estatT0.PodaConflito, estatT0.PodaCusto, estatT0.PodaBeco,
                dobras > 0 ? $", orcamento de nos DOBRADO {dobras}x" : "",
                pulosPiso, provadasSemBusca, pares - paresIni, consultas, swc.ElapsedMilliseconds, desfecho));
            // Consultations not resolved fresh were answered by a cache or by the inherited memo.
            long respondidasPeloMemo = consultas - consultasNovas;
            NegLogPeca(string.Format("  [NEGOCIA-PECA] heranca: conjunto [{0}] | {1} | memo herdado {2:N0} celula(s), {3:N0} de {4:N0} consulta(s) respondidas pelo memo ({5:P0}) | mortos: {6:N0} herdado(s), {7:N0} pelo filtro{10} | semente: {8}{9}",
                logClusterPeca, descConjuntos, celulasAntes, respondidasPeloMemo, consultas,
                consultas > 0 ? (double)respondidasPeloMemo / consultas : 0d,
                mortosHerdados, mortosFiltro, razao,
                h.Persistente ? "" : " | memo e mortos por CLUSTER (cfg peca_negociacao_heranca=false)",
                SufixoCongeladasHerancaPeca(congeladas)));
            if (sonda.TemLinhasNovas)
            {
                foreach (string linha in sonda.LinhasNovas(logClusterPeca, swc.ElapsedMilliseconds))
                    NegLogPeca(linha);
            }
            NegLogPeca(sonda.LinhaMelhorias("peca", logClusterPeca, k, estatT0.Nos, consultas));
            if (paradaT4 != null)
            {
                Func<int[], string> descreverCusto = c =>
                {
                    CustoDaCombinacaoNegoPeca(possByI, c, out var dNota, out var dPenal, out var dMaxFx, out var dSomaFx, out var dDist);
                    return CustoT0Peca(dNota, dPenal, dMaxFx, dSomaFx, dDist);
                };
                Func<int[], long> rankDe = c => RankDaCombinacaoNegoPeca(c);
                NegLogPeca(paradaT4.Linha(logClusterPeca, estatT0.Nos, swc.ElapsedMilliseconds, melhorLivre != null, descreverCusto, rankDe, melhorLivre));
            }
            NegLogPeca(sonda.LinhaTempo("peca", logClusterPeca, k, swc.ElapsedMilliseconds, estatT0.Nos, consultas, consultasNovas));
            // The dump receives the index snapshot taken before the search.
            if (DumpClusterNego.Deve(swc.ElapsedMilliseconds))
                DumparClusterPeca(cols, comp, uPos, possByI, entriesC, h, ctxT0, swc.ElapsedMilliseconds);
            // Callers receive only the move count; the choices themselves are already in idx.
            return movimentos;
        }
    }
}
