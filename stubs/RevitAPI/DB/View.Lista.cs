// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6, FlatColors = 7, RealisticWithEdges = 8 }
    public enum TemporaryViewMode { RevealHiddenElements = 1, TemporaryHideIsolate = 2, WorksharingDisplay = 3, RevealConstraints = 4, TemporaryViewProperties = 5 }

    /// <summary>Estilo visual e isolamento temporário da vista.</summary>
    public partial class View
    {
        public HashSet<ElementId> Isolados { get; } = new HashSet<ElementId>();
        public DisplayStyle DisplayStyle { get; set; } = DisplayStyle.HLR;
        public bool IsTemporaryHideIsolateActive() => Isolados.Count > 0;
        public void IsolateElementsTemporary(ICollection<ElementId> elementIds) => Isolados.UnionWith(elementIds);
        public void DisableTemporaryViewMode(TemporaryViewMode mode) { if (mode == TemporaryViewMode.TemporaryHideIsolate) Isolados.Clear(); }
    }
}
