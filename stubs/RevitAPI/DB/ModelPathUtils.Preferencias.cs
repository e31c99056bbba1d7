// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string userVisiblePath) => new ModelPath { Texto = userVisiblePath ?? "" };
    }
}
