/*
 * Builds the WPF rows of the layout-saving screen: one row per source-sheet item, a single row for
 * all shapes, rows for stamped areas and for stamp parameters, a list of marked areas with no
 * item, and a footer with cancel, summary and save. Every row starts from _CascaDaLinha, which
 * registers keyed rows in _linhas and sends their clicks to Selecionar. Choices go through
 * _Seletor, whose callback writes the chosen DestinoDoItem back into the item, the shapes or the
 * parameter and then repaints the row. Item, shape and mark changes then call Redesenhar before
 * _AtualizarResumo, while parameter changes call only _AtualizarResumo. The footer keeps _resumo
 * and _btnSalvar in fields so they can be reached after it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using CriarPranchasEngine;

using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.CriarPranchasFE;

public partial class MainWindowCP
{
    internal sealed partial class TelaSalvarLayout
    {
        /// <summary>
        /// Gives the display label for an item type, used in place of an empty name and as the type
        /// caption under it. Forma shows as "Detalhe", and any value not listed falls back to
        /// "Vista".
        /// </summary>
        private static string _NomeDoTipo(TipoDeItemDoLayout t) => t switch
        {
            TipoDeItemDoLayout.Legenda => "Legenda",
            TipoDeItemDoLayout.VistaDeDesenho => "Vista de desenho",
            TipoDeItemDoLayout.Tabela => "Tabela",
            TipoDeItemDoLayout.Imagem => "Imagem",
            TipoDeItemDoLayout.Texto => "Texto",
            TipoDeItemDoLayout.Forma => "Detalhe",
            TipoDeItemDoLayout.GrupoDeDetalhe => "Grupo",
            TipoDeItemDoLayout.FamiliaNaFolha => "Família",
            TipoDeItemDoLayout.Carimbo => "Carimbo",
            _ => "Vista",
        };

        /// <summary>
        /// Estrutura comum de uma linha da tela: destaca a que estiver em foco
        /// e, como as demais, responde ao passar o mouse.
        /// </summary>
        private Border _CascaDaLinha(string? chave)
        {
            // A row starts highlighted only when its key equals ItemSelecionado, and a null key
            // never matches, so keyless rows always start transparent. Tag is "linha" for keyless
            // rows and "linha:" plus the key otherwise.
            var lin = new Border
            {
                Background = chave != null && chave == this.ItemSelecionado
                        ? ArtemisTheme.NavAtivoFundoBrush
                        : Brushes.Transparent,
                Padding = new Thickness(12, 6, 8, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = chave == null ? "linha" : "linha:" + chave
            };
            // Keyless rows (shapes, parameters, marks) get no registration, hover or click
            // handling, so they never change colour on hover and can never be selected.
            if (chave == null) return lin;
            // Registering the row by key lets it be looked up later. A second row built with the
            // same key replaces the earlier entry in the dictionary.
            _linhas[chave] = lin;
            lin.MouseEnter += (s, e) =>
            {
                // The selected row keeps its highlight, so only the other rows take the hover
                // colour and go back to transparent when the mouse leaves.
                if (this.ItemSelecionado != chave)
                    lin.Background = ArtemisTheme.FundoSecaoSutilBrush;
            };
            lin.MouseLeave += (s, e) =>
            {
                if (this.ItemSelecionado != chave)
                    lin.Background = Brushes.Transparent;
            };
            lin.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the click handled stops it from bubbling further up the visual tree once
                // the selection has been made.
                e.Handled = true;
                Selecionar(chave, false);
            };
            return lin;
        }

        /// <summary>Uma linha da lista: um item da folha de origem.</summary>
        private FrameworkElement _LinhaDeItem(ItemDoLayout i, string? alerta, bool comRevisar)
        {
            // Uses a two-column, two-row grid. The thumbnail spans both rows in column 0, the name
            // and caption sit in column 1 row 0, and the destination selector, when there is one,
            // goes under them in column 1 row 1.
            var lin = _CascaDaLinha(i.Chave);

            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var mini = _Miniatura(i);
            Grid.SetRowSpan(mini, 2);
            grade.Children.Add(mini);

            // O que e o item e de que tipo ele e.
            var texto = new StackPanel();
            // A null or blank name falls back to the type label, but the tooltip still shows the
            // raw name.
            var nome = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(i.Nome) ? _NomeDoTipo(i.Tipo) : i.Nome,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = i.Nome
            };
            texto.Children.Add(nome);
            // A warning replaces the type caption rather than being added under it, so the row
            // shows either the alert in warning colour or the type label, never both.
            if (!string.IsNullOrEmpty(alerta))
            {
                texto.Children.Add(new TextBlock
                {
                    Text = alerta,
                    FontSize = 11,
                    Foreground = ArtemisTheme.AvisoTextoBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            else
            {
                texto.Children.Add(new TextBlock
                {
                    Text = _NomeDoTipo(i.Tipo),
                    FontSize = 11,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }
            Grid.SetColumn(texto, 1);
            grade.Children.Add(texto);

            // Repaints the name from the item's current Destino. NaoLevar greys it and strikes it
            // through, and any other destination restores the body colour. It runs once at build
            // time and again after each choice.
            Action pintar = () =>
            {
                bool rebaixado = i.Destino == DestinoDoItem.NaoLevar;
                nome.Foreground = rebaixado ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.TextoCorpoBrush;
                nome.TextDecorations = rebaixado ? TextDecorations.Strikethrough : null;
            };

            // Options are built per item. Levar is always offered, LevarComRevisar only when
            // comRevisar is set, and NaoLevar for every type except Carimbo, so a stamp cannot be
            // dropped. For example, a Carimbo with comRevisar false gets only Levar.
            var opcoes = new List<KeyValuePair<DestinoDoItem, string>>
            {
                new(DestinoDoItem.Levar, "Levar")
            };
            if (comRevisar)
                opcoes.Add(new(DestinoDoItem.LevarComRevisar, "REVISAR"));
            if (i.Tipo != TipoDeItemDoLayout.Carimbo)
                opcoes.Add(new(DestinoDoItem.NaoLevar, "Tirar"));

            // With a single option there is nothing to choose, so no selector is added and the
            // second grid row stays empty.
            if (opcoes.Count > 1)
            {
                var seletor = _Seletor(opcoes, i.Destino, d =>
                {
                    // The callback changes the ItemDoLayout object itself, so the redraw and the
                    // summary that follow read the new destination.
                    i.Destino = d;
                    pintar();
                    this.Redesenhar();
                    _AtualizarResumo();
                });
                seletor.Margin = new Thickness(0, 6, 0, 0);
                seletor.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetColumn(seletor, 1);
                Grid.SetRow(seletor, 1);
                grade.Children.Add(seletor);
            }

            pintar();
            lin.Child = grade;
            return lin;
        }

        /// <summary>
        /// As formas da folha viram uma linha so.
        /// </summary>
        private FrameworkElement _LinhaDeFormas(List<ItemDoLayout> formas)
        {
            // All shapes share one keyless row, so they cannot be selected one by one. The count
            // uses invariant culture; for example, 12 shapes give "Linhas e formas: 12".
            var lin = _CascaDaLinha(null);
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nome = new TextBlock
            {
                Text = "Linhas e formas: " + formas.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            grade.Children.Add(nome);

            // The selector starts on Levar without reading the shapes' own Destino values. A
            // choice writes the same destination to every shape in the list at once.
            var seletor = _Seletor(new List<KeyValuePair<DestinoDoItem, string>>
                {
                    new(DestinoDoItem.Levar, "Levar"),
                    new(DestinoDoItem.NaoLevar, "Tirar")
                }, DestinoDoItem.Levar, d =>
            {
                foreach (var f in formas) f.Destino = d;
                // Applies the same grey and strike-through as the item rows, but takes them from
                // the chosen d instead of from a single item's Destino.
                nome.TextDecorations = d == DestinoDoItem.NaoLevar ? TextDecorations.Strikethrough : null;
                nome.Foreground = d == DestinoDoItem.NaoLevar ? ArtemisTheme.TextoDicaBrush : ArtemisTheme.TextoCorpoBrush;
                this.Redesenhar();
                _AtualizarResumo();
            });
            seletor.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(seletor, 1);
            grade.Children.Add(seletor);

            lin.Child = grade;
            return lin;
        }

        /// <summary>
        /// Uma area carimbada pelo usuario na folha de origem.
        /// Nao tem do que escolher: mostra o nome, o tipo e o tamanho.
        /// </summary>
        private FrameworkElement _LinhaDeArea(ItemDoLayout i)
        {
            // Area rows carry the item key, so they can be highlighted and selected like item
            // rows, but they offer no destination choice.
            var lin = _CascaDaLinha(i.Chave);
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grade.Children.Add(new TextBlock
            {
                Text = i.Nome,
                FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = i.Nome,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The "0" format with invariant culture rounds width and height to whole millimetres.
            // For example, WMm 210.4 and HMm 297.6 give "210 x 298 mm" after the area type and a
            // middle dot.
            var tamanho = new TextBlock
            {
                Text = i.TipoDeArea + " · "
                        + i.WMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " x "
                        + i.HMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm",
                FontSize = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(tamanho, 1);
            grade.Children.Add(tamanho);
            lin.Child = grade;
            return lin;
        }

        /// <summary>Um parametro do carimbo, no rodape do layout.</summary>
        private FrameworkElement _LinhaDeParametro(ParametroDoLayout pr, string? alerta)
        {
            // Parameter rows are keyless, so they cannot be selected, and only their own selector
            // reacts to clicks.
            var lin = _CascaDaLinha(null);
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var texto = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var nome = new TextBlock
            {
                Text = pr.Nome,
                FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            texto.Children.Add(nome);
            // An empty value shows the placeholder "(vazio)", while the tooltip keeps the raw
            // value.
            var valor = new TextBlock
            {
                Text = string.IsNullOrEmpty(pr.Valor) ? "(vazio)" : pr.Valor,
                FontSize = 11,
                Foreground = ArtemisTheme.TextoDicaBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = pr.Valor
            };
            texto.Children.Add(valor);
            // Unlike item rows, the alert here is added below the value instead of replacing it.
            if (!string.IsNullOrEmpty(alerta))
            {
                texto.Children.Add(new TextBlock
                {
                    Text = alerta,
                    FontSize = 11,
                    Foreground = ArtemisTheme.AvisoTextoBrush,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0)
                });
            }
            grade.Children.Add(texto);

            // Strikes through both the name and the value while the parameter is not kept.
            Action pintar = () =>
            {
                nome.TextDecorations = pr.Levar ? null : TextDecorations.Strikethrough;
                valor.TextDecorations = pr.Levar ? null : TextDecorations.Strikethrough;
            };

            // The parameter stores only a boolean, so true maps to Levar and false to NaoLevar.
            // The callback converts the choice back to the boolean and refreshes only the summary,
            // not the drawing.
            var seletor = _Seletor(new List<KeyValuePair<DestinoDoItem, string>>
                {
                    new(DestinoDoItem.Levar, "Levar"),
                    new(DestinoDoItem.NaoLevar, "Tirar")
                }, pr.Levar ? DestinoDoItem.Levar : DestinoDoItem.NaoLevar, d =>
            {
                pr.Levar = d == DestinoDoItem.Levar;
                pintar();
                _AtualizarResumo();
            });
            seletor.Margin = new Thickness(8, 0, 0, 0);
            seletor.VerticalAlignment = VerticalAlignment.Top;
            seletor.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(seletor, 1);
            grade.Children.Add(seletor);

            pintar();
            lin.Child = grade;
            return lin;
        }

        /// <summary>
        /// Redesenha a lista de marcas: uma por area carimbada sem item
        /// na folha de origem.
        /// </summary>
        private void _RefazerMarcadas()
        {
            // Does nothing until the list exists. The count and section fields below are each
            // checked for null separately.
            if (_listaMarcadas == null) return;
            _listaMarcadas.Children.Clear();
            // Marks are the areas whose Item is null or empty. ToList fixes that set once, so the
            // rows built in the loop and the count shown afterwards agree.
            var marcas = Pacote.Areas.Where(a =>
                string.IsNullOrEmpty(a.Item)).ToList();
            foreach (var area in marcas)
            {
                var lin = _CascaDaLinha(null);
                var grade = new Grid();
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                grade.Children.Add(new TextBlock
                {
                    Text = area.Texto + " · "
                        + area.WMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " x "
                        + area.HMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " mm",
                    FontSize = 12,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    VerticalAlignment = VerticalAlignment.Center
                });
                // Remove button, M_S6 on each side, with its own hover background separate from
                // the row's.
                var x = new Border
                {
                    Width = M_S6,
                    Height = M_S6,
                    CornerRadius = new CornerRadius(5),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = "Tirar esta marca",
                    Tag = "tirar-marca"
                };
                var xPath = MainWindowCP._IconePath(MainWindowCP.ICONE_X, ArtemisTheme.TextoDicaBrush, 16, 1.4);
                xPath.HorizontalAlignment = HorizontalAlignment.Center;
                xPath.VerticalAlignment = VerticalAlignment.Center;
                x.Child = xPath;
                x.MouseEnter += (s, e) => x.Background = ArtemisTheme.FundoSecaoSutilBrush;
                x.MouseLeave += (s, e) => x.Background = Brushes.Transparent;
                // A click removes this exact area object from Pacote.Areas, rebuilds the whole
                // marks list from scratch, redraws the canvas and refreshes the summary. Handled
                // stops the click from reaching the row underneath.
                x.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    Pacote.Areas.Remove(area);
                    _RefazerMarcadas();
                    this.Redesenhar();
                    _AtualizarResumo();
                };
                Grid.SetColumn(x, 1);
                grade.Children.Add(x);
                lin.Child = grade;
                _listaMarcadas.Children.Add(lin);
            }
            // The count shows the number of marks, and the whole section collapses when there are
            // none, for example after the last mark is removed.
            if (_contaMarcadas != null)
                _contaMarcadas.Text = marcas.Count.ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
            if (_secaoMarcadas != null)
                _secaoMarcadas.Visibility = marcas.Count > 0
                    ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// O seletor de opcoes — para o "levar com revisar", o fundo e o
        /// texto da opcao escolhida ficam vermelhos.
        /// </summary>
        private FrameworkElement _Seletor(
            List<KeyValuePair<DestinoDoItem, string>> opcoes,
            DestinoDoItem atual, Action<DestinoDoItem> mudou)
        {
            // Segmented control: one bordered strip holding one clickable Border per option, in
            // the order of opcoes. The captured local atual holds the current choice for as long
            // as the control lives.
            var moldura = new Border
            {
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Tag = "seletor"
            };
            var pilha = new StackPanel { Orientation = Orientation.Horizontal };
            var botoes = new List<Border>();
            var textos = new List<TextBlock>();
            // Colours every button from atual. The chosen one gets semibold text and a background
            // that depends on its destination: error colours for LevarComRevisar, the subtle
            // section tone for NaoLevar, and the active-nav tone otherwise. The others are
            // transparent with hint text. botoes and textos are indexed in step with opcoes, so
            // this must run only after the loop below has filled them.
            Action pintar = () =>
            {
                for (int i = 0; i < opcoes.Count; i++)
                {
                    bool aqui = opcoes[i].Key == atual;
                    System.Windows.Media.Brush fundo = Brushes.Transparent;
                    System.Windows.Media.Brush cor = ArtemisTheme.TextoDicaBrush;
                    if (aqui)
                    {
                        fundo = opcoes[i].Key == DestinoDoItem.LevarComRevisar
                            ? ArtemisTheme.StatusErroFundoBrush
                            : opcoes[i].Key == DestinoDoItem.NaoLevar
                                ? ArtemisTheme.FundoSecaoSutilBrush
                                : ArtemisTheme.NavAtivoFundoBrush;
                        cor = opcoes[i].Key == DestinoDoItem.LevarComRevisar
                            ? ArtemisTheme.StatusErroTextoBrush
                            : opcoes[i].Key == DestinoDoItem.NaoLevar
                                ? ArtemisTheme.TextoCorpoBrush
                                : ArtemisTheme.BotaoPrimarioBrush;
                    }
                    botoes[i].Background = fundo;
                    textos[i].Foreground = cor;
                    textos[i].FontWeight = aqui ? FontWeights.SemiBold : FontWeights.Normal;
                }
            };
            for (int i = 0; i < opcoes.Count; i++)
            {
                var op = opcoes[i];
                var texto = new TextBlock
                {
                    Text = op.Value,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                var b = new Border
                {
                    Padding = new Thickness(8, 3, 8, 3),
                    CornerRadius = new CornerRadius(6),
                    Child = texto,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = "opcao:" + op.Value
                };
                b.MouseLeftButtonDown += (s, e) =>
                {
                    e.Handled = true;
                    // Clicking the option already chosen does nothing, so mudou fires only on a
                    // real change. atual is updated and the buttons repainted before the callback
                    // runs.
                    if (atual == op.Key) return;
                    atual = op.Key;
                    pintar();
                    mudou(op.Key);
                };
                botoes.Add(b);
                textos.Add(texto);
                pilha.Children.Add(b);
            }
            // First paint, done after every button exists, so the initial choice shows at once.
            pintar();
            moldura.Child = pilha;
            return moldura;
        }

        /// <summary>Rodape: desistir, ver o resumo do que vai nascer e salvar.</summary>
        private FrameworkElement _Rodape()
        {
            // Footer strip with a top border only. Its three columns put cancel on the left, the
            // summary in the stretching middle column aligned to the right, and save on the right.
            var box = new Border
            {
                Background = ArtemisTheme.FundoRodapeBrush,
                BorderBrush = ArtemisTheme.BordaRodapeBrush,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 8, 16, 8)
            };
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var cancelar = _dono._BotaoPill("Cancelar", false, null, 12);
            // The null-conditional invoke makes cancel do nothing when no Fechar handler is
            // attached.
            cancelar.Click += (s, e) => Fechar?.Invoke();
            grade.Children.Add(cancelar);

            // Kept in a field and created with no text, so the summary is written into it later,
            // after the footer has been built.
            _resumo = new TextBlock
            {
                FontSize = 11.5,
                Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(_resumo, 1);
            grade.Children.Add(_resumo);

            // Kept in a field so the button can be reached after the footer is built. Clicking it
            // calls Salvar.
            _btnSalvar = _dono._BotaoPill("Salvar layout", true, null, 12);
            _btnSalvar.Click += (s, e) => Salvar();
            Grid.SetColumn(_btnSalvar, 2);
            grade.Children.Add(_btnSalvar);

            box.Child = grade;
            return box;
        }
    }
}
