// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Segmento de tubulação: material e tabela de tamanhos.</summary>
    public partial class Segment : ElementType
    {
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        public ElementId ScheduleTypeId { get; set; } = ElementId.InvalidElementId;
    }
}
