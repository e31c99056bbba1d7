/*
 * Lists the element types that carry the title parameter P_TITULO, with the title family each
 * points to and the integer from P_MOSTRAR. Also lists the family symbols in the viewport label
 * category. Each list is returned sorted by name, case-insensitive in the current culture. An
 * exception stops the scan and returns what was gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>Tipos de viewport e familias de titulo do documento.</summary>
    public static class LeitorDeTiposViewport
    {
        private const BuiltInParameter P_TITULO = (BuiltInParameter)(-1005250L);
        private const BuiltInParameter P_MOSTRAR = (BuiltInParameter)(-1005251L);
        public static List<TipoDeViewport> Tipos(Document doc)
        {
            List<TipoDeViewport> lista = new List<TipoDeViewport>();
            try
            {
                foreach (Element te in new FilteredElementCollector(doc).OfClass(typeof(ElementType)))
                {
                    // A type counts as a viewport type only by having this parameter.
                    Parameter pf = te.get_Parameter(P_TITULO);
                    if (pf == null) continue;
                    TipoDeViewport t = new TipoDeViewport { Id = ElementIdCompat.ValorId(te.Id), Nome = te.Name ?? "" };
                    ElementId fid = pf.AsElementId();
                    if (fid != null && fid != ElementId.InvalidElementId)
                    {
                        t.FamiliaTituloId = ElementIdCompat.ValorId(fid);
                        // Family symbols are shown as "Family : Type", other elements by name, and
                        // an element that cannot be resolved as empty.
                        t.FamiliaTituloNome = doc.GetElement(fid) is FamilySymbol f
                                              ? f.FamilyName + " : " + f.Name : doc.GetElement(fid)?.Name ?? "";
                    }
                    Parameter pm = te.get_Parameter(P_MOSTRAR);
                    // The raw integer is kept; when the parameter is absent, MostrarTitulo keeps
                    // its default.
                    if (pm != null) t.MostrarTitulo = pm.AsInteger();
                    lista.Add(t);
                }
            }
            catch { }
            return lista.OrderBy(t => t.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        public static List<FamiliaDeTitulo> Familias(Document doc)
        {
            List<FamiliaDeTitulo> lista = new List<FamiliaDeTitulo>();
            try
            {
                foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                                            .OfCategory(BuiltInCategory.OST_ViewportLabel))
                {
                    if (!(e is FamilySymbol f)) continue;
                    lista.Add(new FamiliaDeTitulo
                    {
                        Id = ElementIdCompat.ValorId(f.Id),
                        Nome = f.FamilyName + " : " + f.Name
                    });
                }
            }
            catch { }
            return lista.OrderBy(f => f.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
