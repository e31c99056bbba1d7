// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum ScheduleFilterType { Equal, NotEqual, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual, Contains, NotContains, BeginsWith, NotBeginsWith, EndsWith, NotEndsWith, HasParameter, HasValue, HasNoValue }

    /// <summary>Filtro de um campo da tabela, com o valor texto, real ou inteiro (o que não é nulo).</summary>
    public partial class ScheduleFilter
    {
        public ScheduleFieldId FieldId { get; set; }
        public ScheduleFilterType FilterType { get; set; }
        public string ValorTexto { get; set; }
        public double? ValorReal { get; set; }
        public int? ValorInteiro { get; set; }
        public bool IsStringValue => ValorTexto != null;
        public bool IsDoubleValue => ValorReal.HasValue;
        public bool IsIntegerValue => ValorInteiro.HasValue;
        public string GetStringValue() => ValorTexto;
        public double GetDoubleValue() => ValorReal ?? 0;
        public int GetIntegerValue() => ValorInteiro ?? 0;
    }
}
