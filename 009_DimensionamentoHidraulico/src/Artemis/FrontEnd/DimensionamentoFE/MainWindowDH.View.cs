/*
 * Builds the WPF content of the analysis and network pages of the hydraulic sizing window and ties
 * it to the Revit model through the shared fields _networkAnalyzer, _doc, _uidoc and _window.
 * After an analysis, the endpoint list is rebuilt from the analyzer's endpoints and possible
 * errors, and each row keeps its source object in Tag. Selecting a row fills a text detail panel
 * and then, through _ExecutarNoRevit, puts a padded section box on a dedicated 3D view, exports
 * that view to PNG and posts the loaded bitmap to the UI dispatcher. The network page shows the
 * analyzer's root node as a fully expanded tree whose selection fills the pipe labels. Its
 * recalculate button rebuilds the graph through _ExecutarNoRevit and then refreshes the tree and
 * the load list on the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using DimensionamentoHidraulico;
using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.DimensionamentoFE
{
    public partial class MainWindowDH
    {
        #region Análise

        /// <summary>
        /// Rebuilds the list from scratch on each call, so repeated analyses never leave duplicate
        /// rows. Endpoint rows are added first and possible-error rows after them. With no
        /// analyzer, the list stays empty and the status and summary labels keep their old text.
        /// </summary>
        private void _AtualizarListaEndpoints()
        {
            // The progress bar is hidden before the null check, so it also disappears when there
            // is no analyzer to show.
            _pbAnalise.Visibility = Visibility.Collapsed;
            _lstEndpoints.Items.Clear();

            if (_networkAnalyzer == null) return;

            var endpoints = _networkAnalyzer.Endpoints;
            foreach (var ep in endpoints)
            {
                // FixtureAllConnected is tested first and gets a blue square,
                // SingleConnectorSymbolic gets an orange lightning sign, and any other type falls
                // through to a green dot.
                bool isSymbolic = ep.Type == EndpointType.SingleConnectorSymbolic;
                bool isMep = ep.Type == EndpointType.FixtureAllConnected;
                var a = ep.Analysis;
                // Suffix with connected, symbolic and free connector counts: 2 connected, 1
                // symbolic and 0 free give " [C:2 S:1 L:0]". Without an analysis the suffix is
                // empty.
                string info = a != null ? $" [C:{a.Connected} S:{a.SymbolicallyConnected} L:{a.TotallyFree}]" : "";

                string icon = isMep ? "■" : (isSymbolic ? "⚡" : "●");
                string color = isMep ? "#1E78C8" : (isSymbolic ? "#C87820" : "#28A050");

                // Tag holds the endpoint so _OnEndpointSelected can get it back from the selected
                // row.
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2), Tag = ep };
                panel.Children.Add(new TextBlock
                {
                    Text = icon,
                    FontSize = 12,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(new TextBlock
                {
                    Text = $"{ep.Name} ({ep.Category}){info}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                    VerticalAlignment = VerticalAlignment.Center
                });

                _lstEndpoints.Items.Add(panel);
            }

            // Possible errors are drawn entirely in red and show only the free-connector count,
            // for example " [3 conectores livres]".
            foreach (var err in _networkAnalyzer.PossibleErrors)
            {
                var a = err.Analysis;
                string info = a != null ? $" [{a.TotallyFree} conectores livres]" : "";
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2), Tag = err };
                panel.Children.Add(new TextBlock
                {
                    Text = "⚠",
                    FontSize = 12,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D04040")),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
                panel.Children.Add(new TextBlock
                {
                    Text = $"{err.Name} ({err.Category}){info}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D04040")),
                    VerticalAlignment = VerticalAlignment.Center
                });
                _lstEndpoints.Items.Add(panel);
            }

            // The total counts endpoints only; errors are reported on their own. For example, 10
            // endpoints of which 3 are symbolic, plus 2 errors, give "10 pontos finais | 3
            // simbolicos | 2 erros".
            int total = endpoints.Count;
            int symbCount = endpoints.Count(ep => ep.Type == EndpointType.SingleConnectorSymbolic);
            _lblStatusAnalise.Text = "Concluido.";
            _lblResumoAnalise.Text = $"{total} pontos finais | {symbCount} simbolicos | {err_count()} erros";
            // A local function declared after its use is legal in C#; it reads the error count
            // when the summary is built.
            int err_count() => _networkAnalyzer.PossibleErrors.Count;

            // Clearing the items also clears the selection, so the old detail panel is hidden
            // until a new row is picked.
            if (_previewAnalise != null)
                _previewAnalise.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the details of the picked row and starts the 3D preview. Rows whose Tag is not an
        /// EndpointInfo are ignored.
        /// </summary>
        private void _OnEndpointSelected(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem becomes null when _AtualizarListaEndpoints clears the items, which also
            // raises this event.
            if (_lstEndpoints.SelectedItem == null || _previewAnalise == null) return;

            var pan = _lstEndpoints.SelectedItem as StackPanel;
            if (pan == null) return;

            var ep = pan.Tag as EndpointInfo;
            if (ep == null) return;

            // Old rows are removed so the details of successive selections do not pile up.
            _previewAnalise.Children.Clear();
            _previewAnalise.Visibility = Visibility.Visible;

            var labelBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A"));
            var valueBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A5A8A"));

            _previewAnalise.Children.Add(new TextBlock
            {
                Text = "Detalhes do Elemento",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = labelBrush,
                Margin = new Thickness(0, 0, 0, 6)
            });

            _AddPreviewRow(_previewAnalise, "Nome:", ep.Name ?? "—", labelBrush, valueBrush);
            _AddPreviewRow(_previewAnalise, "Categoria:", ep.Category ?? "—", labelBrush, valueBrush);
            // Uses "—" for a missing ElementId, as for the name and category above.
            _AddPreviewRow(_previewAnalise, "Element ID:", ep.ElementId?.ToString() ?? "—", labelBrush, valueBrush);
            _AddPreviewRow(_previewAnalise, "Tipo:", ep.Type.ToString(), labelBrush, valueBrush);

            var a = ep.Analysis;
            if (a != null)
            {
                _AddPreviewRow(_previewAnalise, "Conectores:",
                    $"{a.TotalConnectors} total | {a.Connected} conectados | {a.SymbolicallyConnected} simbolicos | {a.TotallyFree} livres",
                    labelBrush, valueBrush);
            }
            if (ep.Position != null)
            {
                // Revit positions are in feet; multiplying by 304.8 gives millimetres. For
                // example, X = 1.5 ft becomes 457.2 mm and is shown as "457mm".
                _AddPreviewRow(_previewAnalise, "Posicao:",
                    $"X:{ep.Position.X * 304.8:F0}mm  Y:{ep.Position.Y * 304.8:F0}mm  Z:{ep.Position.Z * 304.8:F0}mm",
                    labelBrush, valueBrush);
            }

            // The text details are already shown at this point; any exception from the section box
            // or export is swallowed, so a failed preview leaves them in place.
            _ExecutarNoRevit(app =>
            {
                try
                {
                    _SectionBoxPreview(ep.ElementId);
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns silently if the element, the preview view or the element's bounding box is
        /// missing. The transaction is committed before the export, so the exported image already
        /// shows the new section box.
        /// </summary>
        private void _SectionBoxPreview(Autodesk.Revit.DB.ElementId elemId)
        {
            var elem = _doc.GetElement(elemId);
            if (elem == null) return;

            var view3d = _GetOrCreatePreviewView();
            if (view3d == null) return;

            // Passing null asks for the model bounding box rather than the box in a particular
            // view.
            var bb = elem.get_BoundingBox(null);
            if (bb == null) return;

            // Pads each side by 1 foot (304.8 mm). An element from (10,5,0) to (11,6,3) gives a
            // section box from (9,4,-1) to (12,7,4).
            double pad = 1.0;
            var min = new Autodesk.Revit.DB.XYZ(
                bb.Min.X - pad, bb.Min.Y - pad, bb.Min.Z - pad);
            var max = new Autodesk.Revit.DB.XYZ(
                bb.Max.X + pad, bb.Max.Y + pad, bb.Max.Z + pad);

            var sectBox = new Autodesk.Revit.DB.BoundingBoxXYZ { Min = min, Max = max };

            // Changing the view needs an open transaction; _GetOrCreatePreviewView has already
            // committed its own transaction before this one starts, so they are not nested.
            using (var t = new Autodesk.Revit.DB.Transaction(_doc, "RaltaTix - Preview Section Box"))
            {
                t.Start();
                view3d.IsSectionBoxActive = true;
                view3d.SetSectionBox(sectBox);
                _OcultarCategoriasPreview(view3d);
                t.Commit();
            }

            var bmp = _ExportarPreviewThumbnail(view3d);
            // The image control belongs to the WPF window, so the bitmap is assigned through its
            // dispatcher; the bitmap is frozen, which lets it be used there.
            _window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (bmp != null)
                    _imgPreview3D.Source = bmp;
            }));

            // Also selects the element in the Revit UI, so it is highlighted in the model.
            _uidoc.Selection.SetElementIds(new List<Autodesk.Revit.DB.ElementId> { elemId });
        }

        /// <summary>
        /// Exports the view as a PNG to a temp folder and loads it into memory. Any failure returns
        /// null, so the preview image simply stays unchanged.
        /// </summary>
        private BitmapImage _ExportarPreviewThumbnail(Autodesk.Revit.DB.View view)
        {
            try
            {
                string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ArtemisPreview");
                if (!System.IO.Directory.Exists(tempDir))
                    System.IO.Directory.CreateDirectory(tempDir);

                // The file prefix includes the view id, so the cleanup and the later search only
                // touch exports of this view. Both searches match the prefix followed by anything.
                string pattern = "preview_dh_" + Autodesk.Revit.DB.ElementIdCompat.ValorId(view.Id);
                string baseName = System.IO.Path.Combine(tempDir, pattern);

                // Leftover exports are removed first, so the search after the export cannot pick
                // up an old image. Files that cannot be deleted are skipped.
                foreach (var f in System.IO.Directory.GetFiles(tempDir, pattern + "*"))
                {
                    try { System.IO.File.Delete(f); } catch { }
                }

                var opts = new Autodesk.Revit.DB.ImageExportOptions
                {
                    FilePath = baseName,
                    ExportRange = Autodesk.Revit.DB.ExportRange.SetOfViews,
                    HLRandWFViewsFileType = Autodesk.Revit.DB.ImageFileType.PNG,
                    ShadowViewsFileType = Autodesk.Revit.DB.ImageFileType.PNG,
                    ImageResolution = Autodesk.Revit.DB.ImageResolution.DPI_150,
                    ZoomType = Autodesk.Revit.DB.ZoomFitType.FitToPage,
                    PixelSize = 800
                };
                opts.SetViewsAndSheets(new List<Autodesk.Revit.DB.ElementId> { view.Id });
                _doc.ExportImage(opts);

                string? pngFile = null;
                // Takes the first matching file with a .png extension, ignoring case.
                foreach (var f in System.IO.Directory.GetFiles(tempDir, pattern + "*"))
                {
                    if (f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    { pngFile = f; break; }
                }

                if (pngFile != null && System.IO.File.Exists(pngFile))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file can be deleted right
                    // after. Freeze makes the bitmap usable from another thread.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(pngFile, UriKind.Absolute);
                    bmp.EndInit();
                    bmp.Freeze();
                    try { System.IO.File.Delete(pngFile); } catch { }
                    return bmp;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reuses the non-template 3D view named "Artemis_Preview", so repeated previews share one
        /// view. The name is the lookup key. Returns null when the document has no 3D view family
        /// type to create the view from.
        /// </summary>
        private Autodesk.Revit.DB.View3D _GetOrCreatePreviewView()
        {
            var view3d = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.View3D))
                .Cast<Autodesk.Revit.DB.View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == "Artemis_Preview");
            if (view3d != null) return view3d;

            var vft = new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                .OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType))
                .Cast<Autodesk.Revit.DB.ViewFamilyType>()
                .FirstOrDefault(x => x.ViewFamily == Autodesk.Revit.DB.ViewFamily.ThreeDimensional);
            if (vft == null) return null;

            using (var t = new Autodesk.Revit.DB.Transaction(_doc, "RaltaTix - Criar View Preview"))
            {
                t.Start();
                // Creates the view from the first 3D view family type found. Categories are hidden
                // here on creation and again on every preview.
                view3d = Autodesk.Revit.DB.View3D.CreateIsometric(_doc, vft.Id);
                view3d.Name = "Artemis_Preview";
                view3d.DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine;
                _OcultarCategoriasPreview(view3d);
                t.Commit();
            }
            return view3d;
        }

        #endregion

        #region Rede
        /// <summary>
        /// Builds a two-column grid: a star-sized tree and a 280-pixel info column. It creates
        /// _tvRede and the info labels, which must exist before _AtualizarArvoreRede or
        /// _OnRedeNodeSelected run.
        /// </summary>
        private System.Windows.UIElement _BuildPaginaRede()
        {
            var root = new Grid { Margin = new Thickness(16) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });

            var treePanel = new StackPanel();
            treePanel.Children.Add(_Titulo("Arvore da Rede Hidraulica"));
            treePanel.Children.Add(_Subtitulo("Estrutura hierarquica: raiz (ponto de alimentacao) -> ramificacoes -> pontos finais (folhas)."));

            _tvRede = new TreeView
            {
                MinHeight = 420,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C0C8DC")),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0)
            };
            _tvRede.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(_OnRedeNodeSelected);
            treePanel.Children.Add(_tvRede);

            Grid.SetColumn(treePanel, 0);
            root.Children.Add(treePanel);

            var infoPanel = new StackPanel();
            infoPanel.Children.Add(_Titulo("Informacoes do Trecho"));

            var infoCard = new StackPanel();
            infoCard.Children.Add(_Label("Comprimento:"));
            _lblRedeComprimento = new TextBlock { Text = "—", FontSize = 12, Margin = new Thickness(0, 0, 0, 10), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")) };
            infoCard.Children.Add(_lblRedeComprimento);

            infoCard.Children.Add(_Label("Diametro:"));
            _lblRedeDiametro = new TextBlock { Text = "—", FontSize = 12, Margin = new Thickness(0, 0, 0, 10), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")) };
            infoCard.Children.Add(_lblRedeDiametro);

            infoCard.Children.Add(_Label("Material:"));
            _lblRedeMaterial = new TextBlock { Text = "—", FontSize = 12, Margin = new Thickness(0, 0, 0, 10), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")) };
            infoCard.Children.Add(_lblRedeMaterial);

            _lblRedeInfo = new TextBlock { Text = "Selecione um no na arvore para ver detalhes.", FontSize = 10, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888")), Margin = new Thickness(0, 0, 0, 16) };
            infoCard.Children.Add(_lblRedeInfo);

            infoPanel.Children.Add(_Card(infoCard));
            infoPanel.Children.Add(_Separador());

            var btnRecalc = _BotaoAzul("Recalcular Caminhamento", 220.0);
            btnRecalc.Margin = new Thickness(0, 4, 0, 0);
            btnRecalc.Click += (s, e) =>
            {
                if (_networkAnalyzer == null)
                {
                    MessageBox.Show(_window, "Analise a rede primeiro (seção Análise).",
                        "RaltaTix - Dimensionamento", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Uses the configured search radius only when virtual connections are on and a
                // config exists; otherwise it passes 0.
                double raioMm = _usarConexoesVirtuais && _cfg != null ? _cfg.RaioBuscaMm : 0.0;
                // The graph is rebuilt through _ExecutarNoRevit, and the tree and load list are
                // refreshed afterwards on the window dispatcher because they are WPF controls.
                _ExecutarNoRevit(app =>
                {
                    _MontarGrafoEAtribuirCargas(raioMm);
                    _window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _AtualizarArvoreRede();
                        _AtualizarListaCargas();
                    }));
                });
            };
            infoPanel.Children.Add(btnRecalc);

            Grid.SetColumn(infoPanel, 1);
            root.Children.Add(infoPanel);

            // Fills the tree right away if an analysis already exists when the page is built.
            if (_networkAnalyzer != null)
                _AtualizarArvoreRede();

            return root;
        }

        /// <summary>
        /// Selecting a node fills the labels from the NetworkNode kept in its Tag. A null selection
        /// leaves the previous values shown.
        /// </summary>
        private void _OnRedeNodeSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var tvi = _tvRede.SelectedItem as TreeViewItem;
            if (tvi != null)
            {
                var nd = tvi.Tag as NetworkNode;
                if (nd != null)
                {
                    // Length is shown in metres with two decimals, so 3.456 becomes "3.46 m".
                    // Diameter is shown in millimetres without decimals.
                    _lblRedeComprimento.Text = nd.PipeLength.ToString("F2") + " m";
                    _lblRedeDiametro.Text = nd.PipeDiameter.ToString("F0") + " mm";
                    _lblRedeMaterial.Text = nd.Material ?? "—";
                    _lblRedeInfo.Text = $"Elemento: {nd.ElementName}\nCategoria: {nd.Category}\nFilhos: {nd.Children.Count}";
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole tree each time. With no analyzer or no root node, the tree is left
        /// empty.
        /// </summary>
        private void _AtualizarArvoreRede()
        {
            _tvRede.Items.Clear();
            if (_networkAnalyzer?.RootNode == null) return;
            _tvRede.Items.Add(_BuildTreeNode(_networkAnalyzer.RootNode));
        }

        /// <summary>
        /// Recursion depth equals the depth of the network. Every item starts expanded, and Tag
        /// keeps the node for _OnRedeNodeSelected.
        /// </summary>
        private TreeViewItem _BuildTreeNode(NetworkNode node)
        {
            var tvi = new TreeViewItem { Header = _BuildTreeNodeHeader(node), Tag = node, IsExpanded = true };
            foreach (var child in node.Children)
                tvi.Items.Add(_BuildTreeNode(child));
            return tvi;
        }

        /// <summary>
        /// Leaf nodes get an orange diamond and branch nodes a blue triangle. The diameter tag is
        /// added only when it is greater than zero.
        /// </summary>
        private StackPanel _BuildTreeNodeHeader(NetworkNode node)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = node.IsLeaf ? "◆" : "▶",
                FontSize = 10,
                Foreground = new SolidColorBrush(node.IsLeaf ? (Color)ColorConverter.ConvertFromString("#C87820") : (Color)ColorConverter.ConvertFromString("#1E78C8")),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = node.ElementName,
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A6A")),
                VerticalAlignment = VerticalAlignment.Center
            });
            if (node.PipeDiameter > 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = $"  [{node.PipeDiameter:F0} mm]",
                    FontSize = 10,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7888")),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            return panel;
        }

        /// <summary>
        /// The label has a fixed width of 90, so the values of all rows line up in one column.
        /// </summary>
        private void _AddPreviewRow(StackPanel parent, string label, string value, Brush labelBrush, Brush valueBrush)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
            row.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = labelBrush, Width = 90 });
            row.Children.Add(new TextBlock { Text = value, FontSize = 11, Foreground = valueBrush });
            parent.Children.Add(row);
        }
        #endregion
    }
}
