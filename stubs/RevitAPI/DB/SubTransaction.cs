// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Subtransação dentro de uma transação aberta; o RollBack desfaz os elementos criados nela (as mudanças nos que já havia ficam).</summary>
    public partial class SubTransaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private HashSet<long> _antes;
        public SubTransaction(Document doc) { _doc = doc; }

        public TransactionStatus Start()
        {
            if (!_doc.IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Subtransação fora de transação.");
            _antes = new HashSet<long>(_doc.Elementos.Select(e => e.Id.Value));
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => _status = _Terminar(TransactionStatus.Committed);
        public TransactionStatus RollBack()
        {
            _status = _Terminar(TransactionStatus.RolledBack);
            foreach (var e in _doc.Elementos.Where(e => !_antes.Contains(e.Id.Value)).ToList()) _doc.Delete(e.Id);
            return _status;
        }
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
