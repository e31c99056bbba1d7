/*
 * Classifies each connected piping network of a building model as gravity, uncertain or not
 * gravity, using its elements' geometry and connectors. Calcular builds a Rede whose constructor
 * runs four steps in order: Nos unions tube ends and fittings into nodes, Componentes groups nodes
 * into components, GradeCaixas indexes large element boxes in a 1000-unit XY grid, and Juncoes
 * finds angled three-way junctions. Each step relies on the maps the earlier ones filled.
 * ClassificarCom then scores every component from slopes, junctions, outlets, sewer-type
 * connectors, crosses, free ends inside boxes and pipe diameters. Classificar reruns it once per
 * active option to count which networks each option changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Artemis.BackEnd.Detalhamento {
    /// <summary>Decide, rede a rede, se a tubulação corre por gravidade.</summary>
    public static partial class FluxoGravidade {
        /// <summary>
        /// Type codes compared with Elem.Tipo. EhTubo also requires P0, so a TUBO without axis
        /// points is handled as a non-tube element that Passa rejects.
        /// </summary>
        public const int OUTRO = 0;
        public const int TUBO = 1;
        public const int CONEXAO = 2;
        public const int ACESSORIO = 3;
        public const int PECA = 4;
        public const int EQUIPAMENTO = 5;
        /// <summary>
        /// Class codes that ClassificarCom writes per component. NAO means tank suction or a score
        /// of 1 or less. GRAVIDADE means a score of at least 5 plus a strong sign. INCERTO covers
        /// other scores above 1.
        /// </summary>
        public const int CLASSE_NAO = 0;
        public const int CLASSE_INCERTO = 1;
        public const int CLASSE_GRAVIDADE = 2;

        /// <summary>Classificações de sistema do Revit que correm sob pressão.</summary>
        private static readonly HashSet<string> PRESS = new HashSet<string>(StringComparer.Ordinal)
        {
            "DomesticColdWater", "DomesticHotWater", "SupplyHydronic", "ReturnHydronic",
            "FireProtectWet", "FireProtectDry", "FireProtectPreaction", "FireProtectOther",
            "Fire",
        };

        /// <summary>Inclinações de projeto, em %.</summary>
        private static readonly double[] INCL_PROJETO = { 0.5, 1, 2, 3, 4, 5 };

        /// <summary>
        /// Null-safe, ordinal (case-sensitive) lookup in PRESS. Rede.Pressao applies the same test
        /// to a connector.
        /// </summary>
        public static bool EhPressao(string cl) => cl != null && PRESS.Contains(cl);

        /// <summary>O nome indica esgoto, pluvial, gordura, sabão ou espuma.</summary>
        public static bool NomeDeEsgoto(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return false;
            // Decomposing to FormD splits an accented letter into base letter plus combining mark,
            // so dropping NonSpacingMark characters and lowercasing turns "Sabão" into "sabao"
            // before the substring tests.
            var s = nome.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            s = sb.ToString();
            // Plain substring tests, so any name merely containing one of the words also matches.
            return s.Contains("esgoto") || s.Contains("pluvial") || s.Contains("gordura")
                || s.Contains("sabao") || s.Contains("espuma");
        }

        /// <summary>O desnível sobre o comprimento horizontal casa com uma das
        /// inclinações de projeto.</summary>
        public static bool InclinacaoDeProjeto(double h, double dz)
        {
            // Horizontal runs below 200 are rejected outright.
            if (h < 200) return false;
            // Slope in percent with the sign ignored. For example, h = 1000 and dz = -20.4 give
            // 2.04 %, within 0.05 of the 2 % entry, so it matches; dz = 21 gives 2.1 %, which
            // matches no entry.
            var pct = Math.Abs(dz) / h * 100;
            foreach (var d in INCL_PROJETO)
                if (Math.Abs(pct - d) <= 0.050000001) return true;
            return false;
        }

        /// <summary>
        /// Both flags false, which is also what a null Opcoes becomes in Rede, gives the plain
        /// classification. Each true flag makes Classificar run one extra pass to measure that
        /// option's effect.
        /// </summary>
        public sealed class Opcoes
        {
            /// <summary>Conta como esgoto o conector cujo nome indica esgoto.</summary>
            public bool PorNome;
            /// <summary>Conta o tubo com inclinação de projeto como indício de gravidade.</summary>
            public bool InclinacaoProjeto;
        }

        /// <summary>Um conector de elemento.</summary>
        public sealed class Con
        {
            public double X, Y, Z;
            /// <summary>
            /// Radius. Dn doubles the first nonzero one to get the nominal diameter, and CaixasEm
            /// receives 2R as the diameter to compare with box sizes.
            /// </summary>
            public double R;
            /// <summary>Direção do conector.</summary>
            public double[] Dz;
            /// <summary>In / Out / Bidirectional, ou null.</summary>
            public string Dir;
            /// <summary>
            /// System classification, matched against PRESS and against "Sanitary" and "Vent".
            /// </summary>
            public string Cl;
            /// <summary>Ids dos elementos ligados (null se não conectado).</summary>
            public long[] Refs;
            /// <summary>
            /// Read only when Opcoes.PorNome is set, through NomeDeEsgoto.
            /// </summary>
            public string Nome;
        }

        public sealed class Elem
        {
            public long Id;
            /// <summary>0 = outro, 1 = tubo, 2 = conexão, 3 = acessório, 4 = peça,
            /// 5 = equipamento.</summary>
            public int Tipo;
            /// <summary>Extremidades do eixo (só tubo).</summary>
            public double[] P0, P1;
            /// <summary>Caixa: mínimos x, y, z e máximos x, y, z.</summary>
            public double[] Bb;
            /// <summary>
            /// Order matters: Juncoes reads connectors by index, Anda picks the exit among exactly
            /// two, and Dn takes the first nonzero radius.
            /// </summary>
            public List<Con> Cons = new List<Con>();
        }

        public sealed class Saida
        {
            public int RedesGravidade, RedesNao, RedesIncerto, TubosNaGravidade;
            public int Duvidas;
            public int PontosDuasSaidas;
            public int Elementos;
            public double Ms;
            /// <summary>Mensagem se não foi possível rodar.</summary>
            public string Erro;
            /// <summary>Redes cuja classe mudou com as opções.</summary>
            public int RedesMudaram;
            /// <summary>Redes que a opção por nome mudou.</summary>
            public int RedesMudaramPorNome;
            /// <summary>Redes que a inclinação de projeto mudou.</summary>
            public int RedesMudaramPorInclinacao;
            /// <summary>Conectores contados como esgoto só pelo nome.</summary>
            public int ConectoresPorNome;
            /// <summary>Tubos com inclinação de projeto.</summary>
            public int TubosInclinacaoProjeto;
            /// <summary>Opções com que rodou.</summary>
            public bool PorNome, InclinacaoProjeto;

            public Dictionary<long, int> Entra = new Dictionary<long, int>();
            public Dictionary<long, string> Indicio = new Dictionary<long, string>();
            /// <summary>Classe de cada tubo, 0/1/2.</summary>
            public Dictionary<long, int> ClasseDoTubo = new Dictionary<long, int>();
            /// <summary>Gravidade / incerto / não antes das opções.</summary>
            public int RedesGravidadeAntes = -1, RedesIncertoAntes = -1, RedesNaoAntes = -1;
            /// <summary>Pontos do placar da rede de cada tubo.</summary>
            public Dictionary<long, int[]> PlacarDoTubo = new Dictionary<long, int[]>();
            public HashSet<long> DuvidaDoTubo = new HashSet<long>();

            public List<Elem> Rede;
        }

        static double Dist(double[] a, double x, double y, double z)
        {
            double dx = a[0] - x, dy = a[1] - y, dz = a[2] - z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        static double Dist(double[] a, Con c) => Dist(a, c.X, c.Y, c.Z);

        /// <summary>
        /// Horizontal (XY) length of a tube axis. DZ is the signed drop from P0 to P1, and Comp3 is
        /// the full 3D length.
        /// </summary>
        static double H(Elem e) { var d0 = e.P0[0] - e.P1[0]; var d1 = e.P0[1] - e.P1[1]; return Math.Sqrt(d0 * d0 + d1 * d1); }
        static double DZ(Elem e) => e.P0[2] - e.P1[2];
        static double Comp3(Elem e) { var h = H(e); var dz = DZ(e); return Math.Sqrt(h * h + dz * dz); }
        /// <summary>
        /// Thresholds are absolute model units: a horizontal run under 50 counts as vertical.
        /// </summary>
        static bool Vertical(Elem e) => H(e) < 50;
        /// <summary>
        /// All three tests must hold: horizontal run at least 50, drop at least 2 and slope at
        /// least 0.2 %. For example, h = 500 and dz = 1.5 fail on the drop even though the slope is
        /// 0.3 %.
        /// </summary>
        static bool Inclinado(Elem e) { var h = H(e); var dz = Math.Abs(DZ(e)); return h >= 50 && dz >= 2 && dz / h >= 0.002; }
        static bool InclReal(Elem e)
        {
            var h = H(e);
            if (h < 50) return false;
            var i = Math.Abs(DZ(e)) / h;
            // A real slope lies between 0.4 % and 15 %. With h = 1000, dz = 10 (1 %) qualifies and
            // dz = 200 (20 %) does not.
            return 0.004 <= i && i <= 0.15;
        }
        static bool Plano(Elem e) => !Vertical(e) && !Inclinado(e);
        /// <summary>
        /// Index of the higher end: 0 if P0 is above P1, otherwise 1, ties included.
        /// </summary>
        static int EntraZ(Elem e) => e.P0[2] > e.P1[2] ? 0 : 1;
        /// <summary>
        /// The tube end nearest the connector; an equal distance resolves to end 0.
        /// </summary>
        static int PontaDe(Elem e, Con c) => Dist(e.P0, c) <= Dist(e.P1, c) ? 0 : 1;

        /// <summary>Diâmetros nominais da lista.</summary>
        static readonly HashSet<int> LISTA_D = new HashSet<int> { 20, 25, 32, 40, 50, 75, 100, 150, 200 };
        /// <summary>
        /// Nominal diameter from the first connector with a nonzero radius, rounded half to even. R
        /// = 12.5 gives 25, which is in LISTA_D; R = 16.25 gives 32.5, which rounds to 32. Returns
        /// 0 when no connector has a radius, and LISTA_D never contains 0.
        /// </summary>
        static int Dn(Elem e)
        {
            foreach (var c in e.Cons)
                if (c.R != 0) return (int)Math.Round(c.R * 2.0, MidpointRounding.ToEven);
            return 0;
        }

        /// <summary>
        /// A TUBO counts as a tube only when P0 is present, because the geometry helpers
        /// dereference its axis points.
        /// </summary>
        static bool EhTubo(Elem e) => e.Tipo == TUBO && e.P0 != null;
        /// <summary>Tubo, conexão ou acessório.</summary>
        static bool Passa(Elem e) => EhTubo(e) || e.Tipo == CONEXAO || e.Tipo == ACESSORIO;

        static bool TemRefs(Con c) => c.Refs != null && c.Refs.Length > 0;

        static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        public static Saida Calcular(List<Elem> elementos)
        {
            return Calcular(elementos, null);
        }

        /// <summary>
        /// The Rede constructor builds nodes, components, the box grid and junctions before Rodar
        /// is called. A null op becomes an Opcoes with both flags off.
        /// </summary>
        public static Saida Calcular(List<Elem> elementos, Opcoes op)
        {
            var r = new Rede(elementos, op);
            return r.Rodar();
        }

        private struct Ponta
        {
            public long I;
            public int L;

            public Ponta(long i, int l)
            {
                I = i;
                L = l;
            }
        }

        /// <summary>Junção de três pontas: montante, jusante e ramal.</summary>
        private sealed class Juncao
        {
            /// <summary>
            /// Comp is the fitting's component. Each Ponta is null when Anda reached no tube from
            /// that connector.
            /// </summary>
            public long Id, Comp;
            public Ponta? Mont, Jus, Ram;
        }

        /// <summary>
        /// Link from a non-tube, non-connection element E, through its connector C, to element Ref
        /// of the component it is filed under.
        /// </summary>
        private sealed class Anexo
        {
            public Elem E;
            public Con C;
            public long Ref;
        }

        /// <summary>
        /// End L of tube I, which has no link to a known element and lies inside the large box
        /// Caixa.
        /// </summary>
        private sealed class Livre
        {
            public long I;
            public int L;
            public long Caixa;
        }

        private sealed partial class Rede
        {
            // ---------------- grafo ----------------
            readonly List<Elem> R;
            /// <summary>
            /// Grid cell edge used by Cel and GradeCaixas, in model units.
            /// </summary>
            const double C = 1000.0;
            readonly Opcoes op;
            /// <summary>
            /// Counters filled only by the counting pass: connectors classed as sewer by name
            /// alone, and tubes with a design slope.
            /// </summary>
            int nNome, nIncl;
            /// <summary>
            /// Components whose class differs from the base run, overall and per option.
            /// </summary>
            int mudou, mudouNome, mudouIncl;

            public Rede(List<Elem> elementos)
                : this(elementos, null)
            {
            }

            /// <summary>
            /// Every element by id; a repeated id keeps the last element.
            /// </summary>
            readonly Dictionary<long, Elem> info = new Dictionary<long, Elem>();
            /// <summary>
            /// Tube ids in first-appearance order without repeats; later loops follow this order.
            /// </summary>
            readonly List<long> ordemTubos = new List<long>();
            readonly Dictionary<long, Elem> tubos = new Dictionary<long, Elem>();
            /// <summary>
            /// Maps tubeId*8 + end (0 or 1) to the root of that end's node in Nos's union-find.
            /// </summary>
            readonly Dictionary<long, long> noDe = new Dictionary<long, long>();
            /// <summary>
            /// Maps a connection or accessory id to the root of its node key id*8 + 2.
            /// </summary>
            readonly Dictionary<long, long> noF = new Dictionary<long, long>();
            readonly List<long> ordemNos = new List<long>();
            /// <summary>
            /// Tube ends meeting at each node root, with ordemNos keeping the roots in first-seen
            /// order.
            /// </summary>
            readonly Dictionary<long, List<Ponta>> porNo = new Dictionary<long, List<Ponta>>();

            // ---------------- componentes ----------------
            readonly List<long> ordemComps = new List<long>();
            /// <summary>
            /// Tubes and non-tube members (connections and accessories) per component root. Both
            /// lists exist for every root in ordemComps, though either may be empty.
            /// </summary>
            readonly Dictionary<long, List<long>> compTubos = new Dictionary<long, List<long>>();
            readonly Dictionary<long, List<long>> compOutros = new Dictionary<long, List<long>>();
            /// <summary>
            /// Maps a tube, connection or accessory id to its component root.
            /// </summary>
            readonly Dictionary<long, long> compDe = new Dictionary<long, long>();

            /// <summary>
            /// Large elements by id, including those left out of the grid for spanning too many
            /// cells.
            /// </summary>
            readonly Dictionary<long, Elem> grandes = new Dictionary<long, Elem>();
            /// <summary>A célula guarda os ids das caixas que a cruzam.</summary>
            readonly Dictionary<long, List<long>> grade = new Dictionary<long, List<long>>();

            readonly List<Juncao> junc = new List<Juncao>();
            /// <summary>
            /// Per component, the number of three-connector connections with a near-opposite pair,
            /// whether or not their branch angle made them a Juncao.
            /// </summary>
            readonly Dictionary<long, int> n3 = new Dictionary<long, int>();
            /// <summary>
            /// Final class per component root from the run with the caller's options.
            /// </summary>
            readonly Dictionary<long, int> classe = new Dictionary<long, int>();
            readonly Dictionary<long, int[]> placar = new Dictionary<long, int[]>();

            readonly List<long> ordemLivre = new List<long>();
            readonly Dictionary<long, List<Livre>> livreCaixa = new Dictionary<long, List<Livre>>();

            /// <summary>
            /// Base-run totals, which stay -1 unless an option is active.
            /// </summary>
            int gravAntes = -1, incAntes = -1, naoAntes = -1;

            public Rede(List<Elem> elementos, Opcoes opcoes)
            {
                op = opcoes ?? new Opcoes();
                R = elementos;
                foreach (var e in R)
                {
                    info[e.Id] = e;
                    if (EhTubo(e))
                    {
                        if (!tubos.ContainsKey(e.Id)) ordemTubos.Add(e.Id);
                        tubos[e.Id] = e;
                    }
                }
                // The order is required: Componentes reads noDe and noF from Nos, and Juncoes
                // reads compDe from Componentes.
                Nos();
                Componentes();
                GradeCaixas();
                Juncoes();
            }

            /// <summary>
            /// Union-find lookup with path halving on a dictionary. An unseen key becomes its own
            /// root, and each step repoints x to its grandparent before moving there. Unions
            /// elsewhere are written as pai[Ach(a)] = Ach(b), hanging one root under the other.
            /// </summary>
            static long Ach(Dictionary<long, long> pai, long x)
            {
                if (!pai.TryGetValue(x, out var p)) { pai[x] = x; return x; }
                while (p != x)
                {
                    // A parent not yet in the map is added as a root, so the walk stops there.
                    if (!pai.TryGetValue(p, out var pp)) { pai[p] = p; pp = p; }
                    pai[x] = pp;
                    x = pp;
                    pai.TryGetValue(x, out p);
                }
                return x;
            }

            /// <summary>
            /// Each element owns up to three keys: id*8 + 0 and + 1 for tube ends, and id*8 + 2 for
            /// a connection's or accessory's single node. Multiplying by 8 leaves room for the
            /// component keys + 3 and + 4 used in Componentes.
            /// </summary>
            void Nos()
            {
                // nó da ponta do tubo (0/1) e da conexão ou acessório (2)
                var p = new Dictionary<long, long>();
                foreach (var e in R)
                {
                    if (EhTubo(e))
                    {
                        // Both ends are registered even when unconnected, so every tube end gets a
                        // node.
                        Ach(p, e.Id * 8 + 0);
                        Ach(p, e.Id * 8 + 1);
                        foreach (var c in e.Cons)
                        {
                            int ped = PontaDe(e, c);
                            if (c.Refs == null) continue;
                            foreach (var rid in c.Refs)
                            {
                                // Links to unknown ids, or to elements Passa rejects (fixtures,
                                // equipment), are ignored, so those elements never merge nodes.
                                if (!info.TryGetValue(rid, out var o) || !Passa(o)) continue;
                                // Tube to tube joins this end with the other tube's end nearest
                                // the same connector; tube to fitting joins it with the fitting's
                                // node.
                                if (EhTubo(o))
                                    p[Ach(p, e.Id * 8 + ped)] = Ach(p, rid * 8 + PontaDe(o, c));
                                else
                                    p[Ach(p, e.Id * 8 + ped)] = Ach(p, rid * 8 + 2);
                            }
                        }
                    }
                    else if (Passa(e))
                    {
                        Ach(p, e.Id * 8 + 2);
                        foreach (var c in e.Cons)
                        {
                            if (c.Refs == null) continue;
                            foreach (var rid in c.Refs)
                            {
                                // Links from a fitting to tubes are not joined here; only the
                                // tube's own refs join tube ends to fittings.
                                if (!info.TryGetValue(rid, out var o) || !Passa(o) || EhTubo(o)) continue;
                                p[Ach(p, e.Id * 8 + 2)] = Ach(p, rid * 8 + 2);
                            }
                        }
                    }
                }
                // Roots are read only after all unions, so every end sharing a node maps to the
                // same root.
                foreach (var tid in ordemTubos)
                    for (int i = 0; i < 2; i++)
                    {
                        var n = Ach(p, tid * 8 + i);
                        noDe[tid * 8 + i] = n;
                        if (!porNo.TryGetValue(n, out var l)) { porNo[n] = l = new List<Ponta>(2); ordemNos.Add(n); }
                        l.Add(new Ponta(tid, i));
                    }
                foreach (var e in R)
                    if (Passa(e) && !EhTubo(e))
                        noF[e.Id] = Ach(p, e.Id * 8 + 2);
            }

            /// <summary>
            /// A second union-find over tube keys id*8 + 3 and fitting keys id*8 + 4, each joined
            /// to its node root from Nos. Tubes meeting at any node, directly or through fittings,
            /// end up in one component. Node roots carry slots 0–2, so they never collide with
            /// slots 3 and 4.
            /// </summary>
            void Componentes()
            {
                var pai = new Dictionary<long, long>();
                // kv.Key / 8 * 8 strips the end index. For tube 5, key 41 becomes 40, then + 3
                // gives 43.
                foreach (var kv in noDe) pai[Ach(pai, kv.Key / 8 * 8 + 3)] = Ach(pai, kv.Value);
                foreach (var kv in noF) pai[Ach(pai, kv.Key * 8 + 4)] = Ach(pai, kv.Value);
                foreach (var tid in ordemTubos)
                {
                    var r = Ach(pai, tid * 8 + 3);
                    if (!compTubos.TryGetValue(r, out var l))
                    {
                        compTubos[r] = l = new List<long>();
                        compOutros[r] = new List<long>();
                        ordemComps.Add(r);
                    }
                    l.Add(tid);
                    compDe[tid] = r;
                }
                // Fittings in a component with no tube get their own entry with an empty tube
                // list. The compDe check skips a repeated id.
                foreach (var e in R)
                    if (noF.ContainsKey(e.Id) && !compDe.ContainsKey(e.Id))
                    {
                        var r = Ach(pai, e.Id * 8 + 4);
                        if (!compOutros.TryGetValue(r, out var l))
                        {
                            compOutros[r] = l = new List<long>();
                            compTubos[r] = new List<long>();
                            ordemComps.Add(r);
                        }
                        l.Add(e.Id);
                        compDe[e.Id] = r;
                    }
            }

            /// <summary>
            /// Packs floor(x/1000) into the high 32 bits and floor(y/1000), masked to 32 bits, into
            /// the low bits. For example, x = 2500 and y = -300 give cells 2 and -1, so the key is
            /// (2 &lt;&lt; 32) ^ 0xFFFFFFFF.
            /// </summary>
            static long Cel(double x, double y) => ((long)Math.Floor(x / C) << 32) ^ ((long)Math.Floor(y / C) & 0xFFFFFFFFL);

            /// <summary>Caixas dos elementos grandes na grade de células.</summary>
            void GradeCaixas()
            {
                foreach (var e in R)
                {
                    // Only non-tube, non-connection elements that have a box are candidates.
                    if (EhTubo(e) || e.Tipo == CONEXAO || e.Bb == null) continue;
                    var b = e.Bb;
                    // A box whose smaller horizontal side is under 200 is not large.
                    if (Math.Min(b[3] - b[0], b[4] - b[1]) < 200) continue;
                    grandes[e.Id] = e;
                    long x0 = (long)Math.Floor(b[0] / C), x1 = (long)Math.Floor(b[3] / C);
                    long y0 = (long)Math.Floor(b[1] / C), y1 = (long)Math.Floor(b[4] / C);
                    // A box covering more than 10000 cells stays in grandes but goes into no cell,
                    // so CaixasEm cannot find it.
                    if ((x1 - x0 + 1) * (y1 - y0 + 1) > 10000) continue;
                    for (long x = x0; x <= x1; x++)
                        for (long y = y0; y <= y1; y++)
                        {
                            long k = (x << 32) ^ (y & 0xFFFFFFFFL);
                            if (!grade.TryGetValue(k, out var l)) grade[k] = l = new List<long>(2);
                            l.Add(e.Id);
                        }
                }
            }

            /// <summary>
            /// Returns large boxes that contain connector p, with a margin of 20 on each axis, and
            /// whose smaller horizontal side is at least 2·od. Only the grid cell holding p's XY is
            /// searched. ClassificarCom passes od = 2R, so a box must be at least twice the
            /// connector's diameter wide.
            /// </summary>
            List<long> CaixasEm(Con p, double od)
            {
                var o = new List<long>();
                if (!grade.TryGetValue(Cel(p.X, p.Y), out var l)) return o;
                foreach (var id in l)
                {
                    var q = grandes[id].Bb;
                    if (q[0] - 20 <= p.X && p.X <= q[3] + 20 && q[1] - 20 <= p.Y && p.Y <= q[4] + 20
                        && q[2] - 20 <= p.Z && p.Z <= q[5] + 20
                        && Math.Min(q[3] - q[0], q[4] - q[1]) >= 2 * od)
                        o.Add(id);
                }
                return o;
            }

            /// <summary>Segue o conector, passando por até duas peças de dois conectores,
            /// até a ponta do tubo seguinte.</summary>
            Ponta? Anda(long fid, Con c)
            {
                // prev stops the walk from stepping back into the element it just left.
                var prev = fid;
                var pc = c;
                // Three steps allow at most two pass-through pieces; the third element reached
                // must be a tube, or the walk returns null.
                for (int g = 0; g < 3; g++)
                {
                    Elem o = null;
                    if (pc.Refs != null)
                        foreach (var r in pc.Refs)
                            if (r != prev && info.ContainsKey(r)) { o = info[r]; break; }
                    if (o == null) return null;
                    if (EhTubo(o)) return new Ponta(o.Id, PontaDe(o, pc));
                    // Any piece without exactly two connectors, such as a tee, ends the walk.
                    if (o.Cons.Count != 2) return null;
                    // Exits through the connector farther from the entry point; a tie exits
                    // through Cons[1].
                    var out_ = Dist2(o.Cons[0], pc) <= Dist2(o.Cons[1], pc) ? o.Cons[1] : o.Cons[0];
                    prev = o.Id;
                    pc = out_;
                }
                return null;
            }

            static double Dist2(Con a, Con b)
            {
                double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            /// <summary>Conexões de três conectores com dois deles quase opostos.</summary>
            void Juncoes()
            {
                // -cos(20°), the cosine of 160°: the most opposite pair must be at least 160°
                // apart. The dot products equal cosines only if the Dz vectors have unit length.
                double cos_ang = -Math.Cos(Math.PI / 9);
                foreach (var e in R)
                {
                    if (e.Tipo != CONEXAO || e.Cons.Count != 3) continue;
                    if (e.Cons.Any(x => x.Dz == null)) continue;
                    var c = e.Cons;
                    int gi = 0, gj = 1, gk = 2;
                    // Keeps the pair with the smallest dot product, i.e. the most opposite; gk is
                    // the remaining branch connector.
                    double cos = Dot(c[0].Dz, c[1].Dz);
                    var t = Dot(c[0].Dz, c[2].Dz);
                    if (t < cos) { cos = t; gi = 0; gj = 2; gk = 1; }
                    t = Dot(c[1].Dz, c[2].Dz);
                    if (t < cos) { cos = t; gi = 1; gj = 2; gk = 0; }
                    if (cos > cos_ang) continue;
                    // Angle between the branch and gi, clamped so rounding cannot push Acos
                    // outside [-1, 1].
                    double ang = Math.Acos(Math.Max(-1, Math.Min(1, Dot(c[gk].Dz, c[gi].Dz)))) * 180.0 / Math.PI;
                    long comp = compDe[e.Id];
                    // n3 is counted before the angle filter, so 90° tees count here but never
                    // become junctions.
                    n3.TryGetValue(comp, out var cn);
                    n3[comp] = cn + 1;
                    int h, l;
                    // A branch 30–60° from gi makes gi upstream and gj downstream; 120–150° swaps
                    // them. With a 45° wye, Mont comes from the walk starting at gi.
                    if (30 <= ang && ang <= 60) { h = gi; l = gj; }
                    else if (120 <= ang && ang <= 150) { h = gj; l = gi; }
                    else continue;
                    junc.Add(new Juncao
                    {
                        Id = e.Id, Comp = comp,
                        Mont = Anda(e.Id, c[h]), Jus = Anda(e.Id, c[l]), Ram = Anda(e.Id, c[gk]),
                    });
                }
            }

            /// <summary>
            /// A connector counts as sewer or vent by its classification, or, with PorNome, by a
            /// sewer-like name when its classification is not a pressure one.
            /// </summary>
            bool EsgotoOuVent(Con x, Opcoes o)
                => x.Cl == "Sanitary" || x.Cl == "Vent"
                    || (o.PorNome && !Pressao(x) && NomeDeEsgoto(x.Nome));

            /// <summary>
            /// Without options, a single counting run fills classe. With options, a base run and
            /// one run per active option fill scratch maps, and the full run fills classe. Only
            /// that last run has contar set, so nNome, nIncl and placar come from it alone. Each
            /// component is then compared with the base to count changes.
            /// </summary>
            void Classificar() {
                if (!op.PorNome && !op.InclinacaoProjeto) { ClassificarCom(op, classe, true); return; }
                var basico = new Dictionary<long, int>();
                var porNome = new Dictionary<long, int>();
                var porIncl = new Dictionary<long, int>();
                ClassificarCom(new Opcoes(), basico, false);
                if (op.PorNome) ClassificarCom(new Opcoes { PorNome = true }, porNome, false);
                if (op.InclinacaoProjeto) ClassificarCom(new Opcoes { InclinacaoProjeto = true }, porIncl, false);
                ClassificarCom(op, classe, true);
                gravAntes = basico.Values.Count(v => v == CLASSE_GRAVIDADE);
                incAntes = basico.Values.Count(v => v == CLASSE_INCERTO);
                naoAntes = basico.Values.Count(v => v == CLASSE_NAO);
                foreach (var c in ordemComps)
                {
                    if (classe[c] != basico[c]) mudou++;
                    if (op.PorNome && porNome[c] != basico[c]) mudouNome++;
                    if (op.InclinacaoProjeto && porIncl[c] != basico[c]) mudouIncl++;
                }
            }

            /// <summary>
            /// Scores each component and writes its class into destino. Points: +3 real slopes, +3
            /// design slopes (option, never added twice), +3 junction share, +3 outlets, +5
            /// small-bore drain vent, +2 sewer-connector share, +1 cross, +2 free end in a box, and
            /// -2 or -4 for off-list diameters. Gravity needs at least 5 points plus a strong sign.
            /// </summary>
            void ClassificarCom(Opcoes o, Dictionary<long, int> destino, bool contar)
            {
                // Recognized junctions per component.
                var nJ = new Dictionary<long, int>();
                foreach (var j in junc)
                {
                    nJ.TryGetValue(j.Comp, out var a0);
                    nJ[j.Comp] = a0 + 1;
                }
                var porComp = new Dictionary<long, List<Anexo>>();
                // For each element that is neither tube nor connection, every link into a
                // component is filed under that component. An accessory's link to a non-tube
                // member of its own component is dropped as internal; its links to tubes are kept.
                foreach (var e in R)
                    if (!EhTubo(e) && e.Tipo != CONEXAO)
                    {
                        bool pode = compDe.TryGetValue(e.Id, out var c0);
                        foreach (var c in e.Cons)
                        {
                            if (c.Refs == null) continue;
                            foreach (var rid in c.Refs)
                                if (compDe.TryGetValue(rid, out var crid))
                                {
                                    if (tubos.ContainsKey(rid) || e.Tipo != ACESSORIO
                                        || !pode || c0 != crid)
                                    {
                                        if (!porComp.TryGetValue(crid, out var l0)) porComp[crid] = l0 = new List<Anexo>();
                                        l0.Add(new Anexo { E = e, C = c, Ref = rid });
                                    }
                                }
                        }
                    }
                // Free tube ends: a connector with no ref to a known element that lies inside a
                // large box.
                foreach (var tid in ordemTubos)
                {
                    var t = tubos[tid];
                    foreach (var c in t.Cons)
                    {
                        if (c.Refs != null)
                            if (c.Refs.Any(r => info.ContainsKey(r))) continue;
                        foreach (var a in CaixasEm(c, 2 * c.R))
                        {
                            var loc = compDe[tid];
                            if (!livreCaixa.TryGetValue(loc, out var l))
                            {
                                livreCaixa[loc] = l = new List<Livre>();
                                ordemLivre.Add(loc);
                            }
                            // Only whether a component has any entry here feeds the score.
                            l.Add(new Livre { I = tid, L = PontaDe(t, c), Caixa = a });
                        }
                    }
                }
                var vazio = new List<Anexo>();
                foreach (var comp in ordemComps)
                {
                    int s = 0;
                    bool forte = false;
                    var eTubos = compTubos[comp].Select(i => tubos[i]).ToList();
                    var outros = compOutros[comp];
                    var acess = new List<Con>();
                    // acess holds the connectors of the component's tubes and connections;
                    // accessories and attached elements are not included.
                    foreach (var t in eTubos) acess.AddRange(t.Cons);
                    foreach (var i in outros) if (info[i].Tipo == CONEXAO) acess.AddRange(info[i].Cons);
                    if (!porComp.TryGetValue(comp, out var an)) an = vazio;
                    int nPres = acess.Count(c => c.Cl != null && PRESS.Contains(c.Cl));
                    // More than 10 % pressure connectors (for example 2 of 15), or any attached
                    // fixture or equipment with a pressure Out connector, marks tank suction. Tank
                    // suction forces CLASSE_NAO whatever the score.
                    bool aspiraTanque = acess.Count > 0 && (double)nPres / acess.Count > 0.1;
                    foreach (var a in an) if (a.E.Tipo == PECA || a.E.Tipo == EQUIPAMENTO)
                            if (a.C.Dir == "Out" && a.C.Cl != null && PRESS.Contains(a.C.Cl))
                                aspiraTanque = true;
                    // verts holds the tubes that are not vertical, i.e. with a horizontal run of
                    // at least 50.
                    var verts = eTubos.Where(e => !Vertical(e)).ToList();
                    int nIR = verts.Count(InclReal);
                    bool qInclPrev = false;   // a inclinação firma a gravidade
                    bool declarouProj = false; // este componente ganhou os 3 pontos pela inclinação
                    // At least 2 real-slope tubes making up at least 25 % of verts give +3. At
                    // least 3 making up 50 % also make slope a strong sign. So 2 of 8 gives +3
                    // only, while 3 of 5 gives both.
                    if (verts.Count > 0 && nIR >= 2 && (double)nIR / verts.Count >= 0.25)
                    {
                        s += 3; declarouProj = true;
                        if (nIR >= 3 && (double)nIR / verts.Count >= 0.5) qInclPrev = true;
                    }
                    // Design slopes add 3 only when real slopes did not, but always count as a
                    // strong sign.
                    if (o.InclinacaoProjeto)
                    {
                        int nA = verts.Count(e => InclinacaoDeProjeto(H(e), DZ(e)));
                        if (contar) nIncl += nA;
                        if (nA >= 1)
                        {
                            if (!declarouProj) s += 3;
                            qInclPrev = true;
                        }
                    }
                    nJ.TryGetValue(comp, out var nB0);
                    n3.TryGetValue(comp, out var n30);
                    // Needs at least 2 recognized junctions making up at least 40 % of n3; 2 of 5
                    // gives 0.4 and scores.
                    if (nB0 >= 2 && n30 > 0 && (double)nB0 / n30 >= 0.4) s += 3;
                    int nOut = 0;
                    var outXs = new List<double>();
                    var seen = new HashSet<long>();
                    foreach (var a in an)
                    {
                        Elem e = a.E;
                        // Each attached element is judged once, even when linked through several
                        // connectors.
                        if (!seen.Add(e.Id)) continue;
                        var cs = e.Cons.Where(TemRefs).ToList();
                        // Equipment never counts as an outlet here, although it is already marked
                        // as seen.
                        if (e.Tipo == EQUIPAMENTO) continue;
                        // Three ways to count an outlet: all linked connectors are Out and
                        // non-pressure; all are Bidirectional and sewer or vent; or at least one
                        // is Out and non-pressure, in which case only the Out heights are
                        // recorded.
                        if (cs.Count > 0 && cs.All(x => x.Dir == "Out" && !Pressao(x)))
                        {
                            nOut++; outXs.AddRange(cs.Select(x => x.Z));
                            continue;
                        }
                        if (cs.Count > 0 && cs.All(x => x.Dir == "Bidirectional" && EsgotoOuVent(x, o)))
                        {
                            nOut++; outXs.AddRange(cs.Select(x => x.Z));
                            continue;
                        }
                        if (cs.Any(x => x.Dir == "Out" && !Pressao(x)))
                        {
                            nOut++; outXs.AddRange(cs.Where(x => x.Dir == "Out").Select(x => x.Z));
                        }
                    }
                    foreach (var i in outros)
                    {
                        Elem e = info[i];
                        if (e.Tipo != ACESSORIO) continue;
                        var cs = e.Cons.Where(TemRefs).ToList();
                        // Accessories in the component with a single linked Out, non-pressure
                        // connector also count as outlets.
                        if (cs.Count == 1 && cs[0].Dir == "Out" && !Pressao(cs[0]))
                        {
                            nOut++; outXs.Add(cs[0].Z);
                        }
                    }
                    if (nOut > 0 && verts.Count > 0 && nIR == 0)
                    {
                        // saídas só no pé da rede e tubos bem acima delas:
                        // não contam
                        double zlo = double.MaxValue, zhi = double.MinValue;
                        foreach (var e in eTubos)
                        {
                            zlo = Math.Min(zlo, Math.Min(e.P0[2], e.P1[2]));
                            zhi = Math.Max(zhi, Math.Max(e.P0[2], e.P1[2]));
                        }
                        // outXs holds at least one height whenever nOut > 0, since every counting
                        // branch adds one.
                        double maxZ = outXs.Max();
                        // With tubes spanning z = 0 to 300 and the highest outlet at 10, 10 ≤ 20
                        // and 300 - 10 ≥ 50, so the outlets are dropped.
                        if (maxZ <= zlo + 20 && zhi - maxZ >= 50) nOut = 0;
                    }
                    if (nOut > 0)
                    {
                        s += 3;
                        forte = true;
                    }
                    // Drain candidates are attached equipment, or fixtures whose connectors are
                    // all Out.
                    var esgotos = an.Select(a => a.E)
                        .Where(e => e.Tipo == EQUIPAMENTO || (e.Tipo == PECA && e.Cons.All(x => x.Dir == "Out")))
                        .ToList();
                    bool ventDeEsgoto = false;
                    if (esgotos.Count > 0)
                    {
                        // All tubes at most DN 40 (true when there are no tubes), no pressure
                        // connector, no In connector, and some drain element with only
                        // non-pressure Out connectors give +5.
                        bool reta = eTubos.All(e => Dn(e) <= 40);
                        if (reta && nPres == 0
                            && !acess.Any(c => c.Dir == "In")
                            && esgotos.Any(e => e.Cons.All(x => x.Dir == "Out" && !Pressao(x))))
                        {
                            ventDeEsgoto = true;
                            s += 5;
                            forte = true;
                        }
                    }
                    int nGrav = acess.Count(c => EsgotoOuVent(c, o));
                    // Counts connectors matched only by name, not by a Sanitary or Vent
                    // classification.
                    if (contar && o.PorNome) nNome += acess.Count(c => c.Cl != "Sanitary" && c.Cl != "Vent" && EsgotoOuVent(c, o));
                    // More than half of acess being sewer or vent gives +2.
                    if (acess.Count > 0 && (double)nGrav / acess.Count > 0.5) s += 2;
                    int ncruz = 0;
                    foreach (var i in outros)
                    {
                        Elem e = info[i];
                        // A cross is an accessory with at least 4 connectors and at least 2 In;
                        // attached fixtures also qualify if none of their connectors is a pressure
                        // one.
                        if (e.Tipo != ACESSORIO || e.Cons.Count < 4) continue;
                        if (e.Cons.Count(x => x.Dir == "In") >= 2) ncruz++;
                    }
                    foreach (var a in an)
                    {
                        Elem e = a.E;
                        if (e.Tipo == PECA && e.Cons.Count >= 4)
                        {
                            if (e.Cons.Count(x => x.Dir == "In") >= 2 && !e.Cons.Any(Pressao)) ncruz++;
                        }
                    }
                    if (ncruz > 0) { s += 1; forte = true; }
                    // A free tube end inside a large box gives +2 and is a strong sign.
                    if (livreCaixa.TryGetValue(comp, out var lv)) { s += 2; forte = true; }
                    double soma = 0, ms_q = 0;
                    foreach (var t in eTubos)
                    {
                        double cm = Comp3(t);
                        soma += cm;
                        if (!LISTA_D.Contains(Dn(t))) ms_q += cm;
                    }
                    // A component without tubes has soma 0; setting it to 1 makes cod 0 instead of
                    // NaN.
                    if (soma == 0) soma = 1;
                    double cod = ms_q / soma;
                    // No penalty applies to a small-bore drain vent. Otherwise, 3 of 10 length
                    // units off LISTA_D gives 0.3 and -2.
                    if (!ventDeEsgoto)
                    {
                        if (cod > 0.5) s -= 4;
                        else if (cod > 0.2) s -= 2;
                    }
                    bool vt = forte || qInclPrev;
                    if (contar)
                    {
                        // placar recomputes each part: total, tank flag, slope, junctions,
                        // outlets, drain vent, sewer share, cross, free end, diameter penalty and
                        // tube count. cn is 3 once, whichever slope rule scored.
                        int cn = declarouProj ? 3 : 0;
                        if (o.InclinacaoProjeto && !declarouProj)
                        {
                            if (verts.Any(e => InclinacaoDeProjeto(H(e), DZ(e)))) cn = 3;
                        }
                        int cp_ = nB0 >= 2 && n30 > 0 && (double)nB0 / n30 >= 0.4
                            ? 3 : 0;
                        int co = nOut > 0 ? 3 : 0;
                        int ce_ = ventDeEsgoto ? 5 : 0;
                        int ca_ = nGrav > 0 && (double)nGrav / (acess.Count > 0 ? acess.Count : 1) > 0.5 ? 2 : 0;
                        int cc_ = ncruz > 0 ? 1 : 0;
                        int cl_ = livreCaixa.ContainsKey(comp) ? 2 : 0;
                        int cq_ = ventDeEsgoto ? 0
                            : (cod > 0.5 ? -4 : cod > 0.2 ? -2 : 0);
                        placar[comp] = new[] { s, aspiraTanque ? 1 : 0, cn, cp_, co, ce_, ca_, cc_, cl_, cq_, eTubos.Count };
                    }
                    // +3 junctions plus +2 sewer share reach 5 but lack a strong sign, so the
                    // result is INCERTO. +3 outlets plus +2 share give GRAVIDADE. +3 real slope
                    // alone gives INCERTO.
                    destino[comp] = aspiraTanque ? CLASSE_NAO : s >= 5 && vt ? CLASSE_GRAVIDADE
                        : s > 1 ? CLASSE_INCERTO : CLASSE_NAO;
                }
            }

            /// <summary>
            /// Same test as EhPressao, applied to a connector's classification.
            /// </summary>
            static bool Pressao(Con x) => x.Cl != null && PRESS.Contains(x.Cl);
        }
    }
}
