// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        /// <summary>Anotação: as tags, os símbolos e as anotações genéricas; o resto é de modelo.</summary>
        public CategoryType CategoryType
        {
            get
            {
                string n = BuiltInCategory.ToString();
                return n.EndsWith("Tags") || n.EndsWith("Symbol") || n == "OST_GenericAnnotation" ? CategoryType.Annotation : CategoryType.Model;
            }
        }
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }
}
