// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class BrowserOrganization
    {
        public static BrowserOrganization GetCurrentBrowserOrganizationForSheets(Document doc) => doc.OrganizacaoFolhas;
    }
}
