// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Geometria de família já posta no modelo.</summary>
    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometria;
        public GeometryInstance(GeometryElement geometria) { _geometria = geometria; }
        public GeometryElement GetInstanceGeometry() => _geometria;
    }
}
