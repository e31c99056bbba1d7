using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FuracaoPlugin
{
    /// <summary>Estrutura que recebe os furos: vigas, lajes ou ambas.</summary>
    public enum TargetCategory { Vigas, Lajes, Ambos }

    /// <summary>Retangular vira duto; circular vira tubo.</summary>
    public enum HoleShape { Rectangular, Circular }

    /// <summary>Elemento coletado (do modelo ou de um vínculo) com a transformação que o leva ao modelo.</summary>
    public class LinkedElementData
    {
        public Element Element { get; set; }
        public Transform Transform { get; set; }
        public BuiltInCategory Category { get; set; }
    }

    /// <summary>Faixa de cotas Z (pés).</summary>
    public class ZRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
    }

    /// <summary>Nível da lista de pavimentos da janela de furos.</summary>
    public class NivelNode
    {
        public string Name { get; set; }
        public double Elevation { get; set; }
        public ElementId Id { get; set; }
    }

    /// <summary>
    /// O que a varredura coletou e as regras do lançamento. Os afastamentos dos níveis estão em
    /// metros (a janela divide por 0,3048).
    /// </summary>
    public class HoleConfiguration
    {
        public TargetCategory CategoryMode { get; set; } = TargetCategory.Ambos;
        public HoleShape Shape { get; set; } = HoleShape.Rectangular;
        public string Discipline { get; set; } = "HID";
        public List<LinkedElementData> Pipes { get; set; } = new List<LinkedElementData>();
        public List<LinkedElementData> Structures { get; set; } = new List<LinkedElementData>();
        public List<LinkedElementData> Fittings { get; set; } = new List<LinkedElementData>();
        public double LevelOffsetDown { get; set; } = 0.5;
        public double LevelOffsetUp { get; set; } = 3.0;
        public bool IgnoreExistingVoids { get; set; }
    }
}
