// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class ConnectorManager
    {
        public Element Owner { get; }
        public ConnectorSet Connectors { get; } = new ConnectorSet();
        public ConnectorManager(Element dono) { Owner = dono; }
        public ConnectorManager(params Connector[] conectores) { Owner = conectores.FirstOrDefault()?.Owner; Connectors.AddRange(conectores); }

        /// <summary>Acrescenta ao elemento um conector na posição e direção dadas (ou orienta o que já está lá).</summary>
        public Connector Adicionar(XYZ origem, XYZ direcao)
        {
            var c = Connectors.FirstOrDefault(x => x.Origin != null && x.Origin.IsAlmostEqualTo(origem, 1e-6));
            if (c != null) { c._Direcao(direcao); return c; }
            c = new Connector(Owner, Connectors.Count, origem, direcao);
            Connectors.Add(c);
            return c;
        }

        public ConnectorSet UnusedConnectors { get { var s = new ConnectorSet(); s.AddRange(Connectors.Where(c => !c.IsConnected)); return s; } }
        public Connector Lookup(int id) => Connectors.FirstOrDefault(c => c.Id == id);
    }
}
