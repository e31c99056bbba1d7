// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class FailureMessageAccessor
    {
        private readonly FailureDefinitionId _id;
        private readonly FailureSeverity _sev;
        public FailureMessageAccessor(Guid id, FailureSeverity sev) { _id = new FailureDefinitionId(id); _sev = sev; }
        public FailureSeverity GetSeverity() => _sev;
        public FailureDefinitionId GetFailureDefinitionId() => _id;
    }
}
