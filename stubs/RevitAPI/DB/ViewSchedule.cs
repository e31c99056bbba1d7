// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Tabela: a definição (campos, filtros, ordem) e as larguras das colunas.</summary>
    public partial class ViewSchedule : View
    {
        private readonly TableData _tabela = new TableData();
        public ScheduleDefinition Definition { get; } = new ScheduleDefinition();
        public bool IsTitleblockRevisionSchedule { get; set; }
        public bool IsInternalKeynoteSchedule { get; set; }
        public TableData GetTableData() => _tabela;
    }
}
