// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class View3D
    {
        /// <summary>Trava a orientação da vista 3D (dentro de uma transação).</summary>
        public void SaveOrientationAndLock() { Document?._ExigirTransacao(); IsLocked = true; }
        public void Unlock() { Document?._ExigirTransacao(); IsLocked = false; }
    }
}
