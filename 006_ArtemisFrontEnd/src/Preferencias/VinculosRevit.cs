using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>Leitura dos vínculos Revit e das importações CAD do modelo para o editor de vínculos.</summary>
    internal static class VinculosRevit
    {
        // Vínculo Revit: o nome do tipo (o arquivo); importação CAD: o nome da categoria dela.
        internal static string NomeDoVinculo(Document doc, Element el)
        {
            string nome = el is ImportInstance ? el.Category?.Name : doc.GetElement(el.GetTypeId())?.Name;
            return string.IsNullOrEmpty(nome) ? el.Name : nome;
        }

        // O modelo de vista de nome nomeModelo trava a visibilidade dos vínculos Revit (rvt) e das
        // importações (cad)? Sem modelo com esse nome, nenhum dos dois.
        internal static void ModeloControla(Document doc, string nomeModelo, out bool rvt, out bool cad)
        {
            rvt = cad = false;
            if (doc == null || string.IsNullOrEmpty(nomeModelo)) return;
            View modelo = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => v.IsTemplate && v.Name == nomeModelo);
            if (modelo == null) return;
            var livres = new HashSet<long>(modelo.GetNonControlledTemplateParameterIds().Select(i => i.ValorId()));
            var todos = new HashSet<long>(modelo.GetTemplateParameterIds().Select(i => i.ValorId()));
            rvt = _Controla(todos, livres, BuiltInParameter.VIS_GRAPHICS_RVT_LINKS);
            cad = _Controla(todos, livres, BuiltInParameter.VIS_GRAPHICS_IMPORT);
        }

        private static bool _Controla(HashSet<long> todos, HashSet<long> livres, BuiltInParameter bip)
        {
            long id = (int)bip;
            return todos.Contains(id) && !livres.Contains(id);
        }
    }
}
