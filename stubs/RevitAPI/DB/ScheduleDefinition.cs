// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ScheduleDefinition
    {
        public List<ScheduleField> Campos { get; } = new List<ScheduleField>();
        public List<ScheduleFilter> Filtros { get; } = new List<ScheduleFilter>();
        public List<ScheduleSortGroupField> Ordens { get; } = new List<ScheduleSortGroupField>();
        public ElementId CategoryId { get; set; } = ElementId.InvalidElementId;
        public bool IsKeySchedule { get; set; }
        public bool IsMaterialTakeoff { get; set; }
        public bool IsItemized { get; set; } = true;

        public int GetFieldCount() => Campos.Count;
        public ScheduleField GetField(int index) => Campos[index];
        public ScheduleFieldId GetFieldId(int index) => Campos[index].FieldId;
        public int GetFilterCount() => Filtros.Count;
        public ScheduleFilter GetFilter(int index) => Filtros[index];
        public int GetSortGroupFieldCount() => Ordens.Count;
        public ScheduleSortGroupField GetSortGroupField(int index) => Ordens[index];
    }
}
