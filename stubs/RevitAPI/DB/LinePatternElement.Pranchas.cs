// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class LinePatternElement
    {
        private static readonly ElementId _continua = new ElementId(-3000010L);
        private LinePattern _padrao = new LinePattern();

        public static ElementId GetSolidPatternId() => _continua;
        public LinePattern GetLinePattern() => _padrao;

        public static LinePatternElement Create(Document doc, LinePattern padrao)
        {
            doc._ExigirTransacao();
            return doc.Adicionar(new LinePatternElement { Name = padrao.Name, _padrao = padrao });
        }
    }
}
