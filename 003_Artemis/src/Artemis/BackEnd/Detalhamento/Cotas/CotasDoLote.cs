/*
 * Reads a floor plan's model once per batch and reuses it for the dimension steps. On a view's
 * first visit in a batch, Antecipar reads the model, stores the scene in a batch cache keyed by
 * document path and view id, and queues wall detection on the view's cropped DWG lines in a shared
 * slot. Cena later serves a copy of the stored scene with freshly read annotations, or reads Revit
 * directly when nothing is stored. ParedesPara looks up the detection by the same key that
 * Antecipar queued it under. A batch id change clears the slot, the cache and the set of visited
 * views, and a change to a non-annotation element invalidates the cached scenes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Artemis.BackEnd.Detalhamento;
using Artemis.BackEnd.Detalhamento.Cotas.Paredes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>
    /// Cotas do lote: na 1a visita de cada vista o modelo eh lido uma vez e guardado como cena do lote,
    /// e a deteccao das paredes do DWG eh lancada numa vaga fora do Revit.
    /// </summary>
    public static class CotasDoLote
    {
        /// <summary>
        /// Set once the DocumentChanged handler is attached; the guard is not per document, so only
        /// the first document's application gets subscribed.
        /// </summary>
        private static bool _inscrito;
        /// <summary>
        /// Cached wall model, reused while the file path and its last write time (_iaData) stay the
        /// same.
        /// </summary>
        private static ModeloIAParedes _ia;
        /// <summary>
        /// Last message given to Avisar, so a repeated state is logged once instead of once per
        /// view.
        /// </summary>
        private static string _iaAviso;
        private static DateTime _iaData;

        private static long Id(ElementId id) => ReaplicacaoRevit.Id(id);
        private static string F(double s) => s.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// Any failure reading the setting falls back to the given default.
        /// </summary>
        private static bool Cfg(string k, bool padrao) { try { return CfgLeitura.LerBoolCfg(k, padrao); } catch { return padrao; } }

        /// <summary>
        /// The document path (or the title when the path is null) is joined with the view id, so
        /// the same view id in two documents gives two keys.
        /// </summary>
        private static string ChaveVista(Document doc, View v)
            => (doc.PathName ?? doc.Title) + "|" + Id(v.Id);

        /// <summary>
        /// Must run before any cache access. _lote starts at int.MinValue, so the first call
        /// normally resets, and scenes, queued jobs and visited views never cross from one batch
        /// into the next.
        /// </summary>
        private static void LoteAtual()
        {
            var l = EtapasEmVoo.LoteId;
            if (l == _lote) return;
            _lote = l;
            Vaga.Limpar();
            _cenas.Limpar();
            _antecipadas.Clear();
        }

        private static void Inscrever(Document doc)
        {
            if (_inscrito || doc == null) return;
            try
            {
                // The handler is attached to the Application, so it fires for changes in any open
                // document.
                doc.Application.DocumentChanged += AoMudar;
                _inscrito = true;
            }
            catch { }
        }

        private static void AoMudar(object s, DocumentChangedEventArgs a)
        {
            try
            {
                // When every transaction name starts with RaltaTix, the event is ignored; an empty
                // or null name list does not count as one of these and goes on to the element
                // check.
                var nomes = a.GetTransactionNames();
                // As transacoes do proprio RaltaTix nao invalidam a cena; mudanca que nao seja de anotacao invalida.
                if (nomes != null && nomes.Count > 0
                    && nomes.All(n => n != null && n.StartsWith("RaltaTix", StringComparison.OrdinalIgnoreCase))) return;
                var doc = a.GetDocument();
                // A deleted id whose element can no longer be found has no category, so it
                // invalidates just like a non-annotation change.
                foreach (var id in a.GetModifiedElementIds().Concat(a.GetDeletedElementIds()))
                {
                    var e = doc.GetElement(id);
                    var cat = e?.Category;
                    if (cat == null || cat.CategoryType != CategoryType.Annotation)
                    {
                        // The first non-annotation element is enough; the cache is invalidated
                        // once and the loop stops.
                        _cenas.Invalidar("o modelo mudou: " + string.Join(", ", nomes ?? new List<string>()));
                        return;
                    }
                }
            }
            catch { _cenas.Invalidar("evento do modelo ilegivel"); }
        }

        // ===== A 1a visita da vista no lote: le o modelo uma vez, guarda a cena e lanca as paredes na vaga =====
        public static void Antecipar(Document doc, View v)
        {
            try
            {
                if (doc == null || v == null || !EtapasEmVoo.Ligado || v.ViewType != ViewType.FloorPlan) return;
                LoteAtual();
                var chaveVista = ChaveVista(doc, v);
                // The key is recorded before the read, so a view whose read fails is not retried
                // in the same batch; Cena then reads it directly.
                if (!_antecipadas.Add(chaveVista)) return;           // ja antecipada neste lote
                var cenaLigada = Cfg("cota_cena_do_lote", true);
                var parLigado = Cfg("cota_paredes_paralelo", true);  // a vaga das paredes tem a propria chave
                if (!cenaLigada && !parLigado) return;
                Inscrever(doc);

                var sw = Stopwatch.StartNew();
                // The model is read even when only parallel walls are on, because the DWG lines
                // for the wall job come from this reading.
                var cr = CenaDaVista.MontarModelo(doc, v);
                var tLeitura = sw.Elapsed.TotalSeconds;

                if (cenaLigada)
                    _cenas.Guardar(chaveVista, _lote, CenaDaVista.AssinaturaDoModelo(doc, v), cr, tLeitura);

                var paredes = parLigado ? LancarParedes(v, cr) : " | paredes na vaga desligadas (cota_paredes_paralelo)";
                BatchLog.Log("[COTAS-TEMPO] " + v.Name + " 1a visita: modelo lido em " + F(tLeitura) + "s (" + cr.TemposTexto() + ")"
                    + (cenaLigada ? "" : " (cena do lote desligada: cota_cena_do_lote)")
                    + paredes
                    + " | assinatura+guardar " + F(sw.Elapsed.TotalSeconds - tLeitura) + "s");
            }
            catch (Exception e)
            {
                // Antecipar para ajudar; se for impossivel, a etapa le na hora como sempre leu.
                try { BatchLog.Log("[COTAS-TEMPO] " + v?.Name + " 1a visita: leitura antecipada falhou (" + e.GetType().Name + ": " + e.Message + "); as cotas leem na hora"); } catch { }
            }
        }

        /// <summary>
        /// Returns only a log fragment. The view's linhas_dwg are cropped to the plan window,
        /// mapped to detector segments and queued under a key built from the segments and the
        /// model; a false return from Lancar is logged as reuse of another view's identical input.
        /// </summary>
        private static string LancarParedes(View v, CenaDaVistaRevit cr)
        {
            if (!cr.Arvore.TryGetValue("linhas_dwg", out var o) || !(o is List<object> linhas) || linhas.Count == 0)
                return " | paredes: sem DWG na vista";
            var jan = ConversorCenaRevit.JanelaDaPlanta(cr.Arvore, out string motivoJanela);
            var rec = ParedesCena.Recorta(linhas, jan).Item1;
            var segs = SegsDoRecorte(v, cr, rec);
            if (segs.Count == 0) return " | paredes: nenhuma linha do DWG no recorte";
            var ia = ModeloIA();
            var chave = ChaveDosSegs(segs, ia);
            var lancou = Vaga.Lancar(chave, () => Detectar(segs, ia), v.Name);
            return " | paredes: " + segs.Count + " linhas do recorte "
                + (lancou ? "na vaga (detector v21b fora do Revit)" : "= entrada de outra vista (reaproveita)");
        }

        public static List<SegmentoDwg> SegsDoRecorte(View v, CenaDaVistaRevit cr, IList<object> rec)
        {
            var pos = new Dictionary<object, int>(RefIgual.I);
            if (cr.Arvore.TryGetValue("linhas_dwg", out var o) && o is List<object> linhas)
                for (int i = 0; i < linhas.Count; i++) pos[linhas[i]] = i;
            var todos = CenaDaVista.SegmentosParaDetector(v, cr);
            var segs = new List<SegmentoDwg>(rec.Count);
            for (int i = 0; i < rec.Count; i++)
            {
                if (pos.TryGetValue(rec[i], out var k) && k < todos.Count)
                {
                    var s = todos[k];
                    if (s != null)
                    {
                        s.Id = i.ToString(CultureInfo.InvariantCulture);
                        segs.Add(s);
                    }
                }
            }
            return segs;
        }

        private static string ChaveDosSegs(IList<SegmentoDwg> segs, ModeloIAParedes ia)
            => ParedesNaVaga.ChaveDosSegs(segs, ia);

        private static ParedesDoDwg Detectar(List<SegmentoDwg> segs, ModeloIAParedes ia)
            => ParedesNaVaga.Detectar(segs, ia);

        /// <summary>
        /// Returns null when the setting is off, the file is missing or loading fails; detection
        /// then runs with the v21b detector only. The model is reloaded only when the file's write
        /// time or path changes.
        /// </summary>
        private static ModeloIAParedes ModeloIA()
        {
            try
            {
                if (!Cfg("cota_paredes_ia", true))
                {
                    Avisar("[PAREDES-IA] desligada (cota_paredes_ia = false): so o v21b");
                    return null;
                }
                var arq = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis", "IA", "modelo_paredes_v1.txt");
                if (!File.Exists(arq))
                {
                    Avisar("[PAREDES-IA] sem modelo (" + arq + "): so o v21b");
                    _ia = null;
                    return null;
                }
                var data = File.GetLastWriteTimeUtc(arq);
                if (_ia == null || _iaData != data || _ia.Origem != arq)
                {
                    _ia = ModeloIAParedes.Carregar(arq);
                    _iaData = data;
                    Avisar(string.Format(CultureInfo.InvariantCulture,
                        "[PAREDES-IA] modelo {0}: {1} arvores, {2} pistas, corte firme {3} / morta {4}",
                        arq, _ia.Arvores.Count, _ia.Nomes.Length, _ia.CorteFirme, _ia.CorteMorta));
                }
                return _ia;
            }
            catch (Exception e)
            {
                // The cache is cleared so the next call tries the file again.
                _ia = null;
                Avisar("[PAREDES-IA] modelo NAO carregado (so o v21b): " + e.Message);
                return null;
            }
        }

        private static void Avisar(string m)
        {
            if (m == _iaAviso) return;
            _iaAviso = m;
            try { BatchLog.Log(m); } catch { }
        }

        /// <summary>
        /// Builds the same key as LancarParedes, so it can find the job queued in Antecipar, and
        /// passes the same detection as the factory.
        /// </summary>
        public static VagaDeCalculo<ParedesDoDwg>.Busca ParedesPara(List<SegmentoDwg> segs)
        {
            var ia = ModeloIA();
            var chave = ChaveDosSegs(segs, ia);
            var esperaMs = 300000;
            // The setting is in seconds with a floor of one second: 300 gives 300000 ms, and 0
            // gives 1000 ms.
            try { esperaMs = Math.Max(1000, CfgLeitura.LerIntCfg("cota_paredes_espera_max_s", 300) * 1000); } catch { }
            var busca = Vaga.Buscar(chave, () => Detectar(segs, ia), esperaMs, (Task t, int ms) => EtapasEmVoo.EsperarAtendendo(t, ms));
            // A null result becomes an empty one. Faces are deep-copied so the caller can edit
            // them without touching the shared result, while Linhas and Log stay shared
            // references.
            var r = busca.Valor ?? new ParedesDoDwg();
            busca.Valor = new ParedesDoDwg
            {
                Linhas = r.Linhas,
                Log = r.Log,
                Faces = r.Faces.Select(f => (Dictionary<string, object>)ArvoreJson.Copiar(f)).ToList()
            };
            return busca;
        }

        public static CenaDaVistaRevit Cena(Document doc, View v, out string como)
        {
            var sw = Stopwatch.StartNew();
            CenaDaVistaRevit guardada = null;
            var motivo = "fora do lote";
            var tLeitura = 0.0;
            var ligado = false;
            // If the batch state cannot be read, it is treated as off.
            try { ligado = EtapasEmVoo.Ligado; } catch { }
            if (ligado && Cfg("cota_cena_do_lote", true))
            {
                LoteAtual();
                guardada = _cenas.Pegar(ChaveVista(doc, v), _lote, () => CenaDaVista.AssinaturaDoModelo(doc, v), out motivo, out tLeitura, true);
            }
            else if (ligado) motivo = "cota_cena_do_lote desligada";

            if (guardada == null)
            {
                // Without a stored scene the view is read from Revit, and motivo records why.
                var direta = CenaDaVista.Montar(doc, v);
                como = "Revit " + F(sw.Elapsed.TotalSeconds) + "s (" + motivo + "; " + direta.TemposTexto() + ")";
                return direta;
            }

            var tConferir = sw.Elapsed.TotalSeconds;
            // The tree is deep-copied so the annotations and tempo_s written below stay out of the
            // stored scene; LinhasDwg and Paredes are shared with it.
            var cena = new CenaDaVistaRevit
            {
                Arvore = (Dictionary<string, object>)ArvoreJson.Copiar(guardada.Arvore),
                LinhasDwg = guardada.LinhasDwg,
                Paredes = guardada.Paredes,
                TipoVista = guardada.TipoVista
            };
            // Annotations are read fresh on every call because annotation-only changes do not
            // invalidate the cache.
            CenaDaVista.LerAnotacoes(doc, v, cena);
            cena.Arvore["tempo_s"] = Math.Round(sw.Elapsed.TotalSeconds, 2);
            como = "do lote (modelo lido na 1a visita em " + F(tLeitura) + "s; conferir ids " + F(tConferir) + "s) + anotacoes "
                + F(cena.Tempos.TryGetValue("anotacoes", out var tAnot) ? tAnot : 0.0) + "s";
            // Check mode: a direct read is compared with the batch scene, and on any difference
            // the direct read is returned.
            if (Cfg("cota_cena_comparar", false))
            {
                var revit = CenaDaVista.MontarDireto(doc, v);
                var dif = Comparar(cena, revit, v);
                if (dif.Count == 0)
                    como += " | PROVA: cena do lote IDENTICA a do Revit (" + revit.Arvore.Count + " chaves, " + revit.LinhasDwg.Count + " linhas do DWG)";
                else
                {
                    como += " | PROVA: cena do lote DIFERE da do Revit em " + string.Join("; ", dif) + " -> usada a do Revit";
                    return revit;
                }
            }
            return cena;
        }

        /// <summary>
        /// Timing keys are removed from both trees, and DWG line and wall summaries are added so
        /// they take part in the diff. Canonical JSON of both sides is written to a temp folder
        /// named by view id, and write failures are ignored.
        /// </summary>
        private static List<string> Comparar(CenaDaVistaRevit lote, CenaDaVistaRevit revit, View v)
        {
            Dictionary<string, object> SemRelogio(CenaDaVistaRevit c)
            {
                var arv = (Dictionary<string, object>)ArvoreJson.Copiar(c.Arvore);
                arv.Remove("tempo_s");
                if (arv.TryGetValue("desenho_info", out var o) && o is Dictionary<string, object> info)
                    info.Remove("tempo_s");
                arv["_linhas_dwg_revit"] = c.LinhasDwg
                    .Select(l => (object)((l.EstavelSimbolo ?? "-") + "|" + (l.EhArco ? "arco" : "") + "|" + l.Camada))
                    .ToList();
                // Wall keys are sorted so that dictionary order cannot produce a false difference.
                arv["_paredes_revit"] = c.Paredes.Keys.OrderBy(x => x).Select(x => (object)(double)x).ToList();
                return arv;
            }

            var a = SemRelogio(lote);
            var b = SemRelogio(revit);
            var dif = ArvoreJson.Diferencas(a, b, null);
            try
            {
                var dir = Path.Combine(Path.GetTempPath(), "artx_cotas_cena");
                Directory.CreateDirectory(dir);
                var nome = Id(v.Id).ToString(CultureInfo.InvariantCulture);
                File.WriteAllText(Path.Combine(dir, nome + "_lote.json"), ArvoreJson.Canonico(a));
                File.WriteAllText(Path.Combine(dir, nome + "_revit.json"), ArvoreJson.Canonico(b));
            }
            catch { }
            return dif;
        }

        public static string Resumo()
            => "[COTAS-TEMPO] lote: vaga das paredes " + Vaga.Resumo()
               + " | cenas do lote guardadas " + _cenas.Guardadas + ", servidas " + _cenas.Servidas + ", recusadas " + _cenas.Recusadas
               + " | vinculos lidos " + CenaDaVista.VinculosLidos + ", reaproveitados " + CenaDaVista.VinculosReaproveitados;

        /// <summary>
        /// Shared by all views of the batch and cleared by LoteAtual when the batch changes.
        /// </summary>
        public static readonly VagaDeCalculo<ParedesDoDwg> Vaga = new VagaDeCalculo<ParedesDoDwg>(1, true);
        private static readonly CacheDoLote<CenaDaVistaRevit> _cenas = new CacheDoLote<CenaDaVistaRevit>();

        // Vistas ja antecipadas neste lote.
        private static readonly HashSet<string> _antecipadas = new HashSet<string>(StringComparer.Ordinal);
        private static int _lote = int.MinValue;

        // Igualdade por referencia: as linhas do recorte sao as mesmas instancias de linhas_dwg.
        private sealed class RefIgual : IEqualityComparer<object>
        {
            public static readonly RefIgual I = new RefIgual();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any overridden hash, which keeps it consistent
            /// with ReferenceEquals, so two lines with equal content keep separate positions.
            /// </summary>
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
