/*
 * Builds the visual card for one CondicaoPeca and imports electrical equipment tag families for
 * the page. The card shows the condition's name, its tag family and a summary of its rules, beside
 * edit and delete pill buttons. Both buttons change the shared _condicoes list and then call
 * _RefreshCondicoes to update the display. The edit path replaces the condition at its existing
 * index with the result of _AbrirDialogCondicao. The import method adds a family to the document
 * through BotaoImportarFamilia, updates _familias by reference, and appends the new name to
 * _lstFamilias.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Familias.TagPeca;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;

namespace Artemis.FrontEnd.Familias.TagEquipEle
{
    public partial class TagEquipElePage : ITagPage
    {
        private UIElement _CriarCardCondicao(CondicaoPeca cond)
        {
            // Retorna um card visual mostrando a condição e botões de editar/excluir
            var cardBg      = ArtemisTheme.FundoCardBrush;
            var pillBgRest  = ArtemisTheme.InputFundoBrush;
            var cardBorder  = ArtemisTheme.BordaBrush;
            bool dark = ArtemisTheme.IsEscuro;
            // ConvertFromString returns object, so the cast to Color is required. The hex literal
            // is chosen by the current theme at the moment the card is built.
            var corTag      = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#6FB3FF" : "#1E50A0"));
            var corRegras   = ArtemisTheme.TextoDicaBrush;

            var border = new Border
            {
                Margin          = new Thickness(0, 3, 0, 3),
                Padding         = new Thickness(10, 8, 10, 8),
                Background      = cardBg,
                BorderBrush     = cardBorder,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6)
            };

            // The star column gives the text all the width the buttons do not use. The Auto column
            // sizes to the buttons, so a long name narrows the text column rather than the
            // buttons.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel();
            info.Children.Add(new TextBlock
            {
                Text = cond.Nome, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            info.Children.Add(new TextBlock
            {
                Text = "Tag: " + cond.TagFamiliaNome,
                FontSize = 10, Foreground = corTag, Margin = new Thickness(0, 2, 0, 0)
            });
            // With three rules the text is the count, "regra(s) — " and then the operator, giving
            // "3 regra(s) — " plus the OperadorLogico value. With zero rules it shows "Sem regras"
            // and leaves the operator out.
            string regrasDesc = cond.Regras.Count == 0
                ? "Sem regras"
                : cond.Regras.Count + " regra(s) — " + cond.OperadorLogico;
            info.Children.Add(new TextBlock
            {
                Text = regrasDesc, FontSize = 10, Foreground = corRegras, Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            // Helper local para criar um botão "pílula" (ícone + texto, cores por estado)
            Func<string, string, SolidColorBrush, SolidColorBrush, SolidColorBrush, SolidColorBrush, (Button btn, Border pill)>
                criarBtn = (glyph, label, border, fg, hoverBg, hoverBd) =>
                {
                    // Inside this lambda, border is the parameter, meaning the pill's resting
                    // outline brush, and not the card's Border. The button has zero padding and a
                    // transparent background, so the pill Border is the only visible shape. Hover
                    // colours are applied by the handlers below.
                    var btn = new Button
                    {
                        Padding    = new Thickness(0),
                        BorderThickness = new Thickness(0),
                        Background = Brushes.Transparent,
                        Cursor     = Cursors.Hand,
                        Margin     = new Thickness(0, 0, 6, 0)
                    };
                    var pill = new Border
                    {
                        CornerRadius    = new CornerRadius(6),
                        BorderBrush     = border,
                        BorderThickness = new Thickness(1),
                        Background      = pillBgRest,
                        Padding         = new Thickness(10, 5, 10, 5)
                    };
                    var sp = new StackPanel { Orientation = Orientation.Horizontal };
                    var txtGlyph = new TextBlock
                    {
                        Text              = glyph,
                        FontFamily        = new FontFamily("Segoe MDL2 Assets"),
                        FontSize          = 11,
                        Foreground        = fg,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin            = new Thickness(0, 0, 5, 0)
                    };
                    var txtLabel = new TextBlock
                    {
                        Text              = label,
                        FontSize          = 10,
                        FontWeight        = FontWeights.SemiBold,
                        Foreground        = fg,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    sp.Children.Add(txtGlyph);
                    sp.Children.Add(txtLabel);
                    pill.Child     = sp;
                    btn.Content    = pill;
                    // Each button's handlers capture their own pill and brushes. On leaving, the
                    // pill returns to pillBgRest and to the border brush it was created with.
                    btn.MouseEnter += (s, e) => { pill.Background = hoverBg;    pill.BorderBrush = hoverBd; };
                    btn.MouseLeave += (s, e) => { pill.Background = pillBgRest; pill.BorderBrush = border;  };
                    return (btn, pill);
                };

            // Paleta: cinza azulado frio para o botão de editar, tons de vermelho para o de excluir.
            var corEditarBorder = dark
                ? new SolidColorBrush(Color.FromRgb(46, 85, 142))           // slate escuro
                : new SolidColorBrush(Color.FromRgb(209, 213, 219));        // gray-300 frio
            // These brushes are created again for every card, so each card has its own instances.
            var corEditarFg     = new SolidColorBrush(Color.FromRgb(20, 100, 190));   // azul forte
            var corEditarHover  = dark
                ? new SolidColorBrush(Color.FromRgb(30, 46, 85))
                : new SolidColorBrush(Color.FromRgb(238, 244, 255));
            var corEditarHoverB = new SolidColorBrush(Color.FromRgb(20, 100, 190));

            var corExcluirBorder = dark
                ? new SolidColorBrush(Color.FromRgb(110, 42, 42))
                : new SolidColorBrush(Color.FromRgb(252, 165, 165));
            var corExcluirFg     = new SolidColorBrush(Color.FromRgb(220, 38, 38));
            var corExcluirHover  = dark
                ? new SolidColorBrush(Color.FromRgb(74, 31, 31))
                : new SolidColorBrush(Color.FromRgb(254, 226, 226));
            var corExcluirHoverB = new SolidColorBrush(Color.FromRgb(220, 38, 38));

            // The lambda returns a tuple, but only the Button is kept here; the pill is reached
            // through the handlers' captured references.
            var btnEditar  = criarBtn("\uE70F", "Editar",  corEditarBorder,  corEditarFg,  corEditarHover,  corEditarHoverB).btn;
            var btnExcluir = criarBtn("\uE74D", "Excluir", corExcluirBorder, corExcluirFg, corExcluirHover, corExcluirHoverB).btn;
            // The margin reset follows the tuple creation, so it overrides the 6-unit right margin
            // that criarBtn set.
            btnExcluir.Margin = new Thickness(0);  // último botão: sem margem direita

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            btnPanel.Children.Add(btnEditar);
            btnPanel.Children.Add(btnExcluir);
            Grid.SetColumn(btnPanel, 1);
            grid.Children.Add(btnPanel);

            border.Child = grid;

            btnEditar.Click += (s, e) =>
            {
                // A null result leaves the list unchanged and skips the refresh.
                var editada = _AbrirDialogCondicao(cond);
                if (editada != null)
                {
                    // IndexOf searches for the cond captured when the card was built. If that
                    // object is no longer in _condicoes, idx is -1, nothing is replaced, and the
                    // refresh still runs. Replacing at the same index keeps the list order.
                    int idx = _condicoes.IndexOf(cond);
                    if (idx >= 0) _condicoes[idx] = editada;
                    _RefreshCondicoes();
                }
            };

            btnExcluir.Click += (s, e) =>
            {
                // Remove drops the first matching entry. If the condition is already gone, the
                // list stays the same and the display is still refreshed.
                _condicoes.Remove(cond);
                _RefreshCondicoes();
            };

            return border;
        }

        /// <summary>
        /// Importa uma família de tag de equipamentos elétricos para o projeto e a acrescenta
        /// à lista principal de famílias da página.
        /// </summary>
        /// <returns>Nome da família importada, ou null se nada foi importado.</returns>
        private string _ImportarFamiliaDaCondicao(Window dono = null)
        {
            // When no owner is given, the page's _window is used as the owner. _familias is passed
            // by ref, so Importar can assign a new list to it. The category filter restricts the
            // import to electrical equipment tags.
            var nome = BotaoImportarFamilia.Importar(
                _doc, dono ?? _window, ref _familias,
                BotaoImportarFamilia.DaCategoria(BuiltInCategory.OST_ElectricalEquipmentTags),
                "uma tag de equipamentos elétricos");
            // Mantém a lista principal de famílias (atrás da janela) sincronizada com as importadas aqui.
            if (nome != null)
                BotaoImportarFamilia.AcrescentarNaLista(_lstFamilias, nome);
            // The returned name is null when nothing was imported. In that case _lstFamilias was
            // not touched.
            return nome;
        }
    }
}
