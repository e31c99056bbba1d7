// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public static partial class LabelUtils
    {
        /// <summary>O nome do parâmetro interno, como o enum o escreve.</summary>
        public static string GetLabelFor(BuiltInParameter p) => p.ToString();
    }
}
