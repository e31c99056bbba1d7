/*
 * Groups the pipes of one LeituraTubos reading by the PipeSegment each pipe points to and builds
 * one SegmentoTuboInfo per segment. Each entry holds the segment's name, material, schedule,
 * material color and pipe count, plus per-system and per-type pipe counts and up to 20 sample ids.
 * Pipes with no segment are not grouped; they are only counted through the out parameter. The two
 * shorter overloads pass through to the one that takes a reading, and that overload reads the
 * pipes itself when it gets none. LeituraTubos calls SegmentoDoTubo on each pipe to fill in the
 * segment id that this grouping later uses as its key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.Exportar.IFCColorido;

namespace Artemis.Exportar.IFCColorido
{
    /// <summary>
    /// Descobre quais segmentos de tubulação (PipeSegment) estão em uso pelos tubos lidos,
    /// com a COR SUGERIDA por segmento.
    ///
    /// Conta os tubos que apontam para cada segmento, agrupa por id do segmento e resolve
    /// nome, material, tabela, cor do material, sistemas e tipos de tubo usados por aquele
    /// segmento, além da cor automática da Artemis.
    /// </summary>
    public static class ColetarSegmentosAtivosAction
    {
        public static List<SegmentoTuboInfo> Execute(Document doc, View view = null)
        {
            int tubosSemSegmento;
            // The count of pipes without a segment is dropped here, so callers who need it must
            // use the overload with the out parameter.
            return Execute(doc, view, out tubosSemSegmento);
        }

        public static List<SegmentoTuboInfo> Execute(
            Document doc,
            View view,
            out int tubosSemSegmento)
        {
            return Execute(doc, view, null, out tubosSemSegmento);
        }

        /// <summary>
        /// Versão que aceita uma <see cref="LeituraTubos"/> já feita.
        /// Passar a mesma leitura para as três coletas (sistemas / tipos / segmentos) garante
        /// números que somam o mesmo total.
        /// </summary>
        public static List<SegmentoTuboInfo> Execute(
            Document doc,
            View view,
            LeituraTubos leitura,
            out int tubosSemSegmento)
        {
            // The out parameter is set before the null check so that it is assigned on every
            // return path, including the empty result for a null document.
            tubosSemSegmento = 0;
            if (doc == null) return new List<SegmentoTuboInfo>();
            if (leitura == null) leitura = LeituraTubos.Ler(doc, view);

            // There is one accumulator per segment id. The two caches limit each system-type and
            // pipe-type name lookup to one GetElement call per id across all pipes.
            var dicSeg = new Dictionary<ElementId, _Acc>();
            var nomeSistemaCache = new Dictionary<ElementId, string>();
            var nomeTipoCache = new Dictionary<ElementId, string>();

            foreach (TuboLido tubo in leitura.Tubos)
            {
                ElementId segId = tubo.SegmentoId;
                if (segId == null || segId == ElementId.InvalidElementId)
                {
                    tubosSemSegmento++;
                    continue;
                }

                _Acc acc;
                // Segment data is resolved only for the first pipe seen on a segment, and that
                // pipe's id becomes AmostraId for the color resolver. A segment id that doesn't
                // resolve to a PipeSegment still gets an entry, with "(sem nome)" for name,
                // material and schedule and a null material color.
                if (!dicSeg.TryGetValue(segId, out acc))
                {
                    var seg = doc.GetElement(segId) as PipeSegment;
                    acc = new _Acc
                    {
                        Nome = _NomeSeguro(seg),
                        Material = _NomeSeguro(seg != null ? doc.GetElement(seg.MaterialId) : null),
                        Tabela = _NomeSeguro(seg != null ? doc.GetElement(seg.ScheduleTypeId) : null),
                        CorMaterial = _CorDoMaterial(doc, seg),
                        AmostraId = tubo.Id,
                        Sistemas = new Dictionary<string, int>(),
                        Tipos = new Dictionary<string, int>(),
                        IdsAmostras = new List<long>()
                    };
                    dicSeg[segId] = acc;
                }

                acc.Contagem++;
                // Only the first 20 pipe ids are kept as samples, while Contagem counts every
                // pipe. For example, 35 pipes on one segment give Contagem 35 and 20 ids.
                if (acc.IdsAmostras.Count < 20)
                    acc.IdsAmostras.Add(ElementIdCompat.ValorId(tubo.Id));

                // Every pipe adds to one system entry. Pipes with no system type, or whose system
                // type name resolves to "(sem nome)", are tallied under "Sem sistema", so a
                // segment's system counts sum to its Contagem.
                _Incrementar(acc.Sistemas, _NomeDoSistema(doc, tubo.SistemaTipoId, nomeSistemaCache));

                // Pipes without a valid type id are left out of Tipos, so the type counts can sum
                // to less than Contagem.
                ElementId tipoId = tubo.TipoId;
                if (tipoId != null && tipoId != ElementId.InvalidElementId)
                    _Incrementar(acc.Tipos, _NomeSeguroCache(doc, tipoId, nomeTipoCache));
            }

            View activeView = doc.ActiveView;
            var lista = new List<SegmentoTuboInfo>();
            // Segments are listed by pipe count, largest first. CorEscolhida starts out equal to
            // the suggested color.
            foreach (var kv in dicSeg.OrderByDescending(k => k.Value.Contagem))
            {
                Color cor = CoresDefaultProvider.ResolverCorPorSegmento(doc, activeView, kv.Value.Nome, kv.Value.CorMaterial, kv.Value.AmostraId);
                lista.Add(new SegmentoTuboInfo
                {
                    SegmentoId = kv.Key,
                    Nome = kv.Value.Nome,
                    Material = kv.Value.Material,
                    Tabela = kv.Value.Tabela,
                    QtdeTubos = kv.Value.Contagem,
                    CorSugerida = cor,
                    CorEscolhida = cor,
                    CorMaterial = kv.Value.CorMaterial,
                    SistemasUsando = kv.Value.Sistemas,
                    TiposUsando = kv.Value.Tipos,
                    IdsAmostraTubos = kv.Value.IdsAmostras
                });
            }

            return lista;
        }

        /// <summary>
        /// Resolve o ElementId do PipeSegment de um tubo pelo parâmetro de segmento.
        /// Devolve InvalidElementId quando o parâmetro não existe ou está vazio.
        /// </summary>
        public static ElementId SegmentoDoTubo(Element el)
        {
            if (el == null) return ElementId.InvalidElementId;
            try
            {
                var p = el.get_Parameter(BuiltInParameter.RBS_PIPE_SEGMENT_PARAM);
                // The segment is read from the built-in pipe segment parameter only when that
                // parameter stores an ElementId. Any exception is swallowed, so a missing
                // parameter, an empty value or a failed read all give InvalidElementId.
                if (p != null && p.StorageType == StorageType.ElementId)
                {
                    var idParam = p.AsElementId();
                    if (idParam != null && idParam != ElementId.InvalidElementId)
                        return idParam;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Adds one to the count under chave, starting it at zero if it is missing. Null or empty
        /// keys are ignored, so an empty name is never counted.
        /// </summary>
        private static void _Incrementar(Dictionary<string, int> dict, string chave)
        {
            if (dict == null || string.IsNullOrEmpty(chave))
                return;
            if (!dict.ContainsKey(chave))
                dict[chave] = 0;
            dict[chave]++;
        }

        /// <summary>
        /// Falls back to "Sem sistema" for an invalid id, an empty name, or the "(sem nome)"
        /// placeholder that _NomeSeguroCache returns for missing or unnamed elements.
        /// </summary>
        private static string _NomeDoSistema(Document doc, ElementId sysTypeId, Dictionary<ElementId, string> cache)
        {
            if (sysTypeId == null || sysTypeId == ElementId.InvalidElementId)
                return "Sem sistema";
            try
            {
                string nome = _NomeSeguroCache(doc, sysTypeId, cache);
                if (!string.IsNullOrEmpty(nome) && nome != "(sem nome)")
                    return nome;
            }
            catch { }
            return "Sem sistema";
        }

        /// <summary>
        /// The placeholder name is cached as well, so a missing element is looked up only once per
        /// id.
        /// </summary>
        private static string _NomeSeguroCache(Document doc, ElementId id, Dictionary<ElementId, string> cache)
        {
            if (cache.TryGetValue(id, out var cached))
                return cached;
            string nome = _NomeSeguro(doc.GetElement(id));
            cache[id] = nome;
            return nome;
        }

        /// <summary>
        /// Returns null when the segment is missing, when its material isn't a Material, or when
        /// reading fails. That null is carried through as CorMaterial.
        /// </summary>
        private static Color _CorDoMaterial(Document doc, PipeSegment seg)
        {
            try
            {
                if (seg == null) return null;
                var mat = doc.GetElement(seg.MaterialId) as Material;
                return mat?.Color;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns "(sem nome)" for a null element, a blank name or an exception while reading
        /// Name, so callers never receive null.
        /// </summary>
        private static string _NomeSeguro(Element e)
        {
            if (e == null) return "(sem nome)";
            try
            {
                string n = e.Name;
                return string.IsNullOrWhiteSpace(n) ? "(sem nome)" : n;
            }
            catch { return "(sem nome)"; }
        }

        /// <summary>
        /// Holds the per-segment tally built in the pipe loop. Its dictionaries and sample list are
        /// assigned by reference into SegmentoTuboInfo.
        /// </summary>
        private class _Acc
        {
            public string Nome;
            public string Material;
            public string Tabela;
            public Color CorMaterial;
            public int Contagem;
            public ElementId AmostraId;
            public Dictionary<string, int> Sistemas;
            public Dictionary<string, int> Tipos;
            public List<long> IdsAmostras;
        }
    }
}
