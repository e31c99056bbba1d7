/*
 * Lists the project's annotation families for the family screen. Every Family element is scanned,
 * and its first type decides whether the whole family counts as annotation. Each accepted family
 * goes into a FamiliaInfo with its name, the id of that first type and the sorted names of all its
 * types, and the list is returned ordered by family name.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;
using Artemis.Shared;

namespace Artemis.FrontEnd.Familias.Actions
{
    /// <summary>
    /// Coleta familias de ANOTACAO do projeto com seus tipos.
    /// Filtra so familias cuja categoria e CategoryType.Annotation.
    /// </summary>
    public static class ColetarFamiliasAction
    {
        public static List<FamiliaInfo> Execute(Document doc)
        {
            var resultado = new List<FamiliaInfo>();

            var familias = new FilteredElementCollector(doc)
                .OfClass(typeof(Family))
                .Cast<Family>();

            foreach (var fam in familias)
            {
                // An exception while reading one family is swallowed, so a single unreadable
                // family is left out instead of aborting the whole list.
                try
                {
                    var ids = fam.GetFamilySymbolIds();
                    // A family with no types gives null from FirstOrDefault and is skipped.
                    var primeiroId = ids.FirstOrDefault();
                    if (primeiroId == ElementId.InvalidElementId || primeiroId == null)
                        continue;

                    var simbolo = doc.GetElement(primeiroId) as FamilySymbol;
                    if (simbolo?.Category == null)
                        continue;

                    // The category test uses only the first type, so the family's other types are
                    // never checked.
                    if (simbolo.Category.CategoryType != CategoryType.Annotation)
                        continue;

                    var info = new FamiliaInfo
                    {
                        Nome = fam.Name,
                        PrimeiroSimboloId = primeiroId
                    };

                    foreach (var symId in fam.GetFamilySymbolIds())
                    {
                        var sym = doc.GetElement(symId) as FamilySymbol;
                        // The type name is read from SYMBOL_NAME_PARAM. Types with a missing or
                        // empty name are not added to Tipos.
                        var tipoParam = sym?.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM);
                        var nomeTipo = tipoParam?.AsString() ?? "";
                        if (!string.IsNullOrEmpty(nomeTipo))
                            info.Tipos.Add(nomeTipo);
                    }

                    info.Tipos.Sort();
                    resultado.Add(info);
                }
                catch { }
            }

            // Sorts by family name with the default string comparer. Tipos was already sorted
            // above.
            return resultado.OrderBy(f => f.Nome).ToList();
        }
    }
}
