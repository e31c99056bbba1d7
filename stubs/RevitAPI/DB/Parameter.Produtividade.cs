// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Parameter
    {
        /// <summary>Copia o valor guardado de outro parâmetro (usado quando o host duplica um elemento).</summary>
        internal void CopiarValor(Parameter origem) { _valor = origem._valor; }
    }
}
