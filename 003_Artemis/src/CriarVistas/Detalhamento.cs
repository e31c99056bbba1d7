/*
 * Creates a set of named plan, dependent, section and 3D views for each area the user defines,
 * starting from the active floor plan and its level. Execute checks the active view, shows
 * MainWindow to collect areas, sub-areas and details, then builds every view inside one
 * transaction, routing each creation through Try so a single failure is recorded instead of
 * aborting the batch. 3D views and the element ids returned with them are collected during that
 * pass and hidden in a second transaction once the first commits. The names of created views and
 * any failure messages then feed a final summary dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    [Transaction(TransactionMode.Manual)]
    public class Detalhamento : IExternalCommand
    {
        public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
        {
            var uiDoc = data.Application.ActiveUIDocument;
            var doc = uiDoc.Document;
            var active = doc.ActiveView;
            // The command only proceeds from a ViewPlan; any other active view type ends with
            // Cancelled after a warning.
            var plan = active as ViewPlan;
            if (plan == null)
            {
                DialogoAviso.Alerta(null, "Abra uma planta baixa e execute o comando de novo.", "Esta vista não é uma planta baixa");
                return Result.Cancelled;
            }
            // The level comes from the plan's GenLevel and is reused below as the level id for new
            // plans and as the vertical reference for 3D boxes.
            var level = doc.GetElement(plan.GenLevel.Id) as Level;
            if (level == null)
            {
                DialogoAviso.Erro(null, "Abra uma planta baixa associada a um nível e tente de novo.", "Não foi possível identificar o nível da planta");
                return Result.Failed;
            }
            var win = new MainWindow(doc, uiDoc, level, active);
            win.ShowDialog();
            // Cancelled covers both closing the window without confirming and confirming with no
            // areas.
            if (!win.Criar || !win.Areas.Any()) return Result.Cancelled;
            // Each key pairs a view kind with the sanitary or hydraulic template looked up below,
            // so every template is resolved once per run rather than per view.
            var tid = new Dictionary<string, ElementId>
            {
                ["pe"] = ViewCreator.BuscarTemplate(doc, ArtemisConfig.TemplateEsgPrancha),
                ["ph"] = ViewCreator.BuscarTemplate(doc, ArtemisConfig.TemplateHidPrancha),
                ["ce"] = ViewCreator.BuscarTemplate(doc, ArtemisConfig.TemplateEsgCorte),
                ["ch"] = ViewCreator.BuscarTemplate(doc, ArtemisConfig.TemplateHidCorte),
                ["3e"] = ViewCreator.BuscarTemplate(doc, ArtemisConfig.TemplateEsg3D),
                ["3h"] = ViewCreator.BuscarTemplate(doc, ArtemisConfig.TemplateHid3D)
            };
            var criadas = new List<string>();
            var falhas = new List<string>();
            // Holds each created 3D view with the ids Criar3D returned for it; they are hidden
            // only after the creation transaction commits.
            var sbOcultar = new List<(View3D Vista, List<ElementId> Ids)>();
            // Exceptions inside Try are only recorded in falhas and do not roll this back; only an
            // exception escaping the loop undoes every view.
            using (var t = new Transaction(doc, "Criar Vistas por Área"))
            {
                t.Start();
                try
                {
                    foreach (var area in win.Areas)
                    {
                        ViewPlan pe = null, ph = null;
                        Try(() => { pe = ViewCreator.CriarPlanta(doc, area.Nome + " Sanitário", area.BB, area.Escala, tid["pe"], level.Id, null, doc.ActiveView, null, null, null, false, "planta"); criadas.Add("🗺 " + area.Nome + " Sanitário"); }, falhas);
                        Try(() => { ph = ViewCreator.CriarPlanta(doc, area.Nome + " Hidráulico", area.BB, area.Escala, tid["ph"], level.Id, null, doc.ActiveView, null, null, null, false, "planta"); criadas.Add("🗺 " + area.Nome + " Hidráulico"); }, falhas);
                        // Detail plans and everything beneath them are built only for areas with
                        // at least one sub-area.
                        if (area.Subs.Any())
                        {
                            ViewPlan pde = null, pdh = null;
                            Try(() => { pde = ViewCreator.CriarPlanta(doc, area.Nome + " Sanitário - Detalhes", area.BB, area.Escala, tid["pe"], level.Id, null, doc.ActiveView, null, null, null, false, "planta"); criadas.Add("🗺 " + area.Nome + " Sanitário - Detalhes"); }, falhas);
                            Try(() => { pdh = ViewCreator.CriarPlanta(doc, area.Nome + " Hidráulico - Detalhes", area.BB, area.Escala, tid["ph"], level.Id, null, doc.ActiveView, null, null, null, false, "planta"); criadas.Add("🗺 " + area.Nome + " Hidráulico - Detalhes"); }, falhas);
                            foreach (var sub in area.Subs)
                            {
                                // A dependent is attempted only when its parent detail plan was
                                // created; if pde failed, its sub-area dependents are skipped
                                // without a further failure entry.
                                if (pde != null) Try(() => { ViewCreator.CriarDependente(doc, pde, area.Nome + " - " + sub.Nome + " Sanitário", sub.BB, sub.Escala, null, null, null, null); criadas.Add("  📐 " + area.Nome + " - " + sub.Nome + " Sanitário"); }, falhas);
                                if (pdh != null) Try(() => { ViewCreator.CriarDependente(doc, pdh, area.Nome + " - " + sub.Nome + " Hidráulico", sub.BB, sub.Escala, null, null, null, null); criadas.Add("  📐 " + area.Nome + " - " + sub.Nome + " Hidráulico"); }, falhas);
                                foreach (var det in sub.Detalhes)
                                {
                                    if (det.Tipo == TipoDetalhe.Corte)
                                    {
                                        foreach (var (suf, tk) in new[] { ("Sanitário", tid["ce"]), ("Hidráulico", tid["ch"]) })
                                        {
                                            var tk2 = tk;
                                            Try(() => { ViewCreator.CriarCorte(doc, area.Nome + " - " + sub.Nome + " - " + det.Nome + " " + suf, det.BB, det.Escala, tk2, det.Direcao, null, null); criadas.Add("  ✂ " + area.Nome + " - " + sub.Nome + " - " + det.Nome + " " + suf); }, falhas);
                                        }
                                    }
                                    else if (det.Tipo == TipoDetalhe.Elevacao)
                                    {
                                        // Elevation details create nothing here but add a failure
                                        // line, so any such detail makes the final dialog a
                                        // warning.
                                        falhas.Add(det.Nome + ": elevacao so e criada pelo Criar Vistas; nada criado aqui.");
                                    }
                                    else
                                    {
                                        double elev = level.Elevation;
                                        // The 3D box keeps the detail's X and Y extent and spans
                                        // from M2Ft(0.5) below the level elevation to M2Ft(2.5)
                                        // above it; with a level at 0 the box runs from -M2Ft(0.5)
                                        // to M2Ft(2.5).
                                        var bb3 = new Autodesk.Revit.DB.BoundingBoxXYZ { Min = new Autodesk.Revit.DB.XYZ(det.BB.Min.X, det.BB.Min.Y, elev - ViewCreator.M2Ft(0.5)), Max = new Autodesk.Revit.DB.XYZ(det.BB.Max.X, det.BB.Max.Y, elev + ViewCreator.M2Ft(2.5)) };
                                        // Computed once per detail and shared by both the sanitary
                                        // and hydraulic 3D views.
                                        var cnt = ViewCreator.ContarPorLado(doc, active, det.BB);
                                        foreach (var (suf, tk) in new[] { ("Sanitário", tid["3e"]), ("Hidráulico", tid["3h"]) })
                                        {
                                            var tk2 = tk;
                                            Try(() =>
                                            {
                                                var (v3, ids) = ViewCreator.Criar3D(doc, area.Nome + " - " + sub.Nome + " - " + det.Nome + " " + suf,
                                                    bb3, det.Escala, tk2, cnt, null, null, null, null, false);
                                                // Both lists are appended only after Criar3D
                                                // returns, so a view that throws is neither hidden
                                                // later nor listed as created.
                                                sbOcultar.Add((v3, ids)); criadas.Add("  📦 " + area.Nome + " - " + sub.Nome + " - " + det.Nome + " " + suf);
                                            }, falhas);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    t.Commit();
                }
                catch (Exception ex)
                {
                    t.RollBack();
                    DialogoAviso.Erro(null, "Nenhuma vista foi criada: a operação foi desfeita. Tente de novo. Se o erro continuar, copie os detalhes abaixo e envie ao suporte do RaltaTix.", "Não foi possível criar as vistas", new OpcoesAviso { Detalhes = ex.Message });
                    return Result.Failed;
                }
            }
            // Hiding runs in its own transaction; the empty catch rolls back only the hiding,
            // leaving the already committed views in place.
            if (sbOcultar.Any())
            {
                using (var t = new Transaction(doc, "Ocultar Section Boxes"))
                {
                    t.Start();
                    try
                    {
                        foreach (var (vista, ids) in sbOcultar)
                        {
                            // Views with no returned ids are skipped so HideElements is never
                            // called with an empty list.
                            if (!ids.Any()) continue;
                            var idsL = new List<ElementId>(ids);
                            vista.HideElements(idsL);
                        }
                        t.Commit();
                    }
                    catch { t.RollBack(); }
                }
            }
            // Strips the leading icon from each created entry: "  📐 A - B Sanitário" trims to "📐 A
            // - B Sanitário", its first char is not a letter or digit and a space follows, so the
            // text after that space, "A - B Sanitário", is kept; null becomes "".
            var resumo = criadas.Select(cri =>
            {
                var partes = (cri ?? "").Trim();
                int sp = partes.IndexOf(' ');
                if (sp > 0 && !char.IsLetterOrDigit(partes[0])) partes = partes.Substring(sp + 1);
                return partes;
            }).ToList();
            var opcoes = new OpcoesAviso { Itens = resumo, MaxItens = 30 };
            // Title wording follows the count: 0 gives "Nenhuma vista criada", 1 gives "1 vista
            // criada", 5 gives "5 vistas criadas".
            string titulo = criadas.Count == 0 ? "Nenhuma vista criada"
                : criadas.Count == 1 ? "1 vista criada" : criadas.Count + " vistas criadas";
            if (falhas.Any())
            {
                // Only the first ten failure messages go into the details text.
                opcoes.Detalhes = string.Join("\n", falhas.Take(10));
                DialogoAviso.Alerta(null, "Parte das vistas não pôde ser criada. Veja o motivo em \"Mostrar detalhes\" e tente de novo.", titulo, opcoes);
            }
            else
            {
                DialogoAviso.Info(null, "As vistas já estão no Navegador de Projeto.", titulo, opcoes);
            }
            // Succeeded is returned even when some views failed; partial failure shows up only in
            // the warning dialog.
            return Result.Succeeded;
        }
        /// <summary>
        /// Runs one creation step and turns any exception into its message in erros, so the
        /// enclosing loop keeps going with the next view.
        /// </summary>
        private static void Try(System.Action acao, List<string> erros)
        {
            try { acao(); } catch (Exception ex) { erros.Add(ex.Message); }
        }
    }
}
