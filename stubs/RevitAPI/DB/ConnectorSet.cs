// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ConnectorSet : List<Connector>
    {
        public bool Insert(Connector c) { Add(c); return true; }
        public bool IsEmpty => Count == 0;
        public int Size => Count;
    }
}
