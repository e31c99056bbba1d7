// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Plano: origem e normal (unitaria).</summary>
    public partial class Plane
    {
        public XYZ Origin { get; private set; }
        public XYZ Normal { get; private set; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane { Normal = normal.Normalize(), Origin = origin };
    }
}
