// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    /// <summary>Quem trata as falhas de uma transação antes do commit.</summary>
    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    /// <summary>Uma falha (aviso ou erro) levantada na transação.</summary>
    public partial class FailureMessageAccessor
    {
        public FailureMessageAccessor(FailureSeverity gravidade, string texto) { Gravidade = gravidade; Texto = texto; }
        public FailureSeverity Gravidade { get; }
        public string Texto { get; }
        public FailureSeverity GetSeverity() => Gravidade;
        public string GetDescriptionText() => Texto;
    }

    /// <summary>As falhas pendentes: avisos apagados e erros resolvidos saem da lista.</summary>
    public partial class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _falhas;
        public FailuresAccessor(IEnumerable<FailureMessageAccessor> falhas) { _falhas = falhas?.ToList() ?? new List<FailureMessageAccessor>(); }
        public IList<FailureMessageAccessor> GetFailureMessages() => _falhas.ToList();
        public void DeleteWarning(FailureMessageAccessor f)
        {
            if (f.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Só aviso pode ser apagado.");
            _falhas.Remove(f);
        }
        public void ResolveFailure(FailureMessageAccessor f) => _falhas.Remove(f);
    }

    public partial class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessador { get; private set; }
        public bool LimparAposRollBack { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessador = p; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool v) { LimparAposRollBack = v; return this; }
    }

    public partial class Transaction
    {
        private FailureHandlingOptions _opcoes = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => _opcoes;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) => _opcoes = o ?? new FailureHandlingOptions();
    }
}
