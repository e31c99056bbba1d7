// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class SolidUtils
    {
        /// <summary>A caixa que envolve os oito cantos transformados.</summary>
        public static Solid CreateTransformed(Solid solid, Transform transform)
        {
            var p = new[] { solid.Min, solid.Max };
            var cantos = (from x in p from y in p from z in p select transform.OfPoint(new XYZ(x.X, y.Y, z.Z))).ToList();
            return new Solid(new XYZ(cantos.Min(c => c.X), cantos.Min(c => c.Y), cantos.Min(c => c.Z)),
                             new XYZ(cantos.Max(c => c.X), cantos.Max(c => c.Y), cantos.Max(c => c.Z)));
        }
    }
}
