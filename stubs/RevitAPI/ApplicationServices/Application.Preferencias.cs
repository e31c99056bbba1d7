// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private readonly DocumentSet _abertos = new DocumentSet();
        /// <summary>Os documentos abertos nesta sessão (os que OpenDocumentFile(ModelPath, ...) abriu e os que Abrir registrou).</summary>
        public DocumentSet Documents => _abertos;
        public void Abrir(Document doc) { doc.Application = this; _abertos.Insert(doc); }

        public string DefaultProjectTemplate { get; set; } = "";

        /// <summary>Projeto novo a partir do modelo: o modelo precisa existir; o documento começa vazio.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new Autodesk.Revit.Exceptions.ArgumentException("Modelo não existe: " + templateFileName);
            return new Document { Application = this };
        }

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            var doc = OpenDocumentFile(ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath));
            _abertos.Insert(doc);
            return doc;
        }
    }
}
