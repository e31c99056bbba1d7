// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public static partial class ElementTransformUtils
    {
        public static bool CanMirrorElement(Document document, ElementId elementToMirror) => document.GetElement(elementToMirror) != null;

        public static ICollection<ElementId> CopyElement(Document document, ElementId elementToCopy, XYZ translation) =>
            _Copiar(document, new List<ElementId> { elementToCopy }, document, null, Transform.CreateTranslation(translation));
    }
}
