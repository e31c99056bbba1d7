// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Filtro de vista: categorias e a regra que os elementos delas devem passar.</summary>
    public partial class ParameterFilterElement : Element
    {
        private List<ElementId> _categorias = new List<ElementId>();
        private ElementFilter _filtro;

        public static ParameterFilterElement Create(Document aDocument, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (!aDocument.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
            if (!IsNameUnique(aDocument, name)) throw new Autodesk.Revit.Exceptions.ArgumentException("Já existe um filtro com este nome.");
            return aDocument.Adicionar(new ParameterFilterElement { Name = name, _categorias = categories.ToList(), _filtro = elementFilter });
        }

        public static bool IsNameUnique(Document aDocument, string name) =>
            !aDocument.Elementos.OfType<ParameterFilterElement>().Any(f => f.Name == name);

        public ICollection<ElementId> GetCategories() => _categorias.ToList();
        public ElementFilter GetElementFilter() => _filtro;
        public bool SetElementFilter(ElementFilter elementFilter) { _filtro = elementFilter; return true; }

        /// <summary>Do stand-in: o elemento é de uma das categorias e passa a regra.</summary>
        public bool Abrange(Element e) => e.Category != null && _categorias.Contains(e.Category.Id) && (_filtro == null || _filtro.PassesFilter(e));

namespace Autodesk.Revit.DB
{
    public partial class ParameterFilterElement : Element
    {
        public ICollection<ElementId> Categorias { get; set; } = new List<ElementId>();
        public ElementFilter Filtro { get; set; }
        public ICollection<ElementId> GetCategories() => Categorias;
        public ElementFilter GetElementFilter() => Filtro;
    }
}
