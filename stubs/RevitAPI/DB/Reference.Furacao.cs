// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        /// <summary>Elemento do documento vinculado, quando a referência passa por um vínculo.</summary>
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;

        public Reference CreateLinkReference(RevitLinkInstance linkInstance) =>
            new Reference(linkInstance) { LinkedElementId = ElementId };
    }
}
