// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>Tubo flexivel: a curva passa pelos pontos dados.</summary>
    public partial class FlexPipe : MEPCurve
    {
        public IList<XYZ> Points { get; set; } = new List<XYZ>();
    }
}
