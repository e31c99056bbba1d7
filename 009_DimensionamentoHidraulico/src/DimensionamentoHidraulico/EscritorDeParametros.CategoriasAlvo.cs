/*
 * Resolves the six plumbing-related built-in categories into Category objects for the document.
 * Any category the document cannot resolve is skipped, so the list can hold fewer than six.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    public static partial class EscritorDeParametros
    {
        /// <summary>Categorias que recebem os parâmetros: tubos, conexões, acessórios, aparelhos e equipamentos.</summary>
        private static List<Category> _CategoriasAlvo(Document doc)
        {
            List<Category> lista = new List<Category>();
            foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves,
                BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures,
                BuiltInCategory.OST_MechanicalEquipment })
            {
                Category c = Category.GetCategory(doc, bic);
                if (c != null) lista.Add(c);
            }
            return lista;
        }
    }
}
