using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // Custo de uma solução no pesquisador `coluna` com T0 ligado (D-082): entra o círculo (4º critério),
        // na ordem força-fora-do-crop → nota do Algoritmo → maior faixa de leader → soma das faixas → distância.
        private static string CustoT0Nego(int foraCrop, int nota, int maxFx, int somaFx, double dist) =>
            string.Format(CultureInfo.InvariantCulture,
                "(foraCrop {0}, nota {1}, maior faixa {2}, soma faixas {3}, dist {4:F1} mm)",
                foraCrop, nota, maxFx, somaFx, dist);

        // DumpClusterNego — (AJ-068) trilha da negociacao no pesquisador 'coluna' (mesmo layout do PrimeiroDetalhar).
        private void DumparClusterColuna(List<ColunaPosicionada> cols, List<int> comp, int[] idx,
                                         List<PossibilidadeTag>[] U, HerancaNegociacao h,
                                         CtxTarefaNegoColuna cx, long ms)
        {
            try
            {
                int k = comp.Count;
                var nos = new string[k]; var iniAssoc = new int[k]; var nposs = new int[k];
                for (int x = 0; x < k; x++) { nos[x] = cols[comp[x]].Id.ToString(); iniAssoc[x] = idx[x]; nposs[x] = U[x].Count; }
                var ci = CultureInfo.InvariantCulture;
                Func<int, int, string> posicao = (j, p) =>
                {
                    // No pesquisador 'coluna' a posicao e o idNego da possibilidade (os desenhos, nao as posicoes, saem)
                    CustoDaCombinacaoNego(new[] { U[j] }, new[] { p }, out int za, out int zb, out int zc, out int zu, out double zd);
                    // The trailing 0 fills the choca_congelada column, which matches congeladas=0
                    // in the context line.
                    return string.Format(ci, "{0} {1} {2} {3} {4} {5:R} 0",
                        p, U[j][p].idNego, za, zb, zc, zd);
                };
                Func<int, int, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, byte>>> crus = (a, b) =>
                {
                    // The pair key is comp[a] * N + comp[b], so it depends on the order of a and
                    // b. For example, with N = 10, tags 3 and 7 give key 37, while tags 7 and 3
                    // give key 73. CelulasDoCluster builds its key from min and max instead.
                    long ch = (long)comp[a] * h.N + comp[b];
                    var lst = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<long, byte>>();
                    System.Collections.Generic.Dictionary<long, byte> dd;
                    // Entries from the inherited memo and from the task memo are both added to one
                    // list. The null return below means neither memo holds anything for this pair.
                    if (h.Memo.TryGetValue(ch, out dd)) lst.AddRange(dd);
                    if (cx != null && cx.Memo.TryGetValue(ch, out dd)) lst.AddRange(dd);
                    return lst.Count == 0 ? null : (System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<long, byte>>)lst;
                };
                string contexto = string.Format(ci,
                    "N={0} tamanhos(N)={1} bloco={2} extensao={3} orcamento_nos={4} ms_cluster={5} congeladas=0 posicao: p idNego foraCrop nota faixa dist choca_congelada",
                    h.N, string.Join(",", comp.Select(c => h.Tamanho[c].ToString(ci))), NEGO_JANELA, NEGO_EXTENSAO_POS_LIVRE, NEGO_ORCAMENTO, NEGO_MS_CLUSTER);
                var caminho = DumpClusterNego.Gravar("coluna", k, ms, DumpClusterNego.Linhas("coluna", k, ms,
                    contexto, nos, iniAssoc, nposs, posicao, crus));
                NegLog("  [DUMP-NEGO] (coluna) cluster k=" + k + " gravado: " + (caminho ?? "FALHOU (nada gravado)"));
            }
            catch (Exception ex) { NegLog("  [DUMP-NEGO] (coluna) falhou: " + ex.GetType().Name); }
        }

        // Filtro local mútuo para N-tuplas (k tags). Apara possibilidades vivas que não coexistem com nenhum vivo
        // de alguma outra tag, até o ponto fixo. Devolve true quando alguma tag fica sem nenhuma possibilidade viva.
        private static bool FiltroMutuoNego(int k, int[] win, bool[][] viva, Func<int, int, int, int, bool> aresta,
            Func<bool> parar, out int mortos, out bool interrompido)
        {
            mortos = 0; interrompido = false;
            bool mudou = true, vazia = false;
            // The loop repeats until a full pass kills nothing, because removing one possibility
            // can take away the only support of another. It also stops as soon as some tag runs
            // out.
            while (mudou && !vazia)
            {
                mudou = false;
                for (int t = 0; t < k && !vazia; t++)
                {
                    int vivas = 0;
                    for (int j = 0; j < win[t]; j++)
                    {
                        if (!viva[t][j]) continue;
                        // The stop callback is checked every 16 possibilities (j = 0, 16, 32, …).
                        // When it fires, the method returns false with interrompido set, so a
                        // false result alone does not prove every tag kept a live possibility.
                        if ((j & 15) == 0 && parar()) { interrompido = true; return false; }
                        bool ok = true;
                        for (int o = 0; o < k && ok; o++)
                        {
                            if (o == t) continue;
                            bool achou = false;
                            for (int q = 0; q < win[o] && !achou; q++)
                                if (viva[o][q] && !aresta(t, j, o, q)) achou = true;
                            ok = achou;
                        }
                        if (!ok) { viva[t][j] = false; mudou = true; mortos++; }
                        else vivas++;
                    }
                    // One tag with no live possibility makes the whole set impossible, so the
                    // remaining tags in this pass are skipped.
                    if (vivas == 0) vazia = true;
                }
            }
            return vazia;
        }

        // Reaplica os mortos do filtro guardados para o mesmo conjunto de tags (mesmo domínio e mesma versão).
        private static int AplicarMortosHerdadosNego(HerancaNegociacao h, List<int> comp, int[] win, bool[][] viva,
            List<PossibilidadeTag>[] U, CtxTarefaNegoColuna cx = null)
        {
            // In task mode the task's own list is used instead of the inherited one.
            var lista = cx != null ? cx.Mortos : h.Mortos;
            // Nothing is reapplied when inheritance is not persistent or no records exist.
            if (!h.Persistente || lista.Count == 0) return 0;
            var pos = new Dictionary<int, int>(comp.Count);
            for (int x = 0; x < comp.Count; x++) pos[comp[x]] = x;
            int mortos = 0;
            foreach (var md in lista)
            {
                bool vale = true;
                for (int i = 0; i < md.Membros.Length && vale; i++)
                {
                    if (!pos.TryGetValue(md.Membros[i], out int x)) { vale = false; break; }
                    // A stored record is applied only if all its members are in the current set
                    // with the same window size and version. Tags in the current set that are not
                    // in the record do not block it.
                    vale = win[x] == md.Dominio[i] && h.Versao[md.Membros[i]] == md.VersaoDe[i];
                }
                if (!vale) continue;
                for (int i = 0; i < md.Membros.Length; i++)
                {
                    var ids = md.Ids[i];
                    if (ids == null || ids.Count == 0) continue;
                    int x = pos[md.Membros[i]];
                    // Possibilities are matched by idNego rather than by position, and only those
                    // inside the current window are checked.
                    for (int j = 0; j < win[x]; j++)
                        if (viva[x][j] && ids.Contains(U[x][j].idNego)) { viva[x][j] = false; mortos++; }
                }
            }
            return mortos;
        }

        // Guarda os mortos do filtro deste conjunto; entradas de subconjuntos com o mesmo domínio e versão saem.
        private static void GuardarMortosDoFiltroNego(HerancaNegociacao h, List<int> comp, int[] win, bool[][] viva,
            List<PossibilidadeTag>[] U, CtxTarefaNegoColuna cx = null)
        {
            // Without persistence, nothing is stored.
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
            int mortos = 0;
            for (int x = 0; x < k; x++)
            {
                novo.VersaoDe[x] = h.Versao[comp[x]];
                for (int j = 0; j < win[x]; j++)
                {
                    if (viva[x][j]) continue;
                    if (novo.Ids[x] == null) novo.Ids[x] = new HashSet<int>();
                    novo.Ids[x].Add(U[x][j].idNego);
                    mortos++;
                }
            }
            var lista = cx != null ? cx.Mortos : h.Mortos;
            var tirados = cx != null ? new List<MortosDoFiltroNego>() : null;
            lista.RemoveAll(o =>
            {
                // An older record is dropped only when its set is a subset of the new one and
                // every member has the same window size and version. The new record covers those
                // tags under the same conditions.
                if (!o.Conjunto.IsSubsetOf(novo.Conjunto)) return false;
                for (int i = 0; i < o.Membros.Length; i++)
                {
                    int g = Array.IndexOf(novo.Membros, o.Membros[i]);
                    if (g < 0 || novo.Dominio[g] != o.Dominio[i] || novo.VersaoDe[g] != o.VersaoDe[i]) return false;
                }
                tirados?.Add(o);
                return true;
            });
            // A record is stored only if something was killed, but matching subset records are
            // removed even when nothing was.
            if (mortos > 0) lista.Add(novo);
            // In task mode, the records removed and the record added (or null) are saved together
            // as one entry in OpsMortos.
            if (cx != null)
                cx.OpsMortos.Add(new KeyValuePair<List<MortosDoFiltroNego>, MortosDoFiltroNego>(tirados, mortos > 0 ? novo : null));
        }

        // ------------------------------ Negociacao incremental (05.14, D-080..D-083) ------------------------------

        // Uma solução no critério de custo da política (05.13, provada empiricamente): menos slots de fora do crop → melhor Algoritmo → maior faixa de leader → distância.
        private static void CustoDaCombinacaoNego(List<PossibilidadeTag>[] U, int[] esc, out int foraCrop, out int nota, out int maxFx, out int somaFx, out double dist)
        {
            foraCrop = 0; nota = 0; maxFx = 0; somaFx = 0; dist = 0;
            for (int i = 0; i < esc.Length; i++)
            {
                var p = U[i][esc[i]];
                // foraCrop, nota and distance are summed over all tags. Leader bands are counted
                // both as a sum and as a maximum.
                foraCrop += p.foraCrop; nota += p.nota; dist += p.distMm;
                var f = FaixaLeader(p.leaderMm);
                if (f > maxFx) maxFx = f;
                somaFx += f;
            }
        }

        private static int RankDaCombinacaoNego(int[] esc)
        {
            int r = 0;
            // Rank is the highest chosen index plus one. For example, esc {2, 0, 5} gives 6, and
            // an empty array gives 0.
            for (int i = 0; i < esc.Length; i++) if (esc[i] + 1 > r) r = esc[i] + 1;
            return r;
        }

        // Teto de rank de um bloco de trabalho (0160, AJ-038 { desenho abaixo do arranjo } caso 36970: com bloco=8
        // e rank caído para 8 a 1ª janela ficava [0..7] e não alcançava as possibilidades legítimas em [8..14]).
        private static int TetoDoBlocoNego(int rank, int bloco)
        {
            if (bloco <= 0) return rank;
            // This rounds rank up to a whole number of blocks. For example, rank 9 with bloco 8
            // gives 16, rank 8 gives 8, and rank 0 gives 0.
            int blocos = (rank + bloco - 1) / bloco;          // teto(rank/bloco), em inteiro
            return blocos * bloco;
        }

        // Economia de RAM antes do estouro (06.03.9, D-085, 2026-08-15): com o memo passando da
        // metade do teto de celulas, soltar do memo os pares de fora do cluster — que so
        // continuam pendentes e podem ser retestados/negociados na vez deles sem custo. Os pares
        // do cluster em curso (comp) sao intocados.
        private static void SoltarMemoForaDoCluster(HerancaNegociacao h, List<int> comp)
        {
            // dentro is sized by h.N and indexed by global tag number, so every entry in comp must
            // be below N.
            var dentro = new bool[h.N];
            foreach (int i in comp) dentro[i] = true;
            var apagar = new System.Collections.Generic.List<long>();
            foreach (var kv in h.Memo)
            {
                // This splits the key back into a pair. With N = 10, key 37 gives a = 3 and b = 7.
                // The pair is released if either side is outside the cluster.
                int a = (int)(kv.Key / h.N), b = (int)(kv.Key % h.N);
                if (!dentro[a] || !dentro[b]) apagar.Add(kv.Key);
            }
            // Cells are counted before each entry is removed, so Celulas and Soltas move by the
            // same amount.
            long celulas = 0;
            foreach (long key in apagar)
            {
                celulas += h.Memo[key].Count;
                h.Memo.Remove(key);
            }
            h.Celulas -= celulas; h.Soltas += celulas; h.Solturas++;
            NegLog($"  [NEGOCIA] heranca: memo passou da metade do teto ({h.CelulasMax:N0} celulas) — soltos {celulas:N0} de {apagar.Count} par(es) fora do cluster (voltam a ser testados se precisar)");
        }

        private static long CelulasDoCluster(HerancaNegociacao h, List<int> comp)
        {
            long t = 0;
            for (int x = 0; x < comp.Count; x++) for (int y = x + 1; y < comp.Count; y++)
                if (h.Memo.TryGetValue((long)System.Math.Min(comp[x], comp[y]) * h.N + System.Math.Max(comp[x], comp[y]), out var dd)) t += dd.Count;
            return t;
        }

        private static string DescreverConjuntosHerdados(HerancaNegociacao h, List<int> comp)
        {
            var por = new System.Collections.Generic.SortedDictionary<int, int>();
            int novas = 0;
            foreach (int i in comp)
            {
                int c = h.ConjuntoDe[i];
                if (c < 0) { novas++; continue; }
                por[c] = por.TryGetValue(c, out var q) ? q + 1 : 1;
            }
            // If no tag in comp belongs to an earlier set, the whole set is reported as new.
            if (por.Count == 0) return $"conjunto NOVO ({novas} tag(s) sem negociacao anterior)";
            var nomes = new System.Collections.Generic.List<string>();
            foreach (var kv in por)
            {
                var cj = h.Conjuntos[kv.Key];
                nomes.Add($"#{cj.Id} ({kv.Value} de {cj.Tags} tag(s), fronteira rank<{cj.Fronteira}{(cj.Livre ? "" : ", sem livre")})");
            }
            // The set is called a FUSAO when its tags come from two or more earlier sets.
            return (por.Count >= 2 ? "FUSAO" : "herdado") + " de " + string.Join(" + ", nomes) + (novas > 0 ? $" + {novas} tag(s) nova(s)" : "");
        }

        private void LogPoliticaNegociacao(int n)
        {
            NegLog(string.Format(
                "  [NEGOCIA] politica: {0} | tetos: {1} ms/cluster (+{2} por tag acima de 4, abs {3}), {4} | orcamento {5:N0} nos, {6:N0} pares testados, memo ate {7:N0} celulas | {8} rodada(s) no maximo | {9} tag(s)",
                NEGO_INCREMENTAL
                    ? string.Format("INCREMENTAL passo 1 (D-080), alvo de {0} em {0}, +{1} uma unica vez apos a 1a livre (D-081), memo/mortos herdados {2} (D-087), semente herdada {3} (D-086)",
                        NEGO_JANELA, NEGO_EXTENSAO_POS_LIVRE, NEGO_HERANCA ? "LIGADOS" : "DESLIGADOS", NEGO_SEMENTE_HERDADA ? "LIGADA" : "DESLIGADA")
                    : String.Format("ESCADA de janelas (cfg coluna_negociacao_incremental=false) — janela {0} (+{1} apos a 1a livre)", NEGO_JANELA, NEGO_PASSO_POS_LIVRE),
                NEGO_MS_CLUSTER, NEGO_MS_POR_TAG, NEGO_MS_TETO_ABS, "SEM teto de vista (05.1)",
                NEGO_ORCAMENTO, NEGO_ORC_PARES, NEGO_MEMO_MAX, System.Math.Max(10, n), n));
        }

        private void LogHerancaDaVista()
        {
            var h = _herancaNego;
            if (h == null || h.Clusters == 0) return;
            // Queries answered by the memo are the total queries minus the new ones.
            long pularam = h.Consultas - h.Novas;
            NegLog(string.Format(
                "  [NEGOCIA] heranca da vista: {0} cluster(s) resolvido(s) | memo {1:N0} celula(s) viva(s) (teto {2:N0}; {3:N0} nao guardada(s); {4:N0} solta(s) em {5} vez(es)) | {6:N0} de {7:N0} consulta(s) respondidas pelo memo ({8:P0}) | mortos do filtro: {9:N0} herdado(s), {10:N0} novo(s) | sementes herdadas: {11} de {12} adotada(s){13}",
                h.Clusters, h.Celulas, h.CelulasMax, h.NaoGuardadas, h.Soltas, h.Solturas,
                pularam, h.Consultas, h.Consultas > 0 ? (double)pularam / h.Consultas : 0d,
                h.MortosHerdados, h.MortosFiltro, h.SementesAdotadas, h.SementesTentadas,
                h.FusoesSemeadas > 0 ? $" ({h.FusoesSemeadas} por FUSAO)" : ""));
        }

        private int[] SementeHerdada(List<int> comp, List<PossibilidadeTag>[] U, int[] idx,
            Func<int, int, int, int, bool> aresta, HerancaNegociacao h, int bloco, int extensao,
            out string como, out bool fusao)
        {
            int k = comp.Count; fusao = false;
            // 1) herda — estados possiveis com o arranjo corrente sobre o conjunto atual
            var cur = new int[k]; var valida = new bool[k];
            int jmax = 0;
            // cur is read from idx by global tag number, while U is indexed by local position. A
            // current choice counts only if it is a valid index into that tag's list.
            for (int i = 0; i < k; i++) { cur[i] = idx[comp[i]]; valida[i] = cur[i] >= 0 && cur[i] < U[i].Count; if (valida[i] && cur[i] + 1 > jmax) jmax = cur[i] + 1; }
            // The search limit is the larger of the block and the highest current rank, plus the
            // extension. For example, bloco 8, jmax 11 and extensao 4 give 15.
            int limite = System.Math.Max(bloco, jmax) + extensao;
            var conflita = new bool[k];
            for (int a = 0; a < k; a++) for (int b = a + 1; b < k; b++)
                if (valida[a] && valida[b] && aresta(a, cur[a], b, cur[b])) { conflita[a] = conflita[b] = true; }
            int naoLivres = 0;
            for (int i = 0; i < k; i++) if (!valida[i] || conflita[i]) naoLivres++;
            // 2) fusão — ofertas: arranjo corrente e as fixações por conjunto herdado (a mais coesa primeiro)
            var ofertas = new List<string>(); var fixos = new List<bool[]>();
            // Offer 0 keeps every tag whose current choice is valid and clash-free, and places the
            // rest again.
            var bloco0 = new bool[k]; for (int i = 0; i < k; i++) bloco0[i] = valida[i] && !conflita[i];
            ofertas.Add(string.Format("arranjo corrente, {0} de {1} tag(s) recolocada(s)", naoLivres, k));
            fixos.Add(bloco0);
            var conjuntos = new List<int>();
            for (int i = 0; i < k; i++) { int c = h.ConjuntoDe[comp[i]]; if (c >= 0 && !conjuntos.Contains(c)) conjuntos.Add(c); }
            // Per-set offers are added only when the cluster mixes two or more inherited sets.
            // With a single set, only offer 0 is tried.
            if (conjuntos.Count >= 2)
            {
                foreach (int c in conjuntos)
                {
                    var grupo = new bool[k]; int nb = 0;
                    for (int i = 0; i < k; i++) { grupo[i] = valida[i] && h.ConjuntoDe[comp[i]] == c; if (grupo[i]) nb++; }
                    bool interno = true;
                    // A group is offered only if its kept choices do not clash among themselves.
                    // Otherwise the greedy pass would start from an arrangement that cannot hold.
                    for (int a = 0; a < k && interno; a++) for (int b = a + 1; b < k && interno; b++)
                        if (grupo[a] && grupo[b] && aresta(a, cur[a], b, cur[b])) interno = false;
                    if (interno && nb > 0) { ofertas.Add(string.Format("FUSAO: mantem o grupo #{0} ({1} tag(s)) e recoloca as outras {2}", c, nb, k - nb)); fixos.Add(grupo); }
                }
            }
            // 3) varia — melhor solução de cada oferta (mesmo critério: custo total, não o 1º encontrado);
            //    com várias gulosas o fim barato vence o começo caro (caso 37660+37880)
            int[] melhor = null; string melhorComo = null;
            int mforaCrop = 0, mnota = 0, mmaxFx = 0, msomaFx = 0; double mdist = 0;
            for (int o = 0; o < fixos.Count; o++)
            {
                int[] e = RecolocarGulosoNego(k, cur, fixos[o], U, aresta, limite);
                if (e == null) continue;
                CustoDaCombinacaoNego(U, e, out var aforaCrop, out var anota, out var amaxFx, out var asomaFx, out var adist);
                // The comparison is strict, so on a tie the earlier offer wins, and the current
                // arrangement is preferred over the fusion offers.
                if (melhor == null || CmpCusto(0, aforaCrop, anota, amaxFx, asomaFx, adist, 0, mforaCrop, mnota, mmaxFx, msomaFx, mdist) < 0)
                {
                    melhor = e; melhorComo = ofertas[o]; mforaCrop = aforaCrop; mnota = anota; mmaxFx = amaxFx; msomaFx = asomaFx; mdist = adist;
                    // fusao reports whether the winning offer kept an inherited set instead of the
                    // current arrangement.
                    fusao = o > 0;
                }
            }
            // null means no offer could place every tag without a clash within the limit.
            if (melhor == null) { como = string.Format("nenhuma — {0} variante(s) tentada(s), nenhuma fechou livre ate o rank {1}", fixos.Count, limite); return null; }
            como = string.Format("{0} -> LIVRE, nota {1}, maior faixa {2}, dist {3:F1}mm, rank {4}{5}",
                melhorComo, mnota, mmaxFx, mdist, RankDaCombinacaoNego(melhor),
                fixos.Count > 1 ? string.Format(" (melhor de {0} variantes)", fixos.Count) : "");
            return melhor;
        }

        // Guloso rank-1 com partida fixa: só as não-fixas são recolocadas, cada uma na 1ª possibilidade
        // (até o limite) que não cruza nenhuma já colocada.
        private static int[] RecolocarGulosoNego(int k, int[] cur, bool[] fixo, List<PossibilidadeTag>[] U,
            Func<int, int, int, int, bool> aresta, int limite)
        {
            var esc = new int[k];
            // Fixed tags keep their current index. The value -1 marks a tag not yet placed, which
            // the clash check below skips.
            for (int i = 0; i < k; i++) esc[i] = fixo[i] ? cur[i] : -1;
            // Tags with fewer possibilities are placed first, with ties broken by index, so the
            // result is deterministic for the same input.
            foreach (int t in Enumerable.Range(0, k).Where(i => !fixo[i]).OrderBy(i => U[i].Count).ThenBy(i => i))
            {
                // The search stops at the limit or at the end of the list, whichever comes first.
                int w = System.Math.Min(U[t].Count, limite);
                int jmin = -1;
                // Each tag takes its lowest-index possibility that clashes with nothing placed so
                // far. Later choices are never revisited.
                for (int j = 0; j < w && jmin < 0; j++)
                {
                    bool ok = true;
                    for (int a = 0; a < k && ok; a++) if (a != t && esc[a] >= 0 && aresta(t, j, a, esc[a])) ok = false;
                    if (ok) jmin = j;
                }
                // If any tag has no clash-free option, the whole offer fails.
                if (jmin < 0) return null;
                esc[t] = jmin;
            }
            return esc;
        }
    }
}
