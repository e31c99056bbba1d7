// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public partial class IndependentTag
    {
        /// <summary>
        /// A caixa do texto da tag em volta da cabeça: cada caractere (no mínimo 4) com 2,5 mm de
        /// folha de largura, 3,5 mm de altura, na escala e nos eixos da vista dona.
        /// </summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            View v = view ?? Document?.GetElement(OwnerViewId) as View;
            if (v == null) return Caixa;
            double escalaFt = Math.Max(1, v.Scale) / 304.8;
            double meiaL = Math.Max(4, (TagText ?? "").Length) * 2.5 / 2 * escalaFt, meiaA = 3.5 / 2 * escalaFt;
            XYZ d = v.RightDirection * meiaL, u = v.UpDirection * meiaA;
            XYZ min = TagHeadPosition, max = TagHeadPosition;
            foreach (XYZ c in new[] { d + u, d - u, -d + u, -d - u })
            {
                XYZ p = TagHeadPosition + c;
                min = new XYZ(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max = new XYZ(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
            }
            return new BoundingBoxXYZ { Min = min, Max = max };
        }
    }
}
