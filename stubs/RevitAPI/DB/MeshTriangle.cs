// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class MeshTriangle
    {
        private readonly XYZ[] _v;
        public MeshTriangle(XYZ a, XYZ b, XYZ c) { _v = new[] { a, b, c }; }
        public XYZ get_Vertex(int idx) => _v[idx];
    }
}
