// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe
    {
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var p = Criar<Pipe>(document, systemTypeId, pipeTypeId, levelId, startPoint, endPoint, BuiltInCategory.OST_PipeCurves, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            p.Diameter = 0.1;
            return p;
        }
    }
}
