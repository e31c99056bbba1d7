// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Material : Element
    {
        public Color Color { get; set; } = new Color(127, 127, 127);
        public int Transparency { get; set; }
        public static ElementId Create(Document document, string name)
        {
            document._ExigirTransacao();
            return document.Adicionar(new Material { Name = name }).Id;
        }
    }
}
