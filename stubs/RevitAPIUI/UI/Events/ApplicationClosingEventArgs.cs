// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.UI.Events
{
    public partial class ApplicationClosingEventArgs : EventArgs
    {
    }
}
