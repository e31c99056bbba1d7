// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ImagePlacementOptions
    {
        public XYZ Location { get; set; }
        public BoxPlacement PlacementPoint { get; set; }
        public ImagePlacementOptions(XYZ location, BoxPlacement placementPoint) { Location = location; PlacementPoint = placementPoint; }
    }

    public enum BoxPlacement { TopLeft, TopRight, BottomLeft, BottomRight, Center }
}
