// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Tipo padrao de cada categoria (id da categoria -> id do tipo).</summary>
        public Dictionary<ElementId, ElementId> TiposPadrao { get; } = new Dictionary<ElementId, ElementId>();

        public ElementId GetDefaultFamilyTypeId(ElementId familyCategoryId)
            => familyCategoryId != null && TiposPadrao.TryGetValue(familyCategoryId, out var t) ? t : ElementId.InvalidElementId;
    }
}
