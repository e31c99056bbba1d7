// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SortingOrder { Ascending, Descending }

    /// <summary>Organização das pranchas: pastas pelos parâmetros de agrupamento, ordem pelos de ordenação.</summary>
    public partial class BrowserOrganization
    {
        public SortingOrder SortingOrder { get; set; }
        public List<ElementId> ParametrosDeOrdenacao { get; } = new List<ElementId>();
        public IList<ElementId> GetSortingParameterIdPath() => ParametrosDeOrdenacao;

        // nome da pasta: o valor do parâmetro de agrupamento no elemento
        private string _NomePasta(ElementId id, ElementId parametro)
        {
            Parameter p = Document?.GetElement(id)?.GetOrderedParameters().FirstOrDefault(x => x.Id == parametro);
            return p == null ? "" : p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";
        }
    }
}
