// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ParameterFilterElement : FilterElement
    {
        public ICollection<ElementId> Categorias { get; set; } = new List<ElementId>();
        public ElementFilter Filtro { get; set; }
        public ICollection<ElementId> GetCategories() => Categorias;
        public ElementFilter GetElementFilter() => Filtro;

        public static ParameterFilterElement Create(Document aDocument, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            aDocument._ExigirTransacao();
            if (!IsNameUnique(aDocument, name)) throw new Autodesk.Revit.Exceptions.ArgumentException("Já existe um filtro com este nome.");
            return aDocument.Adicionar(new ParameterFilterElement { Name = name, Categorias = categories.ToList(), Filtro = elementFilter });
        }

        public static bool IsNameUnique(Document aDocument, string name) =>
            !aDocument.Elementos.OfType<ParameterFilterElement>().Any(f => f.Name == name);

        public bool SetElementFilter(ElementFilter elementFilter) { Filtro = elementFilter; return true; }

        /// <summary>Do stand-in: o elemento é de uma das categorias e passa a regra.</summary>
        public bool Abrange(Element e) => e.Category != null && Categorias.Contains(e.Category.Id) && (Filtro == null || Filtro.PassesFilter(e));
    }
}
