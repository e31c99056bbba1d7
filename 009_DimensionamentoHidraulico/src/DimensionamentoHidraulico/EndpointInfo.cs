using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>Tipo de ponta da rede, conforme a análise dos conectores do elemento.</summary>
    public enum EndpointType
    {
        SingleConnectorConnected,
        SingleConnectorSymbolic,
        SingleConnectorFree,
        MultipleConnectorsOneFree,
        FixtureAllConnected,
        PossibleError
    }

    /// <summary>Ponta da rede (ou possível erro de modelagem) achada por DetectEndpoints.</summary>
    public class EndpointInfo
    {
        public ElementId ElementId { get; set; }
        public string Name { get; set; } = "";
        public string Category { get; set; } = "";
        public EndpointType Type { get; set; }
        public ConnectorAnalysis Analysis { get; set; }
        public XYZ Position { get; set; }
        /// <summary>Primeiro conector solto do elemento (ponto de partida da ligação virtual).</summary>
        public Connector DisconnectedConnector { get; set; }
    }

    /// <summary>Contagem dos conectores de um elemento: ligados, ligados por proximidade e soltos.</summary>
    public class ConnectorAnalysis
    {
        public int TotalConnectors { get; set; }
        public int Connected { get; set; }
        public int SymbolicallyConnected { get; set; }
        public int TotallyFree { get; set; }
        public bool IsEndpoint { get; set; }
        public string EndpointTypeName { get; set; }
        public bool IsPossibleError { get; set; }
    }

    /// <summary>Ramal traçado de uma ponta até a junção, a fonte ou o fim da rede.</summary>
    public class Ramal
    {
        public int Id { get; set; }
        public ElementId StartElementId { get; set; }
        public string StartElementName { get; set; } = "";
        public ElementId EndElementId { get; set; }
        public string EndElementName { get; set; } = "";
        public string EndType { get; set; } = "";
        public int StepCount { get; set; }
    }

    /// <summary>Ligação virtual entre duas pontas soltas próximas e de frente uma para a outra.</summary>
    public class VirtualConnection
    {
        public ElementId SourceElementId { get; set; }
        public ElementId TargetElementId { get; set; }
        public Connector SourceConnector { get; set; }
        public Connector TargetConnector { get; set; }
        /// <summary>Distância entre os conectores, em mm.</summary>
        public double Distance { get; set; }
    }
}
