/*
 * Builds the card for one library item as a Border around a four-column grid: a batch checkbox, a
 * thumbnail with optional badges, the name and metadata lines, and the action buttons. Each row
 * gets its own LinhaItem, and its handlers are attached to that row's controls, so every event
 * resolves to that row's item and border. The thumbnail tries a local preview file first, then a
 * remote preview loaded asynchronously and registered in _previewsPendentes, then a generic icon.
 * Comparing the item's Revit version with VERSAO_HOST decides the "↑" badge and whether the row is
 * dimmed with its actions disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using ProdutividadeArtemis.Biblioteca;

namespace Artemis.FrontEnd.Produtividade;

public partial class BibliotecaModerna : Window
{
    /// <summary>Estado de uma linha de item, compartilhado com os handlers da linha.</summary>
    private sealed partial class LinhaItem
    {
        /// <summary>
        /// Back-reference to the window that built the row.
        /// </summary>
        internal BibliotecaModerna Janela;
        internal ItemBiblioteca It;
        /// <summary>
        /// Highlight brush; _BuildRow also uses it as the border colour of a selected row.
        /// </summary>
        internal Brush CorDestaque;
        /// <summary>
        /// Outer border of the row. It is the control _BuildRow returns and the target of all
        /// row-level mouse handlers.
        /// </summary>
        internal Border Borda;
        /// <summary>
        /// Star glyph created in _BuildRow, stored on the row state next to the item it belongs to.
        /// </summary>
        internal TextBlock EstrelaFav;
    }

    /// <summary>Linha do item: checkbox + miniatura + nome/meta + ações.</summary>
    private Border _BuildRow(ItemBiblioteca it, List<int> evidenciaTipos = null)
    {
        var linha = new LinhaItem { Janela = this, It = it };
        // Selection is keyed by file path, so items that share a CaminhoArquivo show the same
        // selected state.
        bool selecionado = _selecao.Contains(it.CaminhoArquivo);
        linha.CorDestaque = BibUI.Br("#1464BE");
        linha.Borda = new Border
        {
            Background = selecionado ? ArtemisTheme.NavAtivoFundoBrush : ArtemisTheme.FundoCardBrush,
            BorderBrush = selecionado ? linha.CorDestaque : ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(selecionado ? 1.5 : 1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 7, 8, 7),
            Margin = new Thickness(0, 0, 2, 6),
            Cursor = Cursors.Hand
        };

        // Columns are checkbox (auto), thumbnail (auto), info (takes the remaining width) and
        // actions (auto).
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        linha.Borda.Child = grid;

        // checkbox de seleção em lote
        var chk = new CheckBox
        {
            IsChecked = selecionado,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Selecionar para carregar em lote"
        };
        BibUI.EstilizarCheck(chk);
        chk.Checked += linha.AoMarcar;
        chk.Unchecked += linha.AoDesmarcar;
        grid.Children.Add(chk);

        // miniatura
        var thumb = new Border
        {
            Width = 46,
            Height = 46,
            Background = ArtemisTheme.FundoSecaoSutilBrush,
            BorderBrush = ArtemisTheme.BordaBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0, 0, 9, 0)
        };
        // A local preview is used only when the path is non-empty and the file exists. Any
        // exception while building the image is swallowed, which leaves thumb.Child null so the
        // remote and icon fallbacks below still apply.
        if (!string.IsNullOrEmpty(it.CaminhoPreview) && File.Exists(it.CaminhoPreview))
        {
            try
            {
                var img = new Image
                {
                    Source = _BitmapSemLock(it.CaminhoPreview),
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(3)
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                thumb.Child = img;
            }
            catch
            {
            }
        }
        // The remote preview is tried only when no local image attached and the item has both a
        // preview URL and a remote id. The thumb is registered under IdRemoto before the load
        // starts. Another row with the same id overwrites the entry, so only the last registered
        // thumbnail stays in the dictionary.
        if (thumb.Child == null && it.EhRemoto && !string.IsNullOrEmpty(it.UrlPreview) && !string.IsNullOrEmpty(it.IdRemoto))
        {
            _previewsPendentes[it.IdRemoto] = thumb;
            // The call is not awaited, so the row is returned before the preview arrives, and the
            // placeholder icon below is shown in the meantime.
            _CarregarPreviewRemotoAsync(it);
        }
        // Reached whenever nothing is attached yet, including while a remote preview is still
        // pending.
        if (thumb.Child == null)
        {
            var icone = BibUI.Icon(BibUI.GeoImagem(), ArtemisTheme.TextoDicaBrush, 16, 1.3);
            icone.Opacity = 0.5;
            thumb.Child = icone;
        }
        Grid.SetColumn(thumb, 1);

        // selos sobre a miniatura: versão antiga (↑) e RaltaTix (A)
        bool versaoAntiga = !it.EhRemoto && !it.PessoalAx && it.Tipo == TipoItem.Familia
            && it.VersaoRevit.HasValue && it.VersaoRevit.Value < VERSAO_HOST;
        bool seloAx = it.EhRemoto || it.PessoalAx;
        if (versaoAntiga || seloAx)
        {
            // The thumbnail is wrapped so the badges can overlay it. ClipToBounds false lets their
            // negative margins push them past its edges.
            var pilha = new Grid { ClipToBounds = false };
            pilha.Children.Add(thumb);
            thumb.Margin = new Thickness(0, 0, 9, 0);
            if (versaoAntiga)
            {
                var seloVersao = new Border
                {
                    Width = 17,
                    Height = 17,
                    CornerRadius = new CornerRadius(9),
                    Background = BibUI.Br("#D97706"),
                    BorderBrush = ArtemisTheme.FundoCardBrush,
                    BorderThickness = new Thickness(1.5),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 6, -3),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = "↑",
                        FontSize = 10.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // Example: "Salva no Revit 2022 — o projeto atual é 2024." followed by the hint to
                // use "Atualizar famílias".
                thumb.ToolTip = "Salva no Revit " + it.VersaoRevit.Value + " — o projeto atual é " + VERSAO_HOST
                    + ". Use “Atualizar famílias” para converter.";
                pilha.Children.Add(seloVersao);
            }
            if (seloAx)
            {
                var seloRemoto = new Border
                {
                    Width = 17,
                    Height = 17,
                    CornerRadius = new CornerRadius(9),
                    Background = BibUI.Br(it.PessoalAx ? "#FFB800" : "#00D9FF"),
                    BorderBrush = ArtemisTheme.FundoCardBrush,
                    BorderThickness = new Thickness(1.5),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(-4, 0, 0, -3),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = "A",
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = BibUI.Br("#0D1B3E"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // The version tooltip set just above wins. The RaltaTix text is shown only when
                // the item is not also an outdated family.
                if (thumb.ToolTip == null)
                {
                    // Three texts: a personal item with SubstituiIdRemoto is an edited copy of an
                    // official item, a personal item without it is the user's own, and a remote
                    // item shows either offline availability or its download size.
                    thumb.ToolTip = it.PessoalAx
                        ? (!string.IsNullOrEmpty(it.SubstituiIdRemoto)
                            ? "Biblioteca RaltaTix — cópia EDITADA por você (o reset restaura a oficial)"
                            : "Biblioteca RaltaTix — item PESSOAL seu (o reset remove)")
                        : "Biblioteca RaltaTix" + (BibliotecaRemota.ArquivoBaixado(it)
                            ? " — disponível offline"
                            : " — será baixada no primeiro uso (" + it.TamanhoFormatado() + ")");
                }
                pilha.Children.Add(seloRemoto);
            }
            // When badges exist, the wrapper grid takes column 1 in place of the bare thumbnail.
            Grid.SetColumn(pilha, 1);
            grid.Children.Add(pilha);
        }
        else
        {
            grid.Children.Add(thumb);
        }

        // Created before the title because _TextoDeslizante receives it; the buttons are only
        // added to it further down.
        var acoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        // nome
        var titulo = new TextBlock
        {
            Text = BibliotecaAction.NomeCanonicoVersao(it.Nome),
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            ToolTip = it.Nome
        };
        // The fallback colour #0D1B3E is used when the card brush is not a SolidColorBrush, since
        // the `as` cast then yields null.
        info.Children.Add(_TextoDeslizante(titulo, linha.Borda,
            (ArtemisTheme.FundoCardBrush as SolidColorBrush)?.Color ?? BibUI.Hex("#0D1B3E"), acoes));

        // meta: origem · tipo · categoria · tamanho
        string prefixoTipo =
            it.Tipo == TipoItem.Modelo && it.Conteudo == "sistema" ? "Sistema · " :
            it.Tipo == TipoItem.Modelo && it.Conteudo == "vistas" ? "Modelos de vista · " :
            it.Tipo == TipoItem.Modelo ? "Pré-modelagem · " :
            it.Tipo == TipoItem.Imagem ? "Imagem · " : "";
        string meta;
        // The personal check comes first, so an item that is both personal and remote gets the
        // personal text. A remote item not yet downloaded ends with " · ☁", as in "RaltaTix ·
        // Portas · <size> · ☁".
        if (it.PessoalAx)
        {
            meta = "RaltaTix · " + (!string.IsNullOrEmpty(it.SubstituiIdRemoto) ? "editado" : "pessoal") + " · "
                + prefixoTipo + it.Categoria + " · " + it.TamanhoFormatado();
        }
        else if (it.EhRemoto)
        {
            meta = "RaltaTix · " + prefixoTipo + it.Categoria + " · " + it.TamanhoFormatado()
                + (BibliotecaRemota.ArquivoBaixado(it) ? "" : " · ☁");
        }
        else
        {
            meta = prefixoTipo + it.Categoria + " · " + it.TamanhoFormatado();
        }
        Brush corMeta;
        // Colour rule: personal RaltaTix items are gold; remote items and any non-family local
        // item are cyan; only local families use the hint colour.
        if (!it.PessoalAx)
        {
            // Local non-family items such as models and images also become cyan here. Only a local
            // family falls through to TextoDicaBrush.
            corMeta = it.EhRemoto || it.Tipo != TipoItem.Familia ? BibUI.Br("#00D9FF") : ArtemisTheme.TextoDicaBrush;
        }
        else
        {
            corMeta = BibUI.Br("#FFB800");
        }
        info.Children.Add(new TextBlock
        {
            Text = meta,
            FontSize = 9.5,
            Foreground = corMeta,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = it.EhRemoto && !BibliotecaRemota.ArquivoBaixado(it)
                ? "☁ Será baixada no primeiro uso (" + it.TamanhoFormatado() + ")"
                : null
        });

        // etiquetas
        if (it.Etiquetas != null && it.Etiquetas.Count > 0)
        {
            // The line shows tags joined by " · ", while the tooltip lists them comma-separated so
            // truncated text can still be read in full.
            info.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", it.Etiquetas.ToArray()),
                FontSize = 9,
                Foreground = BibUI.Br("#1464BE"),
                Margin = new Thickness(0, 1, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "Etiquetas: " + string.Join(", ", it.Etiquetas.ToArray())
            });
        }

        // cópia editada sobre versão oficial antiga
        if (_CopiaDesatualizada(it))
        {
            // Shown when _CopiaDesatualizada reports an edited copy made over an older official
            // version; the right-click menu is where the user resolves it.
            info.Children.Add(new TextBlock
            {
                Text = "⬆ a família oficial foi atualizada — clique-direito para opções",
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BibUI.Br("#D97706"),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = "Sua cópia editada foi feita sobre uma versão antiga. No clique-direito: manter sua edição ou descartar e usar a oficial atualizada."
            });
        }

        // tipos que casaram com a busca
        if (evidenciaTipos != null && evidenciaTipos.Count > 0 && it.Tipos != null)
        {
            // The search indices are kept only where linha.TipoCasa accepts them, then mapped to
            // names by linha.NomeTipo. The block needs both non-empty evidenciaTipos and non-null
            // it.Tipos.
            List<string> tiposCasados = evidenciaTipos.Where(linha.TipoCasa).Select(linha.NomeTipo).ToList();
            if (tiposCasados.Count > 0)
            {
                // At most two names are shown. Example: five matches give "A · B  (+3)", and the
                // tooltip lists all five.
                string texto = string.Join(" · ", tiposCasados.Take(2).ToArray());
                if (tiposCasados.Count > 2)
                {
                    texto = texto + "  (+" + (tiposCasados.Count - 2) + ")";
                }
                info.Children.Add(new TextBlock
                {
                    Text = "tipo: " + texto,
                    FontSize = 9,
                    Foreground = BibUI.Br("#00D9FF"),
                    Margin = new Thickness(0, 1, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = "Casou nos tipos: " + string.Join(", ", tiposCasados.ToArray())
                });
            }
        }
        Grid.SetColumn(info, 2);
        grid.Children.Add(info);

        // ações
        Button btnCarregar = BibUI.IconBtnPrimario(BibUI.GeoDownload(), "Carregar no projeto ativo");
        // The load button comes first in the action strip, with a small gap before the star.
        btnCarregar.Margin = new Thickness(0, 0, 3, 0);
        btnCarregar.Click += linha.AoCarregar;
        acoes.Children.Add(btnCarregar);

        // The star's glyph, colour and tooltip all come from this one favourite lookup made when
        // the row is built.
        bool favorito = BibliotecaFavoritos.EhFavorito(it);
        linha.EstrelaFav = new TextBlock
        {
            Text = favorito ? "★" : "☆",
            FontSize = 14,
            Foreground = favorito ? BibUI.Br("#FFB800") : ArtemisTheme.TextoDicaBrush,
            Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = favorito ? "Remover dos favoritos" : "Adicionar aos favoritos"
        };
        linha.EstrelaFav.MouseLeftButtonUp += linha.AoClicarFavorito;
        acoes.Children.Add(linha.EstrelaFav);

        // Local items can be moved or removed. Remote items only get a hide button, whose tooltip
        // says the reset restores it.
        if (!it.EhRemoto)
        {
            Button btnMover = BibUI.IconBtn(BibUI.GeoSwap(), "Mover de categoria", 12);
            btnMover.Click += linha.AoMover;
            acoes.Children.Add(btnMover);
            Button btnRemover = BibUI.IconBtn(BibUI.GeoClose(), "Remover da biblioteca", 9);
            btnRemover.Click += linha.AoRemover;
            acoes.Children.Add(btnRemover);
        }
        else
        {
            Button btnOcultar = BibUI.IconBtn(BibUI.GeoClose(), "Ocultar da visão RaltaTix (o reset restaura)", 9);
            btnOcultar.Click += linha.AoOcultar;
            acoes.Children.Add(btnOcultar);
        }
        Grid.SetColumn(acoes, 3);
        grid.Children.Add(acoes);

        // Row-level handlers sit on the whole border, so clicks on the name or the thumbnail reach
        // them too.
        linha.Borda.MouseLeftButtonUp += linha.AoClicar;
        linha.Borda.MouseRightButtonUp += linha.AoClicarDireito;
        // Being a tunnelling preview event, it fires on the border before child controls such as
        // the buttons get the press.
        linha.Borda.PreviewMouseLeftButtonDown += linha.AoPressionar;
        linha.Borda.MouseMove += linha.AoArrastar;
        linha.Borda.MouseEnter += linha.AoEntrar;
        linha.Borda.MouseLeave += linha.AoSair;

        // item salvo em versão posterior do Revit: linha esmaecida e sem ações
        if (it.VersaoRevit.HasValue && it.VersaoRevit.Value > VERSAO_HOST)
        {
            linha.Borda.Opacity = 0.45;
            chk.IsEnabled = false;
            // Only Button children are disabled. The star is a TextBlock, so it keeps its click
            // handler, and the border's mouse handlers stay attached.
            foreach (object filho in acoes.Children)
            {
                if (filho is Button botao)
                {
                    botao.IsEnabled = false;
                    botao.Opacity = 0.4;
                }
            }
            info.Children.Add(new TextBlock
            {
                Text = "⚠ versão posterior do Revit (" + it.VersaoRevit + ")",
                FontSize = 9.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = BibUI.Br("#D97706"),
                Margin = new Thickness(0, 2, 0, 0)
            });
            // Local items are told to open the library in the newer Revit; remote items are told
            // which Revit version they need.
            linha.Borda.ToolTip = !it.EhRemoto
                ? "Salvo no Revit " + it.VersaoRevit + " — não abre no Revit " + VERSAO_HOST
                    + ". Abra a biblioteca no Revit " + it.VersaoRevit + " (ou re-salve o item de lá)."
                : "Família da Biblioteca RaltaTix disponível a partir do Revit " + it.VersaoRevit
                    + " — não abre no Revit " + VERSAO_HOST + ".";
        }
        // The returned border is the finished row, with every handler above already bound to this
        // row's LinhaItem.
        return linha.Borda;
    }
}
