// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>A parte MEP de uma conexão (cotovelo, tê...): seus conectores e o tipo de peça.</summary>
    public partial class MechanicalFitting : MEPModel
    {
        public PartType PartType { get; set; }
        public MechanicalFitting() { }
        public MechanicalFitting(Element dono, PartType tipo) : base(dono) { PartType = tipo; }
    }
}
