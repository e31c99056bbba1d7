// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class GeometryInstance
    {
        /// <summary>Da geometria do símbolo para o modelo; o stand-in guarda a geometria já no modelo, então é a identidade.</summary>
        public Transform Transform { get; set; } = Transform.Identity;
        public GeometryElement GetSymbolGeometry() => _geometria;
    }
}
