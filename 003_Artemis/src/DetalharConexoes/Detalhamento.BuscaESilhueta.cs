/*
 * Chooses one live position rank for each label in a cluster of connection labels so the whole set
 * is jointly compatible and cheapest. It also measures the exact in-view outline of a model
 * element for the later placement checks. BuscarMelhorCombinacao runs a depth-first backtracking
 * search over candidate ranks, compares complete assignments with CmpCusto, and cuts branches by
 * conflict, by a lower cost bound and by forward checking, under node, time and yield limits.
 * SilhuetaDoAlvo caches, per element id, the result of MedirSilhueta, which gathers projected
 * points through ColetarPontosDeGeometria and AcrescentarPontos and builds the per-band extent
 * tables that FaixaUDaBanda queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    /// <summary>
    /// Fase SILHUETA — medição da silhueta exata da peça (pontos tesselados da geometria na vista)
    /// e busca conjunta das posições das etiquetas.
    /// </summary>
    public partial class Detalhamento : IExternalCommand
    {
        // ===============================================================================
        // NEGOCIA (atribuição conjunta de posição): busca por cluster de etiquetas candidatas.
        // ===============================================================================

        /// <summary>
        /// Busca exaustiva (DFS por backtracking) por atribuição CONJUNTA de 1 posição viva por
        /// candidata. Poda: melhor INCUMBENTE global + poda de FORWARD CHECKING (uma etiqueta
        /// ainda por decidir sem nenhuma posição viva compatível PODA o ramo); orçamento DE NÓS,
        /// teto de tempo e parada por rendimento. Rodada que estoura fica INCONCLUSA (segue a
        /// melhor combinação completa achada até o teto).
        /// </summary>
        /// <returns>posição escolhida por membro do cluster, ou null se nenhuma combinação completa foi achada.</returns>
        #region Busca exaustiva por backtracking

        private int[] BuscarMelhorCombinacao(
            List<int> comp, List<ConexaoPosicionada> cols, bool[][] viva, int[] win,
            System.Func<int, int, int, int, bool> aresta, bool exigirLivre,
            int orcamento, int[] seed, Artemis.BackEnd.Detalhamento.RelogioMotor swCluster, int msTeto,
            out bool livre, out int violacoes, out bool estourou,
            int rankMax = int.MaxValue, int novo = -1, int membroNovo = -1, bool logar = true, EstatisticaBuscaNego estat = null,
            Artemis.BackEnd.Detalhamento.DominioBitsNego bitsFc = null,
            Artemis.BackEnd.Detalhamento.SondaClusterNego sonda = null)
        {
            // ordem holds cluster member indices in the order they are assigned; the per-level
            // arrays below (cand, the minima, assign, melhor) are indexed by level t, not by
            // member, and only the final loop maps back to member order.
            int[] ordem;
            int k = comp.Count; // tamanho do cluster
            // Aborto do cluster pela seção da tarefa corrente (nulo fora de uma tarefa).
            var abortoBusca = _tsCtxNego?.Secao;
            // A candidata nova só entra nas posições que não conflitam com ela.
            List<int>[] porMembroCand = null;
            // When a new candidate is being inserted (membroNovo is its member, novo its rank),
            // every member's domain is narrowed up front to ranks that do not collide with it.
            if (membroNovo >= 0 && novo >= 0)
            {
                porMembroCand = new List<int>[k];
                for (int i = 0; i < k; i++)
                {
                    var lst = new List<int>();
                    if (i == membroNovo)
                    {
                        // O membro novo tem UM rank só.
                        if (novo < win[i] && viva[i][novo]) lst.Add(novo);
                    }
                    else
                    {
                        // Members listed before the new one may use ranks below novo, and members
                        // after it may use ranks up to novo; the limit is also capped by win and
                        // rankMax. Example: win[i]=6, novo=3, membroNovo=2 gives members 0 and 1
                        // ranks 0..2 and member 3 ranks 0..3, each kept only if alive and not an
                        // edge with the new rank.
                        int lim = Math.Min(win[i], i < membroNovo ? novo : novo + 1);
                        for (int r = 0; r < lim && r < rankMax; r++) if (viva[i][r] && !aresta(membroNovo, novo, i, r)) lst.Add(r);
                    }
                    // An empty domain makes any complete assignment impossible, so the call
                    // returns null without searching. It reports not-free, int.MaxValue violations
                    // and no overrun, and counts an empty call in the statistics.
                    if (lst.Count == 0)
                    {
                        estourou = false; livre = false; violacoes = int.MaxValue;
                        if (estat != null) { estat.Chamadas++; estat.Vazias++; estat.UltimaPorTempo = false; estat.UltimaPorT4 = false; }
                        return null;
                    }
                    porMembroCand[i] = lst;
                }
                // The new member is fixed first, then the others by smallest narrowed domain, with
                // ties broken by element Id so the order is repeatable.
                int[] maisVinculados = Enumerable.Range(0, k).Where(m => m != membroNovo)
                    .OrderBy(m => porMembroCand[m].Count).ThenBy(m => cols[comp[m]].Id).ToArray();
                ordem = new[] { membroNovo }.Concat(maisVinculados).ToArray();
            }
            else
            {
                // MRV (mínimo de valores remanescentes): assina primeiro quem tem MENOS posições vivas. Desempate estável pelo Id.
                ordem = Enumerable.Range(0, k)
                    .OrderBy(m => viva[m].Count(x => x))
                    .ThenBy(m => cols[comp[m]].Id)
                    .ToArray();
            }
            // For each level, the live ranks of member ordem[t] are collected in ascending order,
            // together with the smallest distance and leader band found in that domain.
            int[][] cand = new int[k][];           // candidatas vivas por etiqueta (em ordem de Pareto)
            // Mínimos do domínio por membro, para a poda por custo.
            int[] melhorNotaMembro = new int[k];
            double[] melhorDistMembro = new double[k];
            int[] melhorFaixaMembro = new int[k];
            for (int t = 0; t < k; t++)
            {
                int m = ordem[t];
                var lst = new List<int>();
                double menorDist = double.MaxValue;
                int menorFaixa = int.MaxValue;
                IEnumerable<int> rankPossiveis = porMembroCand == null
                    ? Enumerable.Range(0, Math.Min(win[m], rankMax))
                    : porMembroCand[m];
                foreach (int r in rankPossiveis)
                {
                    if (viva[m][r])
                    {
                        lst.Add(r);
                        var poss = Universo(cols[comp[m]])[r];
                        if (poss.distMm < menorDist) menorDist = poss.distMm;
                        int fx = FaixaLeader(poss.leaderMm);
                        if (fx < menorFaixa) menorFaixa = fx;
                    }
                }
                cand[t] = lst.ToArray();
                // Unlike distance and band, the note minimum is not scanned: it is taken from the
                // first (lowest) live rank. An empty domain contributes zero to every minimum.
                melhorNotaMembro[t] = lst.Count > 0 ? NotaComRegua(Universo(cols[comp[m]])[lst[0]]) : 0;
                melhorDistMembro[t] = lst.Count > 0 ? menorDist : 0d;
                melhorFaixaMembro[t] = lst.Count > 0 ? menorFaixa : 0;
            }
            // Sufixos acumulativos do mínimo POSSÍVEL restante: poda (incumbente) em O(1) por nó.
            int[] sufNota = new int[k + 1];
            double[] sufDist = new double[k + 1];
            int[] sufMaxFaixa = new int[k + 1];
            int[] sufSomaFaixa = new int[k + 1];
            // Suffix sums built from the last level back give, for any level, the least the
            // unassigned members can still add. Example: per-level notes [4,2,7] give sufNota
            // [13,9,7,0], so from level 1 on at least 9 remains. The band suffix keeps both a
            // running maximum (bottleneck) and a sum.
            for (int t = k - 1; t >= 0; t--)
            {
                sufNota[t] = sufNota[t + 1] + melhorNotaMembro[t];
                sufDist[t] = sufDist[t + 1] + melhorDistMembro[t];
                sufMaxFaixa[t] = Math.Max(sufMaxFaixa[t + 1], melhorFaixaMembro[t]);
                sufSomaFaixa[t] = sufSomaFaixa[t + 1] + melhorFaixaMembro[t];
            }
            // Máscaras de bits das candidatas para o forward checking (só na busca LIVRE).
            var mascCand = bitsFc != null && exigirLivre
                ? bitsFc.MascarasDasCandidatas(cand, ordem)
                : null;
            // assign[t] is the rank chosen at level t on the current path. melhor and the melhor*
            // values hold the incumbent and start at maximal values, so the first complete
            // assignment replaces them.
            int[] assign = new int[k];
            int[] melhor = null;
            int melhorViol = int.MaxValue;
            int melhorNota = int.MaxValue;
            int melhorMaxFx = int.MaxValue;
            int melhorSomaFx = int.MaxValue;
            double melhorDist = double.MaxValue;
            int melhorForaCrop = int.MaxValue;
            long nos = 0;
            bool blew = false;
            long chkRelogioNego = 0;  // cheque de relógio do DFS
            bool blewTempo = false;   // o estouro foi o TETO DE TEMPO (não o orçamento de nós)
            long combCompletas = 0;   // combinações completas avaliadas
            long podaConflito = 0;
            long podaCusto = 0;
            long podaBeco = 0;

            // Semente: se todas as posições dela são válidas e vivas, vira o incumbente inicial.
            if (seed != null)
            {
                // The seed is given in caller (member) order and is accepted only if every entry
                // is within win and alive; one bad entry discards it entirely.
                int zSoma = 0, alt = 0, somaFxS = 0, foraCropS = 0;
                double somaD = 0;
                bool ok = true;
                for (int i = 0; i < k && ok; i++)
                {
                    if (seed[i] < 0 || seed[i] >= win[i] || !viva[i][seed[i]]) { ok = false; continue; }
                    var possS = Universo(cols[comp[i]])[seed[i]];
                    zSoma += NotaComRegua(possS); somaD += possS.distMm;
                    foraCropS += possS.foraCrop;
                    int fx = FaixaLeader(possS.leaderMm);
                    if (fx > alt) alt = fx;
                    somaFxS += fx;
                }
                // An accepted seed becomes the incumbent with zero violations, stored in level
                // order as melhor[t] = seed[ordem[t]] to match how the search builds assign.
                if (ok) { melhorViol = 0; melhorNota = zSoma; melhorDist = somaD; melhorMaxFx = alt; melhorSomaFx = somaFxS; melhorForaCrop = foraCropS; melhor = new int[k]; for (int t = 0; t < k; t++) melhor[t] = seed[ordem[t]]; if (sonda != null) sonda.MelhoriaFallback("guloso", swCluster?.ElapsedMilliseconds ?? 0L, nos, melhorViol, CustoT0Nego(foraCropS, zSoma, alt, somaFxS, somaD)); }
            }

            bool sementeValidaT4 = melhor != null;
            var paradaT4 = estat?.T4;
            long nosAntesT4 = estat?.Nos ?? 0L;
            // With a yield-stop controller, the search starts from a possibly smaller effective
            // budget. Without one, orcEf equals orcamento, so crossing it always stops the search
            // before paradaT4 would be used.
            long orcEf = paradaT4 != null ? paradaT4.OrcamentoDaSubBusca(orcamento, nosAntesT4, sementeValidaT4) : orcamento;
            bool blewT4 = false;
            int tickFino = Environment.TickCount;
            // The lambda is declared null first so it can call itself; its arguments are the level
            // and the cost totals of the partial path so far.
            System.Action<int, int, int, int, int, int, double> dfs = null;
            dfs = (t, viol, foraCrop, nota, maxFx, somaFx, dist) =>
            {
                if (blew) return;
                // Cancelamento da vista enquanto a busca roda.
                if ((nos & 0xFFF) == 0) { Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado(); Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso(); }
                if (Artemis.BackEnd.Detalhamento.RelogioMotor.EstourouFino(nos, ref tickFino, swCluster, msTeto)) { blew = true; blewTempo = true; return; }
                // A coarser check every 65536 nodes also honours the wall-clock cap and the task
                // section's abort flag; both are reported as a time overrun.
                if ((nos & 0xFFFF) == 0 && ((swCluster != null && swCluster.ElapsedMilliseconds > msTeto) || (abortoBusca?.Aborto ?? false))) { blew = true; blewTempo = true; return; }
                swCluster?.Passo();
                // Passing the effective budget does not stop the search outright. If the base
                // budget is not yet passed, the effective budget is raised to it, and the yield
                // controller decides whether to stop, given the node total including earlier
                // sub-searches.
                if (++nos > orcEf)
                {
                    if (nos > orcamento) { blew = true; return; }
                    // Orçamento elástico: passado o orçamento efetivo, a parada por rendimento decide se segue até o orçamento base.
                    orcEf = orcamento;
                    if (paradaT4.CruzarNaBusca(nosAntesT4 + nos, swCluster?.ElapsedMilliseconds ?? 0L, Artemis.BackEnd.Detalhamento.ParadaRendimentoNego.PorMembro(melhor, ordem)))
                    { blew = true; blewT4 = true; return; }
                }
                // At depth k every member has a rank. The assignment replaces the incumbent only
                // when CmpCusto ranks it strictly lower, so ties keep the earlier one, and each
                // improvement may move the effective budget through the yield controller.
                if (t == k)
                {
                    combCompletas++;
                    if (CmpCusto(viol, foraCrop, nota, maxFx, somaFx, dist, melhorViol, melhorForaCrop, melhorNota, melhorMaxFx, melhorSomaFx, melhorDist) < 0)
                    {
                        melhorViol = viol; melhorNota = nota; melhorMaxFx = maxFx; melhorSomaFx = somaFx; melhorDist = dist; melhorForaCrop = foraCrop;
                        // assign is reused along the whole search, so the winner must be copied.
                        melhor = (int[])assign.Clone();
                        if (sonda != null) sonda.MelhoriaFallback("busca", swCluster?.ElapsedMilliseconds ?? 0L, nos, viol, CustoT0Nego(foraCrop, nota, maxFx, somaFx, dist));
                        if (paradaT4 != null) orcEf = paradaT4.MelhoriaNaBusca(nosAntesT4 + nos, orcamento, nosAntesT4, orcEf, sementeValidaT4);
                    }
                    return;
                }
                int m = ordem[t]; // a fazer (Pareto)
                // With bitmasks, the level state is prepared from the ranks already assigned
                // before this level's candidates are tried.
                if (mascCand != null) bitsFc.PrepararNivel(t, ordem, assign);
                // chkRelogioNego is counted per candidate, separately from nos, so a large domain
                // whose candidates are all cut still reaches a time check every 4096 iterations.
                foreach (int r in cand[t])
                {
                    // Cheque de relógio também por iteração: um domínio vasto não pode rodar sem checar o teto.
                    if (((++chkRelogioNego) & 0xFFF) == 0 && swCluster != null && swCluster.ElapsedMilliseconds > msTeto) { blew = true; blewTempo = true; return; }
                    var possNo = Universo(cols[comp[m]])[r];
                    // Poda por custo: bound inferior do completar — o item na mão + o acumulado + o mínimo dos que faltam.
                    int bt = nota + NotaComRegua(possNo) + sufNota[t + 1];
                    // The lower bound of any completion is the accumulated cost, plus this
                    // candidate, plus the suffix minima of the levels below. Example: nota 10,
                    // candidate note 3 and sufNota[t+1] 9 give bt 22. The out-of-crop count gets
                    // no suffix term.
                    int bu = foraCrop + possNo.foraCrop;
                    int bv = FaixaLeader(possNo.leaderMm);
                    int bx = Math.Max(Math.Max(maxFx, bv), sufMaxFaixa[t + 1]);
                    int by = somaFx + bv + sufSomaFaixa[t + 1];
                    double bz = dist + possNo.distMm + sufDist[t + 1];
                    // In free mode every incumbent has zero violations, so the bound is always
                    // comparable. In least-violation mode it is compared only when the path's
                    // violation count equals the incumbent's, because future violations are not
                    // bounded.
                    if (melhor != null)
                    {
                        // A bound no better than the incumbent skips this candidate. The whole
                        // level is abandoned with return only in free mode, when the bound is
                        // worse on out-of-crop, note or bottleneck band and the member's iaOrdem
                        // is not 2; the remaining candidates are then left untried.
                        if ((exigirLivre || viol == melhorViol) && CmpCusto(viol, bu, bt, bx, by, bz, melhorViol, melhorForaCrop, melhorNota, melhorMaxFx, melhorSomaFx, melhorDist) >= 0)
                        { podaCusto++; if (!(exigirLivre && (bu > melhorForaCrop || (bu == melhorForaCrop && (bt > melhorNota || (bt == melhorNota && bx > melhorMaxFx))))) || cols[comp[m]].iaOrdem == 2) continue; return; }
                    }
                    int nViol = viol;
                    bool choca = false;
                    // A conflict is an earlier level's rank that forms an edge with this one. In
                    // free mode one conflict rejects the candidate; otherwise conflicts are
                    // counted and reject only once they exceed the incumbent's violation count.
                    if (mascCand != null) choca = bitsFc.Choca(t, ordem, assign, r, aresta);
                    else for (int i = 0; i < t && !choca; i++) if (aresta(ordem[i], assign[i], m, r)) { if (exigirLivre) choca = true; else if (++nViol > melhorViol) choca = true; }
                    if (choca) { podaConflito++; continue; } // Poda dura: conflita com a assinatura anterior.
                    // assign[t] is written before forward checking so the check sees this choice.
                    // Later candidates overwrite it, so no undo is needed on backtrack.
                    assign[t] = r;
                    if (exigirLivre)
                    {
                        // Forward checking: com máscaras usa o bitmask; sem elas, a varredura das candidatas.
                        bool morto;
                        if (mascCand != null)
                        {
                            // A negative count from the bitmask check signals that the time cap
                            // was hit inside it.
                            int vivas = bitsFc.ForwardCheck(t, k, ordem, assign, cand, mascCand, aresta, ref chkRelogioNego, swCluster, msTeto);
                            if (vivas < 0) { blew = true; blewTempo = true; return; }
                            morto = vivas == 0;
                        }
                        else
                        {
                        morto = false;
                        // Without masks, each later level must keep at least one candidate
                        // compatible with all ranks assigned up to and including this level. A
                        // single level with none kills the branch before recursing.
                        for (int nt = t + 1; nt < k && !morto; nt++)
                        {
                            bool algumaViva = false;
                            // Cheque de relógio dentro do laço do forward checking.
                            foreach (int x in cand[nt])
                            {
                                if (((++chkRelogioNego) & 0xFFF) == 0 && swCluster != null && swCluster.ElapsedMilliseconds > msTeto) { blew = true; blewTempo = true; return; }
                                bool compativel = true;
                                for (int i = 0; i <= t && compativel; i++) if (aresta(ordem[i], assign[i], ordem[nt], x)) compativel = false;
                                if (compativel) { algumaViva = true; break; }
                            }
                            if (!algumaViva) morto = true;
                        }
                        }
                        if (morto) { podaBeco++; continue; } // beco sem saída: alguma etiqueta adiante ficou sem posição compatível
                    }
                    // New totals are passed by value, so returning restores the caller's costs
                    // without bookkeeping. The band maximum keeps the worst band; the sum adds
                    // every band.
                    dfs(t + 1, nViol, foraCrop + possNo.foraCrop,
                        nota + NotaComRegua(possNo),
                        Math.Max(maxFx, bv), somaFx + bv, dist + possNo.distMm);
                    // Once any limit fires, every open level unwinds at once.
                    if (blew) return;
                }
            };
            dfs(0, 0, 0, 0, 0, 0, 0d);
            // Descarregar runs once the search ends, whether it finished or was cut.
            bitsFc?.Descarregar();
            // Complete combinations are added to the current task context when there is one,
            // otherwise to the shared tally.
            if (combCompletas > 0)
            {
                var ctxL = _tsCtxNego;
                if (ctxL != null) ctxL.Combinacoes += combCompletas; else SomarCombinacoesNego(combCompletas);
            }
            if (estat != null)
            {
                estat.Chamadas++; estat.Nos += nos; estat.Completas += combCompletas; estat.PodaConflito += podaConflito; estat.PodaCusto += podaCusto; estat.PodaBeco += podaBeco;
                // These flags separate a time cut from a yield cut; a node-budget overrun sets
                // neither but still counts as truncated.
                estat.UltimaPorTempo = blew && blewTempo;
                estat.UltimaPorT4 = blew && blewT4;
                if (blew) estat.Truncadas++;
            }
            // The bottleneck is logged with the upper bound (band+1)*5 mm; for example, band 3
            // prints <20mm.
            if (logar) NegLog(string.Format("  [NEGOCIA] busca {0}: {1:N0} combinacao(oes) COMPLETA(s) avaliada(s), {2:N0} no(s), podas: {3:N0} por conflito + {4:N0} por custo + {5:N0} por beco sem saida{6}{7}", exigirLivre ? "LIVRE" : "menos-violacoes", combCompletas, nos, podaConflito, podaCusto, podaBeco, seed != null ? " (com semente)" : "", melhor != null ? string.Format(" | GARGALO faixa {0} (<{1:F0}mm), soma faixas {2}", melhorMaxFx, (melhorMaxFx + 1) * 5.0, melhorSomaFx) : ""));
            if (blew && logar)
            {
                // The reason is chosen in this order: time first, then yield stop, otherwise the
                // node budget.
                string motivo = blewTempo
                    ? string.Format("TETO DE TEMPO ({0} ms) atingido apos {1:N0} no(s)", msTeto, nos)
                    : blewT4
                        ? string.Format("PARADA POR RENDIMENTO (T4, nego_parada_modo=ligado) apos {0:N0} no(s)", nos)
                        : string.Format("ORCAMENTO DE NOS estourado ({0:N0})", orcamento);
                NegLog(melhor == null ? string.Format("  [NEGOCIA] busca encerrada: {0} — NENHUMA combinacao completa encontrada (ausencia NAO provada)", motivo) : string.Format("  [NEGOCIA] busca encerrada: {0} — segue a MELHOR combinacao achada ate aqui (pode nao ser a otima)", motivo));
            }
            estourou = blew;
            // livre needs an assignment with zero violations; with no result, violacoes is
            // int.MaxValue.
            livre = melhor != null && melhorViol == 0;
            violacoes = melhor != null ? melhorViol : int.MaxValue;
            // Mapeia de volta da ordem do cluster para a do chamador.
            if (melhor == null) return null;
            int[] res = new int[k];
            // Maps back to caller order: with ordem [2,0,1] and melhor [5,1,3], the result is
            // [1,3,5].
            for (int t = 0; t < k; t++) res[ordem[t]] = melhor[t];
            return res;
        }

        #endregion

        // ========== B1 — MEDIÇÃO DA SILHUETA EXATA ==========

        private void CarregarFlagsDaSilhueta()
        {
            // The real-geometry contact flag defaults to on. The body-by-silhouette flag defaults
            // to the factory value for the same key, or false if it has none.
            TOQUE_GEOM_REAL = LerBoolCfg("conexao_toque_geometria_real", true);
            CORPO_PELA_SILHUETA = LerBoolCfg("conexao_corpo_pela_silhueta", PadraoFabrica.ValorBool("conexao_corpo_pela_silhueta", false));
        }

        private SilhuetaAlvo SilhuetaDoAlvo(ElementEntry e)
        {
            // Id 0 is never cached, so such entries are measured again on every call.
            long id = IdDoEntry(e);
            if (id != 0 && _silhCache.TryGetValue(id, out var cached))
                return cached;
            // Off the Revit thread, the measurement runs through LerNoRevit and the cache write is
            // taken under a lock. This path updates neither the tessellation time nor the
            // measured-point counters, and a null reply is counted as a fallback and not cached,
            // so it is retried next time.
            if (Artemis.BackEnd.Detalhamento.EtapasEmVoo.ForaDoRevit)
            {
                // Fora da thread do Revit: a medição é só leitura e roda pelo Revit; o cache é compartilhado.
                var silh = Artemis.BackEnd.Detalhamento.EtapasEmVoo.LerNoRevit(
                    () => MedirSilhueta(e), null);
                if (silh == null)
                {
                    _silhFallbackBb++;
                    return new SilhuetaAlvo { Ok = false };
                }
                if (id != 0)
                    lock (_silhCache) _silhCache[id] = silh;
                return silh;
            }
            // On the Revit thread, measuring time is accumulated, and a failed result is cached
            // too, so that element is not measured again.
            var agora = Artemis.BackEnd.Detalhamento.RelogioMotor.Agora();
            var medido = MedirSilhueta(e);
            _silhTessTicks += Artemis.BackEnd.Detalhamento.RelogioMotor.Agora() - agora;
            if (medido.Ok) { _silhMedidas++; _silhPontosRetidos += medido.Pontos.Count; }
            else _silhFallbackBb++;
            if (id != 0) _silhCache[id] = medido;
            return medido;
        }

        private SilhuetaAlvo MedirSilhueta(ElementEntry e)
        {
            var res = new SilhuetaAlvo { Ok = false };
            try
            {
                // Every early return leaves Ok false and bumps a counter naming the reason.
                if (e == null || e.El == null) { _silhFbSemGeom++; return res; }
                // Nível de detalhe da vista ativa; Fine quando a vista não define.
                ViewDetailLevel nivel = ViewDetailLevel.Fine;
                // Reading the view's detail level may throw; the empty catch keeps Fine.
                try
                {
                    if (_vista != null && _vista.DetailLevel != ViewDetailLevel.Undefined)
                        nivel = _vista.DetailLevel;
                }
                catch { }
                var opcoes = new Options { DetailLevel = nivel, IncludeNonVisibleObjects = false, ComputeReferences = false };
                Autodesk.Revit.DB.GeometryElement geo = e.El.get_Geometry(opcoes);
                if (geo == null) { _silhFbSemGeom++; return res; }

                // A section box requires its inverse transform; without it, the measurement fails
                // instead of keeping points with no box test.
                bool temCaixa = _sectionBox != null && _sbTransform != null;
                Transform inv = null;
                if (temCaixa)
                {
                    inv = SbInverse();
                    if (inv == null) { _silhFbSemInversa++; return res; }
                }

                var pontosBrutos = new List<(double u, double v)>(256);
                // The flag is reset for each measurement; when the collection below sets it, the
                // drawing envelope is skipped.
                _mascaraTetoPeca = false;
                var tris = MascaraLigada ? new List<double>(1024) : null; // faces da casca para a máscara
                var segs = MascaraLigada ? new List<double>(64) : null;   // segmentos das curvas para a máscara
                ColetarPontosDeGeometria(geo, temCaixa, inv, pontosBrutos, 0, tris, segs);
                if (MascaraLigada || SUBCOMP_CONEXAO)
                {
                    // Sub-componentes da conexão: os pontos só entram na silhueta com SUBCOMP_CONEXAO ligado.
                    var pontosSub = SUBCOMP_CONEXAO ? pontosBrutos : new List<(double, double)>();
                    // When sub-components do not count toward the outline, their points go to a
                    // throwaway list while their faces and segments still feed the mask lists.
                    int subPecas = ColetarSubComponentes(e.El, opcoes, temCaixa, inv, pontosSub, tris, segs, 0);
                    if (subPecas > 0) { _mascaraSubPecas++; _mascaraSubComp += subPecas; }
                }
                // The envelope is written into res before the point-count check, so a result with
                // too few points can still carry it while Ok stays false.
                if (tris != null && !_mascaraTetoPeca) EnvolventeDoDesenhoD107(tris, segs, res);
                if (pontosBrutos.Count < 3) { _silhFbPoucosPontos++; return res; }

                // Teto da grade: amostra uniforme até TOQUE_GRADE_MAX_PONTOS pontos.
                int cap = Math.Max(3, TOQUE_GRADE_MAX_PONTOS);
                List<(double u, double v)> pontos;
                // Decimation keeps every passo-th point. Example: 1000 points with a cap of 300
                // give passo (1000+299)/300 = 4, keeping indices 0,4,…,996, which is 250 points,
                // so the kept count can fall below the cap.
                if (pontosBrutos.Count > cap)
                {
                    int passo = (pontosBrutos.Count + cap - 1) / cap;
                    pontos = new List<(double, double)>(cap + 1);
                    for (int i = 0; i < pontosBrutos.Count; i += passo) pontos.Add(pontosBrutos[i]);
                }
                else pontos = pontosBrutos;

                double soU = 0, soV = 0, uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
                for (int i = 0; i < pontos.Count; i++)
                {
                    soU += pontos[i].u; soV += pontos[i].v;
                    if (pontos[i].u < uMin) uMin = pontos[i].u;
                    if (pontos[i].u > uMax) uMax = pontos[i].u;
                    if (pontos[i].v < vMin) vMin = pontos[i].v;
                    if (pontos[i].v > vMax) vMax = pontos[i].v;
                }
                // The seed is the sampled point nearest the centroid, so it lies on real geometry
                // even when the centroid falls in a hole or outside a concave outline.
                double cx = soU / pontos.Count, cy = soV / pontos.Count;
                int sem = 0; double melhor = double.MaxValue;
                for (int i = 0; i < pontos.Count; i++)
                {
                    double dx = pontos[i].u - cx, dy = pontos[i].v - cy, d2 = dx * dx + dy * dy;
                    if (d2 < melhor) { melhor = d2; sem = i; }
                }

                // A bin that is zero, negative or NaN fails the positive test and marks the
                // measurement as an error.
                double bin = MmP(0.5);
                if (!(bin > 0)) { _silhFbErro++; return res; }

                // Mapa de faixas; o passo dobra até caber em SILH_MAX_BINS.
                int nu = (int)((uMax - uMin) / bin) + 1, nv = (int)((vMax - vMin) / bin) + 1;
                // Each doubling roughly halves both band counts; after 24 doublings the loop stops
                // even if a count still exceeds SILH_MAX_BINS.
                for (int g = 0; (nu > SILH_MAX_BINS || nv > SILH_MAX_BINS) && g < 24; g++)
                {
                    bin *= 2.0;
                    nu = (int)((uMax - uMin) / bin) + 1;
                    nv = (int)((vMax - vMin) / bin) + 1;
                }
                // FxUMin/FxUMax hold, per V band, the U extent of its points; FxVMin/FxVMax hold,
                // per U band, the V extent. Empty bands keep Min above Max, which is how
                // FaixaUDaBanda recognises them.
                double[] fxUMin = new double[nv], fxUMax = new double[nv], fxVMin = new double[nu], fxVMax = new double[nu];
                for (int i = 0; i < nv; i++) { fxUMin[i] = double.MaxValue; fxUMax[i] = double.MinValue; }
                for (int i = 0; i < nu; i++) { fxVMin[i] = double.MaxValue; fxVMax[i] = double.MinValue; }
                for (int i = 0; i < pontos.Count; i++)
                {
                    // Band indices are clamped, so rounding at vMax or uMax cannot index past the
                    // last band.
                    int bv = (int)((pontos[i].v - vMin) / bin); if (bv < 0) bv = 0; else if (bv >= nv) bv = nv - 1;
                    if (pontos[i].u < fxUMin[bv]) fxUMin[bv] = pontos[i].u;
                    if (pontos[i].u > fxUMax[bv]) fxUMax[bv] = pontos[i].u;
                    int bu = (int)((pontos[i].u - uMin) / bin); if (bu < 0) bu = 0; else if (bu >= nu) bu = nu - 1;
                    if (pontos[i].v < fxVMin[bu]) fxVMin[bu] = pontos[i].v;
                    if (pontos[i].v > fxVMax[bu]) fxVMax[bu] = pontos[i].v;
                }

                res.Ok = true;
                res.Pontos = pontos;
                res.USemente = pontos[sem].u;
                res.VSemente = pontos[sem].v;
                res.BinTam = bin;
                res.UMin = uMin;
                res.VMin = vMin;
                res.FxUMin = fxUMin;
                res.FxUMax = fxUMax;
                res.FxVMin = fxVMin;
                res.FxVMax = fxVMax;
                if (tris != null)
                {
                    // MascaraDecide needs both the MASCARA_FACES flag and a built mask; with the
                    // mask off, tris is null and neither field is set.
                    res.Mascara = MontarMascara(tris, segs);
                    res.MascaraDecide = MASCARA_FACES && res.Mascara != null;
                }
                return res;
            }
            catch
            {
                // Any exception during measurement is counted and yields Ok false.
                _silhFbErro++;
                res.Ok = false;
                return res;
            }
        }

        // Tesselação dos sólidos/meshes/curvas da geometria da peça.
        // Com a máscara ligada, também acumula as faces/triângulos e os segmentos das curvas.
        private void ColetarPontosDeGeometria(GeometryElement ge, bool temCaixa, Transform inv, List<(double u, double v)> saida, int prof = 0,
            List<double> tris = null, List<double> segs = null)
        {
            // Recursion stops below depth 3, so geometry nested deeper is ignored. Each object has
            // its own try, so one failing object does not drop the rest.
            if (ge == null || prof > 3) return;
            foreach (var obj in ge)
            {
                if (obj is GeometryInstance gi)
                {
                    // Revit's GetInstanceGeometry returns the instance's geometry in model
                    // coordinates, so nested family points land in the same space as the rest.
                    try { ColetarPontosDeGeometria(gi.GetInstanceGeometry(), temCaixa, inv, saida, prof + 1, tris, segs); } catch { }
                    continue;
                }
                if (obj is Solid sd)
                {
                    try
                    {
                        // Solids add outline points only from their tessellated edges; face
                        // triangles go only to the mask list.
                        foreach (Edge ed in sd.Edges)
                        {
                            IList<XYZ> t = null;
                            try { t = ed.Tessellate(); } catch { }
                            if (t != null) AcrescentarPontos(t, temCaixa, inv, saida);
                        }
                    }
                    catch { }
                    if (tris != null) { try { AcrescentarFacesDoSolido(sd, temCaixa, inv, _sbTransform, tris); } catch { } }
                    continue;
                }
                if (obj is Mesh ms)
                {
                    // Mesh vertices feed the outline directly, without tessellation.
                    try { AcrescentarPontos(ms.Vertices, temCaixa, inv, saida); } catch { }
                    if (tris != null) { try { AcrescentarTriangulosDaMesh(ms, temCaixa, inv, _sbTransform, tris); } catch { } }
                    continue;
                }
                if (obj is Curve cv)
                {
                    try
                    {
                        IList<XYZ> t = null;
                        try { t = cv.Tessellate(); } catch { }
                        if (t != null) AcrescentarPontos(t, temCaixa, inv, saida);
                        // Curve segments are gathered only when the mask is on (segs not null).
                        if (t != null && segs != null) AcrescentarSegmentos(t, temCaixa, inv, segs);
                    }
                    catch { }
                }
            }
        }

        private void AcrescentarPontos(IList<XYZ> pts, bool temCaixa, Transform inv, List<(double u, double v)> saida)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ p = pts[i];
                // The box test runs in the box's local frame via the inverse transform and is
                // widened by PONTA_EPS_MM on every side, while the point kept is the original
                // model point projected by UvDePt.
                if (temCaixa)
                {
                    XYZ l = inv.OfPoint(p);
                    if (l.X < _sectionBox.Min.X - PONTA_EPS_MM || l.X > _sectionBox.Max.X + PONTA_EPS_MM
                     || l.Y < _sectionBox.Min.Y - PONTA_EPS_MM || l.Y > _sectionBox.Max.Y + PONTA_EPS_MM
                     || l.Z < _sectionBox.Min.Z - PONTA_EPS_MM || l.Z > _sectionBox.Max.Z + PONTA_EPS_MM) continue;
                }
                saida.Add(UvDePt(p));
            }
        }

        // Faixa U da banda que cobre V: tenta o bin do V e, se vazio, os vizinhos V-1, V+1, ... em anéis crescentes.
        // Conta as consultas e os passos gastos na telemetria.
        private bool FaixaUDaBanda(SilhuetaAlvo s, double v, out double uMin, out double uMax, out int binAchado)
        {
            uMin = 0; uMax = 0; binAchado = -1;
            int nv = s.FxUMin.Length;
            // The start band is clamped to the table, so a V above or below the outline begins at
            // the nearest edge band.
            int bv = (int)((v - s.VMin) / s.BinTam);
            if (bv < 0) bv = 0; else if (bv >= nv) bv = nv - 1;
            _silhBandaConsultas++;
            // Rings widen around the start band, and at each radius the lower band is tried before
            // the upper, so a tie favours the lower band. Example: if band 5 is empty, radius 1
            // tries 4, then 6.
            for (int raio = 0; raio < nv; raio++)
            {
                _silhBandaPassos++;
                int a = bv - raio, b = bv + raio;
                if (a >= 0 && s.FxUMin[a] <= s.FxUMax[a]) { uMin = s.FxUMin[a]; uMax = s.FxUMax[a]; binAchado = a; return true; }
                if (raio > 0 && b < nv && s.FxUMin[b] <= s.FxUMax[b]) { uMin = s.FxUMin[b]; uMax = s.FxUMax[b]; binAchado = b; return true; }
            }
            // Returns false only when every band is empty, leaving the outputs 0, 0 and -1.
            return false;
        }
    }
}
