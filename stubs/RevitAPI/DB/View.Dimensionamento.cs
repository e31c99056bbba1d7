// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private readonly HashSet<ElementId> _categoriasOcultas = new HashSet<ElementId>();
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _sobreposicoes = new Dictionary<ElementId, OverrideGraphicSettings>();

        public void SetCategoryHidden(ElementId categoriaId, bool oculta)
        {
            if (oculta) _categoriasOcultas.Add(categoriaId); else _categoriasOcultas.Remove(categoriaId);
        }
        public bool GetCategoryHidden(ElementId categoriaId) => _categoriasOcultas.Contains(categoriaId);

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings ogs) { _sobreposicoes[id] = ogs; }
        public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
            _sobreposicoes.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings();
    }
}
