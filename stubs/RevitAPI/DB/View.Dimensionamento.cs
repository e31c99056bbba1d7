// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _sobreposicoes = new Dictionary<ElementId, OverrideGraphicSettings>();

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings ogs) { _sobreposicoes[id] = ogs; }
        public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
            _sobreposicoes.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
    }
}
