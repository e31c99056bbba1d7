// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            _doc._ExigirTransacao();
            if (references == null || references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A cota precisa de duas referências.");
            return _doc.Adicionar(new Dimension
            {
                OwnerViewId = view.Id, View = view, Curve = line, References = references,
                Category = Category.GetCategory(_doc, BuiltInCategory.OST_Dimensions)
            });
        }
    }
}
