/*
 * Builds the view's obstacle list `_obstaculos` from pipe fittings and accessories, plumbing,
 * mechanical and generic-model elements, column tags, and pipe or duct tags, reducing each to a
 * rectangle in the view's (u, v) plane. Element obstacles are axis-aligned boxes taken from view
 * bounding boxes. Tags add a head box plus one rotated rectangle per leader segment, and leader
 * ends are anchored on the head's edge. Pipe-tag head sizes come from per-view caches keyed by
 * type and tag text, which MapearObstaculos_TagsTubos refills before its loop, with scaled family
 * extents as the fallback. Per-category and per-element work sits inside empty catches, so one
 * failing element is skipped and the rest are still mapped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Artemis.Shared;
using Artemis.BackEnd.Detalhamento;

using Rect = (double uxMin, double uyMin, double uxMax, double uyMax);

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // ── MAPEAMENTO DE OBSTÁCULOS (uma vez por vista) ──
        //
        // Os obstáculos são coletados por categoria e acumulados em `_obstaculos`.

        void MapearObstaculos_PecasConexoes(Rect? cropFiltro)
        {
            // Each category is paired with the obstacle type its elements receive; the pairing,
            // not the element, decides the TipoObstaculo stored.
            var cats = new (BuiltInCategory cat, TipoObstaculo tipo)[]
            {
                (BuiltInCategory.OST_PipeFitting, TipoObstaculo.ElementoFisico),
                (BuiltInCategory.OST_PipeAccessory, TipoObstaculo.Acessorio),
            };
            foreach (var (cat, tipo) in cats)
            {
                // The outer try drops a whole category if collecting it throws, while the inner
                // try drops only the element whose processing threw.
                try
                {
                    foreach (Element e in FotoDaVista.DaCategoria(_doc, _view, cat))
                    {
                        try
                        {
                            if (!ProfMotor.Obstaculo(e)) continue;
                            // A null rectangle from the cropped box conversion means the element
                            // yields no usable area, so it is skipped before the visibility and
                            // crop step.
                            BoundingBoxXYZ bbVisE = CacheDaVista.Bb(e, _view);
                            Rect? rE = BbParaUvRecortado(bbVisE);
                            if (rE == null) continue;
                            AdicionarAabbSeVisivel(e, rE.Value, cropFiltro, tipo);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unlike the connection pass, elements here also pass element-level and category-level
        /// hiding checks, and their rectangle may come from up to three sources.
        /// </summary>
        void MapearObstaculos_PecasHidro(Rect? cropFiltro)
        {
            var cats = new (BuiltInCategory cat, TipoObstaculo tipo)[]
            {
                (BuiltInCategory.OST_PlumbingFixtures, TipoObstaculo.PecaHidro),
                (BuiltInCategory.OST_MechanicalEquipment, TipoObstaculo.OutroFisico),
                (BuiltInCategory.OST_GenericModel, TipoObstaculo.OutroFisico),
            };
            foreach (var (cat, tipo) in cats)
            {
                try
                {
                    foreach (Element e in FotoDaVista.DaCategoria(_doc, _view, cat))
                    {
                        try
                        {
                            if (!ProfMotor.Obstaculo(e)) continue;
                            // Each hiding check has its own try, so a check that throws counts as
                            // "not hidden" and the element continues.
                            try { if (e.IsHidden(_view)) continue; } catch { }
                            try { if (e.Category != null && _view.GetCategoryHidden(e.Category.Id)) continue; } catch { }
                            // Elementos CAIXA (pelo nome): bb recortado primeiro;
                            // demais: bb visível primeiro.
                            Rect? rE;
                            // Whichever source is tried first, the other is consulted only when
                            // the first returns null.
                            if (ElEhCaixaPorNome(e))
                            {
                                rE = BbParaUvRecortado(CacheDaVista.Bb(e, _view));
                                if (rE == null) rE = BbVisivelEmUv(e);
                            }
                            else
                            {
                                rE = BbVisivelEmUv(e);
                                if (rE == null) rE = BbParaUvRecortado(CacheDaVista.Bb(e, _view));
                            }
                            // When RetanguloVisivelUv succeeds, its rectangle replaces the one
                            // chosen above even if that was non-null; ContarTrocaGeom receives the
                            // old area (0 when none) and the new one, e.g. an old 2×1 box and a
                            // new 1.5×1 box give 2 and 1.5.
                            if (RetanguloVisivelUv(e, out var uxE, out var uyE, out var uxE2, out var uyE2))
                            {
                                ContarTrocaGeom(rE != null ? System.Math.Abs((rE.Value.uxMax - rE.Value.uxMin) * (rE.Value.uyMax - rE.Value.uyMin)) : 0, System.Math.Abs((uxE2 - uxE) * (uyE2 - uyE)));
                                rE = (uxE, uyE, uxE2, uyE2);
                            }
                            // Null here means both box sources failed and RetanguloVisivelUv
                            // returned false.
                            if (rE == null) continue;
                            AdicionarAabbSeVisivel(e, rE.Value, cropFiltro, tipo);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
        }

        void MapearObstaculos_TagsColunas(Rect? cropFiltro)
        {
            // Tags de coluna: caixa do head + segmentos da linha de chamada (se houver leader).
            double zCut = MmP(0.05);
            // `zCut` is later passed as the half-width of every leader obstacle this tag adds, so
            // the leader obstacles are thin strips around the leader line.
            try
            {
                foreach (IndependentTag tg in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
                {
                    try
                    {
                        if (!TagEhDeColuna(tg)) continue;
                        try { if (tg.IsHidden(_view)) continue; } catch { }
                        // Tags the floor-plan filter will remove are skipped entirely, so neither
                        // their head nor their leaders become obstacles.
                        if (FiltroPlantaBaixaLocal.TagSeraFiltrada(tg, _view)) continue;
                        XYZ tHead = tg.TagHeadPosition;
                        var (uxC, uyC) = UvDePt(tHead);
                        // The head box is centred on the head position, with half-dimensions
                        // measured from the tag's view box or taken from the fallback values.
                        var (meiaWTagT, meiaHTagT) = ObterDimsFamiliaTagColuna(tg);
                        // Só adiciona a caixa do head se ela tocar o crop.
                        bool dentroCrop = true;
                        if (cropFiltro != null)
                        {
                            var c = cropFiltro.Value;
                            // Strict comparisons mean the box must overlap the crop with positive
                            // extent; with crop uxMin 0, uxC -1 and half-width 1, the right edge
                            // is exactly 0 and the head is excluded.
                            dentroCrop = uxC + meiaWTagT > c.uxMin && uxC - meiaWTagT < c.uxMax &&
                                         uyC + meiaHTagT > c.uyMin && uyC - meiaHTagT < c.uyMax;
                        }
                        if (dentroCrop)
                        {
                            _obstaculos.Add(ObstaculoRect.FromAABB(
                                uxC - meiaWTagT, uyC - meiaHTagT,
                                uxC + meiaWTagT, uyC + meiaHTagT,
                                ElementIdCompat.ValorId(tg.Id), TipoObstaculo.HeadTag));
                        }

                        // Leaders are still processed when the head box lies outside the crop,
                        // because each segment gets its own crop test in
                        // AddSegmentoLeaderObstaculo.
                        if (!tg.HasLeader) continue;
                        // Linha de chamada como obstáculo SEPARADO: com dobra, dois
                        // segmentos (head → dobra, dobra → ponta); sem dobra, um só.
                        bool endCondTgLd = false;
                        // The stored leader end is read only for a Free end condition; otherwise,
                        // or if reading it throws, the end is the tagged element's representative
                        // point.
                        try { endCondTgLd = tg.LeaderEndCondition == LeaderEndCondition.Free; } catch { }
                        try
                        {
                            var lrefs = new List<Reference>();
                            // If GetTaggedReferences throws, the list stays empty and the tag
                            // contributes no leader segments.
                            try { lrefs.AddRange(tg.GetTaggedReferences()); } catch { }
                            foreach (var lr in lrefs)
                            {
                                // A missing elbow, or one whose read throws, leaves null and
                                // selects the single-segment branch below.
                                XYZ lElbow = null; try { lElbow = tg.GetLeaderElbow(lr); } catch { }
                                XYZ lCell = null;
                                if (endCondTgLd) { try { lCell = tg.GetLeaderEnd(lr); } catch { } }
                                if (lCell == null)
                                {
                                    try { var el = _doc.GetElement(lr); lCell = ObterCentroParaLeader(el); } catch { }
                                }
                                if (lCell == null) continue;
                                var (uxM, uyM) = UvDePt(lCell);
                                if (lElbow != null)
                                {
                                    var (uxE, uyE) = UvDePt(lElbow);
                                    // The anchor is where the line through elbow and leader end
                                    // crosses the head box, taking the crossing nearest the elbow;
                                    // if the line misses the box, the anchor is the middle of the
                                    // edge facing the elbow.
                                    var anchorP = IntersectarLinhaComRetangulo(
                                        uxE, uyE, uxM, uyM, uxC, uyC, meiaWTagT, meiaHTagT)
                                        ?? CalcularAnchorLeaderNaAresta(uxC, uyC, meiaWTagT, meiaHTagT, uxE, uyE);
                                    // Starting the first segment at the box edge rather than the
                                    // head centre keeps it from duplicating the area already
                                    // covered by the head obstacle.
                                    AddSegmentoLeaderObstaculo(anchorP.x, anchorP.y, uxE, uyE, zCut, ElementIdCompat.ValorId(tg.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                    AddSegmentoLeaderObstaculo(uxE, uyE, uxM, uyM, zCut, ElementIdCompat.ValorId(tg.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                }
                                else
                                {
                                    // Without an elbow, the single segment runs from the middle of
                                    // the head edge facing the leader end to that end.
                                    var anchorP = CalcularAnchorLeaderNaAresta(uxC, uyC, meiaWTagT, meiaHTagT, uxM, uyM);
                                    AddSegmentoLeaderObstaculo(anchorP.x, anchorP.y, uxM, uyM, zCut, ElementIdCompat.ValorId(tg.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        (double meiaLenFam, double meiaWidFam) ObterDimsFamiliaTagColuna(Autodesk.Revit.DB.IndependentTag tg)
        {
            // Meias-dimensões da tag a partir do bb da anotação na vista, medidas a
            // partir do head. Sem bb (ou medida muito pequena) usa _meiaU/_meiaV.
            double fallbackCapM = _meiaU;
            double fallbackCapN = _meiaV;
            try
            {
                // Both a missing view box and a failed UV conversion fall back to
                // `_meiaU`/`_meiaV` for both axes.
                var bbVista = OcultacaoAteOFim.CaixaNaVista(tg, _view);
                if (bbVista == null)
                {
                    return (fallbackCapM, fallbackCapN);
                }
                Rect? bbUv = BbParaUv(bbVista);
                if (bbUv == null)
                {
                    return (fallbackCapM, fallbackCapN);
                }
                XYZ head = tg.TagHeadPosition;
                var (uHead, vHead) = UvDePt(head);
                // The distances from the head to each side of the box are computed; per axis, the
                // smaller absolute value becomes the half-size. For example, a box spanning u
                // 0..10 with the head at u 3 gives 3 and 7, so 3 is used.
                double uH2 = uHead - bbUv.Value.uxMin;
                double uE2 = bbUv.Value.uxMax - uHead;
                double vH2 = vHead - bbUv.Value.uyMin;
                double vE2 = bbUv.Value.uyMax - vHead;
                double meiaHorizR = System.Math.Min(System.Math.Abs(uH2), System.Math.Abs(uE2));
                double meiaVertR = System.Math.Min(System.Math.Abs(vH2), System.Math.Abs(vE2));
                // Each axis is checked separately, so a flat box can keep its measured width and
                // still take the fallback height.
                if (meiaHorizR < MmP(0.5))
                {
                    meiaHorizR = fallbackCapM;
                }
                if (meiaVertR < MmP(0.5))
                {
                    meiaVertR = fallbackCapN;
                }
                return (meiaHorizR, meiaVertR);
            }
            catch { }
            return (fallbackCapM, fallbackCapN);
        }

        /// <summary>
        /// Uses the slab method on the unbounded line P(t) = (u1, v1) + t·(u2 − u1, v2 − v1). For
        /// each axis it finds the t interval inside that axis band, and the overlap of the
        /// intervals runs from tMax (entry) to tMin (exit). t is not clamped, so the point returned
        /// can lie behind (u1, v1) or past (u2, v2).
        /// </summary>
        static (double x, double y)? IntersectarLinhaComRetangulo(
            double u1, double v1, double u2, double v2, double cU, double cV, double hU, double hV)
        {
            double dU = u2 - u1, dV = v2 - v1;
            double U_min = cU - hU, U_max = cU + hU;
            double V_min = cV - hV, V_max = cV + hV;
            double tMax = double.NegativeInfinity, tMin = double.PositiveInfinity;
            // Near-zero direction components skip the division; the line then meets the box only
            // if its fixed coordinate is inside the band.
            if (System.Math.Abs(dU) > 1e-12)
            {
                double t0 = (U_min - u1) / dU, t1 = (U_max - u1) / dU;
                if (t0 > t1) { var tmp = t0; t0 = t1; t1 = tmp; }
                if (t0 > tMax) tMax = t0;
                if (t1 < tMin) tMin = t1;
            }
            else
            {
                // Reta paralela a U — sem intersecção se estiver fora da faixa U.
                if (u1 < U_min || u1 > U_max) return null;
            }
            if (System.Math.Abs(dV) > 1e-12)
            {
                double t0 = (V_min - v1) / dV, t1 = (V_max - v1) / dV;
                if (t0 > t1) { var tmp = t0; t0 = t1; t1 = tmp; }
                if (t0 > tMax) tMax = t0;
                if (t1 < tMin) tMin = t1;
            }
            else
            {
                if (v1 < V_min || v1 > V_max) return null;
            }
            // Disjoint intervals mean the line misses the rectangle.
            if (tMax > tMin) return null;
            // Of entry and exit, the t with the smaller absolute value is returned, i.e. the
            // crossing nearest (u1, v1); a tie picks the entry. For example, (0,0)→(10,0) against
            // centre (5,0) with half-sizes 1×1 gives t 0.4 and 0.6, so the result is (4,0).
            double t = System.Math.Abs(tMax) <= System.Math.Abs(tMin) ? tMax : tMin;
            return (u1 + t * dU, v1 + t * dV);
        }

        /// <summary>
        /// Picks the middle of the box edge facing the target along the dominant axis of the
        /// head-to-target offset; ties, including a zero offset, choose the horizontal edge, and a
        /// zero component counts as positive. For example, head (0,0) with half-sizes 2×1 and
        /// target (3,5) gives (0,1).
        /// </summary>
        static (double x, double y) CalcularAnchorLeaderNaAresta(
            double uH, double vH, double meiaU, double meiaV, double uAlvo, double vAlvo)
        {
            double dxA = uAlvo - uH, dyA = vAlvo - vH;
            if (System.Math.Abs(dxA) >= System.Math.Abs(dyA))
            {
                double sx = dxA >= 0 ? 1 : -1;
                return (uH + sx * meiaU, vH);
            }
            else
            {
                double sy = dyA >= 0 ? 1 : -1;
                return (uH, vH + sy * meiaV);
            }
        }

        // Intersecção de reta com OBB rotacionado. Primeiro rotaciona a reta
        // para o frame local do retângulo (-angRad), chama a intersecção AABB
        // e rotaciona o ponto de volta. angRad=0 degenera para o caso AABB.
        static (double x, double y)? IntersectarLinhaComObb(
            double u1, double v1, double u2, double v2,
            double cU, double cV, double hLen, double hWid, double angRad)
        {
            double cosA = System.Math.Cos(-angRad), sinA = System.Math.Sin(-angRad);
            double dx1 = u1 - cU, dy1 = v1 - cV, dx2 = u2 - cU, dy2 = v2 - cV;
            // Offsets from the centre are rotated by −angRad, so in local coordinates hLen lies
            // along local u and hWid along local v.
            double lu1 = dx1 * cosA - dy1 * sinA, lv1 = dx1 * sinA + dy1 * cosA;
            double lu2 = dx2 * cosA - dy2 * sinA, lv2 = dx2 * sinA + dy2 * cosA;
            var resLocal = IntersectarLinhaComRetangulo(lu1, lv1, lu2, lv2, 0, 0, hLen, hWid);
            if (!resLocal.HasValue) return null;
            double cosB = System.Math.Cos(angRad), sinB = System.Math.Sin(angRad);
            double luP = resLocal.Value.x, lvP = resLocal.Value.y;
            // The local hit is rotated back by +angRad and shifted by the centre; with angRad π/2,
            // local (1,0) maps to (cU, cV + 1).
            double uP = luP * cosB - lvP * sinB + cU;
            double vP = luP * sinB + lvP * cosB + cV;
            return (uP, vP);
        }

        // Anchor do leader na borda do OBB.
        static (double ax, double ay) CalcularAnchorLeaderNaArestaObb(
            double cU, double cV, double hLen, double hWid, double angRad, double uAlvo, double vAlvo)
        {
            // Applies the dominant-axis rule of CalcularAnchorLeaderNaAresta in the rectangle's
            // own frame. With angRad π/2 and the target straight above the centre, the local
            // offset is (1,0), so the anchor is the local +hLen edge, i.e. (cU, cV + hLen).
            double cosA = System.Math.Cos(-angRad), sinA = System.Math.Sin(-angRad);
            double du = uAlvo - cU, dv = vAlvo - cV;
            double lu = du * cosA - dv * sinA, lv = du * sinA + dv * cosA;
            double luA, lvA;
            if (System.Math.Abs(lu) >= System.Math.Abs(lv))
            {
                double sx = lu >= 0 ? 1 : -1;
                luA = sx * hLen; lvA = 0;
            }
            else
            {
                double sy = lv >= 0 ? 1 : -1;
                luA = 0; lvA = sy * hWid;
            }
            double cosB = System.Math.Cos(angRad), sinB = System.Math.Sin(angRad);
            double aU = luA * cosB - lvA * sinB + cU;
            double aV = luA * sinB + lvA * cosB + cV;
            return (aU, aV);
        }

        // Deriva a ponta da linha de chamada do `tg` varrendo os vértices da
        // caixa da anotação na vista e escolhendo o mais distante do head.
        // Retorna null se a caixa estiver indisponível.
        XYZ DerivarPontoFinalDoLeader(Autodesk.Revit.DB.IndependentTag tg)
        {
            try
            {
                Autodesk.Revit.DB.BoundingBoxXYZ bbVista = OcultacaoAteOFim.CaixaNaVista(tg, _view);
                if (bbVista == null) return null;
                XYZ head = tg.TagHeadPosition;
                XYZ farthest = null;
                double maxD = 0;
                // All eight corners of the box are tested. DistanceTo is the full 3D distance,
                // including Z, and on ties the first corner found is kept.
                foreach (double x in new[] { bbVista.Min.X, bbVista.Max.X })
                    foreach (double y in new[] { bbVista.Min.Y, bbVista.Max.Y })
                        foreach (double z in new[] { bbVista.Min.Z, bbVista.Max.Z })
                        {
                            var p = new XYZ(x, y, z);
                            double dXY = p.DistanceTo(head);
                            if (dXY > maxD) { maxD = dXY; farthest = p; }
                        }
                // If every corner coincides with the head, maxD stays 0 and null is returned.
                return farthest;
            }
            catch { return null; }
        }

        // Ponto representativo de um elemento alvo para derivar a ponta do
        // leader. Prioridade: centro da LocationCurve; LocationPoint;
        // centro do BB na vista. null se nada disponível.
        XYZ ObterCentroParaLeader(Element el)
        {
            if (el == null) return null;
            try
            {
                // For a curve, this returns the average of its two endpoints, which for an arc is
                // the chord midpoint rather than a point on the arc.
                if (el.Location is LocationCurve lc && lc.Curve != null)
                {
                    var sp = lc.Curve.GetEndPoint(0);
                    var ep = lc.Curve.GetEndPoint(1);
                    return new XYZ((sp.X + ep.X) * 0.5, (sp.Y + ep.Y) * 0.5, (sp.Z + ep.Z) * 0.5);
                }
                if (el.Location is LocationPoint lp)
                {
                    return lp.Point;
                }
                // The bounding-box centre is used only when the element has neither a curve nor a
                // point location; any exception also yields null.
                var bb = CacheDaVista.Bb(el, _view);
                if (bb != null)
                {
                    return new XYZ((bb.Min.X + bb.Max.X) * 0.5,
                                   (bb.Min.Y + bb.Max.Y) * 0.5,
                                   (bb.Min.Z + bb.Max.Z) * 0.5);
                }
            }
            catch
            {
            }
            return null;
        }

        // Adiciona o segmento A-B (linha de chamada) como um único obstáculo
        // OBB alinhado ao segmento, com meia-largura hWid. Segmentos
        // degenerados são ignorados.
        void AddSegmentoLeaderObstaculo(double uA, double vA, double uB, double vB,
                                        double hWid, long id, Rect? cropFiltro, TipoObstaculo tipo = TipoObstaculo.LinhaChamada)
        {
            // Converts the segment into centre, half-length and angle. For example, A(0,0) to
            // B(4,3) gives length 5, centre (2,1.5), half-length 2.5 and an angle of about 0.6435
            // rad; hWid is the half-thickness across the segment.
            double dx = uB - uA, dy = vB - vA;
            double len = System.Math.Sqrt(dx * dx + dy * dy);
            // Segments shorter than LEADER_SEG_MIN_FT, including zero-length ones, are dropped
            // before the division by len.
            if (len < LEADER_SEG_MIN_FT) return;
            double ux = dx / len, uy = dy / len;
            double meiaLen = len / 2;
            double cuA = (uA + uB) / 2, cvA = (vA + vB) / 2;
            double ang = System.Math.Atan2(uy, ux);
            var obs = ObstaculoRect.FromOBB(cuA, cvA, meiaLen, hWid, ang, id, tipo);
            if (ObbDentroDoCrop(obs, cropFiltro))
                _obstaculos.Add(obs);
        }

        // ---------------------------------------------------------------------
        // CATEGORIA-CANÔNICA DA TAG: para tags multicategoria, a categoria
        // efetiva vem do elemento anotado (TagMulticategoria.CategoriaEfetivaDaTag).
        // ---------------------------------------------------------------------
        internal static long CategoriaDaTagParaObstaculo(IndependentTag tg)
        {
            // A null tag, a null category, or a failure reading it returns 0.
            long FonteCatId = 0L;
            try
            {
                ElementId fonteId = tg?.Category?.Id;
                if (fonteId != null) FonteCatId = ElementIdCompat.ValorId(fonteId);
            }
            catch { }
            // -2005022: categoria das tags multicategoria.
            if (FonteCatId != -2005022L || tg == null)
                return FonteCatId;
            long catId = 0L;
            try
            {
                // For a multicategory tag, the category of the first tagged local element that has
                // one is used; catId stays 0 when none does, and that value is passed on.
                foreach (ElementId fEid in tg.GetTaggedLocalElementIds())
                {
                    // The cast to Element reaches the Document property through the base type.
                    Element fEl = ((Element)tg).Document.GetElement(fEid);
                    if (fEl?.Category == null) continue;
                    catId = ElementIdCompat.ValorId(fEl.Category.Id);
                    break;
                }
            }
            catch { }
            return Artemis.Shared.TagMulticategoria.CategoriaEfetivaDaTag(FonteCatId, catId);
        }

        void MapearObstaculos_TagsTubos(Rect? cropFiltro)
        {
            double zCut = MmP(0.05);
            // The caches must be refreshed before the loop, because ObterDimsTagTuboInstancia
            // reads `_cacheDimsTagTuboPorTexto` for every tag.
            PrecomputarCacheDimsTagsTubo();
            try
            {
                foreach (IndependentTag tg in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
                {
                    try
                    {
                        // Categoria CANÔNICA: só tags de tubo/duto.
                        long catIdT = CategoriaDaTagParaObstaculo(tg);
                        // Only tags whose effective category is a pipe or duct tag continue, so a
                        // multicategory tag counts when its tagged element resolves to one of
                        // these.
                        bool ehTubo = catIdT == (long)BuiltInCategory.OST_PipeTags
                                    || catIdT == (long)BuiltInCategory.OST_DuctTags;
                        if (!ehTubo) continue;
                        // Exclui tags de coluna (tratadas em MapearObstaculos_TagsColunas).
                        if (TagEhDeColuna(tg)) continue;
                        try { if (tg.IsHidden(_view)) continue; } catch { }
                        if (FiltroPlantaBaixaLocal.TagSeraFiltrada(tg, _view)) continue;

                        XYZ head = tg.TagHeadPosition;
                        var (uxH, uyH) = UvDePt(head);
                        // The same angle drives both the head measurement and the orientation of
                        // the head rectangle.
                        double rotAng = DetectarRotacaoTagTubo(tg);
                        var (meiaComprH, meiaContrH) = ObterDimsTagTuboInstancia(tg, rotAng);

                        ObstaculoRect obsH;
                        // Only an angle within 1e-6 of zero produces an axis-aligned box; a
                        // vertical tag (π/2) is stored as a rotated rectangle.
                        if (System.Math.Abs(rotAng) < 1e-6)
                        {
                            obsH = ObstaculoRect.FromAABB(uxH - meiaComprH, uyH - meiaContrH,
                                                           uxH + meiaComprH, uyH + meiaContrH,
                                                           ElementIdCompat.ValorId(tg.Id), TipoObstaculo.HeadTag);
                        }
                        else
                        {
                            obsH = ObstaculoRect.FromOBB(uxH, uyH, meiaComprH, meiaContrH,
                                                          rotAng, ElementIdCompat.ValorId(tg.Id), TipoObstaculo.HeadTag);
                        }
                        // The head uses ObbDentroDoCrop, unlike column-tag heads, which use the
                        // inline overlap test.
                        if (ObbDentroDoCrop(obsH, cropFiltro))
                            _obstaculos.Add(obsH);

                        // Leaders are added even when the head failed the crop test, since each
                        // segment is crop-tested separately.
                        if (!tg.HasLeader) continue;
                        // Cada referência anotada dá o ponto alvo (GlobalPoint ou centro do
                        // elemento). O leader é projetado numa direção ÚNICA, perpendicular
                        // à tag, do head até a projeção do alvo.
                        try
                        {
                            var refsLd = new List<Reference>();
                            try { refsLd.AddRange(tg.GetTaggedReferences()); } catch { }
                            // (−sin, cos) is the unit normal to the tag axis (cos, sin); at
                            // rotation 0 it is (0,1), so leaders run straight up or down from the
                            // head.
                            double dirUx = -System.Math.Sin(rotAng);
                            double dirUy = System.Math.Cos(rotAng);
                            foreach (var rl in refsLd)
                            {
                                XYZ rP = null;
                                // GlobalPoint can be null for references without a picked point,
                                // in which case the element's representative point is used.
                                try { rP = rl.GlobalPoint; } catch { }
                                if (rP == null)
                                {
                                    try { var rel = _doc.GetElement(rl); rP = ObterCentroParaLeader(rel); } catch { }
                                }
                                if (rP == null) continue;
                                var (uxR, uyR) = UvDePt(rP);
                                double dxR = uxR - uxH, dyR = uyR - uyH;
                                // projeta (dx, dy) na direção única (perpendicular à tag).
                                double projLeng = dxR * dirUx + dyR * dirUy;
                                double endUx = uxH + dirUx * projLeng;
                                double endUy = uyH + dirUy * projLeng;
                                AddSegmentoLeaderObstaculo(uxH, uyH, endUx, endUy, zCut,
                                                            ElementIdCompat.ValorId(tg.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }


        (double meiaCompr, double meiaContr) ObterDimsBaseTagTuboPorTipo(Autodesk.Revit.DB.IndependentTag tg)
        {
            // Dimensões base da FAMÍLIA da anotação, com cache por tipo.
            // Fallback fixo = compr 15mm, contr 4mm.
            var fallback = (meiaComprFt: MmP(15.0), meiaContrFt: MmP(4.0));
            // Returns the fixed fallback without caching when the type has no family or anything
            // throws; a family whose extents cannot be read caches the fallback for that type.
            try
            {
                Autodesk.Revit.DB.FamilySymbol sym =
                    _doc.GetElement(tg.GetTypeId()) as Autodesk.Revit.DB.FamilySymbol;
                if (sym?.Family == null) return fallback;

                long symId = ElementIdCompat.ValorId(sym.Id);
                // The cache is keyed by type id alone, so every instance of a type shares one base
                // size regardless of its text.
                if (_cacheDimsTagTuboPorSym.TryGetValue(symId, out var cached)) return cached;

                (double minX, double minY, double maxX, double maxY)? bbD = GetBbFamilia(sym.Family);
                if (bbD == null) { _cacheDimsTagTuboPorSym[symId] = fallback; return fallback; }

                double larguraFam = bbD.Value.maxX - bbD.Value.minX;
                double alturaFam = bbD.Value.maxY - bbD.Value.minY;
                // Family extents are multiplied by `_escala`, converted with M2Ft and halved; each
                // result below MmP(0.5) is replaced separately by 15 mm or 4 mm.
                double meiaCompr = M2Ft(larguraFam * _escala) * 0.5;
                double meiaContr = M2Ft(alturaFam * _escala) * 0.5;
                if (meiaCompr < MmP(0.5)) meiaCompr = MmP(15.0);
                if (meiaContr < MmP(0.5)) meiaContr = MmP(4.0);
                var dims = (meiaComprFt: meiaCompr, meiaContrFt: meiaContr);
                _cacheDimsTagTuboPorSym[symId] = dims;
                return dims;
            }
            catch { return fallback; }
        }

        // Rotação da tag de tubo:
        //   (a) `tg.RotationAngle`, normalizado para [-PI/2, PI/2];
        //   (b) se zero: TagOrientation (Horizontal → 0, Vertical → PI/2);
        //   (c) caso contrário: ângulo inferido do elemento anotado.
        double DetectarRotacaoTagTubo(Autodesk.Revit.DB.IndependentTag tg)
        {
            double rotAngRad = 0;
            try { rotAngRad = tg.RotationAngle; } catch { }
            // Values within 1e-9 of zero fall through to the orientation check.
            if (System.Math.Abs(rotAngRad) > 1e-9)
            {
                // Normaliza para [-PI/2, PI/2]: interessa o eixo da tag, não o sentido.
                while (rotAngRad > System.Math.PI / 2) rotAngRad -= System.Math.PI;
                while (rotAngRad < -System.Math.PI / 2) rotAngRad += System.Math.PI;
                // For example, 3π/4 normalises to −π/4; exactly ±π/2 is left unchanged because the
                // loop conditions are strict.
                return rotAngRad;
            }
            try
            {
                var ori = tg.TagOrientation;
                if (ori == Autodesk.Revit.DB.TagOrientation.Horizontal) return 0.0;
                if (ori == Autodesk.Revit.DB.TagOrientation.Vertical) return System.Math.PI / 2;
                // Orientations other than Horizontal or Vertical use the tagged element's angle,
                // normalised the same way; if that inference throws, 0 is returned.
                double rotInf = InferirAnguloDoElementoTaggeado(tg);
                while (rotInf > System.Math.PI / 2) rotInf -= System.Math.PI;
                while (rotInf < -System.Math.PI / 2) rotInf += System.Math.PI;
                return rotInf;
            }
            catch { }
            return 0.0;
        }

        // Pré-computa as dims do head para todas as tags de tubo da vista.
        // Resultado: `_cacheDimsTagTuboPorTexto` (por tipo + texto) e
        // `_cacheDimsTagTuboPorTextoExato` (chaves medidas em rotação horizontal/vertical).
        void PrecomputarCacheDimsTagsTubo()
        {
            // Clearing both caches on each call limits their entries to the current view's tags.
            _cacheDimsTagTuboPorTexto.Clear();
            _cacheDimsTagTuboPorTextoExato.Clear();
            try
            {
                foreach (IndependentTag t in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
                {
                    try
                    {
                        long _catEff = CategoriaDaTagParaObstaculo(t);
                        bool _ehTubo = _catEff == (long)BuiltInCategory.OST_PipeTags
                                    || _catEff == (long)BuiltInCategory.OST_DuctTags;
                        // Unlike MapearObstaculos_TagsTubos, this loop does not apply
                        // FiltroPlantaBaixaLocal, so tags that will be filtered are still
                        // measured.
                        if (!_ehTubo) continue;
                        // Mesmo exclude de tags de coluna que MapearObstaculos_TagsTubos.
                        if (TagEhDeColuna(t)) continue;
                        try { if (t.IsHidden(_view)) continue; } catch { }

                        long symIdT = ElementIdCompat.ValorId(t.GetTypeId());
                        string textoTag = "";
                        try { textoTag = t.TagText ?? ""; } catch { }
                        // Tags of the same type with the same text share one entry, so the first
                        // exact measurement for a key is kept for all of them.
                        var keyPrecomp = (symIdT, textoTag);

                        // Pula se já cacheado E exato.
                        if (_cacheDimsTagTuboPorTextoExato.Contains(keyPrecomp)) continue;

                        double rotAngRad = DetectarRotacaoTagTubo(t);
                        double absR = System.Math.Abs(rotAngRad);
                        // With a 1° tolerance, 0.5° counts as horizontal and 89.5° as vertical, so
                        // both are exact, while 45° is stored but stays replaceable by a later tag
                        // with the same key.
                        const double tolRotPC = 1.0 * System.Math.PI / 180.0;
                        bool ehHoriz = absR < tolRotPC;
                        bool ehVertical = System.Math.Abs(absR - System.Math.PI / 2.0) < tolRotPC;
                        bool isExact = ehHoriz || ehVertical;

                        (double uR, double vR)? head = MedirHeadHibrido(t, rotAngRad);
                        // A failed measurement leaves no entry, so ObterDimsTagTuboInstancia falls
                        // back to base dims and a fresh measurement.
                        if (head == null) continue;

                        _cacheDimsTagTuboPorTexto[keyPrecomp] = (head.Value.uR, head.Value.vR);
                        if (isExact) _cacheDimsTagTuboPorTextoExato.Add(keyPrecomp);
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Dims do head da tag de tubo: primeiro o cache por tipo + texto; sem
        // entrada, o maior entre as dims base do tipo e a medição do head.
        (double meiaComprInst, double meiaContrInst) ObterDimsTagTuboInstancia(Autodesk.Revit.DB.IndependentTag tg, double rotAng)
        {
            double meiaComprM, meiaContrM;
            try
            {
                long tidT = ElementIdCompat.ValorId(tg.GetTypeId());
                string _textoD = "";
                try { _textoD = tg.TagText ?? ""; } catch { }
                // A cache hit is returned as-is and is not compared with the type's base dims;
                // rotAng matters only on a miss.
                if (_cacheDimsTagTuboPorTexto.TryGetValue((tidT, _textoD), out var cachedExact))
                    return cachedExact;
            }
            catch { }
            var baseF = ObterDimsBaseTagTuboPorTipo(tg);
            meiaComprM = baseF.meiaCompr;
            meiaContrM = baseF.meiaContr;
            try
            {
                (double uR, double vR)? headT = MedirHeadHibrido(tg, rotAng);
                if (headT != null)
                    return (System.Math.Max(meiaComprM, headT.Value.uR), System.Math.Max(meiaContrM, headT.Value.vR));
            }
            catch { }
            // If the measurement is null or throws, the base dims of the type are used unchanged.
            return (meiaComprM, meiaContrM);
        }
    }
}
