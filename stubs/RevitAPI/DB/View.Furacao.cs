// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }
    public enum TemporaryViewMode { RevealHiddenElements = 1, TemporaryHideIsolate = 2, WorksharingDisplay = 3, RevealConstraints = 4, TemporaryViewProperties = 5 }

    public partial class View
    {
        internal readonly HashSet<ElementId> Isolados = new HashSet<ElementId>();
        private bool _isolamentoAtivo;
        private readonly Dictionary<ElementId, bool> _filtros = new Dictionary<ElementId, bool>();
        /// <summary>Categorias desligadas na vista (estado do stand-in).</summary>
        public HashSet<ElementId> CategoriasOcultas { get; } = new HashSet<ElementId>();
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;

        public bool IsTemporaryHideIsolateActive() => _isolamentoAtivo;
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            Isolados.UnionWith(elementIds);
            _isolamentoAtivo = true;
        }
        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            // Other modes are ignored here; Revit ends them too.
            if (mode != TemporaryViewMode.TemporaryHideIsolate) return;
            Isolados.Clear();
            _isolamentoAtivo = false;
        }
        public ICollection<ElementId> GetFilters() => _filtros.Keys.ToList();
        /// <summary>
        /// Every applied filter counts as enabled here; Revit keeps a separate flag switched by
        /// SetIsFilterEnabled.
        /// </summary>
        public bool GetIsFilterEnabled(ElementId filterId) => _filtros.ContainsKey(filterId);
        public bool GetFilterVisibility(ElementId filterId) => !_filtros.TryGetValue(filterId, out bool visivel) || visivel;
    }
}
