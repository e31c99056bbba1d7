using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace FuracaoPlugin
{
    /// <summary>Furo "Artemis_Furo" já lançado no modelo (duto ou tubo).</summary>
    public class ExistingHole
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public XYZ Center { get; set; }
        public bool IsSlab { get; set; }
        public Element Element { get; set; }
        public BoundingBoxXYZ BBox { get; set; }
    }

    /// <summary>Furos que se chocam entre si (só de laje ou só de viga).</summary>
    public class HoleClashGroup
    {
        public bool IsSlabGroup { get; set; }
        public List<ExistingHole> Holes { get; set; } = new List<ExistingHole>();
        public string GroupName { get; set; }
    }

    /// <summary>Violação da NBR 6118 encontrada num furo.</summary>
    public class StructuralWarning
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public ElementId HoleId { get; set; }
        public bool RequiresReinforcement { get; set; }
    }
}
