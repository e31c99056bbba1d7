// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class UV
    {
        public static readonly UV Zero = new UV(0, 0);
        public double U { get; }
        public double V { get; }
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator -(UV a, UV b) => new UV(a.U - b.U, a.V - b.V);
        public static UV operator *(UV a, double k) => new UV(a.U * k, a.V * k);
    }
}
