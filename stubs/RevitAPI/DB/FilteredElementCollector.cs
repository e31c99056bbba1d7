// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Filtra a lista de elementos do documento em memória.</summary>
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> _fonte;

        public FilteredElementCollector(Document doc) { _fonte = doc.Elementos.ToList(); }
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            // This stub keeps every element that is not view-specific plus those owned by the
            // view, with no visibility check, unlike Revit, which collects only the elements
            // visible in that view.
            _fonte = doc.Elementos.Where(e => !e.ViewSpecific || e.OwnerViewId == viewId).ToList();
        }
        public FilteredElementCollector(Document doc, ICollection<ElementId> ids)
        {
            var set = new HashSet<ElementId>(ids);
            _fonte = doc.Elementos.Where(e => set.Contains(e.Id)).ToList();
        }

        private FilteredElementCollector Onde(Func<Element, bool> f) { _fonte = _fonte.Where(f).ToList(); return this; }

        public FilteredElementCollector OfClass(Type t) => Onde(e => t.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory bic) => Onde(e => e.Category != null && e.Category.BuiltInCategory == bic);
        public FilteredElementCollector OfCategoryId(ElementId id) => Onde(e => e.Category != null && e.Category.Id == id);
        public FilteredElementCollector WhereElementIsNotElementType() => Onde(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Onde(e => e is ElementType);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) => Onde(e => !ids.Contains(e.Id));

        /// <summary>
        /// Results can be read here with no filter applied, while Revit throws when a collector
        /// with no filter is iterated or converted.
        /// </summary>
        public IList<Element> ToElements() => _fonte.ToList();
        public ICollection<ElementId> ToElementIds() => _fonte.Select(e => e.Id).ToList();
        public Element FirstElement() => _fonte.FirstOrDefault();
        public ElementId FirstElementId() => _fonte.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _fonte.Count();
        public IEnumerator<Element> GetEnumerator() => _fonte.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
