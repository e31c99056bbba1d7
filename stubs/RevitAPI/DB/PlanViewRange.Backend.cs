// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{

    /// <summary>Faixa de vista da planta: por plano, o nível de referência e o deslocamento (pés).</summary>
    public partial class PlanViewRange
    {
        public static readonly ElementId Current = new ElementId(-4);
        public static readonly ElementId LevelAbove = new ElementId(-3);
        public static readonly ElementId LevelBelow = new ElementId(-5);
        public static readonly ElementId Unlimited = new ElementId(-2);

        private readonly Dictionary<PlanViewPlane, ElementId> _nivel = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _desloc = new Dictionary<PlanViewPlane, double>();

        public ElementId GetLevelId(PlanViewPlane p) => _nivel.TryGetValue(p, out var id) ? id : Current;
        public void SetLevelId(PlanViewPlane p, ElementId id) => _nivel[p] = id;
        public double GetOffset(PlanViewPlane p) => _desloc.TryGetValue(p, out var d) ? d : 0;
        public void SetOffset(PlanViewPlane p, double d) => _desloc[p] = d;
    }

    public partial class ViewPlan
    {
        private PlanViewRange _faixa = new PlanViewRange();
        public PlanViewRange GetViewRange() => _faixa;
        public void SetViewRange(PlanViewRange r) => _faixa = r;
    }
}
