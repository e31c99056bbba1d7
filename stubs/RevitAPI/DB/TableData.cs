// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum SectionType { None, Header, Body, Summary, Footer }

    /// <summary>As seções da tabela: cabeçalho e corpo.</summary>
    public partial class TableData
    {
        private readonly TableSectionData _cabecalho = new TableSectionData(), _corpo = new TableSectionData();
        public TableSectionData GetSectionData(SectionType s) => s == SectionType.Header ? _cabecalho : s == SectionType.Body ? _corpo : null;
    }
}
