// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class FailuresAccessor
    {
        /// <summary>Resolve a falha com a resolução escolhida: ela sai da lista.</summary>
        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (failure.GetCurrentResolutionType() == FailureResolutionType.Invalid) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Falha sem resolução escolhida.");
            _msgs.Remove(failure);
        }
    }
}
