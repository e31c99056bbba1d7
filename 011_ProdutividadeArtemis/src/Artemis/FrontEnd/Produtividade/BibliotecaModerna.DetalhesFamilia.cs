/*
 * Fills a details window for one library item with its name, a metadata line, description,
 * comments, type pills, tag chips and a preview image or a placeholder icon, and lets the user
 * save text and add or remove tags. MostrarItem stores the item in _atual, and the save and tag
 * handlers return early while it is null, so it must run first. Each handler re-reads the metadata
 * from the item's file path, changes one part and writes it back with MetaBiblioteca.Gravar. Tag
 * changes then rebuild the chips and call the owner window's _RecarregarTudo. A second nested
 * dialog declares the fields and results for picking families from the open Revit project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Artemis.FrontEnd.Produtividade
{
    /// <summary>
    /// Biblioteca de famílias da aba de Produtividade.
    /// Detalhes de cada família: preview renderizado, descrição editável, data, origem e etiquetas.
    /// </summary>
    public partial class BibliotecaModerna : Window
    {
        private partial class DetalhesFamiliaWindow : Window
        {
            /// <summary>
            /// Rebuilds every part of the window for a new item, so it can be called again on the
            /// same open window. Metadata is read from the item's file path. For remote items,
            /// non-null types and tags from the item replace the file's, while description and
            /// comments are taken from the item only when the file's are empty.
            /// </summary>
            public void MostrarItem(ProdutividadeArtemis.Biblioteca.ItemBiblioteca it)
            {
                _atual = it;
                _lblFeedback.Visibility = Visibility.Collapsed;
                _lblNome.Text = it.Nome;
                // Example: a local item in category "Portas" shows "Portas · " followed by the
                // formatted size, while a remote item gets a fixed prefix first.
                _lblMeta.Text = (it.EhRemoto ? "RaltaTix · " : "") + it.Categoria + " · " + it.TamanhoFormatado();

                var info = ProdutividadeArtemis.Biblioteca.MetaBiblioteca.Ler(it.CaminhoArquivo);
                if (it.EhRemoto)
                {
                    // metadados vêm do servidor
                    info.Tipos = it.Tipos ?? info.Tipos;
                    info.Etiquetas = it.Etiquetas ?? info.Etiquetas;
                    if (string.IsNullOrEmpty(info.Descricao)) info.Descricao = it.Descricao ?? "";
                    if (string.IsNullOrEmpty(info.Comentarios)) info.Comentarios = it.Comentarios ?? "";
                }
                // Versão do Revit em que a família foi salva + aviso.
                string versaoInfo = "";
                // Suffix rules: "desatualizada" is added only for local items older than
                // VERSAO_HOST, and "posterior" for any item newer. With VERSAO_HOST 2024, a local
                // 2022 family gets "(desatualizada)", a remote 2022 family gets no suffix, and a
                // 2025 family gets "(posterior)".
                if (it.VersaoRevit.HasValue)
                {
                    versaoInfo = "  ·  Revit " + it.VersaoRevit.Value;
                    if (!it.EhRemoto && it.VersaoRevit.Value < VERSAO_HOST) versaoInfo += " (desatualizada)";
                    else if (it.VersaoRevit.Value > VERSAO_HOST) versaoInfo += " (posterior)";
                }
                // Remote items show whether their file is already downloaded, via
                // BibliotecaRemota.ArquivoBaixado. Local items show the added date and, when
                // present, the origin.
                _lblQuando.Text = it.EhRemoto
                    ? "Biblioteca RaltaTix" + (ProdutividadeArtemis.Biblioteca.BibliotecaRemota.ArquivoBaixado(it) ? "  ·  disponível offline" : "  ·  ☁ será baixada no primeiro uso") + versaoInfo
                    : "Adicionada em " + info.AdicionadaEm + (string.IsNullOrEmpty(info.Origem) ? "" : "  ·  Origem: " + info.Origem) + versaoInfo;
                _txtDesc.Text = info.Descricao;
                // Remote description and comments are read-only, which matches hiding the save and
                // substitute buttons below, so edits are only made to local files.
                _txtDesc.IsReadOnly = it.EhRemoto;

                // Botões conforme a origem.
                if (_btnSubst != null) _btnSubst.Visibility = it.EhRemoto ? Visibility.Collapsed : Visibility.Visible;
                if (_btnSalvar != null) _btnSalvar.Visibility = it.EhRemoto ? Visibility.Collapsed : Visibility.Visible;
                // Shown only for a local family item whose known version is below VERSAO_HOST, the
                // same condition that marks it outdated above.
                if (_btnAtualizar != null)
                {
                    // "Atualizar Revit": família local salva numa versão anterior à do Revit ativo.
                    bool mostrar = !it.EhRemoto && it.Tipo == ProdutividadeArtemis.Biblioteca.TipoItem.Familia
                        && it.VersaoRevit.HasValue && it.VersaoRevit.Value < VERSAO_HOST;
                    _btnAtualizar.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
                    // The tooltip reads VersaoRevit.Value, which is safe only because mostrar
                    // already required HasValue.
                    if (mostrar) _btnAtualizar.ToolTip = "Salvar uma variante desta família no Revit " + VERSAO_HOST
                        + " (a de " + it.VersaoRevit.Value + " continua na biblioteca)";
                }

                // Tipos da família.
                try
                {
                    // Clearing first keeps pills from the previously shown item from piling up.
                    // The title and the pill panel are hidden together when the list is null or
                    // empty. Any exception in this block is swallowed, so comments, tags and
                    // preview still render.
                    _wrapTipos.Children.Clear();
                    var tipos = info.Tipos ?? new List<string>();
                    bool temTipos = tipos.Count > 0;
                    _lblTiposTit.Visibility = temTipos ? Visibility.Visible : Visibility.Collapsed;
                    _wrapTipos.Visibility = temTipos ? Visibility.Visible : Visibility.Collapsed;
                    if (temTipos)
                    {
                        // Example: three types give the title "TIPOS NESTA FAMÍLIA (3)".
                        _lblTiposTit.Text = "TIPOS NESTA FAMÍLIA (" + tipos.Count + ")";
                        foreach (string t in tipos)
                        {
                            var pill = new Border
                            {
                                Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoSecaoSutilBrush,
                                BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush,
                                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                                Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 5, 5),
                                Child = new TextBlock { Text = t, FontSize = 10.5, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap }
                            };
                            _wrapTipos.Children.Add(pill);
                        }
                    }
                }
                catch { }

                _txtComent.Text = info.Comentarios;
                _txtComent.IsReadOnly = it.EhRemoto;
                // Chips are drawn from the merged metadata, so remote items show the tags taken
                // from the item when it has them.
                _RenderTags(info.Etiquetas);

                // Preview (ou ícone quando não há imagem).
                _hostPreview.Child = null;
                // The image is loaded only when a preview path exists on disk. A load failure is
                // swallowed and leaves Child null, which the fallback below then handles.
                if (!string.IsNullOrEmpty(it.CaminhoPreview) && File.Exists(it.CaminhoPreview))
                {
                    try
                    {
                        var img = new Image { Source = _BitmapSemLock(it.CaminhoPreview), Stretch = Stretch.Uniform, Margin = new Thickness(10) };
                        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                        _hostPreview.Child = img;
                    }
                    catch { }
                }
                // Covers all three no-image cases (no path, missing file, failed load) with a
                // half-opacity image icon.
                if (_hostPreview.Child == null)
                {
                    var ph = BibUI.Icon(BibUI.GeoImagem(), Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, 26, 1.3);
                    ph.Opacity = 0.5;
                    _hostPreview.Child = ph;
                }
            }

            /// <summary>
            /// Places this window 10 px left of the palette. If that would begin past the virtual
            /// screen's left edge, it goes 10 px to the right instead. Example: palette Left 300
            /// and window Width 420 give x = -130; with the screen edge at 0, Left becomes 300 +
            /// palette width + 10. Top sits 46 px below the palette's top.
            /// </summary>
            public void PosicionarJunto(BibliotecaModerna paleta)
            {
                try
                {
                    double x = paleta.Left - Width - 10;
                    Left = x >= SystemParameters.VirtualScreenLeft ? x : paleta.Left + paleta.Width + 10;
                    Top = paleta.Top + 46;
                }
                catch { }
            }

            // ——— salvar (descrição/comentários) + etiquetas como chips com dropdown de sugestões ———
            private void _Salvar()
            {
                // Re-reads the file's metadata and overwrites only description and comments, so
                // tags written by the tag handlers are kept. Errors go to a message box instead of
                // the feedback label.
                if (_atual == null) return;
                try
                {
                    var info = ProdutividadeArtemis.Biblioteca.MetaBiblioteca.Ler(_atual.CaminhoArquivo);
                    info.Descricao = _txtDesc.Text ?? "";
                    info.Comentarios = _txtComent.Text ?? "";
                    ProdutividadeArtemis.Biblioteca.MetaBiblioteca.Gravar(_atual.CaminhoArquivo, info);
                    _lblFeedback.Text = "Salvo ✓"; _lblFeedback.Visibility = Visibility.Visible;
                }
                catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
            }

            // Dropdown (estilo combobox) de etiquetas: mostra as sugeridas e as já usadas na biblioteca
            // + opção de criar nova. Clique numa sugestão já aplica; criar nova vira chip.
            private void _AbrirPopupTags(FrameworkElement ancora)
            {
                try
                {
                    // Acts as a toggle: a click on the anchor while the popup is open only closes
                    // it.
                    if (_popTags != null && _popTags.IsOpen) { _popTags.IsOpen = false; return; }

                    var sugeridas = ProdutividadeArtemis.Biblioteca.BibliotecaAction.ListarEtiquetasSugeridas();
                    // Etiquetas já usadas nas famílias da biblioteca que ainda não são sugestões
                    var deTipos = ProdutividadeArtemis.Biblioteca.BibliotecaAction.ListarEtiquetas(_dona._itens)
                                              .Where(u => !sugeridas.Any(x => x.Equals(u, StringComparison.OrdinalIgnoreCase))).ToList();

                    var stkPop = new StackPanel();

                    // linha de sugestão (clique aplica imediatamente)
                    Action<string, bool> AddLinha = (tag, removivel) =>
                    {
                        var linha = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(9, 5, 6, 5),
                                                 Background = Brushes.Transparent, Cursor = Cursors.Hand };
                        var grid = new Grid();
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        grid.Children.Add(new TextBlock { Text = tag, FontSize = 11.5, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                                                          VerticalAlignment = VerticalAlignment.Center });
                        if (removivel)
                        {
                            var x = new TextBlock { Text = "✕", FontSize = 10, Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush,
                                                    Margin = new Thickness(10, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
                                                    Cursor = Cursors.Hand, ToolTip = "Remover esta sugestão da biblioteca" };
                            x.MouseLeftButtonUp += (s, e) => {
                                // Marking the click handled keeps it from bubbling to the row's
                                // own handler, which would otherwise apply the very tag being
                                // removed. The popup is then closed and reopened so the list is
                                // rebuilt without it.
                                e.Handled = true;
                                ProdutividadeArtemis.Biblioteca.BibliotecaAction.RemoverEtiquetaSugerida(tag);
                                _popTags.IsOpen = false; _AbrirPopupTags(ancora);   // recarrega lista
                            };
                            Grid.SetColumn(x, 1); grid.Children.Add(x);
                        }
                        linha.Child = grid;
                        linha.MouseEnter += (s, e) => linha.Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoSecaoSutilBrush;
                        linha.MouseLeave += (s, e) => linha.Background = Brushes.Transparent;
                        linha.MouseLeftButtonUp += (s, e) => {
                            _popTags.IsOpen = false; _txtTag.Text = tag; _AdicionarTag();
                        };
                        stkPop.Children.Add(linha);
                    };

                    // "+ Criar nova etiqueta" no topo
                    var criar = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(9, 6, 6, 6),
                                             Background = Brushes.Transparent, Cursor = Cursors.Hand,
                                             ToolTip = "Digitar o nome de uma etiqueta nova (ela e criada, aplicada e vira sugestao)" };
                    criar.Child = new TextBlock { Text = "＋  Criar etiqueta nova…", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                                                  Foreground = BibUI.Br("#1464BE") };
                    criar.MouseEnter += (s, e) => criar.Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoSecaoSutilBrush;
                    criar.MouseLeave += (s, e) => criar.Background = Brushes.Transparent;
                    // Does not create anything by itself. It empties and focuses the text box and
                    // shows a hint, and the tag is created later by _AdicionarTag.
                    criar.MouseLeftButtonUp += (s, e) => {
                        _popTags.IsOpen = false; _txtTag.Text = "";
                        _txtTag.Focus(); _lblFeedback.Text = "Digite o nome da NOVA etiqueta e dê Enter (ou clique +).";
                        _lblFeedback.Visibility = Visibility.Visible;
                    };
                    stkPop.Children.Add(criar);

                    // The first separator appears only when some rows follow the create row. The
                    // second one splits suggestions from used tags.
                    if (sugeridas.Count > 0 || deTipos.Count > 0)
                        stkPop.Children.Add(new Border { Height = 1, Background = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, Margin = new Thickness(6, 4, 6, 4) });

                    foreach (var t in sugeridas) AddLinha(t, true);
                    if (deTipos.Count > 0)
                    {
                        stkPop.Children.Add(new Border { Height = 1, Background = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, Margin = new Thickness(6, 4, 6, 4) });
                        foreach (var t in deTipos) AddLinha(t, false);
                    }
                    if (stkPop.Children.Count == 0)
                        stkPop.Children.Add(new TextBlock { Text = "Sem sugestões — digite e dê Enter.", FontSize = 10.5,
                                                            Foreground = Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaBrush, Margin = new Thickness(9, 6, 9, 6) });

                    // The list scrolls once it grows past 230 px.
                    ScrollViewer scroll = new ScrollViewer { Content = stkPop, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 230 };
                    Border wrap = new Border { Background = Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardBrush,
                                               BorderBrush = Artemis.FrontEnd.Shared.ArtemisTheme.BordaBrush, BorderThickness = new Thickness(1),
                                               CornerRadius = new CornerRadius(8), Padding = new Thickness(4), MinWidth = 200,
                                               Child = scroll };
                    // A new Popup replaces the field on each open, and the toggle check above
                    // reads that field. StaysOpen false closes it on an outside click.
                    _popTags = new Popup { PlacementTarget = ancora, Placement = PlacementMode.Bottom, StaysOpen = false,
                                            AllowsTransparency = true, Child = wrap, VerticalOffset = 3 };
                    _popTags.IsOpen = true;
                }
                catch { }
            }

            /// <summary>
            /// Rebuilds all chips from the given list. A null list just leaves the panel empty.
            /// Each chip's ✕ captures its own tag and removes only that one; marking the click
            /// handled stops it from reaching parent elements.
            /// </summary>
            private void _RenderTags(List<string> tags)
            {
                _wrapTags.Children.Clear();
                if (tags == null) return;
                foreach (var t in tags)
                {
                    string tag = t;
                    var chip = new Border { Background = BibUI.Br("#1464BE"), CornerRadius = new CornerRadius(9),
                                            Padding = new Thickness(8, 2, 5, 3), Margin = new Thickness(0, 0, 5, 5) };
                    var sp = new StackPanel { Orientation = Orientation.Horizontal };
                    sp.Children.Add(new TextBlock { Text = tag, FontSize = 10, FontWeight = FontWeights.SemiBold,
                                                   Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
                    var x = new TextBlock { Text = "✕", FontSize = 9, Foreground = Brushes.White, Opacity = 0.75,
                                           Margin = new Thickness(5, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
                                           Cursor = Cursors.Hand, ToolTip = "Remover etiqueta" };
                    x.MouseLeftButtonUp += (s, e) => { _RemoverTag(tag); e.Handled = true; };
                    sp.Children.Add(x);
                    chip.Child = sp;
                    _wrapTags.Children.Add(chip);
                }
            }

            /// <summary>
            /// Normalizes input by turning '|' into '/' and trimming, so " A|B " becomes "A/B".
            /// Empty input or a lone "/" opens the tag popup at _envTag instead. The file is
            /// written only when the tag is not already present, ignoring case. The tag is still
            /// added to suggestions, the box is cleared, the chips are rebuilt and the owner
            /// reloads.
            /// </summary>
            private void _AdicionarTag()
            {
                if (_atual == null) return;
                string t = (_txtTag.Text ?? "").Replace("|", "/").Trim();
                if (t.Length == 0 || t == "/") { _AbrirPopupTags(_envTag); return; }
                try
                {
                    var info = ProdutividadeArtemis.Biblioteca.MetaBiblioteca.Ler(_atual.CaminhoArquivo);
                    if (!info.Etiquetas.Any(x => x.Equals(t, StringComparison.OrdinalIgnoreCase)))
                    {
                        info.Etiquetas.Add(t);
                        ProdutividadeArtemis.Biblioteca.MetaBiblioteca.Gravar(_atual.CaminhoArquivo, info);
                    }
                    // Runs even when the item already had the tag, so a tag picked from the used
                    // list also becomes a suggestion.
                    ProdutividadeArtemis.Biblioteca.BibliotecaAction.AdicionarEtiquetaSugerida(t);
                    _txtTag.Text = "";
                    _RenderTags(info.Etiquetas);
                    // Reloads the owner so its list and filters reflect the new tag at once.
                    _dona._RecarregarTudo();   // atualiza a biblioteca na hora
                }
                catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
            }

            /// <summary>
            /// Removes every match ignoring case, so "porta" also drops "Porta" and "PORTA". The
            /// file is written back even when nothing matched.
            /// </summary>
            private void _RemoverTag(string t)
            {
                if (_atual == null) return;
                try
                {
                    var info = ProdutividadeArtemis.Biblioteca.MetaBiblioteca.Ler(_atual.CaminhoArquivo);
                    info.Etiquetas.RemoveAll(x => x.Equals(t, StringComparison.OrdinalIgnoreCase));
                    ProdutividadeArtemis.Biblioteca.MetaBiblioteca.Gravar(_atual.CaminhoArquivo, info);
                    _RenderTags(info.Etiquetas);
                    _dona._RecarregarTudo();
                }
                catch (Exception ex) { BibMsg.Show("Erro: " + ex.Message, "RaltaTix — Biblioteca"); }
            }
        }

        // ——— Selecionar famílias existentes do projeto p/ adicionar na biblioteca ———
        private partial class SelecionarFamiliasDialog : Window
        {
            /// <summary>
            /// Fixed label text for the choice of using each family's own category.
            /// </summary>
            private const string AUTO = "(Automática — categoria da família)";
            private TextBlock _lblCont; private TextBox _txtBusca; private ComboBox _cbo;
            /// <summary>
            /// Both results have private setters, so only the dialog itself assigns them.
            /// </summary>
            public List<Autodesk.Revit.DB.Family> Selecionadas { get; private set; }
            public string CategoriaOverride { get; private set; }
        }
    }
}
