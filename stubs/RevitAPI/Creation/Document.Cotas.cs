// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            Dimension d = NewDimension(view, line, references);
            if (dimensionType != null) d.TipoId = dimensionType.Id;
            return d;
        }
    }
}
