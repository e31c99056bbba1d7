// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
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
            destinationDocument._ExigirTransacao();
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
