/*
 * Runs geometric passes for wall detailing over drawing data held in shared mutable containers
 * (`Lin`, `Pares`, `Feat`, `Res`, `Geo`). `FacesExternas` builds, for each core pair, two face
 * segments pushed out to the outermost thin finish pair found at its ends. `Costura` joins
 * collinear firm walls across short gaps and lengthens their faces up to perpendicular walls.
 * `JuntaArcos` merges concentric arcs that chain end to start. `ArestasDeHachura` replaces `G`'s
 * segment arrays with closed hatch-loop edges, and `ComContornos` then appends contour edges on a
 * new layer, so `SX0`..`SWid` must stay index-aligned throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes
{
using static Np;

internal static partial class Motor
{
// ================================================================ FX1 · faces externas (CMA tipo B)
public static List<Ext> FacesExternas(Lin M, Pares P, Feat F, IList<int> prow, double maxAcabRel = 0.2, double minCov = 0.9)
{
    // ids materializados como int[], no padrão do resto do port
    var b = F.Lo; var up = F.Up;
    // Rho of endpoint `bg` within pair `bb`: the smaller of `Ri`/`Rj` when `bg` is the pair's `Lo`
    // end, the larger when it is the `Up` end.
    double RhoDe(int bb, int bg) => up[bb] != bg ? Math.Min(P.Ri[bb], P.Rj[bb]) : Math.Max(P.Ri[bb], P.Rj[bb]);
    // Returns the point on line `bl`, extended if needed, whose projection onto direction (`br`,
    // `bt`) equals `bu`, by linear interpolation between the line's two projected endpoints.
    double[] OnSeg(int bl, double br, double bt, double bu)
    { double by = M.X0[bl] * br + M.Y0[bl] * bt; double bz = M.X1[bl] * br + M.Y1[bl] * bt;
      // Keeps the divisor away from zero when the line is almost perpendicular to the direction,
      // so the fraction stays finite.
      double cb = Math.Abs(bz - by) < 1e-9 ? 1e-9 : bz - by; double cc = (bu - by) / cb;
      return new[] { M.X0[bl] + cc * (M.X1[bl] - M.X0[bl]), M.Y0[bl] + cc * (M.Y1[bl] - M.Y0[bl]) }; }

    // índice: ponta -> pares que a tocam
    var c = new HashSet<int>();
    // Endpoint ids touched by the pairs in `prow`; only pairs sharing one of these endpoints can
    // be finishes of a core.
    foreach (int g in prow) { c.Add(b[g]); c.Add(up[g]); }
    var d = new Dictionary<int, List<int>>();
    // Each pair is filed under both of its endpoints, so a lookup by endpoint returns every pair
    // that touches it.
    for (int h = 0; h < P.N; h++) if (c.Contains(b[h]) || c.Contains(up[h]))
    { List<int> i; if (!d.TryGetValue(b[h], out i)) d[b[h]] = i = new List<int>(); i.Add(h);
      List<int> j; if (!d.TryGetValue(up[h], out j)) d[up[h]] = j = new List<int>(); j.Add(h); }
    var e = new List<Ext>();
    // For each core pair, `u` and `v` start as its own two endpoints and `w`, `x` hold the finish
    // thickness found on each side.
    foreach (int k in prow)                                                                  // percurso da camada util
    { int l = b[k]; int m = up[k];
      double bv = P.Th[k]; double n = Math.Cos(bv); double o = Math.Sin(bv);
      double p = P.Tlo[k]; double q = P.Thi[k];
      double r = Math.Min(P.Ri[k], P.Rj[k]); double s = Math.Max(P.Ri[k], P.Rj[k]); double t = s - r;
      int u = l; int v = m; double w = 0, x = 0;
      // Side 'A' looks through pairs touching the `Up` end and may replace `u`; side 'B' looks
      // through pairs touching the `Lo` end and may replace `v`.
      foreach (var (ao, aq, ar) in new (char, int, int)[] { ('A', m, l), ('B', l, m) })      // varre as pontas pelas duas pontas da camada
      { List<int> @as; if (!d.TryGetValue(aq, out @as)) continue;
        foreach (int au in @as)
        { int av = b[au] == aq ? up[au] : b[au]; if (av == ar || av == aq) continue;         // descarta o trecho contíguo ao miolo
          // Example: core rho `r`=0.10, `s`=0.25; a side-A neighbour at rho 0.08 gives `ay`=0.02,
          // a side-B neighbour at 0.27 gives `ay`=0.02.
          double ax = RhoDe(au, av); double ay = ao == 'A' ? r - ax : ax - s;                 // acabamento da camada sobre o miolo
          // With `t`=0.15 and `maxAcabRel`=0.2, only offsets in (0.005, 0.03] count; a 0.05 offset
          // is treated as a separate wall, not a finish.
          if (ay <= 0.005 || ay > maxAcabRel * t) continue;                                 // nao eh offset do miolo
          // The neighbour's `Tlo`..`Thi` span must overlap at least `minCov` of the core span; for
          // a core from 0 to 4 that means 3.6 at the default 0.9.
          if (Math.Min(q, P.Thi[au]) - Math.Max(p, P.Tlo[au]) < minCov * (q - p)) continue; // base nao cobre o miolo
          // Only the thickest qualifying finish per side is kept.
          if (ao == 'A') { if (ay > w) { u = av; w = ay; } } else if (ay > x) { v = av; x = ay; } } }
      // Both faces are cut to the core's own `p`..`q` span, even when they lie on a finish line.
      double[] y = OnSeg(u, n, o, p); double[] z = OnSeg(u, n, o, q);                        // faces do miolo ESTENDIDAS até a mais externa
      double[] ab = OnSeg(v, n, o, p); double[] al = OnSeg(v, n, o, q);
      // `N` counts face lines: 2 for the core plus one per side where a finish was found; `Acab`
      // is the total finish thickness.
      e.Add(new Ext { A = new[] { PyRound(y[0], 3), PyRound(y[1], 3), PyRound(z[0], 3), PyRound(z[1], 3) },
           B = new[] { PyRound(ab[0], 3), PyRound(ab[1], 3), PyRound(al[0], 3), PyRound(al[1], 3) },
           N = 2 + (w > 0 ? 1 : 0) + (x > 0 ? 1 : 0), Acab = PyRound(w + x, 3) }); }
    return e;
}
// ================================================================ FX3 · costura (CMA tipo B)
// Liga paredes firmes de eixo colinear separadas por uma lacuna curta (abertura) com uma parede de
// costura; depois estende as faces das firmes até as paredes perpendiculares que tocam suas pontas.
public static void Costura(Res res, Lin M, double ox, double oy)
{
    var paredes = res.Paredes;
    var fs = new HashSet<int>(res.Firmes);
    // Only walls listed in `res.Firmes` that also have `SementeLimpa` set take part.
    var firm = paredes.Where(p => fs.Contains(p.Id) && p.SementeLimpa).ToList();
    if (firm.Count < 2 || M == null || M.N == 0) return;
    var T = new LinhasCost(M, ox, oy);
    int n = firm.Count;
    // Axes are cloned so later arithmetic never touches the stored arrays; a zero-length axis gets
    // the unit direction (1, 0) and `L` = 0.
    var ax = firm.Select(p => (double[])p.Eixo.Clone()).ToList();
    var U = new double[n][];
    var L = new double[n];
    for (int p2 = 0; p2 < n; p2++)
    { double dx = ax[p2][2] - ax[p2][0], dy = ax[p2][3] - ax[p2][1], nm = Hypot(dx, dy);
      if (nm > 1e-9) { U[p2] = new[] { dx / nm, dy / nm }; }
      else { U[p2] = new[] { 1.0, 0.0 }; }
      L[p2] = nm; }
    var e = firm.Select(p => p.EspessuraM).ToArray();
    var novas = new List<PW>();
    var juntadas = new HashSet<(int, int)>();
    // varredura dos pares: colineares, mesma espessura, alinhados e com lacuna entre 0.03 e 2.0 m
    for (int ai = 0; ai < n; ai++) for (int bi = 0; bi < n; bi++)
    {
        if (ai == bi || juntadas.Contains((bi, ai))) continue;  // par ja costurado na ordem inversa
        // Cross product of unit directions, i.e. the sine of the angle; above 0.02 (about 1.1°)
        // the pair is not collinear.
        if (Math.Abs(U[ai][0] * U[bi][1] - U[ai][1] * U[bi][0]) > 0.02) continue;
        if (Math.Abs(e[ai] - e[bi]) > 0.03) continue;
        double nx = -U[ai][1], ny = U[ai][0];                    // normal de ai
        // Both endpoints of `bi` must lie within 0.03 of the infinite line through `ai`'s axis.
        double off = Math.Max(Math.Abs((ax[bi][0] - ax[ai][0]) * nx + (ax[bi][1] - ax[ai][1]) * ny),
                              Math.Abs((ax[bi][2] - ax[ai][0]) * nx + (ax[bi][3] - ax[ai][1]) * ny));
        if (off > 0.03) continue;
        // Projection of `ai`'s end onto its own direction, which is its length; `ti1` is where the
        // gap starts.
        double t0 = (ax[ai][2] - ax[ai][0]) * U[ai][0] + (ax[ai][3] - ax[ai][1]) * U[ai][1];
        double ti1 = Math.Max(0.0, t0);
        double tj0 = Math.Min(
            (ax[bi][0] - ax[ai][0]) * U[ai][0] + (ax[bi][1] - ax[ai][1]) * U[ai][1],
            (ax[bi][2] - ax[ai][0]) * U[ai][0] + (ax[bi][3] - ax[ai][1]) * U[ai][1]);
        // Example: `ai` from (0,0) to (3,0) and `bi` from (4,0) to (6,0) give `ti1`=3, `tj0`=4,
        // `ggap`=1, which is accepted; `bi` lying behind `ai`'s end gives a negative gap and is
        // skipped.
        double ggap = tj0 - ti1;
        if (!(0.03 < ggap && ggap <= 2.0)) continue;            // candidata a emenda
        // gate de cobertura: as DUAS faces precisam estar cobertas na lacuna (ti1, tj0)
        double[] fA = (double[])firm[ai].FaceA.Clone(), fB = (double[])firm[ai].FaceB.Clone();
        bool completa = true;
        foreach (double[] f in new[] { fA, fB })
        { double tf = (ax[ai][0] - f[0]) * U[ai][0] + (ax[ai][1] - f[1]) * U[ai][1];
          // Each face must reach at least 0.8 on the value `T.Coberto` returns over the gap
          // interval; one failing face rejects the pair.
          var cov = T.Coberto(f[0], f[1], U[ai][0], U[ai][1], tf + ti1, tf + tj0, out _);
          if (cov < 0.8) { completa = false; break; } }
        if (!completa) continue;
        // The ordered pair is recorded so the reversed pair is skipped later in the scan.
        juntadas.Add((ai, bi));
        // The seam wall copies thickness, region and layers from `ai`, spans exactly the gap, and
        // takes the lower confidence of the two walls; `Id` -1 is replaced before the walls are
        // appended.
        var nova = new PW
        {
            Id = -1, Regiao = firm[ai].Regiao,
            EspessuraM = firm[ai].EspessuraM, ComprimentoM = Arredonda(ggap),
            Eixo = new[] { Arredonda(ax[ai][0] + U[ai][0] * ti1), Arredonda(ax[ai][1] + U[ai][1] * ti1),
                           Arredonda(ax[ai][0] + U[ai][0] * tj0), Arredonda(ax[ai][1] + U[ai][1] * tj0) },
            FaceA = PCord(fA, ax, U, ai, ti1, tj0), FaceB = PCord(fB, ax, U, ai, ti1, tj0),
            LinhasDeFace = 2, AcabamentoM = 0.0, Camadas = new List<string>(firm[ai].Camadas),
            Confianca = PyRound(Math.Min(firm[ai].Confianca, firm[bi].Confianca), 2),
            SementeLimpa = false, Tipo = "parede", Subtipo = "costura",
            Curto = false,
            Divisa = false, Evid = null
        };
        // núcleo e envelope externo = faces gráficas
        nova.FaceNucA = nova.FaceA; nova.FaceNucB = nova.FaceB;
        nova.FaceExtA = nova.FaceA; nova.FaceExtB = nova.FaceB;
        novas.Add(nova);
    }

    // ---- estende as faces das firmes até as paredes perpendiculares que encostam nas suas pontas
    for (int d1 = 0; d1 < n; d1++)
    {
        var p = firm[d1];
        double[] fA = (double[])p.FaceA.Clone(), fB = (double[])p.FaceB.Clone();
        for (int ponta = 0; ponta < 2; ponta++)
        {
            // `ponta` 0 is the axis start and 1 is the axis end.
            double px = ax[d1][2 * ponta], py = ax[d1][2 * ponta + 1];
            // The sign makes (`ux`, `uy`) point away from the wall at the chosen end.
            double sg = ponta == 1 ? 1 : -1;
            double ux = U[d1][0] * sg, uy = U[d1][1] * sg;                      // para fora da ponta
            double alcance = 0.0;
            for (int o = 0; o < n; o++)
            {
                // A dot product of unit directions up to 0.1 (about 84° or more between axes)
                // counts as perpendicular.
                if (o == d1 || Math.Abs(U[d1][0] * U[o][0] + U[d1][1] * U[o][1]) > 0.1) continue; // só perpendiculares
                double qx = -U[o][1], qy = U[o][0];
                double den = ux * qx + uy * qy;
                if (Math.Abs(den) < 1e-6) continue;
                // Signed distance along the outward ray from the wall end to the other wall's axis
                // line; `den` is the cosine between ray and that line's normal.
                double dist = ((ax[o][0] - px) * qx + (ax[o][1] - py) * qy) / den;   // até o eixo da outra
                // The other axis may sit slightly behind the end (half its thickness plus 0.02) or
                // up to half its thickness plus 0.8 ahead.
                if (!(-e[o] / 2.0 - 0.02 < dist && dist <= e[o] / 2.0 + 0.8)) continue;
                double hx = px + ux * dist, hy = py + uy * dist;
                double tl = (hx - ax[o][0]) * U[o][0] + (hy - ax[o][1]) * U[o][1];
                // The hit point must fall on the other wall's axis, widened by half this wall's
                // thickness plus 0.05 at each end; example: `dist` 0.3 and `e[o]` 0.2 give a reach
                // of 0.4, the far face of that wall.
                if (-e[d1] / 2.0 - 0.05 <= tl && tl <= L[o] + e[d1] / 2.0 + 0.05)
                    alcance = Math.Max(alcance, dist + e[o] / 2.0);             // até a face de trás da outra
            }
            // No perpendicular wall near this end, so its faces are left as they are.
            if (alcance <= 0.01) continue;
            for (int lado = 0; lado < 2; lado++)
            {
                double[] fc = lado == 0 ? fA : fB;
                double s0 = (fc[0] - px) * ux + (fc[1] - py) * uy;
                // Picks the face endpoint lying farther out along the outward direction; that
                // endpoint is the one moved.
                int ch = (fc[2] - px) * ux + (fc[3] - py) * uy > s0 ? 1 : 0;   // ponta da face do lado de fora
                double cx = fc[2 * ch], cy = fc[2 * ch + 1];
                // Remaining distance from that face corner to the reach; 0.02 or less is ignored.
                double falta = alcance - ((cx - px) * ux + (cy - py) * uy);
                if (falta <= 0.02) continue;
                // Only the per-sample coverage flags are used here, sampled along the missing
                // stretch.
                T.Coberto(cx, cy, ux, uy, 0.0, falta, out bool[] cob);
                int cr = 0;
                while (cr < cob.Length && (cob[cr] || cr + 1 < cob.Length && cob[cr + 1])) cr++;   // trecho coberto contínuo (tolera uma falha)
                // Covered share of the stretch: 4 of 6 samples over `falta` 0.6 gives `ext` 0.4.
                double ext = cr * falta / Math.Max(cob.Length, 1);
                if (ext < 0.03) continue;
                double nxp = cx + ux * ext, nyp = cy + uy * ext;
                var nf = (double[])fc.Clone();
                nf[2 * ch] = Arredonda(nxp); nf[2 * ch + 1] = Arredonda(nyp);
                var arred = nf.Select(Arredonda).ToArray();
                // The stored face gets rounded values, while the local copy keeps unrounded ones
                // so the other end of the same wall builds on the extended face.
                if (lado == 0) p.FaceA = arred; else p.FaceB = arred;
                fc[2 * ch] = nxp; fc[2 * ch + 1] = nyp;
            }
        }
    }

    if (novas.Count > 0)
    { int nextId = paredes.Max(w => w.Id) + 1;
      for (int idx = 0; idx < novas.Count; idx++) novas[idx].Id = nextId + idx;
      paredes.AddRange(novas);
      res.Firmes.AddRange(novas.Select(w => w.Id)); }
    // Summary text records how many seam walls were created, including zero.
    res.Costura = "emendas " + novas.Count;
}

// ================================================================ JuntaArcos
// funde arcos de mesmo centro e raio que se emendam pelas pontas
public static void JuntaArcos(Geo G, double tol = 0.1, double cm = 0.01)
{
    var m = G;
    // Fewer than two arcs leaves the arc arrays untouched.
    int nA = m.NA; if (nA < 2) return;
    var used = new bool[nA]; var T = new KdScipy(m.AX, m.AY);
    var ox = new List<double>(); var oy = new List<double>(); var orr = new List<double>(); var o0 = new List<double>(); var o1 = new List<double>(); var ol = new List<double>();
    void Emite(int i, double a0, double a1) { ox.Add(m.AX[i]); oy.Add(m.AY[i]); orr.Add(m.AR[i]); o0.Add(a0); o1.Add(a1); ol.Add(m.ALay[i]); }
    for (int i = 0; i < nA; i++)
    { if (used[i]) continue; double r_ = m.AR[i];
      // Candidates share the centre and radius of arc `i` within a relative tolerance `cm` (1% by
      // default) of its radius.
      var cand = T.Bola(m.AX[i], m.AY[i], cm * r_).Where(j => Math.Abs(m.AR[j] - r_) <= cm * r_).ToList();
      // A lone arc is emitted with its original angles.
      if (cand.Count < 2) { Emite(i, m.AA0[i], m.AA1[i]); used[i] = true; continue; }    // arco sem par: segue como está
      var a0 = new Dictionary<int, double>(); var a1 = new Dictionary<int, double>();
      // Start is reduced to 0..360 and sweep to (0, 360], a zero sweep meaning a full circle.
      foreach (int j in cand) { a0[j] = PyMod(m.AA0[j], 360); double s = PyMod(m.AA1[j] - m.AA0[j], 360); a1[j] = s == 0 ? 360 : s; }
      double T_ = Deg(tol);
      var nxt = new Dictionary<int, int>();
      // sucessor de cada arco: o que começa mais perto do seu fim (empate: menor índice)
      foreach (int ci in cand)
      { (double d, int j)? best = null; foreach (int j in cand) { if (j == ci) continue; double d = PyMod(a0[j] - (a0[ci] + a1[ci]), 360);
          // A gap of 359.999999 or more is a tiny overlap that wrapped around and is accepted like
          // a zero gap.
          if (d <= T_ || d >= 359.999999) if (best == null || d < best.Value.d || (d == best.Value.d && j < best.Value.j)) best = (d, j); }
        if (best != null) nxt[ci] = best.Value.j; }
      var temPai = new HashSet<int>(nxt.Values); var usados = new HashSet<int>();
      var seqs = new List<(double start, double total, List<int> idx)>();
      // Chains start only at arcs that are nobody's successor and extend until a successor is
      // missing or already taken.
      foreach (int ci in cand) if (!temPai.Contains(ci) && !usados.Contains(ci))
      { var idxs = new List<int> { ci }; usados.Add(ci); double total = a1[ci];
        while (nxt.ContainsKey(idxs[idxs.Count - 1]) && !usados.Contains(nxt[idxs[idxs.Count - 1]]))
        { int cur = idxs[idxs.Count - 1], nxtId = nxt[cur]; double gap = PyMod(a0[nxtId] - (a0[cur] + a1[cur]), 360); total += (gap >= 359.999999 ? gap - 360 : gap) + a1[nxtId]; idxs.Add(nxtId); usados.Add(nxtId); }
        seqs.Add((a0[ci], total, idxs)); }
      // Arcs left over, such as members of a closed cycle where every arc has a predecessor, are
      // emitted one by one.
      foreach (int ci in cand) if (!usados.Contains(ci)) { seqs.Add((a0[ci], a1[ci], new List<int> { ci })); usados.Add(ci); }
      // A chain keeps the centre, radius and layer of its first arc, and its sweep is capped at a
      // full turn.
      foreach (var s in seqs) Emite(s.idx[0], s.start, s.start + Math.Min(s.total, 360));
      foreach (int ci in cand) used[ci] = true; }
    // The arrays are replaced only at the end, so all reads above see the original arcs and `used`
    // stays indexed by them.
    m.AX = ox.ToArray(); m.AY = oy.ToArray(); m.AR = orr.ToArray(); m.AA0 = o0.ToArray(); m.AA1 = o1.ToArray(); m.ALay = ol.ToArray();
}

// arestas dos laços de hachura (fechados), sem as de comprimento nulo
public static void ArestasDeHachura(Geo G)
{
    var sX = new List<double>(); var sY = new List<double>(); var tX = new List<double>(); var tY = new List<double>();
    for (int lp = 0; lp < G.NLoops; lp++)
        for (int i = G.HOff[lp]; i < G.HOff[lp + 1]; i++)
        {
            // The last vertex of a loop connects back to the loop's first vertex, closing it.
            int j = i + 1 < G.HOff[lp + 1] ? i + 1 : G.HOff[lp];
            // Zero-length edges are dropped, and so are edges whose length is not a number.
            if (!(Hypot(G.HX[j] - G.HX[i], G.HY[j] - G.HY[i]) > 0)) continue;
            sX.Add(G.HX[i]); sY.Add(G.HY[i]); tX.Add(G.HX[j]); tY.Add(G.HY[j]);
        }
    // The segment arrays are replaced, not extended, so any segments already in `G` are lost.
    G.SX0 = sX.ToArray(); G.SY0 = sY.ToArray(); G.SX1 = tX.ToArray(); G.SY1 = tY.ToArray();
    // Hatch edges get layer 0 and width 0.
    G.SLay = new double[sX.Count]; G.SWid = new double[sX.Count];
}

public static void ComContornos(Geo G, double sc, double dmin, double dmax, List<string> log,
                                   out int nh, out int nw)
{
    nw = 0; nh = 0;
    // `A` fixes the original segment count so the width pass below ignores edges appended by the
    // ring pass.
    int A = G.NS;
    var oX0 = new List<double>(); var oY0 = new List<double>(); var oX1 = new List<double>(); var oY1 = new List<double>();
    // Index of the layer added at the end, since `Layers.Count` is read before `"(contorno)"` is
    // appended.
    double Lay = G.Layers.Count;
    int nLoops = G.NLoops;
    // aneis: calcula a area e perimetro de cada loop
    if (nLoops >= 1 && G.HX.Length > 0)
    { int NP = G.HX.Length;
      var nxt = new int[NP];
      // Successor index inside each loop, wrapping from the loop's last vertex to its first.
      for (int lp = 0; lp < nLoops; lp++) for (int i = G.HOff[lp]; i < G.HOff[lp + 1]; i++)
          nxt[i] = i + 1 < G.HOff[lp + 1] ? i + 1 : G.HOff[lp];
      var Xm = new double[NP]; var Ym = new double[NP];
      for (int i = 0; i < NP; i++) { Xm[i] = G.HX[i] * sc; Ym[i] = G.HY[i] * sc; }
      // area (shoelace) e perimetro somados por loop
      var cz_ = new double[NP];
      // Shoelace cross terms per vertex; summed over a loop and halved they give its area in
      // scaled units.
      for (int i = 0; i < NP; i++) cz_[i] = Xm[i] * Ym[nxt[i]] - Ym[i] * Xm[nxt[i]];
      var seg = new double[NP]; for (int i = 0; i < NP; i++) seg[i] = Hypot(Xm[nxt[i]] - Xm[i], Ym[nxt[i]] - Ym[i]);
      var Ar = new double[nLoops]; var perim = new double[nLoops];
      for (int lp = 0; lp < nLoops; lp++) {
          int b_ = G.HOff[lp], e_ = G.HOff[lp + 1];
          Ar[lp] = e_ > b_ ? Math.Abs(SumReduceAt(cz_, b_, e_)) / 2 : 0;
          perim[lp] = e_ > b_ ? SumReduceAt(seg, b_, e_) : 0; }
      var okL = new List<int>();
      // Loops with fewer than three vertices enclose no area and never become ring starts.
      for (int lp = 0; lp < nLoops; lp++) if (G.HOff[lp + 1] - G.HOff[lp] >= 3) okL.Add(lp);
      if (okL.Count > 60000) { // desvio declarado
          log.Add("contornos: mais de 60.000 lacos — o Python sorteia 60.000 (rng 0); aqui todos"); }
      // pontas das arestas existentes, para descartar aneis ja contornados por elas
      int k = G.NS; KdTree tsec = null;
      // Existing segment endpoints go into a k-d tree, starts in the first half and ends in the
      // second.
      if (k != 0) {
          var px = new double[2 * k]; var py = new double[2 * k];
          for (int s = 0; s < k; s++) { px[s] = G.SX0[s]; py[s] = G.SY0[s]; px[k + s] = G.SX1[s]; py[k + s] = G.SY1[s]; }
          tsec = new KdTree(px, py); }
      double r5 = CLASS_MIN_CORNER * dmin;
      var grupos_ori = GruposDeHachura(G, Ar, okL);
      foreach (var grupo in grupos_ori) {
          // Ring area is the outer loop's area minus the areas of the inner loops grouped with it.
          double A2 = Ar[grupo[0]]; for (int gi = 1; gi < grupo.Count; gi++) A2 -= Ar[grupo[gi]];
          double P = Np.Sum(grupo.Select(g_ => perim[g_]).ToArray());
          if (A2 <= 1e-9 || P <= 1e-9) continue;
          // For a thin band the area is about thickness times half the perimeter; a 5 by 0.2
          // rectangle gives 2 · 1 / 10.4 ≈ 0.192.
          double spine = (2.0 * A2 / P);           // espessura media do anel
          // Besides the thickness window, the area must be at least three squares of that
          // thickness, which rejects short stubby shapes.
          if (spine < dmin || spine > dmax || A2 < 3.0 * spine * spine) continue;
          // Groups of exactly two loops are skipped.
          if (grupo.Count == 2) continue;
          // forma de parede: lados longos (>= 2x espessura) somam ao menos metade do perimetro
          var lados = new List<double>();
          foreach (int li in grupo) for (int i = G.HOff[li]; i < G.HOff[li + 1]; i++) lados.Add(seg[i]);
          // Example: a 5 by 0.2 rectangle has sides of 5 adding up to 10 of its 10.4 perimeter, so
          // it passes.
          if (Np.Sum(lados.Where(v_ => v_ >= 2.0 * spine).ToArray()) < 0.5 * P) continue;
          if (tsec != null) {
              int dentro = 0, nca = 0;
              foreach (int li in grupo) for (int i = G.HOff[li]; i < G.HOff[li + 1]; i++)
                  { nca++; tsec.Nearest(G.HX[i], G.HY[i], out double dd, double.PositiveInfinity);
                    // `r5` is in scaled units, so it is divided by `sc` before comparing with
                    // drawing-unit distances.
                    if (dd <= r5 / sc) dentro++; }
              // When 75% or more of the ring's vertices sit near existing segment endpoints, the
              // ring is treated as already outlined.
              if (dentro / (double)nca >= 0.75) continue; }
          foreach (int li in grupo) { for (int i = G.HOff[li]; i < G.HOff[li + 1]; i++)
              { int j = i + 1 < G.HOff[li + 1] ? i + 1 : G.HOff[li];
                oX0.Add(G.HX[i]); oY0.Add(G.HY[i]); oX1.Add(G.HX[j]); oY1.Add(G.HY[j]); } }
          nh += 1; }
    }
    // hachuras com largura entre dmin e dmax: duas arestas paralelas ao eixo
    var idxH = new List<int>();
    // Width is compared in scaled units against the same `dmin`..`dmax` window.
    for (int kk = 0; kk < A; kk++) if (G.SWid[kk] * sc >= dmin && G.SWid[kk] * sc <= dmax) idxH.Add(kk);
    if (idxH.Count > 0)
    { foreach (int sign in new[] { 1, -1 }) foreach (int ii in idxH)
        { double dx = G.SX1[ii] - G.SX0[ii], dy_ = G.SY1[ii] - G.SY0[ii]; double dl = Math.Max(Hypot(dx, dy_), 1e-12);
          // Unit normal scaled to half the width; all +1 offset copies are added first, then all
          // -1 copies.
          double nxn = -dy_ / dl * G.SWid[ii] / 2.0; double nyn = dx / dl * G.SWid[ii] / 2.0;
          oX0.Add(G.SX0[ii] + sign * nxn); oY0.Add(G.SY0[ii] + sign * nyn); oX1.Add(G.SX1[ii] + sign * nxn); oY1.Add(G.SY1[ii] + sign * nyn); }
      // `nw` counts hatches, not edges; each hatch adds two edges.
      nw = idxH.Count; }
    int nc = oX0.Count;
    // With nothing to add, `G` is left unchanged and no layer is created.
    if (nc == 0) { nw = 0; nh = 0; return; }
    // acrescenta as arestas de contorno numa camada nova
    G.SX0 = G.SX0.Concat(oX0).ToArray(); G.SY0 = G.SY0.Concat(oY0).ToArray(); G.SX1 = G.SX1.Concat(oX1).ToArray(); G.SY1 = G.SY1.Concat(oY1).ToArray();
    G.SLay = G.SLay.Concat(Enumerable.Repeat(Lay, nc)).ToArray();
    G.SWid = G.SWid.Concat(new double[nc]).ToArray();
    G.Layers.Add("(contorno)");
}

// agrupa cada anel com os seguintes de mesma hachura, de area menor e contidos nele (aneis internos)
private static List<List<int>> GruposDeHachura(Geo G, double[] area, List<int> ids)
{
    // coordenadas de um laco
    double[] LX(int v) => G.HX.Skip(G.HOff[v]).Take(G.HOff[v + 1] - G.HOff[v]).ToArray();
    double[] LY(int x) => G.HY.Skip(G.HOff[x]).Take(G.HOff[x + 1] - G.HOff[x]).ToArray();
    int NL = G.NLoops;
    var layVEI = new bool[NL];
    // A loop is flagged when its first five `HInfo` values equal the previous loop's, i.e. it
    // continues the same hatch.
    if (G.HInfo.Length == NL && NL > 1)
        for (int i = 1; i < NL; i++) { bool ok = true; for (int c = 0; c < 5; c++) if (G.HInfo[i][c] != G.HInfo[i - 1][c]) { ok = false; break; } layVEI[i] = ok; }
    var consumed = new HashSet<int>(); var grupos = new List<List<int>>();
    // Starts are visited in the order of `ids`; loops already absorbed as inner rings are skipped.
    foreach (int start_ in ids) {
    int start = start_;
    if (consumed.Contains(start)) continue;
    var cur = new List<int> { start }; int k = start + 1;
    double[] gx = null, gy = null;
    // Absorption runs over consecutive loops only, stops at the first loop that fails, and caps a
    // group at 400 loops.
    while (k < NL && cur.Count < 400 && layVEI[k] && area[k] < area[start]) {
        if (gx == null) { gx = LX(start); gy = LY(start); }
        double rx = G.HX[G.HOff[k]], ry = G.HY[G.HOff[k]];
        bool dentro = false;
        // Cheap test first: the candidate's first vertex must lie in the start loop's bounding
        // box.
        if (G.HOff[k + 1] - G.HOff[k] >= 3 && gx.Min() <= rx && rx <= gx.Max() && gy.Min() <= ry && ry <= gy.Max()
              && gx.Length >= 3)
        {
            var ax = LX(k); var ay = LY(k);
            // Both loops need nonzero area before an interior point of the candidate is tested
            // against the start ring.
            if (Math.Abs(Geom.AreaAssinada(ax, ay)) > 0 && Math.Abs(Geom.AreaAssinada(gx, gy)) > 0)
            {
                Geom.PontoInterior(ax, ay, out double px, out double py);
                dentro = Geom.DentroAnel(gx, gy, px, py);
            }
        }
        if (!dentro) break;
        cur.Add(k); consumed.Add(k); k++;
    }
    grupos.Add(cur); }
    return grupos;
}
/// <summary>
/// Cumulative Poisson probability of at most `k` events with mean `lam`, summing `e^-lam·lam^i/i!`;
/// for `k`=1 and `lam`=2 it gives 3·e^-2 ≈ 0.406.
/// </summary>
private static double Cdf(int k, double lam) { double s = 0, term = Math.Exp(-lam); for (int i = 0; i < k + 1; i++) { s += term; term *= lam / (i + 1); } return s; }
}
}
