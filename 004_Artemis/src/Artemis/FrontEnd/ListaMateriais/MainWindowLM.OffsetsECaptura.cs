/*
 * Builds the WPF cards where the user sets the Topo and Base offsets used to capture pieces on
 * each floor level, plus small control factories the window shares. _CardsOffsetsLegado places two
 * cards in a caller's grid: one opens ConfigOffsetsWindow, the other shows an explanatory diagram
 * whose legends and Hidraulico/Sanitario segments are kept in sync by local closures.
 * _CardFaixaCaptura returns a single card whose highlighted segment is derived from the nodes'
 * offsets through FaixaCapturaPainel.EstadoDaPilula. Both cards read the floors through
 * _NosDaCaptura and _NosMarcados, write offsets through _AplicarOffsetGlobal or the dialog, and
 * call _AtualizarDiagrama only after the dialog is confirmed. The remaining methods build styled
 * cards, radio buttons, check boxes and a dark hover button.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.CriarCarrinhoFE;
using ComprasDoMeuJeito;
using WpfOri = System.Windows.Controls.Orientation;
using MediaColor = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        // ──────────────────────────────────────────────────────────────
        // Card 'Captura de offsets' (refator): botao de abrir a config + explicacao.
        private void _CardsOffsetsLegado(Grid grid)
        {
            // Local helper that gives a legend's title and value the same colour. The value
            // TextBlock comes from the caller because atualizarLegendas later rewrites that same
            // instance (vSup or vInf). Each TextBlock may be passed only once, since a WPF element
            // can have only one parent.
            StackPanel Legenda(string titulo, TextBlock valorTb, string hex)
            {
                // ColorConverter throws for a string it cannot parse, so callers pass literal hex
                // colour strings.
                SolidColorBrush cor = new SolidColorBrush((MediaColor)ColorConverter.ConvertFromString(hex));
                StackPanel painel = new StackPanel();
                painel.Children.Add(new TextBlock() { Text = titulo, FontSize = 11d, FontWeight = FontWeights.SemiBold, Foreground = cor });
                valorTb.FontSize = 13d;
                valorTb.FontWeight = FontWeights.Bold;
                valorTb.Foreground = cor;
                valorTb.Margin = new Thickness(0d, 1d, 0d, 0d);
                painel.Children.Add(valorTb);
                return painel;
            }

            // Placeholder values until atualizarLegendas writes the offsets of the captured floors.
            TextBlock vSup = new TextBlock() { Text = "0,00 m" };
            TextBlock vInf = new TextBlock() { Text = "0,00 m" };
            // Each legend shows the offset (m) that every captured floor shares, rounded as in the
            // per-floor grid, or "Por pavimento" when the floors differ; with no floors it keeps
            // its text.
            Action atualizarLegendas = () =>
            {
                // The nodes are read fresh on every call, so the legends reflect whatever the
                // dialog or setModo last wrote to them.
                List<NivelNode> nos = _NosDaCaptura();
                if (nos.Count == 0) return;
                // Offsets are compared as formatted strings, so values that round to the same text
                // count as equal. Example: two floors whose OffsetTopo formats identically leave
                // one distinct entry, and the legend shows it plus " m". If they format
                // differently the count is 2, and the legend shows "Por pavimento".
                List<string> topos = nos.Select(n => FaixaCapturaPainel.Formatar(n.OffsetTopo)).Distinct().ToList();
                List<string> bases = nos.Select(n => FaixaCapturaPainel.Formatar(n.OffsetBase)).Distinct().ToList();
                vSup.Text = topos.Count == 1 ? topos[0] + " m" : "Por pavimento";
                vInf.Text = bases.Count == 1 ? bases[0] + " m" : "Por pavimento";
            };
            // Declared as null first so setModo and the segment click lambdas can capture the
            // variables. Both are assigned below, before any click can run setModo.
            Border segHid = null;
            Border segSan = null;
            Action<bool> setModo = null;

            // Puts an element in the caller's grid at the given row, column and column span, then
            // adds it as a child.
            Action<UIElement, int, int, int> posicionar = (elemento, linha, coluna, span) =>
            {
                Grid.SetRow(elemento, linha);
                Grid.SetColumn(elemento, coluna);
                Grid.SetColumnSpan(elemento, span);
                grid.Children.Add(elemento);
            };

            RoutedEventHandler abrirConfig = (s, e) =>
            {
                // The dialog gets every floor of the capture and, separately, the checked subset.
                // Setting Owner to _window keeps the modal dialog above this window.
                ConfigOffsetsWindow janela = new ConfigOffsetsWindow(_NosDaCaptura(), _NosMarcados(), true) { Owner = _window };
                if (janela.ShowDialog() == true)
                {
                    // The diagram and the legends are refreshed only on a confirmed dialog; after a
                    // cancel the nodes, and so both, keep their current values.
                    _AtualizarDiagrama();
                    atualizarLegendas();
                }
            };

            StackPanel conteudoOffsets = new StackPanel();
            conteudoOffsets.Children.Add(new TextBlock() { Text = "Defina as distancias em relacao aos niveis consideradas na captura das pecas. O modo (Hidraulico/Sanitario) e escolhido no card ao lado.", FontSize = 11.5, Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 0d, 0d, 14d) });
            Border btnConfig = _MakeButton("Configurar offsets...", "#3B82F6");
            btnConfig.HorizontalAlignment = HorizontalAlignment.Left;
            // The click handler is attached only when _MakeButton wraps a Button. Otherwise the
            // card still shows, but the button does nothing.
            if (btnConfig.Child is Button botao)
            {
                botao.Click += abrirConfig;
            }
            conteudoOffsets.Children.Add(btnConfig);
            conteudoOffsets.Children.Add(new TextBlock() { Text = "Offsets padrao recomendados para a maioria dos projetos.", FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 12d, 0d, 0d) });
            // The offsets card goes in row 0, column 0. The explanation card is placed next to it
            // in column 1.
            posicionar(_CardConfig(59422, "Captura de offsets", conteudoOffsets), 0, 0, 1);

            // ── modo escala: seg Hidraulico/Sanitario + diagrama da faixa ──
            StackPanel conteudoFaixa = new StackPanel();
            // Hidraulico applies the global offset 0 and Sanitario applies -1, the same pair
            // _CardFaixaCaptura uses. The legends are recomputed right after, and then only the
            // chosen segment is highlighted.
            setModo = hid =>
            {
                _AplicarOffsetGlobal(hid ? 0d : -1d);
                atualizarLegendas();
                _PintarSeg(segHid, hid);
                _PintarSeg(segSan, !hid);
            };

            StackPanel linhaModo = new StackPanel() { Orientation = WpfOri.Horizontal };
            linhaModo.Margin = new Thickness(0d, 0d, 0d, 12d);
            linhaModo.Children.Add(new TextBlock() { Text = "Modo:", FontSize = 11.5, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 8d, 0d) });
            Border pilula = new Border() { CornerRadius = new CornerRadius(8d), BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1d), Padding = new Thickness(2d), Background = Brushes.Transparent };
            StackPanel segs = new StackPanel() { Orientation = WpfOri.Horizontal };
            segHid = _SegEscala("Hidraulico", () => setModo(true));
            segSan = _SegEscala("Sanitario", () => setModo(false));
            segs.Children.Add(segHid);
            segs.Children.Add(segSan);
            pilula.Child = segs;
            linhaModo.Children.Add(pilula);
            conteudoFaixa.Children.Add(linhaModo);
            conteudoFaixa.Children.Add(new TextBlock() { Text = "Cada peca e capturada entre o limite superior e o inferior do nivel. Esses limites vem dos offsets (Topo/Base) configurados ao lado:", FontSize = 11.5, Foreground = ArtemisTheme.TextoDicaBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0d, 0d, 0d, 12d) });

            // The diagram has three columns: the section image, the band, and the legends.
            Grid diagrama = new Grid();
            // The row heights split 1 : 1.5 : 1 over 182 units, which is 3.5 stars of 52 each.
            // That gives rows of 52, 78 and 52, so the band row sits in the middle and is the
            // tallest.
            diagrama.Height = 182d;
            diagrama.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            // This fixed 58-wide column holds the band and both limit lines, so they stay aligned
            // with each other.
            diagrama.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(58d) });
            diagrama.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            diagrama.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1d, GridUnitType.Star) });
            diagrama.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1.5, GridUnitType.Star) });
            diagrama.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1d, GridUnitType.Star) });

            // The image is added only if _CarregarCorte returns one. Without it, the Auto column 0
            // has no children and collapses to zero width.
            BitmapSource corte = _CarregarCorte();
            if (corte != null)
            {
                Image imagem = new Image() { Source = corte, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(imagem, 0);
                Grid.SetRowSpan(imagem, 3);
                diagrama.Children.Add(imagem);
            }

            MediaColor corTopo = (MediaColor)ColorConverter.ConvertFromString("#16A34A");
            MediaColor corBase = (MediaColor)ColorConverter.ConvertFromString("#2563EB");
            MediaColor corFaixa = (MediaColor)ColorConverter.ConvertFromString("#7355C8");

            Rectangle faixa = new Rectangle();
            // An alpha of 28 out of 255 makes the band a faint tint of corFaixa, about 11%
            // opacity.
            faixa.Fill = new SolidColorBrush(MediaColor.FromArgb(28, corFaixa.R, corFaixa.G, corFaixa.B));
            faixa.RadiusX = 3d;
            faixa.RadiusY = 3d;
            // The right margin of 8 leaves the band 50 wide inside the 58 column.
            faixa.Margin = new Thickness(0d, 0d, 8d, 0d);
            Grid.SetColumn(faixa, 1);
            Grid.SetRow(faixa, 1);
            diagrama.Children.Add(faixa);

            // Builds one dashed limit line (4 on, 3 off) with a dot, in the given colour.
            Func<MediaColor, FrameworkElement> linhaLimite = cor =>
            {
                Grid g = new Grid();
                // At 48 long, the dash fits inside the 58 column.
                Line traco = new Line() { X1 = 0d, Y1 = 0d, X2 = 48d, Y2 = 0d };
                traco.Stroke = new SolidColorBrush(cor);
                traco.StrokeThickness = 1.6;
                DoubleCollection dashes = new DoubleCollection();
                dashes.Add(4d);
                dashes.Add(3d);
                traco.StrokeDashArray = dashes;
                traco.HorizontalAlignment = HorizontalAlignment.Left;
                traco.VerticalAlignment = VerticalAlignment.Center;
                g.Children.Add(traco);
                Ellipse ponto = new Ellipse() { Width = 8d, Height = 8d };
                ponto.Fill = new SolidColorBrush(cor);
                ponto.HorizontalAlignment = HorizontalAlignment.Right;
                ponto.VerticalAlignment = VerticalAlignment.Center;
                // The dot is right-aligned with the same margin of 8 as the band, so it sits on
                // the band's right edge.
                ponto.Margin = new Thickness(0d, 0d, 8d, 0d);
                g.Children.Add(ponto);
                return g;
            };

            FrameworkElement limSup = linhaLimite(corTopo);
            Grid.SetColumn(limSup, 1);
            Grid.SetRow(limSup, 0);
            // Bottom-aligning in row 0 here, and top-aligning in row 2 below, puts the two lines
            // right against the band's top and bottom edges.
            limSup.VerticalAlignment = VerticalAlignment.Bottom;
            diagrama.Children.Add(limSup);

            FrameworkElement limInf = linhaLimite(corBase);
            Grid.SetColumn(limInf, 1);
            Grid.SetRow(limInf, 2);
            limInf.VerticalAlignment = VerticalAlignment.Top;
            diagrama.Children.Add(limInf);

            // Uses the same hex as corTopo, so each legend matches its limit line.
            StackPanel legSup = Legenda("Limite superior (Topo)", vSup, "#16A34A");
            legSup.VerticalAlignment = VerticalAlignment.Bottom;
            legSup.Margin = new Thickness(2d, 0d, 0d, 0d);
            Grid.SetColumn(legSup, 2);
            Grid.SetRow(legSup, 0);
            diagrama.Children.Add(legSup);

            TextBlock legFaixa = new TextBlock() { Text = "Faixa de captura", FontSize = 11d, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(corFaixa), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2d, 0d, 0d, 0d) };
            Grid.SetColumn(legFaixa, 2);
            Grid.SetRow(legFaixa, 1);
            diagrama.Children.Add(legFaixa);

            StackPanel legInf = Legenda("Limite inferior (Base)", vInf, "#2563EB");
            legInf.VerticalAlignment = VerticalAlignment.Top;
            legInf.Margin = new Thickness(2d, 0d, 0d, 0d);
            Grid.SetColumn(legInf, 2);
            Grid.SetRow(legInf, 2);
            diagrama.Children.Add(legInf);

            conteudoFaixa.Children.Add(diagrama);
            posicionar(_CardConfig(59718, "Como funciona?", conteudoFaixa), 0, 1, 1);
            // The card starts with Hidraulico highlighted. setModo is not called while building,
            // so no global offset is applied yet.
            _PintarSeg(segHid, true);
            _PintarSeg(segSan, false);
            // Fills vSup and vInf from the current nodes once the controls exist.
            atualizarLegendas();
        }

        // ──────────────────────────────────────────────────────────────
        // Card "Faixa de captura": [Hidraulico|Sanitario] aplica o offset global;
        // [Ajustar por pavimento] abre a grade do ConfigOffsetsWindow. O modo atual
        // e detectado por EstadoDaPilula.
        private Border _CardFaixaCaptura()
        {
            // The layout is three columns: the segment pill, a stretching summary text, and the
            // adjust button.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1d, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            Border pilula = new Border() { CornerRadius = new CornerRadius(8d), BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1d), Padding = new Thickness(2d), Background = ArtemisTheme.FundoCardBrush, VerticalAlignment = VerticalAlignment.Center };
            StackPanel segs = new StackPanel() { Orientation = WpfOri.Horizontal };
            TextBlock resumo = new TextBlock() { FontSize = 12d, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14d, 0d, 12d, 0d), TextTrimming = TextTrimming.CharacterEllipsis };
            Border segHid = null;
            Border segSan = null;

            // Derives the highlight from the nodes' current offsets rather than from the last
            // click. Any state other than "hid" or "san" leaves both segments unhighlighted.
            Action pintar = () =>
            {
                List<NivelNode> nos = _NosDaCaptura();
                string estado = FaixaCapturaPainel.EstadoDaPilula(nos.Select(n => new KeyValuePair<double, double>(n.OffsetTopo, n.OffsetBase)));
                _PintarSegFaixa(segHid, estado == "hid");
                _PintarSegFaixa(segSan, estado == "san");
                // Examples: state "hid" gives an empty summary. State "" with three floors gives
                // "Por pavimento". No floors at all gives an empty summary, whatever the state.
                resumo.Text = estado != "" || nos.Count == 0 ? "" : "Por pavimento";
            };

            // Each segment writes the global offset, then pintar re-reads the nodes. A segment
            // lights only if EstadoDaPilula recognises the new offsets.
            segHid = _SegEscala("Hidráulico", () =>
            {
                _AplicarOffsetGlobal(0d);
                pintar();
            });
            segSan = _SegEscala("Sanitário", () =>
            {
                _AplicarOffsetGlobal(-1d);
                pintar();
            });
            segs.Children.Add(segHid);
            segs.Children.Add(segSan);
            pilula.Child = segs;
            Grid.SetColumn(pilula, 0);
            grid.Children.Add(pilula);
            Grid.SetColumn(resumo, 1);
            grid.Children.Add(resumo);

            Border btnAjustar = _BotaoOutline("Ajustar por pavimento", ArtemisTheme.BotaoPrimarioHex);
            btnAjustar.VerticalAlignment = VerticalAlignment.Center;
            if (btnAjustar.Child is Button botao)
            {
                botao.Click += (s, e) =>
                {
                    // Any exception while building or showing the dialog is logged and shown to
                    // the user instead of propagating out of the click handler.
                    try
                    {
                        ConfigOffsetsWindow janela = new ConfigOffsetsWindow(_NosDaCaptura(), _NosMarcados(), true) { Owner = _window };
                        try
                        {
                            WindowInteropHelper helper = new WindowInteropHelper(janela);
                            // If _window is null, Owner stays null. In that case the native owner
                            // is set to the process main window handle so the dialog is still
                            // parented. Failures here are swallowed so the dialog can still open.
                            if (janela.Owner == null && helper.Owner == IntPtr.Zero)
                            {
                                helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                            }
                        }
                        catch
                        {
                        }
                        if (janela.ShowDialog() == true)
                        {
                            _AtualizarDiagrama();
                        }
                        // Runs after both confirm and cancel, so the highlight and summary always
                        // match the nodes when the dialog closes.
                        pintar();
                    }
                    catch (Exception ex)
                    {
                        // The error is logged first, then a modal error dialog is shown over
                        // _window.
                        _LogErroLM(ex);
                        DialogoAviso.Erro(_window, "Não foi possível abrir a faixa de captura.\n(detalhes em %TEMP%\\Artemis_LM_erro.txt)", "RaltaTix - Lista de Materiais");
                    }
                };
            }
            Grid.SetColumn(btnAjustar, 2);
            grid.Children.Add(btnAjustar);
            pintar();
            return _CardConfig(59422, "Faixa de captura", grid);
        }

        // Nos da grade da captura.
        private List<NivelNode> _NosDaCaptura()
        {
            // Returns a new list on every call. It is empty when both sources are null.
            List<NivelNode> nos = new List<NivelNode>();
            if (_lstNiveis != null)
            {
                foreach (object item in _lstNiveis.Items)
                {
                    // Each item must be a CheckBox, or the cast throws. Check boxes whose Tag is
                    // not a NivelNode are skipped, and the checked state is ignored here.
                    if (((CheckBox)item).Tag is NivelNode n) nos.Add(n);
                }
            }
            else if (_listaNodes != null)
            {
                // _listaNodes is used only when _lstNiveis is null.
                nos.AddRange(_listaNodes);
            }
            return nos;
        }

        // Nos marcados na lista.
        private List<NivelNode> _NosMarcados()
        {
            // Reads only from _lstNiveis. When that list is null, the result is empty even if
            // _listaNodes has nodes.
            List<NivelNode> marcados = new List<NivelNode>();
            if (_lstNiveis != null)
            {
                foreach (CheckBox chk in _lstNiveis.Items)
                {
                    // GetValueOrDefault treats an indeterminate (null) check box as unchecked.
                    if (chk.IsChecked.GetValueOrDefault())
                    {
                        if (chk.Tag is NivelNode node)
                        {
                            marcados.Add(node);
                        }
                    }
                }
            }
            return marcados;
        }

        // Pinta a pilula da faixa de captura (destaque so no modo ativo/global).
        private static void _PintarSegFaixa(Border seg, bool ativo)
        {
            // Tolerates a segment that has not been created yet.
            if (seg == null)
            {
                return;
            }
            seg.Background = ativo ? ArtemisTheme.BotaoPrimarioBrush : Brushes.Transparent;
            // The text colour changes only when the segment's child is a TextBlock. Any other
            // child keeps its own colour.
            if (seg.Child is TextBlock tb)
            {
                tb.Foreground = ativo ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoDicaBrush;
            }
        }

        /// <summary>
        /// Wraps content in a rounded card with a header made of an icon and a title. The icon
        /// background is more opaque in the dark theme (alpha 46) than in the light one (alpha 26).
        /// </summary>
        private Border _CardConfig(int glyphCode, string titulo, UIElement conteudo)
        {
            Border card = new Border() { Background = ArtemisTheme.FundoConteudoBrush, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1d), CornerRadius = new CornerRadius(12d), Padding = new Thickness(18d, 15d, 18d, 16d), Margin = new Thickness(7d) };
            StackPanel pilha = new StackPanel();
            StackPanel cabecalho = new StackPanel() { Orientation = WpfOri.Horizontal };
            cabecalho.Margin = new Thickness(0d, 0d, 0d, 13d);
            Border icone = new Border() { Width = 30d, Height = 30d, CornerRadius = new CornerRadius(9d), Background = new SolidColorBrush(MediaColor.FromArgb((byte)(ArtemisTheme.IsEscuro ? 46 : 26), 115, 85, 200)), Margin = new Thickness(0d, 0d, 11d, 0d), VerticalAlignment = VerticalAlignment.Center };
            // glyphCode becomes a string through char.ConvertFromUtf32, which throws for surrogate
            // or out-of-range values. It is drawn with the icon fonts listed, in order of
            // preference.
            icone.Child = new TextBlock() { Text = char.ConvertFromUtf32(glyphCode), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 15d, Foreground = new SolidColorBrush((MediaColor)ColorConverter.ConvertFromString("#7355C8")), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            cabecalho.Children.Add(icone);
            cabecalho.Children.Add(new TextBlock() { Text = titulo, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            pilha.Children.Add(cabecalho);
            pilha.Children.Add(conteudo);
            card.Child = pilha;
            return card;
        }

        /// <summary>
        /// GroupName makes radios with the same group mutually exclusive, even across different
        /// panels.
        /// </summary>
        private RadioButton _Radio(string texto, bool chk, string grupo)
        {
            RadioButton radio = new RadioButton();
            radio.Content = texto;
            radio.IsChecked = chk;
            radio.GroupName = grupo;
            radio.Foreground = ArtemisTheme.TextoCorpoBrush;
            radio.FontSize = 12d;
            radio.Cursor = Cursors.Hand;
            radio.Margin = new Thickness(0d, 0d, 0d, 5d);
            radio.VerticalContentAlignment = VerticalAlignment.Center;
            // TryFindResource returns null when "ModernRadio" is missing, and assigning null
            // leaves the default radio style.
            radio.Style = _window.TryFindResource("ModernRadio") as Style;
            return radio;
        }

        private CheckBox _Check(string texto, bool chk)
        {
            CheckBox check = new CheckBox();
            check.Content = texto;
            check.IsChecked = chk;
            check.Foreground = ArtemisTheme.TextoCorpoBrush;
            check.FontSize = 12d;
            check.Cursor = Cursors.Hand;
            check.VerticalContentAlignment = VerticalAlignment.Center;
            Style estilo = _window.TryFindResource("ModernCheckBox") as Style;
            // Unlike _Radio, the style is set only when the resource is found, so any existing
            // style is kept otherwise.
            if (estilo != null)
            {
                check.Style = estilo;
            }
            return check;
        }

        /// <summary>
        /// Returns a Border holding a transparent Button, so the Border's rounded background is
        /// what shows. The content is an icon glyph followed by a label, both in white.
        /// </summary>
        private Border _BotaoDark(string texto, int glyphCode)
        {
            Border bd = new Border() { CornerRadius = new CornerRadius(8d), SnapsToDevicePixels = true, Background = new SolidColorBrush((MediaColor)ColorConverter.ConvertFromString(ArtemisTheme.IsEscuro ? "#1B2550" : "#13234E")) };
            StackPanel conteudo = new StackPanel() { Orientation = WpfOri.Horizontal };
            conteudo.HorizontalAlignment = HorizontalAlignment.Center;
            conteudo.VerticalAlignment = VerticalAlignment.Center;
            conteudo.Children.Add(new TextBlock() { Text = char.ConvertFromUtf32(glyphCode), FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13d, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0d, 0d, 8d, 0d) });
            conteudo.Children.Add(new TextBlock() { Text = texto, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            Button botao = new Button();
            botao.Content = conteudo;
            botao.Background = Brushes.Transparent;
            botao.BorderThickness = new Thickness(0d);
            botao.Padding = new Thickness(16d, 9d, 16d, 9d);
            botao.Cursor = Cursors.Hand;
            bd.Child = botao;
            // The resting brush is captured once here. A theme change after creation does not
            // update what MouseLeave restores.
            Brush bg = bd.Background;
            botao.MouseEnter += (s, e) =>
            {
                bd.Background = new SolidColorBrush((MediaColor)ColorConverter.ConvertFromString("#1B2E63"));
            };
            // Restores the captured resting brush after the fixed hover colour set on MouseEnter.
            botao.MouseLeave += (s, e) =>
            {
                bd.Background = bg;
            };
            return bd;
        }
    }
}
