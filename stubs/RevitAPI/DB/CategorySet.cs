// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class CategorySet : List<Category>
    {
        public bool Insert(Category c) { if (Contains(c)) return false; Add(c); return true; }
        public new bool Contains(Category c) => c != null && Exists(x => x.Id == c.Id);
        public bool IsEmpty => Count == 0;
        public int Size => Count;
    }
}
