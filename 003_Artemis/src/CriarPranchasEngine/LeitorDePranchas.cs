/*
 * Reads the Revit document's sheets into a RetratoDoProjeto snapshot, with positions and sizes
 * converted to millimetres relative to each sheet's measured origin. `Ler` fills every sheet
 * completely through `_Dentro`. `LerRapido` goes through `_PorFora`, which records only names,
 * types and pins, and marks each sheet `DentroPendente`. `LerDentroDaFolha` later refines one such
 * sheet with `_Dentro`. Every path reports its timings through the shared static `_relLeitura`,
 * which each entry point replaces before reading, so the helpers time into the current read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    public static class LeitorDePranchas
    {
        /// <summary>
        /// Revit's internal length unit is the foot and 1 ft = 304.8 mm, so every coordinate is
        /// multiplied by this; e.g. a box 0.5 ft wide becomes 152.4 mm.
        /// </summary>
        const double MM = 304.8;

        /// <summary>
        /// Holds the phase timings of the last `LerDentroDaFolha` call only; the whole-project
        /// reads write `TemposDaLeitura` instead.
        /// </summary>
        public static string UltimasFasesLer = null;

        public static RetratoDoProjeto Ler(Document doc)
        {
            _relLeitura = new Relogios();
            var sw = Stopwatch.StartNew();
            // The `finally` writes the timing summary even when `_Ler` throws, so
            // `TemposDaLeitura` always describes the latest attempt.
            try { return _Ler(doc, true); }
            finally { TemposDaLeitura = "total " + sw.ElapsedMilliseconds + ": " + _relLeitura.Resumo(); }
        }

        public static RetratoDoProjeto LerRapido(Document doc)
        {
            _relLeitura = new Relogios();
            var sw = Stopwatch.StartNew();
            // Same as `Ler` but with `completa` false: sheets get only the cheap `_PorFora` data
            // and stay pending for a per-sheet refine.
            try { return _Ler(doc, false); }
            finally { TemposDaLeitura = "total " + sw.ElapsedMilliseconds + ": " + _relLeitura.Resumo(); }
        }

        // Lê só o de DENTRO de UMA folha, num doc já aberto; vistas/formas/imagens
        // preenchidas, folha já na lista. Nada abre/fecha; o chamador gerencia o lote.
        public static void LerDentroDaFolha(Document doc, FolhaDoProjeto f)
        {
            // Once a sheet has been read from inside, `DentroPendente` is false and further calls
            // return at once, so repeated refines cost nothing.
            if (doc == null || f == null || !f.DentroPendente) return;
            var vs = doc.GetElement(ElementIdCompat.DeId(f.Id)) as ViewSheet;
            // The id no longer resolves to a sheet, so it is cleared as read to keep callers from
            // retrying it forever.
            if (vs == null) { f.DentroPendente = false; return; }
            var rf = new Relogios();
            // `_Dentro` times its sub-steps through `_relLeitura`, so it is replaced here to keep
            // this sheet's figures apart from earlier reads.
            _relLeitura = new Relogios();
            var swTot = System.Diagnostics.Stopwatch.StartNew();
            var tabsDocF = new List<ScheduleSheetInstance>();
            // Scans every schedule instance in the document and keeps those owned by this sheet;
            // revision schedules inside title blocks are excluded, as in `_Ler`.
            foreach (Element ex in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
            {
                var ssi = ex as ScheduleSheetInstance;
                if (ssi == null || ssi.IsTitleblockRevisionSchedule) continue;
                if (ElementIdCompat.ValorId(ssi.OwnerViewId) == f.Id) tabsDocF.Add(ssi);
            }
            rf.Marca("tabelas-doc");
            _Dentro(doc, vs, f, tabsDocF, rf);
            UltimasFasesLer = "folha " + f.Numero + " total=" + swTot.ElapsedMilliseconds + " | "
                + rf.Resumo() + " | sub: " + _relLeitura.Resumo()
                + " | vistas=" + f.Vistas.Count + " formas=" + f.Formas.Count
                + " imagens=" + f.Imagens.Count + " tabs=" + tabsDocF.Count;
        }

        // O que a foto barata dá a uma folha: as vistas e as tabelas na folha, com
        // nome e o travado. As formas e imagens ficam para o refine por folha. O
        // carimbo entra com o tipo e o tamanho estimado; o de dentro mede a folha
        // para a verdade.
        static void _PorFora(Document doc, ViewSheet vs, FolhaDoProjeto f, Dictionary<long, Element> carimbos, List<ScheduleSheetInstance> tabs)
        {
            // Marks the sheet for `LerDentroDaFolha`, since only names, types and pins are filled
            // here, with no positions or sizes.
            f.DentroPendente = true;
            Element car;
            // `carimbos` is keyed by owner view id, so the sheet id finds its title block; a sheet
            // with none keeps its size fields untouched.
            if (carimbos.TryGetValue(f.Id, out car))
            {
                f.CarimboTipoId = ElementIdCompat.ValorId(car.GetTypeId());
                // Size comes from the title block without entering the sheet and may be estimated,
                // which `FolhaEstimada` records; `_Dentro` later overwrites it with the measured
                // value.
                var med = MedidorDeFolha.MedirSemEntrar(doc, car);
                if (med != null) { f.FolhaWMm = med.LarguraMm; f.FolhaHMm = med.AlturaMm; f.FolhaEstimada = med.Estimada; f.CarimboNome = med.Fonte ?? ""; }
            }
            foreach (ElementId vpId in vs.GetAllViewports())
            {
                var vp = doc.GetElement(vpId) as Viewport;
                if (vp == null) continue;
                var v = new VistaNaFolha { VistaId = ElementIdCompat.ValorId(vp.ViewId), ElementoId = ElementIdCompat.ValorId(vpId) };
                try { v.Nome = (doc.GetElement(vp.ViewId) as View)?.Name ?? ""; } catch { }
                try
                {
                    v.TipoViewportId = ElementIdCompat.ValorId(vp.GetTypeId());
                    v.TipoViewportNome = doc.GetElement(vp.GetTypeId())?.Name ?? "";
                }
                catch { }
                try
                {
                    var pNum = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                    v.NumeroDetalhe = pNum != null ? pNum.AsString() ?? "" : "";
                }
                catch { }
                try { v.VistaTravada = vp.Pinned; } catch { }
                // `TravasTitulo` is the set of viewport element ids whose titles are locked; a
                // null set means no title is locked.
                v.TituloTravado = f.TravasTitulo != null && f.TravasTitulo.Contains(v.ElementoId);
                f.Vistas.Add(v);
            }
            if (tabs != null) foreach (var ssi in tabs)
            {
                // Schedules share the viewport list and are told apart by `EhTabela`; they carry
                // no title-lock flag.
                var t = new VistaNaFolha { VistaId = ElementIdCompat.ValorId(ssi.ScheduleId), ElementoId = ElementIdCompat.ValorId(ssi.Id), EhTabela = true };
                try { t.VistaTravada = ssi.Pinned; } catch { }
                try { t.Nome = (doc.GetElement(ssi.ScheduleId) as View)?.Name ?? ""; } catch { }
                f.Vistas.Add(t);
            }
        }

        static void _Dentro(Document doc, ViewSheet vs, FolhaDoProjeto f, List<ScheduleSheetInstance> tabs, Relogios rf = null)
        {
            var travas = f.TravasTitulo != null ? f.TravasTitulo : new HashSet<long>();
            // The lists are replaced rather than appended to, so refining a sheet first filled by
            // `_PorFora` swaps the cheap entries instead of duplicating them.
            f.Vistas = new List<VistaNaFolha>();
            f.Formas = new List<FormaNaFolha>();
            f.Imagens = new List<ImagemNaFolha>();
            double ox = 0, oy = 0;
            var med = _relLeitura.Mede("tamanho da folha", () => MedidorDeFolha.MedirInstancia(doc, vs.Id));
            if (med != null)
            {
                f.FolhaWMm = med.LarguraMm; f.FolhaHMm = med.AlturaMm;
                f.FolhaEstimada = med.Estimada;
                f.CarimboNome = med.Fonte ?? "";
                // Positions are taken relative to the measured origin only when the measurement
                // provides one; otherwise the raw sheet coordinates are kept (offset 0).
                if (med.OrigemMedida) { ox = med.OrigemXMm; oy = med.OrigemYMm; }
            }
            rf?.Marca("MedirInstancia");
            try
            {
                var carimbos = new FilteredElementCollector(doc, vs.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType();
                // Only the first title block on the sheet supplies the type id; a failure in the
                // collector leaves the previous value.
                var car = carimbos.FirstOrDefault();
                if (car != null) f.CarimboTipoId = ElementIdCompat.ValorId(car.GetTypeId());
            }
            catch { }
            rf?.Marca("coletor-carimbo");
            foreach (ElementId vpId in vs.GetAllViewports())
            {
                var vp = doc.GetElement(vpId) as Viewport;
                if (vp == null) continue;
                var c = vp.GetBoxCenter();
                var v = new VistaNaFolha
                {
                    VistaId = ElementIdCompat.ValorId(vp.ViewId), ElementoId = ElementIdCompat.ValorId(vpId),
                    XMm = c.X * MM - ox, YMm = c.Y * MM - oy
                };
                try
                {
                    var bo = _relLeitura.Mede("caixa da vista", () => vp.GetBoxOutline());
                    v.WMm = (bo.MaximumPoint.X - bo.MinimumPoint.X) * MM;
                    v.HMm = (bo.MaximumPoint.Y - bo.MinimumPoint.Y) * MM;
                }
                catch { }
                try { v.Nome = (doc.GetElement(vp.ViewId) as View)?.Name ?? ""; } catch { }
                try
                {
                    v.TipoViewportId = ElementIdCompat.ValorId(vp.GetTypeId());
                    v.TipoViewportNome = doc.GetElement(vp.GetTypeId())?.Name ?? "";
                }
                catch { }
                try
                {
                    var pNum = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                    v.NumeroDetalhe = pNum != null ? pNum.AsString() ?? "" : "";
                }
                catch { }
                try
                {
                    // Caixa do RÓTULO da vista na folha, e a posição dele relativa à vista.
                    var lo = _relLeitura.Mede("caixa do titulo", () => vp.GetLabelOutline());
                    // The label width in feet must lie between 0.0003 and 100 (about 0.09 mm to 30
                    // 480 mm); outside that range, or empty, the title fields are left unset.
                    if (lo != null && !lo.IsEmpty
                        && lo.MaximumPoint.X - lo.MinimumPoint.X > 0.0003
                        && lo.MaximumPoint.X - lo.MinimumPoint.X < 100.0)
                    {
                        v.TituloXMm = (lo.MinimumPoint.X + lo.MaximumPoint.X) / 2.0 * MM - ox;
                        v.TituloYMm = (lo.MinimumPoint.Y + lo.MaximumPoint.Y) / 2.0 * MM - oy;
                        v.TituloWMm = (lo.MaximumPoint.X - lo.MinimumPoint.X) * MM;
                        v.TituloHMm = (lo.MaximumPoint.Y - lo.MinimumPoint.Y) * MM;
                        // The view centre is recorded as the base that the title offset refers to.
                        v.BaseXMm = v.XMm; v.BaseYMm = v.YMm;
                        // Example: view centre X 200 mm and title centre X 180 mm give a relative
                        // X of −20 mm.
                        v.TituloRelXMm = v.TituloXMm - v.BaseXMm;
                        v.TituloRelYMm = v.TituloYMm - v.BaseYMm;
                    }
                }
                catch { }
                try { v.VistaTravada = vp.Pinned; } catch { }
                v.TituloTravado = travas.Contains(v.ElementoId);
                f.Vistas.Add(v);
            }
            rf?.Marca("viewports");
            if (tabs != null) foreach (var ssi in tabs)
            {
                var t = new VistaNaFolha { VistaId = ElementIdCompat.ValorId(ssi.ScheduleId), ElementoId = ElementIdCompat.ValorId(ssi.Id), EhTabela = true };
                // Column widths are read from the schedule view itself, not from the instance on
                // the sheet.
                t.LargurasColunaMm = GravadorDeRecortes.LerColunas(doc.GetElement(ssi.ScheduleId) as ViewSchedule);
                try { t.VistaTravada = ssi.Pinned; } catch { }
                // Prefer the bounding box in the sheet view for centre and size; without one only
                // the insertion point is used and width and height stay unset.
                var bb = ssi.get_BoundingBox(vs);
                if (bb != null)
                {
                    t.XMm = (bb.Min.X + bb.Max.X) / 2.0 * MM - ox;
                    t.YMm = (bb.Min.Y + bb.Max.Y) / 2.0 * MM - oy;
                    t.WMm = (bb.Max.X - bb.Min.X) * MM;
                    t.HMm = (bb.Max.Y - bb.Min.Y) * MM;
                }
                else
                {
                    var p = ssi.Point;
                    t.XMm = p.X * MM - ox; t.YMm = p.Y * MM - oy;
                }
                try { t.Nome = (doc.GetElement(ssi.ScheduleId) as View)?.Name ?? ""; } catch { }
                f.Vistas.Add(t);
            }
            rf?.Marca("tabelas-na-folha");
            // If reading shapes fails, `f.Formas` stays the empty list set at the start.
            try { f.Formas = LeitorDeFormas.Ler(doc, vs, ox, oy); } catch { }
            rf?.Marca("formas");
            try
            {
                foreach (var el in new FilteredElementCollector(doc, vs.Id).OfClass(typeof(ImageInstance)))
                {
                    var bbI = el.get_BoundingBox(vs);
                    // Images with no bounding box in this sheet view are skipped, since no
                    // position can be derived.
                    if (bbI == null) continue;
                    var im = new ImagemNaFolha {
                        ElementoId = ElementIdCompat.ValorId(el.Id), Nome = el.Name ?? "",
                        XMm = (bbI.Min.X + bbI.Max.X) / 2.0 * MM - ox, YMm = (bbI.Min.Y + bbI.Max.Y) / 2.0 * MM - oy,
                        WMm = (bbI.Max.X - bbI.Min.X) * MM, HMm = (bbI.Max.Y - bbI.Min.Y) * MM };
                    im.BaseXMm = im.XMm; im.BaseYMm = im.YMm;   // snapshot + base
                    try { im.Travada = el.Pinned; } catch { }
                    f.Imagens.Add(im);
                }
            }
            catch { }
            rf?.Marca("imagens");
            // Set only after every step above has run; an exception escaping earlier leaves the
            // sheet pending.
            f.DentroPendente = false;   // de dentro lido (inclusive vazia)
        }

        static RetratoDoProjeto _Ler(Document doc, bool completa)
        {
            var rp = new RetratoDoProjeto();
            // A null document returns an empty snapshot without setting `Lido`.
            if (doc == null) return rp;
            OrganizacaoPranchas org = null;
            // Browser grouping is optional: any failure leaves `org` null and sheets then get no
            // group.
            try { org = GrupoDoNavegador.Ler(doc); }
            catch { org = null; }
            _relLeitura.Marca("navegador");
            if (org != null)
            {
                rp.Agrupa = org.Agrupa; rp.ParamGrupoId = org.ParamId;
                rp.ParamGrupoNome = org.ParamNome ?? ""; rp.PorReferencia = org.PorReferencia;
            }
            var linhaPorPrancha = new Dictionary<long, string>();
            var travasTitulo = new HashSet<long>();
            var elosPorPrancha = new Dictionary<long, List<EloDeFolha>>();
            try
            {
                // Pelo schema Artemis (ADR-0012): marca sem o par (legada, ilegível) é folha sem linha.
                foreach (var pk in MarcaPranchaRaltaTix.LerPranchas(doc))
                    if (pk.Marca != null)
                    {
                        linhaPorPrancha[pk.Id] = pk.Marca.LinhaId;
                        // Locked-title ids from every sheet's mark go into one set, and that same
                        // set is later given to every sheet.
                        travasTitulo.UnionWith(TravasDeTitulo.Ler(pk.Marca.Extra));
                        // Only sheets with a readable mark get links or a line id; a mark that is
                        // null leaves the sheet without a line.
                        elosPorPrancha[pk.Id] = ElosDaMarca.Ler(pk.Marca.Extra);
                    }
            }
            catch { }
            // As tabelas de cada folha: {id da folha dona -> tabelas}.
            var tabsDoc = new Dictionary<long, List<ScheduleSheetInstance>>();
            try
            {
                // Schedules are grouped by owner sheet in a single pass, so the sheet loop looks
                // them up instead of collecting once per sheet.
                foreach (Element ex in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)))
                {
                    var ssi = ex as ScheduleSheetInstance;
                    if (ssi == null || ssi.IsTitleblockRevisionSchedule) continue;
                    long own = ElementIdCompat.ValorId(ssi.OwnerViewId);
                    List<ScheduleSheetInstance> lst;
                    if (!tabsDoc.TryGetValue(own, out lst)) tabsDoc[own] = lst = new List<ScheduleSheetInstance>();
                    lst.Add(ssi);
                }
            }
            catch { }
            _relLeitura.Marca("marcas e tabelas");
            // O carimbo de cada folha (só na leitura rápida): uma coleta, nunca o coletor
            // da folha para cada uma.
            var carimbosPorFolha = new Dictionary<long, Element>();
            // Title blocks are collected only for the quick read; `_Dentro` finds each sheet's
            // title block itself.
            if (!completa)
            {
            try
            {
                foreach (var c in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType())
                    carimbosPorFolha[ElementIdCompat.ValorId(c.OwnerViewId)] = c;
            }
            catch { }
            }
            _relLeitura.Marca("carimbos");
            foreach (Element e in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
            {
                var vs = e as ViewSheet;
                if (vs == null) continue;
                // An exception while building one sheet drops only that sheet; the loop carries on
                // with the rest.
                try
                {
                    // Placeholder sheets are skipped and do not appear in the snapshot.
                    if (vs.IsPlaceholder) continue;
                    long id = ElementIdCompat.ValorId(vs.Id);
                    var lp = new FolhaDoProjeto { Id = id, UniqueId = vs.UniqueId, Numero = vs.SheetNumber ?? "", Nome = vs.Name ?? "" };
                    // TOKEN da leitura: versão do DOC desta folha (VersionGuid).
                    try { lp.MarcaVersao = vs.VersionGuid.ToString("N"); }
                    catch { }
                    string g;
                    // O GRUPO do Agrupador, pelo valor por folha; `???` vira vazio.
                    if (org != null && org.ValorDaPrancha.TryGetValue(id, out g)) lp.Grupo = g == "???" ? "" : g ?? "";
                    string lid;
                    if (linhaPorPrancha.TryGetValue(id, out lid)) lp.LinhaId = lid;
                    List<EloDeFolha> elos;
                    if (elosPorPrancha.TryGetValue(lp.Id, out elos)) lp.Elos = elos;
                    lp.TravasTitulo = travasTitulo;
                    List<ScheduleSheetInstance> tabs;
                    // Sheets without schedules get a null list, which both `_Dentro` and
                    // `_PorFora` accept.
                    tabsDoc.TryGetValue(id, out tabs);
                    if (completa)
                        _Dentro(doc, vs, lp, tabs);
                    else
                        _PorFora(doc, vs, lp, carimbosPorFolha, tabs);
                    rp.Folhas.Add(lp);
                }
                catch { }
            }
            // Region, text and viewport types and title families are read once per project, after
            // all sheets.
            rp.TiposRegiao = LeitorDeFormas.TiposDeRegiao(doc);
            rp.TiposTexto = LeitorDeFormas.TiposDeTexto(doc);
            rp.TiposViewport = LeitorDeTiposViewport.Tipos(doc);
            rp.FamiliasTitulo = LeitorDeTiposViewport.Familias(doc);
            // `Lido` is set only when the whole read gets this far, which separates it from the
            // empty null-document result.
            rp.Lido = true;
            return rp;
        }

        /// <summary>
        /// Written by `Ler` and `LerRapido` in their `finally` blocks: the total in milliseconds
        /// followed by the per-phase summary.
        /// </summary>
        public static string TemposDaLeitura = "";
        static Relogios _relLeitura = new Relogios();
    }
}
