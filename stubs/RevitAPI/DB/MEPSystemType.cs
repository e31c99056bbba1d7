// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum MEPSystemClassification { UndefinedSystemClassification, SupplyAir, ReturnAir, ExhaustAir, DomesticHotWater, DomesticColdWater, Sanitary, Vent, Storm, FireProtectWet, FireProtectDry, OtherPipe, Hydronic }

    public partial class MEPSystemType : ElementType
    {
        public MEPSystemClassification SystemClassification { get; set; }
        public Color LineColor { get; set; } = Color.InvalidColorValue;
    }
}
