// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Curva MEP (tubo, duto): os conectores 0 e 1 seguem as pontas da LocationCurve.</summary>
    public partial class MEPCurve : Element
    {
        private ConnectorManager _conectores;
        public double Diameter { get; set; }
        public MEPSystem MEPSystem { get; set; }
        public ConnectorManager ConnectorManager => _conectores ??= new ConnectorManager(new Connector(this, 0), new Connector(this, 1));
    }
}
