// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Os parâmetros de um documento de família.</summary>
    public partial class FamilyManager
    {
        public List<FamilyParameter> Lista { get; } = new List<FamilyParameter>();
        public IEnumerable<FamilyParameter> Parameters => Lista;
    }
}
