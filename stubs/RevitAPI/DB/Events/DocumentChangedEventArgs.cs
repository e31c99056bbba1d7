// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _doc;
        public DocumentChangedEventArgs(Document doc) { _doc = doc; }
    }
}
