// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public partial class APIObject : IDisposable
    {
        public bool IsReadOnly { get; set; }
        public virtual void Dispose() { }
    }

    public partial class Parameter : APIObject { }
}
