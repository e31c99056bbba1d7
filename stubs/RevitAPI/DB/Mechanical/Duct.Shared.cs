// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>Duto (a parte que os outros tipos do stand-in completam).</summary>
    public partial class Duct { }
}
