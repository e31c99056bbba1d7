// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial class ExternalCommandData
    {
        public UIApplication Application { get; set; }
        public View View => Application?.ActiveUIDocument?.ActiveView;
        public System.Collections.Generic.IDictionary<string, string> JournalData { get; } = new System.Collections.Generic.Dictionary<string, string>();
    }
}
