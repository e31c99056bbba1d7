// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Move elementos do documento em memória: o ponto, a curva ou, numa vista, a origem e a caixa de recorte.</summary>
    public static partial class ElementTransformUtils
    {
    }
}
