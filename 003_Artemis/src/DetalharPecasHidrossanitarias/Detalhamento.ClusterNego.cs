/*
 * Negotiates one option index per member for a cluster of pieces whose option lists can clash,
 * aiming for a combination in which no pair conflicts. It widens a window over each member's
 * option list until a conflict-free combination stops improving or the whole list is covered. Each
 * round prunes the window by arc consistency through one memoized pairwise conflict test, seeds
 * greedily and runs BuscarMelhorCombinacaoPeca, ranking free results with CmpCustoNegoPeca. When
 * the pair or time budget runs out, or a free combination is proven absent over the full lists, it
 * settles for the fewest violations. The chosen indices are written into idx and the number of
 * changed members is returned and logged.
 */
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Artemis.Core;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Returns how many members changed index in idx. paresTestados is read as the running pair
        /// count and written back with this cluster's new pairs added. terminal is set only when a
        /// free combination was proven absent over the full lists, and esgotado only when a budget
        /// overrun left no free one. comp holds positions in cols and idx, while melhor, win2, viva
        /// and memo are all indexed by position t in comp.
        /// </summary>
        int ResolverClusterNegociacaoPeca(List<EscolhaPecaNego> cols, List<int> comp, int[] idx,
            ref long paresTestados, long msRestanteVista, out bool terminal, out bool esgotado)
        {
            terminal = false; esgotado = false;
            int k = comp.Count;
            Artemis.BackEnd.Detalhamento.RelogioMotor cron = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego("peca",k);
            // Snapshot so the final log reports only the pairs tested for this cluster.
            long paresIn = paresTestados;
            AplicarReguaNoClusterPeca(cols, comp, idx);
            // Longest option list in the cluster, measured after the ruler is applied; once win
            // reaches it, the window covers every option of every member.
            int maxLq = 0;
            for (int t = 0; t < k; t++)
                maxLq = Math.Max(maxLq, cols[comp[t]].leque.Count);
            // The first window is the configured step, at least 1; a member with fewer options
            // than win uses all of them (see win2).
            int win = Math.Max(1, NEGO_JANELA_PECA);
            int[] melhor = null;          // membro -> indice da opcao no leque
            bool resolvido = false, esc = false;
            int violBest = 0;
            // Budget handed to BuscarMelhorCombinacaoPeca; it is never below PESO_CONFLITO_TAG and
            // only grows, by doubling when the full lists give no proof.
            int orcamento = Math.Max(PESO_CONFLITO_TAG, NEGO_ORCAMENTO_PECA);
            // Time cap grows with members beyond four: k = 6 gives NEGO_MS_CLUSTER_PECA plus two
            // times NEGO_MS_POR_TAG_PECA, while k of 4 or less gets the base alone.
            int capPorCluster = NEGO_MS_CLUSTER_PECA + Math.Max(0, k - 4) * NEGO_MS_POR_TAG_PECA;
            Artemis.BackEnd.Detalhamento.RelogioMotor.ContextoNego("peca", k);
            if (capPorCluster > NEGO_MS_TETO_ABS_PECA) capPorCluster = NEGO_MS_TETO_ABS_PECA;
            // When less than 200 ms remain for the view, the cap becomes 200 ms rather than the
            // smaller remaining time.
            if (capPorCluster > msRestanteVista) capPorCluster = (int)Math.Max(200, msRestanteVista);
            // Melhor combinacao LIVRE achada ate agora e seu custo; sem livre, a janela
            // ALARGA ate o universo inteiro.
            int[] melhorFaixa = null;
            // Cost of the incumbent free combination, kept in the same fields CmpCustoNegoPeca
            // compares.
            int melhorFaixaNota = int.MaxValue, melhorFaixaMaior = int.MaxValue,
                melhorFaixaSomaF = int.MaxValue, melhorFaixaAderPen = int.MaxValue;
            double melhorFaixaDist = double.MaxValue;
            // Memo de pares ja julgados, por (membro a, membro b), mantido ATRAVES dos
            // alargamentos de janela: evita re-testar os mesmos pares.
            var memo = new Dictionary<long, byte>[k, k];
            long pares = paresTestados;
            // The pair budget counts only uncached tests and is relative to the count on entry: at
            // least 50,000 new pairs, or the smaller of the two configured limits if that is
            // larger.
            long tetoPares = pares + Math.Max(50000L, Math.Min(NEGO_ORC_PARES_PECA, NEGO_MEMO_MAX_PECA));
            bool paresEstourados = false;
            long chamadasAresta = 0;
            // aresta(ma, pa, mb, pb) tells whether option pa of member ma clashes with option pb
            // of member mb; the seed and search helpers receive this same lambda, so they share
            // its memo and pair count.
            Func<int, int, int, int, bool> aresta = (ma, pa, mb, pb) =>
            {
                // Cancellation is checked once every 16,384 calls, since the mask keeps the low 14
                // bits.
                if ((++chamadasAresta & 16383) == 0) Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                // Swapping makes (a, b) and (b, a) land in the same cache cell.
                if (ma > mb) { var tm = ma; ma = mb; mb = tm; var tp = pa; pa = pb; pb = tp; }
                var cache = memo[ma, mb] ?? (memo[ma, mb] = new Dictionary<long, byte>());
                // Packs both option indices: with 10 options for member mb, pa = 2 and pb = 3 give
                // key 23.
                long kk = (long)pa * cols[comp[mb]].leque.Count + pb;
                if (cache.TryGetValue(kk, out byte r)) return r == 1;
                // Only cache misses count; going over the cap raises a flag that halts the pruning
                // loops and sends the round to the budget branch, but the current test still
                // completes.
                pares++;
                if (pares > tetoPares) paresEstourados = true;
                bool ch = NegoChoquePeca(cols[comp[ma]].leque[pa], cols[comp[ma]].entry,
                                         cols[comp[mb]].leque[pb], cols[comp[mb]].entry);
                // Stored as 1 for a clash and 2 for free.
                cache[kk] = (byte)(ch ? 1 : 2);
                return ch;
            };
            // Each pass handles one window size; every exit is a break that first sets melhor,
            // possibly to a null search result, and the flags.
            while (true)
            {
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                // Poda por consistencia: uma opcao MORRE se, para algum outro membro, toda
                // opcao viva dele conflita com ela.
                var win2 = new int[k];
                for (int t = 0; t < k; t++) win2[t] = Math.Min(win, cols[comp[t]].leque.Count);
                var viva = new bool[k][];
                for (int t = 0; t < k; t++)
                {
                    viva[t] = new bool[win2[t]];
                    for (int j = 0; j < win2[t]; j++) viva[t][j] = true;
                }
                // The sweep repeats until a full pass removes nothing, a member runs out of
                // options, or the pair budget is hit.
                bool mudouV = true; bool existeLivre = true;
                while (mudouV && existeLivre && !paresEstourados)
                {
                    mudouV = false;
                    for (int t = 0; t < k && existeLivre && !paresEstourados; t++)
                    {
                        // Past the time cap a sweep stops early; the next sweep then removes
                        // nothing and ends the loop, and the check below takes the budget branch.
                        if (cron.ElapsedMilliseconds > capPorCluster) break;
                        int sobram = 0;
                        for (int j = 0; j < win2[t] && !paresEstourados; j++)
                        {
                            if (!viva[t][j]) continue;
                            bool ok = true;
                            for (int u = 0; u < k && ok; u++)
                            {
                                if (u == t) continue;
                                bool algumLivre = false;
                                for (int l = 0; l < win2[u] && !algumLivre; l++)
                                    if (viva[u][l] && !aresta(t, j, u, l)) algumLivre = true;
                                ok = algumLivre;
                            }
                            if (!ok) { viva[t][j] = false; mudouV = true; }
                            else sobram++;
                        }
                        // A member with no surviving option means no free combination exists in
                        // this window.
                        if (sobram == 0) existeLivre = false;
                    }
                }
                if (paresEstourados || cron.ElapsedMilliseconds > capPorCluster)
                {
                    // orçamento estourou — SE ja achou combinacao LIVRE, devolve-a (nao zera!)
                    if (melhorFaixa != null) { melhor = melhorFaixa; resolvido = true; violBest = 0; esc = true; break; }
                    // Senao, busca curta (teto reduzido) pela melhor combinacao possivel na janela.
                    var viva2 = new bool[k][];
                    for (int t = 0; t < k; t++)
                    {
                        viva2[t] = new bool[win2[t]];
                        for (int j = 0; j < win2[t]; j++) viva2[t][j] = true;
                    }
                    var cronSo = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
                    // The short search runs on its own clock, since cron may already be past the
                    // cap, with the cap divided by PESO_CONFLITO_FISICO and never below 500 ms.
                    int capSo = Math.Max(500, capPorCluster / PESO_CONFLITO_FISICO);
                    var seed2L = SeedGulosoLivrePeca(comp, cols, viva2, win2, aresta);
                    melhor = BuscarMelhorCombinacaoPeca(comp, cols, viva2, win2, aresta, false,
                                 orcamento, seed2L, cronSo, capSo, out resolvido, out violBest, out _);
                    esc = true;       // orcamento/teto estourado
                    esgotado = !resolvido;   // sem combinacao livre achada
                    break;
                }
                // Algum membro sem opcao viva => ausencia de combinacao LIVRE PROVADA na janela.
                bool provado = !existeLivre;
                // Busca exata na janela atual: se acha combinacao LIVRE de custo menor, guarda-a
                // e continua alargando.
                bool provouLivre = false;
                bool melhorou = false;
                if (existeLivre)
                {
                    // The incumbent seeds the search; its indices stay inside any wider window.
                    // Without an incumbent the greedy seed over the pruned flags is used, which
                    // may be null.
                    var seed3 = melhorFaixa ?? SeedGulosoLivrePeca(comp, cols, viva, win2, aresta);
                    var mPoda = BuscarMelhorCombinacaoPeca(comp, cols, viva, win2, aresta, true,
                                 orcamento, seed3, cron, capPorCluster,
                                 out resolvido, out violBest, out bool estouroPoda);
                    if (mPoda != null && resolvido)
                    {
                        // Costs of the free combination, summed over members except fMaior, which
                        // keeps the largest leader band; violations are 0 on both sides of the
                        // comparison below.
                        int fNota = 0; double fDist = 0; int fMaior = 0; int fSomaF = 0;
                        int fAderPen = 0;
                        for (int ct = 0; ct < k; ct++)
                        {
                            var o = cols[comp[ct]].leque[mPoda[ct]];
                            fNota += NotaComReguaPeca(o); fDist += o.distMm;
                            fAderPen += PenalNegoPeca(o);
                            int f = FaixaLeaderPeca(o.leaderMm); if (f > fMaior) fMaior = f; fSomaF += f;
                        }
                        // Only a strictly cheaper combination replaces the incumbent; a tie keeps
                        // the earlier one and leaves melhorou false, which ends the widening.
                        if (melhorFaixa == null || CmpCustoNegoPeca(0, fNota, fAderPen, fMaior, fSomaF, fDist,
                                0, melhorFaixaNota, melhorFaixaAderPen, melhorFaixaMaior, melhorFaixaSomaF, melhorFaixaDist) < 0)
                        {
                            melhorFaixaNota = fNota; melhorFaixaDist = fDist;
                            melhorFaixaMaior = fMaior; melhorFaixaSomaF = fSomaF; melhorFaixaAderPen = fAderPen;
                            melhorFaixa = mPoda;
                            melhorou = true;
                            NegLogPeca($"  [NEGOCIA-PECA] cluster [{string.Join(",", comp.Select(c => cols[c].id))}] janela {win}: combinacao LIVRE -> nota {fNota}, maior faixa {fMaior} (<{(fMaior + 1) * 5.0:F0}mm), dist {fDist:F1}mm; CONTINUA alargando");
                        }
                        provouLivre = true;
                    }
                    provado = !estouroPoda;   // busca terminou dentro do orcamento
                }
                // Reached when the window covers the longest list, including a first window
                // already larger than it.
                if (win >= maxLq)
                {
                    // teto do universo: se ja temos combinacao LIVRE, DEVOLVE-A (nao zera).
                    if (melhorFaixa != null)
                    {
                        melhor = melhorFaixa; resolvido = true; violBest = 0;
                        break;
                    }
                    // SO e ausencia PROVADA se a busca da ultima rodada TERMINOU dentro do orçamento.
                    // Se estourou, a rodada NAO provou nada: dobra o orcamento e re-tenta ate PROVAR.
                    if (!provado)
                    {
                        // Doubling stops at int.MaxValue instead of overflowing; the same window
                        // is retried, reusing the memo.
                        orcamento = orcamento >= int.MaxValue / 2 ? int.MaxValue : orcamento * 2;
                        NegLogPeca($"  [NEGOCIA-PECA] cluster [{string.Join(",", comp.Select(c => cols[c].id))}] universo INTEIRO ({win}) sem combinacao livre e SEM prova -> orcamento DOBRADO para {orcamento:N0} nos");
                        continue;
                    }
                    // Esgotamento PROVADO no universo inteiro: melhor de menos violacoes (sobreposicao inevitavel).
                    var vivaF = new bool[k][];
                    // Fresh all-live flags for the final search, as in the budget branch.
                    for (int t = 0; t < k; t++) { vivaF[t] = new bool[win2[t]]; for (int j = 0; j < win2[t]; j++) vivaF[t][j] = true; }
                    var cronF = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
                    int capF = Math.Max(500, capPorCluster / PESO_CONFLITO_FISICO);
                    var seedF = SeedGulosoLivrePeca(comp, cols, vivaF, win2, aresta);
                    melhor = BuscarMelhorCombinacaoPeca(comp, cols, vivaF, win2, aresta, false,
                             orcamento, seedF, cronF, capF, out resolvido, out violBest, out _);
                    // terminal is set only on this proven path; esc stays false, so the log uses
                    // its third wording.
                    terminal = true;
                    break;
                }
                // Com combinacao LIVRE que a janela nao melhorou, encerra com ela.
                if (melhorFaixa != null && !melhorou)
                {
                    melhor = melhorFaixa; resolvido = true; violBest = 0;
                    break;
                }
                // Sem livre: alarga pelo passo da janela. Com livre: passo pos-livre.
                bool inflarJanela = melhorFaixa == null;
                int passo = inflarJanela ? Math.Max(1, NEGO_JANELA_PECA)
                                         : Math.Max(1, NEGO_PASSO_POS_LIVRE_PECA);
                // Example: window 3, step 3 and longest list 8 give 6 and then 8, never more than
                // maxLq.
                int novaWin = Math.Min(maxLq, win + passo);
                if (!provouLivre)
                    NegLogPeca($"  [NEGOCIA-PECA] cluster [{string.Join(",", comp.Select(c => cols[c].id))}] janela {win} sem combinacao livre ({(provado ? "ausencia PROVADA na janela" : "orcamento estourou — ausencia NAO provada")}) -> alarga para {novaWin}");
                win = novaWin;
            }
            // The caller's count advances by every uncached pair tested here, over all rounds.
            paresTestados = pares;
            int mov = 0;
            // Only members whose option index differs are written and counted; a null melhor
            // leaves idx unchanged and returns 0.
            if (melhor != null)
                for (int t = 0; t < k; t++)
                    if (idx[comp[t]] != melhor[t]) { idx[comp[t]] = melhor[t]; mov++; }
            cron.Stop();
            // resolvido is checked first, so a free result reads as free even after a budget exit;
            // violBest of int.MaxValue is shown as -1.
            string decid = resolvido ? $"combinacao LIVRE, {mov} movimento(s)"
                         : esc       ? $"orcamento/teto estourado (esgotamento NAO provado) — aplicada a melhor achada ({(violBest == int.MaxValue ? -1 : violBest)} violacao(oes)), {mov} movimento(s)"
                         : $"SEM combinacao livre no universo inteiro (PROVADO) — aplicada a de menos violacoes ({(violBest == int.MaxValue ? -1 : violBest)}), {mov} movimento(s)";
            // The window shown is capped at maxLq.
            NegLogPeca($"  [NEGOCIA-PECA] cluster [{string.Join(",", comp.Select(c => cols[c].id))}] k={k} janela={Math.Min(win,maxLq)} teto={capPorCluster}ms: {paresTestados - paresIn} par(es), {CelulasMemoPeca(memo,k)} celula(s) memoizada(s), {cron.ElapsedMilliseconds}ms -> {decid}");
            return mov;
        }

        /// <summary>
        /// Sums the memoized pair results over all member pairs; unused cells are null and add
        /// nothing.
        /// </summary>
        static long CelulasMemoPeca(Dictionary<long, byte>[,] memo, int k)
        {
            long n = 0;
            for (int a = 0; a < k; a++)
                for (int b = 0; b < k; b++)
                    if (memo[a, b] != null) n += memo[a, b].Count;
            return n;
        }

        /// <summary>
        /// Builds a conflict-free starting combination from live options only, indexed by member
        /// position like melhor, or returns null.
        /// </summary>
        int[] SeedGulosoLivrePeca(List<int> comp, List<EscolhaPecaNego> cols,
            bool[][] viva, int[] win, Func<int, int, int, int, bool> aresta)
        {
            // Example for the ordering below: live counts 2, 1 and 3 for members 0, 1 and 2 give
            // the order 1, 0, 2.
            int k = comp.Count;
            // Ordem MRV: primeiro o membro MAIS restrito (menos opcoes vivas na janela);
            // desempate pelo id.
            var ordem = Enumerable.Range(0, k)
                .OrderBy(m => viva[m].Count(x => x))
                .ThenBy(m => cols[comp[m]].id).ToArray();
            // Guloso sem backtrack: cada membro, na ordem, fica com a 1a opcao viva que nao
            // choca com as ja escolhidas; se nenhuma serve, nao ha seed.
            var escolha = new int[k];
            // escolha is indexed by step p, not by member; -1 marks a step not yet filled.
            for (int p = 0; p < k; p++) escolha[p] = -1;
            for (int p = 0; p < k; p++)
            {
                int m = ordem[p];
                int achou = -1;
                for (int v = 0; v < win[m] && achou < 0; v++)
                {
                    if (!viva[m][v]) continue;
                    bool livre = true;
                    // Only members placed at earlier steps are checked, through the shared
                    // memoized aresta.
                    for (int q = 0; q < p && livre; q++)
                        if (aresta(ordem[q], escolha[q], m, v)) livre = false;
                    if (livre) achou = v;
                }
                if (achou < 0) return null;
                escolha[p] = achou;
            }
            var seed = new int[k];
            // Maps steps back to member positions: seed[ordem[p]] takes the option chosen at step
            // p.
            for (int p = 0; p < k; p++) seed[ordem[p]] = escolha[p];
            return seed;
        }

        // Ordem TOTAL da decisao do conflito, LEXICOGRAFICA: violacoes > nota > aderencia >
        // faixa maxima > soma de faixas > distancia. MESMA funcao em busca + incumbente.
        static int CmpCustoNegoPeca(int vA, int nA, int pcA, int fxA, int sfA, double dA, int vB, int nB, int pcB, int fxB, int sfB, double dB)
        {
            // Returns -1 when A costs less, 1 when it costs more and 0 on a full tie; each field
            // matters only when all earlier ones are equal.
            if (vA != vB) return vA < vB ? -1 : 1;                    // 1) menos violacoes
            if (nA != nB) return nA < nB ? -1 : 1;                    // 2) melhor nota (regua)
            if (pcA != pcB) return pcA < pcB ? -1 : 1;                // 3) desempate: aderencia
            if (fxA != fxB) return fxA < fxB ? -1 : 1;                // 4) faixa maxima de leader
            if (sfA != sfB) return sfA < sfB ? -1 : 1;                // 5) soma de faixas
            // Distances within LEADER_SEG_MIN_FT of each other count as equal: with a tolerance of
            // 1, 10.0 against 10.6 returns 0, while 10.0 against 11.5 returns -1.
            if (dA < dB - LEADER_SEG_MIN_FT) return -1;               // 6) distancia
            if (dA > dB + LEADER_SEG_MIN_FT) return 1;
            return 0;
        }
    }
}
