// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public string SharedParametersFilename { get; set; } = "";
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        /// <summary>Abre o arquivo apontado por SharedParametersFilename; null quando não existe.</summary>
        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

        /// <summary>Passa as falhas de uma transação aos handlers; devolve o resultado que pediram.</summary>
        public FailureProcessingResult ProcessarFalhas(Document doc, FailuresAccessor ac)
        {
            var e = new FailuresProcessingEventArgs(ac);
            FailuresProcessing?.Invoke(this, e);
            return e.GetProcessingResult();
        }
    }
}
