// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }

    /// <summary>O documento fechou: o id que o DocumentClosing deu e como terminou.</summary>
    public partial class DocumentClosedEventArgs : EventArgs
    {
        public DocumentClosedEventArgs(int documentId, RevitAPIEventStatus status) { DocumentId = documentId; Status = status; }
        public int DocumentId { get; }
        public RevitAPIEventStatus Status { get; }
    }
}
