// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Linha de modelo sobre um plano de trabalho.</summary>
    public partial class ModelCurve : CurveElement
    {
        public SketchPlane SketchPlane { get; internal set; }
    }
}
