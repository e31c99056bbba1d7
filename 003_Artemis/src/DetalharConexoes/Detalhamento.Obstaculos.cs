/*
 * Builds the list of obstacle rectangles, in view UV coordinates, that tag placement must avoid,
 * and provides the geometry and weight tests used against them. MapearObstaculosTipado clears
 * _obstaculos and sets _viewUv from the crop and section box. It then runs one mapper per obstacle
 * group, each behind its own switch, and each adds ObstaculoRect entries filtered by the crop.
 * Finally it copies the annotation-type obstacles into _obstaculosLeaderRelevantes. Family
 * bounding boxes come from a memory cache keyed by family name, then the shared FamiliaTagCache,
 * and only then from opening the family document. Element body rectangles are computed once and
 * cached on each ElementEntry.
 */
using System;
using System.Linq;

namespace DetalharConexoes
{
    public partial class Detalhamento : Autodesk.Revit.UI.IExternalCommand
    {
        /// <summary>
        /// Returns a family's XY box in mm as (minX, minY, maxX, maxY), trying three tiers in turn:
        /// _cacheBbFamilia keyed by family name, then FamiliaTagCache, then MedirBbFamilia. A
        /// failed measurement is stored as null in memory, so that family is not reopened on later
        /// calls. When the name cannot be read, the memory cache is neither read nor written.
        /// </summary>
        private (double, double, double, double)? GetBbFamilia(Autodesk.Revit.DB.Family fam)
        {
            string tnPre = null;
            // Reading Name is guarded; if it throws, tnPre stays null and this call skips the
            // memory cache.
            try { tnPre = fam != null ? fam.Name : null; } catch { }
            if (!string.IsNullOrEmpty(tnPre))
                lock (_cacheBbFamilia) {
                    // TryGetValue also succeeds for a stored null, so a family that failed before
                    // returns null here at once.
                    if (_cacheBbFamilia.TryGetValue(tnPre, out var mem)) return mem;
                }

            if (fam != null
                && Artemis.Shared.FamiliaTagCache.TentarCaixa(_doc, fam, "05.4", out var caixa))
            {
                // The stored array is read back in the same order it is written below: minX, minY,
                // maxX, maxY.
                var bb = (caixa[0], caixa[1], caixa[2], caixa[3]);
                if (!string.IsNullOrEmpty(tnPre))
                    lock (_cacheBbFamilia) { _cacheBbFamilia[tnPre] = bb; }
                return bb;
            }

            var med = MedirBbFamilia(fam);
            // Only a successful measurement is persisted to FamiliaTagCache; a null result lives
            // only in the memory cache.
            if (fam != null && med != null)
                Artemis.Shared.FamiliaTagCache.GuardarCaixa(_doc, fam, "05.4",
                    new[] { med.Value.Item1, med.Value.Item2, med.Value.Item3, med.Value.Item4 });
            if (!string.IsNullOrEmpty(tnPre))
                lock (_cacheBbFamilia) { _cacheBbFamilia[tnPre] = med; }
            return med;
        }

        /// <summary>
        /// Opens the family as its own document and unions the model-space XY boxes of its non-type
        /// elements, converted with Ft2Mm. Elements wider or taller than LIMITE_FAM_MM are skipped,
        /// so one oversized element cannot inflate the box. Any exception returns null, and finally
        /// closes the family document without saving in every case.
        /// </summary>
        private (double, double, double, double)? MedirBbFamilia(Autodesk.Revit.DB.Family fam)
        {
            Autodesk.Revit.DB.Document famDoc = null;
            try {
                famDoc = _doc.EditFamily(fam);
                if (famDoc == null) return null;
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (Autodesk.Revit.DB.Element el in new Autodesk.Revit.DB.FilteredElementCollector(famDoc)
                    .WhereElementIsNotElementType().ToElements())
                {
                    try {
                        Autodesk.Revit.DB.BoundingBoxXYZ bb = el.get_BoundingBox(null);
                        // Elements with no bounding box are skipped; a failure on one element is
                        // swallowed so the rest still count.
                        if (bb == null) continue;
                        if (Ft2Mm(bb.Max.X - bb.Min.X) > LIMITE_FAM_MM) continue;
                        if (Ft2Mm(bb.Max.Y - bb.Min.Y) > LIMITE_FAM_MM) continue;
                        minX = Math.Min(minX, Ft2Mm(bb.Min.X));
                        minY = Math.Min(minY, Ft2Mm(bb.Min.Y));
                        maxX = Math.Max(maxX, Ft2Mm(bb.Max.X));
                        maxY = Math.Max(maxY, Ft2Mm(bb.Max.Y));
                    } catch { }
                }
                // If no element passed the filters, minX still holds its sentinel, so null is
                // returned instead of an inverted box.
                if (minX == double.MaxValue) return null;
                return (minX, minY, maxX, maxY);
            } catch { return null; }
            finally { try { if (famDoc != null) famDoc.Close(false); } catch { } }
        }

