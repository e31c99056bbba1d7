/*
 * Infers which end of each water pipe the water enters by, working on a network of elements linked
 * through the Refs lists of their connectors. Rede indexes the elements and builds a symmetric
 * adjacency. It also classifies each element from its accent-free lowercase text into reservoirs,
 * consumption fixtures, water pipes, hot-water items and marked parts, and its Regra property runs
 * a leaf-pruning pass once and caches a rule answer per pipe. Ficha turns one pipe into named
 * features by walking the network breadth-first from each end. ChanceEntraP0 scores those features
 * with an IASentido model in both end orders, and Decidir merges that score with the rule answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Artemis.BackEnd.Detalhamento
{
    public static class IASentidoAgua
    {
        // tipos de nó da rede
        public const int OUTRO = 0, TUBO = 1, CONEXAO = 2, ACESSORIO = 3, PECA = 4, EQUIPAMENTO = 5;

        private const int COMUM = 0, FINAL = 1, ENTRADA = 2;

        // marcas das peças (registro, retenção, bomba, hidrômetro)
        private const int REG = 1, RET = 2, BOM = 4, HID = 8;

        // tipos de nó na poda
        private const int NO_LIVRE = 0, NO_PONTA = 1, NO_FIXO = 2;

        /// <summary>
        /// Culture-invariant matching, applied to text that Sa has already lowered and stripped of
        /// accents.
        /// </summary>
        private const RegexOptions RO = RegexOptions.CultureInvariant;

        /// <summary>Minúsculo e sem acento.</summary>
        public static string Sa(string s)
        {
            // Decomposes to FormD and drops the non-spacing marks, so accented letters lose their
            // accents: "Água Fria" becomes "agua fria", and null becomes the empty string. Every
            // pattern below is written against this form.
            string n = (s ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            foreach (char ch in n)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>
        /// Joins system name, system type, system class, type name and family into one normalized
        /// string. Rede keeps it in Tx for the water, hot-water and exclusion patterns, and Ficha
        /// matches it again.
        /// </summary>
        private static string Txt(Elem e) => Sa(string.Join(" ",
            e.SisNome ?? "", e.SisTipo ?? "", e.SisClasse ?? "",
            e.TipoNome ?? "", e.Fam ?? ""));

        /// <summary>
        /// Family plus type name only, normalized; Rede keeps it in Nm for the reservoir, fixture,
        /// heater and mark patterns.
        /// </summary>
        private static string Nome(Elem e) => Sa(e.Fam + " " + e.TipoNome);

        private static double H(Elem e)
        {
            // Length projected on the horizontal plane from x and y of both end points; z is
            // ignored.
            double dx = e.P0[0] - e.P1[0], dy = e.P0[1] - e.P1[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// A pipe counts as vertical when its plan length is under 50: a run from z 0 to z 3000
        /// offset 20 sideways has H 20 and is vertical.
        /// </summary>
        private static bool Vertical(Elem e) => H(e) < 50;

        private static double Dist(double[] p, FluxoGravidade.Con c)
        {
            // Straight 3D distance from a point to a connector position.
            double dx = p[0] - c.X, dy = p[1] - c.Y, dz = p[2] - c.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // a boca ligada de fato (Refs não vazio)
        private static bool TemRefs(FluxoGravidade.Con c) => c.Refs != null && c.Refs.Length > 0;

        // a boca de `cs` mais perto do ponto `p`
        private static FluxoGravidade.Con MaisPerto(List<FluxoGravidade.Con> cs, double[] p)
        {
            // Keeps the first connector at the smallest distance, so ties go to the earlier one;
            // an empty list gives null.
            FluxoGravidade.Con melhor = null;
            double menor = double.MaxValue;
            foreach (var c in cs)
            {
                double d = Dist(p, c);
                if (d < menor) { menor = d; melhor = c; }
            }
            return melhor;
        }

        // a boca do elemento `e` que o liga ao `pai`
        private static FluxoGravidade.Con ConPara(Elem e, long pai)
        {
            // Returns the first connector whose Refs contain `pai`, or null. Ponta reads the
            // direction flag on the side facing where the walk came from, and RegraPoda finds the
            // pipe end facing the node it was pruned toward.
            foreach (var c in e.Cons)
                if (c.Refs != null && Array.IndexOf(c.Refs, pai) >= 0) return c;
            return null;
        }

        // voto do sentido d'água: 'In' = entra, 'Out' = sai, vazio = nenhum
        private static double VotoDir(FluxoGravidade.Con c)
            => c?.Dir == "In" ? -1 : c?.Dir == "Out" ? 1 : 0;

        private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        private static bool TemDz(FluxoGravidade.Con c) => c != null && c.Dz != null && c.Dz.Length > 0;

        /// <summary>Características de UMA ponta (i = 0 ou 1).</summary>
        private static Dictionary<string, double> Ponta(Rede R, Elem tubo, int i)
        {
            // Every key in POR_PONTA starts at 0, and the distance keys in COMECA_99 then start at
            // 99, which stays as the value when nothing of that kind is reached. This end's
            // connector is the pipe connector nearest the end point, and its neighbours are the
            // referenced ids that exist and are adjacent.
            double[] cp = i == 0 ? tubo.P0 : tubo.P1;
            var f = new Dictionary<string, double>();
            foreach (string k in POR_PONTA) f[k] = 0;

            // a boca desta ponta do tubo e as peças ligadas nela
            FluxoGravidade.Con meuC = tubo.Cons.Count > 0 ? MaisPerto(tubo.Cons, cp) : null;
            var adj = R.Viz(tubo.Id);
            var viz = new List<long>();
            // A missing connector or null Refs leaves viz empty, which sets t_livre below.
            if (meuC != null && meuC.Refs != null)
                foreach (long v in meuC.Refs)
                    if (R.E.ContainsKey(v) && adj.Contains(v)) viz.Add(v);

            foreach (string k in COMECA_99) f[k] = 99;

            // Flag on this pipe's own connector: Out gives 1, In gives -1, and anything else or no
            // connector gives 0.
            f["dir_out"] = meuC?.Dir == "Out" ? 1 : meuC?.Dir == "In" ? -1 : 0;

            double vazao = tubo.Vazao;

            if (viz.Count == 0)
            {
                f["t_livre"] = 1;
            }
            else
            {
                // Only the first neighbour is described by the kind flags and counts below; meuC
                // is not null here because viz came from its Refs.
                Elem pec = R.E[viz[0]];
                int pt = pec.Tipo;
                f["t_peca"] = pt == PECA ? 1 : 0;
                f["t_tubo"] = pt == TUBO ? 1 : 0;
                f["t_conexao"] = pt == CONEXAO ? 1 : 0;
                f["t_acessorio"] = pt == ACESSORIO ? 1 : 0;
                f["t_equip"] = pt == EQUIPAMENTO ? 1 : 0;
                double r = meuC.R;
                // Ratio of the neighbour's largest connector radius to this end's radius: 25 over
                // 12.5 gives 2. It stays 0 when this radius is 0.
                if (r != 0) f["diam_viz_rel"] = (pec.Cons.Count > 0 ? pec.Cons.Max(x => x.R) : 0) / r;
                FluxoGravidade.Con meu = ConPara(pec, tubo.Id);
                f["viz_dir"] = VotoDir(meu);
                var bocas = pec.Cons;
                f["viz_bocas"] = bocas.Count;
                f["viz_ligadas"] = bocas.Count(TemRefs);
                var outras = bocas.Where(x => x != meu).ToList();
                // Branch and angle features need a neighbour with at least three connectors and a
                // direction vector on the connector facing this pipe.
                if (meu != null && bocas.Count >= 3 && outras.Count > 0 && TemDz(meu))
                {
                    // Another connector pointing almost exactly the opposite way (dot product
                    // under -0.95) puts the pipe on the straight run, giving 0; otherwise the pipe
                    // meets the neighbour as a branch and gets 1.
                    f["eh_ramal"] = outras.Any(x => TemDz(x) && Dot(meu.Dz, x.Dz) < -0.95) ? 0 : 1;
                    var cs = outras.Where(TemDz).ToList();
                    // Angle in degrees between the reversed facing direction and each other
                    // connector direction, clamped to [-1, 1] before Acos so rounding cannot yield
                    // NaN. The largest is kept: an opposite connector gives 0 and a side outlet
                    // 90.
                    f["ang_tronco"] = cs.Count > 0 ? cs.Max(x =>
                        Math.Acos(Math.Max(-1, Math.Min(1, -Dot(meu.Dz, x.Dz)))) * 180 / Math.PI) : 0;
                }
            }

            // The pipe is marked visited first so the walk does not pass back through it; each
            // queue item carries id, distance and the element it was reached from.
            var visitados = new HashSet<long> { tubo.Id };
            var fila = new Queue<long[]>();   // [id, distancia, pai]
            bool dl = false;      // o primeiro voto de sentido encontrado no caminho
            double diamLinha = 0; int nTubos = 0;

            // Neighbours start at distance 1 with the pipe as parent.
            foreach (long v in viz) { visitados.Add(v); fila.Enqueue(new[] { v, 1L, tubo.Id }); }
            while (fila.Count > 0)
            {
                var it = fila.Dequeue();
                long u = it[0]; int d = (int)it[1]; long pai = it[2];
                Elem e = R.E[u];
                int tipo = e.Tipo;

                // Marked parts take the direction vote of their connector facing the element they
                // were reached from. Because distances never decrease in a breadth-first walk, the
                // first part of each kind met at the smallest distance keeps its vote.
                if (tipo == CONEXAO || tipo == ACESSORIO || tipo == PECA || tipo == EQUIPAMENTO)
                {
                    int mk = R.Marca[u];
                    if (mk != 0)
                    {
                        double vDir = VotoDir(ConPara(e, pai));
                        // Shared by check valves, pumps and meters: it keeps the smaller distance
                        // with its vote, and the first nonzero vote met anywhere becomes dl_voto.
                        // The register branch below updates its own distance and vote but never
                        // touches dl_voto.
                        void Acolher(string chaveD, string chaveDir)
                        {
                            if (d < f[chaveD]) { f[chaveD] = d; f[chaveDir] = vDir; }
                            if (!dl && vDir != 0) { f["dl_voto"] = vDir; f["dl_dist"] = d; dl = true; }
                        }
                        if ((mk & REG) != 0)
                        {
                            f["n_registros"] += 1;
                            if (d < f["d_registro"]) { f["d_registro"] = d; f["reg_dir"] = vDir; }
                        }
                        if ((mk & RET) != 0) { Acolher("d_retencao", "ret_dir"); }
                        if ((mk & BOM) != 0) { Acolher("d_bomba", "bomba_dir"); }
                        if ((mk & HID) != 0) { Acolher("d_hidrometro", "hid_dir"); }
                    }
                    // Counts every equipment node reached, marked or not.
                    if (tipo == EQUIPAMENTO) f["lado_equip"] += 1;
                }

                // --- TUBO ---
                if (tipo == TUBO && e.P0 != null && e.P1 != null && Vertical(e))
                    f["d_vertical"] = Math.Min(f["d_vertical"], d);
                // Largest flow among pipes within three steps, used below for vazao_rel.
                if (tipo == TUBO && d <= 3 && e.Vazao != 0)
                { diamLinha = Math.Max(diamLinha, e.Vazao); nTubos++; }

                // Reservoirs end the walk on this branch: their distance is recorded and they are
                // not expanded.
                if (R.Res.Contains(u))
                {
                    f["d_res"] = Math.Min(f["d_res"], d);
                    // fração da altura do reservatório em que a boca deste tubo cai (0 = fundo)
                    if (f["res_boca"] == 0 && e.Bb != null && e.Bb.Length >= 6)
                    {
                        // Fraction of the reservoir height at which this pipe end sits, measured
                        // from Bb index 2 up to index 5 with the span floored at 1. Below half
                        // gives 1, otherwise -1: Bb z from 1000 to 3000 with the end at 1500 gives
                        // 0.25, so 1. Only the first reservoir with a box sets it.
                        double fr = (cp[2] - e.Bb[2]) / Math.Max(1, e.Bb[5] - e.Bb[2]);
                        f["res_boca"] = fr < 0.5 ? 1 : -1;
                        if (!dl) { f["dl_voto"] = f["res_boca"]; f["dl_dist"] = d; dl = true; }
                    }
                    continue;   // é o destino — não atravessa
                }
                // Consumption fixtures also stop the walk; one met before any other vote sets
                // dl_voto to -1.
                if (R.Consumo.Contains(u))
                {
                    f["n_pecas"] += 1; f["d_peca"] = Math.Min(f["d_peca"], d);
                    if (!dl) { f["dl_voto"] = -1; f["dl_dist"] = d; dl = true; }
                    continue;
                }

                var visinhos = R.Viz(u);
                if (tipo == TUBO)
                {
                    f["n_tubos"] += 1;
                    // Diameter taken as twice the largest connector radius of each pipe crossed.
                    f["diam_max"] = Math.Max(f["diam_max"], 2 * (e.Cons.Count > 0 ? e.Cons.Max(x => x.R) : 0));
                    // tubo com alguma boca sem ligação a um vizinho da rede
                    bool livre = e.Cons.Any(b => b.Refs == null || !b.Refs.Any(v => R.E.ContainsKey(v) && visinhos.Contains(v)));
                    // A pipe is free when some connector has no Refs or none of its refs is an
                    // existing neighbour. A free vertical pipe spanning at least 1500 in height
                    // updates d_prumada.
                    if (livre)
                    {
                        f["n_livres"] += 1;
                        if (e.P0 != null && e.P1 != null && Vertical(e) && Math.Abs(e.P0[2] - e.P1[2]) >= 1500)
                            f["d_prumada"] = Math.Min(f["d_prumada"], d);
                    }
                }

                // visitados.Add returns false for ids already seen, so each element is queued
                // once, at its shortest distance.
                foreach (long v in visinhos)
                    if (visitados.Add(v)) fila.Enqueue(new[] { v, d + 1, u });
            }
            // Both flow features need this pipe's own flow above 0 and at least one pipe nearby
            // with nonzero flow: own flow 0.2 and nearby maximum 0.6 give vazao_rel 3.
            f["tem_vazao"] = nTubos > 0 && vazao > 0 ? 1 : 0;
            if (vazao > 0 && nTubos > 0) f["vazao_rel"] = diamLinha / vazao;
            return f;
        }

        /// <summary>
        /// Pipe-wide values come from plan length, first connector radius, text and the hot-water
        /// flag. Each per-end key is then copied as A_ for the P0 end, B_ for the P1 end and dif_
        /// as A minus B. The rule answer becomes 1 when it says P0, 0 when it says P1 and 0.5 when
        /// absent. The id must exist in R.E and R.Tx.
        /// </summary>
        public static Dictionary<string, double> Ficha(Rede R, long id, int? regra)
        {
            Elem tubo = R.E[id];
            var A = Ponta(R, tubo, 0);
            var B = Ponta(R, tubo, 1);
            string tx = R.Tx[id];
            var f = new Dictionary<string, double>
            {
                ["log_h"] = Math.Log(1 + H(tubo)),
                ["diam"] = 2 * (tubo.Cons.Count > 0 ? tubo.Cons[0].R : 0),
                ["vertical"] = Vertical(tubo) ? 1 : 0,
                ["alimenta"] = ENTRA_RES.IsMatch(tx) ? 1 : 0,
                ["consumo"] = RX_CONSUMO.IsMatch(tx) ? 1 : 0,
                ["aq"] = R.Aq.Contains(id) ? 1 : 0,
                ["recalque"] = tx.Contains("recalque") ? 1 : 0,
                ["recirc"] = RX_RECIRC.IsMatch(tx) ? 1 : 0,
                ["extravasor"] = RX_EXTRAV.IsMatch(tx) ? 1 : 0,
                ["regra"] = regra == null ? 0.5 : regra.Value == 0 ? 1 : 0,
            };
            foreach (string k in POR_PONTA)
            {
                f["A_" + k] = A[k];
                f["B_" + k] = B[k];
                f["dif_" + k] = A[k] - B[k];
            }
            return f;
        }

        // a mesma ficha com as pontas trocadas
        private static Dictionary<string, double> Trocada(Dictionary<string, double> x)
        {
            // Swaps the A_ and B_ values, negates dif_ and flips regra except the neutral 0.5.
            // Pipe-wide features stay as they are, so the result describes the same pipe with P0
            // and P1 exchanged.
            var y = new Dictionary<string, double>(x);
            y["regra"] = x["regra"] == 0.5 ? 0.5 : 1 - x["regra"];
            foreach (string k in POR_PONTA)
            {
                y["A_" + k] = x["B_" + k];
                y["B_" + k] = x["A_" + k];
                y["dif_" + k] = -x["dif_" + k];
            }
            return y;
        }

        // vetor na ordem dos nomes do modelo
        private static double[] Vetor(IASentido.Modelo m, Dictionary<string, double> f)
        {
            // Names the model lists but the features lack become 0; extra features are ignored.
            var v = new double[m.Nomes.Length];
            for (int i = 0; i < v.Length; i++)
                v[i] = f.TryGetValue(m.Nomes[i], out double x) ? x : 0;
            return v;
        }

        // chance de a água entrar pela P0, simétrica na ordem das pontas
        public static double ChanceEntraP0(IASentido.Modelo m, Dictionary<string, double> ficha)
        {
            // The swapped score is the chance of entering by P1, so averaging d with 1 − e yields
            // a value whose swapped counterpart is exactly its complement. With d 0.8 and e 0.3
            // the result is 0.75.
            double d = IASentido.Chance(m, Vetor(m, ficha));
            double e = IASentido.Chance(m, Vetor(m, Trocada(ficha)));
            return (d + 1 - e) / 2;
        }

        // Devolve 0 (P0), 1 (P1) ou -1 (nenhum); `quem` diz quem decidiu
        public static int Decidir(int? regra, bool firme, double chanceP0, double limiar, out string quem)
        {
            // The model picks P0 at 0.5 or more, and its confidence is the larger chance, so 0.3
            // picks P1 with confidence 0.7. Without a rule the model decides only at or above the
            // threshold, else -1. A firm rule always wins, and a loose rule yields only to a
            // disagreeing model at or above the threshold.
            int ia = chanceP0 >= 0.5 ? 0 : 1;
            double c = Math.Max(chanceP0, 1 - chanceP0);
            if (regra == null) { quem = c >= limiar ? "ia" : "nenhum"; return c >= limiar ? ia : -1; }
            if (firme) { quem = ia == regra.Value ? "regra-firme" : "regra-firme (ia discorda)"; return regra.Value; }
            if (ia != regra.Value && c >= limiar) { quem = "ia-troca"; return ia; }
            quem = "regra"; return regra.Value;
        }

        // poda os nós pendurados, guardando a aresta pela qual cada um saiu
        private static void Podar(List<int> tipo, List<int> ea, List<int> eb,
            out bool[] podado, out int[] mont)
        {
            // Peels the graph from its leaves. Each removed leaf stores in mont the index of the
            // one edge it still had, pointing to the neighbour it hung from. That neighbour loses
            // a degree and is queued when it becomes a leaf, so chains peel back until a fixed
            // node or a cycle stops them. Fixed nodes and nodes on cycles stay unpruned with mont
            // -1.
            int n = tipo.Count, m = ea.Count;
            var porNo = new List<int>[n];
            for (int i = 0; i < n; i++) porNo[i] = new List<int>();
            // A self-loop edge is listed once for its node, counting one toward its degree.
            for (int k = 0; k < m; k++) { porNo[ea[k]].Add(k); if (eb[k] != ea[k]) porNo[eb[k]].Add(k); }
            int[] grau = new int[n];
            for (int i = 0; i < n; i++) grau[i] = porNo[i].Count;

            bool[] podArest = new bool[m];
            podado = new bool[n];
            mont = new int[n];
            for (int i = 0; i < n; i++) mont[i] = -1;

            var fila = new Queue<int>();
            for (int i = 0; i < n; i++) if (tipo[i] == NO_PONTA) fila.Enqueue(i);
            for (int i = 0; i < n; i++) if (tipo[i] == NO_LIVRE && grau[i] == 1) fila.Enqueue(i);

            while (fila.Count > 0)
            {
                int x = fila.Dequeue();
                // A node can be queued more than once, so stale entries are dropped; tips with
                // more than one live edge wait until their degree falls.
                if (podado[x]) continue;
                if (tipo[x] == NO_FIXO) continue;
                if (grau[x] > 1) continue;
                // An isolated node is pruned without an edge, leaving mont at -1.
                if (grau[x] == 0) { podado[x] = true; continue; }

                int aresta = -1;
                foreach (int e in porNo[x]) if (!podArest[e]) { aresta = e; break; }
                if (aresta < 0) { podado[x] = true; continue; }

                podArest[aresta] = true;
                int y = (ea[aresta] == x) ? eb[aresta] : ea[aresta];
                podado[x] = true; mont[x] = aresta; grau[x] = 0;
                grau[y]--;

                // Fixed neighbours absorb the removal and are never queued; a neighbour left with
                // no edges is pruned without an edge.
                if (tipo[y] == NO_FIXO) continue;
                if (!podado[y] && grau[y] == 1) fila.Enqueue(y);
                else if (!podado[y] && grau[y] == 0) podado[y] = true;
            }
        }

        // sentido dos tubos de água pela poda, separado para água fria e quente
        private static Dictionary<long, int> RegraPoda(Rede R)
        {
            // Runs the pruning once for cold and once for hot pipes. Each pass keeps water pipes
            // of that temperature with both end points, and drops every other pipe and any fitting
            // or accessory touching one. For each pruned pipe, the end whose connector faces the
            // neighbour it was pruned toward is stored: 0 for P0, 1 for P1. Pipes not pruned, or
            // pruned without an edge, get no entry.
            var regra = new Dictionary<long, int>();
            var todosTubos = new HashSet<long>(R.Ordem.Where(i => R.E[i].Tipo == TUBO));
            foreach (bool aq in new[] { false, true })
            {
                var tubos = new HashSet<long>(R.Ordem.Where(i =>
                    R.Agua.Contains(i) && R.E[i].P0 != null && R.E[i].P1 != null && R.Aq.Contains(i) == aq));
                var outros = new HashSet<long>(todosTubos.Where(i => !tubos.Contains(i)));

                var nos = new List<long>();
                foreach (long q in R.Ordem)
                {
                    if (outros.Contains(q)) continue;
                    int tp = R.E[q].Tipo;
                    if ((tp == CONEXAO || tp == ACESSORIO) && R.Viz(q).Any(v => outros.Contains(v))) continue;
                    nos.Add(q);
                }
                var indice = new Dictionary<long, int>();
                for (int i = 0; i < nos.Count; i++) indice[nos[i]] = i;

                var tipo = new List<int>();
                foreach (long u in nos)
                {
                    Elem e = R.E[u];
                    string nm = R.Nm[u];
                    // Heaters are fixed in the hot pass and tips in the cold pass. Reservoirs are
                    // fixed, fixtures are tips, equipment whose name lacks "bomba" is fixed, and
                    // anything else is free.
                    if (tubos.Contains(u))
                    {
                        var vizU = R.Viz(u);
                        bool livre = e.Cons.Any(b => b.Refs == null || !b.Refs.Any(v => indice.ContainsKey(v) && vizU.Contains(v)));
                        // A pipe with an unconnected connector that is vertical and spans at least
                        // 1500 in height is fixed; other pipes are free.
                        tipo.Add(livre && Vertical(e) && Math.Abs(e.P0[2] - e.P1[2]) >= 1500 ? NO_FIXO : NO_LIVRE);
                    }
                    else if (R.Res.Contains(u)) tipo.Add(NO_FIXO);
                    else if (AQUEC.IsMatch(nm)) tipo.Add(aq ? NO_FIXO : NO_PONTA);
                    else if (e.Tipo == PECA) tipo.Add(NO_PONTA);
                    else if (e.Tipo == EQUIPAMENTO && !nm.Contains("bomba")) tipo.Add(NO_FIXO);
                    else tipo.Add(NO_LIVRE);
                }

                var ea = new List<int>();
                var eb = new List<int>();
                var vistos = new HashSet<long>();
                // Each adjacent pair is added once, because the reverse key is checked before the
                // forward key is stored and Rede links both ways.
                foreach (long g in nos)
                    foreach (long v in R.Viz(g))
                        if (indice.ContainsKey(v) && !vistos.Contains(Par(indice[v], indice[g])))
                        {
                            vistos.Add(Par(indice[g], indice[v]));
                            ea.Add(indice[g]);
                            eb.Add(indice[v]);
                        }

                Podar(tipo, ea, eb, out bool[] podado, out int[] mont);

                foreach (long u in tubos)
                {
                    // Skips pipes outside the node set, pipes not pruned, and pipes pruned without
                    // an edge.
                    if (!indice.TryGetValue(u, out int k) || !podado[k] || mont[k] < 0) continue;
                    int aresta = mont[k];
                    long outro = ea[aresta] == k ? nos[eb[aresta]] : nos[ea[aresta]];
                    Elem e = R.E[u];
                    FluxoGravidade.Con c = ConPara(e, outro);
                    // The connector facing that neighbour marks the inflow end and is matched to
                    // the nearer end point, with ties going to P0.
                    if (c != null) regra[u] = Dist(e.P0, c) <= Dist(e.P1, c) ? 0 : 1;
                }
            }
            return regra;
        }

        /// <summary>
        /// Packs two indexes into one key, a in the high 32 bits and b in the low 32, so (1, 2) and
        /// (2, 1) differ.
        /// </summary>
        private static long Par(int a, int b) => ((long)a << 32) | (uint)b;

        /// <summary>
        /// Matched against Sa output. GRAV vetoes the Agua match, NAO_RES and NAO_CONSUMO veto
        /// reservoir and fixture matches, and the RX_ patterns other than consumption,
        /// recirculation and overflow set the Marca bits.
        /// </summary>
        private static readonly Regex GRAV = new Regex("esgot|pluv|ventila|sanit|dreno|gordura|sabao|irriga.*drena|condensa", RO);
        private static readonly Regex AGUA = new Regex("agua|aqua|\\baf\\b|\\baq\\b|aaf|aaq|aap|recalque|abastec|recircul|alimenta|consumo|distribu|potavel|fria|quente|incendio|hidrante", RO);
        private static readonly Regex RES = new Regex("res_|reservat|caixa d.?agua|cisterna|tanque fortplus|tanque fortlev|tanque de polietileno", RO);
        private static readonly Regex NAO_RES = new Regex("base|termico|torneira|boia|gordura|inspec|passagem|septico|descarga|expansao|filtro|sifao|uso_esg|ut_torneira", RO);
        private static readonly Regex NAO_CONSUMO = new Regex("termico|aquecedor|boiler|bomba|pressuriz|placa|coletor solar|res_|reservat|caixa d.?agua|cisterna|tanque f|tanque de polietileno|base", RO);
        private static readonly Regex ENTRA_RES = new Regex("abastec|recalque|alimenta|entrada|bombea", RO);
        private static readonly Regex AQ = new Regex("quente|\\baq\\b|aaq|recircul|retorno|\\brc\\b", RO);
        private static readonly Regex AQUEC = new Regex("termico|aquecedor|boiler", RO);
        private static readonly Regex RX_REG = new Regex("registro|valvula de esfera|gaveta", RO);
        private static readonly Regex RX_RET = new Regex("retenc", RO);
        private static readonly Regex RX_BOMBA = new Regex("bomba|pressuriz", RO);
        private static readonly Regex RX_HID = new Regex("hidrometro", RO);
        private static readonly Regex RX_CONSUMO = new Regex("consumo|distribu|ramal", RO);
        private static readonly Regex RX_RECIRC = new Regex("recircul|retorno", RO);
        private static readonly Regex RX_EXTRAV = new Regex("extrav|ladrao|limpeza", RO);

        /// <summary>
        /// Keys computed for each pipe end; Ficha and Trocada expand each one into A_, B_ and dif_
        /// entries.
        /// </summary>
        private static readonly string[] POR_PONTA =
        {
            "n_pecas", "d_peca", "n_livres", "d_prumada", "d_res", "res_boca", "diam_max", "diam_viz_rel",
            "n_tubos", "t_peca", "t_livre", "t_tubo", "t_conexao", "n_registros", "d_registro", "reg_dir",
            "d_retencao", "ret_dir", "d_bomba", "bomba_dir", "d_hidrometro", "hid_dir", "viz_dir", "dir_out",
            "viz_bocas", "viz_ligadas", "eh_ramal", "ang_tronco", "lado_equip", "d_vertical", "vazao_rel",
            "tem_vazao", "dl_voto", "dl_dist", "t_acessorio", "t_equip"
        };

        /// <summary>
        /// Distance keys that start at 99 in Ponta.
        /// </summary>
        private static readonly string[] COMECA_99 =
        {
            "d_peca", "d_prumada", "d_res", "d_registro", "d_retencao", "d_bomba", "d_hidrometro", "d_vertical", "dl_dist"
        };

        /// <summary>
        /// One element: Tipo holds a kind constant, P0 and P1 are x, y, z end points, Bb indexes 2
        /// and 5 are read as bottom and top heights, and Cons are connectors whose Refs name linked
        /// ids.
        /// </summary>
        public sealed class Elem
        {
            public long Id;
            public int Tipo;
            public double[] P0;
            public double[] P1;
            public double[] Bb;
            public string Fam;
            public string TipoNome;
            public string SisNome;
            public string SisTipo;
            public string SisClasse;
            /// <summary>
            /// Pipe flow, used in Ponta for tem_vazao and vazao_rel.
            /// </summary>
            public double Vazao;
            public List<FluxoGravidade.Con> Cons = new List<FluxoGravidade.Con>();
        }

        public sealed class Rede
        {
            /// <summary>
            /// Rule answers, filled on the first read of Regra.
            /// </summary>
            private Dictionary<long, int> _regra;
            public readonly Dictionary<long, Elem> E = new Dictionary<long, Elem>();
            public readonly List<long> Ordem = new List<long>();
            /// <summary>
            /// Symmetric neighbour lists without duplicates; ids without links have no entry.
            /// </summary>
            private readonly Dictionary<long, List<long>> adj = new Dictionary<long, List<long>>();
            internal readonly Dictionary<long, string> Nm = new Dictionary<long, string>();
            internal readonly Dictionary<long, string> Tx = new Dictionary<long, string>();
            internal readonly HashSet<long> Res = new HashSet<long>();
            internal readonly HashSet<long> Consumo = new HashSet<long>();
            internal readonly HashSet<long> Agua = new HashSet<long>();
            internal readonly HashSet<long> Aq = new HashSet<long>();
            /// <summary>
            /// Bit flags from REG, RET, BOM and HID for every element.
            /// </summary>
            internal readonly Dictionary<long, int> Marca = new Dictionary<long, int>();

            public Rede(IList<Elem> els)
            {
                foreach (var el in els)
                {
                    // A repeated Id keeps its first position in Ordem but the last element given
                    // for it.
                    if (!E.ContainsKey(el.Id)) Ordem.Add(el.Id);
                    E[el.Id] = el;
                }
                // Any connector reference to another known element is linked both ways, so a link
                // exists even when only one side lists the other; self-references and unknown ids
                // are skipped.
                foreach (var el in els)
                    foreach (var c in el.Cons)
                        if (c.Refs != null)
                            foreach (long r in c.Refs)
                                if (r != el.Id && E.ContainsKey(r)) { Liga(el.Id, r); Liga(r, el.Id); }

                foreach (long id in Ordem)
                {
                    Elem e = E[id];
                    string nm = Nome(e);
                    string tx = Txt(e);
                    Nm[id] = nm;
                    Tx[id] = tx;
                    // A reservoir needs a matching name with no vetoing word, and must not be a
                    // pipe, fitting or accessory.
                    if (RES.IsMatch(nm) && !NAO_RES.IsMatch(nm) && e.Tipo != TUBO && e.Tipo != CONEXAO && e.Tipo != ACESSORIO)
                        Res.Add(id);
                    if (e.Tipo == PECA && !NAO_CONSUMO.IsMatch(nm))
                        Consumo.Add(id);
                    if (e.Tipo == TUBO && AGUA.IsMatch(tx) && !GRAV.IsMatch(tx))
                        Agua.Add(id);
                    // The hot-water flag applies to every kind of element, not only pipes.
                    if (AQ.IsMatch(tx))
                        Aq.Add(id);
                    int mk = 0;
                    if (RX_REG.IsMatch(nm)) mk |= REG;
                    if (RX_RET.IsMatch(nm)) mk |= RET;
                    if (RX_BOMBA.IsMatch(nm)) mk |= BOM;
                    if (RX_HID.IsMatch(nm)) mk |= HID;
                    Marca[id] = mk;
                }
            }

            private void Liga(long a, long b)
            {
                if (!adj.TryGetValue(a, out var lista))
                    adj[a] = lista = new List<long>();
                if (!lista.Contains(b)) lista.Add(b);
            }

            /// <summary>
            /// Unknown ids share one static empty list, which callers must not add to.
            /// </summary>
            public List<long> Viz(long a) => adj.TryGetValue(a, out var lista) ? lista : VAZIA;

            public bool EhAgua(long id) => Agua.Contains(id);

            /// <summary>
            /// Computed on first access and reused afterwards, so later changes to the sets are not
            /// reflected.
            /// </summary>
            public Dictionary<long, int> Regra => _regra ?? (_regra = RegraPoda(this));

            private static readonly List<long> VAZIA = new List<long>();
        }
    }
}
