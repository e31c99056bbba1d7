// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
        public bool AllowOpeningLocalByWrongUser { get; set; }
    }

    public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets, ClearTransmittedSaveAsNewCentral }
}
