/*
 * Builds the material-list window's chrome in code: a title-bar help button, the sidebar logo, two
 * sidebar navigation tiles, and a footer with a status line and "Cancelar"/"Gerar Lista" buttons.
 * The logo bitmap is found by scanning the compiled ".g.resources" of loaded assemblies, then by a
 * pack URI, and a null result makes the caller draw a vector placeholder instead. Sidebar tiles
 * return their icon, label and accent bar through out parameters into fields, and clicks go
 * through _TrocarSecao. The current section in _secaoAtual decides which tiles respond to hover.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        /// <summary>
        /// Returns a flat 32x26 button that shows the help geometry and runs the given action on
        /// click; a null action makes the click do nothing.
        /// </summary>
        private Button _BotaoAjudaLM(Action acao)
        {
            Path icone = new Path
            {
                Data = global::Artemis.FrontEnd.Shared.TitleBarButtons.GeometriaAjuda(),
                Stroke = global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                StrokeThickness = 1.4,
                Fill = Brushes.Transparent,
                Width = 10, Height = 10,
                Stretch = Stretch.None,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                SnapsToDevicePixels = true,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The template is a bare rounded Border bound to the button's Background, so the
            // default button chrome and its own hover visuals never appear, and the
            // MouseEnter/MouseLeave handlers below can recolour the button just by setting
            // Background.
            var tpl = new FrameworkElementFactory(typeof(Border));
            tpl.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            tpl.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            tpl.AppendChild(cp);
            Button b = new Button
            {
                Name = "btnAjuda",
                Content = icone,
                Width = 32,
                Height = 26,
                Margin = new Thickness(2, 0, 0, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "Tutoriais",
                Focusable = false,
                Template = new ControlTemplate(typeof(Button)) { VisualTree = tpl }
            };
            // Hover swaps both the background and the icon stroke. Leave restores the same brushes
            // used at construction, so a change to those initial values must be repeated there.
            b.MouseEnter += (s, e) =>
            {
                b.Background = global::Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush;
                icone.Stroke = global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloBrush;
            };
            b.MouseLeave += (s, e) =>
            {
                b.Background = Brushes.Transparent;
                icone.Stroke = global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush;
            };
            b.Click += (s, e) =>
            {
                // Any exception thrown by the action is swallowed here, so it never leaves the
                // click handler.
                try { acao?.Invoke(); } catch { }
            };
            return b;
        }

        /// <summary>
        /// Rebuilds the contents of "sidebarLogoGrid" and returns quietly when that element isn't
        /// found. With a bitmap it stacks a faded, glowing copy under a plain copy; otherwise it
        /// draws a rounded purple tile holding a white vector shape. Both branches start the logo
        /// animation.
        /// </summary>
        private void _CarregarLogoSidebar()
        {
            if (!(_window.FindName("sidebarLogoGrid") is Grid logoGrid)) return;
            // Clearing first lets this run more than once without piling up duplicate images.
            logoGrid.Children.Clear();
            var src = _CarregarBitmapEmbarcado("Imagens/00.%20Logotipo/IconLightBlue.png");
            if (src != null)
            {
                // Added before the plain copy so it sits beneath it in the Grid. Opacity 0.55 plus
                // a zero-depth, 18-pixel blurred shadow in the accent colour gives a halo around
                // the sharp image on top.
                var glow = new Image
                {
                    Name = "sidebarLogoGlow",
                    Source = src,
                    Width = 52, Height = 52,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = 0.55,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(global::Artemis.FrontEnd.Shared.ArtemisTheme.AccentHex),
                        ShadowDepth = 0,
                        BlurRadius = 18,
                        Opacity = 0.9
                    }
                };
                logoGrid.Children.Add(glow);
                logoGrid.Children.Add(new Image
                {
                    Source = src,
                    Width = 52, Height = 52,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The return skips the vector fallback below.
                _StartSidebarLogoAnimation();
                return;
            }
            // Fallback used only when neither resource lookup produced a bitmap.
            var iconBorder = new Border
            {
                Width = 52, Height = 52,
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7355C8")),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iconBorder.Child = new Path
            {
                Data = Geometry.Parse("M12 3 C12 3 5 10.5 5 15 A7 7 0 0 0 19 15 C19 10.5 12 3 12 3 Z"),
                Stretch = Stretch.Uniform,
                Width = 22, Height = 22,
                Fill = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            logoGrid.Children.Add(iconBorder);
            _StartSidebarLogoAnimation();
        }

        /// <summary>
        /// Tries the resource-container scan first, then a pack URI into the assembly named
        /// "Hidráulico"; any exception from the URI load yields null. OnLoad caching decodes the
        /// whole image during EndInit, and Freeze makes the bitmap immutable so it can be shared
        /// across threads.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource? _CarregarBitmapEmbarcado(string relPath)
        {
            var fromList = _LerImagemDeGResources(relPath);
            if (fromList != null) return fromList;
            try
            {
                var uri = new System.Uri($"pack://application:,,,/Hidráulico;component/{relPath}", System.UriKind.Absolute);
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.UriSource = uri;
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Searches compiled WPF resource containers for an entry whose key equals relPath with
        /// backslashes turned into slashes, ignoring case; for example "Imagens\\Logo.png" becomes
        /// "imagens/logo.png". Returns the first match or null.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource? _LerImagemDeGResources(string relPath)
        {
            var alvo = relPath.Replace('\\', '/').ToLowerInvariant();
            var candidatos = new System.Collections.Generic.List<System.Reflection.Assembly>();
            var vistos = new System.Collections.Generic.HashSet<System.Reflection.Assembly>();
            // Local helper that skips nulls and uses the HashSet so each assembly is queued at
            // most once, keeping the first-added order.
            void add(System.Reflection.Assembly? a)
            {
                if (a != null && vistos.Add(a)) candidatos.Add(a);
            }
            // Order of preference: this class's assembly, then "Hidráulico", then loaded
            // assemblies whose names start with "Hidr" or "Artemis", then every other loaded
            // assembly. Each step has its own try, so a failed load only drops that candidate.
            try { add(typeof(MainWindowLM).Assembly); } catch { }
            try { add(System.Reflection.Assembly.Load("Hidráulico")); } catch { }
            try
            {
                var todos = System.AppDomain.CurrentDomain.GetAssemblies();
                foreach (var a in todos)
                {
                    try
                    {
                        var n = a.GetName().Name ?? "";
                        if (n.StartsWith("Hidr") || n.StartsWith("Artemis")) add(a);
                    }
                    catch { }
                }
                // The second pass appends the remaining assemblies after the preferred ones; those
                // already queued are skipped by the set.
                foreach (var a in todos) add(a);
            }
            catch { }
            foreach (var asm in candidatos)
            {
                try
                {
                    string? recurso = null;
                    foreach (var nm in asm.GetManifestResourceNames())
                    {
                        // Only the first resource name ending in ".g.resources" is read in each
                        // assembly.
                        if (nm.EndsWith(".g.resources", StringComparison.OrdinalIgnoreCase)) { recurso = nm; break; }
                    }
                    if (recurso == null) continue;
                    using var s = asm.GetManifestResourceStream(recurso);
                    if (s == null) continue;
                    using var rr = new System.Resources.ResourceReader(s);
                    foreach (System.Collections.DictionaryEntry entry in rr)
                    {
                        if (!(entry.Key is string key)) continue;
                        // The target was already lowercased, and the comparison also ignores case,
                        // so keys match in any casing.
                        if (!string.Equals(key, alvo, StringComparison.OrdinalIgnoreCase)) continue;
                        // A matching key whose value isn't a stream ends the search in this
                        // assembly, and the loop moves on to the next one.
                        if (!(entry.Value is System.IO.Stream fs)) break;
                        var img = new System.Windows.Media.Imaging.BitmapImage();
                        img.BeginInit();
                        // OnLoad makes EndInit read the stream fully, so the bitmap no longer
                        // needs it once the using declarations dispose the reader and its stream
                        // at return.
                        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        img.StreamSource = fs;
                        img.EndInit();
                        img.Freeze();
                        return img;
                    }
                }
                catch { }
            }
            // Reached when no candidate assembly holds the key, or every attempt threw.
            return null;
        }

        /// <summary>
        /// Rebuilds "navHost" with the two tiles and stores each tile, icon, label and accent bar
        /// in fields for _UpdateSidebarHighlight. The highlight runs last so the tile for
        /// _secaoAtual shows as active right after the rebuild.
        /// </summary>
        private void _BuildSidebarTiles()
        {
            if (!(_window.FindName("navHost") is StackPanel navHost)) return;
            navHost.Children.Clear();
            // The first argument is the section key that the tile's handlers compare with
            // _secaoAtual and pass to _TrocarSecao, so it must match the keys used there.
            _navNiveis   = _NavTile("Niveis", "\uE81E", "Niveis",  out _icoNiveis, out _lblNiveis, out _accNiveis);
            _navConfig   = _NavTile("Config", "\uE713", "Config", out _icoConfig,   out _lblConfig,   out _accConfig);
            navHost.Children.Add(_navNiveis);
            navHost.Children.Add(_navConfig);
            _UpdateSidebarHighlight(_secaoAtual);
        }

        /// <summary>
        /// Builds one tile: a transparent rounded Border holding a left accent bar over a centred
        /// icon and label. The parts come back through the out parameters so the highlight code can
        /// restyle them.
        /// </summary>
        Border _NavTile(string secao, string glyph, string label,
                        out TextBlock ico, out TextBlock lbl, out Rectangle acc)
        {
            var tile = new Border
            {
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(10, 3, 10, 3),
                Padding = new Thickness(0, 11, 0, 11),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true
            };
            var grid = new Grid();
            // A 4-pixel bar on the left edge that stays transparent until the highlight code fills
            // it.
            var accent = new System.Windows.Shapes.Rectangle
            {
                Width = 4, RadiusX = 2, RadiusY = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 5, 0, 5),
                Fill = Brushes.Transparent
            };
            grid.Children.Add(accent);
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // This initial text comes from glyph, or from the section when glyph is empty, but the
            // assignment just below replaces it.
            var iconText = new TextBlock
            {
                Text = string.IsNullOrEmpty(glyph) ? (secao == "Niveis" ? "\uE81E" : "\uE713") : glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 21,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoSidebarHex)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 5)
            };
            // Final icon: U+E81E for "Niveis" and U+E713 for any other section, whatever glyph was
            // passed.
            iconText.Text = char.ConvertFromUtf32(secao == "Niveis" ? 0xE81E : 0xE713);
            stack.Children.Add(iconText);
            var labelText = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoSidebarHex)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            stack.Children.Add(labelText);
            grid.Children.Add(stack);
            tile.Child = grid;
            // Only inactive tiles take the hover tint, so the active tile's background is never
            // overwritten. Alpha 20 of 255 is roughly an 8% white wash.
            tile.MouseEnter += (s, e) =>
            {
                if (_secaoAtual != secao)
                    tile.Background = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            };
            tile.MouseLeave += (s, e) =>
            {
                if (_secaoAtual != secao)
                    tile.Background = Brushes.Transparent;
            };
            tile.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the press handled stops it from bubbling to parent elements before the
                // section switch.
                e.Handled = true;
                _TrocarSecao(secao);
            };
            ico = iconText;
            lbl = labelText;
            acc = accent;
            return tile;
        }

        /// <summary>
        /// Styles the host Border with a top rule and lays out a grid: status text in the star
        /// column on the left, action buttons in the auto column on the right.
        /// </summary>
        private void _BuildFooterLM(Border host)
        {
            host.Background = global::Artemis.FrontEnd.Shared.ArtemisTheme.FundoRodapeBrush;
            host.BorderBrush = global::Artemis.FrontEnd.Shared.ArtemisTheme.BordaRodapeBrush;
            host.BorderThickness = new Thickness(0, 1, 0, 0);
            host.Padding = new Thickness(18, 0, 18, 0);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The status field is created here, so code that writes status text depends on this
            // method having run first.
            _lblStatus = new TextBlock
            {
                Text = "",
                Foreground = global::Artemis.FrontEnd.Shared.ArtemisTheme.StatusOkTextoBrush,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_lblStatus, 0);
            grid.Children.Add(_lblStatus);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            {
                var cancel = _BotaoBorda("Cancelar", false, null);
                cancel.Margin = new Thickness(0, 0, 8, 0);
                // _BotaoBorda returns a Border that wraps the Button, so the click handler has to
                // be attached to the inner child.
                if (cancel.Child is Button cbtn)
                    cbtn.Click += (s, e) => _window.Close();
                actions.Children.Add(cancel);
            }
            {
                var gerar = _BotaoBorda("Gerar Lista", true, null);
                if (gerar.Child is Button gbtn)
                    gbtn.Click += (s, e) => _AbrirSeletorFormato();
                actions.Children.Add(gerar);
            }
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            host.Child = grid;
        }

        /// <summary>
        /// Builds a Border-wrapped button. Primary is filled blue with a glow (opacity 0.5 on the
        /// dark theme, 0.3 otherwise) and 22-pixel side padding; secondary uses the card background
        /// with a 1-pixel border and 20-pixel padding. An optional glyph goes before the text.
        /// </summary>
        private Border _BotaoBorda(string texto, bool primario, string? glyph)
        {
            var purpleHex = (Color)ColorConverter.ConvertFromString("#3B82F6");
            var roxoHover = (Color)ColorConverter.ConvertFromString("#2563EB");
            var bd = new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = primario ? new SolidColorBrush(purpleHex) : global::Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                BorderBrush = primario ? Brushes.Transparent : global::Artemis.FrontEnd.Shared.ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(primario ? 0 : 1),
                SnapsToDevicePixels = true
            };
            if (primario)
                bd.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = purpleHex, ShadowDepth = 0, BlurRadius = 12,
                    Opacity = global::Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? 0.5 : 0.3
                };
            var inner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrEmpty(glyph))
                inner.Children.Add(new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 13,
                    Foreground = primario ? Brushes.White : global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 7, 0)
                });
            inner.Children.Add(new TextBlock
            {
                Text = texto,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = primario ? Brushes.White : global::Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            var btn = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(primario ? 22 : 20, 9, primario ? 22 : 20, 9),
                Cursor = Cursors.Hand,
                Content = inner
            };
            // The button gets the template from _TplBotaoLimpo, and hover is shown by recolouring
            // the surrounding Border.
            btn.Template = _TplBotaoLimpo();
            bd.Child = btn;
            // Captured after construction so MouseLeave restores exactly the starting brush. A
            // theme change made later won't reach this button.
            var bgNormal = bd.Background;
            btn.MouseEnter += (s, e) => bd.Background = primario
                ? new SolidColorBrush(roxoHover)
                : global::Artemis.FrontEnd.Shared.ArtemisTheme.NavAtivoFundoBrush;
            btn.MouseLeave += (s, e) => bd.Background = bgNormal;
            return bd;
        }
    }
}