        /// <summary>
        /// Maps an obstacle type to its placement penalty. The two detail-marker types use fixed
        /// weights 2 and 1. Any unlisted type, ElementoFisico included, falls back to
        /// PESO_OBST_FISICO.
        /// </summary>
        private int PesoDoObstaculo(TipoObstaculo tipo)
        {
            switch (tipo) {
                case TipoObstaculo.HeadTag: return PESO_OBST_HEADTAG;
                case TipoObstaculo.TextoAnotacao: return PESO_OBST_TEXTO;
                case TipoObstaculo.LinhaChamada: return PESO_OBST_INDIC;
                case TipoObstaculo.Acessorio: return PESO_OBST_ACESSORIO;
                case TipoObstaculo.PecaHidro: return PESO_OBST_PECA_HIDRO;
                case TipoObstaculo.ConectorPecaHidro: return PESO_OBST_CONECTOR_PECA;
                case TipoObstaculo.OutroFisico: return PESO_OBST_OUTRO;
                case TipoObstaculo.MarcadorDetalheCabeca: return 2;
                case TipoObstaculo.MarcadorDetalheLinha:  return 1;
                default: return PESO_OBST_FISICO;
            }
        }

        /// <summary>
        /// A leader weighs half its obstacle's weight, using integer division: 5 gives 2 and 1
        /// gives 0. PecaHidro is the exception: a positive weight never drops below 1, so weight 1
        /// stays 1.
        /// </summary>
        private int PesoDoObstaculoLeader(TipoObstaculo tipo)
        {
            if (tipo == TipoObstaculo.PecaHidro) {
                int w = PesoDoObstaculo(tipo);
                return w > 0 ? Math.Max(1, w / 2) : 0;
            }
            return PesoDoObstaculo(tipo) / 2;
        }

        /// <summary>
        /// Model elements and detail markers count as physical; HeadTag, TextoAnotacao and
        /// LinhaChamada do not.
        /// </summary>
        private static bool EhFisico(TipoObstaculo t) => t == TipoObstaculo.ElementoFisico || t == TipoObstaculo.Acessorio
            || t == TipoObstaculo.PecaHidro || t == TipoObstaculo.ConectorPecaHidro
            || t == TipoObstaculo.OutroFisico
            || t == TipoObstaculo.MarcadorDetalheCabeca || t == TipoObstaculo.MarcadorDetalheLinha;

