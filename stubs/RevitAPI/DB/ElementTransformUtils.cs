// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Copiar e mover elementos do documento em memória.</summary>
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document doc, ElementId id, XYZ translation)
        {
            if (!doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
            var e = doc.GetElement(id);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Elemento não existe.");
            e.Mover(translation);
        }

        public static ICollection<ElementId> CopyElements(Document origem, ICollection<ElementId> ids, Document destino, Transform t, CopyPasteOptions opcoes)
            => _Copiar(origem, ids, destino, null, t);

        public static ICollection<ElementId> CopyElements(View vistaOrigem, ICollection<ElementId> ids, View vistaDestino, Transform t, CopyPasteOptions opcoes)
            => _Copiar(vistaOrigem.Document, ids, vistaDestino.Document, vistaDestino.Id, t);

        // Cada elemento vira uma cópia rasa com id novo no destino; os da vista passam para a vista de destino.
        private static ICollection<ElementId> _Copiar(Document origem, ICollection<ElementId> ids, Document destino, ElementId vista, Transform t)
        {
            if (!destino.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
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
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        /// <summary>Copia classe, nome, categoria, tipo, nível e vista dona; ponto e caixa passam pela transformação.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy,
            Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            if (!destinationDocument.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
            var novos = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var e = sourceDocument.GetElement(id);
                if (e == null) continue;
                var c = Copiar(e, transform ?? Transform.Identity);
                novos.Add(destinationDocument.Adicionar(c).Id);
            }
            return novos;
        }

        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var e = document.GetElement(elementToMove);
            if (e == null) return;
            var t = Transform.CreateTranslation(translation);
            if (e.Location is LocationPoint lp) lp.Point = t.OfPoint(lp.Point);
            if (e.Caixa != null) e.Caixa = new BoundingBoxXYZ { Min = t.OfPoint(e.Caixa.Min), Max = t.OfPoint(e.Caixa.Max) };
            if (e is Group g) foreach (var m in g.GetMemberIds()) MoveElement(document, m, translation);
        }

        /// <summary>Um elemento novo (sem id) da mesma classe, com o ponto e a caixa transformados.</summary>
        internal static Element Copiar(Element e, Transform t)
        {
            var c = (Element)Activator.CreateInstance(e.GetType(), true);
            c.Name = e.Name; c.Category = e.Category; c.TipoId = e.TipoId; c.LevelId = e.LevelId; c.OwnerViewId = e.OwnerViewId;
            if (e.Location is LocationPoint lp) c.Location = new LocationPoint { Point = t.OfPoint(lp.Point), Rotation = lp.Rotation };
            if (e.Caixa != null) c.Caixa = new BoundingBoxXYZ { Min = t.OfPoint(e.Caixa.Min), Max = t.OfPoint(e.Caixa.Max) };
            if (e is View v && c is View cv) cv.IsTemplate = v.IsTemplate;
            return c;
        }
    }
}
