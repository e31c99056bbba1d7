// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Fundo das vistas: branco, como o padrão do Revit.</summary>
        public Autodesk.Revit.DB.Color BackgroundColor { get; set; } = new Autodesk.Revit.DB.Color(255, 255, 255);
    }
}
