/*
 * Reads a Revit view into plain dictionaries, lists and light records whose coordinates are
 * centimetres on the view plane: each 3D point is taken relative to the view origin, projected on
 * the view's right and up directions, scaled and rounded to one decimal. Montar calls MontarModelo
 * and, when that yields a view type, refills the tag, dimension and text lists with LerAnotacoes.
 * LerParedes fills the wall and DWG line lists of an output tree and keeps the matching Revit
 * objects in the scene so later steps can map entries back. Linked-document walls are cached in
 * static state only during an in-flight batch outside MontarDireto.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

using Artemis.BackEnd.Detalhamento.Cotas.Paredes;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// Materializa a VISTA do Revit em estruturas leves (paredes locais, de
    /// vinculo e IFC, linhas de DWG importado, tags, cotas e textos) que o
    /// motor de cotas consome sem tocar o Revit.
    /// </summary>
    public static partial class CenaDaVista
    {
        /// <summary>
        /// Upper bound on segments kept per element by Desenho; when exceeded, the longest ones
        /// survive.
        /// </summary>
        private const int DESENHO_MAX_SEG_ELEM = 300;
        private const int DESENHO_MAX_SEG_VISTA = 25000;
        private const double DESENHO_TETO_S = 25d;
        /// <summary>
        /// Grid step in centimetres that Desenho snaps projected points to; LerVinculo also uses it
        /// as a slack on the level test.
        /// </summary>
        private const double DESENHO_TOL_CM = 0.5;
        /// <summary>
        /// LerAnotacoes reads at most this many tags per view and ignores the rest.
        /// </summary>
        private const int TAG_MAX_POR_VISTA = 600;
        /// <summary>
        /// Dimensions past this count are still listed, but only with id, box and value text.
        /// </summary>
        private const int COTA_MAX_POR_VISTA = 500;
        /// <summary>
        /// Centimetres per foot, turning Revit internal lengths into the centimetre values used
        /// throughout the tree.
        /// </summary>
        private const double CM = 30.48;

        // Cache das paredes lidas de cada vinculo (chave: documento|vinculo|nivel),
        // valida apenas dentro do mesmo lote de etapas em voo.
        private static readonly Dictionary<string, ParedesDoVinculo> _vinculos = new Dictionary<string, ParedesDoVinculo>(StringComparer.Ordinal);
        /// <summary>
        /// Batch id the cache contents belong to; int.MinValue means no batch, and a different id
        /// forces a clear in LerParedes.
        /// </summary>
        private static int _loteVinculos = int.MinValue;

        /// <summary>
        /// Result of reading one link for one level: native walls that pass the level test, plus,
        /// for IFC links, the non-Wall wall-category elements with their vertical face spans.
        /// </summary>
        private sealed class ParedesDoVinculo
        {
            public List<Wall> Paredes = new List<Wall>();
            /// <summary>
            /// Each face span is two end points already moved into host coordinates by the link's
            /// total transform.
            /// </summary>
            public List<(Element C, List<(XYZ A, XYZ B)> Faces)> Ifc = new List<(Element, List<(XYZ, XYZ)>)>();
        }

        /// <summary>
        /// Incremented each time a link's walls come from the cache; it is never reset in this
        /// class.
        /// </summary>
        public static int VinculosReaproveitados;
        /// <summary>
        /// Incremented each time a link is read from its document; never reset here.
        /// </summary>
        public static int VinculosLidos;

        /// <summary>Ligado durante MontarDireto: nesse modo a cache de vinculos nao e usada.</summary>
        private static bool _direto;

        private static long Id(ElementId id) { return ReaplicacaoRevit.Id(id); }
        /// <summary>
        /// One-decimal rounding, so every projected coordinate lands on a 0.1 cm step.
        /// </summary>
        private static double R1(double x) { return Math.Round(x, 1); }
        /// <summary>
        /// Folds text to ASCII: canonical decomposition splits accented letters, then combining
        /// marks and any remaining character at or above 128 are dropped, so "ação" becomes "acao"
        /// and characters with no ASCII base vanish.
        /// </summary>
        private static string Asc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var t = s.Normalize(System.Text.NormalizationForm.FormD); var sb = new System.Text.StringBuilder(t.Length);
            foreach (char c in t) { if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && c < 128) sb.Append(c); }
            return sb.ToString();
        }
        /// <summary>
        /// Example: a point one foot from the view origin along RightDirection gives 30.48, rounded
        /// to [30.5, 0]; the depth direction is discarded.
        /// </summary>
        private static List<object> Proj(View v, XYZ p)
        {
            XYZ r = p - v.Origin;
            return new List<object> { R1(r.DotProduct(v.RightDirection) * CM), R1(r.DotProduct(v.UpDirection) * CM) };
        }
        /// <summary>
        /// Same projection as Proj but as a double array, for callers that compute with the values.
        /// </summary>
        private static double[] ProjD(View v, XYZ p)
        {
            XYZ r = p - v.Origin; return new double[] { R1(r.DotProduct(v.RightDirection) * CM), R1(r.DotProduct(v.UpDirection) * CM) };
        }
        /// <summary>
        /// Projects all eight box corners and keeps the extremes as [minU, minV, maxU, maxV], since
        /// the view axes may be turned against the model axes; a null box gives null.
        /// </summary>
        private static List<object> Caixa(View v, BoundingBoxXYZ bb)
        {
            if (bb == null) return null;
            double a = double.MaxValue, b = double.MaxValue, c = double.MinValue, d = double.MinValue;
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
            foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
            foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
            {
                double[] q = ProjD(v, new XYZ(x, y, z));
                if (q[0] < a) a = q[0]; if (q[1] < b) b = q[1]; if (q[0] > c) c = q[0]; if (q[1] > d) d = q[1];
            }
            return new List<object> { a, b, c, d };
        }
        private static string Sistema(Autodesk.Revit.DB.Element e)
        {
            // The two parameters are tried in order; the first non-empty value, ASCII-folded, is
            // returned, and failures or empty values fall through to "".
            BuiltInParameter[] ps = { (BuiltInParameter)(-1150468), (BuiltInParameter)(-1140332) };
            foreach (var bip in ps)
            {
                try { var p = e.get_Parameter(bip); if (p != null) { string s = p.AsString(); if (!string.IsNullOrEmpty(s)) return Asc(s); } }
                catch { }
            }
            return "";
        }
        /// <summary>
        /// Connector manager of a family instance with an MEP model or of an MEP curve; any other
        /// element or an exception gives null.
        /// </summary>
        private static ConnectorManager Cm(Autodesk.Revit.DB.Element e)
        {
            try
            {
                if (e is FamilyInstance fi && fi.MEPModel != null) return fi.MEPModel.ConnectorManager;
                if (e is MEPCurve mc) return mc.ConnectorManager;
            }
            catch { }
            return null;
        }
        // Ordem canonica dos conectores por Id.
        public static List<Connector> ConectoresOrdenados(ConnectorManager cm)
        {
            var cons = new List<Connector>();
            // A null manager gives an empty list; if enumeration throws, the connectors gathered
            // so far are still sorted and returned.
            if (cm == null) return cons;
            try { foreach (Connector c in cm.Connectors) cons.Add(c); } catch { }
            // A connector whose Id cannot be read sorts last through int.MaxValue.
            return cons.OrderBy(c => { try { return c.Id; } catch { return int.MaxValue; } }).ToList();
        }
        /// <summary>
        /// Builds one dictionary per connector in canonical order with its view projection, height
        /// in centimetres and ASCII system name; any failure returns what was built so far.
        /// </summary>
        private static List<object> Conectores(Autodesk.Revit.DB.Element e, View v, bool virtuais = false)
        {
            var lista = new List<object>();
            try
            {
                ConnectorManager cm = Cm(e);
                if (cm == null) return lista;
                foreach (Connector c in ConectoresOrdenados(cm))
                {
                    string sis = "";
                    try { sis = c.MEPSystem != null ? Asc(((Autodesk.Revit.DB.Element)c.MEPSystem).Name) : ""; } catch { }
                    var o = new Dictionary<string, object> { ["uv"] = Proj(v, c.Origin), ["z_cm"] = R1(c.Origin.Z * CM), ["sistema"] = sis };
                    // Conector de tubulacao solto: registra a ponta solta mais proxima.
                    if (virtuais)
                    {
                        try
                        {
                            // Only piping connectors with nothing attached are looked up; the
                            // element's own id goes in the id list passed to
                            // PontaSoltaMaisProxima.
                            if (c.Domain == Domain.DomainPiping && !c.IsConnected)
                            {
                                var ids = new List<long> { ReaplicacaoRevit.Id(e.Id) };
                                double dmm;
                                Connector pv = Paredes.ConexaoVirtual.PontaSoltaMaisProxima(e.Document, c, ids, out dmm);
                                // The loose end's position and the distance returned by the search
                                // are stored only when a match is found.
                                if (pv != null) { o["encaixe"] = Proj(v, pv.Origin); o["encaixe_mm"] = Math.Round(dmm, 1); }
                            }
                        }
                        catch { }
                    }
                    lista.Add(o);
                }
            }
            catch { }
            return lista;
        }
        /// <summary>
        /// Maps four fixed category ids to their labels; a null category or any other id gives
        /// "outro".
        /// </summary>
        private static string CatDe(Autodesk.Revit.DB.Element e)
        {
            if (e.Category == null) return "outro";
            long id = ReaplicacaoRevit.Id(e.Category.Id);
            if (id == -2001160L) return "pecas"; if (id == -2008055L) return "acessorios"; if (id == -2008049L) return "conexoes"; if (id == -2008044L) return "tubos";
            return "outro";
        }
        /// <summary>
        /// Turns an element's geometry into distinct 2D view segments snapped to the DESENHO_TOL_CM
        /// grid, adds the kept count to segVista and returns each as [[u1,v1],[u2,v2]].
        /// </summary>
        private static List<object> Desenho(Autodesk.Revit.DB.Element e, View v, Options opt, ref int segVista)
        {
            var projmm = v; // captura
            var segs = new HashSet<(double, double, double, double)>();
            void Add(IList<XYZ> ps)
            {
                // Example of the snap: 12.3 cm gives round(24.6) = 25 steps, so 12.5 cm.
                var q = ps.Select(p => ProjD(projmm, p)).Select(h => ((Math.Round(h[0] / DESENHO_TOL_CM) * DESENHO_TOL_CM), (Math.Round(h[1] / DESENHO_TOL_CM) * DESENHO_TOL_CM))).ToList();
                for (int i = 0; i + 1 < q.Count; i++)
                {
                    var a = q[i]; var b = q[i + 1];
                    // Steps shorter than the grid on both axes are skipped, which drops points
                    // that collapsed together after snapping.
                    if (Math.Abs(a.Item1 - b.Item1) < DESENHO_TOL_CM && Math.Abs(a.Item2 - b.Item2) < DESENHO_TOL_CM) continue;
                    // Tuples compare by first then second item, so A→B and B→A become the same key
                    // and the set removes reversed duplicates.
                    if (a.CompareTo(b) > 0) { var t = a; a = b; b = t; }
                    segs.Add((a.Item1, a.Item2, b.Item1, b.Item2));
                }
            }
            void Pc(GeometryElement geo, int prof)
            {
                // Nested instances are followed at most three levels deep.
                if (geo == null || prof > 3) return;
                foreach (GeometryObject g in geo)
                {
                    // Checked before each object, so one curve or solid can still push the set
                    // past 1200.
                    if (segs.Count > 1200) return;
                    if (g is GeometryInstance gi) { Pc(gi.GetInstanceGeometry(), prof + 1); continue; }
                    if (g is Line ln) { Add(new[] { ln.GetEndPoint(0), ln.GetEndPoint(1) }); continue; }
                    if (g is Curve cu) { try { Add(cu.Tessellate()); } catch { } continue; }
                    if (g is PolyLine pl) { Add(pl.GetCoordinates()); continue; }
                    // Solids contribute only their tessellated edges; their faces are not used.
                    if (g is Solid so && so.Edges.Size > 0) { foreach (Edge ed in so.Edges) { try { Add(ed.Tessellate()); } catch { } } }
                }
            }
            Pc(e.get_Geometry(opt), 0);
            // Sorting fixes the order independent of hash-set iteration.
            var lista = segs.ToList(); lista.Sort();
            if (lista.Count > DESENHO_MAX_SEG_ELEM)
                lista = lista.OrderByDescending(s => (s.Item1 - s.Item3) * (s.Item1 - s.Item3) + (s.Item2 - s.Item4) * (s.Item2 - s.Item4)).Take(DESENHO_MAX_SEG_ELEM).ToList();
            segVista += lista.Count;
            return lista.Select(s => (object)new List<object> { new List<object> { s.Item1, s.Item2 }, new List<object> { s.Item3, s.Item4 } }).ToList();
        }
        /// <summary>
        /// Describes a tag by id, screen box, head position, leader flag, type id and ASCII text;
        /// tags with a leader also get the leader drawn as segments.
        /// </summary>
        private static Dictionary<string, object> TagInfo(Document doc, IndependentTag tg, View v)
        {
            var o = new Dictionary<string, object>
            {
                ["id"] = (double)ReaplicacaoRevit.Id(tg.Id),
                ["caixa"] = Caixa(v, tg.get_BoundingBox(v)),
                ["cabeca"] = Proj(v, tg.TagHeadPosition),
                ["tem_leader"] = tg.HasLeader,
                ["tipo_id"] = (double)ReaplicacaoRevit.Id(tg.GetTypeId()),
                ["texto"] = ""
            };
            // The text is read separately so a failure leaves "" without losing the rest of the
            // entry.
            try { o["texto"] = Asc(tg.TagText ?? ""); } catch { }
            // Without a leader the head box is the whole tag box and no leader keys are written.
            if (!tg.HasLeader) { o["cabeca_caixa"] = o["caixa"]; return o; }
            var segs = new List<object>();
            List<Reference> refs;
            try { refs = tg.GetTaggedReferences().ToList(); } catch { refs = new List<Reference>(); }
            // Per tagged reference the chain is head, then elbow if any, then leader end; when the
            // end cannot be read it falls back to the host element's location point, then to the
            // centre of its view box.
            foreach (Reference rf in refs)
            {
                try
                {
                    var pts = new List<XYZ> { tg.TagHeadPosition };
                    try { if (tg.HasLeaderElbow(rf)) pts.Add(tg.GetLeaderElbow(rf)); } catch { }
                    XYZ fim = null;
                    try { fim = tg.GetLeaderEnd(rf); } catch { }
                    if (fim == null)
                    {
                        try
                        {
                            var h = doc.GetElement(rf.ElementId);
                            var lp = (h?.Location) as LocationPoint;
                            if (lp != null) fim = lp.Point;
                            else { var bb = h?.get_BoundingBox(v); if (bb != null) fim = (bb.Min + bb.Max) * 0.5; }
                        }
                        catch { }
                    }
                    if (fim != null) pts.Add(fim);
                    var chain = pts.Select(p => Proj(v, p)).ToList();
                    // Consecutive points equal after rounding are skipped, so no zero-length
                    // leader segment is written.
                    for (int i = 0; i + 1 < chain.Count; i++)
                        if ((double)chain[i][0] != (double)chain[i + 1][0] || (double)chain[i][1] != (double)chain[i + 1][1])
                            segs.Add(new List<object> { chain[i], chain[i + 1] });
                }
                catch { }
            }
            o["leader_segs"] = segs;
            // Written only when the end condition can be read.
            try { o["leader_fim_livre"] = tg.LeaderEndCondition == LeaderEndCondition.Free; } catch { }
            return o;
        }
        /// <summary>
        /// Describes a dimension by id, box, value text, per-segment values and positions, and its
        /// line on the view plane.
        /// </summary>
        private static Dictionary<string, object> CotaInfo(Document doc, Dimension d, View v)
        {
            var o = new Dictionary<string, object>
            {
                ["id"] = (double)ReaplicacaoRevit.Id(d.Id),
                ["caixa"] = Caixa(v, d.get_BoundingBox(v)),
                ["valor"] = Asc(d.ValueString ?? "")
            };
            int nSeg = 0;
            try { nSeg = d.NumberOfSegments; } catch { }
            // More than one segment marks the dimension as a series.
            o["serie"] = nSeg > 1;
            var segs = new List<object>();
            try
            {
                if (nSeg > 0)
                {
                    // Segment lengths go from feet to centimetres at two decimals; a segment
                    // without a numeric value stores null.
                    foreach (DimensionSegment s in d.Segments)
                        segs.Add(new Dictionary<string, object> { ["valor_cm"] = s.Value.HasValue ? (object)Math.Round(s.Value.Value * CM, 2) : null, ["texto"] = Asc(s.ValueString ?? ""), ["origem"] = Proj(v, s.Origin), ["pos_texto"] = Proj(v, s.TextPosition) });
                }
                else
                    segs.Add(new Dictionary<string, object> { ["valor_cm"] = d.Value.HasValue ? (object)Math.Round(d.Value.Value * CM, 2) : null, ["texto"] = Asc(d.ValueString ?? ""), ["origem"] = Proj(v, d.Origin), ["pos_texto"] = Proj(v, d.TextPosition) });
            }
            catch { }
            o["segmentos"] = segs;
            try
            {
                Curve c = d.Curve;
                // A bound curve gives its end points directly; an unbound line is rebuilt from the
                // segment origins.
                if (c.IsBound)
                    o["linha"] = new List<object> { Proj(v, c.GetEndPoint(0)), Proj(v, c.GetEndPoint(1)) };
                else if (c is Line ln)
                {
                    var dr = ln.Direction; var pts = new List<XYZ>();
                    // Each origin is pushed half its value both ways along the line, e.g. origins
                    // at 0 and 2 ft with values 2 give points at -1, 1, 1 and 3 ft.
                    if (nSeg > 0) foreach (DimensionSegment s in d.Segments) { double h = (s.Value ?? 0) / 2; pts.Add(s.Origin - dr * h); pts.Add(s.Origin + dr * h); }
                    else { double h = (d.Value ?? 0) / 2; pts.Add(d.Origin - dr * h); pts.Add(d.Origin + dr * h); }
                    if (pts.Count > 0)
                    {
                        var t = pts.Select(p => (p - pts[0]).DotProduct(dr)).ToList();
                        // The extremes along the direction give the line; for the example above it
                        // runs from -1 to 3 ft.
                        o["linha"] = new List<object> { Proj(v, pts[t.IndexOf(t.Min())]), Proj(v, pts[t.IndexOf(t.Max())]) };
                    }
                    // Direction is written only for unbound lines, as components on the view's
                    // right and up axes.
                    o["direcao"] = new List<object> { Math.Round(dr.DotProduct(v.RightDirection), 4), Math.Round(dr.DotProduct(v.UpDirection), 4) };
                }
            }
            catch { }
            return o;
        }
        /// <summary>
        /// Only walls located by a straight line are kept; their ends go through tf, the identity
        /// for local walls and the link transform for linked ones.
        /// </summary>
        private static void AddParede(CenaDaVistaRevit cena, View v, Autodesk.Revit.DB.Element w, Transform tf, string origem, RevitLinkInstance link, List<object> lista)
        {
            try
            {
                if (!(w is Wall wall)) return;
                if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line ln)) return;
                var a = tf.OfPoint(lc.Curve.GetEndPoint(0)); var b = tf.OfPoint(lc.Curve.GetEndPoint(1));
                lista.Add(new Dictionary<string, object> { ["id"] = (double)ReaplicacaoRevit.Id(w.Id), ["origem"] = origem, ["eixo"] = new List<object> { Proj(v, a), Proj(v, b) }, ["largura_cm"] = R1(wall.Width * CM) });
                // The scene is keyed by element id, so a later wall with the same id replaces the
                // earlier entry.
                cena.Paredes[ReaplicacaoRevit.Id(w.Id)] = new ParedeRevit { Parede = w, Link = link, Origem = origem };
            }
            catch { }
        }

        /// <summary>
        /// Reads the walls of one linked document that fit the level test, plus, for IFC documents,
        /// the vertical face spans of wall-category elements that are not Wall.
        /// </summary>
        private static ParedesDoVinculo LerVinculo(RevitLinkInstance li, Document ld, Transform tf, Level lvl)
        {
            bool Enxergou(BoundingBoxXYZ bb)
            {
                // Without a level, as in non-plan views, every element passes.
                if (lvl == null) return true;
                double bz = tf.OfPoint(bb.Min).Z, tz = tf.OfPoint(bb.Max).Z;
                // After the link transform, the box bottom minus DESENHO_TOL_CM must lie at most
                // 3.3 above the level elevation and the top at least 0.5 above it.
                return bz - DESENHO_TOL_CM <= lvl.Elevation + 3.3 && tz >= lvl.Elevation + 0.5;
            }
            var saida = new ParedesDoVinculo();
            // Revit
            foreach (Wall w in new FilteredElementCollector(ld).OfClass(typeof(Wall)))
            {
                try
                {
                    // A null view asks for the model-space box of the element.
                    var bb = w.get_BoundingBox(null);
                    if (bb == null || !Enxergou(bb)) continue;
                    saida.Paredes.Add(w);
                }
                catch { }
            }

            // IFC
            bool ehIfc = (ld.Title ?? "").ToLowerInvariant().EndsWith(".ifc") || (ld.PathName ?? "").ToLowerInvariant().EndsWith(".ifc");
            // The document counts as IFC when its title or path ends in ".ifc", in any letter
            // case.
            if (ehIfc)
            {
                foreach (Autodesk.Revit.DB.Element w in new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType())
                {
                    try
                    {
                        // Wall instances are skipped here since the native loop above already took
                        // them.
                        if (w is Wall) continue;
                        var bb = w.get_BoundingBox(null);
                        if (bb == null || !Enxergou(bb)) continue;
                        var faces = new List<(XYZ, XYZ)>();
                        var fn = new Autodesk.Revit.DB.Options { ComputeReferences = false };
                        GeometryElement geo;
                        try { geo = w.get_Geometry(fn); } catch { continue; }
                        foreach (GeometryObject go in geo)
                        {
                            var solids = (go is Solid so) ? [so] : (go is GeometryInstance gi2) ? gi2.GetInstanceGeometry().OfType<Solid>() : Enumerable.Empty<Solid>();
                            foreach (var s in solids)
                            {
                                foreach (Face fc in s.Faces)
                                {
                                    // Keeps planar faces whose normal is almost horizontal,
                                    // meaning vertical faces.
                                    if (!(fc is PlanarFace pf) || Math.Abs(pf.FaceNormal.Z) > 0.05) continue;
                                    var pts = fc.Triangulate().Vertices.Select(p => tf.OfPoint(p)).ToList();
                                    if (pts.Count < 2) continue;
                                    // The normal turned 90° in plan gives the face's run; the
                                    // extreme projections of its triangulation vertices on it give
                                    // the face's horizontal span.
                                    var dd = new XYZ(-pf.FaceNormal.Y, pf.FaceNormal.X, 0);
                                    var t = pts.Select(p => (p - pts[0]).DotProduct(dd)).ToList();
                                    var (ia, ib) = (pts[t.IndexOf(t.Min())], pts[t.IndexOf(t.Max())]);
                                    // Spans shorter than 5 cm are dropped.
                                    if (ia.DistanceTo(ib) * CM < 5) continue;
                                    faces.Add((ia, ib));
                                }
                            }
                        }
                        if (faces.Count > 0) saida.Ifc.Add((w, faces));
                    }
                    catch { }
                }
            }
            return saida;
        }

        /// <summary>
        /// Expects out_["paredes"] to already hold a list; appends local, linked and IFC walls to
        /// it, writes out_["linhas_dwg"] and records both timings in the scene.
        /// </summary>
        private static void LerParedes(Document doc, View v, CenaDaVistaRevit cena, Dictionary<string, object> out_)
        {
            var swPar = System.Diagnostics.Stopwatch.StartNew();
            var paredesArr = (List<object>)out_["paredes"];

            // Paredes da vista (local)
            foreach (Autodesk.Revit.DB.Element w in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Wall)))
                AddParede(cena, v, w, Transform.Identity, "local", null, paredesArr);

            // Only plan views supply a level, and the level is part of the cache key.
            Autodesk.Revit.DB.Level lvl = (v is ViewPlan vp) ? vp.GenLevel : null;
            bool emVoo = false;
            try { emVoo = EtapasEmVoo.Ligado; } catch { }
            // Outside in-flight mode the cache is emptied on every call; inside it, only when the
            // batch id changes.
            if (!emVoo) { _vinculos.Clear(); _loteVinculos = int.MinValue; }
            else if (_loteVinculos != EtapasEmVoo.LoteId) { _vinculos.Clear(); _loteVinculos = EtapasEmVoo.LoteId; }
            // MontarDireto neither reads from nor writes to the cache.
            bool permiteReaproveitamento = emVoo && !_direto;

            foreach (RevitLinkInstance li in new FilteredElementCollector(doc, v.Id).OfClass(typeof(RevitLinkInstance)))
            {
                Document ld = li.GetLinkDocument();
                if (ld == null) continue;
                var tf = li.GetTotalTransform();
                // Key is host path (title when PathName is null), link instance id and level id or
                // "-".
                string chave = (doc.PathName ?? doc.Title) + "|" + ReaplicacaoRevit.Id(li.Id) + "|" + (lvl != null ? ReaplicacaoRevit.Id(lvl.Id).ToString(CultureInfo.InvariantCulture) : "-");
                ParedesDoVinculo pv;
                if (permiteReaproveitamento && _vinculos.TryGetValue(chave, out pv))
                {
                    VinculosReaproveitados++;
                }
                else
                {
                    pv = LerVinculo(li, ld, tf, lvl);
                    VinculosLidos++;
                    if (permiteReaproveitamento) _vinculos[chave] = pv;
                }

                foreach (var w in pv.Paredes)
                {
                    try { AddParede(cena, v, w, tf, "vinculo", li, paredesArr); }
                    catch { }
                }

                foreach (var IfcItem in pv.Ifc)
                {
                    Element w = IfcItem.C;
                    var faces = IfcItem.Faces;
                    try
                    {
                        // IFC entries carry their face spans projected on this view instead of an
                        // axis and width.
                        var arrFaces = faces.Select(f => (object)new List<object> { Proj(v, f.A), Proj(v, f.B) }).ToList();
                        paredesArr.Add(new Dictionary<string, object> { ["id"] = (double)ReaplicacaoRevit.Id(w.Id), ["origem"] = "ifc", ["faces"] = arrFaces });
                        cena.Paredes[ReaplicacaoRevit.Id(w.Id)] = new ParedeRevit { Parede = w, Link = li, Origem = "ifc" };
                    }
                    catch { }
                }
            }
            cena.Tempos["paredes"] = swPar.Elapsed.TotalSeconds;

            // DWG importados
            var swDwg = System.Diagnostics.Stopwatch.StartNew();
            var dwgArr = new List<object>();
            foreach (ImportInstance ii in new FilteredElementCollector(doc, v.Id).OfClass(typeof(ImportInstance)))
            {
                // Per import: graphics-style id to the first five ':' fields of a line's stable
                // reference; a later line of the same style overwrites it.
                var stableBySty = new Dictionary<long, string>();
                // Marks where this import's lines begin so the fix-up loop touches only them.
                int antesLin = cena.LinhasDwg.Count;
                try
                {
                    // View-specific geometry with references, so lines carry references whose
                    // stable form can be read.
                    var g = new Autodesk.Revit.DB.Options { View = v, ComputeReferences = true };
                    foreach (GeometryObject go in ii.get_Geometry(g))
                    {
                        Transform tf;
                        if (!(go is GeometryInstance ins)) continue;
                        tf = ins.Transform;
                        foreach (GeometryObject so in ins.GetSymbolGeometry())
                        {
                            string cat = "";
                            // Layer name comes from the graphics style's category, ASCII-folded;
                            // "" when it cannot be read.
                            try { var gs = doc.GetElement(so.GraphicsStyleId) as GraphicsStyle; cat = gs?.GraphicsStyleCategory != null ? Asc(gs.GraphicsStyleCategory.Name) : ""; } catch { }
                            if (so is Line l)
                            {
                                var a = tf.OfPoint(l.GetEndPoint(0)); var b = tf.OfPoint(l.GetEndPoint(1));
                                string stable = null;
                                try { stable = l.Reference?.ConvertToStableRepresentation(doc); } catch { }
                                // Only references with at least seven fields feed the per-style
                                // base.
                                if (stable != null) { var p = stable.Split(':'); if (p.Length >= 7) stableBySty[ReaplicacaoRevit.Id(so.GraphicsStyleId)] = string.Join(":", p, 0, 5); }
                                dwgArr.Add(new Dictionary<string, object> { ["c"] = cat, ["p"] = new List<object> { Proj(v, a), Proj(v, b) } });
                                cena.LinhasDwg.Add(new Artemis.BackEnd.Detalhamento.Cotas.Paredes.LinhaDwgRevit { Import = ii, EstavelSimbolo = stable, A = a, B = b, Camada = cat });
                            }
                            else if (so is PolyLine pl)
                            {
                                var pts = pl.GetCoordinates().Select(p => tf.OfPoint(p)).ToList();
                                var estI = ReaplicacaoRevit.Id(so.GraphicsStyleId);
                                for (int i = 0; i + 1 < pts.Count; i++)
                                {
                                    dwgArr.Add(new Dictionary<string, object> { ["c"] = cat, ["p"] = new List<object> { Proj(v, pts[i]), Proj(v, pts[i + 1]) } });
                                    // Polyline pieces keep the polyline id, piece index and style
                                    // id, with no stable form yet.
                                    cena.LinhasDwg.Add(new Artemis.BackEnd.Detalhamento.Cotas.Paredes.LinhaDwgRevit { Import = ii, EstavelSimbolo = null, A = pts[i], B = pts[i + 1], Camada = cat, PoliId = so.Id, PoliSeg = i, EstiloId = estI });
                                }
                            }
                            // Arco do DWG: amostrado para o desenho e guardado como arco para o detector.
                            else if (so is Arc ar)
                            {
                                List<object> pts;
                                try
                                {
                                    // Samples five points at normalized parameters 0 to 1 for
                                    // drawing; an evaluation failure skips the arc.
                                    pts = new[] { 0.0, 0.25, 0.5, 0.75, 1.0 }.Select(t => Proj(v, tf.OfPoint(ar.Evaluate(t, true)))).Cast<object>().ToList();
                                }
                                catch { continue; }
                                dwgArr.Add(new Dictionary<string, object> { ["c"] = cat, ["arco"] = pts });
                                var la = new Artemis.BackEnd.Detalhamento.Cotas.Paredes.LinhaDwgRevit { Import = ii, EstavelSimbolo = null, Camada = cat };
                                if (ar.IsBound)
                                {
                                    la.A = tf.OfPoint(ar.GetEndPoint(0)); la.B = tf.OfPoint(ar.GetEndPoint(1));
                                    ArcoNaVista(v, tf, ar, la);
                                }
                                else
                                {
                                    la.A = la.B = tf.OfPoint(ar.Evaluate(0, true)); la.Ignorar = true; // arco sem limites: so entra no desenho
                                }
                                cena.LinhasDwg.Add(la);
                            }
                        }
                    }
                }
                catch { }
                // Representacao estavel dos segmentos de polilinha, derivada da de uma linha do mesmo estilo.
                for (int ii2 = antesLin; ii2 < cena.LinhasDwg.Count; ii2++)
                {
                    var ln = cena.LinhasDwg[ii2];
                    // Example: base "a:b:c:d:e", PoliId 12 and piece 2 give
                    // "a:b:c:d:e:12:LINEAR/5"; pieces whose style had no line with a stable form
                    // stay null.
                    if (ln.PoliId >= 0 && ln.EstavelSimbolo == null && stableBySty.TryGetValue(ln.EstiloId, out string baseS))
                        ln.EstavelSimbolo = baseS + ":" + ln.PoliId.ToString(CultureInfo.InvariantCulture) + ":LINEAR/" + (2 * ln.PoliSeg + 1).ToString(CultureInfo.InvariantCulture);
                }
            }
            out_["linhas_dwg"] = dwgArr;
            cena.Tempos["dwg"] = swDwg.Elapsed.TotalSeconds;
        }
        /// <summary>
        /// Fills the arc fields of a DWG line: centre and radius in metres on the view plane and
        /// start and end angles in degrees; any failure clears EhArco.
        /// </summary>
        private static void ArcoNaVista(View v, Transform tf, Arc ar, Artemis.BackEnd.Detalhamento.Cotas.Paredes.LinhaDwgRevit la)
        {
            try
            {
                double[] Cen = ProjD(v, tf.OfPoint(ar.Center));
                double Ang(double[] p) { return Math.Atan2(p[1] - Cen[1], p[0] - Cen[0]) * 180 / Math.PI; }
                // Orienta o arco no sentido anti-horario de A0 a A1, usando o ponto medio como decisor.
                double[] Pa = ProjD(v, tf.OfPoint(ar.GetEndPoint(0))), Pb = ProjD(v, tf.OfPoint(ar.GetEndPoint(1))), Pm = ProjD(v, tf.OfPoint(ar.Evaluate(0.5, true)));
                double a0 = Ang(Pa), a1 = Ang(Pb), amd = Ang(Pm);
                // C# % keeps the sign, so a negative remainder is lifted by 360 to give the
                // counter-clockwise sweep in [0, 360).
                double Ccw(double de, double ate) { double d = (ate - de) % 360; return d < 0 ? d + 360 : d; }
                // Example: a0 = 0, a1 = 90, mid = 45 keeps the order; mid = 200 exceeds 90, so the
                // ends swap and the sweep from 90 to 0 covers 270°.
                if (Ccw(a0, amd) > Ccw(a0, a1)) { double t = a0; a0 = a1; a1 = t; }
                la.EhArco = true;
                // Radius is the projected distance from the centre to the first end; dividing by
                // 100 turns centimetres into metres.
                la.ArcCu = Cen[0] / 100; la.ArcCv = Cen[1] / 100; la.ArcR = Math.Sqrt((Pa[0] - Cen[0]) * (Pa[0] - Cen[0]) + (Pa[1] - Cen[1]) * (Pa[1] - Cen[1])) / 100;
                la.ArcA0 = a0; la.ArcA1 = a1;
            }
            catch { la.EhArco = false; }
        }

        /// <summary>
        /// Segmentos das linhas de DWG da cena, em metros no plano da vista,
        /// na mesma ordem da cena; linhas ignoradas entram como null.
        /// </summary>
        public static List<Artemis.BackEnd.Detalhamento.Cotas.Paredes.SegmentoDwg> SegmentosParaDetector(View v, CenaDaVistaRevit cena)
        {
            var saida = new List<Artemis.BackEnd.Detalhamento.Cotas.Paredes.SegmentoDwg>(cena.LinhasDwg.Count);
            for (int i = 0; i < cena.LinhasDwg.Count; i++)
            {
                var l = cena.LinhasDwg[i];
                string rep = i.ToString(CultureInfo.InvariantCulture); // representado = ordem na cena
                // Keeping a null slot keeps indices aligned with LinhasDwg.
                if (l.Ignorar) { saida.Add(null); continue; }
                if (l.EhArco)
                    saida.Add(Artemis.BackEnd.Detalhamento.Cotas.Paredes.SegmentoDwg.Arco(l.ArcCu, l.ArcCv, l.ArcR, l.ArcA0, l.ArcA1, l.Camada, rep));
                else
                {
                    // Plain lines are projected to centimetres and divided by 100 into metres.
                    var a = ProjD(v, l.A); var b = ProjD(v, l.B);
                    saida.Add(Artemis.BackEnd.Detalhamento.Cotas.Paredes.SegmentoDwg.Linha(a[0] / 100, a[1] / 100, b[0] / 100, b[1] / 100, l.Camada, rep, 0));
                }
            }
            return saida;
        }

        /// <summary>
        /// Sets the direct flag for one Montar call; finally restores the previous value, so nested
        /// calls and exceptions leave it as before.
        /// </summary>
        public static CenaDaVistaRevit MontarDireto(Document doc, View v)
        {
            var ant = _direto; _direto = true;
            try { return Montar(doc, v); }
            finally { _direto = ant; }
        }

        public static CenaDaVistaRevit Montar(Document doc, View v)
        {
            var tMon = System.Diagnostics.Stopwatch.StartNew();
            var m = MontarModelo(doc, v);

            // A model with no view type is returned without annotations or time stamp.
            if (m.TipoVista == null) return m;
            LerAnotacoes(doc, v, m);
            m.Arvore["tempo_s"] = Math.Round(tMon.Elapsed.TotalSeconds, 2);
            return m;
        }

        /// <summary>
        /// Assinatura do modelo da vista: cobre os elementos locais da vista
        /// (tubos, pecas, acessorios, conexoes) e, em planta, paredes, vinculos
        /// e DWGs; nas demais vistas, os niveis. Mudar o conjunto de elementos
        /// invalida a assinatura; mudar so os parametros de um elemento nao.
        /// </summary>
        public static string AssinaturaDoModelo(Document doc, View v)
        {
            IEnumerable<long> Ids(FilteredElementCollector c)
            {
                // ToList runs each collector at once, so the signature reflects the model at call
                // time.
                return c.ToElementIds().Select(i => ReaplicacaoRevit.Id(i)).ToList();
            }
            var partes = new List<(string, IEnumerable<long>)>
            {
                ("tubos", Ids(new FilteredElementCollector(doc, v.Id).OfClass(typeof(Pipe)))),
                ("pecas", Ids(new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType())),
                ("acessorios", Ids(new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType())),
                ("conexoes", Ids(new FilteredElementCollector(doc, v.Id).OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType()))
            };
            // Walls, links and imports count only in floor plans.
            if (v.ViewType == ViewType.FloorPlan)
            {
                partes.Add(("paredes", Ids(new FilteredElementCollector(doc, v.Id).OfClass(typeof(Wall)))));
                partes.Add(("vinculos", Ids(new FilteredElementCollector(doc, v.Id).OfClass(typeof(RevitLinkInstance)))));
                partes.Add(("dwg", Ids(new FilteredElementCollector(doc, v.Id).OfClass(typeof(ImportInstance)))));
            }
            else
            {
                // For other views every level in the document counts, not only the view's.
                partes.Add(("niveis", Ids(new FilteredElementCollector(doc).OfClass(typeof(Level)))));
            }
            return ChaveFnv.Assinatura(partes);
        }

        /// <summary>
        /// Expects the tree to hold the tags, cotas_existentes and textos lists; clears them first,
        /// so repeated calls refill instead of appending.
        /// </summary>
        public static void LerAnotacoes(Document doc, View v, CenaDaVistaRevit cena)
        {
            var tAnot = System.Diagnostics.Stopwatch.StartNew();
            var k = cena.Arvore;
            var tags = (List<object>)k["tags"];
            var cotas = (List<object>)k["cotas_existentes"];
            var textos = (List<object>)k["textos"];
            tags.Clear(); cotas.Clear(); textos.Clear();

            int nTag = 0;
            foreach (IndependentTag tg in new FilteredElementCollector(doc, v.Id).OfClass(typeof(IndependentTag)))
            {
                // The counter rises even when TagInfo throws, so a failing tag still uses up part
                // of the cap.
                if (nTag++ >= TAG_MAX_POR_VISTA) break;
                try { tags.Add(TagInfo(doc, tg, v)); } catch { }
            }
            int nCota = 0;
            foreach (Dimension d in new FilteredElementCollector(doc, v.Id).OfClass(typeof(Dimension)))
            {
                try
                {
                    // The first COTA_MAX_POR_VISTA dimensions get full detail; later ones get only
                    // id, box and value text.
                    if (nCota++ < COTA_MAX_POR_VISTA) cotas.Add(CotaInfo(doc, d, v));
                    else cotas.Add(new Dictionary<string, object> { ["id"] = (double)ReaplicacaoRevit.Id(d.Id), ["caixa"] = Caixa(v, d.get_BoundingBox(v)), ["valor"] = Asc(d.ValueString ?? "") });
                }
                catch { }
            }
            foreach (TextNote tn in new FilteredElementCollector(doc, v.Id).OfClass(typeof(TextNote)))
            {
                // Text notes are not capped and carry only id and box.
                try { textos.Add(new Dictionary<string, object> { ["id"] = (double)ReaplicacaoRevit.Id(tn.Id), ["caixa"] = Caixa(v, tn.get_BoundingBox(v)) }); }
                catch { }
            }
            cena.Tempos["anotacoes"] = tAnot.Elapsed.TotalSeconds;
        }
    }
}