        /// <summary>
        /// Tests overlap between an axis-aligned tag rectangle (centre tCU,tCV, half sizes tHU,tHV)
        /// and an obstacle rectangle that may be rotated by the angle in cosA/sinA. All comparisons
        /// are strict, so rectangles that only touch do not collide.
        /// </summary>
        private static bool ColideTagComObstaculo(double tCU, double tCV, double tHU, double tHV,
            ObstaculoRect ob)
        {
            // A sine of exactly zero takes the plain axis-aligned overlap test.
            if (ob.sinA == 0.0) {
                return (tCU - tHU) < (ob.cU + ob.hU) && (tCU + tHU) > (ob.cU - ob.hU)
                    && (tCV - tHV) < (ob.cV + ob.hV) && (tCV + tHV) > (ob.cV - ob.hV);
            }
            // Otherwise a separating-axis test runs on four axes: the two view axes first, then
            // the obstacle's local axes. On each axis, the projected half extents of both
            // rectangles are summed and compared with the projected centre distance, and any gap
            // returns false. Example: an obstacle with hU=2, hV=1 turned 90° (cos 0, sin 1) gives
            // exObs=1 and eyObs=2.
            double dx = tCU - ob.cU, dy = tCV - ob.cV;
            double exObs = (ob.hU * Math.Abs(ob.cosA)) + (ob.hV * Math.Abs(ob.sinA));
            if (Math.Abs(dx) > (tHU + exObs)) return false;
            double eyObs = (ob.hU * Math.Abs(ob.sinA)) + (ob.hV * Math.Abs(ob.cosA));
            if (Math.Abs(dy) > (tHV + eyObs)) return false;
            // localX and localY are the centre offset rotated into the obstacle's own frame.
            double localX = (dx * ob.cosA) + (dy * ob.sinA);
            double exTag  = (tHU * Math.Abs(ob.cosA)) + (tHV * Math.Abs(ob.sinA));
            if (Math.Abs(localX) > (exTag + ob.hU)) return false;
            double localY = (-dx * ob.sinA) + (dy * ob.cosA);
            double eyTag  = (tHU * Math.Abs(ob.sinA)) + (tHV * Math.Abs(ob.cosA));
            if (Math.Abs(localY) > (eyTag + ob.hV)) return false;
            return true;
        }

        /// <summary>
        /// Returns the element id cached on the entry; long.MinValue means it has not been read
        /// yet. Off the Revit thread the id is read through LerNoRevit with 0 as the fallback, and
        /// a 0 is not cached, so a later call tries again. On the Revit thread a failed read caches
        /// 0 for good.
        /// </summary>
        private static long IdDoEntry(ElementEntry e)
        {
            if (e.IdCache == long.MinValue) {
                if (Artemis.BackEnd.Detalhamento.EtapasEmVoo.ForaDoRevit) {
                    var elRef = e.El;
                    long idRef = elRef == null ? 0 : Artemis.BackEnd.Detalhamento.EtapasEmVoo.LerNoRevit(
                        () => Autodesk.Revit.DB.ElementIdCompat.ValorId(elRef.Id), 0L);
                    if (idRef != 0) e.IdCache = idRef;
                    return idRef;
                }
                try { e.IdCache = Autodesk.Revit.DB.ElementIdCompat.ValorId(e.El.Id); }
                catch { e.IdCache = 0; }
            }
            return e.IdCache;
        }

        /// <summary>
        /// Returns the element's body rectangle in UV and caches it on the entry via CorpoCacheOk.
        /// Empty or inverted body bounds collapse to the element point (UEl,VEl). Any side shorter
        /// than 2r, with r = MmP(0.5), is widened to exactly 2r around its midpoint. Example: a
        /// body running u 10 to 10 becomes 10−r to 10+r.
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax) CorpoUv(ElementEntry e)
        {
            if (e.CorpoCacheOk) return (e.CuMin, e.CvMin, e.CuMax, e.CvMax);
            double r = MmP(0.5);
            double uA = e.UCorpoMin, uB = e.UCorpoMax, vA = e.VCorpoMin, vB = e.VCorpoMax;
            if (!(uB > uA && vB > vA)) { uA = uB = e.UEl; vA = vB = e.VEl; }
            if (uB - uA < 2 * r) { double m = (uA + uB) * 0.5; uA = m - r; uB = m + r; }
            if (vB - vA < 2 * r) { double m = (vA + vB) * 0.5; vA = m - r; vB = m + r; }
            e.CuMin = uA; e.CvMin = vA; e.CuMax = uB; e.CvMax = vB;
            e.CorpoCacheOk = true;
            return (uA, vA, uB, vB);
        }

