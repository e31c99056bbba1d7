// MainWindow de Lista de Materiais - Code-behind principal

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        // ══ Animação "rodinha girando" no ícone da sidebar (mesmo padrão do CriarCarrinho) ══
        private void _StartSidebarLogoAnimation()
        {
            var grid = _window.FindName("sidebarLogoGrid") as Grid;
            if (grid == null) return;

            // The four transforms are each given a centre of (27,27), and RenderTransformOrigin is
            // set below as well, so WPF applies these centres relative to the element's middle
            // rather than its top-left corner.
            var scaleTransform   = new ScaleTransform(1, 1, 27, 27);
            var skewTransform    = new SkewTransform(0, 0, 27, 27);
            var translateTransform = new TranslateTransform(0, 0);
            var rotateTransform  = new RotateTransform(0, 27, 27);

            // The order in which the transforms are added matters. The storyboard property paths
            // address them by index: [0] scale, [1] skew, [2] translate, [3] rotate. Reordering
            // these Add calls would make each animation drive the wrong transform or fail to
            // resolve.
            var tg = new TransformGroup();
            tg.Children.Add(scaleTransform);
            tg.Children.Add(skewTransform);
            tg.Children.Add(translateTransform);
            tg.Children.Add(rotateTransform);
            grid.RenderTransform = tg;
            grid.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);

            // The storyboard's own duration is that of its longest child, 7 seconds, and the
            // Forever repeat applies to the whole storyboard. The 4-second and 6-second children
            // therefore finish early and hold their final value, which equals their start value,
            // until every child restarts together at the next 7-second cycle.
            var sb = new System.Windows.Media.Animation.Storyboard();
            sb.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;

            // ── Scale (7 segundos) ────────────────────────────────────────
            var scaleAnim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(7) };
            // Only ScaleX is animated, so the logo narrows horizontally to 82% at 3.5 s and widens
            // back by 7 s. KeySpline(0.4,0,0.6,1), used on every key frame here, gives an
            // ease-in-out curve between frames.
            scaleAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(1.00, System.Windows.Media.Animation.KeyTime.FromPercent(0.00), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            scaleAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0.82, System.Windows.Media.Animation.KeyTime.FromPercent(0.50), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            scaleAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(1.00, System.Windows.Media.Animation.KeyTime.FromPercent(1.00), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            System.Windows.Media.Animation.Storyboard.SetTarget(scaleAnim, grid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(scaleAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[0].(ScaleTransform.ScaleX)"));
            sb.Children.Add(scaleAnim);

            // ── Skew (6 segundos) ───────────────────────────────────────
            var skewAnim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            // Skew swings 0 → -3° → 0 → +3° → 0, with each quarter lasting 1.5 s of the 6-second
            // run.
            skewAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0,  System.Windows.Media.Animation.KeyTime.FromPercent(0.00), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(-3, System.Windows.Media.Animation.KeyTime.FromPercent(0.25), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0,  System.Windows.Media.Animation.KeyTime.FromPercent(0.50), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(3,  System.Windows.Media.Animation.KeyTime.FromPercent(0.75), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            skewAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0,  System.Windows.Media.Animation.KeyTime.FromPercent(1.00), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            System.Windows.Media.Animation.Storyboard.SetTarget(skewAnim, grid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(skewAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[1].(SkewTransform.AngleY)"));
            sb.Children.Add(skewAnim);

            // ── Translate Y (4 segundos) ────────────────────────────────
            var transAnim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(4) };
            // A negative Y moves the element up, so the logo rises 6 px by 2 s and returns by 4 s.
            // It then rests for 3 s until the 7-second storyboard cycle restarts.
            transAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0,  System.Windows.Media.Animation.KeyTime.FromPercent(0.00), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            transAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(-6, System.Windows.Media.Animation.KeyTime.FromPercent(0.50), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            transAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0,  System.Windows.Media.Animation.KeyTime.FromPercent(1.00), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            System.Windows.Media.Animation.Storyboard.SetTarget(transAnim, grid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(transAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[2].(TranslateTransform.Y)"));
            sb.Children.Add(transAnim);

            // ── Rotate (6 segundos) ─────────────────────────────────────
            var rotAnim = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(6) };
            // Rotation rocks ±2° around the centre with the same quarter timing as the skew, so
            // the two move in step.
            rotAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0,  System.Windows.Media.Animation.KeyTime.FromPercent(0.00), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            rotAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(-2, System.Windows.Media.Animation.KeyTime.FromPercent(0.25), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            rotAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0,  System.Windows.Media.Animation.KeyTime.FromPercent(0.50), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            rotAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(2,  System.Windows.Media.Animation.KeyTime.FromPercent(0.75), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            rotAnim.KeyFrames.Add(new System.Windows.Media.Animation.SplineDoubleKeyFrame(0,  System.Windows.Media.Animation.KeyTime.FromPercent(1.00), new System.Windows.Media.Animation.KeySpline(0.4, 0, 0.6, 1)));
            System.Windows.Media.Animation.Storyboard.SetTarget(rotAnim, grid);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(rotAnim, new PropertyPath("(UIElement.RenderTransform).(TransformGroup.Children)[3].(RotateTransform.Angle)"));
            sb.Children.Add(rotAnim);

            // Begin without an owner works because each child already has its target set with
            // SetTarget. The storyboard is not stored anywhere, so this method gives no way to
            // stop it later.
            sb.Begin();

            // ── Glow pulsante na sidebar (12px → 28px em 4s) ──────────────
            // Procura a Image strip dentro do grid; fallback: usa o glow de fundo se existir.
            var logoImg = (grid.Children.Count > 0 ? grid.Children[0] as System.Windows.Controls.Image : null)
                          ?? _window.FindName("sidebarLogoGlow") as System.Windows.Controls.Image;
            // The glow is animated only if the chosen image already carries a DropShadowEffect. If
            // no image is found, or it has no effect of that type, the pulse is skipped silently.
            var glowEff = logoImg?.Effect as System.Windows.Media.Effects.DropShadowEffect;
            if (glowEff != null)
            {
                // The blur radius goes 12 → 28 in 4 s, then AutoReverse brings it back, so one
                // full pulse takes 8 s. The sine easing slows both ends of each sweep.
                var glowAnim = new System.Windows.Media.Animation.DoubleAnimation(12, 28, TimeSpan.FromSeconds(4))
                {
                    AutoReverse = true,
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
                };
                // This animation runs on the effect itself, independently of the storyboard above,
                // so its 8-second cycle drifts against the 7-second cycle of the transforms.
                glowEff.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.BlurRadiusProperty, glowAnim);
            }
        }

        // ══ Botões miniatura coloridos ══
        private Button _MakeMiniButton(string label, string hexColor)
        {
            // ColorConverter.ConvertFromString throws on a string it cannot parse, and there is no
            // fallback. hexColor must be a valid WPF colour string. The right margin of 4 spaces
            // the buttons when they are laid out in a row.
            var b = new Button
            {
                Content = label,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor)),
                Foreground = new SolidColorBrush(Colors.White),
                Padding = new Thickness(6, 3, 6, 3),
                BorderThickness = new Thickness(0),
                FontSize = 10,
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            return b;
        }

        // ── Template limpo de botão (fundo transparente, conteúdo centralizado) ──
        private static ControlTemplate _TplBotaoLimpo()
        {
            // This template replaces the default button chrome, so it has no border, hover or
            // pressed visuals of its own. A Transparent background is used rather than none so
            // that the whole padded area stays clickable. Padding is template-bound, so each
            // button's Padding still controls spacing.
            var tpl = new ControlTemplate(typeof(Button));
            var factory = new FrameworkElementFactory(typeof(Border));
            factory.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            factory.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            factory.AppendChild(content);
            tpl.VisualTree = factory;
            return tpl;
        }

    }
}

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        // ── Template do campo de texto (borda arredondada, sem barras de rolagem) ──
        private static ControlTemplate _TplCampoTexto()
        {
            // A TextBox template must contain an element named PART_ContentHost for the control to
            // show and edit text. The ScrollViewer below fills that role. Background, border and
            // padding are template-bound to the TextBox, but the corner radius is fixed at 7.
            var tpl = new ControlTemplate(typeof(System.Windows.Controls.TextBox));
            var bdr = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            bdr.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            bdr.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bdr.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            bdr.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(7));
            bdr.SetValue(System.Windows.Controls.Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var host = new FrameworkElementFactory(typeof(ScrollViewer));
            host.Name = "PART_ContentHost";
            // The scroll bars are hidden, not disabled, so long text still scrolls as the caret
            // moves.
            host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
            bdr.AppendChild(host);
            tpl.VisualTree = bdr;
            return tpl;
        }

        // ── Campo de texto no tema escuro (borda azul ao focar) ──
        private TextBox _CampoTexto(string texto, double fontSize)
        {
            // A null text becomes an empty string. Each call builds a fresh template instance
            // through _TplCampoTexto.
            var tb = new TextBox
            {
                Text = texto ?? "",
                FontSize = fontSize,
                Background = ArtemisTheme.InputFundoBrush,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 6, 9, 6),
                VerticalContentAlignment = VerticalAlignment.Center,
                Template = _TplCampoTexto(),
                CaretBrush = ArtemisTheme.TextoCorpoBrush
            };
            // The focus brush is created once per field and shared by the handlers below.
            var azul = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6"));
            // On focus the border turns blue and thickens to 1.6, and on blur it returns to the
            // theme brush at thickness 1. Because thickness is a layout value, the content shifts
            // by 0.6 px per side while focused.
            tb.GotKeyboardFocus += (s, e) =>
            {
                tb.BorderBrush = azul;
                tb.BorderThickness = new Thickness(1.6);
            };
            tb.LostKeyboardFocus += (s, e) =>
            {
                tb.BorderBrush = ArtemisTheme.InputBordaBrush;
                tb.BorderThickness = new Thickness(1);
            };
            return tb;
        }

        // ── Campo de texto com placeholder (some quando há texto) ──
        private Grid _CampoPH(string placeholder, double fontSize, out TextBox tb)
        {
            // The TextBox is created empty, so the placeholder starts visible. It is hidden only
            // once TextChanged fires with non-empty text.
            tb = _CampoTexto("", fontSize);
            // IsHitTestVisible is false so that clicks on the hint fall through to the TextBox
            // underneath.
            var ph = new TextBlock
            {
                Text = placeholder,
                FontSize = fontSize,
                Foreground = ArtemisTheme.TextoDicaBrush,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 12, 0)
            };
            // C# does not allow an out parameter to be captured in a lambda, so the TextChanged
            // handler uses this local copy.
            var alvo = tb;
            tb.TextChanged += (s, e) =>
            {
                // Setting Text from code also raises TextChanged. A field filled programmatically
                // therefore hides its placeholder too.
                ph.Visibility = string.IsNullOrEmpty(alvo.Text) ? Visibility.Visible : Visibility.Collapsed;
            };
            var grid = new Grid();
            grid.Children.Add(tb);
            // Both children share the single grid cell. The placeholder is added second so it
            // draws on top of the TextBox.
            grid.Children.Add(ph);
            return grid;
        }

        // Botão arredondado com a cor dada e tom mais escuro no hover.
        private Border _MakeButton(string label, string hexColor)
        {
            // Gera tom mais escuro pro hover
            var cor   = (Color)ColorConverter.ConvertFromString(hexColor);
            // Each channel is scaled by 0.87 and truncated by the byte cast. For example, #3B82F6
            // (59,130,246) becomes (51,113,214). FromRgb makes the hover colour fully opaque
            // whatever the alpha of the input.
            var hover = Color.FromRgb(
                (byte)(cor.R * 0.87), (byte)(cor.G * 0.87), (byte)(cor.B * 0.87));

            // The Border supplies the coloured, rounded background, and the Button inside stays
            // transparent on top of it. Hover feedback therefore has to change the Border, not the
            // Button.
            var border = new Border
            {
                Background = new SolidColorBrush(cor),
                CornerRadius = new CornerRadius(8),
                SnapsToDevicePixels = true
            };
            var btn = new Button
            {
                Content = label,
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Colors.White),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Padding = new Thickness(14, 7, 14, 7),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The plain template is needed because the default button chrome would paint its own
            // square background over the rounded Border.
            btn.Template = _TplBotaoLimpo();
            border.Child = btn;
            // A new brush is created on every enter and leave rather than reusing one.
            btn.MouseEnter += (s, e) => { border.Background = new SolidColorBrush(hover); };
            btn.MouseLeave += (s, e) => { border.Background = new SolidColorBrush(cor); };
            return border;
        }

        // ── Categorias do Revit lidas pela lista ──────────────────────────────
        private static readonly Autodesk.Revit.DB.BuiltInCategory[] CATS = _MontarCats();

        // Cores dos gráficos (8 distintas, alinhadas com a paleta da LM)
        private static readonly string[] _CORES_NIVEL = new[] {
            "#2563EB", "#0EA5A4", "#22A06B", "#E08A1E", "#7355C8", "#C2410C", "#0891B2", "#9333EA"
        };

        // ── Etapas da barra de carregamento ─────────────────────────────────
        internal static readonly string[] ETAPAS_LM_COLETA = new string[]
        {
            "Aprendendo o contexto do projeto",
            "Coletando elementos do modelo",
            "Lendo e nomeando cada peça",
            "Conferindo nomes novos"
        };

        /// <summary>
        /// Stage names passed to _Carregando.Etapa are matched against arrays like these without
        /// regard to case. A name that is not in the array only changes the label and does not
        /// advance the timeline.
        /// </summary>
        internal static readonly string[] ETAPAS_LM_MONTAGEM = new string[]
        {
            "Montando os itens",
            "Agrupando materiais iguais",
            "Escrevendo o arquivo"
        };

        /// <summary>
        /// Controla a janela de carregamento exibida durante a coleta e a
        /// montagem da lista.
        /// </summary>
        private sealed class _Carregando
        {
            /// <summary>
            /// Any window already open is closed first, which also marks its remaining stages as
            /// done. The whole setup sits in a try block. If anything fails, _tela ends up null and
            /// Etapa, Pct and Fechar all return without doing anything.
            /// </summary>
            public void Abrir(string titulo, string subtitulo, string[] etapas)
            {
                Fechar();
                try
                {
                    // A null stage list is treated as empty. In that case no total or stages are
                    // registered, and Pct never reports progress.
                    _etapas = etapas ?? new string[0];
                    // _PesosDe supplies one weight per stage, and Pct uses these weights to split
                    // the overall bar between stages.
                    _pesos = MainWindowLM._PesosDe(_etapas);
                    // -1 means no known stage has started yet.
                    _idx = -1;
                    _tela = new Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage(titulo, subtitulo);
                    _tela.DefinirInfoCard(
                        "Isso pode levar um tempo",
                        "Quanto maior o modelo, mais peças a lista precisa ler e nomear.");
                    _tela.AbrirComoJanela();
                    // Registra todas as etapas de uma vez — assim a timeline do
                    // diálogo mostra todas desde o começo.
                    if (_etapas.Length > 0)
                    {
                        _tela.DefinirTotal(_etapas.Length);
                        _tela.RegistrarVistas(_etapas);
                    }
                    _tela.IniciarCronometroVivo();
                }
                catch { _tela = null; }
            }

            /// <summary>
            /// Switches the dialog to the named stage, closes out the stages before it, and resets
            /// the stage percentage.
            /// </summary>
            public void Etapa(string nome)
            {
                if (_tela == null) return;
                try
                {
                    // The name is looked up case-insensitively in the list given to Abrir.
                    int idx = Array.FindIndex(_etapas, e => string.Equals(e, nome, StringComparison.OrdinalIgnoreCase));
                    if (idx < 0)
                    {
                        // Etapa desconhecida — só muda o rótulo principal sem índice
                        _tela.AtualizarEtapaAtual(nome);
                        return;
                    }

                    // Marca as etapas anteriores a esta como concluídas
                    for (int i = Math.Max(_idx, 0); i < idx; i++)
                    {
                        if (i < 0) continue;
                        // The loop runs from the current stage, or from 0 before any stage has
                        // started, up to the one just before the new stage, and marks each as
                        // done. For example, going from stage 0 to stage 2 concludes stages 0 and
                        // 1. Moving back to an earlier stage concludes nothing.
                        try { _tela.ConcluirVista(_etapas[i], 0, false); } catch { }
                    }

                    _idx = idx;
                    _tela.IniciarVista(_etapas[idx]);
                    _tela.AtualizarEtapaAtual(_etapas[idx]);
                    // Zera o % da etapa corrente — fica 0% até Pct() empurrar progresso.
                    try { _tela.AtualizarProgressoVistaAtual(0.0); } catch { }
                    // Recomputing at 0% moves the overall bar to the exact start of the new stage.
                    Pct(0);
                }
                catch { }
            }

            /// <summary>
            /// Turns a percentage within the current stage into an overall percentage using the
            /// stage weights. Calls made before any known stage has started are ignored.
            /// </summary>
            public void Pct(int pctDaEtapa)
            {
                if (_tela == null || _etapas.Length == 0 || _idx < 0) return;
                try
                {
                    // Out-of-range input is clamped to 0–100.
                    if (pctDaEtapa < 0) pctDaEtapa = 0;
                    if (pctDaEtapa > 100) pctDaEtapa = 100;

                    double pesoTotal = 0, progresso = 0;
                    for (int i = 0; i < _etapas.Length; i++)
                    {
                        // A stage with no matching weight counts as 1.0. If every weight were 1
                        // with four stages, stage index 2 at 50% gives (1+1+0.5)/4 = 0.625. That
                        // becomes 62.5, which Math.Round's default round-half-to-even turns into
                        // 62.
                        double p = _pesos != null && i < _pesos.Length ? _pesos[i] : 1.0;
                        pesoTotal += p;
                        if (i < _idx) progresso += p;
                        else if (i == _idx) progresso += p * (pctDaEtapa / 100.0);
                    }
                    // The guard keeps an all-zero weight total from dividing by zero.
                    double pct = pesoTotal > 0 ? progresso / pesoTotal : 0;
                    _tela.AtualizarProgresso((int)Math.Round(pct * 100), null);
                    // Percentual da etapa atual no diálogo.
                    if (pctDaEtapa > 0)
                        _tela.AtualizarProgressoVistaAtual(pctDaEtapa / 100.0);
                }
                catch { }
            }

            /// <summary>
            /// Marks the current stage and all later ones as done, so the timeline ends complete,
            /// then closes the window. A second call returns at once because _tela has been set to
            /// null.
            /// </summary>
            public void Fechar()
            {
                if (_tela == null) return;
                try
                {
                    for (int i = Math.Max(_idx, 0); i < _etapas.Length; i++)
                    {
                        try { _tela.ConcluirVista(_etapas[i], 0, false); } catch { }
                    }
                }
                catch { }
                // Encerrar's errors are swallowed, and the reference is cleared regardless, so a
                // later Abrir always starts fresh.
                try { _tela.Encerrar(); } catch { }
                _tela = null;
                _idx = -1;
            }

            /// <summary>
            /// Null whenever no loading window is open, including after a failed Abrir. Every
            /// public method checks it first.
            /// </summary>
            private Artemis.FrontEnd.TelaCarregamento.TelaCarregamentoPage _tela;
            private string[] _etapas = new string[0];
            private double[] _pesos = new double[0];
            /// <summary>
            /// Index into _etapas of the stage in progress, or -1 before the first known stage or
            /// after Fechar.
            /// </summary>
            private int _idx = -1;
        }
    }
}
