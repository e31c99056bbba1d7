// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Elemento linear MEP (tubo, duto): os conectores 0 e 1 seguem as pontas da LocationCurve.</summary>
    public partial class MEPCurve : Element
    {
        private ConnectorManager _cm;
        public ConnectorManager ConnectorManager
        {
            get
            {
                _cm ??= new ConnectorManager(this);
                if (_cm.Connectors.Count == 0 && Location is LocationCurve)
                    _cm.Connectors.AddRange(new[] { new Connector(this, 0), new Connector(this, 1) });
                return _cm;
            }
        }
        public MEPSystem MEPSystem { get; set; }
        public double Diameter { get; set; }
    }
}
