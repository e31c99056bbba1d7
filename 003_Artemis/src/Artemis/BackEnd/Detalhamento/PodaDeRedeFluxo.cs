using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Orientacao de uma rede de fluxo montada como grafo: nos internos (tipo 0: tubos e conexoes),
    /// finais (1: ponta solta, peca, plug) e entradas (2: prumada solta, equipamento, reservatorio);
    /// arestas de[r] -> para[r]. A agua sai das entradas e anda pelos nos internos: cada aresta vai do
    /// no mais perto de uma entrada para o mais longe (orientacao +1 de->para, -1 para->de, 0 empate ou
    /// fora do alcance). Os nos internos que nenhuma entrada alcanca ficam podados.
    /// </summary>
    public static class PodaDeRedeFluxo
    {
        public static int[] Podar(int[] tipo, int[] de, int[] para, out bool[] podados, out int[] arestaDoNo)
        {
            int n = tipo.Length;
            var adj = Enumerable.Range(0, n).Select(_ => new List<int>()).ToArray();
            for (int r = 0; r < de.Length; r++) { adj[de[r]].Add(r); if (para[r] != de[r]) adj[para[r]].Add(r); }
            var dist = Enumerable.Repeat(int.MaxValue, n).ToArray();
            var fila = new Queue<int>();
            for (int v = 0; v < n; v++) if (tipo[v] == 2) { dist[v] = 0; fila.Enqueue(v); }
            while (fila.Count > 0)
            {
                int v = fila.Dequeue();
                // Finais e entradas terminam o caminho: so os nos internos passam a agua adiante.
                if (tipo[v] == 1 || (tipo[v] == 2 && dist[v] > 0)) continue;
                foreach (int r in adj[v])
                {
                    int o = de[r] == v ? para[r] : de[r];
                    if (dist[o] != int.MaxValue) continue;
                    dist[o] = dist[v] + 1;
                    fila.Enqueue(o);
                }
            }
            var orientacao = new int[de.Length];
            for (int r = 0; r < de.Length; r++)
            {
                int da = dist[de[r]], dp = dist[para[r]];
                if (da != dp) orientacao[r] = da < dp ? 1 : -1;
            }
            podados = new bool[n];
            arestaDoNo = Enumerable.Repeat(-1, n).ToArray();
            for (int v = 0; v < n; v++)
            {
                if (tipo[v] != 0) continue;
                podados[v] = dist[v] == int.MaxValue;
                arestaDoNo[v] = ArestaQueChega(v, adj[v], de, para, orientacao);
            }
            return orientacao;
        }

        /// <summary>A primeira aresta orientada que chega ao no (-1: nenhuma).</summary>
        internal static int ArestaQueChega(int v, IEnumerable<int> arestas, int[] de, int[] para, int[] orientacao)
        {
            foreach (int r in arestas.OrderBy(x => x))
                if ((orientacao[r] > 0 && para[r] == v) || (orientacao[r] < 0 && de[r] == v)) return r;
            return -1;
        }
    }
}
