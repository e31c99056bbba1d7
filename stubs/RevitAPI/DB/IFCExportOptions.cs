// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public enum IFCVersion { Default = 0, IFC2x2 = 1, IFC2x3 = 2, IFCCOBIE = 3, IFC2x3CV2 = 4, IFC2x3FM = 5, IFC4 = 6 }

    public partial class IFCExportOptions
    {
        public IFCVersion FileVersion { get; set; }
        public int SpaceBoundaryLevel { get; set; }
        public bool WallAndColumnSplitting { get; set; }
        public bool ExportBaseQuantities { get; set; }
        public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
        /// <summary>As opções por chave, como o exportador as recebeu.</summary>
        public Dictionary<string, string> Opcoes { get; } = new Dictionary<string, string>();
        public void AddOption(string name, string value) { Opcoes[name] = value; }
    }
}
