// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family
    {
        public ElementId FamilyCategoryId => FamilyCategory?.Id ?? ElementId.InvalidElementId;

        /// <summary>Os tipos do documento cuja família é esta.</summary>
        public ISet<ElementId> GetFamilySymbolIds()
            => new HashSet<ElementId>(Document?.Elementos.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id) ?? Enumerable.Empty<ElementId>());
    }
}
