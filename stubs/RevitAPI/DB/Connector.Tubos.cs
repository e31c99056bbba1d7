// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Tipo do conector; Physical junta End e Curve (o motor de tubos testa com "&amp; 19").</summary>
    [Flags]
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Reference = 4, Physical = 19 }

    public enum FlowDirectionType { Bidirectional, In, Out }

    public partial class Connector
    {
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public FlowDirectionType Direction { get; set; } = FlowDirectionType.Bidirectional;
        public Plumbing.PipeSystemType PipeSystemType { get; set; } = Plumbing.PipeSystemType.UndefinedSystemType;
        /// <summary>Medidas de um conector retangular, em pés.</summary>
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType, DomesticColdWater, DomesticHotWater }
}
