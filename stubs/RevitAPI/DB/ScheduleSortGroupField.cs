// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ScheduleSortOrder { Ascending, Descending }

    public partial class ScheduleSortGroupField
    {
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleSortOrder SortOrder { get; set; }
    }
}
