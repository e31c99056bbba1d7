// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public string SharedParametersFilename { get; set; } = "";

        /// <summary>Lê o arquivo de parâmetros compartilhados; null quando não há arquivo.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);
    }
}
