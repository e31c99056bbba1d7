using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ComprasDoMeuJeito
{
    /// <summary>
    /// Um nível (ou um grupo de níveis) da lista de pavimentos: nome, cota e id do nível do Revit, as
    /// faixas de altura que ele cobre (pés) e as folgas de topo e de base (metros).
    /// </summary>
    public class NivelNode
    {
        public string Name { get; set; }
        public double Elevation { get; set; }
        public ElementId Id { get; set; }
        public List<NativeBound> Bounds { get; set; } = new List<NativeBound>();
        public double OffsetTopo { get; set; }
        public double OffsetBase { get; set; }

        public override string ToString() { return Name ?? ""; }
    }

    /// <summary>Faixa de altura de um nível: de ZMin a ZMax, em pés.</summary>
    public class NativeBound
    {
        public Level Level { get; set; }
        public double ZMin { get; set; }
        public double ZMax { get; set; }
    }
}
