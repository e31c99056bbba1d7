// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        /// <summary>A referência da curva, quando a geometria foi pedida com ComputeReferences.</summary>
        public Reference Reference { get; internal set; }
    }
}
