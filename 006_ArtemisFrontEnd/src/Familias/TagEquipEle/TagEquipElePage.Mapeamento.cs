/*
 * Builds the WPF content of the electrical-equipment tag page from a Revit document. It lists
 * families whose first symbol is in one fixed category, collects piping system type and pipe type
 * names, and builds mapping rows with one combo per item and direction, stored in _cmbDisc under
 * the key "item|direction". It also draws toggleable method cards whose choices live in
 * _metodosSelecionados per prefix, switches the organization mode and the visible method panel,
 * and asks PreviaMotor for type previews. _ColetarSistemasEFamilias has to run before
 * _ConstruirCombosMapeamento, because the latter reads the lists it fills; _orgModoSistema decides
 * which of the two lists is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Familias.TagEquipEle
{
    /// <summary>
    /// Pagina Tag Equip Ele: tags para elementos eletricos.
    /// </summary>
    public partial class TagEquipElePage : ITagPage
    {
        /// <summary>
        /// Appends the name of each family whose first symbol belongs to the category with the id
        /// held in idCategoriaEles; the list is not cleared first, so each call adds more entries.
        /// </summary>
        private void _PreencherListaFamilias()
        {
            // Returns while the list control has not been created yet, so no document lookups
            // happen.
            if (_lstFamilias == null) return;
            const long idCategoriaEles = -2005003;
            foreach (var f in _familias)
            {
                // Filtra pela categoria das familias desta pagina
                if (f.PrimeiroSimboloId == null) continue;
                // The family's first symbol is the only element checked, so the family's category
                // is taken from that symbol.
                var symbol = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                // Skips symbols that are missing, are not FamilySymbol, or have no category,
                // before the id comparison could dereference null.
                if (symbol?.Category?.Id == null) continue;
                // ElementIdCompat.ValorId turns the category id into a number so it can be
                // compared with the long constant.
                if (ElementIdCompat.ValorId(symbol.Category.Id) != idCategoriaEles) continue;
                _lstFamilias.Items.Add(f.Nome);
            }
        }

        /// <summary>
        /// Fills _sistemasProjeto with the names of every PipingSystemType and _familiasTuboProjeto
        /// with the names of every PipeType, both sorted by the default string comparer.
        /// </summary>
        private void _ColetarSistemasEFamilias()
        {
            // Each collection has its own try, so a failure in one leaves only that list empty and
            // the other still filled; both fields end up non-null either way.
            try {
                _sistemasProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType))
                    .Cast<Autodesk.Revit.DB.Plumbing.PipingSystemType>()
                    .Select(s => s.Name).OrderBy(n => n).ToList();
            } catch { _sistemasProjeto = new System.Collections.Generic.List<string>(); }

            try {
                _familiasTuboProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipeType))
                    .Cast<Autodesk.Revit.DB.Plumbing.PipeType>()
                    .Select(t => t.Name).OrderBy(n => n).ToList();
            } catch { _familiasTuboProjeto = new System.Collections.Generic.List<string>(); }
        }

        /// <summary>
        /// Rebuilds the mapping panel from scratch for the current organization mode. Each name
        /// gets a header, a separator and one row per entry of SENTIDOS, holding a label and a
        /// combo. Combos are created empty and disabled here; nothing in this method fills or
        /// enables them.
        /// </summary>
        private void _ConstruirCombosMapeamento()
        {
            // Without the panel nothing is built and _cmbDisc is left untouched.
            if (_stackMapeamento == null) return;
            _stackMapeamento.Children.Clear();
            // Clearing the dictionary together with the panel keeps _cmbDisc holding only combos
            // that are on screen; otherwise combos from the previous mode would linger.
            _cmbDisc.Clear();

            // True selects system names, false selects pipe type names.
            var lista = _orgModoSistema ? _sistemasProjeto : _familiasTuboProjeto;
            string secaoLabel = _orgModoSistema ? "Mapeamento: Sistema -> Tipo da Familia" : "Mapeamento: Familia de Tubo -> Tipo da Familia";
            _stackMapeamento.Children.Add(LayoutHelper.MakeSectionLabel(secaoLabel));

            // An empty list shows an italic hint and returns, leaving _cmbDisc empty.
            if (lista.Count == 0)
            {
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text = _orgModoSistema
                        ? "Nenhum sistema de tubulacao encontrado no projeto."
                        : "Nenhuma familia de tubulacao encontrada no projeto.",
                    FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush,
                    FontStyle = FontStyles.Italic, Margin = new Thickness(0, 8, 0, 0)
                });
                return;
            }

            foreach (string item in lista)
            {
                // Cabecalho do item (Sistema ou Familia de Tubo)
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text = item,
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new Thickness(0, 10, 0, 2)
                });

                // Linha separadora
                _stackMapeamento.Children.Add(new Border
                {
                    Height = 1, Background = ArtemisTheme.BordaBrush,
                    Margin = new Thickness(0, 0, 0, 4)
                });

                foreach (var sentido in SENTIDOS)
                {
                    // Example: item "Agua Fria" with direction "Sobe" gives the key "Agua
                    // Fria|Sobe".
                    string prefixo = item + "|" + sentido;

                    var row = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(16, 3, 0, 0)
                    };
                    row.Children.Add(new TextBlock
                    {
                        Text = sentido, Width = 60, FontSize = 11,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0)
                    });

                    var cmb = new ComboBox { Width = 250, IsEnabled = false, FontSize = 11 };
                    // Indexer assignment means a repeated key replaces the earlier combo in the
                    // dictionary, while both rows stay on screen.
                    _cmbDisc[prefixo] = cmb;  // chave composta: "Sistema|Sentido"
                    // Every selection change in any mapping combo triggers a preview refresh.
                    cmb.SelectionChanged += (s, e) => _RefreshPrevia();
                    row.Children.Add(cmb);
                    _stackMapeamento.Children.Add(row);
                }
            }

            // The closing tip is added only when there is at least one item.
            _stackMapeamento.Children.Add(LayoutHelper.MakeDica(
                "Selecione 'Nenhum' para ignorar um sentido.\n" +
                "Cada sistema/familia pode ter tipos diferentes para Sobe, Passa e Desce."));
        }

        // ── Tab Metodologia: preenche cards de checkbox ───────────

        private void _PreencherCardsMetodo(StackPanel stack, string prefixo)
        {
            // Redraws the five method cards in the given stack for one prefix; a click toggles
            // that method in the prefix's set and redraws. A null stack returns before the
            // prefix's set is created.
            if (stack == null) return;

            // Garante que o HashSet existe para este prefixo
            if (!_metodosSelecionados.ContainsKey(prefixo))
                _metodosSelecionados[prefixo] = new System.Collections.Generic.HashSet<string>();

            // Nome is the value stored in the selection set; Icone, Desc and CorAcento are
            // display-only, and CorAcento is a hex color parsed by ColorConverter.
            var metodos = new[] {
                (Nome: "Coluna",      Icone: "⇓", Desc: "Tags uma abaixo da outra em ordem vertical.",   CorAcento: "#3A6FCC"),
                (Nome: "Linha",       Icone: "⇒", Desc: "Tags uma ao lado da outra, alinhadas acima.",  CorAcento: "#2A8A50"),
                (Nome: "Split",       Icone: "⇌", Desc: "Duas colunas, uma em cada lado do grupo.", CorAcento: "#C07010"),
                (Nome: "Cascata",     Icone: "⇣⇣",Desc: "Compacta, alternando altura e distancia.", CorAcento: "#8040A0"),
                (Nome: "Escalonado",  Icone: "↗", Desc: "Escada diagonal compacta.", CorAcento: "#5A8A50"),
            };

            // Clearing first makes each call a full replace, which the click handler relies on
            // when it calls this method again.
            stack.Children.Clear();
            foreach (var m in metodos)
            {
                // sel drives every color, thickness and visibility choice for this card below.
                bool sel = _metodosSelecionados[prefixo].Contains(m.Nome);

                // A selected card gets a 2px border in the method's accent color and a background
                // that depends on ArtemisTheme.IsEscuro; an unselected card uses the theme card
                // and border brushes.
                var card = new System.Windows.Controls.Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(12, 10, 12, 10),
                    Background = sel
                        ? (ArtemisTheme.IsEscuro
                            ? ArtemisTheme.NavAtivoFundoBrush
                            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF3FF")))
                        : ArtemisTheme.FundoCardBrush,
                    BorderBrush = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness = sel ? new Thickness(2) : new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Cursor = Cursors.Hand
                };

                // Three columns: 52px for the icon, the remaining width for the texts, 28px for
                // the check box.
                var grid = new System.Windows.Controls.Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Coluna do check
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                // Icone
                var icBorder = new System.Windows.Controls.Border
                {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(8),
                    Background = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : (ArtemisTheme.IsEscuro
                            ? ArtemisTheme.BordaBrush
                            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EAF4"))),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The icon glyph turns white on the accent background when selected.
                icBorder.Child = new TextBlock
                {
                    Text = m.Icone, FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = sel ? Brushes.White : ArtemisTheme.TextoCorpoBrush
                };
                System.Windows.Controls.Grid.SetColumn(icBorder, 0);
                grid.Children.Add(icBorder);

                // Textos
                var textStack = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 6, 0)
                };
                textStack.Children.Add(new TextBlock
                {
                    Text = m.Nome, FontWeight = FontWeights.SemiBold, FontSize = 12,
                    Foreground = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.TextoTituloBrush
                });
                // The description wraps because the middle column is star-sized and can be narrow.
                textStack.Children.Add(new TextBlock
                {
                    Text = m.Desc, FontSize = 10,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                System.Windows.Controls.Grid.SetColumn(textStack, 1);
                grid.Children.Add(textStack);

                // Caixa de selecao (checkbox visual)
                var checkBox = new System.Windows.Controls.Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(4),
                    Background = sel
                        ? (Brush)new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : Brushes.Transparent,
                    BorderBrush = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(2),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                // Icone de check dentro da caixa quando marcado
                var checkMark = new TextBlock
                {
                    Text = "✓", FontSize = 13, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = sel ? Visibility.Visible : Visibility.Collapsed
                };
                // The check box is a styled Border and not a CheckBox control; the tick's
                // visibility alone shows the state.
                checkBox.Child = checkMark;
                System.Windows.Controls.Grid.SetColumn(checkBox, 2);
                grid.Children.Add(checkBox);

                card.Child = grid;

                // Valores capturados pelo closure
                var captNome = m.Nome;
                // These locals are what the click handler uses, bound to this card's method,
                // prefix and stack.
                var captPrefixo = prefixo;
                var captStack = stack;
                card.MouseLeftButtonDown += (ss, ee) =>
                {
                    // The set is read when the click happens, so the toggle always acts on the
                    // current state; clicking twice restores it.
                    var set = _metodosSelecionados[captPrefixo];
                    if (set.Contains(captNome)) set.Remove(captNome);
                    else set.Add(captNome);
                    // Recria os cards para refletir o novo estado
                    _PreencherCardsMetodo(captStack, captPrefixo);
                };

                stack.Children.Add(card);
            }
        }

        /// <summary>
        /// Returns the stored set for a prefix, which is the same instance the cards change. For an
        /// unknown prefix it returns a new empty set that is not stored, so changes to it are lost.
        /// </summary>
        public HashSet<string> GetMetodosSelecionados(string prefixo)
        {
            return _metodosSelecionados.ContainsKey(prefixo)
                ? _metodosSelecionados[prefixo]
                : new HashSet<string>();
        }

        // ── Organizacao por Sistema / Por Familia ─────────────────
        private void _SetOrganizacao(bool porSistema)
        {
            // If either button is missing, the mode is not changed and nothing is rebuilt.
            if (_btnOrgSistema == null || _btnOrgFamilia == null) return;

            // The field is set before the rebuild, because _ConstruirCombosMapeamento reads it to
            // pick the list.
            _orgModoSistema = porSistema;

            // The active button gets the secondary accent background and the on-accent text brush;
            // the other is reset to border and body brushes. Both casts assume each button's Child
            // is a TextBlock.
            if (porSistema)
            {
                _btnOrgSistema.Background = ArtemisTheme.AccentSecundarioBrush;
                ((TextBlock)_btnOrgSistema.Child).Foreground = ArtemisTheme.TextoSobreAcentoBrush;
                _btnOrgFamilia.Background = ArtemisTheme.BordaBrush;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = ArtemisTheme.TextoCorpoBrush;
            }
            else
            {
                _btnOrgFamilia.Background = ArtemisTheme.AccentSecundarioBrush;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = ArtemisTheme.TextoSobreAcentoBrush;
                _btnOrgSistema.Background = ArtemisTheme.BordaBrush;
                ((TextBlock)_btnOrgSistema.Child).Foreground = ArtemisTheme.TextoCorpoBrush;
            }

            // The combos are rebuilt first, so _RefreshMapeamento then finds the new mode's combos
            // in _cmbDisc.
            _ConstruirCombosMapeamento();
            _RefreshMapeamento();
        }

        // ── Navegacao do Menu Metodologias ────────────────────────
        private void _TrocarMetodo(string metodo)
        {
            // Desmarca todos os botoes e esconde todos os paineis de conteudo
            foreach (var btn in new[] { _btnPlantaBaixa, _btnCorte, _btnElevacao, _btnVista3D })
            {
                // Buttons not yet built are skipped, so a partial layout does not throw.
                if (btn == null) continue;
                btn.Background   = Brushes.Transparent;
                btn.BorderBrush  = Brushes.Transparent;
                if (btn.Child is TextBlock tb) tb.Foreground = ArtemisTheme.NavTextoBrush;
            }
            // All four panels are hidden first, so at most one is shown after the switch below.
            if (_stackPlantaBaixa != null) _stackPlantaBaixa.Visibility = Visibility.Collapsed;
            if (_stackCorte       != null) _stackCorte.Visibility       = Visibility.Collapsed;
            if (_stackElevacao    != null) _stackElevacao.Visibility    = Visibility.Collapsed;
            if (_stackVista3D     != null) _stackVista3D.Visibility     = Visibility.Collapsed;

            // Destaca o botao selecionado
            Border ativo = null; StackPanel stackAtivo = null;
            // An unrecognized name leaves every button unhighlighted and every panel hidden.
            switch (metodo)
            {
                case "PlantaBaixa": ativo = _btnPlantaBaixa; stackAtivo = _stackPlantaBaixa; break;
                case "Corte":       ativo = _btnCorte;       stackAtivo = _stackCorte;       break;
                case "Elevacao":    ativo = _btnElevacao;    stackAtivo = _stackElevacao;    break;
                case "Vista3D":     ativo = _btnVista3D;     stackAtivo = _stackVista3D;     break;
            }
            if (ativo != null)
            {
                ativo.Background  = ArtemisTheme.TabAtivoFundoBrush;
                ativo.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                if (ativo.Child is TextBlock tb) tb.Foreground = ArtemisTheme.TextoTituloBrush;
            }
            // The panel is shown even if its button is null, and the reverse also holds.
            if (stackAtivo != null) stackAtivo.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handles a change of the preview type combo: it saves the user's choice, then requests a
        /// preview for the chosen type, or for the family's first symbol when "-- Nenhum --" is
        /// picked.
        /// </summary>
        private void _OnPreviewTipoChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing happens without a selected family and a selected item.
            if (_famSelecionada == null || _cmbPreviewTipo?.SelectedItem == null) return;
            string nomeTipo = _cmbPreviewTipo.SelectedItem.ToString();

            // Persiste a escolha do tipo de previa no JSON da pagina (so a selecao real do usuario,
            // nao as mudancas disparadas pela sincronizacao programatica do combo)
            if (!_suppressTipoPersist)
            {
                // "-- Nenhum --" is saved as an empty string; any other type name is saved as
                // shown.
                string valueStr = nomeTipo == "-- Nenhum --" ? "" : nomeTipo;
                _tipoSalvoCfg = valueStr;
                _SalvarTipoPadrao(valueStr);
            }

            // Saving happens before this check, so the choice is kept even when there is no image
            // control.
            if (_imgPreview == null) return;

            // No specific type means the preview uses the family's first symbol.
            if (nomeTipo == "-- Nenhum --")
            {
                _PedirPreviaDoRevit(_famSelecionada.PrimeiroSimboloId);
                return;
            }

            // Looks through all types of the first symbol's family and requests a preview for the
            // first one whose SYMBOL_NAME_PARAM equals the selected name.
            try
            {
                // A missing or non-FamilySymbol element skips the search and falls through to the
                // cancel below.
                var refSymbol = _doc.GetElement(_famSelecionada.PrimeiroSimboloId) as FamilySymbol;
                if (refSymbol?.Family != null)
                {
                    foreach (var eid in refSymbol.Family.GetFamilySymbolIds())
                    {
                        var symbol = _doc.GetElement(eid) as FamilySymbol;
                        if (symbol == null) continue;
                        var nomeParam = symbol.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsString();
                        if (nomeParam != nomeTipo) continue;
                        _PedirPreviaDoRevit(eid);
                        return;
                    }
                }
            }
            catch { }

            // Reached when no type matched or the lookup threw; the preview is canceled with a
            // message instead of showing the previous image.
            PreviaMotor.CancelarNaJanela(_imgPreview, "TagEquipEle: tipo nao encontrado");
        }

        /// <summary>
        /// Requests a preview of one symbol. It does nothing while a family edit is in progress,
        /// and otherwise closes any family document left open by Editar before asking PreviaMotor.
        /// </summary>
        private void _PedirPreviaDoRevit(ElementId simboloId)
        {
            // Dentro do botao Editar o documento da familia fica aberto:
            // nao pede uma nova previa nesse meio tempo.
            if (EditarFamiliaAction.EmCurso)
            {
                // Only logs and returns, so the request is dropped and not queued.
                DiagAba.Linha("   previa TagEquipEle: pedido PULADO - dentro do botao Editar (o documento dele fica aberto)");
                return;
            }

            // Fecha arquivo temporario do "Editar Familia" (se houver) e pede a previa ao motor.
            EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
            // The callback checks _imgPreview again when it runs, so a control released in the
            // meantime is not written to.
            PreviaMotor.PedirDoRevit("TagEquipEle", _imgPreview, _doc, simboloId, false,
                img => { if (_imgPreview != null) _imgPreview.Source = img; });
        }

        // ── Condicoes ─────────────────────────────────────────────
        private void _RefreshCondicoes()
        {
            // Without the panel nothing is drawn.
            if (_stackCondicoes == null) return;
            // The list is redrawn from scratch on each call, so the card order follows _condicoes.
            _stackCondicoes.Children.Clear();

            // An empty condition list shows a gray explanatory text instead of cards.
            if (_condicoes.Count == 0)
            {
                _stackCondicoes.Children.Add(new TextBlock
                {
                    Text = "Nenhuma condicao cadastrada. Clique em \"Adicionar\" para criar regras de selecao automatica de tag.",
                    FontSize = 11,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 4, 4, 4)
                });
                // Returns so that no cards are built for the empty list.
                return;
            }

            // ToList(): snapshot defensivo - remover/inserir na lista de origem
            // durante a iteracao (botoes subir/descer/deletar/adicionar) nao quebra o foreach.
            foreach (var cond in _condicoes.ToList())
            {
                // Each condition's card is built by _CriarCardCondicao in list order.
                _stackCondicoes.Children.Add(_CriarCardCondicao(cond));
            }
        }
    }
}
