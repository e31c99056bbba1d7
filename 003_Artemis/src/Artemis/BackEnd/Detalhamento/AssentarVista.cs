/*
 * Checks that a plan view's pipe list has settled after the view becomes active. It reads the pipe
 * ids the view shows before activation, then re-reads them afterwards until the two sets match.
 * AntesDeAtivar takes the first reading, and DepoisDeAtivar must follow it with the same
 * Referencia once the view is active. A match marks the view as settled for the rest of the
 * session; a mismatch stores the earlier set so FiltrarPelaReferencia can drop extra pipes later
 * collected in that view. FimDaVista clears the stored set, closing a document clears the
 * settled-view list, and the shared static fields are guarded by one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace Artemis.BackEnd.Detalhamento
{
    public static class AssentarVista
    {
        /// <summary>
        /// Config key that switches the whole check on or off; PADRAO is used when the key is not
        /// set.
        /// </summary>
        public const string CHAVE        = "dv_assentar_vista_aberta";
        public const bool   PADRAO       = true;
        /// <summary>
        /// Config key for how many extra reads DepoisDeAtivar may take; the value read is clamped
        /// to the range 1 to RODADAS_MAX.
        /// </summary>
        public const string CHAVE_RODADAS = "dv_assentar_rodadas";
        public const int    RODADAS_PADRAO = 5;
        /// <summary>
        /// Pause between re-reads in milliseconds; with RODADAS_MAX of 20, the sleeping alone stays
        /// at or below 500 ms.
        /// </summary>
        private const int PAUSA_MS = 25;
        private const int RODADAS_MAX = 20;

        /// <summary>
        /// Set once the DocumentClosing handler is attached, so later calls to Inscrever do not
        /// attach it again.
        /// </summary>
        private static bool                 _inscrito;
        /// <summary>
        /// Reference left by a mismatched settle: view id, closed-view pipe ids, name, and whether
        /// FiltrarPelaReferencia already logged for it; _refIds null means no reference is active.
        /// </summary>
        private static long                 _refVista;
        private static HashSet<long>        _refIds;
        private static string               _refNome = "?";
        private static bool                 _refLogada;

        /// <summary>
        /// Carries the pre-activation reading from AntesDeAtivar to DepoisDeAtivar; MsLeitura is
        /// that reading's duration, added to the settle time.
        /// </summary>
        public sealed class Referencia
        {
            internal string Chave;
            internal long Vista;
            internal HashSet<long> Ids;
            internal string Nome = "?";
            internal long MsLeitura;
        }

        /// <summary>
        /// Returns null, meaning nothing to check, when an input is missing, the setting is off,
        /// the view is not a plan, it is already settled this session, or it is already the active
        /// view.
        /// </summary>
        public static Referencia AntesDeAtivar(Document doc, UIDocument uidoc, View vista)
        {
            // Runs before every early return so a stale reference from the previous view cannot
            // apply to the next one.
            FimDaVista();

            if (doc == null || uidoc == null || vista == null) return null;
            if (!CfgLeitura.LerBoolCfg(CHAVE, PADRAO)) return null;
            if (!(vista is ViewPlan)) return null;

            try
            {
                Inscrever(doc);
                // The key joins document path, or title when unsaved, with the view id, so equal
                // ids in two documents stay separate.
                string chave = ChaveDaVista(doc, vista);
                lock (_trava) { if (_abertas.Contains(chave)) return null; }
                bool jaAberta = false;
                try
                {
                    View ativa = uidoc.ActiveView;
                    // If the view is already active, no activation follows, so there is nothing to
                    // settle.
                    jaAberta = ativa != null && ElementIdCompat.ValorId(ativa.Id) == ElementIdCompat.ValorId(vista.Id);
                }
                catch { }
                if (jaAberta) return null;

                Stopwatch sw = Stopwatch.StartNew();
                // Reading scoped to the view while it is not yet active; this set is what the view
                // is expected to show once open.
                ICollection<ElementId> ids = IdsDosTubos(doc, vista);
                sw.Stop();
                var r = new Referencia
                {
                    Chave = chave,
                    Vista = ElementIdCompat.ValorId(vista.Id),
                    Ids   = Longs(ids),
                    MsLeitura = sw.ElapsedMilliseconds
                };
                try { r.Nome = vista.Name ?? "?"; } catch { }
                return r;
            }
            catch (Exception ex)
            {
                try { BatchLog.Log("  [ASSENTAR] (07/11) a leitura com a vista fechada falhou (" + ex.GetType().Name + ": " + ex.Message
                    + ") - a vista abre sem conferir, como antes"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Must receive the Referencia from AntesDeAtivar for the same view, after activation; a
        /// null reference makes it a no-op.
        /// </summary>
        public static void DepoisDeAtivar(Document doc, View vista, Referencia r)
        {
            if (r == null || r.Ids == null || doc == null || vista == null) return;
            Stopwatch sw = Stopwatch.StartNew();
            // Clamp example: a configured 0 gives 1 round, 50 gives 20, and the default 5 stays 5.
            int max = Math.Max(1, Math.Min(RODADAS_MAX, CfgLeitura.LerIntCfg(CHAVE_RODADAS, RODADAS_PADRAO)));
            int rodadas = 0;
            // -1 marks a count that was not measured; LinhaAssentar prints it as '-' for the band
            // count, and it disables AlarmeDaFaixa.
            int crua = -1, fechada = -1, naFaixa = -1;
            bool bateu = false;
            string erro = null;

            try
            {
                ICollection<ElementId> ids = IdsDosTubos(doc, vista);
                crua = ids.Count;
                HashSet<long> agora = Longs(ids);
                bateu = AssentarVistaPuro.Iguais(agora, r.Ids);
                // The band count is taken only when the first re-read disagrees; a non-plan view
                // becomes null here and yields -1.
                if (!bateu) naFaixa = ContarNaFaixa(doc, vista as ViewPlan, ids);

                HashSet<long> passada = agora;
                // Each round lets pending window messages run and sleeps briefly before reading
                // again.
                while (!bateu && rodadas < max)
                {
                    rodadas++;
                    try { System.Windows.Forms.Application.DoEvents(); } catch { }
                    Thread.Sleep(PAUSA_MS);
                    agora = Longs(IdsDosTubos(doc, vista));
                    bateu = AssentarVistaPuro.Iguais(agora, r.Ids);
                    // From the second round on, two identical consecutive reads that still differ
                    // from the reference end the loop, since the view stopped changing: reads of
                    // 12, 14, 14 against a reference of 10 stop after round 2.
                    if (!bateu && rodadas >= 2 && AssentarVistaPuro.Iguais(agora, passada)) break;
                    passada = agora;
                }
                fechada = agora.Count;
            }
            catch (Exception ex) { erro = ex.GetType().Name + ": " + ex.Message; }

            sw.Stop();
            lock (_trava)
            {
                // A match marks the view settled so later AntesDeAtivar calls skip it; a mismatch
                // without error publishes the reference for filtering; after an error neither
                // happens.
                if (bateu) _abertas.Add(r.Chave);
                else if (erro == null) { _refVista = r.Vista; _refIds = r.Ids; _refNome = r.Nome; _refLogada = false; }
            }

            // The logged time counts both the settle loop and the earlier closed-view read.
            try { TempoPorEtapa.Somar("dentro:espera:assentar", sw.ElapsedMilliseconds + r.MsLeitura); } catch { }
            try
            {
                BatchLog.Log(AssentarVistaPuro.LinhaAssentar(r.Nome, r.Vista, rodadas, sw.ElapsedMilliseconds, r.MsLeitura,
                    r.Ids.Count, crua, fechada, naFaixa, bateu, erro));
            }
            catch { }
        }

        /// <summary>
        /// Keeps only pipes whose ids were in the closed-view reading, and only when the stored
        /// reference belongs to this view; otherwise the input list comes back unchanged.
        /// </summary>
        public static List<Element> FiltrarPelaReferencia(List<Element> tubos, View vista)
        {
            if (tubos == null || vista == null) return tubos;
            HashSet<long> fechada;
            string nome;
            bool logar;
            // Fields are copied under the lock and the filter runs outside it; setting _refLogada
            // here makes the summary log once per reference.
            lock (_trava)
            {
                if (_refIds == null) return tubos;
                long vid;
                try { vid = ElementIdCompat.ValorId(vista.Id); } catch { return tubos; }
                if (vid != _refVista) return tubos;
                fechada = _refIds;
                nome = _refNome;
                logar = !_refLogada;
                _refLogada = true;
            }
            var mantidos = new List<Element>(tubos.Count);
            foreach (Element t in tubos)
            {
                // Elements whose id cannot be read are dropped along with nulls.
                try { if (t != null && fechada.Contains(ElementIdCompat.ValorId(t.Id))) mantidos.Add(t); } catch { }
            }
            if (logar)
            {
                try
                {
                    BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                        "  [ASSENTAR] (07/11) vista '{0}' (05.2 e FotoDaVista): a coleta aberta deu {1} tubo(s); "
                        + "{2} FORA da leitura fechada NAO entram | {3} ficam",
                        nome, tubos.Count, tubos.Count - mantidos.Count, mantidos.Count));
                }
                catch { }
            }
            return mantidos;
        }

        /// <summary>
        /// FotoDaVista.Limpar is called only when a reference was actually cleared.
        /// </summary>
        public static void FimDaVista()
        {
            bool tinha;
            lock (_trava)
            {
                tinha = _refIds != null;
                _refVista = 0;
                _refIds = null;
                _refNome = "?";
                _refLogada = false;
            }
            if (tinha) { try { FotoDaVista.Limpar(); } catch { } }
        }

        /// <summary>
        /// Ids of pipe instances visible in the given view, excluding pipe types.
        /// </summary>
        static ICollection<ElementId> IdsDosTubos(Document doc, View vista)
        {
            return new FilteredElementCollector(doc, vista.Id)
                .OfCategory(BuiltInCategory.OST_PipeCurves)
                .WhereElementIsNotElementType()
                .ToElementIds();
        }

        static HashSet<long> Longs(ICollection<ElementId> ids)
        {
            var s = new HashSet<long>();
            if (ids != null) foreach (ElementId id in ids) s.Add(ElementIdCompat.ValorId(id));
            return s;
        }

        /// <summary>
        /// Builds "path|id"; falls back to the title when the path is empty, and to "?" if reading
        /// the title throws.
        /// </summary>
        static string ChaveDaVista(Document doc, View v)
        {
            string caminho = null;
            try { caminho = doc.PathName; } catch { }
            if (string.IsNullOrEmpty(caminho)) { try { caminho = doc.Title; } catch { caminho = "?"; } }
            return caminho + "|" + ElementIdCompat.ValorId(v.Id).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Attaches to the Application of the first document seen; when attaching throws the flag
        /// stays false, so a later call retries.
        /// </summary>
        static void Inscrever(Document doc)
        {
            if (_inscrito || doc == null) return;
            try { doc.Application.DocumentClosing += AoFechar; _inscrito = true; } catch { }
        }

        /// <summary>
        /// Forgets every settled view when any document closes, so the next activation of each view
        /// is checked again.
        /// </summary>
        static void AoFechar(object s, Autodesk.Revit.DB.Events.DocumentClosingEventArgs a)
        {
            lock (_trava) _abertas.Clear();
        }

        /// <summary>
        /// Counts pipes whose bounding box overlaps the view's vertical range; returns -1 when the
        /// view is not a plan, the range is unavailable, or anything throws, and skips elements
        /// without a box.
        /// </summary>
        static int ContarNaFaixa(Document doc, ViewPlan vp, ICollection<ElementId> ids)
        {
            if (vp == null || ids == null) return -1;
            try
            {
                double? zBaixo, zAlto;
                if (!FaixaZ(doc, vp, out zBaixo, out zAlto)) return -1;
                int n = 0;
                foreach (ElementId id in ids)
                {
                    BoundingBoxXYZ bb = null;
                    try { Element e = doc.GetElement(id); bb = e == null ? null : e.get_BoundingBox(null); } catch { }
                    if (bb == null) continue;
                    if (AssentarVistaPuro.CruzaFaixa(bb.Min.Z, bb.Max.Z, zBaixo, zAlto)) n++;
                }
                return n;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Upper bound is the cut plane, lower bound the lower of bottom clip and view depth;
        /// returns true even when both bounds are null, so every box then counts as inside.
        /// </summary>
        static bool FaixaZ(Document doc, ViewPlan vp, out double? zBaixo, out double? zAlto)
        {
            zBaixo = null; zAlto = null;
            PlanViewRange pr = vp.GetViewRange();
            Level gen = vp.GenLevel;
            if (pr == null || gen == null) return false;
            // Sorted by elevation so Vizinho can step to the level above or below by index.
            List<Level> niveis = new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
            zAlto = ZDoPlano(doc, pr, PlanViewPlane.CutPlane, gen, niveis);
            zBaixo = AssentarVistaPuro.MenorDefinido(
                ZDoPlano(doc, pr, PlanViewPlane.BottomClipPlane, gen, niveis),
                ZDoPlano(doc, pr, PlanViewPlane.ViewDepthPlane,  gen, niveis));
            return true;
        }

        /// <summary>
        /// Resolves a plane's level reference to elevation plus that plane's offset; Unlimited or
        /// an unresolved level gives null. Example: level at 3.0 with offset -0.5 gives 2.5.
        /// </summary>
        internal static double? ZDoPlano(Document doc, PlanViewRange pr, PlanViewPlane plano, Level gen, List<Level> niveis)
        {
            ElementId lid = pr.GetLevelId(plano);
            if (lid == null || lid == PlanViewRange.Unlimited) return null;
            Level lv;
            if (lid == PlanViewRange.Current) lv = gen;
            else if (lid == PlanViewRange.LevelAbove) lv = Vizinho(niveis, gen, +1);
            else if (lid == PlanViewRange.LevelBelow) lv = Vizinho(niveis, gen, -1);
            else lv = doc.GetElement(lid) as Level;
            if (lv == null) return null;
            return lv.ProjectElevation + pr.GetOffset(plano);
        }

        /// <summary>
        /// Returns the level passo positions away in the sorted list, or null when gen is absent or
        /// the step leaves the list.
        /// </summary>
        static Level Vizinho(List<Level> niveis, Level gen, int passo)
        {
            long g = ElementIdCompat.ValorId(gen.Id);
            int i = niveis.FindIndex(l => ElementIdCompat.ValorId(l.Id) == g);
            int j = i + passo;
            return (i >= 0 && j >= 0 && j < niveis.Count) ? niveis[j] : null;
        }

        static readonly object _trava = new object();
        static readonly HashSet<string> _abertas = new(StringComparer.Ordinal);
    }

    internal static class AssentarVistaPuro
    {
        /// <summary>
        /// Two nulls count as equal, one null as different.
        /// </summary>
        internal static bool Iguais(HashSet<long> a, HashSet<long> b)
        {
            if (a == null || b == null) return a == b;
            return a.Count == b.Count && a.SetEquals(b);
        }

        /// <summary>
        /// Overlap test with 0.01 tolerance, where a null bound is open: with bounds 10 to 13, a
        /// box from 9.0 to 9.995 passes, since 9.995 is not below 9.99.
        /// </summary>
        internal static bool CruzaFaixa(double zMin, double zMax, double? zBaixo, double? zAlto)
        {
            if (zBaixo != null && zMax < zBaixo.Value - 0.01) return false;
            if (zAlto  != null && zMin > zAlto.Value  + 0.01) return false;
            return true;
        }

        /// <summary>
        /// Lower of two optional values, using whichever is present; both null gives null.
        /// </summary>
        internal static double? MenorDefinido(double? a, double? b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return Math.Min(a.Value, b.Value);
        }

        /// <summary>
        /// Alarms when the raw count exceeds the in-band count by more than max(10, a quarter of
        /// it): with 40 in band the limit is 50, with 100 it is 125.
        /// </summary>
        internal static bool AlarmeDaFaixa(int crua, int naFaixa)
        {
            if (crua < 0 || naFaixa < 0) return false;
            return crua > naFaixa + Math.Max(10, naFaixa / 4);
        }

        /// <summary>
        /// Parameter order differs from printed order: fechada is the reference size, crua the
        /// first read, final the last read.
        /// </summary>
        internal static string LinhaAssentar(string nome, long vista, int rodadas, long ms, long msRef,
                                             int fechada, int crua, int final, int naFaixa, bool bateu, string erro)
        {
            var ci = CultureInfo.InvariantCulture;
            return string.Format(ci,
                "  [ASSENTAR] (07/11) vista '{0}' (id {1}), 1a abertura na sessao: {2} rodada(s), {3} ms "
                + "(+{4} ms da leitura fechada), {5}->{6} tubos (fechada {7}) | na faixa da vista {8}{9} | {10}{11}",
                nome ?? "?", vista, rodadas, ms, msRef, crua, final, fechada,
                naFaixa < 0 ? "-" : naFaixa.ToString(ci),
                AlarmeDaFaixa(crua, naFaixa) ? " ALARME: a crua passa a faixa" : "",
                bateu ? "OK, bateu com a fechada" : "NAO bateu: nesta visita o 05.2 fica so com os tubos da fechada",
                erro == null ? "" : " | erro: " + erro);
        }
    }
}
