// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        /// <summary>A curva levada pela transformação (a reta: as duas pontas).</summary>
        public virtual Curve CreateTransformed(Transform t) => Line.CreateBound(t.OfPoint(GetEndPoint(0)), t.OfPoint(GetEndPoint(1)));

        /// <summary>Pontos ao longo da curva, das pontas inclusive (a reta: só as pontas).</summary>
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }
}
