// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        /// <summary>Escondidos pelo ocultar temporario (valem enquanto o modo esta ativo).</summary>
        internal readonly HashSet<ElementId> OcultosTemporarios = new HashSet<ElementId>();

        public void HideElementsTemporary(ICollection<ElementId> elementIds)
        {
            if (!_isolamentoAtivo) { OcultosTemporarios.Clear(); Isolados.Clear(); }
            OcultosTemporarios.UnionWith(elementIds);
            _isolamentoAtivo = true;
        }

        public bool IsElementVisibleInTemporaryViewMode(TemporaryViewMode mode, ElementId id)
        {
            if (mode != TemporaryViewMode.TemporaryHideIsolate || !_isolamentoAtivo) return true;
            return (Isolados.Count == 0 || Isolados.Contains(id)) && !OcultosTemporarios.Contains(id);
        }
    }
}
