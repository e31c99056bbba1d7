// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ConnectorManager
    {
        private readonly Connector[] _conectores;
        public ConnectorManager(params Connector[] conectores) { _conectores = conectores; }
        public ConnectorSet Connectors { get { var s = new ConnectorSet(); s.AddRange(_conectores); return s; } }
        public ConnectorSet UnusedConnectors { get { var s = new ConnectorSet(); s.AddRange(_conectores.Where(c => !c.IsConnected)); return s; } }
        public Connector Lookup(int id) => _conectores.FirstOrDefault(c => c.Id == id);
    }
}
