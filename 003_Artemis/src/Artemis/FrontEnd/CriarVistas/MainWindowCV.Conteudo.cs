/*
 * Switches the window's main content area between four named sections: splash, configuration,
 * detailing and sheets. The area is cleared first and the chosen page's content is then added. The
 * configuration and sheets pages are created once and reused, while the splash and detailing pages
 * are rebuilt on every visit. Configuration and detailing pages get callbacks that hide the window
 * and show it again as a modal dialog. If the detailing or sheets page fails to build, the
 * exception text is shown in place of the page.
 */
using Artemis.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.CriarVistas.Splash;
using Artemis.FrontEnd.CriarVistas.Configuracao;
using Artemis.FrontEnd.CriarVistas.DetalhamentoConfig;
using Artemis.FrontEnd.CriarVistas.Pranchas;

namespace Artemis.FrontEnd.CriarVistas {
    public partial class MainWindowCV {

        /// <summary>
        /// An unrecognised section name leaves the area empty, because the children are cleared
        /// before the switch and no default case adds anything; a null content area makes the call
        /// do nothing at all.
        /// </summary>
        private void _CarregarConteudo(string secao) {
            if (_conteudoPrincipal == null) return;
            this._conteudoPrincipal.Children.Clear();

            switch (secao) {

                case "Splash":
                    // A fresh splash page is built on each visit, given the current compact flag
                    // and a callback that expands the window to full size.
                    _splashPage = new SplashPageCV(() => _ExpandToFull(), _isCompact);
                    _conteudoPrincipal.Children.Add(_splashPage.GetContent());
                    return;

                case "Configuracao":
                    // The page and its callbacks are set up only on the first visit, so restoring
                    // the saved area, sub and detail checks and the top levels also happens at
                    // most once per page instance.
                    if (_configuracaoPage == null) {
                        _configuracaoPage = new ConfiguracaoPage(_doc, _uidoc);
                        _configuracaoPage.OnHideWindow = () => _window.Hide();
                        try {
                            // When the window has neither a WPF owner nor a native owner handle,
                            // the current process's main window handle becomes its owner before
                            // ShowDialog can be used; any failure here is ignored and setup
                            // continues.
                            var helper = new System.Windows.Interop.WindowInteropHelper(_window);
                            if (_window.Owner == null && helper.Owner == IntPtr.Zero) {
                                helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                            }
                        } catch { }
                        _configuracaoPage.OnShowWindow = () => _window.ShowDialog();
                        // Suspending stores the state of the currently captured level under its id
                        // and name, and does nothing when no level has been captured.
                        _configuracaoPage.OnSuspender = () => {
                            if (_nivelCapturado != null) {
                                _CapturarEstadoNivel(_nivelCapturado.Id.ValorId(), _nivelCapturado.Name);
                            }
                        };
                        _configuracaoPage.OnMigrarPavimento = () => _MigrarParaOutroPavimento();
                        _configuracaoPage.OnEditarDisciplina =nome => _AbrirPreferenciasDisciplina(nome);
                        _AplicarMinutagem();
                        if (_areasRestaurar != null) {
                            _configuracaoPage.RestaurarEstado(_areasRestaurar,
                                _checksAreaRest, _checksSubRest, _checksDetRest);
                            _configuracaoPage.RestaurarNiveisTopo(_NiveisTopoDosEstados());
                        }
                    } else if (_checksMudaramNaRevisar) {
                        // On later visits the page keeps its existing instance and reloads its
                        // checks only when the review step flagged changes; a reload error is
                        // logged and the page is still shown.
                        try { _configuracaoPage.RecarregarChecks(); }
                        catch (System.Exception ex) { global::CriarVistas.DiagVistas.Erro("RecarregarChecks", ex); }
                    }
                    // The flag is reset on every visit, including the first, so a change already
                    // handled is not reloaded on the next switch.
                    _checksMudaramNaRevisar = false;
                    _conteudoPrincipal.Children.Add(_configuracaoPage.GetContent());
                    return;

                case "Detalhamento":
                    try {
                        // The pending restore state is read and cleared together, so it reaches
                        // only this one page build and later visits start without it.
                        var estRev = RevisarRestaurar; RevisarRestaurar = null;
                        // The captured level's state is stored before the review views are
                        // gathered and passed to the new page.
                        if (_nivelCapturado != null)
                            _CapturarEstadoNivel(_nivelCapturado.Id.ValorId(), _nivelCapturado.Name);
                        var vistasRev = _VistasDaRevisao();
                        _detalhamentoConfigPage = new DetalhamentoConfigPage(_doc, _uidoc, vistasRev, HierarquiaVistas, estRev, _IdsRiscadosRevisao, _MarcarStatusDaVista);
                        // Logs how many views are struck in the review and how many of those exist
                        // only in the review; a failure while logging is ignored.
                        try { var idsR = _IdsRiscadosRevisao();
                            global::CriarVistas.DiagVistas.Log("Revisar: " + idsR.Count + " riscada(s) (" + (RiscadasSemOrigem?.Count ?? 0) + " so na Revisar) — NENHUMA apagada ate o Concluir"); }
                        catch { }
                        _detalhamentoConfigPage.OnHideWindow = () => _window.Hide();
                        try {
                            var helper = new System.Windows.Interop.WindowInteropHelper(_window);
                            if (_window.Owner == null && helper.Owner == IntPtr.Zero) {
                                helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                            }
                        } catch { }
                        _detalhamentoConfigPage.OnShowWindow = () => _window.ShowDialog();
                        _detalhamentoConfigPage.OnEntrarPalete = EntrarPalete;
                        _detalhamentoConfigPage.OnSairPalete = SairPalete;
                        _detalhamentoConfigPage.OnVistaRecriada = _AoRecriarVista;
                        // O aviso "Vista divergente do original" e RECALCULADO depois de cada
                        // criar/refazer — a categoria do grupo visivo (aba Visibilidade) muda o
                        // grupo da vista no RecriarVista, entao a divergencia tem que ser
                        // reavaliada la, nao so no carregamento da pagina.
                        _detalhamentoConfigPage.OnRevalidarDivergencia = _AvaliarDivergencias;
                        _detalhamentoConfigPage.ObterNiveisTopo = () => _NiveisTopoDosEstados();
                        // The divergence session is created lazily on the first reported edit,
                        // then records the edited view's id together with its group.
                        _detalhamentoConfigPage.OnVistaEditadaNaRevisao = (idEd, grupoEd) => {
                            if (DivergenciaSessao == null)
                                DivergenciaSessao = new global::CriarVistas.SessaoDivergencia();
                            DivergenciaSessao.MarcarEditada(idEd, grupoEd);
                        };
                        // Divergences are evaluated once on load with the same view list given to
                        // the page; the callback set above re-runs the evaluation after each
                        // create or redo.
                        _AvaliarDivergencias(vistasRev);
                        _conteudoPrincipal.Children.Add(_detalhamentoConfigPage.GetContent());
                    } catch (Exception ex) {
                        // The page reference is dropped so that the next visit tries to build it
                        // again, and the full exception text replaces the page in a red panel.
                        _detalhamentoConfigPage = null;
                        var errPanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20), VerticalAlignment = VerticalAlignment.Center };
                        errPanel.Children.Add(new System.Windows.Controls.TextBlock {
                            Text = "Erro ao carregar pagina de Detalhamento:",
                            FontSize = 14, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Red,
                            Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap
                        });
                        errPanel.Children.Add(new System.Windows.Controls.TextBlock {
                            Text = ex.ToString(), FontSize = 11, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 0, 0)),
                            TextWrapping = TextWrapping.Wrap
                        });
                        _conteudoPrincipal.Children.Add(errPanel);
                    }
                    return;

                case "Pranchas":
                    try {
                        // The sheets page is created on the first visit and then reused, so its
                        // content keeps its state across section switches.
                        if (_pranchasPage == null)
                            _pranchasPage = new PranchasPage(_doc, _uidoc);
                        var pranchasContent = _pranchasPage.GetContent();
                        // Reused content can still have the panel it was attached to before as its
                        // parent, and a WPF element cannot be added to a second panel, so it is
                        // detached first.
                        if (pranchasContent is FrameworkElement fePanel && fePanel.Parent is System.Windows.Controls.Panel oldPpanel)
                            oldPpanel.Children.Remove(fePanel);
                        _conteudoPrincipal.Children.Add(pranchasContent);
                    } catch (Exception ex) {
                        // Clearing the instance after a failure makes the next visit create a new
                        // sheets page instead of reusing the one that failed.
                        _pranchasPage = null;
                        var errPanel = new System.Windows.Controls.StackPanel { Margin = new Thickness(20), VerticalAlignment = VerticalAlignment.Center };
                        errPanel.Children.Add(new System.Windows.Controls.TextBlock {
                            Text = "Erro ao carregar pagina de Pranchas:",
                            FontSize = 14, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.Red,
                            Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap
                        });
                        errPanel.Children.Add(new System.Windows.Controls.TextBlock {
                            Text = ex.ToString(), FontSize = 11, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(102, 0, 0)),
                            TextWrapping = TextWrapping.Wrap
                        });
                        _conteudoPrincipal.Children.Add(errPanel);
                    }
                    return;
            }
        }
    }
}
