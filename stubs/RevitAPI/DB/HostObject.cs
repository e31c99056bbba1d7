// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Elemento hospedeiro (parede, piso): a geometria é a caixa, como nos demais elementos.</summary>
    public partial class HostObject : Element { }
}
