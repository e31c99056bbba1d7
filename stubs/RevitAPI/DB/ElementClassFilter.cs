// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type _tipo;
        public ElementClassFilter(Type type) { _tipo = type; }
        public override bool PassesFilter(Element e) => _tipo.IsInstanceOfType(e);
    }
}
