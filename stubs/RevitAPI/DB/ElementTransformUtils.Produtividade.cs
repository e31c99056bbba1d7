// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        /// <summary>Gira o elemento em torno do eixo: o ponto e as bases da instância giram juntos; a rotação do ponto soma a parte do giro em torno da vertical.</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            var e = document.GetElement(elementToRotate);
            var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            if (e?.Location is LocationPoint lp) { lp.Point = t.OfPoint(lp.Point); lp.Rotation += angle * axis.Direction.Z; }
            if (e is FamilyInstance fi) { fi.FacingOrientation = t.OfVector(fi.FacingOrientation); fi.HandOrientation = t.OfVector(fi.HandOrientation); }
        }
    }
}
