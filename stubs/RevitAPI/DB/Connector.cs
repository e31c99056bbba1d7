// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }

    /// <summary>Conector: ponto de ligação de um elemento, com os conectores a que está ligado.</summary>
    public partial class Connector
    {
        public int Id { get; set; }
        public Element Owner { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;
        public Domain Domain { get; set; } = Domain.DomainPiping;
        public List<Connector> Ligados { get; } = new List<Connector>();
        public bool IsConnected => Ligados.Count > 0;
        public Element MEPSystem { get; set; }
    }
}
