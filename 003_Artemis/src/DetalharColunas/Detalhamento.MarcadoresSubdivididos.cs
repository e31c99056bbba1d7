/*
 * Turns annotation markers, element geometry and instance solids into rectangles in view UV space,
 * adding them to the shared _obstaculos list that the rest of the partial class treats as
 * obstacles. Section markers are split along their long axis into two caps and a thin middle
 * strip, and elevation markers into four quadrants. Elements with no usable box are measured by
 * copying them inside a transaction that is rolled back and reading the copy's box. Geometry
 * walkers, memoized family and parameter checks per symbol, and a visible-solid box builder feed
 * the same UV space through UvDePt and BbParaUv. Failures return 0, false or null and are not
 * propagated.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // ═══ Mapeia section marker (corte em planta) ═══
        // Divide o BB ao longo do EIXO LONGO em 3 pills: CAPA | TRAVESSÃO | CAPA.
        // Fora do cropFiltro o marker é mapeado assim mesmo; só fica registrado no log.
        private int MapearSectionMarkerSubdividido(Element el,
            (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            // Each piece is tagged with the marker's element id, so all three rectangles trace
            // back to the same element. The return value is the number of rectangles added: 3 on
            // success, 0 when nothing was added.
            try
            {
                // The view cache box is used first; the model-wide box from get_BoundingBox(null)
                // is the fallback when the cache has none.
                var bb = Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _view) ?? el.get_BoundingBox(null);
                var outer = BbParaUv(bb);
                if (!outer.HasValue) return 0;
                var (uMin, vMin, uMax, vMax) = outer.Value;
                double w = uMax - uMin, h = vMax - vMin;
                // Boxes narrower or shorter than MmP(1.0) are dropped, so degenerate markers add
                // nothing and return 0.
                if (w < MmP(1.0) || h < MmP(1.0)) return 0;
                if (cropFiltro.HasValue)
                {
                    var f = cropFiltro.Value;
                    // The comparisons are strict, so a box that only touches the crop edge counts
                    // as outside. For example, a marker spanning u 0..2 against a crop starting at
                    // u 2 gives 2 > 2, which is false.
                    bool intersects = uMax > f.uMin && uMin < f.uMax && vMax > f.vMin && vMin < f.vMax;
                    if (!intersects)
                        DebugLog($"    [MEDICAO] SectionMarker Id={ElementIdCompat.ValorId(el.Id)} esta FORA do cropFiltro mas foi mapeado assim mesmo (comportamento historico preservado)");
                }
                // A square box (h == w) takes the horizontal branch.
                bool dirEx = h > w;
                const double FRAC = 0.20;
                const double LEADER_HALF_MM = 0.05;
                if (dirEx)
                {
                    // With FRAC 0.20 and h = 10 above vMin = 0, splitTop is 2 and splitBottom is
                    // 8. The result is two caps 2 high and a middle strip 6 long.
                    double splitTop = vMin + h * FRAC;
                    double splitBottom = vMin + h * (1 - FRAC);
                    _obstaculos.Add(ObstaculoRect.FromAABB(uMin, vMin, uMax, splitTop, ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao));
                    double cx = (uMin + uMax) * 0.5;
                    // The middle piece is a thin strip of MmP(0.05) on each side of the center
                    // line, not the full width, so the gap beside the leader stays free.
                    double lh = MmP(LEADER_HALF_MM);
                    _obstaculos.Add(ObstaculoRect.FromAABB(cx - lh, splitTop, cx + lh, splitBottom, ElementIdCompat.ValorId(el.Id), TipoObstaculo.LinhaChamada));
                    _obstaculos.Add(ObstaculoRect.FromAABB(uMin, splitBottom, uMax, vMax, ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao));
                }
                else
                {
                    // This mirrors the vertical case on the U axis. With w = 10 and uMin = 0, the
                    // caps cover u 0..2 and 8..10, and the strip runs from 2 to 8 around cy.
                    double splitLeft = uMin + w * FRAC;
                    double splitRight = uMin + w * (1 - FRAC);
                    _obstaculos.Add(ObstaculoRect.FromAABB(uMin, vMin, splitLeft, vMax, ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao));
                    double cy = (vMin + vMax) * 0.5;
                    double lh = MmP(LEADER_HALF_MM);
                    _obstaculos.Add(ObstaculoRect.FromAABB(splitLeft, cy - lh, splitRight, cy + lh, ElementIdCompat.ValorId(el.Id), TipoObstaculo.LinhaChamada));
                    _obstaculos.Add(ObstaculoRect.FromAABB(splitRight, vMin, uMax, vMax, ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao));
                }
                return 3;
            }
            catch { return 0; }
        }

        // ═══ Mapeia elevation marker (corte em elevação) ═══
        // Divide o BB em 4 quadrantes cartesianos, cada um mapeado como texto de anotação.
        // Fora do cropFiltro o marker é mapeado assim mesmo; só fica registrado no log.
        private int MapearElevationMarkerSubdividido(Element el,
            (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
        {
            // This follows the same box, size and crop steps as the section marker, but uses four
            // equal quadrants with no thin strip. It returns 4 on success and 0 otherwise.
            try
            {
                var bb = Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _view) ?? el.get_BoundingBox(null);
                var outer = BbParaUv(bb);
                if (!outer.HasValue) return 0;
                var (uMin, vMin, uMax, vMax) = outer.Value;
                double w = uMax - uMin, h = vMax - vMin;
                if (w < MmP(1.0) || h < MmP(1.0)) return 0;
                if (cropFiltro.HasValue)
                {
                    var f = cropFiltro.Value;
                    bool intersects = uMax > f.uMin && uMin < f.uMax && vMax > f.vMin && vMin < f.vMax;
                    if (!intersects)
                        DebugLog($"    [MEDICAO] ElevationMarker Id={ElementIdCompat.ValorId(el.Id)} esta FORA do cropFiltro mas foi mapeado assim mesmo (comportamento historico preservado)");
                }
                // For a box u 0..4 and v 0..2, the midpoints are (2, 1), which gives four 2×1
                // rectangles that cover the whole box without overlap.
                double midU = (uMin + uMax) * 0.5;
                double midV = (vMin + vMax) * 0.5;
                _obstaculos.Add(ObstaculoRect.FromAABB(uMin, vMin, midU, midV, ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao));
                _obstaculos.Add(ObstaculoRect.FromAABB(midU, vMin, uMax, midV, ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao));
                _obstaculos.Add(ObstaculoRect.FromAABB(uMin, midV, midU, vMax, ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao));
                _obstaculos.Add(ObstaculoRect.FromAABB(midU, midV, uMax, vMax, ElementIdCompat.ValorId(el.Id), TipoObstaculo.TextoAnotacao));
                return 4;
            }
            catch { return 0; }
        }

         /// <summary>
         /// Phantom Twin Render: copia o elemento pra longe dentro de uma transação desfeita e
         /// lê o BB da cópia. True se algum retângulo foi acrescentado em <paramref name="rects"/>.
         /// </summary>
         bool TentarRenderPhantomTwin(Element el, List<ObstaculoRect> rects,
             (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
         {
             // The flow is: guard checks, copy inside a rolled-back transaction, read the copy's
             // box, shift it back by the copy offset, project it to UV, filter by size and crop,
             // and then split it into pieces or outline it. Pieces go to both _obstaculos and the
             // caller's rects list.
             try
             {
                 // An element that cannot be mirrored is rejected only when it is also pinned.
                 // Unpinned elements that cannot be mirrored still go on to the copy attempt.
                 if (!Autodesk.Revit.DB.ElementTransformUtils.CanMirrorElement(_doc, el.Id))
                 {
                     if (el.Pinned) return false;
                 }

                 // The copy is placed at this fixed offset in Revit internal units, and the same
                 // vector is subtracted from its box later.
                 XYZ from = new XYZ(5000, 5000, 0);
                 // When the document is already modifiable, a transaction is open around this
                 // call, so the method returns before starting its own.
                 if (_doc.IsModifiable)
                 {
                     // Transação aberta no doc ao rodar via addin (command.Execute). Não vaza.
                     DebugLog($"    PhantomTwin PULADO: transacao ja aberta no doc (Id={ElementIdCompat.ValorId(el.Id)})");
                     return false;
                 }
                 // Both values stay null unless the copy succeeds, and a null twinBb makes the
                 // method return false after the rollback.
                 ElementId twinId = null;
                 BoundingBoxXYZ twinBb = null;

                 // Toda mutação do doc passa por Transaction. O RollBack garante que o phantom
                 // twin (descartável, só pra ler o BB dele) NÃO persiste no documento.
                 using (var t = new Transaction(_doc, "Phantom Twin Render"))
                 {
                     t.Start();
                     try
                     {
                         var copied = ElementTransformUtils.CopyElement(_doc, el.Id, from);
                         if (copied != null && copied.Count > 0)
                         {
                             twinId = copied.First();
                             // Regenerate runs before the copy's box is read, so the box reflects
                             // the copied element.
                             _doc.Regenerate();
                             var twin = _doc.GetElement(twinId);
                             // The view-specific box is tried first, and the model box is used
                             // when the view gives none.
                             twinBb = twin?.get_BoundingBox(_view);
                             if (twinBb == null) twinBb = twin?.get_BoundingBox(null);
                         }
                     }
                     catch { }
                     // RollBack discards the copy, so only the box values read before this point
                     // survive.
                     t.RollBack();
                 }
                 if (twinBb == null) return false;
                 // Subtracting the offset moves the copy's corners back toward the source
                 // element's position before projection.
                 XYZ twinMin = twinBb.Min - from;
                 XYZ twinMax = twinBb.Max - from;
                 var pa = UvDePt(twinMin);
                 double aU = pa.u, aV = pa.v;
                 var pb = UvDePt(twinMax);
                 double bU = pb.u, bV = pb.v;
                 // The projected corners are re-sorted because the UV mapping can reverse which
                 // corner is smaller on either axis.
                 double uMin = Math.Min(aU, bU), uMax = Math.Max(aU, bU);
                 double vMin = Math.Min(aV, bV), vMax = Math.Max(aV, bV);
                 // A projected box thinner than MmP(0.5) on either axis is rejected before the
                 // crop check.
                 if ((uMax - uMin) < MmP(0.5) || (vMax - vMin) < MmP(0.5)) return false;

                 // FILTRO CRÍTICO: a instância real pode estar FORA do cropFiltro.
                 // Validação simples por AABB-intersection com o crop.
                 double wAabb = uMax - uMin, hAabb = vMax - vMin;
                 double maxDimAabb = Math.Max(wAabb, hAabb);
                 // The smaller side is clamped to at least MmP(0.5) so the ratio never divides by
                 // zero. For w = 9 and h = 2, the ratio is 4.5.
                 double minDimAabb = Math.Max(MmP(0.5), Math.Min(wAabb, hAabb));
                 double razaoAabb = maxDimAabb / minDimAabb;

                 bool intersectsCrop = true;
                 if (cropFiltro.HasValue)
                 {
                     var f = cropFiltro.Value;
                     // A box outside the crop returns false here, after the whole copy and
                     // rollback have already run.
                     intersectsCrop = (uMax > f.uMin && uMin < f.uMax && vMax > f.vMin && vMin < f.vMax);
                 }
                 if (!intersectsCrop) return false;

                 // Boxes with a ratio above 3:1 are treated as a long marker with two heads and a
                 // line. A ratio of exactly 3 goes to the outline branch.
                 if (razaoAabb > 3.0)
                 {
                     // Aspect alto (>3:1): pill horizontal/vertical fininho.
                     // Subdivide em 2 cabeças (extremidades) + 1 linha central.
                     const double FRAC_INTERNO = 0.20;
                     if (hAabb > wAabb) // trave vertical → divide no eixo V
                     {
                         // With hAabb = 10 and vMin = 0, the heads cover v 0..2 and 8..10, and the
                         // line strip runs from 2 to 8, MmP(0.05) on each side of uC.
                         double vA = vMin + hAabb * FRAC_INTERNO;
                         double vB = vMin + hAabb * (1 - FRAC_INTERNO);
                         double uC = (uMin + uMax) * 0.5;
                         double uHalfLine = MmP(0.05);
                         var cabecaA = ObstaculoRect.FromAABB(uMin, vMin, uMax, vA, ElementIdCompat.ValorId(el.Id), TipoObstaculo.MarcadorDetalheCabeca);
                         var linha = ObstaculoRect.FromAABB(uC - uHalfLine, vA, uC + uHalfLine, vB, ElementIdCompat.ValorId(el.Id), TipoObstaculo.MarcadorDetalheLinha);
                         var cabecaB = ObstaculoRect.FromAABB(uMin, vB, uMax, vMax, ElementIdCompat.ValorId(el.Id), TipoObstaculo.MarcadorDetalheCabeca);
                         // Each piece is added to the shared _obstaculos list and to the caller's
                         // rects, which is what the boolean result checks.
                         _obstaculos.Add(cabecaA);
                         rects.Add(cabecaA);
                         _obstaculos.Add(linha);
                         rects.Add(linha);
                         _obstaculos.Add(cabecaB);
                         rects.Add(cabecaB);
                     }
                     else // travessão horizontal → divide no eixo U
                     {
                         // This mirrors the vertical case on U, with heads at the left and right
                         // 20% and a thin line strip along v0 between them.
                         double uA = uMin + wAabb * FRAC_INTERNO;
                         double uB = uMin + wAabb * (1 - FRAC_INTERNO);
                         double v0 = (vMin + vMax) * 0.5;
                         double vHalfLine = MmP(0.05);
                         var cabecaA = ObstaculoRect.FromAABB(uMin, vMin, uA, vMax, ElementIdCompat.ValorId(el.Id), TipoObstaculo.MarcadorDetalheCabeca);
                         var linha = ObstaculoRect.FromAABB(uA, v0 - vHalfLine, uB, v0 + vHalfLine, ElementIdCompat.ValorId(el.Id), TipoObstaculo.MarcadorDetalheLinha);
                         var cabecaB = ObstaculoRect.FromAABB(uB, vMin, uMax, vMax, ElementIdCompat.ValorId(el.Id), TipoObstaculo.MarcadorDetalheCabeca);
                         _obstaculos.Add(cabecaA);
                         rects.Add(cabecaA);
                         _obstaculos.Add(linha);
                         rects.Add(linha);
                         _obstaculos.Add(cabecaB);
                         rects.Add(cabecaB);
                     }
                 }
                 else
                 {
                     // Aspect baixo (quase quadrado): fallback pra 4 segmentos delgados.
                     const double SEG_MM_OTICO = 0.05;
                     // The four calls trace the box perimeter as bottom, right, top and left
                     // edges, with each edge cropped and sized by AddSegmentoLeaderObstaculo.
                     AddSegmentoLeaderObstaculo(uMin, vMin, uMax, vMin, MmP(SEG_MM_OTICO), ElementIdCompat.ValorId(el.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                     AddSegmentoLeaderObstaculo(uMax, vMin, uMax, vMax, MmP(SEG_MM_OTICO), ElementIdCompat.ValorId(el.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                     AddSegmentoLeaderObstaculo(uMax, vMax, uMin, vMax, MmP(SEG_MM_OTICO), ElementIdCompat.ValorId(el.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                     AddSegmentoLeaderObstaculo(uMin, vMax, uMin, vMin, MmP(SEG_MM_OTICO), ElementIdCompat.ValorId(el.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                 }
                 // The result is true whenever rects is non-empty, which also counts rectangles
                 // the caller already placed in the list before this call.
                 return rects.Count > 0;
             }
             catch { }
             return false;
         }

         /// <summary>
         /// Percorre a geometria do element coletando:
         /// (a) segmentos de curvas como PILLS estreitos (MarcadorDetalheLinha);
         /// (b) solids pelo AABB dos 8 cantos do bbox (TextoAnotacao), se intersectam o cropFiltro.
         /// Para GeometryInstance, os elementos dentro do symbol são transformados pela
         /// transform da instância antes de virar pill/solid.
         /// Retorna quantos itens foram mapeados.
         /// </summary>
         int ProcessarGeometryObject(GeometryObject go, Transform tr, long id,
             (double uMin, double vMin, double uMax, double vMax)? cropFiltro)
         {
             // count is returned even if an exception stops the walk partway, so it holds whatever
             // was mapped up to that point.
             int count = 0;
             try
             {
                 if (go is GeometryInstance gi)
                 {
                     // Transforms compose down the nesting, so geometry two instances deep is
                     // moved by the parent transform times each child transform.
                     Transform combinada = tr.Multiply(gi.Transform);
                     GeometryElement geomSymbol = null;
                     // Symbol geometry is tried first, and instance geometry is the fallback when
                     // the symbol call fails or returns null. Either result is then walked with
                     // the combined transform.
                     try { geomSymbol = gi.GetSymbolGeometry(); } catch { }
                     if (geomSymbol == null)
                     {
                         try { geomSymbol = gi.GetInstanceGeometry(); } catch { }
                     }
                     if (geomSymbol == null) return count;
                     foreach (var inner in geomSymbol)
                         count += ProcessarGeometryObject(inner, combinada, id, cropFiltro);
                 }
                 else if (go is Curve c)
                 {
                     // Only the two endpoints are used, so an arc becomes the straight chord
                     // between its ends.
                     XYZ p0 = tr.OfPoint(c.GetEndPoint(0));
                     XYZ p1 = tr.OfPoint(c.GetEndPoint(1));
                     var a = UvDePt(p0);
                     double u0 = a.u, v0 = a.v;
                     var b = UvDePt(p1);
                     double u1 = b.u, v1 = b.v;
                     // Bin em mm: o tamanho físico não depende da escala da vista.
                     AddSegmentoLeaderObstaculo(u0, v0, u1, v1, MmP(LEADER_BIN_MM), id, cropFiltro, TipoObstaculo.MarcadorDetalheLinha);
                     // A curve counts as mapped even when AddSegmentoLeaderObstaculo drops it
                     // because of the crop filter.
                     count++;
                 }
                 else if (go is Solid s)
                 {
                     // Projeta os 8 cantos do bbox do solid (com a transform acumulada) pra UV.
                     try
                     {
                         var bb = s.GetBoundingBox();
                         if (bb != null)
                         {
                             // The solid's box may carry its own transform, so that transform is
                             // applied first and the accumulated instance transform is applied
                             // after it.
                             Transform trB = tr.Multiply(bb.Transform);
                             double xmin = bb.Min.X, ymin = bb.Min.Y, zmin = bb.Min.Z;
                             double xmax = bb.Max.X, ymax = bb.Max.Y, zmax = bb.Max.Z;
                             // The running min and max start at the opposite extremes so that the
                             // first projected corner sets all four bounds.
                             double aU = double.MaxValue, aV = double.MaxValue;
                             double aFar = double.MinValue, aFar2 = double.MinValue;
                             XYZ[] cantos = {
                                 new XYZ(xmin, ymin, zmin), new XYZ(xmax, ymin, zmin),
                                 new XYZ(xmin, ymax, zmin), new XYZ(xmax, ymax, zmin),
                                 new XYZ(xmin, ymin, zmax), new XYZ(xmax, ymin, zmax),
                                 new XYZ(xmin, ymax, zmax), new XYZ(xmax, ymax, zmax)
                             };
                             // All eight corners are projected because a rotated box can have any
                             // corner at the UV extreme. Using only Min and Max could cut the
                             // projection short.
                             foreach (var canto in cantos)
                             {
                                 XYZ w = trB.OfPoint(canto);
                                 var pw = UvDePt(w);
                                 double uu = pw.u, vv = pw.v;
                                 if (uu < aU) aU = uu;
                                 if (vv < aV) aV = vv;
                                 if (uu > aFar) aFar = uu;
                                 if (vv > aFar2) aFar2 = vv;
                             }
                             // Descarta o solid se o AABB não intersecta o cropFiltro.
                             bool intersectsCrop = true;
                             if (cropFiltro.HasValue)
                             {
                                 var f = cropFiltro.Value;
                                 // The test uses the same strict-overlap rule as the markers, so
                                 // solids that only touch the crop edge are skipped and not
                                 // counted.
                                 intersectsCrop = (aFar > f.uMin && aU < f.uMax
                                     && aFar2 > f.vMin && aV < f.vMax);
                             }
                             if (intersectsCrop)
                             {
                                 // The whole solid becomes a single annotation-text rectangle that
                                 // covers its projected box.
                                 _obstaculos.Add(ObstaculoRect.FromAABB(aU, aV, aFar, aFar2, id, TipoObstaculo.TextoAnotacao));
                                 count++;
                             }
                         }
                     } catch { }
                 }
             }
             catch { }
             return count;
         }

         bool TagEhDeColuna(IndependentTag tg)
         {
             try
             {
                 // The tag's type is loaded as a FamilySymbol. Tags with no family name, or whose
                 // type is not a FamilySymbol, are not column tags.
                 var tgSym = _doc.GetElement(tg.GetTypeId()) as FamilySymbol;
                 string fam = tgSym?.Family?.Name ?? "";
                 if (string.IsNullOrEmpty(fam)) return false;
                 foreach (var f in FAMS_TAG_COLUNA)
                 {
                     // This is a case-insensitive substring match, so any entry in FAMS_TAG_COLUNA
                     // that appears anywhere in the family name is enough.
                     if (fam.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                 }
             }
             catch { }
             return false;
         }

         bool ElEhCaixaPorNome(Element el)
         {
             try
             {
                 // Only family instances with a symbol are checked, and everything else is false.
                 if (!(el is FamilyInstance fi)) return false;
                 if (fi.Symbol == null) return false;
                 long symKey = ElementIdCompat.ValorId(fi.Symbol.Id);
                 bool cached;
                 // The result is memoized by symbol id, so every instance of the same type reuses
                 // the first answer and names are read once per type.
                 if (_cacheEhCaixaPorSym.TryGetValue(symKey, out cached)) return cached;
                 string fam = fi.Symbol.Family?.Name ?? "";
                 string sym = fi.Symbol.Name ?? "";
                 bool result = false;
                 foreach (var marker in MARCADORES_CAIXA)
                 {
                     // The family name and the type name are both searched case-insensitively, and
                     // the loop stops at the first marker found.
                     if (fam.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0 ||
                         sym.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) { result = true; break; }
                 }
                 _cacheEhCaixaPorSym[symKey] = result;
                 return result;
             }
             catch { }
             return false;
         }

         /// <summary>
         /// True quando a instância tem algum parâmetro Yes/No editável, que não é built-in,
         /// com valor desligado (0).
         /// </summary>
         bool InstanciaTemCheckboxEmOff(Element el)
         {
             try
             {
                 // Unlike InstanciaTemVisibilityParameter, this check is not cached, because
                 // parameter values can differ between instances of the same type.
                 if (!(el is FamilyInstance fi)) return false;
                 foreach (Parameter p in fi.Parameters)
                 {
                     try
                     {
                         // Yes/No values are stored as integers, so non-integer parameters are
                         // skipped before the costlier definition checks.
                         if (p.StorageType != StorageType.Integer) continue;
                         if (p.IsReadOnly) continue;
                         Definition def = p.Definition;
                         if (def == null) continue;
                         var bip0 = (def as InternalDefinition)?.BuiltInParameter;
                         // A built-in parameter reports a real BuiltInParameter value.
                         // Non-built-in parameters report INVALID or come from a definition that
                         // is not an InternalDefinition, and only those go on.
                         if (bip0 != null && bip0 != BuiltInParameter.INVALID) continue;
                         bool ehYesNo = false;
                         // If the data type query throws, the parameter is treated as not Yes/No
                         // and skipped.
                         try { ehYesNo = (def.GetDataType() == SpecTypeId.Boolean.YesNo); }
                         catch { }
                         if (!ehYesNo) continue;
                         // The method returns true at the first editable Yes/No parameter found
                         // off. A parameter that throws is skipped without ending the loop.
                         if (p.AsInteger() == 0) return true;
                     }
                     catch { }
                 }
             }
             catch { }
             return false;
         }

         bool InstanciaTemVisibilityParameter(Element el)
         {
             try
             {
                 if (!(el is FamilyInstance fi)) return false;
                 if (fi.Symbol == null) return false;
                 // The result is keyed by symbol id, so it describes the type. Parameter values
                 // are never read here, and read-only parameters are not excluded.
                 long symKey = ElementIdCompat.ValorId(fi.Symbol.Id);
                 bool cached;
                 if (_cacheTemVisParamPorSym.TryGetValue(symKey, out cached)) return cached;

                 // Qualquer parâmetro Yes/No (storage Integer) que não seja built-in conta como
                 // parâmetro de visibilidade. Memoizado por symbol.
                 bool temVisParam = false;
                 foreach (Parameter p in fi.Parameters)
                 {
                     try
                     {
                         if (p.StorageType != StorageType.Integer) continue;
                         Definition def = p.Definition;
                         if (def == null) continue;
                         var bip = (def as InternalDefinition)?.BuiltInParameter;
                         if (bip != null && bip != BuiltInParameter.INVALID) continue;
                         // The loop stops at the first integer, non-built-in parameter whose data
                         // type is Yes/No.
                         try { if (def.GetDataType() == SpecTypeId.Boolean.YesNo) { temVisParam = true; break; } }
                         catch { }
                     }
                     catch { }
                 }
                 // Both true and false results are cached. A failure before this line returns
                 // false without caching, so it is retried on the next call.
                 _cacheTemVisParamPorSym[symKey] = temVisParam;
                 return temVisParam;
             }
             catch { }
             return false;
         }

        // ─── Detecção de solids ocultos na instância ──────────────────────
        // Conta os solids da geometria da vista com e sem IncludeNonVisibleObjects;
        // se a contagem com os não visíveis for maior, a instância tem solid oculto.
         int ContarSolidsVisiveis(Element el, bool incluirNaoVisiveis)
         {
             try
             {
                 // The geometry comes from the current view, and incluirNaoVisiveis controls
                 // whether objects hidden in that view are included.
                 var opts = new Options { View = _view, ComputeReferences = false, IncludeNonVisibleObjects = incluirNaoVisiveis };
                 GeometryElement ge = el.get_Geometry(opts);
                 if (ge == null) return 0;
                 int n = 0;
                 // Nested symbol geometry is walked recursively. No transform is applied because
                 // only a count is needed.
                 void Iter(GeometryElement g)
                 {
                     foreach (var go in g)
                     {
                         try
                         {
                             if (go is GeometryInstance inst)
                             {
                                 var symGeom = inst.GetSymbolGeometry();
                                 if (symGeom != null) Iter(symGeom);
                             }
                             else if (go is Solid s)
                             {
                                 // Solids with no faces or with a volume at or below 1e-9 are not
                                 // counted, so empty or placeholder solids do not change the
                                 // result.
                                 if (s.Faces != null && s.Faces.Size > 0 && s.Volume > 1e-9) n++;
                             }
                         }
                         catch { }
                     }
                 }
                 Iter(ge);
                 return n;
             }
             catch { return 0; }
         }

         bool InstanciaTemSolidOculto(Element el)
         {
             try
             {
                 int visiveis = ContarSolidsVisiveis(el, incluirNaoVisiveis: true);
                 int total    = ContarSolidsVisiveis(el, incluirNaoVisiveis: false);
                 // The first count includes non-visible objects and the second does not. The
                 // result is true only when including them finds more solids.
                 return visiveis > total;
             }
             catch { }
             return false;
         }

         // Área (u_size * v_size) de um bb — 0 se inválido.
         static double AreaDoBb((double uMin, double vMin, double uMax, double vMax) bb)
         {
             double u = bb.uMax - bb.uMin, v = bb.vMax - bb.vMin;
             // The negated comparisons also make NaN sizes return 0, because NaN > 0 is false.
             if (!(u > 0) || !(v > 0)) return 0;
             return u * v;
         }

         /// <summary>Dos candidatos não-nulos, escolhe o de MAIOR área (u · v). Retorna null se
         /// todos os candidatos forem null ou de área não positiva.</summary>
         (double uMin, double vMin, double uMax, double vMax)? MaiorAreaEntre(
             params (double uMin, double vMin, double uMax, double vMax)?[] candidatos)
         {
             (double uMin, double vMin, double uMax, double vMax)? melhor = null;
             // Starting at 0 means a candidate must have a positive area to be chosen. If two
             // candidates have the same area, the earlier one is kept because the test is strict.
             double melhorArea = 0;
             foreach (var c in candidatos)
             {
                 if (!c.HasValue) continue;
                 var bb = c.Value;
                 double area = (bb.uMax - bb.uMin) * (bb.vMax - bb.vMin);
                 if (area <= 0) continue;
                 // For example, areas of 4, null and 6 select the third candidate, and an all-null
                 // or all-zero list returns null.
                 if (area > melhorArea) { melhorArea = area; melhor = bb; }
             }
             return melhor;
         }

         /// <summary>True se alguma subcategoria de <paramref name="cat"/> está oculta em _view.
         /// Memoizado por categoria em _cacheSubcatHiddenPorCat.</summary>
         bool VistaTemAlgumaSubcatHidden(BuiltInCategory cat)
         {
             try
             {
                 // The category enum value serves as the cache key, so each category is resolved
                 // against the view only once.
                 long catKey = (long)cat;
                 bool res;
                 if (_cacheSubcatHiddenPorCat.TryGetValue(catKey, out res)) return res;
                 Category catDoBip = Category.GetCategory(_doc, cat);
                 // A category missing from the document is cached as having no hidden subcategory.
                 if (catDoBip == null) { _cacheSubcatHiddenPorCat[catKey] = false; return false; }
                 bool hid = false;
                 foreach (Category subcat in catDoBip.SubCategories)
                 {
                     if (subcat == null) continue;
                     // The loop stops at the first subcategory hidden in _view. A subcategory
                     // whose check throws is treated as not hidden.
                     try { if (_view.GetCategoryHidden(subcat.Id)) { hid = true; break; } }
                     catch { }
                 }
                 _cacheSubcatHiddenPorCat[catKey] = hid;
                 return hid;
             }
             catch { }
             return false;
         }

         /// <summary>BB (em UV da vista) da união dos solids VISÍVEIS de UMA instância,
         /// pulando objetos cuja subcategoria está oculta na vista. Null se nenhum solid.</summary>
         (double uMin, double vMin, double uMax, double vMax)? BbDosSolidsVisiveisInstancia(Element el)
         {
             // Visibilidade da subcategoria de cada objeto via GraphicsStyle.
             bool SubcatEhVisivel(ElementId styleId)
             {
                 // A missing style, a style that is not a GraphicsStyle, or a lookup error all
                 // count as visible, so the object is included.
                 if (styleId == null || styleId == ElementId.InvalidElementId) return true;
                 try
                 {
                     var gs = _doc.GetElement(styleId) as GraphicsStyle;
                     var catId = gs?.GraphicsStyleCategory;
                     if (catId == null) return true;
                     return !_view.GetCategoryHidden(catId.Id);
                 }
                 catch { return true; }
             }
             try
             {
                 // Non-visible objects are requested on purpose, and they are then filtered by
                 // subcategory visibility in Iterar.
                 var opts = new Options { View = _view, ComputeReferences = false, IncludeNonVisibleObjects = true };
                 GeometryElement ge = el.get_Geometry(opts);
                 if (ge == null) return null;
                 // The bounds start at the opposite extremes, and achou records whether any corner
                 // was added, which is what separates no solids from a real box.
                 double uMin = double.MaxValue, vMin = double.MaxValue;
                 double uMax = double.MinValue, vMax = double.MinValue;
                 bool achou = false;

                 // Acumula os 8 cantos do BB do solid projetados pra UV da vista.
                 void AcumularBb(BoundingBoxXYZ bb, Transform xform)
                 {
                     if (bb == null) return;
                     // Aplica a transform do próprio BB e depois a transform acumulada.
                     Transform symTrAc = bb.Transform;
                     double[] cu = { bb.Min.X, bb.Max.X };
                     double[] cv = { bb.Min.Y, bb.Max.Y };
                     double[] cw = { bb.Min.Z, bb.Max.Z };
                     // The three nested loops produce all eight corner combinations of the min and
                     // max coordinates.
                     foreach (double sx in cu)
                     foreach (double sy in cv)
                     foreach (double sz in cw)
                     {
                         XYZ wp = new XYZ(sx, sy, sz);
                         if (symTrAc != null) wp = symTrAc.OfPoint(wp);
                         if (xform != null) wp = xform.OfPoint(wp);
                         var pt = UvDePt(wp);
                         double pu = pt.u, pv = pt.v;
                         if (pu < uMin) uMin = pu; if (pu > uMax) uMax = pu;
                         if (pv < vMin) vMin = pv; if (pv > vMax) vMax = pv;
                         achou = true;
                     }
                 }
                 void Iterar(GeometryElement geomEl, Transform xform)
                 {
                     foreach (var go in geomEl)
                     {
                         try
                         {
                             // Pula objeto cuja subcategoria está oculta NESTA vista.
                             if (!SubcatEhVisivel(go.GraphicsStyleId)) continue;
                             // An instance whose own style is hidden is skipped before this point,
                             // and everything nested inside it is skipped with it.
                             var gi = go as GeometryInstance;
                             if (gi != null)
                             {

                                 var symGeom = gi.GetSymbolGeometry();
                                 if (symGeom != null)
                                 {
                                     // At the top level xform is null, so Identity stands in and
                                     // the first instance's own transform starts the chain.
                                     Transform combinada = (xform ?? Transform.Identity).Multiply(gi.Transform);
                                     Iterar(symGeom, combinada);
                                 }
                             }
                             else if (go is Solid s)
                             {
                                 // Only solids with faces add to the box, and their volume is not
                                 // checked here.
                                 if (s.Faces != null && s.Faces.Size > 0)
                                     AcumularBb(s.GetBoundingBox(), xform);
                             }
                         }
                         catch { }
                     }
                 }

                 // The walk starts with no transform because top-level view geometry is already
                 // placed.
                 Iterar(ge, null);
                 // The method returns null when no solid added a corner, including when every
                 // object was filtered out as hidden.
                 if (!achou) return null;
                 return (uMin, vMin, uMax, vMax);
             }
             catch { return null; }
         }
    }
}
