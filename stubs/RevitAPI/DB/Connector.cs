// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>Conector com ligações reais nos dois sentidos; num tubo a origem é a ponta Id da curva.</summary>
    public partial class Connector
    {
        private readonly List<Connector> _ligados = new List<Connector>();
        private XYZ _origem;
        public Element Owner { get; }
        public int Id { get; }
        public Connector(Element dono, int id, XYZ origem = null) { Owner = dono; Id = id; _origem = origem; }

        public XYZ Origin
        {
            get => Owner?.Location is LocationCurve lc ? lc.Curve.GetEndPoint(Id) : _origem;
            set => _origem = value;
        }
        public bool IsConnected => _ligados.Count > 0;
        public ConnectorSet AllRefs { get { var s = new ConnectorSet(); foreach (var c in _ligados) s.Insert(c); return s; } }
        public bool IsConnectedTo(Connector c) => _ligados.Contains(c);
        public void ConnectTo(Connector c) { if (c == null || _ligados.Contains(c)) return; _ligados.Add(c); c._ligados.Add(this); }
        public void DisconnectFrom(Connector c) { _ligados.Remove(c); c?._ligados.Remove(this); }
    }

    public partial class ConnectorSet : List<Connector>
    {
        public bool Insert(Connector c) { Add(c); return true; }
        public bool IsEmpty => Count == 0;
        public int Size => Count;
    }
}
