/*
 * Builds and runs a borderless modal dialog that asks for a category name and reports it through
 * Categoria and ManterCopia before setting DialogResult. When the category list has items, an
 * editable ComboBox offers the existing names and a toggle button can swap in a separate text box
 * for a brand-new name; with no list, a single text box pre-filled with the suggestion is shown
 * instead. Confirming, by button or Enter, reads whichever input is active, trims it and rejects
 * an empty name. Cancel, the close button and Esc all set DialogResult to false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ProdutividadeArtemis.Biblioteca;
using Artemis.FrontEnd.Shared;
using BK = Artemis.Acesso.BibliotecaAcesso;

namespace Artemis.FrontEnd.Produtividade
{
    public partial class BibliotecaModerna : Window
    {
        // Diálogo de categoria com clara hierarquia visual: as categorias JÁ
        // EXISTENTES ficam num dropdown (não dá vontade de criar por engano) e,
        // separada e no estilo secundário, fica a opção de
        // "Criar categoria nova". Quem só quer mover/salvar numa categoria que
        // já existe nunca vê (nem clica sem querer) o botão de criar.
        // Também serve para renomear (pré-preenchido, sem a lista/criar nova).
        private partial class EscolherCategoriaDialog : Window
        {
            /// <summary>
            /// categorias may be null or empty, which switches the dialog to a plain text box;
            /// sugestao pre-fills whichever input is shown; rotuloCriar only renames the create
            /// button; oferecerCopia adds the copy checkbox.
            /// </summary>
            public EscolherCategoriaDialog(string titulo, List<string> categorias, string sugestao,
                bool oferecerCopia = false, string rotuloCriar = null)
            {
                Title = "RaltaTix — Categoria";
                Width = 480;
                // Only the height follows the content, so the window grows and shrinks vertically
                // when the new-category card is inserted or removed.
                SizeToContent = SizeToContent.Height;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // WPF only accepts AllowsTransparency = true when WindowStyle is None, so this
                // assignment must come before the next one or the window throws.
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                AllowsTransparency = true;
                Background = Brushes.Transparent;
                TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
                TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
                UseLayoutRounding = true;
                FontFamily = new FontFamily("Inter, Segoe UI Variable Display, Segoe UI Variable, Segoe UI, Arial, sans-serif");
                // Failure to parse or merge the shared styles is swallowed, and the dialog then
                // renders with default control styles rather than failing to open.
                try { Resources.MergedDictionaries.Add((ResourceDictionary)System.Windows.Markup.XamlReader.Parse(
                    "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" + ArtemisStyles.AplicarTema(ArtemisStyles.ResourcesXaml) + "</ResourceDictionary>")); } catch { }
                var card = new Border { CornerRadius = new CornerRadius(12), Background = ArtemisTheme.FundoJanelaBrush, BorderBrush = ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1), ClipToBounds = true };
                Content = card;
                var stk = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
                card.Child = stk;
                // Lets the whole card act as a title bar for dragging; DragMove can throw when the
                // left button is no longer pressed, so the exception is ignored.
                card.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };

                // cabeçalho
                var hdr = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                hdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var badge = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8), Background = BibUI.Br("#0D1B3E"), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                badge.Child = BibUI.Icon(BibUI.GeoLayers(), BibUI.Br("#00D9FF"), 13, 1.6);
                hdr.Children.Add(badge);
                var tit = new TextBlock { Text = titulo, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(tit, 1); hdr.Children.Add(tit);
                var close = BibUI.TitleBarBtn(BibUI.GeoClose(), true, 30); close.Width = 34; close.Click += (s, e) => { DialogResult = false; };
                Grid.SetColumn(close, 2); hdr.Children.Add(close);
                stk.Children.Add(hdr);

                // Decides the layout: cbo is created only when this is true and txtNome only when
                // it is false, so every later use of cbo or txtNome is guarded by the same flag.
                bool comLista = categorias != null && categorias.Count > 0;

                // LINHA 1 · dropdown editável com as categorias existentes
                // (ou caixa de texto, quando não há lista) + dica.
                var cardExist = new Border { Background = ArtemisTheme.FundoSecaoSutilBrush, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 10, 0, 0) };
                var stExist = new StackPanel();
                cardExist.Child = stExist;
                ComboBox cbo = null;
                TextBox txtNome = null;
                if (comLista)
                {
                    cbo = new ComboBox { MinHeight = 34, FontSize = 12, IsEditable = true, VerticalContentAlignment = VerticalAlignment.Center, Background = ArtemisTheme.InputFundoBrush, Foreground = ArtemisTheme.InputTextoBrush, BorderBrush = ArtemisTheme.InputBordaBrush, BorderThickness = new Thickness(1) };
                    foreach (var cat in categorias) cbo.Items.Add(cat);
                    cbo.Text = sugestao ?? "";
                    stExist.Children.Add(cbo);
                }
                else
                {
                    txtNome = new TextBox { MinHeight = 34, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, Background = ArtemisTheme.InputFundoBrush, Foreground = ArtemisTheme.InputTextoBrush, BorderBrush = ArtemisTheme.InputBordaBrush, BorderThickness = new Thickness(1), Padding = new Thickness(8, 0, 8, 0), Text = sugestao ?? "" };
                    stExist.Children.Add(txtNome);
                }
                // Repeats the comLista test: with a list, the hint explains that typing an unknown
                // name creates a category; without one, it shows the keyboard shortcuts.
                stExist.Children.Add(new TextBlock { Text = (categorias != null && categorias.Count > 0) ? "Digite um nome novo para criar a categoria (vira subpasta)." : "Enter confirma  ·  Esc cancela", FontSize = 10.5, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(1, 6, 0, 0) });
                stk.Children.Add(cardExist);

                // LINHA 2 (opcional) · "manter também na categoria atual".
                CheckBox chkCopia = null;
                // When no checkbox is created, chkCopia stays null and confirmar reports
                // ManterCopia as false.
                if (oferecerCopia)
                {
                    chkCopia = new CheckBox
                    {
                        Content = "Manter também na categoria atual (copiar)",
                        FontSize = 11,
                        Foreground = ArtemisTheme.TextoCorpoBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = "Marcado: o item passa a existir nas DUAS categorias (cópias independentes)"
                    };
                    BibUI.EstilizarCheck(chkCopia);
                    var cardCopia = new Border { Background = ArtemisTheme.FundoSecaoSutilBrush, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 10, 0, 0) };
                    cardCopia.Child = chkCopia;
                    stk.Children.Add(cardCopia);
                }

                // LINHA 3 · "Criar categoria nova" como
                // botão secundário (plano, azul, não preenchido) — leitura
                // imediata: são HIERARQUIAS diferentes, não duas escolhas iguais.
                TextBox txtNova = null;
                Border cardNova = null;
                Button btnNova = null;
                if (comLista)
                {
                    // A null or empty rotuloCriar falls back to the default label.
                    string rotuloBtn = string.IsNullOrEmpty(rotuloCriar) ? "＋ Criar categoria nova" : rotuloCriar;
                    btnNova = BibUI.Pill(rotuloBtn, BibUI.GeoPlus(), false, "#1464BE", 11.5);
                    btnNova.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                    btnNova.Margin = new Thickness(0, 16, 0, 0);
                    // Acts as a toggle keyed on cardNova being null. The first click builds the
                    // new-name card and disables the ComboBox; the second click removes the card
                    // and nulls txtNova, so confirmar falls back to cbo.Text. cbo is never null
                    // here because the button exists only when comLista is true.
                    btnNova.Click += (s, e) =>
                    {
                        if (cardNova == null)
                        {
                            txtNova = new TextBox { MinHeight = 34, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center,
                                Background = ArtemisTheme.InputFundoBrush, Foreground = ArtemisTheme.InputTextoBrush,
                                BorderBrush = ArtemisTheme.InputBordaBrush, BorderThickness = new Thickness(1), Padding = new Thickness(8, 0, 8, 0) };
                            var stN = new StackPanel();
                            stN.Children.Add(new TextBlock { Text = "NOME DA CATEGORIA NOVA", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = (Brush)BibUI.Br("#00D9FF"), Margin = new Thickness(1, 0, 0, 6) });
                            stN.Children.Add(txtNova);
                            cardNova = new Border { Background = ArtemisTheme.FundoSecaoSutilBrush, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 10, 0, 0) };
                            cardNova.Child = stN;
                            // Inserting at the button's current index places the card directly
                            // above the button rather than below the action row.
                            stk.Children.Insert(stk.Children.IndexOf(btnNova), cardNova);
                            cbo.IsEnabled = false; cbo.Opacity = .45;
                            btnNova.ToolTip = "Voltar a escolher uma categoria existente";
                            txtNova.Focus();
                        }
                        else
                        {
                            stk.Children.Remove(cardNova); cardNova = null; txtNova = null;
                            cbo.IsEnabled = true; cbo.Opacity = 1;
                            btnNova.ToolTip = null;
                            cbo.Focus();
                        }
                    };
                    stk.Children.Add(btnNova);
                }

                // LINHA 4 · ações (Cancelar ghost · Confirmar primário).
                var pv = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
                var c = BibUI.BotaoRodape("Cancelar", null, false, "#1464BE");
                c.Click += (s, e) => { DialogResult = false; };
                pv.Children.Add(c);
                // Shared by the Confirm button and the Enter key so both follow the same
                // validation path.
                Action confirmar = () =>
                {
                    // The source is chosen in priority order: the new-name box if open, else the
                    // ComboBox text, which may be typed or selected, else the plain text box.
                    string v = (txtNova != null) ? txtNova.Text : (comLista ? cbo.Text : txtNome.Text);
                    string nome = (v ?? "").Trim();
                    // For example, "  Fotos " becomes "Fotos", while a value of only spaces trims
                    // to length 0. In that case a message is shown and the dialog stays open with
                    // its result unset.
                    if (nome.Length == 0) { BibMsg.Show("Informe a categoria.", "RaltaTix — Biblioteca"); return; }
                    // Both properties are assigned before DialogResult, because setting
                    // DialogResult closes a modally shown window. IsChecked is nullable, so only
                    // an explicit true counts.
                    Categoria = nome; ManterCopia = chkCopia != null && chkCopia.IsChecked == true; DialogResult = true;
                };
                var o = BibUI.BotaoRodape("Confirmar", BibUI.GeoCheck(), true, "#1464BE");
                o.Margin = new Thickness(10, 0, 0, 0);
                o.Click += (s, e) => confirmar();
                pv.Children.Add(o);
                stk.Children.Add(pv);

                KeyDown += (s, e) =>
                {
                    // Marking Enter as handled stops further processing of the key once the dialog
                    // has acted on it.
                    if (e.Key == Key.Enter) { e.Handled = true; confirmar(); }
                    else if (e.Key == Key.Escape) { DialogResult = false; }
                };
                // Focus is set on Loaded because the ComboBox template, and its inner text box,
                // exist only after the template is applied.
                Loaded += (s, e) =>
                {
                    try
                    {
                        if (comLista)
                        {
                            cbo.Focus();
                            // For an editable ComboBox, the editable text part lives in the
                            // template. Selecting all of its text lets the first keystroke replace
                            // the suggested name; if the template lacks that part, only the
                            // ComboBox itself gets focus.
                            var tb = cbo.Template?.FindName("PART_EditableTextBox", cbo) as TextBox;
                            if (tb != null) { tb.Focus(); tb.SelectAll(); }
                        }
                        else { txtNome.Focus(); txtNome.SelectAll(); }
                    }
                    catch { }
                };
            }
        }
    }
}
