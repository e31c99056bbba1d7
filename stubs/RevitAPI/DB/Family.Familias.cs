// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public partial class Family
    {
    }

    public partial class FamilySymbol
    {
        public Guid VersionGuid { get; set; } = Guid.NewGuid();
    }
}
