// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        public Guid VersionGuid { get; set; } = Guid.NewGuid();

        /// <summary>Desloca o elemento: ponto, curva, caixa ou o que a subclasse guarda.</summary>
        internal virtual void Mover(XYZ d)
        {
            if (Location is LocationPoint lp) lp.Point = lp.Point + d;
            else if (Location is LocationCurve lc) lc.Curve = lc.Curve.CreateTransformed(Transform.CreateTranslation(d));
            if (Caixa != null) Caixa = new BoundingBoxXYZ { Min = Caixa.Min + d, Max = Caixa.Max + d };
        }

        /// <summary>Uma cópia com id e UniqueId novos, fora de qualquer documento.</summary>
        internal Element CopiaRasa()
        {
            var c = (Element)MemberwiseClone();
            c.Id = ElementId.InvalidElementId; c.UniqueId = Guid.NewGuid().ToString(); c.Document = null;
            typeof(Element).GetField("_parametros", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(c, new System.Collections.Generic.List<Parameter>());
            foreach (var p in _parametros)
            {
                var q = c.DefinirParametro(p.Definition.Name, p.StorageType, p.BuiltIn);
                if (p.StorageType == StorageType.Double) q.Set(p.AsDouble());
                else if (p.StorageType == StorageType.Integer) q.Set(p.AsInteger());
                else if (p.StorageType == StorageType.String) q.Set(p.AsString());
                else if (p.StorageType == StorageType.ElementId) q.Set(p.AsElementId());
            }
            return c;
        }
    }
}
