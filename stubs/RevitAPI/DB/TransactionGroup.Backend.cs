// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Grupo de transações com estado real: Assimilate e Commit fecham o grupo, RollBack o descarta.</summary>
    public partial class TransactionGroup : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public string Name { get; set; }
        public TransactionGroup(Document doc, string name) { _doc = doc; Name = name; }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Grupo já iniciado.");
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => _Fechar(TransactionStatus.Committed);
        public TransactionStatus Assimilate() => _Fechar(TransactionStatus.Committed);
        public TransactionStatus RollBack() => _Fechar(TransactionStatus.RolledBack);
        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }

        private TransactionStatus _Fechar(TransactionStatus fim)
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Grupo não iniciado.");
            return _status = fim;
        }
    }
}
