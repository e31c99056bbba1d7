// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Cópia de grupo: os membros apontam para ela pelo GroupId.</summary>
    public partial class Group : Element
    {
        public GroupType GroupType { get; set; }
        public IList<ElementId> GetMemberIds() => Document?.Elementos.Where(e => e.GroupId == Id).Select(e => e.Id).ToList() ?? new List<ElementId>();
    }
}
