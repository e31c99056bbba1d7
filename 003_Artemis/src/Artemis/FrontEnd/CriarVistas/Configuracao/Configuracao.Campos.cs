/*
 * Builds parts of the configuration page in code: a rounded text button with a vector icon, a
 * template for filled blue buttons, an editable scale combo box, a dropdown of disciplines with
 * checkboxes, and small edit/remove icon buttons. The disciplines dropdown ties these together.
 * Each of its rows uses LinhaAlternaCheck so that a click anywhere on the row toggles that row's
 * CheckBox. Action buttons carry TAG_ACAO_DA_LINHA, and that toggle skips them.
 * _RedesenharAposEscala is queued on the dispatcher with _atualizando raised, so handlers that
 * check the flag (such as the scale combo's) ignore the list reloads; it then restores the
 * selection and refreshes the preview. Callers pass the work to run as Action delegates or
 * DisciplinaAcoes; the builders themselves keep only closure state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Automation;
using System.Windows.Threading;
using System.Windows.Data;
using CriarVistas;

namespace Artemis.FrontEnd.CriarVistas.Configuracao
{
    public partial class ConfiguracaoPage
    {
        /// <summary>
        /// Botão-pastilha de texto com ícone vetorial: contorno fino azul-claro,
        /// cantos arredondados e realce ao passar o cursor.
        /// </summary>
        private static Border _BotaoPastilha(string texto, string icone, string dica, Action acao)
        {
            Brush b1 = new SolidColorBrush(Color.FromRgb(20, 100, 190));     // ícone
            Brush b2 = new SolidColorBrush(Color.FromRgb(13, 43, 87));       // texto
            StackPanel padrao = new StackPanel { Orientation = Orientation.Horizontal };
            // The icon string goes through Geometry.Parse, so it must be valid path markup or the
            // call throws; Stretch.None keeps its coordinates unscaled inside the 16x16 box.
            padrao.Children.Add(new Path
            {
                Data = Geometry.Parse(icone),
                Stroke = b1, StrokeThickness = 1.4, Fill = Brushes.White,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.None, Width = 16, Height = 16,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            padrao.Children.Add(new TextBlock
            {
                Text = texto, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = b2, VerticalAlignment = VerticalAlignment.Center
            });
            Border btn = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 222, 246)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(11, 4, 13, 5),
                Cursor = Cursors.Hand,
                ToolTip = dica,
                VerticalAlignment = VerticalAlignment.Center,
                Child = padrao
            };
            // Marking the click handled stops it from bubbling to ancestors such as a clickable
            // row; a null acao leaves a button that only highlights.
            btn.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao?.Invoke(); };
            // Hover paints a light blue brush and leaving restores white, so the resting
            // background here must stay white to match.
            btn.MouseEnter += (s, e) => btn.Background = new SolidColorBrush(Color.FromRgb(236, 243, 252));
            btn.MouseLeave += (s, e) => btn.Background = Brushes.White;
            return btn;
        }

        /// <summary>Template do botão NATIVO de PREENCHIMENTO azul: ao passar o
        /// cursor, sobe um tom; ao clicar, escurece.</summary>
        private static ControlTemplate _TemplateBotaoPreenchido()
        {
            ControlTemplate template = new ControlTemplate(typeof(Button));
            // The Border is named "bg" so that the trigger setters below can target it by name.
            FrameworkElementFactory borda = new FrameworkElementFactory(typeof(Border), "bg");
            borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            // Background and Padding are bound to the templated Button, so the button's own
            // Background is the resting colour and the triggers override it only on the Border.
            borda.SetBinding(Border.BackgroundProperty, new Binding("Background")
                { RelativeSource = RelativeSource.TemplatedParent });
            borda.SetBinding(Border.PaddingProperty, new Binding("Padding")
                { RelativeSource = RelativeSource.TemplatedParent });
            FrameworkElementFactory conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudo.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            conteudo.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borda.AppendChild(conteudo);
            template.VisualTree = borda;
            Trigger sobre = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            sobre.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(16, 85, 164)), "bg"));
            template.Triggers.Add(sobre);
            // The pressed trigger is added after the hover trigger; when both are true, the later
            // trigger wins, so the darker pressed colour shows while the mouse button is held.
            Trigger pressionado = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressionado.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(12, 70, 136)), "bg"));
            template.Triggers.Add(pressionado);
            return template;
        }

        /// <summary>Redesenha a pré-visualização depois que o render de escala
        /// terminar. Recarrega as listas: área → subáreas e detalhes; subárea →
        /// detalhes. A seleção é preservada.</summary>
        private void _RedesenharAposEscala(string nivel)
        {
            // BeginInvoke queues the work asynchronously, so it runs after the current call and
            // any work already queued ahead of it on the dispatcher.
            _root.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The current area, sub and detail are captured first because the refresh calls
                // are followed by writing these values back and reselecting them by index.
                var area = _area;
                var sub = _sub;
                var det = _det;
                // The previous flag value is restored in finally, so an outer caller that had
                // already set _atualizando keeps it true, and an exception cannot leave it stuck.
                bool prev = _atualizando;
                _atualizando = true;
                try
                {
                    // "area" reloads both the sub list and the detail list; "sub" reloads only
                    // details; any other value skips the reloads but still refreshes the preview.
                    if (nivel == "area")
                    {
                        _RefreshSubs();
                        _sub = sub;
                        // IndexOf gives -1 when the sub no longer belongs to the area, and then
                        // the list keeps whatever selection the refresh left.
                        int isub = area != null && sub != null ? area.Subs.IndexOf(sub) : -1;
                        if (isub >= 0) _lstSubs.SelectedIndex = isub;
                        _RefreshDets();
                        _det = det;
                        int idet = sub != null && det != null ? sub.Detalhes.IndexOf(det) : -1;
                        if (idet >= 0) _lstDets.SelectedIndex = idet;
                    }
                    else if (nivel == "sub")
                    {
                        _RefreshDets();
                        _det = det;
                        int idet = sub != null && det != null ? sub.Detalhes.IndexOf(det) : -1;
                        if (idet >= 0) _lstDets.SelectedIndex = idet;
                    }
                }
                catch (Exception ex) { DiagVistas.Erro("_RedesenharAposEscala", ex); }
                finally { _atualizando = prev; }
                // The preview refresh sits outside the first try, so it still runs after a failed
                // list reload; its own errors are logged under a separate tag.
                try { _RefreshPrevia(); }
                catch (Exception ex) { DiagVistas.Erro("_RedesenharAposEscala/previa", ex); }
            }));
        }

        /// <summary>Cola um clique na toda a linha ao CheckBox da esquerda.</summary>
        internal static void LinhaAlternaCheck(FrameworkElement linha, System.Windows.Controls.CheckBox cb)
        {
            // A null row or CheckBox makes this a no-op.
            if (linha == null || cb == null) return;
            // A Panel with a null Background is not hit-testable in its empty areas; Transparent
            // makes the whole row respond to clicks.
            if (linha is Panel p && p.Background == null) p.Background = Brushes.Transparent;
            linha.Cursor = Cursors.Hand;
            // Clique em botão de ação ou no próprio CheckBox é ignorado.
            linha.PreviewMouseLeftButtonDown += (s2, e2) =>
            {
                // Walks up the visual tree from the element actually clicked. If it reaches the
                // CheckBox itself or an element tagged TAG_ACAO_DA_LINHA, the row leaves the click
                // to that control, so the box is not toggled twice and action buttons don't toggle
                // it.
                for (var v = e2.OriginalSource as DependencyObject; v != null;
                     v = System.Windows.Media.VisualTreeHelper.GetParent(v))
                {
                    if (v == cb) return;
                    if (v is FrameworkElement fe && fe.Tag == TAG_ACAO_DA_LINHA) return;
                }
                if (!cb.IsEnabled) return;
                // An indeterminate (null) state counts as unchecked, so the first row click checks
                // it.
                cb.IsChecked = !(cb.IsChecked ?? false);
                // Handling the preview event stops the normal mouse-down from reaching the
                // children, so one click toggles exactly once.
                e2.Handled = true;
            };
        }

        /// <summary>Cartão de escala, igual ao da pré-visualização: caixa
        /// "1 : 50" editável — lista ou digite o denominador (ex.: 75); o
        /// render começa ao confirmar (Enter/Tab).</summary>
        private ComboBox _ComboEscalaCartao(int atual, Action<int> aoTrocar)
        {
            ComboBox cmb = new ComboBox
            {
                FontSize = 10.5, Height = 22, Width = 78,
                Padding = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "Escala desta vista"
            };
            // Each denominator in Escalas becomes a "1 : n" entry.
            foreach (int e in Escalas) cmb.Items.Add("1 : " + e);
            int i = Array.IndexOf(Escalas, atual);
            // A positive current scale that is not in Escalas is inserted at the top and selected;
            // for example, atual 75 adds "1 : 75" at index 0. A non-positive value not in the list
            // leaves SelectedIndex at -1.
            if (i < 0 && atual > 0) { cmb.Items.Insert(0, "1 : " + atual); i = 0; }
            cmb.SelectedIndex = i;
            cmb.IsEditable = true;
            // Text search is off so that typing a number is not auto-completed to a list entry.
            cmb.IsTextSearchEnabled = false;
            cmb.ToolTip = "Escala desta vista — escolha na lista ou digite o denominador (ex.: 75)";

            Action<int> aplicar = (int nova) =>
            {
                // Non-positive values and the card's current scale are ignored, so choosing the
                // entry already shown does not call aoTrocar.
                if (nova <= 0 || nova == atual) return;
                aoTrocar(nova);
            };
            Func<string, int> parse = (string txt) =>
            {
                if (string.IsNullOrWhiteSpace(txt)) return -1;
                string x = txt.Trim();
                // Keeps only the text after the last colon, so "1 : 75" and "75" both give 75;
                // empty or non-numeric text, and values outside 1..99999, give -1.
                int p = x.LastIndexOf(':');
                if (p >= 0) x = x.Substring(p + 1);
                x = x.Replace("1 :", "").Trim();
                return int.TryParse(x, out int n) && n > 0 && n < 100000 ? n : -1;
            };

            cmb.SelectionChanged += (s2, e2) =>
            {
                // Selections made while _atualizando is true are programmatic and are ignored.
                if (_atualizando) return;
                // SelectedItem is a string only when a list entry is chosen; typed text arrives
                // through confirmarTexto instead.
                if (!(cmb.SelectedItem is string txt)) return;
                int n = parse(txt);
                if (n > 0) aplicar(n);
            };
            Action confirmarTexto = () =>
            {
                if (_atualizando) return;
                int n = parse(cmb.Text);
                // Unparseable typed text is replaced with the current scale rather than applied.
                if (n <= 0) { cmb.Text = "1 : " + atual; return; }
                // When the text matches the selected list item, SelectionChanged has already
                // applied it, so aoTrocar is not called a second time.
                if (cmb.SelectedItem is string item && parse(item) == n) return;
                aplicar(n);
            };
            cmb.KeyDown += (s2, e2) =>
            {
                // Enter is marked handled and confirms immediately; otherwise the value is
                // confirmed only on focus loss.
                if (e2.Key == System.Windows.Input.Key.Enter) { e2.Handled = true; confirmarTexto(); }
            };
            // Losing keyboard focus (Tab or clicking elsewhere) confirms the typed text.
            cmb.LostKeyboardFocus += (s2, e2) => confirmarTexto();
            return cmb;
        }

        /// <summary>"Disciplinas (n)" com caixinhas em SUSPENSO: ao clicar, um
        /// painel (Popup) abre logo abaixo a lista com nome e selo; clique
        /// fora fecha. Acoes (quando informadas) adicionam editar/remover cada
        /// disciplina e um botão "+" no rodapé da própria lista.</summary>
        internal static FrameworkElement BotaoDisciplinas(string[] disciplinas,
            System.Windows.Controls.CheckBox[] checks, DisciplinaAcoes acoes = null)
        {
            // The Grid holds the toggle header and the Popup together, so the caller places a
            // single element.
            Grid raiz = new Grid();
            System.Windows.Controls.Primitives.ToggleButton cabec =
                new System.Windows.Controls.Primitives.ToggleButton
                {
                    FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(20, 100, 190)),
                    Background = Brushes.White, Cursor = Cursors.Hand,
                    Padding = new Thickness(10, 5, 9, 6),
                    Template = _TemplateBotaoSuspenso()
                };
            TextBlock rotulo = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            cabec.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    rotulo,
                    new Path
                    {
                        Data = Geometry.Parse("M 4,6 L 7,9.5 L 10,6"),
                        Stroke = new SolidColorBrush(Color.FromRgb(20, 100, 190)),
                        StrokeThickness = 1.5, Fill = Brushes.Transparent,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round,
                        Stretch = Stretch.None, Width = 14, Height = 14,
                        Margin = new Thickness(6, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            // Counts the checked boxes, skipping null entries, to build the header label; it runs
            // once now and again on every Checked/Unchecked event.
            Action atualizar = () =>
            {
                int n = 0;
                if (checks != null)
                    foreach (var c in checks) if (c != null && (c.IsChecked ?? false)) n++;
                rotulo.Text = "Disciplinas (" + n + ")";
            };
            atualizar();

            StackPanel lista = new StackPanel { Margin = new Thickness(4) };
            if (disciplinas != null)
            {
                // Rows pair disciplinas[i] with checks[i] by index; a row with no matching
                // CheckBox shows only the badge.
                for (int i = 0; i < disciplinas.Length; i++)
                {
                    StackPanel linha = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(6, 5, 10, 5),
                        Cursor = Cursors.Hand
                    };
                    if (checks != null && i < checks.Length && checks[i] != null)
                    {
                        System.Windows.Controls.CheckBox cb = checks[i];
                        // The caller's CheckBoxes are added as children of these rows, so they
                        // must not already sit in another panel, and these handlers stay attached
                        // to them.
                        cb.Checked += (s2, e2) => atualizar();
                        cb.Unchecked += (s2, e2) => atualizar();
                        linha.Children.Add(cb);
                        LinhaAlternaCheck(linha, cb);
                    }
                    linha.Children.Add(_SeloDisciplina(disciplinas[i]));
                    if (acoes != null)
                    {
                        // The normalized code is what the tooltips show and what the edit and
                        // remove callbacks receive.
                        string sg = Artemis.FrontEnd.Shared.DisciplinasVista.Normalizar(disciplinas[i]);
                        var def = Artemis.FrontEnd.Shared.DisciplinasVista.Por(sg);
                        linha.Children.Add(_AcaoDaLista("editar", "Editar a disciplina " + sg,
                            () => acoes.Editar?.Invoke(sg)));
                        // Edit is always offered; remove appears only when a definition is found
                        // and it is not Protegida.
                        if (def != null && !def.Protegida)
                            linha.Children.Add(_AcaoDaLista("remover", "Remover a disciplina " + sg,
                                () => acoes.Remover?.Invoke(sg)));
                    }
                    lista.Children.Add(linha);
                }
            }
            // The separator and the "add" footer exist only when acoes is given.
            if (acoes != null)
            {
                // Separador leve + botão "+" dentro da própria lista suspensa.
                lista.Children.Add(new Border
                {
                    Height = 1, Margin = new Thickness(6, 3, 6, 3),
                    Background = new SolidColorBrush(Color.FromRgb(225, 232, 242))
                });
                Border add = new Border
                {
                    Margin = new Thickness(6, 2, 6, 4),
                    Padding = new Thickness(8, 5, 10, 6),
                    CornerRadius = new CornerRadius(6),
                    Background = Brushes.Transparent, Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = "+  Adicionar disciplina", FontSize = 10.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush(Color.FromRgb(20, 100, 190))
                    }
                };
                // The click is marked handled before Adicionar runs; a null Adicionar makes the
                // footer do nothing.
                add.MouseLeftButtonDown += (s2, e2) =>
                {
                    e2.Handled = true;
                    acoes.Adicionar?.Invoke();
                };
                add.MouseEnter += (s2, e2) =>
                    add.Background = new SolidColorBrush(Color.FromRgb(236, 243, 252));
                add.MouseLeave += (s2, e2) =>
                    add.Background = Brushes.Transparent;
                lista.Children.Add(add);
            }
            Border moldura = new Border
            {
                Cursor = Cursors.Hand,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 222, 246)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Child = lista,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = System.Windows.Media.Colors.Black, BlurRadius = 14,
                    ShadowDepth = 2, Opacity = 0.18
                }
            };
            // StaysOpen = false closes the popup on an outside click, and AllowsTransparency lets
            // the rounded corners and drop shadow draw outside a square window; the list opens 4
            // px below the header.
            System.Windows.Controls.Primitives.Popup popup = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = cabec,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                HorizontalOffset = 0, VerticalOffset = 4,
                StaysOpen = false, AllowsTransparency = true,
                Child = moldura
            };
            // Suspenso padrão do pacote: clique fora fecha.
            global::CriarVistas.ListaSuspensa.Ligar(cabec, popup);
            raiz.Children.Add(cabec);
            raiz.Children.Add(popup);
            return raiz;
        }

        /// <summary>Ícone vetorial pequeno — lápis (editar), xis (remover) ou círculo.</summary>
        internal static Path IconePequeno(string icone, Color cor)
        {
            // Unknown icon names fall through to the default open circle.
            string data;
            switch (icone)
            {
                case "editar":
                    // canetinha em diagonal
                    data = "M 8.5,2 L 10,3.5 L 4,9.5 L 2,10 L 2.5,8 Z " +
                           "M 7.2,3.3 L 8.7,4.8";
                    break;
                case "remover":
                    data = "M 2.5,2.5 L 9.5,9.5 M 9.5,2.5 L 2.5,9.5";
                    break;
                default:
                    // círculo aberto (botão genérico)
                    data = "M 6,6 m -2,0 a 2,2 0 1,0 4,0 a 2,2 0 1,0 -4,0";
                    break;
            }
            // Stretch.None keeps the path coordinates unscaled inside a VAO_ETAPA-sized square.
            return new Path
            {
                Data = Geometry.Parse(data),
                Stroke = new SolidColorBrush(cor), StrokeThickness = 1.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Stretch = Stretch.None,
                Width = VAO_ETAPA, Height = VAO_ETAPA,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>Miniatura com hover (fundo azul claro) e dica; ação opcional.</summary>
        private static UIElement _AcaoDaLista(string icone, string dica, Action acao)
        {
            // The TAG_ACAO_DA_LINHA tag makes LinhaAlternaCheck ignore clicks here, so editing or
            // removing does not toggle the row's CheckBox.
            Border btn = new Border
            {
                Width = 20, Height = 20,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = dica,
                VerticalAlignment = VerticalAlignment.Center,
                Tag = TAG_ACAO_DA_LINHA,
                Child = IconePequeno(icone, Color.FromRgb(107, 116, 140))
            };
            // The click is marked handled so it goes no further up the tree; a null acao leaves
            // only the hover effect.
            btn.MouseLeftButtonDown += (s, e) => { e.Handled = true; acao?.Invoke(); };
            btn.MouseEnter += (s, e) => btn.Background = new SolidColorBrush(Color.FromRgb(236, 243, 252));
            btn.MouseLeave += (s, e) => btn.Background = Brushes.Transparent;
            return btn;
        }
    }
}
