// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curvas = new List<Curve>();
        public static CurveLoop Create(IList<Curve> curves) { var l = new CurveLoop(); l._curvas.AddRange(curves); return l; }
        public void Append(Curve curve) { _curvas.Add(curve); }
        public IEnumerator<Curve> GetEnumerator() => _curvas.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
