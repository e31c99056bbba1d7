/*
 * Turns one support tutorial into a WPF view. The constructor builds a single vertical StackPanel
 * once, appending in order a breadcrumb, a header with metadata pills, the tutorial's Markdown
 * body, a footer with vote and completion buttons, and cards for related tutorials. The Markdown
 * is read from disk through IndiceLoader and parsed line by line, with each line becoming one
 * block. _AdicionarInline handles inline bold, italic and code for paragraphs, list items and
 * callouts. Completion and vote state are read from ProgressoUsuario at build time, and clicks
 * write back to it and ask the host window for toasts or navigation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Secoes
{
    /// <summary>
    /// Mini renderer de Markdown especifico pra os conteudos da Central de Suporte.
    /// Suporta: titulo (#), subtitulo (##), parágrafos, listas numeradas (1.) e com bullet (-),
    /// blocos de codigo (```), callouts (>), imagens (![alt](arquivo.png)), negrito (**x**).
    /// </summary>
    public class ArtigoPage
    {
        /// <summary>
        /// The tutorial being shown; its Id, Categoria, ArquivoMd and Relacionados drive every
        /// section of the page.
        /// </summary>
        private readonly TutorialInfo _t;
        /// <summary>
        /// Used only for lookups: category names by Categoria Id and related tutorials by Id.
        /// </summary>
        private readonly IndiceConteudo _indice;
        /// <summary>
        /// Host window, used to navigate (back to the library, open a related tutorial) and to show
        /// toasts after clicks.
        /// </summary>
        private readonly CentralSuporteWindow _janela;
        /// <summary>
        /// Every section is appended to this one panel, including each block that _RenderMarkdown
        /// produces.
        /// </summary>
        private readonly StackPanel _root = new StackPanel();

        /// <summary>
        /// All UI is built here, so constructing the page reads the Markdown file and the user's
        /// progress immediately.
        /// </summary>
        public ArtigoPage(TutorialInfo t, IndiceConteudo indice, CentralSuporteWindow janela)
        {
            _t = t;
            _indice = indice;
            _janela = janela;
            _Build();
        }

        /// <summary>
        /// Returns the same panel on every call; a WPF element can have only one visual parent, so
        /// it can be shown in only one place at a time.
        /// </summary>
        public UIElement GetContent() => _root;

        /// <summary>
        /// The order of the Add calls is the on-screen order from top to bottom. _RenderMarkdown
        /// appends its blocks straight to _root, which is why it runs between the two separators
        /// instead of returning an element.
        /// </summary>
        private void _Build()
        {
            _root.Children.Add(_Breadcrumb());
            _root.Children.Add(_Header());
            _root.Children.Add(_Separador());
            var md = _CarregarMd();
            _RenderMarkdown(md);
            _root.Children.Add(_Separador());
            _root.Children.Add(_Rodape());
            _root.Children.Add(_Relacionados());
        }

        /// <summary>
        /// Builds a back pill followed by a "category / title" trail. When the tutorial's Categoria
        /// matches no category Id, the trail is left out and only the back pill shows.
        /// </summary>
        private UIElement _Breadcrumb()
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            var btnVoltar = new Border
            {
                Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
                Padding = new Thickness(12, 5, 14, 5), Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "‹  Voltar a biblioteca", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoCorpoBrush }
            };
            // Navigation goes through the host window using the section key "biblioteca".
            btnVoltar.MouseLeftButtonUp += (s, e) => _janela._AbrirSecao("biblioteca");
            sp.Children.Add(btnVoltar);

            var cat = _indice.Categorias.FirstOrDefault(c => c.Id == _t.Categoria);
            if (cat != null)
            {
                sp.Children.Add(new TextBlock
                {
                    Text = $"    /    {cat.Nome}    /    {_t.Titulo}",
                    FontSize = 11, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center
                });
            }
            return sp;
        }

        /// <summary>
        /// Builds the title, the description and a row of pills: duration, level, an optional
        /// category and a completed badge. The badge reflects progress at build time and is not
        /// refreshed when the footer button is clicked.
        /// </summary>
        private UIElement _Header()
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = _t.Titulo, FontSize = 28, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            sp.Children.Add(new TextBlock
            {
                Text = _t.Descricao, FontSize = 14, Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 6, 0, 14)
            });
            var meta = new StackPanel { Orientation = Orientation.Horizontal };
            meta.Children.Add(_MetaPill($"⏱ {_t.DuracaoMin} min"));
            meta.Children.Add(_MetaPill($"○ {_t.Nivel}"));
            var cat = _indice.Categorias.FirstOrDefault(c => c.Id == _t.Categoria);
            if (cat != null) meta.Children.Add(_MetaPill($"📚 {cat.Nome}"));
            if (ProgressoUsuario.TutorialConcluido(_t.Id))
                meta.Children.Add(_MetaPillOk("✓ Concluido"));
            sp.Children.Add(meta);
            return sp;
        }

        /// <summary>
        /// Neutral pill; the right margin of 8 spaces consecutive pills in the horizontal row.
        /// </summary>
        private Border _MetaPill(string txt)
        {
            return new Border
            {
                Background = ArtemisTheme.FundoSecaoSutilBrush, BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = txt, FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush }
            };
        }

        /// <summary>
        /// Same shape as _MetaPill but uses the success palette and semibold text, for the
        /// completed state.
        /// </summary>
        private Border _MetaPillOk(string txt)
        {
            return new Border
            {
                Background = ArtemisTheme.StatusOkFundoBrush, BorderBrush = ArtemisTheme.StatusOkTextoBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = txt, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = ArtemisTheme.StatusOkTextoBrush }
            };
        }

        /// <summary>
        /// Resolves ArquivoMd through IndiceLoader and reads the file as UTF-8. A missing file, or
        /// any exception raised while resolving or reading it, falls back to placeholder Markdown
        /// that renders as an H2 and a paragraph. An existing but empty file returns "" and leaves
        /// the body empty.
        /// </summary>
        private string _CarregarMd()
        {
            try
            {
                var caminho = IndiceLoader.CaminhoArquivo(_t.ArquivoMd);
                if (File.Exists(caminho))
                    return File.ReadAllText(caminho, Encoding.UTF8);
            }
            catch { }
            return "## Conteudo em preparacao\n\nEste tutorial sera publicado em breve. Enquanto isso, sinta-se a vontade para entrar em contato com a equipe se precisar de ajuda.";
        }

        /// <summary>
        /// Each source line becomes exactly one block, except inside fences and list runs. The
        /// checks run in a fixed order: code fence, headings, rule, callout, lists, block image,
        /// blank line, and finally paragraph as the catch-all. Consecutive plain lines are not
        /// joined, so a sentence wrapped across two lines renders as two paragraphs. Indented lines
        /// match none of the prefixes and become paragraphs.
        /// </summary>
        private void _RenderMarkdown(string md)
        {
            if (string.IsNullOrEmpty(md)) return;
            // Normalising CRLF first keeps a trailing '\r' out of every line. Otherwise
            // EndsWith(")") would fail for images and the carriage return would reach paragraph
            // text.
            var linhas = md.Replace("\r\n", "\n").Split('\n');
            int i = 0;
            while (i < linhas.Length)
            {
                var l = linhas[i];

                // Bloco de codigo
                if (l.StartsWith("```"))
                {
                    // Anything after the opening ``` on the same line, such as a language tag, is
                    // ignored. Lines are copied verbatim until the next line starting with ```. If
                    // there is no closing fence, the block runs to the end of the document.
                    var sb = new StringBuilder();
                    i++;
                    while (i < linhas.Length && !linhas[i].StartsWith("```"))
                    {
                        sb.AppendLine(linhas[i]);
                        i++;
                    }
                    _root.Children.Add(_BlocoCodigo(sb.ToString()));
                    // Skips the closing fence. When the fence was never closed, i is already past
                    // the end, and this just ends the loop.
                    i++;
                    continue;
                }

                // Heading text is kept literally: it never goes through _AdicionarInline, so **x**
                // inside a heading shows its asterisks.
                if (l.StartsWith("### "))
                { _root.Children.Add(_H3(l.Substring(4))); i++; continue; }
                if (l.StartsWith("## "))
                { _root.Children.Add(_H2(l.Substring(3))); i++; continue; }
                if (l.StartsWith("# "))
                { _root.Children.Add(_H1(l.Substring(2))); i++; continue; }

                // Any line beginning with three dashes becomes a horizontal separator, including
                // longer runs of dashes.
                if (l.StartsWith("---"))
                { _root.Children.Add(_Separador()); i++; continue; }

                // Each "> " line is a separate callout, so several quoted lines in a row become
                // several boxes. A ">" with no following space falls through to paragraph.
                if (l.StartsWith("> "))
                { _root.Children.Add(_Callout(l.Substring(2))); i++; continue; }

                // Listas
                if (l.StartsWith("- ") || l.StartsWith("* "))
                {
                    // Collects the run of consecutive bullet lines. A blank line between items
                    // ends the run, so the remaining items start a second list.
                    var itens = new List<string>();
                    while (i < linhas.Length && (linhas[i].StartsWith("- ") || linhas[i].StartsWith("* ")))
                    {
                        itens.Add(linhas[i].Substring(2));
                        i++;
                    }
                    _root.Children.Add(_Lista(itens, numerada: false));
                    continue;
                }
                // Numbered items need digits, a dot and whitespace at the start of the line. The
                // source numbers are thrown away because _Lista renumbers from 1: "3. a" followed
                // by "7. b" displays as "1." and "2.".
                if (System.Text.RegularExpressions.Regex.IsMatch(l, @"^\d+\.\s"))
                {
                    var itens = new List<string>();
                    while (i < linhas.Length && System.Text.RegularExpressions.Regex.IsMatch(linhas[i], @"^\d+\.\s"))
                    {
                        // Group 1 holds everything after the number and its single whitespace
                        // character.
                        var m = System.Text.RegularExpressions.Regex.Match(linhas[i], @"^\d+\.\s(.*)");
                        itens.Add(m.Groups[1].Value);
                        i++;
                    }
                    _root.Children.Add(_Lista(itens, numerada: true));
                    continue;
                }

                // Imagem em bloco: ![alt](src.png)
                if (l.StartsWith("![") && l.Contains("](") && l.EndsWith(")"))
                {
                    // The whole line must be the image tag. The alt text cannot contain "]" and
                    // src cannot contain ")". If the match fails, the line falls through and
                    // renders as a paragraph showing the raw tag.
                    var m = System.Text.RegularExpressions.Regex.Match(l, @"^!\[(?<alt>[^\]]*)\]\((?<src>[^\)]+)\)$");
                    if (m.Success)
                    {
                        var img = _Imagem(m.Groups["src"].Value, m.Groups["alt"].Value);
                        // A missing or unreadable image still consumes its line but adds nothing
                        // to the page.
                        if (img != null) _root.Children.Add(img);
                        i++;
                        continue;
                    }
                }

                // Linha vazia ignora
                if (string.IsNullOrWhiteSpace(l))
                {
                    i++;
                    continue;
                }

                // Paragrafo
                _root.Children.Add(_Paragrafo(l));
                i++;
            }
        }

        /// <summary>
        /// Body headings stay smaller than the 28pt page title from _Header: H1 is 22, H2 is 17,
        /// and H3 is 14 in the accent colour.
        /// </summary>
        private TextBlock _H1(string txt)
        {
            return new TextBlock
            {
                Text = txt, FontFamily = new FontFamily("Segoe UI"), FontSize = 22, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 16, 0, 8)
            };
        }

        private TextBlock _H2(string txt)
        {
            return new TextBlock
            {
                Text = txt, FontFamily = new FontFamily("Segoe UI"), FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(0, 18, 0, 6)
            };
        }

        private TextBlock _H3(string txt)
        {
            return new TextBlock
            {
                Text = txt, FontFamily = new FontFamily("Segoe UI"), FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                Margin = new Thickness(0, 12, 0, 4)
            };
        }

        private TextBlock _Paragrafo(string txt)
        {
            // Suporta negrito simples com **texto** + inline code com `x` + regex simples
            var tb = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4),
                LineHeight = 21,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            // LineHeight 21 with BlockLineHeight fixes every line at the same height, so inline
            // code runs in another font do not change the spacing.
            _AdicionarInline(tb.Inlines, txt);
            return tb;
        }

        /// <summary>Tipografia clara para listas, com marcador em destaque.</summary>
        private StackPanel _Lista(List<string> itens, bool numerada)
        {
            // The left margin of 8 indents the whole list relative to paragraphs.
            var sp = new StackPanel { Margin = new Thickness(8, 6, 0, 6) };
            for (int idx = 0; idx < itens.Count; idx++)
            {
                var grid = new Grid();
                // A fixed 26px marker column with right-aligned markers keeps "9." and "10."
                // aligned on the dot, and starts every item's text at the same x.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.Margin = new Thickness(0, 2, 0, 2);

                // Marcador / número de lista na accent secundária
                var num = new TextBlock
                {
                    Text = numerada ? $"{idx + 1}." : "•",
                    FontSize = 13,
                    FontWeight = numerada ? FontWeights.SemiBold : FontWeights.Bold,
                    Foreground = ArtemisTheme.AccentSecundarioBrush,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                Grid.SetColumn(num, 0);
                grid.Children.Add(num);

                // Texto principal (TextoCorpoBrush) com FontSize 13
                var corpo = new TextBlock
                {
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 13,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    TextWrapping = TextWrapping.Wrap
                };
                // List items get the same inline bold, italic and code handling as paragraphs.
                _AdicionarInline(corpo.Inlines, itens[idx]);
                Grid.SetColumn(corpo, 1);
                grid.Children.Add(corpo);
                sp.Children.Add(grid);
            }
            return sp;
        }

        /// <summary>
        /// Code is shown in a read-only, borderless TextBox so readers can select and copy it.
        /// NoWrap keeps each source line on one visual line.
        /// </summary>
        private Border _BlocoCodigo(string codigo)
        {
            var border = new Border
            {
                Background = ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 8, 0, 8)
            };
            // TrimEnd removes the newline that AppendLine added after the last line, so no empty
            // row appears at the bottom of the box. The font string is a WPF fallback list that is
            // tried in order.
            border.Child = new TextBox
            {
                Text = codigo.TrimEnd('\n', '\r'),
                FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace"),
                FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap
            };
            return border;
        }

        /// <summary>
        /// The style is chosen from the start of the text. "⚠" or "AVISO" selects the error
        /// palette, "✓" or "OK" selects the success palette, and anything else gets the tip icon
        /// with accent colours.
        /// </summary>
        private Border _Callout(string txt)
        {
            // ⚠️ = warning / 💡 = dica / ✓ = checklist
            string icone = "💡";
            Brush corBorda = ArtemisTheme.AccentSecundarioBrush;
            Brush corFundo = ArtemisTheme.BotaoOutlineFundoSutilBrush;

            if (txt.StartsWith("⚠") || txt.StartsWith("AVISO") || txt.StartsWith("AVISO:"))
            { icone = "⚠"; corBorda = ArtemisTheme.StatusErroTextoBrush; corFundo = ArtemisTheme.StatusErroFundoBrush; }
            else if (txt.StartsWith("✓") || txt.StartsWith("OK"))
            { icone = "✓"; corBorda = ArtemisTheme.StatusOkTextoBrush; corFundo = ArtemisTheme.StatusOkFundoBrush; }

            // The border's own thickness is zero. The coloured edge comes from the 3px stripe in
            // the first grid column instead.
            var border = new Border
            {
                Background = corFundo,
                BorderBrush = corBorda,
                BorderThickness = new Thickness(0),  // sem borda colorida lateral — UI estudio
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 8, 0, 8)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The negative margin cancels the border's 14/10 padding, so the stripe reaches the
            // left edge and spans the full height. The icon and text margins then restore the
            // inner spacing.
            grid.Margin = new Thickness(-14, -10, -14, -10);

            var stripe = new Border { Background = corBorda };
            Grid.SetColumn(stripe, 0);
            grid.Children.Add(stripe);

            var ic = new TextBlock { Text = icone, FontSize = 14, Foreground = corBorda, Margin = new Thickness(10, 10, 0, 10), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(ic, 1);
            grid.Children.Add(ic);

            var tb = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6, 10, 14, 10)
            };
            // Remove prefixo de icone do texto se for ele o primeiro char
            if (txt.StartsWith(icone)) txt = txt.Substring(icone.Length).TrimStart();
            // By this point a leading icon equal to the chosen one has been removed, but a word
            // prefix such as "AVISO:" or "OK" stays in the displayed text.
            _AdicionarInline(tb.Inlines, txt);
            Grid.SetColumn(tb, 2);
            grid.Children.Add(tb);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Renderiza imagem do KB com holofote sutil ao redor (borda). Resolve o src
        /// via IndiceLoader. Se arquivo inexistente, retorna null (silencia).
        /// </summary>
        private UIElement _Imagem(string src, string alt)
        {
            try
            {
                // Image paths are resolved the same way as the Markdown file itself.
                var caminho = IndiceLoader.CaminhoArquivo(src);
                if (!File.Exists(caminho)) return null;

                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not kept open
                // afterwards. Freeze then makes the bitmap immutable.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(caminho, UriKind.Absolute);
                bi.EndInit();
                if (bi.CanFreeze) bi.Freeze();

                // Container com holofote — borda 1px + cantos arredondados.
                var holofote = new Border
                {
                    BorderBrush = ArtemisTheme.BordaSutilBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 10, 0, 12),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ClipToBounds = true,
                };

                // MaxWidth 720 caps wide screenshots, and Uniform keeps the aspect ratio. The
                // container's left alignment makes its border hug the image instead of stretching
                // across the page.
                var img = new Image
                {
                    Source = bi,
                    MaxWidth = 720,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                };
                holofote.Child = img;
                return holofote;
            }
            catch
            {
                // Decoding errors, such as a corrupt or unsupported file, also end up here, and
                // the caller then skips the image.
                return null;
            }
        }

        /// <summary>
        /// A 1px line with 18px above and below, used both between page sections and for "---"
        /// lines in the body.
        /// </summary>
        private Border _Separador()
        {
            return new Border
            {
                Height = 1, Background = ArtemisTheme.BordaSutilBrush, Margin = new Thickness(0, 18, 0, 18)
            };
        }

        /// <summary>
        /// Splits text into plain and formatted Runs. The alternation tries **bold** before
        /// *italic*, so a double-asterisk span is never read as italic. For example, "Use
        /// **Salvar** e `F5`" yields "Use ", bold "Salvar", " e ", and code "F5". Spans cannot nest
        /// or contain their own delimiter, and an unmatched ** or ` stays as literal text.
        /// </summary>
        private void _AdicionarInline(InlineCollection col, string texto)
        {
            var partes = new System.Text.RegularExpressions.Regex(@"(\*\*[^\*]+\*\*|\*[^\*]+\*|`[^`]+`)");
            int pos = 0;
            foreach (System.Text.RegularExpressions.Match m in partes.Matches(texto))
            {
                // Emits the plain text lying between the end of the previous match and the start
                // of this one.
                if (m.Index > pos) col.Add(new Run(texto.Substring(pos, m.Index - pos)));
                var val = m.Value;
                // Trim('*') strips every asterisk at both ends, which for a matched span is
                // exactly its delimiters.
                if (val.StartsWith("**")) col.Add(new Run(val.Trim('*')) { FontWeight = FontWeights.SemiBold });
                else if (val.StartsWith("*")) col.Add(new Run(val.Trim('*')) { FontStyle = FontStyles.Italic });
                else if (val.StartsWith("`")) col.Add(new Run(val.Trim('`')) {
                    FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace"),
                    Background = ArtemisTheme.BordaSutilBrush,
                    Foreground = ArtemisTheme.AccentSecundarioBrush
                });
                pos = m.Index + m.Length;
            }
            // Emits whatever follows the last match; with no matches at all, the whole string
            // becomes one plain Run.
            if (pos < texto.Length) col.Add(new Run(texto.Substring(pos)));
        }

        private UIElement _Rodape()
        {
            var border = new Border
            {
                Background = ArtemisTheme.FundoSecaoSutilBrush, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 6, 0, 6)
            };
            // The star column takes the vote block and the Auto column sizes to the completion
            // button, pushing the button to the right edge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Voto
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text = "Foi util?",
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoCorpoBrush
            });
            var sp2 = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            sp2.Children.Add(_BotaoVoto("👍 Sim", 1));
            sp2.Children.Add(_BotaoVoto("👎 Nao", -1));
            sp.Children.Add(sp2);
            Grid.SetColumn(sp, 0);
            grid.Children.Add(sp);

            // Marcar como concluido
            bool concluido = ProgressoUsuario.TutorialConcluido(_t.Id);
            // The initial colour and label come from progress as read when the page is built.
            var btnConcluir = new Border
            {
                Background = concluido ? ArtemisTheme.StatusOkTextoBrush : ArtemisTheme.AccentSecundarioBrush,
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(18, 8, 18, 8),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = concluido ? "✓ Marcado como concluido" : "Marcar como concluido",
                    FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White
                }
            };
            // Each click marks the tutorial complete and shows the toast, even if it was already
            // complete. The button is restyled in place, but the header badge keeps its build-time
            // state.
            btnConcluir.MouseLeftButtonUp += (s, e) =>
            {
                ProgressoUsuario.MarcarTutorialConcluido(_t.Id);
                _janela.MostrarToast("Tutorial concluido. +1 progresso na trilha.", "✓");
                btnConcluir.Background = ArtemisTheme.StatusOkTextoBrush;
                ((TextBlock)((Border)btnConcluir).Child).Text = "✓ Marcado como concluido";
            };
            Grid.SetColumn(btnConcluir, 1);
            grid.Children.Add(btnConcluir);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Builds a vote pill. The value 1 or -1 is compared with the stored vote once, at build
        /// time, to decide whether this pill starts highlighted.
        /// </summary>
        private Border _BotaoVoto(string texto, int voto)
        {
            bool selecionado = ProgressoUsuario.VotoTutorial(_t.Id) == voto;
            var b = new Border
            {
                Background = selecionado ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaSutilBrush, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18), Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = texto, FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = selecionado ? Brushes.White : ArtemisTheme.TextoCorpoBrush
                }
            };
            // Records the vote and shows a toast. Neither pill's colours change here, so the
            // highlight only moves when the page is built again.
            b.MouseLeftButtonUp += (s, e) =>
            {
                ProgressoUsuario.VotarTutorial(_t.Id, voto);
                _janela.MostrarToast("Voto registrado. Obrigado!", "★");
            };
            return b;
        }

        private UIElement _Relacionados()
        {
            // With no related ids, a 30px spacer is returned so the footer still has space below
            // it.
            if (_t.Relacionados == null || _t.Relacionados.Count == 0) return new Border { Height = 30 };

            var sp = new StackPanel { Margin = new Thickness(0, 20, 0, 20) };
            sp.Children.Add(new TextBlock
            {
                Text = "TUTORIAIS RELACIONADOS", FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 0, 0, 10)
            });
            var lista = new WrapPanel();
            foreach (var idRel in _t.Relacionados)
            {
                // Ids that are not in the index are skipped. If none resolve, the heading still
                // appears above an empty WrapPanel.
                var rel = _indice.Tutoriais.FirstOrDefault(x => x.Id == idRel);
                if (rel == null) continue;
                var captRel = rel;
                // Cards have a fixed 260×70 size and flow in the WrapPanel, wrapping onto new rows
                // as the width runs out.
                var card = new Border
                {
                    Width = 260, Height = 70, Margin = new Thickness(0, 0, 12, 12),
                    CornerRadius = new CornerRadius(8),
                    Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaSutilBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 10, 14, 10), Cursor = Cursors.Hand
                };
                var sp2 = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                sp2.Children.Add(new TextBlock
                {
                    Text = $"▢  {rel.Titulo}", FontSize = 12,
                    FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush
                });
                sp2.Children.Add(new TextBlock
                {
                    Text = $"{rel.DuracaoMin} min  •  {rel.Nivel}", FontSize = 10,
                    Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 4, 0, 0)
                });
                card.Child = sp2;
                // Clicking a card asks the host window to open the related tutorial.
                card.MouseLeftButtonUp += (s, e) => _janela.AbrirTutorial(captRel);
                lista.Children.Add(card);
            }
            sp.Children.Add(lista);
            return sp;
        }
    }
}
