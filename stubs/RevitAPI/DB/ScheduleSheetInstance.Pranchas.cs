// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ScheduleSheetInstance
    {
        /// <summary>O ponto de inserção na folha (canto de cima-esquerda).</summary>
        public XYZ Point { get; set; } = XYZ.Zero;

        public static ScheduleSheetInstance Create(Document doc, ElementId sheetId, ElementId scheduleId, XYZ origin)
        {
            doc._ExigirTransacao();
            if (!(doc.GetElement(scheduleId) is ViewSchedule)) throw new Autodesk.Revit.Exceptions.ArgumentException("Não é uma tabela.");
            return doc.Adicionar(new ScheduleSheetInstance { ScheduleId = scheduleId, OwnerViewId = sheetId, Point = origin, Name = doc.GetElement(scheduleId).Name });
        }

        internal override void Mover(XYZ d) { Point = Point + d; }
    }
}
