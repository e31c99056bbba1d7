/*
 * Builds the "group items" page of the sheet tool, where selected items are sorted into sheet
 * groups, and keeps its side column in step with the chosen group. _RefreshPaginaAgrupar rebuilds
 * both lists from scratch out of _groups, _allItems and _selectedItemIds, then calls
 * _AtualizarColunaLayoutAgrupar, which fills the template, sheet size and title block combos and
 * redraws the logo and layout preview. Every action that changes groups (create, move, remove,
 * rename, card click) edits the shared _groups list or the active and preview indices and then
 * calls the refresh again. Logo loading copies the image into the user's application data folder
 * and stores that copy's path on the group.
 */
using System; 
using System.Collections.Generic; 
using System.Windows.Controls; 
using System.Linq; 
using System.Windows; 
using System.Windows.Media; 
using System.Windows.Media.Imaging; 
using System.Windows.Input; 
using CriarPranchasEngine; 
using Autodesk.Revit.DB; 
using System.Windows.Markup; 
using System.IO; 
using System.Xml; 
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    // Página "Agrupar itens" do Pranchas: cards dos grupos com os itens de cada um, a lista dos itens ainda sem grupo
    // e um preview da prancha do grupo escolhido (formato + carimbo + logo proprios dele).
    public partial class MainWindowCP
    {
        /// <summary>
        /// Rebuilds the ungrouped list and all group cards from the current state; it holds no UI
        /// state of its own, so checkbox ticks and open name editors are lost on every call.
        /// </summary>
        private void _RefreshPaginaAgrupar()
        {
            // --- Lista de itens SEM grupo ---
                        if (_ungroupedListPanel != null)
            {
                _ungroupedListPanel.Children.Clear();
                // Collects the id value of every item already in any group, so the ungrouped list
                // shows an item only if it is selected and in no group. For example, selected ids
                // {1,2,3} with group A holding 2 lists only 1 and 3.
                var grouped = new HashSet<long>();
                foreach (var g in _groups)
                    foreach (var it in g.Items)
                        grouped.Add(it.Id.ValorId());
                foreach (var item in _allItems)
                {
                    if (!_selectedItemIds.Contains(item.Id.ValorId())) continue;
                    if (grouped.Contains(item.Id.ValorId())) continue;

                    // Each row is a two-column grid holding a checkbox whose Tag carries the item,
                    // then the name; _MoveSelectedToGroup reads the rows back in this shape.
                    var row = new Grid { Margin = new Thickness(2.0) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var cb = new CheckBox { VerticalAlignment = VerticalAlignment.Center, Tag = item };
                    Grid.SetColumn(cb, 0);
                    row.Children.Add(cb);

                    var txt = new TextBlock
                    {
                        Text = item.Name,
                        FontSize = 11.0,
                        FontFamily = new FontFamily("Segoe UI"),
                        Foreground = _Brush("#1E3A6A"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(6.0, 0, 0, 0),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    Grid.SetColumn(txt, 1);
                    row.Children.Add(txt);

                    _ungroupedListPanel.Children.Add(row);
                }
            }
            // --- Cards de grupo ---
                        if (_groupsListPanel != null)
            {
                _groupsListPanel.Children.Clear();
                for (int gi = 0; gi < _groups.Count; gi++)
                {
                    var group = _groups[gi];
                    // A C# for loop keeps one loop variable for all iterations, so the index is
                    // copied here; otherwise every card's lambdas would see the final value of gi.
                    int idx = gi;
                    bool isActive = idx == _activeGroupIndex;

                    var card = new Border
                    {
                        Background = isActive ? _Brush("#E8F0FF") : Brushes.White,
                        BorderBrush = isActive ? _Brush("#1E50A0") : _Brush("#D8DFF0"),
                        BorderThickness = new Thickness(isActive ? 2 : 1),
                        CornerRadius = new CornerRadius(6.0),
                        Padding = new Thickness(ESCALA_MAX, 8.0, ESCALA_MAX, 8.0),
                        Margin = new Thickness(0, 0, 0, 6.0),
                        Cursor = Cursors.Hand,
                    };
                    // Clicking a card makes it both the active group (target of moves) and the
                    // previewed group, then rebuilds the page so the highlight and the side column
                    // follow.
                    card.MouseLeftButtonDown += (s, e) =>
                    {
                        _activeGroupIndex = idx;
                        _selectedGroupForPreview = idx;
                        _RefreshPaginaAgrupar();
                    };

                    var cardStack = new StackPanel();

                    // Header row: name (editavel) + rename btn + count
                    var headerGrid = new Grid();
                    headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                                        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    // Index captured by the rename lambdas below; they read the group through
                    // _groups[capturedIdx] at the time of the event, not the group object held
                    // now.
                    int capturedIdx = idx;

                    // Name: display TextBlock + hidden TextBox (double-click to edit). Robust to click/typing.
                    var gridName = new Grid();
                    var nameDisplay = new TextBlock
                    {
                        Text = group.Name,
                        FontSize = 12.0,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = _Brush("#1E3A6A"),
                        FontFamily = new FontFamily("Segoe UI"),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        Cursor = Cursors.IBeam,
                    };
                    var nameEdit = new TextBox
                    {
                        Text = group.Name,
                        FontSize = 12.0,
                        FontWeight = FontWeights.SemiBold,
                        BorderBrush = _Brush("#1464BE"),
                        BorderThickness = new Thickness(1.0),
                        Background = Brushes.White,
                        Padding = new Thickness(4, 2, 4, 2),
                        Foreground = _Brush("#1E3A6A"),
                        FontFamily = new FontFamily("Segoe UI"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Visibility = Visibility.Collapsed,
                    };
                    // Commits the edit: the text is trimmed and an empty result keeps the old
                    // name, e.g. "  " leaves "Prancha 02" unchanged. It also updates the preview
                    // label when this group is the one shown in the side column. Running it twice
                    // writes the same name again, so Enter followed by a LostFocus is harmless.
                    Action confirmarEdicao = () =>
                    {
                        if (capturedIdx < _groups.Count)
                        {
                            string nn = (nameEdit.Text ?? "").Trim();
                            if (!string.IsNullOrEmpty(nn)) _groups[capturedIdx].Name = nn;
                        }
                        nameEdit.Visibility = Visibility.Collapsed;
                        nameDisplay.Visibility = Visibility.Visible;
                        nameDisplay.Text = _groups[capturedIdx].Name;
                        if (_selectedGroupForPreview == capturedIdx && _lblPreviewGrupoNome != null)
                            _lblPreviewGrupoNome.Text = _groups[capturedIdx].Name;
                    };
                    // Loads the current name, swaps the TextBox in and selects all text so typing
                    // replaces the name at once.
                    Action iniciarEdicao = () =>
                    {
                        nameEdit.Text = _groups[capturedIdx].Name;
                        nameDisplay.Visibility = Visibility.Collapsed;
                        nameEdit.Visibility = Visibility.Visible;
                        nameEdit.Focus();
                        nameEdit.SelectAll();
                    };
                    nameDisplay.MouseLeftButtonDown += (s, e) =>
                    {
                        // Only a double click (ClickCount of 2 or more) opens the editor; the
                        // event is then marked handled.
                        if (e.ClickCount >= 2)
                        {
                            iniciarEdicao();
                            e.Handled = true;
                        }
                    };
                    nameEdit.LostFocus += (s, e) => confirmarEdicao();
                    // Enter commits; Escape restores the stored name into the box before hiding
                    // it.
                    nameEdit.KeyDown += (s, e) =>
                    {
                        if (e.Key == Key.Enter)
                        {
                            confirmarEdicao();
                            e.Handled = true;
                        }
                        else if (e.Key == Key.Escape)
                        {
                            nameEdit.Text = _groups[capturedIdx].Name;   // hiding fires LostFocus, which then confirms the old name
                            nameEdit.Visibility = Visibility.Collapsed;
                            nameDisplay.Visibility = Visibility.Visible;
                            e.Handled = true;
                        }
                    };
                    gridName.Children.Add(nameDisplay);
                    gridName.Children.Add(nameEdit);
                    Grid.SetColumn(gridName, 0);
                    headerGrid.Children.Add(gridName);

                    // The rename button opens the same editor as a double click on the name.
                    var btnRename = _BotaoIconeOutline("\uE70F", "Renomear");
                    btnRename.Click += (s, e) => iniciarEdicao();
                    Grid.SetColumn(btnRename, 1);
                    btnRename.Margin = new Thickness(4, 0, 6, 0);
                    headerGrid.Children.Add(btnRename);

// Third header column: item count of the group, taken when the card is built.
var countText = new TextBlock
                    {
                        Text = group.Items.Count.ToString() + " itens",
                        FontSize = 10.0,
                        Foreground = _Brush("#8899AA"),
                        FontFamily = new FontFamily("Segoe UI"),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                                        Grid.SetColumn(countText, 2);
                    headerGrid.Children.Add(countText);

                    cardStack.Children.Add(headerGrid);

                    // Items list (when active)
                    if (isActive && group.Items.Count > 0)
                    {
                        var sep = new Border { Height = 1.0, Background = _Brush("#D8DFF0"), Margin = new Thickness(0, 4.0, 0, 4.0) };
                        cardStack.Children.Add(sep);
                        // Iterates a copy of the list; removals happen later in click handlers,
                        // which rebuild the whole page anyway.
                        foreach (var item in group.Items.ToList())
                        {
                            var itemRow = new Grid { Margin = new Thickness(0, 1.0, 0, 1.0) };
                            itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                            itemRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                            var nameTxt = new TextBlock
                            {
                                Text = item.Name,
                                FontSize = 10.5,
                                FontFamily = new FontFamily("Segoe UI"),
                                Foreground = _Brush("#333333"),
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            };
                            Grid.SetColumn(nameTxt, 0);
                            itemRow.Children.Add(nameTxt);

                            var capturedItem = item;
                            var btnRemove = _BotaoIconeOutlineRemover("\uE74D", "Remover do grupo");
                            // Removes the item from this group only; after the refresh it shows up
                            // again in the ungrouped list if it is still among the selected items.
                            btnRemove.Click += (s2, e2) =>
                            {
                                group.Items.Remove(capturedItem);
                                _RefreshPaginaAgrupar();
                            };
                            Grid.SetColumn(btnRemove, 1);
                            itemRow.Children.Add(btnRemove);

                            cardStack.Children.Add(itemRow);
                        }

                    }

                    card.Child = cardStack;
                    _groupsListPanel.Children.Add(card);
                }

            }


            // Always run last, so the side column reflects the groups and indices just rendered.
            _AtualizarColunaLayoutAgrupar();
        }

        // Preenche a coluna de layout com o grupo escolhido: nome, template, formato, carimbo, logo e preview.
        private void _AtualizarColunaLayoutAgrupar()
        {
            // Without the template combo the column is not built yet, so nothing is updated.
            if (_cmbLayoutTemplateAgrupar == null) return;

            // An unset preview index falls back to the active group; an index past the end is
            // clamped to the last group, e.g. 3 groups and index 5 gives 2, and no groups gives
            // -1, which reaches the empty branch below.
            if (_selectedGroupForPreview < 0 && _activeGroupIndex >= 0)
                _selectedGroupForPreview = _activeGroupIndex;
            if (_selectedGroupForPreview >= _groups.Count)
                _selectedGroupForPreview = _groups.Count - 1;

            // The template combo is rebuilt each time from the layout manager, with each item's
            // Tag holding the template Id.
            _cmbLayoutTemplateAgrupar.Items.Clear();
            var templates = _layoutManager.Templates;
            foreach (var tmpl in templates)
            {
                _cmbLayoutTemplateAgrupar.Items.Add(new ComboBoxItem { Content = tmpl.Name, Tag = tmpl.Id });
            }

            // No valid group: show a hint, disable the three combos and clear the preview drawing.
            if (_selectedGroupForPreview < 0 || _selectedGroupForPreview >= _groups.Count)
            {
                if (_lblPreviewGrupoNome != null) _lblPreviewGrupoNome.Text = "Selecione um grupo a esquerda.";
                _cmbLayoutTemplateAgrupar.IsEnabled = false;
                if (_cmbSheetSizeAgrupar != null) _cmbSheetSizeAgrupar.IsEnabled = false;
                if (_cmbTitleBlockAgrupar != null) _cmbTitleBlockAgrupar.IsEnabled = false;
                if (_previewCanvas != null) _previewCanvas.Children.Clear();
                return;
            }

            _cmbLayoutTemplateAgrupar.IsEnabled = true;
            if (_cmbSheetSizeAgrupar != null) _cmbSheetSizeAgrupar.IsEnabled = true;
            if (_cmbTitleBlockAgrupar != null) _cmbTitleBlockAgrupar.IsEnabled = true;

            var grp = _groups[_selectedGroupForPreview];
            if (_lblPreviewGrupoNome != null) _lblPreviewGrupoNome.Text = grp.Name;

            // Selects the template whose Id matches the group's; with no match it falls back to
            // the first template, and with no templates it stays -1, which leaves the combo with
            // no selection.
            int targetIdx = -1;
            for (int i = 0; i < templates.Count; i++)
            {
                if (templates[i].Id == grp.LayoutTemplateId) { targetIdx = i; break; }
            }

            if (targetIdx < 0 && templates.Count > 0) targetIdx = 0;
            _cmbLayoutTemplateAgrupar.SelectedIndex = targetIdx;

                        if (_cmbSheetSizeAgrupar != null)
            {
                // Matches the group's sheet size name against the item Tags; without a match the
                // first entry is chosen.
                int szIdx = 0;
                for (int j = 0; j < _cmbSheetSizeAgrupar.Items.Count; j++)
                {
                    if (_cmbSheetSizeAgrupar.Items[j] is ComboBoxItem cbi && cbi.Tag is string tag && tag == grp.SheetSizeName)
                    { szIdx = j; break; }
                }
                _cmbSheetSizeAgrupar.SelectedIndex = szIdx;
            }
            if (_cmbTitleBlockAgrupar != null)
            {
                // A group with no title block of its own uses the configured default id. If that
                // id is not in the combo either, index 0 is chosen, which _PopularTitleBlocks
                // fills as the project default entry.
                string carimboAtual = grp.TitleBlockId;
                if (string.IsNullOrEmpty(carimboAtual)) carimboAtual = ArtemisConfig.PranchaTitleBlock;
                int tbIdx = 0;
                for (int j = 0; j < _cmbTitleBlockAgrupar.Items.Count; j++)
                {
                    if (_cmbTitleBlockAgrupar.Items[j] is ComboBoxItem cbi && cbi.Tag is string tag && tag == carimboAtual)
                    { tbIdx = j; break; }
                }
                _cmbTitleBlockAgrupar.SelectedIndex = tbIdx;
            }
            // Logo first, then the layout drawing, both for the group just selected.
            _AtualizarPreviewLogo(grp);
            _DrawLayoutPreview();
        }

        /// <summary>
        /// Fills the title block combo: a first entry with an empty Tag for the project default,
        /// then one entry per title block symbol whose Tag is its id value as a string, the same
        /// form compared against the group's TitleBlockId above.
        /// </summary>
        private void _PopularTitleBlocks()
        {
            if (_cmbTitleBlockAgrupar == null) return;
            _cmbTitleBlockAgrupar.Items.Clear();
            _cmbTitleBlockAgrupar.Items.Add(new ComboBoxItem { Content = "(Padrão do projeto)", Tag = "" });
            try
            {
                // Uses the cached symbol list when both _abertura and _carimbosMontar are set;
                // otherwise the symbols are read from the document through SheetGenerator.
                var simbolos = (_abertura != null && _carimbosMontar != null) ? _carimbosMontar : SheetGenerator.GetTitleBlockSymbols(_doc);
                foreach (var (id, fam, typ) in simbolos)
                {
                    // Label is "family : type", or only the type name when the family name is
                    // empty.
                    string label = string.IsNullOrEmpty(fam) ? typ : fam + " : " + typ;
                    _cmbTitleBlockAgrupar.Items.Add(new ComboBoxItem { Content = label, Tag = id.ValorId().ToString() });
                }
            }
            catch { }
        }

        /// <summary>
        /// Picks an image file and attaches a copy of it to the previewed group; does nothing
        /// without a valid preview group or when the dialog is cancelled.
        /// </summary>
        private void _CarregarLogo()
        {
            if (_selectedGroupForPreview < 0 || _selectedGroupForPreview >= _groups.Count) return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Selecionar logo da empresa",
                Filter = "Imagens (*.png; *.jpg; *.jpeg; *.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Todos arquivos|*.*",
                CheckFileExists = true,
            };
            if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.FileName)) return;
            // Copia a imagem escolhida para o %APPDATA%, para o caminho nao ficar ligado ao lugar de origem do arquivo.
            string srcPath = dlg.FileName;
            try
            {
                // The target folder is an Artemis folder under the user's application data,
                // created on first use.
                string pasta = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artemis");
                if (!Directory.Exists(pasta)) Directory.CreateDirectory(pasta);
                // The source extension is kept in lower case; a file with no extension is saved
                // with ".png".
                string ext = System.IO.Path.GetExtension(srcPath).ToLowerInvariant();
                if (string.IsNullOrEmpty(ext)) ext = ".png";
                // Every load gets its own file name, so a new logo never overwrites the file
                // another group may still point to.
                string destPath = System.IO.Path.Combine(pasta, "logo_" + Guid.NewGuid().ToString("N") + ext);
                // Overwrite is allowed, though the GUID name ("N" format, 32 hex digits) makes a
                // clash unlikely. The group only points to the copy once the copy has succeeded.
                System.IO.File.Copy(srcPath, destPath, true);
                _groups[_selectedGroupForPreview].LogoPath = destPath;
                _AtualizarPreviewLogo(_groups[_selectedGroupForPreview]);
            }
            catch (Exception ex)
            {
                // The logging call has its own try so that a failure while logging cannot stop the
                // error dialog below.
                try { global::CriarVistas.DiagVistas.Erro("Criar Pranchas: carregar logo", ex); } catch { }
                DialogoAviso.Erro(_DonoAviso(), "Confira se a imagem não está aberta em outro programa e escolha o arquivo de novo.", "Não foi possível carregar o logo", new OpcoesAviso { Detalhes = ex.Message });
            }
        }

        /// <summary>
        /// Only clears the group's reference; the copied file stays in the folder. The preview then
        /// falls back to the configured default logo, if any.
        /// </summary>
        private void _RemoverLogo()
        {
            if (_selectedGroupForPreview < 0 || _selectedGroupForPreview >= _groups.Count) return;
            _groups[_selectedGroupForPreview].LogoPath = null;
            _AtualizarPreviewLogo(_groups[_selectedGroupForPreview]);
        }

        /// <summary>
        /// Resolves the logo to show: the group's own path, else the configured default path; it
        /// counts as present only if the file exists.
        /// </summary>
        private void _AtualizarPreviewLogo(SheetGroup grp)
        {
            string path = grp?.LogoPath ?? "";
            if (string.IsNullOrEmpty(path)) path = ArtemisConfig.PranchaLogoPath;
            bool existe = !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);
            if (_imgLogoPreview != null)
            {
                if (existe)
                {
                    try
                    {
                        // OnLoad decodes the whole image right away so the file is not held open,
                        // IgnoreImageCache makes a file changed at the same path load fresh, and
                        // Freeze makes the bitmap read-only.
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bi.UriSource = new Uri(path, UriKind.Absolute);
                        bi.EndInit();
                        bi.Freeze();
                        _imgLogoPreview.Source = bi;
                    }
                    catch { _imgLogoPreview.Source = null; existe = false; }
                }
                else _imgLogoPreview.Source = null;
            }
            // Status shows only the file name of the logo in use, e.g. a copied group logo
            // displays as "logo_<guid>.png".
            if (_lblLogoStatus != null)
                _lblLogoStatus.Text = existe ? System.IO.Path.GetFileName(path) : "Sem logo";
            // Remove is enabled only when the group has its own logo and it loaded; a configured
            // default logo shown as fallback cannot be removed from here.
            if (_btnRemoverLogo != null)
                _btnRemoverLogo.IsEnabled = existe && !string.IsNullOrEmpty(grp?.LogoPath);
        }

        // Botao icone (renomear, lixeira): fundo transparente e sem borda; no hover o fundo fica cinza claro e o
        // icone ganha a cor dada.
        private Button _BotaoIconeOutline(string glyph, string tooltip = null)
        {
            // A 22 by 22 icon button whose content is one glyph from the Segoe MDL2 Assets font.
            var btn = new Button
            {
                Width = 22,
                Height = 22,
                FontSize = 13.0,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Foreground = _Brush("#6B7280"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0.0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(0),
                Content = glyph,
            };
            if (tooltip != null) btn.ToolTip = tooltip;
            btn.Template = _IconButtonTemplate("#1464BE");
            return btn;
        }

        /// <summary>
        /// Same button as _BotaoIconeOutline; only the hover color passed to the template differs.
        /// </summary>
        private Button _BotaoIconeOutlineRemover(string glyph, string tooltip = null)
        {
            var btn = new Button
            {
                Width = 22,
                Height = 22,
                FontSize = 13.0,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                Foreground = _Brush("#6B7280"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0.0),
                Cursor = Cursors.Hand,
                Padding = new Thickness(0),
                Content = glyph,
            };
            if (tooltip != null) btn.ToolTip = tooltip;
            btn.Template = _IconButtonTemplate("#EF4444");
            return btn;
        }

        /// <summary>
        /// Builds a new button template from XAML text on each call. The Border named bd takes
        /// Padding and Foreground from the button; the hover trigger sets a light background and
        /// the given color as foreground, and the pressed trigger darkens the background. The color
        /// is inserted into the markup as is, so it must be a color string XAML can parse.
        /// </summary>
        private ControlTemplate _IconButtonTemplate(string hoverColorHex)
        {
            string xaml = "\r\n<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n" +
                                 "                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'\r\n" +
                                 "                 TargetType='Button'>\r\n" +
                                 "    <Border x:Name='bd' Background='Transparent'\r\n" +
                                 "            CornerRadius='4' Padding='{TemplateBinding Padding}'\r\n" +
                                 "            TextElement.Foreground='{TemplateBinding Foreground}'>\r\n" +
                                 "        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>\r\n" +
                                 "    </Border>\r\n" +
                                 "    <ControlTemplate.Triggers>\r\n" +
                                 "        <Trigger Property='IsMouseOver' Value='True'>\r\n" +
                                 "            <Setter TargetName='bd' Property='Background' Value='#F3F4F6'/>\r\n" +
                                 "            <Setter TargetName='bd' Property='TextElement.Foreground' Value='" + hoverColorHex + "'/>\r\n" +
                                 "        </Trigger>\r\n" +
                                 "        <Trigger Property='IsPressed' Value='True'>\r\n" +
                                 "            <Setter TargetName='bd' Property='Background' Value='#E5E7EB'/>\r\n" +
                                 "        </Trigger>\r\n" +
                                 "    </ControlTemplate.Triggers>\r\n" +
                                 "</ControlTemplate>";
            // XamlReader parses the markup through an XmlReader over the string and returns the
            // root element, cast to ControlTemplate.
            return (ControlTemplate)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));
        }

        private void _CriarNovoGrupo()
        {
            // Ids come from a counter that only goes up, so a new group never reuses the id of a
            // deleted one; every new group starts with sheet size "A1".
            var g = new SheetGroup { Id = _nextGroupId++, SheetSizeName = "A1" };
            // Two-digit padding of the id: 3 gives "Prancha 03", 12 gives "Prancha 12", 123 stays
            // "Prancha 123".
            g.Name = "Prancha " + g.Id.ToString("D2");
            // The first template, if any, becomes the default layout; with no templates the id
            // keeps its default value.
            if (_layoutManager.Templates.Count > 0)
                g.LayoutTemplateId = _layoutManager.Templates[0].Id;
            _groups.Add(g);
            // The new group becomes the active one; the preview index is not changed here and only
            // follows the active group when it was unset.
            _activeGroupIndex = _groups.Count - 1;
            _RefreshPaginaAgrupar();
        }

        /// <summary>
        /// Moves the ticked items of the ungrouped list into the active group; does nothing without
        /// a valid active group or a built list.
        /// </summary>
        private void _MoveSelectedToGroup()
        {
            if (_activeGroupIndex < 0 || _activeGroupIndex >= _groups.Count) return;
            var g = _groups[_activeGroupIndex];
            if (_ungroupedListPanel == null) return;
            // Cada linha da lista de itens sem grupo e um Grid com um CheckBox (Tag = item) e o nome em outro
            // TextBlock ao lado, ver _RefreshPaginaAgrupar.
            var checkBoxesMarcados = new List<PlaceableItem>();
            foreach (var child in _ungroupedListPanel.Children)
            {
                if (child is Grid row)
                {
                    foreach (var rc in row.Children)
                    {
                        // Takes the first ticked checkbox in each row whose Tag is an item;
                        // unticked rows are skipped.
                        if (rc is CheckBox cb && cb.IsChecked == true && cb.Tag is PlaceableItem ch)
                        {
                            checkBoxesMarcados.Add(ch);
                            break;
                        }
                    }
                }
            }
            foreach (var item in checkBoxesMarcados)
            {
                // An item whose id value is already in the group is not added twice.
                if (!g.Items.Any(it => it.Id.ValorId() == item.Id.ValorId()))
                    g.Items.Add(item);
            }
            // The rebuild drops the moved items from the ungrouped list, since they are now
            // grouped, and clears all remaining ticks.
            _RefreshPaginaAgrupar();
        }
    }
}
