/*
 * Keeps two kinds of per-batch state for ET.04b reading. The first is a list of the batch's view
 * ids, used only when the batch is small, and the element ids already read from those views, kept
 * per category. The second is a set of "seal" keys (category plus numeric id) for elements whose
 * result can be reused, which a DocumentChanged handler prunes as elements are modified or
 * deleted. Iniciar must run before DefinirVistas, because Iniciar calls Encerrar, which clears the
 * view list and the per-category sets. Encerrar unsubscribes from the event and resets everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Artemis.Shared;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Reaproveitamento entre as etiquetas de um mesmo lote. O cache atravessa de uma
    /// etiqueta para outra: esta classe serve os selos ja conhecidos em vez de reler.
    /// So o elemento que CHEGOU ALTERADO (ou apagado) pelo DocumentChanged perde o selo.
    /// Em lote pequeno, o ET.04b le so os elementos que as vistas do lote mostram.
    /// </summary>
    public static class LoteDoModelo
    {
        /// <summary>
        /// Guards _estaveis, _conjunto and the three counters that are updated while it is held.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Seal keys in the form "category|id"; membership means the element is skipped by
        /// EhEstavel.
        /// </summary>
        private static readonly HashSet<string> _estaveis = new HashSet<string>();

        /// <summary>
        /// Kept so Encerrar can detach the same handler that Iniciar attached.
        /// </summary>
        private static Application _app;
        /// <summary>
        /// PathName, else Title, captured in Iniciar; _MesmoDoc compares against it so events and
        /// calls from another document are ignored.
        /// </summary>
        private static string _docChave;

        /// <summary>
        /// True only after Iniciar succeeds with the cfg key on; every seal operation is a no-op
        /// while false.
        /// </summary>
        public static bool Ativo { get; private set; }

        public static bool RestringeAoLote(bool ligado, int nVistas, int maxVistas)
        {
            // With the switch on and a limit of 12: 5 views gives true, 0 or 13 views gives false.
            return ligado && nVistas > 0 && nVistas <= maxVistas;
        }

        /// <summary>
        /// Null means "read the whole model"; non-null only when RestringeAoLote accepted the
        /// batch.
        /// </summary>
        private static List<ElementId> _vistasDoLote;

        // O conjunto lido das vistas, por categoria. ID inteiro por chave: nao aloca uma
        // string por elemento.
        private static readonly Dictionary<BuiltInCategory, HashSet<long>> _conjunto =
            new Dictionary<BuiltInCategory, HashSet<long>>();

        public static void DefinirVistas(Document doc, ICollection<View> vistas)
        {
            // Reset first so a rejected or failing call leaves the whole-model mode and no stale
            // category sets.
            _vistasDoLote = null;
            _conjunto.Clear();
            try
            {
                // Defaults apply when the cfg keys are absent: the limit is 12 views and the
                // restriction is on.
                int maxVistas = CfgLeitura.LerIntCfg("et04b_so_da_vista_max_vistas", 12);
                bool ligado = CfgLeitura.LerBoolCfg("et04b_so_da_vista", true);
                int nVistas = vistas != null ? vistas.Count : 0;
                if (!RestringeAoLote(ligado, nVistas, maxVistas))
                {
                    BatchLog.Log(string.Format(
                        "  [ET04B-VISTA] modelo inteiro: {0} vista(s) no lote, limite {1}, chave et04b_so_da_vista={2}",
                        nVistas, maxVistas, ligado));
                    return;
                }
                // Only the ids are kept; the View objects themselves are not held beyond this
                // call.
                _vistasDoLote = new List<ElementId>();
                foreach (View v in vistas)
                    _vistasDoLote.Add(v.Id);
                BatchLog.Log(string.Format(
                    "  [ET04B-VISTA] lote pequeno ({0} vista(s), limite {1}): o ET.04b le so o que elas mostram",
                    nVistas, maxVistas));
            }
            catch
            {
                // Any failure falls back to whole-model reading.
                _vistasDoLote = null;
            }
        }

        public static List<Element> ElementosDoLote(Document doc, BuiltInCategory bic, string motor)
        {
            // A null return tells the caller to read the whole model.
            if (_vistasDoLote == null || doc == null) return null;
            Stopwatch _sw = Stopwatch.StartNew();
            try
            {
                var ids = new HashSet<long>();
                var lista = new List<Element>();
                // ID inteiro direto: nao aloca uma string por elemento
                Action<Element> add = e => { if (e != null && ids.Add(e.Id.ValorId())) lista.Add(e); };
                foreach (ElementId vid in _vistasDoLote)
                {
                    // C4: um elemento pode estar em mais de uma vista: o Add dedupa
                    foreach (Element e in new FilteredElementCollector(doc, vid)
                        .OfCategory(bic).WhereElementIsNotElementType())
                        add(e);
                }
                // Snapshot of the count from views; the loop below visits only these, so parents
                // or subcomponents added later are not expanded again.
                int nVistas = lista.Count;
                int nUnidos = 0;
                // Example: 10 elements in the views, one of which has a same-category parent not
                // in any view, gives a list of 11 and nUnidos 1.
                for (int i = 0; i < nVistas; i++)
                {
                    FamilyInstance fi = lista[i] as FamilyInstance;
                    if (fi == null) continue;
                    // C3: o parente do kit e os subcomponentes da mesma categoria entram juntos
                    FamilyInstance pai = fi.SuperComponent as FamilyInstance;
                    // Both the parent and the instance itself are scanned for subcomponents, so
                    // siblings of the same kit are pulled in too.
                    var tocar = new List<FamilyInstance>();
                    if (pai != null) tocar.Add(pai);
                    tocar.Add(fi);
                    foreach (FamilyInstance alvo in tocar)
                    {
                        // The instance itself was already added from the views; only a parent of
                        // the same category is added here.
                        if (alvo != fi
                            && alvo.Category != null
                            && alvo.Category.Id.ValorId() == (long)bic)
                        {
                            // The count difference is 1 when the element was new and 0 when it was
                            // a duplicate.
                            int antAlvo = lista.Count;
                            add(alvo);
                            nUnidos += lista.Count - antAlvo;
                        }
                        foreach (ElementId sid in alvo.GetSubComponentIds())
                        {
                            Element sub = doc.GetElement(sid);
                            if (sub != null && sub.Category != null && sub.Category.Id.ValorId() == (long)bic)
                            {
                                int antSub = lista.Count;
                                add(sub);
                                nUnidos += lista.Count - antSub;
                            }
                        }
                    }
                }
                // Full-model count, used only for the log line.
                int total = new FilteredElementCollector(doc).OfCategory(bic)
                    .WhereElementIsNotElementType().GetElementCount();
                // This same set is extended by FaltamNoConjunto, so later additions are remembered
                // for the category.
                lock (_lock) { _conjunto[bic] = ids; }
                BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                    "  [ET04B-VISTA] {0}: {1} de {2} elemento(s) do modelo ({3} nas vistas + {4} parente(s) de kit) em {5} ms",
                    motor, lista.Count, total, nVistas, nUnidos, _sw.ElapsedMilliseconds));
                return lista;
            }
            catch (Exception ex)
            {
                BatchLog.Log("  [ET04B-VISTA] " + motor + ": erro lendo as vistas, volta ao modelo inteiro: "
                    + ex.GetType().Name + ": " + ex.Message);
                // On error the caller reads the whole model; _conjunto keeps whatever it held for
                // this category.
                return null;
            }
        }

        /// <summary>
        /// Elementos em `alvos` que ainda NAO estao no conjunto da categoria.
        /// Adiciona na hora ao conjunto.
        /// </summary>
        public static List<Element> FaltamNoConjunto(BuiltInCategory bic, IEnumerable<Element> alvos)
        {
            var lista = new List<Element>();
            // An empty list (not null) when there is no restriction or no input.
            if (_vistasDoLote == null || alvos == null) return lista;
            lock (_lock)
            {
                HashSet<long> ids;
                // Categories never read through ElementosDoLote have no set, so nothing is
                // reported as missing.
                if (!_conjunto.TryGetValue(bic, out ids)) return lista;
                foreach (Element e in alvos)
                {
                    // Adding while testing means a second call with the same elements returns an
                    // empty list.
                    if (e != null && ids.Add(e.Id.ValorId())) lista.Add(e);
                }
            }
            return lista;
        }

        /// <summary>
        /// Chamar no inicio de um lote.
        /// </summary>
        public static void Iniciar(Document doc)
        {
            // Ends any previous batch first, so counters, seals and view state never carry over
            // between batches.
            Encerrar();
            try
            {
                if (doc == null) return;
                // With the cfg key off, Ativo stays false and all seal calls do nothing.
                if (!CfgLeitura.LerBoolCfg("et04b_cache_resultado_lote", true)) return;
                _app = doc.Application;
                _docChave = doc.PathName ?? doc.Title ?? "";
                // Attached only after _docChave is set, since the handler filters events by it.
                _app.DocumentChanged += _AoMudar;
                Ativo = true;
                BatchLog.Log("  [LOTE-MODELO] ligado: o ET.04b le cada elemento 1 vez por lote "
                    + "(cfg et04b_cache_resultado_lote)");
            }
            catch { Ativo = false; }
        }

        public static void Encerrar()
        {
            try
            {
                // Detaching is harmless when the handler was never attached.
                if (_app != null) _app.DocumentChanged -= _AoMudar;
                if (Ativo)
                {
                    BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                        "  [LOTE-MODELO] fim: {0} selo(s), {1} elemento(s) pulado(s), {2} selo(s) derrubado(s) por alteracao",
                        _marcados, _pulados, _invalidados));
                }
            }
            catch { }
            // Cleared even when the logging above throws.
            lock (_lock)
            {
                _estaveis.Clear();
                _conjunto.Clear();
            }
            _vistasDoLote = null;
            _app = null;
            _docChave = null;
            Ativo = false;
            // Counters reset after they are logged, so each batch reports its own totals.
            _marcados = _pulados = _invalidados = 0;
        }

        // Chave do selo: TIPO + Id NUMERICO. O documento NAO entra na chave: o EhEstavel
        // ja garante o modelo por baixo.
        private static string _Chave(Document doc, CategoriaTagRaltaTix cat, long id)
        {
            // The doc parameter is not used; for a category value of 2 and id 4711 the key is
            // "2|4711".
            return ((int)cat).ToString(CultureInfo.InvariantCulture)
                + "|" + id.ToString(CultureInfo.InvariantCulture);
        }

        private static bool _MesmoDoc(Document doc)
        {
            // Any exception while reading the document counts as a different document.
            try { return doc != null && (doc.PathName ?? doc.Title ?? "") == _docChave; }
            catch { return false; }
        }

        /// <summary>true quando este id tem selo valido do batch nesta sessao (mesmo modelo).</summary>
        public static bool EhEstavel(Document doc, CategoriaTagRaltaTix cat, long id)
        {
            // Outside the lock, because the document check does not touch shared state.
            if (!Ativo || !_MesmoDoc(doc)) return false;
            lock (_lock)
            {
                bool e = _estaveis.Contains(_Chave(doc, cat, id));
                // Each positive answer counts as one skipped element in the closing log.
                if (e) _pulados++;
                return e;
            }
        }

        public static void MarcarEstaveis(Document doc, CategoriaTagRaltaTix cat, IEnumerable<long> ids)
        {
            // Seals are only recorded for the document captured in Iniciar.
            if (!Ativo || ids == null || !_MesmoDoc(doc)) return;
            lock (_lock)
            {
                // Only new keys increment _marcados, so marking the same id again is not counted
                // twice.
                foreach (long id in ids)
                    if (_estaveis.Add(_Chave(doc, cat, id))) _marcados++;
            }
        }

        /// <summary>
        /// Counters for the closing log line in Encerrar.
        /// </summary>
        private static long _marcados;
        private static long _pulados;
        private static long _invalidados;

        // O elemento que MUDOU ou foi apagado perde o selo.
        private static void _AoMudar(object sender, DocumentChangedEventArgs e)
        {
            try
            {
                // Events from other open documents are ignored.
                if (!Ativo || !_MesmoDoc(e.GetDocument())) return;
                lock (_lock)
                {
                    // Quick exit when nothing is sealed yet, before iterating the changed ids.
                    if (_estaveis.Count == 0) return;
                    // Modified and deleted ids are handled the same way: both lose their seal.
                    foreach (ICollection<ElementId> colecao in new[] {
                        e.GetModifiedElementIds(), e.GetDeletedElementIds() })
                    {
                        foreach (ElementId eid in colecao)
                        {
                            long id = eid.ValorId();
                            // Only the Eletroduto and Leito keys are removed for each changed id;
                            // seals under other categories stay.
                            CategoriaTagRaltaTix[] CatsAlvo = new[] { CategoriaTagRaltaTix.Eletroduto, CategoriaTagRaltaTix.Leito };
                            for (int i = 0; i < CatsAlvo.Length; i++)
                            {
                                // The key is rebuilt with a null document, which _Chave ignores,
                                // so it matches keys made by MarcarEstaveis.
                                if (_estaveis.Remove(_Chave(null, CatsAlvo[i], id))) _invalidados++;
                            }
                        }
                    }
                }
            }
            catch { }
        }
    }
}
