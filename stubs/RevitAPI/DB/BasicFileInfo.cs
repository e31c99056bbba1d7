// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>O stand-in não lê o formato binário dos arquivos .rvt/.rfa: Extract recusa.</summary>
    public partial class BasicFileInfo
    {
        public string Format { get; set; }
        public static BasicFileInfo Extract(string caminho) =>
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("BasicFileInfo não disponível fora do Revit: " + caminho);
    }
}
