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

    public partial class FailureMessageAccessor
    {
        private readonly FailureDefinitionId _id;
        private readonly FailureSeverity _sev;
        public FailureMessageAccessor(Guid id, FailureSeverity sev) { _id = new FailureDefinitionId(id); _sev = sev; }
        public FailureSeverity GetSeverity() => _sev;
        public FailureDefinitionId GetFailureDefinitionId() => _id;
    }

    public partial class FailureDefinitionId
    {
        public Guid Guid { get; }
        public FailureDefinitionId(Guid g) { Guid = g; }
    }

    public partial class FailureHandlingOptions
    {
        public bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetClearAfterRollback(bool v) { ClearAfterRollback = v; return this; }
    }
}
