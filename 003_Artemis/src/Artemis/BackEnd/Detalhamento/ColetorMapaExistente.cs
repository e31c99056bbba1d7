/*
 * Builds a list of 2D shapes, in the view's (right, up) coordinates, from annotations already in a
 * view, so that new tags can be measured against them. Coletar drives the whole process. It first
 * measures leader-tag heads through temporary twins that MedirCabecasPorGemeo creates inside a
 * transaction it always rolls back. It then walks the tags, adding a head box as class 0 and, when
 * asked, leader segments as class 1; then planned tags under negative ids; then dimensions as
 * classes 2 to 4 through ColetarCotas and Peca. Every stage writes to the same
 * ResultadoMapaExistente, whose Formas list is the map and whose counters record how each piece
 * was obtained or why it failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Artemis.BackEnd.Detalhamento
{
    // O MAPA DO QUE JÁ ESTÁ DESENHADO NA VISTA: tags existentes (cabeça e
    // leader), tags planejadas e cotas, projetadas no plano (right, up) da vista
    // como formas, para o motor medir as tags novas contra o que já existe.
    //
    // CABEÇA das tags com leader: um GÊMEO sem leader é criado sobre a
    // TagHeadPosition numa transação que é sempre revertida; a caixa dele na
    // vista é a caixa da cabeça. Se o gêmeo falhar, a caixa sai por espelho a
    // partir da cabeça e do centro do elemento marcado.
    internal static class ColetorMapaExistente
    {
        /// <summary>
        /// Width passed to every leader, extension and dimension-line segment, in sheet
        /// millimetres; Coletar converts it to model units, e.g. at scale 50 it becomes 0.05 × 50 /
        /// 304.8 ≈ 0.0082 ft.
        /// </summary>
        internal const double HWID_LEADER_MM = 0.05;
        /// <summary>
        /// Dimension text height in sheet millimetres, used when the dimension type gives no
        /// positive TEXT_SIZE or reading the type throws.
        /// </summary>
        internal const double TEXTO_COTA_FALLBACK_MM = 2.5;

        /// <summary>
        /// Projects a point onto the view plane by dot products with right and up; depth along the
        /// view direction is dropped, and the results are true plane distances only when both
        /// vectors are unit length.
        /// </summary>
        static void Uv( XYZ p, XYZ r, XYZ up, out double u, out double v )
        { u = p.X*r.X + p.Y*r.Y + p.Z*r.Z; v = p.X*up.X + p.Y*up.Y + p.Z*up.Z; }

        /// <summary>
        /// Projects all eight corners of a box onto (right, up) and keeps the extremes, so a 3D box
        /// becomes the axis-aligned rectangle covering its outline. Returns false only for a null
        /// box, and then the outputs stay at MaxValue/MinValue and must not be used.
        /// </summary>
        internal static bool BbEnvelope( BoundingBoxXYZ bb, XYZ r, XYZ up,
            out double uMin, out double vMin, out double uMax, out double vMax )
        {
            uMin = double.MaxValue; vMin = double.MaxValue;
            uMax = double.MinValue; vMax = double.MinValue;
            if ( bb == null) return false;
            // Bits 0, 1 and 2 of i choose Max over Min for X, Y and Z; e.g. i = 5 (binary 101)
            // gives (Max.X, Min.Y, Max.Z), and 0 to 7 cover every corner once.
            for ( int i = 0; i < 8; i++ )
            {
                double u, v;
                Uv( new XYZ( ( ( i & 1) == 0 ? bb.Min.X : bb.Max.X ),
                             ( ( i & 2) == 0 ? bb.Min.Y : bb.Max.Y ),
                             ( ( i & 4) == 0 ? bb.Min.Z : bb.Max.Z ) ), r, up, out u, out v );
                if (u < uMin) uMin = u; if (u > uMax) uMax = u;
                if (v < vMin) vMin = v; if (v > vMax) vMax = v;
            }
            return true;
        }

        /// <summary>
        /// Any exception while reading the id yields 0, so several shapes can end up sharing id 0.
        /// </summary>
        static long IdDe( Element e )
        {
            try { return global::Autodesk.Revit.DB.ElementIdCompat.ValorId( e.Id); } catch { return 0; }
        }

        /// <summary>
        /// The order of stages matters: twin measurement must run before the tag loop, because the
        /// loop reads gOk and the g0u..g1v arrays by tag index.
        /// </summary>
        internal static ResultadoMapaExistente Coletar( Document doc, View view,
            IList<IndependentTag> tags, XYZ right, XYZ up, double escala,
            bool cabecaReal, bool leaderAlheio, bool cotas,
            // null => não há planejamento desta rodada e nada planejado vira obstáculo.
            string motorPlanejadas = null )
        {
            ResultadoMapaExistente r = new ResultadoMapaExistente();
            r.CabecaReal = cabecaReal; r.LeaderAlheio = leaderAlheio; r.Cotas = cotas;
            RelogioMotor relogio = RelogioMotor.StartNew();

            double s = escala / 304.8;                              // folha→doc (FT/MM)
            double hWidDoc = HWID_LEADER_MM * s;                    // espessura de pintura (mm de folha)

            // A null tag list is treated as empty; the per-tag arrays are then zero length and the
            // twin step is skipped.
            int n = tags == null ? 0 : tags.Count;
            bool[] gOk = new bool[n];
            double[] g0u = new double[n], g0v = new double[n], g1u = new double[n], g1v = new double[n];
            // Twins are attempted only when cabecaReal is set; otherwise every tag with a leader
            // falls to the mirror heuristic below.
            if ( cabecaReal && n > 0 )
                MedirCabecasPorGemeo( doc, view, tags, right, up, r,
                                      gOk, g0u, g0v, g1u, g1v);

            for (int i = 0; i < n; i++)
            {
                IndependentTag tg = tags[i];
                try
                {
                    r.Tags++;
                    // Hidden tags are only counted; they are still added to the map.
                    try { if ( tg.IsHidden( view) ) r.Ocultas++; } catch { }
                    double uMin, vMin, uMax, vMax;
                    // A tag with no box in the view adds nothing, not even its leader segments.
                    if ( !BbEnvelope( OcultacaoAteOFim.CaixaNaVista( tg, view), right, up,
                                      out uMin, out vMin, out uMax, out vMax) )
                    { r.SemBb++; continue; }

                    bool temLeader = false;
                    try { temLeader = tg.HasLeader; } catch { }
                    long id = IdDe( tg);
                    // Without a leader, the tag's own view box already is its head box and is used
                    // as is.
                    if ( !temLeader )
                        r.CabecaSemLeader++;
                    else if (gOk[i])
                    {
                        // A borda medida pelo gêmeo na transação revertida.
                        uMin = g0u[i]; vMin = g0v[i]; uMax = g1u[i]; vMax = g1v[i];
                        r.CabecaGemeo++;
                    }
                    else
                    {
                        // Heurística: espelho da caixa a partir da TagHeadPosition e
                        // do centro do primeiro elemento marcado com caixa na vista.
                        bool temH = false, temM = false;
                        double h2u = 0, h2v = 0, mCu = 0, mCv = 0;
                        // If the head position is null, temH stays false and no tagged element is
                        // searched, so CabecaPorEspelho receives both flags false.
                        XYZ v0 = tg.TagHeadPosition;
                        if ( v0 != null)
                        {
                            temH = true; Uv( v0, right, up, out h2u, out h2v);
                            // The loop stops at the first tagged element that has a box in this
                            // view; later elements are not read.
                            foreach ( global::Autodesk.Revit.DB.ElementId marcadoId
                                      in tg.GetTaggedLocalElementIds() )
                            {
                                Element marcado = doc.GetElement( marcadoId);
                                BoundingBoxXYZ bbMarcado = marcado != null
                                    ? marcado.get_BoundingBox( view) : null;
                                if (bbMarcado != null)
                                {
                                    Uv( ( bbMarcado.Min + bbMarcado.Max) * 0.5, right, up,
                                        out mCu, out mCv);
                                    temM = true;
                                    break;
                                }
                            }
                        }
                        MapaExistenteComum.CabecaPorEspelho( ref uMin, ref vMin, ref uMax, ref vMax,
                                                             temH, h2u, h2v, temM, mCu, mCv);
                        r.CabecaHeuristica++;
                    }
                    // The head box goes in as class 0 under the tag's id, whichever of the three
                    // ways produced it.
                    r.Formas.Add( MapaExistenteComum.Aabb( uMin, vMin, uMax, vMax, id, 0));

                    // The leader receives the head box as centre and half-extents, e.g. u from 1
                    // to 3 gives centre 2 and half 1.
                    if ( temLeader && leaderAlheio )
                        AdicionarLeader( doc, view, tg, id, right, up, hWidDoc,
                                         ( uMin + uMax) * 0.5, ( vMin + vMax) * 0.5,
                                         ( uMax - uMin) * 0.5, ( vMax - vMin) * 0.5, r);
                }
                catch { r.TagFalhou++; }
            }

            // ---- O planejado ----
            // Caixa da tag planejada (classe 0) e os trechos de leader dela (classe 1),
            // com id negativo para não colidir com ids do documento.
            if ( motorPlanejadas != null && TagsPlanejadas.Ligado && view != null)
            {
                // Reused for every planned tag and cleared first, so segments never carry over
                // from the previous one.
                List<double[]> obs = new List<double[]>();
                foreach ( TagsPlanejadas.Planejada p in TagsPlanejadas.DaVista(
                        global::Autodesk.Revit.DB.ElementIdCompat.ValorId( view.Id), motorPlanejadas) )
                {
                    try
                    {
                        obs.Clear();
                        double cx, cy, xx, yy;
                        TagsPlanejadas.Obstaculos( p.Forma, out cx, out cy, out xx, out yy, obs);
                        // Planned ids are kept negative: Alvo 7 and Alvo −7 both give −7, and Alvo
                        // 0 gives −1. Planned tags with the same Alvo therefore share an id.
                        long id = - global::System.Math.Abs( p.Alvo == 0 ? 1L : p.Alvo);
                        r.Formas.Add( MapaExistenteComum.Aabb( cx, cy, xx, yy, id, 0));
                        foreach ( double[] v in obs)
                        {
                            FormaExistente seg;
                            if ( MapaExistenteComum.Segmento( v[0], v[1], v[2], v[3],
                                                              hWidDoc, id, 1, out seg) )
                                r.Formas.Add( seg);
                        }
                        // Only planned tags added without an exception are counted; a failing one
                        // is skipped silently.
                        r.Planejadas++;
                    }
                    catch { }
                }
            }

            // Dimensions come last and only when cotas is set; r.Ms then covers every stage, twin
            // measurement included.
            if (cotas) ColetarCotas( doc, view, right, up, escala, hWidDoc, r);
            r.Ms = relogio.ElapsedMilliseconds;
            return r;
        }

        /// <summary>
        /// For each tag with a leader, creates a leaderless copy at the same head position and
        /// reads the copy's view box into the arrays at the tag's index, then rolls everything
        /// back. gOk[i] true means g0u, g0v, g1u, g1v at i hold uMin, vMin, uMax, vMax of that
        /// head.
        /// </summary>
        static void MedirCabecasPorGemeo( Document doc, View view,
            IList<IndependentTag> tags, XYZ right, XYZ up, ResultadoMapaExistente r,
            bool[] gOk, double[] g0u, double[] g0v, double[] g1u, double[] g1v)
        {
            // Só as que têm leader: as demais já têm a caixa da cabeça.
            List<int> cand = new List<int>();
            for ( int i = 0; i < tags.Count; i++ )
                try { if ( tags[i].HasLeader) cand.Add( i); } catch { }
            // Every tag with a leader counts as attempted; tags whose HasLeader throws are left
            // out entirely.
            r.GemeoTentados = cand.Count;
            if ( cand.Count == 0 ) return;

            Transaction t = null;
            try
            {
                t = new Transaction( doc, "RaltaTix - Medir cabecas existentes (revertida)");
                // If the transaction cannot start, every candidate counts as failed and gOk stays
                // all false, so Coletar uses the mirror heuristic for all of them.
                if ( t.Start() != TransactionStatus.Started)
                { r.GemeoTransacaoFalhou = true; r.GemeoFalhou = cand.Count; t.Dispose(); return; }
            }
            catch
            {
                r.GemeoTransacaoFalhou = true; r.GemeoFalhou = cand.Count;
                try { if ( t != null) t.Dispose(); } catch { }
                return;
            }

            using ( t)
            {
                // Indexed like tags, so each twin stays tied to its source tag; entries stay null
                // for tags without a leader or whose copy failed.
                IndependentTag[] cop = new IndependentTag[tags.Count];
                try
                {
                    foreach ( int i in cand)
                    {
                        try
                        {
                            IndependentTag tg = tags[i];
                            // The twin is tagged only to the first reference; a tag without
                            // references cannot be copied.
                            IList<Reference> refs = tg.GetTaggedReferences();
                            if ( refs == null || refs.Count == 0) { r.GemeoFalhou++; continue; }
                            // O gêmeo nasce sem leader, na própria TagHeadPosition.
                            XYZ head = tg.TagHeadPosition;
                            TagOrientation ori = tg.TagOrientation;
                            // Same type, view, orientation and head point as the original, but
                            // with no leader, so the copy's box covers the head only.
                            IndependentTag c = IndependentTag.Create( doc, tg.GetTypeId(),
                                view.Id, refs[0], /*hasLeader*/ false, ori, head);
                            if ( c == null ) { r.GemeoFalhou++; continue; }
                            // Rotation is copied only when the orientation is AnyModelDirection;
                            // for other orientations only the orientation passed to Create carries
                            // over.
                            try { if ( ori == TagOrientation.AnyModelDirection)
                                      c.RotationAngle = tg.RotationAngle; } catch { }
                            // The head position is set again after creation; if this throws, the
                            // box is measured wherever Create placed the copy.
                            try { c.TagHeadPosition = head; } catch { }
                            cop[i] = c;
                        }
                        catch { r.GemeoFalhou++; }
                    }
                    // Boxes are read only after Regenerate, and all copies are created first so a
                    // single regeneration serves them all.
                    doc.Regenerate();
                    foreach ( int i in cand)
                    {
                        if (cop[i] == null) continue;
                        try
                        {
                            // Example: a box from u 2.0 to 2.0 has zero width and is rejected; the
                            // tag counts as failed and is later measured by the mirror heuristic.
                            bool bbBom = BbEnvelope( cop[i].get_BoundingBox( view),
                                                     right, up, out double x, out double y,
                                                     out double xx, out double yy);
                            // Caixa degenerada não vira borda: fica para a heurística.
                            if ( bbBom && xx - x > 1e-06 && yy - y > 1e-06)
                            { gOk[i] = true; g0u[i] = x; g0v[i] = y; g1u[i] = xx; g1v[i] = yy; }
                            else r.GemeoFalhou++;
                        }
                        catch { r.GemeoFalhou++; }
                    }
                }
                catch { r.GemeoErroGeral = true;
                        // An error outside the per-tag handlers discards all twin results, even
                        // ones already measured, so Coletar uses none of them.
                        for ( int i = 0; i < gOk.Length; i++ ) gOk[ i] = false; }
                finally
                {
                    // Rolling back in finally removes every copy from the document whatever
                    // happened; the using block then disposes the transaction.
                    try { if ( t.GetStatus() == TransactionStatus.Started) t.RollBack(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Adds an existing tag's leader as class-1 segments, one path per tagged reference. (cU,
        /// cV) is the head-box centre and hU, hV are its half-extents. The path runs from the box
        /// exit to the elbow and then to the tip, or straight from the exit to the tip when there
        /// is no elbow.
        /// </summary>
        static void AdicionarLeader( Document doc, View view, IndependentTag tg, long id, XYZ right, XYZ up,
                                     double hWid, double cU, double cV, double hU, double hV, ResultadoMapaExistente r )
        {
            r.LeaderTags++;
            try
            {
            bool hasLeader = false;
            // Despite its name, this flag is true only for a free leader end, the one case where
            // GetLeaderEnd is read; other leaders get their tip estimated below.
            try { hasLeader = tg.LeaderEndCondition == LeaderEndCondition.Free; } catch { }
            IList<Reference> refs = null;
            try { refs = tg.GetTaggedReferences(); } catch { }
            // A tag whose references cannot be read counts as one leader failure and adds no
            // segments.
            if ( refs == null) { r.LeaderFalhou++; return; }
            foreach ( Reference rf in refs)
            {
                try
                {
                    XYZ elbow = null;
                    try { if ( tg.HasLeaderElbow( rf)) elbow = tg.GetLeaderElbow( rf); }
                    catch { elbow = null; }
                    XYZ end = null;
                    if ( hasLeader ) { try { end = tg.GetLeaderEnd( rf); } catch { end = null; } }

                    double eu = 0, ev = 0, tu = 0, tv = 0;
                    if ( elbow != null) Uv( elbow, right, up, out eu, out ev);
                    bool pontaOk = false;
                    if (end != null)
                    {
                        Uv( end, right, up, out tu, out tv);
                        pontaOk = true;
                    }
                    else
                    {
                        // Sem ponta livre: a ponta é aproximada pelo ponto do elemento
                        // marcado mais próximo do côvado (ou do centro da cabeça).
                        try
                        {
                            // For a reference into a linked model, elem stays null, so no curve or
                            // box is found and the leader is counted as having no tip.
                            bool temLinkado = false;
                            try
                            { temLinkado = rf.LinkedElementId != ElementId.InvalidElementId; }
                            catch { }
                            Element elem = temLinkado ? null : doc.GetElement( rf);
                            // The tip is the point nearest the elbow if there is one, otherwise
                            // nearest the head centre.
                            double pu = elbow != null ? eu : cU;
                            double pv = elbow != null ? ev : cV;
                            LocationCurve lc = elem != null ? elem.Location as LocationCurve : null;
                            // Curve-based elements use the nearest point on the straight segment
                            // between the curve's two end points; other elements use the nearest
                            // point of their box in the view.
                            if ( lc != null && lc.Curve != null )
                            {
                                double ax, ay, bx, by;
                                Uv( lc.Curve.GetEndPoint( 0), right, up, out ax, out ay);
                                Uv( lc.Curve.GetEndPoint( 1), right, up, out bx, out by);
                                MapaExistenteComum.PontoMaisProximoNoSegmento( pu, pv,
                                    ax, ay, bx, by, out tu, out tv);
                                pontaOk = true;
                            }
                            else
                            {
                                double x, y, xx, yy;
                                if ( elem != null
                                     && BbEnvelope( elem.get_BoundingBox( view), right, up,
                                                    out x, out y, out xx, out yy) )
                                {
                                    MapaExistenteComum.PontoMaisProximoNoRetangulo( pu, pv,
                                        x, y, xx, yy, out tu, out tv);
                                    pontaOk = true;
                                }
                            }
                            if (pontaOk) r.LeaderAttachedAprox++;
                        }
                        catch { pontaOk = false; }
                    }
                    // Without a tip nothing is drawn for this reference, not even the
                    // exit-to-elbow stretch.
                    if ( !pontaOk) { r.LeaderSemPonta++; continue; }

                    double fu = tu, fv = tv;        // saída = último ponto
                    // With an elbow, the first stretch ends at the elbow; e.g. elbow (2,3) and tip
                    // (5,0) give exit→(2,3), then a second segment from (2,3) to (5,0).
                    if ( elbow != null) { fu = eu; fv = ev; }
                    double sx, sy;
                    // The first segment starts at the point SaidaRealDaCaixa derives from the head
                    // box and (fu, fv), not at the head centre.
                    SaidaRealComum.SaidaRealDaCaixa( cU, cV, hU, hV, fu, fv, out sx, out sy);
                    FormaExistente seg;
                    // Only segments for which Segmento returns true are added and counted.
                    if ( MapaExistenteComum.Segmento( sx, sy, fu, fv, hWid, id, 1, out seg) )
                    { r.Formas.Add( seg); r.LeaderSegmentos++; }
                    if ( elbow != null )
                        if ( MapaExistenteComum.Segmento( eu, ev, tu, tv, hWid, id, 1, out seg) )
                        { r.Formas.Add( seg); r.LeaderSegmentos++; }
                }
                catch { r.LeaderFalhou++; }
            }
            } catch { r.LeaderFalhou++; }
        }

        // ========================================================= cotas
        static void ColetarCotas( Document doc, View view, XYZ right, XYZ up,
                                  double escala, double hWid, ResultadoMapaExistente r )
        {
            // Same sheet-to-model factor as in Coletar, used here for the fallback text size.
            double s = escala / 304.8;
            // Text size and width factor are cached per dimension-type id, so each type's
            // parameters are read once; on a cache miss both dictionaries are filled together.
            Dictionary<long, double> tposT = new Dictionary<long, double>();   // cache do tipo
            Dictionary<long, double> tposL = new Dictionary<long, double>();
            System.Collections.Generic.IList<global::Autodesk.Revit.DB.Element> dims;
            // If the dimensions cannot be collected, one failure is counted and no dimension is
            // mapped.
            try { dims = FotoDaVista.DaClasse( doc, view, typeof( Dimension)); }
            catch { r.CotaFalhou++; return; }

            foreach ( Element el in dims)
            {
                Dimension d = el as Dimension;
                if ( d == null) continue;
                r.CotaN++;
                // Unlike tags, hidden dimensions are skipped and add no shape.
                try { if ( d.IsHidden( view) ) { r.CotaOcultas++; continue; } } catch { }
                long id = IdDe( d);
                // Shape count before this dimension; if nothing is added below, the dimension
                // falls back to its whole view box.
                int m0 = r.Formas.Count;
                try
                {
                    // Tamanho e fator de largura do texto, lidos do tipo da cota.
                    double ts = TEXTO_COTA_FALLBACK_MM * s, lf = 1.0;
                    try
                    {
                        DimensionType dt = d.DimensionType;
                        if ( dt != null)
                        {
                            long idt = IdDe( dt);
                            if ( !tposT.TryGetValue( idt, out ts))
                            { ts = TEXTO_COTA_FALLBACK_MM * s;
                              Parameter pt = dt.get_Parameter(
                                  global::Autodesk.Revit.DB.BuiltInParameter.TEXT_SIZE);
                              if (pt != null && pt.StorageType == StorageType.Double
                                  && pt.AsDouble() > 0) ts = pt.AsDouble() * escala;   // tamanho de folha * escala
                              tposT[ idt] = ts; lf = 1.0;
                              Parameter pl = dt.get_Parameter(
                                  global::Autodesk.Revit.DB.BuiltInParameter.TEXT_WIDTH_SCALE);
                              if (pl != null && pl.StorageType == StorageType.Double
                                  && pl.AsDouble() > 0) lf = pl.AsDouble();
                              tposL[ idt] = lf;
                            }
                            // On a cache hit, ts came from tposT above and lf is read here; a
                            // missing entry falls back to 1.
                            if ( !tposL.TryGetValue( idt, out lf)) lf = 1.0;
                        }
                    }
                    catch { }

                    Line ln = null;
                    try { ln = d.Curve as Line; } catch { ln = null; }
                    bool linhaOk = false; double dirU = 0, dirV = 0, ang = 0;
                    if ( ln != null )
                    {
                        try
                        {
                            // The line direction is projected and renormalised. A dimension line
                            // pointing along the view direction has a near-zero projection, so
                            // linhaOk stays false and neither a line nor a rotated text box is
                            // drawn.
                            XYZ dd = ln.Direction;
                            dirU = dd.X * right.X + dd.Y * right.Y + dd.Z * right.Z;
                            dirV = dd.X * up.X + dd.Y * up.Y + dd.Z * up.Z;
                            double m = Math.Sqrt( dirU * dirU + dirV * dirV);
                            if ( m > 1e-9) { dirU /= m; dirV /= m; ang = MapaExistenteComum.AnguloNormalizado( dirU, dirV); linhaOk = true; }
                        }
                        catch { linhaOk = false; }
                    }
                    // Only linear dimensions get a dimension-line segment, rotated text and
                    // extension lines.
                    bool retas = false;
                    try { retas = d.DimensionShape == DimensionShape.Linear; } catch { }

                    int nseg = 0;
                    try { nseg = d.NumberOfSegments; } catch { nseg = 0; }
                    // Multi-segment dimensions are mapped piece by piece from each segment's
                    // origin, value and text; single-segment ones use the same data read from the
                    // dimension itself.
                    if ( nseg > 0 )
                    {
                        foreach ( DimensionSegment seg in d.Segments)
                        {
                            XYZ o = null, txt = null, le = null;
                            double? v = null;
                            string vs = null;
                            try { o = seg.Origin; } catch { }
                            try { v = seg.Value; } catch { }
                            try { txt = seg.TextPosition; } catch { }
                            try { vs = seg.ValueString; } catch { }
                            try { le = seg.LeaderEndPosition; } catch { }
                            Peca( o, v, txt, vs, le, retas && linhaOk, dirU, dirV,
                                  ang, ts, lf, hWid, id, right, up, r);
                        }
                    }
                    else
                    {
                        XYZ o = null, txt = null, le = null;
                        double? v = null;
                        string vs = null;
                        try { o = d.Origin; } catch { }
                        try { v = d.Value; } catch { }
                        try { txt = d.TextPosition; } catch { }
                        try { vs = d.ValueString; } catch { }
                        // The text leader end is read only when the dimension reports a leader;
                        // segment leader ends are read unconditionally and dropped if reading
                        // throws.
                        try { if ( d.HasLeader) le = d.LeaderEndPosition; } catch { }
                        Peca( o, v, txt, vs, le, retas && linhaOk, dirU, dirV, ang,
                              ts, lf, hWid, id, right, up, r);
                    }

                    // EXTENSÕES: de cada referência da cota até a sua projeção na
                    // linha de cota.
                    if ( retas && ln != null )
                    {
                        try
                        {
                            ReferenceArray refs = d.References;
                            if ( refs != null)
                                foreach ( Reference rf in refs)
                                {
                                    try
                                    {
                                        // References without a global point or without a
                                        // projection onto the dimension line are skipped; each
                                        // segment joins the referenced point to its foot on the
                                        // line, as class 2.
                                        XYZ gp = rf.GlobalPoint;
                                        if (gp == null) continue;
                                        IntersectionResult ir = ln.Project( gp);
                                        if ( ir == null || ir.XYZPoint == null) continue;
                                        double a, b, x, y;
                                        Uv( gp, right, up, out a, out b);
                                        Uv( ir.XYZPoint, right, up, out x, out y);
                                        FormaExistente e;
                                        if ( MapaExistenteComum.Segmento( a, b, x, y, hWid,
                                                                          id, 2, out e) )
                                        { r.Formas.Add( e); r.CotaExtensoes++; }
                                    }
                                    catch { }
                                }
                        }
                        catch { }
                    }
                }
                catch { r.CotaFalhou++; }

                // A dimension that yielded no shape, for instance because reading failed partway,
                // goes in as its whole view box with class 4.
                if ( r.Formas.Count == m0 )
                {
                    try
                    {
                        BoundingBoxXYZ bx = d.get_BoundingBox( view);
                        double a, b, x, y;
                        if ( BbEnvelope( bx, right, up, out a, out b, out x, out y))
                        { r.Formas.Add( MapaExistenteComum.Aabb( a, b, x, y, id, 4)); r.CotaBb++; }
                    }
                    catch { r.CotaFalhou++; }
                }
            }
        }

        /// <summary>
        /// Maps one dimension piece: its line (class 2), its text as an oriented box (class 3) and
        /// its text leader (class 2). The line needs a usable linear direction and a positive
        /// value; the text and its leader need a text position.
        /// </summary>
        static void Peca( XYZ origem, double? valor, XYZ texto, string valorStr, XYZ leaderFim,
                          bool linhaOk, double dirU, double dirV, double ang, double ts, double lf,
                          double hWid, long id, XYZ right, XYZ up, ResultadoMapaExistente r )
        {
            FormaExistente f;
            if ( linhaOk && origem != null && valor != null && valor.Value > 1e-9)
            {
                double ou, ov; Uv( origem, right, up, out ou, out ov);
                // The line is centred on the origin, with the measured value as its length; e.g.
                // origin (10, 5), direction (1, 0) and value 4 give a segment from (8, 5) to (12,
                // 5).
                double half = valor.Value / 2.0;
                if ( MapaExistenteComum.Segmento( ou - dirU * half, ov - dirV * half,
                                                  ou + dirU * half, ov + dirV * half,
                                                  hWid, id, 2, out f) )
                { r.Formas.Add( f); r.CotaLinhas++; }
            }
            if ( texto != null)
            {
                double pu, pv; Uv( texto, right, up, out pu, out pv);
                // Half-sizes come from the character count of the displayed value, the text size
                // and the width factor; a null string counts as zero characters.
                double ml, mv; MapaExistenteComum.TextoCotaMeias( valorStr == null ? 0 : valorStr.Length, ts, lf, out ml, out mv);
                // The box is rotated with the dimension line when its direction is valid,
                // otherwise it stays axis-aligned.
                r.Formas.Add( MapaExistenteComum.Obb( pu, pv, ml, mv,
                    linhaOk ? ang : 0, id, 3));     // classe 3 = cota-texto
                r.CotaTextos++;
                // The text leader starts at the text position, so it is only added when there is
                // text.
                if ( leaderFim != null)
                {
                    double lu, lv; Uv( leaderFim, right, up, out lu, out lv);
                    if ( MapaExistenteComum.Segmento( pu, pv, lu, lv, hWid, id, 2, out f) )
                    { r.Formas.Add( f); r.CotaLeaders++; }
                }
            }
        }
    }
}
