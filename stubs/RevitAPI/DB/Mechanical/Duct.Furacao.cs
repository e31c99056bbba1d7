// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct
    {
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var d = Criar<Duct>(document, systemTypeId, ductTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_DuctCurves, BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);
            d.DefinirParametro("Largura", StorageType.Double, BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(1.0);
            d.DefinirParametro("Altura", StorageType.Double, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(1.0);
            return d;
        }
    }
}
