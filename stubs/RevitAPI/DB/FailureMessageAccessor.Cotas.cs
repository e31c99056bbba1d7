// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum FailureResolutionType { Invalid, Default, DeleteElements, DetachElements, UnlockConstraints, SkipElements, FixElements }

    public partial class FailureMessageAccessor
    {
        /// <summary>As resoluções que a falha oferece.</summary>
        public List<FailureResolutionType> Resolucoes { get; } = new List<FailureResolutionType>();
        private FailureResolutionType _resolucao = FailureResolutionType.Invalid;
        public bool HasResolutionOfType(FailureResolutionType type) => Resolucoes.Contains(type);
        public void SetCurrentResolutionType(FailureResolutionType resolutionType)
        {
            if (!Resolucoes.Contains(resolutionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("Resolução não oferecida pela falha.");
            _resolucao = resolutionType;
        }
        public FailureResolutionType GetCurrentResolutionType() => _resolucao;
    }
}
