// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public static partial class ParameterFilterUtilities
    {
        /// <summary>Os parâmetros que os elementos de todas as categorias dadas têm (cada categoria com ao menos um elemento).</summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document doc, ICollection<ElementId> categories)
        {
            HashSet<ElementId> comum = null;
            foreach (ElementId cat in categories)
            {
                var daCategoria = new HashSet<ElementId>();
                foreach (Element e in doc.Elementos.Where(e => e.Category != null && e.Category.Id == cat))
                    foreach (Parameter p in e.GetOrderedParameters()) daCategoria.Add(p.Id);
                if (comum == null) comum = daCategoria; else comum.IntersectWith(daCategoria);
            }
            return comum == null ? new List<ElementId>() : comum.ToList();
        }
    }
}
