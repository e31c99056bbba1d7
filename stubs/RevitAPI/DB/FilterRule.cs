// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Regra sobre o valor de um parâmetro (aqui só a igualdade de ElementId).</summary>
    public partial class FilterRule
    {
        internal ElementId Parametro;
        internal ElementId Valor;

        internal bool Avaliar(Element e)
        {
            foreach (var p in e.ParametrosLista)
                if (p.Id == Parametro) return p.AsElementId() == Valor;
            return false;
        }
    }
}