        private double DistAoCorpoMm(double u, double v, ElementEntry e)
        {
            var corpo = CorpoUv(e);
            // Each offset is zero while the point lies within that range, so a point inside the
            // body gives distance 0; DistMmFolha turns the offset into sheet mm.
            double dx = u < corpo.uMin ? corpo.uMin - u : (u > corpo.uMax ? u - corpo.uMax : 0.0);
            double dy = v < corpo.vMin ? corpo.vMin - v : (v > corpo.vMax ? v - corpo.vMax : 0.0);
            return DistMmFolha(0, 0, dx, dy);
        }

        /// <summary>
        /// True when the tag rectangle centred at (u,v), with half sizes _meiaU/_meiaV grown by
        /// _margem, strictly overlaps the element's body rectangle.
        /// </summary>
        private bool TagSobreProprioCorpo(double u, double v, ElementEntry e)
        {
            var corpo = CorpoUv(e);
            double tagU0 = u - _meiaU - _margem, tagU1 = u + _meiaU + _margem;
            double tagV0 = v - _meiaV - _margem, tagV1 = v + _meiaV + _margem;
            return tagU0 < corpo.uMax && tagU1 > corpo.uMin
                && tagV0 < corpo.vMax && tagV1 > corpo.vMin;
        }

        /// <summary>
        /// Returns null when there is no view or its crop box is inactive. Otherwise it projects
        /// the crop box to UV. When requested, it pushes each edge outward by the matching
        /// annotation crop offset times _escala, using 1 when _escala is not positive.
        /// </summary>
        private (double uMin, double vMin, double uMax, double vMax)? CalcularCropFiltroUv(bool incluirAnnotationCrop = true)
        {
            if (_vista == null || !_vista.CropBoxActive) return null;
            try {
                var cb = _vista.CropBox;
                var uvCrop = UvBoundsOfBb(cb, cb.Transform);
                // If reading the annotation offsets fails, the plain crop rectangle is kept
                // instead of the whole result becoming null.
                if (incluirAnnotationCrop) try {
                        var mgr = _vista.GetCropRegionShapeManager();
                        if (mgr != null) {
                            double annScale = _escala > 0 ? _escala : 1.0;
                            double top   = mgr.TopAnnotationCropOffset    * annScale;
                            double bot   = mgr.BottomAnnotationCropOffset * annScale;
                            double left  = mgr.LeftAnnotationCropOffset   * annScale;
                            double right = mgr.RightAnnotationCropOffset  * annScale;
                            uvCrop = (uvCrop.uMin - left, uvCrop.vMin - bot, uvCrop.uMax + right, uvCrop.vMax + top);
                        }
                    } catch { }
                return uvCrop;
            } catch { return null; }
        }

        /// <summary>
        /// The crop without annotation offsets is computed on the first call and reused while
        /// _cropModeloUvCalc stays true. The result is true when any edge of the tag rectangle
        /// (half sizes _meiaU/_meiaV, no margin) passes the crop. With no crop, the result is
        /// false.
        /// </summary>
        private bool TagForaDoCropDaVista(double uC, double vC)
        {
            if (!_cropModeloUvCalc) {
                _cropModeloUvCalc = true;
                try { _cropModeloUv = CalcularCropFiltroUv(incluirAnnotationCrop:false); }
                catch { _cropModeloUv = null; }
            }
            if (!_cropModeloUv.HasValue) return false;
            var c = _cropModeloUv.Value;
            return (uC - _meiaU) < c.uMin || (uC + _meiaU) > c.uMax
                || (vC - _meiaV) < c.vMin || (vC + _meiaV) > c.vMax;
        }

        /// <summary>
        /// With no view bounds nothing counts as outside; points exactly on the boundary count as
        /// inside.
        /// </summary>
        private bool PontoForaDaVista(double u, double v)
        {
            if (!_viewUv.HasValue) return false;
            var vb = _viewUv.Value;
            return u < vb.uMin || u > vb.uMax || v < vb.vMin || v > vb.vMax;
        }

        private (double uC, double vC) UvDePt(Autodesk.Revit.DB.XYZ pt)
        { UvDePt(pt, out double u, out double v); return (u, v); }

