// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Documento em memória: os elementos, por id, e as transações abertas.</summary>
    public partial class Document : IDisposable
    {
        private readonly Dictionary<long, Element> _elementos = new Dictionary<long, Element>();
        private long _proximoId = 100000;
        internal int TransacoesAbertas;

        public string Title { get; set; } = "Projeto";
        public string PathName { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; internal set; }
        public bool IsValidObject => true;
        public bool IsModifiable => TransacoesAbertas > 0;
        public View ActiveView { get; set; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; } = new Autodesk.Revit.ApplicationServices.Application();

        /// <summary>Acrescenta o elemento ao documento, dando-lhe um id novo quando não tem.</summary>
        public T Adicionar<T>(T e) where T : Element
        {
            if (e.Id == null || e.Id == ElementId.InvalidElementId) e.Id = new ElementId(_proximoId++);
            e.Document = this;
            _elementos[e.Id.Value] = e;
            IsModified = true;
            return e;
        }

        public IEnumerable<Element> Elementos => _elementos.Values;

        public Element GetElement(ElementId id) => id != null && _elementos.TryGetValue(id.Value, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elementos.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        public Element GetElement(Reference r) => r == null ? null : GetElement(r.ElementId);

        public ICollection<ElementId> Delete(ElementId id)
        {
            _ExigirTransacao();
            var apagados = new List<ElementId>();
            if (_elementos.Remove(id.Value)) apagados.Add(id);
            IsModified = true;
            return apagados;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var apagados = new List<ElementId>();
            foreach (var id in ids.ToList()) apagados.AddRange(Delete(id));
            return apagados;
        }

        internal long ProximoId => _proximoId;

        /// <summary>O RollBack de uma transação tira os elementos criados depois do id dado.</summary>
        internal void DesfazerCriadosDesde(long id)
        {
            foreach (long k in _elementos.Keys.Where(k => k >= id).ToList()) _elementos.Remove(k);
        }

        /// <summary>Tira os elementos criados a partir do id dado (o RollBack de uma transação).</summary>
        internal void TirarDesde(long id)
        {
            foreach (long k in _elementos.Keys.Where(k => k >= id).ToList()) _elementos.Remove(k);
        }

        /// <summary>Mudar o documento exige uma transação aberta.</summary>
        internal void _ExigirTransacao()
        {
            if (!IsModifiable) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Documento fora de transação.");
        }

        /// <summary>Regenerar mede as cotas criadas (NewDimension) pelas suas referências.</summary>
        public void Regenerate() { foreach (var d in _elementos.Values.OfType<Dimension>().ToList()) d._Medir(); }
        public void Dispose() { }
    }
}
