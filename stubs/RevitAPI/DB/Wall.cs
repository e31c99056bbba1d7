// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Parede: o eixo na LocationCurve e a espessura (pés).</summary>
    public partial class Wall : HostObject
    {
        public double Width { get; set; }
    }
}
