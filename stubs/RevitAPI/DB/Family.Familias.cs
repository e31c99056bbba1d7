// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family
    {
        public bool IsEditable { get; set; } = true;

        /// <summary>Os tipos (FamilySymbol) do documento cuja Family é esta.</summary>
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document == null ? Enumerable.Empty<ElementId>()
                : Document.Elementos.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public partial class FamilySymbol
    {
        public Guid VersionGuid { get; set; } = Guid.NewGuid();
    }
}
