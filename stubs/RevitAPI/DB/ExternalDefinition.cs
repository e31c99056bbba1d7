// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Definição lida de um arquivo de parâmetros compartilhados.</summary>
    public partial class ExternalDefinition : Definition
    {
        public Guid GUID { get; set; }
        public bool Visible { get; set; } = true;
        public string Description { get; set; } = "";
        public DefinitionGroup OwnerGroup { get; set; }
        public ForgeTypeId Tipo { get; set; } = SpecTypeId.String.Text;
        public ForgeTypeId GetDataType() => Tipo;
    }
}
