/*
 * Runs the sheet-creation action and wires the window's chrome for this part of MainWindowCP.
 * _ExecutarGeracao checks the groups, swaps the main content for a progress panel and runs
 * _sheetGenerator through _NoContextoRevit. A second callback then reports the GenerationResult,
 * drops the groups that were created and returns to the section that was open before. Sidebar,
 * footer and title-bar buttons all lead to _TrocarSecao, _ExecutarGeracao or _FecharJanela. The
 * footer's Gerar/Próximo swap depends on the section and the classic-montar preference. The
 * sidebar logo and the border LED dots are animated with storyboards built in code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.Core;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    public partial class MainWindowCP
    {
        private void _ExecutarGeracao()
        {
            // The early exits run in a fixed order: a new screen first asks to apply, plan mode
            // takes its own creation path, and only the classic flow reaches the group checks
            // below.
            if (_telaNova)
            {
                _PedirAplicar();
                return;
            }

            if (_modoPlano)
            {
                _ExecutarCriacaoPlano();
                return;
            }

            if (_groups.Count == 0)
            {
                DialogoAviso.Alerta(_DonoAviso(),
                    "Monte pelo menos uma prancha com vistas antes de criar.",
                    "Nenhuma prancha montada");
                _TrocarSecao("Agrupar");
                return;
            }

            // Assignments are reconciled against each group's template before filtering, so a
            // group whose items are all dropped here counts as empty in the next check.
            foreach (var grupo in _groups)
            {
                _ReconciliarAtribuicoes(grupo, _TemplateDoGrupo(grupo));
            }

            var grupos = _groups.Where(g => g.Items.Count > 0).ToList();
            if (grupos.Count == 0)
            {
                DialogoAviso.Info(_DonoAviso(),
                    "Coloque pelo menos uma vista numa prancha antes de criar.",
                    "Nenhuma vista nas pranchas");
                _TrocarSecao("Agrupar");
                return;
            }

            var lblProgresso = new TextBlock
            {
                Text = "Aguarde enquanto as pranchas sao criadas no modelo...",
                FontSize = 11,
                Foreground = _Brush("#6B7888"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };

            // The current section is saved before the content is cleared, because both completion
            // paths return to it with _TrocarSecao.
            var secaoDeVolta = _secaoAtual;
            _conteudoPrincipal.Children.Clear();
            var painelGerando = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            painelGerando.Children.Add(new TextBlock
            {
                Text = "Criando pranchas...",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = _Brush("#1E3A6A"),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12)
            });
            var pbGerando = new ProgressBar
            {
                Width = 300,
                Height = 6,
                IsIndeterminate = true,
                Foreground = _Brush("#1E50A0")
            };
            painelGerando.Children.Add(pbGerando);
            painelGerando.Children.Add(lblProgresso);
            _conteudoPrincipal.Children.Add(painelGerando);

            // The first callback assigns result and the second reads it; if the first never
            // finishes, result stays null and the error branch below runs.
            GenerationResult result = null;
            _NoContextoRevit(() =>
            {
                result = _sheetGenerator.GenerateSheets(grupos, _layoutManager,
                    (current, total, name) =>
                    {
                        // The progress label is updated by posting to the dispatcher with
                        // BeginInvoke instead of setting it directly inside the generator
                        // callback.
                        _Dispatcher.BeginInvoke(new Action(() =>
                            lblProgresso.Text = "Gerando prancha " + current + " de " + total + " — " + name));
                    });
            },
            () =>
            {
                // A null result means no GenerationResult came back at all, which is different
                // from a result with Success false, handled further down.
                if (result == null)
                {
                    try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: geracao sem resultado (excecao na fachada ou ExternalEvent recusado)"); } catch { }
                    DialogoAviso.Erro(_DonoAviso(),
                        "O Revit não executou o pedido até o fim. Confira no Navegador de Projeto o que foi criado e tente de novo.",
                        "A criação das pranchas não foi concluída");
                    _TrocarSecao(secaoDeVolta);
                    return;
                }

                if (result.Success)
                {
                    var criadas = result.SheetsCreated;
                    int vistasNoModelo = result.ViewportsPlaced;
                    // Example: 5 groups sent and 3 ids in GruposCriados gives 2 sheets not
                    // created; Math.Max keeps the count at 0 if more ids come back than groups
                    // were sent.
                    int pranchasNaoCriadas = Math.Max(0, grupos.Count - result.GruposCriados.Count);
                    bool temAvisos = result.Warnings.Count > 0;
                    // Titles: 1 gives the singular form, 0 gives "Nenhuma prancha foi criada", and
                    // any other count is written as the number plus the plural.
                    string msg = criadas == 1 ? "1 prancha criada" :
                                 criadas == 0 ? "Nenhuma prancha foi criada" :
                                 criadas + " pranchas criadas";
                    var partes = new List<string>();
                    // The viewport count is only reported when at least one sheet exists, so a run
                    // that created nothing shows no "0 vistas" text.
                    if (criadas > 0)
                    {
                        partes.Add(vistasNoModelo == 1
                            ? "1 vista posicionada."
                            : vistasNoModelo + " vistas posicionadas.");
                    }
                    if (pranchasNaoCriadas > 0)
                    {
                        partes.Add(pranchasNaoCriadas == 1
                            ? "1 prancha não foi criada e continua montada para você ajustar e tentar de novo."
                            : pranchasNaoCriadas + " pranchas não foram criadas e continuam montadas para você ajustar e tentar de novo.");
                    }
                    if (temAvisos) partes.Add("Confira os avisos abaixo.");
                    // Warnings go into the dialog's item list, capped at 10 shown entries; with no
                    // warnings no options object is passed.
                    var opcoes = temAvisos ? new OpcoesAviso
                    {
                        Itens = result.Warnings,
                        MaxItens = 10
                    } : null;
                    // Resumo final num diálogo proprio: a janela continua aberta
                    // para o usuario ajustar e gerar de novo.
                    if (criadas == 0 || pranchasNaoCriadas > 0 || temAvisos)
                        DialogoAviso.Alerta(_DonoAviso(), string.Join(" ", partes), msg, opcoes);
                    else
                        DialogoAviso.Info(_DonoAviso(), string.Join(" ", partes), msg, opcoes);

                    // This flag is set on any successful result, even one where zero sheets were
                    // created.
                    ExecutouGeracao = true;

                    // As pranchas que foram criadas saem da montagem; as demais
                    // continuam para uma nova tentativa.
                    if (result.GruposCriados.Count > 0)
                    {
                        // Groups are removed by Id, not position; indices are reset to the first
                        // remaining group, or -1 when none is left, because removal shifts
                        // positions.
                        var criados = new HashSet<int>(result.GruposCriados);
                        _groups.RemoveAll(g => criados.Contains(g.Id));
                        _grupoMontar = _groups.Count > 0 ? 0 : -1;
                        _activeGroupIndex = _grupoMontar;
                        _selectedGroupForPreview = _grupoMontar;
                    }
                    _TrocarSecao(secaoDeVolta);
                }
                else
                {
                    // The log call sits inside its own try/catch, so a logging failure cannot stop
                    // the error dialog from showing.
                    try { global::CriarVistas.DiagVistas.Log("Criar Pranchas: geracao falhou: " + result.ErrorMessage); } catch { }
                    DialogoAviso.Erro(_DonoAviso(),
                        "Ajuste as pranchas e tente de novo.",
                        "Não foi possível criar as pranchas",
                        new OpcoesAviso { Detalhes = result.ErrorMessage });
                    _TrocarSecao(secaoDeVolta);
                }
            }, "outro", false);
        }

        /// <summary>
        /// Layout has no section of its own in this wiring and sends the user to Agrupar; the logo
        /// only navigates when the window is not compact. A null nav element is simply left
        /// unwired.
        /// </summary>
        private void _ConectarSidebar()
        {
            var navVistas = _navVistas;
            var navAgrupar = _navAgrupar;
            var navLayout = _navLayout;
            var navGerar = _navGerar;
            var navLogo = _navLogo;

            if (navVistas != null) navVistas.MouseLeftButtonDown += (s, e) => _TrocarSecao("Vistas");
            if (navAgrupar != null) navAgrupar.MouseLeftButtonDown += (s, e) => _TrocarSecao("Agrupar");
            if (navLayout != null) navLayout.MouseLeftButtonDown += (s, e) => _TrocarSecao("Agrupar");
            if (navGerar != null) navGerar.MouseLeftButtonDown += (s, e) => _TrocarSecao("Gerar");
            if (navLogo != null) navLogo.MouseLeftButtonDown += (s, e) => { if (!_isCompact) _TrocarSecao("Vistas"); };
        }

        /// <summary>
        /// When embedded, the window that hosts _embeddedContent is closed; otherwise _window is. A
        /// missing host makes this a no-op, and any exception during close is swallowed.
        /// </summary>
        private void _FecharJanela()
        {
            try
            {
                if (_embedded)
                {
                    var host = _embeddedContent != null ? System.Windows.Window.GetWindow(_embeddedContent) : null;
                    if (host == null) return;
                    host.Close();
                }
                else
                {
                    _window?.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Button lookups by name may return null and are skipped. The help button is inserted
        /// before the minimize button only in a standalone window.
        /// </summary>
        private void _ConectarBotoesJanela()
        {
            var btnMinimizar = _window.FindName("btnMinimizar") as Button;
            var btnFecharJanela = _window.FindName("btnFecharJanela") as Button;
            var btnGerar = _btnGerarFooter;
            var btnProximo = _btnProximoFooter;
            var btnCancelar = _window.FindName("btnCancelar") as Button;

            // Minimize is ignored while embedded, since the window state belongs to the host.
            if (btnMinimizar != null) btnMinimizar.Click += (s, e) => { if (!_embedded) _window.WindowState = WindowState.Minimized; };
            if (!_embedded) Ajuda.BotaoAjudaJanela.InserirAntes(btnMinimizar, () => _window, () => "cp");
            if (btnFecharJanela != null) btnFecharJanela.Click += (s, e) => _FecharJanela();
            if (btnGerar != null) btnGerar.Click += (s, e) => _ExecutarGeracao();
            if (btnCancelar != null) btnCancelar.Click += (s, e) => _FecharJanela();
            if (btnProximo != null) btnProximo.Click += (s, e) =>
            {
                // Próximo advances along the _ProximaSecao chain; a null next section leaves the
                // user where they are.
                var proxima = _ProximaSecao(_secaoAtual);
                if (!string.IsNullOrEmpty(proxima)) _TrocarSecao(proxima);
            };
        }

        /// <summary>Próxima tela do fluxo, para o botão Próximo do rodapé.</summary>
        private string _ProximaSecao(string atual)
        {
            // Layout and Editor both lead to Gerar. Gerar itself and any unknown name return null,
            // which the Próximo handler treats as "stay".
            switch (atual)
            {
                case "Vistas": return "Agrupar";
                case "Agrupar": return "Gerar";
                case "Layout": return "Gerar";
                case "Editor": return "Gerar";
                default: return null;
            }
        }

        private void _AtualizarVisibilidadeRodape(string secao)
        {
            if (_btnProximoFooter == null || _btnGerarFooter == null) return;
            // With the new montar page, Agrupar is the last step: it applies in plan mode, or when
            // the classic-montar preference reads false (the default when unset).
            bool montarNovo = secao == "Agrupar" && _pageMontar != null
                && (_modoPlano || !PreferenciasUI.Ler(UI_MONTAR_CLASSICO, false));
            // On the last step the Gerar button replaces Próximo; the two are never visible
            // together.
            bool ehUltima = secao == "Gerar" || montarNovo;
            _btnGerarFooter.Visibility = ehUltima ? Visibility.Visible : Visibility.Collapsed;
            _btnProximoFooter.Visibility = ehUltima ? Visibility.Collapsed : Visibility.Visible;

            if (_lblResumoRodape != null)
            {
                _lblResumoRodape.Visibility = Visibility.Visible;
                switch (secao)
                {
                    case "Vistas":
                        _lblResumoRodape.Text = "As vistas marcadas ficam disponíveis para montar as pranchas.";
                        break;
                    case "Editor":
                        _lblResumoRodape.Text = "As zonas deste layout valem para todas as pranchas que o usarem.";
                        break;
                    case "Gerar":
                        _lblResumoRodape.Text = "As pranchas serão criadas no modelo exatamente como foram montadas.";
                        break;
                    case "Agrupar":
                        // On the new montar page the summary text is left as it was, because this
                        // switch only sets it for the classic Agrupar view.
                        if (!montarNovo) _lblResumoRodape.Text = "Cada grupo vira uma prancha.";
                        break;
                    default:
                        _lblResumoRodape.Text = "";
                        break;
                }
            }

            // The call-to-action is refreshed only when the Gerar button is visible.
            if (ehUltima) _AtualizarCTA();
        }

        /// <summary>
        /// Unlike _ConectarBotoesJanela, minimize and close here act on _window directly, with no
        /// embedded check.
        /// </summary>
        private void _ConectarBotoesCompacto()
        {
            var btnMinCompact = _window.FindName("btnMinCompact") as Button;
            var btnCloseCompact = _window.FindName("btnCloseCompact") as Button;

            if (btnMinCompact != null) btnMinCompact.Click += (s, e) => _window.WindowState = WindowState.Minimized;
            if (btnCloseCompact != null) btnCloseCompact.Click += (s, e) => _window.Close();
            if (!_embedded) Ajuda.BotaoAjudaJanela.InserirAntes(btnMinCompact, () => _window, () => "cp");
        }

        /// <summary>
        /// Clips the root border to a rounded rectangle with 16-unit corner radii using the current
        /// ActualWidth/ActualHeight; the clip is a snapshot, so it must be rebuilt whenever the
        /// size changes.
        /// </summary>
        private void _UpdateClip()
        {
            if (_rootBorder == null) return;
            _rootBorder.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, _rootBorder.ActualWidth, _rootBorder.ActualHeight), 16, 16);
        }

        /// <summary>
        /// Builds one repeating storyboard of seven key-frame animations plus a separate blur
        /// animation on the logo's drop shadow.
        /// </summary>
        private void _StartSidebarLogoAnimation()
        {
            var logoGrid = _sidebarLogoGrid;
            if (logoGrid == null) return;

            var scaleTransform = new ScaleTransform(1, 1, 28, 28);
            var skewTransform = new SkewTransform(0, 0, 28, 28);
            var translateTransform = new TranslateTransform(0, 0);
            var rotateTransform = new RotateTransform(0, 28, 28);
            // The children order (scale, skew, translate, rotate) must not change, because the
            // property paths below address them by index [0] to [3].
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(skewTransform);
            transformGroup.Children.Add(translateTransform);
            transformGroup.Children.Add(rotateTransform);
            logoGrid.RenderTransform = transformGroup;
            logoGrid.RenderTransformOrigin = new Point(0.5, 0.5);

            var storyboard = new System.Windows.Media.Animation.Storyboard();
            storyboard.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;

            var sb = storyboard;
            // This spline eases in and out and is applied only to the interior key frames; see
            // _AddLogoKeyFrameAnim.
            var ease = new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1);

            // Durations of 7, 5 and 11 seconds share one storyboard that lasts as long as its
            // longest child (11 s). The shorter animations hold their last value, which equals
            // their start value, until the forever-repeat restarts them all together.
            _AddLogoKeyFrameAnim(sb, logoGrid, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)", 7, new (double, double)[] { (0, 1), (0.25, 0.88), (0.5, 1), (0.75, 0.88), (1, 1) });
            _AddLogoKeyFrameAnim(sb, logoGrid, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleY)", 5, new (double, double)[] { (0, 1), (0.5, 0.92), (1, 1) });
            _AddLogoKeyFrameAnim(sb, logoGrid, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)", 7, new (double, double)[] { (0, 0), (0.25, -3), (0.5, 0), (0.75, 3), (1, 0) });
            _AddLogoKeyFrameAnim(sb, logoGrid, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleX)", 5, new (double, double)[] { (0, 0), (0.5, 2), (1, 0) });
            _AddLogoKeyFrameAnim(sb, logoGrid, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.X)", 7, new (double, double)[] { (0, 0), (0.25, -2), (0.5, 0), (0.75, 2), (1, 0) });
            _AddLogoKeyFrameAnim(sb, logoGrid, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)", 5, new (double, double)[] { (0, 0), (0.5, -3), (1, 0) });
            _AddLogoKeyFrameAnim(sb, logoGrid, ease, "(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)", 11, new (double, double)[] { (0, 0), (0.25, -1.5), (0.5, 0), (0.75, 1.5), (1, 0) });

            // Passing true makes the storyboard controllable, so it can be paused or stopped later
            // on the same target.
            sb.Begin(logoGrid, true);

            // Pulsating glow for the logo drop shadow
            var glow = _sidebarLogoGlow;
            // The glow only starts if the glow element's Effect is a DropShadowEffect; otherwise
            // the method ends after the storyboard.
            var dropShadow = glow?.Effect as System.Windows.Media.Effects.DropShadowEffect;
            if (dropShadow != null)
            {
                // Blur goes from 12 to 28 over 4 s and auto-reverses, so one full pulse takes 8 s.
                var glowAnim = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 12,
                    To = 28,
                    Duration = System.TimeSpan.FromSeconds(4),
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
                };
                dropShadow.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, glowAnim);
            }
        }

        /// <summary>
        /// Offsets are fractions from 0 to 1 passed to KeyTime.FromPercent. Example for ScaleX over
        /// 7 s: 1 at 0 s, 0.88 at 1.75 s, 1 at 3.5 s, 0.88 at 5.25 s and 1 at 7 s.
        /// </summary>
        private void _AddLogoKeyFrameAnim(System.Windows.Media.Animation.Storyboard sb, Grid target,
            System.Windows.Media.Animation.KeySpline ease, string propertyPath,
            double seconds, (double offset, double value)[] frames)
        {
            var anim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
            {
                Duration = System.TimeSpan.FromSeconds(seconds)
            };

            foreach (var f in frames)
            {
                // Frames at exactly 0 or 1 get the default linear spline, so the last segment into
                // offset 1 moves linearly while the inner segments use the ease.
                if (f.offset == 0 || f.offset == 1)
                    anim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(f.value, System.Windows.Media.Animation.KeyTime.FromPercent(f.offset)));
                else
                    anim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(f.value, System.Windows.Media.Animation.KeyTime.FromPercent(f.offset), ease));
            }

            // The target is set by object reference rather than by name, so the grid needs no
            // registered name in a namescope.
            System.Windows.Media.Animation.Storyboard.SetTarget(anim, target);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(anim, new PropertyPath(propertyPath));
            sb.Children.Add(anim);
        }

        private void _StartBorderLED()
        {
            // The canvas is cleared first, so calling this again replaces the dots instead of
            // stacking new ones.
            if (_ledCanvas == null) return;

            _ledCanvas.Children.Clear();

            double svgW = 1840;
            // scale maps the 1840-unit width onto BALAO_PRANCHA_W; padX works out to 920/1840 =
            // 0.5 and padY to 1300/1840 ≈ 0.707. These values and the 540 are passed to
            // _AnimateLedDot as they stand.
            double scale = BALAO_PRANCHA_W / svgW;
            double padX = 920.0 / svgW;
            double padY = 1300.0 / svgW;
            double duration = 8; // seconds

            // Six dots form a trail: each starts 0.35 s after the previous one and is smaller,
            // dimmer and less blurred, from size 5.5 at full brightness down to size 1.8 at
            // brightness 0.1.
            var dots = new[]
            {
                new { size = 5.5, brightness = 1.0, delay = 0.0, blur = 16.0 },
                new { size = 4.5, brightness = 0.8, delay = 0.35, blur = 12.0 },
                new { size = 3.5, brightness = 0.55, delay = 0.7, blur = 9.0 },
                new { size = 2.8, brightness = 0.35, delay = 1.05, blur = 7.0 },
                new { size = 2.2, brightness = 0.2, delay = 1.4, blur = 5.0 },
                new { size = 1.8, brightness = 0.1, delay = 1.75, blur = 4.0 }
            };

            foreach (var dot in dots)
            {
                var ellipse = _CreateLedDot(dot.size, dot.blur);
                _ledCanvas.Children.Add(ellipse);
                // Half the dot size is passed along with the shared 8-second duration, so every
                // dot runs the same cycle offset by its delay.
                _AnimateLedDot(ellipse, BALAO_PRANCHA_W, 540, scale, padX, padY, duration, dot.size / 2, dot.delay, dot.brightness);
            }
        }

        /// <summary>
        /// Each dot starts at opacity 0, so nothing is visible until _AnimateLedDot raises it.
        /// </summary>
        private Ellipse _CreateLedDot(double size, double blur)
        {
            var ellipse = new Ellipse
            {
                Width = size,
                Height = size,
                Opacity = 0
            };

            // The radial fill runs from a white center, to #00D9FF at the midpoint, to transparent
            // at the rim.
            var gradient = new System.Windows.Media.GradientStopCollection();
            gradient.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.White, 0));
            gradient.Add(new System.Windows.Media.GradientStop(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00D9FF"), 0.5));
            gradient.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1));

            ellipse.Fill = new System.Windows.Media.RadialGradientBrush(gradient);

            // A zero-depth shadow in the same cyan puts the glow evenly around the dot, with its
            // spread set by the caller's blur value.
            ellipse.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00D9FF"),
                ShadowDepth = 0,
                BlurRadius = blur,
                Opacity = 1
            };

            return ellipse;
        }
    }
}
