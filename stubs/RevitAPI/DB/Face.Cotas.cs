// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Face
    {
        protected Face() { }
        public Reference Reference { get; internal set; }
    }
}
