/*
 * Turns the annotations visible in the current view into obstacle rectangles and thin leader
 * segments, all in view UV coordinates, and appends them to the shared _obstaculos list. The
 * annotations covered are tags, generic annotations, text notes, dimensions, section and elevation
 * markers, and other annotation symbols. Each Mapear method takes an optional crop (minU, minV,
 * maxU, maxV) and skips whatever lies fully outside it. Leader and dimension lines go through
 * AddSegmentoLeaderObstaculo with a very small thickness. Each element is handled inside its own
 * try/catch, so one failing element is skipped without stopping the rest. The debug log helpers at
 * the end write to a file in the temp folder, but only when Artemis.SaidaDeDados.Ligada is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        // Mede as meias-dimensões (largura, altura) da cabeça da tag, descontando a rotação.
        private (double, double)? MedirHeadHibrido(IndependentTag tg, double rotAng)
        {
            // Any exception from the view or tag API makes the method return null, so callers must
            // handle "no measurement" as well as a bad measurement.
            try {
                BoundingBoxXYZ bb = OcultacaoAteOFim.CaixaNaVista(tg, _view);
                if (bb == null) return null;
                (double, double, double, double)? caixaUv = BbParaUv(bb);
                if (!caixaUv.HasValue) return null;
                var (hx, hy) = UvDePt(tg.TagHeadPosition);
                var caixa = caixaUv.Value;
                // These half-extents belong to the axis-aligned box around the rotated tag, not to
                // the tag itself.
                double meiaLarg = (caixa.Item3 - caixa.Item1) * 0.5;
                double meiaAlt = (caixa.Item4 - caixa.Item2) * 0.5;
                // This is the distance from the head point to the nearest vertical edge of the
                // box, which gives a second estimate when the head is not centred.
                double distX = Math.Min(Math.Abs(hx - caixa.Item1), Math.Abs(caixa.Item3 - hx));
                double distY = Math.Min(Math.Abs(hy - caixa.Item2), Math.Abs(caixa.Item4 - hy));
                // Boxes thinner than MmP(0.5) in either direction are too small to measure, so
                // they are rejected.
                if (meiaLarg < MmP(0.5) || meiaAlt < MmP(0.5)) return null;
                double cos = Math.Abs(Math.Cos(rotAng));
                double sin = Math.Abs(Math.Sin(rotAng));
                double det = cos * cos - sin * sin;
                // Near 45° the determinant goes to zero and the inversion blows up, so no size is
                // returned.
                if (Math.Abs(det) < 0.001) return null;
                // For example, at θ = 30° (cos 0.866, sin 0.5, det 0.5), a box with W = 10.66 and
                // H = 8.464 gives hw = (9.232 − 4.232) / 0.5 = 10. At θ = 0 the result is simply
                // W.
                double hwCaixa = (meiaLarg * cos - meiaAlt * sin) / det;
                double hwHead = (distX * cos - distY * sin) / det;
                double hhCaixa = (meiaAlt * cos - meiaLarg * sin) / det;
                double hhHead = (distY * cos - distX * sin) / det;
                // The width takes the larger of the two estimates, so the head is never
                // under-sized horizontally.
                double hw = Math.Max(hwCaixa, hwHead);
                double hh;
                // The height takes the smaller estimate when both are valid, and falls back to
                // whichever one is above MmP(0.5) when only one is.
                if (hhHead > MmP(0.5) && hhCaixa > MmP(0.5)) hh = Math.Min(hhCaixa, hhHead);
                else if (hhCaixa > MmP(0.5)) hh = hhCaixa;
                else if (hhHead > MmP(0.5)) hh = hhHead;
                else return null;
                if (hw < MmP(0.5)) return null;
                return (hw, hh);
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Adds the heads of tags in four category ids as axis-aligned rectangles, plus their
        /// leader lines as thin segments. These are the same four ids that
        /// MapearObstaculos_AnotacoesTextos skips.
        /// </summary>
        private void MapearObstaculos_TagsPecasHidro((double, double, double, double)? cropFiltro)
        {
            // This is the segment thickness passed with every leader segment below.
            double espessura = MmP(0.05);
            try {
                foreach (IndependentTag tg in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view)) {
                    try {
                        long cat = CategoriaDaTagParaObstaculo(tg);
                        // Only these four category ids go further. Every other tag is handled by
                        // MapearObstaculos_AnotacoesTextos.
                        if (cat != -2005010L && cat != -2008056L && cat != -2008060L && cat != -2005009L) continue;
                        // If IsHidden throws, the tag is treated as visible.
                        try { if (tg.IsHidden(_view)) continue; } catch { }
                        if (FiltroPlantaBaixaLocal.TagSeraFiltrada(tg, _view)) continue;
                        var (hx, hy) = UvDePt(tg.TagHeadPosition);
                        // The half-size comes from the head-to-nearest-edge distances, or from
                        // default sizes when that fails. Rotation is not taken into account here.
                        var (hw, hh) = ObterDimsFamiliaTagPecaHidro(tg);
                        bool dentro = true;
                        if (cropFiltro.HasValue) {
                            var crop = cropFiltro.Value;
                            // Tests whether the head rectangle overlaps the crop, not whether its
                            // centre is inside the crop.
                            dentro = hx + hw > crop.Item1 && hx - hw < crop.Item3 && hy + hh > crop.Item2 && hy - hh < crop.Item4;
                        }
                        // An out-of-crop head is left out, but its leaders are still processed,
                        // and AddSegmentoLeaderObstaculo receives the crop to decide on them
                        // itself.
                        if (dentro)
                            _obstaculos.Add(ObstaculoRect.FromAABB(hx - hw, hy - hh, hx + hw, hy + hh, ElementIdCompat.ValorId(tg.Id), TipoObstaculo.HeadTag));
                        if (!tg.HasLeader) continue;
                        bool pontaLivre = false;
                        // Only a free leader end has its own end point. For any other end
                        // condition the tip is taken from the tagged reference.
                        try { pontaLivre = tg.LeaderEndCondition == LeaderEndCondition.Free; } catch { }
                        try {
                            List<Reference> refs = new List<Reference>();
                            // The references are copied into a local list, so a failing
                            // GetTaggedReferences just leaves the list empty and no leaders are
                            // added.
                            try { refs.AddRange(tg.GetTaggedReferences()); } catch { }
                            foreach (Reference rf in refs) {
                                XYZ cotovelo = null;
                                // If the elbow is missing or fails, cotovelo stays null and the
                                // leader is treated as one straight segment.
                                try { cotovelo = tg.GetLeaderElbow(rf); } catch { }
                                XYZ ponta = null;
                                if (pontaLivre) {
                                    try { ponta = tg.GetLeaderEnd(rf); } catch { }
                                }
                                // The leader tip is resolved in order: the free end, then the
                                // reference's global point, then the centre of the referenced
                                // element. When all three fail, the reference is skipped.
                                if (ponta == null) {
                                    try { ponta = rf.GlobalPoint; } catch { }
                                }
                                if (ponta == null) {
                                    try {
                                        Element alvo = _doc.GetElement(rf);
                                        ponta = ObterCentroParaLeader(alvo);
                                    } catch { }
                                }
                                if (ponta == null) continue;
                                var (px, py) = UvDePt(ponta);
                                if (cotovelo != null) {
                                    var (ex, ey) = UvDePt(cotovelo);
                                    (double, double)? inter = IntersectarLinhaComRetangulo(ex, ey, px, py, hx, hy, hw, hh);
                                    double ax, ay;
                                    if (inter.HasValue) {
                                        ax = inter.Value.Item1;
                                        ay = inter.Value.Item2;
                                    } else {
                                        // When that line does not cross the head, the anchor is
                                        // placed on the head edge facing the elbow.
                                        var anchor = CalcularAnchorLeaderNaAresta(hx, hy, hw, hh, ex, ey);
                                        ax = anchor.Item1;
                                        ay = anchor.Item2;
                                    }
                                    // A leader with an elbow becomes two segments: head to elbow,
                                    // then elbow to tip.
                                    AddSegmentoLeaderObstaculo(ax, ay, ex, ey, espessura, ElementIdCompat.ValorId(tg.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                    AddSegmentoLeaderObstaculo(ex, ey, px, py, espessura, ElementIdCompat.ValorId(tg.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                } else {
                                    // A leader without an elbow is one segment from the head edge
                                    // facing the tip to the tip.
                                    var anchor = CalcularAnchorLeaderNaAresta(hx, hy, hw, hh, px, py);
                                    AddSegmentoLeaderObstaculo(anchor.Item1, anchor.Item2, px, py, espessura, ElementIdCompat.ValorId(tg.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                }
                            }
                        } catch { }
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Returns the tag head's half-width and half-height as the distances from the head point
        /// to the nearest box edges. For example, a head at u = 5 in a box spanning 2..12 gives
        /// min(3, 7) = 3.
        /// </summary>
        private (double, double) ObterDimsFamiliaTagPecaHidro(IndependentTag tg)
        {
            // These defaults (MmP(8.0) by MmP(3.0)) are used when the box is missing, fails, or is
            // thinner than MmP(0.5).
            double hwPadrao = MmP(8.0);
            double hhPadrao = MmP(3.0);
            try {
                BoundingBoxXYZ bb = OcultacaoAteOFim.CaixaNaVista(tg, _view);
                if (bb == null) return (hwPadrao, hhPadrao);
                (double, double, double, double)? caixaUv = BbParaUv(bb);
                if (!caixaUv.HasValue) return (hwPadrao, hhPadrao);
                var (hx, hy) = UvDePt(tg.TagHeadPosition);
                var caixa = caixaUv.Value;
                double esq = hx - caixa.Item1;
                double dir = caixa.Item3 - hx;
                double baixo = hy - caixa.Item2;
                double cima = caixa.Item4 - hy;
                double hw = Math.Min(Math.Abs(esq), Math.Abs(dir));
                double hh = Math.Min(Math.Abs(baixo), Math.Abs(cima));
                // Each axis falls back separately, so one measured half-size can be paired with
                // one default.
                if (hw < MmP(0.5)) hw = hwPadrao;
                if (hh < MmP(0.5)) hh = hhPadrao;
                return (hw, hh);
            } catch { }
            return (hwPadrao, hhPadrao);
        }

        /// <summary>
        /// Runs three independent passes: generic annotations, text notes, and then every tag not
        /// covered elsewhere. A failure in one pass does not stop the next.
        /// </summary>
        private void MapearObstaculos_AnotacoesTextos((double, double, double, double)? cropFiltro)
        {
            try {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                    .WhereElementIsNotElementType()
                    .ToElements()) {
                    try {
                        // The per-part geometry is tried first. Only when it adds nothing (returns
                        // 0) is the whole element box used instead.
                        if (MapearGeometriaInternaPorPartes(el, cropFiltro) == 0) {
                            (double, double, double, double)? caixa = BbParaUv(CacheDaVista.Bb(el, _view));
                            if (caixa.HasValue)
                                AdicionarAabbSeVisivel(el, caixa.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
                        }
                    } catch { }
                }
            } catch { }
            try {
                // Text notes are always added as their view bounding box, without trying the
                // per-part geometry.
                foreach (TextNote tn in FotoDaVista.DaClasse(_doc, _view, typeof(TextNote)).Cast<TextNote>()) {
                    try {
                        (double, double, double, double)? caixa = BbParaUv(CacheDaVista.Bb(tn, _view));
                        if (caixa.HasValue)
                            AdicionarAabbSeVisivel(tn, caixa.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
                    } catch { }
                }
            } catch { }
            try {
                foreach (IndependentTag tg in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view)) {
                    try {
                        long cat = CategoriaDaTagParaObstaculo(tg);
                        // Skips six category ids. Four of them are the ones
                        // MapearObstaculos_TagsPecasHidro handles, so those tags are not mapped
                        // twice.
                        if (cat == -2008047L || cat == -2008003L || cat == -2005010L || cat == -2008056L || cat == -2008060L || cat == -2005009L) continue;
                        // Column tags are skipped here as well.
                        if (TagEhDeColuna(tg)) continue;
                        try { if (tg.IsHidden(_view)) continue; } catch { }
                        if (FiltroPlantaBaixaLocal.TagSeraFiltrada(tg, _view)) continue;
                        // A null result means the tag produced no obstacle.
                        ObstaculoRect? rect = MapearTagComoObstaculo(tg, cropFiltro);
                        if (rect.HasValue) _obstaculos.Add(rect.Value);
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Maps each dimension in four steps: its dimension line, the extension lines from
        /// references to that line, the text of each segment (or of the whole dimension), and any
        /// text leader. All of these become obstacles.
        /// </summary>
        private void MapearObstaculos_Cotas((double, double, double, double)? cropFiltro)
        {
            double espessura = MmP(0.05);
            try {
                foreach (Dimension dim in FotoDaVista.DaClasse(_doc, _view, typeof(Dimension)).Cast<Dimension>()) {
                    try {
                        // If IsHidden throws, the dimension is treated as visible.
                        try { if (dim.IsHidden(_view)) continue; } catch { }
                        Curve linha = null;
                        try { linha = dim.Curve; } catch { }
                        double angulo = 0;
                        bool temLinha = false;
                        if (linha != null) {
                            try {
                                var (x0, y0) = UvDePt(linha.GetEndPoint(0));
                                var (x1, y1) = UvDePt(linha.GetEndPoint(1));
                                double dx = x1 - x0;
                                double dy = y1 - y0;
                                // The squared length of the line must exceed LEADER_SEG_MIN_FT.
                                // When it does not, the dimension counts as having no line.
                                if (dx * dx + dy * dy > LEADER_SEG_MIN_FT) {
                                    // The angle is folded into (−π/2, π/2], so a line and its
                                    // reverse give the same text angle. For example, Atan2 = 3π/4
                                    // becomes −π/4.
                                    angulo = Math.Atan2(dy, dx);
                                    while (angulo > Math.PI / 2) angulo -= Math.PI;
                                    while (angulo < -Math.PI / 2) angulo += Math.PI;
                                    temLinha = true;
                                    AddSegmentoLeaderObstaculo(x0, y0, x1, y1, espessura, ElementIdCompat.ValorId(dim.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                }
                            } catch { }
                        }
                        // Linhas de chamada: de cada referência até sua projeção na linha de cota
                        if (temLinha && linha != null) {
                            try {
                                ReferenceArray refs = dim.References;
                                if (refs != null) {
                                    foreach (Reference rf in refs) {
                                        try {
                                            XYZ ptRef = null;
                                            try { ptRef = rf.GlobalPoint; } catch { }
                                            if (ptRef == null) continue;
                                            IntersectionResult proj = null;
                                            // Projecting onto the unbounded or bounded curve can
                                            // fail or return null. Either way, that reference is
                                            // skipped.
                                            try { proj = linha.Project(ptRef); } catch { }
                                            if (proj == null) continue;
                                            XYZ ptProj = proj.XYZPoint;
                                            if (ptProj == null) continue;
                                            var (rx, ry) = UvDePt(ptRef);
                                            var (px, py) = UvDePt(ptProj);
                                            AddSegmentoLeaderObstaculo(rx, ry, px, py, espessura, ElementIdCompat.ValorId(dim.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                        } catch { }
                                    }
                                }
                            } catch { }
                        }
                        // Without a usable line, the whole dimension's view box becomes one
                        // axis-aligned obstacle, with the same overlap-with-crop test used for tag
                        // heads.
                        if (!temLinha) {
                            try {
                                (double, double, double, double)? caixaUv = BbParaUv(CacheDaVista.Bb(dim, _view));
                                if (caixaUv.HasValue) {
                                    var caixa = caixaUv.Value;
                                    bool dentro = true;
                                    if (cropFiltro.HasValue) {
                                        var crop = cropFiltro.Value;
                                        dentro = caixa.Item3 > crop.Item1 && caixa.Item1 < crop.Item3 && caixa.Item4 > crop.Item2 && caixa.Item2 < crop.Item4;
                                    }
                                    if (dentro)
                                        _obstaculos.Add(ObstaculoRect.FromAABB(caixa.Item1, caixa.Item2, caixa.Item3, caixa.Item4, ElementIdCompat.ValorId(dim.Id), TipoObstaculo.TextoAnotacao));
                                }
                            } catch { }
                        }
                        // The text size comes from the dimension type, cached per type, and sizes
                        // the text rectangles below.
                        double textSize = ObterTextSizeCotaPorTipo(dim.DimensionType);
                        bool temSegmentos = false;
                        try { temSegmentos = dim.NumberOfSegments > 0; } catch { }
                        if (temSegmentos) {
                            try {
                                foreach (DimensionSegment seg in dim.Segments) {
                                    try {
                                        XYZ ptTexto = null;
                                        try { ptTexto = seg.TextPosition; } catch { }
                                        if (ptTexto == null) continue;
                                        // An empty value string is passed on as-is, and
                                        // AdicionarObstaculoTextoCota then sizes it as four
                                        // characters.
                                        string valor = "";
                                        try { valor = seg.ValueString ?? ""; } catch { }
                                        AdicionarObstaculoTextoCota(ptTexto, valor, textSize, ElementIdCompat.ValorId(dim.Id), cropFiltro, angulo);
                                        XYZ ptPonta = null;
                                        try { ptPonta = seg.LeaderEndPosition; } catch { }
                                        // A segment whose text was moved off the line has a leader
                                        // end. That leader is added as a segment from the text to
                                        // the leader end.
                                        if (ptPonta != null) {
                                            var (tx, ty) = UvDePt(ptTexto);
                                            var (lx, ly) = UvDePt(ptPonta);
                                            AddSegmentoLeaderObstaculo(tx, ty, lx, ly, espessura, ElementIdCompat.ValorId(dim.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                        }
                                    } catch { }
                                }
                            } catch { }
                            continue;
                        }
                        // This point is reached only for dimensions without segments. They use the
                        // dimension's own text position and value.
                        XYZ posTexto = null;
                        try { posTexto = dim.TextPosition; } catch { }
                        if (posTexto == null) continue;
                        string valorCota = "";
                        try { valorCota = dim.ValueString ?? ""; } catch { }
                        AdicionarObstaculoTextoCota(posTexto, valorCota, textSize, ElementIdCompat.ValorId(dim.Id), cropFiltro, angulo);
                        bool temLeader = false;
                        try { temLeader = dim.HasLeader; } catch { }
                        if (temLeader) {
                            XYZ pontaLeader = null;
                            try { pontaLeader = dim.LeaderEndPosition; } catch { }
                            if (pontaLeader != null) {
                                var (tx, ty) = UvDePt(posTexto);
                                var (lx, ly) = UvDePt(pontaLeader);
                                AddSegmentoLeaderObstaculo(tx, ty, lx, ly, espessura, ElementIdCompat.ValorId(dim.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                            }
                        }
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Reads the TEXT_SIZE parameter of a dimension type, and keeps each result in
        /// _cacheTextSizeCotaPorTipo by type id.
        /// </summary>
        private double ObterTextSizeCotaPorTipo(DimensionType dt)
        {
            // MmP(2.5) is returned for a null type, for a missing or non-double parameter, for a
            // value ≤ 0, or for any failure.
            double fallback = MmP(2.5);
            if (dt == null) return fallback;
            try {
                long chave = ElementIdCompat.ValorId(dt.Id);
                double cacheResult;
                // A cached fallback is also returned from here, so a type that failed once is not
                // read again.
                if (_cacheTextSizeCotaPorTipo.TryGetValue(chave, out cacheResult)) return cacheResult;
                double resultado = fallback;
                try {
                    Parameter p = dt.get_Parameter(BuiltInParameter.TEXT_SIZE);
                    if (p != null && p.StorageType == StorageType.Double) {
                        double valor = p.AsDouble();
                        if (valor > 0) resultado = valor;
                    }
                } catch { }
                _cacheTextSizeCotaPorTipo[chave] = resultado;
                return resultado;
            } catch {
                return fallback;
            }
        }

        // Adiciona o obstáculo rotacionado do texto de uma cota.
        private void AdicionarObstaculoTextoCota(XYZ ptText, string valor, double textSize, long id, (double, double, double, double)? cropFiltro, double rotAng = 0)
        {
            // The text rectangle is centred on the text position.
            var (cx, cy) = UvDePt(ptText);
            // The half-width is estimated from the character count, with each character
            // 0.6·textSize wide plus a 0.2·textSize margin. For example, "250" at size 2.5 gives
            // 3·2.5·0.3 + 0.5 = 2.75, and an empty string counts as 4 characters.
            double hw = ((valor == null || valor.Length == 0) ? 4.0 : valor.Length) * textSize * 0.6 * 0.5 + textSize * 0.2;
            // The half-height is 0.6·textSize, so 1.5 at size 2.5.
            double hh = textSize * 0.6;
            // The rectangle is rotated by the dimension-line angle, which keeps it aligned with
            // text that follows the line.
            ObstaculoRect rect = ObstaculoRect.FromOBB(cx, cy, hw, hh, rotAng, id, TipoObstaculo.TextoAnotacao);
            // Uses the crop test for rotated rectangles, because the plain min/max comparison used
            // for axis-aligned boxes does not fit here.
            if (!ObbDentroDoCrop(rect, cropFiltro)) return;
            _obstaculos.Add(rect);
        }

        private void MapearObstaculos_SimbolosAnotacao((double, double, double, double)? cropFiltro)
        {
            // These categories are given partly by name and partly as raw enum values.
            List<BuiltInCategory> categorias = new List<BuiltInCategory> {
                BuiltInCategory.OST_Sections,
                (BuiltInCategory)(-2000537),
                (BuiltInCategory)(-2000535),
                (BuiltInCategory)(-2005023),
                (BuiltInCategory)(-2000133),
                (BuiltInCategory)(-2000510),
                BuiltInCategory.OST_Viewers,
                BuiltInCategory.OST_GenericAnnotation
            };
            // The category is looked up by name at run time, so the code still works when the enum
            // has no such member. It is added only when it is not already in the list.
            foreach (string nome in new[] { "OST_ReferenceViewer" }) {
                try {
                    BuiltInCategory cat;
                    if (Enum.TryParse(nome, out cat) && !categorias.Contains(cat)) categorias.Add(cat);
                } catch { }
            }
            foreach (BuiltInCategory cat in categorias) {
                try {
                    foreach (Element el in FotoDaVista.DaCategoria(_doc, _view, cat)) {
                        try {
                            // The per-part geometry is tried first. Only when it yields nothing
                            // does the element fall back to a single box.
                            if (MapearGeometriaInternaPorPartes(el, cropFiltro) == 0) {
                                (double, double, double, double)? caixa = BbParaUv(CacheDaVista.Bb(el, _view));
                                // If the view box fails, the model bounding box is tried, and then
                                // a box computed from the element's geometry.
                                if (!caixa.HasValue) caixa = BbParaUv(el.get_BoundingBox(null));
                                if (!caixa.HasValue) caixa = CalcularBbDeGeometria(el);
                                if (caixa.HasValue)
                                    AdicionarAabbSeVisivel(el, caixa.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
                            }
                        } catch { }
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Maps section markers. An element that TentarRenderAndMeasure already turned into at
        /// least one obstacle is not also subdivided.
        /// </summary>
        private void MapearObstaculos_Cortes((double, double, double, double)? cropFiltro)
        {
            try {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_Sections)
                    .WhereElementIsNotElementType()
                    .ToElements()) {
                    try {
                        // A positive count means the element was fully handled, so the subdivided
                        // marker mapping would only duplicate it.
                        if (TentarRenderAndMeasure(el, cropFiltro) > 0) continue;
                        MapearSectionMarkerSubdividido(el, cropFiltro);
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Follows the same flow as MapearObstaculos_Cortes, but for the elevation category given
        /// by its raw enum value.
        /// </summary>
        private void MapearObstaculos_Elevacoes((double, double, double, double)? cropFiltro)
        {
            try {
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory((BuiltInCategory)(-2000535))
                    .WhereElementIsNotElementType()
                    .ToElements()) {
                    try {
                        // As with sections, a positive count skips
                        // MapearElevationMarkerSubdividido for this element.
                        if (TentarRenderAndMeasure(el, cropFiltro) > 0) continue;
                        MapearElevationMarkerSubdividido(el, cropFiltro);
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Adds plain boxes for view identifiers in two categories, and then for generic
        /// annotations whose family name marks them as sheet references.
        /// </summary>
        private void MapearObstaculos_IdentificadoresPlanta((double, double, double, double)? cropFiltro)
        {
            List<BuiltInCategory> categorias = new List<BuiltInCategory> { (BuiltInCategory)(-2000537) };
            try {
                BuiltInCategory catRef;
                // As in MapearObstaculos_SimbolosAnotacao, this category is parsed by name so the
                // code still runs when it is missing.
                if (Enum.TryParse("OST_ReferenceViewer", out catRef)) categorias.Add(catRef);
            } catch { }
            foreach (BuiltInCategory cat in categorias) {
                try {
                    foreach (Element el in FotoDaVista.DaCategoria(_doc, _view, cat)) {
                        try {
                            MapearIdPlantaAabb(el, cropFiltro);
                        } catch { }
                    }
                } catch { }
            }
            try {
                // A generic annotation counts as a sheet identifier when its family name contains
                // one of these words, compared case-insensitively.
                string[] chavesFolha = new[] { "PRANCHA", "FOLHA", "SHEET" };
                foreach (Element el in new FilteredElementCollector(_doc, _view.Id)
                    .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                    .WhereElementIsNotElementType()
                    .ToElements()) {
                    try {
                        // Elements that are not family instances get an empty name and so never
                        // match.
                        string nomeFamilia = (el as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        bool ehFolha = false;
                        foreach (string chave in chavesFolha) {
                            if (nomeFamilia.IndexOf(chave, StringComparison.OrdinalIgnoreCase) >= 0) {
                                ehFolha = true;
                                break;
                            }
                        }
                        if (!ehFolha) continue;
                        MapearIdPlantaAabb(el, cropFiltro);
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Adds one axis-aligned box for an element. The view box is preferred, and the model
        /// bounding box is used when the view box is null.
        /// </summary>
        private void MapearIdPlantaAabb(Element el, (double, double, double, double)? cropFiltro)
        {
            BoundingBoxXYZ bb = CacheDaVista.Bb(el, _view);
            if (bb == null) bb = el.get_BoundingBox(null);
            (double, double, double, double)? caixa = BbParaUv(bb);
            if (caixa.HasValue)
                AdicionarAabbSeVisivel(el, caixa.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
        }

        private string ObterPathLog()
        {
            // The path is built once and then reused. If building it fails, the empty string is
            // stored, which turns logging off for as long as the field keeps that value.
            if (_debugLogPath == null) {
                try {
                    _debugLogPath = Path.Combine(Path.GetTempPath(), "artemis_obstaculos.log");
                } catch {
                    _debugLogPath = "";
                }
            }
            return _debugLogPath;
        }

        /// <summary>
        /// Starts a fresh log by overwriting the file with a header of timestamp, path, view name
        /// and id, and scale. Later DebugLog calls append to this file.
        /// </summary>
        private void DebugLogIniciar()
        {
            // Nothing is written unless data output is turned on.
            if (!Artemis.SaidaDeDados.Ligada) return;
            try {
                string caminho = ObterPathLog();
                if (string.IsNullOrEmpty(caminho)) return;
                long? idVista = null;
                // The id stays null when there is no view, and the header then shows it empty.
                if (_view != null && _view.Id != null) idVista = ElementIdCompat.ValorId(_view.Id);
                string cabecalho =
                    $"=== RaltaTix ObstaculoLog — {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n" +
                    $"Path: {caminho}\n" +
                    $"View: {_view?.Name} (Id={idVista})\n" +
                    $"Escala: 1:{_escala}\n\n";
                File.WriteAllText(caminho, cabecalho);
            } catch { }
        }

        /// <summary>
        /// Appends one line to the log. Any I/O failure is swallowed, so logging can never
        /// interrupt the mapping.
        /// </summary>
        private void DebugLog(string msg)
        {
            try {
                string caminho = ObterPathLog();
                if (string.IsNullOrEmpty(caminho)) return;
                // The switch is checked on every call, so logging can be turned on or off between
                // messages.
                if (!Artemis.SaidaDeDados.Ligada) return;
                File.AppendAllText(caminho, msg + "\n");
            } catch { }
        }
    }
}
