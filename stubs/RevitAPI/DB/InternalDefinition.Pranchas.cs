// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class InternalDefinition
    {
        public bool Visible { get; set; } = true;
        public ForgeTypeId GrupoDoParametro { get; set; } = new ForgeTypeId();
        public ForgeTypeId GetGroupTypeId() => GrupoDoParametro;
    }
}
