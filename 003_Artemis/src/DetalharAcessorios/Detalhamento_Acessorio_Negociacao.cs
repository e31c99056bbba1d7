/*
 * Picks one option from each cluster member's ranked candidate list so that no two picks clash,
 * then writes the picks back into idx. A window over the candidate lists widens step by step. In
 * each window, options with no compatible partner in some other member are pruned, a greedy seed
 * is built and the combination search runs, and the best clash-free result is kept by the
 * lexicographic cost comparer. Pruning, seeding and search all test pairs through one memoized
 * lambda, bounded by a pair budget, a time ceiling and cancellation checks. When budgets run out
 * or no clash-free combination exists, a fallback search returns the least-violating combination,
 * and the log says whether absence was proven.
 */
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DetalharAcessorios
{
    public partial class Detalhamento : Autodesk.Revit.UI.IExternalCommand
    {
    #region Resolver de Cluster (negociação intra-cluster com CSP)

    /// <summary>
    /// Returns how many members changed index in idx, and advances paresTestados by the distinct
    /// pairs evaluated here.
    /// </summary>
    private int ResolverClusterNegociacaoAcessorio(List<EscolhaAcessorioNego> cols, List<int> comp, int[] idx, ref long paresTestados, long msRestanteVista, out bool terminal, out bool esgotado)
    {
        terminal = false;
        esgotado = false;
        int k = comp.Count;
        var rel = RelogioMotor.StartNewNego("acessorio", k);
        long paresIni = paresTestados;

        AplicarReguaNoClusterAcessorio(cols, comp, idx);

        // W is the longest candidate list; once the window reaches it, the whole universe has been
        // examined.
        int W = 0;
        for (int i = 0; i < k; i++) W = Math.Max(W, cols[comp[i]].leque.Count);
        int win = Math.Max(1, NEGO_JANELA_ACESSORIO);
        int[] serie = null;
        bool livre = false;
        bool incerto = false;
        int mMin = 0;

        int oc = Math.Max(1000, NEGO_ORCAMENTO_ACESSORIO);

        // For k=6 the ceiling is NEGO_MS_CLUSTER_ACESSORIO plus 2 × NEGO_MS_POR_TAG_ACESSORIO; it
        // is then clipped to the absolute ceiling and to the view's remaining time, but never
        // below 200 ms.
        int msMax = NEGO_MS_CLUSTER_ACESSORIO + Math.Max(0, k - 4) * NEGO_MS_POR_TAG_ACESSORIO;
        RelogioMotor.ContextoNego("acessorio", k);
        if (msMax > NEGO_MS_TETO_ABS_ACESSORIO) msMax = NEGO_MS_TETO_ABS_ACESSORIO;
        if (msMax > msRestanteVista) msMax = (int)Math.Max(200L, msRestanteVista);

        int[] melhorSerie = null;
        int melhorJ = int.MaxValue, melhorO = int.MaxValue, melhorK = int.MaxValue;
        double melhorD = double.MaxValue;
        // Only cells with the lower member index first are ever filled, because aresta swaps its
        // arguments into that order.
        var memo = new Dictionary<long, byte>[k, k];
        long pares = paresTestados;
        // The pair ceiling is relative to the count on entry, so earlier clusters do not eat into
        // this one's allowance.
        long tetoPares = paresIni + Math.Max(50000, Math.Min(NEGO_ORC_PARES_ACESSORIO, NEGO_MEMO_MAX_ACESSORIO));
        bool paresEstourados = false;
        long chamadasAresta = 0;

        Func<int, int, int, int, bool> aresta = (ma, pa, mb, pb) =>
        {
            // The mask 0x3FFF checks for cancellation once every 16384 calls instead of on each
            // test.
            if ((++chamadasAresta & 0x3FFF) == 0) CancelamentoRapido.AbortarSeCancelado();
            // Swapping makes (a,b) and (b,a) share one cache entry.
            if (ma > mb) { int t = ma; ma = mb; mb = t; t = pa; pa = pb; pb = t; }
            var m = memo[ma, mb]; if (m == null) memo[ma, mb] = m = new Dictionary<long, byte>();
            // The key is unique per option pair because pb is below the list length: with 7
            // options in mb, pa=2 and pb=3 give 17.
            long c = (long)pa * cols[comp[mb]].leque.Count + pb;
            if (m.TryGetValue(c, out var mm)) return mm == 1;
            // Only cache misses are counted. Crossing the ceiling raises the flag, but the current
            // test still runs and is cached.
            pares++;
            if (pares > tetoPares) paresEstourados = true;
            bool t2 = NegoChoqueAcessorio(
                cols[comp[ma]].leque[pa], cols[comp[ma]].entry,
                cols[comp[mb]].leque[pb], cols[comp[mb]].entry);
            // 1 stores a clash and 2 stores no clash, so a true result means the two options
            // cannot coexist.
            m[c] = t2 ? (byte)1 : (byte)2;
            return t2;
        };

        while (true)
        {
            CancelamentoRapido.AbortarSeCancelado();
            EfeitoTentativas.Pulso();

            // Each member sees at most win of its candidates, fewer if its list is shorter.
            var lE = new int[k];
            for (int i = 0; i < k; i++) lE[i] = Math.Min(win, cols[comp[i]].leque.Count);

            var viva = new bool[k][];
            for (int i = 0; i < k; i++)
            {
                viva[i] = new bool[lE[i]];
                for (int j = 0; j < lE[i]; j++) viva[i][j] = true;
            }

            // Pruning repeats until no option is removed, a member is emptied, or the pair ceiling
            // is hit.
            bool mudou = true, podaMorreu = false;
            while (mudou && !podaMorreu && !paresEstourados)
            {
                mudou = false;
                for (int i = 0; i < k && !podaMorreu && !paresEstourados; i++)
                {
                    if (rel.ElapsedMilliseconds > msMax) break;
                    int n = 0;
                    for (int j = 0; j < lE[i] && !paresEstourados; j++)
                    {
                        if (!viva[i][j]) continue;
                        bool ok = true;
                        for (int kx = 0; kx < k && ok; kx++)
                        {
                            if (kx == i) continue;
                            bool tem = false;
                            for (int j2 = 0; j2 < lE[kx] && !tem; j2++)
                                if (viva[kx][j2] && !aresta(i, j, kx, j2)) tem = true;
                            if (!tem) ok = false;
                        }
                        if (!ok) { viva[i][j] = false; mudou = true; }
                        else n++;
                    }
                    // A member with no surviving option means this window holds no clash-free
                    // combination.
                    if (n == 0) podaMorreu = true;
                }
            }

            // This check runs before podaMorreu is trusted, because a pass cut short by the pair
            // ceiling can leave n at zero without proof.
            bool esgTeto = paresEstourados || rel.ElapsedMilliseconds > msMax;
            if (esgTeto)
            {
                // An earlier clash-free result is applied, but it is marked incerto because wider
                // windows went unexamined.
                if (melhorSerie != null) { serie = melhorSerie; livre = true; mMin = 0; incerto = true; break; }
                else
                {
                    // Without any best so far, the fallback searches the unpruned window on a
                    // fresh clock limited to a tenth of msMax, and never below 500 ms.
                    var vivaTodas = new bool[k][];
                    for (int i = 0; i < k; i++)
                    {
                        vivaTodas[i] = new bool[lE[i]];
                        for (int j = 0; j < lE[i]; j++) vivaTodas[i][j] = true;
                    }
                    var relM = RelogioMotor.StartNewNego();
                    int tetoM = Math.Max(500, msMax / 10);
                    var melhorM = SeedGulosoLivreAcessorio(comp, cols, vivaTodas, lE, aresta);
                    serie = BuscarMelhorCombinacaoAcessorio(comp, cols, vivaTodas, lE, aresta, false, oc, melhorM,
                                                     relM, tetoM, out livre, out mMin, out _, int.MaxValue, -1, -1, true, null, null, null);
                    incerto = true;
                    esgotado = !livre; // orçamento/teto estourado: esgotamento NÃO provado neste turno
                    break;
                }
            }

            // incertoTeto ends true when absence in the window is proven: either pruning emptied a
            // member, or the search reported incTeto false.
            bool incertoTeto = podaMorreu;
            bool achou = false;
            bool ganhou = false;
            if (!podaMorreu)
            {
                // The seed is the best result from an earlier window when one exists; otherwise
                // the greedy seed, which may be null.
                int[] chutM = melhorSerie ?? SeedGulosoLivreAcessorio(comp, cols, viva, lE, aresta);
                bool incTeto;
                var cand = BuscarMelhorCombinacaoAcessorio(comp, cols, viva, lE, aresta, true, oc, chutM, rel, msMax, out livre, out mMin, out incTeto, int.MaxValue, -1, -1, true, null, null, null);
                if (cand != null && livre)
                {
                    // The cost sums the rated score and distance over all members, and tracks the
                    // largest and the summed leader band.
                    int cF = 0; double dF = 0;
                    int faixaMax = 0, somaFaixas = 0;
                    for (int i = 0; i < k; i++)
                    {
                        var l = cols[comp[i]].leque[cand[i]];
                        cF += NotaComReguaAcessorio(l);
                        dF += l.distMm;
                        int fx = FaixaLeaderAcessorio(l.leaderMm);
                        if (fx > faixaMax) faixaMax = fx;
                        somaFaixas += fx;
                    }
                    // Both sides pass zero violations, so the comparer ranks by score, then
                    // largest band, band sum and distance; a negative result means the candidate
                    // is better.
                    if (melhorSerie == null || CmpCustoNegoAcessorio(0, cF, faixaMax, somaFaixas, dF, 0, melhorJ, melhorO, melhorK, melhorD) < 0)
                    {
                        melhorSerie = cand; melhorJ = cF; melhorD = dF; melhorO = faixaMax; melhorK = somaFaixas; ganhou = true;
                        NegLogAcessorio(string.Format(
                            "  [NEGOCIA-ACESSORIO] cluster [{0}] janela {1}: combinacao LIVRE -> nota {2}, maior faixa {3} (<{4:F0}mm), dist {5:F1}mm; CONTINUA alargando",
                            string.Join(",", comp.Select(c => cols[c].id)), win, cF, faixaMax, (faixaMax + 1) * 5.0, dF));
                    }
                    achou = true;
                }
                incertoTeto = !incTeto;
            }

            // The window now covers every candidate of every member.
            if (win >= W)
            {
                if (melhorSerie != null)
                {
                    serie = melhorSerie; livre = true; mMin = 0; break;
                }
                if (!incertoTeto)
                {
                    // The doubling saturates at int.MaxValue to avoid overflow. The retry keeps
                    // the same running clock, so the time ceiling still applies.
                    oc = oc >= int.MaxValue / 2 ? int.MaxValue : oc * 2;
                    NegLogAcessorio(string.Format(
                        "  [NEGOCIA-ACESSORIO] cluster [{0}] universo INTEIRO ({1}) sem combinacao livre e SEM prova -> orcamento DOBRADO para {2:N0} nos",
                        string.Join(",", comp.Select(c => cols[c].id)), win, oc));
                    continue;
                }

                // Absence is proven over the whole universe, so the fallback returns the
                // least-violating combination and marks the result terminal.
                var vivaTodasF = new bool[k][];
                for (int i = 0; i < k; i++)
                {
                    vivaTodasF[i] = new bool[lE[i]];
                    for (int j = 0; j < lE[i]; j++) vivaTodasF[i][j] = true;
                }
                var relF = RelogioMotor.StartNewNego();
                int tetoF = Math.Max(500, msMax / 10);
                var chutF = SeedGulosoLivreAcessorio(comp, cols, vivaTodasF, lE, aresta);
                serie = BuscarMelhorCombinacaoAcessorio(comp, cols, vivaTodasF, lE, aresta, false, oc, chutF,
                                                 relF, tetoF, out livre, out mMin, out bool incT, int.MaxValue, -1, -1, true, null, null, null);
                terminal = true;
                break;
            }

            // Widening stops once a wider window fails to beat the best clash-free result.
            if (melhorSerie != null && !ganhou)
            {
                serie = melhorSerie; livre = true; mMin = 0; break;
            }
            // Before any clash-free result the window grows by its initial size; after one, it
            // grows by the smaller post-free step.
            int passo = melhorSerie == null
                ? Math.Max(1, NEGO_JANELA_ACESSORIO)
                : Math.Max(1, NEGO_PASSO_POS_LIVRE_ACESSORIO);
            int proxW = Math.Min(W, win + passo);
            if (!achou)
                NegLogAcessorio(string.Format(
                    "  [NEGOCIA-ACESSORIO] cluster [{0}] janela {1} sem combinacao livre ({2}) -> alarga para {3}",
                    string.Join(",", comp.Select(c => cols[c].id)), win,
                    incertoTeto ? "ausencia PROVADA na janela" : "orcamento estourou — ausencia NAO provada",
                    proxW));
            win = proxW;
        }

        // The shared counter is updated even when no result is applied.
        paresTestados = pares;
        int mov = 0;
        if (serie != null)
            for (int i = 0; i < k; i++)
                if (idx[comp[i]] != serie[i]) { idx[comp[i]] = serie[i]; mov++; }

        rel.Stop();
        // A violation count left at int.MaxValue is logged as -1.
        string desf = livre ? string.Format("combinacao LIVRE, {0} movimento(s)", mov)
            : (incerto
                ? string.Format("orcamento/teto estourado (esgotamento NAO provado) — aplicada a melhor achada ({0} violacao(oes)), {1} movimento(s)", mMin == int.MaxValue ? -1 : mMin, mov)
                : string.Format("SEM combinacao livre no universo inteiro (PROVADO) — aplicada a de menos violacoes ({0}), {1} movimento(s)", mMin == int.MaxValue ? -1 : mMin, mov));
        NegLogAcessorio(string.Format(
            "  [NEGOCIA-ACESSORIO] cluster [{0}] k={1} janela={2} teto={3}ms: {4} par(es), {5} celula(s) memoizada(s), {6}ms -> {7}",
            string.Join(",", comp.Select(c => cols[c].id)), k, Math.Min(win, W), msMax,
            paresTestados - paresIni,
            CelulasMemoAcessorio(memo, k),
            rel.ElapsedMilliseconds, desf));
        return mov;
    }

    /// <summary>
    /// Sums cached pair results over all member pairs for the log.
    /// </summary>
    private static long CelulasMemoAcessorio(Dictionary<long, byte>[,] memo, int k)
    {
        long soma = 0;
        for (int a = 0; a < k; a++) for (int b = 0; b < k; b++) if (memo[a, b] != null) soma += memo[a, b].Count;
        return soma;
    }

    /// <summary>
    /// The parameter named win carries the per-member window lengths lE, not a single width.
    /// </summary>
    private int[] SeedGulosoLivreAcessorio(List<int> comp, List<EscolhaAcessorioNego> cols, bool[][] viva, int[] win, Func<int, int, int, int, bool> aresta)
    {
        int k = comp.Count;
        // Members with the fewest live options go first, with ties broken by id so the order is
        // repeatable.
        var ord = Enumerable.Range(0, k).OrderBy(m => viva[m].Count(x => x)).ThenBy(m => cols[comp[m]].id).ToArray();
        var escPos = new int[k];
        for (int i = 0; i < k; i++) escPos[i] = -1;

        for (int p = 0; p < k; p++)
        {
            int m = ord[p];
            int escolha = -1;
            for (int j = 0; j < win[m] && escolha < 0; j++)
            {
                if (!viva[m][j]) continue;
                bool ok = true;
                for (int q = 0; q < p && ok; q++)
                    if (aresta(ord[q], escPos[q], m, j)) ok = false;
                if (ok) escolha = j;
            }
            // There is no backtracking, so null here does not prove that no clash-free combination
            // exists.
            if (escolha < 0) return null;
            escPos[p] = escolha;
        }

        var serie = new int[k];
        // Picks are mapped back from placement order to cluster order.
        for (int p = 0; p < k; p++) serie[ord[p]] = escPos[p];
        return serie;
    }

    /// <summary>
    /// Lexicographic comparison by violations, score, largest band, band sum and then distance; it
    /// returns -1 when A is cheaper.
    /// </summary>
    private static int CmpCustoNegoAcessorio(
        int vA, int nA, int fxA, int sfA, double dA,
        int vB, int nB, int fxB, int sfB, double dB)
    {
        if (vA != vB) return vA < vB ? -1 : 1;
        if (nA != nB) return nA < nB ? -1 : 1;
        if (fxA != fxB) return fxA < fxB ? -1 : 1;
        if (sfA != sfB) return sfA < sfB ? -1 : 1;
        // Distances within LEADER_SEG_MIN_FT of each other compare equal, so a tiny distance gain
        // never decides between two options.
        if (dA < dB - LEADER_SEG_MIN_FT) return -1;
        if (dA > dB + LEADER_SEG_MIN_FT) return 1;
        return 0;
    }

    #endregion
    }
}
