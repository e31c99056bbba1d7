// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public static partial class SpecTypeId
    {
        public static ForgeTypeId Volume { get; } = new ForgeTypeId("spec:volume");
        public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:number");
        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("spec:int.integer");
        }
        public static partial class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:bool.yesNo");
        }
    }
}
