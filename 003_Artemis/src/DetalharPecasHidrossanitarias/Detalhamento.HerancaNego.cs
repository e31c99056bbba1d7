/*
 * Supports the per-cluster negotiation of piece tag placements. It formats costs and dumps a
 * cluster's candidates and memo cells to a file. It prunes candidates that lack a compatible
 * partner in some other member, and records the pruned ones so a later pass over the same members,
 * window sizes and versions can re-apply them. It also builds a starting assignment from the
 * previous indices by keeping the ones that do not clash and greedily re-placing the rest, with
 * optional variants that keep one inherited group each, and it scores combinations. Memo cells
 * live in h.Memo under key i*N+j; pruning records live in h.Mortos or, when a task context is set,
 * in an overlay of hidden and new records that leaves h.Mortos unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.UI;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Renders the five cost components in invariant culture with the distance at one decimal,
        /// e.g. nota 12, penal 3, max 2, sum 5 and dist 41.27 give "(nota 12, penalPref 3, maior
        /// faixa 2, soma faixas 5, dist 41.3 mm)".
        /// </summary>
        private static string CustoT0Peca(int nota, int penal, int maxFx, int somaFx, double dist)
        {
            return string.Format(CultureInfo.InvariantCulture, "(nota {0}, penalPref {1}, maior faixa {2}, soma faixas {3}, dist {4:F1} mm)", nota, penal, maxFx, somaFx, dist);
        }

        /// <summary>
        /// Writes a diagnostic file for cluster comp with, per member, its id, its idx entry and
        /// its candidate count. It also passes a line renderer that scores one candidate alone and
        /// a source for the memo cells of each member pair. Any exception is caught and only its
        /// type name is logged, so a failed dump does not stop the negotiation.
        /// </summary>
        private void DumparClusterPeca(List<EscolhaPecaNego> cols, List<int> comp, int[] idx, List<PossibilidadeTagPeca>[] U, AlvoEntry[] E, HerancaNegociacaoPeca h, CtxTarefaNegoPeca ctx, long ms)
        {
            try
            {
                // The three column arrays are indexed by position o in comp, not by global member
                // index.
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
                // fixos tells whether a frozen set exists; the header reports its size and each
                // candidate line asks the cache about it.
                bool fixos = _fixosNegoPeca != null;
                Func<int, int, string> descreverPosicao = (m, p) =>
                {
                    // Scores the single candidate p of member m by passing one-element arrays, so
                    // the cost is that candidate's own nota, penal, band and distance.
                    CustoDaCombinacaoNegoPeca(new List<PossibilidadeTagPeca>[] { U[m] }, new int[] { p }, out int nota, out int penal, out int maxFx, out int somaFx, out double dist);
                    // Distance uses the round-trip format R, so the dumped value keeps full
                    // precision.
                    return string.Format(ci, "{0} {1} {2} {3} {4} {5:R} {6}", p, U[m][p].idNego, nota, penal, maxFx, dist, DumpClusterNego.FixoDoCache<PossibilidadeTagPeca>(_cacheFixoNegoPeca, fixos, U[m][p]));
                };
                Func<int, int, IEnumerable<KeyValuePair<long, byte>>> celulasDoPar = (a, b) =>
                {
                    // The pair key takes the global indices in the order a, b with the same i*N+j
                    // encoding as h.Memo. Cells from the persistent memo and from the task
                    // context's layer are concatenated, and null means the pair has no cells.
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
                string cabecalho = string.Format(ci, "N={0} tamanhos(N)={1} bloco={2} extensao={3} orcamento_nos={4} ms_cluster={5} congeladas={6} posicao: p idNego nota+regua penalPref faixa dist choca_congelada",
                    h.N,
                    string.Join(",", comp.Select(c => h.Tamanho[c].ToString(ci))),
                    NEGO_JANELA_PECA,
                    NEGO_EXTENSAO_POS_LIVRE_PECA,
                    NEGO_ORCAMENTO_PECA,
                    NEGO_MS_CLUSTER_PECA,
                    fixos ? _fixosNegoPeca.Count : 0);
                string arquivo = DumpClusterNego.Gravar("peca", k, ms, DumpClusterNego.Linhas("peca", k, ms, cabecalho, ids, posicoes, tamanhos, descreverPosicao, celulasDoPar));
                // Gravar's null result is logged as a failure instead of a path.
                NegLogPeca("  [DUMP-NEGO] (peca) cluster k=" + k.ToString() + " gravado: " + (arquivo ?? "FALHOU (nada gravado)"));
            }
            catch (Exception ex)
            {
                NegLogPeca("  [DUMP-NEGO] (peca) falhou: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Mutual-support filter: a live candidate e of member c survives only if every other
        /// member g still has some live candidate i with aresta(c,e,g,i) false. Kills happen in
        /// place, so later checks in the same pass already see them. Passes repeat until nothing
        /// changes or a member has no live candidate left, and true means such a wipe-out. Example:
        /// member 1's only live candidate clashes with candidate 0 of member 0, so that candidate
        /// dies and mortos becomes 1.
        /// </summary>
        private static bool FiltroMutuoNegoPeca(int k, int[] win, bool[][] viva, Func<int, int, int, int, bool> aresta, Func<bool> parar, out int mortos, out bool interrompido)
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
                        // The stop callback is polled only at indices that are multiples of 16; on
                        // stop the method returns false with interrompido set and viva left partly
                        // filtered.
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
                            viva[c][e] = false;
                            mudou = true;
                            mortos++;
                        }
                        else
                        {
                            vivas++;
                        }
                    }
                    // vivas counts the survivors of member c in this pass; zero means no full
                    // assignment can exist, so every loop ends.
                    if (vivas == 0)
                        esvaziou = true;
                }
            }
            return esvaziou;
        }

        /// <summary>
        /// Re-applies stored pruning records to the current cluster and returns how many candidates
        /// it marked dead. A record applies only when each of its members is in the cluster with
        /// the same window size and the same version as when recorded, so it may cover just a
        /// subset of the cluster. Its dead candidates are matched by idNego, not by position.
        /// </summary>
        private static int AplicarMortosHerdadosNegoPeca(HerancaNegociacaoPeca h, List<int> comp, int[] win, bool[][] viva, List<PossibilidadeTagPeca>[] U)
        {
            CtxTarefaNegoPeca ctx = _tsCtxNegoPeca;
            // Non-persistent inheritance keeps no records, so nothing is applied.
            if (!h.Persistente)
                return 0;
            if (h.Mortos.Count == 0 && (ctx == null || ctx.MortosNovos.Count == 0))
                return 0;

            // Maps a global member index to its position in comp, which is the index used by win,
            // viva and U.
            Dictionary<int, int> posicaoNoCluster = new Dictionary<int, int>(comp.Count);
            for (int d = 0; d < comp.Count; d++)
                posicaoNoCluster[comp[d]] = d;

            int aplicados = 0;
            foreach (MortosDoFiltroNegoPeca registro in MortosVisiveisNegoPeca(h, ctx))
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
        /// Stores which candidates viva marks dead after filtering, keyed by the cluster's members,
        /// window sizes and current versions. It keeps the idNego values per member, leaving the
        /// set null when a member lost none.
        /// </summary>
        private static void GuardarMortosDoFiltroNegoPeca(HerancaNegociacaoPeca h, List<int> comp, int[] win, bool[][] viva, List<PossibilidadeTagPeca>[] U)
        {
            if (!h.Persistente)
                return;
            int k = comp.Count;
            MortosDoFiltroNegoPeca registro = new MortosDoFiltroNegoPeca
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
            // An older record is superseded when its members are a subset of the new one's and
            // each shared member has the same window size and version. Superseded records are
            // dropped even when the new record has no deaths and is therefore not stored.
            Predicate<MortosDoFiltroNegoPeca> cobertoPeloNovo = antigo =>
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
            CtxTarefaNegoPeca ctx = _tsCtxNegoPeca;
            // Without a task context the persistent list is edited directly.
            if (ctx == null)
            {
                h.Mortos.RemoveAll(cobertoPeloNovo);
                if (mortos > 0)
                    h.Mortos.Add(registro);
                return;
            }
            // With a context, h.Mortos is left as is: superseded persistent records are hidden
            // through MortosTirados and the new record goes to MortosNovos, and
            // MortosVisiveisNegoPeca merges the two.
            foreach (MortosDoFiltroNegoPeca antigo in h.Mortos)
            {
                if (!ctx.MortosTirados.Contains(antigo) && cobertoPeloNovo(antigo))
                    ctx.MortosTirados.Add(antigo);
            }
            ctx.MortosNovos.RemoveAll(cobertoPeloNovo);
            if (mortos > 0)
                ctx.MortosNovos.Add(registro);
        }

        /// <summary>
        /// Lazily yields the records a lookup should see: all of h.Mortos without a context;
        /// otherwise h.Mortos minus the hidden ones, followed by the context's new records.
        /// </summary>
        private static IEnumerable<MortosDoFiltroNegoPeca> MortosVisiveisNegoPeca(HerancaNegociacaoPeca h, CtxTarefaNegoPeca ctx)
        {
            if (ctx == null)
            {
                foreach (MortosDoFiltroNegoPeca registro in h.Mortos)
                    yield return registro;
            }
            else
            {
                foreach (MortosDoFiltroNegoPeca registro in h.Mortos)
                {
                    if (!ctx.MortosTirados.Contains(registro))
                        yield return registro;
                }
                foreach (MortosDoFiltroNegoPeca registro in ctx.MortosNovos)
                    yield return registro;
            }
        }

        /// <summary>
        /// Builds a starting assignment for the cluster from the previous indices idx, read by
        /// global member index. Variant 0 keeps every in-range index that clashes with no other and
        /// is not killed by fixoMata. When the cluster joins two or more inherited groups, each
        /// group whose valid members are pairwise clash-free adds a variant keeping only that
        /// group. Each variant is completed greedily and the cheapest wins; fusao tells whether a
        /// group variant won, and null with a reason in como means none completed.
        /// </summary>
        private int[] SementeHerdadaPeca(List<int> comp, List<PossibilidadeTagPeca>[] U, int[] idx, Func<int, int, int, int, bool> aresta, HerancaNegociacaoPeca h, int bloco, int extensao, out string como, out bool fusao, Func<int, int, bool> fixoMata = null)
        {
            int k = comp.Count;
            fusao = false;
            int[] atual = new int[k];
            bool[] valida = new bool[k];
            int rankAtual = 0;
            for (int u = 0; u < k; u++)
            {
                atual[u] = idx[comp[u]];
                valida[u] = atual[u] >= 0 && atual[u] < U[u].Count;
                if (valida[u] && atual[u] + 1 > rankAtual)
                    rankAtual = atual[u] + 1;
            }
            // Re-placed members may search up to limite positions: the larger of bloco and the
            // current rank, plus extensao. Example: bloco 8, highest valid index 10 (rank 11) and
            // extensao 4 give limite 15.
            int limite = Math.Max(bloco, rankAtual) + extensao;

            bool[] choca = new bool[k];
            // Both members of a clashing pair are marked, so variant 0 drops each of them and
            // keeps only a clash-free set.
            for (int v = 0; v < k; v++)
            {
                for (int w = v + 1; w < k; w++)
                {
                    if (valida[v] && valida[w] && aresta(v, atual[v], w, atual[w]))
                        choca[v] = choca[w] = true;
                }
            }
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
            // Group variants exist only when members come from at least two inherited groups; a
            // member whose ConjuntoDe is below zero belongs to none.
            if (conjuntos.Count >= 2)
            {
                foreach (int conjunto in conjuntos)
                {
                    bool[] doConjunto = new bool[k];
                    int qtd = 0;
                    for (int t = 0; t < k; t++)
                    {
                        // Group members killed by fixoMata are not kept, so they are re-placed
                        // like the others.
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
                    // A group with an internal clash or no usable member yields no variant.
                    if (livre && qtd != 0)
                    {
                        rotulos.Add(string.Format("FUSAO: mantem o grupo #{0} ({1} tag(s)) e recoloca as outras {2}", conjunto, qtd, k - qtd));
                        variantes.Add(doConjunto);
                    }
                }
            }

            int[] melhor = null;
            string melhorRotulo = null;
            int melhorNota = 0, melhorPenal = 0, melhorMaxFx = 0, melhorSomaFx = 0;
            double melhorDist = 0d;
            for (int v = 0; v < variantes.Count; v++)
            {
                int[] escolha = RecolocarGulosoNegoPeca(k, atual, variantes[v], U, aresta, limite, fixoMata);
                if (escolha != null)
                {
                    CustoDaCombinacaoNegoPeca(U, escolha, out int nota, out int penal, out int maxFx, out int somaFx, out double dist);
                    // Only a comparison below zero replaces the best, so on a tie the earlier
                    // variant stays, and variant 0 is tried first.
                    if (melhor == null || CmpCustoNegoPeca(0, nota, penal, maxFx, somaFx, dist, 0, melhorNota, melhorPenal, melhorMaxFx, melhorSomaFx, melhorDist) < 0)
                    {
                        melhor = escolha;
                        melhorRotulo = rotulos[v];
                        melhorNota = nota;
                        melhorPenal = penal;
                        melhorMaxFx = maxFx;
                        melhorSomaFx = somaFx;
                        melhorDist = dist;
                        fusao = v > 0;
                    }
                }
            }
            if (melhor == null)
            {
                como = string.Format("nenhuma — {0} variante(s) tentada(s), nenhuma fechou livre ate o rank {1}", variantes.Count, limite);
                return null;
            }
            como = string.Format("{0} -> LIVRE, nota {1}, maior faixa {2}, dist {3:F1}mm, rank {4}{5}",
                melhorRotulo,
                melhorNota,
                melhorMaxFx,
                melhorDist,
                RankDaCombinacaoNegoPeca(melhor),
                variantes.Count > 1 ? string.Format(" (melhor de {0} variantes)", variantes.Count) : "");
            return melhor;
        }

        /// <summary>
        /// Completes an assignment: entries with fixo set keep cur, and the others are placed one
        /// at a time, fewest candidates first with ties broken by position. Each takes the lowest
        /// index below min(candidate count, limite) that fixoMata does not kill and that clashes
        /// with no entry already chosen. It returns null as soon as a member finds no such index,
        /// with no backtracking. Example: with counts {5, 2, 3} and member 0 fixed, member 1 is
        /// placed before member 2.
        /// </summary>
        private static int[] RecolocarGulosoNegoPeca(int k, int[] cur, bool[] fixo, List<PossibilidadeTagPeca>[] U, Func<int, int, int, int, bool> aresta, int limite, Func<int, int, bool> fixoMata = null)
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
                        // Only entries already chosen, fixed or placed earlier, are checked;
                        // unplaced ones still hold -1.
                        if (l != f && escolha[l] >= 0 && aresta(f, i, l, escolha[l]))
                            livre = false;
                    }
                    if (livre)
                        achada = i;
                }
                if (achada < 0)
                    return null;
                escolha[f] = achada;
            }
            return escolha;
        }

        /// <summary>
        /// Sums nota, penal and distance over each member's chosen candidate and keeps both the
        /// largest and the sum of the leader bands; every esc entry must be a valid index into its
        /// U list. Example: bands 1, 3 and 2 give maxFx 3 and somaFx 6.
        /// </summary>
        private void CustoDaCombinacaoNegoPeca(List<PossibilidadeTagPeca>[] U, int[] esc, out int nota, out int penal, out int maxFx, out int somaFx, out double dist)
        {
            nota = 0;
            penal = 0;
            maxFx = 0;
            somaFx = 0;
            dist = 0d;
            for (int a = 0; a < esc.Length; a++)
            {
                PossibilidadeTagPeca pos = U[a][esc[a]];
                nota += NotaComReguaPeca(pos);
                penal += PenalNegoPeca(pos);
                dist += pos.distMm;
                int faixa = FaixaLeaderPeca(pos.leaderMm);
                if (faixa > maxFx)
                    maxFx = faixa;
                somaFx += faixa;
            }
        }

        /// <summary>
        /// Rank is one past the highest chosen index, so {2, 0, 5} gives 6 and an empty array gives
        /// 0.
        /// </summary>
        private static int RankDaCombinacaoNegoPeca(int[] esc)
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
        /// Rounds rank up to the next multiple of bloco: rank 11 with bloco 8 gives (11+7)/8*8 =
        /// 16, and rank 16 stays 16. A bloco of zero or less returns rank unchanged.
        /// </summary>
        private static int TetoDoBlocoNegoPeca(int rank, int bloco)
        {
            if (bloco > 0)
                return (rank + bloco - 1) / bloco * bloco;
            return rank;
        }

        /// <summary>
        /// Releases the memo pairs outside the cluster and logs the summary the helper returns.
        /// </summary>
        private static void SoltarMemoForaDoClusterPeca(HerancaNegociacaoPeca h, List<int> comp)
        {
            NegLogPeca(SoltarMemoForaDoClusterPecaT5(h, comp));
        }

        /// <summary>
        /// Decodes each memo key back into i = key / N and j = key % N, and releases every pair
        /// with at least one side outside comp (e.g. N 10, key 37 is pair 3, 7). Keys are collected
        /// first because a Dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static string SoltarMemoForaDoClusterPecaT5(HerancaNegociacaoPeca h, List<int> comp)
        {
            bool[] noCluster = new bool[h.N];
            foreach (int e in comp)
                noCluster[e] = true;

            List<long> fora = new List<long>();
            foreach (KeyValuePair<long, Dictionary<long, byte>> par in h.Memo)
            {
                int i = (int)(par.Key / h.N);
                int j = (int)(par.Key % h.N);
                if (!noCluster[i] || !noCluster[j])
                    fora.Add(par.Key);
            }
            long soltas = 0L;
            foreach (long chave in fora)
            {
                soltas += h.Memo[chave].Count;
                h.Memo.Remove(chave);
            }
            // Celulas loses the released cells, Soltas accumulates them across releases, and
            // Solturas counts the releases.
            h.Celulas -= soltas;
            h.Soltas += soltas;
            h.Solturas++;
            return string.Format("  [NEGOCIA-PECA] heranca: memo passou da metade do teto ({0:N0} celulas) — soltos {1:N0} de {2} par(es) fora do cluster", h.CelulasMax, soltas, fora.Count);
        }

        /// <summary>
        /// Counts memo cells over every unordered pair in the cluster, building the key with the
        /// smaller global index first as min*N+max.
        /// </summary>
        private static long CelulasDoClusterPeca(HerancaNegociacaoPeca h, List<int> comp)
        {
            long total = 0L;
            for (int b = 0; b < comp.Count; b++)
            {
                for (int c = b + 1; c < comp.Count; c++)
                {
                    int menor = Math.Min(comp[b], comp[c]);
                    int maior = Math.Max(comp[b], comp[c]);
                    Dictionary<long, byte> celulas;
                    if (h.Memo.TryGetValue((long)menor * (long)h.N + maior, out celulas))
                        total += celulas.Count;
                }
            }
            return total;
        }

        /// <summary>
        /// Summarises where the cluster's members come from: per inherited group, in ascending id,
        /// how many of its tags are present, its rank frontier and whether it had a free
        /// arrangement, plus members with no group. One group gives "herdado", two or more give
        /// "FUSAO", and none gives "conjunto NOVO".
        /// </summary>
        private static string DescreverConjuntosHerdadosPeca(HerancaNegociacaoPeca h, List<int> comp)
        {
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
                    // TryGetValue leaves qtd at 0 for a group not yet counted, so its first member
                    // stores 1.
                    porConjunto.TryGetValue(conjunto, out qtd);
                    porConjunto[conjunto] = qtd + 1;
                }
            }
            if (porConjunto.Count == 0)
                return string.Format("conjunto NOVO ({0} tag(s) sem negociacao anterior)", novas);

            List<string> partes = new List<string>();
            foreach (KeyValuePair<int, int> par in porConjunto)
            {
                ConjuntoNegociadoPeca conjunto = h.Conjuntos[par.Key];
                partes.Add(string.Format("#{0} ({1} de {2} tag(s), fronteira rank<{3}{4})", conjunto.Id, par.Value, conjunto.Tags, conjunto.Fronteira, conjunto.Livre ? "" : ", sem livre"));
            }
            return string.Format("{0} de {1}{2}",
                porConjunto.Count >= 2 ? "FUSAO" : "herdado",
                string.Join(" + ", partes),
                novas > 0 ? string.Format(" + {0} tag(s) nova(s)", novas) : "");
        }

        /// <summary>
        /// Logs the negotiation settings for n pieces: either the window ladder or the incremental
        /// policy with its inheritance and inherited-seed switches, then the time, node, pair and
        /// memo limits. A view limit of zero or less is reported as having no view limit.
        /// </summary>
        private void LogPoliticaNegociacaoPeca(int n)
        {
            string politica;
            if (!NEGO_INCREMENTAL_PECA)
            {
                politica = string.Format("ESCADA de janelas (cfg peca_negociacao_incremental=false) — janela {0} (+{1} apos a 1a livre)", NEGO_JANELA_PECA, NEGO_PASSO_POS_LIVRE_PECA);
            }
            else
            {
                politica = string.Format("INCREMENTAL passo 1 (D-080), alvo de {0} em {0}, +{1} uma unica vez apos a 1a livre (D-081), memo/mortos herdados {2} (D-087), semente herdada {3} (D-086)",
                    NEGO_JANELA_PECA,
                    NEGO_EXTENSAO_POS_LIVRE_PECA,
                    NEGO_HERANCA_PECA ? "LIGADOS" : "DESLIGADOS",
                    NEGO_SEMENTE_HERDADA_PECA ? "LIGADA" : "DESLIGADA");
            }
            NegLogPeca(string.Format("  [NEGOCIA-PECA] politica: {0} | tetos: {1} ms/cluster (+{2} por tag acima de 4, abs {3}), {4} | orcamento {5:N0} nos, {6:N0} pares testados, memo ate {7:N0} celulas | {8} rodada(s) no maximo | {9} peca(s)",
                politica,
                NEGO_MS_CLUSTER_PECA,
                NEGO_MS_POR_TAG_PECA,
                NEGO_MS_TETO_ABS_PECA,
                NEGO_MS_VISTA_PECA > 0 ? NEGO_MS_VISTA_PECA.ToString() + " ms/VISTA" : "SEM teto de vista",
                NEGO_ORCAMENTO_PECA,
                NEGO_ORC_PARES_PECA,
                NEGO_MEMO_MAX_PECA,
                NEGO_TETO_RODADAS_PECA,
                n));
        }
    }
}
