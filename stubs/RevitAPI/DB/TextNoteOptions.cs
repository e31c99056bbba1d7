// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class TextNoteOptions
    {
        public ElementId TypeId { get; set; }
        public double Rotation { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public TextNoteOptions() { }
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }
    }
}
