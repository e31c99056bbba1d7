// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event System.EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs> DocumentClosed;
    }
}
