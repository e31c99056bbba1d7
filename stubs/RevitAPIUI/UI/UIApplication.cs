// Stand-in for the Revit API (RevitAPIUI.dll): a plain model of the UI side the add-in calls, not Autodesk code.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
        public UIApplication(Autodesk.Revit.ApplicationServices.Application app) { Application = app; }
    }

    public partial class UIDocument
    {
        public Document Document { get; }
        public UIDocument(Document doc) { Document = doc; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public void RefreshActiveView() { }
    }
}
