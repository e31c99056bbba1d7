/*
 * Decides which end of a pipe enters by weighing a rule's result against an additive tree model
 * loaded from a text file. Grafo indexes the elements and their two-way links from connector
 * references, and marks sloped pipes as visible. From each pipe end, Ponta walks that graph
 * breadth-first to gather neighbour, slope and distance features, and DoisLados adds a vote from
 * the first element that settles the question. Ficha merges both ends' features with the rule's
 * outcome, score and hint into one named map. ChanceEntraP0 scores that map with the trees,
 * ChanceComDoisLados can shift the score by the vote, and Decidir weighs the result against the
 * rule.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento
{

    public static class IASentido
    {

        /// <summary>
        /// Nomes fixes the feature order the trees index into and Base is the starting logit.
        /// Limiar stays 0.80 and PesoDoisLados stays 0 when the file has no line for them. Each
        /// tree is an array of nodes, and each node is an array of numbers that Chance reads.
        /// </summary>
        public sealed class Modelo
        {
            public string[] Nomes;
            public double Base;
            public double PesoDoisLados;
            public string Origem;
            public double Limiar = 0.80;
            public List<double[][]> Arvores = new List<double[][]>();
        }

        public static Modelo Carregar(string caminho)
        {
            var m = new Modelo { Origem = caminho };
            var ci = CultureInfo.InvariantCulture;
            // A key repeated later in the file overwrites the earlier value. The prefix checks run
            // before the tree branch, so header lines are never parsed as trees.
            foreach (var linha in File.ReadAllLines(caminho))
            {
                if (linha.StartsWith("nomes|")) m.Nomes = linha.Substring(6).Split('|');
                else if (linha.StartsWith("base|")) m.Base = double.Parse(linha.Substring(5), ci);
                else if (linha.StartsWith("limiar|")) m.Limiar = double.Parse(linha.Substring(7), ci);
                else if (linha.StartsWith("peso_dois_lados|"))
                    m.PesoDoisLados = double.Parse(linha.Substring(16), ci);
                else if (linha.Length > 0 && !linha.StartsWith("#"))
                {
                    // Nodes are split by ';' and their fields by ','. For example,
                    // "2,0.5,1,1,2,0,0" is a split on feature 2 at 0.5 that sends NaN to node 1. A
                    // field that is not a number makes double.Parse throw.
                    var arvore = linha.Split(';')
                        .Select(no => no.Split(',').Select(s => double.Parse(s, ci)).ToArray())
                        .ToArray();
                    m.Arvores.Add(arvore);
                }
            }
            // Rejecting a file with no names or no trees lets Chance and Vetor rely on both.
            if (m.Nomes == null || m.Arvores.Count == 0)
                throw new InvalidDataException("modelo da IA vazio: " + caminho);
            return m;
        }

        /// <summary>
        /// Walks each tree from node 0 to a leaf, adds the leaf values to Base, then applies the
        /// logistic function. For example, Base 0 with leaves 0.7 and -0.2 gives 0.5, and
        /// 1/(1+e^-0.5) ≈ 0.62.
        /// </summary>
        public static double Chance(Modelo m, double[] x)
        {
            double soma = m.Base;
            foreach (var arv in m.Arvores)
            {
                int n = 0;
                // Node fields: [0] is the index into x and [1] the threshold. [2] is nonzero when
                // NaN goes to child [3]. [3] and [4] are the children for values at or below the
                // threshold and above it. [5] is nonzero on a leaf, and [6] holds the leaf value.
                while (arv[n][5] == 0.0)
                {
                    double v = x[(int)arv[n][0]];
                    if (double.IsNaN(v)) n = arv[n][2] != 0.0 ? (int)arv[n][3] : (int)arv[n][4];
                    else n = v <= arv[n][1] ? (int)arv[n][3] : (int)arv[n][4];
                }
                soma += arv[n][6];
            }
            return 1.0 / (1.0 + Math.Exp(-soma));
        }

        /// <summary>
        /// Scores the map as given and with the ends swapped, then averages the direct chance with
        /// the complement of the swapped one, so swapping the ends mirrors the result. For example,
        /// 0.8 direct and 0.3 swapped give (0.8 + 0.7) / 2 = 0.75.
        /// </summary>
        public static double ChanceEntraP0(Modelo m, Dictionary<string, double> ficha)
        {
            double direta = Chance(m, Vetor(m, ficha));
            double virada = Chance(m, Vetor(m, Trocada(ficha)));
            return (direta + 1.0 - virada) / 2.0;
        }

        /// <summary>
        /// Names missing from the map become 0.0, and map keys not in Nomes are ignored.
        /// </summary>
        private static double[] Vetor(Modelo m, Dictionary<string, double> f)
        {
            var x = new double[m.Nomes.Length];
            for (int j = 0; j < x.Length; j++)
                x[j] = f.TryGetValue(m.Nomes[j], out double v) ? v : 0.0;
            return x;
        }

        /// <summary>
        /// Exchanges P0 and P1 in the map: regra 1 and 0 swap while 0.5 stays, A_ and B_ values
        /// trade places, and each dif_ changes sign. Every one of these keys must exist, as Ficha
        /// builds them, or the indexer throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, double> Trocada(Dictionary<string, double> x)
        {
            var t = new Dictionary<string, double>(x);
            t["regra"] = x["regra"] == 0.5 ? 0.5 : 1 - x["regra"];
            foreach (var n in POR_PONTA)
            {
                t["A_" + n] = x["B_" + n];
                t["B_" + n] = x["A_" + n];
                t["dif_" + n] = -x["dif_" + n];
            }
            return t;
        }

        private static double H(FluxoGravidade.Elem e)
        {
            double dx = e.P0[0] - e.P1[0], dy = e.P0[1] - e.P1[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Vertical means less than 50 of length in plan, whatever the Z difference.
        /// </summary>
        private static bool Vertical(FluxoGravidade.Elem e) => H(e) < 50.0;

        /// <summary>
        /// Sloped means at least 50 in plan, at least 2 of drop and a ratio of at least 0.002. For
        /// example, 1000 in plan with a drop of 2 passes, but 2000 with a drop of 2 fails the
        /// ratio.
        /// </summary>
        private static bool Inclinado(FluxoGravidade.Elem e)
        {
            double h = H(e);
            double dz = Math.Abs(e.P0[2] - e.P1[2]);
            return h >= 50.0 && dz >= 2.0 && dz / h >= 0.002;
        }

        private static double Dist(double[] p, FluxoGravidade.Con c)
        {
            double dx = p[0] - c.X, dy = p[1] - c.Y, dz = p[2] - c.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static double Dist(double[] a, double[] b)
        {
            double dx = a[0] - b[0], dy = a[1] - b[1], dz = a[2] - b[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>conector que referencia algum outro elemento</summary>
        private static bool TemRefs(FluxoGravidade.Con c) => c.Refs != null && c.Refs.Length > 0;

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        /// <summary>
        /// Returns null for an empty list and keeps the first connector on ties.
        /// </summary>
        private static FluxoGravidade.Con MaisPerto(List<FluxoGravidade.Con> cs, double[] p)
        {
            FluxoGravidade.Con melhor = null;
            double dist = double.MaxValue;
            foreach (var c in cs)
            {
                double d = Dist(p, c);
                if (d < dist)
                {
                    dist = d;
                    melhor = c;
                }
            }
            return melhor;
        }

        /// <summary>
        /// Index 0 stands for an end with no neighbour. Ponta maps element Tipo 0..5 onto indices
        /// 1..6.
        /// </summary>
        private static readonly string[] NOMES_TIPO = { "livre", "outro", "tubo", "conexao", "acessorio", "peca", "equip" };

        /// <summary>Indícios das regras, cada um vira 1 se vale e 0 se não</summary>
        private static readonly string[] INDICIOS = { "1 Z", "3 ponta em caixa", "3 porta de caixa",
            "4 uma saida", "5 juncao", "5b fecha", "7 diametro", "7b fecha", "8 ponto baixo" };

        private static readonly string[] PLACAR = { "soma", "veto", "G1", "G2", "G3", "G3b", "G4", "G6", "G7", "D1", "tubos_rede" };

        /// <summary>
        /// Static initializers run in textual order, so NOMES_TIPO must stay above this line or
        /// BuildPorPonta would read null.
        /// </summary>
        private static readonly string[] POR_PONTA = BuildPorPonta();

        /// <summary>
        /// Yields 24 names: 15 fixed ones, a t_ name for each of the 7 types, and the two DoisLados
        /// outputs.
        /// </summary>
        private static string[] BuildPorPonta()
        {
            var l = new List<string> { "dir_out", "viz_bocas", "viz_ligadas", "eh_ramal", "ang_tronco",
                "viz_raio_rel", "lado_el", "lado_pecas", "lado_equip", "lado_livres",
                "d_vertical", "d_caixa", "viz_incl_soma", "viz_incl_n", "viz_incl_perto" };
            foreach (var n in NOMES_TIPO) l.Add("t_" + n);
            l.Add("dl_voto");
            l.Add("dl_dist");
            return l.ToArray();
        }

        /// <summary>
        /// O que a ponta do tubo vê no grafo: tipo do vizinho, se a boca é de saída,
        /// a geometria do vizinho (ramal ou tronco), o que há do lado desta ponta,
        /// distância a verticais e caixas, inclinação dos tubos próximos e o voto de DoisLados.
        /// </summary>
        private static Dictionary<string, double> Ponta(Grafo G, FluxoGravidade.Elem tubo, double[] p)
        {
            var v = new Dictionary<string, double>();
            // Setting every key to 0 first lets Ficha and Trocada index any per-end key safely.
            foreach (var n in POR_PONTA) v[n] = 0.0;

            // Only the connector nearest this end is used, and only its references present in the
            // graph count. The first of those is the neighbour whose type and shape are described.
            FluxoGravidade.Con meu = tubo.Cons.Count > 0 ? MaisPerto(tubo.Cons, p) : null;
            var vizDiretos = meu != null && meu.Refs != null
                ? meu.Refs.Where(r => G.E.ContainsKey(r)).ToList() : new List<long>();
            var lado = vizDiretos.Count > 0 ? G.E[vizDiretos[0]] : null;

            // Clamping Tipo before the +1 shift makes a negative Tipo read as "outro" and anything
            // above 5 as "equip".
            v["t_" + (lado == null ? "livre" : NOMES_TIPO[Math.Max(0, Math.Min(5, lado.Tipo)) + 1])] = 1.0;
            v["dir_out"] = meu != null && meu.Dir == "Out" ? 1.0 : 0.0;
            double raioEu = meu != null ? meu.R : 0.0;

            if (lado != null)
            {
                var cons = lado.Cons;
                v["viz_bocas"] = cons.Count;
                v["viz_ligadas"] = cons.Count(TemRefs);
                if (cons.Count > 0)
                {
                    FluxoGravidade.Con meuLado = MaisPerto(cons, p);
                    var outros = cons.Where(x => !ReferenceEquals(x, meuLado)).ToList();
                    // eh_ramal is 0 when another connector points almost exactly opposite this
                    // side (dot below -0.95) and 1 otherwise. ang_tronco is the largest angle
                    // between this side's reversed Dz and each other Dz: an opposite pair gives 0
                    // degrees and a perpendicular one gives 90. The clamp keeps Acos in its domain
                    // despite rounding.
                    if (cons.Count >= 3 && outros.Count > 0 && meuLado.Dz != null)
                    {
                        v["eh_ramal"] = outros.Any(x => x.Dz != null && Dot(meuLado.Dz, x.Dz) < -0.95) ? 0.0 : 1.0;
                        v["ang_tronco"] = outros.Where(x => x.Dz != null)
                            .Select(x => Math.Acos(Math.Max(-1.0, Math.Min(1.0, -Dot(meuLado.Dz, x.Dz))))
                                * 180.0 / Math.PI).DefaultIfEmpty(0.0).Max();
                    }
                    // Stays 0 when this end's connector has no radius.
                    if (raioEu != 0.0) v["viz_raio_rel"] = cons.Max(x => x.R) / raioEu;
                }
            }

            // Marking the pipe itself as visited stops the walk from passing through it. The walk
            // has no depth limit, and each element it reaches adds to the lado_ counts. Every
            // enqueued id is in G.E, because direct neighbours were filtered and Grafo links only
            // known ids.
            var visitados = new HashSet<long> { tubo.Id };
            var fila = new Queue<KeyValuePair<long, int>>();
            foreach (var r in vizDiretos)
                if (visitados.Add(r)) fila.Enqueue(new KeyValuePair<long, int>(r, 1));

            double vertical = 99, caixa = 99, inclSoma = 0, inclPerto = 0;
            int inclN = 0;
            while (fila.Count > 0)
            {
                var par = fila.Dequeue();
                long id = par.Key;
                int dist = par.Value;
                var el = G.E[id];
                int tp = el.Tipo;

                v["lado_el"] += 1;
                if (tp == 4) v["lado_pecas"] += 1;
                if (tp == 5) v["lado_equip"] += 1;
                if (tp == 1 && el.P0 != null && el.P1 != null)
                {
                    if (el.Cons.Any(x => !TemRefs(x)))
                        v["lado_livres"] += 1;   // tubo com boca livre = ponta solta
                    if (Vertical(el)) vertical = Math.Min(vertical, dist);
                    // Only sloped pipes within 6 hops vote. Each gives +1 when its far end is
                    // lower than its end nearer p and -1 otherwise, divided by the hop count. For
                    // example, a descending pipe at 1 hop and a rising one at 2 hops give 1 - 0.5
                    // = 0.5. Because the search is breadth-first, viz_incl_perto keeps the nearest
                    // pipe's sign.
                    if (G.Visiveis.Contains(id) && dist <= 6)
                    {
                        // tubo perto pesa mais que tubo longe
                        double[] aEl = el.P0, bEl = el.P1;
                        if (Dist(el.P0, p) > Dist(el.P1, p)) { aEl = el.P1; bEl = el.P0; }
                        double olha = bEl[2] < aEl[2] ? 1.0 : -1.0;
                        inclSoma += olha / dist;
                        inclN += 1;
                        if (inclPerto == 0.0) inclPerto = olha;
                    }
                }
                if (tp == 3 && el.Cons.Count >= 3) caixa = Math.Min(caixa, dist);

                foreach (long o in G.Viz(id))
                    if (visitados.Add(o)) fila.Enqueue(new KeyValuePair<long, int>(o, dist + 1));
            }
            v["d_vertical"] = vertical;
            v["d_caixa"] = caixa;
            v["viz_incl_soma"] = inclSoma;
            v["viz_incl_n"] = inclN;
            v["viz_incl_perto"] = inclPerto;
            int voto, dist2lados;
            DoisLados(G, tubo, p, out voto, out dist2lados);
            v["dl_voto"] = voto;
            v["dl_dist"] = dist2lados;
            return v;
        }

        /// <summary>
        /// Anda pelo grafo a partir da ponta do tubo até achar uma peça ou um tubo
        /// vertical ou inclinado, e vê de que lado dele a ponta chegou.
        ///   voto: +1 se este tubo é saída, -1 se é entrada, 0 se não comprova
        ///   dist: quantas ligações andou até decidir
        /// </summary>
        public static void DoisLados(Grafo G, FluxoGravidade.Elem tubo, double[] p, out int voto, out int dist)
        {
            // Without a decision the vote stays 0 and the distance 99, so this end adds nothing in
            // ChanceComDoisLados.
            voto = 0;
            dist = 99;
            if (tubo.Cons.Count == 0) return;
            FluxoGravidade.Con meu = MaisPerto(tubo.Cons, p);
            var fila = new Queue<long[]>();   // id, dist, pai
            var vis = new HashSet<long> { tubo.Id };
            if (meu.Refs != null)
                foreach (long r in meu.Refs)
                    if (G.E.ContainsKey(r) && vis.Add(r)) fila.Enqueue(new long[] { r, 1, tubo.Id });
            while (fila.Count > 0)
            {
                var par = fila.Dequeue();
                long id = par[0];
                int d = (int)par[1];
                long pai = par[2];
                var el = G.E[id];
                // A Tipo 4 element ends the search at once with +1.
                if (el.Tipo == 4)   // peça: resolve a dúvida
                {
                    voto = +1;
                    dist = d;
                    return;
                }
                if (el.Tipo == 1 && el.P0 != null && el.P1 != null
                    && (Vertical(el) && Math.Abs(el.P0[2] - el.P1[2]) > 50.0
                        || G.Visiveis.Contains(id)))
                {
                    var conPai = el.Cons.FirstOrDefault(c => c.Refs != null && c.Refs.Contains(pai));
                    if (conPai != null)   // por qual ponta chegou: a outra é o lado onde está
                    {
                        // Takes the endpoint farther from the arrival connector and measures its
                        // height against that connector. For example, a connector at Z 100 and a
                        // far end at 40 give dz -60 and a vote of -1, while a rise gives +1.
                        double[] meuLado = Dist(el.P0, conPai) < Dist(el.P1, conPai) ? el.P1 : el.P0;
                        double dz = meuLado[2] - conPai.Z;
                        // dz >= 2 dá folga de alinhamento
                        if (Math.Abs(dz) >= 2.0) { voto = dz < 0 ? -1 : +1; dist = d; return; }
                    }
                }
                // A pipe that does not decide is walked through like any other element, for
                // example when no connector references the parent or the rise is under 2.
                foreach (long o in G.Viz(id))
                    if (vis.Add(o)) fila.Enqueue(new long[] { o, d + 1, id });
            }
        }

        /// <summary>
        /// Chance de a ponta P0 ser a entrada, somando ao logit o voto de DoisLados
        /// de cada ponta dividido pela distância, com o peso dado.
        /// </summary>
        public static double ChanceComDoisLados(Modelo m, Dictionary<string, double> ficha, double peso)
        {
            double p = ChanceEntraP0(m, ficha);
            if (peso == 0.0) return p;
            // p fora de (0, 1) faria o logaritmo virar infinito
            p = Math.Max(1e-9, Math.Min(0.999999999, p));
            // dl_dist is at least 1 when a vote exists and 99 otherwise, so maps from Ficha never
            // divide by zero. For example, A voting +1 at 1 hop and B voting -1 at 2 hops give
            // 1.5, which with peso 0.5 adds 0.75 to the logit.
            double dif = ficha["A_dl_voto"] / ficha["A_dl_dist"] - ficha["B_dl_voto"] / ficha["B_dl_dist"];
            return 1.0 / (1.0 + Math.Exp(-(Math.Log(p / (1.0 - p)) + peso * dif)));
        }

        public static Dictionary<string, double> Ficha(Grafo G, FluxoGravidade.Saida S, long id)
        {
            var el = G.E[id];
            var a = Ponta(G, el, el.P0);
            var b = Ponta(G, el, el.P1);
            // regra is 1.0 when the rule gave 0, 0.0 for any other value, and 0.5 when the rule
            // has no entry for this pipe.
            bool achou = S.Entra.TryGetValue(id, out int regraEntra);
            S.Indicio.TryGetValue(id, out string indicio);
            S.PlacarDoTubo.TryGetValue(id, out int[] pl);
            var ficha = new Dictionary<string, double>
            {
                ["log_h"] = Math.Log(1.0 + H(el)),
                ["diam"] = 2.0 * (el.Cons.Count > 0 ? el.Cons[0].R : 0.0),
                ["vertical"] = Vertical(el) ? 1.0 : 0.0,
                ["duvida"] = S.DuvidaDoTubo.Contains(id) ? 1.0 : 0.0,
                ["regra"] = !achou ? 0.5 : (regraEntra == 0 ? 1.0 : 0.0),
            };
            // Missing or short score arrays leave the remaining slots at 0.
            for (int i = 0; i < PLACAR.Length; i++)
                ficha["pl_" + PLACAR[i]] = pl != null && i < pl.Length ? pl[i] : 0.0;
            // A hint not listed in INDICIOS leaves every ind_ feature at 0.
            foreach (var nome in INDICIOS)
                ficha["ind_" + nome] = indicio == nome ? 1.0 : 0.0;
            foreach (var nome in POR_PONTA)
            {
                ficha["A_" + nome] = a[nome];
                ficha["B_" + nome] = b[nome];
                ficha["dif_" + nome] = a[nome] - b[nome];
            }
            return ficha;
        }

        /// <summary>
        /// Returns 0 or 1, or -1 when nothing decides, and names the source in quem. Confidence is
        /// the larger of chanceP0 and its complement, and exactly 0.5 picks 0. With limiar 0.8 and
        /// no rule, 0.85 gives 0 ("ia") and 0.3 gives -1. A rule of 0 with a chance of 0.1 becomes
        /// 1 ("ia-troca"). Below the threshold the rule stands.
        /// </summary>
        public static int Decidir(int? regra, double chanceP0, double limiar, out string quem)
        {
            int eu = chanceP0 >= 0.5 ? 0 : 1;
            double conf = Math.Max(chanceP0, 1.0 - chanceP0);
            if (regra == null)
            {
                quem = conf >= limiar ? "ia" : "nenhum";
                return conf >= limiar ? eu : -1;
            }
            if (eu != regra.Value && conf >= limiar)
            {
                quem = "ia-troca";
                return eu;
            }
            quem = "regra";
            return regra.Value;
        }

        /// <summary>Grafo de conexão dos elementos</summary>
        public sealed class Grafo
        {
            public Dictionary<long, FluxoGravidade.Elem> E = new Dictionary<long, FluxoGravidade.Elem>();
            public Dictionary<long, List<long>> Adj = new Dictionary<long, List<long>>();
            public HashSet<long> Visiveis = new HashSet<long>();

            /// <summary>
            /// A repeated Id replaces the earlier element in E. Each reference to another known id
            /// links both ways, so Adj is symmetric.
            /// </summary>
            public Grafo(List<FluxoGravidade.Elem> els)
            {
                foreach (var e in els) E[e.Id] = e;
                foreach (var e in els)
                    foreach (var c in e.Cons)
                        if (c.Refs != null)
                            foreach (long r in c.Refs)
                                if (E.ContainsKey(r) && r != e.Id) { Liga(e.Id, r); Liga(r, e.Id); }
                foreach (var e in els)
                    if (e.Tipo == 1 && e.P0 != null && e.P1 != null && Inclinado(e))
                        Visiveis.Add(e.Id);
            }

            /// <summary>
            /// Skipping an existing link means a repeated reference adds only one neighbour entry.
            /// </summary>
            private void Liga(long a, long b)
            {
                if (!Adj.TryGetValue(a, out var l)) Adj[a] = l = new List<long>();
                if (!l.Contains(b)) l.Add(b);
            }

            /// <summary>
            /// Returns the stored list itself, or a new empty list for an id with no links.
            /// </summary>
            public List<long> Viz(long a) => Adj.TryGetValue(a, out var l) ? l : new List<long>();
        }
    }
}
