// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{

    /// <summary>Organização das pranchas: pastas pelos parâmetros de agrupamento, ordem pelos de ordenação.</summary>
    public partial class BrowserOrganization
    {

        // nome da pasta: o valor do parâmetro de agrupamento no elemento
    }
}
