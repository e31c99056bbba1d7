/*
 * Drives the mapping, method-card, preview and preference parts of the mechanical-equipment tag
 * page inside Revit. It lists families whose first symbol is in the Mechanical Equipment category.
 * It reads piping system type names or pipe type names from the document and builds one combo per
 * key and direction in SENTIDOS, stored in _cmbDisc under "key|direction". Selecting a family
 * fills every combo and the preview type combo with that family's types, and each combo change
 * recomputes TiposPorDisciplina. Method cards toggle names per prefix in _metodosSelecionados,
 * which SalvarMetodos writes to preferencias.cfg along with the clutter level and conditions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias.TagEquipMec;

public partial class TagEquipMecPage : ITagPage
{
    /// <summary>
    /// Appends to the list box the names of families in _familias whose first symbol belongs to
    /// OST_MechanicalEquipment. The list is not cleared first.
    /// </summary>
    private void _PreencherListaFamilias()
    {
        if (_lstFamilias == null) return;

        // Tag de equipamento mecanico: familias com categoria Equipamento Mecanico
        foreach (FamiliaInfo info in _familias)
        {
            // A family without a first symbol cannot be classified by category, so it is left out.
            if (info.PrimeiroSimboloId == null) continue;
            FamilySymbol fs = _doc.GetElement(info.PrimeiroSimboloId) as FamilySymbol;
            // The category id is compared as a long against the built-in enum value; a missing
            // symbol or a symbol without a category counts as not mechanical.
            bool ehEquipMec = fs?.Category != null &&
                              fs.Category.Id.ValorId() == (long)BuiltInCategory.OST_MechanicalEquipment;
            if (ehEquipMec)
                _lstFamilias.Items.Add(info.Nome);
        }
    }

    /// <summary>
    /// Fills the two key sources for _ConstruirCombosMapeamento: the names of every
    /// PipingSystemType and every PipeType in the document, each sorted alphabetically. An
    /// exception while collecting either list leaves that list empty, and the mapping then shows
    /// its "nothing found" text instead of failing.
    /// </summary>
    private void _ColetarSistemasEFamilias()
    {
        try
        {
            _sistemasProjeto = new FilteredElementCollector(_doc)
                .OfClass(typeof(PipingSystemType))
                .Cast<PipingSystemType>()
                .Select(s => s.Name)
                .OrderBy(n => n)
                .ToList();
        }
        catch { _sistemasProjeto = new List<string>(); }

        try
        {
            _familiasTuboProjeto = new FilteredElementCollector(_doc)
                .OfClass(typeof(PipeType))
                .Cast<PipeType>()
                .Select(t => t.Name)
                .OrderBy(n => n)
                .ToList();
        }
        catch { _familiasTuboProjeto = new List<string>(); }
    }

    /// <summary>
    /// Rebuilds the mapping panel from scratch for the current organisation mode. _cmbDisc is
    /// cleared so only combos for the active mode's keys remain. Each key gets a heading, a
    /// one-pixel separator and one disabled combo per direction; the combos stay disabled until
    /// _RefreshMapeamento fills them for a selected family.
    /// </summary>
    private void _ConstruirCombosMapeamento()
    {
        if (_stackMapeamento == null) return;
        _stackMapeamento.Children.Clear();
        _cmbDisc.Clear();

        // System mode keys the mapping by piping system names, otherwise by pipe type names.
        List<string> chaves = _orgModoSistema ? _sistemasProjeto : _familiasTuboProjeto;
        string label = _orgModoSistema
            ? "Mapeamento: Sistema -> Tipo da Familia"
            : "Mapeamento: Familia de Tubo -> Tipo da Familia";
        _stackMapeamento.Children.Add(LayoutHelper.MakeSectionLabel(label));

        // With no keys, only the label and a hint are shown and _cmbDisc stays empty, so
        // _RefreshMapeamento has no combos to fill.
        if (chaves.Count == 0)
        {
            _stackMapeamento.Children.Add(new TextBlock
            {
                Text = _orgModoSistema
                    ? "Nenhum sistema de tubulacao encontrado no projeto."
                    : "Nenhuma familia de tubulacao encontrada no projeto.",
                FontSize = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 8, 0, 0)
            });
            return;
        }

        foreach (string chave in chaves)
        {
            _stackMapeamento.Children.Add(new TextBlock
            {
                Text = chave,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 10, 0, 2)
            });
            _stackMapeamento.Children.Add(new Border
            {
                Height = 1,
                Background = ArtemisTheme.BordaBrush,
                Margin = new Thickness(0, 0, 0, 4)
            });

            foreach (string sentido in SENTIDOS)
            {
                // The dictionary key joins the row key and the direction with a pipe, so key K and
                // direction D give "K|D".
                string key = chave + "|" + sentido;
                StackPanel sp = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(16, 3, 0, 0)
                };
                sp.Children.Add(new TextBlock
                {
                    Text = sentido,
                    Width = 60,
                    FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 8, 0)
                });
                ComboBox cmb = new ComboBox
                {
                    Width = 250,
                    IsEnabled = false,
                    FontSize = 11
                };
                _cmbDisc[key] = cmb;
                // Any selection change, including the programmatic reset to index 0 in
                // _RefreshMapeamento, recomputes TiposPorDisciplina through _RefreshPrevia.
                cmb.SelectionChanged += (s, e) => _RefreshPrevia();
                sp.Children.Add(cmb);
                _stackMapeamento.Children.Add(sp);
            }
        }

        _stackMapeamento.Children.Add(LayoutHelper.MakeDica(
            "Selecione 'Nenhum' para ignorar um sentido.\n" +
            "Cada sistema/familia pode ter tipos diferentes " +
            "para Sobe, Passa e Desce."));
    }

    // ── Methods ──────────────────────────────────────────────────────────────
    private void _PreencherCardsMetodo(StackPanel? stack, string prefixo)
    {
        if (stack == null) return;
        // The set for a prefix is created on first use, so the lookup below and the click handler
        // can index it directly.
        if (!_metodosSelecionados.ContainsKey(prefixo))
            _metodosSelecionados[prefixo] = new HashSet<string>();

        (string Nome, string Icone, string Desc, string CorAcento)[] metodos = new[]
        {
            ("Coluna", "⇓",  "Tags uma abaixo da outra em ordem vertical.",   "#3A6FCC"),
            ("Linha",  "⇒",  "Tags uma ao lado da outra, alinhadas acima.",    "#2A8A50"),
            ("Split",  "⇌",  "Duas colunas, uma em cada lado do grupo.",      "#C07010"),
            ("Cascata","⇣⇣", "Compacta, alternando altura e distancia.",      "#8040A0"),
            ("Escalonado","↗","Escada diagonal compacta.",                     "#5A8A50"),
        };

        // The stack is rebuilt in full on every call; a card click calls back into this method, so
        // every card is redrawn after each toggle. Each of the five tuples carries the name stored
        // in the selection set, an icon, a description and a hex accent colour.
        stack.Children.Clear();
        foreach ((string nome, string icone, string desc, string corAcento) in metodos)
        {
            bool selected = _metodosSelecionados[prefixo].Contains(nome);

            // A selected card gets a 2-pixel border in its accent colour and a highlighted
            // background that depends on the dark theme; an unselected card keeps the normal card
            // brushes and a 1-pixel border.
            Border card = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12, 10, 12, 10),
                Background = selected
                    ? (ArtemisTheme.IsEscuro
                        ? ArtemisTheme.NavAtivoFundoBrush
                        : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF3FF")))
                    : ArtemisTheme.FundoCardBrush,
                BorderBrush = selected
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento))
                    : ArtemisTheme.BordaBrush,
                BorderThickness = selected ? new Thickness(2) : new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Cursor = Cursors.Hand
            };

            // Three columns: a 52-pixel icon badge, text taking the remaining width, and a
            // 28-pixel check box.
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

            // icone badge
            Border badge = new Border
            {
                Width = 40, Height = 40,
                CornerRadius = new CornerRadius(8),
                Background = selected
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento))
                    : (ArtemisTheme.IsEscuro ? ArtemisTheme.BordaBrush : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EAF4"))),
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = new TextBlock
            {
                Text = icone,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = selected ? Brushes.White : ArtemisTheme.TextoCorpoBrush
            };
            Grid.SetColumn(badge, 0);
            g.Children.Add(badge);

            // texto
            StackPanel textSP = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) };
            textSP.Children.Add(new TextBlock
            {
                Text = nome,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                Foreground = selected
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento))
                    : ArtemisTheme.TextoTituloBrush
            });
            textSP.Children.Add(new TextBlock
            {
                Text = desc,
                FontSize = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(textSP, 1);
            g.Children.Add(textSP);

            // checkbox visual
            Border checkBox = new Border
            {
                Width = 22, Height = 22,
                CornerRadius = new CornerRadius(4),
                Background = selected
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento))
                    : Brushes.Transparent,
                BorderBrush = selected
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(corAcento))
                    : ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(2),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The check mark is always created and only collapsed when unselected, so the box
            // keeps the same size in both states.
            checkBox.Child = new TextBlock
            {
                Text = "✓",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = selected ? Visibility.Visible : Visibility.Collapsed
            };
            Grid.SetColumn(checkBox, 2);
            g.Children.Add(checkBox);

            card.Child = g;

            string captNome = nome;
            string captPrefixo = prefixo;
            StackPanel captStack = stack;
            // A click adds the name to the prefix's set or removes it, then redraws this stack.
            // Nothing is saved until SalvarMetodos runs.
            card.MouseLeftButtonDown += (ss, ee) =>
            {
                HashSet<string> cur = _metodosSelecionados[captPrefixo];
                if (cur.Contains(captNome)) cur.Remove(captNome);
                else cur.Add(captNome);
                _PreencherCardsMetodo(captStack, captPrefixo);
            };

            stack.Children.Add(card);
        }
    }

    /// <summary>
    /// For a known prefix the live set from _metodosSelecionados is returned, so changes a caller
    /// makes to it change the page's selection. An unknown prefix gets a new empty set that is not
    /// stored.
    /// </summary>
    public HashSet<string> GetMetodosSelecionados(string prefixo)
    {
        return _metodosSelecionados.ContainsKey(prefixo)
            ? _metodosSelecionados[prefixo]
            : new HashSet<string>();
    }

    /// <summary>
    /// Switches the mapping between keys by piping system and keys by pipe family and restyles the
    /// two toggle buttons. If either button is missing, nothing changes, not even the mode. Both
    /// buttons must have a TextBlock as Child, or the casts below throw.
    /// </summary>
    private void _SetOrganizacao(bool porSistema)
    {
        if (_btnOrgSistema == null || _btnOrgFamilia == null) return;
        _orgModoSistema = porSistema;
        Brush activeBrush = ArtemisTheme.BotaoPrimarioBrush;
        SolidColorBrush inactiveText = (SolidColorBrush)ArtemisTheme.NavTextoBrush;
        if (porSistema)
        {
            _btnOrgSistema.Background = activeBrush;
            ((TextBlock)_btnOrgSistema.Child).Foreground = Brushes.White;
            _btnOrgFamilia.Background = Brushes.Transparent;
            ((TextBlock)_btnOrgFamilia.Child).Foreground = inactiveText;
        }
        else
        {
            _btnOrgFamilia.Background = activeBrush;
            ((TextBlock)_btnOrgFamilia.Child).Foreground = Brushes.White;
            _btnOrgSistema.Background = Brushes.Transparent;
            ((TextBlock)_btnOrgSistema.Child).Foreground = inactiveText;
        }
        // The combos must be rebuilt for the new keys before _RefreshMapeamento fills them; the
        // other order would fill the old combos and leave the new ones empty and disabled.
        _ConstruirCombosMapeamento();
        _RefreshMapeamento();
    }

    /// <summary>
    /// Resets all four view buttons and collapses their panels, then highlights the button and
    /// shows the panel matching metodo. An unrecognised name leaves every button plain and every
    /// panel hidden.
    /// </summary>
    private void _TrocarMetodo(string metodo)
    {
        Border?[] methodBtns = { _btnPlantaBaixa, _btnCorte, _btnElevacao, _btnVista3D };
        foreach (Border? b in methodBtns)
        {
            if (b == null) continue;
            b.Background = Brushes.Transparent;
            b.BorderBrush = Brushes.Transparent;
            if (b.Child is TextBlock t) t.Foreground = ArtemisTheme.NavTextoBrush;
        }

        if (_stackPlantaBaixa != null) _stackPlantaBaixa.Visibility = Visibility.Collapsed;
        if (_stackCorte != null) _stackCorte.Visibility = Visibility.Collapsed;
        if (_stackElevacao != null) _stackElevacao.Visibility = Visibility.Collapsed;
        if (_stackVista3D != null) _stackVista3D.Visibility = Visibility.Collapsed;

        Border? activeBtn = null;
        StackPanel? activeStack = null;
        switch (metodo)
        {
            case "PlantaBaixa": activeBtn = _btnPlantaBaixa; activeStack = _stackPlantaBaixa; break;
            case "Corte": activeBtn = _btnCorte; activeStack = _stackCorte; break;
            case "Elevacao": activeBtn = _btnElevacao; activeStack = _stackElevacao; break;
            case "Vista3D": activeBtn = _btnVista3D; activeStack = _stackVista3D; break;
        }

        if (activeBtn != null)
        {
            activeBtn.Background = ArtemisTheme.TabAtivoFundoBrush;
            activeBtn.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
            if (activeBtn.Child is TextBlock t) t.Foreground = ArtemisTheme.TextoTituloBrush;
        }
        if (activeStack != null) activeStack.Visibility = Visibility.Visible;
    }

    // ── Property change ──────────────────────────────────────────────────────
    private void _OnPreviewTipoChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Needs both a selected family and a selected type; otherwise nothing is persisted or
        // previewed.
        if (_famSelecionada == null || _cmbPreviewTipo?.SelectedItem == null) return;
        string nomeTipo = _cmbPreviewTipo.SelectedItem.ToString()!;

        // Persiste a escolha atual como tipo padrao (com guarda de carga inicial).
        if (!_suppressTipoPersist)
        {
            // "-- Nenhum --" is stored as an empty string, which _RefreshMapeamento treats as no
            // saved type and maps back to index 0.
            string stored = nomeTipo == "-- Nenhum --" ? "" : nomeTipo;
            _tipoSalvoCfg = stored;
            _SalvarTipoPadrao(stored);
        }

        // The chosen type is persisted before this check, so it is saved even when the page has no
        // preview image.
        if (_imgPreview == null) return;

        // With no type chosen, the preview uses the family's first symbol.
        if (nomeTipo == "-- Nenhum --")
        {
            _PedirPreviaDoRevit(_famSelecionada.PrimeiroSimboloId);
            return;
        }

        try
        {
            // Searches the family's symbols for the first whose SYMBOL_NAME_PARAM equals the combo
            // text and requests its preview.
            FamilySymbol? primeiro = _doc.GetElement(_famSelecionada.PrimeiroSimboloId) as FamilySymbol;
            if (primeiro?.Family != null)
            {
                foreach (ElementId symId in primeiro.Family.GetFamilySymbolIds())
                {
                    FamilySymbol? fs = _doc.GetElement(symId) as FamilySymbol;
                    if (fs == null) continue;
                    string? sName = fs.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                    if (sName != nomeTipo) continue;
                    _PedirPreviaDoRevit(symId);
                    return;
                }
            }
        }
        catch { }
        // Reached when no symbol name matches or the lookup throws; the preview request is
        // cancelled with a reason text.
        PreviaMotor.CancelarNaJanela(_imgPreview, "TagEquipMec: tipo nao encontrado");
    }

    /// <summary>
    /// Gera a previa pelo Revit (bitmap nativo) e recarrega o Image desta janela.
    /// </summary>
    private void _PedirPreviaDoRevit(ElementId simboloId)
    {
        // Enquanto o botao Editar esta aberto, o Document dele segue vivo; nao pode ter transacao paralela.
        if (Actions.EditarFamiliaAction.EmCurso)
        {
            DiagAba.Linha("   previa TagEquipMec: pedido PULADO - dentro do botao Editar (o documento dele fica aberto)");
            return;
        }
        // Closes any family document this page kept open for an earlier preview before requesting
        // a new one. Both fields are passed by ref so the helper can update them.
        EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
        // The callback checks _imgPreview again before it assigns the bitmap that Revit produced.
        PreviaMotor.PedirDoRevit("TagEquipMec", _imgPreview, _doc, simboloId, false, img =>
        {
            if (_imgPreview == null) return;
            _imgPreview.Source = img;
        });
    }

    // ── Mapping & Preview ────────────────────────────────────────────────────
    private void _RefreshMapeamento()
    {
        // The empty-state labels and the content panels are always shown or hidden in opposite
        // states, depending on whether a family is selected.
        bool tem = _famSelecionada != null;
        if (_lblPreviewVazio != null) _lblPreviewVazio.Visibility = tem ? Visibility.Collapsed : Visibility.Visible;
        if (_panelPreviewTag != null) _panelPreviewTag.Visibility = tem ? Visibility.Visible : Visibility.Collapsed;
        if (_lblMapeamentoVazio != null) _lblMapeamentoVazio.Visibility = tem ? Visibility.Collapsed : Visibility.Visible;
        if (_panelMapeamento != null) _panelMapeamento.Visibility = tem ? Visibility.Visible : Visibility.Collapsed;

        // With no family, the headers go back to their default texts and any pending preview is
        // cancelled.
        if (!tem)
        {
            if (_lblInfo != null) _lblInfo.Text = "Nenhuma família selecionada.";
            if (_lblMapeamentoHeader != null) _lblMapeamentoHeader.Text = "Mapeamento de Disciplinas";
            PreviaMotor.CancelarNaJanela(_imgPreview, "TagEquipMec: nenhuma familia selecionada");
            return;
        }

        if (_imgPreview != null && _lblTagNome != null && _lblTagTipo != null)
        {
            // The old bitmap is cleared so the previous family's image is not shown while a new
            // preview is requested.
            _imgPreview.Source = null;
            _lblTagNome.Text = _famSelecionada!.Nome;
            _lblTagTipo.Text = $"Tipos disponiveis: {_famSelecionada.Tipos.Count}";

            if (_cmbPreviewTipo != null)
            {
                // The flag tells _OnPreviewTipoChanged not to save the selection made while the
                // combo is being refilled. The finally block resets it even if refilling throws.
                _suppressTipoPersist = true;
                try
                {
                    _cmbPreviewTipo.Items.Clear();
                    _cmbPreviewTipo.Items.Add("-- Nenhum --");
                    foreach (string tn in _famSelecionada.Tipos) _cmbPreviewTipo.Items.Add(tn);
                    // The search starts at 1 to skip "-- Nenhum --". For example, a saved "B" with
                    // items [-- Nenhum --, A, B] selects index 2; a saved name not among the types
                    // keeps index 0.
                    int selIdx = 0;
                    if (!string.IsNullOrEmpty(_tipoSalvoCfg))
                    {
                        for (int ti = 1; ti < _cmbPreviewTipo.Items.Count; ti++)
                        {
                            if (_cmbPreviewTipo.Items[ti]?.ToString() != _tipoSalvoCfg) continue;
                            selIdx = ti;
                            break;
                        }
                    }
                    _cmbPreviewTipo.SelectedIndex = selIdx;
                }
                finally
                {
                    _suppressTipoPersist = false;
                }
            }
        }

        if (_lblMapeamentoHeader != null)
            _lblMapeamentoHeader.Text = "Mapeamento: " + _famSelecionada!.Nome;

        if (_lblInfo != null)
            _lblInfo.Text = $"{_famSelecionada!.Nome}\n" +
                            $"{_famSelecionada.Tipos.Count} tipo(s) disponivel(is).";

        // Every mapping combo gets "-- Nenhum --" plus all of the family's types, is reset to
        // index 0 and enabled, so earlier choices are dropped. Each index reset raises
        // SelectionChanged and so runs _RefreshPrevia.
        List<string> tipos = _famSelecionada!.Tipos;
        foreach (KeyValuePair<string, ComboBox> kv in _cmbDisc!)
        {
            ComboBox cmb = kv.Value;
            cmb.Items.Clear();
            cmb.Items.Add("-- Nenhum --");
            foreach (string tname in tipos) cmb.Items.Add(tname);
            cmb.SelectedIndex = 0;
            cmb.IsEnabled = true;
        }
    }

    /// <summary>
    /// Recomputes TiposPorDisciplina from every combo key and its combo, but only while a family is
    /// selected; otherwise the last value is kept.
    /// </summary>
    private void _RefreshPrevia()
    {
        if (_famSelecionada != null)
        {
            TiposPorDisciplina = ColetarMapeamentoAction.Execute(_cmbDisc!.Keys.ToArray(), _cmbDisc);
        }
    }

    // ── Utility ──────────────────────────────────────────────────────────────
    private static T? _FindName<T>(DependencyObject parent, string name) where T : FrameworkElement
    {
        // Thin entry point for _FindInTree.
        return _FindInTree<T>(parent, name);
    }

    /// <summary>
    /// Depth-first search of the WPF logical tree. Each child's type and Name are checked before
    /// its own children are searched, so the first match in document order is returned. Null comes
    /// back when the parent is null or nothing matches. Elements that exist only in templates or
    /// the visual tree are not found.
    /// </summary>
    private static T? _FindInTree<T>(DependencyObject? parent, string name) where T : FrameworkElement
    {
        if (parent == null) return null;
        foreach (object child in LogicalTreeHelper.GetChildren(parent))
        {
            if (child is T fe && fe.Name == name) return fe;
            if (child is DependencyObject dep)
            {
                T? found = _FindInTree<T>(dep, name);
                if (found != null) return found;
            }
        }
        return null;
    }

    // ── Config ───────────────────────────────────────────────────────────────
    public void SalvarMetodos()
    {
        // The preferences file sits at ApplicationData\Artemis\preferencias.cfg and also holds
        // lines this page does not own.
        string caminho = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "preferencias.cfg");

        const string _chaveVisual = "poluicao_equipmec";
        List<string> linhasCfg = new List<string>();
        // Every line except those owned by this page is kept. This page's keys are written again
        // below, so other settings survive a save and this page's old values do not remain
        // alongside the new ones.
        if (File.Exists(caminho))
            foreach (string linha in CfgTexto.LerLinhas(caminho))
                if (!linha.StartsWith("metodo_equip_mec_")
                    && !linha.StartsWith(_chaveVisual + "=")
                    && !linha.StartsWith("equipmec_condicao="))
                    linhasCfg.Add(linha);

        foreach (KeyValuePair<string, HashSet<string>> kvp in _metodosSelecionados)
        {
            // For example, prefix P with Coluna and Linha selected gives
            // "metodo_equip_mec_P=Coluna,Linha", in HashSet enumeration order. An empty set still
            // writes "metodo_equip_mec_P=".
            string chave = "metodo_equip_mec_" + kvp.Key;
            string valor = string.Join(",", kvp.Value);
            linhasCfg.Add(chave + "=" + valor);
        }

        linhasCfg.Add(_chaveVisual + "=" + _poluicaoVisual.ToString());

        // Each condition goes on its own line under the same key, so this key can repeat in the
        // file.
        if (_condicoes != null)
        {
            foreach (CondicaoPeca c in _condicoes)
                linhasCfg.Add("equipmec_condicao=" + c.Serializar());
        }

        // Creates the Artemis folder on first save so that writing the file can succeed.
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        CfgTexto.GravarLinhas(caminho, linhasCfg);
    }

    // ── Slider de poluição visual ─────────────────────────────────────────────

    private void _CarregarPoluicao()
    {
        // Reads only the first poluicao_equipmec line and clamps its value to 0..100, so 150
        // becomes 100. A value that does not parse stops the scan and keeps the current
        // _poluicaoVisual. If the file is missing, nothing changes.
        string caminho = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Artemis", "preferencias.cfg");
        if (!File.Exists(caminho)) return;
        const string chave = "poluicao_equipmec=";
        foreach (string l in CfgTexto.LerLinhas(caminho))
        {
            if (!l.StartsWith(chave)) continue;
            int v;
            if (!int.TryParse(l.Substring(chave.Length).Trim(), out v)) break;
            _poluicaoVisual = Math.Max(0, Math.Min(100, v));
            return;
        }
    }

    /// <summary>
    /// Shows the level as a percentage and colours the badge on a two-segment gradient: green at 0,
    /// orange at 50, red at 100.
    /// </summary>
    private void _AtualizarBadgePoluicao()
    {
        if (_lblPoluicaoValor != null) _lblPoluicaoValor.Text = _poluicaoVisual.ToString() + "%";

        if (_badgePoluicao == null) return;
        // Verde (0) → Amarelo (50) → Vermelho (100)
        Color cor;
        if (_poluicaoVisual <= 50)
        {
            // First half: 25 gives t = 0.5 between (56,142,60) and (245,127,23), which truncates
            // to (150,134,41).
            double t = _poluicaoVisual / 50.0;
            cor = _LerpColor(Color.FromRgb(56, 142, 60), Color.FromRgb(245, 127, 23), t);
        }
        else
        {
            // Second half: 75 gives t = 0.5 between (245,127,23) and (198,40,40), which truncates
            // to (221,83,31).
            double t = (_poluicaoVisual - 50) / 50.0;
            cor = _LerpColor(Color.FromRgb(245, 127, 23), Color.FromRgb(198, 40, 40), t);
        }
        _badgePoluicao.Background = new SolidColorBrush(cor);
    }

    /// <summary>
    /// Blends each RGB channel linearly with t clamped to 0..1. The byte cast drops the fractional
    /// part, so 150.5 becomes 150.
    /// </summary>
    private static Color _LerpColor(Color a, Color b, double t)
    {
        t = Math.Max(0, Math.Min(1, t));
        return Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t));
    }
}
