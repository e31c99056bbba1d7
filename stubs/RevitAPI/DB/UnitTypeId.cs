// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public static partial class UnitTypeId
    {
        public static ForgeTypeId LitersPerSecond { get; } = new ForgeTypeId("unit:litersPerSecond");
        public static ForgeTypeId Kilopascals { get; } = new ForgeTypeId("unit:kilopascals");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
        public static ForgeTypeId MetersPerSecond { get; } = new ForgeTypeId("unit:metersPerSecond");
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");
    }
}
