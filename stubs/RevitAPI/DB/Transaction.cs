// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error, Proceed }

    /// <summary>Transação com estado real; o RollBack desfaz os elementos criados nela (o resto não é desfeito).</summary>
    /// <summary>Transação com estado real; o RollBack desfaz os elementos criados nela (não as mudanças de valor).</summary>
    /// <summary>Transação com estado real; o RollBack desfaz a criação dos elementos novos (só ela).</summary>
    public partial class Transaction : IDisposable
    {
        private readonly Document _doc;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private HashSet<long> _idsAntes;
        public string Name { get; set; }
        public Transaction(Document doc) { _doc = doc; }
        public Transaction(Document doc, string name) { _doc = doc; Name = name; }

        public TransactionStatus Start()
        {
            if (_status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Transação já iniciada.");
            _doc.TransacoesAbertas++;
            _idInicio = _doc.ProximoId;
            _idsAntes = new HashSet<long>(_doc.Elementos.Select(e => e.Id.Value));
            _primeiroIdNovo = _doc.ProximoId;
            return _status = TransactionStatus.Started;
        }
        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Transação não iniciada.");
            _doc.TransacoesAbertas--;
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            if (_status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Transação não iniciada.");
            foreach (var e in _doc.Elementos.Where(e => !_idsAntes.Contains(e.Id.Value)).ToList()) _doc.Delete(e.Id);
            _doc.TransacoesAbertas--;
            _doc.DesfazerCriadosDesde(_idInicio);
            _doc.TirarDesde(_primeiroIdNovo);
            return _status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => _status;
        public bool HasStarted() => _status != TransactionStatus.Uninitialized;
        public bool HasEnded() => _status == TransactionStatus.Committed || _status == TransactionStatus.RolledBack;
        public bool IsValidObject => true;
        public void Dispose() { if (_status == TransactionStatus.Started) RollBack(); }
        private long _idInicio;

        private long _primeiroIdNovo;
    }
}
