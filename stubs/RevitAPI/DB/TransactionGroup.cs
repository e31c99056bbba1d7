// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Grupo de transações com estado real; o desfazer do RollBack não é modelado.</summary>
    public partial class TransactionGroup : IDisposable
    {
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public string Name { get; set; }
        public TransactionGroup(Document doc, string name) { Name = name; }
        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Grupo já iniciado.");
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Grupo não iniciado.");
            return _status = TransactionStatus.RolledBack;
        }
        public TransactionStatus Assimilate()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Grupo não iniciado.");
            return _status = TransactionStatus.Committed;
        }
        public TransactionStatus GetStatus() => _status;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}
