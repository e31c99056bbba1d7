// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType { Union, Difference, Intersect }

    public static partial class BooleanOperationsUtils
    {
        /// <summary>Só a interseção de caixas é modelada; as outras operações não.</summary>
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (booleanType != BooleanOperationsType.Intersect) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Operação não modelada no stand-in.");
            return new Solid(new XYZ(Math.Max(solid0.Min.X, solid1.Min.X), Math.Max(solid0.Min.Y, solid1.Min.Y), Math.Max(solid0.Min.Z, solid1.Min.Z)),
                             new XYZ(Math.Min(solid0.Max.X, solid1.Max.X), Math.Min(solid0.Max.Y, solid1.Max.Y), Math.Min(solid0.Max.Z, solid1.Max.Z)));
        }
    }
}
