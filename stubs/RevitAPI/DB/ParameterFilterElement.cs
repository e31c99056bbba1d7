// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ParameterFilterElement : Element
    {
        public ICollection<ElementId> Categorias { get; set; } = new List<ElementId>();
        public ElementFilter Filtro { get; set; }
        public ICollection<ElementId> GetCategories() => Categorias;
        public ElementFilter GetElementFilter() => Filtro;
    }
}
