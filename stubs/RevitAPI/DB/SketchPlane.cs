// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Plano de trabalho guardado no documento.</summary>
    public partial class SketchPlane : Element
    {
        public Plane GetPlane() => _plano;
        private Plane _plano;
        public static SketchPlane Create(Document doc, Plane plane)
        {
            doc._ExigirTransacao();
            return doc.Adicionar(new SketchPlane { _plano = plane });
        }
    }
}
