/*
 * Builds, entirely in code, the settings-card helpers and the two-button navigation sidebar of the
 * sheet export window. In the sidebar, each nav button's click calls _SelecionarAba. That method
 * stores the chosen tab in _abaExportar, swaps which content cards are visible, and restyles both
 * buttons through _AtualizarVisualNavBtn. Restyling finds the parts to recolor by position and
 * name in the tree that _BuildNavBtnEl builds: a Grid whose first child is the "AcentoNav" bar and
 * whose second is the "CardNav" card, which holds the icon box and then the label. A Path icon is
 * recolored directly, while any other icon must carry an Action<bool> in its Tag that recolors its
 * own parts.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.ExportarPranchasFE {
    public partial class ExportarPranchasModerna : Window
    {
        // ─── IMPLEMENTAÇÃO ─────────────────────────────────────────────────────────────

        FrameworkElement _GrupoConfig(string titulo, params FrameworkElement[] itens)
        {
            // Outer card of a settings group; the bottom margin of 14 spaces consecutive groups
            // stacked in the same panel.
            var border = new Border
            {
                Background      = _BgCard(),
                BorderBrush     = _Borda(),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(10),
                Padding         = new Thickness(18, 16, 18, 16),
                Margin          = new Thickness(0, 0, 0, 14),
            };

            var stack = new StackPanel();

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(0, 0, 0, 14),
            };
            // A 3x16 rounded bar drawn before the title as a colored accent; its right margin of
            // 10 separates it from the text.
            header.Children.Add(new Border
            {
                Width             = 3,
                Height            = 16,
                CornerRadius      = new CornerRadius(1.5),
                Background        = _Roxo(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 10, 0),
            });
            header.Children.Add(new TextBlock
            {
                Text              = titulo,
                Foreground        = _Texto(),
                FontSize          = 13,
                FontWeight        = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            });
            stack.Children.Add(header);

            // CheckBox items ganham margem inferior de 8 para espaçamento uniforme.
            // Outros FrameworkElements (StackPanels de layout) não recebem margem
            // para não alterar o layout interno de linhas (ex.: compactar + precisão).
            foreach (var item in itens)
            {
                if (item is CheckBox cb)
                    cb.Margin = new Thickness(0, 0, 0, 8);
                stack.Children.Add(item);
            }

            border.Child = stack;
            return border;
        }

        /// <summary>
        /// Field label meant to sit above an input, with 6 units of space above and below.
        /// </summary>
        TextBlock _LabelCampo(string texto) => new TextBlock
        {
            Text       = texto,
            Foreground = _Texto(),
            FontSize   = 12,
            FontWeight = FontWeights.Medium,
            Margin     = new Thickness(0, 6, 0, 6),
        };

        /// <summary>
        /// Wraps each string in a styled ComboBoxItem, so SelectedItem is the ComboBoxItem, not the
        /// string. An out-of-range selecionado, such as -1, or 3 with three items, sets no
        /// selection and leaves SelectedIndex at -1.
        /// </summary>
        ComboBox _NovoCombo(string[] itens, int selecionado)
        {
            // One item style is created per combo and shared by all of its items.
            var itemStyle = _StyleComboBoxItemModerno();
            var combo = new ComboBox { Style = _StyleComboBoxModerno(), Height = 36, MaxDropDownHeight = 280, Margin = new Thickness(0, 0, 0, 12) };
            foreach (var item in itens)
                combo.Items.Add(new ComboBoxItem { Content = item, Style = itemStyle });
            if (selecionado >= 0 && selecionado < itens.Length)
                combo.SelectedIndex = selecionado;
            return combo;
        }

        // ─── SIDEBAR NAVIGATION ──────────────────────────────────────────────

        Border _BuildSidebar()
        {
            // The theme is read only when the sidebar is built, so this background does not follow
            // a later change of ArtemisTheme.IsEscuro unless the sidebar is rebuilt.
            var bgNavOficial = ArtemisTheme.IsEscuro ? _Br("#16161A") : _Br("#0F1B3D");
            var acentoNav    = _Br("#00D9FF");

            var sidebar = new Border
            {
                Background      = bgNavOficial,
                BorderBrush     = _Borda(),
                BorderThickness = new Thickness(0, 0, 1, 0),
            };

            var stack = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };

            var logoAnim = _BuildLogoAnimada(56);
            logoAnim.HorizontalAlignment = HorizontalAlignment.Center;
            logoAnim.Margin              = new Thickness(0, 0, 0, 14);
            stack.Children.Add(logoAnim);

            // Thin 2-unit divider, inset 14 on each side, with 20 units of space before the nav
            // buttons.
            stack.Children.Add(new Border
            {
                Height       = 2,
                Background   = acentoNav,
                Margin       = new Thickness(14, 0, 14, 20),
                Opacity      = 0.9,
                CornerRadius = new CornerRadius(1),
            });

            // Exportar (abaExportar = true, índice 0)
            _navExportarBtn = _BuildNavBtn("Exportar", System.Windows.Media.Geometry.Parse("M 10,2 L 10,14 M 5,9 L 10,14 L 15,9 M 3,17 L 17,17"), ativo: true, fillSolido: false);
            // Exportar is built in the active style and Configurar in the inactive one; after
            // that, only _SelecionarAba changes their look.
            _navExportarBtn.Click += (s, e) => _SelecionarAba(true);
            stack.Children.Add(_navExportarBtn);

            // Configurar (abaExportar = false, índice 1)
            _navConfigurarBtn = _BuildNavBtnEl("Configurar", _MontarIconeSliders(false), ativo: false);
            // This button's icon is a Canvas rather than a Path, so its recoloring goes through
            // the Action<bool> stored in the canvas Tag.
            _navConfigurarBtn.Click += (s, e) => _SelecionarAba(false);
            stack.Children.Add(_navConfigurarBtn);

            sidebar.Child = stack;
            return sidebar;
        }

        static Brush _NavCorIconeAtivo()   => Brushes.White;
        /// <summary>
        /// Inactive icon color matches the divider accent used in _BuildSidebar.
        /// </summary>
        static Brush _NavCorIconeInativo() => _Br("#00D9FF");
        static Brush _NavCorTextoAtivo()   => Brushes.White;
        static Brush _NavCorTextoInativo() => _Br("#C8BADC");
        /// <summary>
        /// Horizontal gradient of a single color whose alpha falls from 255 at the left to 128 at
        /// 0.6 and to 0 at the right edge, so the active card fades out toward the right. The dark
        /// theme uses (20,100,190) and the light theme (30,80,160). Each call returns a new brush.
        /// </summary>
        static Brush _NavBgAtivo() {
            bool escuro = ArtemisTheme.IsEscuro;
            byte r = escuro ? (byte)20  : (byte)30;
            byte g = escuro ? (byte)100 : (byte)80;
            byte b = escuro ? (byte)190 : (byte)160;
            var grad = new LinearGradientBrush
            {
                StartPoint = new Point(0.0, 0.5),
                EndPoint   = new Point(1.0, 0.5),
            };
            grad.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(255, r, g, b), 0.0));
            grad.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(128, r, g, b), 0.6));
            grad.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0,   r, g, b), 1.0));
            // Freezing makes the brush read-only, so any later attempt to change its stops throws
            // instead of altering the card.
            grad.Freeze();
            return grad;
        }

        /// <summary>
        /// Wraps the geometry in a 26x26 Path scaled uniformly. In outline mode the icon color goes
        /// to Stroke at thickness 1.7 and Fill is Brushes.Transparent. In solid mode the color goes
        /// to Fill and there is no stroke. _AtualizarVisualNavBtn depends on this Fill value to
        /// tell the two modes apart.
        /// </summary>
        Button _BuildNavBtn(string texto, System.Windows.Media.Geometry icone, bool ativo, bool fillSolido = false)
        {
            var corIcone = ativo ? _NavCorIconeAtivo() : _NavCorIconeInativo();
            var path = new System.Windows.Shapes.Path
            {
                Data              = icone,
                Stroke            = fillSolido ? null : corIcone,
                StrokeThickness   = fillSolido ? 0.0 : 1.7,
                Fill              = fillSolido ? corIcone : Brushes.Transparent,
                Width             = 26,
                Height            = 26,
                Stretch           = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
                SnapsToDevicePixels = false,
            };
            return _BuildNavBtnEl(texto, path, ativo);
        }

        /// <summary>
        /// Child order matters: the accent must be Grid child 0 and the card child 1, with the icon
        /// box and then the label inside the card's StackPanel. _AtualizarVisualNavBtn checks
        /// exactly these positions and names, and it skips any part that does not match without
        /// raising an error.
        /// </summary>
        Button _BuildNavBtnEl(string texto, UIElement iconEl, bool ativo)
        {
            var outerGrid = new Grid();
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The accent sits in the Auto-width column. While collapsed it takes no width, its
            // margin included, so the column shrinks to zero.
            var acentoBorder = new Border
            {
                Width               = 4,
                Height              = 56,
                CornerRadius        = new CornerRadius(0, 2, 2, 0),
                Background          = _Br("#6FB3FF"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Center,
                Visibility          = ativo ? Visibility.Visible : Visibility.Collapsed,
                Margin              = new Thickness(0, 0, 6, 0),
            };
            // The name is not registered with any name scope. It is only compared as a string in
            // _AtualizarVisualNavBtn.
            acentoBorder.Name = "AcentoNav";
            Grid.SetColumn(acentoBorder, 0);
            outerGrid.Children.Add(acentoBorder);

            var inner = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background   = ativo ? _NavBgAtivo() : Brushes.Transparent,
                Padding      = new Thickness(8, 12, 8, 12),
                Margin       = new Thickness(0, 4, 6, 4),
            };
            inner.Name = "CardNav";
            Grid.SetColumn(inner, 1);
            outerGrid.Children.Add(inner);

            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center };
            // The 44x44 box gives every icon the same footprint whatever its own size; the 26x26
            // icons are centered inside it.
            var iconBox = new Border
            {
                Width      = 44,
                Height     = 44,
                Background = Brushes.Transparent,
                Margin     = new Thickness(0, 0, 0, 4),
                Child      = iconEl,
            };
            sp.Children.Add(iconBox);
            sp.Children.Add(new TextBlock
            {
                Text                = texto,
                Foreground          = ativo ? _NavCorTextoAtivo() : _NavCorTextoInativo(),
                FontSize            = 11,
                FontWeight          = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment       = TextAlignment.Center,
            });

            inner.Child = sp;

            // Tag records only the active flag given at creation; _AtualizarVisualNavBtn does not
            // change it.
            var btn = new Button
            {
                Content             = outerGrid,
                Background          = Brushes.Transparent,
                BorderThickness     = new Thickness(0),
                Cursor              = System.Windows.Input.Cursors.Hand,
                Padding             = new Thickness(0),
                Tag                 = ativo,
                Template            = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Border Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></ControlTemplate>"),
            };
            return btn;
        }

        /// <summary>
        /// Draws three slider tracks from x=3 to x=21 on a 26x26 canvas, each with a 6x6 knob
        /// centered at (Knob, Y). For example, the second knob has Knob 16 and Y 12, which gives
        /// Left 13 and Top 9.
        /// </summary>
        FrameworkElement _MontarIconeSliders(bool ativo)
        {
            var corIcone = ativo ? _NavCorIconeAtivo() : _NavCorIconeInativo();
            var iconCanvas = new Canvas
            {
                Width               = 26,
                Height              = 26,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            var sliderLines = new[]
            {
                (Y: 6.0,  Knob: 8.0),
                (Y: 12.0, Knob: 16.0),
                (Y: 18.0, Knob: 12.0),
            };
            // The lists keep the created shapes so the Tag delegate can recolor them later without
            // searching the canvas.
            var sliderLinesList = new System.Collections.Generic.List<System.Windows.Shapes.Line>();
            var sliderEllipsesList = new System.Collections.Generic.List<System.Windows.Shapes.Ellipse>();
            foreach (var sl in sliderLines)
            {
                var line = new System.Windows.Shapes.Line
                {
                    X1 = 3, X2 = 21, Y1 = sl.Y, Y2 = sl.Y,
                    Stroke             = corIcone,
                    StrokeThickness    = 1.8,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap   = System.Windows.Media.PenLineCap.Round,
                };
                iconCanvas.Children.Add(line);
                sliderLinesList.Add(line);
                var ellipse = new System.Windows.Shapes.Ellipse
                {
                    Width  = 6,
                    Height = 6,
                    Fill   = corIcone,
                    Stroke = null,
                };
                System.Windows.Controls.Canvas.SetLeft(ellipse, sl.Knob - 3);
                System.Windows.Controls.Canvas.SetTop(ellipse,  sl.Y    - 3);
                iconCanvas.Children.Add(ellipse);
                sliderEllipsesList.Add(ellipse);
            }
            // The closure captures both lists: it sets each line's Stroke and each knob's Fill to
            // the active or inactive icon color.
            iconCanvas.Tag = (Action<bool>)((novoAtivo) =>
            {
                var cor = novoAtivo ? _NavCorIconeAtivo() : _NavCorIconeInativo();
                foreach (var ln in sliderLinesList) ln.Stroke = cor;
                foreach (var ln in sliderEllipsesList) ln.Fill = cor;
            });
            return iconCanvas;
        }

        /// <summary>
        /// Null card references are skipped, so this can run before the cards exist. The three
        /// export cards show only for the export tab, and the advanced settings card only for the
        /// other. The two buttons always get opposite states.
        /// </summary>
        void _SelecionarAba(bool exportar)
        {
            _abaExportar = exportar;
            if (_cardPranchasRef != null) _cardPranchasRef.Visibility = exportar ? Visibility.Visible : Visibility.Collapsed;
            if (_cardConfigRef != null) _cardConfigRef.Visibility = exportar ? Visibility.Visible : Visibility.Collapsed;
            if (_cardPreviewRef != null) _cardPreviewRef.Visibility = exportar ? Visibility.Visible : Visibility.Collapsed;
            if (_cardConfigAvancadoRef != null) _cardConfigAvancadoRef.Visibility = exportar ? Visibility.Collapsed : Visibility.Visible;
            _AtualizarVisualNavBtn(_navExportarBtn, exportar);
            _AtualizarVisualNavBtn(_navConfigurarBtn, !exportar);
        }

        void _AtualizarVisualNavBtn(Button btn, bool ativo)
        {
            // Returns without doing anything if btn is null, its content is not a Grid, or the
            // Grid has fewer than two children.
            if (btn?.Content is not Grid g || g.Children.Count < 2) return;
            if (g.Children[0] is Border acento && acento.Name == "AcentoNav")
                acento.Visibility = ativo ? Visibility.Visible : Visibility.Collapsed;
            if (g.Children[1] is Border inner && inner.Name == "CardNav") {
                inner.Background = ativo ? _NavBgAtivo() : Brushes.Transparent;
                if (inner.Child is StackPanel sp && sp.Children.Count >= 2) {
                    if (sp.Children[0] is Border iconBorder) {
                        var corIcone = ativo ? _NavCorIconeAtivo() : _NavCorIconeInativo();
                        if (iconBorder.Child is System.Windows.Shapes.Path p) {
                            // A Fill that is neither null nor Brushes.Transparent marks a solid
                            // icon, so the Fill is recolored; an outline icon gets a new Stroke
                            // instead. The check compares references, so it relies on outline
                            // icons using the shared Brushes.Transparent instance.
                            if (p.Fill != Brushes.Transparent && p.Fill != null)
                                p.Fill = corIcone;
                            else
                                p.Stroke = corIcone;
                        } else if (iconBorder.Child is FrameworkElement fe && fe.Tag is Action<bool> updateFn) {
                            updateFn(ativo);
                        }
                    }
                    if (sp.Children[1] is TextBlock tb) {
                        tb.Foreground = ativo ? _NavCorTextoAtivo() : _NavCorTextoInativo();
                        // The weight is SemiBold in both states, so only the color of the label
                        // shows the change.
                        tb.FontWeight = FontWeights.SemiBold;
                    }
                }
            }
        }

    }
}
