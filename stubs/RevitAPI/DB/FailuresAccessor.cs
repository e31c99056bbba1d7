// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    /// <summary>As falhas de uma transação e as opções de tratamento que o handler escolhe.</summary>
    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _msgs = new List<FailureMessageAccessor>();
        private FailureHandlingOptions _opcoes = new FailureHandlingOptions();
        public FailuresAccessor(IEnumerable<FailureMessageAccessor> msgs) { _msgs.AddRange(msgs); }
        public IList<FailureMessageAccessor> GetFailureMessages() => _msgs;
        public FailureHandlingOptions GetFailureHandlingOptions() => _opcoes;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) { _opcoes = o; }
    }
}