        private (double u, double v) ClampUv(double u, double v)
        {
            ClampUv(u, v, out double oU, out double oV);
            return (oU, oV);
        }

        /// <summary>
        /// Half width given to leader-segment obstacles.
        /// </summary>
        private double HWid_Leader => MmP(0.05);

        /// <summary>
        /// Rebuilds _obstaculos from scratch; the crop filter and _viewUv are set before any mapper
        /// runs, and the per-group mappers all receive that filter.
        /// </summary>
        private void MapearObstaculosTipado()
        {
            _obstaculos.Clear();
            ResetGeomVisivelPorVista();
            PrepararCaixaDeCorte();
            var cropFiltro = CalcularCropFiltroUv(incluirAnnotationCrop:true);

            (double, double, double, double)? sectionBoxUv = null;
            if (_sectionBox != null && _sbTransform != null) try {
                sectionBoxUv = UvBoundsOfBb(_sectionBox, _sbTransform);
            } catch { sectionBoxUv = null; }
            // _viewUv is the overlap of the crop (with annotation offsets) and the projected
            // section box. If the two do not overlap, it falls back to the section box alone.
            // Example: crop u 0..10 and box u 5..20 give u 5..10.
            if (cropFiltro.HasValue && sectionBoxUv.HasValue) {
                double iMinU = Math.Max(cropFiltro.Value.uMin, sectionBoxUv.Value.Item1);
                double iMinV = Math.Max(cropFiltro.Value.vMin, sectionBoxUv.Value.Item2);
                double iMaxU = Math.Min(cropFiltro.Value.uMax, sectionBoxUv.Value.Item3);
                double iMaxV = Math.Min(cropFiltro.Value.vMax, sectionBoxUv.Value.Item4);
                _viewUv = (iMinU < iMaxU && iMinV < iMaxV)
                    ? (iMinU, iMinV, iMaxU, iMaxV)
                    : sectionBoxUv;
            } else {
                // Without both rectangles, whichever one exists is used, or null if neither does;
                // at this point the ?? always yields cropFiltro.
                _viewUv = cropFiltro.HasValue ? (cropFiltro ?? sectionBoxUv) : sectionBoxUv;
            }

            #region Obstáculos — Tubos
            if (ET_OBS_TUBOS) MapearObstaculos_Tubos(cropFiltro);
            #endregion
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            #region Obstáculos — Peças/Conexões
            if (ET_OBS_PECAS_CONEXOES) MapearObstaculos_PecasConexoes(cropFiltro);
            #endregion
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            #region Obstáculos — Hidro: Peças, Conectores, Primários MEP
            if (ET_OBS_HIDRO) MapearObstaculos_PecasHidro(cropFiltro);
            #endregion
            #region Obstáculos — Conectores de peça hidro
            // Both hydro stages, fixtures and fixture connectors, sit behind the same ET_OBS_HIDRO
            // switch.
            if (ET_OBS_HIDRO) MapearObstaculos_ConectoresPecaHidro(cropFiltro);
            #endregion
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            #region Obstáculos — Tags existentes
            if (ET_OBS_TAGS) MapearObstaculos_TagsExistentes(cropFiltro);
            #endregion
            Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
            #region Obstáculos — Textos
            if (ET_OBS_ANOTACOES) MapearObstaculos_AnotacoesTextos(cropFiltro);
            #endregion

            #region Obstáculos — Cotas (dimensions)
            if (ET_OBS_COTAS) MapearObstaculos_Cotas(cropFiltro);
            #endregion
            #region Obstáculos — Marcadores de detalhe
            if (ET_OBS_MARCADORES) MapearObstaculos_MarcadoresDetalhe(cropFiltro);
            #endregion

            // Built after every mapper has run, so it holds the tag heads, texts and leader lines
            // from all stages.
            _obstaculosLeaderRelevantes = _obstaculos.Where(o =>
                o.tipo == TipoObstaculo.HeadTag
                || o.tipo == TipoObstaculo.TextoAnotacao
                || o.tipo == TipoObstaculo.LinhaChamada).ToList();
        }

