// Stand-in for the Revit API (RevitAPI.dll): a plain in-memory model of what the add-in calls, not Autodesk code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum LeaderEndCondition { Attached, Free }

    /// <summary>Tag de elemento: a cabeça, o leader (ponta e cotovelo por referência) e o que ela marca.</summary>
    public partial class IndependentTag : Element
    {
        private readonly List<Reference> _refs = new List<Reference>();
        private readonly Dictionary<long, XYZ> _pontas = new Dictionary<long, XYZ>();
        private readonly Dictionary<long, XYZ> _cotovelos = new Dictionary<long, XYZ>();

        public XYZ TagHeadPosition { get; set; } = XYZ.Zero;
        public bool HasLeader { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; } = LeaderEndCondition.Attached;
        public TagOrientation TagOrientation { get; set; } = TagOrientation.Horizontal;
        public double RotationAngle { get; set; }
        private string _texto = "";
        /// <summary>O que a tag mostra: com rótulo na família, o valor desse parâmetro do elemento marcado.</summary>
        public string TagText
        {
            get
            {
                string rotulo = (Document?.GetElement(TipoId) as FamilySymbol)?.Rotulo;
                Element marcado = _refs.Count > 0 ? Document?.GetElement(_refs[0].ElementId) : null;
                if (string.IsNullOrEmpty(rotulo) || marcado == null) return _texto;
                return marcado.LookupParameter(rotulo)?.AsValueString() ?? "";
            }
            set => _texto = value;
        }

        /// <summary>Cria a tag na vista (OwnerViewId), marcando o elemento da referência.</summary>
        public static IndependentTag Create(Document doc, ElementId symbolId, ElementId viewId, Reference reference,
            bool addLeader, TagOrientation orientation, XYZ head)
        {
            doc._ExigirTransacao();
            var t = new IndependentTag { TipoId = symbolId, OwnerViewId = viewId, HasLeader = addLeader, TagOrientation = orientation, TagHeadPosition = head };
            if (reference != null) t._refs.Add(reference);
            doc.Adicionar(t);
            return t;
        }

        public IList<Reference> GetTaggedReferences() => _refs.ToList();
        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId>(_refs.Select(r => r.ElementId));

        public XYZ GetLeaderEnd(Reference r) => _pontas.TryGetValue(r.ElementId.Value, out var p) ? p : _PontaPadrao(r);
        public void SetLeaderEnd(Reference r, XYZ p) => _pontas[r.ElementId.Value] = p;
        public bool HasLeaderElbow(Reference r) => _cotovelos.ContainsKey(r.ElementId.Value);
        public XYZ GetLeaderElbow(Reference r) => _cotovelos.TryGetValue(r.ElementId.Value, out var p) ? p : throw new Autodesk.Revit.Exceptions.InvalidOperationException("Leader sem cotovelo.");
        public void SetLeaderElbow(Reference r, XYZ p) => _cotovelos[r.ElementId.Value] = p;

        /// <summary>Sem ponta livre gravada, o leader toca o centro da caixa do elemento marcado.</summary>
        private XYZ _PontaPadrao(Reference r)
        {
            var bb = Document?.GetElement(r.ElementId)?.get_BoundingBox(null);
            return bb == null ? TagHeadPosition : (bb.Min + bb.Max) / 2;
        }
    }
}
