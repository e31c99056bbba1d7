using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Um tubo lido do documento de uma vez só, com os três elementos que as listas
    /// precisam: o tipo (<see cref="PipeType"/>), o sistema (<see cref="PipingSystemType"/>)
    /// e o segmento (<see cref="PipeSegment"/>).
    /// </summary>
    public sealed class TuboLido
    {
        /// <summary>
        /// Kept so callers can reach the element without looking it up again.
        /// </summary>
        public Element    Elemento;
        public ElementId  Id;
        public ElementId  TipoId;
        public ElementId  SistemaTipoId;
        public ElementId  SegmentoId;
    }

    /// <summary>
    /// Lê os tubos UMA única vez por document+view, para que as coletas de sistemas,
    /// tipos e segmentos trabalhem sobre o mesmo conjunto de tubos.
    /// </summary>
    public sealed class LeituraTubos
    {
        public List<TuboLido> Tubos = new List<TuboLido>();

        /// <summary>
        /// Counts every pipe read, including those with no type, system or segment.
        /// </summary>
        public int Total => Tubos.Count;

        public static LeituraTubos Ler(Document doc, View view)
        {
            var leitura = new LeituraTubos();
            // A null document gives an empty reading, which the collectors turn into empty lists.
            if (doc == null) return leitura;

            // With a view, only elements that the collector finds in that view are read; without
            // one, the whole document is read.
            var collector = view != null
                ? new FilteredElementCollector(doc, view.Id)
                : new FilteredElementCollector(doc);

            var elems = collector
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType()
                .Cast<Element>();

            foreach (var el in elems)
            {
                var tuboLido = new TuboLido
                {
                    Elemento = el,
                    Id = el.Id,
                    TipoId = _TipoDe(el),
                    SistemaTipoId = _SistemaTipoDe(el),
                    SegmentoId = ColetarSegmentosAtivosAction.SegmentoDoTubo(el)
                };
                leitura.Tubos.Add(tuboLido);
            }
            return leitura;
        }

        private static ElementId _TipoDe(Element el)
        {
            try
            {
                // InvalidElementId from GetTypeId is returned as is, and callers already treat it
                // as "no type".
                var tipo = el.GetTypeId();
                if (tipo != null) return tipo;
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        private static ElementId _SistemaTipoDe(Element el)
        {
            try
            {
                // Only Pipe elements with an assigned MEPSystem yield a system type; anything else
                // gives InvalidElementId.
                if (el is Pipe pipe && pipe.MEPSystem is MEPSystem mep)
                {
                    var sysType = mep.GetTypeId();
                    if (sysType != null) return sysType;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        internal static string NomeDoElemento(Document doc, ElementId id, Dictionary<ElementId, string> cache)
        {
            if (id == null || id == ElementId.InvalidElementId)
                return null;

            if (cache.TryGetValue(id, out var cached))
                return cached;

            string nome;
            try
            {
                nome = doc.GetElement(id)?.Name;
            }
            catch
            {
                nome = null;
            }

            // Null results are cached too, so a failed lookup is not retried within the same
            // cache.
            cache[id] = nome;
            return nome;
        }
    }
}
