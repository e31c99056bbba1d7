// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference?.Objeto;

        /// <summary>
        /// O que a caixa não dá: o DWG importado é uma instância do seu desenho; num elemento MEP linear, os
        /// objetos não visíveis incluem o eixo (a curva de locação), com referência.
        /// </summary>
        private GeometryElement _GeometriaPropria(GeometryElement geo, Options options)
        {
            if (this is ImportInstance ii && ii.Desenho.Count > 0)
                return new GeometryElement(new List<GeometryObject> { new GeometryInstance(new GeometryElement(ii.Desenho)) { Transform = ii.Posicao } });
            if (!(this is MEPCurve) || options == null || !options.IncludeNonVisibleObjects || !(Location is LocationCurve lc) || !(lc.Curve is Line l)) return geo;
            var eixo = Line.CreateBound(l.GetEndPoint(0), l.GetEndPoint(1));
            if (options.ComputeReferences) eixo.Reference = new Reference(this) { Objeto = eixo };
            return new GeometryElement((geo ?? Enumerable.Empty<GeometryObject>()).Concat(new List<GeometryObject> { eixo }));
        }
    }
}
