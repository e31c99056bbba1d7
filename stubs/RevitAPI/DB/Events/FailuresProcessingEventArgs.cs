// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB.Events
{
    public partial class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor _ac;
        private FailureProcessingResult _resultado = FailureProcessingResult.Continue;
        public FailuresProcessingEventArgs(FailuresAccessor ac) { _ac = ac; }
        public FailuresAccessor GetFailuresAccessor() => _ac;
        public void SetProcessingResult(FailureProcessingResult r) { _resultado = r; }
        public FailureProcessingResult GetProcessingResult() => _resultado;
    }
}
