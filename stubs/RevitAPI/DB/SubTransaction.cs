// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Subtransação dentro de uma transação aberta; o desfazer de um RollBack não é modelado.</summary>
    public partial class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public SubTransaction(Document doc) { _doc = doc; }

        public TransactionStatus Start()
        {
            if (!_doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Subtransação fora de transação.");
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => _status = _Terminar(TransactionStatus.Committed);
        public TransactionStatus RollBack() => _status = _Terminar(TransactionStatus.RolledBack);
        private TransactionStatus _Terminar(TransactionStatus fim)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Subtransação não iniciada.");
            return fim;
        }
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
    }
}
