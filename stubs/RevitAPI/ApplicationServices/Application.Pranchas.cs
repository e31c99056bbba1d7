// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Documento novo e vazio.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem) => new Document { Application = this };

        /// <summary>O stand-in não lê .rvt: devolve um documento vazio com o caminho.</summary>
        public Document OpenDocumentFile(string modelPathName)
        {
            if (!System.IO.File.Exists(modelPathName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Arquivo não existe: " + modelPathName);
            return new Document { Application = this, PathName = modelPathName, Title = System.IO.Path.GetFileNameWithoutExtension(modelPathName) };
        }
    }
}
