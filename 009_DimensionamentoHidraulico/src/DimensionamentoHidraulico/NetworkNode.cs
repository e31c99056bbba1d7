using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DimensionamentoHidraulico
{
    /// <summary>
    /// Nó do grafo da rede: um elemento do Revit (tubo, conexão, acessório, aparelho, equipamento).
    /// O analisador grava PipeDiameter/PipeLength e a janela FlowRate; o motor lê DiameterMm,
    /// LengthM e FlowRateLs — cada par é um só valor.
    /// </summary>
    public class NetworkNode
    {
        public ElementId ElementId { get; set; }
        public string ElementName { get; set; } = "";
        /// <summary>"Pipe", "Fitting", "Accessory", "Fixture", "Equipment" ou o nome da categoria.</summary>
        public string Category { get; set; } = "";
        public XYZ Position { get; set; }
        public bool IsEndpoint { get; set; }
        public bool IsSource { get; set; }
        public string Material { get; set; } = "";
        public string SystemClassification { get; set; } = "";
        public double ElevationM { get; set; }
        public NetworkNode Parent { get; set; }
        public List<NetworkNode> Children { get; set; } = new List<NetworkNode>();

        public double DiameterMm { get; set; }      // mm (DN)
        public double LengthM { get; set; }         // m
        public double FlowRateLs { get; set; }      // L/s
        public double PipeDiameter { get => DiameterMm; set => DiameterMm = value; }
        public double PipeLength { get => LengthM; set => LengthM = value; }
        public double FlowRate { get => FlowRateLs; set => FlowRateLs = value; }

        public double HydraulicWeight { get; set; }
        public double AccumulatedWeight { get; set; }
        public double AccumulatedFlow { get; set; }
        /// <summary>Nome da peça nas tabelas de Leq ("Joelho 90°", "Tê passagem lateral"...).</summary>
        public string FittingType { get; set; } = "";
        public bool EhHidrometro { get; set; }
        public bool EhRegistroPressao { get; set; }

        public bool IsLeaf => Children.Count == 0;
        public bool IsRoot => Parent == null;
    }
}
