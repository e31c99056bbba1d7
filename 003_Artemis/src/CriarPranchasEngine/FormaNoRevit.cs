/*
 * Converts between the annotation elements drawn on a Revit sheet and the engine's FormaNaFolha
 * records. LeitorDeFormas walks the sheet's view-specific curves, text notes and filled regions.
 * It turns each one into a shape whose points are in millimetres relative to an origin the caller
 * supplies. It attaches the element's line style through EstiloNoRevit and its Extensible Storage
 * mark through MarcaDeForma. In the other direction, Marcar and EstiloNoRevit.Obter change the
 * document, reusing existing line patterns and Lines subcategories before creating new ones, so
 * they need an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CriarPranchasEngine
{
    // Marca de forma gravada no elemento via Extensible Storage.
    public static class MarcaDeForma
    {
        /// <summary>
        /// Name of the single string field in the schema; Marcar and Ler must use the same name.
        /// </summary>
        private const string F_ID = "FormaId";
        /// <summary>
        /// Ler looks up only this GUID, so entities stored under any other GUID are never found.
        /// </summary>
        private static readonly Guid SCHEMA = new Guid("6f0f3c2e-9a41-4f7d-8d3b-2c1a7e5b9d10");
        /// <summary>
        /// Returns the registered schema. When it is not registered yet, returns null if criar is
        /// false; otherwise builds it with public read and write access and the one string field.
        /// </summary>
        private static Schema _Schema(bool criar)
        {
            var s = Schema.Lookup(SCHEMA);
            if (s != null || !criar) return s;
            var b = new SchemaBuilder(SCHEMA);
            b.SetSchemaName("RaltaTixMarcaForma");
            b.SetDocumentation("RaltaTix: forma desenhada no Criar Pranchas.");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField(F_ID, typeof(string));
            return b.Finish();
        }
        public static void Marcar(Element e, string formaId)
        {
            // Passes true so the schema is registered on first use; a null formaId is stored as
            // "", so Ler later returns "" rather than null for it.
            var ent = new Entity(_Schema(true));
            ent.Set(F_ID, formaId ?? "");
            e.SetEntity(ent);
        }
        public static string Ler(Element e)
        {
            try
            {
                // Passes false so that reading never registers the schema: while no element has
                // been marked, every element yields null, and so does any exception.
                var s = _Schema(false); if (s == null) return null;
                var ent = e.GetEntity(s);
                // An element without an entity of this schema gives an invalid entity, which maps
                // to null.
                return ent != null && ent.IsValid() ? ent.Get<string>(F_ID) : null;
            }
            catch { return null; }
        }
    }

    public static class LeitorDeFormas
    {
        /// <summary>
        /// Millimetres per foot; Revit lengths are in feet, so multiplying converts them to
        /// millimetres.
        /// </summary>
        private const double MM = 304.8;
        /// <summary>
        /// Drops Z and shifts by the origin. Example: X = 1 ft with ox = 100 gives 304.8 − 100 =
        /// 204.8 mm.
        /// </summary>
        private static double[] _P(XYZ p, double ox, double oy)
        { return new[] { p.X * MM - ox, p.Y * MM - oy }; }

        /// <summary>
        /// Returns shapes in collector order; ox and oy, in millimetres, are subtracted from every
        /// point.
        /// </summary>
        public static List<FormaNaFolha> Ler(Document doc, ViewSheet sheet, double ox, double oy)
        {
            var form = new List<FormaNaFolha>();
            foreach (var o in new FilteredElementCollector(doc, sheet.Id).WhereElementIsNotElementType())
            {
                try
                {
                    // Keeps only elements owned by the sheet view itself.
                    if (o.OwnerViewId != sheet.Id) continue;
                    FormaNaFolha f = null;
                    CurveElement ce = o as CurveElement;
                    TextNote t = o as TextNote;
                    FilledRegion filled = o as FilledRegion;
                    // Only view-specific curves count as drawn lines; elements matching none of
                    // the three kinds leave f null and are skipped.
                    if (ce != null && ce.ViewSpecific) f = _DaCurva(ce, ox, oy);
                    else if (t != null) f = _DoTexto(doc, t, ox, oy);
                    else if (filled != null) f = _DaRegiao(doc, filled, ox, oy);
                    if (f == null) continue;
                    // A non-negative ElementoId makes Nova false and gives the "el:<id>" form of
                    // Id.
                    f.ElementoId = ElementIdCompat.ValorId(o.Id);
                    f.Id = "el:" + f.ElementoId;
                    f.FormaTelaId = MarcaDeForma.Ler(o);
                    // A failure reading the pin state leaves Travada false.
                    try { f.Travada = o.Pinned; } catch { }
                    form.Add(f);
                }
                catch { /* forma malformada não derruba a leitura da prancha inteira */ }
            }
            return form;
        }

        private static FormaNaFolha _DaCurva(CurveElement ce, double ox, double oy)
        {
            // A curve element without geometry yields null and is skipped by Ler.
            Curve cv = ce.GeometryCurve;
            if (cv == null) return null;
            var f = new FormaNaFolha();
            _EstiloDe(ce.LineStyle as GraphicsStyle, ce.Document, f);
            Arc arc = cv as Arc;
            if (cv is Line)
            {
                f.Tipo = TipoForma.Linha;
                f.Pontos.Add(_P(cv.GetEndPoint(0), ox, oy));
                f.Pontos.Add(_P(cv.GetEndPoint(1), ox, oy));
            }
            else if (arc != null && !arc.IsBound)
            {
                // An unbound arc is a full circle, stored as centre plus a rim point, so the
                // radius is the distance between the two points, which is what Amostrar and Valida
                // expect.
                f.Tipo = TipoForma.Circulo;
                f.Pontos.Add(_P(arc.Center, ox, oy));
                f.Pontos.Add(_P(arc.Center + arc.XDirection * arc.Radius, ox, oy));
            }
            else if (arc != null)
            {
                // Evaluate(0.5, true) uses the normalized parameter, so the middle point lies on
                // the arc and fixes its direction for CirculoPor3 and Amostrar.
                f.Tipo = TipoForma.Arco;
                f.Pontos.Add(_P(cv.GetEndPoint(0), ox, oy));
                f.Pontos.Add(_P(cv.Evaluate(0.5, true), ox, oy));
                f.Pontos.Add(_P(cv.GetEndPoint(1), ox, oy));
            }
            else
            {
                // Any other curve type is flattened to its tessellation points and kept as a
                // polyline.
                f.Tipo = TipoForma.Polilinha;
                foreach (XYZ p in cv.Tessellate()) f.Pontos.Add(_P(p, ox, oy));
            }
            return f;
        }

        private static FormaNaFolha _DoTexto(Document doc, TextNote t, double ox, double oy)
        {
            // Each "\r" becomes "\n" because line counting elsewhere splits on '\n'; trimming
            // trailing breaks stops them from adding lines to the text box height in
            // GeometriaDeForma.
            var f = new FormaNaFolha { Tipo = TipoForma.Texto,
                Texto = (t.Text ?? "").Replace("\r", "\n").TrimEnd('\n'),
                TipoTextoId = ElementIdCompat.ValorId(t.GetTypeId()) };
            // Coord is the insertion point, which Amostrar uses as the top-left corner of the box.
            f.Pontos.Add(_P(t.Coord, ox, oy));
            var tt = doc.GetElement(t.GetTypeId());
            if (tt != null)
            {
                f.NomeTipoTexto = tt.Name ?? "";
                var hp = tt.get_Parameter(BuiltInParameter.TEXT_SIZE);
                // TEXT_SIZE is in feet; without a value, AlturaMm keeps its 2.5 default.
                if (hp != null && hp.HasValue) f.AlturaMm = hp.AsDouble() * MM;
            }
            return f;
        }

        private static FormaNaFolha _DaRegiao(Document doc, FilledRegion r, double ox, double oy)
        {
            var f = new FormaNaFolha { Tipo = TipoForma.Hachura,
                TipoRegiaoId = ElementIdCompat.ValorId(r.GetTypeId()) };
            var rt = doc.GetElement(r.GetTypeId());
            f.NomeTipoRegiao = rt?.Name ?? "";
            // Só o primeiro contorno - buracos não entram.
            CurveLoop loop = r.GetBoundaries().FirstOrDefault();
            // A region with no boundary yields null and is skipped.
            if (loop == null) return null;
            // Each curve's tessellation ends where the next curve starts, so its last point is
            // dropped to avoid duplicates, while Max(1, …) keeps at least one point. Example: a
            // straight edge tessellates to 2 points and contributes only its start.
            foreach (Curve cv in loop)
                foreach (XYZ p in cv.Tessellate().Take(Math.Max(1, cv.Tessellate().Count - 1)))
                    f.Pontos.Add(_P(p, ox, oy));
            return f;
        }

        private static void _EstiloDe(GraphicsStyle gs, Document doc, FormaNaFolha f)
        {
            // Without a style or category, the shape keeps the FormaNaFolha defaults: RGB 0,0,0,
            // weight 3, continua.
            Category cat = gs?.GraphicsStyleCategory;
            if (cat == null) return;
            Color c = cat.LineColor;
            if (c != null && c.IsValid) { f.R = c.Red; f.G = c.Green; f.B = c.Blue; }
            // Only the projection weight and pattern are read, matching what Obter writes.
            int? w = cat.GetLineWeight(GraphicsStyleType.Projection);
            if (w != null) f.Peso = w.Value;
            f.Padrao = EstiloNoRevit.PadraoDe(doc, cat.GetLinePatternId(GraphicsStyleType.Projection));
        }

        /// <summary>
        /// Sorted by name, ignoring case; an exception during collection returns whatever was
        /// gathered before it.
        /// </summary>
        public static List<TipoDeRegiao> TiposDeRegiao(Document doc)
        {
            var l = new List<TipoDeRegiao>();
            try
            {
                foreach (FilledRegionType t in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)))
                    l.Add(new TipoDeRegiao { Id = ElementIdCompat.ValorId(t.Id), Nome = t.Name ?? "" });
            }
            catch { }
            return l.OrderBy(x => x.Nome, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<TipoDeTexto> TiposDeTexto(Document doc)
        {
            var l = new List<TipoDeTexto>();
            try
            {
                foreach (TextNoteType t in new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)))
                {
                    var tt = new TipoDeTexto { Id = ElementIdCompat.ValorId(t.Id), Nome = t.Name ?? "" };
                    var hp = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
                    // Same feet-to-mm conversion as _DoTexto; a type without a size keeps 2.5.
                    if (hp != null && hp.HasValue) tt.AlturaMm = hp.AsDouble() * MM;
                    l.Add(tt);
                }
            }
            catch { }
            return l.OrderBy(x => x.Nome, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    // ================= ESTILO NO REVIT - leitura e gravação =================

    // Padrões de traço reais do arquivo (LinePatternElement, IDs variam por arquivo).
    public static class EstiloNoRevit
    {
        private const double MM = 304.8;

        /// <summary>
        /// Classifies a pattern only by which segment kinds occur, ignoring lengths and order: dash
        /// and dot give traco-ponto, dot only gives pontilhada, dash only gives tracejada, and
        /// neither gives continua. Different patterns can therefore fall into the same class.
        /// </summary>
        private static string _Forma(LinePattern lp)
        {
            bool traco = false, ponto = false;
            foreach (var seg in lp.GetSegments())
            {
                if (seg.Type == LinePatternSegmentType.Dash) traco = true;
                else if (seg.Type == LinePatternSegmentType.Dot) ponto = true;
            }
            if (traco && ponto) return EstiloDeForma.TRACO_PONTO;
            if (ponto) return EstiloDeForma.PONTILHADA;
            if (traco) return EstiloDeForma.TRACEJADA;
            return EstiloDeForma.CONTINUA;
        }
        public static string PadraoDe(Document doc, ElementId id)
        {
            try
            {
                // A null id, the solid pattern, a non-pattern element or any exception all read as
                // continua.
                if (id == null || id == LinePatternElement.GetSolidPatternId()) return EstiloDeForma.CONTINUA;
                var lpe = doc.GetElement(id) as LinePatternElement;
                return lpe == null ? EstiloDeForma.CONTINUA : _Forma(lpe.GetLinePattern());
            }
            catch { return EstiloDeForma.CONTINUA; }
        }

        /// <summary>
        /// Reuses the first pattern in the document whose class matches; otherwise creates one, so
        /// this needs an open transaction.
        /// </summary>
        private static ElementId _IdDoPadrao(Document doc, string padrao)
        {
            if (padrao == EstiloDeForma.CONTINUA) return LinePatternElement.GetSolidPatternId();
            // reaproveita LinePatternElement existente com o mesmo formato
            foreach (var o in new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>())
                if (_Forma(o.GetLinePattern()) == padrao)
                    return o.Id;
            var segs = new List<LinePatternSegment>();
            // Segment lengths are in feet, so this is one millimetre expressed in feet.
            double mm = 1.0 / MM;
            if (padrao == EstiloDeForma.TRACEJADA)
            {
                segs.Add(new LinePatternSegment(LinePatternSegmentType.Dash, 3 * mm));
                segs.Add(new LinePatternSegment(LinePatternSegmentType.Space, 1.5 * mm));
            }
            else if (padrao == EstiloDeForma.PONTILHADA)
            {
                // Dots are given zero length; only the spacing is set.
                segs.Add(new LinePatternSegment(LinePatternSegmentType.Dot, 0));
                segs.Add(new LinePatternSegment(LinePatternSegmentType.Space, 1.5 * mm));
            }
            else
            {
                // Any unrecognized name also lands here, because _Forma never returns it, so no
                // existing pattern matches either.
                segs.Add(new LinePatternSegment(LinePatternSegmentType.Dash, 6 * mm));
                segs.Add(new LinePatternSegment(LinePatternSegmentType.Space, 1.5 * mm));
                segs.Add(new LinePatternSegment(LinePatternSegmentType.Dot, 0));
                segs.Add(new LinePatternSegment(LinePatternSegmentType.Space, 1.5 * mm));
            }
            // Named from the display label, e.g. "RaltaTix - Tracejada".
            var lp = new LinePattern("RaltaTix - " + EstiloDeForma.RotuloDoPadrao(padrao));
            lp.SetSegments(segs);
            return LinePatternElement.Create(doc, lp).Id;
        }

        // Reaproveita a subcategoria de Linhas cuja cor, peso e padrão de projeção batem;
        // se nenhuma bater, cria uma nova.
        public static GraphicsStyle Obter(Document doc, FormaNaFolha f,
            Dictionary<string, GraphicsStyle> cache)
        {
            // Example key: red, weight 3, dashed gives "255,0,0,3,tracejada".
            string chave = f.R + "," + f.G + "," + f.B + "," + f.Peso + "," + f.Padrao;
            GraphicsStyle gs;
            // The caller owns the cache, so it must not be shared across documents, since the
            // cached styles belong to one document.
            if (cache.TryGetValue(chave, out gs)) return gs;
            Category loucs = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
            // Resolved before searching, even when a matching subcategory exists, so this step
            // alone can create a pattern element.
            ElementId pid = _IdDoPadrao(doc, f.Padrao);
            foreach (Category sub in loucs.SubCategories)
            {
                try
                {
                    // Subcategories whose names start with "<" are never reused.
                    if ((sub.Name ?? "").StartsWith("<", StringComparison.Ordinal)) continue;
                    Color c = sub.LineColor;
                    int? wc = sub.GetLineWeight(GraphicsStyleType.Projection);
                    // A subcategory is reused only when its RGB, projection weight and pattern id
                    // all match exactly; one that throws while being read is skipped.
                    if (c == null || !c.IsValid || c.Red != f.R || c.Green != f.G || c.Blue != f.B) continue;
                    if (wc == null || wc.Value != f.Peso) continue;
                    if (sub.GetLinePatternId(GraphicsStyleType.Projection) != pid) continue;
                    cache[chave] = gs = sub.GetGraphicsStyle(GraphicsStyleType.Projection);
                    return gs;
                }
                catch { }
            }
            // Example: red, weight 3, tracejada gives "RaltaTix - FF0000 P3 tracejada".
            string nome = "RaltaTix - " + f.R.ToString("X2") + f.G.ToString("X2") + f.B.ToString("X2")
                + " P" + f.Peso + " " + f.Padrao;
            Category nova = doc.Settings.Categories.NewSubcategory(loucs, nome);
            // Values outside 0–255 wrap when cast to byte.
            nova.LineColor = new Color((byte)f.R, (byte)f.G, (byte)f.B);
            nova.SetLineWeight(f.Peso, GraphicsStyleType.Projection);
            nova.SetLinePatternId(pid, GraphicsStyleType.Projection);
            return cache[chave] = nova.GetGraphicsStyle(GraphicsStyleType.Projection);
        }
    }
}
