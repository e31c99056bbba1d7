// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        /// <summary>A geometria apontada (face, linha); null quando a referência é o elemento inteiro.</summary>
        internal GeometryObject Objeto { get; set; }

        /// <summary>Um ponto da referência, para medir: o da face ou da linha, o ponto pego, ou o do elemento.</summary>
        internal XYZ _Ponto(Document doc)
        {
            if (Objeto is PlanarFace pf) return pf.Origin;
            if (Objeto is Curve c) return c.GetEndPoint(0);
            if (GlobalPoint != null) return GlobalPoint;
            Element e = doc?.GetElement(ElementId);
            if (e?.Location is LocationPoint lp) return lp.Point;
            if (e?.Location is LocationCurve lc) return lc.Curve.Evaluate(0.5, true);
            var bb = e?.get_BoundingBox(null);
            return bb == null ? null : (bb.Min + bb.Max) * 0.5;
        }

        /// <summary>A forma "UniqueId:(3000 + id do conector)" aponta a boca da família: a referência mede na origem dela.</summary>
        private static Reference _NoConector(Reference r, Element e, string representacao)
        {
            string[] p = representacao.Split(':');
            ConnectorManager cm = (e as FamilyInstance)?.MEPModel?.ConnectorManager ?? (e as MEPCurve)?.ConnectorManager;
            if (p.Length == 2 && int.TryParse(p[1], out int n) && n >= 3000 && cm?.Lookup(n - 3000) is Connector c) r.GlobalPoint = c.Origin;
            return r;
        }
    }
}
