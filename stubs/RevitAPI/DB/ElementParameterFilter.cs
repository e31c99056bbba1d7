// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Passa o elemento cujo parâmetro satisfaz a regra.</summary>
    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule _regra;
        public ElementParameterFilter(FilterRule rule) { _regra = rule; }
        public override bool PassesFilter(Element e) => _regra.Avaliar(e);
    }
}
