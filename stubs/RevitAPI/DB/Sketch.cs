// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Esboço: os laços de curvas do perfil.</summary>
    public partial class Sketch : Element
    {
        public CurveArrArray Profile { get; set; } = new CurveArrArray();
    }
}
