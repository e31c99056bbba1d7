// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public bool IsLinked { get; set; }
        /// <summary>Exportador de imagem: aqui não renderiza nada (não gera arquivo).</summary>
        public void ExportImage(ImageExportOptions opcoes) { }
    }
}
