/*
 * Holds the data records used by the wall-dimensioning code, plus two geometry helpers. Poli is a
 * polygon with an outer ring and hole rings. Calcula fills its area, perimeter, centroid and
 * bounding box, and Contem, Dist and the other queries use those values. IndiceSeg puts a set of
 * segments into a uniform grid so that AlgumaCruza only tests the segments near a query polygon.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas.Paredes;

internal sealed class Reg
{
    public int Id;
    public int[] Idx;
    public int N, NDoors, Anch, Vaos;
    public double Length, MeanLen, Bal, Junc;
    public double SLen, SBal, SJunc, Geo;
    public double Phi, Aberturas;
    public bool Keep = true; public string Motivo;
    public double[] Bbox; public bool Baixa;
    public double LlrPortas;
    public double Plan;
    public double Sim;
}

internal sealed class W
{
    public int Id, Regiao, Gi, Lay0, Lay1;
    public double Espessura, Comprimento, Conf, Escore;
    public bool Seed;
    public string Ev;
    public EvidenciaV5 EvidenciaV5;
    public bool Keep = true;
    public string Tipo = "parede";
}

internal sealed class EvidenciaV5
{
    public double Tipica;
    public string Comodo;
    public int Juncoes;
    public int Continua;
    public bool Encostado;
    public string Padrao;
    public string V4;
    public string Vao = "";
}

internal sealed class Poli
{
    public double[] SX, SY;
    public List<double[]> HX = new(), HY = new();
    public double Area, Perimetro, Cx, Cy;
    public double BX0, BY0, BX1, BY1;

    /// <summary>
    /// Works out area-weighted centroid sums for the outer ring and subtracts each hole. For
    /// example, an outer square of area 4 centred at (1,1) with a hole of area 1 centred at
    /// (0.5,0.5) gives area 3 and Cx = (4−0.5)/3 ≈ 1.167. Hole perimeters are added. Must run
    /// before Contem, which reads the bounding box.
    /// </summary>
    public void Calcula()
    {
        double ar = Geom.AreaAssinada(SX, SY); double sx = 0, sy = 0;
        Geom.CentroideAnel(SX, SY, out var mx, out var my);
        double ap = Math.Abs(ar); sx = mx * ap; sy = my * ap;
        double area = ap, per = Geom.Perim(SX, SY);
        for (int k = 0; k < HX.Count; k++)
        {
            double ah = Math.Abs(Geom.AreaAssinada(HX[k], HY[k]));
            Geom.CentroideAnel(HX[k], HY[k], out var kx, out var ky);
            area -= ah; sx -= kx * ah; sy -= ky * ah; per += Geom.Perim(HX[k], HY[k]);
        }
        // If holes leave no positive area, the centroid falls back to the outer ring's centroid so
        // it never divides by zero.
        Area = area; Perimetro = per; Cx = area > 0 ? sx / area : mx; Cy = area > 0 ? sy / area : my;
        // The box comes from the outer ring only, since holes lie inside it. Min throws when SX is
        // empty.
        BX0 = SX.Min(); BX1 = SX.Max(); BY0 = SY.Min(); BY1 = SY.Max();
    }
    public bool Contem(double x, double y)
    {
        // A cheap box test rejects far points before the ring tests. The box is all zero until
        // Calcula has run.
        if (x < BX0 || x > BX1 || y < BY0 || y > BY1) return false;
        if (!Geom.DentroAnel(SX, SY, x, y)) return false;
        for (int k = 0; k < HX.Count; k++)
            if (Geom.DentroAnel(HX[k], HY[k], x, y)) return false;
        return true;
    }
    public double Dist(double x, double y)
    {
        // Inside points get 0. Otherwise the result is the nearest distance to the outer ring or
        // to any hole ring.
        if (Contem(x, y)) return 0;
        double d = Geom.DistPontoAnel(SX, SY, x, y);
        for (int k = 0; k < HX.Count; k++) d = Math.Min(d, Geom.DistPontoAnel(HX[k], HY[k], x, y));
        return d;
    }
    public double DistExteriorSeg(double x0, double y0, double x1, double y1)
    {
        int n = SX.Length; double d = double.PositiveInfinity;
        for (int i = 0; i < n; i++)
        {
            // The modulo joins the last vertex back to the first. With no vertices the result
            // stays infinite.
            int j = (i + 1) % n;
            d = Math.Min(d, Geom.DistSegSeg(SX[i], SY[i], SX[j], SY[j], x0, y0, x1, y1));
        }
        return d;
    }
    public double DistExteriorPonto(double x, double y)
        => Geom.DistPontoAnel(SX, SY, x, y);

    // Retângulo de área mínima circunscrito ao polígono (giro sobre as arestas do
    // fecho convexo).
    public void RetanguloMinimo(out double e1, out double e2)
    {
        var F = Geom.Fecho(SX, SY);
        int nf = F.Count; e1 = e2 = 0;
        // A hull of two points gives only a length. Fewer than two points leaves both sides at 0.
        if (nf < 3) { if (nf == 2) { e1 = Np.Hypot(F[1].Item1 - F[0].Item1, F[1].Item2 - F[0].Item2); e2 = 0; } return; }
        double best = double.PositiveInfinity;
        for (int ii = 0; ii < nf; ii++)
        {
            var (ax, ay) = F[ii]; var (bx, by) = F[(ii + 1) % nf];
            double L = Np.Hypot(bx - ax, by - ay); if (L <= 0) continue;
            double ex = (bx - ax) / L, ey = (by - ay) / L;
            double u0 = double.PositiveInfinity, u1 = double.NegativeInfinity, v0 = double.PositiveInfinity, v1 = double.NegativeInfinity;
            foreach (var (px, py) in F)
            {
                // u is the projection along the current hull edge and v is the projection
                // perpendicular to it, so u1−u0 and v1−v0 are the rectangle's sides.
                double u = (px - ax) * ex + (py - ay) * ey, v = -(px - ax) * ey + (py - ay) * ex;
                u0 = Math.Min(u0, u); u1 = Math.Max(u1, u);
                v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
            }
            double area = (u1 - u0) * (v1 - v0);
            // e1 is the side along the winning edge, not necessarily the longer one. For a 2×2
            // square both are 2.
            if (area < best) { best = area; e1 = (u1 - u0); e2 = (v1 - v0); }
        }
    }
}

internal sealed class IndiceSeg
{
    readonly double[] X0, Y0, X1, Y1; readonly double h, gx0, gy0; readonly int nx, ny;
    readonly List<int>[] cel;
    readonly List<int> grandes = new();
    public IndiceSeg(Lin M)
    {
        X0 = M.X0; Y0 = M.Y0; X1 = M.X1; Y1 = M.Y1; int n = M.N;
        double x0 = double.PositiveInfinity, y0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y1 = double.NegativeInfinity;
        for (int i = 0; i < n; i++) { x0 = Math.Min(x0, Math.Min(X0[i], X1[i])); x1 = Math.Max(x1, Math.Max(X0[i], X1[i])); y0 = Math.Min(y0, Math.Min(Y0[i], Y1[i])); y1 = Math.Max(y1, Math.Max(Y0[i], Y1[i])); }
        // With no segments the grid still covers a unit box, so it has cells.
        if (n == 0) { x0 = y0 = 0; x1 = y1 = 1; }
        // Cell size is the largest extent divided by 512, with a floor of 0.5. For example, an
        // extent of 1000 gives h ≈ 1.953 and 513 cells per axis.
        h = Math.Max(Math.Max(x1 - x0, y1 - y0) / 512.0, 0.5); gx0 = x0; gy0 = y0;
        nx = (int)((x1 - x0) / h) + 1; ny = (int)((y1 - y0) / h) + 1;
        cel = new List<int>[nx * ny];
        for (int i = 0; i < n; i++)
        {
            int a = (int)((Math.Min(X0[i], X1[i]) - gx0) / h), b = (int)((Math.Max(X0[i], X1[i]) - gx0) / h);
            int c = (int)((Math.Min(Y0[i], Y1[i]) - gy0) / h), d = (int)((Math.Max(Y0[i], Y1[i]) - gy0) / h);
            // A segment whose box spans more than 64 cells, such as 10×7 = 70, goes into grandes
            // instead of the cells. Every query then tests it directly.
            if ((long)(b - a + 1) * (d - c + 1) > 64) { grandes.Add(i); continue; }
            for (int u = a; u <= b; u++)
                for (int v = c; v <= d; v++)
                {
                    int p = v * nx + u;
                    if (cel[p] == null) cel[p] = new List<int>();
                    cel[p].Add(i);
                }
        }
    }
    public bool AlgumaCruza(double[] px, double[] py)
    {
        double bx0 = px.Min(), bx1 = px.Max(), by0 = py.Min(), by1 = py.Max();
        foreach (int i in grandes)
            if (Geom.SegToca(X0[i], Y0[i], X1[i], Y1[i], px, py)) return true;
        // The query box is clamped to the grid. A polygon wholly outside it gives an empty range,
        // so only grandes is tested.
        int ix0 = Math.Max(0, (int)((bx0 - gx0) / h)), ix1 = Math.Min(nx - 1, (int)((bx1 - gx0) / h));
        int iy0 = Math.Max(0, (int)((by0 - gy0) / h)), iy1 = Math.Min(ny - 1, (int)((by1 - gy0) / h));
        for (int u = ix0; u <= ix1; u++)
            for (int v = iy0; v <= iy1; v++)
            {
                var lst = cel[v * nx + u]; if (lst == null) continue;
                // A segment listed in several cells may be tested more than once. The method
                // returns at the first hit.
                foreach (int i in lst)
                    if (Geom.SegToca(X0[i], Y0[i], X1[i], Y1[i], px, py)) return true;
            }
        return false;
    }
}
