// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Marcador de elevação: até quatro vistas de elevação, uma por índice.</summary>
    public partial class ElevationMarker : Element
    {
        private readonly ElementId[] _vistas = { ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId, ElementId.InvalidElementId };
        public int MaximumViewCount => _vistas.Length;
        public ElementId GetViewId(int index) => Document?.GetElement(_vistas[index]) != null ? _vistas[index] : ElementId.InvalidElementId;
        public bool HasElevations()
        {
            for (int i = 0; i < _vistas.Length; i++) if (GetViewId(i) != ElementId.InvalidElementId) return true;
            return false;
        }
    }
}
