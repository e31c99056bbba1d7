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

        // Os planos e deslocamentos (com os padrões do Revit: corte a 4 pés, topo a 7,5) estão em PlanViewRange.cs.
        public ElementId GetLevelId(PlanViewPlane p) => _niveis.TryGetValue(p, out var id) ? id : Current;
        public void SetLevelId(PlanViewPlane p, ElementId id) => _niveis[p] = id;
        public double GetOffset(PlanViewPlane p) => _offsets.TryGetValue(p, out var d) ? d : 0;
        public void SetOffset(PlanViewPlane p, double d) => _offsets[p] = d;
    }

    public partial class ViewPlan
    {
        private PlanViewRange _faixa = new PlanViewRange();
        public PlanViewRange GetViewRange() => _faixa;
        public void SetViewRange(PlanViewRange r) => _faixa = r;
    }
}
