// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Categories : System.Collections.Generic.IEnumerable<Category>
    {
        private readonly Document _doc;
        public Categories(Document doc) { _doc = doc; }
        public Category get_Item(BuiltInCategory bic) => Category.GetCategory(_doc, bic);
        [System.Runtime.CompilerServices.IndexerName("Categoria")]
        public Category this[BuiltInCategory bic] => Category.GetCategory(_doc, bic);
        public System.Collections.Generic.IEnumerator<Category> GetEnumerator()
        {
            foreach (BuiltInCategory b in System.Enum.GetValues(typeof(BuiltInCategory)))
                if (b != BuiltInCategory.INVALID) yield return Category.GetCategory(_doc, b);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
