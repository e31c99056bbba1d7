/*
 * Converts drawing line segments into wall-thickness evidence, working in metres. MergeCollinear
 * fuses collinear, touching pieces into a Lin. FindPairs matches parallel lines whose normal
 * offset lies in [dmin,dmax] and whose axial overlap reaches ovmin, and PairFeatures derives
 * per-pair side, coverage and neighbour counts. HatchBridges counts short crossing segments
 * joining both faces of a pair, while SeedMask, EnvelopePairs and ThicknessPeaks select pairs and
 * dominant thicknesses; CornerSupport and TAbut test strips (Tiras) against each other near
 * corners and T junctions. Pairs are identified by min*1e7+max over Lin indices, so FindPairs and
 * HatchBridges must receive the same Lin.
 */
using System;
using System.Collections.Generic;
using System.Linq;

// Motor de espessuras do comando Cotas > Paredes. MergeCollinear leva os
// segmentos de entrada para metro (origem ox,oy e fator scale); o restante
// do motor roda em unidades de METRO.
namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
    internal static partial class Motor
    {
        // Constantes do artigo.
        public const double DMIN = 0.085;
        public const double DMAX = 0.600;
        public const int PEAK_SEP = 2;
        public const double CLASS_MIN_CORNER = 0.20;
        public const double TABUT = 0.30;
        public const double HAT_DENS = 3.0;
        public const double OVMIN = 0.12;
        public const double V19A_ENV_DOM = 0.03;
        public const double V19A_GAP = 0.02;
        public const double V19A_SPAN = 0.03;
        public const double GAP_MIN = 0.4;
        public const double GAP_MAX = 3.5;
        const double EXT_COMODO = 0.3;
        const double PESO_IRMA = 3.0;
        /// <summary>
        /// MergeCollinear uses this as its minimum scaled segment length: shorter pieces are
        /// dropped before any angle is computed.
        /// </summary>
        const double C_PASSO = 0.02;
        const double C_TOL = 0.02;
        const double C_SIN_PAR = 0.02;
        const double C_COB_EMENDA = 0.8;
        const double C_GAP_MAX = 2.0;
        const double C_ALEM_MAX = 0.8;

        /// <summary>Quantidade minima de segmentos para o agrupamento em
        /// camadas empilhadas; abaixo disso cada segmento e seu proprio grupo.</summary>
        const int ILHA_MIN = 2;

        static double marca;
        public static List<string> Diag;
        static int nRun;

        // --------------------------------------------------------------- //
        // Merge colinear: Lin[N]                                          //
        // --------------------------------------------------------------- //
        // Entrada segmentos em metro; angulo em [0,pi) com espelhamento;
        // rho pela normal (nx,ny)=(-uy,ux); novo extremo = min/max das
        // projecoes do grupo, layer do segmento dominante.
        public static Lin MergeCollinear(
            double[] sx0, double[] sy0, double[] sx1, double[] sy1,
            double[] slay, double scale, double ox, double oy,
            double angTolDeg = 0.20, double rhoTol = 0.01, double gap = 0.02, double lmin = 0.05)
        {
            int n = sx0.Length;
            // Filtra comprimento minimo (Lc < 0.02).
            var raw = new List<double>();
            var ray = new List<double>();
            var rax = new List<double>();
            var ray2 = new List<double>();
            var lay = new List<double>();
            var ux = new List<double>();
            var uy = new List<double>();
            var ln = new List<double>();
            // Each endpoint is shifted by (ox,oy) and then multiplied by scale. For example,
            // (1000,0)-(1100,0) with ox=1000, oy=0 and scale 0.001 becomes (0,0)-(0.1,0), length
            // 0.1 m.
            for (int i = 0; i < n; i++)
            {
                double ax0 = (sx0[i] - ox) * scale, ay0 = (sy0[i] - oy) * scale;
                double ax1 = (sx1[i] - ox) * scale, ay1 = (sy1[i] - oy) * scale;
                double dx = ax1 - ax0, dy = ay1 - ay0;
                double len = Np.Hypot(dx, dy);
                // Pieces under 0.02 m after scaling are discarded, which also removes zero-length
                // segments whose direction would be undefined.
                if (len < C_PASSO) continue;
                raw.Add(ax0); ray.Add(ay0); rax.Add(ax1); ray2.Add(ay1);
                // The layer value is truncated to an integer before being stored back as a double,
                // so fractional layer codes collapse.
                lay.Add((int)slay[i]);
                // The direction is kept unnormalised; only its angle through Atan2 is used below.
                ux.Add(dx); uy.Add(dy); ln.Add(len);
            }
            int m = raw.Count;
            // When every input was filtered out, the caller gets an empty Lin rather than arrays
            // of length zero built here.
            if (m == 0) return Lin.Vazia();

            var theta = new double[m]; var tlo = new double[m]; var thi = new double[m]; var rho = new double[m];
            var key = new long[m];
            // Angle bin width in radians; the default 0.20 degrees is about 0.00349 rad.
            double anglim = Np.Rad(angTolDeg);
            double upper = Math.PI - Np.Rad(0.5);
            for (int i = 0; i < m; i++)
            {
                // Atan2 gives (-pi,pi], and adding pi to negatives folds opposite directions
                // together. Angles within 0.5 degree of pi are then moved just below zero. For
                // example, direction (-1,0.001) gives about pi-0.001, which becomes -0.001 and
                // lands beside a segment drawn the other way at +0.001.
                double th = Math.Atan2(uy[i], ux[i]);
                if (th < 0.0) th += Math.PI;
                if (th >= upper) th -= Math.PI;
                theta[i] = th;
                double c = Math.Cos(th), s = Math.Sin(th);
                // ta/tb are the endpoints' coordinates along the unit axis (c,s); the normal
                // coordinates below use (-s,c), and rho is their mean.
                double ta = raw[i] * c + ray[i] * s, tb = rax[i] * c + ray2[i] * s;
                tlo[i] = Math.Min(ta, tb); thi[i] = Math.Max(ta, tb);
                double ny = -raw[i] * s + ray[i] * c, my = -rax[i] * s + ray2[i] * c;
                rho[i] = 0.5 * (ny + my);
                // Angle and rho are quantised into bins, so two nearly identical segments whose
                // angle or rho straddle a bin edge get different keys and are never merged.
                long ka = (long)Math.Floor(th / anglim);
                long kr = (long)Math.Floor(rho[i] / rhoTol);
                // kr is offset by 2e9 and ka is scaled by 4e9, so distinct (ka,kr) give distinct
                // keys while |kr| stays under 2e9. Example: rho=1.234 with rhoTol 0.01 gives
                // kr=123; th=0.001 gives ka=0; key=2000000123.
                key[i] = ka * 4000000000L + (kr + 2000000000L);
            }
            var pedido = Enumerable.Range(0, m).ToArray();
            // The sort is by key, then axial start, then original index, so equal-key segments are
            // ordered along their axis and ties stay deterministic.
            Array.Sort(pedido, (x, y) =>
            {
                int cmp = key[x].CompareTo(key[y]);
                if (cmp != 0) return cmp;
                cmp = tlo[x].CompareTo(tlo[y]);
                return cmp != 0 ? cmp : x.CompareTo(y);
            });
            var key_s = new long[m]; var tlo_s = new double[m]; var thi_s = new double[m]; var theta_s = new double[m];
            var rho_s = new double[m]; var lay_s = new double[m]; var len_s = new double[m];
            for (int i = 0; i < m; i++)
            {
                int o = pedido[i];
                key_s[i] = key[o]; tlo_s[i] = tlo[o]; thi_s[i] = thi[o]; theta_s[i] = theta[o];
                rho_s[i] = rho[o]; lay_s[i] = lay[o]; len_s[i] = thi[o] - tlo[o];
            }
            var inicio = new bool[m];
            inicio[0] = true;
            // inicio marks the first segment of each run of equal keys in sorted order.
            for (int i = 1; i < m; i++) inicio[i] = key_s[i] != key_s[i - 1];
            var rid = new long[m];
            long acu = 0;
            // rid is the 0-based run number of each sorted segment.
            for (int i = 0; i < m; i++) { if (inicio[i]) acu++; rid[i] = acu - 1; }
            var rmax = new double[m];
            for (int i = 0; i < m; i++)
            {
                // Shifting each run by rid*1e7 keeps earlier runs' ends below the current run's
                // values, so this running maximum reflects only the current run (for coordinates
                // well under 1e7 m).
                double cand = thi_s[i] + rid[i] * 1e7;
                rmax[i] = (i == 0) ? cand : Math.Max(rmax[i - 1], cand);
            }
            var novoC = (bool[])inicio.Clone();
            // Inside a run, a new cluster starts when a segment begins more than gap past the
            // furthest end seen so far. With gap 0.02, [0,1] then [1.01,2] stay together, while
            // [1.05,2] starts a new cluster.
            for (int i = 1; i < m; i++) novoC[i] |= (tlo_s[i] + rid[i] * 1e7) > (rmax[i - 1] + gap);

            // Grupos: mesma chave (angulo, rho) e intervalos ao longo do eixo
            // separados por no maximo gap.
            var ordenados = new List<int>();
            // ordenados holds the sorted start index of each cluster; cluster u spans
            // [ordenados[u], ordenados[u+1]), and the last one ends at m.
            for (int i = 0; i < m; i++) if (novoC[i]) ordenados.Add(i);
            int U = ordenados.Count;
            // Pesos pelo comprimento (minimo 1e-6) para angulo e rho medios.
            var peso = new double[m]; var pesoTh = new double[m]; var pesoRho = new double[m];
            for (int i = 0; i < m; i++)
            {
                // The 1e-6 floor keeps the weight sum positive, so the divisions below cannot be
                // by zero.
                peso[i] = Math.Max(len_s[i], 1e-6);
                pesoTh[i] = theta_s[i] * peso[i];
                pesoRho[i] = rho_s[i] * peso[i];
            }

            // Filtro Lm >= lmin; extremos recalculados a partir do angulo e
            // rho medios do grupo.
            var Ax0 = new List<double>(); var Ay0 = new List<double>(); var Ax1 = new List<double>(); var Ay1 = new List<double>();
            var Lay = new List<double>(); var Th = new List<double>(); var Rh = new List<double>(); var Ln = new List<double>();
            for (int u = 0; u < U; u++)
            {
                int a = ordenados[u];
                int b = (u + 1 < U) ? ordenados[u + 1] : m;
                double tmin = tlo_s[a], tmax = thi_s[a];
                int maior = a;
                // One pass finds the cluster's axial extent and its longest member, whose layer
                // becomes the merged line's layer.
                for (int i = a; i < b; i++)
                {
                    if (tlo_s[i] < tmin) tmin = tlo_s[i];
                    if (thi_s[i] > tmax) tmax = thi_s[i];
                    if (len_s[i] > len_s[maior]) maior = i;
                }
                double soma = Np.SumReduceAt(peso, a, b);
                // Length-weighted mean angle and rho. All members share one angle bin, so no
                // wrap-around averaging is needed.
                double th = Np.SumReduceAt(pesoTh, a, b) / soma;
                double r = Np.SumReduceAt(pesoRho, a, b) / soma;
                double lml = tmax - tmin;
                // Merged lines shorter than lmin (0.05 m by default) are dropped after merging, so
                // short pieces can still contribute when joined.
                if (lml < lmin) continue;
                double cc = Math.Cos(th), ss = Math.Sin(th);
                // The endpoints are rebuilt as t*(cos,sin) + r*(-sin,cos), which inverts the
                // projection. Going from X0 to X1 therefore follows the direction of Th.
                Ax0.Add(tmin * cc - r * ss);
                Ay0.Add(tmin * ss + r * cc);
                Ax1.Add(tmax * cc - r * ss);
                Ay1.Add(tmax * ss + r * cc);
                Lay.Add(lay_s[maior]); Th.Add(th); Rh.Add(r); Ln.Add(lml);
            }
            if (Ax0.Count == 0) return Lin.Vazia();
            return new Lin { N = Ax0.Count, X0 = Ax0.ToArray(), Y0 = Ay0.ToArray(), X1 = Ax1.ToArray(), Y1 = Ay1.ToArray(),
                             Lay = Lay.ToArray(), Th = Th.ToArray(), Rho = Rh.ToArray(), Len = Ln.ToArray() };
        }

        // --------------------------------------------------------------- //
        // Paralelos simples: varredura no angulo de candidatos            //
        // --------------------------------------------------------------- //
        // Bins angulares de largura angBinDeg; cada bin e comparado com ele
        // mesmo e com os bins contiguos. Par valido se
        // dmin<=rho_j-rho_i<=dmax E sobreposicao>=ovmin. Espelhamento: o par
        // e contado uma vez (chave canonica razao 1e7).
        public static Pares FindPairs(Lin M, double dmin, double dmax, double ovmin,
            double lmin = 0.12, double angBinDeg = 0.5, long maxcand = 250000000L)
        {
            var cand = new List<int>();
            // Only lines at least lmin long (0.12 m by default) can take part in a pair; shorter
            // lines are never paired.
            for (int i = 0; i < M.N; i++) if (M.Len[i] >= lmin) cand.Add(i);
            double binIdx = Np.Rad(angBinDeg);
            var bin = new long[cand.Count];
            // A SortedDictionary makes bins visit in ascending order, which fixes which duplicate
            // emission is kept below.
            var grupos = new SortedDictionary<long, List<int>>();
            for (int t = 0; t < cand.Count; t++)
            {
                bin[t] = (long)Math.Floor(M.Th[cand[t]] / binIdx);
                if (!grupos.TryGetValue(bin[t], out var g)) grupos[bin[t]] = g = new List<int>();
                g.Add(cand[t]);
            }
            var chaves = new Dictionary<long, int>();
            var Ip = new List<int>(); var Jp = new List<int>(); var Dp = new List<double>();
            var Tlop = new List<double>(); var Thip = new List<double>(); var Thp = new List<double>(); var Rip = new List<double>(); var Rjp = new List<double>();
            long total = 0;
            foreach (var kv in grupos)
            {
                long k = kv.Key;
                var sl = kv.Value;
                // Each bin is compared with itself and its two neighbours, so neighbouring bins
                // meet twice; the canonical key removes the repeat.
                for (long kb = k - 1; kb <= k + 1; kb++)
                {
                    if (!grupos.TryGetValue(kb, out var alvo) || alvo.Count == 0) continue;
                    var th = new double[sl.Count];
                    for (int i = 0; i < sl.Count; i++) th[i] = M.Th[sl[i]];
                    // Both groups are projected on the source bin's mean axis, so offsets and
                    // intervals of the two bins are comparable.
                    double thm = Np.Mean(th);
                    double cthm = Math.Cos(thm), sthm = Math.Sin(thm);
                    // Projecoes no eixo medio do bin: intervalo ao longo do
                    // eixo (montante/jusante) e rho medio pela normal.
                    void Proj(List<int> g, out double[] montante, out double[] jusante, out double[] tnp) {
                        montante = new double[g.Count]; jusante = new double[g.Count]; tnp = new double[g.Count];
                        for (int gi = 0; gi < g.Count; gi++)
                        {
                            int idx = g[gi];
                            double tb = M.X0[idx] * cthm + M.Y0[idx] * sthm;
                            double tc = M.X1[idx] * cthm + M.Y1[idx] * sthm;
                            double nb = -M.X0[idx] * sthm + M.Y0[idx] * cthm;
                            double nc = -M.X1[idx] * sthm + M.Y1[idx] * cthm;
                            montante[gi] = Math.Min(tb, tc); jusante[gi] = Math.Max(tb, tc);
                            tnp[gi] = 0.5 * (nb + nc);
                        }
                    }
                    Proj(sl, out var mt, out var jz, out var tnp);
                    Proj(alvo, out var mtA, out var jzA, out var tnpA);
                    // Target offsets are sorted so each source line's band of partners can be
                    // found by binary search.
                    var ordA = Np.ArgsortStable(tnpA);
                    var tnpAs = new double[ordA.Length];
                    for (int i = 0; i < ordA.Length; i++) tnpAs[i] = tnpA[ordA[i]];
                    var A = new int[sl.Count]; var B = new int[sl.Count];
                    long cnt = 0;
                    // Faixa de candidatos [rho+dmin, rho+dmax] no bin alvo.
                    for (int gi = 0; gi < sl.Count; gi++)
                    {
                        // The band [offset+dmin, offset+dmax] only looks upward, so each pair is
                        // found from its lower line's side. The higher line's own search does not
                        // reach back down.
                        int lo = Np.SearchSorted(tnpAs, tnp[gi] + dmin, false);
                        int hi = Np.SearchSorted(tnpAs, tnp[gi] + dmax, true);
                        A[gi] = lo; B[gi] = hi; cnt += hi - lo;
                    }
                    total += cnt;
                    // total sums band sizes over every bin combination before the overlap test;
                    // passing maxcand aborts the whole search with MuitosCandidatos.
                    if (total > maxcand) throw new MuitosCandidatos();
                    if (cnt == 0) continue;
                        // Emite os pares gi+gj na ordem dos segmentos do bin.
                        for (int gi = 0; gi < sl.Count; gi++)
                        {
                            for (int gj = A[gi]; gj < B[gi]; gj++)
                            {
                                int cj = ordA[gj];
                                // Overlap is the intersection of the two axial intervals; it must
                                // be at least ovmin (OVMIN is 0.12).
                                double lo = Math.Max(mt[gi], mtA[cj]);
                                double hi = Math.Min(jz[gi], jzA[cj]);
                                double ov = hi - lo;
                                if (ov < ovmin) continue;
                                int ii = sl[gi], jj = alvo[cj];
                                // Espelhamento (razao 1e7) + auto-par
                                // (kb==k E i==j).
                                if (k == kb && ii == jj) continue;
                                // The canonical key needs indices below 1e7 to stay unique. Only
                                // the first emission of a key is stored, with its offsets,
                                // interval and axis.
                                long chave = Math.Min(ii, jj) * 10000000L + Math.Max(ii, jj);
                                if (chaves.ContainsKey(chave)) continue;
                                chaves[chave] = Ip.Count;
                                Ip.Add(ii);
                                Jp.Add(jj);
                                // D is target offset minus source offset, so it lies in
                                // [dmin,dmax] measured on the source bin's mean axis.
                                Dp.Add(tnpA[cj] - tnp[gi]);
                                Tlop.Add(lo);
                                Thip.Add(hi);
                                Thp.Add(thm);
                                Rip.Add(tnp[gi]);
                                Rjp.Add(tnpA[cj]);
                            }
                        }
                }
            }
            // Pairs are returned ordered by key, which means by smaller index and then larger
            // index, independent of bin visiting order.
            var ch2 = chaves.Keys.ToArray();
            Array.Sort(ch2);
            int nP = ch2.Length;
            var P = new Pares { N = nP,
                I = new int[nP], J = new int[nP], D = new double[nP],
                Tlo = new double[nP], Thi = new double[nP], Th = new double[nP],
                Ri = new double[nP], Rj = new double[nP] };
            for (int p = 0; p < nP; p++)
            {
                var s = chaves[ch2[p]];
                P.I[p] = Ip[s]; P.J[p] = Jp[s]; P.D[p] = Dp[s];
                P.Tlo[p] = Tlop[s]; P.Thi[p] = Thip[s];
                P.Th[p] = Thp[s]; P.Ri[p] = Rip[s]; P.Rj[p] = Rjp[s];
            }
            return P;
        }


        // --------------------------------------------------------------- //
        // Agrupamento em camadas empilhadas (v19a)                        //
        // --------------------------------------------------------------- //
        // Segmentos no mesmo bin angular (angDeg) com rho consecutivo a
        // <=gap formam um componente; componentes cuja faixa de rho passa
        // de span voltam a ser segmentos individuais.
        static long[] GrupoEmpilhado(Lin M, double gap = 0.02, double span = 0.03, double angDeg = 0.5)
        {
            int n = M.N;
            var grp = new long[n];
            // Below ILHA_MIN lines each line is its own group; this also avoids indexing novo[0]
            // when there are no lines.
            if (n < ILHA_MIN)
            {
                for (int i = 0; i < n; i++) grp[i] = i;
                return grp;
            }
            double dth = Np.Rad(angDeg);
            var bin = new long[n];
            for (int i = 0; i < n; i++) bin[i] = (long)Math.Floor(M.Th[i] / dth);
            var ordem = Enumerable.Range(0, n).ToArray();
            // Sorting by bin, then rho, then index puts lines of one direction in offset order, so
            // stacked lines become consecutive.
            Array.Sort(ordem, (x, y) => { int k = bin[x].CompareTo(bin[y]); return k != 0 ? k : (M.Rho[x].CompareTo(M.Rho[y]) is var c && c != 0 ? c : x.CompareTo(y)); });
            var novo = new bool[n];
            novo[0] = true;
            // A component breaks where the bin changes or consecutive rho values differ by more
            // than gap.
            for (int k = 1; k < n; k++) novo[k] = bin[ordem[k]] != bin[ordem[k - 1]] || (M.Rho[ordem[k]] - M.Rho[ordem[k - 1]]) > gap;
            var comp = new long[n];
            long acu = 0;
            for (int k = 0; k < n; k++) { if (novo[k]) acu++; comp[k] = acu - 1; }
            var spanC = new Dictionary<long, double>();
            for (int ini = 0, fim; ini < n; ini = fim)
            {
                fim = ini + 1;
                while (fim < n && !novo[fim]) fim++;
                double rmax = double.NegativeInfinity, rmin = double.PositiveInfinity;
                for (int k = ini; k < fim; k++)
                {
                    double r = M.Rho[ordem[k]];
                    if (r > rmax) rmax = r;
                    if (r < rmin) rmin = r;
                }
                spanC[comp[ini]] = rmax - rmin;
            }
            // Components wider than span give each member id i+n (i its sorted position), which
            // never equals a component id below n. Example with gap 0.02: rhos 1.00, 1.015, 1.03
            // span 0.03 and stay one group, while adding 1.05 makes span 0.05 and splits them.
            for (int i = 0; i < n; i++) grp[ordem[i]] = spanC[comp[i]] > span ? (long)i + n : comp[i];
            return grp;
        }

        // --------------------------------------------------------------- //
        // Features por par: lado, cobertura, geometria e vizinhos         //
        // --------------------------------------------------------------- //
        public static Feat PairFeatures(Lin M, Pares P, bool v19a)
        {
            int n = M.N, np_ = P.N;
            var F = new Feat { Lo = new int[np_], Up = new int[np_], Ov = new double[np_],
                Cov = new double[np_], D = new double[np_], Same = new bool[np_] };
            for (int i = 0; i < np_; i++)
            {
                F.Ov[i] = P.Thi[i] - P.Tlo[i];
                // Lo is normalised to the line with the smaller normal offset and Up to the
                // larger, so later counts can speak of below and above.
                bool swap = P.Ri[i] > P.Rj[i];
                F.Lo[i] = swap ? P.J[i] : P.I[i];
                F.Up[i] = swap ? P.I[i] : P.J[i];
                // Same compares the stored layer values of the two faces.
                F.Same[i] = M.Lay[F.Lo[i]] == M.Lay[F.Up[i]];
            }
            // Corner: overlap >= 0.5*Lm da face (comodo colado total tem >=50%
            // do seu comprimento coberto).
            var cornLo = new bool[np_]; var cornUp = new bool[np_];
            for (int i = 0; i < np_; i++)
            {
                // A face counts as cornered by the pair when the overlap covers at least half of
                // that face's length.
                cornLo[i] = F.Ov[i] >= 0.5 * M.Len[F.Lo[i]];
                cornUp[i] = F.Ov[i] >= 0.5 * M.Len[F.Up[i]];
            }
            // v19a: agrupa segmentos de camada empilhada (0.5 grau/2cm);
            // as saidas continuam por segmento.
            var grp = v19a ? GrupoEmpilhado(M) : null;
            // Contagem de vizinhos: para cada lado do par, conta vizinhos
            // com mesma layer (e grupos distintos sob v19a, via
            // HashSet<(face,grp_out)>).
            int[] Bc(int[] face, int[] other, bool[] mask)
            {
                // Bc counts, per line, the masked pairs that have it on the given face. Under
                // v19a, pairs whose opposite face falls in one stacked group are counted once for
                // that line.
                var o = new int[n];
                if (grp == null)
                {
                    for (int i = 0; i < np_; i++) if (mask[i]) o[face[i]]++;
                }
                else
                {
                    var set = new HashSet<(int, long)>();
                    for (int i = 0; i < np_; i++)
                        if (mask[i] && set.Add((face[i], grp[other[i]]))) o[face[i]]++;
                }
                return o;
            }
            int[] Count(bool[] mLo, bool[] mUp)
            {
                // Bp counts pairs where a line is the lower face, and Bm pairs where it is the
                // upper face.
                var Bp = Bc(F.Lo, F.Up, mLo);
                var Bm = Bc(F.Up, F.Lo, mUp);
                var cnt = new int[np_];
                for (int i = 0; i < np_; i++)
                    cnt[i] = Bm[F.Lo[i]] + Bp[F.Up[i]]
                            + Math.Max(Bp[F.Lo[i]] - (mLo[i] ? 1 : 0), 0)
                            + Math.Max(Bm[F.Up[i]] - (mUp[i] ? 1 : 0), 0);
                return cnt;
            }
            int[] CountOut(bool[] mLo, bool[] mUp)
            {
                var cb = new int[n]; var ca = new int[n];
                for (int i = 0; i < np_; i++)
                {
                    if (mLo[i]) cb[F.Lo[i]]++;
                    if (mUp[i]) ca[F.Up[i]]++;
                }
                var outc = new int[np_];
                // Outward count: pairs that use this pair's Lo as their upper face plus pairs that
                // use its Up as their lower face, without stacked-group merging.
                for (int i = 0; i < np_; i++) outc[i] = ca[F.Lo[i]] + cb[F.Up[i]];
                return outc;
            }
            var mloS = new bool[np_]; var mupS = new bool[np_];
            for (int i = 0; i < np_; i++)
            {
                // The same-layer masks keep corner flags only on pairs whose two faces share a
                // layer.
                mloS[i] = cornLo[i] && F.Same[i];
                mupS[i] = cornUp[i] && F.Same[i];
            }
            var cSameC = Count(mloS, mupS);
            var cGlobalC = Count(cornLo, cornUp);
            var cSameO = CountOut(mloS, mupS);
            var cGlobalO = CountOut(cornLo, cornUp);
            F.Extra = new int[np_]; F.ExtraOut = new int[np_];
            for (int i = 0; i < np_; i++)
            {
                // Same-layer pairs count only same-layer neighbours, while mixed-layer pairs count
                // every corner pair.
                F.Extra[i] = F.Same[i] ? cSameC[i] : cGlobalC[i];
                F.ExtraOut[i] = F.Same[i] ? cSameO[i] : cGlobalO[i];
                // Coverage is the overlap over the shorter face. Overlap 0.9 between lines of 1.0
                // and 3.0 gives 0.9.
                F.Cov[i] = F.Ov[i] / Math.Min(M.Len[F.Lo[i]], M.Len[F.Up[i]]);
                F.D[i] = Math.Abs(P.Rj[i] - P.Ri[i]);
            }
            // Hatok starts all false here, so SeedMask's hatch branch stays off until it is filled
            // in.
            F.Hatok = new bool[np_];
            return F;
        }

        // --------------------------------------------------------------- //
        // Hachuras: pontes entre as faces dos pares (tol=0.012)           //
        // --------------------------------------------------------------- //
        // Candidato (ls0..ls1) nao-paralelo (|sin(dth)|>angmin) com extremo
        // sobre o eixo de uma face (tol). Quando os dois extremos tocam faces
        // distintas de um par e o candidato nao e quase perpendicular a face
        // do primeiro extremo (|sin(dth)|<=angperp), conta uma hachura no par.
        public static double[] HatchBridges(Lin M, Pares P, double tol = 0.012,
            double ls0 = 0.05, double ls1 = 1.0, double lface = 0.10,
            double angmin = 0.17, double angperp = 0.96)
        {
            var codigos = new double[P.N];
            // With no pairs there is nothing to credit, so an all-zero array of length zero
            // returns.
            if (P.N == 0) return codigos;
            var cand = new List<int>();
            // Bridge candidates are lines between ls0 and ls1 long (0.05 to 1.0 m by default).
            for (int i = 0; i < M.N; i++) if (M.Len[i] >= ls0 && M.Len[i] <= ls1) cand.Add(i);
            // Faces dos pares ordenadas ascendentemente, depois filtradas por
            // Lm >= lface.
            var ffy = new SortedSet<int>();
            for (int i = 0; i < P.N; i++) { ffy.Add(P.I[i]); ffy.Add(P.J[i]); }
            // Faces are the pair lines at least lface long, taken in ascending index order from
            // the sorted set.
            var faces = ffy.Where(f => M.Len[f] >= lface).ToList();
            // At least three candidates and two faces are needed; otherwise every count stays
            // zero.
            if (cand.Count < 3 || faces.Count < 2) return codigos;
            // Pontos amostrados ao longo das faces para a busca por raio.
            var faceLen = new double[faces.Count];
            for (int i = 0; i < faces.Count; i++) faceLen[i] = M.Len[faces[i]];
            // The sampling step is 0.02 m unless total face length passes 120000 m; beyond that it
            // grows, holding the sample count near 6e6.
            double passo = Math.Max(0.02, Np.Sum(faceLen) / 6e6);
            var fxList = new List<double>(); var fyList = new List<double>(); var fowList = new List<int>();
            for (int ii = 0; ii < faces.Count; ii++)
            {
                int i = faces[ii];
                // A face gets k+1 evenly spaced points including both ends. A 0.11 m face at step
                // 0.02 gives k=6 and 7 points.
                int k = Math.Max((int)Math.Ceiling(M.Len[i] / passo), 1);
                for (int j = 0; j <= k; j++)
                {
                    double s = (double)j / k;
                    fxList.Add(M.X0[i] + s * (M.X1[i] - M.X0[i]));
                    fyList.Add(M.Y0[i] + s * (M.Y1[i] - M.Y0[i]));
                    fowList.Add(i);
                }
            }
            // The tree indexes the face samples, and fowList maps a sample back to its face.
            var krf = new KdTree(fxList.ToArray(), fyList.ToArray());
            var ares = new HashSet<(int, int, int)>();
            var bols = new List<int>();
            for (int side = 0; side < 2; side++)
            {
                foreach (int c in cand)
                {
                    double ox0 = side == 0 ? M.X0[c] : M.X1[c], oy0 = side == 0 ? M.Y0[c] : M.Y1[c];
                    krf.Ball(ox0, oy0, tol, bols);
                    foreach (int idx in bols)
                    {
                        int f = fowList[idx];
                        if (c == f) continue;
                        double dth = M.Th[c] - M.Th[f];
                        // Nearly parallel lines (|sin| at most angmin, 0.17 by default) cannot
                        // bridge a face and are ignored.
                        if (Math.Abs(Math.Sin(dth)) <= angmin) continue;
                        // Projecao do extremo do candidato no eixo de f.
                        double cf = Math.Cos(M.Th[f]), sf = Math.Sin(M.Th[f]);
                        double fx = ox0 - M.X0[f], fy = oy0 - M.Y0[f];
                        // dx is the distance along the face from X0 toward X1, and dy is the
                        // perpendicular distance, both in metres.
                        double dx = fx * cf + fy * sf;
                        double dy = Math.Abs(-fx * sf + fy * cf);
                        // Extremo exatamente a tol conta como dentro.
                        if (dy <= tol && dx >= -tol && dx <= M.Len[f] + tol)
                            ares.Add((c, side, f));
                    }
                }
            }
            if (ares.Count == 0) return codigos;
            // Para cada candidato, cruza as faces tocadas pelo extremo inicial
            // com as tocadas pelo extremo final.
            var lows = new Dictionary<int, List<int>>();
            var uals = new List<(int, int)>();
            // Faces touched by the start end are collected per candidate; touches by the other end
            // are listed separately.
            foreach (var (c, side, f) in ares)
            {
                if (side == 0)
                {
                    if (!lows.TryGetValue(c, out var ll)) lows[c] = ll = new List<int>();
                    ll.Add(f);
                }
                else uals.Add((c, f));
            }
            if (lows.Count == 0 || uals.Count == 0) return codigos;
            var chvi = new Dictionary<long, int>();
            // The pair lookup uses the same min*1e7+max key as FindPairs, so only faces forming a
            // found pair can be credited.
            for (int i = 0; i < P.N; i++) chvi[Math.Min(P.I[i], P.J[i]) * 10000000L + Math.Max(P.I[i], P.J[i])] = i;
            foreach (var (c, f) in uals)
            {
                if (!lows.TryGetValue(c, out var alvo)) continue;
                foreach (var low in alvo)
                {
                    // Both ends touching the same face is not a bridge.
                    if (low == f) continue;
                    // Near-perpendicular crossings (|sin| above angperp, 0.96 by default) relative
                    // to the start-side face are excluded.
                    bool perpendicular = Math.Abs(Math.Sin(M.Th[c] - M.Th[low])) > angperp;
                    long chave = Math.Min(low, f) * 10000000L + Math.Max(low, f);
                    // One candidate can credit several pairs when its ends touch several face
                    // combinations; the result is a per-pair count, not a flag.
                    if (!perpendicular && chvi.TryGetValue(chave, out var pi)) codigos[pi]++;
                }
            }
            return codigos;
        }

        // --------------------------------------------------------------- //
        // Decisao                                                         //
        // --------------------------------------------------------------- //
        public static bool[] SeedMask(Feat F)
        {
            // Par semente: Extra==0 ou hachura, com Cov>=DMAX.
            var s = new bool[F.D.Length];
            // DMAX (0.600) acts here as a coverage threshold. Extra 0 with Cov 0.7 is a seed,
            // while Extra 2 without a hatch flag is not.
            for (int i = 0; i < s.Length; i++) s[i] = (F.Extra[i] == 0 && F.Cov[i] >= DMAX) || (F.Hatok[i] && F.Cov[i] >= DMAX);
            return s;
        }

        // Envelope: par sem extras externos, com extras e Cov>=minCov, que nao
        // seja dominado por outro desses pares na mesma face com espessura
        // maior (margem 0.03m sob v19a, 1e-6 sem) cobrindo >=50% do seu trecho.
        public static bool[] EnvelopePairs(Pares P, Feat F, bool v19a, double minCov = 0.6)
        {
            var cand = new List<int>();
            for (int i = 0; i < P.N; i++)
                if (F.ExtraOut[i] == 0 && F.Extra[i] > 0 && F.Cov[i] >= minCov) cand.Add(i);
            var porFace = new Dictionary<int, List<int>>();
            foreach (int i in cand)
            {
                // Each candidate is listed under both of its faces, so dominance is checked
                // through either shared line.
                if (!porFace.TryGetValue(F.Lo[i], out var l1)) porFace[F.Lo[i]] = l1 = new List<int>();
                l1.Add(i);
                if (!porFace.TryGetValue(F.Up[i], out var l2)) porFace[F.Up[i]] = l2 = new List<int>();
                l2.Add(i);
            }
            var env = new bool[P.N];
            // dom is the margin by which a rival must be thicker: 0.03 m under v19a, otherwise
            // 1e-6.
            double dom = v19a ? 0.03 : 1e-6;
            foreach (int k in cand)
            {
                double tlo = P.Tlo[k], thi = P.Thi[k];
                double len = thi - tlo;
                bool dominado = false;
                int[] ficus = new[] { F.Lo[k], F.Up[k] };
                foreach (int fa in ficus)
                {
                    var or_alc = porFace[fa];
                    foreach (int l in or_alc)
                    {
                        if (l == k) continue;
                        if (F.D[l] <= F.D[k] + dom) continue;
                        // The rival's interval must cover at least half of this pair's own overlap
                        // length. Example under v19a: D 0.15 on [0,1] against D 0.20 on [0.3,2]
                        // gives overlap 0.7 of 1.0, so it is dominated.
                        double ova = Math.Min(thi, P.Thi[l]) - Math.Max(tlo, P.Tlo[l]);
                        if (ova >= 0.5 * len) { dominado = true; break; }
                    }
                    if (dominado) break;
                }
                env[k] = !dominado;
            }
            return env;
        }

        // Picos do histograma de espessuras (0.08–0.615, passo 0.01,
        // suavizado em 3 bins).
        public static List<double[]> ThicknessPeaks(double[] d, double[] w,
            double minShare = 0.05, double minMass = 2.5, int sep = 3)
        {
            var picos = new List<double[]>();
            if (d.Length == 0) return picos;
            // Bin edges run from 0.08 in 0.01 steps, and h holds the weighted mass per bin between
            // consecutive edges.
            var bins = Np.Arange(0.08, 0.615, 0.01);
            var h = Np.Histogram(d, w, bins); int nb = h.Length;
            // H is a 1-based accessor returning 0 outside the bins, so H(k+1) is h[k].
            double H(int j) => (j >= 1 && j <= nb) ? h[j - 1] : 0.0;
            double total = Np.Sum(h);
            var smooth = new double[nb];
            // Each smoothed bin is the sum of itself and its two neighbours.
            for (int i = 0; i < nb; i++) smooth[i] = h[i] + (i > 0 ? h[i - 1] : 0.0) + (i + 1 < nb ? h[i + 1] : 0.0);
            var usado = new bool[nb];
            var negs = new double[nb]; for (int j = 0; j < nb; j++) negs[j] = -smooth[j];
            // Bins are visited from heaviest smoothed mass down; the stable sort keeps lower bins
            // first on ties.
            var ordem = Np.ArgsortStable(negs);
            foreach (int k in ordem)
            {
                bool conflita = false;
                // With sep of at least 3 a bin is rejected if it or either neighbour already
                // belongs to a peak; otherwise only the bin itself is checked.
                if (sep >= 3) { for (int t = Math.Max(k - 1, 0); t < Math.Min(k + 2, nb); t++) if (usado[t]) conflita = true; }
                else conflita = usado[k];
                if (conflita) continue;
                // For sep below 3, the raw bin must be at least as heavy as its right neighbour
                // (h[k] against h[k+1]).
                bool maximoLocal = sep >= 3 || (H(k + 1) >= H(k) && H(k + 1) >= H(k + 2));
                if (!maximoLocal) continue;
                // Because the order is descending, the first bin under the threshold ends the
                // search. Total 40 gives max(2, 2.5) = 2.5.
                if (smooth[k] < Math.Max(minShare * total, minMass)) break;
                int lo = Math.Max(k - 1, 0), hi = Math.Min(k + 2, nb);
                double somaP = 0, somaPV = 0;
                for (int t = lo; t < hi; t++)
                {
                    double v = bins[t] + 0.005;
                    // The 1e-9 floor keeps the weight sum positive even when all three raw bins
                    // are empty.
                    double pv = Math.Max(h[t], 1e-9);
                    somaPV += v * pv;
                    somaP += pv;
                }
                // A peak is the weighted bin-centre over up to three bins plus its smoothed mass.
                // Raw 1,4,1 at centres 0.145, 0.155, 0.165 give 0.155.
                picos.Add(new[] { somaPV / somaP, smooth[k] });
                // The peak's bins are reserved so neighbouring bins of the same hump cannot form a
                // second peak.
                for (int t = lo; t < hi; t++) usado[t] = true;
            }
            return picos;
        }

        // Suporte por cantos: o eixo de cada tira e amostrado a cada step;
        // duas tiras quase perpendiculares (|sin|>0.9) com pontos a ate rad
        // e espessuras iguais (dtol) se apoiam mutuamente.
        public static bool[] CornerSupport(Tiras St, double dtol = 0.02, double rad = 0.30, double step = 0.10)
        {
            int n = St.N;
            var ok = new bool[n];
            // A single strip has nothing to meet, so all flags stay false.
            if (n < 2) return ok;
            // Each strip axis is sampled using its length from Lax, and lid records the owning
            // strip of every sample.
            Amostra.EixosL(St.A0x, St.A0y, St.A1x, St.A1y, Lax(St), step,
                out var px, out var py, out var lid);
            var krf = new KdTree(px, py);
            var bols = new List<int>();
            for (int i = 0; i < px.Length; i++)
            {
                krf.Ball(px[i], py[i], rad, bols);
                int a = lid[i];
                foreach (int j in bols)
                {
                    // Visiting only j above i treats each pair of sample points once; flags are
                    // symmetric, so nothing is lost.
                    if (j <= i) continue;
                    int b = lid[j];
                    if (a == b) continue;
                    // Strips must be near perpendicular (|sin| above 0.9); same-strip samples were
                    // skipped just before.
                    if (Math.Abs(Math.Sin(St.Theta[a] - St.Theta[b])) <= 0.9) continue;
                    // Both strips are supported when thicknesses differ by at most dtol. For
                    // example, 0.15 and 0.16 match.
                    if (Math.Abs(St.D[a] - St.D[b]) <= dtol) { ok[a] = true; ok[b] = true; }
                }
            }
            return ok;
        }
        public static double[] Lax(Tiras St)
        {
            var l = new double[St.N];
            // Axis lengths from endpoint distance, used to set each strip's sample count.
            for (int i = 0; i < St.N; i++) l[i] = Np.Hypot(St.A1x[i] - St.A0x[i], St.A1y[i] - St.A0y[i]);
            return l;
        }

        // Encosto em T: extremo de uma tira a ate D/2+rad de outra tira
        // marcada, nao-paralela (|sin|>0.9).
        public static bool[] TAbut(Tiras St, bool[] other, double rad = 0.25)
        {
            int n = St.N;
            var ok = new bool[n];
            // so lists the marked strips; samples are taken only from them, and lid indexes into
            // so.
            var so = Tiras.Mascara(other);
            if (so.Count == 0) return ok;
            Amostra.Eixos(St.A0x, St.A0y, St.A1x, St.A1y, so, 0.10, out var px, out var py, out var lid);
            var krf = new KdTree(px, py);
            var bols = new List<int>();
            for (int i = 0; i < n; i++)
            {
                bool feito = false;
                for (int pt = 0; pt < 2 && !feito; pt++)
                {
                    double x = pt == 0 ? St.A0x[i] : St.A1x[i], y = pt == 0 ? St.A0y[i] : St.A1y[i];
                    // The search radius grows with the strip's own thickness. D 0.20 with rad 0.25
                    // searches 0.35 around each end.
                    krf.Ball(x, y, St.D[i] / 2.0 + rad, bols);
                    foreach (int j in bols)
                    {
                        int b = so[lid[j]];
                        if (b == i) continue;
                        // The first non-parallel marked strip near either end sets the flag, and
                        // feito stops checking the second end.
                        if (Math.Abs(Math.Sin(St.Theta[b] - St.Theta[i])) > 0.9) { ok[i] = true; feito = true; break; }
                    }
                }
            }
            return ok;
        }
    }
}
