// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        /// <summary>O host avisa as mudanças de uma transação (o stand-in não as dispara sozinho).</summary>
        public void AvisarMudanca(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);
        public void AvisarFechamento(Document doc) => DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(doc));
    }
}
