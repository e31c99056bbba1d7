// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    /// <summary>O que uma transação mudou no documento.</summary>
    public partial class DocumentChangedEventArgs : EventArgs
    {
        private readonly ICollection<ElementId> _novos, _mudados, _apagados;
        public DocumentChangedEventArgs(Document doc, ICollection<ElementId> novos, ICollection<ElementId> mudados, ICollection<ElementId> apagados)
        { Document = doc; _novos = novos ?? new List<ElementId>(); _mudados = mudados ?? new List<ElementId>(); _apagados = apagados ?? new List<ElementId>(); }
        public Document Document { get; }
        public Document GetDocument() => Document;
        public ICollection<ElementId> GetAddedElementIds() => _novos;
        public ICollection<ElementId> GetModifiedElementIds() => _mudados;
        public ICollection<ElementId> GetDeletedElementIds() => _apagados;
    }

    public partial class DocumentClosingEventArgs : EventArgs
    {
        public DocumentClosingEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }
}
