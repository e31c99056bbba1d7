/*
 * Works out where a tag rectangle and its leader can sit around each entry's body in a Revit view,
 * using 2D UV geometry. Element boxes are clipped against the view's section box, and the visible
 * corners are projected to UV rectangles that become obstacles. Obstacle centres feed an
 * area-weighted density field, and segment tests check leaders against other segments and against
 * rotated rectangles. Candidate tag positions are generated in distance bands around the body and
 * scored against obstacles and neighbouring targets, then leader anchor points on the target are
 * chosen. ConstruirMapaDensidade reads _obstaculos, so it must run after the obstacles are filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.Acesso;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // ------------------------------------------------------------------
        // ClipSegmentoVisivel e dependências da caixa de corte
        // ------------------------------------------------------------------

        private List<XYZ> PontosVisiveisDaCaixa(XYZ[] c8)
        {
            // Capacity 48 covers the worst case: 12 cube edges from each of the two boxes, with
            // two clipped endpoints per edge.
            List<XYZ> vis = new List<XYZ>(48);

            // With no section box, nothing can cut the element away, so all eight corners count as
            // visible.
            if (_sectionBox == null || _sbTransform == null)
            {
                vis.AddRange(c8);
                return vis;
            }

            // First pass: each edge of the element box is clipped by ClipSegmentoVisivel, and only
            // the parts it reports as kept are added.
            for (int k = 0; k < ARESTAS_CUBO.GetLength(0); k++)
            {
                XYZ ca, cb;
                if (ClipSegmentoVisivel(c8[ARESTAS_CUBO[k, 0]], c8[ARESTAS_CUBO[k, 1]], out ca, out cb))
                {
                    vis.Add(ca);
                    vis.Add(cb);
                }
            }

            // Second pass: edges of the section box are clipped to the element's axis-aligned
            // extent. This catches visible extent that the first pass misses, for example a
            // section box that lies wholly inside a large element box, where no element edge
            // survives.
            double[] lo, hi;
            AabbDosCantos(c8, out lo, out hi);
            XYZ[] cl = CantosDaCaixaDeCorte();
            for (int k = 0; k < ARESTAS_CUBO.GetLength(0); k++)
            {
                XYZ ca, cb;
                if (ClipNaAabb(cl[ARESTAS_CUBO[k, 0]], cl[ARESTAS_CUBO[k, 1]], lo, hi, out ca, out cb))
                {
                    vis.Add(ca);
                    vis.Add(cb);
                }
            }
            return vis;
        }

        /// <summary>
        /// Corner order matches CantosDeBb (X varies fastest, then Y, then Z, so the index is x +
        /// 2y + 4z). ARESTAS_CUBO can therefore index both arrays the same way. Corners are mapped
        /// to model space through _sbTransform.
        /// </summary>
        private XYZ[] CantosDaCaixaDeCorte()
        {
            XYZ[] cl = new XYZ[8];
            int ic = 0;
            foreach (double z in new double[] { _sectionBox.Min.Z, _sectionBox.Max.Z })
            foreach (double y in new double[] { _sectionBox.Min.Y, _sectionBox.Max.Y })
            foreach (double x in new double[] { _sectionBox.Min.X, _sectionBox.Max.X })
                cl[ic++] = _sbTransform.OfPoint(new XYZ(x, y, z));
            return cl;
        }

        /// <summary>
        /// Plain componentwise min and max over the given points. Rotated boxes end up with a
        /// looser, axis-aligned envelope.
        /// </summary>
        private static void AabbDosCantos(XYZ[] c8, out double[] lo, out double[] hi)
        {
            double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue;
            double mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;
            foreach (XYZ p in c8)
            {
                if (p.X < mnx) mnx = p.X;
                if (p.X > mxx) mxx = p.X;
                if (p.Y < mny) mny = p.Y;
                if (p.Y > mxy) mxy = p.Y;
                if (p.Z < mnz) mnz = p.Z;
                if (p.Z > mxz) mxz = p.Z;
            }
            lo = new double[] { mnx, mny, mnz };
            hi = new double[] { mxx, mxy, mxz };
        }

        /// <summary>
        /// Slab clipping of segment a→b against the box, keeping the parameter t in [0,1]. Example:
        /// a=(0,0,0), b=(10,0,0), lo=(2,-1,-1), hi=(5,1,1). On X, t runs 0.2..0.5, and Y and Z are
        /// parallel and inside, so the result is (2,0,0)–(5,0,0).
        /// </summary>
        private static bool ClipNaAabb(XYZ a, XYZ b, double[] lo, double[] hi,
                                       out XYZ ca, out XYZ cb)
        {
            ca = a; cb = b;
            double tMin = 0.0, tMax = 1.0;
            double[] p0 = {a.X, a.Y, a.Z};
            double[] d0 = {b.X - a.X, b.Y - a.Y, b.Z - a.Z};
            for (int i = 0; i < 3; i++)
            {
                // On an axis where the segment does not move, there is no slab crossing to
                // compute. The segment is only rejected if it lies outside that slab by more than
                // LEADER_SEG_MIN_FT.
                if (Math.Abs(d0[i]) < 1e-12)
                {
                    if (p0[i] < lo[i] - LEADER_SEG_MIN_FT || p0[i] > hi[i] + LEADER_SEG_MIN_FT)
                        return false;
                    continue;
                }
                double t1 = (lo[i] - p0[i]) / d0[i];
                double t2 = (hi[i] - p0[i]) / d0[i];
                // Swapping handles negative directions, so t1 is always the entry parameter and t2
                // the exit.
                if (t1 > t2) { double tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tMin) tMin = t1;
                if (t2 < tMax) tMax = t2;
                // An empty [tMin, tMax] interval means the slabs do not overlap along the segment,
                // so nothing is inside.
                if (tMin > tMax) return false;
            }
            XYZ dir = b - a;
            ca = a + dir * tMin;
            cb = a + dir * tMax;
            return true;
        }

        /// <summary>
        /// bb.Transform is applied first, then the optional extra transform. Corners come out in
        /// the x + 2y + 4z order expected by ARESTAS_CUBO.
        /// </summary>
        private XYZ[] CantosDeBb(BoundingBoxXYZ bb, Transform extra)
        {
            Transform tr = bb.Transform;
            XYZ[] c8 = new XYZ[8];
            int ic = 0;
            foreach (double z in new double[] { bb.Min.Z, bb.Max.Z })
            foreach (double y in new double[] { bb.Min.Y, bb.Max.Y })
            foreach (double x in new double[] { bb.Min.X, bb.Max.X })
            {
                XYZ p = new XYZ(x, y, z);
                if (tr != null) p = tr.OfPoint(p);
                if (extra != null) p = extra.OfPoint(p);
                c8[ic++] = p;
            }
            return c8;
        }

        /// <summary>
        /// Returns null when the box is null or fully clipped away. Otherwise it returns the UV
        /// bounds of the visible points only, so parts outside the section box do not widen the
        /// rectangle.
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax)? BbParaUvRecortado(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            XYZ[] c8 = CantosDeBb(bb, null);
            List<XYZ> vis = PontosVisiveisDaCaixa(c8);
            if (vis.Count == 0) return null;

            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            foreach (XYZ p in vis)
            {
                var (u, v) = UvDePt(p);
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
                if (v < vMin) vMin = v;
                if (v > vMax) vMax = v;
            }
            return (uMin, vMin, uMax, vMax);
        }

        private bool ElementoVisivelNaVista(Element el,
                                            double uMin, double vMin, double uMax, double vMax,
                                            (double, double, double, double)? cropFiltro)
        {
            // If IsHidden throws, the exception is swallowed and the element is treated as not
            // hidden.
            try { if (el.IsHidden(_vista)) return false; } catch { }
            if (cropFiltro == null) return true;
            var cf = cropFiltro.Value;
            // cropFiltro is read as (uMin, vMin, uMax, vMax). The comparisons are strict, so a
            // rectangle that only touches the crop edge counts as outside.
            bool naVista = uMin < cf.Item3 && uMax > cf.Item1 &&
                           vMin < cf.Item4 && vMax > cf.Item2;
            return naVista;
        }

        private void AdicionarAabbSeVisivel(Element el,
                                            (double uMin, double vMin, double uMax, double vMax) r,
                                            (double, double, double, double)? cropFiltro,
                                            TipoObstaculo tipo = TipoObstaculo.ElementoFisico)
        {
            if (!ElementoVisivelNaVista(el, r.uMin, r.vMin, r.uMax, r.vMax, cropFiltro)) return;
            // Obstacles are recorded only after the visibility and crop test, so hidden or
            // off-crop elements never block tags.
            _obstaculos.Add(ObstaculoRect.FromAABB(r.uMin, r.vMin, r.uMax, r.vMax,
                Autodesk.Revit.DB.ElementIdCompat.ValorId(el.Id), tipo));
        }

        private bool ObbDentroDoCrop(ObstaculoRect o, (double, double, double, double)? cropFiltro)
        {
            if (cropFiltro == null) return true;
            // Computes the half-extents of the axis-aligned envelope of the rotated rectangle.
            // Example: hU=2, hV=1 at 90° (cos 0, sin 1) gives halfX=1 and halfY=2. Absolute values
            // make the result the same for any sign of the angle.
            double ca = Math.Abs(o.cosA), sa = Math.Abs(o.sinA);
            double halfX = o.hU * ca + o.hV * sa;
            double halfY = o.hU * sa + o.hV * ca;
            var cf = cropFiltro.Value;
            return o.cU + halfX > cf.Item1 && o.cU - halfX < cf.Item3 &&
                   o.cV + halfY > cf.Item2 && o.cV - halfY < cf.Item4;
        }

        // ------------------------------------------------------------------
        // Mapa de densidade de ancoragem (Eng. Det.)
        // ------------------------------------------------------------------

        private void ConstruirMapaDensidade()
        {
            // The list is recreated on every call, so a density query made before obstacles exist
            // sees an empty field and returns 0.
            _pontosDensidade = new List<PontoDensidade>();
            if (_obstaculos == null || _obstaculos.Count == 0) return;

            // MmP(1.0) is the size of one millimetre in UV units and serves as the divisor that
            // turns UV lengths into millimetres. A near-zero value would make the divisions blow
            // up, so the map stays empty.
            double umMm = MmP(1.0);
            if (umMm < 1e-12) return;

            foreach (ObstaculoRect o in _obstaculos)
            {
                try
                {
                    // The weight is the obstacle's full area in mm². Example: hU equal to 5 mm and
                    // hV equal to 2 mm gives 10×4 = 40 mm². Zero, NaN or infinite areas are
                    // skipped, and large ones are capped at DENS_PESO_MAX_MM2 so a single big
                    // element cannot dominate the field.
                    double areaFisicaMm2 = (2.0 * o.hU / umMm) * (2.0 * o.hV / umMm);
                    if (areaFisicaMm2 <= 0 || double.IsNaN(areaFisicaMm2) || double.IsInfinity(areaFisicaMm2)) continue;
                    if (areaFisicaMm2 > DENS_PESO_MAX_MM2) areaFisicaMm2 = DENS_PESO_MAX_MM2;
                    _pontosDensidade.Add(new PontoDensidade { u = o.cU, v = o.cV, w = areaFisicaMm2, id = o.id });
                }
                catch { /* obstáculo com bbox inválido — ignorar */ }
            }
        }

        /// <summary>
        /// Sums w / (d² + 25) over all density points, with d measured in millimetres. The 25 mm²
        /// term keeps the value finite at d=0. Example: w=40 at 5 mm gives 40/50 = 0.8, while
        /// directly on top it gives 1.6. Ids in ignorarIds, such as the element being tagged, are
        /// left out.
        /// </summary>
        private double DensidadeEm(double u, double v, HashSet<long> ignorarIds = null)
        {
            if (_pontosDensidade == null || _pontosDensidade.Count == 0) return 0.0;

            double umMm = MmP(1.0);
            if (umMm < 1e-12) return 0.0;

            double soma = 0.0;
            foreach (PontoDensidade p in _pontosDensidade)
            {
                if (ignorarIds != null && ignorarIds.Contains(p.id)) continue;
                double dU = (u - p.u) / umMm;
                double dV = (v - p.v) / umMm;
                double d2 = dU * dU + dV * dV;
                soma += p.w / (d2 + 25.0);
            }
            return soma;
        }

        private double DensidadeNormalizada(double u, double v, HashSet<long> ignorarIds = null)
        {
            double bruta = DensidadeEm(u, v, ignorarIds);
            if (bruta <= 0) return 0.0;
            // Maps the raw sum into [0,1) with bruta/(bruta+K). The result is 0.5 when the raw
            // density equals DENS_K and approaches 1 as density grows.
            return bruta / (bruta + DENS_K);
        }

        private int PontosDensidadeScore(double u, double v, HashSet<long> ignorarIds = null)
        {
            // Scales the normalized density to an integer penalty from 0 to 4. Example: 0.6×4 =
            // 2.4 rounds to 2.
            return (int)Math.Round(4.0 * DensidadeNormalizada(u, v, ignorarIds));
        }

        // ------------------------------------------------------------------
        // Cruzamento de segmento (Eng. Det.)
        // ------------------------------------------------------------------

        private static (double, double) CotoveloLeaderUv(double uTag, double vTag,
                                     double uEl, double vEl, bool leaderVertical)
        {
            // Returns the corner point of a two-leg orthogonal leader between the tag at (uTag,
            // vTag) and the element at (uEl, vEl). leaderVertical chooses which leg comes first.
            if (!leaderVertical) return (uEl, vTag);   // vira primeiro a vertical
            return (uTag, vEl);                        // vira primeiro a horizontal
        }

        private static bool SegmentosSeCruzamUv(double aU, double aV, double bU, double bV,
                                    double cU, double cV, double dU, double dV)
        {
            // Segments shorter than LEADER_SEG_MIN_FT in both axes are treated as points and never
            // reported as crossing.
            if (Math.Abs(bU - aU) < LEADER_SEG_MIN_FT && Math.Abs(bV - aV) < LEADER_SEG_MIN_FT) return false;
            if (Math.Abs(dU - cU) < LEADER_SEG_MIN_FT && Math.Abs(dV - cV) < LEADER_SEG_MIN_FT) return false;

            // d1 and d2 are the sides of a and b relative to line cd, and d3 and d4 the sides of c
            // and d relative to line ab. A proper crossing needs strictly opposite signs in both
            // pairs.
            double d1 = Cruz(cU, cV, dU, dV, aU, aV);
            double d2 = Cruz(cU, cV, dU, dV, bU, bV);
            double d3 = Cruz(aU, aV, bU, bV, cU, cV);
            double d4 = Cruz(aU, aV, bU, bV, dU, dV);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;
            // Collinear and touching cases: a zero cross product plus the endpoint falling inside
            // the other segment's tolerance-padded box counts as a crossing, so endpoints lying on
            // a segment are detected.
            if (Math.Abs(d1) < 1e-12 && NoSegmento(cU, cV, dU, dV, aU, aV)) return true;
            if (Math.Abs(d2) < 1e-12 && NoSegmento(cU, cV, dU, dV, bU, bV)) return true;
            if (Math.Abs(d3) < 1e-12 && NoSegmento(aU, aV, bU, bV, cU, cV)) return true;
            if (Math.Abs(d4) < 1e-12 && NoSegmento(aU, aV, bU, bV, dU, dV)) return true;
            return false;
        }

        /// <summary>
        /// Twice the signed area of the triangle p1, p2, p3. It is positive when p3 is to the left
        /// of p1→p2, negative to the right, and zero when collinear.
        /// </summary>
        private static double Cruz(double p1U, double p1V, double p2U, double p2V,
                                   double p3U, double p3V)
        {
            return (p2U - p1U) * (p3V - p1V) - (p2V - p1V) * (p3U - p1U);
        }

        /// <summary>
        /// Only a bounding-box check padded by LEADER_SEG_MIN_FT. It is meaningful only after the
        /// caller has established collinearity.
        /// </summary>
        private static bool NoSegmento(double p1U, double p1V, double p2U, double p2V,
                                       double p3U, double p3V)
        {
            return p3U >= Math.Min(p1U, p2U) - LEADER_SEG_MIN_FT &&
                   p3U <= Math.Max(p1U, p2U) + LEADER_SEG_MIN_FT &&
                   p3V >= Math.Min(p1V, p2V) - LEADER_SEG_MIN_FT &&
                   p3V <= Math.Max(p1V, p2V) + LEADER_SEG_MIN_FT;
        }

        private static bool SegmentoCruzaAabbUv(double aU, double aV, double bU, double bV,
                                                double uMin, double vMin, double uMax, double vMax)
        {
            // An endpoint strictly inside the rectangle catches segments that lie entirely inside,
            // which cross no edge.
            if (aU > uMin && aU < uMax && aV > vMin && aV < vMax) return true;
            if (bU > uMin && bU < uMax && bV > vMin && bV < vMax) return true;
            // The four edges are tested in order: bottom, right, top, left.
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMin, vMin, uMax, vMin)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMax, vMin, uMax, vMax)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMax, vMax, uMin, vMax)) return true;
            if (SegmentosSeCruzamUv(aU, aV, bU, bV, uMin, vMax, uMin, vMin)) return true;
            return false;
        }

        private static bool SegmentoCruzaObstaculoUv(double aU, double aV, double bU, double bV,
                                                     ObstaculoRect ob)
        {
            // Only an exactly zero sinA takes the axis-aligned shortcut. Any rotation, however
            // small, goes through the local-frame transform.
            if (ob.sinA == 0.0)
                return SegmentoCruzaAabbUv(aU, aV, bU, bV,
                    ob.cU - ob.hU, ob.cV - ob.hV, ob.cU + ob.hU, ob.cV + ob.hV);

            // Rotates both endpoints by minus the obstacle angle about its centre. The obstacle
            // then becomes the box ±hU, ±hV, and the axis-aligned test can be reused.
            double dxA = aU - ob.cU, dyA = aV - ob.cV;
            double dxB = bU - ob.cU, dyB = bV - ob.cV;
            double locAx =  dxA * ob.cosA + dyA * ob.sinA;
            double locAy = -dxA * ob.sinA + dyA * ob.cosA;
            double locBx =  dxB * ob.cosA + dyB * ob.sinA;
            double locBy = -dxB * ob.sinA + dyB * ob.cosA;
            return SegmentoCruzaAabbUv(locAx, locAy, locBx, locBy,
                                       -ob.hU, -ob.hV, ob.hU, ob.hV);
        }

        // ------------------------------------------------------------------
        // Segmentos paralelos sobrepostos
        // ------------------------------------------------------------------

        private bool SegmentosParalelosColados(double a0U, double a0V, double a1U, double a1V,
                                       double b0U, double b0V, double b1U, double b1V)
        {
            // Both tolerances are converted from millimetres: up to 1 mm of slope still counts as
            // axis-aligned, and segments, and their overlap, must exceed 2 mm.
            double tol = MmP(1.0);
            double olapMinPes = MmP(2.0);

            // Despite the names, the last two flags describe segment b. Diagonal or very short
            // segments set no flag, and a horizontal segment paired with a vertical one falls
            // through to false.
            bool aEhHorAxA = Math.Abs(a1V - a0V) <= tol && Math.Abs(a1U - a0U) > olapMinPes;
            bool aEhVerAxA = Math.Abs(a1U - a0U) <= tol && Math.Abs(a1V - a0V) > olapMinPes;
            bool aEhHorAxB = Math.Abs(b1V - b0V) <= tol && Math.Abs(b1U - b0U) > olapMinPes;
            bool aEhVerAxB = Math.Abs(b1U - b0U) <= tol && Math.Abs(b1V - b0V) > olapMinPes;

            if (aEhHorAxA && aEhHorAxB)
            {
                // Horizontal pair: they must lie on the same V within tol, then share more than 2
                // mm of U range. Example: a spans 0–10 mm and b spans 5–20 mm, giving 5 mm of
                // overlap, so the result is true.
                if (Math.Abs(a0V - b0V) > tol) return false;
                double oMin = Math.Max(Math.Min(a0U, a1U), Math.Min(b0U, b1U));
                double oMax = Math.Min(Math.Max(a0U, a1U), Math.Max(b0U, b1U));
                return (oMax - oMin) > olapMinPes;
            }
            if (aEhVerAxA && aEhVerAxB)
            {
                if (Math.Abs(a0U - b0U) > tol) return false;
                double oMin = Math.Max(Math.Min(a0V, a1V), Math.Min(b0V, b1V));
                double oMax = Math.Min(Math.Max(a0V, a1V), Math.Max(b0V, b1V));
                return (oMax - oMin) > olapMinPes;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Varredura por bandas (v3)
        // ------------------------------------------------------------------

        private double MaiorDimensaoTagMm()
        {
            // The larger tag half-size times two gives the full dimension. 304.8 turns feet into
            // millimetres, and dividing by _escala gives the printed size. The result is floored
            // at 1 mm so the bands never collapse to zero width.
            double mm = 2.0 * Math.Max(_meiaU, _meiaV) * 304.8 / _escala;
            return mm < 1.0 ? 1.0 : mm;
        }

        private int NumeroDeBandas(double dBase)
        {
            int nB = 1;
            while (Math.Pow(2.0, nB - 1) * dBase < VARREDURA_RAIO_MM && nB < 20) nB++;
            return nB;
        }

        private double AlcanceMaximoVarreduraMm()
        {
            double dBase = 2.0 * MaiorDimensaoTagMm();
            int nB = NumeroDeBandas(dBase);
            // The outer radius of the last band. With the example above, 8×10 = 80 mm.
            return Math.Pow(2.0, nB - 1) * dBase;
        }

        private List<(double uTag, double vTag, string etiqueta)> GerarCandidatosVarredura(
            ElementEntry e)
        {
            return GerarCandidatosVarredura(e, VARREDURA_PASSO_MM);
        }

        private List<(double uTag, double vTag, string etiqueta)> GerarCandidatosVarredura(
            ElementEntry e, double passoBaseMm)
        {
            List<(double, double, string)> resultado = new List<(double, double, string)>();
            double dBase = 2.0 * MaiorDimensaoTagMm();
            int nBandas = NumeroDeBandas(dBase);
            var corpo = CorpoUv(e);

            for (int banda = 0; banda < nBandas; banda++)
            {
                // Band b covers body distances [2^(b-1)·dBase, 2^b·dBase), with band 0 starting at
                // 0. The grid step doubles with each band, so far rings are sampled more coarsely.
                double passoMm = Math.Pow(2.0, banda) * passoBaseMm;
                double passoUv = MmP(passoMm);
                if (passoUv <= 0) break;

                double dentroMin = (banda == 0) ? 0.0 : Math.Pow(2.0, banda - 1) * dBase;
                double foraMin   = Math.Pow(2.0, banda) * dBase;
                // The grid spans the body box grown by the band's outer radius. Points in that
                // square but outside the ring are discarded by the distance checks below.
                double folga = MmP(foraMin);

                double uLo = corpo.Item1 - folga;
                double uHi = corpo.Item3 + folga;
                double vLo = corpo.Item2 - folga;
                double vHi = corpo.Item4 + folga;

                // Loops run i ≤ nU and j ≤ nV, so the far edge is included. Each ring keeps only
                // points whose body distance falls in its half-open interval, so no candidate
                // appears in two bands.
                int nU = (int)Math.Ceiling((uHi - uLo) / passoUv);
                int nV = (int)Math.Ceiling((vHi - vLo) / passoUv);

                for (int i = 0; i <= nU; i++)
                {
                    for (int j = 0; j <= nV; j++)
                    {
                        double uTag = uLo + i * passoUv;
                        double vTag = vLo + j * passoUv;
                        double dMin = DistAoCorpoMm(uTag, vTag, e);
                        if (dMin < dentroMin) continue;
                        if (dMin >= foraMin) continue;

                        // The label is the offset from the connector origin in printed
                        // millimetres, always signed. Example: an offset of +12 and -3 gives
                        // "+12,-3".
                        string etiqueta = string.Format("{0:+0;-0},{1:+0;-0}",
                            (uTag - e.UEl) * 304.8 / _escala,
                            (vTag - e.VEl) * 304.8 / _escala);

                        resultado.Add((uTag, vTag, etiqueta));
                    }
                }
            }
            return resultado;
        }

        // ------------------------------------------------------------------
        // Corpo aceitável + normalização (v3)
        // ------------------------------------------------------------------

        private bool CorpoAceitavel(double u, double v, HashSet<long> ign,
                                    out int nota, out bool bateuEmAnotacao)
        {
            // nota accumulates the weights of the physical obstacles hit by the tag rectangle
            // grown by _margem. Any non-physical (annotation) hit rejects the position at once.
            // Weights collected before that hit stay in nota.
            nota = 0;
            bateuEmAnotacao = false;
            if (_obstaculos == null) return true;

            double mU = _meiaU + _margem;
            double mV = _meiaV + _margem;
            // A null result from ObstaculosPerto makes the loop scan the whole obstacle list
            // instead of the near subset.
            List<int> candidatos = ObstaculosPerto(u, v, mU, mV);
            int total = candidatos != null ? candidatos.Count : _obstaculos.Count;

            for (int k = 0; k < total; k++)
            {
                ObstaculoRect ob = (candidatos != null) ? _obstaculos[candidatos[k]] : _obstaculos[k];
                if (ign != null && ign.Contains(ob.id)) continue;
                if (!ColideTagComObstaculo(u, v, mU, mV, ob)) continue;

                if (EhFisico(ob.tipo))
                {
                    nota += PesoDoObstaculo(ob.tipo);
                }
                else
                {
                    bateuEmAnotacao = true;
                    return false;
                }
            }
            return true;
        }

        // ------------------------------------------------------------------
        // Toque de conexões alvo (v4)
        // ------------------------------------------------------------------

        /// <summary>
        /// Lista as conexões-alvo, além da entry atual, que estão dentro do
        /// alcance máximo da varredura.
        /// </summary>
        private List<ElementEntry> ConexoesAlvoVizinhas(ElementEntry atual,
                                                        List<ElementEntry> todas)
        {
            List<ElementEntry> vizinhas = new List<ElementEntry>();
            if (todas == null || atual == null) return vizinhas;

            long atualId = IdDoEntry(atual);
            if (atualId == 0L) return vizinhas;

            // The scan reach, converted from millimetres, is padded by twice the tag's
            // half-diagonal, which is its full diagonal. This covers a tag placed at the outer
            // band edge.
            double alcance = MmP(AlcanceMaximoVarreduraMm())
                           + Math.Sqrt(_meiaU * _meiaU + _meiaV * _meiaV) * 2.0;

            var atualBox = CorpoUv(atual);
            double cU = (atualBox.Item1 + atualBox.Item3) * 0.5;
            double cV = (atualBox.Item2 + atualBox.Item4) * 0.5;
            // Half the body box's diagonal gives a bounding circle. Two entries are neighbours
            // when their centre distance is no more than the reach plus both radii.
            double atualHalfR = Math.Sqrt(
                (atualBox.Item3 - atualBox.Item1) * (atualBox.Item3 - atualBox.Item1) +
                (atualBox.Item4 - atualBox.Item2) * (atualBox.Item4 - atualBox.Item2)) * 0.5;

            foreach (var e in todas)
            {
                if (e == null) continue;
                long outroId = IdDoEntry(e);
                // Entries with id 0 are skipped, and so is the current entry, which also skips
                // duplicates that share its id.
                if (outroId == 0L || outroId == atualId) continue;

                var outroBox = CorpoUv(e);
                double oCU = (outroBox.Item1 + outroBox.Item3) * 0.5;
                double oCV = (outroBox.Item2 + outroBox.Item4) * 0.5;
                double outroHalfR = Math.Sqrt(
                    (outroBox.Item3 - outroBox.Item1) * (outroBox.Item3 - outroBox.Item1) +
                    (outroBox.Item4 - outroBox.Item2) * (outroBox.Item4 - outroBox.Item2)) * 0.5;

                double dU = cU - oCU, dV = cV - oCV;
                double dist2 = dU * dU + dV * dV;
                double limite = alcance + atualHalfR + outroHalfR;
                // Comparing squared distances avoids a square root per entry.
                if (dist2 > limite * limite) continue;

                vizinhas.Add(e);
            }
            return vizinhas;
        }

        /// <summary>
        /// Retorna <c>true</c> se a tag em <c>(u,v)</c> tocaria alguma conexão-alvo
        /// que não seja <paramref name="atual"/>.
        /// </summary>
        private bool TagCobreOutraConexaoAlvo(double u, double v, ElementEntry atual,
                                              List<ElementEntry> todas)
        {
            if (todas == null || atual == null) return false;

            long atualId = IdDoEntry(atual);
            if (atualId == 0L) return false;

            double umaMetade = _meiaU + _margem;
            double umaMetadeV = _meiaV + _margem;
            // The tag rectangle is padded by the same margin used in CorpoAceitavel. Overlap with
            // another body is strict, so touching edges do not count.
            double tagUMin = u - umaMetade, tagUMax = u + umaMetade;
            double tagVMin = v - umaMetadeV, tagVMax = v + umaMetadeV;

            foreach (var outra in todas)
            {
                if (outra == null) continue;
                long outroId = IdDoEntry(outra);
                if (outroId == 0L || outroId == atualId) continue;

                var r = CorpoUv(outra);
                bool sobreposicao =
                    tagUMin < r.Item3 && tagUMax > r.Item1 &&
                    tagVMin < r.Item4 && tagVMax > r.Item2;
                if (sobreposicao) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Percentis e Tukey — centralizados aqui
        // ------------------------------------------------------------------

        private static double PercentilOrdenado(List<double> ord, double p)
        {
            // Expects ord sorted ascending and p in [0,1], and interpolates linearly between
            // neighbours. Example: [1,2,4,8] at p=0.5 gives pos 1.5, so 2 + 0.5×(4−2) = 3. An
            // empty list returns 0.
            if (ord == null || ord.Count == 0) return 0.0;
            if (ord.Count == 1) return ord[0];
            double pos = (ord.Count - 1) * p;
            int i = (int)Math.Floor(pos);
            int j = (int)Math.Ceiling(pos);
            if (i == j) return ord[i];
            return ord[i] + (pos - i) * (ord[j] - ord[i]);
        }

        private static double QuartilDeCorte(List<double> ordDistintos)
        {
            return PercentilOrdenado(ordDistintos, CORTE_PERCENTIL);
        }

        private static double UltimoQuartil(List<double> ord)
        {
            return PercentilOrdenado(ord, 0.75);
        }

        /// <summary>
        /// Tukey's upper fence, q75 + 1.5·IQR, on a sorted copy, so the caller's list is not
        /// reordered. Example: [1,2,3,4,100] gives q25=2 and q75=4, so the fence is 7. Fewer than
        /// four values, or an IQR of zero, return MaxValue, meaning no cutoff.
        /// </summary>
        private static double LimiteOutlierTukey(List<double> valoresBrutos)
        {
            if (valoresBrutos == null || valoresBrutos.Count < 4) return double.MaxValue;
            List<double> ord = new List<double>(valoresBrutos);
            ord.Sort();
            double q25 = PercentilOrdenado(ord, 0.25);
            double q75 = PercentilOrdenado(ord, 0.75);
            double iqr = q75 - q25;
            if (iqr <= 0) return double.MaxValue;
            return q75 + 1.5 * iqr;
        }

        // ------------------------------------------------------------------
        // Potencial coulombiano entre pares (extraído de NormalizarAncoragens)
        // ------------------------------------------------------------------

        private static void DensidadeEntrePosicoes(List<PosicaoCandidata> pos, double[] saida)
        {
            // saida must hold at least pos.Count entries. Every unordered pair adds the same
            // amount to both members, so the result is symmetric and costs O(n²).
            for (int k = 0; k < pos.Count; k++) saida[k] = 0.0;
            for (int a = 0; a < pos.Count; a++)
            {
                for (int b = a + 1; b < pos.Count; b++)
                {
                    double du = pos[a].u - pos[b].u;
                    double dv = pos[a].v - pos[b].v;
                    double d2 = du * du + dv * dv;
                    // Coincident positions get a fixed large penalty of 1e6 each, because the
                    // distance-based term would divide by almost nothing.
                    if (d2 <= 0.0)
                    {
                        saida[a] += 1e6;
                        saida[b] += 1e6;
                        continue;
                    }
                    // d2²·√d2 is the distance to the fifth power, so the repulsion falls off very
                    // steeply. PONTA_EPS_MM is added to the denominator to keep the value finite.
                    double distMetrica = d2 * d2 * Math.Sqrt(d2);
                    double interacao = 1.0 / (distMetrica + PONTA_EPS_MM);
                    saida[a] += interacao;
                    saida[b] += interacao;
                }
            }
        }

        // ------------------------------------------------------------------
        // Bins e percentis — auxiliares para NormalizarAncoragens
        // ------------------------------------------------------------------

        private static int FaixaLeader(double mm)
        {
            // Floors to 5 mm buckets. Example: 12.3 mm is bucket 2.
            return (int)Math.Floor(mm / 5.0);
        }

        private static int FaixaQuartil(double mm)
        {
            // Floors to 1 mm buckets, and negative values floor downward.
            return (int)Math.Floor(mm / 1.0);
        }

        private static double BinLeader(double mm)
        {
            // Rounds to the nearest 0.1 mm with Math.Round's default banker's rounding. Example:
            // 12.34 becomes 12.3.
            return Math.Round(mm / 0.10) * 0.10;
        }

        // ------------------------------------------------------------------
        // Toque de conexões alvo — pontos de gancho (v4.0)
        // ------------------------------------------------------------------

        /// <summary>
        /// Ponto de toque "físico" da entry: a origem do conector.
        /// </summary>
        private (double, double) PontoDeToque(ElementEntry e)
        {
            // The fallback anchor when no other touch point is used.
            return (e.UEl, e.VEl);
        }

        /// <summary>
        /// Pré-computa a grade de pontos do corpo uma vez por entry, mantendo-a em cache.
        /// </summary>
        private List<(double u, double v)> GradeDoCorpo(ElementEntry e)
        {
            // A single-slot cache keyed only on the entry id. Consecutive calls for the same entry
            // reuse the grid, and a call for another entry replaces it.
            long elemId = IdDoEntry(e);
            if (_gradeElemId == elemId && _gradeCache != null) return _gradeCache;

            List<(double, double)> grade = new List<(double, double)>();
            var c = CorpoUv(e);
            double corpoW = c.Item3 - c.Item1;
            double corpoH = c.Item4 - c.Item2;

            double passo = MmP(TOQUE_PASSO_MM);
            // A body thinner than LEADER_SEG_MIN_FT in both axes gets an empty grid. That empty
            // grid is still cached, and _gradePassoEfetivo keeps its previous value.
            if (passo > LEADER_SEG_MIN_FT && (corpoW > LEADER_SEG_MIN_FT || corpoH > LEADER_SEG_MIN_FT))
            {
                int nU = (int)Math.Ceiling(corpoW / passo);
                int nV = (int)Math.Ceiling(corpoH / passo);
                // Doubles the step, at most 24 times, until (nU+1)(nV+1) fits
                // TOQUE_GRADE_MAX_PONTOS. The long cast keeps the product from overflowing.
                // Example: a 10×4 mm body at a 2 mm step needs 6×3 = 18 points.
                for (int it = 0; (long)(nU + 1) * (nV + 1) > TOQUE_GRADE_MAX_PONTOS && it < 24; it++)
                {
                    passo *= 2.0;
                    nU = (int)Math.Ceiling(corpoW / passo);
                    nV = (int)Math.Ceiling(corpoH / passo);
                }
                for (int i = 0; i <= nU; i++)
                {
                    // The last column and row are clamped to the box maximum, so the grid always
                    // reaches the far edges even when the size is not a whole number of steps.
                    double uPt = Math.Min(c.Item1 + i * passo, c.Item3);
                    for (int j = 0; j <= nV; j++)
                    {
                        double vPt = Math.Min(c.Item2 + j * passo, c.Item4);
                        grade.Add((uPt, vPt));
                    }
                }
                _gradePassoEfetivo = passo;
            }

            _gradeElemId = elemId;
            _gradeCache = grade;
            return grade;
        }


        private List<(double u, double v)> PontosDeToque(ElementEntry e)
        {
            return PontosDeToque(e, e.UEl, e.VEl);
        }

        /// <summary>
        /// Retorna os pontos-alvo do gancho: a silhueta real do alvo quando disponível;
        /// senão a origem do conector, o ponto do corpo mais próximo da tag, pontos
        /// espalhados da grade do corpo e os pontos das bordas e cantos do corpo.
        /// </summary>
        private List<(double u, double v)> PontosDeToque(ElementEntry e, double uTag, double vTag)
        {
            // The capacity matches the largest fallback list: origin, clamped point, grid quota,
            // four points per side step and four corners.
            List<(double u, double v)> excedentes = new List<(double, double)>(2 + Math.Max(1, RAMS_POR_POSICAO_MAX) + 4 * TOQUE_PONTOS_POR_LADO + 4);

            // SILHUETA MULTI-EIXO: topologia exata do alvo
            if (LEADER_LIVRE && TOQUE_GEOM_REAL)
            {
                // When real geometry is enabled and a valid silhouette exists, its touch points
                // replace the box-based fallback entirely.
                SilhuetaAlvo sil = SilhuetaDoAlvo(e);
                if (sil != null && sil.Ok)
                {
                    MontarToquesDaSilhueta(sil, uTag, vTag, excedentes);
                    _toquePontosUltimo = excedentes.Count;
                    return excedentes;
                }
            }

            // CONECTOR + AABB + GRADE COLÁVEL

            excedentes.Add((e.UEl, e.VEl));
            _toquePontosUltimo = 1;

            // Without free leaders, the only anchor is the connector origin.
            if (!LEADER_LIVRE) return excedentes;

            var c = CorpoUv(e);
            double corpoW = c.Item3 - c.Item1;
            double corpoH = c.Item4 - c.Item2;
            if (corpoW <= LEADER_SEG_MIN_FT && corpoH <= LEADER_SEG_MIN_FT) return excedentes;

            // The point on the body box closest to the tag, found by clamping the tag coordinates
            // to the box.
            double uClampado = (uTag < c.Item1) ? c.Item1 : (uTag > c.Item3 ? c.Item3 : uTag);
            double vClampado = (vTag < c.Item2) ? c.Item2 : (vTag > c.Item4 ? c.Item4 : vTag);
            excedentes.Add((uClampado, vClampado));

            List<(double u, double v)> grade = GradeDoCorpo(e);
            if (grade.Count > 0)
            {
                int quota = Math.Max(1, RAMS_POR_POSICAO_MAX);
                if (quota > grade.Count) quota = grade.Count;

                // _tsGradeDist is a reused buffer that only ever grows. dist[g] holds the squared
                // distance from grid point g to the nearest point already picked.
                double[] dist = _tsGradeDist;
                if (dist == null || dist.Length < grade.Count) dist = _tsGradeDist = new double[grade.Count];

                for (int g = 0; g < grade.Count; g++)
                {
                    double d2 = double.MaxValue;
                    for (int p = 0; p < excedentes.Count; p++)
                    {
                        double dU = grade[g].u - excedentes[p].u;
                        double dV = grade[g].v - excedentes[p].v;
                        double cand = dU * dU + dV * dV;
                        if (cand < d2) d2 = cand;
                    }
                    dist[g] = d2;
                }

                double dupEps = MmP(0.05);
                dupEps *= dupEps;
                // Farthest-point sampling: each round takes the grid point farthest from every
                // chosen point, then lowers the distances around it. Points within 0.05 mm of a
                // chosen point are never picked. If none is left, the unused quota is added to
                // _toqueGradeDescartados.
                for (int q = 0; q < quota; q++)
                {
                    int melhor = -1;
                    double maxD2 = dupEps;
                    for (int g = 0; g < grade.Count; g++)
                    {
                        if (dist[g] > maxD2) { maxD2 = dist[g]; melhor = g; }
                    }
                    if (melhor < 0) { _toqueGradeDescartados += quota - q; break; }

                    excedentes.Add(grade[melhor]);

                    double bu = grade[melhor].u, bv = grade[melhor].v;
                    for (int g = 0; g < grade.Count; g++)
                    {
                        double du = grade[g].u - bu, dv = grade[g].v - bv;
                        double dd2 = du * du + dv * dv;
                        if (dd2 < dist[g]) dist[g] = dd2;
                    }
                }
            }
            if (TOQUE_PONTOS_POR_LADO <= 0) { _toquePontosUltimo = excedentes.Count; return excedentes; }
            int n = TOQUE_PONTOS_POR_LADO;
            // Points at fractions i/(n+1) along each side, so corners are not repeated. Example:
            // n=3 gives t = 0.25, 0.5 and 0.75, so 12 edge points, followed by the four corners.
            for (int i = 1; i <= n; i++)
            {
                double t = (double)i / (n + 1);
                double uP = c.Item1 + corpoW * t;
                double vP = c.Item2 + corpoH * t;
                excedentes.Add((uP, c.Item2));
                excedentes.Add((uP, c.Item4));
                excedentes.Add((c.Item1, vP));
                excedentes.Add((c.Item3, vP));
            }
            excedentes.Add((c.Item1, c.Item2));
            excedentes.Add((c.Item3, c.Item2));
            excedentes.Add((c.Item1, c.Item4));
            excedentes.Add((c.Item3, c.Item4));

            // _toquePontosUltimo records the size of the last list returned, on every exit path.
            _toquePontosUltimo = excedentes.Count;
            return excedentes;
        }
    }
}
