/*
 * Builds the pipe fitting tag mapping screen. The left list shows only families whose first symbol
 * serves pipe fitting tags. _ColetarSistemasEFamilias must run before _ConstruirCombosMapeamento,
 * because the combo builder reads the sorted piping system and pipe type names it stores. For each
 * of those names the builder makes a row with a family override combo, a type combo and a naming
 * prefix box, and stores the controls in three dictionaries keyed by that name. The helpers find a
 * row through those dictionaries: changing the override refills the type list and fills in a type
 * and prefix chosen from keyword tables. The method cards toggle names in a set kept per prefix
 * and then redraw themselves, and _SetOrganizacao switches modes and rebuilds the panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.Actions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, Artemis.FrontEnd.Preferencias.IParteRestauravel
    {
        // Preenche a listBox esquerda apenas com as famílias que servem para
        // tags de conexão de tubo.
        void _PreencherListaFamilias()
        {
            // Returns with nothing added when the list control has not been created yet. Only the
            // family name is added, so later lookups match families by name, not by object.
            if (_lstFamilias == null) return;
            foreach (FamiliaInfo familia in _familias)
            {
                // A family with no first symbol is skipped. If the element is not a FamilySymbol,
                // the 'as' cast gives null and that null is passed on to ServeNaAba.
                if (familia.PrimeiroSimboloId == null) continue;
                var sym = _doc.GetElement(familia.PrimeiroSimboloId) as FamilySymbol;
                // Keeps only families that ServeNaAba accepts for the OST_PipeFittingTags
                // category.
                if (!TagMulticategoriaRevit.ServeNaAba(sym, BuiltInCategory.OST_PipeFittingTags)) continue;
                _lstFamilias.Items.Add(familia.Nome);
            }
        }

        // Coleta os Sistemas de Tubulação (PipingSystemType) e os Tipos de Tubo (PipeType)
        // do projeto — são eles os pais de cada conexão de tubo.
        void _ColetarSistemasEFamilias()
        {
            // Each query has its own try, so a failure in one leaves the other list intact. On
            // failure the list becomes empty rather than null, which _ConstruirCombosMapeamento
            // needs because it reads Count on whichever list is active.
            try
            {
                // Names are sorted with the default string comparer, so the mapping rows appear
                // alphabetically.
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
        /// Rebuilds the whole mapping panel from scratch for the current mode, discarding every
        /// earlier row and every choice made in it.
        /// </summary>
        void _ConstruirCombosMapeamento()
        {
            if (_stackMapeamento == null) return;
            // The three dictionaries are cleared together with the visible children, so no key
            // keeps pointing at a control that is no longer on screen.
            _stackMapeamento.Children.Clear();
            _cmbDisc.Clear();
            _cmbFamOverride.Clear();
            _txtNomenclatura.Clear();

            // The mode flag picks the source: piping system names when true, pipe type names when
            // false. The chosen names become the row keys.
            var itens = _orgModoSistema ? _sistemasProjeto : _familiasTuboProjeto;
            string titulo = _orgModoSistema
                ? "Mapeamento: Sistema -> Tipo da Família"
                : "Mapeamento: Família de Tubo -> Tipo da Família";

            _stackMapeamento.Children.Add(LayoutHelper.MakeSectionLabel(titulo));

            // With no items, a single italic notice is shown and the method stops. The
            // dictionaries stay empty, so _RepopularTipo and _TiposParaChave find no key for any
            // item.
            if (itens.Count == 0)
            {
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text       = _orgModoSistema
                                    ? "Nenhum sistema de tubulação encontrado no projeto."
                                    : "Nenhuma família de tubulação encontrada no projeto.",
                    FontSize   = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontStyle  = FontStyles.Italic,
                    Margin     = new Thickness(0, 8, 0, 0)
                });
                return;
            }

            // Lista de famílias de tubo disponíveis para override (filtra categoria correta)
            var famsDisponiveis = (_familias ?? new List<FamiliaInfo>())
                .Where(f => f.PrimeiroSimboloId != null)
                .Where(f =>
                {
                    // A lookup that throws drops that family from the override choices instead of
                    // aborting the whole build.
                    try
                    {
                        var sym = _doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol;
                        return TagMulticategoriaRevit.ServeNaAba(sym, BuiltInCategory.OST_PipeFittingTags);
                    }
                    catch { return false; }
                })
                .Select(f => f.Nome)
                .OrderBy(n => n)
                .ToList();

            // Each item gets a title, a separator line and three rows: family override, type and
            // naming prefix.
            foreach (string item in itens)
            {
                // The item name is the key in all three dictionaries. If two items had the same
                // name, the later row's controls would replace the earlier ones under that key.
                string chaveItem = item;

                // Label do item (sistema ou família de tubo)
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text         = item,
                    FontSize     = FONTE_COMBO_TAM,
                    FontWeight   = FontWeights.SemiBold,
                    Foreground   = ArtemisTheme.TextoTituloBrush,
                    Margin       = new Thickness(0, 10, 0, 2)
                });

                _stackMapeamento.Children.Add(new Border
                {
                    Height     = 1,
                    Background = ArtemisTheme.BordaBrush,
                    Margin     = new Thickness(0, 0, 0, 4)
                });

                // Row 1: Override de família (ComboBox com "-- Padrão --" + outras FamiliaInfo)
                var rowFam = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 3, 0, 0) };
                rowFam.Children.Add(new TextBlock
                {
                    Text              = "Família",
                    Width             = 60,
                    FontSize          = 11,
                    Foreground        = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin            = new Thickness(0, 0, 8, 0)
                });

                var cmbFamOverride = new ComboBox { Width = 250, FontSize = 11 };
                // _SEM_OVERRIDE sits at index 0 and means "use the family selected in the left
                // list", which _TiposParaChave checks for by value.
                cmbFamOverride.Items.Add(_SEM_OVERRIDE);
                foreach (string nomeFam in famsDisponiveis) cmbFamOverride.Items.Add(nomeFam);
                // The index is set before the SelectionChanged handler is attached further down,
                // so building the row does not trigger a refill or a preview refresh.
                cmbFamOverride.SelectedIndex = 0;
                _cmbFamOverride[chaveItem] = cmbFamOverride;
                rowFam.Children.Add(cmbFamOverride);
                _stackMapeamento.Children.Add(rowFam);

                // Row 2: Combo de Tipo (populado dinamicamente com base na família override)
                var rowDisc = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 3, 0, 0) };
                rowDisc.Children.Add(new TextBlock
                {
                    Text              = "Tipo",
                    Width             = 60,
                    FontSize          = 11,
                    Foreground        = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin            = new Thickness(0, 0, 8, 0)
                });

                // The type combo starts empty and disabled. It only gets items, and is only
                // enabled, when _RepopularTipo runs for this key.
                var combo = new ComboBox { Width = 250, IsEnabled = false, FontSize = 11 };
                _cmbDisc[chaveItem] = combo;
                // Any change of type, including those made by code in _RepopularTipo, refreshes
                // the preview.
                combo.SelectionChanged += (s, e) => _RefreshPrevia();
                rowDisc.Children.Add(combo);
                _stackMapeamento.Children.Add(rowDisc);

                // Row 3: Nomenclatura
                var rowNom = new Grid { Margin = new Thickness(16, 3, 16, 4) };
                // Three columns: a fixed 95-wide label, an 8-wide gap, and the rest for the
                // bordered box.
                rowNom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                rowNom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                rowNom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lblNom = new TextBlock
                {
                    Text              = "Nomenclatura",
                    FontSize          = 11,
                    Foreground        = ArtemisTheme.TextoDicaBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(lblNom, 0);
                rowNom.Children.Add(lblNom);

                var txtNom = new TextBox
                {
                    FontSize        = 11,
                    Padding         = new Thickness(6, 3, 6, 3),
                    BorderThickness = new Thickness(0),
                    Background      = Brushes.Transparent,
                    Foreground      = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoCorpoHex),
                    CaretBrush      = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoTituloHex),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Tag             = chaveItem,
                    ToolTip         = "Letra do prefixo usada ao nomear cada conexão. Ex: 'E' gera E01, E02..."
                };
                _txtNomenclatura[chaveItem] = txtNom;

                var nomBorder = new Border
                {
                    BorderBrush     = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.BordaHex),
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(6),
                    Background      = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.InputFundoHex),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width           = 120,
                    Child           = txtNom
                };
                Grid.SetColumn(nomBorder, 2);
                rowNom.Children.Add(nomBorder);
                _stackMapeamento.Children.Add(rowNom);

                // Combo de override de família → repopula tipos e atualiza preview
                string chaveLocal = chaveItem;
                // The lambda captures this row's key. Changing the override refills the types with
                // autoFill on, so a matching type and an empty prefix get suggestions, and then
                // the preview is refreshed.
                cmbFamOverride.SelectionChanged += (s, e) =>
                {
                    _RepopularTipo(chaveLocal, autoFill: true);
                    _RefreshPrevia();
                };
            }

            // Hint text explaining the defaults and the automatic suggestions.
            _stackMapeamento.Children.Add(LayoutHelper.MakeDica(
                "Por padrão cada item usa a família selecionada na lista à esquerda.\n" +
                "Selecione uma 'Família' diferente para trocar a família de um sistema/tubulação específico.\n" +
                "'Nomenclatura' é o prefixo curto que aparece no detalhamento (ex.: AF, ESG, AQ).\n" +
                "O 'Tipo' e a 'Nomenclatura' são sugeridos automaticamente pelo nome — ajuste se necessário."));
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        // Preenche o combo "Tipo" para uma chave com os tipos da família ativa (override ou primária).
        // "-- Nenhum --" é a primeira opção = não altera o tipo. Quando autoFill=true,
        // tenta selecionar o tipo cujo nome bate com a disciplina inferida do item.
        void _RepopularTipo(string chave, bool autoFill)
        {
            // A key with no type combo, for example after a rebuild for the other mode, makes this
            // a no-op.
            if (!_cmbDisc.TryGetValue(chave, out ComboBox combo)) return;
            // The list can be null when there is no override and no primary family; then only "--
            // Nenhum --" is listed.
            var tipos = _TiposParaChave(chave);
            // The current choice is read before Items.Clear, which drops the selection, so it can
            // be restored afterwards.
            string sel = combo.SelectedItem?.ToString();

            combo.Items.Clear();
            combo.Items.Add("-- Nenhum --");
            if (tipos != null) foreach (var t in tipos) combo.Items.Add(t);
            // The combo is enabled only when the active family has at least one type; an empty or
            // null list leaves it disabled.
            combo.IsEnabled = tipos != null && tipos.Count > 0;

            // Tenta restaurar seleção anterior
            if (!string.IsNullOrEmpty(sel) && sel != "-- Nenhum --")
            {
                // If the old choice still exists in the new list it is reselected and the method
                // returns. Automatic mapping and the prefix suggestion are then skipped, so a
                // user's still-valid choice is never overwritten.
                for (int i = 0; i < combo.Items.Count; i++)
                {
                    if (combo.Items[i]?.ToString() == sel) { combo.SelectedIndex = i; return; }
                }
            }
            // Otherwise the combo falls back to "-- Nenhum --", meaning the tag type is left
            // unchanged.
            combo.SelectedIndex = 0;

            if (autoFill && tipos != null && tipos.Count > 0)
            {
                // The item name drives the match. Example: with types ["A"] and no keyword hit,
                // the single-type rule returns "A". With ["A","B"] and no hit, the result is null
                // and the selection stays at index 0.
                string matched = _AutoMapearTipo(chave, tipos);
                if (!string.IsNullOrEmpty(matched))
                {
                    for (int i = 0; i < combo.Items.Count; i++)
                    {
                        if (combo.Items[i]?.ToString() == matched) { combo.SelectedIndex = i; break; }
                    }
                }
            }

            // Idem para nomenclatura: sugerir prefixo apenas se ainda está vazio
            if (autoFill && _txtNomenclatura.TryGetValue(chave, out TextBox txtNom))
            {
                // A prefix is suggested only while the box is blank or whitespace, so text the
                // user typed survives later override changes.
                if (string.IsNullOrWhiteSpace(txtNom.Text))
                {
                    // The suggestion comes from the item name and falls back to "G" when no
                    // keyword matches.
                    string prefixo = _SugerirPrefixoNomenclatura(chave);
                    if (!string.IsNullOrEmpty(prefixo)) txtNom.Text = prefixo;
                }
            }
        }

        // Filtra a listBox esquerda de Família de Tubo pelo texto digitado.
        void _FiltrarLista(string filtro)
        {
            // Needs both the list control and the family data; otherwise nothing changes.
            if (_lstFamilias == null || _familias == null) return;
            // The selection is read before the items are cleared, so it can be reselected if it
            // still passes the filter.
            string atualSel = _lstFamilias.SelectedItem?.ToString();

            _lstFamilias.Items.Clear();
            // A null filter becomes "", and the text is trimmed and lowercased. An empty filter
            // therefore lists every eligible family.
            string f = (filtro ?? "").Trim().ToLowerInvariant();
            foreach (FamiliaInfo familia in _familias)
            {
                if (familia.PrimeiroSimboloId == null) continue;
                FamilySymbol sym = null;
                // A failed lookup leaves sym null and hands it to ServeNaAba, instead of stopping
                // the whole filter.
                try { sym = _doc.GetElement(familia.PrimeiroSimboloId) as FamilySymbol; } catch {}
                if (!TagMulticategoriaRevit.ServeNaAba(sym, BuiltInCategory.OST_PipeFittingTags)) continue;
                // Case-insensitive substring match. Example: a filter of " TAG " becomes "tag" and
                // matches any family name containing "Tag".
                if (!string.IsNullOrEmpty(f) && !(familia.Nome ?? "").ToLowerInvariant().Contains(f)) continue;
                _lstFamilias.Items.Add(familia.Nome);
            }

            // The earlier choice is reselected only if it is still listed. If it was filtered out,
            // the list is left with no selection.
            if (!string.IsNullOrEmpty(atualSel))
            {
                for (int i = 0; i < _lstFamilias.Items.Count; i++)
                {
                    if (_lstFamilias.Items[i]?.ToString() == atualSel) { _lstFamilias.SelectedIndex = i; return; }
                }
            }
        }

        // Devolve a lista de tipos disponíveis para uma chave: família override se selecionada, senão primária.
        List<string> _TiposParaChave(string chave)
        {
            // A real override choice (anything but _SEM_OVERRIDE) is looked up as the first
            // FamiliaInfo with exactly that name. A match with null Tipos yields an empty list,
            // which disables the type combo.
            if (_cmbFamOverride.TryGetValue(chave, out ComboBox cmbFam))
            {
                string sel = cmbFam.SelectedItem?.ToString();
                if (!string.IsNullOrEmpty(sel) && sel != _SEM_OVERRIDE)
                {
                    var f = _familias?.FirstOrDefault(x => x.Nome == sel);
                    if (f != null) return f.Tipos ?? new List<string>();
                }
            }
            // Otherwise the types of the primary family are returned. The result is null when no
            // family is selected or that family has no type list.
            return _famSelecionada?.Tipos;
        }

        // ── Helpers de auto-mapeamento ────────────────────────────────────
        static string _InferirDisciplina(string texto)
        {
            // The text is lowercased and Contains is case-sensitive, so only lowercase keys can
            // match. Entries are checked in table order and the first key found wins, so earlier
            // entries take precedence.
            string t = (texto ?? "").ToLowerInvariant();
            foreach (var par in _classificadorItem)
            {
                foreach (string key in par.Keys)
                {
                    if (t.Contains(key)) return par.Disc;
                }
            }
            // Null, empty or unmatched text is treated as "Agua Fria".
            return "Agua Fria";
        }

        // Sugere um prefixo curto de nomenclatura com base no nome do item.
        // Retorna "G" como fallback se nada bater.
        static string _SugerirPrefixoNomenclatura(string texto)
        {
            // Padding with spaces lets a key written with surrounding spaces match a standalone
            // word even at the very start or end of the name. The first matching entry in table
            // order wins.
            string t = " " + (texto ?? "").ToLowerInvariant() + " ";
            foreach (var m in _sugestaoNomenclatura)
            {
                foreach (string key in m.Keys)
                {
                    if (t.Contains(key)) return m.Prefixo;
                }
            }
            return "G";
        }

        // Tenta achar entre `tipos` o primeiro que contenha keyword da disciplina.
        // 1) própria disciplina do item; 2) "Generica"; 3) "Agua Fria" (fallback comum); 4) único tipo.
        static string _AutoMapearTipo(string chaveItem, IReadOnlyList<string> tipos)
        {
            // With no types there is nothing to choose, so the result is null.
            if (tipos == null || tipos.Count == 0) return null;
            string disc = _InferirDisciplina(chaveItem);

            // Looks up the keywords for a discipline, returning null if it has no entry. Types are
            // scanned in list order, and the first type whose lowercased name contains any keyword
            // is returned, so list order outweighs keyword order.
            string _Tentar(string d)
            {
                if (!_keywordsNoTipo.TryGetValue(d, out var keys)) return null;
                foreach (string tipo in tipos)
                {
                    string tt = (tipo ?? "").ToLowerInvariant();
                    foreach (string k in keys)
                        if (tt.Contains(k)) return tipo;
                }
                return null;
            }

            // The cascade tries the item's own discipline first, then "Generica", then "Agua
            // Fria". The checks on disc skip a discipline that was already tried.
            string hit = _Tentar(disc);
            if (hit != null) return hit;
            if (disc != "Generica")
            {
                hit = _Tentar("Generica");
                if (hit != null) return hit;
            }
            if (disc != "Agua Fria")
            {
                hit = _Tentar("Agua Fria");
                if (hit != null) return hit;
            }
            // As a last resort, a family with exactly one type maps to it. With two or more types
            // and no keyword hit, the result is null.
            return tipos.Count == 1 ? tipos[0] : null;
        }

        // ── Cards de método ───────────────────────────────────────────────────

        void _PreencherCardsMetodo(StackPanel stack, string prefixo)
        {
            if (stack == null) return;
            // The set for this prefix is created on first use, so the lookups below and in the
            // click handler always find an entry.
            if (!_metodosSelecionados.ContainsKey(prefixo))
                _metodosSelecionados[prefixo] = new HashSet<string>();

            // Five fixed methods. Nome is the value stored in the selection set and returned by
            // GetMetodosSelecionados.
            var metodos = new[]
            {
                (Nome: "Coluna",     Icone: "⇓",  Desc: "Tags uma abaixo da outra em ordem vertical.",    CorAcento: "#3A6FCC"),
                (Nome: "Linha",      Icone: "⇒",  Desc: "Tags uma ao lado da outra, alinhadas acima.",    CorAcento: "#2A8A50"),
                (Nome: "Split",      Icone: "⇌",  Desc: "Duas colunas, uma em cada lado do grupo.",       CorAcento: "#C07010"),
                (Nome: "Cascata",    Icone: "⇣⇣", Desc: "Compacta, alternando altura e distância.",       CorAcento: "#8040A0"),
                (Nome: "Escalonado", Icone: "↗",  Desc: "Escada diagonal compacta.",                      CorAcento: "#5A8A50"),
            };

            // The cards are rebuilt in full on every call, so their look always follows the
            // current contents of the set.
            stack.Children.Clear();

            foreach (var m in metodos)
            {
                // This single flag drives every selected-state style: background, accent border,
                // icon color, title color and check mark.
                bool sel = _metodosSelecionados[prefixo].Contains(m.Nome);

                var card = new Border
                {
                    Margin          = new Thickness(0, 0, 0, 8),
                    Padding         = new Thickness(FONTE_COMBO_TAM, 10, FONTE_COMBO_TAM, 10),
                    Background      = sel
                        ? (ArtemisTheme.IsEscuro ? ArtemisTheme.NavAtivoFundoBrush : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF3FF")))
                        : ArtemisTheme.FundoCardBrush,
                    BorderBrush     = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness = sel ? new Thickness(2) : new Thickness(1),
                    CornerRadius    = new CornerRadius(6),
                    Cursor          = Cursors.Hand
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(52) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

                var iconBg = new Border
                {
                    Width               = 40,
                    Height              = 40,
                    CornerRadius        = new CornerRadius(8),
                    Background          = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : (ArtemisTheme.IsEscuro ? ArtemisTheme.BordaBrush : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EAF4"))),
                    VerticalAlignment   = VerticalAlignment.Center
                };
                iconBg.Child = new TextBlock
                {
                    Text                = m.Icone,
                    FontSize            = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                    Foreground          = sel ? Brushes.White : ArtemisTheme.TextoCorpoBrush
                };
                Grid.SetColumn(iconBg, 0);
                grid.Children.Add(iconBg);

                var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 6, 0) };
                text.Children.Add(new TextBlock
                {
                    Text       = m.Nome,
                    FontWeight = FontWeights.SemiBold,
                    FontSize   = FONTE_COMBO_TAM,
                    Foreground = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.TextoTituloBrush
                });
                text.Children.Add(new TextBlock
                {
                    Text         = m.Desc,
                    FontSize     = 10,
                    Foreground   = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin       = new Thickness(0, 2, 0, 0)
                });
                Grid.SetColumn(text, 1);
                grid.Children.Add(text);

                var checkBg = new Border
                {
                    Width               = 22,
                    Height              = 22,
                    CornerRadius        = new CornerRadius(4),
                    Background          = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : Brushes.Transparent,
                    BorderBrush         = sel
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(m.CorAcento))
                        : ArtemisTheme.BordaBrush,
                    BorderThickness     = new Thickness(2),
                    VerticalAlignment   = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var checkLabel = new TextBlock
                {
                    Text                = "✓",
                    FontSize            = 13,
                    FontWeight          = FontWeights.Bold,
                    Foreground          = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                    Visibility          = sel ? Visibility.Visible : Visibility.Hidden
                };
                checkBg.Child = checkLabel;
                Grid.SetColumn(checkBg, 2);
                grid.Children.Add(checkBg);

                card.Child = grid;

                // The method name, prefix and stack are copied into locals so that each card's
                // handler keeps its own values.
                string captNome = m.Nome;
                string captPrefixo = prefixo;
                StackPanel captStack = stack;
                // A click toggles the name in the set, so several methods can be selected at once.
                // The whole stack is then redrawn, replacing the clicked card.
                card.MouseLeftButtonDown += (ss, ee) =>
                {
                    var selecao = _metodosSelecionados[captPrefixo];
                    if (selecao.Contains(captNome)) selecao.Remove(captNome);
                    else selecao.Add(captNome);
                    _PreencherCardsMetodo(captStack, captPrefixo);
                };

                stack.Children.Add(card);
            }
        }

        // Expõe os métodos selecionados de um prefixo para uso externo
        public HashSet<string> GetMetodosSelecionados(string prefixo)
        {
            // Returns the live set when one exists, so changes a caller makes alter the page's
            // state. An unknown prefix gets a new empty set that is not stored.
            return _metodosSelecionados.TryGetValue(prefixo, out var s) ? s : new HashSet<string>();
        }

        void _SetOrganizacao(bool porSistema)
        {
            // The guard runs before the flag is set, so the mode stays unchanged when the buttons
            // do not exist yet.
            if (_btnOrgSistema == null || _btnOrgFamilia == null) return;
            _orgModoSistema = porSistema;

            var ativo    = ArtemisTheme.BotaoPrimarioBrush;
            var inativo  = ArtemisTheme.NavTextoBrush;
            var fundoNeutro = System.Windows.Media.Brushes.Transparent;

            if (porSistema)
            {
                // Each button's Child must be a TextBlock; the cast throws otherwise. The active
                // button gets the primary brush with white text, the other a transparent
                // background.
                _btnOrgSistema.Background = ativo;
                ((TextBlock)_btnOrgSistema.Child).Foreground = System.Windows.Media.Brushes.White;
                _btnOrgFamilia.Background = fundoNeutro;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = inativo;
            }
            else
            {
                _btnOrgFamilia.Background = ativo;
                ((TextBlock)_btnOrgFamilia.Child).Foreground = System.Windows.Media.Brushes.White;
                _btnOrgSistema.Background = fundoNeutro;
                ((TextBlock)_btnOrgSistema.Child).Foreground = inativo;
            }

            // The panel is rebuilt first, dropping the previous mode's rows and dictionary
            // entries, and only then is _RefreshMapeamento called.
            _ConstruirCombosMapeamento();
            _RefreshMapeamento();
        }
    }
}
