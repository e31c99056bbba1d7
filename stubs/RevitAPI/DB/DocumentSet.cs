// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class DocumentSet : IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        public int Size => _docs.Count;
        public bool Insert(Document doc) { if (_docs.Contains(doc)) return false; _docs.Add(doc); return true; }
        public IEnumerator GetEnumerator() => _docs.FindAll(d => !d.Fechado).GetEnumerator();
    }
}
