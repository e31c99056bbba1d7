/*
 * Drives the family list, the per-entry mapping combos and the condition cards of a tag page,
 * working on Revit document data. The family list keeps only families whose first symbol is in
 * CategoriaTagEquipamento, and the filter rebuilds it from _familias on every keystroke.
 * _ColetarSistemasEFamilias must run before _ConstruirCombosMapeamento, which reads the two name
 * lists it fills and registers one combo per entry and direction in _cmbDisc, each refreshing the
 * preview when its selection changes. Condition cards read and change the shared _condicoes list
 * and call _RefreshCondicoes to redraw after each edit or delete. _ObterValoresParametro supplies
 * autocomplete values sampled from document elements.
 */
using Artemis.Acesso;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    public partial class TagEquipHidrPage : ITagPage
    {
        /// <summary>
        /// Category ids are kept as raw integers cast to BuiltInCategory; the family filters cast
        /// this one to long to compare it with the value from ValorId().
        /// </summary>
        private const BuiltInCategory CategoriaTagEquipamento = (BuiltInCategory)(-2005009);
        /// <summary>
        /// Category whose placed elements are sampled by _ObterValoresParametro for autocomplete
        /// values.
        /// </summary>
        private const BuiltInCategory CategoriaConsultaValores = (BuiltInCategory)(-2008234);

        // -----------------------------------------------------------------
        // Inicializacao do tab
        // -----------------------------------------------------------------

        private void _PreencherListaFamilias()
        {
            // Returns quietly when the list control has not been built yet.
            if (_lstFamilias == null) return;
            foreach (var f in _familias)
            {
                // A family without a first symbol has no category to test, so it is left out of
                // the list.
                if (f.PrimeiroSimboloId == null) continue;
                // The pattern match rejects a null or non-symbol element, and a null category or
                // id makes the comparison false, so such families are skipped.
                if (_doc.GetElement(f.PrimeiroSimboloId) is FamilySymbol s &&
                    s.Category?.Id?.ValorId() == (long)CategoriaTagEquipamento)
                {
                    // Items are appended without clearing the list first, so this is meant for the
                    // initial fill; _FiltrarListaFamilias clears before it refills.
                    _lstFamilias.Items.Add(f.Nome);
                }
            }
        }

        // -----------------------------------------------------------------
        // Filtro em tempo real da lista de familias
        // -----------------------------------------------------------------

        private void _FiltrarListaFamilias(string busca)
        {
            if (_lstFamilias == null) return;
            // The list is rebuilt from _familias on each call rather than narrowed, so deleting
            // characters from the search brings entries back.
            _lstFamilias.Items.Clear();
            // A null, empty or whitespace-only search shows every family that passes the category
            // test.
            bool vazia = string.IsNullOrWhiteSpace(busca);
            foreach (var f in _familias)
            {
                if (f.PrimeiroSimboloId == null) continue;
                if (!(_doc.GetElement(f.PrimeiroSimboloId) is FamilySymbol s)) continue;
                // Repeats the category rule of _PreencherListaFamilias so a search can never
                // surface families of other categories.
                if (s.Category?.Id?.ValorId() != (long)CategoriaTagEquipamento) continue;
                // Case-insensitive substring match: a search of "tag" matches a family named
                // "Minha TAG 01".
                if (vazia || f.Nome.IndexOf(busca, StringComparison.OrdinalIgnoreCase) >= 0)
                    _lstFamilias.Items.Add(f.Nome);
            }
        }

        // -----------------------------------------------------------------
        // Coleta sistemas de tubulacao e familias de tubo do projeto
        // -----------------------------------------------------------------

        private void _ColetarSistemasEFamilias()
        {
            try
            {
                // Names of the piping system types in the document, sorted with the default string
                // comparer.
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
                // Same collection for pipe types, used when the mapping is organised by pipe
                // family instead of by system.
                _familiasTuboProjeto = new FilteredElementCollector(_doc)
                    .OfClass(typeof(PipeType))
                    .Cast<PipeType>()
                    .Select(t => t.Name)
                    .OrderBy(n => n)
                    .ToList();
            }
            catch { _familiasTuboProjeto = new List<string>(); }
        }

        // -----------------------------------------------------------------
        // Constroi os combos de mapeamento por sistema/familia-tubo
        // -----------------------------------------------------------------

        private void _ConstruirCombosMapeamento()
        {
            // Returns quietly when the mapping panel does not exist yet.
            if (_stackMapeamento == null) return;
            _stackMapeamento.Children.Clear();
            // The dictionary is cleared together with the panel so it only ever holds the combos
            // currently on screen.
            _cmbDisc.Clear();

            // _orgModoSistema picks which of the two collected name lists drives the rows and the
            // section title.
            var opcoes = _orgModoSistema ? _sistemasProjeto : _familiasTuboProjeto;
            var titulo = _orgModoSistema
                ? "Mapeamento: Sistema -> Tipo da Familia"
                : "Mapeamento: Familia de Tubo -> Tipo da Familia";

            _stackMapeamento.Children.Add(LayoutHelper.MakeSectionLabel(titulo));

            // With no entries, a hint replaces the rows and _cmbDisc stays empty.
            if (opcoes.Count == 0)
            {
                _stackMapeamento.Children.Add(new TextBlock
                {
                    Text = _orgModoSistema
                        ? "Nenhum sistema de tubulacao encontrado no projeto."
                        : "Nenhuma familia de tubulacao encontrada no projeto.",
                    FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    FontStyle = FontStyles.Italic,
                    Margin = new Thickness(0, 8, 0, 0),
                });
                return;
            }

            foreach (var entrada in opcoes)
            {
                // Cabecalho da entrada (sistema ou familia de tubo)
                var hdr = new TextBlock
                {
                    Text = entrada,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.TextoTituloBrush,
                    Margin = new Thickness(0, 10, 0, 2),
                };
                _stackMapeamento.Children.Add(hdr);
                _stackMapeamento.Children.Add(new Border
                {
                    Height = 1,
                    Background = ArtemisTheme.BordaBrush,
                    Margin = new Thickness(0, 0, 0, 4),
                });

                // One row per direction in SENTIDOS under each entry, so N entries and three
                // directions give 3N combos.
                foreach (var sentido in SENTIDOS)
                {
                    // Key joins entry and direction, e.g. entry "X" and direction "Sobe" give
                    // "X|Sobe"; the indexer below overwrites any combo already stored under the
                    // same key.
                    var chave = entrada + "|" + sentido;  // referencia interna, nao exibida
                    var sp = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Margin = new Thickness(16, 3, 0, 0),
                    };
                    sp.Children.Add(new TextBlock
                    {
                        Text = sentido,
                        Width = 60,
                        FontSize = 11,
                        Foreground = ArtemisTheme.TextoDicaBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0),
                    });
                    // Each combo starts disabled and with no items.
                    var cmb = new ComboBox { Width = 250, IsEnabled = false, FontSize = 11 };
                    _cmbDisc[chave] = cmb;
                    // Any selection change, including a programmatic one, triggers a preview
                    // refresh.
                    cmb.SelectionChanged += (s, e) => _RefreshPrevia();
                    sp.Children.Add(cmb);
                    _stackMapeamento.Children.Add(sp);
                }
            }

            _stackMapeamento.Children.Add(LayoutHelper.MakeDica(
                "Selecione 'Nenhum' para ignorar um sentido.\n" +
                "Cada sistema/familia pode ter tipos diferentes para Sobe, Passa e Desce."));
        }

        // -----------------------------------------------------------------
        // Alterna entre aba Mapeamento e Condicoes
        // -----------------------------------------------------------------

        private void _SetTabCondicoes(bool cond, Grid headerCondicoes)
        {
            // Both tab borders are required; if either is missing nothing changes, not even panel
            // visibility.
            if (_tabBtnMapeamento == null || _tabBtnCondicoes == null) return;

            // Brushes are created on every call, so the tab colours are fixed and do not follow
            // ArtemisTheme.
            var brBlue = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E50A0"));
            var brDim  = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280"));
            var brTransp = Brushes.Transparent;

            // Active tab gets a blue underline border and blue text, the inactive one a
            // transparent border and gray text; only TextBlocks placed directly in a StackPanel
            // child are recoloured.
            void StyleTab(Border b, bool active)
            {
                if (b == null) return;
                b.BorderBrush = active ? brBlue : brTransp;
                if (b.Child is StackPanel sp)
                    foreach (UIElement ch in sp.Children)
                        if (ch is TextBlock tb)
                            tb.Foreground = active ? brBlue : brDim;
            }

            // Exactly one of the two tabs is styled active, chosen by cond.
            StyleTab(_tabBtnMapeamento, !cond);
            StyleTab(_tabBtnCondicoes,   cond);

            if (_panelMapeamentoSub != null)
                _panelMapeamentoSub.Visibility = cond ? Visibility.Collapsed : Visibility.Visible;
            if (_panelCondicoes != null)
                _panelCondicoes.Visibility = cond ? Visibility.Visible : Visibility.Collapsed;

            // The caller passes the conditions header in, and it is shown only while the
            // conditions tab is active.
            if (headerCondicoes != null)
                headerCondicoes.Visibility = cond ? Visibility.Visible : Visibility.Collapsed;
        }

        // -----------------------------------------------------------------
        // Reconstroi os cards de condicoes
        // -----------------------------------------------------------------

        private void _RefreshCondicoes()
        {
            if (_stackCondicoes == null) return;
            // Cards are rebuilt from scratch on every call, so each card's handlers always refer
            // to the current list contents.
            _stackCondicoes.Children.Clear();

            // An empty list shows a prompt instead of cards and returns.
            if (_condicoes.Count == 0)
            {
                _stackCondicoes.Children.Add(new TextBlock
                {
                    Text = "Nenhuma condicao cadastrada. Clique em \"Adicionar\" para criar regras de selecao automatica de tag.",
                    FontSize = 11,
                    Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280")),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(4, 4, 4, 4),
                });
                return;
            }

            // Iterates a copy of _condicoes while building the cards.
            foreach (var cond in _condicoes.ToList())
                _stackCondicoes.Children.Add(_CriarCardCondicao(cond));
        }

        // -----------------------------------------------------------------
        // Cria o card visual de uma condicao
        // -----------------------------------------------------------------

        private UIElement _CriarCardCondicao(CondicaoPeca cond)
        {
            // Card layout: name, tag family and a rule summary on the left, with Edit and Delete
            // buttons on the right.
            var card = new Border
            {
                Margin          = new Thickness(0, 3, 0, 3),
                Padding         = new Thickness(10, 8, 10, 8),
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
            };

            var topRow = new Grid();
            // Star column takes the remaining width for the text; the Auto column fits the
            // buttons.
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text       = cond.Nome,
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
            });
            info.Children.Add(new TextBlock
            {
                Text       = "Tag: " + cond.TagFamiliaNome,
                FontSize   = 10,
                Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(
                    ArtemisTheme.IsEscuro ? "#6FB3FF" : "#1E50A0")),
                Margin     = new Thickness(0, 2, 0, 0),
            });
            // Three rules give "3 regra(s) — " followed by the OperadorLogico value; zero rules
            // give "Sem regras".
            string regrasInfo = cond.Regras.Count == 0
                ? "Sem regras"
                : cond.Regras.Count + " regra(s) — " + cond.OperadorLogico;
            info.Children.Add(new TextBlock
            {
                Text       = regrasInfo,
                FontSize   = 10,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin     = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(info, 0);
            topRow.Children.Add(info);

            var btnRow = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                VerticalAlignment   = VerticalAlignment.Center,
                Margin              = new Thickness(8, 0, 0, 0),
            };

            var pillBgRest = ArtemisTheme.InputFundoBrush;
            // Factory for a rounded button; it returns the button and its inner border, and hover
            // swaps the border's background and brush, which MouseLeave restores to pillBgRest and
            // the given border brush.
            Func<string, string, SolidColorBrush, SolidColorBrush, SolidColorBrush, SolidColorBrush, (Button, Border)> MakePill =
                (glyph, label, border, fg, hoverBg, hoverBd) =>
            {
                var btn = new Button
                {
                    Padding         = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background      = Brushes.Transparent,
                    Cursor          = Cursors.Hand,
                    Margin          = new Thickness(0, 0, 6, 0),
                };
                var pill = new Border
                {
                    CornerRadius     = new CornerRadius(6),
                    BorderBrush      = border,
                    BorderThickness  = new Thickness(1),
                    Background       = pillBgRest,
                    Padding          = new Thickness(10, 5, 10, 5),
                };
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                // Icon TextBlock using the Segoe MDL2 Assets symbol font, so glyph is rendered as
                // an icon rather than as text.
                sp.Children.Add(new TextBlock
                {
                    Text             = glyph,
                    FontFamily       = new FontFamily("Segoe MDL2 Assets"),
                    FontSize         = 11,
                    Foreground       = fg,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin           = new Thickness(0, 0, 5, 0),
                });
                sp.Children.Add(new TextBlock
                {
                    Text             = label,
                    FontSize         = 10,
                    FontWeight       = FontWeights.SemiBold,
                    Foreground       = fg,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                pill.Child = sp;
                btn.Content = pill;
                btn.MouseEnter += (s, e) => { pill.Background = hoverBg; pill.BorderBrush = hoverBd; };
                btn.MouseLeave += (s, e) => { pill.Background = pillBgRest; pill.BorderBrush = border; };
                return (btn, pill);
            };

            // Edit border and hover background change with the dark theme; the text colour and
            // hover border stay the same in both themes.
            var edtBorder = ArtemisTheme.IsEscuro
                ? new SolidColorBrush(Color.FromRgb(46, 85, 142))
                : new SolidColorBrush(Color.FromRgb(209, 213, 219));
            var edtFg      = new SolidColorBrush(Color.FromRgb(20, 100, 190));
            var edtHoverBg = ArtemisTheme.IsEscuro
                ? new SolidColorBrush(Color.FromRgb(30, 46, 85))
                : new SolidColorBrush(Color.FromRgb(238, 244, 255));
            var edtHoverBd = new SolidColorBrush(Color.FromRgb(20, 100, 190));

            // Delete pill follows the same scheme in red tones.
            var delBorder  = ArtemisTheme.IsEscuro
                ? new SolidColorBrush(Color.FromRgb(110, 42, 42))
                : new SolidColorBrush(Color.FromRgb(252, 165, 165));
            var delFg      = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            var delHoverBg = ArtemisTheme.IsEscuro
                ? new SolidColorBrush(Color.FromRgb(74, 31, 31))
                : new SolidColorBrush(Color.FromRgb(254, 226, 226));
            var delHoverBd = new SolidColorBrush(Color.FromRgb(220, 38, 38));

            // Only the buttons are kept; the returned borders are discarded because the hover
            // handlers already hold them.
            var (btnEditar, _) = MakePill("\uE70F",  "Editar",  edtBorder, edtFg, edtHoverBg, edtHoverBd);
            var (btnExcluir, _) = MakePill("\uE74D", "Excluir", delBorder, delFg, delHoverBg, delHoverBd);
            // The last button drops the right margin that MakePill gives every button.
            btnExcluir.Margin = new Thickness(0);

            btnRow.Children.Add(btnEditar);
            btnRow.Children.Add(btnExcluir);
            Grid.SetColumn(btnRow, 1);
            topRow.Children.Add(btnRow);

            card.Child = topRow;

            // Edit opens the condition dialog; a null result leaves the list unchanged and skips
            // the redraw.
            btnEditar.Click += (s, e) =>
            {
                var editado = _AbrirDialogCondicao(cond);
                if (editado != null)
                {
                    // The edited condition replaces the original at its index; if the original is
                    // no longer in the list nothing is replaced, but the cards are still redrawn.
                    int idx = _condicoes.IndexOf(cond);
                    if (idx >= 0) _condicoes[idx] = editado;
                    _RefreshCondicoes();
                }
            };

            btnExcluir.Click += (s, e) =>
            {
                // Removes the captured condition and redraws; the redraw drops this card along
                // with its handlers.
                _condicoes.Remove(cond);
                _RefreshCondicoes();
            };

            return card;
        }

        // -----------------------------------------------------------------
        // Auto-complete: coleta valores do parametro nos elementos do projeto
        // -----------------------------------------------------------------

        private List<string> _ObterValoresParametro(string nomeParametro)
        {
            // Case-insensitive set, so "ABC" and "abc" collapse into the first one seen.
            var valores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Samples at most the first 500 non-type elements of CategoriaConsultaValores, so
                // values found only on later elements are not offered.
                var pecas = new FilteredElementCollector(_doc)
                    .OfCategory(CategoriaConsultaValores)
                    .WhereElementIsNotElementType()
                    .Take(500)
                    .ToList();

                foreach (var el in pecas)
                {
                    // Three parameter names are handled specially; an element that is not a
                    // FamilyInstance yields an empty name and adds nothing.
                    if (nomeParametro == "Nome da familia")
                    {
                        string nome = (el as FamilyInstance)?.Symbol?.Family?.Name ?? "";
                        if (!string.IsNullOrEmpty(nome)) valores.Add(nome);
                        continue;
                    }
                    if (nomeParametro == "Tipo da familia")
                    {
                        string nome = (el as FamilyInstance)?.Symbol?.Name ?? "";
                        if (!string.IsNullOrEmpty(nome)) valores.Add(nome);
                        continue;
                    }
                    // "Sistema" reads only string-stored parameters with that exact name, ignoring
                    // numeric parameters that share the name.
                    if (nomeParametro == "Sistema")
                    {
                        foreach (Parameter p in el.Parameters)
                        {
                            if (p?.Definition?.Name != "Sistema") continue;
                            if (p.StorageType != StorageType.String) continue;
                            var val = p.AsString();
                            if (!string.IsNullOrEmpty(val)) valores.Add(val);
                        }
                        continue;
                    }
                    // Any other name matches every parameter of the element with that definition
                    // name.
                    foreach (Parameter p in el.Parameters)
                    {
                        if (p?.Definition?.Name != nomeParametro) continue;
                        // Integers become plain digits, doubles use AsValueString, the display
                        // text with units, and other storage types give null and are skipped.
                        string? v = p.StorageType switch
                        {
                            StorageType.String  => p.AsString(),
                            StorageType.Integer => p.AsInteger().ToString(),
                            StorageType.Double  => p.AsValueString(),
                            _                   => null
                        };
                        if (!string.IsNullOrEmpty(v)) valores.Add(v);
                    }
                }
            }
            catch { }
            // Result is sorted with the default comparer and has no duplicates under the
            // case-insensitive rule.
            return valores.OrderBy(v => v).ToList();
        }

        // -----------------------------------------------------------------
        // Importar familia diretamente da aba de condicoes (MechanicalEquipment)
        // -----------------------------------------------------------------

        private string _ImportarFamiliaDaCondicao(Window dono)
        {
            // _familias is passed by ref so Importar can update the shared family list; the offer
            // is limited to CategoriaTagEquipamento, and the owner window falls back to _window
            // when dono is null.
            var nomeSel = Artemis.FrontEnd.Familias.Actions.BotaoImportarFamilia.Importar(
                _doc, dono ?? _window, ref _familias,
                Artemis.FrontEnd.Familias.Actions.BotaoImportarFamilia.DaCategoria(CategoriaTagEquipamento),
                "uma tag de equipamentos mecânicos");

            // A loaded family name is appended to the visible list; a null result adds nothing and
            // is returned unchanged to the caller.
            if (nomeSel != null)
                Artemis.FrontEnd.Familias.Actions.BotaoImportarFamilia.AcrescentarNaLista(_lstFamilias, nomeSel);

            return nomeSel;
        }
    }
}
