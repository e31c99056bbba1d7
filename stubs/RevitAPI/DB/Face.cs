// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Face plana de um sólido-caixa: o plano eixo = valor, limitado pela caixa.</summary>
    public partial class Face : GeometryObject
    {
        private readonly Solid _solido;
        private readonly int _eixo;
        private readonly double _valor;
        internal Face(Solid solido, int eixo, double valor) { _solido = solido; _eixo = eixo; _valor = valor; }

        public IntersectionResult Project(XYZ point)
        {
            int u = (_eixo + 1) % 3, v = (_eixo + 2) % 3;
            return new IntersectionResult { Distance = System.Math.Abs(point[_eixo] - _valor), UVPoint = new UV(point[u], point[v]) };
        }

        public bool IsInside(UV point)
        {
            int u = (_eixo + 1) % 3, v = (_eixo + 2) % 3;
            return point.U >= _solido.Min[u] && point.U <= _solido.Max[u] && point.V >= _solido.Min[v] && point.V <= _solido.Max[v];
        }
    }
}
