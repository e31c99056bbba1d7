using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.UI;

namespace DetalharConexoes;

public partial class Detalhamento : IExternalCommand
{
    // Texto do custo de uma combinação, sempre em cultura invariante.
    private static string CustoT0Nego(int foraCrop, int nota, int maxFx, int somaFx, double dist) =>
        string.Format(CultureInfo.InvariantCulture,
            "(foraCrop {0}, nota {1}, maior faixa {2}, soma faixas {3}, dist {4:F1} mm)",
            foraCrop, nota, maxFx, somaFx, dist);

    // ------------------------------------------------------------------
    // Dump do cluster — para DEPURAR a busca. Grava o cluster, o orçamento e as
    // possibilidades de cada tag com o memo dos pares.
    // Nunca derruba rodada nenhuma — por isso o "try" do inteiro. Falhar = arquivo não
    // gravado (o log diz), sem custo.
    // ------------------------------------------------------------------
    private void DumparClusterConexao(List<ConexaoPosicionada> cols, List<int> comp, int[] idx,
        List<PossibilidadeTag>[] U, HerancaNegociacao h, CtxTarefaNego ctx, long ms)
    {
        // Every failure inside is caught and logged by type name only, so a broken dump never
        // stops the negotiation.
        try
        {
            int k = comp.Count;
            var ids = new string[k];
            var cur = new int[k];
            var winc = new int[k];
            for (int a = 0; a < k; a++)
            {
                ids[a] = cols[comp[a]].Id.ToString();
                // Indexes idx by the local position a, while cols is indexed through comp[a]; idx
                // is assumed to be already local to the cluster.
                cur[a] = idx[a];
                winc[a] = U[a].Count;
            }
            var ci = CultureInfo.InvariantCulture;
            // When nothing is frozen, the frozen count is written as 0 and the "hits frozen"
            // column is still produced through FixoDoCache.
            bool fixos = _fixosNego != null;
            Func<int, int, string> poss = (m, p) =>
            {
                var q = U[m][p];
                return string.Format(ci, "{0} {1} {2} {3} {4} {5:R} {6}",
                    p, q.idNego, q.foraCrop, NotaComRegua(q), FaixaLeader(q.leaderMm), q.distMm,
                    Artemis.BackEnd.Detalhamento.DumpClusterNego.FixoDoCache(_cacheFixoNego, fixos, q));
            };
            // Memo do par (i,j): o herdado antes, depois a camada da tarefa.
            Func<int, int, System.Collections.Generic.IEnumerable<KeyValuePair<long, byte>>> memoFn = (a, b) =>
            {
                // The pair key is comp[a] * h.N + comp[b], using global indices in the order
                // given; for N = 50, the pair (3,7) becomes 157. The caller's order decides which
                // of (i,j) or (j,i) is looked up.
                long pr = (long)comp[a] * h.N + comp[b];
                var lista = new List<KeyValuePair<long, byte>>();
                if (h.Memo.TryGetValue(pr, out var legado))
                    lista.AddRange(legado);
                if (ctx != null && ctx.Camada.TryGetValue(pr, out var camadaDump))
                    lista.AddRange(camadaDump);
                // Returns null rather than an empty list when neither layer has entries for the
                // pair.
                return lista.Count > 0 ? lista : null;
            };

            // Números no arquivo sempre em cultura invariante (ponto como separador decimal).
            var ci2 = System.Globalization.CultureInfo.InvariantCulture;
            string detalheDump =
                $"N={h.N} tamanhos(N)={string.Join(",", comp.Select(c => h.Tamanho[c].ToString(ci2)))} bloco={NEGO_JANELA} " +
                $"extensao={NEGO_EXTENSAO_POS_LIVRE} orcamento_nos={NEGO_ORCAMENTO} ms_cluster={NEGO_MS_CLUSTER} " +
                $"congeladas={(fixos ? _fixosNego.Count : 0)} posicao: p idNego foraCrop nota+regua faixa dist choca_congelada";
            string detalheRepro = Artemis.BackEnd.Detalhamento.DumpClusterNego.Gravar(
                "conexao",
                k,
                ms,
                Artemis.BackEnd.Detalhamento.DumpClusterNego.Linhas(
                    "conexao", k, ms, detalheDump, ids, cur, winc, poss, memoFn));
            // A null path from Gravar is logged as a failure; nothing is thrown.
            NegLog($"  [DUMP-NEGO] (conexao) cluster k={k} gravado: {detalheRepro ?? "FALHOU (nada gravado)"}");
        }
        catch (Exception ex) { NegLog($"  [DUMP-NEGO] (conexao) falhou: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// Poda mútua — expurga das possibilidades toda a que não tem, em alguma outra tag, uma
    /// possibilidade viva compatível, repassada até estabilizar. Devolve se alguma tag ficou
    /// sem nenhuma possibilidade viva; se <paramref name="parar"/> mandar, sai com
    /// <paramref name="interrompido"/> ligado.
    /// </summary>
    /// <param name="k">Quantidade de tags.</param>
    /// <param name="win">Janela de cada tag.</param>
    /// <param name="viva">Possibilidades vivas de cada tag.</param>
    /// <param name="aresta">Par conflitante (não pode coexistir).</param>
    /// <param name="parar">Pede o corte da varredura.</param>
    /// <param name="mortos">Quantas possibilidades foram podadas.</param>
    /// <param name="interrompido">Se a varredura foi cortada.</param>
    /// <returns>Se alguma tag ficou sem possibilidade viva.</returns>
    private static bool FiltroMutuoNego(int k, int[] win, bool[][] viva, Func<int, int, int, int, bool> aresta,
        Func<bool> parar, out int mortos, out bool interrompido)
    {
        mortos = 0;
        interrompido = false;
        // Passes repeat until a full pass kills nothing, because one removal can leave another
        // tag's option with no compatible partner left.
        bool mudou = true;
        bool zerou = false;
        // Stops as soon as any tag is left with no live option, since the cluster cannot close
        // after that.
        while (mudou && !zerou)
        {
            mudou = false;
            for (int a = 0; a < k && !zerou; a++)
            {
                int restam = 0;
                // Only the first win[a] options of each tag are considered; options past the
                // window are neither checked nor counted.
                for (int j = 0; j < win[a]; j++)
                {
                    if (!viva[a][j]) continue;
                    // Consulta o corte a cada 16 possibilidades analisadas.
                    if ((j & 15) == 0 && parar())
                    {
                        interrompido = true;
                        // An interrupted run returns false even if a tag had already been emptied,
                        // so callers must check interrompido before trusting the result.
                        return false;
                    }
                    bool comCaronaViva = true;
                    // An option survives only if every other tag has at least one live option it
                    // does not conflict with. This checks each pair on its own, not the whole
                    // combination.
                    for (int o = 0; o < k && comCaronaViva; o++)
                    {
                        if (o == a) continue;
                        bool achou = false;
                        for (int t = 0; t < win[o] && !achou; t++)
                        {
                            if (viva[o][t] && !aresta(a, j, o, t))
                                achou = true;
                        }
                        // A tag with win[o] = 0 has no options, so it kills every option of every
                        // other tag.
                        if (!achou)
                            comCaronaViva = false;
                    }
                    if (!comCaronaViva)
                    {
                        viva[a][j] = false;
                        mudou = true;
                        mortos++;
                    }
                    else
                    {
                        restam++;
                    }
                }
                // Only counts options that were still live when checked; a tag whose options were
                // all dead before this pass also gives restam = 0.
                if (restam == 0)
                    zerou = true;
            }
        }

        return zerou;
    }

    // Herança de mortos: aplica, no `viva` que nasceu agora, os mortos guardados
    // num filtro anterior do MESMO conjunto (mesmos membros, mesmo domínio, mesma versão),
    // casando pelo Id da tag, que não muda entre visualizações. Só mata o que
    // ainda está vivo.
    private static int AplicarMortosHerdadosNego(HerancaNegociacao h, List<int> comp, int[] win, bool[][] viva, List<PossibilidadeTag>[] U)
    {
        var ctxAq = _tsCtxNego;
        // Without persistence nothing is inherited, and viva stays exactly as the caller built it.
        if (!h.Persistente)
            return 0;
        // Com tarefa corrente olha também os mortos achados nela (MortosNovos).
        if (h.Mortos.Count == 0 && !(ctxAq is { MortosNovos.Count: > 0 }))
            return 0;
        var posPorGlobal = new Dictionary<int, int>(comp.Count);
        // Maps a global tag index to its position in this cluster, so that saved members can be
        // found here.
        for (int a = 0; a < comp.Count; a++) posPorGlobal[comp[a]] = a;
        int retirados = 0;
        foreach (var mo in MortosVisiveisNego(h, ctxAq))
        {
            // Conjunto, domínio E versão PONTO A PONTO: as win[] casam posição por posição
            // contra o domínio em que os mortos desse filtro foram achados.
            bool casaConjunto = true;
            for (int w = 0; w < mo.Membros.Length && casaConjunto; w++)
            {
                if (!posPorGlobal.TryGetValue(mo.Membros[w], out var pa)) { casaConjunto = false; break; }
                // A saved record applies only if every one of its members is in this cluster with
                // the same window size and the same version. One mismatch skips the whole record.
                casaConjunto = win[pa] == mo.Dominio[w] && h.Versao[mo.Membros[w]] == mo.VersaoDe[w];
            }
            if (!casaConjunto) continue;
            for (int w = 0; w < mo.Membros.Length; w++)
            {
                var ids = mo.Ids[w];
                if (ids == null || ids.Count == 0) continue;
                int ia = posPorGlobal[mo.Membros[w]];
                for (int j = 0; j < win[ia]; j++)
                {
                    if (!viva[ia][j]) continue;
                    // Matching is by idNego, not by option position, so a kill still applies if
                    // the options were reordered within the same window.
                    if (ids.Contains(U[ia][j].idNego))
                    {
                        viva[ia][j] = false;
                        retirados++;
                    }
                }
            }
        }
        return retirados;
    }

    // Guarda os mortos deste filtro por conjunto (membros + domínio + versão).
    // Entradas contidas no novo conjunto (mesmo domínio e versão em cada membro) são
    // substituídas por ele. Sem persistência: no-op.
    private static void GuardarMortosDoFiltroNego(
        HerancaNegociacao h, List<int> comp, int[] win, bool[][] viva, List<PossibilidadeTag>[] U)
    {
        // When nothing is persisted, no record is built at all, including the Ids sets.
        if (!h.Persistente) return;
        int k = comp.Count;
        var novo = new MortosDoFiltroNego
        {
            Membros = comp.ToArray(),
            Dominio = (int[])win.Clone(),
            VersaoDe = new int[k],
            Conjunto = new HashSet<int>(comp),
            Ids = new HashSet<int>[k]
        };
        int total = 0;
        for (int a = 0; a < k; a++)
        {
            novo.VersaoDe[a] = h.Versao[comp[a]];
            for (int j = 0; j < win[a]; j++)
            {
                if (viva[a][j]) continue;
                // The Ids slot stays null for a member with no dead options; the reader skips null
                // sets.
                if (novo.Ids[a] == null) novo.Ids[a] = new HashSet<int>();
                novo.Ids[a].Add(U[a][j].idNego);
                total++;
            }
        }
        // Contida: conjunto dentro do novo, com domínio e versão iguais membro a membro.
        Predicate<MortosDoFiltroNego> _eContido = o =>
        {
            // A record that is a subset of the new one, with the same window and version for each
            // shared member, is covered by the new record and gets replaced.
            if (!o.Conjunto.IsSubsetOf(novo.Conjunto))
                return false;
            for (int a = 0; a < o.Membros.Length; a++)
            {
                int pos = Array.IndexOf(novo.Membros, o.Membros[a]);
                if (pos < 0 || novo.Dominio[pos] != o.Dominio[a] || novo.VersaoDe[pos] != o.VersaoDe[a])
                    return false;
            }
            return true;
        };
        var ctxNego = _tsCtxNego;
        // Outside a task the inherited list is changed directly. Inside a task, removals and
        // additions go to the task layer, so the inherited list stays unchanged until that layer
        // is applied.
        if (ctxNego == null)
        {
            // Sem tarefa: mexe direto na lista herdada.
            h.Mortos.RemoveAll(_eContido);
            // A filter that killed nothing still removes the records it contains, but adds no
            // record of its own.
            if (total > 0)
                h.Mortos.Add(novo);
            return;
        }

        foreach (var velho in h.Mortos)
            if (!ctxNego.MortosTirados.Contains(velho) && _eContido(velho))
                ctxNego.MortosTirados.Add(velho);
        ctxNego.MortosNovos.RemoveAll(_eContido);
        if (total > 0)
            ctxNego.MortosNovos.Add(novo);
    }

    // Mortos VISÍVEIS: os herdados menos os já tirados nesta tarefa, mais os achados
    // nela. Sem tarefa corrente, é a lista herdada cheia.
    private static IEnumerable<MortosDoFiltroNego> MortosVisiveisNego(HerancaNegociacao h, CtxTarefaNego ctx)
    {
        if (ctx == null)
        {
            foreach (var m in h.Mortos) yield return m;
            yield break;
        }
        foreach (var m in h.Mortos)
            if (!ctx.MortosTirados.Contains(m)) yield return m;
        foreach (var m in ctx.MortosNovos) yield return m;
    }

    // "Transferir a sujeira": semente = arranjo corrente com só a recolocação
    // NECESSÁRIA — as tags que não se esbarram ficam no lugar, as demais são
    // recolocadas pelo guloso. Com conjuntos herdados distintos, tenta também manter
    // cada conjunto inteiro e recolocar as outras (fusão); fica a variante de menor custo.
    private int[] SementeHerdada(List<int> comp, List<PossibilidadeTag>[] U, int[] idx,
        Func<int, int, int, int, bool> aresta, HerancaNegociacao h, int bloco, int extensao,
        out string como, out bool fusao, Func<int, int, bool> fixoMata = null)
    {
        int k = comp.Count;
        fusao = false;
        var corrente = new int[k];
        var temCor = new bool[k];
        int rankMin = 0;
        for (int a = 0; a < k; a++)
        {
            // idx is read by global index here, unlike the dump, which reads it by local position.
            corrente[a] = idx[comp[a]];
            // A tag whose current position is out of range has no current choice and is always
            // re-placed.
            temCor[a] = corrente[a] >= 0 && corrente[a] < U[a].Count;
            // rankMin is one more than the highest current position, so the greedy limit never
            // falls below an option that is already in use.
            if (temCor[a] && corrente[a] + 1 > rankMin) rankMin = corrente[a] + 1;
        }
        // For example, with bloco 8, a current rank of 11 and extensao 4, the limit is max(8, 11)
        // + 4 = 15.
        int tetoCl = System.Math.Max(bloco, rankMin) + extensao;
        // Tags que precisam recolocar: aresta conflitante com outra atual, e toda tag
        // que o fixo mata na posição corrente.
        var emConflito = new bool[k];
        for (int a = 0; a < k; a++)
            for (int q = a + 1; q < k; q++)
                if (temCor[a] && temCor[q] && aresta(a, corrente[a], q, corrente[q]))
                    emConflito[a] = emConflito[q] = true;
        if (fixoMata != null)
            for (int a = 0; a < k; a++)
                if (temCor[a] && fixoMata(a, corrente[a]))
                    emConflito[a] = true;
        int qtdRecolocaOu = 0;
        for (int a = 0; a < k; a++) if (!temCor[a] || emConflito[a]) qtdRecolocaOu++;
        var variantes = new List<string>();
        var marcasRecoloca = new List<bool[]>();
        var marcaOu = new bool[k];
        // The marks say which tags keep their current position. In the base variant, every tag
        // with a valid position that is not in conflict keeps it.
        for (int a = 0; a < k; a++) marcaOu[a] = temCor[a] && !emConflito[a];
        variantes.Add(
            $"arranjo corrente, {qtdRecolocaOu} de {k} tag(s) recolocada(s)");
        marcasRecoloca.Add(marcaOu);
        // Fusão: com dois ou mais conjuntos HERDADOS no cluster, uma variante por conjunto
        // que mantém as tags dele (se não se esbarram) e recoloca as outras.
        var idsConjuntos = new List<int>();
        for (int a = 0; a < k; a++)
        {
            int cj = h.ConjuntoDe[comp[a]];
            if (cj >= 0 && !idsConjuntos.Contains(cj)) idsConjuntos.Add(cj);
        }
        if (idsConjuntos.Count >= 2)
        {
            foreach (int cj in idsConjuntos)
            {
                var recola = new bool[k];
                int qtd = 0;
                for (int a = 0; a < k; a++)
                {
                    // In a merge variant, only the tags of set cj keep their position. Tags from
                    // other sets are re-placed even if they had no conflict.
                    recola[a] = temCor[a] && h.ConjuntoDe[comp[a]] == cj && (fixoMata == null || !fixoMata(a, corrente[a]));
                    if (recola[a]) qtd++;
                }
                bool fecha = true;
                for (int x = 0; x < k && fecha; x++)
                    for (int y = x + 1; y < k && fecha; y++)
                        if (recola[x] && recola[y] && aresta(x, corrente[x], y, corrente[y]))
                            fecha = false;
                // A merge variant is added only if the kept tags of that set do not conflict with
                // each other and there is at least one of them.
                if (fecha && qtd != 0)
                {
                    variantes.Add($"FUSAO: mantem o grupo #{cj} ({qtd} tag(s)) e recoloca as outras {k - qtd}");
                    marcasRecoloca.Add(recola);
                }
            }
        }
        int[] melhorS = null;
        string melhorRot = null;
        int msCF = 0, msNF = 0, msMxF = 0, msSomaF = 0; double msDistF = 0;
        for (int v = 0; v < marcasRecoloca.Count; v++)
        {
            var s = RecolocarGulosoNego(k, corrente, marcasRecoloca[v], U, aresta, tetoCl, fixoMata);
            if (s == null) continue;
            CustoDaCombinacaoNego(U, s, out int cF, out int nF, out int mxF, out int somaF, out double distF);
            // Replaces the best only when the cost is strictly lower, so on a tie the earlier
            // variant wins, and the base arrangement comes first.
            if (melhorS == null || CmpCusto(0, cF, nF, mxF, somaF, distF, 0, msCF, msNF, msMxF, msSomaF, msDistF) < 0)
            {
                melhorS = s; melhorRot = variantes[v];
                msCF = cF; msNF = nF; msMxF = mxF; msSomaF = somaF; msDistF = distF;
                // fusao is true only when the winning variant is a merge variant; v = 0 is the
                // base arrangement.
                fusao = v > 0;
            }
        }
        if (melhorS == null)
        {
            como = $"nenhuma — {marcasRecoloca.Count} variante(s) tentada(s), nenhuma fechou livre ate o rank {tetoCl}";
            return null;
        }
        como = $"{melhorRot} -> LIVRE, nota {msNF}, maior faixa {msMxF}, dist {msDistF:F1}mm, rank {RankDaCombinacaoNego(melhorS)}" +
               (marcasRecoloca.Count > 1 ? $" (melhor de {marcasRecoloca.Count} variantes)" : "");
        return melhorS;
    }

    // Guloso: dentro do limite, cada tag não fixa pega a primeira possibilidade que não
    // esbarra na fixa nem nas recolocadas já decididas; `null` se alguém não acha.
    private static int[] RecolocarGulosoNego(int k, int[] cur, bool[] fixo, List<PossibilidadeTag>[] U, Func<int, int, int, int, bool> aresta, int limite, Func<int, int, bool> fixoMata = null)
    {
        var escolha = new int[k];
        // Kept tags take their current position, and -1 marks a tag not yet decided. Conflicts are
        // checked only against decided tags.
        for (int a = 0; a < k; a++) escolha[a] = fixo[a] ? cur[a] : -1;
        // quem tem menos possibilidades primeiro, desempate por posição (índice).
        foreach (int a in Enumerable.Range(0, k)
                                    .Where(a => !fixo[a])
                                    .OrderBy(a => U[a].Count)
                                    .ThenBy(a => a))
        {
            // The limit cuts the search at the window rank even when a tag has more options.
            int fim = System.Math.Min(U[a].Count, limite);
            int qual = -1;
            for (int j = 0; j < fim && qual < 0; j++)
            {
                // Possibilidade que o fixo mata não entra.
                if (fixoMata != null && fixoMata(a, j)) continue;
                bool cabe = true;
                for (int o = 0; o < k && cabe; o++)
                {
                    if (o == a || escolha[o] < 0) continue;
                    if (aresta(a, j, o, escolha[o])) cabe = false;
                }
                if (cabe) qual = j;
            }
            // There is no backtracking: one tag with no fit makes the whole variant fail.
            if (qual < 0) return null;
            escolha[a] = qual;
        }
        return escolha;
    }

    /// <summary>
    /// Soma o custo de uma combinação: fora do crop, nota, maior faixa, soma das faixas e distância.
    /// </summary>
    /// <param name="U">Possibilidades de cada tag.</param>
    /// <param name="esc">Possibilidade escolhida de cada tag.</param>
    /// <param name="foraCrop">0 dentro do crop.</param>
    /// <param name="nota">Soma das notas.</param>
    /// <param name="maxFx">Maior faixa de leader.</param>
    /// <param name="somaFx">Soma das faixas de leader.</param>
    /// <param name="dist">Soma das distâncias (mm).</param>
    private static void CustoDaCombinacaoNego(List<PossibilidadeTag>[] U, int[] esc,
        out int foraCrop, out int nota, out int maxFx, out int somaFx, out double dist)
    {
        foraCrop = 0; nota = 0; maxFx = 0; somaFx = 0; dist = 0;
        for (int a = 0; a < esc.Length; a++)
        {
            // Every entry of esc must be a valid index into U[a]; a -1 would throw.
            var p = U[a][esc[a]];
            foraCrop += p.foraCrop;
            nota += NotaComRegua(p);
            dist += p.distMm;
                int fx = FaixaLeader(p.leaderMm);
            if (fx > maxFx) maxFx = fx;
            somaFx += fx;
        }
    }

    private static int RankDaCombinacaoNego(int[] esc)
    {
        int rk = 0;
        for (int a = 0; a < esc.Length; a++)
            if (esc[a] + 1 > rk) rk = esc[a] + 1;
        return rk;
    }

    // Arredonda o rank para cima até o múltiplo do bloco.
    private static int TetoDoBlocoNego(int rank, int bloco)
    {
        if (bloco <= 0) return rank;
        // Rounds up by ceiling division; for example, rank 13 with bloco 8 gives 2 blocks, which
        // is 16. Rank 0 stays 0.
        int blocos = (rank + bloco - 1) / bloco;
        return blocos * bloco;
    }

    // Soltura de herança: solta do memo os pares fora do cluster corrente e
    // atualiza a contagem de células.
    private static void SoltarMemoForaDoCluster(HerancaNegociacao h, List<int> comp)
    {
        NegLog(SoltarMemoForaDoClusterT5(h, comp));
    }

    private static string SoltarMemoForaDoClusterT5(HerancaNegociacao h, List<int> comp)
    {
        var emComp = new bool[h.N];
        foreach (int g in comp) emComp[g] = true;
        var soltar = new List<long>();
        foreach (var chave in h.Memo.Keys)
        {
            // Decodes the key as i * N + j, which is the inverse of the key used when the memo is
            // filled.
            int i = (int)(chave / h.N), j = (int)(chave % h.N);
            // A pair is dropped if either of its tags is outside the cluster; keys are collected
            // first, so the dictionary is not changed while it is being read.
            if (!emComp[i] || !emComp[j])
                soltar.Add(chave);
        }

        long soltas = 0;
        foreach (var chave in soltar)
        {
            soltas += h.Memo[chave].Count;
            h.Memo.Remove(chave);
        }
        // Keeps Celulas equal to the total number of cells in the memo, and adds the freed cells
        // to the running totals.
        h.Celulas -= soltas;
        h.Soltas += soltas;
        h.Solturas++;
        return $"  [NEGOCIA] heranca: memo passou da metade do teto " +
               $"({h.CelulasMax:N0} celulas) — soltos {soltas:N0} de " +
               $"{soltar.Count} par(es) fora do cluster (voltam a ser " +
               $"testados se precisar)";
    }

    // Soma do tamanho (células) do memo ENTRE os pares do cluster corrente. Só leitura.
    private static long CelulasDoCluster(HerancaNegociacao h, List<int> comp)
    {
        long celulas = 0;
        for (int a = 0; a < comp.Count; a++)
            for (int b = a + 1; b < comp.Count; b++)
            {
                // Looks up only the pair with the smaller index first, so entries stored in the
                // other order are not counted.
                int i = System.Math.Min(comp[a], comp[b]);
                int j = System.Math.Max(comp[a], comp[b]);
                if (h.Memo.TryGetValue((long)i * h.N + j, out var matriz))
                    celulas += matriz.Count;
            }

        return celulas;
    }

    private static string DescreverConjuntosHerdados(HerancaNegociacao h, List<int> comp)
    {
        var cont = new SortedDictionary<int, int>();   // id do conjunto -> tags do cluster
        int novos = 0;
        foreach (int g in comp)
        {
            int cj = h.ConjuntoDe[g];
            // A negative set id means the tag has no earlier negotiation; it is counted as new.
            if (cj < 0) { novos++; continue; }          // peça sem negociação anterior
            cont.TryGetValue(cj, out int n);
            cont[cj] = n + 1;
        }
        if (cont.Count == 0)
            return $"conjunto NOVO ({novos} tag(s) sem negociacao anterior)";
        var pedacos = new List<string>();
        foreach (var kv in cont)
        {
            var c = h.Conjuntos[kv.Key];
            pedacos.Add($"#{c.Id} ({kv.Value} de {c.Tags} tag(s), fronteira rank<{c.Fronteira}" +
                        $"{(c.Livre ? "" : ", sem livre")})");
        }
        // Two or more inherited sets in one cluster are reported as a merge.
        return (cont.Count >= 2 ? "FUSAO" : "herdado") + $" de {string.Join(" + ", pedacos)}" +
               (novos > 0 ? $" + {novos} tag(s) nova(s)" : "");
    }

    // Uma linha logo antes das métricas: a política, os tetos e o orçamento.
    private void LogPoliticaNegociacao(int n)
    {
        NegLog($"  [NEGOCIA] politica: " +
               $"{(NEGO_INCREMENTAL
                    ? $"INCREMENTAL passo 1 (D-080), alvo de {NEGO_JANELA} em {NEGO_JANELA}, +{NEGO_EXTENSAO_POS_LIVRE} uma unica vez apos a 1a livre (D-081), memo/mortos herdados {(NEGO_HERANCA ? "LIGADOS" : "DESLIGADOS")} (D-087), semente herdada {(NEGO_SEMENTE_HERDADA ? "LIGADA" : "DESLIGADA")} (D-086)"
                    : $"ESCADA de janelas (cfg conexao_negociacao_incremental=false) — " +
                      $"janela {NEGO_JANELA} (+{NEGO_PASSO_POS_LIVRE} apos a 1a livre)")} | " +
               $"tetos: {NEGO_MS_CLUSTER} ms/cluster " +
               $"(+{NEGO_MS_POR_TAG} por tag acima de 4, abs {NEGO_MS_TETO_ABS}), " +
               $"{(NEGO_MS_VISTA > 0 ? NEGO_MS_VISTA.ToString() + " ms/VISTA (Nivel)" : "SEM teto de vista")} | " +
               $"orcamento {NEGO_ORCAMENTO:N0} nos, {NEGO_ORC_PARES:N0} pares testados, memo ate {NEGO_MEMO_MAX:N0} celulas | " +
               $"{NEGO_TETO_RODADAS} rodada(s) no maximo | {n} tag(s)");
    }
}
