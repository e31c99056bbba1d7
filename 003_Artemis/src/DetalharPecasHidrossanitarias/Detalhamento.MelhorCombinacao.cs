/*
 * Searches for the lowest-cost combination of tag positions for one component of mutually
 * conflicting tags, then corrects and reports how a leader's first segment leaves its text box.
 * BuscarMelhorCombinacaoPeca orders the members and collects each one's live candidates with
 * per-level minimum costs. It seeds an incumbent and runs a recursive depth-first branch-and-bound
 * with conflict checks, forward checking and node and time budgets. It returns the result indexed
 * by member. AplicarSaidaRealPeca moves a leader elbow and accumulates the shared _saida*
 * counters, which ResumoSaidaRealPeca reads, so the summary reflects only the calls made before
 * it.
 */
#region Usings

using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

#endregion Usings

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        #region Busca do conjunto de soluções aceitáveis (ET.13-PECA aba P)

        /// <returns>combinação (índice no leque) por MEMBRO, ou null se nenhuma completa foi achada dentro do orçamento.</returns>
        private int[] BuscarMelhorCombinacaoPeca(List<int> comp, List<EscolhaPecaNego> cols, bool[][] viva,
            int[] win, Func<int, int, int, int, bool> aresta, bool exigirLivre, int orcamento,
            int[] seed, RelogioMotor swCluster, int msTeto, out bool livre, out int violacoes, out bool estourou,
            int rankMax = int.MaxValue, int novo = -1, int membroNovo = -1, bool logar = true, EstatisticaBuscaNegoPeca estat = null,
            DominioBitsNego bitsFc = null, SondaClusterNego sonda = null)
        {
            // Arrays passed in (comp, win, viva, seed) are indexed by member, while cand, the
            // per-level minimums, assign and melhor are indexed by search depth; ordem maps depth
            // to member.
            int k = comp.Count;
            SecaoNegoPeca abortoBusca = _tsCtxNegoPeca?.Secao;
            // CANDIDATAS VIVAS respeitando o rankMax.
            // REALOCAÇÃO (membroNovo >= 0): a raiz é DEFINIDA — o MEMBRO DISPARADOR na sua posição do leque, e os
            // demais APENAS os candidatos que NÃO conflitam com ela (forward-checking na RAIZ). CONTAGEM ANTES DA ORDEM:
            // os MEMBROS mais RESTRITOS vêm logo depois do disparador.
            List<int>[] porMembroCand = null;
            // Reallocation path: the triggering member is fixed at index novo. Members before it
            // may take only indices below novo and members after it up to novo inclusive, capped
            // by win and rankMax. Only candidates that are alive and have no edge with the trigger
            // are kept. Example: novo=3 gives indices 0..2 before the trigger and 0..3 after it.
            if (membroNovo >= 0 && novo >= 0)
            {
                porMembroCand = new List<int>[k];
                for (int i = 0; i < k; i++)
                {
                    List<int> candMembro = new List<int>();
                    if (i == membroNovo)
                    {
                        // The trigger's list holds only novo, and only if novo is inside its
                        // window and alive; otherwise the list is empty and the method returns at
                        // once.
                        if (novo < win[i] && viva[i][novo]) candMembro.Add(novo);
                    }
                    else
                    {
                        int lim = i < membroNovo ? novo : novo + 1;
                        for (int a = 0; a < win[i] && a < lim && a < rankMax; a++)
                            if (viva[i][a] && !aresta(membroNovo, novo, i, a)) candMembro.Add(a);
                    }
                    // A member left with no candidate means no complete combination exists around
                    // this root, so the method returns null without visiting nodes and records the
                    // call as empty.
                    if (candMembro.Count == 0) { estourou = false; livre = false; violacoes = int.MaxValue; if (estat != null) { estat.Chamadas++; estat.Vazias++; estat.UltimaPorTempo = false; estat.UltimaPorT4 = false; } return null; }  // esta realocação NÃO tem o que tentar
                    porMembroCand[i] = candMembro;
                }
            }
            // General path: members are sorted by how many entries of their whole viva row are
            // true, not limited by window or rankMax.
            int[] ordem;
            if (membroNovo >= 0 && novo >= 0)
            {
                // The trigger goes to depth 0 and the rest follow fewest-candidates-first, with
                // ties broken by column id so the order is repeatable.
                IOrderedEnumerable<int> em = Enumerable.Range(0, k)
                    .Where(m => m != membroNovo)
                    .OrderBy(m => porMembroCand[m].Count)
                    .ThenBy(m => cols[comp[m]].id);
                ordem = new[] { membroNovo }.Concat(em).ToArray();
            }
            else
                ordem = Enumerable.Range(0, k).OrderBy(m => viva[m].Count(x => x)).ThenBy(m => cols[comp[m]].id).ToArray();   // mais restrito primeiro (fail-first), tie-break estável
            // For each depth, cand gets the live indices in ascending order, and the minimums
            // serve as optimistic per-level costs for the bound. An empty level contributes 0 to
            // the bound.
            int[][] cand = new int[k][];
            int[] notaMin = new int[k]; double[] distMin = new double[k]; int[] faixaMin = new int[k]; int[] penalMin = new int[k];
            for (int m = 0; m < k; m++)
            {
                int mem = ordem[m];
                List<int> lst = new List<int>();
                double dmin = double.MaxValue; int fxm = int.MaxValue;
                var leque = cols[comp[mem]].leque;
                int pmin = int.MaxValue;
                foreach (int r in porMembroCand != null ? porMembroCand[mem] : Enumerable.Range(0, Math.Min(win[mem], rankMax)))
                    if (viva[mem][r])
                    {
                        lst.Add(r);
                        PossibilidadeTagPeca s = leque[r];
                        if (s.distMm < dmin) dmin = s.distMm;
                        int fx = FaixaLeaderPeca(s.leaderMm);
                        if (fx < fxm) fxm = fx;
                        int pe = PenalNegoPeca(s);
                        if (pe < pmin) pmin = pe;
                    }
                cand[m] = lst.ToArray();
                notaMin[m] = lst.Count > 0 ? NotaComReguaPeca(leque[lst[0]]) : 0;  // nota da 1ª viva
                distMin[m] = lst.Count > 0 ? dmin : 0.0;
                faixaMin[m] = lst.Count > 0 ? fxm : 0;
                penalMin[m] = lst.Count > 0 ? pmin : 0;                                          // menor penalidade de giro entre as vivas
            }
            // Suffix bounds: suf[m] sums the minimums of depths m..k-1, and sufMaxFaixa takes
            // their maximum; index k is 0. Example: notaMin [2,5,1] gives sufNota [8,6,1,0].
            int[] sufNota = new int[k + 1], sufPenal = new int[k + 1]; double[] sufDist = new double[k + 1]; int[] sufMaxFaixa = new int[k + 1], sufSomaFaixa = new int[k + 1]; // sufixos
            for (int m = k - 1; m >= 0; m--) { sufNota[m] = sufNota[m + 1] + notaMin[m]; sufDist[m] = sufDist[m + 1] + distMin[m]; sufMaxFaixa[m] = Math.Max(sufMaxFaixa[m + 1], faixaMin[m]); sufSomaFaixa[m] = sufSomaFaixa[m + 1] + faixaMin[m]; sufPenal[m] = sufPenal[m + 1] + penalMin[m]; }

            // Bit masks are built only when bitsFc is given and a conflict-free result is
            // required; otherwise conflicts are tested by calling aresta pair by pair.
            ulong[][] mascCand = (bitsFc != null && exigirLivre) ? bitsFc.MascarasDasCandidatas(cand, ordem) : null; // máscaras das candidatas, UMA vez por componente
            int[] assign = new int[k];
            // The incumbent starts at MaxValue sentinels so the first complete combination always
            // replaces it.
            int[] melhor = null; int melhorViol = int.MaxValue; int melhorNota = int.MaxValue; int melhorPenal = int.MaxValue; int melhorMaxFx = int.MaxValue; int melhorSomaFx = int.MaxValue; double melhorDist = double.MaxValue; // incumbente: menor custo combinado
            long nos = 0; bool blew = false; bool blewTempo = false;
            long chkRelogioNego = 0;  // poll do relógio por candidata
            long combCompletas = 0, podaConflito = 0, podaCusto = 0, podaBeco = 0;  // PODA: decisões rejeitadas contadas por tipo (diagnóstico, sem mudar comportamento)
            // The seed is checked by member but stored by depth, hence seed[ordem[m]]. It is taken
            // with zero violations, and its edges are not tested here.
            if (seed != null)            // SALTO: semeia o incumbente com uma combinação viável conhecida, para a poda por custo cortar a árvore cedo
            {
                // an, ad and apm sum nota, distance and penalty; afm keeps the largest leader band
                // and asf sums the bands.
                int an = 0; double ad = 0; int afm = 0, asf = 0, apm = 0; bool okS = true;
                for (int m = 0; m < k && okS; m++)
                {
                    if (seed[m] < 0 || seed[m] >= win[m] || !viva[m][seed[m]]) { okS = false; break; }  // a semente tem de ser viva e dentro da janela
                    PossibilidadeTagPeca s = cols[comp[m]].leque[seed[m]];
                    an += NotaComReguaPeca(s); ad += s.distMm;
                    apm += PenalNegoPeca(s);
                    int fx = FaixaLeaderPeca(s.leaderMm);
                    if (fx > afm) afm = fx;
                    asf += fx;
                }
                // If any seed entry is out of window or dead, the incumbent stays empty and the
                // first completion found sets the bound.
                if (okS) { melhorViol = 0; melhorNota = an; melhorDist = ad; melhorPenal = apm; melhorMaxFx = afm; melhorSomaFx = asf; melhor = new int[k]; for (int m = 0; m < k; m++) melhor[m] = seed[ordem[m]]; if (sonda != null) sonda.MelhoriaFallback("guloso", swCluster?.ElapsedMilliseconds ?? 0, nos, melhorViol, CustoT0Peca(an, apm, afm, asf, ad)); }
            }
            // T4: orçamento EFETIVO da subbusca; sem parada por rendimento vale o orçamento informado.
            bool sementeValidaT4 = melhor != null;
            var paradaT4 = estat?.T4;
            long nosAntesT4 = estat?.Nos ?? 0;
            // nosAntesT4 is the node count already in estat from earlier searches. Without a T4
            // stop, the effective budget is simply orcamento.
            long orcEf = paradaT4 != null ? paradaT4.OrcamentoDaSubBusca(orcamento, nosAntesT4, sementeValidaT4) : orcamento;
            bool blewT4 = false;
            int tickFino = Environment.TickCount;  // contador fino do teto de tempo do cluster
            // Declared as null first so the lambda can call itself. t is the depth; the other
            // arguments are the costs accumulated over depths 0..t-1.
            Action<int, int, int, int, int, int, double> dfs = null;
            dfs = (t, viol, nota, penal, maxFx, somaFx, dist) =>
            {
                // Once blew is set, each frame returns as soon as its child returns, unwinding the
                // whole recursion.
                if (blew) return;
                if ((nos & 0xFFF) == 0) { Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado(); Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso(); }  // a cada 4096 nós: atende o Cancelar e pulsa o efeito de progresso
                if (RelogioMotor.EstourouFino(nos, ref tickFino, swCluster, msTeto)) { blew = true; blewTempo = true; return; }   // TETO de tempo pontual
                // A coarser check every 65536 nodes also covers elapsed time and the section's
                // abort flag.
                if ((nos & 0xFFFF) == 0 && (swCluster != null && swCluster.ElapsedMilliseconds > msTeto || (abortoBusca?.Aborto ?? false))) { blew = true; blewTempo = true; return; }
                swCluster?.Passo();
                // When paradaT4 is null, orcEf equals orcamento, so the hard limit below always
                // stops first and CruzarNaBusca is reached only with a T4 stop present. After T4
                // lets the search continue, the budget is raised to orcamento.
                if (++nos > orcEf)
                {  // orçamento efetivo ESGOTADO: a parada por rendimento (T4) decide se segue até a base
                    if (nos > orcamento) { blew = true; return; }   // base rígida de segurança
                    orcEf = orcamento;
                    if (paradaT4.CruzarNaBusca(nosAntesT4 + nos, swCluster?.ElapsedMilliseconds ?? 0,
                        ParadaRendimentoNego.PorMembro(melhor, ordem)))
                    { blew = true; blewT4 = true; return; }
                }
                // All members are assigned. viol grows only in the violation-counting mode; with
                // exigirLivre, conflicting candidates never reach here.
                if (t == k)
                {
                    combCompletas++;
                    if (CmpCustoNegoPeca(viol, nota, penal, maxFx, somaFx, dist, melhorViol, melhorNota, melhorPenal, melhorMaxFx, melhorSomaFx, melhorDist) < 0)
                    {
                        melhorViol = viol; melhorNota = nota; melhorPenal = penal; melhorMaxFx = maxFx; melhorSomaFx = somaFx; melhorDist = dist;
                        melhor = (int[])assign.Clone();
                        if (sonda != null) sonda.MelhoriaFallback("busca", swCluster?.ElapsedMilliseconds ?? 0, nos, viol, CustoT0Peca(nota, penal, maxFx, somaFx, dist));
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
                    var c = leque[i]; int fx = FaixaLeaderPeca(c.leaderMm);
                    // Costs of the partial assignment including candidate i at this depth.
                    int notaNoGuarda = nota + NotaComReguaPeca(c), penalNoGuarda = penal + PenalNegoPeca(c), maxNoGuarda = Math.Max(maxFx, fx), somaNoGuarda = somaFx + fx;
                    double distNoGuarda = dist + c.distMm;
                    // Cost pruning applies once an incumbent exists, and in counting mode only
                    // while viol equals the incumbent's. Current cost plus the suffix minimums of
                    // the remaining depths is compared with the incumbent. A result of zero or
                    // more means this branch cannot do strictly better.
                    if (melhor != null && (exigirLivre || viol == melhorViol))
                    {
                        if (CmpCustoNegoPeca(viol, notaNoGuarda + sufNota[t + 1], penalNoGuarda + sufPenal[t + 1], Math.Max(maxNoGuarda, sufMaxFaixa[t + 1]), somaNoGuarda + sufSomaFaixa[t + 1], distNoGuarda + sufDist[t + 1], melhorViol, melhorNota, melhorPenal, melhorMaxFx, melhorSomaFx, melhorDist) >= 0)
                        {
                            podaCusto++;
                            int notaLim = notaNoGuarda + sufNota[t + 1], penalLim = penalNoGuarda + sufPenal[t + 1], maxFxLim = Math.Max(maxNoGuarda, sufMaxFaixa[t + 1]);
                            bool piorQueMelhor = notaLim > melhorNota
                                || (notaLim == melhorNota && (penalLim > melhorPenal || (penalLim == melhorPenal && maxFxLim > melhorMaxFx)));
                            // In free mode, if the bound is already worse on nota, then penalty,
                            // then maximum band, and the member's iaOrdem is not 2, the rest of
                            // this level's candidates are dropped instead of skipped one by one.
                            if (exigirLivre && piorQueMelhor && cols[comp[ordem[t]]].iaOrdem != 2) return;   // encerra as candidatas restantes deste nível
                            continue;
                        }
                    }
                    int viol2 = viol;
                    bool choca = false;
                    // Without masks: in free mode any conflict rejects the candidate. In counting
                    // mode each conflict adds one to viol2, and the candidate is rejected only
                    // when viol2 exceeds melhorViol. Example: melhorViol=1 and two conflicts give
                    // viol2=2, so it is rejected.
                    if (mascCand != null) choca = bitsFc.Choca(t, ordem, assign, i, aresta); // conflito com os já atribuídos, por bits
                    else for (int p = 0; p < t; p++) if (aresta(ordem[p], assign[p], ordem[t], i)) { if (exigirLivre) { choca = true; break; } if (++viol2 > melhorViol) { choca = true; break; } }
                    if (choca) { podaConflito++; continue; }   // decisão rejeitada por conflito
                    assign[t] = i;
                    // Forward checking after assignment: every later depth must keep at least one
                    // candidate compatible with all assigned depths. A negative result means the
                    // time limit was hit, and zero means a dead end.
                    if (exigirLivre && mascCand != null)       // FORWARD-CHECKING POR BITS: uma máscara por domínio
                    {
                        int protegido = bitsFc.ForwardCheck(t, k, ordem, assign, cand, mascCand, aresta,
                            ref chkRelogioNego, swCluster, msTeto);
                        if (protegido < 0) { blew = true; blewTempo = true; return; }   // ESTOUROU o teto de tempo
                        if (protegido == 0) { podaBeco++; continue; }                   // decisão rejeitada por beco sem saída
                    }
                    else if (exigirLivre)   // sem máscaras: FORWARD-CHECKING por chamada de aresta
                    {
                        // The same check by direct aresta calls: each later depth p needs some
                        // candidate with no edge to any of depths 0..t.
                        bool becoSemSaida = false;
                        for (int p = t + 1; p < k && !becoSemSaida; p++)
                        {
                            bool temFuturo = false;
                            foreach (int ct in cand[p])
                            {
                                if ((++chkRelogioNego & 0xFFF) == 0 && swCluster != null && swCluster.ElapsedMilliseconds > msTeto) { blew = true; blewTempo = true; return; }   // poll do relógio no beco-sem-saída
                                bool svN2 = true;
                                for (int p2 = 0; p2 <= t && svN2; p2++) if (aresta(ordem[p2], assign[p2], ordem[p], ct)) svN2 = false;
                                if (svN2) { temFuturo = true; break; }
                            }
                            if (!temFuturo) becoSemSaida = true;   // nem na melhor das hipóteses dá para livrar todo mundo
                        }
                        if (becoSemSaida) { podaBeco++; continue; }
                    }
                    dfs(t + 1, viol2, notaNoGuarda, penalNoGuarda, maxNoGuarda, somaNoGuarda, distNoGuarda);
                    if (blew) return;
                }
            };
            // Starts at depth 0 with all accumulated costs zero.
            dfs(0, 0, 0, 0, 0, 0, 0.0);
            bitsFc?.Descarregar();
            // Completed combinations go to the per-thread context when one exists, otherwise to
            // SomarCombinacoesNegoPeca.
            if (combCompletas > 0)  // SOMAR as completas deste componente no acumulador do cluster
            {
                var ctxC = _tsCtxNegoPeca;
                if (ctxC != null) ctxC.Combinacoes += combCompletas; else SomarCombinacoesNegoPeca(combCompletas);
            }
            if (estat != null)  // estatísticas desta busca no acumulador do chamador
            {
                estat.Chamadas++; estat.Nos += nos; estat.Completas += combCompletas;
                estat.PodaConflito += podaConflito; estat.PodaCusto += podaCusto; estat.PodaBeco += podaBeco;
                // blewTempo and blewT4 are only set together with blew, so at most one reason is
                // reported as true for a stopped search.
                estat.UltimaPorTempo = blew && blewTempo; estat.UltimaPorT4 = blew && blewT4;
                if (blew) estat.Truncadas++;
            }
            // The logged reason is time first, then T4, and otherwise the node budget.
            if (blew && logar) NegLogPeca($"  [NEGOCIA-PECA] busca {(exigirLivre ? "LIVRE" : "menos-violacoes")} encerrada: {(blewTempo ? $"TETO DE TEMPO ({msTeto} ms)" : blewT4 ? "PARADA POR RENDIMENTO (T4, nego_parada_modo=ligado)" : $"ORCAMENTO DE NOS ({orcamento:N0})")} apos {nos:N0} no(s), {combCompletas:N0} combinacao(oes) completa(s) — {(melhor == null ? "NENHUMA combinacao completa (ausencia NAO provada)" : "segue a MELHOR achada ate aqui (pode nao ser a otima)")}");
            estourou = blew;
            // livre is true only for a found combination with zero violations; violacoes is
            // MaxValue when nothing was found.
            livre = melhor != null && melhorViol == 0;
            violacoes = melhor != null ? melhorViol : int.MaxValue;
            if (melhor == null) return null;
            // Converts depth order back to member order. Example: ordem [2,0,1] and melhor [5,7,9]
            // give [7,9,5].
            var emMembro = new int[k];                 // devolve por MEMBRO
            for (int m = 0; m < k; m++) emMembro[ordem[m]] = melhor[m];
            return emMembro;
        }
        #endregion Busca do conjunto de soluções aceitáveis (ET.13-PECA aba P)

        private void LogNegociacaoDesligadaPeca()
        {
            // Reports that negotiation is off by configuration.
            NegLogPeca("  [NEGOCIA-PECA] DESLIGADA (cfg peca_negociacao=false) — cada tag ficou na escolha GULOSA SEQUENCIAL do motor (a 1a do leque que nao cruzava leader ja posto). Sem clusters, sem re-arranjo. Ligar com peca_negociacao=true.");
        }

        private void LogNegociacaoSemMotorPeca()
        {
            // Reports that negotiation has no effect because the sweep engine that produces the
            // candidate fans is off.
            NegLogPeca($"  [NEGOCIA-PECA] INERTE — o motor de varredura esta DESLIGADO (peca_motor_varredura=false), entao nao existe leque para negociar. O caminho guloso ET.06->ET.07->ET.08->ET.08b decidiu tudo, e o ET.08b garantiu a nao-sobreposicao. cfg peca_negociacao={(NEGOCIACAO_PECA ? "true" : "false")} (sem efeito neste modo).");
        }

        /// <summary>Desvio, em graus, do segmento (sx,sy)→(cx,cy) em relação ao eixo ortogonal mais próximo (0 = horizontal ou vertical, 45 = diagonal).</summary>
        private static double DesvioOrtogonalGraus(double sx, double sy, double cx, double cy)
        {
            // Both deltas are absolute, so the atan2 angle lies in 0..90 and is folded to the
            // nearer axis. Example: du=10, dv=1 gives about 5.71°, and equal deltas give 45. A
            // zero-length segment returns 0.
            double du = Math.Abs(cx - sx);
            double dv = Math.Abs(cy - sy);
            if (du <= 0.0 && dv <= 0.0) return 0.0;
            double graus = Math.Atan2(dv, du) * 180.0 / Math.PI;
            return Math.Min(graus, 90.0 - graus);
        }

        /// <summary>Faz o 1º segmento do leader sair da borda REAL da caixa de texto (deslocada por offU/offV) e acumula o desvio da ortogonal antes e depois.</summary>
        private void AplicarSaidaRealPeca(AlvoEntry e, double offU, double offV, double halfU, double halfV, ref double uCot, ref double vCot)
        {
            // Every call counts as a candidate, including degenerate ones, which return before
            // adding any degrees and so lower the averages in the summary.
            _saidaCandidatas++;
            double du = Math.Abs(uCot - e.uTag);
            double dv = Math.Abs(vCot - e.vTag);
            if (du <= 0.0 && dv <= 0.0) { _saidaDegenerada++; return; }
            // Ties (du == dv) are treated as a vertical first segment.
            bool horizontal = du > dv;   // 1º segmento HORIZONTAL: a correção é no eixo V
            double offEixo = horizontal ? offV : offU;
            double saidaU, saidaV;       // ponto de saída real na borda da caixa de texto
            // The exit point is the center of the box, shifted by offU/offV, moved by half its
            // width or height toward the side facing the elbow.
            if (horizontal)
            {
                saidaV = e.vTag + offV;
                saidaU = e.uTag + offU + (uCot >= e.uTag ? halfU : -halfU);
            }
            else
            {
                saidaU = e.uTag + offU;
                saidaV = e.vTag + offV + (vCot >= e.vTag ? halfV : -halfV);
            }
            double antes = DesvioOrtogonalGraus(saidaU, saidaV, uCot, vCot);
            _saidaGrausAntes += antes;
            if (antes > _saidaPiorAntes) _saidaPiorAntes = antes;
            if (antes >= 1.0) _saidaAcima1Antes++;
            // With the feature off, or an offset on the correcting axis below the threshold, the
            // "before" deviation is also counted as "after", so both averages cover the same
            // calls. _saidaSemOffset counts only when the feature is on.
            if (!LEADER_SAIDA_REAL_PECA || Math.Abs(offEixo) < MmP(SAIDA_REAL_EPS_MM_PECA))
            {
                if (LEADER_SAIDA_REAL_PECA) _saidaSemOffset++;
                _saidaGrausDepois += antes;
                if (antes > _saidaPiorDepois) _saidaPiorDepois = antes;
                if (antes >= 1.0) _saidaAcima1Depois++;
                return;
            }
            // Horizontal case: the elbow moves to UToque and aligns its V with the box center.
            // Vertical case: U is aligned with the box center and V moves to VToque.
            if (horizontal)
            {
                uCot = e.UToque;
                vCot = e.vTag + offV;
                _saidaCorrigidasV++;
            }
            else
            {
                uCot = e.uTag + offU;
                vCot = e.VToque;
                _saidaCorrigidasU++;
            }
            // The elbow moved, so the exit side on the segment's axis is chosen again.
            if (horizontal)
                saidaU = e.uTag + offU + (uCot >= e.uTag ? halfU : -halfU);
            else
                saidaV = e.vTag + offV + (vCot >= e.vTag ? halfV : -halfV);
            double depois = DesvioOrtogonalGraus(saidaU, saidaV, uCot, vCot);
            _saidaGrausDepois += depois;
            if (depois > _saidaPiorDepois) _saidaPiorDepois = depois;
            if (depois >= 1.0) _saidaAcima1Depois++;
        }

        private string ResumoSaidaRealPeca()
        {
            string estado = LEADER_SAIDA_REAL_PECA ? "LIGADA" : "DESLIGADA";
            // With no candidates the averages would divide by zero, so a fixed message is returned
            // instead.
            if (_saidaCandidatas == 0)
                return "  [SAIDA-PECA] " + estado + ", 0 tag(s) com rota do motor nesta vista — todas cairam no leader CLASSICO (que ja sai do centro visual e nasce alinhado), ou o motor nao rodou. Nao e o conserto que zerou.";
            // Averages divide by every candidate call, including degenerate ones that added
            // nothing to the sums.
            double mediaAntes = _saidaGrausAntes / _saidaCandidatas;
            double mediaDepois = _saidaGrausDepois / _saidaCandidatas;
            return string.Format("  [SAIDA-PECA] {0} | {1} tag(s) com rota do motor: {2} corrigida(s) no eixo V (1o segmento HORIZONTAL), {3} no eixo U (1o segmento VERTICAL), {4} sem offset (< {5:F3}mm de folha), {6} degenerada(s) | DESVIO da ortogonal: media {7:F3}° -> {8:F3}°, pior {9:F2}° -> {10:F2}°, acima de 1°: {11} -> {12} | a caixa de texto NAO comeca no TagHeadPosition — cfg peca_leader_saida_real",
                estado, _saidaCandidatas, _saidaCorrigidasV, _saidaCorrigidasU, _saidaSemOffset, SAIDA_REAL_EPS_MM_PECA, _saidaDegenerada,
                mediaAntes, mediaDepois, _saidaPiorAntes, _saidaPiorDepois, _saidaAcima1Antes, _saidaAcima1Depois);
        }
    }
}
