// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments, Elbows, Junctions, Crosses, Transitions, Unions, MechanicalJoints, TransitionsRectangularToRound, TransitionsRectangularToOval, TransitionsOvalToRound, Caps }

    /// <summary>Regras de roteamento de um tipo de tubo, por grupo.</summary>
    public partial class RoutingPreferenceManager
    {
        public List<(RoutingPreferenceRuleGroupType Grupo, RoutingPreferenceRule Regra)> Regras { get; } = new List<(RoutingPreferenceRuleGroupType, RoutingPreferenceRule)>();
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType grupo) => Regras.Count(r => r.Grupo == grupo);
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType grupo, int index) => Regras.Where(r => r.Grupo == grupo).Select(r => r.Regra).ElementAtOrDefault(index);
    }
}
