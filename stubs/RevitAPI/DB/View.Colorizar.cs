// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> _sobreposicoesFiltro = new Dictionary<ElementId, OverrideGraphicSettings>();

        public bool IsFilterApplied(ElementId filterElementId) => _filtros.ContainsKey(filterElementId);
        public void AddFilter(ElementId filterElementId)
        {
            // Only ParameterFilterElement ids are accepted here; Revit also lets a
            // SelectionFilterElement be added as a view filter.
            if (!(Document?.GetElement(filterElementId) is ParameterFilterElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("Não é um filtro.");
            if (!_filtros.ContainsKey(filterElementId)) _filtros[filterElementId] = true;
        }
        public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings settings)
        {
            if (!_filtros.ContainsKey(filterElementId)) throw new Autodesk.Revit.Exceptions.ArgumentException("Filtro não aplicado à vista.");
            _sobreposicoesFiltro[filterElementId] = settings;
        }
        public OverrideGraphicSettings GetFilterOverrides(ElementId filterElementId) =>
            _sobreposicoesFiltro.TryGetValue(filterElementId, out var o) ? o : new OverrideGraphicSettings();
    }
}
