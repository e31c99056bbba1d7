using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Motor que completa o sentido da rede de agua depois do Resolver: elege fontes entre as
    /// bordas (pela nota da borda, ou a mais alta quando nao ha nota), reorienta o que ficou sem
    /// sentido a partir delas e refaz um trecho solto quando a conferencia das setas pede.
    /// </summary>
    public static class MotorDeEspera
    {
        public sealed class ResumoRede
        {
            public int TubosDeAgua, Preenchidos, Cedidos, Conflitos, Acusados, Blocos, Malhas, Mistos, Eleitas;
            public List<long> Disputas = new List<long>();
            public List<string> Linhas = new List<string>();
        }

        /// <summary>A classe da agua que o motor usa: a do proprio elemento.</summary>
        public static int ClasseMotor(RedeFluxoVista.Elem e) { return e == null ? 0 : e.Classe; }

        /// <summary>Arestas que estao num ciclo (as que nao sao ponte do grafo).</summary>
        public static bool[] ArestasEmCiclo(RedeFluxoVista.Resultado R)
        {
            int n = R.Tipo.Length;
            var ciclo = new bool[R.A.Length];
            var adj = RedeFluxoVista._Adjacencia(R);
            var ordem = new int[n]; var baixo = new int[n];
            for (int i = 0; i < n; i++) ordem[i] = -1;
            int t = 0;
            for (int s = 0; s < n; s++)
            {
                if (ordem[s] >= 0) continue;
                // Busca em profundidade sem recursao: (no, aresta de chegada, proxima posicao na lista).
                var pilha = new Stack<int[]>();
                ordem[s] = baixo[s] = t++;
                pilha.Push(new[] { s, -1, 0 });
                while (pilha.Count > 0)
                {
                    int[] f = pilha.Peek();
                    int v = f[0];
                    if (f[2] < adj[v].Count)
                    {
                        int r = adj[v][f[2]++];
                        if (r == f[1]) continue;
                        int o = R.A[r] == v ? R.B[r] : R.A[r];
                        if (ordem[o] < 0) { ordem[o] = baixo[o] = t++; pilha.Push(new[] { o, r, 0 }); }
                        else baixo[v] = Math.Min(baixo[v], ordem[o]);
                        continue;
                    }
                    pilha.Pop();
                    if (f[1] >= 0)
                    {
                        int p = pilha.Peek()[0];
                        baixo[p] = Math.Min(baixo[p], baixo[v]);
                        // Ponte: o filho nao alcanca nada acima do pai.
                        ciclo[f[1]] = baixo[v] <= ordem[p];
                    }
                }
            }
            // Laco de um no so e ciclo tambem.
            for (int r = 0; r < R.A.Length; r++) if (R.A[r] == R.B[r]) ciclo[r] = true;
            return ciclo;
        }

        /// <summary>
        /// Completa a rede: fontes sao as entradas que o Resolver achou mais as bordas com estado 2
        /// (eleitas pela nota); sem estado e sem entrada, a borda mais alta e eleita. O que continua
        /// sem sentido e orientado a partir delas, com passada 8.
        /// </summary>
        public static ResumoRede AplicarNaRede(RedeFluxoVista.Modelo m, RedeFluxoVista.Resultado R, RedeFluxoVista.Regra rg,
            Func<RedeFluxoVista.Elem, int> classe, int[] estado)
        {
            var res = new ResumoRede();
            if (R == null || R.Tipo == null) return res;
            if (classe == null) classe = ClasseMotor;
            res.TubosDeAgua = R.Atravessados.Count(id => m.Elems.ContainsKey(id) && m.Elems[id].Tubo && classe(m.Elems[id]) != 0);
            if (res.TubosDeAgua == 0) return res;

            var fontes = new List<int>();
            var bordas = new List<int>();
            for (int v = 0; v < R.Tipo.Length; v++)
            {
                if (R.Tipo[v] != (int)RedeFluxoVista.NoTipo.Ponta) continue;
                if (R.Natureza[v] == RedeFluxoVista.NAT_BORDA) bordas.Add(v);
                if (estado != null && v < estado.Length && estado[v] == 2) { fontes.Add(v); res.Eleitas++; }
            }
            if (estado == null && R.Entradas == 0 && bordas.Count > 0)
            {
                fontes.Add(bordas.OrderByDescending(v => R.ConDoNo[v].Z).ThenBy(v => R.ElemDoNo[v]).First());
                res.Eleitas++;
            }
            if (fontes.Count == 0) return res;
            // As eleitas mandam: as arestas das bordas rebaixadas e as que o desempate tinha posto voltam a ficar sem sentido.
            if (estado != null)
                for (int r = 0; r < R.A.Length; r++)
                {
                    long a = R.ElemDoNo[R.A[r]], b = R.ElemDoNo[R.B[r]];
                    int pa, pb;
                    if ((R.Passada.TryGetValue(a, out pa) && pa == 2) || (R.Passada.TryGetValue(b, out pb) && pb == 2)) R.SentidoFinal[r] = 0;
                }
            foreach (long id in R.Passada.Where(kv => kv.Value == 2).Select(kv => kv.Key).ToList())
                if (estado != null) { R.Montante.Remove(id); R.Passada.Remove(id); }
            var entradas = Enumerable.Range(0, R.Tipo.Length).Where(v => _Entra(R, v)).ToList();
            res.Preenchidos = RedeFluxoVista.Orientar(m, R, fontes.Concat(entradas).Distinct().ToList(), 8, null);
            foreach (var kv in R.Montante.Where(kv => m.Elems.ContainsKey(kv.Key) && m.Elems[kv.Key].Tubo))
            {
                // Tubo de classe diferente da agua que chega pelo vizinho de montante: aviso de mistura.
                Con0(m, kv.Value, classe, res);
            }
            res.Linhas.Add("motor: " + res.Eleitas + " fonte(s) eleita(s), " + res.Preenchidos + " elemento(s) preenchido(s)");
            return res;
        }

        private static void Con0(RedeFluxoVista.Modelo m, RedeFluxoVista.Con c, Func<RedeFluxoVista.Elem, int> classe, ResumoRede res)
        {
            int ce = classe(m.Elems[c.Elem]);
            foreach (long f in c.FisElem)
            {
                RedeFluxoVista.Elem o;
                if (!m.Elems.TryGetValue(f, out o) || !o.Tubo) continue;
                int co = classe(o);
                if (ce != 0 && co != 0 && ce != co) { res.Mistos++; if (!res.Disputas.Contains(c.Elem)) res.Disputas.Add(c.Elem); }
            }
        }

        private static bool _Entra(RedeFluxoVista.Resultado R, int v)
        {
            if (R.Tipo[v] != (int)RedeFluxoVista.NoTipo.Ponta) return false;
            for (int r = 0; r < R.A.Length; r++)
                if ((R.A[r] == v && R.SentidoFinal[r] > 0) || (R.B[r] == v && R.SentidoFinal[r] < 0)) return true;
            return false;
        }

        /// <summary>
        /// Refaz o sentido dos tubos soltos (nao firmes) a partir da juncao: solta o sentido deles e
        /// reorienta a rede pelas entradas que ficaram. Devolve o novo montante de cada solto, ou null
        /// com o motivo quando nenhum ganhou sentido.
        /// </summary>
        public static Dictionary<long, RedeFluxoVista.Con> ResolverSoltando(RedeFluxoVista.Modelo m, RedeFluxoVista.Resultado rede,
            RedeFluxoVista.Regra rg, Func<RedeFluxoVista.Elem, int> classe, long juncao, ICollection<long> soltos, out string motivo)
        {
            motivo = null;
            var R = new RedeFluxoVista.Resultado
            {
                Tipo = rede.Tipo, A = rede.A, B = rede.B, ConA = rede.ConA, ConB = rede.ConB, Natureza = rede.Natureza,
                ElemDoNo = rede.ElemDoNo, ConDoNo = rede.ConDoNo, Atravessados = rede.Atravessados, Entradas = rede.Entradas,
                SentidoFinal = (int[])rede.SentidoFinal.Clone(),
                Montante = rede.Montante.Where(kv => !soltos.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value)
            };
            for (int r = 0; r < R.A.Length; r++)
                if (soltos.Contains(R.ElemDoNo[R.A[r]]) || soltos.Contains(R.ElemDoNo[R.B[r]])) R.SentidoFinal[r] = 0;
            var entradas = Enumerable.Range(0, R.Tipo.Length).Where(v => _Entra(R, v)).ToList();
            RedeFluxoVista.Orientar(m, R, entradas, 8, soltos);
            var sol = soltos.Where(t => R.Montante.ContainsKey(t)).ToDictionary(t => t, t => R.Montante[t]);
            if (sol.Count == 0) { motivo = "nenhum tubo solto ganhou sentido a partir das entradas da rede"; return null; }
            return sol;
        }
    }
}
