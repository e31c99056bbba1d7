// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Elemento linear MEP (tubo, duto): seus conectores e o sistema.</summary>
    public partial class MEPCurve : Element
    {
        private ConnectorManager _cm;
        public ConnectorManager ConnectorManager => _cm ??= new ConnectorManager(this);
        public MEPSystem MEPSystem { get; set; }
    }
}
