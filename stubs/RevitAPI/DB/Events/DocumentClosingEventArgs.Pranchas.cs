// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentClosingEventArgs
    {
        /// <summary>O id do documento nesta sessao: o mesmo que o DocumentClosed traz depois.</summary>
        public int DocumentId => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Document);
    }
}
