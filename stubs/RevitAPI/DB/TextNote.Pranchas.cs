// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class TextNote
    {
        public static TextNote Create(Document doc, ElementId viewId, XYZ position, string text, ElementId typeId)
            => Create(doc, viewId, position, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document doc, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            doc._ExigirTransacao();
            var t = new TextNote { OwnerViewId = viewId, Coord = position, TipoId = options.TypeId, HorizontalAlignment = options.HorizontalAlignment, Category = Category.GetCategory(doc, BuiltInCategory.OST_TextNotes) };
            t.Text = text;
            return doc.Adicionar(t);
        }

        internal override void Mover(XYZ d) { Coord = Coord + d; }
    }
}
