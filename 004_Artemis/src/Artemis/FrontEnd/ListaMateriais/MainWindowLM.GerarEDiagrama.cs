/*
 * Builds the level ("Pavimentos") panel of the materials-list window and starts list generation.
 * Each level node becomes a card checkbox in _lstNiveis, and checking or unchecking a card redraws
 * the diagram. The diagram reads the same items in list order and fills two grids with matching
 * row heights: image strips in _bldHost and labels in _lblHost. The Global/Local switch flips
 * _previaGlobal and redraws, choosing between fitting the viewport and a fixed 46 px per metre
 * with scrolling. Generation gathers the checked nodes, asks for a folder and base name, then
 * hands the work to the Revit external event, where a progress pop-up follows the stages the
 * backend reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.Core;
using Artemis.FrontEnd.Shared;
using ListaMateriaisCore;
using ComprasDoMeuJeito;

namespace Artemis.FrontEnd.ListaMateriais
{
    /// <summary>Janela da Lista de Materiais (LM): painel "Pavimentos" (diagrama + escala Global/Local) e geração da
    /// lista em PDF e/ou Excel. Os formatos ficam no <see cref="ListaMateriaisBackend"/> — aqui só a interface.</summary>
    public partial class MainWindowLM
    {
        /// <summary>
        /// Builds an outlined button. The Border carries the rounded coloured outline and
        /// background, and the inner Button uses the clean template so only its text shows. hexCor
        /// must be a colour string that ColorConverter accepts, or the cast fails.
        /// </summary>
        private Border _BotaoOutline(string texto, string hexCor)
        {
            Color cor = (Color)ColorConverter.ConvertFromString(hexCor);
            Border bd = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = new SolidColorBrush(cor),
                BorderThickness = new Thickness(1),
                SnapsToDevicePixels = true
            };
            Button b = new Button
            {
                Content = new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(cor) },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(13, 7, 13, 7),
                Cursor = Cursors.Hand
            };
            b.Template = _TplBotaoLimpo();
            bd.Child = b;
            // The themed background is captured once so MouseLeave can restore it. Hover tints the
            // border with the outline colour at alpha 30 in the dark theme and 18 in the light
            // one.
            Brush bg = bd.Background;
            b.MouseEnter += (s, e) => { bd.Background = new SolidColorBrush(Color.FromArgb((byte)(ArtemisTheme.IsEscuro ? 30 : 18), cor.R, cor.G, cor.B)); };
            b.MouseLeave += (s, e) => { bd.Background = bg; };
            return bd;
        }

        /// <summary>
        /// Starts generation for PDF, Excel or both. It returns early with a message if the level
        /// list was never built or if no box is checked.
        /// </summary>
        private void _Gerar(bool pdf, bool excel)
        {
            if (_lstNiveis == null) { MessageBox.Show("Navegue ate a secao Niveis e marque os pavimentos.", "RaltaTix - Lista de Materiais", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            List<NivelNode> nodesAtivos = new List<NivelNode>();
            // Only checked cards count. Each card's Tag holds its NivelNode, so the nodes keep the
            // order of the list.
            foreach (CheckBox chk in _lstNiveis.Items) { if (chk.IsChecked.GetValueOrDefault()) { nodesAtivos.Add((NivelNode)chk.Tag); } }
            if (nodesAtivos.Count == 0) { MessageBox.Show("Marque a caixa de pelo menos um pavimento para gerar a Lista de Materiais.", "RaltaTix - Lista de Materiais", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            string nomeBase = _SugerirNomeBase();
            // With both formats, the dialog filters on and defaults to .pdf. Only the folder and
            // the name without extension are passed on, though. For example, "C:\Obras\LM.pdf"
            // gives folder "C:\Obras" and base "LM".
            string filtroLm = pdf && excel ? "Lista de Materiais (PDF + Excel)|*.pdf" : pdf ? "PDF (*.pdf)|*.pdf" : "Excel XML 2003 (*.xls)|*.xls";
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Title = pdf && excel ? "Escolha pasta e nome base — Lista de Materiais (PDF + Excel)"
                      : pdf ? "Salvar Lista de Materiais (PDF)" : "Salvar Lista de Materiais (Excel)",
                FileName = nomeBase,
                Filter = filtroLm,
                DefaultExt = pdf ? ".pdf" : ".xls",
                OverwritePrompt = false
            };
            if (!sfd.ShowDialog().GetValueOrDefault()) return;
            string pastaEscolhida = Path.GetDirectoryName(sfd.FileName);
            string nomeEscolhido = Path.GetFileNameWithoutExtension(sfd.FileName);

            if (_lblStatus != null) { _lblStatus.Text = "Processando..."; }

            // The work is stored as the handler's action and runs only when Revit services the
            // raised external event, because Revit API calls need that context. The nodes,
            // formats, folder and name are captured here, so checkbox changes made after this
            // point do not affect the run.
            _handler.ActionToExecute = (Autodesk.Revit.UI.UIApplication app) =>
            {
                _Carregando cg = new _Carregando();
                try
                {
                    // The pop-up opens with the collection stages. The backend callbacks reopen it
                    // with the assembly stages, close it, name the current stage and set the
                    // percentage. The finally block closes it even if generation throws.
                    cg.Abrir("Gerando a Lista de Materiais", "Lendo o modelo...", ETAPAS_LM_COLETA);
                    ListaMateriaisBackend.GerarLista(app, nodesAtivos, CATS, pdf, excel, false, pastaEscolhida, nomeEscolhido,
                        _window, _lblStatus,
                        (titulo, sub) => cg.Abrir(titulo, sub, ETAPAS_LM_MONTAGEM),
                        () => cg.Fechar(),
                        (nome) => cg.Etapa(nome),
                        (pct) => cg.Pct(pct),
                        true);
                }
                finally { cg.Fechar(); }
            };
            _exEvent.Raise();
        }

        // Pesos das etapas na barra de progresso do pop-up: a leitura do modelo e a montagem dos itens pesam mais;
        // as demais etapas, pouco.
        private static double[] _PesosDe(string[] etapas)
        {
            // A null stage array gives an empty weight array. A null entry is treated as "" and
            // gets the default weight.
            int n = etapas != null ? etapas.Length : 0;
            double[] w = new double[n];
            for (int i = 0; i < n; i++)
            {
                string e = etapas[i] ?? "";
                // Prefixes are matched case-insensitively. For example, {"Lendo e nomeando peças",
                // "Montando os itens", "Salvando"} gives {85, 80, 5}.
                if (e.StartsWith("Lendo e nomeando", StringComparison.OrdinalIgnoreCase)) { w[i] = 85; }
                else if (e.StartsWith("Montando os itens", StringComparison.OrdinalIgnoreCase)) { w[i] = 80; }
                else { w[i] = 5; }
            }
            return w;
        }

        private string _SugerirNomeBase()
        {
            // Uses the document title, or "Modelo" when there is no document or no title, and
            // drops a trailing ".rvt" in any letter case. For example, "Edificio.RVT" gives
            // "Lista_de_Materiais_Edificio".
            string t = _doc != null && _doc.Title != null ? _doc.Title : "Modelo";
            if (t.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) { t = t.Substring(0, t.Length - 4); }
            return "Lista_de_Materiais_" + t;
        }

        /// <summary>Adiciona um nó do Revit como item selecionável na lista.</summary>
        private void _AddNodeToList(NivelNode node, int insertIndex = -1)
        {
            StackPanel sp = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = node.Name, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            // The elevation comes from the node's first bound, in feet, times 0.3048 to get
            // metres. Positive values get an explicit "+", negatives keep their own sign, and
            // pt-BR uses a decimal comma: ZMin 10 gives "+3,05 m" and -1 gives "-0,30 m". The node
            // needs at least one bound, or First throws.
            double zCota = node.Bounds.First().ZMin * 0.3048;
            string strCota = (zCota >= 0 ? "+" : "") + zCota.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + " m";
            StackPanel linhaInfo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) };
            if (node.Bounds.Count > 1)
            {
                // marca visual de agrupamento de pavimentos em um único nó
                Border tagAg = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb((byte)(ArtemisTheme.IsEscuro ? 56 : 32), (byte)0x73, (byte)0x55, (byte)0xC8)),
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(7, 1, 7, 2),
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "Agrupado",
                        FontSize = 9.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7355C8"))
                    }
                };
                linhaInfo.Children.Add(tagAg);
            }
            linhaInfo.Children.Add(new TextBlock { Text = strCota, FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(linhaInfo);

            // Cards start checked. Both Checked and Unchecked redraw the diagram so it follows the
            // boxes.
            CheckBox cb = new CheckBox { Tag = node, IsChecked = true, Content = sp, Template = _TemplateNivelCard(), Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand, Background = ArtemisTheme.BordaBrush };
            cb.Checked += (s, e) => _AtualizarDiagrama();
            cb.Unchecked += (s, e) => _AtualizarDiagrama();

            // CTRL = adiciona à seleção; double-click = seleção única
            cb.PreviewMouseLeftButtonDown += (s, e) =>
            {
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
                // Marking the press handled stops the CheckBox from toggling itself. The check
                // state changes only through the delayed timer below, while Ctrl-click and
                // double-click change only the list selection.
                e.Handled = true;
                if (ctrl)
                {
                    if (_toggleTimer != null) { _toggleTimer.Stop(); _toggleTimer = null; }
                    // Ctrl-click toggles this card in the list selection and cancels any pending
                    // check toggle, leaving the checkbox itself unchanged.
                    if (_lstNiveis.SelectedItems.Contains(cb)) { _lstNiveis.SelectedItems.Remove(cb); } else { _lstNiveis.SelectedItems.Add(cb); }
                    if (_lblStatus != null) _lblStatus.Text = "" + _lstNiveis.SelectedItems.Count + " pavimento(s) selecionado(s).";
                }
                else if (e.ClickCount >= 2)
                {
                    // double-click = selecionar só este. Cancela o toggle pendente do 1º clique do par.
                    if (_toggleTimer != null) { _toggleTimer.Stop(); _toggleTimer = null; }
                    _lstNiveis.SelectedItems.Clear();
                    _lstNiveis.SelectedItems.Add(cb);
                    if (_lblStatus != null) _lblStatus.Text = "Pavimento selecionado — clique Isolar 3D.";
                }
                else
                {
                    // atrasa o toggle até o atraso de double-click do Windows: se o 2º clique chegar antes, o toggle é cancelado
                    CheckBox alvo = cb;
                    uint dbl = 450;
                    try { dbl = GetDoubleClickTime(); } catch { }
                    // The interval is the system double-click time clamped to 240–320 ms, with 450
                    // used if the call throws. So 500 gives 320, 200 gives 240, and the fallback
                    // gives 320.
                    System.Windows.Threading.DispatcherTimer tm = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Math.Min(320, Math.Max(240, (double)dbl))) };
                    _toggleTimer = tm;
                    tm.Tick += (ts, ee) =>
                    {
                        tm.Stop();
                        // Clears the shared field only if it still points to this timer, so a
                        // newer timer set by a later click is kept.
                        if (_toggleTimer == tm) { _toggleTimer = null; }
                        alvo.IsChecked = !alvo.IsChecked.GetValueOrDefault();
                    };
                    tm.Start();
                }
            };

            // Valid insert positions are 0 through Count inclusive. The default -1, or any
            // out-of-range index, appends to the end.
            if (insertIndex >= 0 && insertIndex <= _lstNiveis.Items.Count) _lstNiveis.Items.Insert(insertIndex, cb);
            else _lstNiveis.Items.Add(cb);
        }

        /// <summary>Aplica o mesmo deslocamento (em metros) às cotas base e topo de todos os pavimentos do doc atual.</summary>
        private void _AplicarOffsetGlobal(double valorMeters)
        {
            // Assigns rather than adds, so calling with 0.2 twice leaves both offsets at 0.2, and
            // calling with 0 clears them. The diagram is then redrawn.
            foreach (NivelNode n in _NosDaCaptura())
            {
                n.OffsetBase = valorMeters;
                n.OffsetTopo = valorMeters;
            }
            _AtualizarDiagrama();
        }

        /// <summary>
        /// O diagrama dos pavimentos da lista, dentro do painel "Pavimentos". Altura de cada faixa proporcional à
        /// distância até o pavimento de baixo; cada faixa recebe uma fatia da imagem de fundo, uma linha tracejada no
        /// topo na cor do pavimento e o rótulo (nome, número do nível e cota). Pavimentos desmarcados ficam esmaecidos.
        /// Escala Global (caber no painel) ou Local (escala fixa, com rolagem vertical).
        /// </summary>
        private void _AtualizarDiagrama()
        {
            // Nothing is drawn until both grids and the list exist. Both grids are rebuilt from
            // scratch on every call.
            if (_lblHost == null || _bldHost == null || _lstNiveis == null) return;
            _lblHost.Children.Clear(); _lblHost.RowDefinitions.Clear();
            _bldHost.Children.Clear(); _bldHost.RowDefinitions.Clear();
            List<CheckBox> nos = _lstNiveis.Items.Cast<CheckBox>().ToList();
            int n = nos.Count;
            if (n == 0)
            {
                // With no levels, the host goes back to automatic height and the horizontal bar
                // hides.
                if (_previaHost != null) { _previaHost.Height = double.NaN; _previaHost.MinHeight = 0; }
                if (_hbar != null) { _hbar.Visibility = Visibility.Collapsed; }
                return;
            }

            double[] zs = new double[n];
            // Uses the same feet-to-metre conversion as the cards, and list position i maps to
            // grid row i.
            for (int i = 0; i < n; i++) { zs[i] = ((NivelNode)nos[i].Tag).Bounds.First().ZMin * 0.3048; }
            double[] gaps = new double[n];
            List<double> posGaps = new List<double>();
            // Each row's height comes from the vertical gap to the next item in the list. Gaps
            // under 1 mm stay in the array but are left out of the median.
            for (int i = 0; i < n - 1; i++) { double gi = Math.Abs(zs[i] - zs[i + 1]); gaps[i] = gi; if (gi > 0.001) { posGaps.Add(gi); } }
            // The last row has no neighbour, so it takes the median of the positive gaps (the
            // upper middle one when the count is even), or 3 m when there are none. For example,
            // elevations 6, 3 and 0 give gaps 3 and 3, a median of 3 and a total of 9.
            double mediana = posGaps.Count > 0 ? posGaps.OrderBy(x => x).ElementAt(posGaps.Count / 2) : 3.0;
            gaps[n - 1] = mediana;
            double gapTotal = gaps.Sum();
            if (gapTotal < 0.001) { for (int i = 0; i < n; i++) { gaps[i] = 3.0; } gapTotal = n * 3.0; }

            double viewH = _previaScroll != null && _previaScroll.ViewportHeight > 50 ? _previaScroll.ViewportHeight : 600.0;
            // Global fits the total into the viewport, using 600 px when the viewport is
            // unmeasured or under 50. With a total of 9 m and a 600 px viewport, that is (600-2)/9
            // ≈ 66.4 px per metre. Local uses a fixed 46 px per metre, so 9 m takes 414 px. The
            // minimum row heights of 0.5 and 4 px keep zero gaps visible.
            double escala = _previaGlobal ? (viewH - 2.0) / gapTotal : 46.0;
            double minRow = _previaGlobal ? 0.5 : 4.0;

            double totalUsado = 0;
            for (int i = 0; i < n; i++)
            {
                double alt = Math.Max(minRow, gaps[i] * escala);
                totalUsado += alt;
                _lblHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(alt) });
                _bldHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(alt) });
            }
            // Global disables vertical scrolling and lets the host stretch. Local fixes the host
            // height to the sum of the rows so the scroll viewer has something to scroll.
            if (_previaGlobal)
            {
                if (_previaScroll != null) { _previaScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled; }
                _previaHost.VerticalAlignment = VerticalAlignment.Stretch;
                _previaHost.Height = double.NaN; _previaHost.MinHeight = 0;
            }
            else
            {
                if (_previaScroll != null) { _previaScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; }
                _previaHost.VerticalAlignment = VerticalAlignment.Top;
                _previaHost.Height = totalUsado; _previaHost.MinHeight = totalUsado;
            }
            // The Global/Local switch appears only when the Local layout would overflow the
            // viewport by more than 6 px. For example, 414 px against a 600 px viewport keeps it
            // hidden.
            if (_toggleEscalaHost != null) { _toggleEscalaHost.Visibility = (gapTotal * 46.0 > viewH + 6.0) ? Visibility.Visible : Visibility.Collapsed; }

            var brPt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
            for (int i = 0; i < n; i++)
            {
                CheckBox cb = nos[i];
                NivelNode node = (NivelNode)cb.Tag;
                bool ativo = cb.IsChecked.GetValueOrDefault();
                bool ehPrimeiro = (i == 0), ehUltimo = (i == n - 1);
                // Row 0 gets the highest number, so three items are numbered 3, 2 and 1 from top
                // to bottom. The colour index nivelNum-1 wraps around the palette, and the bottom
                // row takes the first colour.
                int nivelNum = n - i;
                double zCota = zs[i];
                Color cor = (Color)ColorConverter.ConvertFromString(_CORES_NIVEL[((nivelNum - 1) % _CORES_NIVEL.Length)]);
                cb.Background = new SolidColorBrush(cor);

                // fatia da imagem de fundo: topo para o pavimento mais alto, base para o mais baixo, meio para os demais
                // (mais suave quando inativo)
                System.Windows.Media.Imaging.BitmapSource imgCrast = ehUltimo ? _Fatia(0.694, 1.0) : (ehPrimeiro ? _Fatia(0.000, 0.362) : _Fatia(0.362, 0.694));

                Grid cel = new Grid();
                if (imgCrast != null) { cel.Children.Add(new Image { Source = imgCrast, Stretch = Stretch.Fill, Opacity = ativo ? 1.0 : 0.30 }); }
                // The dashed line at the top of each cell marks the level. Its fixed 4000 px
                // length is long enough to cross the cell.
                cel.Children.Add(new System.Windows.Shapes.Line { X1 = 0, X2 = 4000, Y1 = 0, Y2 = 0, Stroke = new SolidColorBrush(cor), StrokeThickness = 1.4, StrokeDashArray = new DoubleCollection { 5, 4 }, Opacity = ativo ? 0.95 : 0.40, VerticalAlignment = VerticalAlignment.Top });
                Grid.SetRow(cel, i);
                _bldHost.Children.Add(cel);

                // The label grid uses the same row heights as the image grid, so each label sits
                // on its strip. The -1 top margin brings the text up to the dashed line.
                StackPanel painel = new StackPanel { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(4, -1, 14, 0) };
                StackPanel verde = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
                verde.Children.Add(new System.Windows.Shapes.Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(cor), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), Opacity = ativo ? 1.0 : 0.45 });
                verde.Children.Add(new TextBlock { Text = (node.Name ?? "").ToUpperInvariant(), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center });
                painel.Children.Add(verde);
                StackPanel cin = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 0) };
                cin.Children.Add(new TextBlock { Text = "Nivel " + nivelNum.ToString(), FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center });
                cin.Children.Add(new System.Windows.Shapes.Ellipse { Width = 3, Height = 3, Fill = new SolidColorBrush(cor), Opacity = 0.55, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 1, 5, 0) });
                cin.Children.Add(new TextBlock { Text = (zCota >= 0 ? "+" : "") + zCota.ToString("0.00", brPt) + " m", FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center });
                painel.Children.Add(cin);
                Grid.SetRow(painel, i);
                _lblHost.Children.Add(painel);
            }
            // After the rebuild, the horizontal bar is re-synced with the label scroll viewer.
            _SyncHBar();
        }

        // Sincroniza a barra horizontal com a largura rolável dos rótulos; esconde a barra quando não há o que rolar.
        private void _SyncHBar()
        {
            if (_hbar == null || _lblScroll == null) return;
            double sw = _lblScroll.ScrollableWidth;
            // Widths under 0.5 px count as nothing to scroll. The bar ranges from 0 to the
            // scrollable width, and its viewport size is kept at 1 or more.
            if (sw > 0.5)
            {
                _hbar.Minimum = 0; _hbar.Maximum = sw; _hbar.ViewportSize = Math.Max(1, _lblScroll.ViewportWidth);
                _hbar.Value = _lblScroll.HorizontalOffset;
                _hbar.Visibility = Visibility.Visible;
            }
            else
            {
                _hbar.Value = 0;
                _hbar.Visibility = Visibility.Collapsed;
            }
        }

        // Segmento "Global | Local" (escala do pisograma), no feitio do botão do painel.
        private FrameworkElement _BuildToggleEscala()
        {
            StackPanel linha = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 2) };
            linha.Children.Add(new TextBlock { Text = "Escala:", FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            Border seg = new Border { CornerRadius = new CornerRadius(8), BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1), Padding = new Thickness(2), Background = Brushes.Transparent };
            StackPanel trilho = new StackPanel { Orientation = Orientation.Horizontal };
            // Each segment acts only when the mode actually changes: it flips _previaGlobal,
            // repaints both segments, then redraws the diagram.
            _segGlobal = _SegEscala("Global", () => { if (!_previaGlobal) { _previaGlobal = true; _AplicarVisualToggle(); _AtualizarDiagrama(); } });
            _segLocal = _SegEscala("Local", () => { if (_previaGlobal) { _previaGlobal = false; _AplicarVisualToggle(); _AtualizarDiagrama(); } });
            trilho.Children.Add(_segGlobal); trilho.Children.Add(_segLocal);
            seg.Child = trilho;
            linha.Children.Add(seg);
            _AplicarVisualToggle();
            // The row starts hidden. Whether the switch host is shown is decided later, in
            // _AtualizarDiagrama.
            linha.Visibility = Visibility.Collapsed;
            return linha;
        }
        private Border _SegEscala(string txt, Action onClick)
        {
            TextBlock tb = new TextBlock { Text = txt, FontSize = 11.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            Border bd = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(14, 5, 14, 5), Cursor = Cursors.Hand, Child = tb };
            // The press is marked handled so parent elements do not react to it, and any exception
            // from the action is swallowed.
            bd.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { onClick(); } catch { } };
            return bd;
        }
        private void _AplicarVisualToggle()
        {
            _PintarSeg(_segGlobal, _previaGlobal);
            _PintarSeg(_segLocal, !_previaGlobal);
        }
        private void _PintarSeg(Border seg, bool ativo)
        {
            if (seg == null) return;
            // The active segment is solid blue with white text, and the inactive one is
            // transparent with the hint text colour. Null segments are skipped.
            seg.Background = ativo ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B82F6")) : Brushes.Transparent;
            if (seg.Child is TextBlock tb) { tb.Foreground = ativo ? Brushes.White : ArtemisTheme.TextoDicaBrush; }
        }
    }
}
