// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class FamilyTypeSet : APIObject, IEnumerable<FamilyType>
    {
        public List<FamilyType> Lista { get; } = new List<FamilyType>();
        public int Size => Lista.Count;
        public IEnumerator<FamilyType> GetEnumerator() => Lista.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Lista.GetEnumerator();
    }

    public partial class FamilyManager
    {
        public FamilyTypeSet Types { get; } = new FamilyTypeSet();
    }
}
