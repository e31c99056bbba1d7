// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Linha (de modelo ou de detalhe): a curva e o estilo.</summary>
    public partial class CurveElement : Element
    {
        public Curve GeometryCurve { get; private set; }
        public Element LineStyle { get; set; }
        public void SetGeometryCurve(Curve curve, bool overrideJoins) { GeometryCurve = curve; }
        internal override void Mover(XYZ d) { GeometryCurve = GeometryCurve?.CreateTransformed(Transform.CreateTranslation(d)); }
    }
}
