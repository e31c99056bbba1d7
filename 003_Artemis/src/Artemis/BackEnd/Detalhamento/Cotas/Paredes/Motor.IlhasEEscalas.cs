/*
 * Finds regions of the drawing where pairs of parallel lines share a common spacing, and crops and
 * rescales the geometry for such regions. DescobreV19d merges collinear segments and pairs them.
 * It builds an overlap-weighted histogram of seed pair spacings and takes its peaks. For each peak
 * it clusters the pair midpoints into islands, whose boxes are given in both working and drawing
 * coordinates. RecortaEscala cuts a box out of a Geo and multiplies it by a factor, and
 * VoltaEscala divides a wall result by that factor again. The timing helpers share marca, so each
 * T call charges the time elapsed since the previous T or T0 to its stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

    internal static partial class Motor
    {
        static List<Ilha> DescobreV19d(Geo G, double sc, double t0, double m0)
        {
            // The median of all segment endpoints is the centre; the island boxes are later mapped
            // back to drawing coordinates with x / sc + cx.
            double cx = Np.Median([.. G.SX0, .. G.SX1]), cy = Np.Median([.. G.SY0, .. G.SY1]);
            Lin lin = MergeCollinear(G.SX0, G.SY0, G.SX1, G.SY1, G.SLay, sc, cx, cy, CLASS_MIN_CORNER);
            var ilhas = new List<Ilha>();
            // With fewer than 20 merged lines no island is sought.
            if (lin.N < 20) return ilhas;

            Pares pr = FindPairs(lin, 0.03, DMAX, OVMIN, angBinDeg: Np.Deg(0.035));
            if (pr.N == 0) return ilhas;

            Feat f = PairFeatures(lin, pr, true);
            bool[] seed = SeedMask(f);

            bool[] m1 = new bool[pr.N];
            bool temSemente = false;
            // Seeds are pairs from SeedMask whose spacing lies strictly below DMIN; the 1e-9
            // tolerance keeps a pair exactly at DMIN out.
            for (int k = 0; k < pr.N; k++) { m1[k] = seed[k] && f.D[k] < DMIN - 1e-9; temSemente |= m1[k]; }
            if (!temSemente) return ilhas;

            double[]? edges = Np.Arange(0.030000000000000002, 0.09000000000000001, 0.01);
            var dSel = new List<double>(); var ovSel = new List<double>();
            for (int k = 0; k < pr.N; k++)
                if (m1[k]) { dSel.Add(f.D[k]); ovSel.Add(f.Ov[k]); }
            // Each seed pair adds its overlap, not a count, to the bin of its spacing.
            double[] h = Np.Histogram(dSel.ToArray(), ovSel.ToArray(), edges); int nb = h.Length;
            // Hp reads the bins 1-based and yields 0 outside them, so the first and last bins are
            // compared against zero in the peak test.
            double Hp(int i) => i >= 1 && i <= nb ? h[i - 1] : 0;
            double[] sm = new double[nb];
            for (int bi = 0; bi < nb; bi++)
                sm[bi] = h[bi] + (bi > 0 ? h[bi - 1] : 0) + ((bi + 1 < nb) ? h[bi + 1] : 0);
            var picos = new List<double[]>();
            var pico_excl = new bool[nb];
            // Bins are visited in descending smoothed mass, and the stable sort keeps the lower
            // bin first on ties.
            foreach (int bb in Np.ArgsortStable(sm.Select(v => -v).ToArray()))
            {
                bool vizUsado = false;
                for (int u = Math.Max(bb - 1, 0); u < Math.Min(bb + 2, nb); u++) vizUsado |= pico_excl[u];
                // A bin is skipped if a neighbour was already taken by an earlier peak, or if its
                // raw value h[bb] is not a local maximum.
                if (vizUsado || !(Hp(bb + 1) >= Hp(bb) && Hp(bb + 1) >= Hp(bb + 2))) continue;
                // The order is descending, so once one bin falls below max(20, 0.15·m0) every
                // later bin does too.
                if (sm[bb] < Math.Max(20.0, 0.15 * m0)) break;
                int ja = Math.Max(bb - 1, 0), jb = Math.Min(bb + 2, nb);
                double num = 0, den = 0;
                // The peak spacing is the weighted mean of the bin centres (edge + 0.005) over
                // bb−1..bb+1. For example, centres 0.045, 0.055 and 0.065 with weights 1, 3, 1
                // give 0.055. Weights are floored at 1e-9 so den is never zero.
                for (int k = ja; k < jb; k++) { double citk = Math.Max(h[k], 1e-9); num += (edges[k] + 0.005) * citk; den += citk; }
                double d_pico = num / den;
                // The neighbourhood is marked as used even when the ratio test below rejects the
                // peak.
                for (int u = ja; u < jb; u++) pico_excl[u] = true;
                // Only peaks with t0/d between 1.5 and 4 are kept; t0 = 0.15 and d = 0.055 give
                // 2.73, so that peak is kept.
                if (!(1.5 <= t0 / d_pico && t0 / d_pico <= 4.0)) continue;
                picos.Add(new[] { d_pico, sm[bb] });
            }

            int Np_ = pr.N;
            var pk = new double[Np_]; var tk = new double[Np_]; var Mx = new double[Np_]; var My = new double[Np_];
            var topi_px_ = new double[Np_]; var topi_py_ = new double[Np_];
            for (int k = 0; k < Np_; k++)
            {
                // Each pair is turned back into plane points by rotating (T, R) through Th, with R
                // the mean offset of both lines. pk/tk is the point at Tlo, Mx/My the midpoint and
                // topi the point at Thi.
                double ax = Math.Cos(pr.Th[k]), ay = Math.Sin(pr.Th[k]), R_ = 0.5 * (pr.Ri[k] + pr.Rj[k]);
                double Tm = 0.5 * (pr.Tlo[k] + pr.Thi[k]);
                pk[k] = pr.Tlo[k] * ax - R_ * ay; tk[k] = pr.Tlo[k] * ay + R_ * ax;
                Mx[k] = Tm * ax - R_ * ay; My[k] = Tm * ay + R_ * ax;
                topi_px_[k] = pr.Thi[k] * ax - R_ * ay; topi_py_[k] = pr.Thi[k] * ay + R_ * ax;
            }
            foreach (double[] pico in picos)
            {
                double d = pico[0];
                bool[] mpar = new bool[Np_];
                // A peak takes every seed pair whose spacing is within 0.012 of it.
                for (int k = 0; k < Np_; k++) mpar[k] = m1[k] && Math.Abs(f.D[k] - d) <= 0.012;
                Tiras t = StripsFromPairs(lin, pr, f, mpar);
                if (t.N == 0) continue;
                bool[] snV19 = CornerSupport(t);
                // The peak is dropped if the corner-supported share of the strip length is below
                // CLASS_MIN_CORNER; the 1e-9 floor avoids dividing by zero.
                if (Np.SumMask(t.Length, snV19) / Math.Max(Np.Sum(t.Length), 1e-9) < CLASS_MIN_CORNER) continue;
                // cid maps the local indices used by the KdTree and the union-find back to pair
                // indices.
                List<int> cid = Tiras.Mascara(mpar);
                double[] exs = cid.Select(k => Mx[k]).ToArray(), eys = cid.Select(k => My[k]).ToArray();
                var kd = new KdTree(exs, eys);
                var uf = new UniaoDeConjuntos(cid.Count);
                // Pairs whose midpoints lie within 40·d of each other join one component; PA and
                // PB unpack the two indices from the long id.
                foreach (long pid_ in kd.Pairs(40.0 * d)) uf.Une(KdTree.PA(pid_), KdTree.PB(pid_));
                int[]? rot = uf.Rotulos(out int nComp);
                for (int g = 0; g < nComp; g++)
                {
                    var comp = new List<int>();
                    for (int k = 0; k < cid.Count; k++) if (rot[k] == g) comp.Add(cid[k]);
                    double massa = Np.Sum(comp.Select(k => f.Ov[k]).ToArray());
                    // Components with less than 20 of total overlap are not islands.
                    if (massa < 20.0) continue;
                    double msk = 20 * d, bmin_x = double.PositiveInfinity, bmin_y = double.PositiveInfinity, bmax_x = double.NegativeInfinity, bmax_y = double.NegativeInfinity;
                    foreach (int k in comp)
                    {
                        bmin_x = Math.Min(bmin_x, Math.Min(pk[k], topi_px_[k]));
                        bmax_x = Math.Max(bmax_x, Math.Max(pk[k], topi_px_[k]));
                        bmin_y = Math.Min(bmin_y, Math.Min(tk[k], topi_py_[k]));
                        bmax_y = Math.Max(bmax_y, Math.Max(tk[k], topi_py_[k]));
                    }
                    // The box covers both endpoints of every pair and is padded by 20·d on each
                    // side.
                    bmin_x -= msk; bmin_y -= msk; bmax_x += msk; bmax_y += msk;
                    // C is the overlap-weighted mean spacing of the component, and R = t0 / C.
                    double chat = Np.Sum(comp.Select(k => f.D[k] * f.Ov[k]).ToArray()) / Np.Sum(comp.Select(k => f.Ov[k]).ToArray());
                    ilhas.Add(new Ilha { BboxM = new[] { bmin_x, bmin_y, bmax_x, bmax_y }, BboxArq = new[] { bmin_x / sc + cx, bmin_y / sc + cy, bmax_x / sc + cx, bmax_y / sc + cy }, C = chat, R = t0 / chat, Massa = massa });
                }
            }
            return ilhas;
        }


        static Geo RecortaEscala(Geo G, double[] bbox, double r)
        {
            // The box is read as x0, y0, x1, y1, and its edges are inclusive.
            double x0 = bbox[0], y0 = bbox[1], x1 = bbox[2], y1 = bbox[3];
            var Gk = new Geo { InsUnits = G.InsUnits, Layers = new List<string>(G.Layers) };
            void SegMask(int n, Func<int, double[]> at, out int[] keep)
            {
                var ks = new List<int>();
                // Only the test point must be inside, so a kept segment can reach beyond the box.
                for (int i = 0; i < n; i++) { var c = at(i); if (c[0] >= x0 && c[0] <= x1 && c[1] >= y0 && c[1] <= y1) ks.Add(i); }
                keep = ks.ToArray();
            }
            SegMask(G.NS, i => new[] { 0.5 * (G.SX0[i] + G.SX1[i]), 0.5 * (G.SY0[i] + G.SY1[i]) }, out int[] s);
            // Coordinates are only multiplied by r; the box origin is not subtracted.
            Gk.SX0 = s.Select(i => G.SX0[i] * r).ToArray(); Gk.SY0 = s.Select(i => G.SY0[i] * r).ToArray();
            Gk.SX1 = s.Select(i => G.SX1[i] * r).ToArray(); Gk.SY1 = s.Select(i => G.SY1[i] * r).ToArray();
            Gk.SLay = s.Select(i => G.SLay[i]).ToArray(); Gk.SWid = s.Select(i => G.SWid[i] * r).ToArray();
            // Arcs are kept by their centre; the radius is scaled and the angles are copied
            // unchanged.
            SegMask(G.NA, i => new[] { G.AX[i], G.AY[i] }, out int[] a);
            Gk.AX = a.Select(i => G.AX[i] * r).ToArray(); Gk.AY = a.Select(i => G.AY[i] * r).ToArray();
            Gk.AR = a.Select(i => G.AR[i] * r).ToArray(); Gk.AA0 = a.Select(i => G.AA0[i]).ToArray(); Gk.AA1 = a.Select(i => G.AA1[i]).ToArray();
            Gk.ALay = a.Select(i => G.ALay[i]).ToArray();
            var vx = new List<double>(); var vy = new List<double>(); var off = new List<int> { 0 };
            var infos = new List<double[]>();
            // Loops are stored flat in HX/HY and delimited by HOff. A loop is kept when the mean
            // of its vertices is inside the box, and off is rebuilt as running sums, so kept loops
            // of 4 and 3 vertices give [0, 4, 7].
            for (int i = 0; i < G.NLoops; i++)
            {
                int a0 = G.HOff[i], a1 = G.HOff[i + 1];
                if (a1 <= a0) continue;
                double mx = Np.Sum(G.HX.Skip(a0).Take(a1 - a0).ToArray()) / (a1 - a0);
                double my = Np.Sum(G.HY.Skip(a0).Take(a1 - a0).ToArray()) / (a1 - a0);
                if (!(mx >= x0 && mx <= x1 && my >= y0 && my <= y1)) continue;
                for (int j = a0; j < a1; j++) { vx.Add(G.HX[j] * r); vy.Add(G.HY[j] * r); }
                off.Add(off[^1] + (a1 - a0));
                infos.Add(G.HInfo[i]);
            }
            Gk.HX = vx.ToArray(); Gk.HY = vy.ToArray(); Gk.HOff = off.ToArray(); Gk.HInfo = infos.ToArray();
            return Gk;
        }

        /// <summary>
        /// Reverses RecortaEscala for k = r: points and lengths are divided by k, lengths
        /// rounded to 3 decimals. Id and Regiao are shifted by the given bases.
        /// </summary>
        static PW VoltaEscala(PW w0, double k, int id0, int reg0)
        {
            // Null arrays stay null.
            double[] Sp(double[]? p) => p is null ? null! : p.Select(v => v / k).ToArray();
            var w = w0.Copia();
            w.Id += id0;
            // Negative Regiao values are left unshifted.
            if (w.Regiao >= 0) w.Regiao += reg0;
            w.Eixo = Sp(w.Eixo); w.FaceA = Sp(w.FaceA); w.FaceB = Sp(w.FaceB);
            w.FaceNucA = Sp(w.FaceNucA); w.FaceNucB = Sp(w.FaceNucB);
            w.FaceExtA = Sp(w.FaceExtA); w.FaceExtB = Sp(w.FaceExtB);
            w.EspessuraM = Np.PyRound(w.EspessuraM / k, 3);
            w.ComprimentoM = Np.PyRound(w.ComprimentoM / k, 3);
            w.AcabamentoM = Np.PyRound(w.AcabamentoM / k, 3);
            w.EscalaV19d = Np.PyRound(k, 3);
            return w;
        }

        /// <summary>
        /// Returns true when the intersection area is at least frac of the smaller box's area.
        /// Boxes that only touch give dx or dy = 0 and count as not overlapping. For example,
        /// [0,0,2,2] and [1,1,5,5] intersect in an area of 1, which is at least 0.2·4, so the
        /// result is true.
        /// </summary>
        static bool Sobrepoe(double[] a, double[] b, double frac = 0.2)
        {
            double dx = Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]);
            double dy = Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]);
            if (dx <= 0 || dy <= 0) return false;
            return dx * dy >= frac * Math.Min((a[2]-a[0])*(a[3]-a[1]), (b[2]-b[0])*(b[3]-b[1]));
        }

        /// <summary>
        /// Condição de aceite do resultado da v1.9d: exige paredes e firmes,
        /// status diferente de NAO_CONSEGUIU, ao menos uma planta confirmada,
        /// arcos de porta ≥ 3 e apoiados ≥ metade dos arcos.
        /// </summary>
        private static bool AceitaV19d(Res r2)
        {
            if (r2 == null) return false;
            if (r2.Paredes.Count == 0 || r2.Firmes.Count == 0) return false;
            Conf c = r2.Conf;
            if (c.Status == "NAO_CONSEGUIU") return false;
            if (c.PlantasConfirmadas == 0) return false;
            int arcos = c.ArcosPortaPlantas;
            int apo   = c.Apoiados;
            // With 4 arcs, 2 supported arcs pass and 1 does not.
            return arcos >= 3 && apo >= 0.5 * arcos;
        }

        static void T(string etapa)
        {
            double agora = relogio.Elapsed.TotalSeconds;
            // The stage total grows by the time since marca, and the dictionary is updated under
            // its lock.
            lock (Tempos) Tempos[etapa] = (Tempos.TryGetValue(etapa, out double v) ? v : 0) + (agora - marca);
            marca = agora;
        }

        static void T0() => marca = relogio.Elapsed.TotalSeconds;
        public static void TPub(string etapa, bool zera)
        {
            // zera restarts the mark without charging any stage.
            if (zera) T0(); else T(etapa);
        }

        /// <summary>
        /// Counts each distinct string and sorts the keys ordinally; ["b", "a", "b"] gives "a=1
        /// b=2".
        /// </summary>
        static string Ct(IEnumerable<string> tipos)
            => string.Join(" ", tipos.GroupBy(t => t).OrderBy(g => g.Key, StringComparer.Ordinal)
                                      .Select(g => g.Key + "=" + g.Count()));

        /// <summary>
        /// Lists only the first value of each entry (the peak spacing), rounded to 4 places with
        /// invariant formatting.
        /// </summary>
        static string Pk(List<double[]> pk) => "[" + string.Join(", ", pk.Select(p => Math.Round(p[0], 4).ToString(System.Globalization.CultureInfo.InvariantCulture))) + "]";

        static double MedianaXY(double[] a, double[] b) => Np.Median([.. a, .. b]);

        /// <summary>
        /// Shifts a box by (ox, oy) and rounds each coordinate to 3 places.
        /// </summary>
        static double[] P2(double[] a, double ox, double oy)
            => new[] { Np.PyRound(a[0] + ox, 3), Np.PyRound(a[1] + oy, 3), Np.PyRound(a[2] + ox, 3), Np.PyRound(a[3] + oy, 3) };

        static Geo Le(Estado est)
        {
            // Works on a copy, so est.Original is not changed by JuntaArcos.
            Geo G = est.Original.Copia();
            if (est.JuntaNow) JuntaArcos(G);
            if (est.JuntaNow && Diag != null)
            {
                string? dmp = Environment.GetEnvironmentVariable("DIAG_DUMP");
                // When DIAG_DUMP is set, the merged arcs are written one per line as x, y, radius
                // and both angles, in round-trip format.
                if (dmp != null) System.IO.File.WriteAllLines(dmp + "_junta.txt",
                    Enumerable.Range(0, G.NA).Select(i => string.Join(" ",
                        new[] { G.AX[i], G.AY[i], G.AR[i], G.AA0[i], G.AA1[i] }.Select(v => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture)))));
            }
            return G;
        }
    }
