/*
 * Builds the WPF pieces of the Codificações page in code and handles the page's selection and
 * area-creation events. The pieces are a toggle-button template, step arrows and separator lines,
 * a floor badge, collapsible tree nodes and discipline rows. The selection handlers cascade
 * through the shared fields _area, _sub and _det: choosing an area clears the sub and the detail
 * and refreshes the lower lists, and choosing a sub clears the detail. Creating an area hides the
 * window via OnHideWindow, shows a tutorial, then waits for a two-click PickBox in Revit while a
 * hint balloon is up. If a resume request is pending after the pick, the balloon is handed to
 * BalaoSuspenso and OnSuspender runs instead of finishing the creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using CriarVistas;

namespace Artemis.FrontEnd.CriarVistas.Configuracao
{
    /// <summary>Tela principal das Codificações: Áreas → Sub-áreas → Codificações. Monta a UI em
    /// código e liga os eventos de saída por delegates (OnHideWindow/OnShowWindow/OnSuspender)
    /// ligados pela janela pai.</summary>
    public partial class ConfiguracaoPage
    {
        /// <summary>Template do botão alternável: borda arredondada, realçada no hover e ao marcar.</summary>
        private static ControlTemplate _TemplateBotaoSuspenso()
        {
            // The border is named "bg" so the trigger setters below can target it by that name.
            ControlTemplate tpl = new ControlTemplate(typeof(ToggleButton));
            FrameworkElementFactory borda = new FrameworkElementFactory(typeof(Border), "bg");
            borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            borda.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borda.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0xCB, 0xDE, 0xF6)));
            // Background and Padding come from the templated button itself, so each button keeps
            // its own values until a trigger overrides the background.
            borda.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            borda.SetBinding(Border.PaddingProperty,
                new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
            FrameworkElementFactory conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudo.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            conteudo.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borda.AppendChild(conteudo);
            tpl.VisualTree = borda;
            Trigger mouse = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            mouse.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xF2, 0xF6, 0xFC)), "bg"));
            tpl.Triggers.Add(mouse);
            // This trigger is added after the hover trigger, so when a button is both hovered and
            // checked, the later, checked background wins in WPF.
            Trigger marcado = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            marcado.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0xEC, 0xF3, 0xFC)), "bg"));
            marcado.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE)), "bg"));
            tpl.Triggers.Add(marcado);
            return tpl;
        }

        /// <summary>Seta de etapa: um círculo branco com seta marcando a ordem das seções da tela.</summary>
        internal static FrameworkElement SetaEtapa()
        {
            // Negative horizontal margins of 17 let the circle overlap its neighbours, so its
            // layout width is DIAM_SETA minus 34.
            double projecao = 17;
            // IsHitTestVisible is false, so clicks pass through the decorative circle to whatever
            // lies beneath.
            Border bola = new Border
            {
                Width = DIAM_SETA, Height = DIAM_SETA,
                CornerRadius = new CornerRadius(DIAM_SETA / 2),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE1, 0xE7, 0xF0)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(-projecao, 0, -projecao, 0),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 10, ShadowDepth = 1, Opacity = 0.09,
                },
            };
            // With Stretch.None, the geometry draws at its own coordinates inside the 24×24 box: a
            // shaft along y=12 from x=6 to x=18 and a head meeting at (18,12).
            bola.Child = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 6,12 L 18,12 M 13,7 L 18,12 L 13,17"),
                Stroke = new SolidColorBrush(Color.FromRgb(0x0D, 0x2B, 0x57)),
                StrokeThickness = 2, Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.None,
                Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            return bola;
        }

        /// <summary>Linha fina vertical (1px, cinza claro, sem hit-test) entre as seções.</summary>
        internal static FrameworkElement LinhaEtapa()
        {
            // The line stretches vertically to the height of its slot, minus 8 at the top and 8 at
            // the bottom.
            return new Border
            {
                Width = 1,
                Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xED, 0xF5)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0, 8, 0, 8),
                IsHitTestVisible = false,
            };
        }

        /// <summary>Badge "Pavimento: &lt;nome&gt;" acima da arvore: icone de pavimento e texto que
        /// trunca, com o nome inteiro no hover.</summary>
        internal static UIElement CabecalhoNivel(string nivelNome)
        {
            Border root = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xF3, 0xFC)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(9, 5, 9, 6),
                Margin = new Thickness(0, 10, 0, 6),
            };
            // The Auto column fits the icon, and the star column gives the text all remaining
            // width so that CharacterEllipsis can trim it.
            Grid root_ = new Grid();
            root_.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root_.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            System.Windows.Shapes.Path icone = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 3,13 L 3,4 L 9,4 L 9,13 M 9,7 L 13,7 L 13,13 M 1,13 L 15,13"),
                Stroke = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE)),
                StrokeThickness = 1.3,
                Fill = Brushes.Transparent,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.None,
                Width = 16, Height = 16,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icone, 0);
            root_.Children.Add(icone);
            // A null name shows "Pavimento: ?" and leaves the tooltip null, so no tooltip appears.
            TextBlock txt = new TextBlock
            {
                Text = "Pavimento: " + (nivelNome ?? "?"),
                FontSize = 10.5, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE)),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = nivelNome,  // hover mostra o nome inteiro caso trunque
            };
            Grid.SetColumn(txt, 1);
            root_.Children.Add(txt);
            root.Child = root_;
            return root;
        }

        /// <summary>Nó da árvore de Áreas → Sub-áreas → Codificações: chevron clicável (90° quando
        /// aberto) + título + escala cinza + badge de contagem; corpo de disciplinas e corpo de
        /// nós-filhos exportados via parâmetros out (o corpo de disciplinas nasce visível só com
        /// nasceAberto=true).</summary>
        internal static UIElement NoArvore(int depth, string nome, string escala, int contagem,
            bool negrito, bool nasceAberto, Action<bool> aoAlternar,
            out StackPanel corpoDisciplinas, out StackPanel corpoFilhos)
        {
            StackPanel node = new StackPanel();
            // Only the disciplines body depends on nasceAberto; the children body is always
            // created visible.
            corpoDisciplinas = new StackPanel { Visibility = nasceAberto ? Visibility.Visible : Visibility.Collapsed };
            corpoFilhos = new StackPanel();
            // Out parameters cannot be captured by a lambda in C#, so the click handler uses this
            // local copy.
            StackPanel _corpo = corpoDisciplinas;
            // The chevron rotates about its centre and starts at 90° when the node is born open,
            // matching the body's visibility.
            System.Windows.Shapes.Path chevron = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 6,3.5 L 9.5,7 L 6,10.5"),
                Stroke = new SolidColorBrush(Color.FromRgb(0x6B, 0x74, 0x8C)), StrokeThickness = 1.4,
                Fill = Brushes.Transparent, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.None, Width = 14, Height = 14,
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(nasceAberto ? 90 : 0),
            };
            // Indentation grows by 15 per level, e.g. depth 2 gives a left margin of 12 + 30 = 42.
            StackPanel cabTxt = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12 + depth * 15, 2, 0, 2) };
            cabTxt.Children.Add(chevron);
            cabTxt.Children.Add(new TextBlock { Text = nome, FontSize = negrito ? 11.5 : 11,
                FontWeight = negrito ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = negrito ? new SolidColorBrush(Color.FromRgb(0x0D, 0x2B, 0x57)) : ArtemisTheme.TextoCorpoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            if (!string.IsNullOrEmpty(escala))
                cabTxt.Children.Add(new TextBlock { Text = "  (" + escala + ")", FontSize = 9,
                    Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center });
            // The badge tooltip uses the singular for exactly one item, e.g. 1 gives "1 vista" and
            // 3 gives "3 vistas".
            cabTxt.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xF3, 0xFC)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xCB, 0xDE, 0xF6)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1, 7, 2),
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = contagem.ToString(), FontSize = 8.5, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE)),
                    ToolTip = contagem.ToString() + (contagem == 1 ? " vista" : " vistas") },
            });
            Border cabec = new Border
            {
                Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                CornerRadius = new CornerRadius(6),
                Child = cabTxt,
            };
            // The hover background is set directly on enter and reset to transparent on leave,
            // since no style or trigger is used here.
            cabec.MouseEnter += (s2, e2) => cabec.Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF8, 0xFF));
            cabec.MouseLeave += (s2, e2) => cabec.Background = Brushes.Transparent;
            cabec.MouseLeftButtonDown += (s2, e2) =>
            {
                // Marking the event handled stops it from bubbling further up the visual tree.
                e2.Handled = true;
                // The new state is the inverse of the current visibility, and only the disciplines
                // body toggles; corpoFilhos stays as it is. aoAlternar receives the new open
                // state.
                bool aberto = _corpo.Visibility != Visibility.Visible;
                _corpo.Visibility = aberto ? Visibility.Visible : Visibility.Collapsed;
                ((RotateTransform)chevron.RenderTransform).Angle = aberto ? 90 : 0;
                if (aoAlternar != null) aoAlternar(aberto);
            };
            node.Children.Add(cabec);
            node.Children.Add(corpoDisciplinas);
            node.Children.Add(corpoFilhos);
            return node;
        }

        /// <summary>Linha de uma disciplina dentro de um nó: chip colorido com a sigla + nome. O
        /// CheckBox é OPCIONAL — sem CheckBox vira linha somente leitura. ativo=false dá Opacity
        /// reduzida e adiciona "(desativada)" no label.</summary>
        internal static UIElement LinhaVistaDisciplina(int depth, string sistema, CheckBox cb, bool ativo)
        {
            // The code is normalised first, so the chip colour, chip text and name lookup all use
            // the same form.
            sistema = DisciplinasVista.Normalizar(sistema);
            StackPanel linha = new StackPanel { Orientation = Orientation.Horizontal,
                Margin = new Thickness(16 + depth * 16, 2, 0, 2), Opacity = ativo ? 1 : 0.45 };
            // When a checkbox is supplied it goes first in the row, and the row and checkbox are
            // passed to LinhaAlternaCheck.
            if (cb != null) { linha.Children.Add(cb); LinhaAlternaCheck(linha, cb); }
            linha.Children.Add(new Border
            {
                Background = DisciplinasVista.PincelDe(sistema),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 2),
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = sistema, FontSize = 8, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White },
            });
            linha.Children.Add(new TextBlock { Text = DisciplinasVista.NomeDe(sistema), FontSize = 10.5,
                Foreground = ArtemisTheme.TextoCorpoBrush, VerticalAlignment = VerticalAlignment.Center });
            // The "(desativada)" note is appended after the name only for inactive rows.
            if (!ativo)
                linha.Children.Add(new TextBlock { Text = "  (desativada)", FontSize = 9,
                    FontStyle = FontStyles.Italic, Foreground = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center });
            return linha;
        }

        #region Eventos

        private void _OnAreaSelected(object s, SelectionChangedEventArgs e)
        {
            // While _atualizando is true, selection changes leave the state untouched.
            if (_atualizando) return;
            int idx = _lstAreas.SelectedIndex;
            // An index outside the list, such as -1 when nothing is selected, yields a null area.
            _area = (idx >= 0 && idx < _areas.Count) ? _areas[idx] : null;
            // The sub and the detail belong to the previous area, so they are cleared before the
            // three lists are refreshed.
            _sub = null; _det = null;
            _RefreshSubs(); _RefreshDets(); _RefreshPrevia();
        }

        private void _OnSubSelected(object s, SelectionChangedEventArgs e)
        {
            // Without a current area, there is no Subs list to index into.
            if (_atualizando || _area == null) return;
            int idx = _lstSubs.SelectedIndex;
            _sub = (idx >= 0 && idx < _area.Subs.Count) ? _area.Subs[idx] : null;
            _det = null;
            // Deleting and renaming a sub are enabled only while a sub is selected.
            _btnDelSub.IsEnabled = (_sub != null);
            _btnRenSub.IsEnabled = (_sub != null);
            _RefreshDets(); _RefreshPrevia();
        }

        private void _OnDetSelected(object s, SelectionChangedEventArgs e)
        {
            // Choosing a detail only sets _det and its buttons; no list is refreshed.
            if (_sub == null) return;
            int idx = _lstDets.SelectedIndex;
            _det = (idx >= 0 && idx < _sub.Detalhes.Count) ? _sub.Detalhes[idx] : null;
            _btnDelDet.IsEnabled = (_det != null);
            _btnRenDet.IsEnabled = (_det != null);
        }

        private bool _Tutorial(string chave, string titulo, string subtitulo, string video)
        {
            // Any exception from the tutorial window counts as true, so creation goes on.
            try { return JanelaTutorial.Mostrar(Window.GetWindow(_root), chave, titulo, subtitulo, video); }
            catch { return true; }
        }

        private void _OnAddArea(object s, RoutedEventArgs e)
        {
            // The handler returns early when _CriacaoBloqueada reports true.
            if (_CriacaoBloqueada()) return;
            // Without an active level the user gets an alert, and the window is never hidden.
            if (_nivel == null) { DialogoAviso.Alerta(Window.GetWindow(_root), "Abra uma planta baixa antes de definir areas.", "Nenhuma planta ativa"); return; }
            OnHideWindow?.Invoke();  // janela recolhe durante a criação
            // If the tutorial returns false, the window is shown again and the creation is
            // abandoned.
            if (!_Tutorial("tutorial_area_principal_oculto", "Como criar uma Área Principal", "Veja como delimitar a região antes de desenhar no modelo.", "1 - Area Principal.gif")) { OnShowWindow?.Invoke(); return; }
            _CriarAreaComPick();
        }

        /// <summary>Define a Área Principal por DOIS CLIQUES no modelo (PickBox) e pede o nome.
        /// Com uma retomada pendente, a janela fica suspensa e o balão "Editar Modelo" é mantido.</summary>
        private void _CriarAreaComPick()
        {
            // This request, typed "area", is what the balloon's "Editar Modelo" action passes on.
            global::CriarVistas.PedidoRetomada pedido = new global::CriarVistas.PedidoRetomada { Tipo = "area" };
            BalaoDica balao = BalaoDica.Mostrar("Defina a Área Principal",
                "Clique em dois cantos opostos no modelo para delimitar a área. Ela costuma cobrir o pavimento inteiro.",
                "Editar Modelo", () => _PedirEdicaoDoModelo(pedido));
            Autodesk.Revit.UI.Selection.PickedBox picked = null;
            try
            {
                // Cancelling the pick raises OperationCanceledException, which is treated as no
                // box picked rather than as an error.
                try { picked = _uidoc.Selection.PickBox(Autodesk.Revit.UI.Selection.PickBoxStyle.Directional, "Defina a Area Principal"); }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException) { picked = null; }
                // With a pending resume, the balloon's ownership moves to BalaoSuspenso and the
                // local is nulled, so the finally block does not dispose it. The early return
                // skips _RefreshTudo and OnShowWindow, leaving the window suspended.
                if (RetomadaPendente != null)
                {
                    BalaoSuspenso = balao; balao = null;
                    // Exceptions from OnSuspender are logged and do not propagate.
                    try { OnSuspender?.Invoke(); } catch (Exception ss) { global::CriarVistas.DiagVistas.Erro("OnSuspender", ss); }
                    return;
                }
                // The balloon is closed before the name prompt opens.
                balao?.Dispose(); balao = null;  // concluída ou desistida sem retomada — limpa o balão normalmente
                if (picked != null)
                {
                    string nome = _InputDialog("Nome da Area Principal", "Ex: 0. Pavimento Terreo");
                    // A null or blank name creates nothing, but the refresh and the window restore
                    // below still run.
                    if (!string.IsNullOrWhiteSpace(nome))
                    {
                        global::CriarVistas.AreaPrincipal nova = new global::CriarVistas.AreaPrincipal
                        {
                            // The name is trimmed, and LevelId falls back to -1 and LevelName to
                            // null when there is no level.
                            Nome  = nome.Trim(), Escala = DisciplinasVista.EscalaSemente("areas"),
                            BB    = _BboxDePickBox(picked),
                            LevelId = _nivel != null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(_nivel.Id) : -1L,
                            LevelName = _nivel != null ? _nivel.Name : null,
                        };
                        // The new area is also made the current selection before the refresh.
                        _areas.Add(nova);
                        _area = nova;
                    }
                }
            }
            catch (Exception ex) { global::CriarVistas.DiagVistas.Erro("_CriarAreaComPick", ex); }
            finally { try { balao?.Dispose(); } catch { } }
            _RefreshTudo();
            OnShowWindow?.Invoke();
        }

        private void _OnDelArea(object s, RoutedEventArgs e)
        {
            // With no area selected, there is nothing to delete.
            if (_area == null) return;
            _areas.Remove(_area);
            // Removing an area invalidates its sub and detail, so all three selections are
            // cleared.
            _area = null; _sub = null; _det = null;
            _RefreshTudo();
        }

        /// <summary>Nome EXIBIDO da Área Principal na árvore: o container implícito com o rótulo
        /// padrão "Subareas" é exibido como "Ambientes"; os demais nomes ficam intactos.</summary>
        private static string _NomeTela(global::CriarVistas.AreaPrincipal a)
        {
            // A null area is shown as an empty string.
            if (a == null) return "";
            if (!a.Implicita || a.Nome == null) return a.Nome;
            string s = ArtemisConfig.RotuloSubAvulsa;
            if (string.IsNullOrWhiteSpace(s)) s = "Subareas";
            // The text is renamed only when the label is the default "Subareas" and the name
            // starts with it, e.g. "Subareas 2" becomes "Ambientes 2". With a custom label, the
            // name stays unchanged.
            if (s != "Subareas" || !a.Nome.StartsWith(s, StringComparison.Ordinal)) return a.Nome;
            return "Ambientes" + a.Nome.Substring(s.Length);
        }

        /// <summary>Container implícito para as Sub-Áreas diretas do pavimento ativo: sem BB, marcado
        /// como Implicita, nome "{rótulo} [n]" único entre as áreas; os checks dele nascem desmarcados.</summary>
        private global::CriarVistas.AreaPrincipal _CriarConteinerImplicito()
        {
            string baseNome = ArtemisConfig.RotuloSubAvulsa;
            if (string.IsNullOrWhiteSpace(baseNome)) baseNome = "Subareas";
            // Numbering starts at 2 and the comparison ignores case, e.g. with "Subareas" and
            // "subareas 2" taken, the name becomes "Subareas 3".
            string nome = baseNome; int n = 2;
            while (_areas.Any(a => string.Equals(a.Nome, nome, StringComparison.OrdinalIgnoreCase)))
                nome = baseNome + " " + (n++);
            global::CriarVistas.AreaPrincipal novo = new global::CriarVistas.AreaPrincipal
            {
                // A null BB together with Implicita = true marks the container as having no drawn
                // region.
                Nome = nome, Escala = DisciplinasVista.EscalaSemente("areas"), BB = null, Implicita = true,
                LevelId = _nivel != null ? Autodesk.Revit.DB.ElementIdCompat.ValorId(_nivel.Id) : -1L,
                LevelName = _nivel != null ? _nivel.Name : null,
            };
            // For every code from _Siglas, the check stored under this area's key in _checksArea
            // is set to false.
            string ck = global::CriarVistas.RegraCheckVista.ChaveArea(novo);
            foreach (string k in _Siglas()) _Dic(_checksArea, k)[ck] = false;
            // The container is added to _areas but not selected; the caller receives it.
            _areas.Add(novo);
            return novo;
        }
        #endregion
    }
}
