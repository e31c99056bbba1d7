/*
 * Gathers the accessory tag engine's search, geometry and bookkeeping members. Within a conflict
 * cluster, each member has a fan of candidate positions. The fans are pruned by mutual filtering
 * and inherited dead candidates, seeded by a greedy or inherited combination, then searched
 * depth-first for the lowest lexicographic cost under a conflict predicate. Clusters may be
 * speculated in parallel through per-thread context fields, then checked against a snapshot and
 * either merged into the shared inheritance state or redone serially. Real piece silhouettes,
 * measured from Revit geometry through the section box and view window, drive leader tip vetoes,
 * distances and touch points, while obstacle weights and leader routing price each position.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Artemis.BackEnd.Detalhamento;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace DetalharAcessorios
{
    // Os membros que o motor de acessórios chama e que têm o gêmeo "Peca" no motor de peças
    // (DetalharPecasHidrossanitarias), copiados com os nomes do acessório.
    public partial class Detalhamento
    {
        /// <returns>combinação (índice no leque) por MEMBRO, ou null se nenhuma completa foi achada dentro do orçamento.</returns>
        private int[] BuscarMelhorCombinacaoAcessorio(List<int> comp, List<EscolhaAcessorioNego> cols, bool[][] viva,
            int[] win, Func<int, int, int, int, bool> aresta, bool exigirLivre, int orcamento,
            int[] seed, RelogioMotor swCluster, int msTeto, out bool livre, out int violacoes, out bool estourou,
            int rankMax = int.MaxValue, int novo = -1, int membroNovo = -1, bool logar = true, EstatisticaBuscaNegoAcessorio estat = null,
            DominioBitsNego bitsFc = null, SondaClusterNego sonda = null)
        {
            // Members of comp are searched in the order held by ordem. cand, the cost minima, the
            // suffix arrays, assign and the incumbent are all indexed by search depth, not by
            // member, and only the final copy converts back to comp positions. Costs are compared
            // through CmpCustoNegoAcessorio on violations, score, largest leader band, band sum
            // and distance, in that order.
            int k = comp.Count;
            // The shared section of a parallel task, or null in serial use. A task that fails sets
            // its Aborto flag, and this search sees it at its next 65536-node check and stops as
            // if the time cap had been hit.
            SecaoNegoAcessorio abortoBusca = _tsCtxNegoAcessorio?.Secao;
            // CANDIDATAS VIVAS respeitando o rankMax.
            // REALOCAÇÃO (membroNovo >= 0): a raiz é DEFINIDA — o MEMBRO DISPARADOR na sua posição do leque, e os
            // demais APENAS os candidatos que NÃO conflitam com ela (forward-checking na RAIZ). CONTAGEM ANTES DA ORDEM:
            // os MEMBROS mais RESTRITOS vêm logo depois do disparador.
            List<int>[] porMembroCand = null;
            // Reallocation mode needs both the trigger member and its fan index. With either one
            // negative, the plain fail-first ordering is used and domains come straight from the
            // window.
            if (membroNovo >= 0 && novo >= 0)
            {
                porMembroCand = new List<int>[k];
                for (int i = 0; i < k; i++)
                {
                    List<int> candMembro = new List<int>();
                    if (i == membroNovo)
                    {
                        // The trigger keeps only the index novo, and only when that index lies
                        // inside its window and is still alive. Otherwise its list stays empty and
                        // the check just below returns null.
                        if (novo < win[i] && viva[i][novo]) candMembro.Add(novo);
                    }
                    else
                    {
                        // Members before the trigger in comp may use ranks below novo, and later
                        // members may use ranks up to novo itself. Example: with novo = 3 and
                        // membroNovo = 2, member 1 tries ranks 0..2 and member 4 tries 0..3. Each
                        // rank must also be under the window and rankMax, and compatible with the
                        // trigger at novo.
                        int lim = i < membroNovo ? novo : novo + 1;
                        for (int a = 0; a < win[i] && a < lim && a < rankMax; a++)
                            if (viva[i][a] && !aresta(membroNovo, novo, i, a)) candMembro.Add(a);
                    }
                    // An empty domain proves that no combination exists with the trigger at novo,
                    // so no search runs. The call is reported as not a timeout and not free, with
                    // violations at int.MaxValue, and counted as an empty call in the statistics.
                    if (candMembro.Count == 0) { estourou = false; livre = false; violacoes = int.MaxValue; if (estat != null) { estat.Chamadas++; estat.Vazias++; estat.UltimaPorTempo = false; estat.UltimaPorT4 = false; } return null; }  // esta realocação NÃO tem o que tentar
                    porMembroCand[i] = candMembro;
                }
            }
            int[] ordem;
            if (membroNovo >= 0 && novo >= 0)
            {
                // The trigger is fixed at depth 0. The other members follow by fewest compatible
                // candidates, with the element id as a stable tie-break so equal runs give the
                // same order.
                IOrderedEnumerable<int> em = Enumerable.Range(0, k)
                    .Where(m => m != membroNovo)
                    .OrderBy(m => porMembroCand[m].Count)
                    .ThenBy(m => cols[comp[m]].id);
                ordem = new[] { membroNovo }.Concat(em).ToArray();
            }
            else
                ordem = Enumerable.Range(0, k).OrderBy(m => viva[m].Count(x => x)).ThenBy(m => cols[comp[m]].id).ToArray();   // mais restrito primeiro (fail-first), tie-break estável
            // Outside reallocation, ordem counted every true flag in viva[m], including flags past
            // the window. Each depth m collects the alive candidates of member ordem[m] in
            // ascending fan rank, so cand[m] is sorted by rank.
            int[][] cand = new int[k][];
            int[] notaMin = new int[k]; double[] distMin = new double[k]; int[] faixaMin = new int[k];
            for (int m = 0; m < k; m++)
            {
                int mem = ordem[m];
                List<int> lst = new List<int>();
                double dmin = double.MaxValue; int fxm = int.MaxValue;
                var leque = cols[comp[mem]].leque;
                // In reallocation the prefiltered lists are used. Otherwise ranks run from 0 up to
                // the smaller of the window and rankMax, and dead ones are skipped.
                foreach (int r in porMembroCand != null ? porMembroCand[mem] : Enumerable.Range(0, Math.Min(win[mem], rankMax)))
                    if (viva[mem][r])
                    {
                        lst.Add(r);
                        PossibilidadeTagAcessorio s = leque[r];
                        if (s.distMm < dmin) dmin = s.distMm;
                        // FaixaLeaderAcessorio maps the leader length to a band number. Only the
                        // smallest band among the member's candidates is kept for the bounds.
                        int fx = FaixaLeaderAcessorio(s.leaderMm);
                        if (fx < fxm) fxm = fx;
                    }
                cand[m] = lst.ToArray();
                notaMin[m] = lst.Count > 0 ? NotaComReguaAcessorio(leque[lst[0]]) : 0;  // nota da 1ª viva
                // distMin and faixaMin are true minima over the member's alive candidates. A
                // member with no candidate contributes zero to every bound.
                distMin[m] = lst.Count > 0 ? dmin : 0.0;
                faixaMin[m] = lst.Count > 0 ? fxm : 0;
            }
            // The suffix arrays hold the cheapest completion from depth m to the end: sums for
            // score, distance and band total, and a maximum for the largest band. Example:
            // faixaMin = [2, 0, 1] gives sufSomaFaixa = [3, 1, 1, 0] and sufMaxFaixa = [2, 1, 1,
            // 0]. A node at depth t reads index t + 1.
            int[] sufNota = new int[k + 1]; double[] sufDist = new double[k + 1]; int[] sufMaxFaixa = new int[k + 1], sufSomaFaixa = new int[k + 1]; // sufixos
            for (int m = k - 1; m >= 0; m--) { sufNota[m] = sufNota[m + 1] + notaMin[m]; sufDist[m] = sufDist[m + 1] + distMin[m]; sufMaxFaixa[m] = Math.Max(sufMaxFaixa[m + 1], faixaMin[m]); sufSomaFaixa[m] = sufSomaFaixa[m + 1] + faixaMin[m]; }

            // Bit masks serve only the free search. The violation-counting search always calls
            // aresta directly for each assigned depth.
            ulong[][] mascCand = (bitsFc != null && exigirLivre) ? bitsFc.MascarasDasCandidatas(cand, ordem) : null; // máscaras das candidatas, UMA vez por componente
            int[] assign = new int[k];
            // The incumbent starts empty with every cost field at its largest value, and later
            // holds fan indices in search-depth order.
            int[] melhor = null; int melhorViol = int.MaxValue; int melhorNota = int.MaxValue; int melhorMaxFx = int.MaxValue; int melhorSomaFx = int.MaxValue; double melhorDist = double.MaxValue; // incumbente: menor custo combinado
            // nos counts visited nodes. blew stops the search, and blewTempo or blewT4 record
            // which limit caused the stop.
            long nos = 0; bool blew = false; bool blewTempo = false;
            long chkRelogioNego = 0;  // poll do relógio por candidata
            long combCompletas = 0, podaConflito = 0, podaCusto = 0, podaBeco = 0;  // PODA: decisões rejeitadas contadas por tipo (diagnóstico, sem mudar comportamento)
            if (seed != null)            // SALTO: semeia o incumbente com uma combinação viável conhecida, para a poda por custo cortar a árvore cedo
            {
                // The seed is indexed by comp position, not by depth. Each seed[m] must be alive
                // and inside win[m], and its costs add up as they would at a leaf.
                int an = 0; double ad = 0; int afm = 0, asf = 0; bool okS = true;
                for (int m = 0; m < k && okS; m++)
                {
                    if (seed[m] < 0 || seed[m] >= win[m] || !viva[m][seed[m]]) { okS = false; break; }  // a semente tem de ser viva e dentro da janela
                    PossibilidadeTagAcessorio s = cols[comp[m]].leque[seed[m]];
                    an += NotaComReguaAcessorio(s); ad += s.distMm;
                    int fx = FaixaLeaderAcessorio(s.leaderMm);
                    if (fx > afm) afm = fx;
                    asf += fx;
                }
                // A valid seed becomes the incumbent with zero violations. Only aliveness and the
                // window are checked here, not conflicts. It is copied into search order as
                // melhor[m] = seed[ordem[m]] so it matches the layout of assign.
                if (okS) { melhorViol = 0; melhorNota = an; melhorDist = ad; melhorMaxFx = afm; melhorSomaFx = asf; melhor = new int[k]; for (int m = 0; m < k; m++) melhor[m] = seed[ordem[m]]; if (sonda != null) sonda.MelhoriaFallback("guloso", swCluster?.ElapsedMilliseconds ?? 0, nos, melhorViol, CustoT0Acessorio(an, afm, asf, ad)); }
            }
            // T4: orçamento EFETIVO da subbusca; sem parada por rendimento vale o orçamento informado.
            bool sementeValidaT4 = melhor != null;
            var paradaT4 = estat?.T4;
            long nosAntesT4 = estat?.Nos ?? 0;
            // Without T4, orcEf equals orcamento and the node budget acts as a plain cap.
            long orcEf = paradaT4 != null ? paradaT4.OrcamentoDaSubBusca(orcamento, nosAntesT4, sementeValidaT4) : orcamento;
            bool blewT4 = false;
            int tickFino = Environment.TickCount;  // contador fino do teto de tempo do cluster
            Action<int, int, int, int, int, double> dfs = null;
            // The recursive search. t is the depth, and viol, nota, maxFx, somaFx and dist are the
            // costs of the members assigned at depths below t.
            dfs = (t, viol, nota, maxFx, somaFx, dist) =>
            {
                // Every stop condition sets blew, and each level returns as soon as it sees it, so
                // the whole recursion unwinds without visiting more nodes.
                if (blew) return;
                if ((nos & 0xFFF) == 0) { Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado(); Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso(); }  // a cada 4096 nós: atende o Cancelar e pulsa o efeito de progresso
                if (RelogioMotor.EstourouFino(nos, ref tickFino, swCluster, msTeto)) { blew = true; blewTempo = true; return; }   // TETO de tempo pontual
                // Every 65536 nodes, the coarse check also reads the cluster clock and the abort
                // flag shared by the parallel tasks.
                if ((nos & 0xFFFF) == 0 && (swCluster != null && swCluster.ElapsedMilliseconds > msTeto || (abortoBusca?.Aborto ?? false))) { blew = true; blewTempo = true; return; }
                swCluster?.Passo();
                // The counter rises on every node, leaves included, before the leaf test.
                if (++nos > orcEf)
                {  // orçamento efetivo ESGOTADO: a parada por rendimento (T4) decide se segue até a base
                    // Beyond orcamento the search stops unconditionally. Below it, the effective
                    // budget is raised to orcamento once and T4 judges whether to go on. paradaT4
                    // is never null here: without T4, orcEf already equals orcamento, so the line
                    // above has returned.
                    if (nos > orcamento) { blew = true; return; }   // base rígida de segurança
                    orcEf = orcamento;
                    if (paradaT4.CruzarNaBusca(nosAntesT4 + nos, swCluster?.ElapsedMilliseconds ?? 0,
                        ParadaRendimentoNego.PorMembro(melhor, ordem)))
                    { blew = true; blewT4 = true; return; }
                }
                // A leaf, where all k members are assigned.
                if (t == k)
                {
                    combCompletas++;
                    // Only a strictly cheaper combination replaces the incumbent. On a tie the
                    // earlier one stays, the seed included.
                    if (CmpCustoNegoAcessorio(viol, nota, maxFx, somaFx, dist, melhorViol, melhorNota, melhorMaxFx, melhorSomaFx, melhorDist) < 0)
                    {
                        melhorViol = viol; melhorNota = nota; melhorMaxFx = maxFx; melhorSomaFx = somaFx; melhorDist = dist;
                        // assign is reused by every branch, so the incumbent keeps its own copy.
                        melhor = (int[])assign.Clone();
                        if (sonda != null) sonda.MelhoriaFallback("busca", swCluster?.ElapsedMilliseconds ?? 0, nos, viol, CustoT0Acessorio(nota, maxFx, somaFx, dist));
                        // ORÇAMENTO REANCORADO na MELHORIA do incumbente, no contador COMBINADO (nosAntesT4 + nos).
                        if (paradaT4 != null)
                            orcEf = paradaT4.MelhoriaNaBusca(nosAntesT4 + nos, orcamento, nosAntesT4,
                                orcEf, sementeValidaT4);
                    }
                    return;
                }
                var leque = cols[comp[ordem[t]]].leque;   // leque deste membro
                if (mascCand != null) bitsFc.PrepararNivel(t, ordem, assign); // PREPARA o forward-check DESTE nivel: mascara dos admitidos pelos atribuidos
                foreach (int i in cand[t])
                {
                    if ((++chkRelogioNego & 0xFFF) == 0 && swCluster != null && swCluster.ElapsedMilliseconds > msTeto) { blew = true; blewTempo = true; return; } // poll do relógio por candidata
                    var c = leque[i]; int fx = FaixaLeaderAcessorio(c.leaderMm);
                    // The NoGuarda values are the partial costs once candidate i joins, before its
                    // conflicts are counted.
                    int notaNoGuarda = nota + NotaComReguaAcessorio(c), maxNoGuarda = Math.Max(maxFx, fx), somaNoGuarda = somaFx + fx;
                    double distNoGuarda = dist + c.distMm;
                    // Cost pruning needs an incumbent. In the violation search it applies only
                    // when the partial has as many violations as the incumbent, since a partial
                    // with fewer violations can win whatever its score.
                    if (melhor != null && (exigirLivre || viol == melhorViol))
                    {
                        // The optimistic bound adds the suffix minima of the unassigned depths. If
                        // even that cannot strictly beat the incumbent, the candidate is dropped.
                        // viol is used here, not viol2, so the bound leaves out this candidate's
                        // own conflicts.
                        if (CmpCustoNegoAcessorio(viol, notaNoGuarda + sufNota[t + 1], Math.Max(maxNoGuarda, sufMaxFaixa[t + 1]), somaNoGuarda + sufSomaFaixa[t + 1], distNoGuarda + sufDist[t + 1], melhorViol, melhorNota, melhorMaxFx, melhorSomaFx, melhorDist) >= 0)
                        {
                            podaCusto++;
                            // notaLim and maxFxLim are the first two keys of that same bound,
                            // tested again for the early end of the level.
                            int notaLim = notaNoGuarda + sufNota[t + 1], maxFxLim = Math.Max(maxNoGuarda, sufMaxFaixa[t + 1]);
                            bool piorQueMelhor = notaLim > melhorNota
                                || (notaLim == melhorNota && maxFxLim > melhorMaxFx);
                            // In the free search, a candidate strictly worse on score or
                            // maximum band ends the whole level, as long as the member's iaOrdem
                            // is not 2. This relies on the later candidates in cand[t] not being
                            // cheaper on those criteria.
                            if (exigirLivre && piorQueMelhor && cols[comp[ordem[t]]].iaOrdem != 2) return;   // encerra as candidatas restantes deste nível
                            // Otherwise only this candidate is skipped, and the scan moves on to
                            // the next rank of the same member.
                            continue;
                        }
                    }
                    // This candidate's violations start from the partial count carried down the
                    // recursion.
                    int viol2 = viol;
                    bool choca = false;
                    // With masks, Choca tests the candidate against the assigned members by bits.
                    // Without them, the loop calls aresta per assigned depth. In the free search
                    // any conflict rejects the candidate; otherwise each conflict adds one and the
                    // candidate goes once the count passes the incumbent's. Example: melhorViol =
                    // 1 and viol = 1, so one conflict makes viol2 = 2 and rejects it.
                    if (mascCand != null) choca = bitsFc.Choca(t, ordem, assign, i, aresta); // conflito com os já atribuídos, por bits
                    else for (int p = 0; p < t; p++) if (aresta(ordem[p], assign[p], ordem[t], i)) { if (exigirLivre) { choca = true; break; } if (++viol2 > melhorViol) { choca = true; break; } }
                    if (choca) { podaConflito++; continue; }   // decisão rejeitada por conflito
                    // The candidate is written at this depth. Deeper levels read assign only below
                    // their own depth, so stale entries above t need no undo on backtrack.
                    assign[t] = i;
                    if (exigirLivre && mascCand != null)       // FORWARD-CHECKING POR BITS: uma máscara por domínio
                    {
                        // The poll counter is passed by reference, so the forward check keeps the
                        // same 4096-candidate time-polling cadence as the main loop.
                        int protegido = bitsFc.ForwardCheck(t, k, ordem, assign, cand, mascCand, aresta,
                            ref chkRelogioNego, swCluster, msTeto);
                        if (protegido < 0) { blew = true; blewTempo = true; return; }   // ESTOUROU o teto de tempo
                        if (protegido == 0) { podaBeco++; continue; }                   // decisão rejeitada por beco sem saída
                    }
                    else if (exigirLivre)   // sem máscaras: FORWARD-CHECKING por chamada de aresta
                    {
                        // Without masks, each later depth must keep at least one candidate
                        // compatible with every member assigned so far. Later depths are not
                        // checked against each other, so passing this test does not guarantee a
                        // complete solution.
                        bool becoSemSaida = false;
                        for (int p = t + 1; p < k && !becoSemSaida; p++)
                        {
                            bool temFuturo = false;
                            foreach (int ct in cand[p])
                            {
                                if ((++chkRelogioNego & 0xFFF) == 0 && swCluster != null && swCluster.ElapsedMilliseconds > msTeto) { blew = true; blewTempo = true; return; }   // poll do relógio no beco-sem-saída
                                bool svN2 = true;
                                // svN2 turns false at the first assigned member that the future
                                // candidate conflicts with.
                                for (int p2 = 0; p2 <= t && svN2; p2++) if (aresta(ordem[p2], assign[p2], ordem[p], ct)) svN2 = false;
                                if (svN2) { temFuturo = true; break; }
                            }
                            if (!temFuturo) becoSemSaida = true;   // nem na melhor das hipóteses dá para livrar todo mundo
                        }
                        if (becoSemSaida) { podaBeco++; continue; }
                    }
                    // The recursion carries viol2. In the free search this always equals viol,
                    // since any conflict has already rejected the candidate.
                    dfs(t + 1, viol2, notaNoGuarda, maxNoGuarda, somaNoGuarda, distNoGuarda);
                    if (blew) return;
                }
            };
            // The search starts at depth 0 with every cost at zero.
            dfs(0, 0, 0, 0, 0, 0.0);
            // The bit domain is released after the search, whether it finished or stopped early.
            bitsFc?.Descarregar();
            if (combCompletas > 0)  // SOMAR as completas deste componente no acumulador do cluster
            {
                var ctxC = _tsCtxNegoAcessorio;
                // Inside a parallel task the count goes to the task context and is added to the
                // shared total when the task is merged. Otherwise it is added to the shared total
                // at once.
                if (ctxC != null) ctxC.Combinacoes += combCompletas; else SomarCombinacoesNegoAcessorio(combCompletas);
            }
            if (estat != null)  // estatísticas desta busca no acumulador do chamador
            {
                // The caller's statistics accumulate across calls. Truncadas counts searches that
                // stopped on any limit.
                estat.Chamadas++; estat.Nos += nos; estat.Completas += combCompletas;
                estat.PodaConflito += podaConflito; estat.PodaCusto += podaCusto; estat.PodaBeco += podaBeco;
                estat.UltimaPorTempo = blew && blewTempo; estat.UltimaPorT4 = blew && blewT4;
                if (blew) estat.Truncadas++;
            }
            // The message names the first limit that applies, checked in this order: time, then
            // T4, then the node budget.
            if (blew && logar) NegLogAcessorio($"  [NEGOCIA-ACESSORIO] busca {(exigirLivre ? "LIVRE" : "menos-violacoes")} encerrada: {(blewTempo ? $"TETO DE TEMPO ({msTeto} ms)" : blewT4 ? "PARADA POR RENDIMENTO (T4, nego_parada_modo=ligado)" : $"ORCAMENTO DE NOS ({orcamento:N0})")} apos {nos:N0} no(s), {combCompletas:N0} combinacao(oes) completa(s) — {(melhor == null ? "NENHUMA combinacao completa (ausencia NAO provada)" : "segue a MELHOR achada ate aqui (pode nao ser a otima)")}");
            // estourou reports any early stop, so a result returned with estourou true may not be
            // optimal.
            estourou = blew;
            // livre needs an incumbent with zero violations. In the free search every incumbent
            // has zero, so there livre just means that one was found.
            livre = melhor != null && melhorViol == 0;
            violacoes = melhor != null ? melhorViol : int.MaxValue;
            if (melhor == null) return null;
            var emMembro = new int[k];                 // devolve por MEMBRO
            // Converts from depth order back to comp order. Example: ordem = [2, 0, 1] and melhor
            // = [5, 3, 4] give emMembro = [3, 4, 5].
            for (int m = 0; m < k; m++) emMembro[ordem[m]] = melhor[m];
            return emMembro;
        }

        private void LogNegociacaoDesligadaAcessorio()
        {
            NegLogAcessorio("  [NEGOCIA-ACESSORIO] DESLIGADA (cfg acessorio_negociacao=false) — cada tag ficou na escolha GULOSA SEQUENCIAL do motor (a 1a do leque que nao cruzava leader ja posto). Sem clusters, sem re-arranjo. Ligar com acessorio_negociacao=true.");
        }

        /// <summary>
        /// Logged when the sweep engine is off. The negotiation flag is only echoed, since there
        /// are no fans for it to act on.
        /// </summary>
        private void LogNegociacaoSemMotorAcessorio()
        {
            NegLogAcessorio($"  [NEGOCIA-ACESSORIO] INERTE — o motor de varredura esta DESLIGADO (acessorio_motor_varredura=false), entao nao existe leque para negociar. O caminho guloso ET.06->ET.07->ET.08->ET.08b decidiu tudo, e o ET.08b garantiu a nao-sobreposicao. cfg acessorio_negociacao={(NEGOCIACAO_ACESSORIO ? "true" : "false")} (sem efeito neste modo).");
        }

    // Lê do cfg as opções da silhueta real por peça.
    private void CarregarFlagsDaSilhuetaAcessorio()
    {
        // Each option reads its config key with the current field value as the default, so a
        // missing key keeps what the field already held.
        LEADER_LIVRE_ACESSORIO = LerBoolCfg("acessorio_leader_livre", LEADER_LIVRE_ACESSORIO);
        LEADER_SAIDA_REAL_ACESSORIO = LerBoolCfg("acessorio_leader_saida_real", LEADER_SAIDA_REAL_ACESSORIO);
        // This flag alone defaults to true rather than to its current value.
        TOQUE_GEOM_REAL_ACESSORIO = LerBoolCfg("acessorio_toque_geometria_real", true);
        VETO_PONTA_FORA_ACESSORIO = LerBoolCfg("acessorio_veto_ponta_fora", VETO_PONTA_FORA_ACESSORIO);

        DESEMPATE_LEADER_REAL_ACESSORIO = LerBoolCfg("acessorio_desempate_leader_real", DESEMPATE_LEADER_REAL_ACESSORIO);

        PREFERIR_CONECTOR_POBRE_ACESSORIO = LerBoolCfg("acessorio_preferir_conector_silhueta_pobre", PREFERIR_CONECTOR_POBRE_ACESSORIO);
        // The poor-silhouette percentage is clamped to 0..100, and the preferred connector radius
        // below it to 0..DIST_RUIM_MM.
        SILHUETA_POBRE_PCT_ACESSORIO = ClampDouble(
            LerDoubleCfg("acessorio_silhueta_pobre_pct", SILHUETA_POBRE_PCT_ACESSORIO), 0.0, 100.0);
        CONECTOR_PREF_RAIO_MM_ACESSORIO = ClampDouble(
            LerDoubleCfg("acessorio_conector_pref_raio_mm", CONECTOR_PREF_RAIO_MM_ACESSORIO), 0.0, DIST_RUIM_MM);

        SILHUETA_SUBCOMP_ACESSORIO = LerBoolCfg("acessorio_silhueta_subcomponentes", SILHUETA_SUBCOMP_ACESSORIO);
        SILHUETA_SUBCOMP_PROF_ACESSORIO = ClampInt(
            LerIntCfg("acessorio_silhueta_subcomp_prof", SILHUETA_SUBCOMP_PROF_ACESSORIO), 0, 8);

        // Telemetria do carregamento: registra o valor inicial, o cru lido do cfg e o efetivo.
        double densificarInit = SILHUETA_DENSIFICAR_MM_ACESSORIO;
        // Densification is limited to 0..5 mm; 0 turns it off in AcrescentarPontosAcessorio.
        SILHUETA_DENSIFICAR_MM_ACESSORIO = ClampDouble(
            LerDoubleCfg("acessorio_silhueta_densificar_mm", SILHUETA_DENSIFICAR_MM_ACESSORIO), 0.0, 5.0);
        // The diagnostic line is best effort. Any failure is logged instead, and a failure of that
        // log is swallowed as well.
        try
        {
            // Raw config texts are read with a placeholder default, so an absent key shows up as
            // such next to the effective value.
            string densRaw = ArtemisConfig.GetRaw("acessorio_silhueta_densificar_mm", "<AUSENTE>");
            string auditRaw = ArtemisConfig.GetRaw("acessorio_auditoria_id", "<AUSENTE>");
            string negMsRaw = ArtemisConfig.GetRaw("acessorio_negociacao_ms_vista", "<AUSENTE>");
            string cfgPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "preferencias.cfg");
            bool cfgExiste = System.IO.File.Exists(cfgPath);
            // Invariant culture keeps the decimal separator stable in the log. When the file is
            // absent, the size is -1 and the write time is a dash.
            BatchLog.Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "  [CFG-DIAG] cfg={0} (existe={1}, {2} bytes, escrito {3}) | densificar_mm: inicializador {4:F2} -> cru '{5}' -> EFETIVO {6:F2} | auditoria_id cru '{7}' | negociacao_ms_vista cru '{8}'",
                cfgPath, cfgExiste, cfgExiste ? new System.IO.FileInfo(cfgPath).Length : -1L,
                cfgExiste ? new System.IO.FileInfo(cfgPath).LastWriteTime.ToString("dd/MM HH:mm:ss") : "-",
                densificarInit, densRaw, SILHUETA_DENSIFICAR_MM_ACESSORIO, auditRaw, negMsRaw));
        }
        catch (Exception dx) { try { BatchLog.Log("  [CFG-DIAG] FALHOU: " + dx.Message); } catch { } }

        // The tip tolerance is clamped to 0..DENS_K_ACESSORIO, and that clamped value feeds both
        // tip-area tests.
        VETO_PONTA_TOL_MM_ACESSORIO = ClampDouble(
            LerDoubleCfg("acessorio_veto_ponta_tol_mm", VETO_PONTA_TOL_MM_ACESSORIO), 0.0, DENS_K_ACESSORIO);

        TOQUE_MEIO_NA_RETA_ACESSORIO = LerBoolCfg("acessorio_toque_meio_na_reta", TOQUE_MEIO_NA_RETA_ACESSORIO);
        // The midpoint touch cap is clamped to 0..DIST_RUIM_MM.
        TOQUE_MEIO_TETO_MM_ACESSORIO = ClampDouble(
            LerDoubleCfg("acessorio_toque_meio_teto_mm", TOQUE_MEIO_TETO_MM_ACESSORIO), 0.0, DIST_RUIM_MM);
        // The cap has a floor of 8 so the point budget in MedirSilhuetaAcessorio stays usable.
        TOQUE_MAX_PONTOS_ACESSORIO = ClampInt(
            LerIntCfg("acessorio_toque_grade_max", TOQUE_MAX_PONTOS_ACESSORIO), 8, 20000);
        // The number of touches per position is bounded by GRADE_MAX_CELULAS_ACESSORIO.
        TOQUES_POR_POSICAO_ACESSORIO = ClampInt(
            LerIntCfg("acessorio_toques_por_posicao", TOQUES_POR_POSICAO_ACESSORIO), 1, GRADE_MAX_CELULAS_ACESSORIO);

        CARDAPIO_POR_PECA_ACESSORIO = LerBoolCfg("acessorio_cardapio_por_peca", CARDAPIO_POR_PECA_ACESSORIO);
        CARDAPIO_BORDA_ACESSORIO = LerBoolCfg("acessorio_cardapio_borda", CARDAPIO_BORDA_ACESSORIO);
        // The menu step is clamped to 0..DIST_RUIM_MM, the maximum points to 4..20000, the floor
        // to 1..2000 and the refinement count to 0..12.
        CARDAPIO_PASSO_MM_ACESSORIO = ClampDouble(
            LerDoubleCfg("acessorio_cardapio_passo_mm", CARDAPIO_PASSO_MM_ACESSORIO), 0.0, DIST_RUIM_MM);
        CARDAPIO_MAX_PONTOS_ACESSORIO = ClampInt(
            LerIntCfg("acessorio_cardapio_max_pontos", CARDAPIO_MAX_PONTOS_ACESSORIO), 4, 20000);
        CARDAPIO_PISO_ACESSORIO = ClampInt(
            LerIntCfg("acessorio_cardapio_piso", CARDAPIO_PISO_ACESSORIO), 1, 2000);
        CARDAPIO_REFINO_MAX_ACESSORIO = ClampInt(
            LerIntCfg("acessorio_cardapio_refino_max", CARDAPIO_REFINO_MAX_ACESSORIO), 0, 12);
    }

    // ------------------------------------------------------------------
    // Caixa de corte da vista 3D: se a vista tem section box, guarda a caixa e a
    // transformação inversa dela, para comparar os pontos do modelo no sistema local.
    // ------------------------------------------------------------------
    private void GarantirCaixaDeCorteAcessorio()
    {
        // The box is read once per command. _sbAcessorioCalculado is set before the try, so a failed
        // read is not retried.
        if (_sbAcessorioCalculado) return;
        _sbAcessorioCalculado = true;
        // The flag is reset only on this first call, and then stays as set for the rest of the
        // command.
        _sbAtivaSemInversaAcessorio = false;
        bool boxAtiva = false;
        try
        {
            // Views that are not 3D, or that have no active section box, leave the box fields
            // untouched and the flag false.
            if (_view is View3D v3 && v3.IsSectionBoxActive)
            {
                boxAtiva = true;
                BoundingBoxXYZ box = v3.GetSectionBox();
                // An active box that cannot be read or inverted is flagged. MedirSilhuetaAcessorio then
                // gives up rather than measuring without the clip.
                if (box == null) { _sbAtivaSemInversaAcessorio = true; return; }
                Transform t = box.Transform;
                if (t == null) { _sbAtivaSemInversaAcessorio = true; return; }
                // The inverse maps model points into the box's own frame, where Min and Max bound
                // an axis-aligned region.
                _sbAcessorio = box;
                _sbInvAcessorio = t.Inverse;
            }
        }
        catch
        {
            // On an exception the box is dropped. The failure flag is raised only if the box had
            // already been seen active.
            _sbAcessorio = null;
            _sbInvAcessorio = null;
            if (boxAtiva) _sbAtivaSemInversaAcessorio = true;
        }
    }

    // Id do elemento da peça; 0 se não der para ler.
    private static long IdDaAcessorioSilh(AlvoEntry e)
    {
        // A zero id tells SilhuetaDaAcessorio not to cache the result.
        try { return e.ElId; } catch { return 0L; }
    }

    // ---------------------------------- silhuetas reais ----------------------------------

    // Mede (ou recupera do cache) a silhueta real de uma peça.
    private SilhuetaAcessorio SilhuetaDaAcessorio(AlvoEntry e)
    {
        // A missing entry or element yields an empty silhouette, which is not Ok and is not
        // cached.
        if (e == null || e.el == null) { _silhFbSemGeomAcessorio++; return new SilhuetaAcessorio(); }
        long key = IdDaAcessorioSilh(e);
        // The cache is keyed by element id. Cached silhouettes are returned as stored, failed
        // measurements included.
        if (key != 0L && _silhCacheAcessorio.TryGetValue(key, out SilhuetaAcessorio s)) return s;

        // Away from the Revit thread, the measurement runs through EtapasEmVoo.LerNoRevit. A null
        // answer gives an empty silhouette and is not cached.
        if (EtapasEmVoo.ForaDoRevit)
        {
            // Fora da thread do Revit: mede lá e guarda no cache sob lock.
            SilhuetaAcessorio nova = EtapasEmVoo.LerNoRevit(() => MedirSilhuetaAcessorio(e), null);
            if (nova == null) { _silhFbSemGeomAcessorio++; return new SilhuetaAcessorio(); }
            // Writes from other threads take a lock on the cache dictionary itself.
            if (key != 0L) { lock (_silhCacheAcessorio) { _silhCacheAcessorio[key] = nova; } }
            return nova;
        }

        // Mede uma vez e reaproveita.
        s = MedirSilhuetaAcessorio(e);
        // On the Revit thread the result is stored whatever its Ok flag, so a failed measurement
        // is not repeated for that element in this command.
        if (key != 0L) _silhCacheAcessorio[key] = s;
        return s;
    }

    private SilhuetaAcessorio MedirSilhuetaAcessorio(AlvoEntry e)
    {
        var saida = new SilhuetaAcessorio();
        try
        {
            // The clip box is resolved before any geometry is read. An active box that could not
            // be read or inverted ends the measurement here.
            GarantirCaixaDeCorteAcessorio();
            if (_sbAtivaSemInversaAcessorio) { _silhFbSemInversaAcessorio++; return saida; }

            // The view's detail level is used when it is readable and defined; otherwise Fine.
            ViewDetailLevel nivel = ViewDetailLevel.Fine;
            try { if (_view != null && _view.DetailLevel != ViewDetailLevel.Undefined) nivel = _view.DetailLevel; }
            catch { }
            // Point sampling needs no references, and invisible objects are left out.
            var opt = new Options { DetailLevel = nivel, IncludeNonVisibleObjects = false, ComputeReferences = false };

            // Tessellation time is summed in ticks, on the no-geometry path as well.
            long tTess = RelogioMotor.Agora();
            GeometryElement ge = e.el.get_Geometry(opt);
            if (ge == null) { _silhTessTicksAcessorio += RelogioMotor.Agora() - tTess; _silhFbSemGeomAcessorio++; return saida; }

            bool temCaixa = _sbAcessorio != null && _sbInvAcessorio != null;
            var pontos = new List<(double u, double v, XYZ p)>(SILH_DENS_MAX_POR_ARESTA_ACESSORIO);
            ColetarPontosDeGeometriaAcessorio(ge, temCaixa, pontos, 0);
            // The count before subcomponents lets the subcomponent counters report only the points
            // those subcomponents added.
            int totalNatural = pontos.Count;

            // Subcomponentes da família não vêm na geometria do host; coleta-os à parte.
            if (SILHUETA_SUBCOMP_ACESSORIO)
            {
                int nSub = ColetarSubComponentesAcessorio(e.el, opt, temCaixa, pontos, 0);
                if (nSub > 0) { _silhSubAcessorios++; _silhSubComponentes += nSub; _silhSubPontos += pontos.Count - totalNatural; }
            }
            _silhTessTicksAcessorio += RelogioMotor.Agora() - tTess;

            // Fewer than three kept points return a silhouette that is not Ok, counted as a poor
            // fallback.
            if (pontos.Count < 3) { _silhFbPoucosPontosAcessorio++; return saida; }

            // Acima do teto, subamostra com o menor passo que cabe no orçamento.
            int limMarching = System.Math.Max(3, TOQUE_MAX_PONTOS_ACESSORIO);
            List<(double u, double v, XYZ p)> pontosSil = pontos;
            if (pontos.Count > limMarching)
            {
                // The step is the ceiling of the count divided by the cap. Example: 1000 points
                // with a cap of 400 give step 3, which keeps indices 0, 3, ..., 999, or 334
                // points.
                int step = (pontos.Count + limMarching - 1) / limMarching;
                var amostrados = new List<(double u, double v, XYZ p)>(limMarching + 1);
                for (int i = 0; i < pontos.Count; i += step) amostrados.Add(pontos[i]);
                pontosSil = amostrados;
            }

            // The centroid and extents are taken over the subsampled points only.
            double sumU = 0, sumV = 0;
            double uMinAll = double.MaxValue, uMaxAll = double.MinValue;
            double vMinAll = double.MaxValue, vMaxAll = double.MinValue;
            for (int i = 0; i < pontosSil.Count; i++)
            {
                sumU += pontosSil[i].u; sumV += pontosSil[i].v;
                if (pontosSil[i].u < uMinAll) uMinAll = pontosSil[i].u;
                if (pontosSil[i].u > uMaxAll) uMaxAll = pontosSil[i].u;
                if (pontosSil[i].v < vMinAll) vMinAll = pontosSil[i].v;
                if (pontosSil[i].v > vMaxAll) vMaxAll = pontosSil[i].v;
            }
            double cu = sumU / pontosSil.Count, cv = sumV / pontosSil.Count;

            // Ponto de toque-semente: o ponto medido mais perto do centro do desenho,
            // já pronto no sistema do modelo.
            int iMaisPerto = 0; double dMaisPerto = double.MaxValue;
            for (int i = 0; i < pontosSil.Count; i++)
            {
                // Squared distances are enough to find the nearest point, and the first of equal
                // distances wins.
                double du = pontosSil[i].u - cu, dv = pontosSil[i].v - cv;
                double d = du * du + dv * dv;
                if (d < dMaisPerto) { dMaisPerto = d; iMaisPerto = i; }
            }

            // Bins de 0,5 mm; o tamanho dobra até o número de bins caber no teto.
            // FxU* é indexado por faixa de v; FxV* por faixa de u.
            double binTam = MmP(0.5);
            // A bin size that is not positive, NaN included, counts as an error and returns a
            // silhouette that is not Ok.
            if (!(binTam > 0)) { _silhFbErroAcessorio++; return saida; }
            // nU counts bins along v and nV bins along u. Example: a v span 2.3 times the bin size
            // gives nU = 3.
            int nU = (int)((vMaxAll - vMinAll) / binTam) + 1;
            int nV = (int)((uMaxAll - uMinAll) / binTam) + 1;
            // Doubling at most 24 times keeps the loop bounded even for huge spans. If the span is
            // still too large after that, the arrays are sized past SILH_MAX_BINS_ACESSORIO.
            for (int guarda = 0; (nU > SILH_MAX_BINS_ACESSORIO || nV > SILH_MAX_BINS_ACESSORIO) && guarda < 24; guarda++)
            {
                binTam *= 2.0;
                nU = (int)((vMaxAll - vMinAll) / binTam) + 1;
                nV = (int)((uMaxAll - uMinAll) / binTam) + 1;
            }
            // Each bin starts with its minimum above its maximum. PontaDentroDaSilhuetaAcessorio
            // reads that as an empty bin, which means outside.
            var fxUMin = new double[nU]; var fxUMax = new double[nU];
            var fxVMin = new double[nV]; var fxVMax = new double[nV];
            for (int i = 0; i < nU; i++) { fxUMin[i] = double.MaxValue; fxUMax[i] = double.MinValue; }
            for (int i = 0; i < nV; i++) { fxVMin[i] = double.MaxValue; fxVMax[i] = double.MinValue; }
            for (int i = 0; i < pontosSil.Count; i++)
            {
                // Bin indices are clamped into range, so a point at the upper extent lands in the
                // last bin.
                int bv = (int)((pontosSil[i].v - vMinAll) / binTam);
                if (bv < 0) bv = 0; if (bv >= nU) bv = nU - 1;
                if (pontosSil[i].u < fxUMin[bv]) fxUMin[bv] = pontosSil[i].u;
                if (pontosSil[i].u > fxUMax[bv]) fxUMax[bv] = pontosSil[i].u;
                int bu = (int)((pontosSil[i].u - uMinAll) / binTam);
                if (bu < 0) bu = 0; if (bu >= nV) bu = nV - 1;
                if (pontosSil[i].v < fxVMin[bu]) fxVMin[bu] = pontosSil[i].v;
                if (pontosSil[i].v > fxVMax[bu]) fxVMax[bu] = pontosSil[i].v;
            }

            // Ok is set only after every array is built. Any exception leaves it false through the
            // catch.
            saida.Ok = true;
            saida.Pontos = pontosSil;
            saida.USemente = pontosSil[iMaisPerto].u; saida.VSemente = pontosSil[iMaisPerto].v;
            saida.PSemente = pontosSil[iMaisPerto].p;
            saida.BinTam = binTam; saida.UMin = uMinAll; saida.VMin = vMinAll;
            saida.FxUMin = fxUMin; saida.FxUMax = fxUMax; saida.FxVMin = fxVMin; saida.FxVMax = fxVMax;
            _silhMedidasAcessorio++;
            _silhPontosRetidosAcessorio += pontosSil.Count;
            // Silhouettes with fewer than 12 points are counted as poor but still used.
            if (pontosSil.Count < 12) _silhMedidasPobresAcessorio++;
            return saida;
        }
        catch
        {
            _silhFbErroAcessorio++;
            saida.Ok = false;
            return saida;
        }
    }

    // Desce nos subcomponentes da família (GetSubComponentIds), que não vêm na geometria
    // do host. Subcomponentes sem bounding box na vista contam como invisíveis.
    // Recursivo até SILHUETA_SUBCOMP_PROF_ACESSORIO.
    private int ColetarSubComponentesAcessorio(
        Element host, Options opt, bool temCaixa,
        List<(double u, double v, XYZ p)> saida, int prof)
    {
        // Depth is limited by SILHUETA_SUBCOMP_PROF_ACESSORIO, which the config clamps to 0..8. Nested
        // levels each restart the geometry recursion at depth 0.
        if (host == null || prof > SILHUETA_SUBCOMP_PROF_ACESSORIO) return 0;
        // Only family instances have subcomponent ids; any other element adds nothing.
        if (host is not FamilyInstance fi) return 0;
        System.Collections.Generic.ICollection<ElementId> ids = null;
        // If the ids cannot be read, the element contributes no subcomponents.
        try { ids = fi.GetSubComponentIds(); } catch { return 0; }
        if (ids == null || ids.Count == 0) return 0;
        int n = 0;
        foreach (ElementId id in ids)
        {
            try
            {
                Element el = _doc.GetElement(id);
                if (el == null) continue;
                // A subcomponent with no bounding box in this view is counted as invisible and
                // skipped, together with all of its own nested subcomponents.
                if (el.get_BoundingBox(_view) == null) { _silhSubInvisiveis++; continue; }
                GeometryElement ge = el.get_Geometry(opt);
                if (ge != null)
                {
                    ColetarPontosDeGeometriaAcessorio(ge, temCaixa, saida, 0);
                    n++;
                }
                // Nested subcomponents are visited even when this one had no geometry, and their
                // count is added to n.
                n += ColetarSubComponentesAcessorio(el, opt, temCaixa, saida, prof + 1);
            }
            catch { }
        }
        // n counts the subcomponents that gave geometry, at every depth.
        return n;
    }

    // Achata a geometria recursivamente coletando pontos (arestas de Solid, vértices de Mesh,
    // discretização de Curve).
    private void ColetarPontosDeGeometriaAcessorio(GeometryElement ge, bool temCaixa, List<(double u, double v, XYZ p)> saida, int prof)
    {
        // Nested geometry instances are followed at most three levels deep.
        if (ge == null || prof > 3) return;
        foreach (GeometryObject geoObj in ge)
        {
            try
            {
                if (geoObj is GeometryInstance gi)
                {
                    ColetarPontosDeGeometriaAcessorio(gi.GetInstanceGeometry(), temCaixa, saida, prof + 1);
                    continue;
                }
                if (geoObj is Solid solid)
                {
                    foreach (Edge ed in solid.Edges)
                    {
                        // Each edge is tessellated in its own try block, so one bad edge does not
                        // drop the others.
                        try { AcrescentarPontosAcessorio(ed.Tessellate(), temCaixa, saida, polilinha: true); }
                        catch { }
                    }
                    continue;
                }
                if (geoObj is Mesh m)
                {
                    // Mesh vertices do not form a connected line, so they are never densified.
                    AcrescentarPontosAcessorio(m.Vertices, temCaixa, saida, polilinha: false);
                    continue;
                }
                if (geoObj is Curve crv)
                {
                    AcrescentarPontosAcessorio(crv.Tessellate(), temCaixa, saida, polilinha: true);
                }
            }
            catch { }
        }
    }

    // Passa cada ponto pelas peneiras da silhueta; em polilinhas, densifica os trechos
    // mais longos que SILHUETA_DENSIFICAR_MM_ACESSORIO.
    private void AcrescentarPontosAcessorio(IList<XYZ> pts, bool temCaixa, List<(double u, double v, XYZ p)> saida, bool polilinha)
    {
        if (pts == null) return;
        const double EPS = 1e-6;

        // Densification applies only to polylines, and only with a positive setting. With a zero
        // setting, or for a mesh, segMax stays at 0.
        double densMm = polilinha ? SILHUETA_DENSIFICAR_MM_ACESSORIO : 0.0;
        double segMax = densMm > 0 ? MmP(densMm) : 0.0;

        for (int i = 0; i < pts.Count; i++)
        {
            XYZ atual = pts[i];
            if (atual == null) continue;
            FiltrarEAcrescentarPontoAcessorio(atual, temCaixa, EPS, saida);
            // After the point itself is added, there is nothing more to do at the last index or
            // without densification.
            if (segMax <= 0 || i + 1 >= pts.Count) continue;
            XYZ prox = pts[i + 1];
            if (prox == null) continue;
            double len = atual.DistanceTo(prox);
            if (len <= segMax) continue;
            // passos is the whole number of segMax lengths in the segment, and passos minus one
            // points are inserted between its ends. Example: length 2.3 with segMax 1 gives passos
            // 2 and a single point at the midpoint.
            int passos = (int)(len / segMax);
            // Very long edges are capped at SILH_DENS_MAX_POR_ARESTA_ACESSORIO steps, and each
            // capped edge is counted.
            if (passos > SILH_DENS_MAX_POR_ARESTA_ACESSORIO) { passos = SILH_DENS_MAX_POR_ARESTA_ACESSORIO; _silhDensTetoAcessorio++; }
            _silhDensArestasAcessorio++;
            for (int k = 1; k < passos; k++)
            {
                double f = (double)k / passos;
                XYZ ponto = new XYZ(
                    atual.X + (prox.X - atual.X) * f,
                    atual.Y + (prox.Y - atual.Y) * f,
                    atual.Z + (prox.Z - atual.Z) * f);
                // Only inserted points that pass the filters are counted as densified.
                if (FiltrarEAcrescentarPontoAcessorio(ponto, temCaixa, EPS, saida)) _silhDensPontosAcessorio++;
            }
        }
    }

    // Passa um ponto pelas peneiras. true = entrou em saida; false = cortado.
    private bool FiltrarEAcrescentarPontoAcessorio(XYZ p, bool temCaixa, double EPS, List<(double u, double v, XYZ p)> saida)
    {
        // The reason code picks which drop counter grows; any other code keeps the point.
        int motivo = MotivoForaDasPeneirasAcessorio(p, temCaixa, EPS, out double uOut, out double vOut);
        if (motivo == 1) { _silhPontosCortadosAcessorio++; return false; } // furou a caixa
        if (motivo == 2) { _silhPontosForaCropAcessorio++; return false; } // fora da janela da vista
        saida.Add((uOut, vOut, p));
        return true;
    }

    // Decide se um ponto de modelo passa pela caixa de corte e pela janela UV da vista.
    // 0 = passa; 1 = fura a caixa; 2 = fora da janela UV (uOut/vOut já preenchidos).
    private int MotivoForaDasPeneirasAcessorio(XYZ p, bool temCaixa, double EPS, out double uOut, out double vOut)
    {
        uOut = vOut = 0;
        if (temCaixa)
        {
            // The box test runs in the box's frame, with EPS slack on each face.
            XYZ loc = _sbInvAcessorio.OfPoint(p);
            if (loc.X < _sbAcessorio.Min.X - EPS || loc.X > _sbAcessorio.Max.X + EPS ||
                loc.Y < _sbAcessorio.Min.Y - EPS || loc.Y > _sbAcessorio.Max.Y + EPS ||
                loc.Z < _sbAcessorio.Min.Z - EPS || loc.Z > _sbAcessorio.Max.Z + EPS)
                return 1;
        }
        (double u, double v) = UvDePt(p);
        uOut = u;
        vOut = v;

        // Without a known view window, every point that passed the box is kept.
        if (_viewUvModelo.HasValue)
        {
            // The tuple holds the window's minimum u, minimum v, maximum u and maximum v, in that
            // order.
            var (x, yBase, X, Yt) = _viewUvModelo.Value;
            if (u < x || u > X || v < yBase || v > Yt) return 2;
        }
        return 0;
    }

    // Ponto da silhueta mais perto do ponto dado (no sistema UV da vista).
    private static (double u, double v, XYZ p) ProjecaoNaSilhuetaAcessorio(SilhuetaAcessorio s, double uTag, double vTag)
    {
        // Needs a non-empty point list. The first point at the smallest squared distance is
        // returned.
        var lista = s.Pontos;
        int melhor = 0; double melhorD = double.MaxValue;
        for (int i = 0; i < lista.Count; i++)
        {
            double du = lista[i].u - uTag, dv = lista[i].v - vTag, d = du * du + dv * dv;
            if (d < melhorD) { melhorD = d; melhor = i; }
        }
        return lista[melhor];
    }

    // Monta a lista de pontos por onde a ligação pode tocar o acessório: com o cardápio ligado,
    // o cardápio inteiro; senão a semente, o ponto da silhueta mais perto da etiqueta e até
    // TOQUES_POR_POSICAO_ACESSORIO pontos do contorno, cada um o mais distante do conjunto já escolhido.
    private void MontarToquesDaSilhuetaAcessorio(
        SilhuetaAcessorio sil, double uTag, double vTag, List<(double u, double v, XYZ p)> pts)
    {
        // With the per-piece menu on, the menu builder fills pts and none of the steps below run.
        if (CARDAPIO_POR_PECA_ACESSORIO) { MontarToquesDoCardapioAcessorio(sil, pts); return; }
        // The list is rebuilt on each call: the seed first, then the silhouette point nearest the
        // tag.
        pts.Clear();
        pts.Add((sil.USemente, sil.VSemente, sil.PSemente));
        pts.Add(ProjecaoNaSilhuetaAcessorio(sil, uTag, vTag));

        var lista = sil.Pontos;

        // K is at least 1 and at most the number of silhouette points.
        int K = System.Math.Max(1, TOQUES_POR_POSICAO_ACESSORIO);
        if (K > lista.Count) K = lista.Count;
        // A reusable distance buffer, replaced only when it is too small, avoids an allocation on
        // every call.
        double[] cobert = _tsCobertDistAcessorio ?? (_tsCobertDistAcessorio = new double[lista.Count]);
        if (cobert.Length < lista.Count) cobert = _tsCobertDistAcessorio = new double[lista.Count];
        // cobert[i] is the squared distance from point i to its nearest touch already chosen.
        for (int i = 0; i < lista.Count; i++)
        {
            double dmin = double.MaxValue;
            for (int j = 0; j < pts.Count; j++)
            {
                double du = lista[i].u - pts[j].u, dv = lista[i].v - pts[j].v;
                double d = du * du + dv * dv;
                if (d < dmin) dmin = d;
            }
            cobert[i] = dmin;
        }
        // Points within 0.05 mm of the chosen set are never picked. The threshold is squared to
        // match cobert.
        double limMinSq = MmP(0.05); limMinSq *= limMinSq;
        // Farthest-point selection: each round adds the point farthest from everything already
        // chosen, then lowers the stored distances to account for it.
        for (int k = 0; k < K; k++)
        {
            int melhor = -1; double melhorD = limMinSq;
            for (int i = 0; i < lista.Count; i++)
            {
                if (cobert[i] > melhorD) { melhorD = cobert[i]; melhor = i; }
            }
            // When no point lies beyond the threshold, the remaining rounds are counted as
            // discarded and the method stops.
            if (melhor < 0) { _silhCoberturaDescartadosAcessorio += (K - k); return; }
            pts.Add(lista[melhor]);
            for (int i = 0; i < lista.Count; i++)
            {
                double du = lista[i].u - lista[melhor].u, dv = lista[i].v - lista[melhor].v;
                double d = du * du + dv * dv;
                if (d < cobert[i]) cobert[i] = d;
            }
        }
    }

    // A ponta está na área visível da peça? Sem silhueta medida, vale o retângulo do
    // alvo com a folga VETO_PONTA_TOL_MM_ACESSORIO (peloBb = true).
    private bool PontaNaAreaVisivelAcessorio(SilhuetaAcessorio s, AlvoEntry e, double u, double v, out bool peloBb)
    {
        // With an entry but no usable silhouette, the test falls back to the target rectangle
        // widened by the tolerance, and reports that through peloBb.
        peloBb = false;
        if ((s == null || !s.Ok || s.BinTam <= 0) && e != null)
        {
            peloBb = true;
            // The tolerance is MmP of the config value, which is clamped to 0..DENS_K_ACESSORIO.
            double tol = MmP(VETO_PONTA_TOL_MM_ACESSORIO);
            if (tol < 0) tol = 0;
            // raioU and raioV are the rectangle's half sizes around uEl and vEl.
            return System.Math.Abs(u - e.uEl) <= e.raioU + tol && System.Math.Abs(v - e.vEl) <= e.raioV + tol;
        }
        return PontaNaAreaVisivelAcessorio(s, u, v);
    }

    // Sem silhueta medida não veta; com ela, aceita a ponta dentro ou a até a folga
    // VETO_PONTA_TOL_MM_ACESSORIO em u ou v.
    private bool PontaNaAreaVisivelAcessorio(SilhuetaAcessorio s, double u, double v)
    {
        // With no measured silhouette, this overload never vetoes.
        if (s == null || !s.Ok || s.BinTam <= 0) return true;
        if (PontaDentroDaSilhuetaAcessorio(s, u, v)) return true;
        double tol = MmP(VETO_PONTA_TOL_MM_ACESSORIO);
        // With a zero tolerance, the direct test is the only one.
        if (tol <= 0) return false;
        // The tolerance probes four offsets along u and v only; diagonal offsets are not tried.
        return PontaDentroDaSilhuetaAcessorio(s, u - tol, v) || PontaDentroDaSilhuetaAcessorio(s, u + tol, v)
            || PontaDentroDaSilhuetaAcessorio(s, u, v - tol) || PontaDentroDaSilhuetaAcessorio(s, u, v + tol);
    }

    // Ponto dentro da silhueta: precisa caber na faixa de u do seu bin de v e na faixa
    // de v do seu bin de u.
    private static bool PontaDentroDaSilhuetaAcessorio(SilhuetaAcessorio s, double u, double v)
    {
        if (s == null || s.FxUMin == null || s.FxVMin == null) return false;
        if (s.BinTam <= 0) return false;
        int nFaixasV = s.FxUMin.Length;
        if (nFaixasV == 0) return false;
        // The point must pass two slab tests: the u range of its v bin and the v range of its u
        // bin. A point outside the bin grid is outside.
        int bv = (int)((v - s.VMin) / s.BinTam);
        if (bv < 0 || bv >= nFaixasV) return false;
        // An empty bin keeps its minimum above its maximum and rejects the point.
        if (s.FxUMin[bv] > s.FxUMax[bv]) return false;
        if (u < s.FxUMin[bv] || u > s.FxUMax[bv]) return false;
        int nFaixasU = s.FxVMin.Length;
        if (nFaixasU == 0) return false;
        int bu = (int)((u - s.UMin) / s.BinTam);
        if (bu < 0 || bu >= nFaixasU) return false;
        if (s.FxVMin[bu] > s.FxVMax[bu]) return false;
        if (v < s.FxVMin[bu] || v > s.FxVMax[bu]) return false;
        return true;
    }

    // Distância (mm de papel) da ponta ao desenho da peça: 0 dentro da silhueta, senão ao
    // ponto medido mais perto. Sem silhueta, mede até o retângulo do alvo (peloBb = true).
    private double DistPontaAoDesenhoMmAcessorio(AlvoEntry e, double u, double v, out bool peloBb)
    {
        peloBb = false;
        SilhuetaAcessorio s = SilhuetaDaAcessorio(e);
        // A non-positive scale is taken as 1 so the division stays valid.
        double escala = _escala > 0 ? _escala : 1;
        if (s == null || !s.Ok || s.Pontos == null || s.Pontos.Count == 0)
        {
            peloBb = true;
            // The fallback distance runs from the point to the target rectangle: each axis excess
            // is clamped at zero, then the two are combined. Example: |u - uEl| = 3 with raioU = 1
            // and v inside gives 2 feet, which is converted to mm and divided by the scale.
            double fu = System.Math.Abs(u - e.uEl) - e.raioU;
            double fv = System.Math.Abs(v - e.vEl) - e.raioV;
            if (fu < 0) fu = 0;
            if (fv < 0) fv = 0;
            return Ft2Mm(System.Math.Sqrt(fu * fu + fv * fv)) / escala;
        }
        // Inside the silhouette, the distance is zero.
        if (PontaDentroDaSilhuetaAcessorio(s, u, v)) return 0.0;
        double melhorD = double.MaxValue;
        var lista = s.Pontos;
        for (int i = 0; i < lista.Count; i++)
        {
            double du = lista[i].u - u, dv = lista[i].v - v;
            double d = du * du + dv * dv;
            if (d < melhorD) melhorD = d;
        }
        // Outside, the distance is measured to the nearest measured point, not to the outline
        // between points.
        return Ft2Mm(System.Math.Sqrt(melhorD)) / escala;
    }

        private static void CotoveloClassicoAcessorio(
            double visU, double visV,
            double uConn, double vConn,
            double minElbow,
            out double elbowU, out double elbowV)
        {
            // The elbow sits on the longer arm: horizontal first when |du| ≥ |dv|, vertical
            // otherwise. A second leg shorter than minElbow is pushed to minElbow away from the
            // connector. Example: vis (0, 0), conn (10, 0.1), minElbow 0.5. The elbow starts at
            // (10, 0); the gap of 0.1 is under 0.5 and visV is below vConn, so elbowV becomes 0.1
            // - 0.5 = -0.4.
            double du = uConn - visU;
            double dv = vConn - visV;
            if (Math.Abs(du) >= Math.Abs(dv))
            {
                elbowU = uConn; elbowV = visV;
                if (Math.Abs(elbowV - vConn) < minElbow)
                    elbowV = vConn + (visV >= vConn ? minElbow : -minElbow);
            }
            else
            {
                elbowU = visU; elbowV = vConn;
                if (Math.Abs(elbowU - uConn) < minElbow)
                    elbowU = uConn + (visU >= uConn ? minElbow : -minElbow);
            }
        }

        /// <summary>
        /// The default grid of 1.0 mm is printed twice, once as the default and once as the rescue
        /// step. Values use invariant culture.
        /// </summary>
        private string ResumoNivelAcessorio()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return string.Format(inv,
                "  [NIVEL-ACESSORIO] nivel {0} % ({1}) | grade {2:0.0} mm (padrao {3:0.0}) | teto de posicoes {4} | percentil p{5:0.00} | corte DURO de nota (>= {6}) barrou {7} posicao(oes) em {8} peca(s) | Tukey tirou {9}, quartil tirou {10} | resgate a {3:0.0} mm: {11} peca(s) salva(s), {12} sem salvar | ALARME de nota: {13} peca(s) (ids {14})",
                _nivelAplicadoAcessorio,
                NIVEL_NO_MOTOR_ACESSORIO ? "o nivel manda neste motor" : "cfg acessorio_nivel_no_motor=false",
                _nivelGradeMmAcessorio, 1.0,
                _nivelTetoPosAcessorio, _nivelPercentilAcessorio,
                TETO_NOTA_DURO_ACESSORIO, _tetoNotaBarradasAcessorio, _tetoNotaElementosAcessorio,
                _corteTukeyNotaAcessorio, _corteQuartilNotaAcessorio,
                _nivelResgatesFinoAcessorio, _nivelResgatesFalhosAcessorio,
                _tetoNotaAlarmesAcessorio, IdsAlarmeNotaAcessorio());
        }

        /// <summary>
        /// Lists at most the first 12 alarm ids, with an ellipsis when there are more.
        /// </summary>
        private string IdsAlarmeNotaAcessorio()
        {
            if (_idsAlarmeNotaAcessorio.Count == 0) return "nenhum";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < _idsAlarmeNotaAcessorio.Count && i < 12; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(_idsAlarmeNotaAcessorio[i]);
            }
            if (_idsAlarmeNotaAcessorio.Count > 12) sb.Append(",...");
            return sb.ToString();
        }

        /// <summary>
        /// The level is applied last, after every config value it scales has been read.
        /// </summary>
        private void CarregarFlagsDaNegociacaoIncrementalAcessorio()
        {
            NEGO_INCREMENTAL_ACESSORIO = LerBoolCfg("acessorio_negociacao_incremental", NEGO_INCREMENTAL_ACESSORIO);
            CarregarFlagsD089Acessorio();
            NEGO_HERANCA_ACESSORIO = LerBoolCfg("acessorio_negociacao_heranca", NEGO_HERANCA_ACESSORIO);
            NEGO_SEMENTE_HERDADA_ACESSORIO = LerBoolCfg(
                "acessorio_negociacao_semente_herdada", NEGO_SEMENTE_HERDADA_ACESSORIO);
            NEGO_EXTENSAO_POS_LIVRE_ACESSORIO = ClampInt(
                LerIntCfg("acessorio_negociacao_extensao_pos_livre", NEGO_EXTENSAO_POS_LIVRE_ACESSORIO),
                1, 50000);
            NEGO_MEMO_MAX_ACESSORIO = ClampInt(
                LerIntCfg("acessorio_negociacao_memo_max", NEGO_MEMO_MAX_ACESSORIO),
                10000, 100_000_000);
            CarregarFlagsParaleloAcessorio();
            AplicarNivelNaNegociacaoAcessorio();
        }

        private void AplicarNivelNaNegociacaoAcessorio()
        {
            // The processing level is read once from NivelProcessamento.Atual for all the budgets
            // below.
            var nivel = Artemis.BackEnd.Detalhamento.NivelProcessamento.Atual;
            // Levels at or above 100 keep the configured budgets untouched; only lower levels
            // shrink them.
            if (nivel >= 100) return;
            // A non-positive factor leaves every budget as configured.
            var t = Artemis.BackEnd.Detalhamento.NivelProcessamento.T(nivel);
            if (t <= 0) return;

            // Node, pair, time and window budgets are scaled through EscalarGeo with the factor t,
            // each with its own second argument.
            NEGO_ORCAMENTO_ACESSORIO = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .EscalarGeo(NEGO_ORCAMENTO_ACESSORIO, 500_000, t);
            NEGO_ORC_PARES_ACESSORIO = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .EscalarGeo(NEGO_ORC_PARES_ACESSORIO, 1_000_000, t);
            NEGO_MS_TETO_ABS_ACESSORIO = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .EscalarGeo(NEGO_MS_TETO_ABS_ACESSORIO, 4000, t);
            // After scaling, the per-cluster time may not exceed the absolute cap.
            if (NEGO_MS_CLUSTER_ACESSORIO > NEGO_MS_TETO_ABS_ACESSORIO)
                NEGO_MS_CLUSTER_ACESSORIO = NEGO_MS_TETO_ABS_ACESSORIO;
            NEGO_JANELA_ACESSORIO = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .EscalarGeo(NEGO_JANELA_ACESSORIO, 10, t);
            // The step and the extension after the first free solution are reset from the level
            // through PassoPosLivre, and the round cap through Rodadas.
            NEGO_PASSO_POS_LIVRE_ACESSORIO = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .PassoPosLivre(NEGO_PASSO_POS_LIVRE_ACESSORIO, nivel);
            NEGO_EXTENSAO_POS_LIVRE_ACESSORIO = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .PassoPosLivre(NEGO_EXTENSAO_POS_LIVRE_ACESSORIO, nivel);
            NEGO_TETO_RODADAS_ACESSORIO =
                Artemis.BackEnd.Detalhamento.NivelProcessamento.Rodadas(nivel);
            int visao = Artemis.BackEnd.Detalhamento.NivelProcessamento
                .MsVistaNegociacao(nivel);
            // A level view budget is combined with any configured one by taking the smaller.
            // Example: a configured 0 with a level value of 30000 gives 30000; a configured 20000
            // stays 20000.
            if (visao > 0)
                NEGO_MS_VISTA_ACESSORIO = NEGO_MS_VISTA_ACESSORIO > 0
                    ? Math.Min(NEGO_MS_VISTA_ACESSORIO, visao) : visao;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            NegLogAcessorio(string.Format(inv,
                "  [NIVEL-NEGOCIA-ACESSORIO] {0} — efetivos: nos {1:N0} pares {2:N0} | "
                + "ms cluster {3} (abs {4}) | janela {5} extensao {6} | "
                + "rodadas {7} | ms vista {8}",
                Artemis.BackEnd.Detalhamento.NivelProcessamento.Descrever(nivel),
                NEGO_ORCAMENTO_ACESSORIO, NEGO_ORC_PARES_ACESSORIO,
                NEGO_MS_CLUSTER_ACESSORIO, NEGO_MS_TETO_ABS_ACESSORIO,
                NEGO_JANELA_ACESSORIO, NEGO_EXTENSAO_POS_LIVRE_ACESSORIO,
                NEGO_TETO_RODADAS_ACESSORIO,
                NEGO_MS_VISTA_ACESSORIO > 0
                    ? NEGO_MS_VISTA_ACESSORIO.ToString() + " ms" : "SEM teto"));
        }

        /// <summary>
        /// Each candidate's idNego is its fan position at this moment, so later reorders can be
        /// detected by comparing ids.
        /// </summary>
        private static void AtribuirIdsNegoAcessorio(List<EscolhaAcessorioNego> cols)
        {
            for (int ci = 0; ci < cols.Count; ci++)
            {
                var leque = cols[ci].leque;
                for (int k = 0; k < leque.Count; k++)
                    leque[k].idNego = k;
            }
        }

        private HerancaNegociacaoAcessorio NovaHerancaNegociacaoAcessorio(List<EscolhaAcessorioNego> cols, bool persistente)
        {
            int n = cols.Count;
            // Only a persistent state keeps dead records across clusters. CelulasMax is at least
            // _rigMemoPisoAcessorio.
            var heranca = new HerancaNegociacaoAcessorio
            {
                Persistente = persistente,
                N = n,
                Tamanho = new int[n],
                Versao = new int[n],
                ConjuntoDe = new int[n],
                CelulasMax = Math.Max(_rigMemoPisoAcessorio, NEGO_MEMO_MAX_ACESSORIO)
            };
            for (int ci = 0; ci < n; ci++)
            {
                heranca.Tamanho[ci] = cols[ci].leque.Count;
                // ConjuntoDe starts at -1, which means the member belongs to no negotiated set
                // yet.
                heranca.ConjuntoDe[ci] = -1;
            }
            return heranca;
        }

        private int[] OrdemDeIdsNegoAcessorio(List<PossibilidadeTagAcessorio> leque)
        {
            // Returns null when no inheritance state exists, so MarcarOrdemMudouSeMudouAcessorio does
            // nothing; callers take a snapshot before reordering a fan.
            if (_herancaNegoAcessorio == null || leque == null) return null;
            var ordem = new int[leque.Count];
            for (int k = 0; k < ordem.Length; k++)
                ordem[k] = leque[k].idNego;
            return ordem;
        }

        private void MarcarOrdemMudouSeMudouAcessorio(int ci, int[] antes, List<PossibilidadeTagAcessorio> leque)
        {
            var heranca = _herancaNegoAcessorio;
            if (heranca == null || antes == null || ci < 0 || ci >= heranca.N) return;
            // A change in length, or in any id at the same position, bumps the member's version.
            // AplicarMortosHerdadosNegoAcessorio then rejects records stored under the older
            // version.
            bool mudou = antes.Length != leque.Count;
            for (int k = 0; k < antes.Length && !mudou; k++)
                mudou = antes[k] != leque[k].idNego;
            if (mudou)
            {
                heranca.Versao[ci]++;
                heranca.Reordenacoes++;
            }
        }

        private static string CustoT0Acessorio(int nota, int maxFx, int somaFx, double dist)
        {
            return string.Format(CultureInfo.InvariantCulture, "(nota {0}, maior faixa {1}, soma faixas {2}, dist {3:F1} mm)", nota, maxFx, somaFx, dist);
        }

        private void DumparClusterAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp, int[] idx, List<PossibilidadeTagAcessorio>[] U, AlvoEntry[] E, HerancaNegociacaoAcessorio h, CtxTarefaNegoAcessorio ctx, long ms)
        {
            try
            {
                int k = comp.Count;
                string[] ids = new string[k];
                int[] posicoes = new int[k];
                int[] tamanhos = new int[k];
                for (int o = 0; o < k; o++)
                {
                    ids[o] = cols[comp[o]].id.ToString();
                    posicoes[o] = idx[o];
                    tamanhos[o] = U[o].Count;
                }
                CultureInfo ci = CultureInfo.InvariantCulture;
                bool fixos = _fixosNegoAcessorio != null;
                // Each position is described by its own cost as a one-member combination, and by
                // whether it hits a frozen tag according to the cache.
                Func<int, int, string> descreverPosicao = (m, p) =>
                {
                    CustoDaCombinacaoNegoAcessorio(new List<PossibilidadeTagAcessorio>[] { U[m] }, new int[] { p }, out int nota, out int maxFx, out int somaFx, out double dist);
                    return string.Format(ci, "{0} {1} {2} {3} {4:R} {5}", p, U[m][p].idNego, nota, maxFx, dist, DumpClusterNego.FixoDoCache<PossibilidadeTagAcessorio>(_cacheFixoNegoAcessorio, fixos, U[m][p]));
                };
                Func<int, int, IEnumerable<KeyValuePair<long, byte>>> celulasDoPar = (a, b) =>
                {
                    // Cells for the pair are gathered from both the memo and the task layer. Null
                    // means the pair has none.
                    long chave = (long)comp[a] * (long)h.N + comp[b];
                    List<KeyValuePair<long, byte>> celulas = new List<KeyValuePair<long, byte>>();
                    Dictionary<long, byte> memo;
                    if (h.Memo.TryGetValue(chave, out memo))
                        celulas.AddRange(memo);
                    if (ctx != null && ctx.Camada.TryGetValue(chave, out memo))
                        celulas.AddRange(memo);
                    if (celulas.Count <= 0)
                        return null;
                    return celulas;
                };
                // The header lists the budgets in force next to the cluster sizes and the count of
                // frozen tags.
                string cabecalho = string.Format(ci, "N={0} tamanhos(N)={1} bloco={2} extensao={3} orcamento_nos={4} ms_cluster={5} congeladas={6} posicao: p idNego nota+regua faixa dist choca_congelada",
                    h.N,
                    string.Join(",", comp.Select(c => h.Tamanho[c].ToString(ci))),
                    NEGO_JANELA_ACESSORIO,
                    NEGO_EXTENSAO_POS_LIVRE_ACESSORIO,
                    NEGO_ORCAMENTO_ACESSORIO,
                    NEGO_MS_CLUSTER_ACESSORIO,
                    fixos ? _fixosNegoAcessorio.Count : 0);
                // A null file name from Gravar is reported as nothing written.
                string arquivo = DumpClusterNego.Gravar("acessorio", k, ms, DumpClusterNego.Linhas("acessorio", k, ms, cabecalho, ids, posicoes, tamanhos, descreverPosicao, celulasDoPar));
                NegLogAcessorio("  [DUMP-NEGO] (acessorio) cluster k=" + k.ToString() + " gravado: " + (arquivo ?? "FALHOU (nada gravado)"));
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, and the failure does not propagate.
                NegLogAcessorio("  [DUMP-NEGO] (acessorio) falhou: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Mutual filtering: a candidate dies when some other member has no alive candidate in its
        /// window that is compatible with it. Passes repeat until nothing changes or some member is
        /// left empty. The return value says whether a member emptied, and interrompido says
        /// whether parar asked to stop.
        /// </summary>
        private static bool FiltroMutuoNegoAcessorio(int k, int[] win, bool[][] viva, Func<int, int, int, int, bool> aresta, Func<bool> parar, out int mortos, out bool interrompido)
        {
            mortos = 0;
            interrompido = false;
            bool mudou = true;
            bool esvaziou = false;
            while (mudou && !esvaziou)
            {
                mudou = false;
                for (int c = 0; c < k && !esvaziou; c++)
                {
                    int vivas = 0;
                    for (int e = 0; e < win[c]; e++)
                    {
                        if (!viva[c][e])
                            continue;
                        // The stop callback is polled every 16 candidate indices, index 0
                        // included. An interrupt returns false at once.
                        if ((e & 15) == 0 && parar())
                        {
                            interrompido = true;
                            return false;
                        }
                        bool apoiada = true;
                        for (int g = 0; g < k && apoiada; g++)
                        {
                            if (g == c)
                                continue;
                            bool temCompativel = false;
                            for (int i = 0; i < win[g] && !temCompativel; i++)
                            {
                                if (viva[g][i] && !aresta(c, e, g, i))
                                    temCompativel = true;
                            }
                            apoiada = temCompativel;
                        }
                        if (!apoiada)
                        {
                            // Killing a candidate sets mudou, so every member is checked again on
                            // the next pass.
                            viva[c][e] = false;
                            mudou = true;
                            mortos++;
                        }
                        else
                        {
                            vivas++;
                        }
                    }
                    // A member with no candidate left ends filtering, since no complete
                    // combination can exist.
                    if (vivas == 0)
                        esvaziou = true;
                }
            }
            return esvaziou;
        }

        /// <summary>
        /// Applies dead candidates recorded by earlier filters in this view. Matching is by idNego,
        /// so the records survive reorders of the fans.
        /// </summary>
        private static int AplicarMortosHerdadosNegoAcessorio(HerancaNegociacaoAcessorio h, List<int> comp, int[] win, bool[][] viva, List<PossibilidadeTagAcessorio>[] U)
        {
            CtxTarefaNegoAcessorio ctx = _tsCtxNegoAcessorio;
            // Only a persistent state keeps records; otherwise nothing is applied.
            if (!h.Persistente)
                return 0;
            if (h.Mortos.Count == 0 && (ctx == null || ctx.MortosNovos.Count == 0))
                return 0;

            Dictionary<int, int> posicaoNoCluster = new Dictionary<int, int>(comp.Count);
            for (int d = 0; d < comp.Count; d++)
                posicaoNoCluster[comp[d]] = d;

            int aplicados = 0;
            // Inside a parallel task, the visible records are the shared ones minus those the task
            // removed, plus the task's own.
            foreach (MortosDoFiltroNegoAcessorio registro in MortosVisiveisNegoAcessorio(h, ctx))
            {
                bool vale = true;
                for (int i = 0; i < registro.Membros.Length && vale; i++)
                {
                    int j;
                    if (!posicaoNoCluster.TryGetValue(registro.Membros[i], out j))
                    {
                        vale = false;
                        break;
                    }
                    // A record applies only when every one of its members is in this cluster with
                    // the same window size and version as when it was stored.
                    vale = win[j] == registro.Dominio[i] && h.Versao[registro.Membros[i]] == registro.VersaoDe[i];
                }
                if (!vale)
                    continue;
                for (int m = 0; m < registro.Membros.Length; m++)
                {
                    HashSet<int> idsMortos = registro.Ids[m];
                    if (idsMortos == null || idsMortos.Count == 0)
                        continue;
                    int pos = posicaoNoCluster[registro.Membros[m]];
                    for (int n = 0; n < win[pos]; n++)
                    {
                        // Candidates are matched by idNego, and only those still alive are
                        // counted.
                        if (viva[pos][n] && idsMortos.Contains(U[pos][n].idNego))
                        {
                            viva[pos][n] = false;
                            aplicados++;
                        }
                    }
                }
            }
            return aplicados;
        }

        /// <summary>
        /// Stores which candidates of each member are dead after filtering, with the window and
        /// version that keep the record valid.
        /// </summary>
        private static void GuardarMortosDoFiltroNegoAcessorio(HerancaNegociacaoAcessorio h, List<int> comp, int[] win, bool[][] viva, List<PossibilidadeTagAcessorio>[] U)
        {
            if (!h.Persistente)
                return;
            int k = comp.Count;
            MortosDoFiltroNegoAcessorio registro = new MortosDoFiltroNegoAcessorio
            {
                Membros = comp.ToArray(),
                Dominio = (int[])win.Clone(),
                VersaoDe = new int[k],
                Conjunto = new HashSet<int>(comp),
                Ids = new HashSet<int>[k]
            };
            int mortos = 0;
            for (int f = 0; f < k; f++)
            {
                registro.VersaoDe[f] = h.Versao[comp[f]];
                for (int g = 0; g < win[f]; g++)
                {
                    if (viva[f][g])
                        continue;
                    if (registro.Ids[f] == null)
                        registro.Ids[f] = new HashSet<int>();
                    registro.Ids[f].Add(U[f][g].idNego);
                    mortos++;
                }
            }
            // An older record is covered when its members are a subset of the new record's and
            // each shared member has the same window and version. A covered record adds nothing,
            // so it is removed.
            Predicate<MortosDoFiltroNegoAcessorio> cobertoPeloNovo = antigo =>
            {
                if (!antigo.Conjunto.IsSubsetOf(registro.Conjunto))
                    return false;
                for (int a = 0; a < antigo.Membros.Length; a++)
                {
                    int pos = Array.IndexOf(registro.Membros, antigo.Membros[a]);
                    if (pos < 0 || registro.Dominio[pos] != antigo.Dominio[a] || registro.VersaoDe[pos] != antigo.VersaoDe[a])
                        return false;
                }
                return true;
            };
            CtxTarefaNegoAcessorio ctx = _tsCtxNegoAcessorio;
            // In serial use the shared list is edited directly.
            if (ctx == null)
            {
                h.Mortos.RemoveAll(cobertoPeloNovo);
                // A record with no dead candidate is not kept.
                if (mortos > 0)
                    h.Mortos.Add(registro);
                return;
            }
            // Inside a parallel task the shared list is left alone. Covered records go to
            // MortosTirados and the new record to MortosNovos, and JuntarEspeculadoAcessorio
            // applies both when the task is merged.
            foreach (MortosDoFiltroNegoAcessorio antigo in h.Mortos)
            {
                if (!ctx.MortosTirados.Contains(antigo) && cobertoPeloNovo(antigo))
                    ctx.MortosTirados.Add(antigo);
            }
            ctx.MortosNovos.RemoveAll(cobertoPeloNovo);
            if (mortos > 0)
                ctx.MortosNovos.Add(registro);
        }

        /// <summary>
        /// Lazily enumerates the records a caller sees. In serial use that is the shared list
        /// alone.
        /// </summary>
        private static IEnumerable<MortosDoFiltroNegoAcessorio> MortosVisiveisNegoAcessorio(HerancaNegociacaoAcessorio h, CtxTarefaNegoAcessorio ctx)
        {
            if (ctx == null)
            {
                foreach (MortosDoFiltroNegoAcessorio registro in h.Mortos)
                    yield return registro;
            }
            else
            {
                foreach (MortosDoFiltroNegoAcessorio registro in h.Mortos)
                {
                    if (!ctx.MortosTirados.Contains(registro))
                        yield return registro;
                }
                foreach (MortosDoFiltroNegoAcessorio registro in ctx.MortosNovos)
                    yield return registro;
            }
        }

        private int[] SementeHerdadaAcessorio(List<int> comp, List<PossibilidadeTagAcessorio>[] U, int[] idx, Func<int, int, int, int, bool> aresta, HerancaNegociacaoAcessorio h, int bloco, int extensao, out string como, out bool fusao, Func<int, int, bool> fixoMata = null)
        {
            int k = comp.Count;
            fusao = false;
            int[] atual = new int[k];
            bool[] valida = new bool[k];
            int rankAtual = 0;
            for (int u = 0; u < k; u++)
            {
                // atual is indexed by comp position, while idx is indexed by element. An index
                // outside the fan marks the member invalid.
                atual[u] = idx[comp[u]];
                valida[u] = atual[u] >= 0 && atual[u] < U[u].Count;
                if (valida[u] && atual[u] + 1 > rankAtual)
                    rankAtual = atual[u] + 1;
            }
            // The rank limit for re-placement. Example: bloco 50, highest current rank 12 and
            // extensao 100 give 150.
            int limite = Math.Max(bloco, rankAtual) + extensao;

            bool[] choca = new bool[k];
            // Every pair of valid members in conflict marks both for re-placement.
            for (int v = 0; v < k; v++)
            {
                for (int w = v + 1; w < k; w++)
                {
                    if (valida[v] && valida[w] && aresta(v, atual[v], w, atual[w]))
                        choca[v] = choca[w] = true;
                }
            }
            // Members whose current position hits a frozen tag are also re-placed.
            if (fixoMata != null)
            {
                for (int y = 0; y < k; y++)
                {
                    if (valida[y] && fixoMata(y, atual[y]))
                        choca[y] = true;
                }
            }
            int recolocadas = 0;
            for (int z = 0; z < k; z++)
            {
                if (!valida[z] || choca[z])
                    recolocadas++;
            }

            List<string> rotulos = new List<string>();
            List<bool[]> variantes = new List<bool[]>();
            // The first variant keeps every member that is valid and free of conflicts.
            bool[] mantidas = new bool[k];
            for (int m = 0; m < k; m++)
                mantidas[m] = valida[m] && !choca[m];
            rotulos.Add(string.Format("arranjo corrente, {0} de {1} tag(s) recolocada(s)", recolocadas, k));
            variantes.Add(mantidas);

            List<int> conjuntos = new List<int>();
            for (int c = 0; c < k; c++)
            {
                int conjunto = h.ConjuntoDe[comp[c]];
                if (conjunto >= 0 && !conjuntos.Contains(conjunto))
                    conjuntos.Add(conjunto);
            }
            // Fusion variants are tried only when the cluster joins two or more earlier sets. Each
            // keeps one whole set, if its current positions are free among themselves, and
            // re-places everyone else.
            if (conjuntos.Count >= 2)
            {
                foreach (int conjunto in conjuntos)
                {
                    bool[] doConjunto = new bool[k];
                    int qtd = 0;
                    for (int t = 0; t < k; t++)
                    {
                        // A member counts for the set only if it is valid, belongs to that set and
                        // is not killed by a frozen tag.
                        doConjunto[t] = valida[t] && h.ConjuntoDe[comp[t]] == conjunto && (fixoMata == null || !fixoMata(t, atual[t]));
                        if (doConjunto[t])
                            qtd++;
                    }
                    bool livre = true;
                    for (int a = 0; a < k && livre; a++)
                    {
                        for (int b = a + 1; b < k && livre; b++)
                        {
                            if (doConjunto[a] && doConjunto[b] && aresta(a, atual[a], b, atual[b]))
                                livre = false;
                        }
                    }
                    if (livre && qtd != 0)
                    {
                        rotulos.Add(string.Format("FUSAO: mantem o grupo #{0} ({1} tag(s)) e recoloca as outras {2}", conjunto, qtd, k - qtd));
                        variantes.Add(doConjunto);
                    }
                }
            }

            int[] melhor = null;
            string melhorRotulo = null;
            int melhorNota = 0, melhorMaxFx = 0, melhorSomaFx = 0;
            double melhorDist = 0d;
            for (int v = 0; v < variantes.Count; v++)
            {
                // Each variant is completed greedily. The cheapest complete result wins, compared
                // with zero violations, and a tie keeps the earlier variant.
                int[] escolha = RecolocarGulosoNegoAcessorio(k, atual, variantes[v], U, aresta, limite, fixoMata);
                if (escolha != null)
                {
                    CustoDaCombinacaoNegoAcessorio(U, escolha, out int nota, out int maxFx, out int somaFx, out double dist);
                    if (melhor == null || CmpCustoNegoAcessorio(0, nota, maxFx, somaFx, dist, 0, melhorNota, melhorMaxFx, melhorSomaFx, melhorDist) < 0)
                    {
                        melhor = escolha;
                        melhorRotulo = rotulos[v];
                        melhorNota = nota;
                        melhorMaxFx = maxFx;
                        melhorSomaFx = somaFx;
                        melhorDist = dist;
                        // fusao reports whether the winner was a fusion variant rather than the
                        // current arrangement.
                        fusao = v > 0;
                    }
                }
            }
            if (melhor == null)
            {
                // When no variant completes, the reason gives the number tried and the rank limit.
                como = string.Format("nenhuma — {0} variante(s) tentada(s), nenhuma fechou livre ate o rank {1}", variantes.Count, limite);
                return null;
            }
            como = string.Format("{0} -> LIVRE, nota {1}, maior faixa {2}, dist {3:F1}mm, rank {4}{5}",
                melhorRotulo,
                melhorNota,
                melhorMaxFx,
                melhorDist,
                RankDaCombinacaoNegoAcessorio(melhor),
                variantes.Count > 1 ? string.Format(" (melhor de {0} variantes)", variantes.Count) : "");
            return melhor;
        }

        /// <summary>
        /// Greedy completion: kept members stay at cur, and the rest are placed smallest fan first.
        /// Each takes the lowest rank under limite that conflicts with no member placed so far and
        /// is not killed by a frozen tag.
        /// </summary>
        private static int[] RecolocarGulosoNegoAcessorio(int k, int[] cur, bool[] fixo, List<PossibilidadeTagAcessorio>[] U, Func<int, int, int, int, bool> aresta, int limite, Func<int, int, bool> fixoMata = null)
        {
            int[] escolha = new int[k];
            for (int c = 0; c < k; c++)
                escolha[c] = fixo[c] ? cur[c] : -1;

            int[] ordem = Enumerable.Range(0, k)
                .Where(t => !fixo[t])
                .OrderBy(t => U[t].Count)
                .ThenBy(t => t)
                .ToArray();
            foreach (int f in ordem)
            {
                int teto = Math.Min(U[f].Count, limite);
                int achada = -1;
                for (int i = 0; i < teto && achada < 0; i++)
                {
                    if (fixoMata != null && fixoMata(f, i))
                        continue;
                    bool livre = true;
                    for (int l = 0; l < k && livre; l++)
                    {
                        // Conflicts are checked only against members already fixed or placed;
                        // unplaced members still hold -1.
                        if (l != f && escolha[l] >= 0 && aresta(f, i, l, escolha[l]))
                            livre = false;
                    }
                    if (livre)
                        achada = i;
                }
                // One member with no free rank makes the whole variant fail.
                if (achada < 0)
                    return null;
                escolha[f] = achada;
            }
            return escolha;
        }

        /// <summary>
        /// Totals the score, distance and leader band of a combination and keeps the
        /// largest band. esc[a] must be a valid index into U[a].
        /// </summary>
        private void CustoDaCombinacaoNegoAcessorio(List<PossibilidadeTagAcessorio>[] U, int[] esc, out int nota, out int maxFx, out int somaFx, out double dist)
        {
            nota = 0;
            maxFx = 0;
            somaFx = 0;
            dist = 0d;
            for (int a = 0; a < esc.Length; a++)
            {
                PossibilidadeTagAcessorio pos = U[a][esc[a]];
                nota += NotaComReguaAcessorio(pos);
                dist += pos.distMm;
                int faixa = FaixaLeaderAcessorio(pos.leaderMm);
                if (faixa > maxFx)
                    maxFx = faixa;
                somaFx += faixa;
            }
        }

        /// <summary>
        /// The rank is one past the highest fan index used. Example: [0, 4, 2] gives 5.
        /// </summary>
        private int RankDaCombinacaoNegoAcessorio(int[] esc)
        {
            int rank = 0;
            for (int b = 0; b < esc.Length; b++)
            {
                if (esc[b] + 1 > rank)
                    rank = esc[b] + 1;
            }
            return rank;
        }

        /// <summary>
        /// Rounds rank up to a multiple of bloco. Example: with bloco 50, rank 12 gives 50 and rank
        /// 51 gives 100. A non-positive bloco returns rank unchanged.
        /// </summary>
        private static int TetoDoBlocoNegoAcessorio(int rank, int bloco)
        {
            if (bloco > 0)
                return (rank + bloco - 1) / bloco * bloco;
            return rank;
        }

        private static void SoltarMemoForaDoClusterAcessorio(HerancaNegociacaoAcessorio h, List<int> comp)
        {
            NegLogAcessorio(SoltarMemoForaDoClusterAcessorioT5(h, comp));
        }

        /// <summary>
        /// Frees memo pairs that have either element outside comp, keeping only pairs wholly inside
        /// the cluster, and returns the log line.
        /// </summary>
        private static string SoltarMemoForaDoClusterAcessorioT5(HerancaNegociacaoAcessorio h, List<int> comp)
        {
            bool[] noCluster = new bool[h.N];
            foreach (int e in comp)
                noCluster[e] = true;

            List<long> fora = new List<long>();
            foreach (KeyValuePair<long, Dictionary<long, byte>> par in h.Memo)
            {
                // Pair keys are i * N + j, so division and remainder recover the two element
                // indices.
                int i = (int)(par.Key / h.N);
                int j = (int)(par.Key % h.N);
                if (!noCluster[i] || !noCluster[j])
                    fora.Add(par.Key);
            }
            long soltas = 0L;
            // Keys are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (long chave in fora)
            {
                soltas += h.Memo[chave].Count;
                h.Memo.Remove(chave);
            }
            // Cell totals move from live to released, and the release count rises once per call.
            h.Celulas -= soltas;
            h.Soltas += soltas;
            h.Solturas++;
            return string.Format("  [NEGOCIA-ACESSORIO] heranca: memo passou da metade do teto ({0:N0} celulas) — soltos {1:N0} de {2} par(es) fora do cluster", h.CelulasMax, soltas, fora.Count);
        }

        private static long CelulasDoClusterAcessorio(HerancaNegociacaoAcessorio h, List<int> comp)
        {
            long total = 0L;
            for (int b = 0; b < comp.Count; b++)
            {
                for (int c = b + 1; c < comp.Count; c++)
                {
                    // Pairs are looked up with the smaller element index first.
                    int menor = Math.Min(comp[b], comp[c]);
                    int maior = Math.Max(comp[b], comp[c]);
                    Dictionary<long, byte> celulas;
                    if (h.Memo.TryGetValue((long)menor * (long)h.N + maior, out celulas))
                        total += celulas.Count;
                }
            }
            return total;
        }

        private static string DescreverConjuntosHerdadosAcessorio(HerancaNegociacaoAcessorio h, List<int> comp)
        {
            // A sorted dictionary lists the sets in id order.
            SortedDictionary<int, int> porConjunto = new SortedDictionary<int, int>();
            int novas = 0;
            foreach (int f in comp)
            {
                int conjunto = h.ConjuntoDe[f];
                if (conjunto < 0)
                {
                    novas++;
                }
                else
                {
                    int qtd;
                    // TryGetValue leaves qtd at 0 the first time a set is seen.
                    porConjunto.TryGetValue(conjunto, out qtd);
                    porConjunto[conjunto] = qtd + 1;
                }
            }
            // With no member from an earlier set, the cluster is reported as new.
            if (porConjunto.Count == 0)
                return string.Format("conjunto NOVO ({0} tag(s) sem negociacao anterior)", novas);

            List<string> partes = new List<string>();
            foreach (KeyValuePair<int, int> par in porConjunto)
            {
                ConjuntoNegociadoAcessorio conjunto = h.Conjuntos[par.Key];
                partes.Add(string.Format("#{0} ({1} de {2} tag(s), fronteira rank<{3}{4})", conjunto.Id, par.Value, conjunto.Tags, conjunto.Fronteira, conjunto.Livre ? "" : ", sem livre"));
            }
            // Two or more earlier sets are reported as a fusion.
            return string.Format("{0} de {1}{2}",
                porConjunto.Count >= 2 ? "FUSAO" : "herdado",
                string.Join(" + ", partes),
                novas > 0 ? string.Format(" + {0} tag(s) nova(s)", novas) : "");
        }

        private void LogPoliticaNegociacaoAcessorio(int n)
        {
            string politica;
            // The policy text differs between the window ladder and the incremental mode; the
            // budget part of the line is the same for both.
            if (!NEGO_INCREMENTAL_ACESSORIO)
            {
                politica = string.Format("ESCADA de janelas (cfg acessorio_negociacao_incremental=false) — janela {0} (+{1} apos a 1a livre)", NEGO_JANELA_ACESSORIO, NEGO_PASSO_POS_LIVRE_ACESSORIO);
            }
            else
            {
                politica = string.Format("INCREMENTAL passo 1 (D-080), alvo de {0} em {0}, +{1} uma unica vez apos a 1a livre (D-081), memo/mortos herdados {2} (D-087), semente herdada {3} (D-086)",
                    NEGO_JANELA_ACESSORIO,
                    NEGO_EXTENSAO_POS_LIVRE_ACESSORIO,
                    NEGO_HERANCA_ACESSORIO ? "LIGADOS" : "DESLIGADOS",
                    NEGO_SEMENTE_HERDADA_ACESSORIO ? "LIGADA" : "DESLIGADA");
            }
            NegLogAcessorio(string.Format("  [NEGOCIA-ACESSORIO] politica: {0} | tetos: {1} ms/cluster (+{2} por tag acima de 4, abs {3}), {4} | orcamento {5:N0} nos, {6:N0} pares testados, memo ate {7:N0} celulas | {8} rodada(s) no maximo | {9} peca(s)",
                politica,
                NEGO_MS_CLUSTER_ACESSORIO,
                NEGO_MS_POR_TAG_ACESSORIO,
                NEGO_MS_TETO_ABS_ACESSORIO,
                NEGO_MS_VISTA_ACESSORIO > 0 ? NEGO_MS_VISTA_ACESSORIO.ToString() + " ms/VISTA" : "SEM teto de vista",
                NEGO_ORCAMENTO_ACESSORIO,
                NEGO_ORC_PARES_ACESSORIO,
                NEGO_MEMO_MAX_ACESSORIO,
                NEGO_TETO_RODADAS_ACESSORIO,
                n));
        }

        private Artemis.BackEnd.Detalhamento.ColocacaoTentativa ColocacaoEfeitoAcessorio(AlvoEntry en, EscolhaAcessorioNego e, int k, Func<FamilySymbol> simbolo)
        {
            // Without an element or a connector point, no placement is built.
            if (en == null || en.el == null || en.connPt == null) return null;
            // k == -1 ou fora do leque: posicao original do alvo
            double tu, tv;
            // Index -1, or any index outside the fan, uses the target's original tag position.
            if (k == -1 || e == null || e.leque == null || k < 0 || k >= e.leque.Count) { tu = en.uTag; tv = en.vTag; }
            else
            {
                var c = e.leque[k];
                if (c == null) return null;
                tu = c.u; tv = c.v;
            }
            // The symbol is obtained lazily through the callback; with no symbol there is no
            // placement.
            FamilySymbol symR = simbolo();
            if (symR == null) return null;
            return new Artemis.BackEnd.Detalhamento.ColocacaoTentativa
            {
                Hospedeiro = en.el,
                Simbolo = symR.Id,
                Cabeca = PtDeUv(tu, tv, en.connPt),
                ComLeader = true,
                Orientacao = TagOrientation.Horizontal,
                LeaderNoCreate = false
            };
        }

        // ========================================= negociacao paralela por-peca (D-384) =========================================
        private void CarregarFlagsParaleloAcessorio()
        {
            // Parallel negotiation defaults to on with 4 threads, clamped to 1..16.
            NEGO_PARALELO_ACESSORIO = LerBoolCfg("acessorio_negociacao_paralela", true);
            NEGO_THREADS_ACESSORIO = ClampInt(LerIntCfg("acessorio_negociacao_threads", 4), 1, 16);
            NEGO_K_UNICO_ACESSORIO = NegoT5.LerKUnico();
            DumpClusterNego.Recarregar();
            NegoT4.Recarregar();
            NegoParadaIA.Recarregar();
        }

        /// <summary>
        /// Records the highest rank a task has looked at for member m; a lower rank never lowers
        /// it.
        /// </summary>
        private static void ExporNegoAcessorio(CtxTarefaNegoAcessorio ctx, int m, int p)
        {
            int[] exposto = ctx != null ? ctx.Exposto : null;
            if (exposto != null && m >= 0 && m < exposto.Length && p > exposto[m]) exposto[m] = p;
        }

        /// <summary>
        /// Inside a parallel task, log lines are buffered in the task context instead of being
        /// written. The return value tells whether that happened.
        /// </summary>
        private static bool NegLogBufferizadoAcessorio(string msg)
        {
            var ctx = _tsCtxNegoAcessorio;
            if (ctx == null) return false;
            var sw = ctx.Secao != null ? ctx.Secao.Sw : null;
            string prefixo = sw != null
                ? string.Format(CultureInfo.InvariantCulture, "[t+{0}ms T{1}] ", sw.ElapsedMilliseconds, Thread.CurrentThread.ManagedThreadId)
                : "";
            // Leading spaces stay in front, so the indentation survives the prefix. Example: '
            // [X] y' becomes '  [t+12ms T7] [X] y'.
            int n = 0;
            while (n < msg.Length && msg[n] == ' ') n++;
            ctx.Log.Add(msg.Substring(0, n) + prefixo + msg.Substring(n));
            return true;
        }

        private string SufixoCongeladasHerancaAcessorio(int mortosFixo)
        {
            // Inside a task, the count of dead candidates is written as a marker.
            // ResolverMarcasCongeladasAcessorio expands it at merge time, against the frozen list
            // current then.
            if (_tsCtxNegoAcessorio != null)
                return "\u0001H" + mortosFixo.ToString(CultureInfo.InvariantCulture) + "\u0001";
            if (_fixosNegoAcessorio == null) return "";
            return string.Format(", {0:N0} por {1} tag(s) congelada(s) (D-089)", mortosFixo, _fixosNegoAcessorio.Count);
        }

        private string SufixoCongeladasReparoAcessorio()
        {
            // The same deferred marker, for the repair suffix.
            if (_tsCtxNegoAcessorio != null) return "\u0001R\u0001";
            if (_fixosNegoAcessorio == null) return "";
            return " | contra " + _fixosNegoAcessorio.Count.ToString() + " tag(s) congelada(s)";
        }

        private string ResolverMarcasCongeladasAcessorio(string linha)
        {
            // A line without the marker character is returned unchanged.
            if (linha.IndexOf('\u0001') < 0) return linha;
            var fixos = _fixosNegoAcessorio;
            var sb = new StringBuilder(linha.Length + 32);
            int i = 0;
            while (i < linha.Length)
            {
                char ch = linha[i];
                // A marker character without a closing one is copied as plain text.
                int fim = ch == '\u0001' ? linha.IndexOf('\u0001', i + 1) : -1;
                if (fim < 0)
                {
                    sb.Append(ch);
                    i++;
                    continue;
                }
                // The text between two marker characters is the marker. H and R markers expand
                // only when a frozen list exists at merge time, and any other marker is dropped.
                string marca = linha.Substring(i + 1, fim - i - 1);
                if (marca.Length > 0 && marca[0] == 'H')
                {
                    // The H marker always carries an invariant integer, written by
                    // SufixoCongeladasHerancaAcessorio.
                    int mortos = int.Parse(marca.Substring(1), CultureInfo.InvariantCulture);
                    if (fixos != null)
                        sb.Append(string.Format(", {0:N0} por {1} tag(s) congelada(s) (D-089)", mortos, fixos.Count));
                }
                else if (marca == "R" && fixos != null)
                {
                    sb.Append(" | contra " + fixos.Count.ToString() + " tag(s) congelada(s)");
                }
                i = fim + 1;
            }
            return sb.ToString();
        }

        private void AquecerJuizAcessorio()
        {
            // Judge tolerances are recomputed only when the scale changes. The field starts at
            // int.MinValue, so the first call always computes them.
            if (_juizEscalaAcessorio == _escala) return;
            _juizMm1Acessorio = MmP(1d);
            _juizTolLatAcessorio = MmP(1d);
            _juizMinOvlAcessorio = MmP(2d);
            _juizEscalaAcessorio = _escala;
        }

        private void ZerarTelemetriaParaleloAcessorio()
        {
            _parRodadasAcessorio = _parClustersAcessorio = _parUsadosAcessorio = _parThreadsUsadasAcessorio = _parCongeladaLongeAcessorio = 0;
            _parRefeitoCongeladaAcessorio = _parRefeitoReparoAcessorio = _parRefeitoMemoAcessorio = _parPuladasMemoAcessorio = 0;
            _parMsParaleloAcessorio = 0L;
            _t5RodadasAcessorio = _t5SolturasAcessorio = _t5SerialMemoAcessorio = _t5SerialSozinhaAcessorio = _t5SerialSemEfeitoAcessorio = 0;
        }

        private static int SozinhasAntesDoClusterAcessorio(Dictionary<int, List<int>> porRaiz, HashSet<int> raizConflita,
            bool congelar, bool[] congelado, int raizAlvo)
        {
            // Counts single-member conflicting roots that are not frozen and come before the
            // target in the dictionary's enumeration order. Without freezing, the count is 0.
            if (!congelar) return 0;
            int sozinhas = 0;
            foreach (var par in porRaiz)
            {
                if (par.Key == raizAlvo) break;
                var membros = par.Value;
                if (membros.Count == 1 && raizConflita.Contains(par.Key) && !congelado[membros[0]]) sozinhas++;
            }
            return sozinhas;
        }

        private Dictionary<int, EspeculadoNegoAcessorio> EspecularRodadaAcessorio(List<EscolhaAcessorioNego> cols, int[] idx,
            Dictionary<int, List<int>> porRaiz, HashSet<int> raizConflita, bool congelar, bool[] congelado,
            List<HashSet<int>> terminais, List<HashSet<int>> esgotadosTempo,
            Func<HashSet<int>, List<(PossibilidadeTagAcessorio pt, AlvoEntry ea)>> fixosFora, out FotoRodadaNegoAcessorio foto)
        {
            foto = null;
            // Speculation needs incremental negotiation and a persistent inheritance state.
            if (!NEGO_INCREMENTAL_ACESSORIO) return null;
            var heranca = _herancaNegoAcessorio;
            if (heranca == null || !heranca.Persistente) return null;

            var alvos = new List<KeyValuePair<int, List<int>>>();
            foreach (var par in porRaiz)
            {
                var membros = par.Value;
                // A target has two or more members and a root in conflict, its first member is not
                // frozen, and it is neither inside a terminal set nor equal to a set that ran out
                // of time.
                if (membros.Count < 2 || !raizConflita.Contains(par.Key)) continue;
                if (congelar && congelado[membros[0]]) continue;
                if (EhSubconjuntoDe(terminais, membros) || EhIgualAAlgum(esgotadosTempo, membros)) continue;
                alvos.Add(par);
            }

            bool passaria = false;
            var memo = NegoT5.Memo.CabeSemSoltura;
            // A single target is judged by the T5 rules: memo fit, the gate, and the singles ahead
            // of it. The dry-run line is always logged for it.
            if (alvos.Count == 1)
            {
                var unico = alvos[0].Value;
                long celulasCluster = CelulasDoClusterAcessorio(heranca, unico);
                int sozinhas = SozinhasAntesDoClusterAcessorio(porRaiz, raizConflita, congelar, congelado, alvos[0].Key);
                memo = NegoT5.AvaliarMemo(heranca.Celulas, celulasCluster, heranca.CelulasMax);
                // The gate text depends on the view time budget and the thread count, and is
                // passed to Passaria together with the memo verdict.
                string portao = NegoT5.Portao(NEGO_MS_VISTA_ACESSORIO, NEGO_THREADS_ACESSORIO);
                // The effect counts as present when the concurrent effect object exists or the rig
                // flag is set.
                bool comEfeito = _efeitoConcAcessorio != null || _rigEfeitoT5Acessorio;
                NegLogAcessorio(NegoT5.LinhaSeco("acessorio", unico.Count, NEGO_K_UNICO_ACESSORIO, comEfeito, sozinhas,
                    heranca.Celulas, celulasCluster, heranca.CelulasMax, portao));
                passaria = NegoT5.Passaria(unico.Count, NEGO_K_UNICO_ACESSORIO, comEfeito, sozinhas, memo, portao);
                // The serial reason is counted only for clusters large enough to qualify (k >=
                // NEGO_K_UNICO_ACESSORIO). The order is no effect, then singles ahead of the cluster,
                // then memo not fitting.
                if (!passaria && NEGO_K_UNICO_ACESSORIO > 0 && unico.Count >= NEGO_K_UNICO_ACESSORIO && NEGO_PARALELO_ACESSORIO)
                {
                    if (!comEfeito) _t5SerialSemEfeitoAcessorio++;
                    else if (sozinhas > 0) _t5SerialSozinhaAcessorio++;
                    else if (memo == NegoT5.Memo.NaoCabe) _t5SerialMemoAcessorio++;
                }
            }

            // Speculation runs only when parallel is enabled, there is no per-view time budget
            // (NEGO_MS_VISTA_ACESSORIO > 0 forces serial), and at least 2 threads are allowed.
            if (!NEGO_PARALELO_ACESSORIO || NEGO_MS_VISTA_ACESSORIO > 0 || NEGO_THREADS_ACESSORIO < 2) return null;
            // With nothing to speculate, or a single target that T5 rejects, the round stays
            // serial.
            if (alvos.Count == 0 || (alvos.Count == 1 && !passaria)) return null;

            string linhaSoltura = null;
            // A lone target whose memo fits only after a release gets that release now. The rig
            // flag suppresses the release itself but not its count.
            if (alvos.Count == 1 && memo == NegoT5.Memo.CabeComSoltura)
            {
                if (!_rigT5SemSolturaAcessorio) linhaSoltura = SoltarMemoForaDoClusterAcessorioT5(heranca, alvos[0].Value);
                _t5SolturasAcessorio++;
            }
            else if (heranca.Celulas > heranca.CelulasMax / 2L)
            {
                _parPuladasMemoAcessorio++;
                return null;
            }
            if (alvos.Count == 1) _t5RodadasAcessorio++;

            AquecerJuizAcessorio();
            var res = new EspeculadoNegoAcessorio[alvos.Count];
            for (int q = 0; q < alvos.Count; q++)
            {
                var comp = alvos[q].Value;
                // Members are sorted in place so that Comp and IdxMembros keep the same ordering
                // when they are copied back in ResolverOuUsarEspeculadoAcessorio.
                comp.Sort();
                // Each cluster's distance ruler is applied on the calling thread before any task
                // starts.
                var regua = new ReguaGuardadaAcessorio();
                AplicarReguaNoClusterAcessorioNucleo(cols, comp, idx, regua);
                // Each result starts with its sorted members and ruler; the tasks fill in the
                // rest.
                res[q] = new EspeculadoNegoAcessorio { Comp = comp.ToArray(), Regua = regua };
            }
            if (linhaSoltura != null) res[0].LinhaSolturaT5 = linhaSoltura;

            // The frozen tags are computed once and handed to every task. An empty list becomes
            // null.
            var fixos0 = congelar ? fixosFora(null) : null;
            if (fixos0 != null && fixos0.Count == 0) fixos0 = null;
            // The frozen flags are copied here so that ConferirEspeculadoAcessorio can later find what
            // changed between the snapshot and the serial pass.
            foto = new FotoRodadaNegoAcessorio { Congelado = (bool[])congelado.Clone(), Solturas = heranca.Solturas };

            // The degree of parallelism is the configured thread count, at most 6, and at most
            // half the processors but never below 2; it is then limited to the number of targets.
            // Example: 4 threads, 8 processors and 3 targets give 3.
            int dop = Math.Max(1, Math.Min(Math.Min(NEGO_THREADS_ACESSORIO, 6), Math.Max(2, Environment.ProcessorCount / 2)));
            dop = Math.Min(dop, alvos.Count);
            // The culture is captured from the calling thread, so tasks format numbers the same
            // way.
            var secao = new SecaoNegoAcessorio
            {
                CelulasFoto = heranca.Celulas,
                CelulasMax = heranca.CelulasMax,
                Unico = alvos.Count == 1,
                Sw = RelogioMotor.StartNew(),
                Cultura = Thread.CurrentThread.CurrentCulture,
                CulturaUi = Thread.CurrentThread.CurrentUICulture
            };
            Exception primeira = null;
            object lk = new object();
            Action rodar = () =>
            {
                Parallel.For(0, alvos.Count, new ParallelOptions { MaxDegreeOfParallelism = dop, TaskScheduler = TaskScheduler.Default }, i =>
                {
                    // Once any task has failed, tasks that have not started yet return at once.
                    if (secao.Aborto) return;
                    var esp = res[i];
                    var comp = alvos[i].Value;
                    var ctx = new CtxTarefaNegoAcessorio { Secao = secao };
                    var th = Thread.CurrentThread;
                    var ctxAnt = _tsCtxNegoAcessorio;
                    // Each task clears the engine clock context and restores it afterwards, like
                    // every other per-thread field set below.
                    double relogioAnt = RelogioMotor.LimparContextoNego();
                    var fixosAnt = _tsFixosNegoAcessorio;
                    var cacheAnt = _tsCacheFixoNegoAcessorio;
                    var culturaAnt = th.CurrentCulture;
                    var culturaUiAnt = th.CurrentUICulture;
                    try
                    {
                        // Pool threads are reused, so every per-thread field is saved before the
                        // work and restored in finally.
                        _tsCtxNegoAcessorio = ctx;
                        _tsFixosNegoAcessorio = fixos0;
                        _tsCacheFixoNegoAcessorio = new Dictionary<PossibilidadeTagAcessorio, bool>();
                        th.CurrentCulture = secao.Cultura;
                        th.CurrentUICulture = secao.CulturaUi;
                        // Each task works on its own copy of idx, and only its members' entries
                        // are kept, in comp order.
                        int[] idxLocal = (int[])idx.Clone();
                        long pares = 0L;
                        bool terminalLocal, esgotadoLocal;
                        // A task runs with no view budget.
                        esp.Movimentos = ResolverClusterIncrementalAcessorio(cols, comp, idxLocal, ref pares, long.MaxValue, out terminalLocal, out esgotadoLocal, true);
                        esp.Terminal = terminalLocal;
                        esp.Esgotado = esgotadoLocal;
                        esp.Pares = pares;
                        esp.IdxMembros = new int[comp.Count];
                        for (int m = 0; m < comp.Count; m++) esp.IdxMembros[m] = idxLocal[comp[m]];
                    }
                    catch (Exception ex)
                    {
                        esp.Erro = ex;
                        lock (lk)
                        {
                            // The first exception is kept, except that a batch cancellation
                            // replaces an earlier error that was not a cancellation.
                            if (primeira == null || (ex is CancelamentoDoLote && !(primeira is CancelamentoDoLote)))
                                primeira = ex;
                        }
                        secao.Aborto = true;
                    }
                    finally
                    {
                        // The context is attached even on failure, so its buffered log can be
                        // flushed.
                        esp.Ctx = ctx;
                        _tsCtxNegoAcessorio = ctxAnt;
                        RelogioMotor.RestaurarContextoNego(relogioAnt);
                        _tsFixosNegoAcessorio = fixosAnt;
                        _tsCacheFixoNegoAcessorio = cacheAnt;
                        th.CurrentCulture = culturaAnt;
                        th.CurrentUICulture = culturaUiAnt;
                    }
                });
            };

            EfeitoTentativas.EntrarSecaoParalela();
            try
            {
                // When the concurrent effect is present, the parallel body runs inside it for the
                // items of these clusters.
                if (_efeitoConcAcessorio != null) _efeitoConcAcessorio.Rodar(rodar, ItensConcorrentesAcessorio(cols, alvos));
                else rodar();
            }
            finally
            {
                EfeitoTentativas.SairSecaoParalela();
            }
            secao.Sw.Stop();

            // On failure, every task's buffered log is flushed, errors from other tasks are
            // reported except cancellations, and the first exception is rethrown with its original
            // stack.
            if (primeira != null)
            {
                foreach (var esp in res)
                {
                    if (esp == null || esp.Ctx == null) continue;
                    foreach (string linha in esp.Ctx.Log)
                        NegLogAcessorio("  [paralelo abortado] " + ResolverMarcasCongeladasAcessorio(linha.TrimStart()));
                    if (esp.Erro != null && esp.Erro != primeira && !(esp.Erro is OperationCanceledException) && !(esp.Erro is CancelamentoDoLote))
                        NegLogAcessorio("  [NEGOCIA-ACESSORIO] paralelo (D-384): erro em outra tarefa: " + esp.Erro.GetType().Name + ": " + esp.Erro.Message);
                }
                ExceptionDispatchInfo.Capture(primeira).Throw();
            }

            _parRodadasAcessorio++;
            _parClustersAcessorio += alvos.Count;
            _parMsParaleloAcessorio += secao.Sw.ElapsedMilliseconds;
            if (dop > _parThreadsUsadasAcessorio) _parThreadsUsadasAcessorio = dop;

            var porRaizEspec = new Dictionary<int, EspeculadoNegoAcessorio>();
            for (int x = 0; x < alvos.Count; x++) porRaizEspec[alvos[x].Key] = res[x];
            // Under the rig flag, results are merged at once in reverse order. Normally each one
            // is merged when ResolverOuUsarEspeculadoAcessorio reaches its cluster.
            if (_rigJuncaoForaDeOrdemAcessorio)
            {
                for (int y = alvos.Count - 1; y >= 0; y--) JuntarEspeculadoAcessorio(res[y]);
            }
            return porRaizEspec;
        }

        private int ResolverOuUsarEspeculadoAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp, int[] idx, ref long paresTestados,
            long restaVista, out bool terminal, out bool esgotado, int raizComp, Dictionary<int, EspeculadoNegoAcessorio> espec,
            FotoRodadaNegoAcessorio foto, bool[] congelado)
        {
            EspeculadoNegoAcessorio esp;
            // With no speculative result for this root, the cluster is solved serially.
            if (espec == null || foto == null || !espec.TryGetValue(raizComp, out esp) || esp == null)
                return ResolverClusterIncrementalAcessorio(cols, comp, idx, ref paresTestados, restaVista, out terminal, out esgotado, false);

            if (esp.LinhaSolturaT5 != null)
            {
                NegLogAcessorio(esp.LinhaSolturaT5);
                // The release line is printed once and then cleared.
                esp.LinhaSolturaT5 = null;
            }
            var regua = esp.Regua;
            if (regua != null && regua.Valida)
                _telReguaAcessorio.Grupo(regua.K, regua.Limite, regua.Degrau, regua.PorTukey, regua.Pagaram, regua.NotaMax, regua.Dim);

            // A result rejected by the check is discarded, and the cluster is redone serially with
            // the reason logged.
            string motivo = ConferirEspeculadoAcessorio(cols, comp, idx, esp, foto, congelado);
            if (motivo != null)
            {
                NegLogAcessorio(string.Format("  [NEGOCIA-ACESSORIO] paralelo (D-384): cluster k={0} REFEITO em serie — {1}", comp.Count, motivo));
                return ResolverClusterIncrementalAcessorio(cols, comp, idx, ref paresTestados, restaVista, out terminal, out esgotado, true);
            }

            _parUsadosAcessorio++;
            // An accepted result merges its log, counters and inheritance state, then copies the
            // member indices back.
            JuntarEspeculadoAcessorio(esp);
            for (int d = 0; d < comp.Count; d++) idx[comp[d]] = esp.IdxMembros[d];
            paresTestados = paresTestados + esp.Pares;
            terminal = esp.Terminal;
            esgotado = esp.Esgotado;
            return esp.Movimentos;
        }

        // D-384 §6 — CONFERÊNCIA DA FOTO: a tarefa paralela só conta quando o conjunto é o
        // mesmo da foto, nenhuma tag congelada depois da foto está PERTO de uma posição que a
        // tarefa testou, o serial não faria um reparo que a tarefa pulou e o memo da vista
        // não foi solto nem bateria o teto. Qualquer recusa devolve o motivo e refaz em serial.
        private string ConferirEspeculadoAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp, int[] idx,
                                              EspeculadoNegoAcessorio r, FotoRodadaNegoAcessorio foto, bool[] congelado)
        {
            if (_rigSemConferenciaAcessorio) return null; // [RIG D-384]
            // A task that failed or did not finish cannot be used.
            if (r.Erro != null || r.Ctx == null || r.IdxMembros == null)
                return "a tarefa nao terminou";
            // The members must match, one by one, the sorted list the task saw.
            if (r.Comp.Length != comp.Count)
                return "o conjunto mudou";
            for (int i = 0; i < comp.Count; i++)
                if (r.Comp[i] != comp[i]) return "o conjunto mudou";

            // Congeladas NESTA rodada que a foto ainda nao tinha.
            List<PossibilidadeTagAcessorio> podeCongelada = null;
            // Tags frozen now but not in the snapshot are collected at their current positions.
            if (congelado != null && foto.Congelado != null)
                for (int i = 0; i < congelado.Length; i++)
                    if (congelado[i] && !foto.Congelado[i])
                    {
                        if (podeCongelada == null) podeCongelada = new List<PossibilidadeTagAcessorio>();
                        podeCongelada.Add(cols[i].leque[idx[i]]);
                    }
            bool temParFixoFixo = false;
            if (podeCongelada != null)
            {
                bool useiCongeladaNova = false;
                // O leque de CADA membro ate o exposto pela tarefa (ou inteiro no rig de universo).
                int[] ctxExp = r.Ctx.Exposto;
                for (int i = 0; i < comp.Count && !useiCongeladaNova; i++)
                {
                    List<PossibilidadeTagAcessorio> lq = cols[comp[i]].leque;
                    // Each member's fan is scanned up to the highest rank the task exposed, or in
                    // full when nothing was exposed or under the universe rig.
                    int topo = (_rigConferenciaUniversoAcessorio || ctxExp == null || i >= ctxExp.Length)
                        ? lq.Count - 1 : Math.Min(ctxExp[i], lq.Count - 1);
                    // ReferenceEquals skips the frozen position itself when it belongs to this
                    // fan.
                    for (int k = 0; k <= topo && !useiCongeladaNova; k++)
                        for (int j = 0; j < podeCongelada.Count; j++)
                            if (!ReferenceEquals(lq[k], podeCongelada[j]) && PertoNoJuizAcessorio(lq[k], podeCongelada[j]))
                            { useiCongeladaNova = true; break; }
                }
                if (useiCongeladaNova)
                {
                    _parRefeitoCongeladaAcessorio++;
                    return "uma tag congelada na rodada depois da foto esta PERTO de uma posicao que ele testou (o serial a testaria)";
                }
                // A REDE (D-386): o serial, com a congelada NOVA, faria um repara que a tarefa pulou — refaz.
                if (r.Ctx.PulouReparoSemFixos && !_rigSemReparoSoSerialAcessorio) { _parRefeitoReparoAcessorio++; return "o reparo que o serial faria com a congelada nova (a foto nao tinha congelada)"; }
                // A result that passes with a new frozen tag is counted as used with that tag far
                // from it.
                temParFixoFixo = true;
            }

            // O memo nesta rodada: tem que bater com o estado da foto e caber no teto.
            HerancaNegociacaoAcessorio he = _herancaNegoAcessorio;
            string memoMotivo = null;
            if (he == null) memoMotivo = "sem o estado da vista";
            else
            {
                // Task cells refused at the cap are tolerated only in a single-target section.
                if (r.Ctx.Recusadas > 0 && (r.Ctx.Secao == null || !r.Ctx.Secao.Unico))
                    // Camada PRESA no teto fora de uma secao unica: fora do caso suportado pelo paralelo.
                    memoMotivo = "a camada da tarefa bateu o teto do memo da vista";
                else if (he.Solturas != foto.Solturas)
                    memoMotivo = "o memo da vista foi solto depois da foto";
                else if (he.Celulas > he.CelulasMax / 2) memoMotivo = "o serial soltaria o memo na vez dele (passou da metade do teto)";
                else if (he.Celulas + r.Ctx.CelulasNovas > he.CelulasMax) memoMotivo = "o serial bateria o teto do memo na vez dele";
            }
            if (memoMotivo != null)
            {
                _parRefeitoMemoAcessorio++;
                return "memo: " + memoMotivo;
            }
            if (temParFixoFixo) _parCongeladaLongeAcessorio++;
            return null; // conferido
        }

        // Duas candidatas pertencem ao mesmo grupo quando o envelope de uma encosta no da
        // outra a menos da margem (piso 1 mm do juiz).
        private bool PertoNoJuizAcessorio(PossibilidadeTagAcessorio a, PossibilidadeTagAcessorio b)
        {
            // CHOQUE VIRTUAL (RIG D-386): com o rig ligado tudo fica perto. FORA do rig, nada muda.
            if (_choqueDoRigAcessorio != null || _gravidadeDoRigAcessorio != null) return true;
            // The margin is at least the 1 mm judge value. Two envelopes count as near unless they
            // are separated by more than it on u or on v.
            double tol = Math.Max(_margem, Mm1JuizAcessorio);
            return !(a.envUMax + tol < b.envUMin) && !(a.envUMin - tol > b.envUMax)
                && !(a.envVMax + tol < b.envVMin) && !(a.envVMin - tol > b.envVMax);
        }

        // D-384: incorpora o trabalho de uma tarefa aprovada ao estado oficial da vista:
        // mesma ordem de [LOG], mesmos contadores, heranca (conjuntos, memo e mortos).
        private void JuntarEspeculadoAcessorio(EspeculadoNegoAcessorio r)
        {
            // Merging is idempotent: the Juntado flag makes a second call do nothing.
            if (r == null || r.Juntado || r.Ctx == null) return; // re-passada: ja veio
            r.Juntado = true;
            CtxTarefaNegoAcessorio x = r.Ctx;
            // Buffered lines are logged now, with frozen markers resolved against the current
            // frozen list.
            foreach (string lg in x.Log) NegLogAcessorio(ResolverMarcasCongeladasAcessorio(lg));
            _chqTestesAcessorio += x.ChqTestes;
            _chqConflitosAcessorio += x.ChqConflitos;
            _chqSoCabecaAcessorio += x.ChqSoCabeca;
            _chqComLeaderAcessorio += x.ChqComLeader;
            _negoAnuladasCruzAcessorio += x.ChqAnuladas;
            _nReparosAcessorio += x.Reparos;
            _nReparoMovsAcessorio += x.ReparoMovs;
            if (x.Combinacoes > 0) SomarCombinacoesNegoAcessorio(x.Combinacoes);
            HerancaNegociacaoAcessorio he = _herancaNegoAcessorio;
            if (he == null) return;
            he.Clusters += x.HClusters; he.SementesTentadas += x.HSementesTentadas;
            he.SementesAdotadas += x.HSementesAdotadas; he.FusoesSemeadas += x.HFusoesSemeadas;
            he.Consultas += x.HConsultas; he.Novas += x.HNovas;
            he.MortosHerdados += x.HMortosHerdados; he.MortosFiltro += x.HMortosFiltro;
            if (x.Conj != null)
            {
                // A new negotiated set takes the next id, and its members point to it.
                ConjuntoNegociadoAcessorio c = new ConjuntoNegociadoAcessorio
                    { Id = he.Conjuntos.Count, Tags = x.Conj.Tags, Fronteira = x.Conj.Fronteira, Livre = x.Conj.Livre };
                he.Conjuntos.Add(c);
                foreach (int m in x.Conj.Comp) he.ConjuntoDe[m] = c.Id;
            }
            // Task memo pairs are added. When a pair already exists, the task's cells overwrite
            // the same keys.
            foreach (KeyValuePair<long, Dictionary<long, byte>> kv in x.Camada)
                if (!he.Memo.TryGetValue(kv.Key, out Dictionary<long, byte> dst))
                    he.Memo[kv.Key] = kv.Value;
                else
                    foreach (KeyValuePair<long, byte> p in kv.Value) dst[p.Key] = p.Value;
            he.Celulas += x.CelulasNovas;
            // Refused cells count as not stored only in single-target sections.
            if (x.Secao != null && x.Secao.Unico) he.NaoGuardadas += x.Recusadas;
            // Dead records removed by the task leave the shared list before the task's new ones
            // are added.
            if (x.MortosTirados.Count > 0) he.Mortos.RemoveAll(o => x.MortosTirados.Contains(o));
            he.Mortos.AddRange(x.MortosNovos);
        }

        // O resumo do paralelo D-384 vai so ao BatchLog (arquivo temporario da execucao).
        private void LogParaleloAcessorio()
        {
            try
            {
                // Refits are the sum of the three serial-redo reasons.
                int refeitos = _parRefeitoCongeladaAcessorio + _parRefeitoReparoAcessorio + _parRefeitoMemoAcessorio;
                // The status names the first setting that turns speculation off, or LIGADO when
                // none does.
                string msg = string.Format(
                    "  [NEGOCIA-ACESSORIO] paralelo (D-384): {0} | {1} rodada(s) com clusters em paralelo, {2} cluster(s) especulado(s), {3} usado(s) ({4} com congelada nova LONGE do que ele testou), {5} refeito(s) em serie (congelada nova PERTO {6}, reparo so do serial {7}, memo {8}); {9} rodada(s) sem secao (memo da vista na metade do teto) | ate {10} thread(s) | {11} ms nas secoes paralelas — cfg acessorio_negociacao_paralela / _threads",
                    !NEGO_PARALELO_ACESSORIO ? "desligado (cfg)"
                        : !NEGO_INCREMENTAL_ACESSORIO ? "DESLIGADO (escada)"
                        : NEGO_MS_VISTA_ACESSORIO > 0 ? "DESLIGADO (teto por vista do Nivel)"
                        : NEGO_THREADS_ACESSORIO < 2 ? "DESLIGADO (threads < 2)"
                        : (_herancaNegoAcessorio == null || !_herancaNegoAcessorio.Persistente) ? "DESLIGADO (heranca desligada)"
                        : "LIGADO",
                    _parRodadasAcessorio, _parClustersAcessorio,
                    _parUsadosAcessorio, _parCongeladaLongeAcessorio, refeitos,
                    _parRefeitoCongeladaAcessorio, _parRefeitoReparoAcessorio, _parRefeitoMemoAcessorio,
                    _parPuladasMemoAcessorio, _parThreadsUsadasAcessorio, _parMsParaleloAcessorio)
                  + Artemis.BackEnd.Detalhamento.NegoT5.SufixoParalelo(NEGO_K_UNICO_ACESSORIO,
                    _t5RodadasAcessorio, _t5SolturasAcessorio, _t5SerialMemoAcessorio, _t5SerialSozinhaAcessorio,
                    _t5SerialSemEfeitoAcessorio);
                BatchLog.Log(msg);
            }
            catch { }
        }

        // D-384: a cabeça que ESTE lançamento pôs na tag, relativa a uTag/vTag da entry.
        private void AnotarCabecaLancadaAcessorioNG(AlvoEntry entry, double uH, double vH)
        {
            // Only with global negotiation on. The head is stored as an offset from the entry's
            // tag position.
            if (!Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Ligada || entry == null) return;
            if (_cabecaLancadaNG == null)
                _cabecaLancadaNG = new Dictionary<AlvoEntry, double[]>();
            _cabecaLancadaNG[entry] = new[] { uH - entry.uTag, vH - entry.vTag };
        }

        // Tenta a memória de padrões sobre as médias das pontas de cada membro do conjunto;
        // a combinação é comparada pela mesma regua do CmpCustoNegoAcessorio.
        private int[] TentarMemoriaAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp, List<PossibilidadeTagAcessorio>[] U,
                                        Func<int, int, int, int, bool> aresta, int msOrc, out string como)
        {
            int k = comp.Count;
            como = "";
            // Needs at least two members, a known tag size, and a non-empty fan for every member.
            if (k < 2) { como = "k<" + 2; return null; }
            double tH = _tagAlturaG, tL = _tagLargG; // do PRÓPRIO tipo deste lote
            if (tH <= 0 || tL <= 0) { como = "tamanho da tag desconhecido"; return null; }
            List<double> pu = new List<double>(), pv = new List<double>();
            for (int t = 0; t < k; t++)
            {
                if (U[t] == null || U[t].Count == 0) { como = "membro sem leque"; return null; }
                double su = 0, sv = 0;
                // Each member is represented by the mean of uFim and vFim over its whole fan.
                foreach (PossibilidadeTagAcessorio p in U[t]) { su += p.uFim; sv += p.vFim; }
                pu.Add(su / U[t].Count); pv.Add(sv / U[t].Count);
            }
            List<Artemis.BackEnd.Detalhamento.AlvoArranjo> alvos = Artemis.BackEnd.Detalhamento.UsoDaMemoria.Alvos(
                Artemis.BackEnd.Detalhamento.MemoriaDePadroesRevit.BibliotecaParaUso(), "acessorio",
                pu, pv, tH, tL, _escala / 304.8, true);
            // chave gives score, largest band and band sum. Distance comes from its own function,
            // and comparisons use CmpCustoNegoAcessorio with zero violations.
            Func<int[], int[]> chave = e =>
            {
                CustoDaCombinacaoNegoAcessorio(U, e, out int fa, out int ra, out int rb, out double di);
                return new[] { fa, ra, rb };
            };
            Func<int[], double> dist = e =>
            {
                CustoDaCombinacaoNegoAcessorio(U, e, out int fa, out int ra, out int rb, out double di);
                return di;
            };
            // A candidate qualifies only with a zero score under the ruler, and a combination is
            // acceptable only with a total score of zero.
            return Artemis.BackEnd.Detalhamento.UsoDaMemoria.Escolher(alvos,
                pu, pv, tH,
                m => U[m].Count, (m, q) => U[m][q].u, (m, q) => U[m][q].v,
                (m, q) => NotaComReguaAcessorio(U[m][q]) == 0, aresta,
                e => chave(e)[0] == 0,
                (a, b) => {
                    int[] ca = chave(a), cb = chave(b);
                    return CmpCustoNegoAcessorio(0, ca[0], ca[1], ca[2], dist(a),
                                            0, cb[0], cb[1], cb[2], dist(b));
                },
                e => {
                    CustoDaCombinacaoNegoAcessorio(U, e, out int fa, out int ra, out int rb, out double di);
                    return CustoT0Acessorio(fa, ra, rb, di);
                },
                msOrc, out como);
        }

        private static long IdReaplica(ElementId id) { return id.Value; }

        // Chave da REAPLICACAO = chave da vista.
        private string ChaveVistaReaplicaAcessorio() => Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.ChaveVista(_doc, _view);

        /// <summary>Assinatura da peça para reaplicar a posição guardada.</summary>
        private string SigReaplicaAcessorio(AlvoEntry entry)
        {
            FamilySymbol simbolo = null;
            try
            {
                simbolo = GetSymForEl(entry.el);
            }
            catch
            {
            }
            // An unreadable symbol is written as '?', so such a piece matches only a stored
            // signature that was also unreadable.
            string idSimbolo = simbolo == null ? "?" : IdReaplica(simbolo.Id).ToString(CultureInfo.InvariantCulture);
            // The signature joins the symbol id, element centre, connector and half sizes. Any
            // change in them stops a stored position from being reapplied.
            return idSimbolo
                + ";" + ReaplicacaoDeTags.A(entry.uEl) + "," + ReaplicacaoDeTags.A(entry.vEl)
                + ";" + ReaplicacaoDeTags.A(entry.uConn) + "," + ReaplicacaoDeTags.A(entry.vConn)
                + ";" + ReaplicacaoDeTags.A(entry.meiaU) + "," + ReaplicacaoDeTags.A(entry.meiaV);
        }

        /// <summary>Reaplica as posições guardadas desta vista nas peças de mesma assinatura.</summary>
        private List<AlvoEntry> ReaplicarAcessorio(List<AlvoEntry> entries, out string como)
        {
            List<AlvoEntry> reaplicadas = new List<AlvoEntry>();
            como = "";
            if (!ReaplicacaoDeTags.Ligada)
            {
                como = "desligada";
                return reaplicadas;
            }
            try
            {
                // Stored positions are keyed by element id within this view and the accessory
                // kind.
                Dictionary<long, PosicaoGuardada> guardadas = ReaplicacaoDeTags.Buscar(ChaveVistaReaplicaAcessorio(), "acessorio");
                if (guardadas.Count == 0)
                {
                    como = "nada guardado desta vista";
                    return reaplicadas;
                }
                int semRegistro = 0;
                int assinaturaDiferente = 0;
                foreach (AlvoEntry entry in entries)
                {
                    PosicaoGuardada pos;
                    // Each entry is counted as unrecorded, changed or restored. Restored ones get
                    // their tag, touch and elbow positions and their touch point.
                    if (!guardadas.TryGetValue(IdReaplica(entry.el.Id), out pos))
                    {
                        semRegistro++;
                    }
                    else if (pos.Sig != SigReaplicaAcessorio(entry))
                    {
                        assinaturaDiferente++;
                    }
                    else
                    {
                        entry.uTag = pos.UTag;
                        entry.vTag = pos.VTag;
                        entry.UToque = pos.UToque;
                        entry.VToque = pos.VToque;
                        entry.UCot = pos.UCot;
                        entry.VCot = pos.VCot;
                        entry.PtToqueRef = pos.PtToque == null ? null : new XYZ(pos.PtToque[0], pos.PtToque[1], pos.PtToque[2]);
                        reaplicadas.Add(entry);
                    }
                }
                como = string.Format(CultureInfo.InvariantCulture, "{0} sem registro, {1} por assinatura diferente, {2} guardada(s)", semRegistro, assinaturaDiferente, guardadas.Count);
            }
            catch (Exception ex)
            {
                // On failure the list is emptied, although entries restored before the error keep
                // their new positions.
                reaplicadas.Clear();
                como = "erro: " + ex.Message;
            }
            return reaplicadas;
        }

        /// <summary>Guarda as posições das tags desta vista para a próxima vez.</summary>
        private string GuardarAcessorio(IEnumerable<AlvoEntry> todas)
        {
            // With reapplication off, nothing is stored.
            if (!ReaplicacaoDeTags.Ligada)
            {
                return "desligada";
            }
            try
            {
                List<PosicaoGuardada> posicoes = new List<PosicaoGuardada>();
                foreach (AlvoEntry entry in todas)
                {
                    // Entries with no element, or with a NaN tag position, are not stored.
                    if (entry == null || entry.el == null || double.IsNaN(entry.uTag) || double.IsNaN(entry.vTag))
                    {
                        continue;
                    }
                    PosicaoGuardada pos = new PosicaoGuardada();
                    pos.ElemId = IdReaplica(entry.el.Id);
                    pos.Sig = SigReaplicaAcessorio(entry);
                    pos.UTag = entry.uTag;
                    pos.VTag = entry.vTag;
                    pos.UToque = entry.UToque;
                    pos.VToque = entry.VToque;
                    pos.UCot = entry.UCot;
                    pos.VCot = entry.VCot;
                    pos.PtToque = entry.PtToqueRef == null ? null : new double[] { entry.PtToqueRef.X, entry.PtToqueRef.Y, entry.PtToqueRef.Z };
                    posicoes.Add(pos);
                }
                // The write result text from ReaplicacaoDeTags is returned as the status.
                return ReaplicacaoDeTags.Gravar(ChaveVistaReaplicaAcessorio(), "acessorio", posicoes);
            }
            catch (Exception ex)
            {
                return "erro: " + ex.Message;
            }
        }

        /// <summary>Monta o mapa de obstáculos medindo o tempo e o uso do cache da vista.</summary>
        private void MapearObstaculos(List<IndependentTag> tagsExistentes)
        {
            // Cache counters are read before and after, to report the hits and misses of this
            // mapping alone.
            int acertosAntes = CacheDaVista.Acertos;
            int errosAntes = CacheDaVista.Erros;
            Stopwatch relogio = Stopwatch.StartNew();
            try
            {
                MapearObstaculosCorpo(tagsExistentes);
            }
            finally
            {
                relogio.Stop();
                try
                {
                    int acertos = CacheDaVista.Acertos;
                    int erros = CacheDaVista.Erros;
                    TempoPorEtapa.Somar("dentro:obst:peca", relogio.ElapsedMilliseconds);
                    // If a counter went down during the call, the raw value is reported instead of
                    // a difference.
                    BatchLog.Log(string.Format("[OBST-TEMPO] (acessorio) {0} ms | {1} caixa(s) reaproveitada(s), {2} calculada(s){3}",
                        relogio.ElapsedMilliseconds,
                        acertos >= acertosAntes ? acertos - acertosAntes : acertos,
                        erros >= errosAntes ? erros - errosAntes : erros,
                        CacheDaVista.Ligado ? "" : " (cache DESLIGADO)"));
                }
                catch
                {
                }
            }
        }

        /// <summary>Dispõe as tags em blocos quando ligado; devolve as que ficaram para o motor de sempre.</summary>
        private List<AlvoEntry> TentarBlocosAcessorio(List<AlvoEntry> entries, Action refazerMapa)
        {
            ConfigBlocosValores config;
            try
            {
                // A config that cannot be read leaves every entry to the usual engine.
                config = ConfigBlocos.Ler();
            }
            catch
            {
                return entries;
            }
            if (!config.Ligado)
            {
                return entries;
            }
            // Blocks run only for view types that the config lists.
            string tipoVista = DisposicaoEmBlocosRevit.TipoVista(_view);
            if (!config.LigadoPara(tipoVista))
            {
                NegLogAcessorio("  [BLOCOS] (acessorio) vista " + tipoVista + " fora de disposicao_blocos_vistas (ou sem familia): nada");
                return entries;
            }
            if (entries == null || entries.Count == 0)
            {
                return entries;
            }
            ResultadoBlocos resultado;
            try
            {
                List<ElemBloco> elems = new List<ElemBloco>(entries.Count);
                foreach (AlvoEntry entry in entries)
                {
                    // Width and height are sent only when the connector is known. The body counts
                    // only when both radii are positive.
                    bool temConector = !double.IsNaN(entry.uConn) && !double.IsNaN(entry.vConn);
                    elems.Add(new ElemBloco
                    {
                        Id = ReaplicacaoRevit.Id(entry.el.Id),
                        Au = entry.uConn,
                        Av = entry.vConn,
                        W = temConector ? 2d * entry.meiaU : 0d,
                        H = temConector ? 2d * entry.meiaV : 0d,
                        TemCorpo = entry.raioU > 0d && entry.raioV > 0d,
                        BuMin = entry.uEl - entry.raioU,
                        BvMin = entry.vEl - entry.raioV,
                        BuMax = entry.uEl + entry.raioU,
                        BvMax = entry.vEl + entry.raioV
                    });
                }
                // Physical obstacles are passed as soft and annotation obstacles as hard.
                List<ObstBloco> obsts = new List<ObstBloco>(_obstPhys.Count + _obstAnnot.Count);
                foreach (ObstaculoRect o in _obstPhys)
                {
                    obsts.Add(new ObstBloco { cU = o.cU, cV = o.cV, hU = o.hU, hV = o.hV, cosA = o.cosA, sinA = o.sinA, Id = o.id, Duro = false });
                }
                foreach (ObstaculoRect o in _obstAnnot)
                {
                    obsts.Add(new ObstBloco { cU = o.cU, cV = o.cV, hU = o.hU, hV = o.hV, cosA = o.cosA, sinA = o.sinA, Id = o.id, Duro = true });
                }
                double[] viewUv = _viewUv.HasValue
                    ? new double[] { _viewUv.Value.Item1, _viewUv.Value.Item2, _viewUv.Value.Item3, _viewUv.Value.Item4 }
                    : null;
                // The block solver receives the pieces, the obstacles, the view window when known,
                // and parameters from the config at this scale.
                resultado = DisposicaoEmBlocos.Resolver(elems, obsts, viewUv, DisposicaoEmBlocosRevit.Param(config, _escala));
            }
            catch (Exception ex)
            {
                NegLogAcessorio("  [BLOCOS] (acessorio) erro: " + ex.Message + " - o motor de sempre roda com todas");
                return entries;
            }
            List<AlvoEntry> emBlocos = new List<AlvoEntry>();
            foreach (BlocoBloco bloco in resultado.Blocos)
            {
                foreach (SlotBloco slot in bloco.Slots)
                {
                    // slot.Elem indexes entries, since elems was built in the same order.
                    AlvoEntry entry = entries[slot.Elem];
                    entry.uTag = slot.Hu;
                    entry.vTag = slot.Hv;
                    entry.UCot = slot.Cu;
                    entry.VCot = slot.Cv;
                    entry.UToque = slot.Tu;
                    entry.VToque = slot.Tv;
                    entry.PtToqueRef = null;
                    emBlocos.Add(entry);
                }
            }
            // The solver's summary is logged even when no tag was placed.
            NegLogAcessorio("  " + resultado.Resumo("acessorio", tipoVista));
            if (emBlocos.Count == 0)
            {
                // With no slot filled, every entry stays with the engine.
                return entries;
            }
            HashSet<AlvoEntry> conjunto = new HashSet<AlvoEntry>(emBlocos);
            List<AlvoEntry> restantes = entries.Where(e => !conjunto.Contains(e)).ToList();
            // Tags placed by blocks are inserted now. The obstacle map is rebuilt only when
            // entries remain for the engine.
            GarantirPontaDeSetaDaTagAcessorio(emBlocos);
            InserirTags(emBlocos);
            if (restantes.Count > 0 && refazerMapa != null)
            {
                refazerMapa();
            }
            return restantes;
        }

        // ---------------- obstáculos ----------------
        private List<ObstaculoRect> _obstPhys             = new();

   // coluna / mecânico / terminal-aparelho
        private List<ObstaculoRect> _obstAnnot            = new();

        // ---------------- pesos de sobreposição ----------------
        private int PESO_OBST_FISICO          = 2;

        /// <summary>
        /// The weight of other physical obstacles, which TipoFisicoDaCategoria assigns to
        /// mechanical equipment and generic models. Config clamps it to 1..PESO_CONFLITO_TAG.
        /// </summary>
        private int PESO_OBST_OUTRO           = 6;

        /// <summary>
        /// The annotation weight for classes other than 0 and 1, unknown classes included.
        /// </summary>
        private int PESO_OBST_TEXTO           = 10;

        /// <summary>
        /// The annotation weight for class 0.
        /// </summary>
        private int PESO_OBST_HEADTAG         = 12;

        /// <summary>
        /// The annotation weight for class 1.
        /// </summary>
        private int PESO_OBST_INDIC           = 12;

        /// <summary>
        /// The leader weight over an annotation whose class is neither 0 nor 1. Config clamps it to
        /// 0..20000.
        /// </summary>
        private int PESO_LEADER_TEXTO         = 200;

        /// <summary>
        /// When false, annotation and leader weights fall back to PENALIDADE_ANNOT.
        /// </summary>
        private bool PESOS_UNIFICADOS         = true;

        /// <summary>
        /// When false, leader costs are off and the head cost takes the older CheckLista path.
        /// </summary>
        private bool CUSTO_LEADER_ACESSORIO        = true;

        /// <summary>
        /// Counts leader crossings with the other tags of the batch.
        /// </summary>
        private bool CRUZA_LEADER_ACESSORIO        = true;

        /// <summary>
        /// Charged for each crossing with another tag's leader.
        /// </summary>
        private int PESO_CRUZA_LEADER_ACESSORIO    = 600;

        /// <summary>
        /// Charged for each leader pass over another tag's head.
        /// </summary>
        private int PESO_LEADER_HEAD_ACESSORIO     = 300;

        // ---------------- SONDA DE VIZINHANÇA ----------------
        private readonly List<int> _vizPhys  = new List<int>(128);

        private readonly List<int> _vizAnnot = new List<int>(64);

        private bool DESEMPATE_DENSIDADE_ACESSORIO = true;

        private bool MOTOR_VARREDURA_ACESSORIO      = true;

        private int MOTOR_MS_VISTA_ACESSORIO        = 60000;

        private double VARREDURA_PASSO_MM_ACESSORIO = 1;

        private double VARREDURA_RAIO_MM_ACESSORIO  = 200;

        private int VARREDURA_MAX_POS_ACESSORIO     = 20000;

        private double VARREDURA_FAIXA_FINA_ACESSORIO = 1;

        private double CORTE_PERCENTIL_ACESSORIO    = 0.75;

        private int LEQUE_MAX_ACESSORIO             = 6000;

        private int POS_RAMIFICAM_MAX_ACESSORIO     = 20000;

        private readonly int[] _vetoPontaPorOrigemAcessorio    = new int[4];

        private bool NEGOCIACAO_ACESSORIO              = true;

        /// <summary>
        /// The window size, printed as bloco in dumps and scaled by the level.
        /// </summary>
        private int NEGO_JANELA_ACESSORIO            = 50;

        private int NEGO_PASSO_POS_LIVRE_ACESSORIO   = 150;

        private int NEGO_ORCAMENTO_ACESSORIO         = 20000000;

        private int NEGO_ORC_PARES_ACESSORIO         = 80000000;

        /// <summary>
        /// The per-cluster time cap, kept at or below NEGO_MS_TETO_ABS_ACESSORIO after level
        /// scaling.
        /// </summary>
        private int NEGO_MS_CLUSTER_ACESSORIO        = 180000;

        private int NEGO_MS_POR_TAG_ACESSORIO        = 30000;

        private int NEGO_MS_TETO_ABS_ACESSORIO       = 60000;

        private int NEGO_UNIVERSO_MAX_ACESSORIO      = 800;

        private int NEGO_TETO_RODADAS_ACESSORIO      = 10;

        private readonly List<EscolhaAcessorioNego> _escolhasNegoAcessorio = new List<EscolhaAcessorioNego>();

        private bool TOQUE_GEOM_REAL_ACESSORIO     = true;

        private bool VETO_PONTA_FORA_ACESSORIO     = true;

        private bool DESEMPATE_LEADER_REAL_ACESSORIO = true;

        /// <summary>
        /// Silhouettes by element id; failed measurements are cached too.
        /// </summary>
        private readonly Dictionary<long, SilhuetaAcessorio> _silhCacheAcessorio =
            new Dictionary<long, SilhuetaAcessorio>();

        private double REAPROX_ALEM_MM_ACESSORIO      = 50;

        private int REAPROX_JANELA_ACESSORIO          = 400;

        private int REAPROX_PASSADAS_ACESSORIO        = 2;

        private readonly Dictionary<long, FamilySymbol> _symPorRegraCache = new Dictionary<long, FamilySymbol>();

        private readonly TelemetriaSaidaReal _telSaidaAcessorio =
            new TelemetriaSaidaReal("05.5 acessorios", "SAIDA-ACESSORIO", "acessorio");

        private bool OBST_CABECA_REAL_ACESSORIO       = true;

        private bool OBST_LEADER_ALHEIO_ACESSORIO     = true;

        private bool OBST_COTAS_ACESSORIO             = true;

        private readonly List<FormaExistente> _retratoAnnotAcessorio = new List<FormaExistente>();

        private bool OBST_TAG_VETO_ACESSORIO          = true;

        private readonly List<int> _classeAnnotAcessorio = new List<int>();

        private readonly TelemetriaVetoAnot _telObstTagAcessorio =
            new TelemetriaVetoAnot("05.5 acessorios", "OBST-TAG-ACESSORIO", "acessorio_obst_tag_veto", "acessorio");

        private readonly List<PosicaoCandidataAcessorio> _posVetadasAnotAcessorio = new List<PosicaoCandidataAcessorio>();

        private bool OBST_TAG_VETO_LEADER_ACESSORIO   = true;

        private readonly TelemetriaRamificaDentro _telRamificaAcessorio =
            new TelemetriaRamificaDentro("05.5 acessorios", "RAMIFICA-ACESSORIO", "acessorio_ramifica_dentro_primeiro", "acessorio");

        private readonly MedicaoTagNaVista.TelemetriaMedicao _telMedirAcessorio = new MedicaoTagNaVista.TelemetriaMedicao();

        private string _tetoFaixasAcessorio           = "";

        // ---------------- régua de distância ----------------
        private bool REGUA_DIST_ACESSORIO             = true;

        private int REGUA_MIN_TAGS_ACESSORIO          = 5;

        private int REGUA_PASSO_ACESSORIO             = 1;

        private double REGUA_X_LIM_ABS_ACESSORIO      = 4;

        private double REGUA_X_DEGRAU_ABS_ACESSORIO   = 1;

        private readonly ReguaDistancia.TelemetriaRegua _telReguaAcessorio =
            new ReguaDistancia.TelemetriaRegua("05.5 acessorios", "acessorio_regua_distancia", "acessorio");

        private bool NIVEL_NO_MOTOR_ACESSORIO         = true;

        /// <summary>
        /// Scores above this hard ceiling are treated as unacceptable; at most
        /// TETO_NOTA_RESGATE_MAX_ACESSORIO targets go on to the rescue pass.
        /// </summary>
        private int TETO_NOTA_DURO_ACESSORIO          = 1000;

        private int TETO_NOTA_RESGATE_MAX_ACESSORIO   = 24;

        /// <summary>
        /// The processing level printed in the level summary.
        /// </summary>
        private int _nivelAplicadoAcessorio           = 100;

        private double _nivelGradeMmAcessorio         = 1;

        private readonly List<long> _idsAlarmeNotaAcessorio = new List<long>();

        private bool NEGO_INCREMENTAL_ACESSORIO       = true;

        private bool NEGO_HERANCA_ACESSORIO           = true;

        private bool NEGO_SEMENTE_HERDADA_ACESSORIO   = true;

        private int NEGO_EXTENSAO_POS_LIVRE_ACESSORIO = 100;

        /// <summary>
        /// The memo cell cap, clamped from config to 10000..100000000.
        /// </summary>
        private int NEGO_MEMO_MAX_ACESSORIO           = 8000000;

        private bool CONECTOR_PECA_LIGADO        = true;

        private int PESO_OBST_CONECTOR_PECA      = 8;

        private double CONECTOR_PECA_ZONA_MM     = 3;

        private readonly Dictionary<long, List<ObstaculoRect>> _zonasConectorDaPeca =
            new Dictionary<long, List<ObstaculoRect>>();

        private bool VETO_PECA_SO_CONECTOR       = true;

        private bool NEGO_CONGELAR_TERMINAL_ACESSORIO = true;

        private bool NEGO_REPARO_LOCAL_ACESSORIO      = true;

        private int NEGO_REPARO_PESO_CABECA_ACESSORIO = 100;

        private int NEGO_REPARO_PESO_LEADER_CABECA_ACESSORIO = 10;

        private bool NEGO_RELAXAR_ACESSORIO           = true;

        private int NEGO_RELAX_MAX_ACESSORIO          = 5;

        private int NEGO_RELAX_RANK_CONTAGEM_ACESSORIO = 200;

        private readonly CachePontaPorTipo _d210CacheAcessorio = new CachePontaPorTipo();

        private readonly TelemetriaPontaD210 _d210TelAcessorio = new TelemetriaPontaD210();

        private bool NEGO_PARALELO_ACESSORIO          = true;

        /// <summary>
        /// The minimum cluster size for the T5 single-cluster rules, read through NegoT5.LerKUnico.
        /// </summary>
        private int NEGO_K_UNICO_ACESSORIO            = 7;

        /// <summary>
        /// The thread count for speculation, clamped from config to 1..16.
        /// </summary>
        private int NEGO_THREADS_ACESSORIO            = 4;

        /// <summary>
        /// The scale of the cached judge tolerances. int.MinValue forces the first computation.
        /// </summary>
        private int _juizEscalaAcessorio              = int.MinValue;

        // ---------------- silhueta e cardápio ----------------
        private double SILHUETA_POBRE_PCT_ACESSORIO         = 10;

        private double CONECTOR_PREF_RAIO_MM_ACESSORIO      = 3;

        private bool SILHUETA_SUBCOMP_ACESSORIO             = true;

   // silhueta pelos subcomponentes, não pelo bbox
        private int SILHUETA_SUBCOMP_PROF_ACESSORIO         = 4;

        /// <summary>
        /// The densification step in mm, clamped from config to 0..5.
        /// </summary>
        private double SILHUETA_DENSIFICAR_MM_ACESSORIO     = 0.5;

        private double VETO_PONTA_TOL_MM_ACESSORIO          = 1;

        private double TOQUE_MEIO_TETO_MM_ACESSORIO         = 3;

        private bool TOQUE_MEIO_NA_RETA_ACESSORIO           = true;

        /// <summary>
        /// The point cap for subsampling silhouettes, clamped to at least 8.
        /// </summary>
        private int TOQUE_MAX_PONTOS_ACESSORIO              = 400;

        private int TOQUES_POR_POSICAO_ACESSORIO            = 8;

        private double CARDAPIO_PASSO_MM_ACESSORIO          = 1;

        private int CARDAPIO_MAX_PONTOS_ACESSORIO           = 400;

        private int CARDAPIO_PISO_ACESSORIO                 = 8;

        private int CARDAPIO_REFINO_MAX_ACESSORIO           = 4;

        private bool CARDAPIO_BORDA_ACESSORIO               = true;

        private bool LEADER_LIVRE_ACESSORIO                 = true;

        private bool LEADER_SAIDA_REAL_ACESSORIO            = true;

        private static bool LerBoolCfg(string chave, bool padrao)
        {
            return Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg(chave, padrao);
        }

        // =================================================================
        // PONDERAÇÃO POR CLASSE
        //
        // Com PESOS_UNIFICADOS, cada classe de anotação, de leader e de obstáculo
        // tem peso próprio; sem eles vale a PENALIDADE_ANNOT histórica.
        // =================================================================

        /// <summary>Peso da anotação por classe: unificado ou PENALIDADE_ANNOT histórica.</summary>
        private int PesoDaAnotacaoPorClasse(int classe)
        {
            // Class 0 uses the head tag weight and class 1 the indication weight. Any other class,
            // including -1 for an unknown class, uses the text weight.
            if (!PESOS_UNIFICADOS) return PENALIDADE_ANNOT;
            switch (classe)
            {
                case 0: return PESO_OBST_HEADTAG;
                case 1: return PESO_OBST_INDIC;
                default: return PESO_OBST_TEXTO;
            }
        }

        /// <summary>
        /// Peso da classe do LEADER. Sem os pesos unificados: PENALIDADE_ANNOT.
        /// </summary>
        private int PesoDoLeaderPorClasse(int classe)
        {
            if (!PESOS_UNIFICADOS) return PENALIDADE_ANNOT;
            switch (classe)
            {
                case 0: return PESO_LEADER_HEAD_ACESSORIO; // cruzar a head tag de outra tag
                case 1: return PESO_CRUZA_LEADER_ACESSORIO; // cruzar outro leader ou indicador
                default: return PESO_LEADER_TEXTO;
            }
        }

        /// <summary>
        /// Fator da nota de conflito físico: PESO_CONFLITO_FISICO dividido pelo peso do
        /// obstáculo físico, nunca menor que 1.
        /// </summary>
        private int FatorNotaFisicoEt07()
        {
            // Integer division: when the physical weight exceeds PESO_CONFLITO_FISICO, the result
            // is 0 and is raised to 1.
            int denomEt07 = PESO_OBST_FISICO > 0 ? PESO_OBST_FISICO : 1;
            int f = PESO_CONFLITO_FISICO / denomEt07;
            return f > 0 ? f : 1;
        }

        /// <summary>
        /// Peso do obstáculo por classe, com o peso físico genérico como padrão.
        /// </summary>
        private int PesoDoObstaculo(Detalhamento.TipoObstaculo tipo)
        {
            // Unlisted types, ElementoFisico included, use PESO_OBST_FISICO.
            switch (tipo)
            {
                case Detalhamento.TipoObstaculo.Acessorio: return PESO_OBST_ACESSORIO;
                case Detalhamento.TipoObstaculo.PecaHidro: return PESO_OBST_PECA_HIDRO;
                case Detalhamento.TipoObstaculo.ConectorPecaHidro: return PESO_OBST_CONECTOR_PECA;
                case Detalhamento.TipoObstaculo.OutroFisico: return PESO_OBST_OUTRO;
                default: return PESO_OBST_FISICO;
            }
        }

        /// <summary>
        /// Peso do obstáculo para o leader: metade do peso do obstáculo. Para peça
        /// hidrossanitária com peso positivo, nunca menos que 1.
        /// </summary>
        private int PesoDoObstaculoLeader(Detalhamento.TipoObstaculo tipo)
        {
            if (tipo == Detalhamento.TipoObstaculo.PecaHidro)
            {
                int midPeso = PesoDoObstaculo(tipo);
                // Halving rounds down. Hydro pieces with a positive weight keep at least 1, so a
                // weight of 1 stays 1, while any other type with weight 1 drops to 0.
                return midPeso > 0 ? System.Math.Max(1, midPeso / 2) : 0;
            }
            return PesoDoObstaculo(tipo) / 2;
        }

        // Tipo físico do obstáculo pela categoria: acessório, peça hidrossanitária, outro
        // físico (equipamento mecânico, modelo genérico); o resto é elemento físico.
        private static TipoObstaculo TipoFisicoDaCategoria(BuiltInCategory cat)
        {
            switch (cat)
            {
                case BuiltInCategory.OST_PipeAccessory:
                    return TipoObstaculo.Acessorio;
                case BuiltInCategory.OST_PlumbingFixtures:
                    return TipoObstaculo.PecaHidro;
                case BuiltInCategory.OST_MechanicalEquipment:
                case BuiltInCategory.OST_GenericModel:
                    return TipoObstaculo.OutroFisico;
                default:
                    return TipoObstaculo.ElementoFisico;
            }
        }

        // Pesos por tipo de obstáculo, lidos da configuração e limitados ao teto do conflito de tag.
        private void CarregarPesosObstaculoAcessorio()
        {
            PESO_OBST_FISICO = ClampPeso(LerIntCfg("acessorio_peso_obst_fisico", PESO_OBST_FISICO));
            // Accessory and hydro weights may be 0, while ClampPeso keeps the other weights at 1
            // or more. All of them are capped at PESO_CONFLITO_TAG.
            PESO_OBST_ACESSORIO = Math.Max(0, Math.Min(PESO_CONFLITO_TAG, LerIntCfg("acessorio_peso_obst_acessorio", PESO_OBST_ACESSORIO)));
            PESO_OBST_OUTRO = ClampPeso(LerIntCfg("acessorio_peso_obst_outro", PESO_OBST_OUTRO));
            PESO_OBST_PECA_HIDRO = Math.Max(0, Math.Min(PESO_CONFLITO_TAG, LerIntCfg("acessorio_peso_obst_peca_hidro", PESO_OBST_PECA_HIDRO)));
            PESO_OBST_CONECTOR_PECA = ClampPeso(LerIntCfg("acessorio_peso_obst_conector_peca", PESO_OBST_CONECTOR_PECA));
            // The connector zone is read without a clamp.
            CONECTOR_PECA_ZONA_MM = LerDoubleCfg("acessorio_conector_peca_zona_mm", CONECTOR_PECA_ZONA_MM);
            CONECTOR_PECA_LIGADO = LerBoolCfg("acessorio_conector_peca", CONECTOR_PECA_LIGADO);
            PESO_OBST_TEXTO = ClampPeso(LerIntCfg("acessorio_peso_obst_texto", PESO_OBST_TEXTO));
            PESO_OBST_HEADTAG = ClampPeso(LerIntCfg("acessorio_peso_obst_headtag", PESO_OBST_HEADTAG));
            PESO_OBST_INDIC = ClampPeso(LerIntCfg("acessorio_peso_obst_indicacao", PESO_OBST_INDIC));
            PESO_LEADER_TEXTO = ClampPesoAlto(LerIntCfg("acessorio_peso_leader_texto", PESO_LEADER_TEXTO));
            PESOS_UNIFICADOS = LerBoolCfg("acessorio_pesos_unificados", PESOS_UNIFICADOS);
        }

        private static int ClampPeso(int v)
        {
            if (v < 1) return 1;
            if (v > PESO_CONFLITO_TAG) return PESO_CONFLITO_TAG;
            return v;
        }

        private static int LerIntCfg(string chave, int padrao) =>
            Artemis.BackEnd.Detalhamento.CfgLeitura.LerIntCfg(chave, padrao);

        /// <summary>Roteamento ortogonal de uma tag até o ponto de entrega, com um cotovelo.</summary>
        private static RoteamentoTag RoteamentoDaTag(double u, double v, double uConn, double vConn)
        {
            double dU = uConn - u;                         // braço HORIZONTAL entre tag e entrega
            double dV = vConn - v;                         // braço VERTICAL
            double cotU, cotV;
            // The elbow goes on the longer arm, and the route is straight when the elbow falls
            // within LEADER_SEG_MIN_FT of the end on both axes. Example: a tag at (0, 0) with its
            // connection at (5, 0) puts the elbow at (5, 0), the end itself, so the route is
            // straight.
            if (Math.Abs(dU) >= Math.Abs(dV)) { cotU = uConn; cotV = v; }
            else                              { cotU = u;     cotV = vConn; }
            return new RoteamentoTag
            {
                cotU = cotU, cotV = cotV, uFim = uConn, vFim = vConn,
                reto = Math.Abs(cotU - uConn) < LEADER_SEG_MIN_FT &&
                       Math.Abs(cotV - vConn) < LEADER_SEG_MIN_FT
            };
        }

        /// <summary>Roteamento da tag até o ponto de entrega do alvo.</summary>
        private static RoteamentoTag RoteamentoDaTag(double u, double v, AlvoEntry e)
            => RoteamentoDaTag(u, v, e.uConn, e.vConn);

        /// <summary>Orientação de cruzamento em 2-D uv.</summary>
        private static double CruzUv(double p1U, double p1V, double p2U, double p2V, double p3U, double p3V)
            => (p2U - p1U) * (p3V - p1V) - (p2V - p1V) * (p3U - p1U);

        /// <summary>Ponto p3 está dentro da caixa min/max do segmento p1–p2 (com tolerância de desenho).</summary>
        private static bool NoSegmentoUv(double p1U, double p1V, double p2U, double p2V, double p3U, double p3V)
        {
            // The box around the segment is widened by LEADER_SEG_MIN_FT on every side.
            double uMin = Math.Min(p1U, p2U) - LEADER_SEG_MIN_FT, uMax = Math.Max(p1U, p2U) + LEADER_SEG_MIN_FT;
            double vMin = Math.Min(p1V, p2V) - LEADER_SEG_MIN_FT, vMax = Math.Max(p1V, p2V) + LEADER_SEG_MIN_FT;
            return p3U >= uMin && p3U <= uMax && p3V >= vMin && p3V <= vMax;
        }

        /// <summary>
        /// Interseção dos segmentos a–b e c–d em uv: cobre o teste de
        /// orientação (<c>CruzUv</c>) e os casos colineares em que algum vértice cai dentro do outro
        /// segmento (<c>NoSegmentoUv</c>). Segmentos de comprimento ≈ 0 nunca cruzam nada.
        /// </summary>
        private static bool SegmentosSeCruzamUv(double aU, double aV, double bU, double bV,
            double cU, double cV, double dU, double dV)
        {
            // A segment shorter than LEADER_SEG_MIN_FT on both axes is treated as a point and
            // crosses nothing.
            if (Math.Abs(bU - aU) < LEADER_SEG_MIN_FT && Math.Abs(bV - aV) < LEADER_SEG_MIN_FT) return false;
            if (Math.Abs(dU - cU) < LEADER_SEG_MIN_FT && Math.Abs(dV - cV) < LEADER_SEG_MIN_FT) return false;
            double d1 = CruzUv(cU, cV, dU, dV, aU, aV);
            double d2 = CruzUv(cU, cV, dU, dV, bU, bV);
            double d3 = CruzUv(aU, aV, bU, bV, cU, cV);
            double d4 = CruzUv(aU, aV, bU, bV, dU, dV);
            // A proper crossing: each segment's ends lie strictly on opposite sides of the other
            // segment's line.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            // A near-zero orientation means a vertex lies on the other line. It counts when it
            // falls inside that segment's widened box, which covers touches and collinear overlap.
            if (Math.Abs(d1) < 1e-12 && NoSegmentoUv(cU, cV, dU, dV, aU, aV)) return true;
            if (Math.Abs(d2) < 1e-12 && NoSegmentoUv(cU, cV, dU, dV, bU, bV)) return true;
            if (Math.Abs(d3) < 1e-12 && NoSegmentoUv(aU, aV, bU, bV, cU, cV)) return true;
            if (Math.Abs(d4) < 1e-12 && NoSegmentoUv(aU, aV, bU, bV, dU, dV)) return true;
            return false;
        }

        /// <summary>Segmento em uv corta a caixa [uMin,uMax]×[vMin,vMax]?</summary>
        private static bool SegmentoCruzaAabbUv(double aU, double aV, double bU, double bV,
            double uMin, double vMin, double uMax, double vMax)
        {
            // Uma ponta dentro da caixa também conta.
            if (aU > uMin && aU < uMax && aV > vMin && aV < vMax) return true;
            if (bU > uMin && bU < uMax && bV > vMin && bV < vMax) return true;
            // Interseção com cada aresta da caixa.
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMin, vMin, uMax, vMin)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMax, vMin, uMax, vMax)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMax, vMax, uMin, vMax)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMin, vMax, uMin, vMin)) return true;
            return false;
        }

        /// <summary>
        /// Segmento em uv corta o obstáculo? Obstáculo rotacionado: o segmento é levado ao
        /// referencial local do retângulo antes do teste de caixa.
        /// </summary>
        private static bool SegmentoCruzaObstaculoUv(double aU, double aV, double bU, double bV, ObstaculoRect ob)
        {
            // A sine of exactly zero takes the axis-aligned path.
            if (ob.sinA == 0.0)
                return SegmentoCruzaAabbUv(aU, aV, bU, bV, ob.cU - ob.hU, ob.cV - ob.hV, ob.cU + ob.hU, ob.cV + ob.hV);
            double daU = aU - ob.cU, daV = aV - ob.cV;
            double dbU = bU - ob.cU, dbV = bV - ob.cV;
            // Both ends are rotated by the inverse of the obstacle's angle about its centre, so
            // the box test runs in the obstacle's local frame.
            double locAU =  daU * ob.cosA + daV * ob.sinA;
            double locAV = -daU * ob.sinA + daV * ob.cosA;
            double locBU =  dbU * ob.cosA + dbV * ob.sinA;
            double locBV = -dbU * ob.sinA + dbV * ob.cosA;
            return SegmentoCruzaAabbUv(locAU, locAV, locBU, locBV, -ob.hU, -ob.hV, ob.hU, ob.hV);
        }

        /// <summary>
        /// Dois segmentos paralelos (ambos horizontais ou ambos verticais) na mesma linha,
        /// dentro da tolerância lateral, com sobreposição maior que o mínimo.
        /// </summary>
        private bool SegmentosParalelosColados(double a0U, double a0V, double a1U, double a1V,
            double b0U, double b0V, double b1U, double b1V)
        {
            // The judge tolerances are refreshed first if the scale has changed.
            if (_juizEscalaAcessorio != _escala) AquecerJuizAcessorio();
            double tol = _juizTolLatAcessorio;
            double minOvl = _juizMinOvlAcessorio;
            // A segment is horizontal when its v change is within the lateral tolerance and its
            // length exceeds the minimum overlap; vertical likewise, with u and v swapped.
            bool aHoriz = Math.Abs(a1V - a0V) <= tol && Math.Abs(a1U - a0U) > minOvl;
            bool aVert = Math.Abs(a1U - a0U) <= tol && Math.Abs(a1V - a0V) > minOvl;
            bool bHoriz = Math.Abs(b1V - b0V) <= tol && Math.Abs(b1U - b0U) > minOvl;
            bool bVert = Math.Abs(b1U - b0U) <= tol && Math.Abs(b1V - b0V) > minOvl;
            if (aHoriz && bHoriz)
            {
                // Horizontal segments on lines further apart than the tolerance are not glued.
                // Otherwise their shared u interval must exceed the minimum overlap.
                if (Math.Abs(a0V - b0V) > tol) return false;
                double ini = Math.Max(Math.Min(a0U, a1U), Math.Min(b0U, b1U));
                return Math.Min(Math.Max(a0U, a1U), Math.Max(b0U, b1U)) - ini > minOvl;
            }
            if (aVert && bVert)
            {
                if (Math.Abs(a0U - b0U) > tol) return false;
                double ini = Math.Max(Math.Min(a0V, a1V), Math.Min(b0V, b1V));
                return Math.Min(Math.Max(a0V, a1V), Math.Max(b0V, b1V)) - ini > minOvl;
            }
            return false;
        }

        /// <summary>Caixa envolvente da haste roteada (tag → cotovelo → ponta).</summary>
        private static void CaixaDoLeader(RoteamentoTag r, double uTag, double vTag,
            out double uMin, out double vMin, out double uMax, out double vMax)
        {
            uMin = Math.Min(uTag, Math.Min(r.cotU, r.uFim));
            uMax = Math.Max(uTag, Math.Max(r.cotU, r.uFim));
            vMin = Math.Min(vTag, Math.Min(r.cotV, r.vFim));
            vMax = Math.Max(vTag, Math.Max(r.cotV, r.vFim));
        }

        /// <summary>
        /// The comparisons are strict, so boxes that only touch are not disjoint.
        /// </summary>
        private static bool CaixasDisjuntas(double aU0, double aV0, double aU1, double aV1,
            double bU0, double bV0, double bU1, double bV1)
            => aU1 < bU0 || bU1 < aU0 || aV1 < bV0 || bV1 < aV0;

        /// <summary>Pontos da cabeça da tag contra obstáculos físicos.</summary>
        private int PontosFisicosDaCabeca(double uC, double vC, double mu, double mv, HashSet<long> ids, int fator)
        {
            if (_obstPhys == null || _obstPhys.Count == 0) return 0;
            // With leader costs off, the older path counts hits with CheckLista and scales them by
            // PesoFisicoDoCaminhoAntigo.
            if (!CUSTO_LEADER_ACESSORIO)
                return CheckLista(uC, vC, mu, mv, _obstPhys, ids) * PesoFisicoDoCaminhoAntigo(fator);
            // The head is inflated by the margin, and each hit adds its obstacle type's weight.
            // The sum is then multiplied by fator.
            double meiaU = mu + _margem;
            double meiaV = mv + _margem;
            int soma = 0;
            for (int i = 0; i < _obstPhys.Count; i++)
            {
                ObstaculoRect ob = _obstPhys[i];
                if (ids != null && ids.Contains(ob.id)) continue;
                if (TestaColisao(uC, vC, meiaU, meiaV, ob))
                {
                    soma += PesoDoObstaculo(ob.tipo);
                    _telCabecaFisico++;
                }
            }
            return soma * fator;
        }

        private static int PesoFisicoDoCaminhoAntigo(int fator)
        {
            // A fator above 1 charges the full PESO_CONFLITO_FISICO per hit; otherwise each hit
            // costs 1.
            if (fator > 1) return PESO_CONFLITO_FISICO;
            return 1;
        }

        /// <summary>A haste roteada da tag cruza alguma anotação?</summary>
        private bool LeaderBateEmAnotacao(double uC, double vC, AlvoEntry e, HashSet<long> ids)
        {
            // Stops at the first annotation crossed, so it answers yes or no rather than giving a
            // cost.
            if (!CUSTO_LEADER_ACESSORIO || e == null || _obstAnnot == null) return false;
            RoteamentoTag r = RoteamentoDaTag(uC, vC, e);
            CaixaDoLeader(r, uC, vC, out double uMin, out double vMin, out double uMax, out double vMax);
            for (int i = 0; i < _obstAnnot.Count; i++)
            {
                ObstaculoRect ob = _obstAnnot[i];
                if (ids != null && ids.Contains(ob.id)) continue;
                // A quick box rejection comes before the exact leader test.
                if (ob.UMax < uMin || ob.UMin > uMax || ob.VMax < vMin || ob.VMin > vMax) continue;
                if (LeaderCruzaObstaculo(r, uC, vC, ob))
                {
                    Interlocked.Increment(ref _telLeaderAnot);
                    return true;
                }
            }
            return false;
        }

        /// <summary>A haste roteada da tag cruza a haste de alguma outra tag do lote?</summary>
        private bool LeaderCruzaAlgumDoLote(double uC, double vC, AlvoEntry e, List<(double, double, AlvoEntry)> outras)
        {
            if (!CUSTO_LEADER_ACESSORIO || !CRUZA_LEADER_ACESSORIO) return false;
            if (e == null || outras == null) return false;
            RoteamentoTag r = RoteamentoDaTag(uC, vC, e);
            CaixaDoLeader(r, uC, vC, out double uMin, out double vMin, out double uMax, out double vMax);
            long idProprio;
            // If the tag's own id cannot be read, the test answers that there is no crossing.
            try { idProprio = e.ElId; }
            catch { return false; }
            for (int i = 0; i < outras.Count; i++)
            {
                var outra = outras[i];
                if (outra.Item3 == null) continue;
                long idOutra;
                try { idOutra = outra.Item3.ElId; }
                catch { continue; }
                // The tag's own entry in the batch is skipped by element id.
                if (idOutra == idProprio) continue;
                RoteamentoTag rOutra = RoteamentoDaTag(outra.Item1, outra.Item2, outra.Item3);
                CaixaDoLeader(rOutra, outra.Item1, outra.Item2, out double oUMin, out double oVMin, out double oUMax, out double oVMax);
                if (!CaixasDisjuntas(uMin, vMin, uMax, vMax, oUMin, oVMin, oUMax, oVMax) &&
                    CruzamentoEntreLeaders(r, uC, vC, rOutra, outra.Item1, outra.Item2))
                {
                    Interlocked.Increment(ref _telCruzaLeader);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Pontos da haste roteada: anotações cruzadas, obstáculos físicos cruzados (peso de leader
        /// × fator) e, com o cruzamento ligado, as outras tags do lote.
        /// </summary>
        private int PontosDoLeader(double uC, double vC, AlvoEntry e, HashSet<long> ids,
            List<(double, double, AlvoEntry)> outras, int pesoAnot, int fator, bool tabelaPorClasse = false)
        {
            if (!CUSTO_LEADER_ACESSORIO) return 0;
            if (e == null) return 0;
            RoteamentoTag r = RoteamentoDaTag(uC, vC, e);
            CaixaDoLeader(r, uC, vC, out double uMin, out double vMin, out double uMax, out double vMax);
            int soma = 0;
            if (_obstAnnot != null)
            {
                for (int i = 0; i < _obstAnnot.Count; i++)
                {
                    ObstaculoRect ob = _obstAnnot[i];
                    if (ids != null && ids.Contains(ob.id)) continue;
                    if (ob.UMax < uMin || ob.UMin > uMax || ob.VMax < vMin || ob.VMin > vMax) continue;
                    if (!LeaderCruzaObstaculo(r, uC, vC, ob)) continue;
                    // With the class table, the weight comes from each annotation's class;
                    // otherwise pesoAnot is charged for every annotation crossed.
                    if (tabelaPorClasse)
                    {
                        int peso = PesoDoLeaderSobreAnotacaoAcessorio(i);
                        soma += GRADUADO_ACESSORIO ? PontosLeaderSobreFormaAcessorio(r, uC, vC, ob, i, peso) : peso;
                    }
                    else
                    {
                        soma += pesoAnot;
                    }
                    Interlocked.Increment(ref _telLeaderAnot);
                }
            }
            if (_obstPhys != null)
            {
                for (int i = 0; i < _obstPhys.Count; i++)
                {
                    ObstaculoRect ob = _obstPhys[i];
                    if (ids != null && ids.Contains(ob.id)) continue;
                    if (ob.UMax < uMin || ob.UMin > uMax || ob.VMax < vMin || ob.VMin > vMax) continue;
                    if (!LeaderCruzaObstaculo(r, uC, vC, ob)) continue;
                    // Each physical obstacle crossed charges half its type weight, times fator.
                    soma += PesoDoObstaculoLeader(ob.tipo) * fator;
                    Interlocked.Increment(ref _telLeaderFisico);
                }
            }
            // Crossings with the other tags of the batch are added only when outras is given and
            // crossing is on.
            if (outras != null && CRUZA_LEADER_ACESSORIO)
                soma += PontosDeCruzamento(r, uC, vC, e, outras, uMin, vMin, uMax, vMax);
            return soma;
        }

        /// <summary>A ponta do leader está dentro do retângulo (alinhado ou rotacionado) do obstáculo?</summary>
        private static bool ContemAPontaDoLeader(ObstaculoRect ob, double u, double v)
        {
            double dU = u - ob.cU, dV = v - ob.cV;
            if (ob.sinA == 0.0)
                return Math.Abs(dU) <= ob.hU && Math.Abs(dV) <= ob.hV; // fast-path alinhado
            // The point is rotated into the obstacle's frame before the half-size test.
            double locU =  dU * ob.cosA + dV * ob.sinA;
            double locV = -dU * ob.sinA + dV * ob.cosA;
            return Math.Abs(locU) <= ob.hU && Math.Abs(locV) <= ob.hV;
        }

        /// <summary>
        /// A haste roteada (tag → cotovelo → ponta) cruza este obstáculo? Obstáculo que contém a
        /// ponta do leader é ignorado.
        /// </summary>
        private bool LeaderCruzaObstaculo(RoteamentoTag r, double uTag, double vTag, ObstaculoRect ob)
        {
            if (ContemAPontaDoLeader(ob, r.uFim, r.vFim)) { Interlocked.Increment(ref _telPontaIgnorada); return false; }
            // The first segment runs from the tag to the elbow; a bent route also tests the elbow
            // to the end.
            Interlocked.Increment(ref _telSegTestes);
            if (SegmentoCruzaObstaculoUv(uTag, vTag, r.cotU, r.cotV, ob)) return true;
            if (r.reto) return false;                      // a régua é UM segmento só
            Interlocked.Increment(ref _telSegTestes);
            return SegmentoCruzaObstaculoUv(r.cotU, r.cotV, r.uFim, r.vFim, ob);
        }

        /// <summary>
        /// Pontos do leader contra as outras tags do lote: passar sobre a cabeça de outra tag e
        /// cruzar a haste de outra tag.
        /// </summary>
        private int PontosDeCruzamento(RoteamentoTag r, double uC, double vC, AlvoEntry e,
            List<(double, double, AlvoEntry)> outras, double bu0, double bv0, double bu1, double bv1)
        {
            long idProprio;
            try { idProprio = e.ElId; }
            catch { return 0; }
            int soma = 0;
            for (int i = 0; i < outras.Count; i++)
            {
                var outra = outras[i];
                if (outra.Item3 == null) continue;
                long idOutra;
                try { idOutra = outra.Item3.ElId; }
                catch { continue; }
                if (idOutra == idProprio) continue;
                RoteamentoTag rOutra = RoteamentoDaTag(outra.Item1, outra.Item2, outra.Item3);
                CaixaDoLeader(rOutra, outra.Item1, outra.Item2, out double oUMin, out double oVMin, out double oUMax, out double oVMax);
                // When the two leader boxes do not meet, both tests are skipped for that tag.
                if (CaixasDisjuntas(bu0, bv0, bu1, bv1, oUMin, oVMin, oUMax, oVMax)) continue;
                // The other tag's head is an axis-aligned box built from its position and half
                // sizes.
                ObstaculoRect cabeca = ObstaculoRect.FromAABB(
                    outra.Item1 - outra.Item3.meiaU, outra.Item2 - outra.Item3.meiaV,
                    outra.Item1 + outra.Item3.meiaU, outra.Item2 + outra.Item3.meiaV, idOutra);
                if (LeaderCruzaObstaculo(r, uC, vC, cabeca))
                {
                    soma += GRADUADO_ACESSORIO ? PontosLeaderSobreCabecaDoLoteAcessorio(r, uC, vC, cabeca) : PESO_LEADER_HEAD_ACESSORIO;
                    Interlocked.Increment(ref _telLeaderSobreCabeca);
                }
                // A pass over the head and a crossing of the leader are charged independently for
                // the same tag.
                if (CruzamentoEntreLeaders(r, uC, vC, rOutra, outra.Item1, outra.Item2))
                {
                    soma += PESO_CRUZA_LEADER_ACESSORIO;
                    Interlocked.Increment(ref _telCruzaLeader);
                }
            }
            return soma;
        }

        /// <summary>Algum segmento de uma haste cruza ou corre colado a algum segmento da outra?</summary>
        private bool CruzamentoEntreLeaders(RoteamentoTag a, double aU, double aV, RoteamentoTag b, double bU, double bV)
        {
            // Tests up to two segments per route, each pair for a proper crossing or a glued
            // parallel run. A straight route has only its first segment.
            for (int sa = 0; sa < 2; sa++)
            {
                if (sa == 1 && a.reto) break;
                double a0U = sa == 0 ? aU : a.cotU;
                double a0V = sa == 0 ? aV : a.cotV;
                double a1U = sa == 0 ? a.cotU : a.uFim;
                double a1V = sa == 0 ? a.cotV : a.vFim;
                for (int sb = 0; sb < 2; sb++)
                {
                    if (sb == 1 && b.reto) break;
                    double b0U = sb == 0 ? bU : b.cotU;
                    double b0V = sb == 0 ? bV : b.cotV;
                    double b1U = sb == 0 ? b.cotU : b.uFim;
                    double b1V = sb == 0 ? b.cotV : b.vFim;
                    Interlocked.Increment(ref _telSegTestes);
                    if (SegmentosSeCruzamUv(a0U, a0V, a1U, a1V, b0U, b0V, b1U, b1V)) return true;
                    if (SegmentosParalelosColados(a0U, a0V, a1U, a1V, b0U, b0V, b1U, b1V)) return true;
                }
            }
            return false;
        }

        private void CarregarFlagsDoCustoLeaderAcessorio()
        {
            // The graduated flags are loaded first.
            CarregarFlagsDoGraduadoAcessorio();
            CUSTO_LEADER_ACESSORIO = LerBoolCfg("acessorio_custo_leader", CUSTO_LEADER_ACESSORIO);
            CRUZA_LEADER_ACESSORIO = LerBoolCfg("acessorio_cruza_leader", CRUZA_LEADER_ACESSORIO);
            PESO_CRUZA_LEADER_ACESSORIO = ClampPesoAlto(LerIntCfg("acessorio_peso_cruza_leader", PESO_CRUZA_LEADER_ACESSORIO));
            PESO_LEADER_HEAD_ACESSORIO = ClampPesoAlto(LerIntCfg("acessorio_peso_leader_head", PESO_LEADER_HEAD_ACESSORIO));
        }

        private static int ClampPesoAlto(int v)
        {
            // High weights are clamped to 0..20000.
            if (v < 0) return 0;
            if (v > 20000) return 20000;
            return v;
        }

        // Caixa orientada do tubo na vista, como obstáculo; null quando o tubo não tem eixo reto.
        private ObstaculoRect? ExtrairObbTubo(Element el)
        {
            var obb = Artemis.BackEnd.Detalhamento.ObbDeTubo.Extrair(el, _view);
            // Null when ObbDeTubo yields no box; otherwise the oriented box carries the element
            // id.
            return obb.HasValue ? ObstaculoRect.FromOBB(obb.Value.cU, obb.Value.cV, obb.Value.hLen, obb.Value.hWid, obb.Value.ang, ElementIdCompat.ValorId(el.Id)) : null;
        }

        // Modo graduado: desligado por padrao (cfg acessorio_graduado).
        private void CarregarFlagsDoGraduadoAcessorio()
        {
            // The graduated floor is read without a clamp.
            GRADUADO_ACESSORIO = LerBoolCfg("acessorio_graduado", GRADUADO_ACESSORIO);
            PISO_GRAD_ACESSORIO = LerIntCfg("acessorio_graduado_piso", PISO_GRAD_ACESSORIO);
        }

        // No modo graduado a nota do funil e a guardada na posicao; fora dele, a nota.
        private int NotaFunilAcessorio(PosicaoCandidataAcessorio p) => p.notaFunil != int.MinValue ? p.notaFunil : p.nota;

        // Modo graduado: a cabeca paga o peso na fracao da sua caixa coberta pela forma (piso
        // PISO_GRAD_ACESSORIO); sobreposicao ate a tolerancia nao conta.
        private int _PontosGraduados(double uC, double vC, double mu, double mv,
            double u0, double v0, double u1, double v1, int peso, out bool zero)
        {
            // Overlap lengths on each axis between the head and the shape.
            double ou = Math.Min(uC + mu, u1) - Math.Max(uC - mu, u0);
            double ov = Math.Min(vC + mv, v1) - Math.Max(vC - mv, v0);
            // There is no charge when either overlap is within _tolGradAcessorio.
            zero = ou <= _tolGradAcessorio || ov <= _tolGradAcessorio;
            if (zero) return 0;
            // The fraction is the overlap area over the head area, capped at 1, and the charge is
            // rounded up with PISO_GRAD_ACESSORIO as its floor. Example: mu = mv = 1, overlaps of
            // 1 and 2, and weight 10 give frac = 2 / 4 = 0.5 and a charge of max(floor, 5).
            double frac = Math.Min(1.0, ou * ov / Math.Max(4 * mu * mv, 1e-12));
            return Math.Max(PISO_GRAD_ACESSORIO, (int)Math.Ceiling(peso * frac));
        }

        private int PontosCabecaSobreFormaAcessorio(double uC, double vC, double mu, double mv, ObstaculoRect o, int k, int peso)
        {
            _gCabAnot++;
            int p = _PontosGraduados(uC, vC, mu, mv, o.UMin, o.VMin, o.UMax, o.VMax, peso, out bool zero);
            if (zero) _gCabAnotZero++;
            return p;
        }

        // O leader nao e medido dentro da forma: paga o peso inteiro (binario).
        private int PontosLeaderSobreFormaAcessorio(RoteamentoTag r, double uC, double vC, ObstaculoRect ob, int i, int peso)
        {
            // Leaders are charged the full weight, and the counters record it as a binary case.
            _gLinAnot++;
            _gLinAnotBin++;
            return peso;
        }

        private int PontosLeaderSobreCabecaDoLoteAcessorio(RoteamentoTag r, double uC, double vC, ObstaculoRect cabeca)
        {
            _gLinLote++;
            return PESO_LEADER_HEAD_ACESSORIO;
        }

        // Marca, no componente, as pecas com ordem da IA aplicada (iaOrdem 2); null se nenhuma.
        private static bool[] IAPosSemMonoAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp)
        {
            // The array is allocated only at the first marked member, so null means none is
            // marked.
            bool[] sem = null;
            for (int t = 0; t < comp.Count; t++)
                if (cols[comp[t]].iaOrdem == 2) { if (sem == null) sem = new bool[comp.Count]; sem[t] = true; }
            return sem;
        }

        // Piso do bloco: soma dos mínimos de cada tag entre as possibilidades vivas da janela,
        // na ordem do custo da combinação (nota, pior faixa, soma das faixas, distância).
        private sealed class PisoDoBlocoNegoAcessorio
        {
            private readonly Detalhamento _d;
            private readonly List<PossibilidadeTagAcessorio>[] _u;
            private readonly int[] _minNota;
            private readonly int[] _minFx;
            private readonly double[] _minDist;
            private readonly long _sNota;
            private readonly long _sFx;
            private readonly double _sDist;
            private readonly bool[] _semMono;
            /// <summary>
            /// The largest and second largest member band minima, and the member that holds the
            /// largest.
            /// </summary>
            private readonly int _max1 = int.MinValue;
            private readonly int _max2 = int.MinValue;
            private readonly int _argMax1 = -1;

            /// <summary>
            /// For each member, the minima over alive candidates in its window are stored and
            /// summed. Replacing one member's minimum with a real candidate then gives a floor for
            /// the whole block.
            /// </summary>
            public PisoDoBlocoNegoAcessorio(Detalhamento d, List<PossibilidadeTagAcessorio>[] U, bool[][] viva, int[] win, bool[] semMono = null)
            {
                int n = U.Length;
                _d = d;
                _u = U;
                _semMono = semMono;
                _minNota = new int[n];
                _minFx = new int[n];
                _minDist = new double[n];
                for (int j = 0; j < n; j++)
                {
                    int minNota = int.MaxValue, minFx = int.MaxValue;
                    double minDist = double.MaxValue;
                    for (int k = 0; k < win[j]; k++)
                    {
                        if (!viva[j][k]) continue;
                        PossibilidadeTagAcessorio p = U[j][k];
                        minNota = Math.Min(minNota, NotaComReguaAcessorio(p));
                        minFx = Math.Min(minFx, FaixaLeaderAcessorio(p.leaderMm));
                        minDist = Math.Min(minDist, p.distMm);
                    }
                    // Sem possibilidade viva na janela: soma zero e não sobe o máximo.
                    if (minNota == int.MaxValue) { minNota = 0; minFx = 0; minDist = 0d; }
                    _minNota[j] = minNota; _minFx[j] = minFx; _minDist[j] = minDist;
                    _sNota += minNota; _sFx += minFx; _sDist += minDist;
                    // Tracking the second largest lets Comparar leave out member j's own band.
                    // Example: minima [3, 1, 2] give max1 = 3 at member 0 and max2 = 2, so member
                    // 0 at a band-1 candidate yields a largest band of 2.
                    if (minFx > _max1) { _max2 = _max1; _max1 = minFx; _argMax1 = j; }
                    else if (minFx > _max2) _max2 = minFx;
                }
            }

            // 0 = pode melhorar, 1 = nao melhora, 2 = nao melhora e a tag e monotona.
            public int Comparar(int j, int novo, int iNota, int iMaxFx, int iSomaFx, double iDist)
            {
                // The cost of the block with member j at candidate novo and every other member at
                // its minimum.
                PossibilidadeTagAcessorio p = _u[j][novo];
                long nota = NotaComReguaAcessorio(p) + _sNota - _minNota[j];
                int faixa = FaixaLeaderAcessorio(p.leaderMm);
                long maxFx = Math.Max(faixa, _argMax1 == j ? _max2 : _max1);
                long somaFx = faixa + _sFx - _minFx[j];
                double dist = p.distMm + _sDist - _minDist[j];
                // Compared on score, then largest band, then band sum, against the incumbent's
                // iNota, iMaxFx and iSomaFx.
                int cmp = nota != iNota ? (nota < iNota ? -1 : 1)
                        : maxFx != iMaxFx ? (maxFx < iMaxFx ? -1 : 1)
                        : somaFx != iSomaFx ? (somaFx < iSomaFx ? -1 : 1)
                        : 0;
                // A worse floor returns 2 for a member not marked in semMono and 1 for a marked
                // one.
                if (cmp > 0)
                    return _semMono == null || !_semMono[j] ? 2 : 1;
                if (cmp < 0)
                    return 0;
                // On a tie, the floor counts as better only when its distance is lower by more
                // than LEADER_SEG_MIN_FT.
                return dist >= iDist - LEADER_SEG_MIN_FT ? 1 : 0;
            }
        }

        // Veto D-059: a cabeca sobre tag/texto/anotacao EXISTENTE de classe que veta nao e candidata.
        private void PrepararVetoAnotacaoAcessorio()
        {
            // Telemetry is reset, and the per-class shape counts are rebuilt from the current
            // annotation classes.
            _telObstTagAcessorio.Zerar();
            _telObstTagAcessorio.Ligado = OBST_TAG_VETO_ACESSORIO;
            _telObstTagAcessorio.LigadoLeader = OBST_TAG_VETO_LEADER_ACESSORIO;
            _telObstTagAcessorio.Formas = _classeAnnotAcessorio.Count;
            foreach (int c in _classeAnnotAcessorio)
            {
                // Classes that veto are counted per class. Class 7 is counted under Niveis, and
                // the rest as unclassed.
                if (VetoAnotacaoExistente.ClasseVeta(c)) { _telObstTagAcessorio.FormasVeto++; _telObstTagAcessorio.VetoPorClasse[c]++; }
                else if (c == 7) _telObstTagAcessorio.Niveis++;
                else _telObstTagAcessorio.SemClasse++;
            }
            _telObstTagAcessorio.Preparado = true;
        }

        // Por alvo: as vetadas do alvo anterior nao passam ao proximo.
        private void VetoAnotacaoNovoAlvoAcessorio()
        {
            _posVetadasAnotAcessorio.Clear();
            _vetoAnotVoltouAcessorio = false;
        }

        private bool CabecaSobreAnotacaoExistenteAcessorio(double u, double v, double mu, double mv, HashSet<long> ign)
        {
            if (!OBST_TAG_VETO_ACESSORIO || _obstAnnot == null) return false;
            _telObstTagAcessorio.Testadas++;
            // The head is inflated by the margin before testing.
            double qu = mu + _margem, qv = mv + _margem;
            for (int k = 0; k < _obstAnnot.Count; k++)
            {
                ObstaculoRect a = _obstAnnot[k];
                // Classes line up with _obstAnnot by index; a missing class is taken as -1.
                int classe = k < _classeAnnotAcessorio.Count ? _classeAnnotAcessorio[k] : -1;
                if ((ign != null && ign.Contains(a.id)) || !VetoAnotacaoExistente.ClasseVeta(classe)) continue;
                if (!TestaColisao(u, v, qu, qv, a)) continue;
                // Shapes that EhMoldura judges to be a frame around the head are ignored and
                // counted.
                if (VetoAnotacaoExistente.EhMoldura(classe, 2 * a.hU, 2 * a.hV, mu, mv)) { _telObstTagAcessorio.MolduraIgnorada++; continue; }
                _telObstTagAcessorio.Vetadas++;
                return true;
            }
            return false;
        }

        private string ResumoVetoAnotacaoAcessorio() => _telObstTagAcessorio.Resumo();

        private bool PREFERIR_CONECTOR_POBRE_ACESSORIO;

        private int _silhSubAcessorios;

        private int _silhSubComponentes;

        private long _silhSubPontos;

        private int _silhSubInvisiveis;

        private const int DENSIDADE_ACESSORIO_PADRAO = 100;

        private bool GRADUADO_ACESSORIO = false;

        private int PISO_GRAD_ACESSORIO = 1;

        /// <summary>
        /// Default tolerance of 180; GRADUADO_ACESSORIO is false by default, so the graduated mode is
        /// off unless a run enables it.
        /// </summary>
        private double _tolGradAcessorio = 180.0;

        private long _gCabAnot;

        private long _gCabAnotZero;

        private long _gLinLote;

        private long _gLinAnot;

        private long _gLinAnotBin;

        private string ResumoRamificaAcessorio()
        {
            return _telRamificaAcessorio.Resumo();
        }

        private int PesoDaAnotacaoExistenteAcessorio(int k)
        {
            int classe = k < _classeAnnotAcessorio.Count ? _classeAnnotAcessorio[k] : -1;
            return PesoDaAnotacaoPorClasse(classe);
        }

        private int PesoDoLeaderSobreAnotacaoAcessorio(int k)
        {
            int classe = k < _classeAnnotAcessorio.Count ? _classeAnnotAcessorio[k] : -1;
            return PesoDoLeaderPorClasse(classe);
        }

        private int PesoAnotacaoNaCabecaAcessorio(double uC, double vC, double mu, double mv,
                                             HashSet<long> ign, out int nTocadas)
        {
            // The same sum, without the flat per-class total.
            return PesoAnotacaoNaCabecaAcessorioComHoje(uC, vC, mu, mv, ign, out nTocadas, out _);
        }

        private int PesoAnotacaoNaCabecaAcessorioComHoje(double uC, double vC, double mu,
                                                    double mv, HashSet<long> ign,
                                                    out int nTocadas, out int somaHoje)
        {
            nTocadas = 0;
            somaHoje = 0;
            if (_obstAnnot == null || _obstAnnot.Count == 0)
            {
                return 0;
            }
            double qx = mu + _margem;
            double qy = mv + _margem;
            // AnnotNoRetangulo may return candidate indices; null means every annotation is
            // scanned.
            List<int>? idx = AnnotNoRetangulo(uC - qx, vC - qy, uC + qx, vC + qy);
            int N = idx != null ? idx.Count : _obstAnnot.Count;
            int soma = 0;
            for (int t = 0; t < N; t++)
            {
                int k = idx != null ? idx[t] : t;
                ObstaculoRect o = _obstAnnot[k];
                if (ign != null && ign.Contains(o.id))
                    continue;
                if (!TestaColisao(uC, vC, qx, qy, o))
                {
                    continue;
                }
                // somaHoje always adds the flat class weight. The returned sum uses the graded
                // shape points only when GRADUADO_ACESSORIO is on.
                int w = PesoDaAnotacaoExistenteAcessorio(k);
                somaHoje += w;
                soma += GRADUADO_ACESSORIO
                    ? PontosCabecaSobreFormaAcessorio(uC, vC, mu, mv, o, k, w)
                    : w;
                nTocadas++;
            }
            return soma;
        }

        private bool CabecaVetadaNoGulosoAcessorio(double u, double v,
                                              double mu, double mv,
                                              HashSet<long> ign)
        {
            // The shared veto check bumps Testadas and Vetadas. Their values are restored
            // afterwards, so greedy calls count only in the greedy counters.
            long vt = _telObstTagAcessorio.Vetadas;
            long tt = _telObstTagAcessorio.Testadas;
            bool vet = CabecaSobreAnotacaoExistenteAcessorio(u, v, mu, mv, ign);
            _telObstTagAcessorio.Vetadas = vt;
            _telObstTagAcessorio.Testadas = tt;
            _telObstTagAcessorio.GulosoTestadas++;
            if (vet)
            {
                _telObstTagAcessorio.GulosoVetadas++;
            }
            return vet;
        }

        private void GulosoAlvoAcessorio()
        {
            _telObstTagAcessorio.GulosoAlvos++;
        }

        private void VetoGulosoSemAlternativaAcessorio(AlvoEntry? e)
        {
            // Counted only when the veto is on, a veto set exists, and some shape can veto.
            if (!OBST_TAG_VETO_ACESSORIO || _vetaAnnotAcessorio == null)
            {
                return;
            }
            if (_telObstTagAcessorio.FormasVeto == 0)
            {
                return;
            }
            _telObstTagAcessorio.GulosoSemAlternativa++;
            // At most 32 ids are kept.
            if (_telObstTagAcessorio.IdsGulosoSemAlternativa.Count < 32
                && e != null && e.el != null)
            {
                _telObstTagAcessorio.IdsGulosoSemAlternativa.Add(e.ElId);
            }
        }

        private List<PosicaoCandidataAcessorio>? CorteDuroDeNotaAcessorio(List<PosicaoCandidataAcessorio>? posOk,
                                                                long idEl,
                                                                out int barradas, out bool alarme)
        {
            barradas = 0;
            alarme = false;
            if (posOk == null || posOk.Count == 0)
            {
                return posOk;
            }
            // Counted for every piece that has positions to cut.
            _tetoNotaElementosAcessorio++;
            var ok = new List<PosicaoCandidataAcessorio>(posOk.Count);
            var ruins = new List<PosicaoCandidataAcessorio>();
            for (int i = 0; i < posOk.Count; i++)
            {
                // The cut compares the funnel score, which in graduated mode may differ from the
                // plain score.
                if (NotaFunilAcessorio(posOk[i]) >= TETO_NOTA_DURO_ACESSORIO)
                {
                    ruins.Add(posOk[i]);
                }
                else
                {
                    ok.Add(posOk[i]);
                }
            }
            barradas = ruins.Count;
            _tetoNotaBarradasAcessorio += barradas;
            // If any position is under the ceiling, only those positions are kept.
            if (ok.Count > 0)
            {
                return ok;
            }
            if (ruins.Count == 0)
            {
                return ok;
            }
            // When every position is over the ceiling, the rescue list is sorted by plain score,
            // then distance, then label in ordinal order.
            ruins.Sort((a, b) =>
            {
                int c = a.nota.CompareTo(b.nota);
                if (c != 0) return c;
                c = a.distMm.CompareTo(b.distMm);
                if (c != 0) return c;
                return string.CompareOrdinal(a.rot ?? "", b.rot ?? "");
            });
            // When every position is over the ceiling, the best TETO_NOTA_RESGATE_MAX_ACESSORIO of them
            // (at least 1) are kept, so the piece still gets a tag. An alarm is raised for it.
            int quantos = Math.Min(TETO_NOTA_RESGATE_MAX_ACESSORIO, ruins.Count);
            List<PosicaoCandidataAcessorio> resgate = ruins.GetRange(0, quantos);
            alarme = true;
            _tetoNotaAlarmesAcessorio++;
            // At most 32 alarm ids are kept; the summary prints 12 of them.
            if (_idsAlarmeNotaAcessorio.Count < 32)
            {
                _idsAlarmeNotaAcessorio.Add(idEl);
            }
            LogarAlarmeTetoNotaAcessorio(idEl, ruins.Count, resgate);
            return resgate;
        }

        private void LogarAlarmeTetoNotaAcessorio(long idEl, int quantas,
                                             List<PosicaoCandidataAcessorio> resgate)
        {
            try
            {
                // Reports the best rescued funnel score, or -1 when the rescue list is empty.
                int melhor = resgate.Count > 0 ? NotaFunilAcessorio(resgate[0]) : -1;
                Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "  ⚠️ [ALARME-NOTA] peca {0}: TODAS as {1} posicao(oes) tinham nota >= {2} (o teto duro D-076)" +
                    " - a menor era {3}. Resgatadas as {4} melhores para a peca NAO ficar sem tag." +
                    " Nota assim so vem de PENALIDADE artificial: 10.000 = cabeca sobre anotacao existente," +
                    " 20.000/30.000 = duas e tres, 50.000 = FORA DA VISTA. Se isto aparecer em varias pecas da" +
                    " mesma vista, o suspeito e a MEDICAO DA TAG (cabeca-fantasma: a reserva 40 x 18 mm caindo" +
                    " fora do recorte - ver [MEDIR])",
                    idEl, quantas, TETO_NOTA_DURO_ACESSORIO, melhor, resgate.Count));
            }
            catch
            {
            }
        }

        // ---------------- fronteira: o que o motor de acessórios aceita ----------------

        /// <summary>
        /// Acessório válido para tag? Recusa o aninhado (profundidade &gt; 0) numa peça hidrossanitária
        /// (cfg acessorio_pular_interno_de_louca) ou numa conexão (cfg acessorio_pular_interno_de_conexao),
        /// o aninhado noutro acessório da mesma sigla, a transição que fica com as conexões e o
        /// acessório com marcador de nome.
        /// </summary>
        private bool AlvoLegitimoDeAcessorio(Element el)
        {
            if (el == null) return false;
            int prof;
            // prof is the nesting depth. The root's category matters only for nested accessories.
            var raiz = RaizDaHierarquiaAcessorio(el, out prof);
            long catRaiz = prof > 0 ? CategoriaDeAcessorio(raiz) : 0L;
            // The checks run in a fixed order, and only the first reason that matches is counted.
            if (ACC_PULAR_INTERNO_DE_LOUCA && catRaiz == (long)BuiltInCategory.OST_PlumbingFixtures) { _accRecusadosLouca++; return false; }
            if (ACC_PULAR_INTERNO_DE_CONEXAO && catRaiz == (long)BuiltInCategory.OST_PipeFitting) { _accRecusadosConexao++; return false; }
            if (catRaiz == (long)BuiltInCategory.OST_PipeAccessory)
            {
                string sigla = SiglaDoAcessorio(el);
                // A null sigla never matches the parent's.
                if (sigla != null && sigla == SiglaDoAcessorio(raiz)) { _accRecusadosMesmaSigla++; return false; }
            }
            if (AcessorioEhDominioDoConexoes(el)) { _accRecusadosTransicao++; return false; }
            if (AcessorioTemMarcadorDeNome(el)) { _accRecusadosMarcador++; return false; }
            _accAceitos++;
            return true;
        }

        /// <summary>
        /// O nome da FAMÍLIA ou do TIPO contém uma das palavras da lista
        /// (cfg acessorio_marcador_nome_palavras) → o acessório é recusado.
        /// Só vale com cfg acessorio_pular_marcador_nome ligada.
        /// </summary>
        private bool AcessorioTemMarcadorDeNome(Element el)
        {
            if (!ACC_PULAR_MARCADOR_NOME) return false;
            if (_accMarcadorPalavras == null || _accMarcadorPalavras.Length == 0) return false;
            // Family and type names are normalized and searched for each marker word. A type that
            // cannot be read leaves its name empty.
            string nomeFamilia = NormalizarAcessorio(NomeFamiliaDeAcessorio(el));
            string nomeTipo = "";
            try
            {
                var typeEl = _doc.GetElement(el.GetTypeId());
                if (typeEl != null) nomeTipo = NormalizarAcessorio(typeEl.Name);
            }
            catch { }
            foreach (var palavra in _accMarcadorPalavras)
                if (nomeFamilia.Contains(palavra) || nomeTipo.Contains(palavra)) return true;
            return false;
        }

        /// <summary>
        /// Resumo da fronteira do lote no log: aceitos e recusados por motivo.
        /// </summary>
        private void LogarFronteiraAcessorio()
        {
            try
            {
                BatchLog.Log("  [FRONTEIRA] " + _accAceitos.ToString(CultureInfo.InvariantCulture) + " acessorio(s) aceito(s) | RECUSADOS: "
                    + _accRecusadosLouca.ToString(CultureInfo.InvariantCulture) + " aninhado(s) em peca hidrossanitaria (cfg acessorio_pular_interno_de_louca) + "
                    + _accRecusadosConexao.ToString(CultureInfo.InvariantCulture) + " aninhado(s) em conexao (cfg acessorio_pular_interno_de_conexao) + "
                    + _accRecusadosMesmaSigla.ToString(CultureInfo.InvariantCulture) + " aninhado(s) em acessorio da mesma sigla + "
                    + _accRecusadosTransicao.ToString(CultureInfo.InvariantCulture) + " transicao(oes) do detalhamento de conexoes (cfg acessorio_excluir_transicao) + "
                    + _accRecusadosMarcador.ToString(CultureInfo.InvariantCulture) + " por marcador de nome (cfg acessorio_pular_marcador_nome)");
                // The overlap warning is printed only when _accAvisoSobreposicao is set.
                if (_accAvisoSobreposicao)
                    BatchLog.Log("  [FRONTEIRA] aviso: as conexoes incluem acessorios sem se limitar as transicoes (cfg conexao_incluir_acessorios sem conexao_acessorio_so_transicao) — o mesmo acessorio pode ganhar tag dos dois comandos");
            }
            catch { }
        }

        /// <summary>A haste roteada como polilinha uv: tag → cotovelo → ponta.</summary>
        private static void RoteamentoDaTag(double u, double v, AlvoEntry e, List<(double u, double v)> rota)
        {
            RoteamentoTag r = RoteamentoDaTag(u, v, e);
            rota.Clear();
            rota.Add((u, v));
            // Two points for a straight route, three for a bent one.
            if (!r.reto) rota.Add((r.cotU, r.cotV));
            rota.Add((r.uFim, r.vFim));
        }

        /// <summary>
        /// Depois da disposição em blocos (TentarBlocosAcessorio): as tags que os blocos lançaram
        /// entram no mapa de obstáculos dos acessórios que restam para o motor.
        /// </summary>
        private void EnriquecerIdentidadeAcessorio(List<AlvoEntry> entries)
        {
            // The map is rebuilt from every tag in the view, so tags just placed by the blocks
            // become obstacles.
            MapearObstaculos(OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view).ToList());
        }
    }
}
