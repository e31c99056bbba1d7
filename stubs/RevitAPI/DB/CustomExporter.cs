// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Percorre a vista 3D e entrega ao contexto a geometria do documento do stand-in: cada elemento
    /// visível, com o material do seu tipo, e cada face da sua geometria (caixas) como um polymesh
    /// de dois triângulos; vínculos entram pelo OnLinkBegin com a transformação da instância.
    /// </summary>
    public partial class CustomExporter
    {
        private readonly Document _doc;
        private readonly IExportContext _ctx;
        public bool IncludeGeometricObjects { get; set; }
        public bool ShouldStopOnError { get; set; } = true;
        public CustomExporter(Document document, IExportContext context) { _doc = document; _ctx = context; }

        public void Export(View view)
        {
            if (!_ctx.Start()) return;
            if (_ctx.OnViewBegin(new ViewNode()) == RenderNodeAction.Proceed)
            {
                foreach (Element e in _doc.Elementos.ToList())
                {
                    if (_ctx.IsCanceled()) break;
                    if (e is RevitLinkInstance li && li.GetLinkDocument() != null)
                    {
                        var no = new LinkNode { SymbolId = li.GetTypeId(), Transformacao = li.GetTotalTransform() };
                        if (_ctx.OnLinkBegin(no) == RenderNodeAction.Proceed)
                            foreach (Element v in li.GetLinkDocument().Elementos.ToList()) _Elemento(li.GetLinkDocument(), v, null);
                        _ctx.OnLinkEnd(no);
                    }
                    else _Elemento(_doc, e, view);
                }
            }
            _ctx.OnViewEnd(view.Id);
            _ctx.Finish();
        }

        private void _Elemento(Document doc, Element e, View view)
        {
            if (e is View || e is ElementType || (view != null && e.IsHidden(view))) return;
            GeometryElement geo = e.get_Geometry(new Options());
            if (geo == null) return;
            if (_ctx.OnElementBegin(e.Id) == RenderNodeAction.Proceed)
            {
                Parameter pm = doc.GetElement(e.GetTypeId())?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                ElementId matId = pm != null && pm.HasValue ? pm.AsElementId() : ElementId.InvalidElementId;
                var mat = doc.GetElement(matId) as Material;
                _ctx.OnMaterial(new MaterialNode { MaterialId = matId, Color = mat?.Color ?? new Color(127, 127, 127), Transparency = (mat?.Transparency ?? 0) / 100.0 });
                foreach (Solid s in geo.OfType<Solid>())
                    for (int eixo = 0; eixo < 3; eixo++)
                        for (int lado = 0; lado < 2; lado++)
                            if (s.Volume > 0) _Face(s, eixo, lado);
            }
            _ctx.OnElementEnd(e.Id);
        }

        // Face da caixa no plano eixo = min (lado 0) ou max (lado 1): 4 cantos, normal para fora.
        private void _Face(Solid s, int eixo, int lado)
        {
            var no = new FaceNode();
            if (_ctx.OnFaceBegin(no) != RenderNodeAction.Proceed) { _ctx.OnFaceEnd(no); return; }
            int u = (eixo + 1) % 3, v = (eixo + 2) % 3;
            var pts = new List<XYZ>();
            var uvs = new List<UV>();
            foreach (var (a, b) in new[] { (0, 0), (1, 0), (1, 1), (0, 1) })
            {
                var c = new double[3];
                c[eixo] = lado == 0 ? s.Min[eixo] : s.Max[eixo];
                c[u] = a == 0 ? s.Min[u] : s.Max[u];
                c[v] = b == 0 ? s.Min[v] : s.Max[v];
                pts.Add(new XYZ(c[0], c[1], c[2]));
                uvs.Add(new UV(a, b));
            }
            var n = new double[3];
            n[eixo] = lado == 0 ? -1 : 1;
            var facetas = lado == 1 ? new List<PolymeshFacet> { new PolymeshFacet(0, 1, 2), new PolymeshFacet(0, 2, 3) }
                                    : new List<PolymeshFacet> { new PolymeshFacet(0, 2, 1), new PolymeshFacet(0, 3, 2) };
            _ctx.OnPolymesh(new PolymeshTopology(pts, facetas, new List<XYZ> { new XYZ(n[0], n[1], n[2]) }, DistributionOfNormals.OnePerFace, uvs));
            _ctx.OnFaceEnd(no);
        }
    }
}
