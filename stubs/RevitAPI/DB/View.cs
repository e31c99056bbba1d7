// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public int Scale { get; set; } = 50;
        public bool IsTemplate { get; set; }
        public Level GenLevel { get; set; }
        public BoundingBoxXYZ CropBox { get; set; } = new BoundingBoxXYZ();
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public XYZ UpDirection { get; set; } = XYZ.BasisY;
        public XYZ RightDirection { get; set; } = XYZ.BasisX;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class ViewPlan : View { }
    public partial class View3D : View { public bool IsPerspective { get; set; } }
    public partial class ViewSection : View { }
    public partial class ViewSheet : View
    {
        public string SheetNumber { get; set; } = "";
    }
    public partial class Level : Element
    {
        public double Elevation { get; set; }
        /// <summary>
        /// ProjectElevation just mirrors Elevation here; in Revit it is measured from the project
        /// base point and can differ.
        /// </summary>
        public double ProjectElevation => Elevation;
    }
}
