// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }

    /// <summary>Conector de um elemento MEP: posição, direção (BasisZ, para fora do elemento) e ligações.</summary>
    public partial class Connector
    {
        public Element Owner { get; }
        public int Id { get; }
        private XYZ _origem, _direcao;
        private readonly Transform _sistema = Transform.Identity;
        /// <summary>Num tubo sem origem própria, a origem é a ponta Id da curva (acompanha a curva).</summary>
        public XYZ Origin
        {
            get => _origem ?? (Owner?.Location is LocationCurve lc ? lc.Curve.GetEndPoint(Id) : null);
            set => _origem = value;
        }
        /// <summary>BasisZ aponta para fora do elemento; numa ponta de tubo, ao longo da curva.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                _sistema.Origin = Origin ?? XYZ.Zero;
                if (_direcao != null) _sistema.BasisZ = _direcao;
                else if (Owner?.Location is LocationCurve lc) _sistema.BasisZ = (lc.Curve.GetEndPoint(Id) - lc.Curve.GetEndPoint(1 - Id)).Normalize();
                return _sistema;
            }
        }
        public Domain Domain { get; set; } = Domain.DomainPiping;
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public double Radius { get; set; }
        /// <summary>Vazão em pé³/s (unidade interna).</summary>
        public double Flow { get; set; }
        public MEPSystem MEPSystem { get; set; }
        public ConnectorSet AllRefs { get; } = new ConnectorSet();

        public Connector(Element dono, int id, XYZ origem, XYZ direcao)
        {
            Owner = dono; Id = id; _origem = origem; _direcao = direcao?.Normalize();
        }

        public Connector(Element dono, int id, XYZ origem = null) { Owner = dono; Id = id; _origem = origem; }

        internal void _Direcao(XYZ direcao) { _direcao = direcao.Normalize(); }

        public bool IsConnected => AllRefs.Any(c => c.Owner != Owner);
        public bool IsConnectedTo(Connector outro) => AllRefs.Contains(outro);

        public void ConnectTo(Connector outro)
        {
            if (!AllRefs.Contains(outro)) AllRefs.Add(outro);
            if (!outro.AllRefs.Contains(this)) outro.AllRefs.Add(this);
        }

        public void DisconnectFrom(Connector outro)
        {
            AllRefs.Remove(outro);
            outro.AllRefs.Remove(this);
        }
    }
}
