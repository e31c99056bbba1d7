// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Solid
    {
        public BoundingBoxXYZ GetBoundingBox() => new BoundingBoxXYZ { Min = Min, Max = Max };

        /// <summary>As 12 arestas da caixa.</summary>
        public EdgeArray Edges
        {
            get
            {
                var arestas = new EdgeArray();
                if (Volume <= 0) return arestas;
                XYZ C(int i) => new XYZ((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
                for (int i = 0; i < 8; i++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                        if ((i & bit) == 0) arestas.Add(new Edge(C(i), C(i | bit)));
                return arestas;
            }
        }
    }
}
