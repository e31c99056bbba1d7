// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Um trecho de uma cota de vários segmentos: texto e ponta de chamada.</summary>
    public partial class DimensionSegment
    {
        public XYZ TextPosition { get; set; }
        public string ValueString { get; set; } = "";
        public XYZ LeaderEndPosition { get; set; }
        public bool IsTextPositionAdjustable() => true;
    }
}
