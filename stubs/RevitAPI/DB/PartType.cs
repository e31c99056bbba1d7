// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    /// <summary>Tipo de peça de uma família de conexão (parâmetro FAMILY_CONTENT_PART_TYPE).</summary>
    public enum PartType { Undefined = 0, Elbow = 1, Tee = 2, Cross = 3, Transition = 4, Cap = 5, Union = 6 }
}
