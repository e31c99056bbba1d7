using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;
using System;
using System.Collections.Concurrent;


using System.Collections.Generic;
using System.Linq;


namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // BB em UV de um MEP vertical tomado pelo eixo, limitado a faixa Z efetiva da vista.
        // Retorna null se o trecho for curto, estiver oculto por filtro ou fora da faixa.
        private (double minU, double minV, double maxU, double maxV)? BbPeloEixoNaFaixa(Element el)
        {
            try
            {
                if (el is not MEPCurve mc) return null;
                if (mc.Location is not LocationCurve lc || lc.Curve is not Line li) return null;
                XYZ pa = li.GetEndPoint(0), pb = li.GetEndPoint(1);
                XYZ d = pb - pa; double comp = d.GetLength();
                // Accepts only near-vertical lines: |dZ| must be at least 99% of the length, which
                // allows roughly 8 degrees of tilt. The 1e-6 guard avoids dividing by a
                // zero-length segment.
                if (comp < 1e-6 || System.Math.Abs(d.Z) / comp < 0.99) return null;
                double compMinM = 1.0;
                // If the config read throws, the 1.0 m default stays in place.
                try { compMinM = CfgLeitura.LerDoubleCfg("coluna_pelo_eixo_comp_min_m", 1.0); } catch { }
                // The length is in feet and 0.3048 converts it to metres. With the default minimum
                // of 1.0 m, a 3 ft run (0.91 m) is rejected and counted as a short vertical.
                if (comp * 0.3048 < compMinM) { _verticaisPeloEixoCurtos++; return null; }
                // An element with no box in this view is treated as not shown.
                if (el.get_BoundingBox(_view) == null) return null;
                // Filters are checked on the view itself and on its template, if it has one. A
                // hiding filter on either one hides the element.
                foreach (View viewCk in new View?[] { _view, _view.ViewTemplateId != ElementId.InvalidElementId ? _doc.GetElement(_view.ViewTemplateId) as View : null })
                {
                    if (viewCk == null) continue;
                    foreach (ElementId fid in viewCk.GetFilters())
                    {
                        bool fOn = true; try { fOn = viewCk.GetIsFilterEnabled(fid); } catch { }
                        // Only filters that are enabled and set to hide matter. Disabled or
                        // visible filters are skipped.
                        if (!fOn || viewCk.GetFilterVisibility(fid)) continue;
                        FilterElement filt = _doc.GetElement(fid) as FilterElement;
                        ElementFilter ef = null;
                        try { if (filt is ParameterFilterElement pf) ef = pf.GetElementFilter(); } catch { }
                        // A selection filter hides the element when its explicit id list contains
                        // it.
                        try { if (filt is SelectionFilterElement sf && sf.GetElementIds().Contains(el.Id)) return null; }
                        catch { }
                        if (ef != null)
                        {
                            bool escopoOk = true;
                            // A parameter filter applies only to its own categories. Without this
                            // scope check, a rule could match an element of another category and
                            // hide it wrongly.
                            try { if (filt is ParameterFilterElement pfe) escopoOk = pfe.GetCategories().Contains(el.Category.Id); } catch { }
                            if (escopoOk && ef.PassesFilter(el)) return null;
                        }
                    }
                }
                // The endpoints are ordered by Z so that pLo is always the lower end, whatever the
                // curve direction.
                XYZ pLo = pa.Z <= pb.Z ? pa : pb, pHi = pa.Z <= pb.Z ? pb : pa;
                var (zCropAte, zCropAcima, _) = FaixaZEfetivaEmComOrigem(pLo);
                // zTopo is the lower bound of the visible part and zBase is the upper bound.
                // Example: a pipe from Z 0 to 10 in a range of 3 to 8 gives 3 to 8.
                double zTopo = System.Math.Max(pLo.Z, zCropAcima);
                double zBase = System.Math.Min(pHi.Z, zCropAte);
                // When the pipe and the Z range do not overlap, nothing of the element is visible.
                if (zBase < zTopo) return null;
                double meia = 0;
                // Round sections pad by half the diameter.
                try { Parameter pm = el.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM); if (pm != null && pm.HasValue) meia = pm.AsDouble() / 2.0; } catch { }
                // Sections with no diameter fall back to half the width. If neither value exists,
                // no padding is added.
                if (meia <= 0) { try { Parameter pm = el.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM); if (pm != null && pm.HasValue) meia = pm.AsDouble() / 2.0; } catch { } }
                var (u1, v1) = UvDePt(new XYZ(pLo.X, pLo.Y, zTopo));
                var (u2, v2) = UvDePt(new XYZ(pHi.X, pHi.Y, zBase));
                // Both axes are padded by the half size so the box covers the section around the
                // axis, not just the axis line.
                return (System.Math.Min(u1, u2) - meia, System.Math.Min(v1, v2) - meia, System.Math.Max(u1, u2) + meia, System.Math.Max(v1, v2) + meia);
            }
            catch { return null; }
        }

        // BB visível real em UV: visita a geometria da vista (sem objetos invisiveis),
        // aplicando o transform das instancias e recortando cada peça pela SectionBox,
        // para que a parte do elemento fora da caixa de corte nao seja considerada.
        private (double minU, double minV, double maxU, double maxV)? BbVisivelEmUv(Element el)
        {
            try
            {
                var gOpt = new Options { View = _view, ComputeReferences = false, IncludeNonVisibleObjects = false };
                var geomEl = el.get_Geometry(gOpt);
                if (geomEl == null) return null;
                double uMin = double.MaxValue, vMin = double.MaxValue, uMax = double.MinValue, vMax = double.MinValue;
                void Acumular(BoundingBoxXYZ bb, Transform xform)
                {
                    if (bb == null) return;
                    // Recorta a BB pela SectionBox logica antes de projetar em UV —
                    // essencial para MEP que atravessa a caixa de corte.
                    var listaPtos = PontosVisiveisDaCaixa(CantosDeBb(bb, xform));
                    if (listaPtos.Count == 0) return;
                    foreach (var p in listaPtos)
                    {
                        var (u, v) = UvDePt(p);
                        if (u < uMin) uMin = u;
                        if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v;
                        if (v > vMax) vMax = v;
                    }
                }
                void Iterar(GeometryElement geomEl, Transform xform)
                {
                    foreach (var obj in geomEl)
                    {
                        try
                        {
                            if (obj is GeometryInstance gi)
                            {
                                var symGeom = gi.GetSymbolGeometry();
                                if (symGeom == null) continue;
                                // Nested instances compose their transforms outer-first. A null
                                // xform at the top level means identity.
                                var combo = (xform ?? Transform.Identity).Multiply(gi.Transform);
                                Iterar(symGeom, combo);
                                continue;
                            }
                            // Solids with no faces are skipped, since their bounding box carries
                            // no visible geometry.
                            if (obj is Solid so && so.Faces != null && so.Faces.Size > 0)
                            {
                                Acumular(so.GetBoundingBox(), xform);
                                continue;
                            }
                            // Unbound curves have no endpoints and are ignored.
                            if (obj is Curve cv && cv.IsBound)
                            {
                                XYZ p0 = cv.GetEndPoint(0);
                                XYZ p1 = cv.GetEndPoint(1);
                                if (xform != null) { p0 = xform.OfPoint(p0); p1 = xform.OfPoint(p1); }
                                if (ClipSegmentoVisivel(p0, p1, out var ca, out var cb1))
                                {
                                    var (u1, v1) = UvDePt(ca); var (u2, v2) = UvDePt(cb1);
                                    if (u1 < uMin) uMin = u1; if (u1 > uMax) uMax = u1;
                                    if (v1 < vMin) vMin = v1; if (v1 > vMax) vMax = v1;
                                    if (u2 < uMin) uMin = u2; if (u2 > uMax) uMax = u2;
                                    if (v2 < vMin) vMin = v2; if (v2 > vMax) vMax = v2;
                                }
                                continue;
                            }
                            if (obj is Mesh mesh)
                            {
                                int n = mesh.NumTriangles;
                                for (int ti = 0; ti < n; ti++)
                                {
                                    MeshTriangle tri; try { tri = mesh.get_Triangle(ti); } catch { continue; }
                                    XYZ v0 = tri.get_Vertex(0), v1 = tri.get_Vertex(1), v2 = tri.get_Vertex(2);
                                    if (xform != null) { v0 = xform.OfPoint(v0); v1 = xform.OfPoint(v1); v2 = xform.OfPoint(v2); }
                                    // Each triangle is clipped edge by edge, so a triangle that
                                    // crosses the box contributes only its inside part.
                                    foreach (var (v, w) in new[] { (v0, v1), (v1, v2), (v2, v0) })
                                        if (ClipSegmentoVisivel(v, w, out var ca, out var cb1))
                                        {
                                            var (u1, v1c) = UvDePt(ca); var (u2, v2c) = UvDePt(cb1);
                                            if (u1 < uMin) uMin = u1; if (u1 > uMax) uMax = u1;
                                            if (v1c < vMin) vMin = v1c; if (v1c > vMax) vMax = v1c;
                                            if (u2 < uMin) uMin = u2; if (u2 > uMax) uMax = u2;
                                            if (v2c < vMin) vMin = v2c; if (v2c > vMax) vMax = v2c;
                                        }
                                }
                            }
                        }
                        catch { }
                    }
                }
                Iterar(geomEl, null);
                // If the MaxValue sentinel is untouched, nothing fell inside the section box.
                if (uMin == double.MaxValue) return null;
                return (uMin, vMin, uMax, vMax);
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // Clip de segmento (3D) contra a SectionBox logica.
        // ------------------------------------------------------------------
        // Retorna false se o segmento esta inteiramente fora da box; caso contrario
        // devolve em ca/cb o trecho contido nela.
        private bool ClipSegmentoVisivel(XYZ a, XYZ b, out XYZ ca, out XYZ cb)
        {
            // Sem sectionBox considera o segmento intacto.
            ca = a; cb = b;
            // Without a section box, or without its transform, the segment is returned unchanged
            // and counts as visible.
            if (_sectionBox == null || _sbTransform == null) return true;
            // tt and tu are parameters in 0..1 along a→b. The clipped endpoints are interpolated
            // from them.
            if (!ClipVisivelParam(a, b, out double tt, out double tu)) return false;
            XYZ d = b - a;
            ca = a + d * tt; cb = a + d * tu;
            return true;
        }

        // Equivalente a ClipSegmentoVisivel para o cubo da BB. Quando a SectionBox esta
        // inativa, retorna os cantos intactos.
        private List<XYZ> PontosVisiveisDaCaixa(XYZ[] c8)
        {
            // The capacity of 48 covers 12 edges times 2 points for each of the two passes.
            var outerPts = new List<XYZ>(48);
            // Without a section box, the eight corners are returned as they are.
            if (_sectionBox == null || _sbTransform == null) { outerPts.AddRange(c8); return outerPts; }

            // 1) Arestas do cubo recortadas pela SectionBox logica, em world.
            for (int i = 0; i < ARESTAS_CUBO.GetLength(0); i++)
            {
                // Edges fully outside the box add no points.
                if (!ClipSegmentoVisivel(c8[ARESTAS_CUBO[i, 0]], c8[ARESTAS_CUBO[i, 1]],
                        out var a, out var b)) continue;
                outerPts.Add(a); outerPts.Add(b);
            }

            // 2) Arestas da SectionBox recortadas pela AABB do cubo. Captura os casos em que
            // a caixa de corte fica dentro do elemento sem que as arestas dele a cruzem.
            var (mi, ma) = AabbDosCantos(c8);
            // The corner order here must match CantosDeBb: X varies fastest, then Y, then Z.
            // ARESTAS_CUBO indexes both arrays the same way.
            var c8M = CantosDaCaixaDeCorte();
            for (int i = 0; i < ARESTAS_CUBO.GetLength(0); i++)
            {
                if (!ClipNaAabb(c8M[ARESTAS_CUBO[i, 0]], c8M[ARESTAS_CUBO[i, 1]], mi, ma, out var a, out var b)) continue;
                outerPts.Add(a); outerPts.Add(b);
            }
            return outerPts;
        }

        // 8 cantos da SectionBox em coordenadas world (Min/Max locais
        // multiplicados pela Transform da caixa).
        private XYZ[] CantosDaCaixaDeCorte()
        {
            var c8 = new XYZ[8];
            int ci = 0;
            // The corners are local Min/Max combinations mapped to world coordinates through
            // _sbTransform.
            foreach (double lz in new[] { _sectionBox.Min.Z, _sectionBox.Max.Z })
                foreach (double ly in new[] { _sectionBox.Min.Y, _sectionBox.Max.Y })
                    foreach (double lx in new[] { _sectionBox.Min.X, _sectionBox.Max.X })
                        c8[ci++] = _sbTransform.OfPoint(new XYZ(lx, ly, lz));
            return c8;
        }

        // AABB 3D (lo, hi) ao redor dos 8 cantos dados.
        private static (double[] lo, double[] hi) AabbDosCantos(XYZ[] c8)
        {
            // The MaxValue/MinValue seeds are always replaced, because exactly eight points are
            // given.
            double lx = double.MaxValue, ly = double.MaxValue, lz = double.MaxValue;
            double hx = double.MinValue, hy = double.MinValue, hz = double.MinValue;
            foreach (var p in c8)
            {
                if (p.X < lx) lx = p.X; if (p.X > hx) hx = p.X;
                if (p.Y < ly) ly = p.Y; if (p.Y > hy) hy = p.Y;
                if (p.Z < lz) lz = p.Z; if (p.Z > hz) hz = p.Z;
            }
            return (new[] { lx, ly, lz }, new[] { hx, hy, hz });
        }

        // --------- Liang-Barsky CLIPPING 3D: SEGMENTO vs AABB ----------
        private static bool ClipNaAabb(XYZ a, XYZ b, double[] lo, double[] hi, out XYZ ca, out XYZ cb)
        {
            ca = a; cb = b;
            double t0 = 0, t1 = 1;
            double[] p0 = { a.X, a.Y, a.Z };
            double[] d = { b.X - a.X, b.Y - a.Y, b.Z - a.Z };
            for (int i = 0; i < 3; i++)
            {
                // For a segment parallel to this axis, only its fixed coordinate is tested. The
                // slab is widened by LEADER_SEG_MIN_FT on that axis alone.
                if (System.Math.Abs(d[i]) < 1e-12)
                {
                    // Eixo paralelo: ponto fora da projecao AABB nesse eixo.
                    if (p0[i] < lo[i] - LEADER_SEG_MIN_FT || p0[i] > hi[i] + LEADER_SEG_MIN_FT) return false;
                    continue;
                }
                // q and r are the parameters where the segment enters and leaves the slab on this
                // axis.
                double q = (lo[i] - p0[i]) / d[i];
                double r = (hi[i] - p0[i]) / d[i];
                // With a negative direction the entry and exit swap. Example: a from 10 to 0
                // against slab 2..4 gives q=0.8 and r=0.6, which become 0.6 and 0.8.
                if (q > r) { var tmp = q; q = r; r = tmp; }
                if (q > t0) t0 = q;
                if (r < t1) t1 = r;
                // Once the entry parameter passes the exit parameter, the segment misses the box.
                if (t0 > t1) return false;
            }
            var delta = b - a;
            // t0 and t1 stay within 0..1, so the result is always a part of a→b.
            ca = a + delta * t0; cb = a + delta * t1;
            return true;
        }

        // Cantos do BB em coordenadas world: aplica o transform do BB (quando houver)
        // e, em seguida, o transform extra opcional.
        private XYZ[] CantosDeBb(BoundingBoxXYZ bb, Transform extra)
        {
            // A null bb.Transform means the Min/Max values are already in world coordinates.
            var t = bb.Transform;
            var cs = new XYZ[8];
            int idx = 0;
            foreach (double lz in new[] { bb.Min.Z, bb.Max.Z })
                foreach (double ly in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double lx in new[] { bb.Min.X, bb.Max.X })
                    {
                        XYZ local = new XYZ(lx, ly, lz);
                        XYZ world = t != null ? t.OfPoint(local) : local;
                        // The extra transform is applied after the box's own transform. This order
                        // places symbol geometry correctly inside instances.
                        if (extra != null) world = extra.OfPoint(world);
                        cs[idx++] = world;
                    }
            return cs;
        }

        // Converte uma BoundingBoxXYZ em bbox 2D no plano da view (u,v): projeta os 8 cantos
        // do BB bruto e toma os extremos.
        private (double minU, double minV, double maxU, double maxV)? BbParaUv(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;

            // Uses Min/Max as given, without applying bb.Transform and without clipping to the
            // section box.
            var cantos = new[]
            {
                new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z),
                new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Max.Z)
            };
            double mu = double.MaxValue, mv = double.MaxValue, px = double.MinValue, py = double.MinValue;
            foreach (var p in cantos)
            {
                var (u, v) = UvDePt(p);
                if (u < mu) mu = u;
                if (u > px) px = u;
                if (v < mv) mv = v;
                if (v > py) py = v;
            }
            return (mu, mv, px, py);
        }

        // Converte o BB de um elemento em bbox 2D apenas com o miolo, descartando a parte fora da
        // SectionBox. Retorna null se nenhum ponto do BB ficou visivel.
        private (double minU, double minV, double maxU, double maxV)? BbParaUvRecortado(BoundingBoxXYZ bb)
        {
            if (bb == null) return null;

            // Unlike BbParaUv, this applies bb.Transform through CantosDeBb and keeps only the
            // points inside the section box.
            var c8 = CantosDeBb(bb, null);
            var pontos = PontosVisiveisDaCaixa(c8);
            if (pontos.Count == 0) return null;

            double mu = double.MaxValue, mv = double.MaxValue, px = double.MinValue, py = double.MinValue;
            foreach (var p in pontos)
            {
                var (u, v) = UvDePt(p);
                if (u < mu) mu = u;
                if (u > px) px = u;
                if (v < mv) mv = v;
                if (v > py) py = v;
            }
            return (mu, mv, px, py);
        }

        /// <summary>
        /// Corner order does not matter here, because only the extremes are kept. A null xform
        /// takes the corners as world points.
        /// </summary>
        private (double minU, double minV, double maxU, double maxV) UvBoundsOfBb(
            BoundingBoxXYZ bbx, Transform xform)
        {
            double pu = double.MaxValue, pv = double.MaxValue;
            double Px = double.MinValue, Py = double.MinValue;
            foreach (double lx in new[] { bbx.Min.X, bbx.Max.X })
                foreach (double ly in new[] { bbx.Min.Y, bbx.Max.Y })
                    foreach (double lz in new[] { bbx.Min.Z, bbx.Max.Z })
                    {
                        var w = xform != null ? xform.OfPoint(new XYZ(lx, ly, lz)) : new XYZ(lx, ly, lz);
                        var (u, v) = UvDePt(w);
                        if (u < pu) pu = u; if (u > Px) Px = u;
                        if (v < pv) pv = v; if (v > Py) Py = v;
                    }
            return (pu, pv, Px, Py);
        }

        // Moves (uC, vC) dentro dos limites visíveis da view com half-width/half-height.
        private (double, double) ClampUv(double u, double v)
        {
            // In plan views the position is never clamped.
            if (_ehPlanta) return (u, v);
            if (!_viewUv.HasValue) return (u, v);
            var vb = _viewUv.Value;
            // Keeps the whole tag inside the view bounds, not just its centre. If the view is
            // narrower than the tag, the Max wins and the tag is pinned to minU + _meiaU.
            u = Math.Max(vb.minU + _meiaU, Math.Min(u, vb.maxU - _meiaU));
            v = Math.Max(vb.minV + _meiaV, Math.Min(v, vb.maxV - _meiaV));
            return (u, v);
        }

        private bool ForaDaVista(double uC, double vC)
        {
            // Without known view bounds, no position counts as outside.
            if (!_viewUv.HasValue) return false;
            var vb = _viewUv.Value;
            return (uC - _meiaU < vb.minU) || (uC + _meiaU > vb.maxU) ||
                   (vC - _meiaV < vb.minV) || (vC + _meiaV > vb.maxV);
        }

        // Crop do modelo (SectionBox + filtros) em U/V, calculado uma vez e mantido em cache.
        // Retorna true se a tag centrada em (uC, vC) sai desse crop.
        private bool TagForaDoCropDaVista(double uC, double vC)
        {
            if (!_cropModeloUvCalc)
            {
                // Outside the Revit thread, the read goes through EtapasEmVoo under a
                // double-checked lock, so the crop is computed once.
                if (EtapasEmVoo.ForaDoRevit)
                {
                    // O cache de crop do modelo é estado compartilhado da execucao — atualizado dentro da trava
                    lock (_travaCropColuna)
                    {
                        if (!_cropModeloUvCalc)
                        {
                            var daRevit = EtapasEmVoo.LerNoRevit(() => (true, CalcularCropFiltroUv(false)), (false, null));
                            // If the Revit read did not run, this returns false without setting
                            // the flag, so a later call tries again.
                            if (!daRevit.Item1) return false;
                            _cropModeloUv = daRevit.Item2;
                            _cropModeloUvCalc = true;
                        }
                    }
                }
                else
                {
                    // The flag is set before computing, so a failure caches null and is not
                    // retried. A null crop means no tag is ever reported outside it.
                    _cropModeloUvCalc = true;
                    try { _cropModeloUv = CalcularCropFiltroUv(false); } catch { _cropModeloUv = null; }
                }
            }
            if (!_cropModeloUv.HasValue) return false;
            var vb = _cropModeloUv.Value;
            return uC - _meiaU < vb.minU || uC + _meiaU > vb.maxU ||
                   vC - _meiaV < vb.minV || vC + _meiaV > vb.maxV;
        }

        // SAT entre o retangulo alinhado da tag (centro uC,vC; meia hU,hV) e um obstaculo rotacionado.
        private static bool ColideTagComObstaculo(double tCU, double tCV, double tHU, double tHV, ObstaculoRect ob)
        {
            // Fast path for unrotated obstacles: a plain AABB overlap with strict inequalities, so
            // rectangles that only touch do not collide.
            if (ob.sinA == 0.0)
                return tCU - tHU < ob.cU + ob.hU && tCU + tHU > ob.cU - ob.hU &&
                       tCV - tHV < ob.cV + ob.hV && tCV + tHV > ob.cV - ob.hV;
            // Separating-axis test on four axes: the tag's U and V, then the obstacle's own two
            // axes. Any gap on one of them rules out a collision.
            double dU = tCU - ob.cU, dV = tCV - ob.cV;
            double ra1 = ob.hU * Math.Abs(ob.cosA) + ob.hV * Math.Abs(ob.sinA);
            if (Math.Abs(dU) > (tHU + ra1)) return false;
            double ra2 = ob.hU * Math.Abs(ob.sinA) + ob.hV * Math.Abs(ob.cosA);
            if (Math.Abs(dV) > (tHV + ra2)) return false;
            double ao = dU * ob.cosA + dV * ob.sinA;
            double tao = tHU * Math.Abs(ob.cosA) + tHV * Math.Abs(ob.sinA);
            if (Math.Abs(ao) > (tao + ob.hU)) return false;
            double av = -dU * ob.sinA + dV * ob.cosA;
            double tav = tHU * Math.Abs(ob.sinA) + tHV * Math.Abs(ob.cosA);
            if (Math.Abs(av) > (tav + ob.hV)) return false;
            return true;
        }

        // Contador clássico — itera a lista uma única vez com early skip de IDs ignorados.
        // Com ignorarFisico, considera apenas heads de tag, textos de anotação e linhas de chamada.
        private int ContarConflitos(double uCentro, double vCentro,
            HashSet<long> ignorarIds = null, bool ignorarFisico = false)
        {
            // The margin enlarges the tag on each side, so obstacles closer than _margem still
            // count as conflicts.
            double aU = _meiaU + _margem, aV = _meiaV + _margem;
            int conflitos = 0;
            foreach (var ob in _obstaculos)
            {
                if (ignorarIds != null && ignorarIds.Contains(ob.id)) continue;
                // With ignorarFisico, only annotation-type obstacles are counted, so physical
                // geometry does not block the spot.
                if (ignorarFisico &&
                    ob.tipo != TipoObstaculo.HeadTag
                    && ob.tipo != TipoObstaculo.TextoAnotacao
                    && ob.tipo != TipoObstaculo.LinhaChamada) continue;
                // Every obstacle that overlaps adds one, so the result ranks candidate spots by
                // how many things they hit.
                if (ColideTagComObstaculo(uCentro, vCentro, aU, aV, ob))
                    conflitos++;
            }
            return conflitos;
        }

        // Conta apenas conflitos contra obstáculos do tipo informado.
        private int ContarConflitosDoTipo(double uCentro, double vCentro,
            TipoObstaculo tipo, HashSet<long> ignorarIds = null)
        {
            double aU = _meiaU + _margem, aV = _meiaV + _margem;
            int conflitos = 0;
            foreach (var ob in _obstaculos)
            {
                if (ob.tipo != tipo) continue;
                if (ignorarIds != null && ignorarIds.Contains(ob.id)) continue;
                if (ColideTagComObstaculo(uCentro, vCentro, aU, aV, ob))
                    conflitos++;
            }
            return conflitos;
        }

        // Itera só obstáculos de um certo tipo.
        private IEnumerable<ObstaculoRect> ObstaculosDoTipo(TipoObstaculo tipo)
        {
            foreach (var ob in _obstaculos)
                if (ob.tipo == tipo) yield return ob;
        }

        // Igual ao ContarConflitos mas adiciona colisão com as tags já posicionadas
        // neste loop (uC, vC de cada tag posicionada).
        private int ContarConflitosComTags(double uCentro, double vCentro,
            List<(double uC, double vC, Detalhamento.TuboEntry e)> tagsPosicionadas,
            HashSet<long> ignorarIds = null)
        {
            // Colisão contra obstáculos pré-computados
            int conflitos = ContarConflitos(uCentro, vCentro, ignorarIds);

            // Colisão contra tags já posicionadas (AABB simples por tag)
            double minU = uCentro - _meiaU - _margem, minV = vCentro - _meiaV - _margem;
            // The margin is applied only on the candidate side. Placed tags use their bare half
            // sizes, so two tags need at least _margem between them.
            double maxU = uCentro + _meiaU + _margem, maxV = vCentro + _meiaV + _margem;
            foreach (var (pU, pV, _) in tagsPosicionadas)
            {
                // Every placed tag is assumed to have the same half size as the candidate.
                double pMinU = pU - _meiaU, pMinV = pV - _meiaV;
                double pMaxU = pU + _meiaU, pMaxV = pV + _meiaV;
                bool colide = minU < pMaxU && maxU > pMinU && minV < pMaxV && maxV > pMinV;
                if (colide) conflitos++;
            }
            return conflitos;
        }
    }
}
