// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear, Angular, Radial, ArcLength, SpotElevation, SpotCoordinate, Diameter }

    public partial class DimensionType : ElementType
    {
        public DimensionStyleType StyleType { get; set; }
    }
}
