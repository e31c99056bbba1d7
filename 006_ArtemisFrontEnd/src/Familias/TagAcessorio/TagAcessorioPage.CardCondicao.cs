/*
 * Builds the card shown for one accessory tag condition and collects distinct parameter values
 * sampled from the Revit model. Each card shows the condition's name, its family tag and a summary
 * of its rules, and has an edit button and a delete button. Edit opens the condition dialog and
 * puts the returned condition back into _condicoes at the same position; delete removes the
 * condition; both then call _RefreshCondicoes. The value collector reads Generic Model instances
 * in _doc, looks at no more than 500 of them, and returns their values with duplicates removed
 * (ignoring case), sorted.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Preferencias;
using System.Collections.Generic;
using Artemis.FrontEnd.Shared;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias.TagAcessorio;

/// <summary>
/// Aba "Tag de Acessório" em Preferências → Tagueamento.
/// Configurações de tag para acessórios, com condições por regras.
/// </summary>
public partial class TagAcessorioPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
{
    // === Render de condição em card (padrões /card + /pill) ===
    private UIElement _CriarCardCondicao(CondicaoPeca cond)
    {
        // The theme is read once here, so every brush below stays fixed for the life of this card
        // and only a rebuilt card picks up a different theme.
        bool ehEscuro = ArtemisTheme.IsEscuro;
        var accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ehEscuro ? "#6FB3FF" : "#1E50A0"));
        // Both pills share this resting background, and MouseLeave puts it back after a hover.
        var pillBgRest = ArtemisTheme.InputFundoBrush;

        var card = new Border
        {
            Margin = new Thickness(0, 3, 0, 3),
            Padding = new Thickness(10, 8, 10, 8),
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        // The Star column takes the remaining width for the text, while the Auto column is sized
        // to the buttons, which keeps them on the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = cond.Nome, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
        sp.Children.Add(new TextBlock { Text = "Tag: " + cond.TagFamiliaNome, FontSize = 10, Foreground = accentBrush, Margin = new Thickness(0, 2, 0, 0) });
        // For example, three rules show "3 regra(s) — " followed by the OperadorLogico value; an
        // empty rule list shows "Sem regras" and no operator.
        string regInfo = cond.Regras.Count == 0 ? "Sem regras" : $"{cond.Regras.Count} regra(s) — {cond.OperadorLogico}";
        sp.Children.Add(new TextBlock { Text = regInfo, FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(sp, 0);
        grid.Children.Add(sp);

        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // botão-pill usado em contexto de card (padrão /pill, tamanho aconchegante)
        (Button btn, Border pill) CriarPillBtn(string glyph, string label, SolidColorBrush border, SolidColorBrush fg, SolidColorBrush hoverBg, SolidColorBrush hoverBd)
        {
            // The button's own chrome is removed so that only the inner Border pill is visible,
            // which is why hover colors are set on the pill by hand below.
            var btn = new Button { Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Margin = new Thickness(0, 0, 6, 0) };
            var pill = new Border { CornerRadius = new CornerRadius(6), BorderBrush = border, BorderThickness = new Thickness(1), Background = pillBgRest, Padding = new Thickness(10, 5, 10, 5) };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11, Foreground = fg, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) };
            var txt = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = fg, VerticalAlignment = VerticalAlignment.Center };
            content.Children.Add(icon);
            content.Children.Add(txt);
            pill.Child = content;
            btn.Content = pill;
            // Each lambda captures its own pill and resting border, so every button restores its
            // own colors when the mouse leaves.
            btn.MouseEnter += (_, _) => { pill.Background = hoverBg; pill.BorderBrush = hoverBd; };
            btn.MouseLeave += (_, _) => { pill.Background = pillBgRest; pill.BorderBrush = border; };
            return (btn, pill);
        }

        // Edit colors use blue tones and delete colors use red tones, each with a dark and a light
        // variant; the hover borders and the delete foreground are the same in both themes.
        var editBorder = ehEscuro ? new SolidColorBrush(Color.FromRgb(46, 85, 142)) : new SolidColorBrush(Color.FromRgb(209, 213, 219));
        var editFg     = ehEscuro ? (SolidColorBrush)ArtemisTheme.AccentBrush : new SolidColorBrush(Color.FromRgb(20, 100, 190));
        var editHoverBg = ehEscuro ? new SolidColorBrush(Color.FromRgb(30, 46, 85)) : new SolidColorBrush(Color.FromRgb(238, 244, 255));
        var editHoverBd = new SolidColorBrush(Color.FromRgb(20, 100, 190));
        var delBorder  = ehEscuro ? new SolidColorBrush(Color.FromRgb(110, 42, 42)) : new SolidColorBrush(Color.FromRgb(252, 165, 165));
        var delFg      = new SolidColorBrush(Color.FromRgb(220,  38,  38));
        var delHoverBg = ehEscuro ? new SolidColorBrush(Color.FromRgb(74, 31, 31)) : new SolidColorBrush(Color.FromRgb(254, 226, 226));
        var delHoverBd = new SolidColorBrush(Color.FromRgb(220, 38, 38));

        var btnEdit = CriarPillBtn("\uE70F", "Editar", editBorder, editFg, editHoverBg, editHoverBd).btn;
        var btnDel  = CriarPillBtn("\uE74D", "Excluir", delBorder, delFg, delHoverBg, delHoverBd).btn;
        // The last button drops the 6-unit right margin so the row ends flush with the card
        // padding.
        btnDel.Margin = new Thickness(0);

        btnPanel.Children.Add(btnEdit);
        btnPanel.Children.Add(btnDel);
        Grid.SetColumn(btnPanel, 1);
        grid.Children.Add(btnPanel);
        card.Child = grid;

        btnEdit.Click += (_, _) =>
        {
            // A null result counts as cancel and leaves the list unchanged.
            var result = _AbrirDialogCondicao(cond);
            if (result != null)
            {
                // The position is looked up when the button is clicked, by equality; if cond is no
                // longer in the list, the edited result is dropped but the list is still
                // refreshed.
                var idx = _condicoes.IndexOf(cond);
                if (idx >= 0) _condicoes[idx] = result;
                _RefreshCondicoes();
            }
        };
        btnDel.Click += (_, _) =>
        {
            // Remove deletes only the first entry equal to cond.
            _condicoes.Remove(cond);
            _RefreshCondicoes();
        };

        return card;
    }

    /// <summary>Coleta valores únicos de um parâmetro por amostragem do modelo.</summary>
    private List<string> _ObterValoresParametro(string nomeParametro)
    {
        // The comparison ignores case, so "ABC" and "abc" are stored once and the first spelling
        // seen is kept.
        var valores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Pré-definidos: lê do Family/Symbol, não do parâmetro
            if (nomeParametro == "Nome da familia" ||
                nomeParametro == "Tipo da familia")
            {
                // Only instances of the Generic Model category are collected; element types are
                // excluded.
                var elems = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_GenericModel)
                    .WhereElementIsNotElementType().ToList();
                // Only the first 500 instances are read, so values that appear only on later
                // instances are missed.
                foreach (var elem in elems.Take(500))
                {
                    var fi = elem as Autodesk.Revit.DB.FamilyInstance;
                    if (fi?.Symbol == null) continue;
                    // A missing family or symbol name becomes an empty string, and the check below
                    // skips it.
                    string valor = nomeParametro == "Nome da familia"
                        ? (fi.Symbol.Family?.Name ?? "")
                        : (fi.Symbol.Name ?? "");
                    if (!string.IsNullOrEmpty(valor)) valores.Add(valor);
                }
                // OrderBy uses the default string ordering, not the set's case-insensitive
                // comparer.
                return valores.OrderBy(v => v).ToList();
            }

            // Demais parâmetros: busca o param nos elementos de modelo genérico
            var elemsAll = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .WhereElementIsNotElementType().ToList();

            foreach (var elem in elemsAll.Take(500))
            {
                // For "Sistema", only values from string-storage parameters are accepted; integer
                // or double parameters with that name add nothing.
                if (nomeParametro == "Sistema")
                {
                    foreach (Autodesk.Revit.DB.Parameter paramElem in elem.Parameters)
                    {
                        if (paramElem?.Definition?.Name != "Sistema") continue;
                        if (paramElem.StorageType == StorageType.String)
                        {
                            string v = paramElem.AsString();
                            if (!string.IsNullOrEmpty(v)) valores.Add(v);
                        }
                    }
                    continue;
                }

                // Every parameter on the element whose name matches is read, so two parameters
                // with the same name both add values.
                foreach (Autodesk.Revit.DB.Parameter p in elem.Parameters)
                {
                    if (p?.Definition?.Name != nomeParametro) continue;
                    // Integer values become plain numbers, and Double values use AsValueString,
                    // the formatted display text. Any other storage type yields null and is
                    // skipped.
                    string valor = p.StorageType == StorageType.String ? p.AsString()
                        : p.StorageType == StorageType.Integer ? p.AsInteger().ToString()
                        : p.StorageType == StorageType.Double ? p.AsValueString()
                        : null;
                    if (!string.IsNullOrEmpty(valor)) valores.Add(valor);
                }
            }
        }
        catch { }
        // If any exception is thrown, the empty catch stops the scan and the values collected up
        // to that point are still returned, sorted.
        return valores.OrderBy(v => v).ToList();
    }
}
