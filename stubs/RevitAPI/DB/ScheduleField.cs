// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ScheduleField
    {
        public ScheduleFieldId FieldId { get; } = new ScheduleFieldId();
        public ElementId ParameterId { get; set; } = ElementId.InvalidElementId;
        public string Nome { get; set; } = "";
        public string ColumnHeading { get; set; } = "";
        public double GridColumnWidth { get; set; } = 0.1;
        public bool IsHidden { get; set; }
        public string GetName() => Nome;
    }
}
