// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class RevitLinkType
    {
        /// <summary>Cria o tipo de vínculo apontando para o arquivo; o modelo vinculado não é lido.</summary>
        public static LinkLoadResult Create(Document doc, ModelPath path, RevitLinkOptions options)
        {
            var tipo = doc.Adicionar(new RevitLinkType
            {
                Name = System.IO.Path.GetFileName(path?.Texto ?? ""),
                Referencia = new ExternalFileReference { Caminho = path }
            });
            return new LinkLoadResult { ElementId = tipo.Id };
        }
    }

    public static partial class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) => new ModelPath { Texto = path ?? "" };
    }
}
