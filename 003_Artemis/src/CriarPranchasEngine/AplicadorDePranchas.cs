/*
 * Applies a batch of sheet-table edits to a Revit document and reports counts, errors, warnings
 * and confirmation keys in a ResultadoAplicar. Aplicar opens the layout packages, starts a
 * transaction group and one transaction, then calls the private steps and the other writers in a
 * fixed order. Every step shares the one result object: it counts successes and records per-item
 * errors instead of throwing, so one bad row does not stop the batch. If the commit is not
 * confirmed, the group is rolled back and all counters and confirmations are cleared. Otherwise
 * the group becomes one Undo entry when anything was done, or is rolled back when nothing was.
 * SoOQueFalta later filters pending lines against the confirmations collected here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>Resultado da gravação: contagens, erros, avisos e as confirmações de cada alteração.</summary>
    public sealed class ResultadoAplicar
    {
        /// <summary>
        /// Each counter is raised by one step or writer. TiposViewportCriados and TiposDeTextoNovos
        /// are left out of Feitas, so creating types alone does not count as work done.
        /// </summary>
        public int LayoutsLancados, Criadas, Apagadas, Colocadas, Tiradas, Movidas, GruposGravados, CamposGravados;
        public int FormasCriadas, FormasApagadas, FormasMovidas, Renumeradas, Renomeadas, ParametrosGravados;
        public int ViewportsTrocados, TiposViewportCriados, TitulosMovidos, PinosGravados, SiglasGravadas, TravasDeTituloGravadas, PinosDeForma, ImagensMovidas, RecortesGravados, ColunasGravadas, ElosGravados, ElosRecalculados, FormasEditadas, DetalhesAmpliados, TiposDeTextoNovos, InternosMovidos;
        /// <summary>
        /// Set to true only after the group has been assimilated into a single Undo entry.
        /// </summary>
        public bool UmDesfazer;
        /// <summary>
        /// Confirmation key for an enlarged detail. For example, vistaId 123 gives "123|ampliar".
        /// SoOQueFalta rebuilds the same key from an EDES line, so both formats must stay in step.
        /// </summary>
        public static string OkAmpliar(long vistaId) => vistaId + "|ampliar";
        /// <summary>
        /// For example, vista 5 and element 9 give "5|interno|9". This matches the key an EDMI line
        /// produces in SoOQueFalta.
        /// </summary>
        public static string OkInterno(long vistaId, long elementoId) => vistaId + "|interno|" + elementoId;
        /// <summary>
        /// For example, vista 5 and field "nome" give "5|campo:nome". It is recorded by
        /// _CamposDaVista only when the field was actually written.
        /// </summary>
        public static string OkCampo(long vistaId, string campo) => vistaId + "|campo:" + campo;
        /// <summary>Das linhas pendentes, tira as que o Revit confirmou nesta gravação.</summary>
        public System.Collections.Generic.List<string> SoOQueFalta(System.Collections.Generic.IEnumerable<string> linhas)
        {
            // The input is materialized once. With no confirmations at all, every line is still
            // pending and the whole list is returned.
            var todas = linhas.ToList();
            if (ParametrosOk.Count == 0) return todas;
            // Parses with the invariant culture. An unparsable id becomes long.MinValue instead of
            // throwing, so the key is simply built from that value.
            Func<string, long> lg = t => long.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : long.MinValue;
            // A line is dropped only when its rebuilt key is in ParametrosOk. Lines with too few
            // fields, or with an unknown prefix, are always kept.
            return todas.Where(l =>
            {
                var p = l.Split('|');
                switch (p[0])
                {
                    // The key uses the third field. For example, "EDN|x|42" looks up "42|pino".
                    case "EDN": return p.Length < 3 || !ParametrosOk.Contains(p[2] + "|pino");
                    // The key comes from GravadorDeLayouts.OkLayout applied to the second field.
                    case "EDLY": return p.Length < 2 || !ParametrosOk.Contains(GravadorDeLayouts.OkLayout(p[1]));
                    case "EDCO": return p.Length < 2 || !ParametrosOk.Contains(p[1] + "|colunas");
                    case "EDRC": return p.Length < 2 || !ParametrosOk.Contains(p[1] + "|recorte");
                    case "EDES": return p.Length < 2 || !ParametrosOk.Contains(OkAmpliar(lg(p[1])));
                    // Both ids are parsed before the key is built. For example, "EDMI|5|9" looks
                    // up "5|interno|9".
                    case "EDMI": return p.Length < 3 || !ParametrosOk.Contains(OkInterno(lg(p[1]), lg(p[2])));
                    // The key joins the third and fourth fields, with one leading "=" stripped
                    // from the fourth. For example, fields "EDC", "a", "b", "=c" look up "b|c".
                    case "EDC": return p.Length < 4 || !ParametrosOk.Contains(p[2] + "|" + (p[3].StartsWith("=", StringComparison.Ordinal) ? p[3].Substring(1) : p[3]));
                    default: return true;
                }
            }).ToList();
        }

        /// <summary>
        /// This sum decides in Aplicar whether the group is kept as an Undo entry or rolled back.
        /// </summary>
        public int Feitas => LayoutsLancados + Criadas + Apagadas + Colocadas + Tiradas + Movidas + GruposGravados + CamposGravados + FormasCriadas + FormasApagadas + FormasMovidas + Renumeradas + Renomeadas + ParametrosGravados + ViewportsTrocados + TitulosMovidos + PinosGravados + SiglasGravadas + TravasDeTituloGravadas + PinosDeForma + ImagensMovidas + RecortesGravados + ColunasGravadas + ElosGravados + ElosRecalculados + FormasEditadas + DetalhesAmpliados + InternosMovidos;
        /// <summary>As confirmações dadas pelo Revit nesta gravação.</summary>
        public System.Collections.Generic.HashSet<string> ParametrosOk = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Per-item failures. A failed item leaves the rest of the batch running.
        /// </summary>
        public List<string> Erros = new List<string>();
        /// <summary>
        /// Non-fatal notes: the item was done or skipped, but something beside it did not work.
        /// </summary>
        public List<string> Avisos = new List<string>();
    }

    /// <summary>
    /// Aplica no documento as edições da tabela de pranchas: criar, apagar, colocar, tirar e mover vistas, campos, tipos de viewport, grupos e o resto dos gravadores, numa só transação.
    /// </summary>
    public static class AplicadorDePranchas
    {
        /// <summary>Milímetros por pé.</summary>
        private const double MM = 304.8;

        /// <summary>Quando ligado, trata o próximo commit como recusado.</summary>
        public static bool RigCommitRecusado;

        /// <summary>
        /// Grava tudo numa transação dentro de um grupo: assimila o grupo se algo mudou, desfaz se nada mudou e, se o Revit recusar a transação, volta o documento ao que estava e zera o resultado.
        /// </summary>
        public static ResultadoAplicar Aplicar(Document doc, EdicaoPranchas ed, string planoId, string nomeDesfazer)
        {
            // A fresh result is returned on every call. Without a document or an edit, it comes
            // back with one error and no transaction is opened.
            var r = new ResultadoAplicar();
            if (doc == null || ed == null) { r.Erros.Add("sem documento"); return r; }
            // The nested using statements make the packages outlive the group: the group is
            // disposed first, then the packages.
            using (var pacotes = GravadorDeLayouts.Abrir(doc, ed, r))
            using (var grupo = new TransactionGroup(doc, string.IsNullOrEmpty(nomeDesfazer) ? "RaltaTix - Aplicar pranchas" : nomeDesfazer))
            {
                // The group wraps the single transaction, so the batch can end as one Undo entry
                // or be discarded completely.
                grupo.Start();
                try
                {
                    using (var tx = new Transaction(doc, "RaltaTix - Aplicar pranchas"))
                    {
                        var opts = tx.GetFailureHandlingOptions();
                        // Failures are cleared after a rollback, so a refused commit leaves no
                        // pending failure messages behind.
                        opts.SetClearAfterRollback(true);
                        opts.SetFailuresPreprocessor(new _SemAvisoModal()); // avisos são descartados sem caixa na tela
                        tx.SetFailureHandlingOptions(opts);
                        // From here on, every step runs inside this transaction. Steps catch their
                        // own per-item exceptions, so only failures outside those try blocks reach
                        // the catch below.
                        tx.Start();
                        // Removals run before placements because Viewport.CanAddViewToSheet
                        // refuses a view that is still on another sheet.
                        _CamposDaVista(doc, ed, r);
                        _Tirar(doc, ed, r);
                        _Apagar(doc, ed, r);
                        // Regeneration lets the following steps see the document without the
                        // removed elements and deleted sheets.
                        doc.Regenerate();
                        // depois das apagadas: uma folha pode herdar o número de outra que saiu
                        GravadorDeParametros.NumerosENomes(doc, ed, r);
                        // The new sheets are keyed by row key. Every later step that must reach a
                        // newly created sheet is handed this dictionary.
                        var novas = _Criar(doc, ed, planoId, r);
                        // The same dictionary is passed to _Colocar and _TiposDeViewport, so both
                        // share whatever TipoDoViewport records in it.
                        var tiposCriados = new Dictionary<string, long>();
                        _Colocar(doc, ed, novas, tiposCriados, r);
                        GravadorDeLayouts.Lancar(doc, ed, novas, pacotes, r);
                        // Runs before _Mover and GravadorDeTitulos.Gravar. Keep this order when
                        // adding steps.
                        GravadorDeTitulos.DestravarAntes(doc, ed, r);
                        _Mover(doc, ed, r);
                        _TiposDeViewport(doc, ed, tiposCriados, r);
                        GravadorDeTitulos.Gravar(doc, ed, novas, planoId, r);
                        GravadorDeParametros.Parametros(doc, ed, r);
                        _Grupos(doc, ed, novas, r);
                        GravadorDeFormas.Aplicar(doc, ed, novas, r);
                        GravadorDeTitulos.Pinos(doc, ed, r);
                        GravadorDeTitulos.Imagens(doc, ed, r);
                        GravadorDeRecortes.Gravar(doc, ed, r);
                        GravadorDeRecortes.Colunas(doc, ed, r);
                        GravadorDeDetalhes.MoverInternos(doc, ed, r);
                        GravadorDeDetalhes.Gravar(doc, ed, novas, r);
                        GravadorDeElos.Gravar(doc, ed, r);
                        // Warnings have already been deleted by _SemAvisoModal at this point. Any
                        // remaining failure can make the status differ from Committed.
                        var tentado = tx.Commit();
                        // One-shot switch: the flag is reset, and the status is forced to
                        // RolledBack so the refusal path below runs.
                        if (RigCommitRecusado) { RigCommitRecusado = false; tentado = TransactionStatus.RolledBack; }

                        // commit recusado: marca erro e volta tudo
                        if (tentado != TransactionStatus.Committed) throw new InvalidOperationException("não confirmou a gravação (" + tentado + ")");
                    }
                }
                catch (Exception ex)
                {
                    // Reached from a refused commit or from any exception that escaped the steps,
                    // such as one thrown by Regenerate or Start.
                    r.Erros.Add("o Revit recusou o lote: " + ex.Message);
                    // Rolling back the group undoes the committed transaction as well. An
                    // exception from the rollback itself is swallowed, so the error result is
                    // still returned.
                    try { if (grupo.HasStarted()) grupo.RollBack(); } catch { }
                    // Every counter is zeroed because nothing remains in the document. Erros and
                    // Avisos are kept so the caller can see why.
                    r.LayoutsLancados = 0;
                    // This list must name every counter field. One left out here would report work
                    // that was rolled back.
                    r.Criadas = r.Apagadas = r.Colocadas = r.Tiradas = r.Movidas = r.GruposGravados = r.CamposGravados = r.FormasCriadas = r.FormasApagadas = r.FormasMovidas = r.Renumeradas = r.Renomeadas = r.ParametrosGravados = r.ViewportsTrocados = r.TiposViewportCriados = r.TitulosMovidos = r.PinosGravados = r.SiglasGravadas = r.TravasDeTituloGravadas = r.PinosDeForma = r.ImagensMovidas = r.RecortesGravados = r.ColunasGravadas = r.ElosGravados = r.ElosRecalculados = r.FormasEditadas = r.DetalhesAmpliados = r.TiposDeTextoNovos = r.InternosMovidos = 0;
                    // Cleared so that SoOQueFalta treats every line as still pending.
                    r.ParametrosOk.Clear();
                    return r;
                }
                try
                {
                    // Assimilate merges the group into one Undo entry. When Feitas is zero the
                    // group is rolled back instead, which also undoes a batch that only created
                    // types.
                    if (r.Feitas > 0) { grupo.Assimilate(); r.UmDesfazer = true; }
                    else grupo.RollBack();
                }
                catch (Exception ex)
                {
                    // The transaction is already committed at this point, so a grouping failure is
                    // reported only as a warning.
                    r.Avisos.Add("não deu para agrupar o Desfazer (" + ex.Message + ")");
                }
            }
            // Also reached after a rollback because Feitas was zero. In that case the result has
            // no errors, and UmDesfazer stays false.
            return r;
        }

        /// <summary>Tira das folhas existentes as vistas que saíram da prancha na tabela.</summary>
        private static void _Tirar(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            // Only existing, non-deleted sheets are checked. New sheets have nothing to remove,
            // and deleted ones go away whole in _Apagar.
            foreach (var p in ed.Pranchas)
            {
                if (p.Nova || p.Apagada) continue;
                var f = ed.Retrato.Folha(p.Chave); if (f == null) continue;
                foreach (var v in f.Vistas)
                {
                    // A placed view stays when its row still lists the same view id.
                    if (p.Vista(v.VistaId) != null) continue;
                    try
                    {
                        // The placed element (viewport or schedule instance) is deleted, not the
                        // view itself. A negative or vanished element id deletes nothing but is
                        // still counted.
                        if (v.ElementoId >= 0 && doc.GetElement(ElementIdCompat.DeId(v.ElementoId)) != null) doc.Delete(ElementIdCompat.DeId(v.ElementoId));
                        r.Tiradas++;
                    }
                    catch (Exception ex) { r.Erros.Add("Tirar " + v.Nome + " de " + p.Numero + ": " + ex.Message); }
                }
            }
        }

        /// <summary>Apaga as pranchas marcadas como apagadas; a vista aberta no Revit não pode ser apagada.</summary>
        private static void _Apagar(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            // Stays -1 when there is no active view or reading it throws. Sheet ids compared
            // against -1 therefore never match.
            long idAtiva = -1;
            try { idAtiva = doc.ActiveView != null ? ElementIdCompat.ValorId(doc.ActiveView.Id) : -1; } catch { }
            foreach (var p in ed.Pranchas.Where(x => x.Apagada && !x.Nova))
            {
                var f = ed.Retrato.Folha(p.Chave); if (f == null) continue;
                try
                {
                    // Revit cannot delete the open view, so the sheet is reported and skipped
                    // while the others continue.
                    if (f.Id == idAtiva) { r.Erros.Add("Apagar " + p.Numero + ": é a vista aberta no Revit; abra outra vista e aplique de novo"); continue; }
                    var el = doc.GetElement(ElementIdCompat.DeId(f.Id));
                    // A sheet already gone from the document still counts as deleted.
                    if (el != null) doc.Delete(el.Id);
                    r.Apagadas++;
                }
                catch (Exception ex) { r.Erros.Add("Apagar " + p.Numero + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Cria as pranchas novas com carimbo, número e nome, recusando número que já existe, e grava a marca do plano em cada uma.
        /// </summary>
        private static Dictionary<string, ViewSheet> _Criar(Document doc, EdicaoPranchas ed, string planoId, ResultadoAplicar r)
        {
            var novas = new Dictionary<string, ViewSheet>();
            // Every existing sheet number is normalized with ChaveNum, so duplicate checks compare
            // the same keys as the rows.
            var usados = new HashSet<string>(new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => EdicaoPranchas.ChaveNum(s.SheetNumber)));
            foreach (var p in ed.Pranchas.Where(x => x.Nova))
            {
                // The label uses the number, or the name when the number is empty, and appears in
                // every message for this row.
                var rot = string.IsNullOrEmpty(p.Numero) ? p.Nome : p.Numero;
                try
                {
                    // A negative title-block type id means none was chosen, so the sheet cannot be
                    // created.
                    if (p.CarimboTipoId < 0) { r.Erros.Add("Criar " + rot + ": sem carimbo"); continue; }
                    // An empty number skips the duplicate check and leaves the number that
                    // ViewSheet.Create assigns.
                    if (p.Numero.Length > 0 && usados.Contains(EdicaoPranchas.ChaveNum(p.Numero))) { r.Erros.Add("Criar " + rot + ": o número já existe no projeto"); continue; }
                    // Creation can still fail later in this row. The inner catch below keeps a
                    // half-made sheet from being left behind.
                    var vs = ViewSheet.Create(doc, ElementIdCompat.DeId(p.CarimboTipoId));
                    try
                    {
                        if (p.Numero.Length > 0) vs.SheetNumber = p.Numero;
                        if (p.Nome.Length > 0) vs.Name = p.Nome;
                    }
                    catch { try { doc.Delete(vs.Id); } catch { } throw; }
                    // The actual SheetNumber is added, including an auto-assigned one, so a later
                    // new row in this batch cannot take it.
                    usados.Add(EdicaoPranchas.ChaveNum(vs.SheetNumber));
                    // A failed plan mark is only a warning: the sheet is kept, stored in novas and
                    // counted.
                    try { MarcaPranchaRaltaTix.Marcar(vs, new MarcaPrancha { PlanoId = planoId, LinhaId = p.Chave }); }
                    catch (Exception ex) { r.Avisos.Add("Prancha " + rot + ": criada, mas a marca não foi gravada (" + ex.Message + ")"); }
                    novas[p.Chave] = vs; r.Criadas++;
                }
                catch (Exception ex) { r.Erros.Add("Criar " + rot + ": " + ex.Message); }
            }
            // Regeneration lets _Colocar and later steps measure the new sheets' title blocks.
            if (novas.Count > 0) doc.Regenerate();
            return novas;
        }

        /// <summary>Origem da folha em mm, medida no carimbo.</summary>
        public static void OrigemDaFolha(Document doc, ElementId sheetId, out double ox, out double oy) => _Origem(doc, sheetId, out ox, out oy);

        /// <summary>
        /// Returns 0,0 when the title block cannot be measured. Table positions are relative to
        /// this origin, in millimetres.
        /// </summary>
        internal static void _Origem(Document doc, ElementId sheetId, out double ox, out double oy)
        {
            ox = 0; oy = 0;
            var m = MedidorDeFolha.MedirInstancia(doc, sheetId);
            if (m != null && m.OrigemMedida)
            {
                ox = m.OrigemXMm; oy = m.OrigemYMm;
            }
        }

        /// <summary>Coloca nas folhas as vistas e tabelas que ainda não estão nelas, centradas na posição da tabela.</summary>
        private static void _Colocar(Document doc, EdicaoPranchas ed, Dictionary<string, ViewSheet> novas, Dictionary<string, long> tiposCriados, ResultadoAplicar r)
        {
            // New rows use the sheets just created. Existing rows resolve their sheet through the
            // snapshot and then the document.
            foreach (var p in ed.Pranchas)
            {
                if (p.Apagada) continue;
                ViewSheet vs;
                FolhaDoProjeto f = null;
                if (p.Nova)
                {
                    if (!novas.TryGetValue(p.Chave, out vs)) continue;
                }
                else
                {
                    f = ed.Retrato.Folha(p.Chave);
                    if (f == null) continue;
                    vs = doc.GetElement(ElementIdCompat.DeId(f.Id)) as ViewSheet;
                    if (vs == null) continue;
                }
                // For a new sheet (f is null) every listed view is placed. For an existing sheet,
                // only views absent from the snapshot are placed.
                var aColocar = p.Vistas.Where(v => f == null || !f.Vistas.Any(o => o.VistaId == v.VistaId)).ToList();
                // Views lying outside the sheet are left out with a warning and stay pending.
                var foraAqui = aColocar.Where(v => EdicaoPranchas.ForaDaFolha(p, v)).ToList();
                foreach (var v in foraAqui) { aColocar.Remove(v); r.Avisos.Add(v.Nome + " está fora da folha " + p.Numero + ": não foi lançada e continua pendente."); }
                if (aColocar.Count == 0) continue;
                // The origin is measured once per sheet and added to each position.
                _Origem(doc, vs.Id, out var odx, out var ody);
                // Detail numbers are computed once per sheet from the row, the snapshot and the
                // edit's numbering mode and start.
                var numeroDoDetalhe = NumeracaoDeDetalhe.Calcular(p, f, ed.ModoDetalhe, ed.InicioDetalhe);
                foreach (var v in aColocar)
                {
                    var at = v.Nome + " em " + p.Numero;
                    try
                    {
                        // The position is converted from millimetres to feet. For example, XMm 100
                        // with origin 20 gives 120 / 304.8 ≈ 0.394 ft.
                        var pt = new XYZ((v.XMm + odx) / MM, (v.YMm + ody) / MM, 0);
                        var vistaEl = ElementIdCompat.DeId(v.VistaId);
                        if (v.EhTabela)
                        {
                            var st = ScheduleSheetInstance.Create(doc, vs.Id, vistaEl, pt);
                            // o Create põe o canto da tabela no ponto: desloca para centrar
                            doc.Regenerate();
                            var bb = st.get_BoundingBox(vs);
                            // The shift moves the box centre onto pt. For example, box X from 0.1
                            // to 0.5 with pt.X 0.2 shifts by 0.2 − 0.3 = −0.1 ft.
                            if (bb != null) st.Point = st.Point + new XYZ(pt.X - (bb.Min.X + bb.Max.X) / 2, pt.Y - (bb.Min.Y + bb.Max.Y) / 2, 0);
                        }
                        else
                        {
                            // Checked first so an unplaceable view gives a clear error instead of
                            // a Create exception.
                            if (!Viewport.CanAddViewToSheet(doc, vs.Id, vistaEl)) { r.Erros.Add("Colocar " + at + ": o Revit não aceita (a vista já está em outra prancha?)"); continue; }
                            var vp = Viewport.Create(doc, vs.Id, vistaEl, pt);
                            // Viewport.Create is given pt, and the box centre is then set to that
                            // same point explicitly.
                            vp.SetBoxCenter(pt);
                            // A failure to set the viewport type is only a warning; the viewport
                            // stays placed.
                            try { GravadorDeParametros.TipoDoViewport(doc, vp, v, tiposCriados, r); }
                            catch (Exception ex) { r.Avisos.Add("Viewport de " + at + ": " + ex.Message); }
                            string numero;
                            // A number is set only when NumeracaoDeDetalhe produced one for this
                            // view. A failure to set it is a warning.
                            if (numeroDoDetalhe.TryGetValue(v.VistaId, out numero))
                                try { vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER)?.Set(numero); }
                                catch (Exception ex) { r.Avisos.Add("Número de detalhe de " + at + ": " + ex.Message); }
                        }
                        // Counted even when the type or detail number raised a warning.
                        r.Colocadas++;
                    }
                    catch (Exception ex) { r.Erros.Add("Colocar " + at + ": " + ex.Message); }
                }
            }
        }

        /// <summary>Move as viewports e tabelas já existentes cuja posição mudou na tabela.</summary>
        private static void _Mover(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (var p in ed.Pranchas)
            {
                if (p.Nova || p.Apagada) continue;
                var f = ed.Retrato.Folha(p.Chave); if (f == null) continue;
                // The origin is measured lazily, once per sheet, and only if some view there
                // actually moves.
                bool calculado = false; double odx = 0, ody = 0;
                foreach (var v in p.Vistas)
                {
                    // Only views already on the sheet in the snapshot move. New placements were
                    // positioned by _Colocar.
                    var antes = f.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                    if (antes == null) continue;
                    // Changes of up to 0.05 mm on both axes are ignored. For example, 100.00 to
                    // 100.04 is not moved.
                    if (Math.Abs(antes.XMm - v.XMm) <= 0.05 && Math.Abs(antes.YMm - v.YMm) <= 0.05) continue;
                    try
                    {
                        // Measured here, inside the try, so a failed measurement is reported
                        // against this view.
                        if (!calculado) { _Origem(doc, ElementIdCompat.DeId(f.Id), out odx, out ody); calculado = true; }
                        var el = doc.GetElement(ElementIdCompat.DeId(antes.ElementoId));
                        var pt = new XYZ((v.XMm + odx) / MM, (v.YMm + ody) / MM, 0);
                        // A viewport is placed by its absolute centre. A schedule's Point is
                        // shifted by the table delta instead: for example, 10 mm to the right adds
                        // 10 / 304.8 ft.
                        if (el is Viewport vp) vp.SetBoxCenter(pt);
                        else if (el is ScheduleSheetInstance st) st.Point = st.Point + new XYZ((v.XMm - antes.XMm) / MM, (v.YMm - antes.YMm) / MM, 0);
                        else { r.Erros.Add("Mover " + v.Nome + " em " + p.Numero + ": o elemento não existe mais"); continue; }
                        // Counted only after a viewport or schedule was actually repositioned.
                        r.Movidas++;
                    }
                    catch (Exception ex) { r.Erros.Add("Mover " + v.Nome + " em " + p.Numero + ": " + ex.Message); }
                }
            }
        }

        /// <summary>Troca o tipo das viewports que já estavam na folha; as das pranchas novas recebem o tipo no _Colocar.</summary>
        private static void _TiposDeViewport(Document doc, EdicaoPranchas ed, Dictionary<string, long> criados, ResultadoAplicar r)
        {
            foreach (var p in ed.Pranchas)
            {
                if (p.Nova || p.Apagada) continue;
                var f = ed.Retrato.Folha(p.Chave); if (f == null) continue;
                foreach (var v in p.Vistas)
                {
                    var antes = f.Vistas.FirstOrDefault(x => x.VistaId == v.VistaId);
                    // Schedules have no viewport type, and only views already on the sheet are
                    // handled here.
                    if (antes == null || v.EhTabela) continue;
                    // Skipped when no new type is requested and the chosen type id is unset or the
                    // same as before.
                    if (v.NovoTipo == null && (v.TipoViewportId < 0 || v.TipoViewportId == antes.TipoViewportId)) continue;
                    try { GravadorDeParametros.TipoDoViewport(doc, doc.GetElement(ElementIdCompat.DeId(antes.ElementoId)) as Viewport, v, criados, r); }
                    catch (Exception ex) { r.Erros.Add("Viewport de " + v.Nome + " em " + p.Numero + ": " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Campos da vista: nome em Name, escala em View.Scale (aceita "1:N" ou "N") e título na folha em VIEW_DESCRIPTION, só se o parâmetro puder ser editado.
        /// </summary>
        private static void _CamposDaVista(Document doc, EdicaoPranchas ed, ResultadoAplicar r)
        {
            foreach (var s in ed.CamposDeVista)
            {
                // The label names the row and the field in every error for this entry.
                var rot = s.Rotulo + " (" + s.Campo + ")";
                try
                {
                    var vista = doc.GetElement(ElementIdCompat.DeId(s.VistaId)) as View;
                    if (vista == null) { r.Erros.Add(rot + ": a vista não existe mais"); continue; }
                    // The field "nome" sets the view name. Any field other than "nome" or "escala"
                    // is written as the title.
                    if (s.Campo == "nome") vista.Name = s.Valor;
                    else if (s.Campo == "escala")
                    {
                        // Accepts "1:50" or "50", both giving 50. Zero, negative or non-numeric
                        // values are rejected, for example "1:0" or "abc".
                        if (!int.TryParse((s.Valor.Contains(":") ? s.Valor.Substring(s.Valor.IndexOf(':') + 1) : s.Valor).Trim(), out int esc) || esc <= 0) { r.Erros.Add(rot + ": escala inválida"); continue; }
                        // guarda o centro das viewports da vista para repô-lo depois da troca de escala
                        var vps = new List<KeyValuePair<Viewport, XYZ>>();
                        // Every viewport in the document is scanned, and the ones showing this
                        // view are kept along with their current centres.
                        foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
                            if (vp.ViewId == vista.Id) vps.Add(new KeyValuePair<Viewport, XYZ>(vp, vp.GetBoxCenter()));
                        // The value is read back after setting it, because Revit can leave the
                        // scale unchanged.
                        vista.Scale = esc;
                        if (vista.Scale != esc) { r.Erros.Add(rot + ": a escala não mudou (ficou 1:" + vista.Scale + "). O modelo de vista pode estar controlando"); continue; }
                        // Regeneration applies the new extents before each viewport is put back on
                        // its old centre.
                        if (vps.Count > 0) { doc.Regenerate(); foreach (var par in vps) par.Key.SetBoxCenter(par.Value); }
                    }
                    else
                    {
                        var p = vista.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION);
                        // A missing or read-only title parameter is an error, and nothing is
                        // written.
                        if (p == null || p.IsReadOnly) { r.Erros.Add(rot + ": o título não pode ser editado nesta vista"); continue; }
                        p.Set(s.Valor);
                    }
                    r.CamposGravados++;
                    // The confirmation key is added only on success, so SoOQueFalta keeps failed
                    // field lines pending.
                    r.ParametrosOk.Add(ResultadoAplicar.OkCampo(s.VistaId, s.Campo));
                }
                catch (Exception ex)
                {
                    // The view is read again here because the one from the try block is out of
                    // scope. For scale errors on a view with a template, a hint is appended.
                    var vista = doc.GetElement(ElementIdCompat.DeId(s.VistaId)) as View;
                    bool temTemplate = vista != null && vista.ViewTemplateId != ElementId.InvalidElementId;
                    r.Erros.Add(rot + ": " + ex.Message + (temTemplate && s.Campo == "escala" ? " (a vista usa modelo de vista)" : ""));
                }
            }
        }

        /// <summary>Grava o grupo do Navegador nas folhas novas com grupo e nas existentes cujo grupo mudou.</summary>
        private static void _Grupos(Document doc, EdicaoPranchas ed, Dictionary<string, ViewSheet> novas, ResultadoAplicar r)
        {
            // The id of the grouping parameter from the snapshot. -1 is treated as the Navigator
            // not grouping sheets by a parameter.
            long ag = ed.Retrato.ParamGrupoId;
            // Returns early when no row needs a group write: a new sheet with a non-empty group,
            // or an existing sheet whose group differs ignoring case.
            if (!ed.Pranchas.Any(p => !p.Apagada && (p.Nova ? p.Grupo.Length > 0 : !string.Equals(ed.Retrato.Folha(p.Chave)?.Grupo ?? "", p.Grupo, StringComparison.OrdinalIgnoreCase)))) return;
            foreach (var p in ed.Pranchas)
            {
                if (p.Apagada) continue;
                ViewSheet vs = null;
                // New sheets without a group, or whose creation failed, are skipped.
                if (p.Nova) { if (p.Grupo.Length == 0) continue; if (!novas.TryGetValue(p.Chave, out vs) || vs == null) continue; }
                else
                {
                    var f = ed.Retrato.Folha(p.Chave); if (f == null) continue;
                    // The comparison ignores case, so a change of letter case only does not write
                    // anything.
                    if (string.Equals(f.Grupo ?? "", p.Grupo, StringComparison.OrdinalIgnoreCase)) continue;
                    vs = doc.GetElement(ElementIdCompat.DeId(f.Id)) as ViewSheet; if (vs == null) continue;
                }
                string erro = null;
                // GrupoDoNavegador.Gravar reports failure through a returned message. A thrown
                // exception is turned into the same kind of message.
                try { erro = GrupoDoNavegador.Gravar(doc, vs, p.Grupo, ag, true); }
                catch (Exception ex) { erro = ex.Message; }
                if (string.IsNullOrEmpty(erro)) r.GruposGravados++; else r.Erros.Add("Grupo de " + p.Numero + ": " + erro);
            }
            // Groups were written, but they will not show while the Navigator has no grouping
            // parameter.
            if (ag == -1 && r.GruposGravados > 0) r.Avisos.Add("o Navegador do projeto não agrupa as folhas por parâmetro: os grupos não aparecem lá");
        }

        /// <summary>
        /// Descarta os avisos da transação para que nenhuma caixa de aviso apareça; as demais falhas seguem o tratamento normal.
        /// </summary>
        internal sealed class _SemAvisoModal : IFailuresPreprocessor
        {
            /// <summary>
            /// Every warning is deleted so no dialog appears. Errors are left untouched, and
            /// Continue hands them to Revit's normal handling.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                foreach (var fm in a.GetFailureMessages())
                    if (fm.GetSeverity() == FailureSeverity.Warning) a.DeleteWarning(fm);
                return FailureProcessingResult.Continue;
            }
        }

    }
}
