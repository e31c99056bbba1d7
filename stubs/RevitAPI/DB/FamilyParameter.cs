// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class FamilyParameter
    {
        public Definition Definition { get; set; }
        public Guid GUID { get; set; }
        public bool IsShared => GUID != Guid.Empty;
        public StorageType StorageType { get; set; } = StorageType.String;
        public bool IsReadOnly { get; set; }
        public bool IsInstance { get; set; }
    }
}
