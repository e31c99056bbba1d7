// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Cota da vista: a linha onde fica e as referências que mede.</summary>
    public partial class Dimension
    {
        public Curve Curve { get; internal set; }
        public ReferenceArray References { get; internal set; }
        public View View { get; internal set; }
    }
}
