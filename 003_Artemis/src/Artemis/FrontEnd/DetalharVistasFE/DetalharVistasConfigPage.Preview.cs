/*
 * Builds the preview pane and the view-list actions for the view configuration page, working on
 * the Revit document held in _doc. Showing a view sets the preview state fields, asks for a
 * thumbnail and assembles a card with _MontarConteudoPreview. A red message replaces that card if
 * any step fails. Rename and delete each run inside one Revit Transaction and then rebuild the
 * list, so the list is only refreshed after the commit. The remaining helpers build themed WPF
 * pieces: cards, a cached MenuItem style, context menus and the filter button, whose label is
 * recomputed whenever a type toggle changes.
 */
namespace Artemis.FrontEnd.DetalharVistasFE
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using Autodesk.Revit.DB;
    using Artemis.FrontEnd.Shared;
    using Color = System.Windows.Media.Color;
    using Grid = System.Windows.Controls.Grid;
    using Panel = System.Windows.Controls.Panel;

    public partial class DetalharVistasConfigPage
    {
        /// <summary>
        /// Exports one view to PNG at the requested pixel size and returns it as a frozen bitmap,
        /// or null on any failure. Results are cached per view id. Failures are not cached, so a
        /// later call tries the export again.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage _ExportarMiniatura(Autodesk.Revit.DB.View view, int pixels)
        {
            long id = ElementIdCompat.ValorId(view.Id);
            System.Windows.Media.Imaging.BitmapImage cached;
            // A cache hit returns the same frozen bitmap without touching the document or the
            // disk.
            if (_thumbnailCache.TryGetValue(id, out cached))
                return cached;
            try
            {
                string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ArtemisPreview");
                System.IO.Directory.CreateDirectory(tempDir);
                // The sequence number keeps repeated exports of one view from sharing a file name.
                // For example, id 12345 on the third export gives "preview_12345_3".
                _exportSeq++;
                string baseName = "preview_" + id + "_" + _exportSeq;
                string filePath = System.IO.Path.Combine(tempDir, baseName);
                var options = new ImageExportOptions
                {
                    FilePath = filePath,
                    ExportRange = ExportRange.SetOfViews,
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_72,
                    ZoomType = ZoomFitType.FitToPage,
                    PixelSize = pixels
                };
                // Restricts the export to this single view, matching ExportRange.SetOfViews above.
                options.SetViewsAndSheets(new List<ElementId> { view.Id });
                _doc.ExportImage(options);
                // The exported file name is not fixed by this code beyond its base name, so the
                // folder is searched by prefix and the first .png match is used.
                string[] generated = System.IO.Directory.GetFiles(tempDir, baseName + "*", System.IO.SearchOption.TopDirectoryOnly);
                string pngFile = null;
                foreach (var f in generated)
                    if (f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) { pngFile = f; break; }
                if (pngFile != null && System.IO.File.Exists(pngFile))
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit. That is what allows the file to
                    // be deleted further down while the bitmap stays usable.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // Ignoring the WPF image cache stops a bitmap previously decoded from the same
                    // path from being reused.
                    bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                    bmp.UriSource = new Uri(pngFile, UriKind.Absolute);
                    bmp.EndInit();
                    // Freezing makes the bitmap immutable, so the one cached instance can be
                    // shared by every later preview.
                    bmp.Freeze();
                    _thumbnailCache[id] = bmp;
                    // Deleting the temporary file is best effort; if it fails, the loaded bitmap
                    // is still returned.
                    try { System.IO.File.Delete(pngFile); } catch { }
                    return bmp;
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Shows one view in the preview pane. Null input, or a page whose preview label is not
        /// built yet, does nothing. Any failure while building the card leaves an error message in
        /// the pane instead.
        /// </summary>
        private void _MostrarPreviewVista(Autodesk.Revit.DB.View view)
        {
            if (view == null) return;
            if (_lblPreviewNome == null) return;
            _lblPreviewNome.Text = view.Name;
            _vistaPreviewAtual = view;
            // A view preview replaces any sheet preview, so the sheet id is cleared.
            _pranchaPreviewId = null;
            try { _AtualizarPainelDaVista(ElementIdCompat.ValorId(view.Id)); }
            catch { _vistaPainelId = -1; if (_painelVista != null) _painelVista.Visibility = Visibility.Collapsed; }
            try
            {
                var thumb = _ExportarThumbnail(view);
                string tipo = view.ViewType.ToString();
                // Known view types get a Portuguese label. Any other type keeps the enum name from
                // the line above.
                if (view.ViewType == ViewType.FloorPlan) tipo = "Planta Baixa";
                else if (view.ViewType == ViewType.CeilingPlan) tipo = "Planta de Forro";
                else if (view.ViewType == ViewType.Section) tipo = "Corte";
                else if (view.ViewType == ViewType.ThreeD) tipo = "Vista 3D";
                else if (view.ViewType == ViewType.Elevation) tipo = "Elevacao";
                else if (view.ViewType == ViewType.AreaPlan) tipo = "Planta de Area";
                else if (view.ViewType == ViewType.Detail) tipo = "Detalhe";
                else if (view.ViewType == ViewType.EngineeringPlan) tipo = "Planta de Engenharia";
                string escala = "N/A";
                // Reading Scale can throw for some views; the label then stays "N/A".
                try { escala = "1:" + view.Scale; } catch { }
                // Views are compared by Id rather than by reference to decide whether the badge is
                // shown.
                bool isAtual = _vistaAtual != null && view.Id == _vistaAtual.Id;
                _previewArea.Child = _MontarConteudoPreview(thumb, _GetIcone(view.ViewType), tipo, escala, null, isAtual);
                // The regions overlay is optional; a failure here leaves the thumbnail card in
                // place.
                try { _AnexarCamadaRegioes(); } catch { }
            }
            catch
            {
                _previewArea.Child = new TextBlock
                {
                    Text = "Não foi possivel gerar preview.",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(200, 60, 60)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
        }
        /// <summary>
        /// Builds the preview card as a five-row grid. Row 0 is star-sized and takes the remaining
        /// height for the image or placeholder. The auto rows hold the type label, the scale label
        /// and, in row 4, the current-view badge. A null thumbnail falls back to the icon text, and
        /// null strings become "" or "N/A".
        /// </summary>
        internal static UIElement _MontarConteudoPreview(System.Windows.Media.Imaging.BitmapSource thumb, string icone, string tipo, string escala, string template, bool vistaAtual)
        {
            var grid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(6)
            };
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (thumb != null)
            {
                var img = new Image
                {
                    Source = thumb,
                    MaxWidth = 320,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // The exported image is usually drawn at a smaller size than the bitmap, so
                // high-quality scaling is requested.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                var imgBorder = new Border
                {
                    BorderBrush = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3),
                    Background = ArtemisTheme.FundoCardBrush,
                    Padding = new Thickness(2),
                    Margin = new Thickness(0, S4 / 4, 0, S4 / 2),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Child = img
                };
                Grid.SetRow(imgBorder, 0);
                grid.Children.Add(imgBorder);
            }
            else
            {
                // Sem thumbnail (exportacao falhou): placeholder com o icone de tipo, discreto.
                var placeholder = new TextBlock
                {
                    Text = icone ?? "",
                    FontSize = 34,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 8)
                };
                Grid.SetRow(placeholder, 0);
                grid.Children.Add(placeholder);
            }
            var tipoText = new TextBlock
            {
                Text = tipo ?? "",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.BotaoPrimarioBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            };
            // Rows 1 and 2 are Auto, so each takes only the height of its text.
            Grid.SetRow(tipoText, 1);
            grid.Children.Add(tipoText);
            var escalaText = new TextBlock
            {
                Text = "Escala: " + (escala ?? "N/A"),
                FontSize = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            Grid.SetRow(escalaText, 2);
            grid.Children.Add(escalaText);
            if (vistaAtual)
            {
                var badge = new Border
                {
                    Background = ArtemisTheme.AccentBrush,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 3, 10, 3),
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "★ Vista Atual",
                        FontSize = 10,
                        Foreground = System.Windows.Media.Brushes.White,
                        FontWeight = FontWeights.SemiBold
                    }
                };
                // The badge goes in row 4, so it sits below the scale text.
                Grid.SetRow(badge, 4);
                grid.Children.Add(badge);
            }
            return grid;
        }
        /// <summary>
        /// Renames the single selected view. Without a selection it shows an info dialog. An empty
        /// answer or an unchanged name ends without opening a transaction.
        /// </summary>
        private void _RenomearVista()
        {
            var selected = _lstVistas.SelectedItem as ListBoxItem;
            if (selected == null || !(selected.Tag is Autodesk.Revit.DB.View))
            {
                // A null selection, or an item whose Tag is not a View, ends here with a hint to
                // the user.
                DialogoAviso.Info(_DonoAviso(), "Selecione na lista a vista que deseja renomear e tente de novo.", "Nenhuma vista selecionada");
                return;
            }
            var view = selected.Tag as Autodesk.Revit.DB.View;
            if (view == null) return;
            string novoNome = _InputDialog("Renomear Vista", view.Name);
            if (string.IsNullOrEmpty(novoNome) || novoNome == view.Name) return;
            try
            {
                // Revit only allows the name change inside a started transaction. If the
                // assignment throws, for example on a duplicate name, the exception reaches the
                // catch below, and disposing the transaction without a commit leaves the name
                // unchanged.
                using (var trans = new Transaction(_doc, "RaltaTix — Renomear Vista"))
                {
                    trans.Start();
                    view.Name = novoNome;
                    trans.Commit();
                }
                // The list is refreshed only after a successful commit, so it shows the new name.
                _FiltrarVistas();
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(_DonoAviso(), "Confira se outra vista já usa esse nome ou se ele tem caracteres que o Revit não aceita, e tente de novo.", "Não foi possível renomear a vista", new OpcoesAviso { Detalhes = ex.Message });
            }
        }
        /// <summary>
        /// Deletes every view whose list item has a checked box. Only IsChecked == true counts, so
        /// an indeterminate box is skipped. The user must confirm first. Afterwards the local lists
        /// and sets are pruned and the list is rebuilt.
        /// </summary>
        private void _EliminarVistas()
        {
            var idsParaEliminar = new List<ElementId>();
            var vistasParaEliminar = new List<Autodesk.Revit.DB.View>();
            foreach (var item in _lstVistas.Items)
            {
                var lbItem = item as ListBoxItem;
                if (lbItem == null) continue;
                var sp = lbItem.Content as StackPanel;
                if (sp == null) continue;
                // Only items laid out as a StackPanel holding a CheckBox can be marked. The first
                // CheckBox found decides the state.
                var chk = sp.Children.OfType<CheckBox>().FirstOrDefault();
                if (chk == null) continue;
                if (chk.IsChecked != true) continue;
                var view = lbItem.Tag as Autodesk.Revit.DB.View;
                if (view == null) continue;
                idsParaEliminar.Add(view.Id);
                vistasParaEliminar.Add(view);
            }
            if (idsParaEliminar.Count == 0)
            {
                DialogoAviso.Info(_DonoAviso(), "Marque na lista as vistas que deseja eliminar e tente de novo.", "Nenhuma vista marcada");
                return;
            }
            var res = DialogoAviso.Mostrar(_DonoAviso(), "As vistas marcadas serão apagadas do projeto. Esta ação não pode ser desfeita.",
                idsParaEliminar.Count == 1 ? "Eliminar 1 vista?" : string.Format("Eliminar {0} vistas?", idsParaEliminar.Count),
                System.Windows.MessageBoxButton.YesNo, TipoAviso.Pergunta,
                new OpcoesAviso { Perigo = true, RotuloSim = "Eliminar", RotuloNao = "Cancelar" });
            // Any answer other than Yes, including closing the dialog, cancels the delete before
            // the document is touched.
            if (res != System.Windows.MessageBoxResult.Yes)
                return;
            try
            {
                var idsRemovidos = new HashSet<long>();
                using (var trans = new Transaction(_doc, "RaltaTix — Eliminar Vistas"))
                {
                    trans.Start();
                    // Each delete has its own try, so one failing view does not stop the others.
                    // All successful deletes are committed together.
                    foreach (var viewId in idsParaEliminar)
                    {
                        try
                        {
                            // Delete returns the ids of every element it removed, including
                            // dependents. For example, deleting view 100 that takes dependent 101
                            // with it adds both 100 and 101 to the set.
                            var removidos = _doc.Delete(viewId);
                            if (removidos != null)
                                foreach (var rid in removidos)
                                    idsRemovidos.Add(ElementIdCompat.ValorId(rid));
                            idsRemovidos.Add(ElementIdCompat.ValorId(viewId));
                        }
                        catch { }
                    }
                    trans.Commit();
                }
                // A view whose Id can no longer be read is dropped as well, since the catch
                // returns false.
                _vistasDisponiveis = _vistasDisponiveis.Where(v => { try { return !idsRemovidos.Contains(ElementIdCompat.ValorId(v.Id)); } catch { return false; } }).ToList();
                if (_vistaAtual != null)
                {
                    // The current view is cleared when it was deleted, or when its Id cannot be
                    // read.
                    try { if (idsRemovidos.Contains(ElementIdCompat.ValorId(_vistaAtual.Id))) _vistaAtual = null; }
                    catch { _vistaAtual = null; }
                }
                // Checkbox states and the RaltaTix id set are pruned before the list is rebuilt,
                // so no stale ids are carried over.
                foreach (var rid in idsRemovidos)
                    _checkStates.Remove(rid);
                if (_idsRaltaTix != null)
                    _idsRaltaTix.ExceptWith(idsRemovidos);
                // Rebuilding runs after the pruning above, so the new list reflects the deleted
                // views.
                _PopularListaVistas();
            }
            catch (Exception ex)
            {
                DialogoAviso.Erro(_DonoAviso(), "Tente de novo. Se o erro continuar, elimine as vistas pelo Navegador de Projeto do Revit.", "Não foi possível eliminar as vistas", new OpcoesAviso { Detalhes = ex.Message });
            }
        }
        /// <summary>
        /// Asks for a new name through DialogHelper, starting from the current value. The rename
        /// caller treats an empty result as a cancel.
        /// </summary>
        private string _InputDialog(string titulo, string valorAtual)
        {
            return DialogHelper.Renomear(titulo, valorAtual);
        }
        /// <summary>
        /// Returns the window that owns this page's dialogs. The result is null when _root is
        /// missing or GetWindow throws.
        /// </summary>
        private Window _DonoAviso()
        {
            try { return _root != null ? Window.GetWindow(_root) : null; }
            catch { return null; }
        }
        /// <summary>
        /// Formats a number with the invariant culture, so 1.5 always becomes "1.5" whatever the
        /// user's regional settings.
        /// </summary>
        private static string _Inv(double v)
        {
            return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Creates a themed rounded card. In the light theme it also gets a soft drop shadow built
        /// from the title color.
        /// </summary>
        private static Border _MakeCard()
        {
            var card = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                UseLayoutRounding = true,
                SnapsToDevicePixels = true
            };
            // The clip is rebuilt on every resize with the same 12-pixel radius, so child content
            // cannot draw past the rounded corners.
            card.SizeChanged += (s, e) =>
            {
                card.Clip = new RectangleGeometry(
                    new Rect(0, 0, card.ActualWidth, card.ActualHeight),
                    12, 12);
            };
            // The shadow is added only when the dark theme is off.
            if (!ArtemisTheme.IsEscuro)
            {
                card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(ArtemisTheme.TextoTituloHex),
                    Direction = 270,
                    ShadowDepth = 3,
                    BlurRadius = 16,
                    Opacity = 0.13
                };
            }
            return card;
        }
        /// <summary>
        /// Returns a MenuItem style parsed from XAML and cached in a static field. Theme colors are
        /// written into the XAML text as hex values. The cached style is therefore reused only
        /// while the dark-theme flag matches the one it was built with; otherwise it is parsed
        /// again.
        /// </summary>
        private static Style _EstiloItemMenu()
        {
            if (_estiloItemMenu != null && _estiloItemMenuEscuro == ArtemisTheme.IsEscuro)
                return _estiloItemMenu;
            // Column 0 holds both the check-mark path and the item Icon; column 1 holds the
            // header. The triggers show the mark when IsChecked is true, tint the background on
            // highlight and lower the opacity when disabled.
            string xaml =
                "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
                "       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'" +
                "       TargetType='MenuItem'>" +
                "<Setter Property='Padding' Value='0'/>" +
                "<Setter Property='Cursor' Value='Hand'/>" +
                "<Setter Property='Foreground' Value='" + ArtemisTheme.TextoCorpoHex + "'/>" +
                "<Setter Property='Template'><Setter.Value>" +
                "<ControlTemplate TargetType='MenuItem'>" +
                "<Border x:Name='bd' Background='Transparent' CornerRadius='7'" +
                "        Padding='7,7,16,7' SnapsToDevicePixels='True'>" +
                "<Grid><Grid.ColumnDefinitions><ColumnDefinition Width='22'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>" +
                "<Path x:Name='chk' Grid.Column='0' Width='12' Height='12'" +
                "      Stretch='Uniform' Visibility='Collapsed'" +
                "      HorizontalAlignment='Center' VerticalAlignment='Center'" +
                "      Fill='" + ArtemisTheme.BotaoPrimarioHex + "'" +
                "      Data='M9 16.2 L4.8 12 L3.4 13.4 L9 19 L21 7 L19.6 5.6 Z'/>" +
                "<ContentPresenter Grid.Column='0' Content='{TemplateBinding Icon}'" +
                "      HorizontalAlignment='Center' VerticalAlignment='Center'/>" +
                "<ContentPresenter Grid.Column='1' ContentSource='Header'" +
                "      RecognizesAccessKey='True' VerticalAlignment='Center'/>" +
                "</Grid></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsChecked' Value='True'><Setter TargetName='chk' Property='Visibility' Value='Visible'/></Trigger>" +
                "<Trigger Property='IsHighlighted' Value='True'><Setter TargetName='bd' Property='Background' Value='" + ArtemisTheme.NavAtivoFundoHex + "'/></Trigger>" +
                "<Trigger Property='IsEnabled' Value='False'><Setter TargetName='bd' Property='Opacity' Value='0.45'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
            try
            {
                _estiloItemMenu = (Style)System.Windows.Markup.XamlReader.Parse(xaml);
                _estiloItemMenuEscuro = ArtemisTheme.IsEscuro;
            }
            catch { _estiloItemMenu = null; }
            return _estiloItemMenu;
        }
        /// <summary>
        /// Creates a themed context menu that opens below the given element. MenuItems and
        /// Separators inside it are styled through resources keyed by type.
        /// </summary>
        private ContextMenu _NovoMenu(UIElement alvo)
        {
            var menu = new ContextMenu
            {
                PlacementTarget = alvo,
                Placement = PlacementMode.Bottom,
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                FontSize = 12,
                FontFamily = FONTE_UI,
                Foreground = ArtemisTheme.TextoCorpoBrush
            };
            try
            {
                // Replaces the menu template with a rounded, shadowed Border. If building it
                // fails, the themed default template set above stays.
                var tpl = new ControlTemplate(typeof(ContextMenu));
                var borda = new FrameworkElementFactory(typeof(Border));
                borda.SetValue(Border.BackgroundProperty, ArtemisTheme.FundoCardBrush);
                borda.SetValue(Border.BorderBrushProperty, ArtemisTheme.BordaSutilBrush);
                borda.SetValue(Border.BorderThicknessProperty, new Thickness(1));
                borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
                borda.SetValue(Border.PaddingProperty, new Thickness(4));
                borda.SetValue(FrameworkElement.EffectProperty,
                    new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = (Color)System.Windows.Media.ColorConverter.ConvertFromString(ArtemisTheme.TextoTituloHex),
                        Direction = 270, ShadowDepth = 2, BlurRadius = 12, Opacity = 0.14
                    });
                var painel = new FrameworkElementFactory(typeof(StackPanel));
                // The StackPanel must be marked as the items host, or the menu items would have no
                // panel to render into.
                painel.SetValue(Panel.IsItemsHostProperty, true);
                borda.AppendChild(painel);
                tpl.VisualTree = borda;
                menu.Template = tpl;
            }
            catch { }
            var estiloItem = _EstiloItemMenu();
            if (estiloItem != null)
                menu.Resources[typeof(MenuItem)] = estiloItem;
            try
            {
                var sepStyle = new Style(typeof(Separator));
                sepStyle.Setters.Add(new Setter(Separator.HeightProperty, 1.0));
                sepStyle.Setters.Add(new Setter(Separator.BackgroundProperty, ArtemisTheme.BordaSutilBrush));
                sepStyle.Setters.Add(new Setter(Separator.MarginProperty, new Thickness(8, 4, 8, 4)));
                menu.Resources[typeof(Separator)] = sepStyle;
            }
            catch { }
            return menu;
        }
        /// <summary>
        /// Creates the "Filtros" button that opens the filter menu. Its label, tooltip and colors
        /// follow how many type toggles are switched off and the _soRaltaTix and _soAlteradas
        /// flags.
        /// </summary>
        private UIElement _CriarBotaoFiltros(List<KeyValuePair<string, ToggleButton>> itens)
        {
            var btn = _CriarToggleTipo("Filtros", 0);
            btn.IsChecked = false;
            var conteudo = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            try
            {
                conteudo.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse("M3 4 L21 4 L14 12.5 L14 20 L10 17.5 L10 12.5 Z"),
                    Fill = ArtemisTheme.TextoDicaBrush,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Width = 11,
                    Height = 11,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            catch { }
            var rotulo = new TextBlock { Text = "Filtros", VerticalAlignment = VerticalAlignment.Center };
            conteudo.Children.Add(rotulo);
            btn.Content = conteudo;
            // Each type toggle that is not checked counts as one active filter. For example, five
            // types with two unchecked gives filtrosAtivos = 2. FiltroVistasDV then decides the
            // label text and whether the button looks active.
            Action atualizar = () =>
            {
                int filtrosAtivos = 0;
                foreach (var entry in itens)
                    if (entry.Value.IsChecked != true)
                        filtrosAtivos++;
                bool active = FiltroVistasDV.FiltroAtivoComAlteradas(filtrosAtivos, _soRaltaTix, _soAlteradas);
                // The label uses the variant that also covers the changed-only flag only when that
                // flag is on.
                rotulo.Text = _soAlteradas
                    ? FiltroVistasDV.RotuloBotaoComAlteradas(filtrosAtivos, _soRaltaTix, true)
                    : FiltroVistasDV.RotuloBotao(filtrosAtivos, _soRaltaTix);
                btn.ToolTip = FiltroVistasDV.DicaBotaoComAlteradas(filtrosAtivos, _soRaltaTix, _soAlteradas);
                try
                {
                    // The icon is expected at index 0. If adding it failed, index 0 is the label,
                    // the cast gives null and the tint step is skipped.
                    var iconPath = conteudo.Children.Count > 0 ? conteudo.Children[0] as System.Windows.Shapes.Path : null;
                    if (iconPath != null)
                        iconPath.Fill = active ? ArtemisTheme.TextoSobreAcentoBrush : ArtemisTheme.TextoDicaBrush;
                }
                catch { }
                // The base toggle colors are applied first, and the active colors below then
                // override them. Reversing the order would lose the highlight.
                _AtualizarCorToggle(btn);
                if (active)
                {
                    btn.Background = ArtemisTheme.BotaoPrimarioBrush;
                    btn.BorderBrush = ArtemisTheme.BotaoPrimarioBrush;
                    btn.Foreground = ArtemisTheme.TextoSobreAcentoBrush;
                }
            };
            // Stored so other code can refresh the label, for example when the RaltaTix or
            // changed-only flags change.
            _atualizarRotuloFiltros = atualizar;
            foreach (var entry in itens)
            {
                // Every toggle change recomputes the label, whichever direction it flips.
                entry.Value.Checked += (s, e) => atualizar();
                entry.Value.Unchecked += (s, e) => atualizar();
            }
            // Runs once now, so the initial label matches the toggles before any change.
            atualizar();
            btn.Click += (s, e) =>
            {
                // A ToggleButton flips its own state on click; resetting it keeps the button from
                // staying checked, and the active look comes only from atualizar.
                btn.IsChecked = false;
                var menu = _MontarMenuFiltros(btn, itens);
                menu.IsOpen = true;
            };
            return btn;
        }
    }
}
