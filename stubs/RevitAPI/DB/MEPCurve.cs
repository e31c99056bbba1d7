// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Trecho de instalação (tubo, duto).</summary>
    public partial class MEPCurve : Element
    {
        public double Diameter { get; set; }
    }
}
