/*
 * Builds the WPF rows that the colored-export window shows in its lists: system sub-rows inside a
 * family/type group, clickable type cards, MEP system cards with expandable subtype rows, an
 * empty-list message, and type rows built through a generic builder. Each builder wraps a Grid in
 * a Border, with a color swatch, a text stack and a count chip in separate columns. Click handlers
 * open a color dialog and write the chosen Revit color back into the info object they were given,
 * then repaint only that swatch. Inner swatches and buttons mark the mouse event handled so the
 * enclosing card's handler does not act a second time. When a change alters which controls or
 * status texts a row should show, `_RenderizarLista` is called to rebuild the whole list.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Artemis.Exportar.IFCColorido;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Exportar
{
    public abstract partial class ExportColoridoWindowBase : Window
    {
        // ---------------- Sub-linhas no estilo moderno (cards com chip) ----------------

        // Color-by-Family: sub-linha de um sistema dentro do grupo Família/Tipo — swatch + nome + chip de qtde.
        private Border _CriarSubLinhaSistemaUsuario(
            GrupoFamiliaTipos grupo,
            string nomeSistema,
            int qtde)
        {
            // The outer card uses a fixed background per theme, chosen from
            // `ArtemisTheme.IsEscuro` when the row is built. A later theme switch only shows up
            // once the row is built again.
            var sub = new Border
            {
                Background = ArtemisTheme.IsEscuro
                    ? new SolidColorBrush(_Hex("#11162B"))
                    : new SolidColorBrush(_Hex("#F5F7FC")),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 5),
            };

            // Three columns: the swatch and the chip size to their content, and the star column
            // gives the name whatever width is left. A long name is therefore cut with an ellipsis
            // instead of pushing the chip out of view.
            var kg = new Grid();
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The lookup only matches user systems with exactly the same name. If `_sistemas` is
            // null or nothing matches, `sis` stays null and the row reads "sem sistema MEP" in
            // italics. For example, a system present in `_sistemas` with `IsSistemaUsuario` false
            // still counts as no match.
            var sis = _sistemas?.FirstOrDefault(s => s.IsSistemaUsuario && s.Nome == nomeSistema);

            // This swatch has no click handler and is drawn at 0.75 opacity. It shows the group's
            // effective color, which is shared by every system in the family, so the color cannot
            // be edited per system here. The tooltip points the user to the other tab.
            var swatch = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(4),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Opacity = 0.75,
                Background = new SolidColorBrush(_RevitToWpf(grupo.CorEfetiva)),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Nesta aba a cor e por FAMILIA/tipo de tubo — todos os sistemas que usam esta "
                        + "familia saem com a mesma cor.\nPara dar uma cor a \"" + nomeSistema + "\" separadamente, "
                        + "use a aba \"Por Sistema MEP\"."
            };
            Grid.SetColumn(swatch, 0);
            kg.Children.Add(swatch);

            var hstk = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            hstk.Children.Add(new TextBlock
            {
                Text = nomeSistema,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            hstk.Children.Add(new TextBlock
            {
                Text = sis != null ? "sistema MEP" : "sem sistema MEP",
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize = 9.5,
                FontStyle = sis == null ? FontStyles.Italic : FontStyles.Normal,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(hstk, 1);
            kg.Children.Add(hstk);

            // The quantity is the count passed in by the caller for this system within the group,
            // not the system's total.
            var qChip = _CriarChipContagem(qtde);
            qChip.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(qChip, 2);
            kg.Children.Add(qChip);

            sub.Child = kg;
            return sub;
        }

        // Color-by-Type: card clicável que abre o color picker.
        private Border _CriarSubLinhaTipo(TipoTuboInfo tp)
        {
            var sub = new Border
            {
                Background = ArtemisTheme.IsEscuro
                    ? new SolidColorBrush(_Hex("#11162B"))
                    : new SolidColorBrush(_Hex("#F5F7FC")),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 5),
            };

            // Same three-column layout as the family sub-row: swatch, stretching name, and count
            // chip.
            var kg = new Grid();
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var swatch = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(4),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(_RevitToWpf(tp.CorEscolhida)),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Clicking the swatch and clicking the card do the same thing. This handler sets
            // `Handled` so the card's handler, which checks it, does not open a second dialog for
            // the same click.
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // The current color is passed as the dialog's starting value. A null result is
                // treated as cancel and leaves both the model and the swatch unchanged.
                var c = _AbrirColorDialog(tp.CorEscolhida);
                if (c != null)
                {
                    // The new color is written into the shared `TipoTuboInfo` object, so whatever
                    // reads `tp.CorEscolhida` later sees the choice without a rebuild.
                    tp.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(_RevitToWpf(c));
                }
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            kg.Children.Add(swatch);

            var hstk = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            hstk.Children.Add(new TextBlock
            {
                Text = tp.Nome ?? "(sem nome)",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            Grid.SetColumn(hstk, 1);
            kg.Children.Add(hstk);

            var qChip = _CriarChipContagem(tp.QtdeTubos);
            qChip.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(qChip, 2);
            kg.Children.Add(qChip);

            sub.Child = kg;
            sub.Cursor = System.Windows.Input.Cursors.Hand;
            sub.MouseLeftButtonUp += (s, e) =>
            {
                // Skips clicks the swatch has already handled, so one release opens at most one
                // dialog.
                if (e.Handled) return;
                var c = _AbrirColorDialog(tp.CorEscolhida);
                if (c != null)
                {
                    tp.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(_RevitToWpf(c));
                }
                e.Handled = true;
            };
            return sub;
        }

        /// <summary>
        /// Shown in place of a list that has nothing to display. The text wraps and is centered, so
        /// long messages stay inside narrow panels.
        /// </summary>
        private UIElement _CriarMensagemVazia(string texto)
        {
            return new TextBlock
            {
                Text = texto,
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontStyle = FontStyles.Italic,
                FontSize = 12,
                Margin = new Thickness(8, 20, 8, 20),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        // Card de sistema MEP: o click no swatch abre o color picker.
        // Se algum subtipo tiver cor própria, o picker oferece aplicar a cor em cascata
        // (limpa as cores dos subtipos e redesenha a lista).
        // Sub-itens com cor própria (CorEscolhida != null) aparecem com indicador e têm swatch
        // independente; clicar nele abre o picker pra cor própria DO SUBTIPO.
        private Border _CriarLinhaSistema(SistemaInfo sis)
        {
            // The card's tooltip is built inside a try block and any exception is swallowed. If
            // building it fails, the card is simply shown without a tooltip.
            var card = _CriarCardModerno();
            try
            {
                var tdsb = new System.Text.StringBuilder();
                tdsb.Append("Sistema: ").Append(sis.Nome ?? "(sem nome)");
                if (!string.IsNullOrEmpty(sis.Classificacao))
                    tdsb.Append("\nClassificação Revit: ").Append(sis.Classificacao);
                tdsb.Append("\nTubos: ").Append(sis.QtdeTubos);
                // Sample IDs are only listed when there is at least one. They are joined with ", "
                // so the user can paste them into Revit's Select by ID.
                if (sis.IdsAmostraTubos != null && sis.IdsAmostraTubos.Count > 0)
                {
                    tdsb.Append("\n\nIDs de amostra (Manage > Select by ID):\n");
                    tdsb.Append(string.Join(", ", sis.IdsAmostraTubos));
                }
                card.ToolTip = tdsb.ToString();
            }
            catch { }

            // `linhas` stacks the main row grid and, below it, the hidden subtype container. There
            // are four columns: swatch, name, count chip and expand button.
            var linhas = new StackPanel();
            var kg = new Grid();
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Starts collapsed and is indented 40 units on the left, so the subtypes sit under the
            // name rather than under the swatch. It is only added to the card when subtypes exist.
            var subContainer = new StackPanel
            {
                Margin = new Thickness(40, 10, 0, 2),
                Visibility = Visibility.Collapsed
            };

            // Computed once when the card is built. Later changes to `SubTipos` do not update
            // expand behavior until the list is rendered again.
            bool temSubs = sis.SubTipos != null && sis.SubTipos.Count > 0;

            var swatch = new Border
            {
                Width = 30, Height = 30,
                CornerRadius = new CornerRadius(6),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(_RevitToWpf(sis.CorEscolhida)),
                VerticalAlignment = VerticalAlignment.Center
            };
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // The cascade dialog is only offered when at least one subtype has its own color.
                // Otherwise a plain dialog is enough, because every subtype already inherits the
                // system color.
                if (sis.SubTipos != null && System.Linq.Enumerable.Any(sis.SubTipos, x => x.CorEscolhida != null))
                {
                    var picked = _AbrirColorDialogComCascade(sis.CorEscolhida);
                    if (picked.cor != null)
                    {
                        sis.CorEscolhida = picked.cor;
                        swatch.Background = new SolidColorBrush(_RevitToWpf(picked.cor));
                        // A cascade clears every subtype's chosen and suggested colors, so they
                        // all inherit again. The list is then rebuilt, because subtype swatches,
                        // "cor propria" labels and reset buttons are fixed when their rows are
                        // built and would otherwise stay stale.
                        if (picked.cascade && sis.SubTipos != null)
                        {
                            foreach (var x in sis.SubTipos)
                            {
                                x.CorEscolhida = null;
                                x.CorSugerida = null;
                            }
                            _RenderizarLista();
                        }
                    }
                }
                else
                {
                    var c = _AbrirColorDialog(sis.CorEscolhida);
                    if (c != null)
                    {
                        sis.CorEscolhida = c;
                        swatch.Background = new SolidColorBrush(_RevitToWpf(c));
                    }
                }
                // Marks the click handled so the card's handler does not also toggle the card or
                // open another dialog.
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            kg.Children.Add(swatch);

            // Linha de texto: nome + sub-info (qtd de subtipos quando há)
            var hstk = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            hstk.Children.Add(new TextBlock
            {
                Text = sis.Nome ?? "(sem nome)",
                Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Example: with three subtypes the second line reads "3 tipo(s)". With none the string
            // is empty and no second line is added.
            string subInfo = temSubs ? sis.SubTipos.Count + " tipo(s)" : "";
            if (!string.IsNullOrEmpty(subInfo))
            {
                hstk.Children.Add(new TextBlock
                {
                    Text = subInfo,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontSize = 10.5,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(hstk, 1);
            kg.Children.Add(hstk);

            var chip = _CriarChipContagem(sis.QtdeTubos);
            Grid.SetColumn(chip, 2);
            kg.Children.Add(chip);

            // Botão "expand" — ícone de triângulo (chevron em estilo moderno) em vez de texto;
            // o triângulo aponta pra baixo/cima conforme expanded/collapsed e fica invisível quando o
            // sistema não tem subtipos.
            var txtExpander = new System.Windows.Shapes.Path
    {
                Data = System.Windows.Media.Geometry.Parse("M 2,4 L 12,4 L 7,10 Z"),  // chevron para baixo
                Fill = ArtemisTheme.TextoDicaBrush,
                Stretch = Stretch.Uniform,
                Width = 10, Height = 10,
                VerticalAlignment = VerticalAlignment.Center
    };
            // With no subtypes the button is disabled and fully transparent instead of collapsed.
            // It still takes up its 28-unit column, so the chips stay aligned across all cards.
            var btn = new Button
            {
                Content = txtExpander,
                Width = 28,
                Height = 28,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = temSubs ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                IsEnabled = temSubs,
                Opacity = temSubs ? 1.0 : 0.0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            btn.Template = _TemplateBotaoFlat();
            // Shared by the button and the card click. It flips the container's visibility and
            // swaps the chevron geometry to match, and does nothing when the system has no
            // subtypes.
            Action toggleExpand = () =>
            {
                if (!temSubs) return;
                if (subContainer.Visibility == Visibility.Visible)
                {
                    subContainer.Visibility = Visibility.Collapsed;
                    txtExpander.Data = System.Windows.Media.Geometry.Parse("M 2,4 L 12,4 L 7,10 Z");  // chevron para baixo
                }
                else
                {
                    subContainer.Visibility = Visibility.Visible;
                    txtExpander.Data = System.Windows.Media.Geometry.Parse("M 7,4 L 12,10 L 2,10 Z");  // chevron para cima
                }
            };
            btn.Click += (s, e) => toggleExpand();
            // Registered with `handledEventsToo` set to true, so the mouse-up is always marked
            // handled even if the button already consumed it. Without this, a click on the button
            // could also reach the card's handler and toggle the card a second time, cancelling
            // the first toggle.
            btn.AddHandler(Button.MouseLeftButtonUpEvent,
                new System.Windows.Input.MouseButtonEventHandler((s, e) => e.Handled = true), true);
            Grid.SetColumn(btn, 3);
            kg.Children.Add(btn);

            linhas.Children.Add(kg);

            // Sub-itens (se houver), empilhados logo abaixo da linha principal
            if (temSubs)
            {
                // One row is built per subtype, in the order of `SubTipos`, and each receives the
                // parent system so it can fall back to the system color.
                foreach (var sub in sis.SubTipos)
                    subContainer.Children.Add(_CriarLinhaSubtipo(sis, sub));
                linhas.Children.Add(subContainer);
            }

            card.Child = linhas;

            card.Cursor = System.Windows.Input.Cursors.Hand;
            // A click on the card body expands or collapses it when there are subtypes. With no
            // subtypes, the click acts like a swatch click and opens the color dialog.
            card.MouseLeftButtonUp += (s, e) =>
            {
                if (e.Handled) return;
                if (temSubs)
                {
                    toggleExpand();
                }
                else
                {
                    var c = _AbrirColorDialog(sis.CorEscolhida);
                    if (c != null)
                    {
                        sis.CorEscolhida = c;
                        swatch.Background = new SolidColorBrush(_RevitToWpf(c));
                    }
                }
                e.Handled = true;
            };
            return card;
        }

        // Sub-item do sistema com cor própria + swatch separado
        private Border _CriarLinhaSubtipo(SistemaInfo paiSis, SistemaSubTipoInfo sub)
        {
            // Same background and spacing as the other sub-rows, so subtype rows look like the
            // family and type sub-rows.
            var subCard = new Border
            {
                Background = ArtemisTheme.IsEscuro
                    ? new SolidColorBrush(_Hex("#11162B"))
                    : new SolidColorBrush(_Hex("#F5F7FC")),
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, 5),
            };

            // Four columns: swatch, name and status, the optional reset button, and the count
            // chip. When there is no reset button, column 2 is an empty Auto column with no width.
            var kg = new Grid();
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            kg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Cor efetiva do subtipo (pra exibição): subtipo.CorEscolhida (custom) OU sistemaPai.CorEscolhida
            Func<Autodesk.Revit.DB.Color> corEfetiva = () =>
                sub.CorEscolhida ?? paiSis.CorEscolhida;

            // The accent border marks a subtype with its own color. It is decided once here, and
            // the click handlers set it again when a color is chosen.
            var swatch = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(4),
                BorderBrush = sub.CorEscolhida != null
                    ? ArtemisTheme.AccentSecundarioBrush
                    : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = new SolidColorBrush(_RevitToWpf(corEfetiva())),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Click no swatch do subtipo: abre picker pra cor PROPRIA do subtipo.
            // Cor anterior (herdada ou propria) e usada como default do dialog.
            swatch.MouseLeftButtonUp += (s, e) =>
            {
                // Evaluated at click time, so the dialog starts from the subtype's own color or,
                // failing that, the parent system's current color. Cancelling leaves the subtype
                // inheriting or keeping its color as before.
                var c = _AbrirColorDialog(corEfetiva());
                if (c != null)
                {
                    sub.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(_RevitToWpf(c));
                    swatch.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                }
                e.Handled = true;
            };
            Grid.SetColumn(swatch, 0);
            kg.Children.Add(swatch);

            var txtStk = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            txtStk.Children.Add(new TextBlock
            {
                Text = sub.Nome ?? "(sem nome)",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // Indicador de status: "herda" ou "cor propria"
            string statusTxt = sub.CorEscolhida == null ? "herda" : "cor propria";
            // The status label is fixed when the row is built. After a color is picked it changes
            // only on the next rendering of the list.
            txtStk.Children.Add(new TextBlock
            {
                Text = statusTxt,
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize = 9.5,
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(txtStk, 1);
            kg.Children.Add(txtStk);

            // Botao de reset visivel, direto:
            // aparece APENAS quando o subtipo tem cor propria (cor != null).
            // Click direto, sem confirmacao: a operacao e revertivel (usuario pode
            // trocar cor propria de novo pelo picker se quiser).
            if (sub.CorEscolhida != null)
            {
                var resetBtn = new Button
                {
                    // Seta circular (refresh) desenhada via Path no estilo outline - nada de glyph
                    // emoji/Segoe MDL2 que renderizam como "?" ou como fontes coloridas no Revit.
                    Content = new System.Windows.Shapes.Path
                    {
                        Data = _BuildRefreshIconGeometry(),
                        Stretch = Stretch.Uniform,
                        Width = 12, Height = 12,
                        Fill = ArtemisTheme.TextoCorpoBrush,
                        Stroke = ArtemisTheme.TextoCorpoBrush,
                        StrokeThickness = 1.2
                    },
                    Width = 24, Height = 24,
                    Padding = new Thickness(0),
                    Background = ArtemisTheme.IsEscuro
                        ? new SolidColorBrush(_Hex("#2A3050"))
                        : new SolidColorBrush(_Hex("#DCE0EC")),
                    BorderThickness = new Thickness(0),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Voltar a herdar cor do sistema",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0)
                };
                resetBtn.Template = _BotaoRoundedTemplate(6);
                // Clears the subtype's own color and rebuilds the whole list. This makes the
                // swatch show the parent color again, the status read "herda", and the reset
                // button disappear.
                resetBtn.Click += (s, e) =>
                {
                    sub.CorEscolhida = null;
                    _RenderizarLista();
                };
                Grid.SetColumn(resetBtn, 2);
                kg.Children.Add(resetBtn);
            }

            // The chip sits in the last column, so it stays at the right edge whether or not the
            // reset button exists.
            var qChip = _CriarChipContagem(sub.QtdeTubos);
            qChip.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(qChip, 3);
            kg.Children.Add(qChip);

            subCard.Child = kg;
            subCard.Cursor = System.Windows.Input.Cursors.Hand;
            // Clicking anywhere else on the subtype card does the same as clicking its swatch. The
            // `Handled` check stops the swatch's click from opening a second dialog.
            subCard.MouseLeftButtonUp += (s, e) =>
            {
                if (e.Handled) return;
                var c = _AbrirColorDialog(corEfetiva());
                if (c != null)
                {
                    sub.CorEscolhida = c;
                    swatch.Background = new SolidColorBrush(_RevitToWpf(c));
                    swatch.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                }
                e.Handled = true;
            };
            return subCard;
        }

        /// <summary>
        /// Delegates to the generic row builder, passing a getter and a setter so that builder
        /// reads and writes `tp.CorEscolhida` directly. A null name is shown as "(sem nome)".
        /// </summary>
        private Border _CriarLinhaTipo(TipoTuboInfo tp)
        {
            return _CriarLinhaGenerica(
                tp.Nome ?? "(sem nome)",
                () => tp.CorEscolhida,
                c => tp.CorEscolhida = c,
                tp.QtdeTubos,
                null,
                null);
        }
    }
}
