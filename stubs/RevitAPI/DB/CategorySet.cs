// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _itens = new List<Category>();
        public bool Insert(Category c) { if (c == null || Contains(c)) return false; _itens.Add(c); return true; }
        public bool Contains(Category c) => c != null && _itens.Any(x => x.Id == c.Id);
        public bool Erase(Category c) => _itens.RemoveAll(x => x.Id == c?.Id) > 0;
        public int Size => _itens.Count;
        public bool IsEmpty => _itens.Count == 0;
        public IEnumerator<Category> GetEnumerator() => _itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
