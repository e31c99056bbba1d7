// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Copiar e mover elementos do documento em memória.</summary>
    public static partial class ElementTransformUtils
    {


        public static ICollection<ElementId> CopyElements(View vistaOrigem, ICollection<ElementId> ids, View vistaDestino, Transform t, CopyPasteOptions opcoes)
            => _Copiar(vistaOrigem.Document, ids, vistaDestino.Document, vistaDestino.Id, t);

        // Cada elemento vira uma cópia rasa com id novo no destino; os da vista passam para a vista de destino.
        private static ICollection<ElementId> _Copiar(Document origem, ICollection<ElementId> ids, Document destino, ElementId vista, Transform t)
        {
            destino._ExigirTransacao();
            var novos = new List<ElementId>();
            foreach (var id in ids)
            {
                var e = origem.GetElement(id);
                if (e == null) continue;
                var c = e.CopiaRasa();
                if (vista != null && e.ViewSpecific) c.OwnerViewId = vista;
                destino.Adicionar(c);
                if (t != null && !t.IsIdentity) c.Mover(t.Origin);
                novos.Add(c.Id);
            }
            return novos;
        }
    }
}
