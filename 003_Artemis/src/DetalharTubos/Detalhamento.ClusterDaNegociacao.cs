/*
 * Negotiates tag positions for a cluster of pipe tags. ResolverClusterNegociacaoTubo widens each
 * tag's window of candidate options and prunes it by arc consistency, using clash tests memoized
 * through the temAresta closure. It then seeds a search with a greedy clash-free choice and keeps
 * the cheapest free combination under a time and pair cap, falling back to the combination with
 * the fewest violations. It writes the result into idx and logs it. The other helpers count or
 * classify the clashes left in an arrangement while snapshotting and restoring the shared clash
 * counters, test set containment, and compare costs lexicographically.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Globalization;
using DetalharTubos;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace DetalharTubos
{
  public partial class Detalhamento : IExternalCommand
  {
    /// <summary>Classifica pelo motivo os choques que restam no arranjo (congelada x
    /// congelada, dentro de terminal relaxado ou nao, congelada x livre, entre livres).
    /// So leitura/log: os contadores de choque sao restaurados ao final.</summary>
    private string ClassificarRestamTubo(List<EscolhaTuboNego> cols, int[] idx, bool[] congelado,
      Func<int, int> raiz, List<KeyValuePair<HashSet<int>, int>> relaxados)
    {
      // Snapshot of the clash statistics fields. The finally block writes them back, so any change
      // made during the pair tests below is undone, even when an exception escapes.
      long chqT0 = _chqTestesTubo, chqC0 = _chqConflitosTubo, chqH0 = _chqSoCabecaTubo,
        chqL0 = _chqComLeaderTubo, anuladas0 = _negoAnuladasCruzTubo;

      // One counter per reason. Each clashing pair increments exactly one of them, so their sum is
      // the total reported as {0}.
      int entreCong = 0, entreRelax = 0, entreSemRelax = 0, entreCongELivre = 0,
        entreLivresMesmo = 0, entreLivres = 0;
      // Holds at most eight example pairs, each formatted as "idA-idB (reason)".
      List<string> amostras = new List<string>();
      try
      {
        int n = cols.Count;
        for (int a = 0; a < n; a++)
        {
          EscolhaTuboNego ca = cols[a];
          // idx[a] selects the option currently chosen for tag a within its leque.
          PossibilidadeTagTubo pa = ca.leque[idx[a]];
          // b starts at a+1, so each unordered pair is tested once.
          for (int b = a + 1; b < n; b++)
          {
            EscolhaTuboNego cb = cols[b];
            PossibilidadeTagTubo pb = cb.leque[idx[b]];
            if (!NegoChoqueTubo(pa, pb)) continue;

            // When congelado is null, no tag counts as frozen and every clash falls into the free
            // branches.
            bool ambosCong = congelado != null && congelado[a] && congelado[b];
            bool algumCong = congelado != null && (congelado[a] || congelado[b]);
            // Equal roots from raiz put both tags in the same terminal set, which is what
            // separates the inside and between reasons.
            bool mesmoTerminal = raiz(a) == raiz(b);

            string motivo;
            if (ambosCong)
            {
              if (!mesmoTerminal) { entreCong++; motivo = "entre congelados"; }
              else
              {
                // Looks for a relaxed terminal set that contains both tags; the first match ends
                // the search.
                bool dentroRelax = false;
                foreach (KeyValuePair<HashSet<int>, int> rx in relaxados)
                  if (rx.Key.Contains(a) && rx.Key.Contains(b)) { dentroRelax = true; break; }
                if (dentroRelax) { entreRelax++; motivo = "dentro de terminal relaxado"; }
                else { entreSemRelax++; motivo = "dentro de terminal sem relax"; }
              }
            }
            else if (algumCong)
            {
              entreCongELivre++;
              motivo = "congelada x livre";
            }
            else
            {
              if (mesmoTerminal) { entreLivresMesmo++; motivo = "dentro de conjunto livre"; }
              else { entreLivres++; motivo = "entre livres"; }
            }

            // Only the first eight clashing pairs, in (a, b) loop order, are kept as samples.
            if (amostras.Count < 8)
              amostras.Add(ca.id + "-" + cb.id + " (" + motivo + ")");
          }
        }
      }
      finally
      {
        _chqTestesTubo = chqT0; _chqConflitosTubo = chqC0; _chqSoCabecaTubo = chqH0;
        _chqComLeaderTubo = chqL0; _negoAnuladasCruzTubo = anuladas0;
      }

      // Sums the int value of every relaxed entry, which the log reports as the move count.
      int relaxados05229 = 0;
      foreach (KeyValuePair<HashSet<int>, int> rx in relaxados) relaxados05229 += rx.Value;

      // Example: one congelada x livre pair, one entre livres pair and relaxed entries worth 3 and
      // 1 give a total of 2 pairs, with 2 terminal(is) and 4 movimento(s).
      return string.Format(CultureInfo.InvariantCulture,
        "  [RESTAM-TUBO] {0} par(es): {1} entre conjuntos CONGELADOS diferentes (05.2.27 " +
        "congelada x congelada, fora do relaxamento) + {2} dentro de terminal RELAXADO " +
        "(05.2.29) + {3} dentro de terminal sem relaxamento (k<3 ou relax desligado) + " +
        "{4} congelada x livre + {5} dentro de conjunto livre + {6} entre livres | " +
        "relaxamento: {7} terminal(is), {8} movimento(s) | {9}",
        entreCong + entreRelax + entreSemRelax + entreCongELivre + entreLivresMesmo + entreLivres,
        entreCong, entreRelax, entreSemRelax, entreCongELivre, entreLivresMesmo, entreLivres,
        relaxados.Count, relaxados05229, string.Join("; ", amostras));
    }

    /// <summary>Conta os pares do arranjo em choque. So leitura: os contadores de
    /// choque sao restaurados ao final.</summary>
    private int ContarChoquesDoArranjoTubo(List<EscolhaTuboNego> cols, int[] idx)
    {
      // Same snapshot and restore as in ClassificarRestamTubo, so counting leaves the clash
      // statistics as found.
      long chqT0 = _chqTestesTubo, chqC0 = _chqConflitosTubo, chqH0 = _chqSoCabecaTubo,
        chqL0 = _chqComLeaderTubo, anuladas0 = _negoAnuladasCruzTubo;
      try
      {
        // For n tags, n(n-1)/2 pairs are tested; for example, 4 tags give 6 tests.
        int n = cols.Count;
        int choques = 0;
        for (int a = 0; a < n; a++)
        {
          PossibilidadeTagTubo pa = cols[a].leque[idx[a]];
          for (int b = a + 1; b < n; b++)
            if (NegoChoqueTubo(pa, cols[b].leque[idx[b]])) choques++;
        }
        return choques;
      }
      finally
      {
        _chqTestesTubo = chqT0; _chqConflitosTubo = chqC0; _chqSoCabecaTubo = chqH0;
        _chqComLeaderTubo = chqL0; _negoAnuladasCruzTubo = anuladas0;
      }
    }

    /// <summary>Verdadeiro se todos os indices de comp estao em algum dos conjuntos.</summary>
    private static bool EhSubconjuntoDeTubo(List<HashSet<int>> conjuntos, List<int> comp)
    {
      // Returns at the first set that holds every index of comp. An empty comp is held by any set,
      // so it yields true whenever conjuntos is non-empty.
      for (int a = 0; a < conjuntos.Count; a++)
      {
        HashSet<int> conjunto = conjuntos[a];
        bool contem = true;
        for (int i = 0; i < comp.Count && contem; i++)
          contem = conjunto.Contains(comp[i]);
        if (contem)
          return true;
      }
      return false;
    }

    /// <summary>Verdadeiro se algum dos conjuntos tem exatamente os indices de comp.</summary>
    private static bool EhIgualAAlgumTubo(List<HashSet<int>> conjuntos, List<int> comp)
    {
      for (int a = 0; a < conjuntos.Count; a++)
      {
        HashSet<int> conjunto = conjuntos[a];
        // Equal counts plus containment of each element mean equality only when comp has no
        // repeated indices.
        if (conjunto.Count != comp.Count)
          continue;
        bool contem = true;
        for (int i = 0; i < comp.Count && contem; i++)
          contem = conjunto.Contains(comp[i]);
        if (contem)
          return true;
      }
      return false;
    }

    /// <summary>Negocia as posicoes das tags de um cluster de tubos: alarga a janela de
    /// opcoes de cada tag, poda por arco-consistencia e busca a combinacao livre de menor
    /// custo dentro do teto de tempo. Aplica a escolha em idx e devolve os movimentos.</summary>
    private int ResolverClusterNegociacaoTubo(List<EscolhaTuboNego> cols, List<int> comp,
      int[] idx, ref long paresTestados, long msRestanteVista, out bool terminal, out bool esgotado)
    {
      // The outs are set first so that every break path leaves them defined. terminal becomes true
      // only on proven absence over the whole option range. esgotado is set only by the cap
      // fallback, and only when that fallback finds no free combination.
      terminal = false; esgotado = false;
      int k = comp.Count;
      RelogioMotor cronometro = RelogioMotor.StartNewNego("tubo", k);
      long paresNo0 = paresTestados;

      AplicarReguaNoClusterTubo(cols, comp, idx);

      // classeMax is the largest option count in the cluster; the window keeps widening until it
      // reaches this value.
      int classeMax = 0;
      for (int i = 0; i < k; i++) classeMax = Math.Max(classeMax, cols[comp[i]].leque.Count);
      int janela = Math.Max(1, NEGO_JANELA_TUBO);
      int[] melhor = null;
      bool achouObjetivo = false;   // combinação LIVRE encontrada
      bool estourouTeto = false;    // encerrado pelo teto/orçamento, sem prova de ausência
      int melhorViol = 0;
      // The node budget for the search is at least 1000 and may be doubled later when the full
      // range stays unproven.
      int orcamento = Math.Max(1000, NEGO_ORCAMENTO_TUBO);
      // O teto de tempo é POR CLUSTER, escalado pelo tamanho e limitado pelo teto
      // absoluto e pelo tempo que resta à vista.
      int msCluster = NEGO_MS_CLUSTER_TUBO + Math.Max(0, k - 4) * NEGO_MS_POR_TAG_TUBO;
      RelogioMotor.ContextoNego("tubo", k);
      if (msCluster > NEGO_MS_TETO_ABS_TUBO) msCluster = NEGO_MS_TETO_ABS_TUBO;
      // When less time remains than the cap, the cap drops to that remainder but never below 200
      // ms, so a cluster may run past the remaining view time.
      if (msCluster > msRestanteVista) msCluster = (int)Math.Max(200, msRestanteVista);

      // Melhor combinação LIVRE achada até agora e o seu custo.
      int[] melhorLivre = null;
      // Cost parts of melhorLivre, in the same order that CmpCustoNegoTubo compares them.
      int melhorNota = int.MaxValue, melhorMaxFaixa = int.MaxValue, melhorFaixaSum = int.MaxValue,
        melhorPenalPref = int.MaxValue;
      double melhorDistMmTotal = double.MaxValue;

      // Memoizar NegoChoqueTubo por par de tags e ordinal (pa*N+pb): cada par testado uma vez.
      Dictionary<long, byte>[,] memo = new Dictionary<long, byte>[k, k];
      long pares = paresTestados;
      // Pair cap: at least 50000 new tests above the incoming count, otherwise the smaller of
      // NEGO_ORC_PARES_TUBO and NEGO_MEMO_MAX_TUBO.
      long tetoPares = pares + Math.Max(50000,
        Math.Min(NEGO_ORC_PARES_TUBO, (long)NEGO_MEMO_MAX_TUBO));
      bool paresEstourados = false;
      long chamadas = 0;
      Func<int, int, int, int, bool> temAresta = (ma, pa, mb, pb) =>
      {
        // Checks for cancellation only when the low 14 bits of the call counter are zero, that is,
        // once every 16384 calls.
        if ((++chamadas & 16383) == 0)
          CancelamentoRapido.AbortarSeCancelado();
        // Swapping so that ma < mb lets both orders of the same pair share one cache cell.
        if (ma > mb) { int t = ma; ma = mb; mb = t; t = pa; pa = pb; pb = t; }
        Dictionary<long, byte> tab = memo[ma, mb] ?? (memo[ma, mb] = new Dictionary<long, byte>());
        // The key is pa times mb's option count plus pb, which is unique because pb is below that
        // count; with 10 options on mb, pa = 3 and pb = 7 give key 37.
        long chave = (long)pa * cols[comp[mb]].leque.Count + pb;
        byte cached;
        if (tab.TryGetValue(chave, out cached)) return cached == 1;
        // Only uncached tests count toward the cap. Passing the cap sets paresEstourados, which
        // stops pruning and sends the loop to the fallback, but the current test still completes.
        if (++pares > tetoPares) paresEstourados = true;
        bool choque = NegoChoqueTubo(cols[comp[ma]].leque[pa], cols[comp[mb]].leque[pb]);
        tab[chave] = choque ? (byte)1 : (byte)2;
        return choque;
      };

      while (true)
      {
        CancelamentoRapido.AbortarSeCancelado();
        EfeitoTentativas.Pulso();
        // Each window pass restarts pruning with every option alive. Only the memo, the pair
        // counter and the best free combination carry over between passes.
        int[] win = new int[k];
        for (int i = 0; i < k; i++) win[i] = Math.Min(janela, cols[comp[i]].leque.Count);

        bool[][] viva = new bool[k][];
        for (int i = 0; i < k; i++)
        {
          viva[i] = new bool[win[i]];
          for (int j = 0; j < win[i]; j++) viva[i][j] = true;
        }

        // Poda arco-consistente: enquanto existir opção de uma tag sem nenhum
        // parceiro vivo nas janelas das outras, ela morre.
        bool mudou = true;
        bool extintoNaPodaAgora = false;
        while (mudou && !extintoNaPodaAgora && !paresEstourados)
        {
          mudou = false;
          for (int i = 0; i < k && !extintoNaPodaAgora && !paresEstourados; i++)
          {
            if (cronometro.ElapsedMilliseconds > msCluster)
              break;
            int restam = 0;
            for (int j = 0; j < win[i] && !paresEstourados; j++)
            {
              if (!viva[i][j]) continue;
              bool temPar = true;
              // An option survives only if every other tag has at least one live option that does
              // not clash with it; with k = 1 every option survives.
              for (int m = 0; m < k && temPar; m++)
              {
                if (m == i) continue;
                bool achou = false;
                for (int q = 0; q < win[m] && !achou; q++)
                  if (viva[m][q] && !temAresta(i, j, m, q)) achou = true;
                temPar = achou;
              }
              if (!temPar)
              {
                viva[i][j] = false;
                mudou = true;
              }
              else restam++;
            }
            // A tag left with no live option proves that this window holds no free combination.
            if (restam == 0) extintoNaPodaAgora = true;
          }
        }

        // When the time or pair cap is hit, a free combination already found is kept. Otherwise
        // one last search runs over the unpruned window with its own short clock.
        if (paresEstourados || cronometro.ElapsedMilliseconds > msCluster)
        {
          if (melhorLivre != null)
          {
            melhor = melhorLivre;
            achouObjetivo = true;
            melhorViol = 0;
            estourouTeto = true;
            break;
          }
          bool[][] allViva = new bool[k][];
          for (int i = 0; i < k; i++)
          {
            allViva[i] = new bool[win[i]];
            for (int j = 0; j < win[i]; j++) allViva[i][j] = true;
          }
          // Teto estourado sem nenhuma livre: última busca na janela inteira, com relógio
          // próprio e curto, aplicando a de menos violações.
          RelogioMotor tPar = RelogioMotor.StartNewNego();
          // The fallback gets one tenth of the cluster cap, but at least 500 ms.
          int budServ = Math.Max(500, msCluster / 10);
          int[] socorSG = SeedGulosoLivreTubo(comp, cols, allViva, win, temAresta);
          bool porOrc;
          // Searches the unpruned window. The result may still contain clashes, whose count lands
          // in melhorViol, and it is applied anyway.
          melhor = BuscarMelhorCombinacaoTubo(comp, cols, allViva, win, temAresta, false,
            orcamento, socorSG, tPar, budServ, out achouObjetivo, out melhorViol, out porOrc,
            int.MaxValue, -1, -1, true, null, null);
          estourouTeto = true;
          esgotado = !achouObjetivo;
          break;
        }

        // extinct starts as the pruning proof. The search below replaces it, and a search not cut
        // by its node budget also counts as proof.
        bool extinct = extintoNaPodaAgora;   // ausência de combinação livre PROVADA na janela
        bool achouLivre = false;
        bool achouNestaJanela = false;

        if (!extintoNaPodaAgora)
        {
          // Seeds the search with the best free combination from an earlier, narrower window when
          // there is one; otherwise it uses the greedy seed, which may be null.
          int[] seed = melhorLivre ?? SeedGulosoLivreTubo(comp, cols, viva, win, temAresta);
          bool porOrcNest;
          int[] lvNomov = BuscarMelhorCombinacaoTubo(comp, cols, viva, win, temAresta, true,
            orcamento, seed, cronometro, msCluster, out achouObjetivo, out melhorViol, out porOrcNest,
            int.MaxValue, -1, -1, true, null, null);
          if (lvNomov != null && achouObjetivo)
          {
            // Adds up the found combination's rule-adjusted score, preference penalty, largest and
            // summed leader bands, and total distance.
            int nvNomov = 0, cntNomov = 0, hdNomov = 0, pcNomov = 0;
            double scrNomov = 0;
            for (int ord = 0; ord < k; ord++)
            {
              PossibilidadeTagTubo tgNomov = cols[comp[ord]].leque[lvNomov[ord]];
              nvNomov += NotaComReguaTubo(tgNomov);
              scrNomov += tgNomov.distMm;
              pcNomov += PenalPrefNegoTubo(tgNomov);
              int fxNomov = FaixaLeaderTubo(tgNomov.leaderMm);
              if (fxNomov > hdNomov) hdNomov = fxNomov;
              cntNomov += fxNomov;
            }
            // Both sides have 0 violations, so the comparison effectively starts at the score. A
            // new free combination replaces the best one only if it is strictly cheaper.
            if (melhorLivre == null || CmpCustoNegoTubo(0, nvNomov, pcNomov, hdNomov, cntNomov,
              scrNomov, 0, melhorNota, melhorPenalPref, melhorMaxFaixa, melhorFaixaSum,
              melhorDistMmTotal) < 0)
            {
              melhorLivre = lvNomov;
              melhorNota = nvNomov;
              melhorDistMmTotal = scrNomov;
              melhorPenalPref = pcNomov;
              melhorMaxFaixa = hdNomov;
              melhorFaixaSum = cntNomov;
              achouNestaJanela = true;
              // The log prints the band's upper limit as (band + 1) * 5 mm; for example, band 2
              // reads as <15mm.
              LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  [NEGOCIA-TUBO] cluster [{0}] janela {1}: combinacao LIVRE -> nota {2}, " +
                "penalPref {3}, maior faixa {4} (<{5:F0}mm), dist {6:F1}mm; CONTINUA alargando",
                string.Join(",", comp.Select(c => cols[c].id)), janela, nvNomov, pcNomov, hdNomov,
                (hdNomov + 1) * 5.0, scrNomov));
            }
            achouLivre = true;
          }
          // The window counts as exhausted only when the search was not stopped by its node
          // budget.
          extinct = !porOrcNest;
        }

        // At the full option range there are three outcomes: apply the best free combination,
        // double the budget if absence is unproven, or apply the fewest-violation combination if
        // absence is proven.
        if (janela >= classeMax)
        {
          if (melhorLivre != null)
          {
            melhor = melhorLivre;
            achouObjetivo = true;
            melhorViol = 0;
            break;
          }
          if (!extinct)
          {
            // Doubling saturates at int.MaxValue instead of overflowing, for example 1000, 2000,
            // 4000 and so on. The continue repeats the same full window with the larger budget.
            orcamento = orcamento >= int.MaxValue / 2
              ? int.MaxValue
              : orcamento * 2;
            LogTubo(string.Format("  [NEGOCIA-TUBO] cluster [{0}] universo INTEIRO ({1}) sem " +
              "combinacao livre e SEM prova -> orcamento DOBRADO para {2:N0} nos",
              string.Join(",", comp.Select(c => cols[c].id)), janela, orcamento));
            continue;
          }

          // Ausência PROVADA no universo inteiro: aplicar a combinação de menos violações.
          bool[][] allViva2 = new bool[k][];
          for (int i = 0; i < k; i++)
          {
            allViva2[i] = new bool[win[i]];
            for (int j = 0; j < win[i]; j++) allViva2[i][j] = true;
          }
          RelogioMotor tRelax = RelogioMotor.StartNewNego();
          int budRelax = Math.Max(500, msCluster / 10);
          bool porOrc;
          melhor = BuscarMelhorCombinacaoTubo(comp, cols, allViva2, win, temAresta, false,
            orcamento, SeedGulosoLivreTubo(comp, cols, allViva2, win, temAresta), tRelax,
            budRelax, out achouObjetivo, out melhorViol, out porOrc, int.MaxValue, -1, -1,
            true, null, null);
          // Marks that no free combination exists anywhere in this cluster's option range.
          terminal = true;
          break;
        }

        // Once a free combination exists, a wider window is kept only while it finds a cheaper
        // one.
        if (melhorLivre != null && !achouNestaJanela)
        {
          // Alargar a janela depois de uma livre só serve para achar outra de custo
          // menor; se esta janela não melhorou, fica a melhor livre.
          melhor = melhorLivre;
          achouObjetivo = true;
          melhorViol = 0;
          break;
        }

        // Before any free combination is found the window grows by NEGO_JANELA_TUBO, afterwards by
        // NEGO_PASSO_POS_LIVRE_TUBO, always capped at classeMax; window 5, step 5 and classeMax 12
        // give 10, then 12.
        int passo = (melhorLivre == null)
          ? Math.Max(1, NEGO_JANELA_TUBO)
          : Math.Max(1, NEGO_PASSO_POS_LIVRE_TUBO);
        int maisOp = Math.Min(classeMax, janela + passo);
        if (!achouLivre)
          LogTubo(string.Format("  [NEGOCIA-TUBO] cluster [{0}] janela {1} sem combinacao livre ({2}) -> alarga para {3}",
            string.Join(",", comp.Select(c => cols[c].id)), janela,
            extinct ? "ausencia PROVADA na janela" : "orcamento estourou - ausencia NAO provada",
            maisOp));
        janela = maisOp;
      }

      // Writes back the pair count, which includes the tests made by the fallback searches through
      // the shared closure.
      paresTestados = pares;
      int mov = 0;
      if (melhor != null)
        for (int i = 0; i < k; i++)
        {
          // melhor is indexed by cluster order and idx by position in cols. Only changed entries
          // count as moves, and a null melhor changes nothing.
          if (idx[comp[i]] != melhor[i])
          {
            idx[comp[i]] = melhor[i];
            mov++;
          }
        }

      cronometro.Stop();
      string resTag;
      // The log wording follows the outcome, and a violation count of int.MaxValue is printed as
      // -1.
      if (achouObjetivo)
        resTag = string.Format("combinacao LIVRE, {0} movimento(s)", mov);
      else if (estourouTeto)
        resTag = string.Format("orcamento/teto estourado (esgotamento NAO provado) - aplicada a melhor achada ({0} violacao(oes)), {1} movimento(s)",
          melhorViol == int.MaxValue ? -1 : melhorViol, mov);
      else
        resTag = string.Format("SEM combinacao livre no universo inteiro (PROVADO) - aplicada a de menos violacoes ({0}), {1} movimento(s)",
          melhorViol == int.MaxValue ? -1 : melhorViol, mov);
      // The reported window is capped at classeMax, and the pair count covers only this call's
      // tests.
      LogTubo(string.Format("  [NEGOCIA-TUBO] cluster [{0}] k={1} janela={2} teto={3}ms: {4} par(es), " +
        "{5} celula(s) memoizada(s), {6}ms -> {7}",
        string.Join(",", comp.Select(c => cols[c].id)), k, Math.Min(janela, classeMax), msCluster,
        paresTestados - paresNo0, CelulasMemoTubo(memo, k), cronometro.ElapsedMilliseconds, resTag));
      return mov;
    }

    /// <summary>Total de células memoizadas (soma dos dicionários por par).</summary>
    private static long CelulasMemoTubo(Dictionary<long, byte>[,] memo, int k)
    {
      // Counts the entries of every allocated cell; temAresta only ever allocates cells whose row
      // is below their column.
      long celulas = 0;
      for (int i = 0; i < k; i++)
        for (int j = 0; j < k; j++)
          if (memo[i, j] != null) celulas += memo[i, j].Count;
      return celulas;
    }

    // ============================================================================
    // SEMENTE GULOSA "próxima tag sem choque"
    // ----------------------------------------------------------------------------
    // As tags são visitadas pelo número de opções vivas (menos primeiro, depois
    // pelo id); cada uma fica com a 1ª opção viva da sua janela sem choque com as
    // tags já escolhidas. Devolve a escolha por ordem do cluster, ou null se alguma
    // tag não achar opção sem choque na janela.
    // ============================================================================
    private int[] SeedGulosoLivreTubo(List<int> comp, List<EscolhaTuboNego> cols,
      bool[][] viva, int[] win, Func<int, int, int, int, bool> aresta)
    {
      int k = comp.Count;
      // Tags with fewer live options are placed first, ties broken by id, so the most constrained
      // tags choose before their options are taken.
      int[] ordP = Enumerable.Range(0, k).OrderBy(m =>
        Enumerable.Count(viva[m], x => x)).ThenBy(m => cols[comp[m]].id).ToArray();
      // olhado is indexed by visit order t, not by cluster position; the loop at the end remaps
      // it.
      int[] olhado = new int[k];
      for (int t = 0; t < k; t++) olhado[t] = -1;
      for (int t = 0; t < k; t++)
      {
        int ord = ordP[t];
        int escolh = -1;
        for (int j = 0; j < win[ord] && escolh < 0; j++)
        {
          if (!viva[ord][j])
            continue;

          bool ok = true;
          // A candidate is tested only against tags already placed, each with its chosen option.
          for (int ant = 0; ant < t && ok; ant++)
            if (aresta(ordP[ant], olhado[ant], ord, j)) ok = false;
          if (ok)
            escolh = j;
        }

        // There is no backtracking, so a single tag without a compatible option makes the whole
        // seed null.
        if (escolh < 0)
          return null;
        olhado[t] = escolh;
      }

      // Example: ordP = [2,0,1] and olhado = [4,1,0] give maD = [1,0,4].
      int[] maD = new int[k];
      for (int i = 0; i < k; i++)
        maD[ordP[i]] = olhado[i];
      return maD;
    }

    /// <summary>
    /// Compara dois custos de negociação, em ordem lexicográfica: quantidade de
    /// violações, nota, penalidade de preferência, maior faixa do leader, soma das
    /// faixas e distância (com tolerância). Devolve -1, 0 ou 1.
    /// </summary>
    private static int CmpCustoNegoTubo(int vA, int nA, int pcA, int fxA, int sfA, double dA,
      int vB, int nB, int pcB, int fxB, int sfB, double dB)
    {
      // Violations dominate: fewer violations wins regardless of every later term.
      if (vA != vB) return vA < vB ? -1 : 1;

      if (nA != nB) return nA < nB ? -1 : 1;
      if (pcA != pcB) return pcA < pcB ? -1 : 1;
      if (fxA != fxB) return fxA < fxB ? -1 : 1;
      if (sfA != sfB) return sfA < sfB ? -1 : 1;
      // Distances within 1e-9 of each other count as equal, so rounding in summed distances does
      // not decide a tie; 10.0 against 10.0000000001 returns 0.
      return dA + 1e-9 < dB ? -1 : (dA > dB + 1e-9 ? 1 : 0);
    }
  }
}
