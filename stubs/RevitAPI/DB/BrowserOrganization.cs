// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Organização do Navegador de Projeto: agrupa as vistas pelos parâmetros, um nível por parâmetro.</summary>
    public partial class BrowserOrganization : Element
    {
        public List<ElementId> ParametrosDeAgrupamento { get; } = new List<ElementId>();
        public static BrowserOrganization GetCurrentBrowserOrganizationForViews(Document doc) => doc.OrganizacaoVistas;
        public bool AreFiltersSatisfied(ElementId id) => Document?.GetElement(id) is View;
        public IList<FolderItemInfo> GetFolderItems(ElementId id) =>
            Enumerable.Range(1, ParametrosDeAgrupamento.Count).Select(n => new FolderItemInfo(ParametrosDeAgrupamento.Take(n).ToList()) { Name = _NomePasta(id, ParametrosDeAgrupamento[n - 1]) }).ToList();
    }
}
