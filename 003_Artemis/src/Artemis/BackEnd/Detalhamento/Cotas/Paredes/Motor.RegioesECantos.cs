/*
 * Groups finite wall strips into regions and scores each region, then labels kept walls as parede,
 * escada, anexo_sem_porta or muro, and finally works out how far each remaining wall face may
 * extend at its ends. RegionAnalysis seeds regions from core strips and attaches nearby non-core
 * strips to them. ClassifyNonwalls reads each wall's Regiao and each Reg's Id and Keep, so region
 * labels must be in place before it runs. It also stores window, door and opening spans on St.
 * CompletaCantos considers only walls still typed parede, so stairs, annexes and muros are never
 * extended when it runs after classification. All three phases find doors the same way, through
 * EhPorta, and use KdTree searches over sampled points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

internal static partial class Motor
{
    // ── Fase 4b: Região ──────────────────────────────────────────────────

    /// <summary>
    /// Identifica componentes de região, obtém massa crítica de portas e
    /// computa métricas por região.
    /// </summary>
    /// <param name="St">Estrutura de tiras</param>
    /// <param name="finIdx">Índices de tiras finitas</param>
    /// <param name="A">Arcos (portas/janelas)</param>
    /// <param name="core">Máscara booleana de core walls</param>
    /// <param name="doorR">Raios de portas</param>
    /// <param name="regs">Saída: regiões</param>
    /// <returns>Rótulo de região por tira</returns>
    public static int[] RegionAnalysis(Tiras St, int[] finIdx, Arcos A, bool[] core, double[] doorR, out List<Reg> regs)
    {
        // b is the number of finite strips; every local array below is indexed 0..b-1 in finIdx
        // order, not by global strip index.
        int b = finIdx.Length;

        // extrair subcomponentes
        Tiras s = St.Sub(finIdx);
        double[] s0x = s.A0x, s0y = s.A0y, s1x = s.A1x, s1y = s.A1y;
        double[] d = s.D;
        double[] L = s.Length;
        double[] th = s.Theta;

        // StripComponents sobre core-only
        int[] region = Enumerable.ToArray(Enumerable.Repeat(-1, b));
        List<int> coreIdx = Tiras.Mascara(core);
        List<long> coreLinks;

        if (coreIdx.Count > 0)
        {
            Tiras cs = s.Sub(coreIdx);
            // Core strips are grouped only among themselves, so regions grow from core walls; the
            // link output is discarded here.
            int[] rl_core = StripComponents(cs.A0x, cs.A0y, cs.A1x, cs.A1y, cs.D, out _, 5.0, 1.0, false);

            // rl_core is indexed by position in coreIdx, so each label is written back to that
            // strip's position in the finite set.
            for (int u = 0; u < coreIdx.Count; u++)
                region[coreIdx[u]] = rl_core[u];

            // infiltração de tiras auxiliares
            List<int> extra_local = [];
            for (int gi = 0; gi < b; gi++)
                if (!core[gi])
                    extra_local.Add(gi);

            if (extra_local.Count > 0)
            {
                // amostragem por eixos de cada core finito
                double[] ex, ey;
                int[] eo;
                // eo maps each axis sample to a position in coreIdx, which is how a nearest sample
                // resolves to its core strip.
                Amostra.Eixos(s0x, s0y, s1x, s1y, coreIdx, 1.0, out ex, out ey, out eo);
                KdTree ax = new(ex, ey);
                foreach(int gi in extra_local) 
                {
                    double mx = (s0x[gi] + s1x[gi]) / 2;
                    double my = (s0y[gi] + s1y[gi]) / 2;
                    // The search radius is 5.0; an infinite distance means no core sample lies
                    // within it, and the strip keeps label -1.
                    int ni = ax.Nearest(mx, my, out double dist, 5.0);
                    if (!double.IsInfinity(dist))
                    {
                        int cj = eo[ni];
                        region[gi] = region[coreIdx[cj]];
                    }
                }
            }
        }

        // This pass runs over all finite strips and only its link list is used; each link is a
        // long that KdTree.PA and PB decode into two strip positions.
        StripComponents(s0x, s0y, s1x, s1y, d, out coreLinks, OVMIN, 0.25, true);

        // classify_nonwalls pede: junções core-core com seno do ângulo > 0.5
        List<(int a, int b)> exLinks = [];
        foreach (long e in coreLinks) 
        {
            int a = KdTree.PA(e), b2 = KdTree.PB(e);
            // |sin| > 0.5 keeps pairs more than 30° away from parallel, and both strips must be
            // core, so only crossing core walls count as junctions.
            if (Math.Abs(Math.Sin(th[a] - th[b2])) > 0.5
                && core[a] && core[b2])
                exLinks.Add((a, b2));
        }

        // portas por tira
        int[] doorStrip = new int[b];
        List<double> dx = [], dy = [];
        for (int ai = 0; ai < A.N; ai++)
        {
            // Only arcs accepted by EhPorta against doorR become door points; these feed both the
            // strip anchoring and the per-region door count.
            if (EhPorta(A.R[ai], A.A0[ai], A.A1[ai], doorR))
            {
                dx.Add(A.X[ai]);
                dy.Add(A.Y[ai]);
            }
        }
        if (dx.Count > 0 && b > 0)
        {
            double[] ax, ay;
            int[] ao;

            Amostra.EixosL(s0x, s0y, s1x, s1y, L, CLASS_MIN_CORNER, out ax, out ay, out ao);
            KdTree axt = new(ax, ay);
            // The tolerance is half the median thickness plus 0.3; with a median thickness of 0.2,
            // a door must lie within 0.4 of an axis sample to anchor that strip.
            double gtol = Np.Median(d) / 2.0 + 0.3;

            for (int dk = 0; dk < dx.Count; dk++)
            {
                int ni = axt.Nearest(dx[dk], dy[dk], out double dist, double.PositiveInfinity);
                // Each door increments at most one strip, the owner of its nearest sample.
                if (dist <= gtol)
                    doorStrip[ao[ni]]++;
            }
        }

        // métricas por região
        regs = [];
        // Labels are scanned from 0 to the highest label; with no core strips every label is -1,
        // so no region is produced.
        int maxLabel = b > 0 ? Enumerable.Max(region) : -1;
        for (int ri = 0; ri <= maxLabel; ri++)
        {
            List<int> gallIdx = [];
            for (int i = 0; i < b; i++)
                if (region[i] == ri)
                    gallIdx.Add(i);

            // Direction and length statistics use only the region's core strips, falling back to
            // all of its strips when none are core; total length always covers all of them.
            List<int> idx = [.. gallIdx.Where(i => core[i])];
            if (idx.Count == 0) idx = gallIdx;

            double length = Np.SumIdx(L, gallIdx);

            // junções internas
            HashSet<int> thisSet = [.. gallIdx];
            // A junction is counted when its first strip lies in the region; junc divides this
            // count by the number of strips used for the statistics.
            int internalLinks = exLinks.Count(e => thisSet.Contains(e.a));

            // phi e bal
            double[] phis = [.. idx.Select(i => th[i])];
            double[] ls = [.. idx.Select(i => L[i])];
            NormAngleBalance(phis, ls, out double phi, out double bal);

            double meanLen = Np.Sum(ls) / idx.Count;
            double junc = (double)internalLinks / idx.Count;

            // sLen is 1 for a mean length up to 6, 0.5 at 9 and 0 from 12 up.
            double sLen = Np.Clip01((12.0 - meanLen) / 6.0);
            double sBal = Np.Clip01((bal - CLASS_MIN_CORNER) / CLASS_MIN_CORNER);
            // sJunc is 1 between GAP_MIN and 1.8 junctions per strip; below that range it ramps up
            // from 0.1, and above it falls to 0 at 2.5. For example, junc 2.15 gives (2.5 - 2.15)
            // / 0.7 = 0.5.
            double sJunc = (GAP_MIN <= junc && junc <= 1.8) ? 1.0 : junc < GAP_MIN ? Np.Clip01((junc - 0.1) / 0.3) : Np.Clip01((2.5 - junc) / 0.7);

            int anch = gallIdx.Sum(i => doorStrip[i]);
            // One door gives 0, three give 0.5, and five or more give 1.
            double sAnch = Np.Clip01((anch - 1) / 4.0);

            // The score is the weakest of the length score, the junction score, and the better of
            // balance or anchoring, so either good balance or enough doors can carry a region.
            double geo = Math.Min(Math.Min(sLen, Math.Max(sBal, sAnch)), sJunc);

            // bbox
            double bx0 = double.PositiveInfinity, by0 = double.NegativeInfinity;
            double bx1 = double.PositiveInfinity, by1 = double.NegativeInfinity;
            foreach (int i in gallIdx)
            {
                bx0 = Math.Min(bx0, Math.Min(s0x[i], s1x[i]));
                by0 = Math.Max(by0, Math.Max(s0x[i], s1x[i]));
                bx1 = Math.Min(bx1, Math.Min(s0y[i], s1y[i]));
                by1 = Math.Max(by1, Math.Max(s0y[i], s1y[i]));
            }

            int nDoors = 0;
            // Doors are counted inside the box grown by 0.5 on each side, independently of
            // doorStrip, so one door can count for several regions whose boxes overlap.
            for (int di = 0; di < dx.Count; di++)
                if (dx[di] >= bx0 - 0.5 && dx[di] <= by0 + 0.5
                 && dy[di] >= bx1 - 0.5 && dy[di] <= by1 + 0.5)
                    nDoors++;

            regs.Add(new Reg
            {
                Id = ri,
                Idx = [.. gallIdx],
                N = gallIdx.Count,
                NDoors = nDoors,
                Length = length,
                MeanLen = meanLen,
                Bal = bal,
                Junc = junc,
                Anch = anch,
                SLen = sLen,
                SBal = sBal,
                SJunc = sJunc,
                Geo = geo,
                Bbox = [bx0, bx1, by0, by1],
                Phi = phi,
            });
        }

        // The labels are indexed like finIdx, and -1 marks an unassigned strip.
        return region;
    }

    // ── Fase 4c: Colinearidade, Vãos e Classificação ─────────────────────

    /// <summary>
    /// Classifica paredes mantidas como escada, anexo sem porta ou muro.
    /// </summary>
    public static void ClassifyNonwalls(
        Tiras St,
        List<W> walls, List<Reg> regs,
        Lin M, Arcos A, double[] doorR, Ctx cx)
    {
        // todas as paredes começam como "parede"
        foreach (W w in walls) 
            w.Tipo = "parede";

        // keep apenas
        List<W> kw = [.. walls.Where(w => w.Keep)];
        if (kw.Count == 0) return;

        // Indices u below are positions in kw; kw[u].Gi is the global strip index used to extract
        // geometry.
        int b = kw.Count;
        int[] kidx = [.. kw.Select(w => w.Gi)];
        Tiras s = St.Sub(kidx); // extrai subconjunto
        double[] s0x = s.A0x, s0y = s.A0y, s1x = s.A1x, s1y = s.A1y;
        double[] th = s.Theta, len = s.Length, d = s.D;

        // midpoints das paredes curadas
        double[] mx = new double[M.N], my = new double[M.N];

        for (int i = 0; i < M.N; i++) 
        {
            mx[i] = (M.X0[i] + M.X1[i]) / 2.0;
            my[i] = (M.Y0[i] + M.Y1[i]) / 2.0;
        }

        // arvores para otimizar buscas geometricas
        KdTree axm = new(mx, my);

        // ── escada: padrão de degrau ─────────────────────────────────────
        List<int> ki = [];
        for (int u = 0; u < b; u++)
        {
            // Only walls up to 4 long are staircase candidates.
            if (len[u] > 4) continue;
            double ux = (s0x[u] + s1x[u]) / 2.0;
            double uy = (s0y[u] + s1y[u]) / 2.0;
            double cx0 = Math.Cos(th[u]), cy0 = Math.Sin(th[u]);
            double px = -cy0, py = cx0;

            // The radius is GAP_MAX plus half the wall length, so it reaches past the wall's ends;
            // at least 5 midpoints must fall inside.
            axm.Ball(ux, uy, GAP_MAX + len[u] / 2.0, ki);
            if (ki.Count < 5) continue;

            // Sorting fixes the order of candidate lines, so the offsets do not depend on the
            // tree's return order.
            List<int> nearK = [.. ki.OrderBy(z => z)];
            List<int> near = [];
            // A line counts as a tread when it is parallel to the wall within 2° (angles taken
            // modulo pi) and is between 0.3 and max(2·len + 0.3, 3) long.
            foreach (int ni in nearK)
                if (Math.Abs(Np.PyMod(M.Th[ni] - th[u] + Math.PI / 2, Math.PI) - Math.PI / 2) < Np.Rad(2.0)
                    && M.Len[ni] >= 0.3 && M.Len[ni] <= Math.Max(2 * len[u] + 0.3, 3.0))
                    near.Add(ni);

            if (near.Count < 4) continue;

            List<double> tr = [];
            foreach (int ni in near)
            {
                // lk is the line's perpendicular offset from the wall; it is kept only when the
                // midpoint lies within half the wall length plus 0.3 along the wall.
                double lk = (mx[ni] - ux) * px + (my[ni] - uy) * py;
                if (Math.Abs((mx[ni] - ux) * cx0 + (my[ni] - uy) * cy0) < 0.5 * len[u] + 0.3)
                    tr.Add(lk);
            }

            // dedup
            tr.Sort();
            List<double> ls = [];
            for (int ti = 0; ti < tr.Count; ti++)
                if (ti == 0 || tr[ti] - tr[ti - 1] > 0.03)
                    ls.Add(tr[ti]);

            double[] geo = new double[Math.Max(ls.Count - 1, 0)];
            for (int ti = 0; ti + 1 < ls.Count; ti++)
                geo[ti] = ls[ti + 1] - ls[ti];

            // cadeias de degraus com passo regular
            bool stepLike = false;
            int chainStart = 0;
            // The loop runs one step past the last gap, so a chain reaching the end is still
            // closed and evaluated.
            for (int ti = 0; ti < geo.Length + 1; ti++)
            {
                // A gap extends the chain when it lies in 0.18..0.36 and differs from the previous
                // gap by less than 0.04.
                bool ok = ti < geo.Length && 0.18 <= geo[ti] && geo[ti] <= 0.36
                       && (ti == chainStart || Math.Abs(geo[ti] - geo[ti - 1]) < 0.04);

                if (!ok)
                {
                    // A chain needs at least 3 gaps and must span offset 0 within 0.05, so it
                    // contains the wall itself. Offsets -0.5, -0.25, 0, 0.25, 0.5 give four gaps
                    // of 0.25; at ti=4 the chain closes spanning -0.5..0.5, and a wall of
                    // thickness 0.26 (within 0.04 of the median 0.25) becomes escada.
                    if (ti - chainStart >= 3
                        && ls[chainStart] - 0.05 <= 0.0 && 0.0 <= ls[ti] + 0.05)
                    {
                        double[] dc = new double[ti - chainStart];
                        Array.Copy(geo, chainStart, dc, 0, ti - chainStart);
                        if (Math.Abs(d[u] - Np.Median(dc)) <= 0.04)
                            stepLike = true;
                    }
                    // An out-of-range gap starts the next chain after itself; an in-range but
                    // irregular gap starts the next chain at itself.
                    chainStart = ti < geo.Length && !(0.18 <= geo[ti] && geo[ti] <= 0.36) ? ti + 1 : ti;
                }
            }

            if (stepLike) kw[u].Tipo = "escada";
        }

        // ── vaos / evidence ──────────────────────────────────────────────
        List<long> eOv;
        // The labels rl are indexed like kw and define the components tested for annexes below.
        int[] rl = StripComponents(s0x, s0y, s1x, s1y, d, out eOv, OVMIN, 0.25, false);

        // portas
        List<double> qx = [], qy = [];
        for (int ai = 0; ai < A.N; ai++)
        {
            if (EhPorta(A.R[ai], A.A0[ai], A.A1[ai], doorR))
            {
                qx.Add(A.X[ai]);
                qy.Add(A.Y[ai]);
            }
        }
        // AchaVaos returns per-wall evidence flags for doors, windows and openings, plus tagged
        // spans.
        Vaos v = AchaVaos(
            s0x, s0y, s1x, s1y, th, d,
            M,
            [.. qx], [.. qy],
            axm,
            cx,
            true);

        // porta claim adicional: extremo a menos de 1.3 da porta
        bool[] isDoor = (bool[])v.EvPorta.Clone();
        bool[] isWin = v.EvJanela;
        bool[] isVao = v.EvVao;

        if (qx.Count > 0)
        {
            KdTree axp = new([.. qx], [.. qy]);
            // Indices 0..b-1 test each wall's start point and b..2b-1 its end point; either point
            // within 1.3 of a door marks the wall as door-evidenced.
            for (int i = 0; i < 2 * b; i++)
            {
                int u = i < b ? i : i - b;
                double px = (i < b) ? s0x[u] : s1x[u];
                double py = (i < b) ? s0y[u] : s1y[u];
                axp.Nearest(px, py, out double dist, double.PositiveInfinity);
                if (dist <= 1.3) isDoor[u] = true;
            }
        }

        // proof
        bool[] proof = new bool[b];
        for (int i = 0; i < b; i++)
        {
            // proof means any opening evidence. Ev concatenates the tags: door plus window gives
            // "portajanela", and no evidence gives an empty string.
            proof[i] = isDoor[i] || isWin[i] || isVao[i];
            kw[i].Ev = (isDoor[i] ? "porta" : "") + (isWin[i] ? "janela" : "") + (isVao[i] ? "vao" : "");
        }

        // Each span carries a type tag and four numbers; spans are split by tag into arrays on St,
        // replacing what was stored there.
        St.WinSpans = [.. v.Spans.Where(s => s.Item1 == "janela").Select(s => new[] { s.Item2, s.Item3, s.Item4, s.Item5 })];
        St.DoorSpans = [.. v.Spans.Where(s => s.Item1 == "porta").Select(s => new[] { s.Item2, s.Item3, s.Item4, s.Item5 })];
        St.VaoSpans = [.. v.Spans.Where(s => s.Item1 == "vao").Select(s => new[] { s.Item2, s.Item3, s.Item4, s.Item5 })];

        // ── anexo sem porta ──────────────────────────────────────────────
        int nc = rl.Length > 0 ? Enumerable.Max(rl) + 1 : 0;
        double[] compLen = new double[nc];

        for (int i = 0; i < b; i++) compLen[rl[i]] += len[i];

        List<int>[] compIdx = new List<int>[nc];
        HashSet<int>[] compRegs = new HashSet<int>[nc];
        for (int c = 0; c < nc; c++)
        {
            compIdx[c] = [];
            compRegs[c] = [];
        }
        for (int i = 0; i < b; i++)
        {
            compIdx[rl[i]].Add(i);
            // Each component records the set of regions its walls belong to, which is used to find
            // a host.
            compRegs[rl[i]].Add(kw[i].Regiao);
        }
        for (int c = 0; c < nc; c++)
        {
            List<int> ci = compIdx[c];
            double xlo = double.PositiveInfinity, xhi = double.NegativeInfinity;
            double ylo = double.PositiveInfinity, yhi = double.NegativeInfinity;
            foreach (int i in ci)
            {
                xlo = Math.Min(xlo, Math.Min(s0x[i], s1x[i])); xhi = Math.Max(xhi, Math.Max(s0x[i], s1x[i]));
                ylo = Math.Min(ylo, Math.Min(s0y[i], s1y[i])); yhi = Math.Max(yhi, Math.Max(s0y[i], s1y[i]));
            }

            int nd = 0;
            // Doors are counted inside the component's box grown by DMAX on each side.
            for (int di = 0; di < qx.Count; di++)
                if (qx[di] >= xlo - DMAX && qx[di] <= xhi + DMAX
                 && qy[di] >= ylo - DMAX && qy[di] <= yhi + DMAX)
                    nd++;

            // A component has a host when another component shares at least one region with it and
            // is more than twice as long; a 10-long component beside a 25-long one in the same
            // region qualifies.
            bool hostTouch = false;
            for (int oj = 0; oj < nc; oj++)
                if (oj != c && compRegs[oj].Overlaps(compRegs[c])
                    && compLen[oj] > 2 * compLen[c])
                { hostTouch = true; break; }

            // An annex needs no nearby door, a total length under 45, a host and no evidenced
            // wall; only walls still typed parede are relabelled, so escada is kept.
            if (nd == 0 && compLen[c] < 45.0 && hostTouch)
                if (!ci.Any(i => proof[i]))
                    foreach (int i in ci)
                        if (kw[i].Tipo == "parede")
                            kw[i].Tipo = "anexo_sem_porta";
        }

        // ── muro (2b) ────────────────────────────────────────────────────
        foreach (Reg rg in regs)
        {
            // Regions not marked Keep are skipped; walls join a region when kw[u].Regiao equals
            // rg.Id.
            if (!rg.Keep) continue;

            List<int> gi = [];
            for (int u = 0; u < b; u++)
                if (kw[u].Regiao == rg.Id)
                    gi.Add(u);

            if (gi.Count == 0) continue;

            // bbox da região
            double xlo = double.PositiveInfinity, xhi = double.NegativeInfinity;
            double ylo = double.PositiveInfinity, yhi = double.NegativeInfinity;
            foreach (int u in gi)
            {
                xlo = Math.Min(xlo, Math.Min(s0x[u], s1x[u])); xhi = Math.Max(xhi, Math.Max(s0x[u], s1x[u]));
                ylo = Math.Min(ylo, Math.Min(s0y[u], s1y[u])); yhi = Math.Max(yhi, Math.Max(s0y[u], s1y[u]));
            }

            // ponta: endpoint ↔ bbox
            foreach (int u in gi)
            {
                // Candidates are walls at least 6 long, still typed parede and without opening
                // evidence.
                if (len[u] < 6.0) continue;
                if (kw[u].Tipo != "parede") continue;
                if (proof[u]) continue;

                // Each value sums both endpoints' distances to one box side in one coordinate, and
                // halving it gives their mean. The wall passes only if that mean is at most 1.5
                // for some side, meaning it runs along the region's outline.
                double a0 = Math.Abs(s0x[u] - xlo) + Math.Abs(s1x[u] - xlo);
                double a1 = Math.Abs(s0x[u] - xhi) + Math.Abs(s1x[u] - xhi);
                double a2 = Math.Abs(s0y[u] - ylo) + Math.Abs(s1y[u] - ylo);
                double a3 = Math.Abs(s0y[u] - yhi) + Math.Abs(s1y[u] - yhi);

                if (Math.Min(Math.Min(a0, a1), Math.Min(a2, a3)) / 2.0 > 1.5)
                    continue;

                // These are the unit direction from start to end and its left normal, used to
                // split points into along and across components.
                double ux = (s1x[u] - s0x[u]) / len[u];
                double uy = (s1y[u] - s0y[u]) / len[u];
                double px = -uy, py = ux;

                // hx: divisor mestra
                int hx = 0;
                foreach (int vi in gi)
                {
                    if (vi == u) continue;
                    if (Math.Abs(Math.Sin(th[vi] - th[u])) < 0.5) continue;
                    if (len[vi] < 1.5) continue;

                    for (int e = 0; e < 2; e++)
                    {
                        double ex = (e == 0 ? s0x[vi] : s1x[vi]) - s0x[u];
                        double ey = (e == 0 ? s0y[vi] : s1y[vi]) - s0y[u];
                        double al = ex * ux + ey * uy;
                        double be = Math.Abs(ex * px + ey * py);
                        // The endpoint of a crossing wall at least 1.5 long counts as a partition
                        // when it lands more than 0.5 inside both ends and within GAP_MIN across;
                        // any such endpoint rules the wall out.
                        if (0.5 < al && al < len[u] - 0.5 && be < GAP_MIN)
                            hx++;
                    }
                }

                if (hx > 0) continue;

                // hp: testemunha de porta
                bool hp = false;
                for (int i = 0; i < qx.Count; i++)
                {
                    double rx = qx[i] - s0x[u], ry = qy[i] - s0y[u];
                    double alp = rx * ux + ry * uy;
                    double bep = Math.Abs(rx * px + ry * py);
                    // A door within 1.5 across the wall, and no more than 0.5 beyond either end,
                    // keeps the wall as parede.
                    if (alp > -0.5 && alp < len[u] + 0.5 && bep < 1.5)
                    { hp = true; break; }
                }

                if (!hp) kw[u].Tipo = "muro_cand";
            }

            // verificação dos extremos
            foreach (int u in gi.Where(k => kw[k].Tipo == "muro_cand").ToList())
            {
                // The candidates are snapshotted because the loop rewrites types. Earlier
                // candidates already read muro or parede when later ones check their neighbours,
                // so results follow the order of gi.
                bool both = false;
                for (int e = 0; e < 2; e++)
                {
                    double mxx = (e == 0 ? s0x[u] : s1x[u]);
                    double myy = (e == 0 ? s0y[u] : s1y[u]);
                    List<int> sc = [];
                    foreach (int vi in gi)
                    {
                        if (vi == u) continue;
                        if (Math.Abs(Math.Sin(th[vi] - th[u])) < 0.5) continue;

                        double ex = s1x[vi] - s0x[vi], ey = s1y[vi] - s0y[vi];
                        double ex2 = Math.Max(Np.Hypot(ex, ey), 1e-9);
                        double ux = ex / ex2, uy = ey / ex2;
                        double px = -uy, py = ux;
                        double al = (mxx - s0x[vi]) * ux + (myy - s0y[vi]) * uy;
                        double be = Math.Abs((mxx - s0x[vi]) * px + (myy - s0y[vi]) * py);
                        // A crossing wall touches the endpoint when the endpoint lies within
                        // GAP_MIN of that wall's line, between 0.4 before its start and GAP_MIN
                        // past its end.
                        if (-0.4 < al && al < ex2 + GAP_MIN && be < GAP_MIN)
                            sc.Add(vi);
                    }

                    // An endpoint fails when it touches any crossing wall that is not a muro
                    // candidate; one failing endpoint stops the check with both false.
                    if (sc.Count > 0)
                        if (!sc.All(j => kw[j].Tipo == "muro_cand"))
                        { both = false; break; }

                    both = true;
                }
                kw[u].Tipo = both ? "muro" : "parede";
            }

            // Any candidate still left in this region becomes muro.
            foreach (int u in gi)
                if (kw[u].Tipo == "muro_cand")
                    kw[u].Tipo = "muro";
        }
    }

    // ── Fase 5b: Completar Cantos ────────────────────────────────────────

    /// <summary>
    /// Calcula extensões dos extremos das paredes nos cantos.
    /// </summary>
    public static Dictionary<(int gi, char end), double[]> CompletaCantos(
        Tiras St,
        List<W> kept, Lin M, double maxext = 0.45)
    {
        // Keys pair a global strip index with face 'A' or 'B'; a face gets an entry only if it
        // moved, holding x0, y0, x1, y1.
        Dictionary<(int, char), double[]> ov = [];
        List<W> kw = [.. kept.Where(k => k.Tipo == "parede")];

        if (kw.Count == 0) return ov;

        int[] kidx = [.. kw.Select(k => k.Gi)];
        int b = kidx.Length;
        double[] ax0 = [.. kidx.Select(i => St.FA0x[i])];
        double[] ay0 = [.. kidx.Select(i => St.FA0y[i])];
        double[] ax1 = [.. kidx.Select(i => St.FA1x[i])];
        double[] ay1 = [.. kidx.Select(i => St.FA1y[i])];
        double[] th = [.. kidx.Select(i => St.Theta[i])];
        double[] dd = [.. kidx.Select(i => St.D[i])];

        // The tree indexes the A0 point of each candidate wall; Fn checks for hits against it.
        KdTree tr = new([.. kidx.Select(i => St.A0x[i])], [.. kidx.Select(i => St.A0y[i])]);

        double[] Lax = [.. kidx.Select(i => St.Length[i])];

        // lmax, the length of the longest candidate wall, bounds how far Fn probes.
        double lmax = Enumerable.Max(Lax);

        // amostras ao longo da direção (ex, ey)
        void Slope(double ex, double ey, out double[] rx, out double[] ry)
        {
            // Samples step about 0.04 from 0.4 to lmax: with lmax 2, round(50) + 1 = 51 points.
            // num is always at least 1.
            int num = (int)Math.Round(lmax / 0.04) + 1;
            double[] ts = Linspace(0.4, lmax, num);
            rx = new double[ts.Length]; ry = new double[ts.Length];
            for (int i = 0; i < ts.Length; i++)
            {
                rx[i] = ex * ts[i]; ry[i] = ey * ts[i];
            }
        }

        List<int> tmp = [];
        for (int u = 0; u < b; u++)
        {
            int gi = kidx[u];

            foreach(char kind in new char[] { 'A', 'B' })
            {
                double[] ap = kind == 'A'
                    ? [St.FA0x[gi], St.FA0y[gi], St.FA1x[gi], St.FA1y[gi]]
                    : [St.FB0x[gi], St.FB0y[gi], St.FB1x[gi], St.FB1y[gi]];

                // Face A is compared with the curated line at St.Lo, and face B with the one at
                // St.Up.
                int ce = kind == 'A' ? St.Lo[gi] : St.Up[gi];

                double dx = ap[2] - ap[0];
                double dy = ap[3] - ap[1];
                double hp = Np.Hypot(dx, dy);

                if (hp < 1e-6) continue;

                double tx = dx / hp;
                double ty = dy / hp;

                // a0 and a1 project the line's endpoints onto the face direction from the face
                // start; lo below 0 means the line reaches behind the start, and hi above hp means
                // it reaches past the end.
                double a0 = (M.X0[ce] - ap[0]) * tx + (M.Y0[ce] - ap[1]) * ty;
                double a1 = (M.X1[ce] - ap[0]) * tx + (M.Y1[ce] - ap[1]) * ty;

                double lo = Math.Min(a0, a1), hi = Math.Max(a0, a1);

                bool changed = false;

                // Extensão do início
                if (lo < -0.01)
                {
                    // The start moves back by the overshoot, capped at maxext: lo -0.8 moves it
                    // 0.45 and lo -0.2 moves it 0.2. The 0.01 margins ignore tiny overshoots.
                    double e = Math.Max(lo, -maxext);

                    double nx = ap[0] + tx * e;
                    double ny = ap[1] + ty * e;

                    // An end moves only when Fn finds wall support in the direction it moves.
                    if (Fn(-tx, -ty, u))
                    {
                        ap[0] = nx;
                        ap[1] = ny;
                        changed = true;
                    }
                }

                // Extensão do fim
                if (hi > hp + 0.01)
                {
                    // The end goes to hi but no further than maxext past the face length: with hp
                    // 3, hi 3.3 lands at 3.3 and hi 4 lands at 3.45.
                    double e2 = Math.Min(hi, hp + maxext);

                    double nx2 = ap[0] + tx * e2;
                    double ny2 = ap[1] + ty * e2;

                    if (Fn(tx, ty, u))
                    {
                        ap[2] = nx2;
                        ap[3] = ny2;
                        changed = true;
                    }
                }

                // ap is a new array for each face, so the stored entry does not share storage with
                // St.
                if (changed)
                    ov[(gi, kind)] = ap;

            }
        }

        return ov;
        // ── Função Fn (Auxiliar) ──────────────────────────────────────────
        bool Fn(double ex, double ey, int u)
        {
            // The probe offsets are the direction vector scaled by each Slope sample.
            Slope(ex, ey, out double[] rx, out double[] ry);

            List<int> colIndices = [];
            for (int i = 0; i < rx.Length; i++)
            {
                // A sample is usable only when its x offset is not negative, so a probe with a
                // negative x component has no usable samples.
                if (rx[i] > -1e-9) colIndices.Add(i);
            }

            int maxCol = colIndices.Count - 1;

            // When the first usable sample is not index 1, the usable range is cut to end just
            // before it.
            int expectedFirst = maxCol >= 0 ? 1 : 0;
            if (colIndices.Count > 0)
            {
                int c = colIndices[0];
                if (c != expectedFirst)
                    maxCol = Math.Min(maxCol, c - 1);
            }

            int jk = 0;
            // jk becomes the largest index not above maxCol, also capped by the number of
            // candidate walls, so the probe depth depends on both.
            for (int j = 0; j < Lax.Length; j++)
                if (j <= maxCol && j < Lax.Length) jk = j;
                else break;

            jk = Math.Min(jk, Lax.Length - 1);

            // With no usable sample, maxCol is -1 and jk is 0, and the method returns false here.
            if (maxCol + 1 <= jk) return false;

            int ijkt = jk + 1;
            bool haveIntersect = false;

            for (int rowIndex = 0; rowIndex < ijkt; rowIndex++)            
            {
                double lx = rx[rowIndex], ly = ry[rowIndex];

                // Each row shifts the wall's A-face segment by the sample offset; any point
                // Between returns within 0.4 plus the wall's thickness counts as a hit.
                double px = lx + ax0[u], py = ly + ay0[u];
                double qx = lx + ax1[u], qy = ly + ay1[u];
                bool hit = tr.Between(px, py, qx, qy, 0.4 + dd[u]).Length > 0;

                // Scanning stops at the first miss after a run of hits, and the result is whether
                // any hit was found.
                if (hit)
                {
                    haveIntersect = true;
                }
                else if (haveIntersect) break;
            }
            return haveIntersect;
        }
    }

    /// <summary>
    /// Returns num evenly spaced values from a to b inclusive: a=0.4, b=2, num=5 gives 0.4, 0.8,
    /// 1.2, 1.6, 2.0.
    /// </summary>
    private static double[] Linspace(double a, double b, int num)
    {
        double[] ts = new double[num];

        // Trata o caso base em que np.linspace(x, x, 1) retorna array([x])
        if (num == 1)
        {
            ts[0] = a;
            return ts;
        }
        // Calcula o passo (h): (stop - start) / (num - 1)
        double step = (b - a) / (num - 1);
        for (int i = 0; i < num; i++)
        {
            ts[i] = (i * step) + a;
        }

        // Garante que o último ponto termina exatamente em 'b'
        ts[^1] = b;

        return ts;
    }
}
