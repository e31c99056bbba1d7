// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Troca o tipo de vários elementos; devolve o tipo novo de cada um.</summary>
        public static IDictionary<ElementId, ElementId> ChangeTypeId(Document document, ICollection<ElementId> elementIds, ElementId typeId)
        {
            var r = new Dictionary<ElementId, ElementId>();
            foreach (ElementId id in elementIds) r[id] = document.GetElement(id).ChangeTypeId(typeId);
            return r;
        }
    }

    public partial class ElementFilter
    {
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
    }

    public partial class Material
    {
        public int Shininess { get; set; }
    }
}
