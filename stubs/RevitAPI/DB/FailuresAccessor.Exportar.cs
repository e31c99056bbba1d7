// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public partial class FailuresAccessor
    {
        /// <summary>
        /// This stub removes any message, whatever its severity, while Revit deletes only warnings
        /// and throws for a failure of any other severity.
        /// </summary>
        public void DeleteWarning(FailureMessageAccessor f) { _msgs.Remove(f); }
    }

    public partial class FailureMessageAccessor
    {
        public string Descricao { get; set; } = "";
        public string GetDescriptionText() => Descricao;
    }

    public partial class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessador { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor p) { Preprocessador = p; return this; }
    }

    public partial class Transaction
    {
        private FailureHandlingOptions _tratamento = new FailureHandlingOptions();
        public FailureHandlingOptions GetFailureHandlingOptions() => _tratamento;
        public void SetFailureHandlingOptions(FailureHandlingOptions o) { _tratamento = o; }
    }
}
