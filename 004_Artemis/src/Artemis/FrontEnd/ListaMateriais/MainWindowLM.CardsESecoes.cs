/*
 * Builds the WPF pieces of the material-list window and switches what its right panel shows. It
 * makes selectable format cards with a decorative radio, and pill buttons, section headers and
 * sidebar tiles, all painted from ArtemisTheme. Two embedded bitmaps and two XAML-parsed control
 * templates are created on first use, then kept in fields and reused. A card stores its selected
 * state in Tag: _PintarCardSel writes it and the card's own hover handlers read it, so the two
 * must agree. _ExpandToFull enlarges the compact window once and then goes through _TrocarSecao,
 * which rebuilds the panel and recolors the sidebar tiles through _UpdateSidebarHighlight and
 * _SetTileAtivo.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using System.Windows.Input;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        // ── Card normal (1 linha): ícone arredondado com sigla + título + subtítulo ─
        private Border _CardFormato(string sigla, string titulo, string desc,
                                    string hexAccent, out Border radio)
        {
            // hexAccent must be a string ColorConverter can parse, such as "#RRGGBB"; an
            // unparsable value throws here before any element is built.
            var accent = (Color)ColorConverter.ConvertFromString(hexAccent);
            var card = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background   = ArtemisTheme.FundoCardBrush,
                BorderBrush  = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(20, 24, 20, 24),
                Cursor  = Cursors.Hand
            };

            // The grid has no rows or columns, so the radio and the centered stack share one cell;
            // the radio's top-right alignment lets it float over the corner of the content.
            var grid = new Grid();

            // Rádio decorativo no topo direito (sem evento — recebe clique do card)
            var radioB = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(2),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = System.Windows.VerticalAlignment.Top
            };
            grid.Children.Add(radioB);

            var inner = new StackPanel
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 6)
            };

            // Ícone arredondado com a sigla do formato
            var iconCircle = new Border
            {
                Width = 74, Height = 74,
                CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Color.FromArgb(30, accent.R, accent.G, accent.B)),
                Margin = new Thickness(0, 0, 0, 16),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            // The rounded box behind this text uses the accent at alpha 30 of 255 (about 12%), so
            // the full-strength accent sigla sits on a faint tint of its own hue.
            iconCircle.Child = new TextBlock
            {
                Text = sigla,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(accent),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center
            };
            inner.Children.Add(iconCircle);

            inner.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });

            inner.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 12,
                Foreground = ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextAlignment = System.Windows.TextAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });

            grid.Children.Add(inner);
            card.Child = grid;

            // Only a Tag holding bool true suppresses the hover color. A null Tag (never painted)
            // or false both count as unselected, so a fresh card still highlights on hover.
            card.MouseEnter += (s, e) =>
            {
                if (!(card.Tag is bool sel) || !sel)
                    card.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.AccentSecundarioHex));
            };
            // Restoring BordaBrush only when unselected keeps the accent border that
            // _PintarCardSel gave a selected card after the mouse leaves.
            card.MouseLeave += (s, e) =>
            {
                if (!(card.Tag is bool sel) || !sel)
                    card.BorderBrush = ArtemisTheme.BordaBrush;
            };

            // No click handler is attached to the radio, so the caller gets it through the out
            // parameter and passes it to _PintarCardSel with the card.
            radio = radioB;
            return card;
        }

        // Aplica seleção no card formato (borda accent + fundo partial accent) + dot no rádio
        private void _PintarCardSel(Border card, Border radio, string hexAccent, bool sel)
        {
            var accent = (Color)ColorConverter.ConvertFromString(hexAccent);
            // Tag must be written here because the hover handlers set in _CardFormato read it to
            // decide whether they may change the border.
            card.Tag = sel;
            card.BorderBrush = sel ? new SolidColorBrush(accent) : ArtemisTheme.BordaBrush;
            // Going from 1.5 to 2 adds half a unit of border on each side, which slightly shrinks
            // the content area of a selected card because the padding stays fixed.
            card.BorderThickness = new Thickness(sel ? 2 : 1.5);
            // The selected tint is stronger in the dark theme: alpha 28 (about 11%) against 16
            // (about 6%) in the light one.
            card.Background = sel
                ? new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)28 : (byte)16, accent.R, accent.G, accent.B))
                : ArtemisTheme.FundoCardBrush;

            // A null radio is allowed; then only the card itself is repainted.
            if (radio != null)
            {
                radio.BorderBrush = sel ? new SolidColorBrush(accent) : ArtemisTheme.BordaBrush;
                // An 11×11 border with corner radius 6 renders as a filled circle; deselecting
                // sets Child to null, which removes the dot.
                radio.Child = sel ? new Border
                {
                    Width = 11, Height = 11,
                    CornerRadius = new CornerRadius(6),
                    Background = new SolidColorBrush(accent),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Center
                } : null;
            }
        }

        // ─── Lazy load de imagens ──────────────────────────────────────────
        private static System.Windows.Media.Imaging.BitmapSource _CarregarPredio()
        {
            // A null result from _CarregarBitmapEmbarcado is not cached, so a failed load is tried
            // again on every call.
            if (_predioFull != null) return _predioFull;
            _predioFull = _CarregarBitmapEmbarcado("Imagens/PredioElevacao.png");
            return _predioFull;
        }

        private static System.Windows.Media.Imaging.BitmapSource _CarregarCorte()
        {
            // Same lazy cache as _CarregarPredio, for a different embedded image kept in
            // _corteFull.
            if (_corteFull != null) return _corteFull;
            _corteFull = _CarregarBitmapEmbarcado("Imagens/corte_offsets.png");
            return _corteFull;
        }
        // barra fina que corta horizontalmente o prédio entre y0..y1 (fração 0..1 de cima p/ baixo)
        private static System.Windows.Media.Imaging.BitmapSource _Fatia(double y0, double y1)
        {
            // When the image cannot be loaded, no slice can be made and callers receive null.
            var sb = _CarregarPredio();
            if (sb == null) return null;
            int H = sb.PixelHeight, W = sb.PixelWidth;
            // Fractions map to pixel rows: with H = 400, y0 = 0.25 and y1 = 0.30 give top = 100
            // and botTop = 120, a strip 20 rows tall.
            int top = (int)System.Math.Round(y0 * H);
            int botTop = (int)System.Math.Round(y1 * H);
            // top is clamped to 0..H-1 and botTop to top+1..H, so the crop is always at least one
            // row. Example: y0 = 1.2 gives top = H-1 and botTop = H, a single row; y1 ≤ y0 also
            // yields one row.
            top = System.Math.Max(0, System.Math.Min(H - 1, top));
            botTop = System.Math.Max(top + 1, System.Math.Min(H, botTop));
            try
            {
                // The crop always spans the full width; any exception from CroppedBitmap turns
                // into a null return.
                var crop = new System.Windows.Media.Imaging.CroppedBitmap(sb,
                    new Int32Rect(0, top, W, botTop - top));
                return crop;
            }
            catch { return null; }
        }

        // Template de card com checkbox e checkmark pra nível
        private ControlTemplate _TemplateNivelCard()
        {
            // The theme hex values are concatenated into the markup at first parse. Because the
            // parsed template is then reused, later changes to those ArtemisTheme values do not
            // reach it.
            if (_tplNivel != null) return _tplNivel;
            string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='CheckBox'>" +
                "<Border x:Name='card' Background='" + ArtemisTheme.FundoCardHex + "' BorderBrush='" + ArtemisTheme.BordaHex + "' BorderThickness='1' CornerRadius='8' Padding='10,9,12,9' SnapsToDevicePixels='True'>" +
                "<Grid>" +
                "<Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>" +
                // Barra colorida esquerda fina (cor dinâmica via TemplateBinding Background)
                "<Rectangle Grid.Column='0' Width='3' RadiusX='2' RadiusY='2' Fill='{TemplateBinding Background}' Margin='0,1,11,1'/>" +
                // Checkbox arredondado
                "<Border Grid.Column='1' x:Name='box' Width='18' Height='18' CornerRadius='4' BorderThickness='1.5' BorderBrush='#A097C5' Background='Transparent' VerticalAlignment='Center' Margin='0,0,11,0'>" +
                "<Path x:Name='chk' Stretch='Uniform' Margin='3' Stroke='White' StrokeThickness='2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Data='M 0,4 L 3.5,7.5 L 9,0' Visibility='Collapsed'/>" +
                "</Border>" +
                // Conteúdo (ContentPresenter = CheckBox.Content)
                "<ContentPresenter Grid.Column='2' VerticalAlignment='Center'/>" +
                // Drag handle 6 pontos
                "<TextBlock Grid.Column='3' Text='&#x22EE;&#x22EE;' FontSize='13' Foreground='" + ArtemisTheme.TextoDicaHex + "' VerticalAlignment='Center' Margin='10,0,0,0'/>" +
                "</Grid></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsChecked' Value='True'>" +
                    "<Setter TargetName='box' Property='Background' Value='#7355C8'/>" +
                    "<Setter TargetName='box' Property='BorderBrush' Value='#7355C8'/>" +
                    "<Setter TargetName='chk' Property='Visibility' Value='Visible'/>" +
                "</Trigger>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                    "<Setter TargetName='card' Property='BorderBrush' Value='" + ArtemisTheme.AccentSecundarioHex + "'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>";
            // XamlReader.Parse needs the xmlns declarations inside the string itself. The card
            // fill is fixed from the theme, while the thin left bar binds to the CheckBox's own
            // Background, so setting Background on a level CheckBox colors only that bar.
            _tplNivel = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            return _tplNivel;
        }

        // Template de pill: fundo e borda azul no hover
        private ControlTemplate _TemplatePill()
        {
            // Cached like _TemplateNivelCard, with NavAtivoFundoHex captured into the hover
            // trigger at first parse.
            if (_tplPill != null) return _tplPill;
            string xaml =
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='bd' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' CornerRadius='8' Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "</Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'>" +
                    "<Setter TargetName='bd' Property='Background' Value='" + ArtemisTheme.NavAtivoFundoHex + "'/>" +
                    "<Setter TargetName='bd' Property='BorderBrush' Value='#3B82F6'/>" +
                "</Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>";
            // The border takes Background, BorderBrush and Padding from the Button, so the values
            // set in _PillTool show at rest. The hover trigger overrides only the border's
            // brushes, and leaving restores the bound values.
            _tplPill = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(xaml);
            return _tplPill;
        }

        // Pill/tool com glyph Fluent na frente
        private Button _PillTool(int glyph, string label)
        {
            // The glyph is a Unicode code point turned into text by char.ConvertFromUtf32, which
            // throws for surrogate values or values above 0x10FFFF; the font list falls back from
            // Segoe Fluent Icons to Segoe MDL2 Assets.
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(new TextBlock
            {
                Text = char.ConvertFromUtf32(glyph),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 12.5,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#3B82F6")),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            });
            content.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            // The label TextBlock sets no font size or weight, so it inherits 11 SemiBold from the
            // Button; the glyph keeps its own 12.5.
            var b = new Button
            {
                Content = content,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(12, 7, 13, 7),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ArtemisTheme.IsEscuro ? "#2E2E36" : "#D1D5DB")),
                Template = _TemplatePill()
            };
            return b;
        }

        // Header de seção: ícone em caixinha + texto
        private StackPanel _HeaderSecao(int glyph, string texto)
        {
            // The badge uses the same #7355C8 purple as the checked box in the level template, at
            // alpha 46 in the dark theme and 26 in the light one.
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // Badge: ícone numa caixa arredondada
            var cx = new Border
            {
                Width = 32, Height = 32,
                CornerRadius = new CornerRadius(9),
                Background = new SolidColorBrush(Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)46 : (byte)26, 0x73, 0x55, 0xC8)),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            cx.Child = new TextBlock
            {
                Text = char.ConvertFromUtf32(glyph),
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7355C8")),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center
            };
            sp.Children.Add(cx);

            sp.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            return sp;
        }

        // Sequência da animação de expandir: tudo em ordem, sem buracos.
        private void _ExpandToFull()
        {
            // When the window is already full size, only the section is switched and nothing is
            // resized; clearing _isCompact below makes later calls take this path.
            if (!_isCompact) { _TrocarSecao("Niveis"); return; }

            _isCompact = false;
            // Esconde e limpa o canvas de LEDs antes de redimensionar.
            if (_ledCanvas != null)
            {
                // The LED canvas is hidden and emptied before the window grows, so its children
                // are not shown at the new size.
                _ledCanvas.Visibility = Visibility.Collapsed;
                _ledCanvas.Children.Clear();
            }

            // The window is centered in the work area at a fixed size: a 1920×1040 work area gives
            // Left = 410 and Top = 170.
            _window.Width  = 1100;
            _window.Height = 700;
            _window.Left   = (System.Windows.SystemParameters.WorkArea.Width  - 1100) / 2.0;
            _window.Top    = (System.Windows.SystemParameters.WorkArea.Height - 700)  / 2.0;

            // These indexes assume _mainGrid has at least one column and _rightGrid at least three
            // rows; otherwise the indexer throws.
            _mainGrid.ColumnDefinitions[0].Width = new GridLength(96);
            _rightGrid.RowDefinitions[0].Height  = new GridLength(54);
            _rightGrid.RowDefinitions[2].Height  = new GridLength(50);

            _compactButtons.Visibility = Visibility.Collapsed;
            _rootBorder.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#F0F2F8"));

            // The Niveis content is built before the sidebar logo animation starts.
            _TrocarSecao("Niveis");
            _StartSidebarLogoAnimation();
        }

        // Troca o conteúdo do painel direito (seção Níveis / Configurações)
        private void _TrocarSecao(string secao)
        {
            // The panel is cleared and rebuilt on every call. A name other than "Niveis" or
            // "Config" still updates _secaoAtual but leaves the panel empty and both tiles
            // inactive.
            _secaoAtual = secao;
            _conteudoPrincipal.Children.Clear();
            _UpdateSidebarHighlight(secao);
            switch (secao)
            {
                case "Niveis": _conteudoPrincipal.Children.Add(_BuildNiveis()); break;
                case "Config": _conteudoPrincipal.Children.Add(_BuildConfigNovo()); break;
            }
        }

        private void _UpdateSidebarHighlight(string secao)
        {
            // For "Niveis" or "Config" exactly one tile ends up active, because each tile compares
            // the name on its own.
            _SetTileAtivo(_navNiveis, _icoNiveis, _lblNiveis, _accNiveis, secao == "Niveis");
            _SetTileAtivo(_navConfig, _icoConfig, _lblConfig, _accConfig, secao == "Config");
        }

        private void _SetTileAtivo(Border tile, TextBlock ico, TextBlock lbl, Rectangle acc, bool ativo)
        {
            if (tile == null) return;
            // New brushes are made on each call, so the current TextoSidebarHex is used every time
            // a tile is repainted.
            var txtNormal = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ArtemisTheme.TextoSidebarHex));
            var txtAtivo  = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6FB3FF"));

            // A null tile skips the whole update; the icon, label and accent bar are each
            // null-checked separately.
            tile.Background = ativo ? _NavBgAtivo() : Brushes.Transparent;
            if (acc != null) acc.Fill = ativo ? txtAtivo : Brushes.Transparent;
            if (ico != null) ico.Foreground = ativo ? Brushes.White : txtNormal;
            if (lbl != null) lbl.Foreground = ativo ? Brushes.White : txtNormal;
        }

        private static Brush _NavBgAtivo()
        {
            bool dark = ArtemisTheme.IsEscuro;
            // The base color is (20,100,190) in the dark theme and (30,80,160) in the light one.
            // The gradient runs left to right from opaque, through alpha 128 at 60% of the width,
            // to fully transparent.
            byte r = dark ? (byte)20  : (byte)30;
            byte g = dark ? (byte)100 : (byte)80;
            byte b = dark ? (byte)190 : (byte)160;
            var br = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0.5),
                EndPoint   = new System.Windows.Point(1, 0.5),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(255, r, g, b), 0.0),
                    new GradientStop(Color.FromArgb(128, r, g, b), 0.6),
                    new GradientStop(Color.FromArgb(0,   r, g, b), 1.0)
                }
            };
            // Freezing makes the gradient immutable, so WPF can render it without tracking
            // changes.
            br.Freeze();
            return br;
        }
    }
}
