// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Face
    {
        /// <summary>O retângulo da face em dois triângulos.</summary>
        public Mesh Triangulate()
        {
            int u = (_eixo + 1) % 3, v = (_eixo + 2) % 3;
            var cantos = new List<XYZ>();
            foreach (var (a, b) in new[] { (_solido.Min[u], _solido.Min[v]), (_solido.Max[u], _solido.Min[v]), (_solido.Max[u], _solido.Max[v]), (_solido.Min[u], _solido.Max[v]) })
            {
                var c = new double[3];
                c[_eixo] = _valor; c[u] = a; c[v] = b;
                cantos.Add(new XYZ(c[0], c[1], c[2]));
            }
            return new Mesh(cantos, new List<int> { 0, 1, 2, 0, 2, 3 });
        }
    }
}
