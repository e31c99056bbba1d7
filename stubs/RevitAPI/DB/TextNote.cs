// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class TextNote : TextElement
    {
        private FormattedText _ft = new FormattedText();
        public string Text { get => _ft.GetPlainText(); set => _ft = new FormattedText(value); }
        public FormattedText GetFormattedText() => _ft.Copiar();
        public void SetFormattedText(FormattedText ft)
        {
            Document?._ExigirTransacao();
            _ft = ft.Copiar();
        }
    }
}
