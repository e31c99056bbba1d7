// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum PlanViewPlane { TopClipPlane = 0, CutPlane = 1, BottomClipPlane = 2, UnderlayBottom = 3, ViewDepthPlane = 4 }

    /// <summary>Faixa de vista da planta: cada plano tem nível (inválido = nível da vista) e deslocamento.</summary>
    public partial class PlanViewRange
    {
        private readonly Dictionary<PlanViewPlane, ElementId> _niveis = new Dictionary<PlanViewPlane, ElementId>();
        private readonly Dictionary<PlanViewPlane, double> _offsets = new Dictionary<PlanViewPlane, double> { { PlanViewPlane.TopClipPlane, 7.5 }, { PlanViewPlane.CutPlane, 4.0 } };
    }
}
