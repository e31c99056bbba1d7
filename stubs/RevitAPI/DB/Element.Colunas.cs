// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Do stand-in: a fase do elemento na vista; o modelo em memória só tem elementos novos.</summary>
        public ElementOnPhaseStatus StatusNaFase { get; set; } = ElementOnPhaseStatus.New;
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId) => StatusNaFase;

        /// <summary>Os elementos do documento que pertencem a este (os da vista, quando é vista), pelo filtro.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document == null ? new List<ElementId>()
            : Document.Elementos.Where(e => e.OwnerViewId == Id && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();
    }

    public enum ElementOnPhaseStatus { None, Past, Existing, Demolished, New, Future, Temporary, NotApplicable }
}
