// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public static partial class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id) =>
            doc.GetElement(id)?.Emprestimo ?? CheckoutStatus.NotOwned;
    }
}
