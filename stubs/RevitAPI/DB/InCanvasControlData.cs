// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Imagem de um controle temporário e o ponto onde ele fica.</summary>
    public partial class InCanvasControlData
    {
        public string ImagePath { get; set; }
        public XYZ Position { get; set; }
        public InCanvasControlData(string imagePath, XYZ position) { ImagePath = imagePath; Position = position; }
    }
}
