// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _objetos;
        public GeometryElement(IEnumerable<GeometryObject> objetos) { _objetos = new List<GeometryObject>(objetos); }
        public IEnumerator<GeometryObject> GetEnumerator() => _objetos.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
