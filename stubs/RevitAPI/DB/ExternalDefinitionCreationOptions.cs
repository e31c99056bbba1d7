// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    public partial class ExternalDefinitionCreationOptions
    {
        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid GUID { get; set; }
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
        public string Description { get; set; } = "";
        public ExternalDefinitionCreationOptions(string nome, ForgeTypeId tipo) { Name = nome; Type = tipo; }
    }
}
