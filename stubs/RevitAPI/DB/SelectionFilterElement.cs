// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Filtro de seleção: uma lista explícita de ids.</summary>
    public partial class SelectionFilterElement : FilterElement
    {
        private readonly List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
    }
}
