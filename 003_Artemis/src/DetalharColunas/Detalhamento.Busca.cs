using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        // ====================================================================
        // Busca das combinacoes de um cluster da negociacao (uma posicao por membro)
        // ====================================================================

        // Semente gulosa: cada membro, na ordem, fica com a primeira posicao viva que nao choca
        // com as ja escolhidas (sem nenhuma, a primeira viva).
        private static int[] SeedGreedyLivre(List<int> comp, List<ColunaPosicionada> cols, bool[][] viva, int[] tam,
            Func<int, int, int, int, bool> conflita)
        {
            int n = comp.Count;
            var esc = new int[n];
            for (int a = 0; a < n; a++)
            {
                int primeira = -1, livre = -1;
                for (int p = 0; p < tam[a] && livre < 0; p++)
                {
                    if (!viva[a][p]) continue;
                    if (primeira < 0) primeira = p;
                    bool ok = true;
                    for (int b = 0; b < a && ok; b++) ok = !conflita(a, p, b, esc[b]);
                    if (ok) livre = p;
                }
                esc[a] = livre >= 0 ? livre : Math.Max(0, primeira);
            }
            return esc;
        }

        // Backtracking sobre as posicoes vivas (ate rankMax): o membro com menos opcoes primeiro;
        // o melhor e o de menos violacoes, depois o de menor soma de ranks. Com exigirLivre so
        // combinacoes sem choque contam. Orcamento de nos e teto de tempo cortam a busca (estourou).
        private int[] BuscarMelhorCombinacao(
            List<int> comp, List<ColunaPosicionada> cols, bool[][] viva, int[] win,
            Func<int, int, int, int, bool> aresta, bool exigirLivre,
            int orcamento, int[] seed, RelogioMotor swCluster, int msTeto,
            out bool livre, out int violacoes, out bool estourou,
            int rankMax = int.MaxValue, int novo = -1, int membroNovo = -1, bool logar = true, EstatisticaBuscaNego estat = null,
            DominioBitsNego bitsFc = null, SondaClusterNego sonda = null)
        {
            int k = comp.Count;
            var ordem = Enumerable.Range(0, k).OrderBy(i => Enumerable.Range(0, Math.Min(win[i], rankMax)).Count(p => viva[i][p])).ToArray();
            int[] melhor = null;
            int melhorViol = int.MaxValue, melhorSoma = int.MaxValue;
            if (seed != null && seed.Length == k && Enumerable.Range(0, k).All(i => seed[i] < win[i]))
            {
                int vs = 0;
                for (int a = 0; a < k; a++) for (int b = a + 1; b < k; b++) if (aresta(a, seed[a], b, seed[b])) vs++;
                if (!exigirLivre || vs == 0) { melhor = (int[])seed.Clone(); melhorViol = vs; melhorSoma = seed.Sum(); }
            }
            var atual = new int[k];
            long nos = 0;
            bool corte = false;
            void Descer(int nivel, int viol, int soma)
            {
                if (corte) return;
                if (++nos > orcamento || (swCluster != null && swCluster.ElapsedMilliseconds > msTeto)) { corte = true; return; }
                if (viol > melhorViol || (viol == melhorViol && soma >= melhorSoma)) return;
                if (nivel == k)
                {
                    melhor = (int[])atual.Clone(); melhorViol = viol; melhorSoma = soma;
                    if (estat != null) estat.Completas++;
                    return;
                }
                int m = ordem[nivel];
                for (int p = 0; p < Math.Min(win[m], rankMax); p++)
                {
                    if (!viva[m][p] || (m == membroNovo && novo >= 0 && p != novo)) continue;
                    int v = 0;
                    for (int j = 0; j < nivel; j++) if (aresta(m, p, ordem[j], atual[ordem[j]])) v++;
                    if (exigirLivre && v > 0) { if (estat != null) estat.PodaConflito++; continue; }
                    atual[m] = p;
                    Descer(nivel + 1, viol + v, soma + p);
                    if (corte) return;
                }
            }
            Descer(0, 0, 0);
            if (estat != null) { estat.Chamadas++; estat.Nos += nos; if (corte) estat.Truncadas++; if (melhor == null) estat.Vazias++; }
            estourou = corte;
            livre = melhor != null && melhorViol == 0;
            violacoes = melhor != null ? melhorViol : int.MaxValue;
            if (logar && corte) NegLog(string.Format("  [NEGOCIA] busca cortada apos {0} no(s) ({1})", nos, melhor != null ? melhorViol + " violacao(oes)" : "sem combinacao"));
            return melhor;
        }

        // De baixo para cima: procura uma combinacao livre so com os ranks ate 1, depois ate 2, ...
        // A primeira camada com combinacao livre decide.
        private int[] BuscarPorCamadasDeRank(List<int> comp, List<ColunaPosicionada> cols, bool[][] vivo, int[] tam,
            Func<int, int, int, int, bool> conflita, int orcamento, RelogioMotor relogio, int msLimite, out bool livre, out int violacoes)
        {
            livre = false;
            violacoes = int.MaxValue;
            int maxRank = tam.Length == 0 ? 0 : tam.Max();
            for (int camada = 1; camada <= maxRank; camada++)
            {
                var combo = BuscarMelhorCombinacao(comp, cols, vivo, tam, conflita, true, orcamento, null, relogio, msLimite,
                    out livre, out violacoes, out bool estourou, camada, -1, -1, false);
                if (combo != null && livre) return combo;
                if (estourou) break;
            }
            return null;
        }

        // Incremental: o cluster cresce um membro por vez e cada prefixo e negociado com os ja
        // resolvidos; o resultado da ultima rodada (o cluster inteiro) decide terminal e esgotado.
        private int ResolverClusterIncremental(List<ColunaPosicionada> cols, List<int> comp, int[] idx, ref long paresTestados,
            out bool terminal, out bool esgotado)
        {
            terminal = false;
            esgotado = false;
            int movimentos = 0;
            for (int k = 2; k <= comp.Count; k++)
                movimentos += ResolverClusterNegociacao(cols, comp.Take(k).ToList(), idx, ref paresTestados, out terminal, out esgotado);
            return movimentos;
        }
    }
}
