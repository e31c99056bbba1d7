/*
 * Decides, for each plan region, which stored walls to keep or revive by scoring them with a model
 * over a 28-value feature vector. Decidir scales the segments and auxiliary points. For each
 * region, CandsBox then gathers candidates: cached walls, parallel line pairs from RawPairs and
 * long single lines. Contexto builds neighbour indexes and histograms around the region, and Um
 * turns each firm or dead wall into features passed to m.Chance. The geometry rests on sampling
 * segments into point clouds (Samp), a grid nearest-point search (Grade) and a 2x2 SVD for the
 * wall axis (EixoSvd with Dlasv2). Firm walls at or above CorteFirme are kept first, then dead
 * walls are revived best first unless they mostly overlap what was already accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    /// <summary>
    /// Porte de <c>cotas/paredes_ia.py</c>: o caminho do despacho
    /// (<c>marcar_aceitas</c>) e, com fichas ligadas, a coleta das fichas.
    /// As coordenadas são multiplicadas por <c>Res.Escala</c>.
    /// </summary>
    internal static class IAParedes
    {
        /// <summary>28 atributos da ficha.</summary>
        public const int NF = 28;

        /// <summary>
        /// Sample spacing along wall faces. It is also the distance tolerance for matching firm
        /// faces to line samples and for the firm-wall closeness test in feature 20.
        /// </summary>
        private const double STEP = 0.02;

        /// <summary>
        /// A candidate type's index in this array becomes feature 1; any other type maps to 9, one
        /// past the last entry.
        /// </summary>
        private static readonly string[] TIPOS = { "parede", "solto", "movel",
            "anexo_sem_porta", "escada", "nao_planta_v20a", "grade", "raw", "solo" };

        // ------------------------------------------------------------------ aritmética do NumPy

        /// <summary>Multiplicação e soma fundidas (FMA).</summary>
        private static double Fma(double a, double b, double c) { return Math.FusedMultiplyAdd(a, b, c); }

        /// <summary>
        /// Produto escalar 2D; com <paramref name="gemv"/> a soma sai em FMA, como no NumPy.
        /// </summary>
        private static double Dot(double x0, double x1, double u0, double u1, bool gemv)
        {
            // With gemv, x1*u1 is rounded first and x0*u0 is fused into the sum with one rounding,
            // so the result can differ in the last bit from the plain expression. Callers turn it
            // on when two or more items are processed together.
            return gemv ? Fma(x0, u0, x1 * u1) : x0 * u0 + x1 * u1;
        }

        /// <summary>Negativo, contando −0,0 como negativo.</summary>
        private static bool Neg(double b) { return b < 0 || (b == 0 && BitConverter.DoubleToInt64Bits(b) < 0); }

        /// <summary>
        /// Returns the magnitude of a with the sign of b, where −0.0 counts as negative: Sign(2,
        /// -0.0) is -2 and Sign(-3, 1) is 3. Dlasv2 uses this to carry signs through exactly.
        /// </summary>
        private static double Sign(double a, double b) { return Neg(b) ? -Math.Abs(a) : Math.Abs(a); }

        /// <summary>
        /// Computes sqrt(x²+y²) without squaring the larger value, so large inputs do not overflow;
        /// lo holds the larger magnitude and hi the smaller. Example: x=3, y=4 gives lo=4, hi=3 and
        /// 4*sqrt(1+0.5625)=5.
        /// </summary>
        private static double Dlapy2(double x, double y)
        {
            double xs = Math.Abs(x), ys = Math.Abs(y), lo = Math.Max(xs, ys), hi = Math.Min(xs, ys);
            // A zero smaller value returns the larger magnitude directly; an infinite larger value
            // is returned too, which avoids computing inf/inf.
            if (hi == 0.0 || lo > double.MaxValue) return lo;
            return lo * Math.Sqrt(1.0 + (hi / lo) * (hi / lo));
        }

        /// <summary>
        /// dlasv2 do LAPACK (Demmel-Kahan): SVD da matriz triangular 2x2 [f g; 0 h].
        /// </summary>
        private static void Dlasv2(double f, double g, double h,
            out double ssmin, out double ssmax, out double snr, out double csr, out double snl, out double csl)
        {
            // Works on magnitudes with the larger diagonal entry moved into ft. pswap records that
            // swap so the rotations can be exchanged back at the end. pmax marks which entry (1=f,
            // 2=g, 3=h) has the largest magnitude, for the final sign choice.
            double ft = f, fa = Math.Abs(ft), ht = h, ha = Math.Abs(h);
            int pmax = 1;
            bool pswap = ha > fa;
            if (pswap) { pmax = 3; double t = ft; ft = ht; ht = t; double s = fa; fa = ha; ha = s; }
            double gt = g, ga = Math.Abs(gt), clt, crt, slt, srt;
            // For diagonal input the singular values are the diagonal magnitudes and both
            // rotations are identities.
            if (ga == 0.0)
            {
                ssmin = ha; ssmax = fa; clt = 1.0; crt = 1.0; slt = 0.0; srt = 0.0;
            }
            else
            {
                bool gasmal = true;
                ssmin = ssmax = 0.0; clt = 0; crt = 0; slt = 0; srt = 0;
                if (ga > fa)
                {
                    pmax = 2;
                    // When g exceeds f by more than this fixed ratio, the singular values are
                    // taken directly from ga and the small ratios instead of the general formula.
                    if (fa / ga < 1.1102230246251565e-16)
                    {
                        gasmal = false;
                        ssmax = ga;
                        ssmin = ha > 1.0 ? fa / (ga / ha) : (fa / ga) * ha;
                        clt = 1.0; slt = ht / gt; srt = 1.0; crt = ft / gt;
                    }
                }
                if (gasmal)
                {
                    // In the general case, a is the mean of the two roots s and rr, giving ssmin =
                    // ha/a and ssmax = fa*a. Example: f=2, g=1, h=1 gives l=0.5, m=0.5, t=1.5,
                    // s≈1.5811, rr≈0.7071, a≈1.1441, so ssmax≈2.288 and ssmin≈0.874, whose product
                    // is the determinant 2.
                    double d = fa - ha, l = d == fa ? 1.0 : d / fa;
                    double m = gt / ft, t = 2.0 - l;
                    double mm = m * m;
                    double s = Math.Sqrt(t * t + mm);
                    double rr = l == 0.0 ? Math.Abs(m) : Math.Sqrt(l * l + mm);
                    double a = 0.5 * (s + rr);
                    ssmin = ha / a; ssmax = fa * a;
                    // t is computed by one of two formulas, chosen by whether m squared is zero. l
                    // is then reused as sqrt(t²+4), which gives the right rotation (crt, srt) and,
                    // from it, the left one.
                    if (mm == 0.0) t = l == 0.0 ? Sign(2.0, ft) * Sign(1.0, gt) : gt / Sign(d, ft) + m / t;
                    else t = (m / (s + t) + m / (rr + l)) * (1.0 + a);
                    l = Math.Sqrt(t * t + 4.0);
                    crt = 2.0 / l; srt = t / l;
                    clt = (crt + srt * m) / a; slt = (ht / ft) * srt / a;
                }
            }
            // Undoes the swap: with f and h exchanged, the left and right rotations trade roles.
            if (pswap) { csl = srt; snl = crt; csr = slt; snr = clt; }
            else { csl = clt; snl = slt; csr = crt; snr = srt; }
            // The sign of ssmax follows the rotation signs and the sign of the largest entry.
            // ssmin gets the sign that makes ssmax*ssmin match the sign of f*h, the determinant.
            double ax = (pmax == 1) ? Sign(1.0, csr) * Sign(1.0, csl) * Sign(1.0, f)
                      : (pmax == 2) ? Sign(1.0, snr) * Sign(1.0, csl) * Sign(1.0, g)
                                    : Sign(1.0, snr) * Sign(1.0, snl) * Sign(1.0, h);
            ssmax = Sign(ssmax, ax);
            ssmin = Sign(ssmin, ax * Sign(1.0, f) * Sign(1.0, h));
        }

        /// <summary>
        /// Eixo da parede via SVD da nuvem centrada: duas reflexões de Householder
        /// e dlasv2 sobre a forma bidiagonal.
        /// </summary>
        private static void EixoSvd(double[] x0, double[] x1, out double ux, out double uy)
        {
            // Treats x0 and x1 as the two columns of an n-by-2 matrix and reduces it by two
            // reflections to the upper triangle [tau a11; 0 tau2]. That triangle has the same
            // right singular vectors as the point cloud, so only a 2x2 SVD is needed. At least two
            // points are required, because w[1] is read.
            int n = x0.Length;
            double a0 = x0[0], ss = 0;
            for (int i = 1; i < n; i++) ss += x0[i] * x0[i];
            ss = Math.Sqrt(ss);
            double tau, v, t1;
            // If the first column is zero below its top entry, no reflection is needed: tau keeps
            // a0 and the reflection step is skipped.
            if (ss == 0) { tau = a0; v = 0; t1 = 0; }
            else
            {
                // tau becomes the new top entry, with the sign opposite to a0. v is the
                // reflection's scale, and t1 scales the lower entries so the reflection vector
                // starts with 1.
                tau = -Sign(Dlapy2(a0, ss), a0);
                v = (tau - a0) / tau;
                t1 = 1.0 / (a0 - tau);
            }
            // Cloning keeps the caller's second column intact while the first reflection is
            // applied to the copy, as w minus v times (vector·w) times vector.
            var w = (double[])x1.Clone();
            if (v != 0.0)
            {
                double wa = w[0];
                for (int i = 1; i < n; i++) wa += x0[i] * t1 * w[i];
                w[0] -= v * wa;
                for (int i = 1; i < n; i++) w[i] -= v * wa * (x0[i] * t1);
            }
            // a11 is the top-right entry. The second reflection on w from index 1 down only needs
            // its norm, which leaves tau2 as the bottom-right entry.
            double a11 = w[0], a21 = w[1];
            double ss2 = 0;
            for (int i = 2; i < n; i++) ss2 += w[i] * w[i];
            ss2 = Math.Sqrt(ss2);
            double tau2 = ss2 == 0 ? a21 : -Sign(Dlapy2(a21, ss2), a21);
            double ssmin, ssmax, snr2, csr2, snl2, csl2;
            Dlasv2(tau, a11, tau2, out ssmin, out ssmax, out snr2, out csr2, out snl2, out csl2);
            // Right singular vectors: (csr, snr) goes with ssmax and (−snr, csr) with ssmin. A
            // negative singular value flips its vector, and the vector of the larger magnitude is
            // returned as the axis.
            var u = new double[] { csr2, snr2 };
            var v2 = new double[] { -snr2, csr2 };
            if (ssmax < 0) { ssmax = -ssmax; u[0] = -u[0]; u[1] = -u[1]; }
            if (ssmin < 0) { ssmin = -ssmin; v2[0] = -v2[0]; v2[1] = -v2[1]; }
            if (ssmin > ssmax) { ux = v2[0]; uy = v2[1]; } else { ux = u[0]; uy = u[1]; }
        }

        // ------------------------------------------------------------------ amostragem

        private sealed class Pts
        {
            /// <summary>
            /// Parallel arrays of sample points; Sid[i] is the index, in the list passed to Samp,
            /// of the segment that produced point i.
            /// </summary>
            public double[] X, Y;
            public int[] Sid;
            public int N { get { return X.Length; } }
        }

        /// <summary>Grade espacial de pontos para busca do mais próximo.</summary>
        private sealed class Grade
        {
            /// <summary>
            /// h is the side of the square cells. cel maps a packed cell key to the indices of the
            /// points in that cell, and indices follow insertion order across Add calls.
            /// </summary>
            private readonly double h;
            private readonly List<double> X = new List<double>();
            private readonly List<double> Y = new List<double>();
            private readonly Dictionary<long, List<int>> cel = new Dictionary<long, List<int>>();

            /// <summary>
            /// Packs the cell column into the high 32 bits and the low 32 bits of the cell row into
            /// the low half.
            /// </summary>
            private static long K(long a, long b) { return (a << 32) ^ (b & 4294967295L); }

            public Grade(double celula) { h = celula; }

            public Grade(IList<double> x, IList<double> y, double celula) : this(celula) { Add(x, y); }

            public int N { get { return X.Count; } }

            public void Add(IList<double> x, IList<double> y)
            {
                for (int i = 0; i < x.Count; i++)
                {
                    // id continues from the points already stored, so later Add calls extend the
                    // same index space.
                    int id = X.Count;
                    X.Add(x[i]); Y.Add(y[i]);
                    long key = K((long)Math.Floor(x[i] / h), (long)Math.Floor(y[i] / h));
                    if (!cel.TryGetValue(key, out var lista)) cel[key] = lista = new List<int>();
                    lista.Add(id);
                }
            }

            /// <summary>
            /// Scans every cell touched by the square of half-side r around (px, py) and returns
            /// the nearest point found there, or −1 with infinite d2min when those cells are empty.
            /// Points in corner cells can lie farther than r, so callers check the distance
            /// themselves; equal distances go to the lower index.
            /// </summary>
            public int Perto(double px, double py, double r, out double d2min)
            {
                d2min = double.PositiveInfinity;
                int melhor = -1;
                long ix0 = (long)Math.Floor((px - r) / h), ix1 = (long)Math.Floor((px + r) / h);
                long iy0 = (long)Math.Floor((py - r) / h), iy1 = (long)Math.Floor((py + r) / h);
                for (long ix = ix0; ix <= ix1; ix++)
                    for (long iy = iy0; iy <= iy1; iy++)
                    {
                        if (!cel.TryGetValue(K(ix, iy), out var lista)) continue;
                        foreach (int j in lista)
                        {
                            double dx = X[j] - px, dy = Y[j] - py;
                            double d2 = dx * dx + dy * dy;
                            if (d2 < d2min || (d2 == d2min && j < melhor)) { d2min = d2; melhor = j; }
                        }
                    }
                return melhor;
            }

            /// <summary>
            /// True when some point lies at distance ≤ t. The search radius is widened by a tiny
            /// factor so that cells holding a point exactly at distance t are still scanned.
            /// </summary>
            public bool AteInclusive(double px, double py, double t)
            {
                Perto(px, py, t * 1.000001 + 1e-12, out double d2);
                return Math.Sqrt(d2) <= t;
            }

            /// <summary>
            /// Strict variant: true only when the squared distance is below b².
            /// </summary>
            public bool AbaixoDoLimite(double px, double py, double b)
            {
                Perto(px, py, b * 1.000001 + 1e-12, out double d2);
                return d2 < b * b;
            }
        }

        /// <summary>
        /// Splits each segment [x0, y0, x1, y1] into nn equal steps, with nn = max(ceil(Np.Hypot of
        /// its extent / step), 1), and emits nn+1 points including both ends. Example: a value of
        /// 0.05 with step 0.02 gives nn=3 and points at 0, 1/3, 2/3 and 1 of the segment. A
        /// degenerate segment still yields two coincident points.
        /// </summary>
        private static Pts Samp(IList<double[]> S, double step)
        {
            var px = new List<double>(); var py = new List<double>(); var ps = new List<int>();
            for (int i = 0; i < S.Count; i++)
            {
                double[] s = S[i];
                int nn = Math.Max((int)Math.Ceiling(Np.Hypot(s[2] - s[0], s[3] - s[1]) / step), 1);
                double dx = s[2] - s[0], dy = s[3] - s[1];
                for (int j = 0; j <= nn; j++)
                {
                    double q = (double)j / nn;
                    px.Add(s[0] + q * dx); py.Add(s[1] + q * dy); ps.Add(i);
                }
            }
            return new Pts { X = px.ToArray(), Y = py.ToArray(), Sid = ps.ToArray() };
        }

        /// <summary>A parede amostrada nas duas faces.</summary>
        private static Pts WallPts(double[] fa, double[] fb) { return Samp(new[] { fa, fb }, STEP); }

        // ------------------------------------------------------------------ candidatas da região

        private static bool[] CropSel(Lin M, double[] box)
        {
            // A segment is kept when its own bounding rectangle meets box [xmin, ymin, xmax,
            // ymax], edges included, so a diagonal segment can pass without touching the box.
            var k = new bool[M.N];
            for (int i = 0; i < M.N; i++)
                k[i] = Math.Max(M.X0[i], M.X1[i]) >= box[0] && Math.Min(M.X0[i], M.X1[i]) <= box[2]
                    && Math.Max(M.Y0[i], M.Y1[i]) >= box[1] && Math.Min(M.Y0[i], M.Y1[i]) <= box[3];
            return k;
        }

        /// <summary>
        /// Fills the candidate's centre with the mean of its sample points.
        /// </summary>
        private static void Centro(Pts P, out double cx, out double cy)
        {
            double sx = 0, sy = 0;
            for (int i = 0; i < P.N; i++) { sx += P.X[i]; sy += P.Y[i]; }
            cx = sx / P.N; cy = sy / P.N;
        }

        /// <summary>
        /// Pares de linhas paralelas (espessura 0,05–0,45, sobreposição ≥ 0,30 m,
        /// comprimento ≥ 0,30 m), cortados na região com margem 0,5.
        /// </summary>
        private static List<double[][]> RawPairs(Lin M, double[] box, double tmin = 0.05, double tmax = 0.45, double minov = 0.3, double minlen = 0.3)
        {
            var outp = new List<double[][]>();
            // Lines come from an extra 0.5 margin around box and must be at least minlen long;
            // with fewer than two lines there is nothing to pair.
            var k = CropSel(M, new[] { box[0] - 0.5, box[1] - 0.5, box[2] + 0.5, box[3] + 0.5 });
            var idx = new List<int>();
            for (int i = 0; i < M.N; i++) if (k[i] && M.Len[i] >= minlen) idx.Add(i);
            int n = idx.Count;
            if (n < 2) return outp;
            var th = new double[n]; var sn = new double[n]; var cs = new double[n];
            for (int t = 0; t < n; t++)
            {
                th[t] = Np.PyMod(M.Th[idx[t]], Math.PI);
                sn[t] = Math.Sin(th[t]); cs[t] = Math.Cos(th[t]);
            }
            for (int a = 0; a < n; a++)
            {
                int A = idx[a];
                var jj = new List<int>();
                // Only later lines are tried, so each unordered pair is examined once; a pair
                // counts as near-parallel when the sine of the angle difference is below 0.035.
                for (int b = a + 1; b < n; b++) if (Math.Abs(Math.Sin(th[b] - th[a])) < 0.035) jj.Add(b);
                if (jj.Count == 0) continue;
                // Builds line A's frame: d0 runs along th[a] and e0 is its left normal. [s0, ss]
                // is A's extent along d0 from its start, and becomes [ss, 0] when the end projects
                // behind the start.
                double d0x = Math.Cos(th[a]), d0y = Math.Sin(th[a]), e0x = -d0y, e0y = d0x;
                double ox = M.X0[A], oy = M.Y0[A], ox1 = M.X1[A], oy1 = M.Y1[A];
                double s0 = 0.0, ss = (ox1 - ox) * d0x + (oy1 - oy) * d0y;
                if (ss < 0) { s0 = ss; ss = 0; }
                bool gemv = jj.Count >= 2;
                foreach (int ib in jj)
                {
                    int bi = idx[ib];
                    double rx = M.X0[bi] - ox, ry = M.Y0[bi] - oy, qx = M.X1[bi] - ox, qy = M.Y1[bi] - oy;
                    double so = Dot(rx, ry, e0x, e0y, gemv), so2 = Dot(qx, qy, e0x, e0y, gemv);
                    // thk is B's mean signed offset from A's line, and [inas, fima] is the part of
                    // B's projection that also lies within A's extent.
                    double thk = (so + so2) / 2.0;
                    double uu0 = Dot(rx, ry, d0x, d0y, gemv), uu1 = Dot(qx, qy, d0x, d0y, gemv);
                    double inas = Math.Max(Math.Min(uu0, uu1), s0);
                    double fima = Math.Min(Math.Max(uu0, uu1), ss);
                    // Example: A from (0,0) to (2,0) with th 0 and B from (0.5,0.2) to (3,0.2)
                    // give thk 0.2 and overlap [0.5, 2] of length 1.5. The pair passes and yields
                    // faces (0.5,0)–(2,0) and (0.5,0.2)–(2,0.2) with thickness 0.2.
                    if (!(Math.Abs(thk) >= tmin && Math.Abs(thk) <= tmax && fima - inas >= minov)) continue;
                    double ne = thk;
                    // Each output is [face on A's line, face shifted by thk, [|thk|]], with both
                    // faces trimmed to the overlap.
                    outp.Add(new[]
                    {
                        new[] { ox + d0x * inas + e0x * 0.0, oy + d0y * inas + e0y * 0.0, ox + d0x * fima + e0x * 0.0, oy + d0y * fima + e0y * 0.0 },
                        new[] { ox + d0x * inas + e0x * ne, oy + d0y * inas + e0y * ne, ox + d0x * fima + e0x * ne, oy + d0y * fima + e0y * ne },
                        new[] { Math.Abs(ne) }
                    });
                }
            }
            return outp;
        }

        /// <summary>
        /// One candidate wall: Src is firm, dead, raw or solo, P holds its sample points, and Cx/Cy
        /// is their centre once admitted. The score, confidence, face-line and finish fields come
        /// from a cached wall, and TemExtra tells Um whether they are present.
        /// </summary>
        private sealed class Cand
        {
            public string Src;
            public string Tipo;
            public Pts P;
            public double Cx, Cy;
            public double Esp, Escore, Conf, LinhasDeFace, Acab;
            /// <summary>
            /// Wid and W stay −1 and null for raw and solo candidates.
            /// </summary>
            public bool TemExtra; public int Wid = -1; public PW W;
        }

        /// <summary>
        /// candidatas da região (paredes_ia.candidatas): firmes e mortas do cache,
        /// pares de linhas e linhas soltas não cobertas pelas já admitidas.
        /// </summary>
        private static List<Cand> CandsBox(Lin M, List<PW> walls, HashSet<int> firm, double[] box, out int nRaw, out int nSolo)
        {
            // bb adds another 0.5 margin and is used to select lines; the admission test in Dentro
            // uses box itself.
            var bb = new[] { box[0] - 0.5, box[1] - 0.5, box[2] + 0.5, box[3] + 0.5 };
            var outp = new List<Cand>();
            // Admits a candidate only when at least half of its sample points fall inside box. On
            // admission its centre is computed and it is appended, so coverage grids built later
            // include it.
            bool Dentro(Cand c)
            {
                if (c.P.N == 0) return false;
                int n = 0;
                for (int i = 0; i < c.P.N; i++)
                    if (c.P.X[i] >= box[0] && c.P.X[i] <= box[2] && c.P.Y[i] >= box[1] && c.P.Y[i] <= box[3]) n++;
                if ((double)n / c.P.N < 0.5) return false;
                Centro(c.P, out c.Cx, out c.Cy);
                outp.Add(c);
                return true;
            }
            foreach (var w in walls)
            {
                // Walls missing either face cannot be sampled and are skipped. A wall is firm only
                // when its id is in firm and its type is parede; every other wall with both faces
                // enters as dead.
                if (w.FaceA == null || w.FaceB == null) continue;
                bool firme = firm.Contains(w.Id) && w.Tipo == "parede";
                Dentro(new Cand { Src = firme ? "firm" : "dead", Tipo = w.Tipo ?? "parede", Wid = w.Id, W = w,
                    P = WallPts(w.FaceA, w.FaceB), TemExtra = true, Esp = w.EspessuraM, Escore = w.Escore,
                    Conf = w.Confianca, LinhasDeFace = w.LinhasDeFace, Acab = w.AcabamentoM });
            }
            nRaw = 0; nSolo = 0;

            // Builds a grid over the points of every candidate admitted so far, or returns null
            // when there are none.
            Grade Moveis()
            {
                var xs = new List<double>(); var ys = new List<double>();
                foreach (var c in outp) { xs.AddRange(c.P.X); ys.AddRange(c.P.Y); }
                return xs.Count > 0 ? new Grade(xs, ys, 0.05) : null;
            }

            // A point set counts as covered when more than 70% of its points lie within 0.015 of
            // the grid.
            bool Coberto(Grade et, Pts P0)
            {
                if (et == null || P0.N == 0) return false;
                int n = 0;
                for (int i = 0; i < P0.N; i++) if (et.AteInclusive(P0.X[i], P0.Y[i], 0.015)) n++;
                return (double)n / P0.N > 0.7;
            }

            // et0 is built after the cached walls only, so each raw pair is checked against those
            // walls and not against other raw pairs.
            var et0 = Moveis();
            foreach (var pq in RawPairs(M, bb))
            {
                var pts = WallPts(pq[0], pq[1]);
                if (Coberto(et0, pts)) continue;
                if (Dentro(new Cand { Src = "raw", Tipo = "raw", P = pts, Esp = pq[2][0] })) nRaw++;
            }

            // et1 also holds the admitted raw pairs, so a single line is dropped where a wall or a
            // pair already covers it.
            var et1 = Moveis();
            var sel = CropSel(M, bb);
            int ns = 0;
            // At most 4000 lines are examined; the counter grows for each selected line of length
            // 0.8 or more, whether or not it is later admitted.
            for (int i = 0; i < M.N && ns < 4000; i++)
            {
                if (!sel[i] || M.Len[i] < 0.8) continue;
                ns++;
                var l = new[] { M.X0[i], M.Y0[i], M.X1[i], M.Y1[i] };
                var pts = WallPts(l, l); // a linha solta vira par consigo mesma
                if (Coberto(et1, pts)) continue;
                if (Dentro(new Cand { Src = "solo", Tipo = "solo", P = pts, Esp = 0 })) nSolo++;
            }
            return outp;
        }

        /// <summary>
        /// Copies the lines whose mask entry is set, in order, so index i of the result is the i-th
        /// selected line.
        /// </summary>
        private static Lin Sub(Lin M, bool[] k)
        {
            var idx = new List<int>();
            for (int i = 0; i < M.N; i++) if (k[i]) idx.Add(i);
            double[] G(double[] a) => idx.Select(i => a[i]).ToArray();
            return new Lin { N = idx.Count, X0 = G(M.X0), Y0 = G(M.Y0), X1 = G(M.X1), Y1 = G(M.Y1), Lay = G(M.Lay), Th = G(M.Th), Rho = G(M.Rho), Len = G(M.Len) };
        }

        /// <summary>
        /// Holds the per-region context shared by every Um call: cropped lines, their sample points
        /// in a KdScipy and a grid, KdScipy indexes over line midpoints, line ends and auxiliary
        /// points, plus the dominant direction, thickness classes, per-layer firm-face shares,
        /// confidence and thickness histogram.
        /// </summary>
        private sealed class Ctx
        {
            public Lin Mb;
            public Pts P;
            public KdScipy Tree;
            public KdScipy MTree, ETree, ATree, FTreeK;
            public Grade TreeG;
            public Grade FTree;
            public double Dom;
            public double[] ThAll;
            public List<double> Classes;
            public Dictionary<int, double> LayFrac;
            public double Conf;
            public double[] Eh;
        }

        private static Ctx Contexto(Lin M, double[] ax, double[] ay, Res res, List<PW> walls,
            HashSet<int> firm, double[] box, Pts firmP)
        {
            var o = new Ctx();
            // Lines whose bounding rectangle comes within 3 of box form Mb; Sid, ThAll and the
            // line arrays read later are indexed by Mb, not M.
            var el = new bool[M.N];
            for (int i = 0; i < M.N; i++)
                el[i] = Math.Max(M.X0[i], M.X1[i]) >= box[0] - 3 && Math.Min(M.X0[i], M.X1[i]) <= box[2] + 3
                    && Math.Max(M.Y0[i], M.Y1[i]) >= box[1] - 3 && Math.Min(M.Y0[i], M.Y1[i]) <= box[3] + 3;
            var Mb = o.Mb = Sub(M, el);
            if (Mb.N > 0)
            {
                var segs = new List<double[]>();
                for (int i = 0; i < Mb.N; i++) segs.Add(new[] { Mb.X0[i], Mb.Y0[i], Mb.X1[i], Mb.Y1[i] });
                // Sample points are spaced 0.05 apart. Tree and TreeG index the same points, so an
                // index from either maps through P.Sid to a line of Mb.
                o.P = Samp(segs, 0.05);
            }
            else o.P = new Pts { X = new double[0], Y = new double[0], Sid = new int[0] };
            if (o.P.N > 0)
            {
                o.Tree = new KdScipy(o.P.X, o.P.Y);
                o.TreeG = new Grade(o.P.X, o.P.Y, 0.05);
            }
            // médias e pontas das linhas (MTree/ETree)
            if (Mb.N > 0)
            {
                var mx = new double[Mb.N]; var my = new double[Mb.N];
                for (int i = 0; i < Mb.N; i++) { mx[i] = (Mb.X0[i] + Mb.X1[i]) / 2; my[i] = (Mb.Y0[i] + Mb.Y1[i]) / 2; }
                o.MTree = new KdScipy(mx, my);
                var xx = new double[2 * Mb.N]; var yy = new double[2 * Mb.N];
                // Endpoints are stored starts first, then ends, so ETree indices p and p+Mb.N name
                // the same line; ThAll repeats each angle to match that layout.
                for (int i = 0; i < Mb.N; i++) { xx[i] = Mb.X0[i]; yy[i] = Mb.Y0[i]; xx[Mb.N + i] = Mb.X1[i]; yy[Mb.N + i] = Mb.Y1[i]; }
                o.ETree = new KdScipy(xx, yy);
                o.ThAll = new double[2 * Mb.N];
                for (int i = 0; i < Mb.N; i++) { o.ThAll[i] = Mb.Th[i]; o.ThAll[Mb.N + i] = Mb.Th[i]; }
            }
            // direção dominante: histograma de 180 faixas ponderado pelo comprimento
            double lim = Math.PI / 2.0;
            // Uses 180 bins of width π/360 over [0, π/2]; each line's angle is passed through
            // Np.PyMod with π/2 and its length is added to the matching bin.
            double pas = lim / 180.0;
            var e = new double[181];
            for (int i = 0; i <= 180; i++) e[i] = i * pas;
            e[180] = lim;
            var w = new double[180];
            double cm = 0;
            for (int i = 0; i < Mb.N; i++)
            {
                double t = Np.PyMod(Mb.Th[i], Math.PI / 2.0);
                if (!(t >= 0 && t <= lim)) continue;
                // The computed bin is corrected against the stored edges so rounding cannot move t
                // into a neighbouring bin; the last bin also takes t equal to the upper edge.
                int j = (int)((t - 0) / lim * 180);
                if (j == 180) j--;
                if (t < e[j]) j--;
                if (j != 179 && t >= e[j + 1]) j++;
                w[j] += Mb.Len[i];
            }
            for (int i = 0; i < 180; i++) cm += w[i];
            int im = 0;
            for (int i = 1; i < 180; i++) if (w[i] > w[im]) im = i;
            // Dom is the centre of the heaviest bin, the first one on ties, or 0 when no length
            // was added. Example: a lone line whose reduced angle is 0.3 rad falls in bin 34,
            // giving Dom = 34.5·π/360 ≈ 0.3011.
            o.Dom = Np.Sum(w) != 0 ? (e[im] + e[im + 1]) / 2.0 : 0.0;
            if (ax.Length > 0) o.ATree = new KdScipy(ax, ay);
            var fazclasse = new List<double>();
            // Classes keeps the first value of each entry in res.Espessuras; Um compares the
            // measured thickness with these.
            foreach (var c in res.Espessuras) fazclasse.Add(c[0]);
            o.Classes = fazclasse;

            // fração do comprimento das faces firmes por camada
            o.LayFrac = new Dictionary<int, double>();
            double dfr = 0;
            var wpos = new Dictionary<int, PW>();
            foreach (var w2 in walls) wpos[w2.Id] = w2;
            // Firm ids are visited in ascending order, so the floating sums do not depend on set
            // order; ids with no wall in walls are skipped.
            foreach (var pk in firm.OrderBy(v => v))
            {
                if (!wpos.TryGetValue(pk, out var wr)) continue;
                foreach (var face in new[] { wr.FaceA, wr.FaceB })
                {
                    if (face == null || o.TreeG == null) continue;
                    double cx = (face[0] + face[2]) / 2.0, cy = (face[1] + face[3]) / 2.0;
                    // The midpoint of each firm face is matched to the nearest line sample within
                    // STEP, and that line's layer gets the face length. The totals are then
                    // divided by their sum, so they add up to 1 whenever any face matched.
                    int jm = o.TreeG.Perto(cx, cy, 0.020000020001, out double d2);
                    if (jm >= 0 && Math.Sqrt(d2) <= STEP)
                    {
                        double L = Np.Hypot(face[2] - face[0], face[3] - face[1]);
                        int lay = (int)Mb.Lay[o.P.Sid[jm]];
                        double cur; o.LayFrac.TryGetValue(lay, out cur);
                        o.LayFrac[lay] = cur + L; dfr += L;
                    }
                }
            }
            if (dfr > 0)
            {
                var ks = o.LayFrac.Keys.ToList();
                foreach (var kk in ks) o.LayFrac[kk] = o.LayFrac[kk] / dfr;
            }
            // Builds a length-weighted histogram of wall thickness in whole centimetres, rounded
            // half to even and clamped to 0..100; for example, 0.125 m gives 12.5, which lands in
            // bin 12. The 1e-9 floor keeps the division defined when the walls have no length.
            var eh = new double[101];
            foreach (var w2 in walls)
            {
                double ver = Math.Round(w2.EspessuraM * 100.0, MidpointRounding.ToEven);
                int cc = (int)Math.Max(0, Math.Min(100, ver));
                eh[cc] += w2.ComprimentoM;
            }
            double den = Math.Max(Np.Sum(eh), 1e-9);
            for (int i = 0; i < 101; i++) eh[i] /= den;
            o.Eh = eh;
            o.Conf = res.Conf?.Nota ?? 0.0;
            // FTree holds the region's firm-wall points for feature 20 and is null when the region
            // has none.
            if (firmP != null && firmP.N > 0) o.FTree = new Grade(firmP.X, firmP.Y, 0.05);
            return o;
        }

        /// <summary>Ficha de <see cref="NF"/> atributos de uma candidata.</summary>
        private static double[] Um(Cand k, Ctx ctx, KdScipy allcent)
        {
            // Every feature starts as NaN, so any feature that cannot be computed stays NaN; with
            // fewer than 3 points the whole vector is returned that way.
            var v = new double[NF];
            for (int i = 0; i < NF; i++) v[i] = double.NaN;
            var P = k.P;
            int n = P.N;
            if (n < 3) return v;
            double cx = k.Cx, cy = k.Cy;
            var ux = new double[n]; var uy = new double[n];
            for (int i = 0; i < n; i++) { ux[i] = P.X[i] - cx; uy[i] = P.Y[i] - cy; }
            // The principal axis e0 of the centred points and its normal (n0, t0) give u, the
            // position along the wall, and t, the offset across it.
            EixoSvd(ux, uy, out double e0x, out double e0y);
            double n0 = -e0y, t0 = e0x;
            var u = new double[n]; var t = new double[n];
            for (int i = 0; i < n; i++)
            {
                u[i] = Fma(ux[i], e0x, uy[i] * e0y);
                t[i] = Fma(ux[i], n0, uy[i] * t0);
            }
            bool solo = k.Src == "solo";
            double esp = 0;
            double med = double.NaN;
            // Thickness splits the offsets at their median and takes the gap between the two
            // halves' means; a solo line has only one face, so esp stays 0.
            if (!solo)
            {
                med = Np.Median(t);
                var fac = t.Where(v_ => v_ <= med).ToArray();
                var ver = t.Where(v_ => v_ > med).ToArray();
                esp = fac.Length > 0 && ver.Length > 0 ? Math.Abs(Np.Mean(ver) - Np.Mean(fac)) : 0.0;
            }
            double qa = t.Min(), qb = t.Max(), vmi = u.Min(), vma = u.Max();
            // mm is the extent along the axis, floored at 0.001 so the per-length features and the
            // log in v[23] stay finite.
            double mm = Math.Max(vma - vmi, 0.001);

            // Source code: 0 for firm, 1 for dead, 2 for raw, 3 for anything else.
            v[0] = k.Src == "firm" ? 0 : k.Src == "dead" ? 1 : k.Src == "raw" ? 2 : 3;
            int idt = Array.IndexOf(TIPOS, k.Tipo);
            v[1] = idt >= 0 ? idt : TIPOS.Length;
            v[2] = esp;
            v[3] = mm;
            v[4] = k.TemExtra ? k.Escore : double.NaN;
            v[5] = k.TemExtra ? k.Conf : double.NaN;
            var cl = ctx.Classes;
            // v6 is the distance to the nearest thickness class and v7 the ratio to the first
            // class; both stay NaN without classes or when the thickness is zero.
            if (cl.Count > 0 && esp > 0) { v[6] = cl.Min(cz => Math.Abs(esp - cz)); v[7] = esp / cl[0]; }
            double th = Math.Atan2(e0y, e0x);
            // Measures the axis angle against the dominant direction, folded so parallel and
            // perpendicular both count as aligned; the smaller of the difference and its
            // complement to π/2 is passed through Np.Deg.
            double dd = Math.Abs(Np.PyMod(th, Math.PI / 2) - ctx.Dom);
            v[8] = Np.Deg(Math.Min(dd, Math.PI / 2 - dd));

            var Mb = ctx.Mb;
            bool[] fac2 = null;
            if (ctx.Tree != null)
            {
                // The search radius is half the length, plus the thickness (at least 0.05), plus
                // 0.7.
                double r = mm / 2 + Math.Max(esp, 0.05) + 0.7;
                var ia = ctx.Tree.Bola(cx, cy, r);
                if (ia.Count > 0)
                {
                    bool gemv2 = ia.Count >= 2;
                    var fu = new HashSet<int>(); var fv = new HashSet<int>(); var fh = new HashSet<int>();
                    foreach (var pp in ia)
                    {
                        double ZX = ctx.P.X[pp] - cx, ZY = ctx.P.Y[pp] - cy;
                        double uu = Dot(ZX, ZY, e0x, e0y, gemv2);
                        double tt = Dot(ZX, ZY, n0, t0, gemv2);
                        int lay = ctx.P.Sid[pp];
                        // Each nearby sample is judged by its source line. It is parallel when the
                        // sine of the angle difference is below 0.17, mid when it projects within
                        // the wall's length, and enx when it also lies inside the wall band with a
                        // 0.01 inset.
                        bool par = Math.Abs(Math.Sin(Mb.Th[lay] - th)) < 0.17;
                        bool mid = uu >= vmi && uu <= vma;
                        bool enx = mid && tt > qa + 0.01 && tt < qb - 0.01;
                        if (enx && !par) fu.Add(lay);
                        if (enx && par) fv.Add(lay);
                        if (mid && !enx
                            && ((tt < qa - 0.02 && tt > qa - 0.6)
                                || (tt > qb + 0.02 && tt < qb + 0.6))
                            && par)
                            fh.Add(lay);
                    }
                    // These count distinct crossing lines inside the band (v9), parallel lines
                    // inside it (v10), and parallel lines in a 0.02–0.6 strip beside either face
                    // (v15), each divided by the length.
                    v[9] = fu.Count / mm;
                    v[10] = fv.Count / mm;
                    v[15] = fh.Count / mm;
                }
                fac2 = new bool[n];
                // Offsets at or below the median form one face; a solo line forms a single face.
                double thr = solo ? double.NaN : Np.Median(t);
                for (int i = 0; i < n; i++) fac2[i] = solo || t[i] <= thr;
                // 11,12: fração dos pontos de cada face com linha a até 0,012
                var at = new List<double>(); var atq = new List<int>();
                // For each face with at least two points, this is the fraction of points strictly
                // closer than 0.012 to some line sample.
                foreach (bool parte in solo ? new[] { true } : new[] { true, false })
                {
                    var po = new List<int>();
                    for (int i = 0; i < n; i++) if (fac2[i] == parte) po.Add(i);
                    if (po.Count >= 2)
                    {
                        int pp2 = 0;
                        foreach (int q in po)
                            if (ctx.TreeG.AbaixoDoLimite(P.X[q], P.Y[q], 0.012)) pp2++;
                        at.Add((double)pp2 / po.Count);
                    }
                }
                foreach (bool parte in solo ? new[] { true } : new[] { true, false })
                {
                    var po = new List<int>();
                    for (int i = 0; i < n; i++) if (fac2[i] == parte) po.Add(i);
                    if (po.Count < 2) continue;
                    int mm2 = po[po.Count / 2]; // ponto do meio da face
                    // Takes the layer of the line nearest the face's middle sample, within 0.015;
                    // a face with no such line adds nothing, so v18 is set only when both faces
                    // matched.
                    int j = ctx.TreeG.Perto(P.X[mm2], P.Y[mm2], 0.015000015000999999, out double d2);
                    if (j >= 0 && Math.Sqrt(d2) <= 0.015)
                        atq.Add((int)Mb.Lay[ctx.P.Sid[j]]);
                }
                if (at.Count > 0) { v[11] = at.Min(); v[12] = at.Max(); }
                // v18 is 1 when both faces sit on lines of the same layer; v19 is the largest
                // firm-face share among the matched layers.
                if (atq.Count == 2) v[18] = atq[0] == atq[1] ? 1.0 : 0.0;
                if (atq.Count > 0) v[19] = atq.Max(lay => ctx.LayFrac.TryGetValue(lay, out double lf) ? lf : 0.0);
            }
            // 13,14: linhas transversais nas duas pontas
            if (ctx.ETree != null)
            {
                // v13 (start) and v14 (end) count the line ends ETree.Bola returns within 0.25
                // plus the thickness of each axis end whose line is more than 30° off the axis,
                // that is |sin| > 0.5.
                var ej = new[] { (13, vmi), (14, vma) };
                foreach (var (idx, ext) in ej)
                {
                    double ex = cx + e0x * ext, ey = cy + e0y * ext;
                    var ia = ctx.ETree.Bola(ex, ey, 0.25 + esp);
                    int nz = 0;
                    foreach (int p in ia)
                        if (Math.Abs(Math.Sin(ctx.ThAll[p] - th)) > 0.5) nz++;
                    v[idx] = nz;
                }
            }
            // v16 is the count ATree.Bola returns around the centre with radius half the length
            // plus 1; v17 is fixed at 0.
            v[16] = ctx.ATree != null ? ctx.ATree.Bola(cx, cy, mm / 2 + 1.0).Count : 0;
            v[17] = 0.0;
            // Every third sample is tested against the firm-wall points with a strict distance of
            // STEP; firm candidates get NaN here because FTree is built from their own points.
            if (ctx.FTree != null && k.Src != "firm")
            {
                int n2 = 0, nt = 0;
                for (int i = 0; i < n; i += 3)
                {
                    nt++;
                    if (ctx.FTree.AbaixoDoLimite(P.X[i], P.Y[i], STEP)) n2++;
                }
                v[20] = (double)n2 / nt;
            }
            else v[20] = k.Src == "firm" ? double.NaN : 0.0;
            v[21] = ctx.Conf;
            // The count of midpoints returned within radius 2 is divided by 4π, the area of that
            // circle, to give a density per unit area.
            v[22] = ctx.MTree != null ? ctx.MTree.Bola(cx, cy, 2.0).Count / (Math.PI * 4) : 0.0;
            v[23] = Math.Log(mm);
            v[24] = k.TemExtra ? k.LinhasDeFace : double.NaN;
            v[25] = k.TemExtra ? k.Acab : double.NaN;
            // allcent holds every candidate centre of the region, raw and solo included, and v26
            // is the count it returns within 1 of this centre.
            if (allcent != null) v[26] = allcent.Bola(cx, cy, 1.0).Count;
            // This is the share of wall length at this thickness in centimetres, rounded half to
            // even and capped at 100; it stays NaN for zero thickness.
            v[27] = esp > 0 ? ctx.Eh[Math.Min((int)Math.Round(esp * 100, MidpointRounding.ToEven), 100)] : double.NaN;
            return v;
        }

        // ------------------------------------------------------------------ despacho

        /// <summary>
        /// <c>marcar_aceitas</c>: em cada região de <c>planta</c> sem motivo e com caixa,
        /// pontua as firmes e as mortas, mantém as firmes acima do corte e revive as
        /// mortas em ordem decrescente de nota enquanto não repetem as já aceitas.
        /// </summary>
        public static DecisaoIAParedes Decidir(Geo G, Res res, ModeloIAParedes m, bool fichas)
        {
            // The stopwatch covers the whole run, and its total is stored in d.Ms.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var d = new DecisaoIAParedes { Fichas = fichas ? new List<FichaIAParede>() : null };
            double sc = res.Escala;
            // M comes from Motor.MergeCollinear over the segment arrays with scale sc; the
            // auxiliary points are scaled by the same factor, so later distances share one unit.
            var M = Motor.MergeCollinear(G.SX0, G.SY0, G.SX1, G.SY1, G.SLay,
                sc, 0.0, 0.0, 0.2, 0.01, STEP, STEP);
            var ax = G.AX.Select(v => v * sc).ToArray();
            var ay = G.AY.Select(v => v * sc).ToArray();
            var walls = res.Paredes;
            var firm = new HashSet<int>(res.Firmes);

            foreach (var r in res.Regioes)
            {
                // Only plan regions with no Motivo and a bounding box are processed; the box gets
                // a 0.5 margin before candidates are gathered.
                if (r.Tipo != "planta" || r.Motivo != null || r.BboxM == null) continue;
                d.Regioes++;
                var box = new[] { r.BboxM[0] - 0.5, r.BboxM[1] - 0.5, r.BboxM[2] + 0.5, r.BboxM[3] + 0.5 };
                var cs = CandsBox(M, walls, firm, box, out int nraw, out int nsolo);
                d.Brutos += nraw; d.Soltos += nsolo;

                var moveis = new List<double>(); var movmv = new List<double>();
                // Points of the region's firm candidates become the firm point set for feature 20;
                // Sid stays unset because only X and Y are read from it.
                foreach (var c in cs) if (c.Src == "firm") { moveis.AddRange(c.P.X); movmv.AddRange(c.P.Y); }
                Pts moveisP = moveis.Count > 0 ? new Pts { X = moveis.ToArray(), Y = movmv.ToArray() } : null;
                var ctx = Contexto(M, ax, ay, res, walls, firm, box, moveisP);
                // Centres of every candidate feed feature 26, so raw and solo candidates count as
                // neighbours even though they are never scored.
                var allcent = cs.Count > 0 ? new KdScipy(cs.Select(c => c.Cx).ToArray(), cs.Select(c => c.Cy).ToArray()) : null;
                var nota = new double[cs.Count];
                for (int i = 0; i < cs.Count; i++)
                {
                    var c = cs[i];
                    // Only firm and dead candidates are scored; the others keep a note of 0. A
                    // wall scored in several regions keeps its highest note in d.Nota.
                    if (c.Src == "firm" || c.Src == "dead")
                    {
                        var feat = Um(c, ctx, allcent);
                        nota[i] = m.Chance(feat);
                        d.Pontuadas.Add(c.Wid);
                        if (!d.Nota.TryGetValue(c.Wid, out var cur) || nota[i] > cur) d.Nota[c.Wid] = nota[i];
                        d.Fichas?.Add(new FichaIAParede { Regiao = r.Id, Parede = c.Wid, Src = c.Src, Nota = nota[i], X = feat });
                    }
                }

                var escolhidas = new List<int>();
                var xs = new List<double>(); var ys = new List<double>();
                for (int i = 0; i < cs.Count; i++)
                {
                    if (cs[i].Src != "firm") continue;
                    d.Firmes++;
                    // A firm wall stays when its note reaches CorteFirme, and its points seed the
                    // coverage grid.
                    if (nota[i] >= m.CorteFirme)
                    {
                        escolhidas.Add(i); xs.AddRange(cs[i].P.X); ys.AddRange(cs[i].P.Y);
                    }
                    else d.FirmesTiradas++;
                }
                // mortas em ordem decrescente de nota
                var mortas = Enumerable.Range(0, cs.Count).Where(i => cs[i].Src == "dead")
                    .OrderByDescending(i => nota[i]).ToList();
                d.Mortas += mortas.Count;
                var cobA = xs.Count > 0 ? new Grade(xs, ys, 0.05) : null;
                foreach (int i in mortas)
                {
                    // Dead walls come best first, with ties in index order, so the first note
                    // below CorteMorta ends the loop for all that remain.
                    if (nota[i] < m.CorteMorta) break;
                    var P2 = cs[i].P;
                    if (cobA != null)
                    {
                        int h = 0;
                        for (int q = 0; q < P2.N; q++) if (cobA.AteInclusive(P2.X[q], P2.Y[q], 0.015)) h++;
                        // A dead wall with more than 60% of its points within 0.015 of accepted
                        // points counts as a repeat. Otherwise its points join the grid, so later,
                        // lower-noted dead walls are compared against it as well.
                        if ((double)h / P2.N > 0.6) { d.MortasRepetidas++; continue; }
                    }
                    escolhidas.Add(i); d.MortasAceitas++;
                    if (cobA == null) cobA = new Grade(0.05);
                    cobA.Add(P2.X, P2.Y);
                }

                foreach (int i in escolhidas) d.Aceitas.Add(cs[i].Wid);

                // Marks as accepted the fichas of this region whose wall was chosen here.
                if (d.Fichas != null)
                {
                    var da = new HashSet<int>(escolhidas.Select(i => cs[i].Wid));
                    foreach (var ff in d.Fichas)
                        if (ff.Regiao == r.Id && da.Contains(ff.Parede)) ff.Aceita = true;
                }
            }
            d.Ms = sw.Elapsed.TotalMilliseconds;
            return d;
        }
    }
}
