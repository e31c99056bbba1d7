using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Artemis.FrontEnd.Preferencias
{
    /// <summary>
    /// Editor de padrão de nome via "chips arrastáveis":
    ///   - À esquerda: chips DISPONÍVEIS (área, subárea, detalhe), clicáveis.
    ///   - À direita:  CANVAS ATIVO. Texto editável normal + chips ativos arrastáveis.
    ///
    /// Para adicionar um chip ao padrão: clique no chip disponível; ele é inserido na
    /// posição do cursor (entre os TextBoxes). Drag reordena os chips ativos.
    ///
    /// Formato do hidden TextBox: chips em estilo `{tipo}` — ex.: "{area}-{subarea}-001".
    ///
    /// Os nomes internos (NomePadrao, NomesVinculo etc.) usam "subarea";
    /// ao renderizar, mostramos "{ambiente}" para o usuário conhecer o termo.
    /// O parse e a persistência aceitam "ambiente" como alias legado e normalizam para "subarea".
    /// </summary>
    internal class NomeChipsCtrl
    {
        /// <summary>
        /// Text shown for the subarea chip. The parser and the serializer both accept it as an
        /// alias and turn it into "subarea", so the saved pattern never holds this label as a chip.
        /// </summary>
        public const string ROTULO_SUBAREA = "ambiente";

        /// <summary>
        /// Only "subarea" gets a different display label. Any other type, including an unknown one,
        /// is shown as it is.
        /// </summary>
        public static string RotuloChip(string tipo)
            => tipo == "subarea" ? ROTULO_SUBAREA : tipo;

        /// <summary>
        /// A pattern is a flat list of tokens. After _Normalizar it starts and ends with a text
        /// token and never has two chips next to each other.
        /// </summary>
        public class Token
        {
            public bool IsChip;
            public string Tipo;     // chip: "area"/"subarea"/"detalhe"
            public string Texto;    // segmento: texto literal
        }

        public static readonly string[] CHIP_TIPOS = new string[] { "area", "subarea", "detalhe" };

        // Tipos disponíveis: pode ser substituída pelo chamador; default CHIP_TIPOS.
        public string[] TiposDisponiveis = CHIP_TIPOS;

        public readonly string Chave;
        public readonly TextBox HiddenTb;
        /// <summary>
        /// Each entry maps by position to one child of _activeWrap, because Renderizar adds exactly
        /// one element per token in order. The drop calculation relies on this, so children must
        /// never be added or removed any other way.
        /// </summary>
        public List<Token> Tokens = new List<Token>();

        /// <summary>
        /// These record the text segment and caret position that were last focused. _AdicionarChip
        /// uses them to insert a clicked chip where the user was typing. They refer to the Token
        /// rather than an index, so they stay valid after the list is reordered.
        /// </summary>
        TextBox _lastFocusedTb;
        Token _lastFocusedTok;
        int _lastCaret;

        WrapPanel _inactiveWrap;
        WrapPanel _activeWrap;
        Border _activeBorder;

        // -- Drag & drop (do canvas ativo para o próprio canvas) --
        System.Windows.Point _dragStartPoint;
        bool _isDragging;
        string _dragTipo;
        const double DRAG_THRESHOLD = 8.0;

        // -- Drop indicator (linha vertical visual ao mover chip dentro do ativo) --
        int _dropTargetTokenIdx = -1;  // posição no Tokens.Count, 0..Tokens.Count
        Border _dropIndicator;
        Canvas _indicatorOverlay;          // overlay sobrepondo _activeWrap (não participa do layout)
        Border _draggingChipBorder;        // chip sendo arrastado

        // -- Modo "split" do drop: posicionado no MEIO de um segmento de texto --
        // Quando o cursor está sobre um TextBox de segmento, o drop divide o segmento de texto
        // em duas partes coladas (sem espaço entre elas) e insere o chip na posição correspondente.
        // _dropSplitTokIdx >= 0 indica um drop em modo split; -1 indica drop em posição entre tokens.
        int _dropSplitTokIdx = -1;        // índice do token de texto onde o split ocorre
        int _dropSplitOffset = 0;         // offset (caractere) dentro do texto onde vai o novo chip

        // Ícones inline (paths em área 8x8)
        internal const string ICONE_X = "M 1.5,1.5 L 6.5,6.5 M 6.5,1.5 L 1.5,6.5";
        internal const string ICONE_MAIS = "M 4,1 L 4,7 M 1,4 L 7,4";

        public NomeChipsCtrl(string chave, TextBox hidden)
        {
            Chave = chave;
            HiddenTb = hidden;
        }

        // ---- Parser: {tipo} → tokens ----
        public static List<Token> ParsearPadrao(string texto)
            => ParsearPadrao(texto, CHIP_TIPOS);

        /// <summary>
        /// Chips are recognised only when the trimmed, lower-cased text inside braces is a valid
        /// type or the "ambiente" alias. Anything else, such as "{foo}" or an unclosed "{", stays
        /// as literal text. The result always starts and ends with a text token, and chips are
        /// always separated by a text token, possibly empty. For example, "{area}-{subarea}-001"
        /// gives ["", area, "-", subarea, "-001"]. Null or empty input gives a single empty text
        /// token. The same type may appear twice here; the editing operations act on its first
        /// occurrence.
        /// </summary>
        public static List<Token> ParsearPadrao(string texto, string[] tipos)
        {
            // A null type list falls back to all known types.
            var validos = tipos ?? CHIP_TIPOS;
            var toks = new List<Token>();
            if (texto == null) texto = "";
            int i = 0;
            var buffer = new System.Text.StringBuilder();
            while (i < texto.Length)
            {
                if (texto[i] == '{')
                {
                    // Searches from i+1, so end can never equal i. The test end > 0 only rejects
                    // -1, meaning no closing brace.
                    int end = texto.IndexOf('}', i + 1);
                    if (end > 0)
                    {
                        var inner = texto.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant();
                        if (inner == ROTULO_SUBAREA) inner = "subarea"; // alias: "ambiente" → "subarea"
                        if (System.Array.IndexOf(validos, inner) >= 0)
                        {
                            // Flushes pending literal text, even if it is empty. This puts a text
                            // token before every chip.
                            toks.Add(new Token { IsChip = false, Texto = buffer.ToString() });
                            buffer.Clear();
                            toks.Add(new Token { IsChip = true, Tipo = inner });
                            i = end + 1;
                            continue;
                        }
                    }
                }
                buffer.Append(texto[i]);
                i++;
            }
            // The trailing text token is always added, so the list ends with text even when the
            // input ends with a chip.
            toks.Add(new Token { IsChip = false, Texto = buffer.ToString() });
            return toks;
        }

        // ---- Construção do UI ----

        public System.Windows.UIElement Construir()
        {
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            _inactiveWrap = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
            };
            System.Windows.Controls.Grid.SetColumn(_inactiveWrap, 0);
            grid.Children.Add(_inactiveWrap);

            _activeBorder = new Border
            {
                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.InputBordaBrush,
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(5),
                Background = Artemis.FrontEnd.Shared.ArtemisTheme.InputFundoBrush,
                Padding = new System.Windows.Thickness(4, 2, 4, 2),
                MinHeight = 30,
                Cursor = System.Windows.Input.Cursors.IBeam,
            };

            // Qualquer clique dentro do Border ativo (que não esteja caindo naturalmente em
            // um TextBox) foca o último TextBox interno. Garante que o foco seja sempre
            // entregue para edição, mesmo se o clique atingir o espaço vazio ao redor
            // (que tem Cursor.IBeam, então comunica "edite aqui").
            _activeBorder.MouseLeftButtonDown += (s, e) =>
            {
                // Clicks that land on a TextBox keep their normal caret placement. Only clicks on
                // empty space or padding are redirected.
                if (e.OriginalSource is TextBox) return;
                if (_activeWrap == null) return;
                TextBox target = null;
                // Picks the last TextBox, so a click in empty space places the caret at the end of
                // the pattern.
                foreach (var c in _activeWrap.Children)
                    if (c is TextBox tb) target = tb;
                if (target == null) return;
                // Marked handled before focusing, so the Border does not process the click
                // further.
                e.Handled = true;
                try
                {
                    target.Focus();
                    System.Windows.Input.Keyboard.Focus(target);
                    target.CaretIndex = (target.Text ?? "").Length;
                }
                catch { }
            };

            // -- Canvas ativo: chips e textos editáveis na mesma linha + overlay de indicador --
            _activeWrap = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };

            // A overlay é invisível (Background Transparent) e ocupa exatamente o bounds
            // do _activeWrap; o WrapPanel e ela vivem no mesmo Grid — assim o Canvas
            // pode posicionar o DropIndicator com coordenadas do _activeWrap sem mover o
            // WrapPanel principal (o que confundiria o cálculo do drop).
            _indicatorOverlay = new Canvas
            {
                IsHitTestVisible = false,
                Background = System.Windows.Media.Brushes.Transparent,
            };
            // The wrap panel and the overlay share one Grid cell, so they have the same origin.
            // The overlay has no hit testing, so it never takes clicks away from chips or text
            // boxes.
            var activeStack = new Grid();
            activeStack.Children.Add(_activeWrap);
            activeStack.Children.Add(_indicatorOverlay);
            _activeBorder.Child = activeStack;

            System.Windows.Controls.Grid.SetColumn(_activeBorder, 1);
            grid.Children.Add(_activeBorder);

            Renderizar();
            return grid;
        }

        /// <summary>
        /// Rebuilds every child from Tokens. Any TextBox that had focus is replaced, so this must
        /// not be called on each keystroke. Text edits update the Token directly instead.
        /// </summary>
        public void Renderizar()
        {
            // Calling this before Construir has no effect.
            if (_activeWrap == null || _inactiveWrap == null) return;

            // Normaliza para que sempre exista um spacer entre chips (e nas bordas
            // do canvas ativo). Sem spacers, WrapPanel não renderiza nada para o
            // segmento vazio e fica impossível clicar para digitar.
            _Normalizar();

            _activeWrap.Children.Clear();
            _inactiveWrap.Children.Clear();

            for (int i = 0; i < Tokens.Count; i++)
            {
                var tok = Tokens[i];
                if (tok.IsChip)
                    _activeWrap.Children.Add(_BuildChipAtivo(tok.Tipo, i));
                else
                    _activeWrap.Children.Add(_BuildSegmentoTexto(tok));
            }

            // A type appears on the left only if no chip of that type is in the pattern.
            // TiposDisponiveis sets which types are offered. A null value falls back to all types.
            var usados = new HashSet<string>();
            foreach (var t in Tokens) if (t.IsChip) usados.Add(t.Tipo);
            foreach (var tipo in (TiposDisponiveis ?? CHIP_TIPOS))
                if (!usados.Contains(tipo)) _inactiveWrap.Children.Add(_BuildChipInativo(tipo));

            // Runs last so that the hidden field reflects the normalized tokens.
            AtualizarHidden();
        }

        /// <summary>Chip que está NO padrão: fundo azul, texto + botão X (remove).</summary>
        private Border _BuildChipAtivo(string tipo, int idxToken)
        {
            bool isDark = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro;
            var bg    = isDark ? "#283256" : "#DCE6FA";  // fundo azul
            var fg    = isDark ? "#A8C0FF" : "#1E3A6A";  // azul escuro p/ leitura sobre fundo claro
            var xColor = isDark ? "#FF9090" : "#B83838";

            var border = new Border
            {
                Background = (Brush)new BrushConverter().ConvertFromString(bg),
                CornerRadius = new System.Windows.CornerRadius(11),
                Padding = new System.Windows.Thickness(6, 1, 2, 1),
                Margin = new System.Windows.Thickness(2, 1, 2, 1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.SizeAll,
                ToolTip = "Arraste para reordenar  •  Pode soltar dentro de textos para dividir  •  × para remover",
            };

            var sp = new StackPanel { Orientation = Orientation.Horizontal };

            // Each chip's handlers check _dragTipo against their own type. This stops a stale drag
            // state from another chip from being acted on.
            var captTok = tipo;

            var lbl = new TextBlock
            {
                Text = "{" + RotuloChip(tipo) + "}",
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = (Brush)new BrushConverter().ConvertFromString(fg),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 4, 0),
            };
            lbl.IsHitTestVisible = false;  // texto passivo: clique passa para o pai
            sp.Children.Add(lbl);

            var btnX = _BuildIconBtn(ICONE_X, xColor, "Remover (vai para fora)", () => _RemoverChip(tipo));
            btnX.Margin = new System.Windows.Thickness(0, 0, 1, 0);
            sp.Children.Add(btnX);

            border.Child = sp;

            border.MouseLeftButtonDown += (s, e) =>
            {
                // The start point is taken relative to _activeWrap, the same frame MouseMove uses,
                // so the threshold compares like with like.
                _dragStartPoint = e.GetPosition(_activeWrap);
                _isDragging = false;
                _dragTipo = captTok;
                _draggingChipBorder = border;
                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp coming to this chip
                // even after the pointer leaves it.
                border.CaptureMouse();
                e.Handled = true;
            };
            border.MouseMove += (s, e) =>
            {
                if (!border.IsMouseCaptured || _dragTipo != captTok) return;
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                var pos = e.GetPosition(_activeWrap);
                if (!_isDragging)
                {
                    // The pointer must move more than 8 px on some axis before a drag starts.
                    // Smaller movement counts as a click, so the chip is not moved.
                    if (Math.Abs(pos.X - _dragStartPoint.X) <= DRAG_THRESHOLD &&
                        Math.Abs(pos.Y - _dragStartPoint.Y) <= DRAG_THRESHOLD) return;
                    _isDragging = true;
                    border.Opacity = 0.4;
                }
                // Indicador visual em tempo real: indica onde o chip iria se soltasse agora.
                _MostrarDropIndicatorAt(_CalcularPosicaoDrop(pos));
            };
            border.MouseLeftButtonUp += (s, e) =>
            {
                if (!border.IsMouseCaptured) return;
                // Read before ReleaseMouseCapture, because releasing raises LostMouseCapture,
                // which clears _isDragging.
                bool foiDrag = _isDragging;
                var pos = e.GetPosition(_activeWrap);
                border.ReleaseMouseCapture();
                e.Handled = true;
                if (!foiDrag) return;
                // Recalculated at the release point, so the drop does not depend on the last
                // MouseMove.
                _CalcularPosicaoDrop(pos);
                // Copied before _HideDropIndicator, which resets these fields to -1 and 0.
                int capTarget   = _dropTargetTokenIdx;
                int capSplitTok = _dropSplitTokIdx;
                int capSplitOff = _dropSplitOffset;
                _HideDropIndicator();
                if (capSplitTok >= 0)
                    _MoverChipComSplit(captTok, capSplitTok, capSplitOff);
                else
                    _MoverChipParaPosicao(captTok, capTarget);
            };
            // Runs on every release, including capture lost to another window. This restores
            // opacity and clears the drag state, so an interrupted drag leaves nothing half done.
            border.LostMouseCapture += (s, e) =>
            {
                _isDragging = false;
                _dragTipo = null;
                _draggingChipBorder = null;
                border.Opacity = 1.0;
                _HideDropIndicator();
            };

            return border;
        }

        /// <summary>Chip que NÃO está no padrão: fundo transparente com borda, clicar adiciona.</summary>
        private Border _BuildChipInativo(string tipo)
        {
            bool isDark = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro;
            var bg = isDark ? "#1A1F35" : "#F2F4F8";              // fundo escuro / claro
            var fg = isDark ? "#5C6480" : "#A8B0C0";              // texto dim
            var borderClr = isDark ? "#7CD6A0" : "#1E7A3A";       // "+" verde

            var border = new Border
            {
                Background = (Brush)new BrushConverter().ConvertFromString(bg),
                CornerRadius = new System.Windows.CornerRadius(11),
                Padding = new System.Windows.Thickness(2, 1, 2, 1),
                Margin = new System.Windows.Thickness(2, 1, 2, 1),
                BorderBrush = (Brush)new BrushConverter().ConvertFromString(fg),
                BorderThickness = new System.Windows.Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            border.Opacity = 0.95;
            border.ToolTip = "Clique para adicionar ao retangulo";

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var lbl = new TextBlock
            {
                Text = "{" + RotuloChip(tipo) + "}",
                FontSize = 11,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = (Brush)new BrushConverter().ConvertFromString(fg),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(5, 0, 3, 0),
            };
            lbl.IsHitTestVisible = false;
            sp.Children.Add(lbl);

            var btnPlus = _BuildIconBtn(ICONE_MAIS, borderClr, "Adicionar", () => _AdicionarChip(tipo));
            btnPlus.Margin = new System.Windows.Thickness(1, 0, 3, 0);
            sp.Children.Add(btnPlus);

            border.Child = sp;

            // A click anywhere on the inactive chip adds it. The "+" button calls the same action,
            // and a second call does nothing because the chip is already present.
            border.MouseLeftButtonDown += (s, e) => { _AdicionarChip(tipo); e.Handled = true; };
            return border;
        }

        /// <summary>TextBox editável entre chips no canvas ativo.</summary>
        private TextBox _BuildSegmentoTexto(Token tok)
        {
            var tb = new TextBox
            {
                Text = tok.Texto ?? "",
                FontSize = 11,
                BorderThickness = new System.Windows.Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.InputTextoBrush,
                CaretBrush = Artemis.FrontEnd.Shared.ArtemisTheme.InputTextoBrush,
                Padding = new System.Windows.Thickness(2, 4, 2, 4),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                MinWidth = 8,
            };

            // Width follows the text, so a segment stays as narrow as its content. An empty
            // segment is measured as two spaces; otherwise one trailing space is added for the
            // caret. The result is never below 8 px. For example, text measuring 30 px gives
            // MinWidth 36.
            Action ajustarLargura = () =>
            {
                try
                {
                    // MinWidth = largura do texto + espaço extra (caret e leading) + padding
                    var ft = new System.Windows.Media.FormattedText(
                        string.IsNullOrEmpty(tb.Text) ? "  " : tb.Text + " ",
                        System.Globalization.CultureInfo.CurrentCulture,
                        System.Windows.FlowDirection.LeftToRight,
                        new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
                        tb.FontSize,
                        System.Windows.Media.Brushes.Black,
                        new System.Windows.Media.NumberSubstitution(),
                        System.Windows.Media.TextOptions.GetTextFormattingMode(tb),
                        System.Windows.Media.VisualTreeHelper.GetDpi(tb).PixelsPerDip);
                    // Measurement can fail while the box is not yet in a visual tree. The box then
                    // keeps its previous MinWidth.
                    tb.MinWidth = Math.Max(8, ft.Width + 6);
                }
                catch { }
            };
            ajustarLargura();

            tb.TextChanged += (s, e) =>
            {
                // Writes to the same Token object that Renderizar built from, without rebuilding
                // the UI, so focus and caret are kept while typing.
                tok.Texto = tb.Text;  // mutação direta — RENDERIZAR SÓ nos chips
                ajustarLargura();
                AtualizarHidden();
            };
            tb.GotFocus += (s, e) =>
            {
                _lastFocusedTb = tb;
                _lastFocusedTok = tok;
                // SelectionStart is the caret when nothing is selected. With a selection, its
                // start is used as the cut point.
                _lastCaret = tb.SelectionStart;
            };
            tb.SelectionChanged += (s, e) =>
            {
                // Only the segment that last had focus updates the caret. Others may still raise
                // SelectionChanged when their content is set.
                if (_lastFocusedTb == tb) _lastCaret = tb.SelectionStart;
            };
            return tb;
        }

        // ---- Helpers de UI ----

        private Button _BuildIconBtn(string pathData, string corHex, string tooltip, Action onClick)
        {
            // Frozen so the shared brush cannot be changed afterwards.
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(corHex);
            brush.Freeze();
            var path = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(pathData),
                Stroke = brush,
                StrokeThickness = 1.6,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Width = 8,
                Height = 8,
                Stretch = System.Windows.Media.Stretch.None,
                IsHitTestVisible = false,
            };
            var btn = new Button
            {
                Content = path,
                Padding = new System.Windows.Thickness(0),
                Width = 18,
                Height = 18,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tooltip,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };
            // Replaces the default button chrome with a plain rounded background that darkens on
            // hover and press. This keeps the 18x18 button flat inside the chip.
            const string tmpl = "<ControlTemplate " +
                "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
                "TargetType='Button'><Border x:Name='bd' Background='{TemplateBinding Background}' " +
                "CornerRadius='3'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='bd' Property='Background' Value='#33888888'/></Trigger>" +
                "<Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='#55888888'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
            // A new template object is parsed for every button created.
            btn.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(tmpl);
            btn.Click += (s, e) => onClick();
            return btn;
        }

        // ---- Drop em modo "split": divide um segmento de texto em duas partes coladas + nova posição ----

        /// <summary>
        /// Move o chip identificado por <paramref name="tipo"/> para a posição de
        /// <paramref name="splitOffset"/> dentro do segmento de texto em
        /// <c>Tokens[<paramref name="splitTokIdx"/>]</c>. O segmento é dividido:
        /// a parte antes do offset fica onde estava, a parte depois logo após o
        /// chip recém-inserido, ambas COLADAS (sem espaço entre).
        /// </summary>
        private void _MoverChipComSplit(string tipo, int splitTokIdx, int splitOffset)
        {
            // Index and type are checked again because tokens may have changed since the drop was
            // calculated.
            if (splitTokIdx < 0 || splitTokIdx >= Tokens.Count) return;
            var tok = Tokens[splitTokIdx];
            if (tok.IsChip) return;
            var txt = tok.Texto ?? "";
            // Clamped to 0..length, so Substring below cannot throw.
            splitOffset = Math.Max(0, Math.Min(splitOffset, txt.Length));

            // The moved chip is located by type. If it is no longer present, nothing changes.
            int chipIdx = _IndexOfChip(tipo);
            if (chipIdx < 0) return;
            var chipToken = Tokens[chipIdx];
            Tokens.RemoveAt(chipIdx);

            // Index pode ter mudado se estava depois do token de split na lista original:
            // se o chip removido estava ANTES do split, o índice do token de split decresce em 1.
            int idxAfter = Tokens.IndexOf(tok);
            if (idxAfter < 0)
            {
                // Edge case: o token de split não existe mais na lista.
                // Cai em fallback simples: posiciona no fim.
                Tokens.Add(chipToken);
                Renderizar();
                return;
            }

            // Divide o segmento: parte antes + parte depois.
            tok.Texto = txt.Substring(0, splitOffset);
            Tokens.Insert(idxAfter + 1, chipToken);
            Tokens.Insert(idxAfter + 2, new Token { IsChip = false, Texto = txt.Substring(splitOffset) });
            Renderizar();
        }

        /// <summary>
        /// Calcula a posição-alvo do drop com base na posição do mouse em coordenadas
        /// do <c>_activeWrap</c>, incluindo um modo "split" quando o cursor está
        /// dentro de um segmento de texto editável. Retorna o X (em coordenadas do
        /// <c>_activeWrap</c>) onde o indicador visual deve aparecer; popula
        /// <c>_dropTargetTokenIdx</c>, <c>_dropSplitTokIdx</c> e <c>_dropSplitOffset</c>.
        /// </summary>
        private double _CalcularPosicaoDrop(System.Windows.Point mouseOnWrap)
        {
            _dropTargetTokenIdx = Tokens.Count;
            _dropSplitTokIdx = -1;
            _dropSplitOffset = 0;
            double indicatorX = 0.0;

            // With no children the indicator is drawn at x = 0 and the target stays Tokens.Count.
            if (_activeWrap == null || _activeWrap.Children.Count == 0) return 0.0;

            // ---- Passo 1: TextBox de segmento que CONTÉM o mouse (incluindo bordas) ----
            // Calcula a "distância" do mouse ao retângulo do TB (0 se dentro).
            // Pega o TB com menor distância — funciona tanto para mouse DENTRO do TB
            // quanto no espaço próximo entre chips adjacentes.
            int hitTokIdx = -1;
            TextBox hitTb = null;
            int hitOffset = -1;
            double bestDist = double.MaxValue;
            // The index i is both a child index and a token index, and the bound on Tokens.Count
            // guards against the two differing in length.
            for (int i = 0; i < _activeWrap.Children.Count && i < Tokens.Count; i++)
            {
                if (!(_activeWrap.Children[i] is TextBox tb)) continue;
                if (!tb.IsVisible) continue;

                Point posInTb;
                try { posInTb = _activeWrap.TranslatePoint(mouseOnWrap, tb); }
                catch { continue; }

                // Ignora TBs muito longe do mouse (>6px horizontal ou 12px vertical fora do retângulo).
                if (posInTb.X < -6 || posInTb.X > tb.ActualWidth + 6) continue;
                if (posInTb.Y < -12 || posInTb.Y > tb.ActualHeight + 12) continue;

                double dx = Math.Max(0, Math.Max(-posInTb.X, posInTb.X - tb.ActualWidth));
                double dy = Math.Max(0, Math.Max(-posInTb.Y, posInTb.Y - tb.ActualHeight));
                // Distance is zero anywhere inside the box. The first box at equal distance is
                // kept, because ">=" skips later ties.
                double dist = dx + dy;
                if (dist >= bestDist) continue;

                // The query point is clamped into the box interior, so it gives a character even
                // when the pointer is in the margin.
                int clampedOffset = tb.GetCharacterIndexFromPoint(
                    new Point(Math.Max(1, Math.Min(tb.ActualWidth - 1, posInTb.X)),
                              Math.Max(2, Math.Min(tb.ActualHeight - 2, posInTb.Y))), true);
                if (clampedOffset < 0)
                {
                    string cText = tb.Text ?? "";
                    if (cText.Length == 0) clampedOffset = 0;
                    else if (posInTb.X <= 2) clampedOffset = 0;
                    else if (posInTb.X >= tb.ActualWidth - 2) clampedOffset = cText.Length;
                    else
                    {
                        // When no character index is found, the offset is estimated in proportion
                        // to the width. For example, x = 25 in a 100 px box holding 8 characters
                        // gives offset 2.
                        clampedOffset = (int)Math.Round(posInTb.X / Math.Max(1, tb.ActualWidth) * cText.Length);
                        clampedOffset = Math.Max(0, Math.Min(cText.Length, clampedOffset));
                    }
                }
                hitTokIdx = i;
                hitTb = tb;
                hitOffset = clampedOffset;
                bestDist = dist;
            }

            if (hitTb != null && hitTokIdx >= 0)
            {
                Point insideTb;
                try { insideTb = _activeWrap.TranslatePoint(mouseOnWrap, hitTb); }
                catch { insideTb = new Point(0, 0); }

                // Edge detection: se o mouse está no extremo esquerdo/direito do texto
                // do segmento, força drop ENTRE chips (não split) — garante
                // que o drop sempre acontece no espaço VISÍVEL entre tokens, nunca
                // "escondido" nos pontos invisíveis da borda de um segmento.
                string hitText = hitTb.Text ?? "";
                Rect hitFirstChar = Rect.Empty;
                Rect hitLastChar = Rect.Empty;
                try
                {
                    hitFirstChar = hitTb.GetRectFromCharacterIndex(0);
                    hitLastChar = hitTb.GetRectFromCharacterIndex(hitText.Length);
                }
                catch { }
                double textStart = hitFirstChar.IsEmpty ? 0 : hitFirstChar.X;
                double textEnd = hitLastChar.IsEmpty ? hitTb.ActualWidth : Math.Min(hitLastChar.X, hitTb.ActualWidth - hitTb.Padding.Right);

                int charOffset;
                double charVisualX;
                // Dropping near the text's left edge, or onto an empty segment, becomes an insert
                // before the segment instead of a split.
                if (hitText.Length == 0 || insideTb.X <= textStart + 1)
                {
                    charOffset = 0;
                    charVisualX = textStart;
                }
                else if (insideTb.X >= textEnd - 1)
                {
                    charOffset = hitText.Length;
                    charVisualX = textEnd;
                }
                else
                {
                    Rect leftRect;
                    try { leftRect = hitTb.GetRectFromCharacterIndex(hitOffset); }
                    catch { leftRect = Rect.Empty; }
                    double leftX = leftRect.IsEmpty ? 0 : leftRect.X;
                    double rightX = leftRect.IsEmpty ? 0 : leftRect.X + leftRect.Width;
                    double distLeft = Math.Abs(insideTb.X - leftX);
                    double distRight = Math.Abs(insideTb.X - rightX);
                    // Chooses whichever side of the character under the pointer is nearer. For
                    // example, with a character spanning 40–46 and the pointer at 44, the offset
                    // becomes hitOffset+1.
                    bool useLeft = distLeft <= distRight;
                    charOffset = useLeft ? hitOffset : hitOffset + 1;
                    charVisualX = useLeft ? leftX : rightX;
                }

                Point indicatorOnWrap;
                try { indicatorOnWrap = hitTb.TranslatePoint(new Point(charVisualX, 0), _activeWrap); }
                catch { indicatorOnWrap = new Point(0, 0); }
                indicatorX = indicatorOnWrap.X;

                // Offset 0 inserts before the segment and the full length inserts after it. Only
                // offsets strictly inside the text produce a split.
                if (charOffset <= 0)
                {
                    _dropTargetTokenIdx = hitTokIdx;
                    _dropSplitTokIdx = -1;
                }
                else if (charOffset >= hitText.Length)
                {
                    _dropTargetTokenIdx = hitTokIdx + 1;
                    _dropSplitTokIdx = -1;
                }
                else
                {
                    _dropTargetTokenIdx = hitTokIdx;
                    _dropSplitTokIdx = hitTokIdx;
                    _dropSplitOffset = charOffset;
                }
                return indicatorX;
            }

            // ---- Passo 2: nenhum TextBox de segmento aceitou o ponto. Drop entre tokens. ----
            double bestAbs = double.MaxValue;
            // tokIdx counts children in order, so it stays aligned with Tokens, including for
            // hidden elements.
            int tokIdx = 0;
            for (int i = 0; i < _activeWrap.Children.Count; i++)
            {
                if (!(_activeWrap.Children[i] is FrameworkElement fe)) continue;
                if (!fe.IsVisible) { tokIdx++; continue; }
                if (tokIdx >= Tokens.Count) break;

                Point posInEl;
                try { posInEl = fe.TranslatePoint(new Point(0, 0), _activeWrap); }
                catch { tokIdx++; continue; }
                double leftX = posInEl.X;
                double rightX = posInEl.X + fe.ActualWidth;

                // Each element offers its left edge as insertion index tokIdx and its right edge
                // as tokIdx+1. Only X is compared, so the nearest edge horizontally wins even on
                // another wrapped line.
                double dl = Math.Abs(mouseOnWrap.X - leftX);
                if (dl < bestAbs)
                {
                    bestAbs = dl;
                    _dropTargetTokenIdx = tokIdx;
                    indicatorX = leftX;
                }
                double dr = Math.Abs(mouseOnWrap.X - rightX);
                if (dr < bestAbs)
                {
                    bestAbs = dr;
                    _dropTargetTokenIdx = tokIdx + 1;
                    indicatorX = rightX;
                }
                tokIdx++;
            }
            return indicatorX;
        }

        // ---- Drop indicator (linha vertical ao mover chip dentro do ativo) ----

        private Border _CriarDropIndicator()
        {
            // In the light theme the colour is fixed. In the dark theme it is taken from the
            // accent brush.
            var c = Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro
                ? (Artemis.FrontEnd.Shared.ArtemisTheme.AccentBrush as System.Windows.Media.SolidColorBrush)
                : (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString("#1E50A0")!;
            var ind = new Border
            {
                Width = 3,
                Background = c,
                CornerRadius = new System.Windows.CornerRadius(1.5),
                // Não participa do hit testing (não captura mouse), para que os eventos do
                // mouse continuem sendo entregues aos elementos de baixo (chips, TextBoxes).
                IsHitTestVisible = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = c.Color,
                    ShadowDepth = 0,
                    BlurRadius = 10,
                    Opacity = 1.0,
                },
            };
            return ind;
        }

        private void _MostrarDropIndicatorAt(double xOnWrap)
        {
            if (_indicatorOverlay == null || _activeWrap == null) return;

            // Created once and reused across drags. It is only attached to or detached from the
            // overlay.
            if (_dropIndicator == null) _dropIndicator = _CriarDropIndicator();

            // Garante presença na overlay (sem mexer no _activeWrap visivelmente).
            if (!_indicatorOverlay.Children.Contains(_dropIndicator))
                _indicatorOverlay.Children.Add(_dropIndicator);

            // Converte X de coordenadas do _activeWrap para coordenadas da overlay
            // (ambos vivem no mesmo Grid; TranslatePoint resolve a transformação).
            Point pos;
            try { pos = _activeWrap.TranslatePoint(new Point(xOnWrap, 0), _indicatorOverlay); }
            catch { pos = new Point(xOnWrap, 0); }

            // Ocupa o height TOTAL do canvas ativo (entre as bordas do Border ativo),
            // para o usuário ver claramente "entre os chips" durante o drag.
            double tallBetweenWalls = Math.Max(20, _activeWrap.ActualHeight - 4);

            _dropIndicator.Height = tallBetweenWalls;
            // Shifted by half its 3 px width, so the line is centred on the insertion X.
            Canvas.SetLeft(_dropIndicator, pos.X - 1.5);
            Canvas.SetTop(_dropIndicator, 2);
        }

        private void _HideDropIndicator()
        {
            if (_dropIndicator != null && _indicatorOverlay != null &&
                _indicatorOverlay.Children.Contains(_dropIndicator))
            {
                _indicatorOverlay.Children.Remove(_dropIndicator);
            }
            // Resetting to -1 means no stale target remains after a drag ends.
            _dropTargetTokenIdx = -1;
            _dropSplitTokIdx = -1;
            _dropSplitOffset = 0;
        }

        // ---- Operações no modelo ----

        private int _IndexOfChip(string tipo)
        {
            for (int i = 0; i < Tokens.Count; i++)
                if (Tokens[i].IsChip && Tokens[i].Tipo == tipo)
                    return i;
            return -1;
        }

        /// <summary>
        /// idxAlvo is an insertion index in the list as it was before removal.
        /// </summary>
        private void _MoverChipParaPosicao(string tipo, int idxAlvo)
        {
            int chipIdx = _IndexOfChip(tipo);
            if (chipIdx < 0) return;
            // Clamp dentro dos limites VÁLIDOS (permite Tokens.Count = fim da lista).
            idxAlvo = Math.Max(0, Math.Min(idxAlvo, Tokens.Count));
            // No-op se já está na posição.
            if (idxAlvo == chipIdx || idxAlvo == chipIdx + 1) return;
            var tok = Tokens[chipIdx];
            Tokens.RemoveAt(chipIdx);
            // Se removemos o chip ANTES do alvo, todos os índices após shifted em -1;
            // o alvo permanece válido para Insert e cola o chip naquela posição.
            if (idxAlvo > chipIdx) idxAlvo--;
            Tokens.Insert(idxAlvo, tok);
            Renderizar();
        }

        private void _RemoverChip(string tipo)
        {
            int idx = _IndexOfChip(tipo);
            if (idx < 0) return;
            Tokens.RemoveAt(idx);
            Renderizar();
            // The focused segment is a text token, so normally it survives. If it was merged away
            // by _Normalizar it is dropped, and a later add falls back to appending.
            if (_lastFocusedTok != null && !Tokens.Contains(_lastFocusedTok))
                _lastFocusedTok = null;
        }

        /// <summary>
        /// The order matters. Merging first guarantees at most one text token between chips, so the
        /// later steps only fill gaps. For example, [area, "", "x", subarea] becomes ["", area,
        /// "x", subarea, ""].
        /// </summary>
        private void _Normalizar()
        {
            // 1) Mescla textos adjacentes (evita acúmulo de tokens vazios fragmentados).
            for (int i = Tokens.Count - 2; i >= 0; i--)
                if (!Tokens[i].IsChip && !Tokens[i + 1].IsChip)
                {
                    Tokens[i].Texto = (Tokens[i].Texto ?? "") + (Tokens[i + 1].Texto ?? "");
                    Tokens.RemoveAt(i + 1);
                }

            // 2) Garante spacer na ponta esquerda e na ponta direita da lista.
            if (Tokens.Count == 0 || Tokens[0].IsChip)
                Tokens.Insert(0, new Token { IsChip = false, Texto = "" });
            // Safe because the step before leaves at least one token.
            if (Tokens[Tokens.Count - 1].IsChip)
                Tokens.Add(new Token { IsChip = false, Texto = "" });

            // 3) Garante spacer entre chips adjacentes.
            for (int i = 0; i < Tokens.Count - 1; i++)
                if (Tokens[i].IsChip && Tokens[i + 1].IsChip)
                    Tokens.Insert(i + 1, new Token { IsChip = false, Texto = "" });
        }

        private void _AdicionarChip(string tipo)
        {
            // Each type may appear only once in the editor.
            if (_IndexOfChip(tipo) >= 0) return;

            // Se um TB teve foco: divide o seu texto na posição do cursor e NÃO mexe no
            // texto das partes — esta é uma operação de POSICIONAMENTO de chip, não de edição.
            // Mescla de tokens vazios fica para `_Normalizar()`, que roda em Renderizar().
            if (_lastFocusedTok != null && Tokens.Contains(_lastFocusedTok))
            {
                int idx = Tokens.IndexOf(_lastFocusedTok);
                string txt = _lastFocusedTok.Texto ?? "";
                // The caret is clamped because the text may have changed since it was recorded.
                // For example, "ab-01" with the caret at 3 gives "ab-", chip, "01".
                int cut = Math.Max(0, Math.Min(_lastCaret, txt.Length));
                string antes = txt.Substring(0, cut);
                string depois = txt.Substring(cut);
                _lastFocusedTok.Texto = antes;
                Tokens.Insert(idx + 1, new Token { IsChip = true, Tipo = tipo });
                Tokens.Insert(idx + 2, new Token { IsChip = false, Texto = depois });
            }
            else
            {
                // With no recorded focus the chip is appended to the end, followed by an empty
                // text token.
                Tokens.Add(new Token { IsChip = true, Tipo = tipo });
                Tokens.Add(new Token { IsChip = false, Texto = "" });
            }
            Renderizar();
        }

        private void AtualizarHidden()
        {
            // Serializa: chips em formato {tipo} | textos conforme estão.
            // "{ambiente}" digitado no texto representa o chip de subárea — grava como {subarea}.
            var sb = new System.Text.StringBuilder();
            foreach (var t in Tokens)
            {
                if (t.IsChip)
                    sb.Append("{").Append(t.Tipo).Append("}");
                else
                    sb.Append(System.Text.RegularExpressions.Regex.Replace(
                        t.Texto ?? "", @"\{\s*ambiente\s*\}", "{subarea}",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            }
            var novo = sb.ToString();
            // Assigned only on change, so handlers on the hidden field do not fire for identical
            // values.
            if (HiddenTb.Text != novo) HiddenTb.Text = novo;
        }
    }
}
