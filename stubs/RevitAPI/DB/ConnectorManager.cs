// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class ConnectorManager
    {
        public Element Owner { get; }
        public ConnectorSet Connectors { get; } = new ConnectorSet();
        public ConnectorManager(Element dono) { Owner = dono; }

        /// <summary>Acrescenta ao elemento um conector na posição e direção dadas.</summary>
        public Connector Adicionar(XYZ origem, XYZ direcao)
        {
            var c = new Connector(Owner, Connectors.Count, origem, direcao);
            Connectors.Add(c);
            return c;
        }
    }
}
