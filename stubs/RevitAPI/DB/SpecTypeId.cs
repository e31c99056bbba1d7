// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Flow { get; } = new ForgeTypeId("spec:flow");
        public static ForgeTypeId PipingPressure { get; } = new ForgeTypeId("spec:pipingPressure");
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId PipingVelocity { get; } = new ForgeTypeId("spec:pipingVelocity");
    }
}
