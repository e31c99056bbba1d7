// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            _doc._ExigirTransacao();
            var mc = new ModelCurve { SketchPlane = sketchPlane, Category = Category.GetCategory(_doc, BuiltInCategory.OST_Lines) };
            mc.SetGeometryCurve(geometryCurve, false);
            return _doc.Adicionar(mc);
        }
    }
}
