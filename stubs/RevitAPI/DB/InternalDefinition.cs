// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Definição de um parâmetro dentro do documento.</summary>
    public partial class InternalDefinition : Definition
    {
        public Guid? GuidCompartilhado { get; set; }
        internal ElementId IdElemento;
        public ElementId Id => IdElemento ?? new ElementId((long)BuiltInParameter);
        public BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        public bool VariesAcrossGroups { get; private set; }
        public void SetAllowVaryBetweenGroups(Document doc, bool permitir)
        {
            doc._ExigirTransacao();
            VariesAcrossGroups = permitir;
        }
        public ForgeTypeId GetDataType() => TipoDeDado ?? SpecTypeId.String.Text;
    }
}
