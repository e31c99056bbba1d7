// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Move elementos do documento em memória: o ponto, a curva ou, numa vista, a origem e a caixa de recorte.</summary>
    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            if (!document.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
            var e = document.GetElement(elementToMove);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("Elemento inexistente.");
            var t = Transform.CreateTranslation(translation);
            if (e.Location is LocationPoint lp) lp.Point = lp.Point + translation;
            if (e is View v)
            {
                v.Origin = v.Origin + translation;
                if (v.CropBox != null) v.CropBox.Transform = t * v.CropBox.Transform;
            }
            if (e.Caixa != null) e.Caixa = new BoundingBoxXYZ { Min = e.Caixa.Min + translation, Max = e.Caixa.Max + translation };
        }
    }
}
