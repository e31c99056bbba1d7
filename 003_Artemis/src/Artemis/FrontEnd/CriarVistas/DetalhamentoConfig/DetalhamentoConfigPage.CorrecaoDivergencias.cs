/*
 * Batch-corrects differences between Revit views and their preferences in three groups: scale
 * ("escala"), view template ("modelo") and the remaining group, handled as range ("faixa").
 * _CorrigirDivergencias removes duplicate items per view and group and sets aside those that
 * cannot be corrected. It gets a per-view scale plan from _PlanejarCorrecaoEscala, either changing
 * the parent view once or recreating the dependent, and asks the user before any recreation. It
 * then applies each correction and counts successes, failures and declined recreations. Afterwards
 * it refreshes the list, revalidates through OnRevalidarDivergencia, redraws the preview if its
 * image may have changed, and shows a summary.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        // ---------- corrigir em lote (D-336) ----------

        private void _CorrigirDivergencias(System.Collections.Generic.IList<global::CriarVistas.DivergenciaVista> itens)
        {
            // Empty input or no document returns at once, without even a revalidation.
            if (itens == null || itens.Count == 0 || _doc == null) return;
            // uma correcao por vez
            if (_corrigindoDivergencias) return;

            // erros holds failed items with their message, avisos collects warnings passed down to
            // the helpers, and nope holds the items that cannot be corrected, each with its
            // reason.
            var erros = new System.Collections.Generic.List<string>();
            var avisos = new System.Collections.Generic.List<string>();
            var nope = new System.Collections.Generic.List<string>();  // nao corrigiveis, com o motivo
            // corrigidos counts successful groups; naoRecriadas counts scale items the user chose
            // not to recreate, which count neither as success nor as failure.
            int corrigidos = 0;
            int naoRecriadas = 0;
            // Elapsed time is used only in the log line.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            _corrigindoDivergencias = true;
            // editouAPrevia turns true when a correction may have changed the preview view's
            // image; cancelou is set when the recreate dialog is closed.
            bool editouAPrevia = false;
            bool cancelou = false;
            // Both lists below key items by view Id plus group and keep the first per key, so two
            // scale items on one view give a single line or a single correction. The OrderBy on
            // alvos gives non-scale items key 0 and scale items key 1, and it is stable, so input
            // order holds within each bucket.
            try
            {
                // o que nao da para corrigir: um por vista e grupo, com o motivo
                foreach (var a in itens
                    .Where(x => !global::CriarVistas.DivergenciaPreferencias.Corrigivel(x))
                    .GroupBy(x => x.Id + "|" + global::CriarVistas.DivergenciaPreferencias.GrupoDoItem(x.Item))
                    .Select(g => g.First()))
                    nope.Add("“" + a.Vista + "” — " + a.Item + ": " + global::CriarVistas.DivergenciaPreferencias.MotivoNaoCorrigivel(a));

                // A ORDEM por ITEM importa: escala vem SEMPRE por ultimo. Trocar a escala
                // pode recriar a vista, e isso joga fora qualquer edicao feita antes
                // dela (modelo, faixa) naquela vista.
                var alvos = itens
                    .Where(global::CriarVistas.DivergenciaPreferencias.Corrigivel)
                    .GroupBy(x => x.Id + "|" + global::CriarVistas.DivergenciaPreferencias.GrupoDoItem(x.Item))
                    .Select(g => g.First())
                    .OrderBy(d => global::CriarVistas.DivergenciaPreferencias.GrupoDoItem(d.Item) == "escala" ? 1 : 0)
                    .ToList();

                // Optional map from the ObterNiveisTopo callback, passed only to the range
                // correction; if the callback throws, it stays null.
                System.Collections.Generic.IDictionary<long, long>? niveisTopo = null;
                try
                {
                    if (ObterNiveisTopo != null) niveisTopo = ObterNiveisTopo();
                }
                catch { niveisTopo = null; }

                // The scale plan is built from the scale items before anything is written, so the
                // counts in the dialog reflect the document before the batch.
                var plano = _PlanejarCorrecaoEscala(alvos.Where(d => global::CriarVistas.DivergenciaPreferencias.GrupoDoItem(d.Item) == "escala").ToList());

                // recriar sub-areas so com a permissao do usuario
                bool recriarSubareas = false;
                // The dialog appears only when at least one dependent would be recreated;
                // otherwise no plan entry has the Recriar mode and recriarSubareas is never read.
                if (plano.Recriar > 0)
                {
                    // Three-way choice owned by the window hosting the divergence panel: Sim
                    // recreates, Nao leaves those views alone, and Cancelar (X or Esc) aborts the
                    // whole batch.
                    var esc = DialogHelper.Perguntar3("Corrigir escala",
                        global::CriarVistas.CorrecaoEscalaCV.MensagemRecriar(plano.Recriar, plano.RecriarEmPrancha > 0),
                        "Recriar", "Não recriar", null, true, false,
                        System.Windows.Window.GetWindow(_hostDivergencia));
                    global::CriarVistas.DiagVistas.Log("Revisar/D-336 corrigir: " + plano.Recriar + " dependente(s) so recriando (" + plano.RecriarEmPrancha + " em prancha) - escolha " + esc);
                    // o usuario pode cancelar com X ou Esc - entao nada do lote e feito
                    if (esc == DialogHelper.Escolha3.Cancelar)
                        cancelou = true;
                    // Any answer other than Sim, including Cancelar, leaves recreation off.
                    recriarSubareas = esc == DialogHelper.Escolha3.Sim;
                }
                // Re-sorts with _OrdemNoLaco: non-scale items get 0, scale items without a plan
                // get 2, and planned scale items get the value from OrdemDoModo. Ties keep their
                // previous order, because OrderBy is stable.
                alvos = alvos.OrderBy(d => _OrdemNoLaco(d, plano, "escala")).ToList();

                // IdMae -> resultado da troca de escala JA feita nesta passada: a segunda
                // vista da mesma mae toma o mesmo resultado, sem trocar de novo.
                var cacheEscalaMae = new System.Collections.Generic.Dictionary<long, string?>();

                // On cancel the loop runs over an empty list, so nothing is written, but the
                // summary log below still runs.
                foreach (var d in cancelou ? new System.Collections.Generic.List<global::CriarVistas.DivergenciaVista>() : alvos)
                {
                    var grupo = global::CriarVistas.DivergenciaPreferencias.GrupoDoItem(d.Item);
                    string? erroItem = null;
                    // largado marks an item the user declined to recreate; it skips both counters
                    // further down.
                    bool largado = false;
                    try
                    {
                        // The view is looked up again by Id; a deleted view becomes an item error
                        // instead of an exception.
                        var v = _doc.GetElement(ElementIdCompat.DeId(d.Id)) as View;
                        if (v == null)
                        {
                            erroItem = "a vista não existe mais";
                        }
                        else
                        {
                            // a foto 3D da vista do preview pode ter mudado no Revit
                            try
                            {
                                // Marks the preview as touched when this item's view is the one
                                // being previewed; reading an Id from an invalid element may
                                // throw, so the check is wrapped.
                                editouAPrevia |= _vistaPreviewAtual != null && ElementIdCompat.ValorId(_vistaPreviewAtual.Id) == d.Id;
                            }
                            catch { }

                            if (grupo == "escala")
                            {
                                // Target scale parsed from the preference text; only the per-view
                                // paths use it, while the parent path uses the scale stored in the
                                // plan.
                                var esc = global::CriarVistas.DivergenciaPreferencias.EscalaDoTexto(d.NasPreferencias);
                                if (plano.PorVista.TryGetValue(d.Id, out var pm))
                                {
                                    // In the NaMae mode, TryGetValue fills erroItem from the
                                    // cache. A second dependent of the same parent therefore gets
                                    // the same null (success) or the same message, and it is
                                    // counted again.
                                    if (pm.Modo == global::CriarVistas.ModoEscalaMaeCV.NaMae)
                                    {
                                        // uma vez por mae: a segunda vista cai no que ja foi feito
                                        if (!cacheEscalaMae.TryGetValue(pm.IdMae, out erroItem))
                                        {
                                            // The result is cached even when it is an error, so a
                                            // failed parent is not retried for its other
                                            // dependents.
                                            erroItem = _TrocarEscalaDaMae(pm, avisos);
                                            cacheEscalaMae[pm.IdMae] = erroItem;
                                            // a troca mexe nas fotos de todas as vistas da mesma mae
                                            if (erroItem == null) editouAPrevia |= _InvalidarPreviasDaMesmaMae(v);
                                        }
                                    }
                                    else if (pm.Modo == global::CriarVistas.ModoEscalaMaeCV.Recriar)
                                    {
                                        // Recreating the dependent happens only when the user
                                        // chose Sim in the dialog.
                                        if (recriarSubareas)
                                        {
                                            erroItem = _TrocarEscalaDaVista(v, esc, true);
                                        }
                                        else
                                        {
                                            // sem permissao de recriar: nao e falha, e nao e sucesso
                                            largado = true;
                                            naoRecriadas++;
                                            // Recorded as a warning carrying the plan's reason,
                                            // not as an error.
                                            avisos.Add("“" + d.Vista + "”: escala não corrigida (não recriar) - " + pm.Motivo);
                                        }
                                    }
                                    else
                                    {
                                        // Any other mode, such as Erro, turns the plan's reason
                                        // into this item's error.
                                        erroItem = pm.Motivo;
                                    }
                                }
                                else
                                {
                                    // sem plano e sub-area: nunca muda a escala da mae
                                    if (_EhDependente(v)) erroItem = "não consegui ler a vista-mãe desta sub-área";
                                    else erroItem = _TrocarEscalaDaVista(v, esc, true);
                                }
                            }
                            else if (grupo == "modelo")
                            {
                                // Returns null on success or a message; it writes in its own
                                // transaction.
                                erroItem = _CorrigirModeloDaVista(v, d.NasPreferencias);
                            }
                            else
                            {
                                // faixa
                                erroItem = global::CriarVistas.DivergenciaPreferenciasRevit.CorrigirFaixa(_doc, v, niveisTopo, avisos);
                                // A successful range change can affect the images of every view
                                // with the same parent, so all of them are invalidated.
                                if (erroItem == null)
                                    editouAPrevia |= _InvalidarPreviasDaMesmaMae(v);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception fails only this item; the loop goes on with the next one.
                        erroItem = ex.Message;
                    }

                    // nao corrigida por escolha do usuario: conta aparte
                    if (largado) continue;

                    // Counts are per deduplicated group, so a view with one scale item and one
                    // template item can add up to two.
                    if (erroItem == null)
                    {
                        corrigidos++;
                    }
                    else
                    {
                        erros.Add("“" + d.Vista + "” — " + d.Item + ": " + erroItem);
                    }
                }

                // Logging failures are swallowed; each detail list is capped at 40 lines.
                try
                {
                    // The denominator is alvos.Count even after a cancel, when nothing was tried.
                    global::CriarVistas.DiagVistas.Log("Revisar/D-336 corrigir: " + (cancelou ? "CANCELADO no aviso de recriar (nada escrito), " : "") + corrigidos + " de " + alvos.Count + " grupo(s) corrigido(s), " + erros.Count + " falha(s), " + naoRecriadas + " nao recriada(s), " + nope.Count + " sem o que aplicar, " + avisos.Count + " aviso(s) em " + sw.ElapsedMilliseconds + " ms");
                    foreach (var e in erros.Take(40))
                        global::CriarVistas.DiagVistas.Log("  [D-336] falhou: " + e);
                    foreach (var e in nope.Take(40))
                        global::CriarVistas.DiagVistas.Log("  [D-336] sem o que aplicar: " + e);
                    foreach (var a in avisos.Take(40))
                        global::CriarVistas.DiagVistas.Log("  [D-336] aviso: " + a);
                }
                catch { }
            }
            finally
            {
                // Always cleared, so a later batch can start even after an exception.
                _corrigindoDivergencias = false;
            }

            // After a cancel nothing was written, so the list is not refreshed and the preview is
            // not redrawn.
            if (cancelou)
            {
                // cancelou: nada foi escrito, so revalida
                _RevalidarDivergencia();
                return;
            }
            // Refresh first, so the revalidation below sees the views as they are now.
            try { _PopularListaVistas(); } catch { }
            _RevalidarDivergencia();

            // a foto 3D da vista do preview tem de refazer
            if (editouAPrevia)
            {
                try
                {
                    // The preview is redrawn only if its view still exists; recreation may have
                    // removed it.
                    if (_vistaPreviewAtual != null && _vistaPreviewAtual.IsValidObject)
                        _MostrarPreviewVista(_vistaPreviewAtual);
                }
                catch { }
            }

            // The summary appears only when there are failures or non-correctable items; a clean
            // run, or one with only declined recreations, shows nothing.
            if (erros.Count > 0 || nope.Count > 0)
            {
                var linhas = new List<string>();
                if (corrigidos > 0) linhas.Add(corrigidos + (corrigidos == 1 ? " correção aplicada." : " correções aplicadas."));
                // Shows up to 12 errors; with 15 it lists 12 and adds "… e mais 3". The
                // non-correctable list stops at 8.
                if (erros.Count > 0)
                    linhas.Add("Não deu para corrigir:\n\n" + string.Join("\n", erros.Take(12)) + (erros.Count > 12 ? "\n… e mais " + (erros.Count - 12) : ""));
                if (nope.Count > 0)
                    linhas.Add("Sem o que aplicar:\n\n" + string.Join("\n", nope.Take(8)) + (nope.Count > 8 ? "\n… e mais " + (nope.Count - 8) : ""));
                // The dialog has no owner window; the third argument depends on whether there were
                // real failures.
                DialogHelper.Aviso("RaltaTix",
                    string.Join("\n\n", linhas), erros.Count > 0, (System.Windows.Window?)null);
            }
        }

        /// <summary>
        /// Ordem CANONICA de uma vista no lote.
        /// </summary>
        private static int _OrdemNoLaco(global::CriarVistas.DivergenciaVista d, PlanoCorrecaoEscala plano, string grupoEscala)
        {
            // Null items and non-scale items get 0, so they stay ahead of any scale item that gets
            // a positive value.
            if (d == null || global::CriarVistas.DivergenciaPreferencias.GrupoDoItem(d.Item) != grupoEscala) return 0;
            // A scale item without a plan entry gets 2; in the loop it goes to the path that
            // either errors for a dependent or changes the view's own scale.
            if (plano == null || !plano.PorVista.TryGetValue(d.Id, out var p) || p == null)
                return 2;   // sem plano: a regra decide na hora
            return global::CriarVistas.CorrecaoEscalaCV.OrdemDoModo(p.Modo);
        }

        /// <summary>
        /// A view counts as dependent when its primary view Id is valid.
        /// </summary>
        private static bool _EhDependente(View v)
        {
            try
            {
                var primId = v.GetPrimaryViewId();
                return primId != null && primId != ElementId.InvalidElementId;
            }
            catch { return true; }   // em duvida: nao mexer
        }

        /// <summary>
        /// Plano de correcao de escala do cartao: uma decisao por dependente, tudo numa
        /// passada so - o que esta em prancha, o que da para trocar na MAE, e
        /// quanto vai ser recriado (aviso do usuario).
        /// </summary>
        private PlanoCorrecaoEscala _PlanejarCorrecaoEscala(System.Collections.Generic.List<global::CriarVistas.DivergenciaVista> escalas, bool levarIrmasDoCartao = true, string rotulo = "Revisar/D-336 escala")
        {
            // An empty plan sends every scale item down the no-plan path in the loop.
            var plano = new PlanoCorrecaoEscala();
            if (escalas == null || escalas.Count == 0 || _doc == null) return plano;

            // Id da vista-mae -> { Id da dependente -> escala do texto }
            var poMae = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.Dictionary<long, int>>();
            // Only dependent views enter poMae; parent views, missing views and unreadable views
            // are skipped and get no plan entry.
            foreach (var a in escalas)
            {
                View? v = null;
                try { v = _doc.GetElement(ElementIdCompat.DeId(a.Id)) as View; } catch { }
                if (v == null) continue;
                ElementId primId = ElementId.InvalidElementId;
                try { primId = v.GetPrimaryViewId(); } catch { continue; }   // falhou: nao mexo
                if (primId == null || primId == ElementId.InvalidElementId) continue;  // e mae
                long idMae = ElementIdCompat.ValorId(primId);
                if (!poMae.TryGetValue(idMae, out var cfgs)) poMae[idMae] = cfgs = new System.Collections.Generic.Dictionary<long, int>();
                // Each dependent is keyed by Id under its parent, with the target scale parsed
                // from the preference text.
                cfgs[a.Id] = global::CriarVistas.DivergenciaPreferencias.EscalaDoTexto(a.NasPreferencias);
            }
            // No dependents in the batch means there is nothing to plan per parent.
            if (poMae.Count == 0) return plano;

            List<global::CriarVistas.VistaExistenteCV>? viewsPlano = null;
            try
            {
                // If reading the document fails, viewsPlano stays null, so planoMae is null and no
                // key is built for the name reservation.
                viewsPlano = global::CriarVistas.IdentidadeVistaRevitCV.LerDocumento(_doc, true);
            }
            catch (Exception exPlan) { global::CriarVistas.DiagVistas.Erro("_PlanejarCorrecaoEscala/LerDocumento", exPlan); }

            // vistas que hoje estao em prancha
            var emPrancha = new HashSet<long>();
            try
            {
                // The Ids of views placed on sheets are gathered through their viewports, to flag
                // recreations on sheets and parents already placed.
                foreach (var vp in new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Viewport)).Cast<Autodesk.Revit.DB.Viewport>())
                    emPrancha.Add(ElementIdCompat.ValorId(vp.ViewId));
            }
            catch (Exception exPr) { global::CriarVistas.DiagVistas.Erro("_PlanejarCorrecaoEscala/pranchas", exPr); }

            // Dependentes DO CARTAO tambem entram na conta - nao so as marcadas: mudar a
            // escala da mae arrasta TODAS as suas dependentes.
            var irmasCartao = new System.Collections.Generic.Dictionary<long, int>();
            // Correctable scale items from the current card that were not marked are gathered too,
            // because changing a parent's scale also changes its other dependents.
            try
            {
                if (levarIrmasDoCartao && _resultadoNoCartao != null)
                    foreach (var d in _resultadoNoCartao.Itens)
                        if (d != null && global::CriarVistas.DivergenciaPreferencias.GrupoDoItem(d.Item) == "escala"
                            && global::CriarVistas.DivergenciaPreferencias.Corrigivel(d))
                            irmasCartao[d.Id] = global::CriarVistas.DivergenciaPreferencias.EscalaDoTexto(d.NasPreferencias);
            }
            catch { }

            // um nome de vista so, dentro de um lote
            var nomesReservados = new HashSet<string>(StringComparer.Ordinal);

            // -1 when there is no active view, so no dependent matches it.
            long idAtiva = -1L;
            try
            {
                if (_doc.ActiveView != null)
                    idAtiva = ElementIdCompat.ValorId(_doc.ActiveView.Id);
            }
            catch { }

            // One decision per parent view; every marked dependent under it then receives a plan
            // derived from that decision.
            foreach (var kv in poMae)
            {
                long idMae = kv.Key;
                var marcadas = kv.Value;
                global::CriarVistas.PlanoEscalaMaeCV pm;
                string nomeMae = "?";
                // -1 in the log means the parent could not be read.
                int totalDependentes = -1;
                int nMarcadas = marcadas.Count;
                int nIrmas = 0;
                // The key list is copied before LevarIrmasDoCartao receives marcadas, so the
                // per-view loop below covers exactly the views that came in the batch.
                var idsMarcadas = new System.Collections.Generic.List<long>(marcadas.Keys);
                try
                {
                    // A parent that is not a ViewPlan, or that is missing, becomes an Erro plan
                    // for all its marked dependents.
                    var mae = _doc.GetElement(ElementIdCompat.DeId(idMae)) as ViewPlan;
                    if (mae == null)
                    {
                        pm = new global::CriarVistas.PlanoEscalaMaeCV { Modo = global::CriarVistas.ModoEscalaMaeCV.Erro, Motivo = "a vista-mãe não foi encontrada" };
                    }
                    else
                    {
                        nomeMae = mae.Name;
                        var dependentes = new System.Collections.Generic.List<long>();
                        foreach (ElementId idDep in mae.GetDependentViewIds())
                            dependentes.Add(ElementIdCompat.ValorId(idDep));
                        totalDependentes = dependentes.Count;
                        nIrmas = global::CriarVistas.CorrecaoEscalaCV.LevarIrmasDoCartao(dependentes, marcadas, irmasCartao);

                        var marca = Artemis.Shared.MarcadorVistaRaltaTix.Ler(mae);
                        // The parent counts as one only when its marker's Papel, trimmed, equals
                        // "mae" in any case.
                        bool ehMae = marca != null && string.Equals((marca.Papel ?? "").Trim(), "mae", StringComparison.OrdinalIgnoreCase);
                        // Takes one target scale from marcadas, the first enumerated; when it is 0
                        // or the document read failed, planoMae is null.
                        int escala = marcadas.Values.FirstOrDefault();
                        var planoMae = viewsPlano != null && escala > 0 ? global::CriarVistas.IdentidadeVistaCV.PlanejarMaeDaEscala(viewsPlano, idMae, escala) : null;
                        pm = global::CriarVistas.CorrecaoEscalaCV.PlanejarNaMae(idMae, dependentes, marcadas, ehMae, emPrancha.Contains(idMae), planoMae);

                        // For a change on the parent, its target name is reserved in
                        // nomesReservados, so two parents in one batch are not given the same
                        // name. The key stays empty when the parent has no marker.
                        if (pm.Modo == global::CriarVistas.ModoEscalaMaeCV.NaMae)
                        {
                            string chave = "";
                            var existente = viewsPlano != null ? viewsPlano.FirstOrDefault(x => x != null && x.Id == idMae) : null;
                            if (existente != null && existente.TemMarca)
                                chave = global::CriarVistas.IdentidadeVistaCV.Chave(existente.Papel, existente.NivelUniqueId, existente.Pavimento, existente.Area, existente.Sub, existente.Detalhe, existente.Disciplina, pm.Escala);
                            global::CriarVistas.CorrecaoEscalaCV.ReservarAlvo(nomesReservados, pm, chave, pm.NovoNome ?? nomeMae);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure to read the parent becomes an Erro plan with the exception
                    // message.
                    pm = new global::CriarVistas.PlanoEscalaMaeCV { Modo = global::CriarVistas.ModoEscalaMaeCV.Erro, Motivo = "não consegui ler a vista-mãe (" + ex.Message + ")" };
                }
                // IdMae is set on every outcome, since the loop's per-parent cache is keyed by it.
                pm.IdMae = idMae;

                foreach (long idDep in idsMarcadas)
                {
                    // The second argument tells PlanoDaVista whether this dependent is the active
                    // view.
                    var pv = global::CriarVistas.CorrecaoEscalaCV.PlanoDaVista(pm, idDep == idAtiva);
                    plano.PorVista[idDep] = pv;
                    // Counts views to recreate and how many of them are on sheets. For example, 3
                    // recreations with 1 on a sheet gives Recriar = 3 and RecriarEmPrancha = 1,
                    // both used in the dialog.
                    if (pv.Modo == global::CriarVistas.ModoEscalaMaeCV.Recriar)
                    {
                        plano.Recriar++;
                        if (emPrancha.Contains(idDep)) plano.RecriarEmPrancha++;
                    }
                }

                try
                {
                    global::CriarVistas.DiagVistas.Log(rotulo + ": mae " + idMae + " \"" + nomeMae + "\" (" + nMarcadas + " de " + totalDependentes + " dependente(s) no lote"
                        + (nIrmas > 0 ? " + " + nIrmas + " irma(s) do cartao junto" : "") + ") -> " + pm.Modo
                        + (pm.Modo == global::CriarVistas.ModoEscalaMaeCV.NaMae
                            ? " 1:" + pm.Escala + (pm.NovoNome != null ? " como \"" + pm.NovoNome + "\"" : "") + " (nada recriado)"
                            : " - " + pm.Motivo));
                }
                catch { }
            }
            return plano;
        }

        private string? _TrocarEscalaDaMae(global::CriarVistas.PlanoEscalaMaeCV pm, System.Collections.Generic.List<string> avisos)
        {
            // Returns null on success or a message; the message is logged and also cached by the
            // caller for sibling dependents.
            if (pm == null) return "sem plano";
            ViewPlan? mae = null;
            try { mae = _doc.GetElement(ElementIdCompat.DeId(pm.IdMae)) as ViewPlan; } catch { }
            // The parent is read again because the document may have changed since planning.
            if (mae == null) return "a vista-mãe não existe mais";
            string nome = "";
            try { nome = mae.Name; } catch { }
            // Applies the scale and optional new name from the plan; warnings go to the shared
            // avisos list.
            string? erro = TrocarEscalaDaMaeNucleo(mae, pm.Escala, pm.NovoNome, _doc, avisos);
            global::CriarVistas.DiagVistas.Log("Revisar/D-336 escala NA MAE: \"" + nome + "\" -> 1:" + pm.Escala
                + (pm.NovoNome != null ? " como \"" + pm.NovoNome + "\"" : "")
                + (erro == null ? " - feito, nenhuma vista recriada" : " - FALHOU: " + erro));
            return erro;
        }

        /// <summary>
        /// Invalida as fotos da vista e das vistas da mesma mae. Devolve true se a vista
        /// do preview estava entre elas.
        /// </summary>
        private bool _InvalidarPreviasDaMesmaMae(View v)
        {
            // Returns true only if the preview view is among the invalidated ones, so the caller
            // knows to redraw it.
            bool atingiuPreview = false;
            if (v == null) return false;
            try
            {
                // Id da vista -> Id da mae (-1 se nao for dependente)
                var maeDe = new System.Collections.Generic.Dictionary<long, long>();
                // Maps each valid available view to its parent Id, or -1 when it is not a
                // dependent; views that throw are skipped.
                foreach (var f in _vistasDisponiveis ?? new List<View>())
                {
                    try
                    {
                        if (f == null || !f.IsValidObject) continue;
                        var prim = f.GetPrimaryViewId();
                        maeDe[ElementIdCompat.ValorId(f.Id)] = prim != null && prim != ElementId.InvalidElementId ? ElementIdCompat.ValorId(prim) : -1L;
                    }
                    catch { }
                }
                long id = ElementIdCompat.ValorId(v.Id);
                // The edited view is added even when it is not in the available list, so MesmaMae
                // can always place it.
                if (!maeDe.ContainsKey(id))
                {
                    long idMae = -1L;
                    try
                    {
                        var prim = v.GetPrimaryViewId();
                        if (prim != null && prim != ElementId.InvalidElementId)
                            idMae = ElementIdCompat.ValorId(prim);
                    }
                    catch { }
                    maeDe[id] = idMae;
                }
                long idPreview = -1L;
                try
                {
                    if (_vistaPreviewAtual != null)
                        idPreview = ElementIdCompat.ValorId(_vistaPreviewAtual.Id);
                }
                catch { }
                // For each Id MesmaMae returns, both the thumbnail cache and the 3D cache entries
                // are cleared.
                foreach (long k in global::CriarVistas.CorrecaoEscalaCV.MesmaMae(maeDe, id))
                {
                    _InvalidarCacheThumbnailId(k);
                    if (_cache3D != null) _cache3D.Invalidar(k);
                    if (k == idPreview) atingiuPreview = true;
                }
            }
            catch (Exception ex)
            {
                // On failure only the edited view's thumbnail is cleared, and the result reflects
                // only what was reached before the error.
                global::CriarVistas.DiagVistas.Erro("_InvalidarPreviasDaMesmaMae", ex);
                try { _InvalidarCacheThumbnail(v); } catch { }
            }
            return atingiuPreview;
        }

        private string? _CorrigirModeloDaVista(View v, string nomeModelo)
        {
            // A blank name or the "(sem cadastro)" entry means the preferences have no template
            // for this view type.
            string alvo = (nomeModelo ?? "").Trim();
            if (alvo.Length == 0 || alvo == "(sem cadastro)")
                return "as Preferências não têm modelo para este tipo de vista";
            // Matches available templates by trimmed name, ignoring case; the first match wins and
            // a name that throws counts as no match.
            var modelo = (_templatesDisponiveis ?? new List<View>()).FirstOrDefault(x =>
            {
                try { return string.Equals((x.Name ?? "").Trim(), alvo, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
            if (modelo == null) return "o modelo “" + alvo + "” não está no projeto";
            // The transaction is not wrapped, so a failure reaches the caller's catch and becomes
            // that item's error.
            using (var t = new Transaction(_doc, "RaltaTix — Modelo de Vista"))
            {
                t.Start();
                v.ViewTemplateId = modelo.Id;
                // Regenerates before commit, so the template's effect is applied within the same
                // transaction.
                _doc.Regenerate();
                t.Commit();
            }
            // Both cached images of this view are cleared after the change.
            _InvalidarCacheThumbnail(v);
            try
            {
                if (_cache3D != null) _cache3D.Invalidar(ElementIdCompat.ValorId(v.Id));
            }
            catch { }
            return null;
        }

        private void _MarcarEditada(long id, string grupo)
        {
            try
            {
                // Only positive Ids are reported, and only when the callback is set; callback
                // errors are logged and do not propagate.
                if (id > 0 && OnVistaEditadaNaRevisao != null)
                    OnVistaEditadaNaRevisao(id, grupo);
            }
            catch (Exception ex)
            {
                try { global::CriarVistas.DiagVistas.Erro("_MarcarEditada", ex); } catch { }
            }
        }

        private void _RevalidarDivergencia()
        {
            // Without the callback there is nothing to revalidate.
            if (OnRevalidarDivergencia == null) return;
            try
            {
                // Only valid views are sent; views deleted or recreated during the batch drop out.
                var ids = new System.Collections.Generic.List<ElementId>();
                foreach (var vista in _vistasDisponiveis ?? new List<View>())
                {
                    try
                    {
                        if (vista != null && vista.IsValidObject)
                            ids.Add(vista.Id);
                    }
                    catch { }
                }
                OnRevalidarDivergencia(ids);
            }
            catch (Exception ex)
            {
                try { global::CriarVistas.DiagVistas.Erro("_RevalidarDivergencia", ex); } catch { }
            }
        }
    }
}