        /// <summary>
        /// Maps pipes visible in the view, skipping hidden ones; if the hidden check throws, the
        /// pipe is kept. An oriented box from ExtrairObbTubo is preferred and added only when
        /// ObbDentroDoCrop accepts it. Otherwise the view bounding box, clipped to UV, is added as
        /// an axis-aligned rectangle.
        /// </summary>
        private void MapearObstaculos_Tubos((double, double, double, double)? cropFiltro)
        {
            try {
                var tubos = new Autodesk.Revit.DB.FilteredElementCollector(_doc, _vista.Id)
                    .OfCategory(Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves)
                    .WhereElementIsNotElementType().ToElements();
                // Each pipe has its own try, so one failing element does not stop the loop.
                foreach (var el in tubos) try {
                    try { if (el.IsHidden(_vista)) continue; } catch { }
                    var obb = ExtrairObbTubo(el, TipoObstaculo.ElementoFisico);
                    if (obb.HasValue) {
                        if (ObbDentroDoCrop(obb.Value, cropFiltro)) _obstaculos.Add(obb.Value);
                    } else {
                        var rect = BbParaUvRecortado(Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _vista));
                        if (rect.HasValue) AdicionarAabbSeVisivel(el, rect.Value, cropFiltro, TipoObstaculo.ElementoFisico);
                    }
                } catch { }
            } catch { }
        }

        /// <summary>
        /// Fittings are added as ElementoFisico and accessories as Acessorio, only for elements
        /// that ProfMotor.Obstaculo accepts.
        /// </summary>
        private void MapearObstaculos_PecasConexoes((double, double, double, double)? cropFiltro)
        {
            var fundidas = new (Autodesk.Revit.DB.BuiltInCategory, TipoObstaculo)[] {
                (Autodesk.Revit.DB.BuiltInCategory.OST_PipeFitting,   TipoObstaculo.ElementoFisico),
                (Autodesk.Revit.DB.BuiltInCategory.OST_PipeAccessory, TipoObstaculo.Acessorio)
            };
            foreach (var (bic, tipo) in fundidas) {
                try {
                    foreach (var el in Artemis.BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _vista, bic))
                    try {
                        if (!ProfMotor.Obstaculo(el)) continue;
                        var rect = BbParaUvRecortado(Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _vista));
                        if (rect.HasValue) AdicionarAabbSeVisivel(el, rect.Value, cropFiltro, tipo);
                    } catch { }
                } catch { }
            }
        }

        /// <summary>
        /// Plumbing fixtures become PecaHidro; mechanical equipment and generic models become
        /// OutroFisico. When RetanguloVisivelUv yields a visible rectangle, it replaces the
        /// bounding-box rectangle. ContarTrocaGeom is given the old area (0 when there was none)
        /// and the new area.
        /// </summary>
        private void MapearObstaculos_PecasHidro((double, double, double, double)? cropFiltro)
        {
            var primarios = new (Autodesk.Revit.DB.BuiltInCategory, TipoObstaculo)[] {
                (Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures,   TipoObstaculo.PecaHidro),
                (Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment, TipoObstaculo.OutroFisico),
                (Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel,        TipoObstaculo.OutroFisico)
            };
            foreach (var (bic, tipo) in primarios) {
                try {
                    foreach (var el in Artemis.BackEnd.Detalhamento.FotoDaVista.DaCategoria(_doc, _vista, bic))
                    try {
                        if (!ProfMotor.Obstaculo(el)) continue;
                        try { if (el.IsHidden(_vista)) continue; } catch { }
                        var rect = BbParaUvRecortado(Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(el, _vista));
                        if (RetanguloVisivelUv(el, out var rU, out var rV, out var rAu, out var rAv)) {
                            ContarTrocaGeom(rect.HasValue
                                ? Math.Abs((rect.Value.Item3 - rect.Value.Item1) * (rect.Value.Item4 - rect.Value.Item2))
                                : 0.0, Math.Abs((rAu - rU) * (rAv - rV)));
                            rect = (rU, rV, rAu, rAv);
                        }
                        if (rect.HasValue) AdicionarAabbSeVisivel(el, rect.Value, cropFiltro, tipo);
                    } catch { }
                } catch { }
            }
        }

        /// <summary>
        /// Resets the head counters, then maps the tags. In finally it writes the summaries even
        /// when mapping throws, and each log call has its own try so logging cannot raise.
        /// </summary>
        private void MapearObstaculos_TagsExistentes((double, double, double, double)? cropFiltro)
        {
            ResetCabecaExist();
            try { _MapearObstaculos_TagsExistentes(cropFiltro); }
            finally {
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log(ResumoCabecaExistente()); } catch { }
                try {
                    // This line is written only for inclined views; the last summary's folga text
                    // also switches on the same check.
                    if (VistaInclinadaD094())
                        Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                            "  [CABECA-EXIST] (D-094) vista 3D: {0} de {1} cabeca(s) existente(s) pela caixa da FAMILIA " +
                            "(o BB 3D projetado incha) — cfg conexao_cabeca_exist_3d_familia={2} | " +
                            "(D-096) {3} caixa(s) de tag DESINFLADA(s) (BB 3D -> retangulo no plano da vista)",
                            _cabExist3dFamilia, _cabExistMedidas,
                            CABECA_EXIST_3D_FAMILIA ? "true" : "false", _cabExistDesinfladas));
                } catch { }
                try {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(
                        "  [CABECA-EXIST] (D-101) cabeca medida SEM o leader (transacao revertida): " +
                        "{0} de {1} tag(s) com leader, {2} falha(s){3} - cfg conexao_cabeca_exist_sem_leader " +
                        "| (D-097, so as restantes) cabeca + cauda: {4} lado(s) de BB com o leader em cima (sujos), " +
                        "{5} trocado(s) pela borda LIMPA de outra tag do mesmo tipo, " +
                        "{6} pelo lado oposto + tamanho da familia (D-100) | {7} tipo(s) de tag aprendido(s) " +
                        "na vista | folga {8} mm",
                        _cabExistSemLeaderUsadas, _cabExistSemLeaderTentadas, _cabExistSemLeaderFalhou,
                        _cabExistSemLeaderTransacaoFalhou ? ", TRANSACAO NAO ABRIU (caiu no D-096/D-097)" : "",
                        _cabExistLadoSujo, _cabExistLadoAprendido, _cabExistLadoFamilia,
                        _ladosLimposPorTipo.Count,
                        VistaInclinadaD094() ? "1,5 (3D)" : "0,5"));
                } catch { }
            }
        }

        /// <summary>
        /// Learns the clean sides per tag type and measures heads without leaders before the loop.
        /// The loop then adds each visible tag's head rectangle and its leader segments, and ends
        /// with the planned connection obstacles.
        /// </summary>
        private void _MapearObstaculos_TagsExistentes((double, double, double, double)? cropFiltro)
        {
            double normHWid = HWid_Leader;
            AprenderLadosLimposPorTipoD097();
            MedirCabecasSemLeaderD101();
            #region Tags — própria cabeça (AABB) e cauda (segmentos do leader)
            try {
                foreach (Autodesk.Revit.DB.IndependentTag tag in
                    Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _vista))
                try {
                    // Tags come from TagsDaVistaComEscondidas, and hidden ones are skipped here.
                    try { if (tag.IsHidden(_vista)) continue; } catch { }
                    var headPos = tag.TagHeadPosition;
                    if (headPos == null) continue;
                    var hu = UvDePt(headPos); double hU = hu.uC, hV = hu.vC;
                    var hd = ObterDimsHeadTag(tag); double hw = hd.w, hh = hd.h;
                    // In an inclined view with CABECA_EXIST_3D_FAMILIA set, the head's half sizes
                    // become _meiaU/_meiaV.
                    if (VistaInclinadaD094() && CABECA_EXIST_3D_FAMILIA) { hw = _meiaU; hh = _meiaV; }
                    double minXa = hU - hw, minYa = hV - hh, maxXa = hU + hw, maxYa = hV + hh;
                    // The measured box replaces the estimate only when the measurement succeeds
                    // and CABECA_EXIST_REAL is on.
                    if (MedirCabecaExistente(tag, hU, hV, hw, hh,
                            out double cmU0, out double cmV0, out double cmU1, out double cmV1)
                        && CABECA_EXIST_REAL) {
                        minXa = cmU0; minYa = cmV0; maxXa = cmU1; maxYa = cmV1;
                    }
                    // With no crop the head is always added; with a crop it must strictly overlap
                    // it.
                    bool headNoCrop = true;
                    if (cropFiltro.HasValue) {
                        var cf = cropFiltro.Value;
                        headNoCrop = (maxXa > cf.Item1) && (minXa < cf.Item3)
                            && (maxYa > cf.Item2) && (minYa < cf.Item4);
                    }
                    if (headNoCrop)
                        _obstaculos.Add(ObstaculoRect.FromAABB(minXa, minYa, maxXa, maxYa,
                            Autodesk.Revit.DB.ElementIdCompat.ValorId(tag.Id), TipoObstaculo.HeadTag));
                    // Leader segments are still processed when the head lay outside the crop; each
                    // segment call gets the crop itself.
                    if (!tag.HasLeader) continue;
                    bool interseccao = false;
                    // For a free leader end the actual end point is used. Otherwise, or when that
                    // read fails, the centre of the tagged element is used.
                    try { interseccao = tag.LeaderEndCondition ==
                        Autodesk.Revit.DB.LeaderEndCondition.Free; } catch { }
                    var refsTag = new System.Collections.Generic.List<Autodesk.Revit.DB.Reference>();
                    try { refsTag.AddRange(tag.GetTaggedReferences()); } catch { }
                    foreach (var rref in refsTag) {
                        Autodesk.Revit.DB.XYZ elbow = null;
                        try { elbow = tag.GetLeaderElbow(rref); } catch { }
                        Autodesk.Revit.DB.XYZ endPt = null;
                        if (interseccao) try { endPt = tag.GetLeaderEnd(rref); } catch { }
                        if (endPt == null) try {
                            var taggedEl = _doc.GetElement(rref);
                            if (taggedEl != null) endPt = ObterCentro(taggedEl);
                        } catch { }
                        if (endPt == null) continue;
                        var eu = UvDePt(endPt); double eF_u = eu.uC, eF_v = eu.vC;
                        if (elbow != null) {
                            var elb = UvDePt(elbow); double elbU = elb.uC, elbV = elb.vC;
                            // The start is the elbow clamped into the head rectangle, which is the
                            // head box point nearest the elbow, so the leader obstacle starts at
                            // the head's edge. Example: head u 0..4 with the elbow at u 10 gives a
                            // start of u 4.
                            double startU = Math.Max(minXa, Math.Min(maxXa, elbU));
                            double startV = Math.Max(minYa, Math.Min(maxYa, elbV));
                            AddSegmentoLeaderObstaculo(startU, startV, elbU, elbV,
                                normHWid, Autodesk.Revit.DB.ElementIdCompat.ValorId(tag.Id), cropFiltro,
                                TipoObstaculo.LinhaChamada);
                            AddSegmentoLeaderObstaculo(elbU, elbV, eF_u, eF_v,
                                normHWid, Autodesk.Revit.DB.ElementIdCompat.ValorId(tag.Id), cropFiltro,
                                TipoObstaculo.LinhaChamada);
                        } else {
                            double startU = Math.Max(minXa, Math.Min(maxXa, eF_u));
                            double startV = Math.Max(minYa, Math.Min(maxYa, eF_v));
                            AddSegmentoLeaderObstaculo(startU, startV, eF_u, eF_v,
                                normHWid, Autodesk.Revit.DB.ElementIdCompat.ValorId(tag.Id), cropFiltro,
                                TipoObstaculo.LinhaChamada);
                        }
                    }
                } catch { }
            } catch { }
            #endregion

            // Obstacles for the planned connection tags are added after the existing tags, inside
            // the same logging wrapper.
            ObstaculosPlanejadosConexao(cropFiltro);
        }
    }
}
