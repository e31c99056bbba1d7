// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System.Collections.Generic;

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs
    {
        /// <summary>Os nomes das transações que fizeram a mudança.</summary>
        public List<string> NomesDasTransacoes { get; } = new List<string>();
        public IList<string> GetTransactionNames() => NomesDasTransacoes;
    }
}
