/*
 * Finds wall candidates in 2D drawing geometry and returns them with regions and a confidence
 * grade. RunUm1 picks a unit scale, merges collinear segments and pairs parallel ones. It learns
 * wall thicknesses as peaks of pair distance, keeps the pairs near those peaks and chains them
 * into strips. It then groups strips into regions scored against door arcs and emits straight and
 * curved walls. Coordinates stay centred on the median endpoint until output, where the scaled
 * median is added back. The pass also writes into the shared Estado (DoorR, Fortes, V21Novas,
 * V21bVelhas), so later passes see what this one learned.
 */
using Artemis.BackEnd.Detalhamento.Cotas.Paredes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

internal static partial class Motor
{
    /// <summary>
    /// Runs one detection pass over G with the options in est and returns a Res whose Conf.Status
    /// ends as "OK", "BAIXA" or "NAO_CONSEGUIU".
    /// </summary>
    private static Res RunUm1(Estado est, Geo G, bool principal)
    {
        var log = new List<string>();
        var d = new Res { Log = log };
        // nRun only advances while Diag is set, and the DIAG_DUMP block below checks nRun == 1, so
        // files are dumped only on the first diagnosed pass.
        if (Diag is not null) Diag.Add($"RUN {++nRun} env={(est.Envelope ? "True" : "False")} junta={(est.JuntaNow ? "True" : "False")} aplica={(est.V21Aplica ? "True" : "False")}");
        // G.NS is tested again on the next line, so any segments this call adds to G count toward
        // the 20-segment minimum.
        if (G.NS < 20 && G.HOff.Length > 4) ArestasDeHachura(G);
        if (G.NS < 20){
            // Early exit: Escala, Espessuras and Paredes keep their defaults and Nota is 0.
            d.Conf = new Conf { Nota = 0, Status = "NAO_CONSEGUIU" };
            d.Conf.Motivos.Add("sem geometria 2D legivel (menos de 20 segmentos)");
            return d;
        }
        T0();
        // These medians act as the working origin: MergeCollinear and Arcos.De take them, and
        // origemX/origemY (median times scale) are added back to output coordinates.
        double medX = MedianaXY(G.SX0, G.SX1), medY = MedianaXY(G.SY0, G.SY1);
        double escala;
        string nome;
        double confUnid;
        // A fixed scale skips unit detection entirely.
        if (est.EscalaFixa is not null)
        {
            escala = est.EscalaFixa.Value;
            nome = "fixa";
            confUnid = 0;
            log.Add($"unidade: fixa (escala {escala})");
        }
        else
        {
            escala = ChooseUnit(G, medX, medY, log, out nome, out confUnid);
        }
        double origemX = medX * escala, origemY = medY * escala;
        T("unidade");
        ComContornos(G, escala, DMIN, DMAX, log, out _, out _);
        T("contornos");
        // Segments are merged in scaled coordinates. Every later index (P.I, P.J, the strips'
        // Lo/Up and the kd-tree keys) refers to the rows of M.
        var M = MergeCollinear(G.SX0, G.SY0, G.SX1, G.SY1, G.SLay, escala, medX, medY, CLASS_MIN_CORNER, 0.01, 0.02, 0.05);
        T("uniao");
        // Each row of P links two rows of M (P.I, P.J) at distance P.D, limited to DMIN..DMAX with
        // at least OVMIN overlap.
        var P = FindPairs(M, DMIN, DMAX, OVMIN, OVMIN, 0.5, 250000000L);
        T("pares");
        var F = PairFeatures(M, P, true);
        // With DIAG_DUMP set, writes M and P one row per line with round-trip ("R")
        // invariant-culture numbers to files prefixed by the variable's value.
        if (Diag is not null && nRun == 1 && Environment.GetEnvironmentVariable("DIAG_DUMP") is { } dump)
        {
            File.WriteAllLines($"{dump}_M.txt", Enumerable.Range(0, M.N).Select(i => string.Join(" ", new[] { M.X0[i], M.Y0[i], M.X1[i], M.Y1[i], M.Lay[i], M.Th[i], M.Rho[i], M.Len[i] }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
            File.WriteAllLines($"{dump}_P.txt", Enumerable.Range(0, P.N).Select(i => string.Join(" ", new[] { (double)P.I[i], P.J[i], P.D[i], P.Tlo[i], P.Thi[i], P.Th[i], P.Ri[i], P.Rj[i] }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));
        }
        T("features");
        var ab = HatchBridges(M, P, 0.012, 0.05, 1.0, 0.10, 0.17, 0.96);
        T("hachura");
        // A pair counts as hatched when it has at least 3 bridges and at least three times its
        // overlap. For example, Ov = 1.5 needs 5 bridges, since 4.5 is the floor. Hatched pairs
        // get Extra reset to 0.
        for (int p = 0; p < P.N; p++) { F.Hatok[p] = ab[p] >= 3 && ab[p] >= 3 * F.Ov[p]; if (F.Hatok[p]) F.Extra[p] = 0; }
        var msk0 = SeedMask(F);
        bool[] msk = msk0;
        // With Envelope on, envelope pairs are ORed into the seed mask. msk0 itself stays
        // unchanged for the diagnostic seed count.
        if (est.Envelope)
        {
            var pe = EnvelopePairs(P, F, true, DMAX);
            msk = new bool[P.N]; for (int i = 0; i < P.N; i++) msk[i] = msk0[i] || pe[i];
        }
        var dG = new List<double>(); var ovG = new List<double>();
        // Only masked pairs vote: distances are the samples and overlaps their weights. Each peak
        // is {thickness, weight}.
        for (int p = 0; p < P.N; p++) if (msk[p]) { dG.Add(F.D[p]); ovG.Add(F.Ov[p]); }
        var peaks = ThicknessPeaks(dG.ToArray(), ovG.ToArray(), 0.05, 2.5, 3);
        // A second pass with a looser last argument adds peaks only if they lie more than 0.010
        // from every main peak yet within 0.030 of one. With a main peak at 0.15, 0.17 is added,
        // while 0.155 (too close) and 0.19 (too far) are not.
        var extraP = ThicknessPeaks(dG.ToArray(), ovG.ToArray(), 0.05, 2.5, 2)
            .Where(q => peaks.All(pp => Math.Abs(q[0] - pp[0]) > 0.010) && peaks.Any(pp => Math.Abs(q[0] - pp[0]) < 0.030)).ToList();
        if (extraP.Count > 0) peaks = peaks.Concat(extraP).ToList();
        peaks = peaks.Where(p => DMIN <= p[0] && p[0] <= 0.45).ToList();
        // Copy taken before TrustedPeaks filters the list, because ClassesNovas needs the
        // unfiltered peaks.
        var pecosOto = new List<double[]>(peaks);
        peaks = TrustedPeaks(M, P, F, msk, peaks, CLASS_MIN_CORNER, 0.015);
        T("picos");
        var novasOto = new List<double>(); var velhasOto = new List<double>();
        if (peaks.Count > 0)
        {
            // Any failure here is only logged. peaks then stays as TrustedPeaks returned it and
            // novasOto stays empty, so no pair gets the fimOto treatment below.
            try
            {
                var otas = ClassesNovas(M, P, F, msk, pecosOto, 2, peaks);
                if (!est.V21Aplica)
                    est.Fortes.Clear();
                var finas = ClassesFinas(M, P, F, msk, peaks, est);
                if (est.V21Aplica)
                {
                    est.V21bVelhas.Clear();
                    est.V21bVelhas.AddRange(peaks.Select(p => p[0]));
                }
                var novasA = new List<double[]>(otas);
                // Fine classes join only if they are more than 0.008 from every class ClassesNovas
                // found.
                otas.AddRange(finas.Where(q => novasA.All(z => Math.Abs(q[0] - z[0]) > 0.008)));
                // Without V21Aplica, the new classes are only appended to est.V21Novas and do not
                // enter peaks in this pass.
                if (otas.Count > 0 && !est.V21Aplica) est.V21Novas.AddRange(otas.Select(c => c[0]));
                else if (otas.Count > 0)
                {
                    // The old/new split is kept so that pairs matching only a new class can be
                    // singled out in the selection step.
                    novasOto = otas.Select(c => c[0]).ToList(); velhasOto = peaks.Select(p => p[0]).ToList();
                    peaks = peaks.Concat(otas.Select(c => new[] { c[0], c[1] })).ToList();
                    log.Add($"v21a: {otas.Count} classe(s) nova(s)");
                }
            }
            catch (Exception ex) { log.Add($"v21a falhou: {ex.Message}"); }
        }
        T("v21");
        d.Escala = escala; d.UnidadeNome = nome; d.TemUnidade = true;
        d.Espessuras = peaks.Select(p => new[] { Np.PyRound(p[0], 3), Np.PyRound(p[1], 1) }).ToList();
        double emed = 0.15;
        // emed is the thickness of the peak with the largest weight; on ties the earlier peak wins
        // because of the strict >. It stays 0.15 when there are no peaks.
        if (peaks.Count > 0) { var t2 = peaks[0]; foreach (var v in peaks) if (v[1] > t2[1]) t2 = v; emed = t2[0]; }
        // Door radius range from emed. With emed 0.15 this is [0.45, 1.5]; with 0.10 it is [0.30,
        // 1.30]; with 0.30 it is [0.45, 2.6].
        est.DoorR = new[] { Math.Min(0.45, 3 * emed), Math.Min(2.6, Math.Max(1.30, 10 * emed)) };
        var doorR = est.DoorR;
        var paredes = new List<W>();
        var status = "OK"; var motivos = new List<string>();
        // At least one peak and a total peak weight of 6 are needed before any wall is built.
        if (peaks.Count == 0 || peaks.Sum(p => p[1]) < 6)
        {
            status = "NAO_CONSEGUIU";
            motivos.Add("nao ha pares de linhas paralelas limpos o bastante para aprender uma espessura de parede");
        }
        int nCand = 0, nFin = 0;
        // These stay null on failure. The later blocks that use them with ! run under the same
        // status test, and status is not set to failure between the two tests.
        Tiras? St = null;
        List<Reg>? regs = null;
        Arcos? A = null;
        bool[]? keep = null;
        bool[]? vivas = null;
        List<Reg>? confirmadas = null;
        if (status != "NAO_CONSEGUIU")
        {
            // Gives per-pair masks: keep0 (candidates), seed, core, plus conj, which is used when
            // conflicts are resolved.
            SelectPairs(M, P, F, peaks, peaks, out bool[] keep0, out bool[] seed, out double[] conj, out double[] _, out bool[] core, 2, 0.35, 0.015);
            bool[]? fimOto = null;
            if (novasOto.Count > 0)
            {
                fimOto = new bool[P.N];
                for (int p = 0; p < P.N; p++)
                {
                    double mn = novasOto.Min(c => Math.Abs(F.D[p] - c));
                    double mo = velhasOto.Count > 0 ? velhasOto.Min(c => Math.Abs(F.D[p] - c)) : double.PositiveInfinity;
                    // Marks pairs within 0.015 of a new class and farther than 0.015 from every
                    // old class. With new 0.20 and old 0.15, D = 0.19 is marked and D = 0.17 is
                    // not.
                    fimOto[p] = mn <= 0.015 && mo > 0.015;
                }
            }
            T("selecao");
            var cruza = CrossingLines(M, 12.0);
            T("atravessam");
            // A pair survives only if both of its lines have the same cruza value.
            for (int p = 0; p < P.N; p++) { bool ok = cruza[P.I[p]] == cruza[P.J[p]]; keep0[p] &= ok; seed[p] &= ok; core[p] &= ok; }
            if (fimOto is not null)
            {
                var fast = TiraDisputa(P, F, keep0, fimOto);
                for (int p = 0; p < P.N; p++) if (fast[p]) { keep0[p] = false; seed[p] = false; core[p] = false; }
            }
            // Conflicts are first resolved among core pairs only. Non-core candidates that
            // OppositeSideFaces flags against that core set are then removed before the final
            // resolution of all candidates.
            var cj = ResolveConflicts(P, F, core, conj, 0.35);
            var extra = new bool[P.N];
            for (int p = 0; p < P.N; p++) extra[p] = keep0[p] && !core[p];
            var ls = OppositeSideFaces(P, F, extra, cj, 0.35);
            for (int p = 0; p < P.N; p++) if (ls[p]) keep0[p] = false;
            keep = ResolveConflicts(P, F, keep0, conj, 0.35);
            // nCand counts candidates after the crossing, fimOto and opposite-face drops.
            nCand = keep0.Count(b => b);
            St = StripsFromPairs(M, P, F, keep);
            T("conflitos");
            // prow lists the pair index of each strip, so seedk and corek become per-strip flags.
            var prow = Tiras.Mascara(keep);
            var seedk = prow.Select(p => seed[p]).ToArray();
            var corek = prow.Select(p => core[p]).ToArray();
            StripComponents(St, out var cmp1, OVMIN, 0.25, true);
            var enl = new bool[St.N]; var h1 = new List<int>(); var h2 = new List<int>();
            // Each link k decodes into two strip indices. Only links between strips whose
            // thickness differs by at most 0.02 count. Each end is marked unless it is core and
            // the other end is not.
            foreach (var k in cmp1)
            {
                int qa = KdTree.PA(k), qb = KdTree.PB(k);
                bool mesma = Math.Abs(St.D[qa] - St.D[qb]) <= 0.02;
                if (mesma && (!corek[qa] || corek[qb])) h1.Add(qa);
                if (mesma && (!corek[qb] || corek[qa])) h2.Add(qb);
            }
            foreach (int t in h1) enl[t] = true; foreach (int t in h2) enl[t] = true;
            vivas = new bool[St.N];
            // A strip survives if it is at least 1.0 long or marked by such a link. seedk and
            // corek are then remapped to the surviving strips.
            for (int i = 0; i < St.N; i++) vivas[i] = St.Length[i] >= 1.0 || enl[i];
            var prow2 = Tiras.Mascara(vivas);
            St = St.Sub(prow2);
            seedk = prow2.Select(i => seedk[i]).ToArray();
            corek = prow2.Select(i => corek[i]).ToArray();
            var prow3 = Tiras.Mascara(corek);
            // Components are computed over core strips only. cmpC and ligC index into stc, and
            // prow3 maps those positions back into St.
            var stc = St.Sub(prow3);
            var cmpC = StripComponents(stc, out var ligC, OVMIN, 0.25, true);
            int ncoC = cmpC.Length != 0 ? cmpC.Max() + 1 : 0;
            var lenc = new double[ncoC]; var cnt = new int[ncoC];
            var hasSeed = new bool[ncoC]; var nonpar = new bool[ncoC]; var anchored = new bool[ncoC];
            for (int i = 0; i < prow3.Count; i++) { lenc[cmpC[i]] += stc.Length[i]; cnt[cmpC[i]]++; if (seedk[prow3[i]]) hasSeed[cmpC[i]] = true; }
            foreach (var k in ligC)
            {
                int qa = KdTree.PA(k), qb = KdTree.PB(k);
                // A component is non-parallel when any link joins strips more than 30 degrees off
                // parallel, that is, |sin| > 0.5.
                if (Math.Abs(Math.Sin(stc.Theta[qa] - stc.Theta[qb])) > 0.5) nonpar[cmpC[qa]] = true;
            }
            var ends = new double[2 * M.N]; var endsY = new double[2 * M.N];
            // Endpoint i is X0/Y0 of segment i and endpoint M.N + i is X1/Y1, so z % M.N recovers
            // the segment from any kd-tree hit.
            for (int i = 0; i < M.N; i++) { ends[i] = M.X0[i]; endsY[i] = M.Y0[i]; ends[M.N + i] = M.X1[i]; endsY[M.N + i] = M.Y1[i]; }
            var kd = new KdTree(ends, endsY);
            var ag = new int[St.N]; var l1 = new List<int>(); var l2 = new List<int>();
            for (int side = 0; side < 2; side++)
            {
                for (int ks = 0; ks < prow3.Count; ks++)
                {
                    int k = prow3[ks];
                    double px = side == 0 ? stc.FA0x[ks] : stc.FA1x[ks], py = side == 0 ? stc.FA0y[ks] : stc.FA1y[ks];
                    double qx = side == 0 ? stc.FB0x[ks] : stc.FB1x[ks], qy = side == 0 ? stc.FB0y[ks] : stc.FB1y[ks];
                    kd.Ball(px, py, 0.03, l1); kd.Ball(qx, qy, 0.03, l2);
                    var s1 = new HashSet<int>(l1.Select(z => z % M.N));
                    // One end of a core strip counts as closed when a single segment has endpoints
                    // within 0.03 of both face ends on that side. ag therefore ranges from 0 to 2.
                    if (l2.Any(z => s1.Contains(z % M.N))) ag[k]++;
                }
            }
            for (int ks = 0; ks < prow3.Count; ks++) { int k = prow3[ks]; if (ag[k] > 0) anchored[cmpC[ks]] = true; }
            var beam = new bool[ncoC];
            // A component becomes a beam if it is long enough (2.5), seeded and non-parallel, with
            // 3 or more strips or length of at least 4. The next rule also accepts seeded,
            // anchored components of length 1.0 or more.
            for (int c2 = 0; c2 < ncoC; c2++)
                beam[c2] = lenc[c2] >= 2.5 && hasSeed[c2] && nonpar[c2] && (cnt[c2] >= 3 || lenc[c2] >= 4);
            for (int c2 = 0; c2 < ncoC; c2++) beam[c2] |= lenc[c2] >= 1.0 && hasSeed[c2] && anchored[c2] && !beam[c2];
            // Non-core strips start with component -1 and are not beams.
            int[] comp = Enumerable.Repeat(-1, St.N).ToArray();
            var beamSt = new bool[St.N];
            for (int ks = 0; ks < prow3.Count; ks++)
            {
                comp[prow3[ks]] = cmpC[ks];
                beamSt[prow3[ks]] = beam[cmpC[ks]];
            }
            if (corek.Any(c => !c) && beamSt.Any(f => f))
            {
                StripComponents(St, out var cmpAll, OVMIN, 0.25, true);
                if (cmpAll.Count > 0)
                {
                    // Over both link directions, a non-core, non-beam strip linked to a core beam
                    // strip joins that strip's component and becomes a beam. Sources must be core,
                    // so the spread goes only one hop.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        var herda = new List<(int kin, int kout)>();
                        foreach (var k in cmpAll)
                        {
                            int qa = KdTree.PA(k), qb = KdTree.PB(k);
                            int kin = pass == 0 ? qa : qb, kout = pass == 0 ? qb : qa;
                            if (beamSt[kin] && corek[kin] && !corek[kout] && !beamSt[kout])
                                herda.Add((kin, kout));
                        }
                        // Inherited components are read before any assignment in this pass.
                        var inh = herda.Select(s => comp[s.kin]).ToList();
                        for (int t = 0; t < herda.Count; t++)
                        {
                            comp[herda[t].kout] = inh[t];
                            beamSt[herda[t].kout] = true;
                        }
                    }
                }
            }
            // Strips still without a component get the extra id ncoC. The 0.0 appended to plen
            // gives them zero component length in fComp.
            for (int i = 0; i < St.N; i++) if (comp[i] < 0) comp[i] = ncoC;
            var plen = lenc.Concat(new double[] { 0.0 }).ToArray();
            // iridx lists the final beam strips. Region Idx entries and span Item6 values index
            // into it.
            var iridx = Tiras.Mascara(beamSt).ToArray();
            nFin = iridx.Length;
            T("rede");
            A = Arcos.De(G, escala, medX, medY);
            RegionAnalysis(St, iridx, A, iridx.Select(i => corek[i]).ToArray(), doorR, out regs);
            T("regioes");
            // fraction is the share of region length (Geo >= 0.5) held by anchored regions. kapSc
            // scales it by the total anchors, capped at 2. With lengths 30 of 40 and one anchor:
            // 0.75 * 0.5 = 0.375.
            double lSim = regs.Where(r => r.Geo >= 0.5).Sum(r => r.Length), lSB = regs.Where(r => r.Geo >= 0.5 && r.Anch >= 1).Sum(r => r.Length);
            double fraction = lSim > 0 ? lSB / lSim : 0.0;
            double kapSc = fraction * Math.Min(1.0, regs.Sum(r => r.Anch) / 2.0);
            var pxA = new List<double>(); var pyA = new List<double>();
            for (int c = 0; c < A.N; c++) if (EhPorta(A.R[c], A.A0[c], A.A1[c], doorR)) { pxA.Add(A.X[c]); pyA.Add(A.Y[c]); }
            var sti = St.Sub(iridx);
            // The spans here are found against the centres of arcs that pass EhPorta for doorR.
            var span = AchaVaos(sti.A0x, sti.A0y, sti.A1x, sti.A1y, sti.Theta, sti.D, M, pxA.ToArray(), pyA.ToArray(), null, est.Ctx, true);
            var p2r = Enumerable.Repeat(-1, iridx.Length).ToArray();
            foreach (var r in regs) foreach (int i in r.Idx) p2r[i] = r.Id;
            foreach (var r in regs)
            {
                // Non-"porta" spans are assigned to regions through p2r. Openings count anchors
                // fully and these spans by 1 - kapSc, so with kapSc 0.375, 1 anchor and 2 spans
                // give 2.25.
                r.Vaos = span.Spans.Count(s => s.Item1 != "porta" && p2r[s.Item6] == r.Id);
                r.Aberturas = r.Anch + (1.0 - kapSc) * r.Vaos;
            }
            T("vaos");
            // A region is confirmed with at least 2 openings and Geo >= 0.5.
            confirmadas = regs.Where(r => r.Aberturas >= 2.0 && r.Geo >= 0.5).ToList();
            var porAncora = regs.Where(r => r.Anch >= 1).Select(r => r.Length / r.Anch).ToArray();
            // passo is the median region length per anchor, or 90 * doorR[0] when no region is
            // anchored. It is floored at 12 * doorR[0] when used.
            double passo = porAncora.Length != 0 ? Np.Median(porAncora) : 90 * doorR[0];
            double totAberturas = regs.Sum(r => r.Aberturas);
            double passoMin = 12 * doorR[0];
            foreach (var r in regs)
            {
                // With no openings anywhere, every region is penalised by up to 4 according to its
                // length. Otherwise only unanchored regions are penalised, and the penalty is
                // scaled by kapSc. For example, L 10 with floor 5.4 gives -1.85.
                if (totAberturas == 0)
                    r.LlrPortas = -Math.Min(4.0, r.Length / Math.Max(passo, passoMin));
                else
                    r.LlrPortas = (r.Anch >= 1 ? 0.0 : -Math.Min(4.0, r.Length / Math.Max(passo, passoMin))) * kapSc;
                double ab3 = Np.Clip01(r.Aberturas / 3.0);
                double lw = r.Bbox[2] - r.Bbox[0];
                double lh = r.Bbox[3] - r.Bbox[1];
                double sim = 0;
                // sim becomes 1 if another confirmed region has a bounding box within 0.8 to 1.25
                // of this one in both dimensions, in either orientation. Regions with 3 or more
                // openings are skipped when this one has no openings or arcs.
                foreach (var o2 in confirmadas)
                {
                    if (ReferenceEquals(o2, r)) continue;
                    if (o2.Aberturas >= 3.0 && r.Aberturas == 0 && r.NDoors == 0) continue;
                    double ow = o2.Bbox[2] - o2.Bbox[0];
                    double oh = o2.Bbox[3] - o2.Bbox[1];
                    foreach (var (bw, bh) in new[] { (ow, oh), (oh, ow) })
                        if (bw > 0 && bh > 0 && 0.8 <= lw / bw && lw / bw <= 1.25 && 0.8 <= lh / bh && lh / bh <= 1.25) sim = 1.0;
                }
                // With Geo 0.8, ab3 0.5 and sim 0, and some region confirmed, plan = 0.8 * 0.725 =
                // 0.58, which is not low. Below 0.5 the region is flagged Baixa.
                double plan = confirmadas.Count > 0 ? r.Geo * (0.45 + 0.55 * Math.Max(ab3, sim)) : r.Geo * (0.5 + 0.5 * ab3) * 0.75;
                r.Sim = sim;
                r.Plan = plan;
                r.Keep = true;
                r.Baixa = plan < 0.5;
            }
            var classes = peaks.Select(p => p[0]).ToArray();
            int wid = 0;
            foreach (var r in regs)
            {
                foreach (int ri in r.Idx)
                {
                    int gi = iridx[ri];
                    double esp = St.D[gi];
                    int best = 0;
                    // The nearest class wins, with ties going to the earlier class. classes is
                    // non-empty here because status passed the peak test.
                    for (int c = 1; c < classes.Length; c++)
                        if (Math.Abs(classes[c] - esp) < Math.Abs(classes[best] - esp)) best = c;
                    // Hatched strips keep cam 1. Otherwise cam drops linearly to 0.5 at 0.015 from
                    // the class, so 0.0075 off gives 0.75.
                    double cam = St.Hat[gi] ? 1.0 : 1.0 - 0.5 * Math.Min(Math.Abs(classes[best] - esp) / 0.015, 1.0);
                    double lim = (1.0 - CLASS_MIN_CORNER * Math.Min(St.ExtraOut[gi], 3)) * Math.Min(St.Cov[gi], 1.0);
                    double fComp = GAP_MIN + DMAX * Math.Min(1.0, plen[comp[gi]] / 15.0);
                    double fLen = GAP_MIN + DMAX * Math.Min(1.0, St.Length[gi] / 2.0);
                    // Unseeded strips lose 10 percent.
                    double conf = cam * lim * fComp * fLen * 1.0 * (seedk[gi] ? 1.0 : 0.9);
                    paredes.Add(new W
                    {
                        Id = wid, Regiao = r.Id, Gi = gi, Espessura = esp, Comprimento = St.Length[gi], Conf = conf, Seed = seedk[gi],
                        Keep = r.Keep, Lay0 = (int)M.Lay[St.Lo[gi]], Lay1 = (int)M.Lay[St.Up[gi]]
                    });
                    wid++;
                }
            }
            St.Kap = kapSc;
            T("notas");
            // mantidas is taken after these calls, so any Keep and Tipo changes they make decide
            // which walls are output.
            ClassifyNonwalls(St, paredes, regs, M, A, doorR, est.Ctx);
            Diag?.Add($"  v4: {Ct(paredes.Where(w => w.Keep).Select(w => w.Tipo))} spans porta={St.DoorSpans.Count} janela={St.WinSpans.Count} vao={St.VaoSpans.Count}");
            T("tipos_v4");
            V5Evidencias(St, paredes, regs, M, A, peaks, doorR, log);
            Diag?.Add("  v5: " + Ct(paredes.Where(w => w.Keep).Select(w => w.Tipo)));
            T("v5");
        }
        var saida = new List<PW>();
        // Empty whenever status failed earlier, since paredes was never filled.
        var mantidas = paredes.Where(w => w.Keep).ToList();
        if (status != "NAO_CONSEGUIU")
        {
            var altF = CompletaCantos(St!, mantidas, M, 0.45);
            var whereKeep = Tiras.Mascara(keep!);
            // Mascara(vivas) gives each surviving strip's index before the length filter, and
            // whereKeep turns that into its pair index. prowAll therefore maps a wall's Gi to its
            // row in P.
            var prowAll = Tiras.Mascara(vivas!).Select(i => whereKeep[i]).ToArray();
            var gL = mantidas.Select(w => w.Gi).ToList();
            var ext = gL.Count > 0 ? FacesExternas(M, P, F, gL.Select(g => prowAll[g]).ToList(), CLASS_MIN_CORNER, 0.9) : new List<Ext>();
            var extD = new Dictionary<int, Ext>(); for (int i = 0; i < gL.Count; i++) extD[gL[i]] = ext[i];
            foreach (var w in mantidas)
            {
                int gi = w.Gi;
                // Faces from CompletaCantos replace the strip faces when present.
                var am = altF.TryGetValue((gi, 'A'), out var fa) ? fa : new[] { St!.FA0x[gi], St.FA0y[gi], St.FA1x[gi], St.FA1y[gi] };
                var bm = altF.TryGetValue((gi, 'B'), out var fb) ? fb : new[] { St!.FB0x[gi], St.FB0y[gi], St.FB1x[gi], St.FB1y[gi] };
                double[] axm = { St!.A0x[gi], St.A0y[gi], St.A1x[gi], St.A1y[gi] };
                extD.TryGetValue(gi, out var ex2);
                saida.Add(new PW
                {
                    Id = w.Id, Regiao = w.Regiao, EspessuraM = Np.PyRound(w.Espessura, 3), ComprimentoM = Np.PyRound(w.Comprimento, 3),
                    Eixo = P2(axm, origemX, origemY), FaceA = ex2 is not null && ex2.N > 2 ? P2(ex2.A, origemX, origemY) : P2(am, origemX, origemY),
                    FaceB = ex2 is not null && ex2.N > 2 ? P2(ex2.B, origemX, origemY) : P2(bm, origemX, origemY), FaceNucA = P2(am, origemX, origemY),
                    FaceNucB = P2(bm, origemX, origemY), FaceExtA = ex2 is not null ? P2(ex2.A, origemX, origemY) : P2(am, origemX, origemY),
                    FaceExtB = ex2 is not null ? P2(ex2.B, origemX, origemY) : P2(bm, origemX, origemY), LinhasDeFace = ex2 is not null ? ex2.N : 2,
                    AcabamentoM = ex2 is not null ? ex2.Acab : 0,
                    Camadas = new List<string> { G.Layers[w.Lay0], G.Layers[w.Lay1] },
                    Confianca = Np.PyRound(w.Conf, 2), SementeLimpa = w.Seed, Tipo = w.Tipo == "muro" ? "parede" : w.Tipo,
                    Subtipo = w.Tipo == "muro" ? "muro/platibanda" : "", Escore = Np.PyRound(w.Escore, 3), Evid = w.EvidenciaV5
                });
            }
            T("saida");
            List<Curva> curvas;
            try
            {
                // A failure in curved walls is only logged, and the straight walls are still
                // returned.
                curvas = CurvedWalls(A!, M, peaks, St!, paredes, regs!, doorR);
            }
            catch (Exception ex)
            {
                curvas = new List<Curva>();
                log.Add("curvas: falhou " + ex.Message);
            }
            if (Diag is not null) Diag.Add($"  curvas: {curvas.Count} (" + string.Join(" ", curvas.Take(1).Select(c => c.Espessura.ToString("F3", CultureInfo.InvariantCulture))) + ")");
            // Curve ids start after the largest id used so far, so they cannot collide with
            // straight walls.
            int nextId = Math.Max(paredes.Count > 0 ? paredes.Max(w => w.Id) : -1, saida.Count > 0 ? saida.Max(w => w.Id) : -1) + 1;
            for (int ci = 0; ci < curvas.Count; ci++)
            {
                var cv = curvas[ci];
                var fA = P2(cv.FaceA, origemX, origemY); var fB = P2(cv.FaceB, origemX, origemY);
                saida.Add(new PW
                {
                    Id = nextId + ci, Regiao = cv.Regiao, EspessuraM = Np.PyRound(cv.Espessura, 3), ComprimentoM = Np.PyRound(cv.Comprimento, 3),
                    Eixo = P2(cv.Axis, origemX, origemY), FaceA = fA, FaceB = fB, FaceExtA = fA, FaceExtB = fB, LinhasDeFace = 2, AcabamentoM = 0,
                    Camadas = new List<string>(), Confianca = cv.Conf, SementeLimpa = cv.Hatched, Tipo = "parede", Curva = true,
                    Escore = 0, Evid = null
                });
            }
            T("curvas");
            // Region boxes are shifted back by the scaled median origin.
            foreach (var r in regs!)
                d.Regioes.Add(new RegOut
                {
                    Id = r.Id, Tipo = r.Baixa ? "nota_baixa" : "planta", Paredes = r.N, ComprimentoM = Np.PyRound(r.Length, 1),
                    BboxM = new[] { Np.PyRound(r.Bbox[0] + origemX, 1), Np.PyRound(r.Bbox[1] + origemY, 1), Np.PyRound(r.Bbox[2] + origemX, 1), Np.PyRound(r.Bbox[3] + origemY, 1) },
                    NotaPlanta = Np.PyRound(r.Plan, 2), PortasAncoradas = r.Anch, Vaos = r.Vaos, Aberturas = r.Aberturas, ArcosNaRegiao = r.NDoors, Motivo = r.Baixa ? r.Motivo : null
                });
            double ltot = 0;
            foreach (var w in mantidas) ltot += w.Comprimento;
            var kept = regs.Where(r => r.Keep).ToList();
            int nARC = kept.Sum(r => r.NDoors), nANCH = kept.Sum(r => r.Anch);
            double notaLina = 0;
            if (mantidas.Count > 0)
            {
                double nA = 0;
                foreach (var w in mantidas) nA += w.Conf * w.Comprimento;
                // The grade starts as the length-weighted mean wall confidence. The guard avoids
                // dividing by zero.
                notaLina = nA / Math.Max(ltot, 1e-9);
            }
            int nRG = regs.Count(r => r.Keep);
            if (mantidas.Count == 0)
            {
                status = "NAO_CONSEGUIU";
                motivos.Add("nenhuma parede mantida em regioes com cara de planta");
            }
            else
            {
                // For example, mean confidence 0.7 over 6 m halves to 0.35 and ends as "BAIXA".
                if (ltot < 8)
                {
                    motivos.Add("menos de 8 m de parede");
                    notaLina *= 0.5;
                }
                if (confirmadas!.Count == 0)
                {
                    motivos.Add("nenhuma planta confirmada por arcos de porta");
                    notaLina *= 0.8;
                }
                double? cob = nARC > 0 ? Math.Min((double)nANCH / nARC, 1.0) : null;
                // When there are door arcs, the grade is scaled by how many are anchored, capped
                // at full coverage.
                if (cob.HasValue) notaLina *= DMAX + GAP_MIN * cob.Value;
                if (notaLina < 0.5) status = "BAIXA";
            }
            d.Conf = new Conf
            {
                Nota = Np.PyRound(notaLina, 2), Status = status, Motivos = motivos, ArcosPortaPlantas = nARC, Apoiados = nANCH,
                Cobertura = nARC > 0 ? Np.PyRound(Math.Min((double)nANCH / nARC, 1.0), 2) : (double?)null,
                Paredes = mantidas.Count, ComprimentoTotal = Np.PyRound(ltot, 1), Plantas = nRG, PlantasConfirmadas = confirmadas!.Count
            };
        }
        else
        {
            d.Conf = new Conf { Nota = 0, Status = "NAO_CONSEGUIU", Motivos = motivos, Paredes = 0 };
        }
        d.Paredes = saida;
        if (Diag is not null)
        {
            Diag.Add(string.Format(CultureInfo.InvariantCulture, "  M={0} P={1} hatok={2} seeds={3} picos={4}", M.N, P.N, F.Hatok.Count(b => b), msk0.Count(b => b), Pk(peaks)));
            if (keep is not null)
                Diag.Add(string.Format("  cand={0} keep={1} alive={2} fin={3} regs={4} walls={5}", nCand, keep.Count(b => b), vivas!.Count(b => b), nFin, regs!.Count, paredes.Count));
        }
        // Post-filter and seam steps run on the assembled d. They are skipped if the pass failed,
        // including the failure set when no wall was kept.
        if (status != "NAO_CONSEGUIU")
        {
            PosFiltro(d);
            EtapaV19b(d, est);
            T("posfiltro_v19b");
            Costura(d, M, origemX, origemY);
            T("costura");
        }
        Diag?.Add(string.Format(CultureInfo.InvariantCulture, "  saida: paredes={0} firmes={1} status={2} nota={3} cob={4}",
            d.Paredes.Count, d.Firmes.Count, d.Conf.Status, d.Conf.Nota, d.Conf.Cobertura?.ToString(CultureInfo.InvariantCulture) ?? "None"));
        return d;
    }
}
