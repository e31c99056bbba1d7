// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        /// <summary>A instância que aninha esta (null quando não é aninhada).</summary>
        public Element SuperComponent { get; set; }

        public ICollection<ElementId> GetSubComponentIds()
            => Document?.Elementos.OfType<FamilyInstance>().Where(f => f.SuperComponent == this).Select(f => f.Id).ToList() ?? new List<ElementId>();
    }
}
