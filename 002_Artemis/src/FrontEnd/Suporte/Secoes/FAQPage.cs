/*
 * Builds a WPF FAQ section with a search box, a row of category chips and an accordion list of
 * questions from the content index. Answer texts are read from a markdown file when the page is
 * built. Each keystroke or chip click rebuilds the whole list through _Renderizar, which filters
 * by the active category and by a case-insensitive substring of the question, then sorts by the
 * Uteis count. The two accordion dictionaries hold only the items of the latest render, and
 * opening one item collapses the others. Vote clicks go to ProgressoUsuario and show a toast on
 * the owning window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Componentes;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;

namespace Artemis.FrontEnd.Suporte.Secoes {
    public class FAQPage {
        private readonly IndiceConteudo _indice;
        private readonly CentralSuporteWindow _janela;
        private readonly StackPanel _root;

        private TextBox _busca;
        private StackPanel _listaHost;
        /// <summary>
        /// "_todas" is the id of the all-categories chip; while it is active, _Renderizar skips the
        /// category test entirely.
        /// </summary>
        private string _categoriaAtiva = "_todas";

        /// <summary>
        /// Keyed by the heading text of each "## " section in perguntas.md and looked up with
        /// FAQInfo.Ancora, not with the FAQ Id.
        /// </summary>
        private readonly Dictionary<string, string> _respostas = new Dictionary<string, string>();

        /// <summary>
        /// Both maps are keyed by FAQ Id, cleared on every render and refilled only with the items
        /// currently shown, so they never hold items hidden by the filters.
        /// </summary>
        private readonly Dictionary<string, Border> _accordionItems    = new Dictionary<string, Border>();
        private readonly Dictionary<string, StackPanel> _accordionBodies = new Dictionary<string, StackPanel>();

        public FAQPage(IndiceConteudo indice, CentralSuporteWindow janela) {
            _indice = indice;
            _janela = janela;
            _root   = new StackPanel();
            // Answers must be loaded before _Build, because _Build ends with _Renderizar, which
            // reads _respostas to fill each item body.
            _CarregarRespostas();
            _Build();
        }

        public UIElement GetContent() => _root;

        /// <summary>
        /// Ids that are unknown or filtered out of the current list are ignored. When found, the
        /// body is made visible, while the arrow and border stay as _FecharTodos left them.
        /// </summary>
        public void FocarFAQ(string faqId) {
            if (_accordionItems.TryGetValue(faqId, out _)) _ExpandirFAQ(faqId);
        }

        private void _Build() {
            var searchBox = new Border {
                Background      = ArtemisTheme.InputFundoBrush,
                BorderBrush     = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(14, 8, 14, 8),
                Margin          = new Thickness(0, 0, 0, 16)
            };
            var searchGrid = new Grid();
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchGrid.Children.Add(new TextBlock { Text = "\uD83D\uDD0D", FontSize = 13, Foreground = ArtemisTheme.TextoDicaBrush, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            _busca = new TextBox { FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontSize = 13, Foreground = ArtemisTheme.InputTextoBrush, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
            // Every text change rebuilds the list from scratch, which also collapses any open
            // item.
            _busca.TextChanged += (s, e) => _Renderizar();
            Grid.SetColumn(_busca, 1);
            searchGrid.Children.Add(_busca);
            searchBox.Child = searchGrid;
            _root.Children.Add(searchBox);

            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 18) };
            _root.Children.Add(chips);
            _MontarChipsCategoria(chips);

            _listaHost = new StackPanel();
            _root.Children.Add(_listaHost);

            _Renderizar();
        }

        private void _MontarChipsCategoria(WrapPanel host) {
            // The "Todas" entry is prepended with the same colour for light and dark themes. It
            // starts active because its chip gets id == "_todas" as the second argument.
            var todas = new List<(string id, string nome, string claro, string escuro)> {
                ("_todas", "Todas", "#7355C8", "#7355C8")
            };
            foreach (var cat in _indice.Categorias)
                todas.Add((cat.Id, cat.Nome, cat.CorClaro, cat.CorEscuro));

            foreach (var (id, nome, claro, escuro) in todas) {
                var chip = new ChipCategoriaControl(new CategoriaInfo { Id = id, Nome = nome, CorClaro = claro, CorEscuro = escuro }, id == "_todas");
                // Each click stores the chosen id and marks as active only the chips whose
                // CategoriaId equals it, then re-renders.
                chip.Clicado += (catId) => {
                    _categoriaAtiva = catId;
                    foreach (var c in host.Children.OfType<ChipCategoriaControl>())
                        c.Ativo = c.CategoriaId == catId;
                    _Renderizar();
                };
                host.Children.Add(chip);
            }
        }

        private void _Renderizar() {
            _listaHost.Children.Clear();
            _accordionItems.Clear();
            _accordionBodies.Clear();

            // A null text is treated as empty. For example, "  Senha " becomes "senha" and matches
            // a question containing "SENHA".
            string termo = (_busca.Text ?? "").Trim().ToLowerInvariant();

            // An empty term passes every question. OrderByDescending is stable, so Uteis values 5,
            // 12, 5 come out as 12 and then the two 5s in their index order.
            var lista = _indice.FAQ
                .Where(f =>
                    (_categoriaAtiva == "_todas" || f.Categoria == _categoriaAtiva) &&
                    (termo.Length == 0 || f.Pergunta.ToLowerInvariant().Contains(termo))
                )
                .OrderByDescending(f => f.Uteis)
                .ToList();

            // When nothing matches, only the message is added, and the dictionaries stay empty
            // until the next render.
            if (lista.Count == 0) {
                _listaHost.Children.Add(new TextBlock {
                    Text       = "Nenhuma pergunta encontrada com esses filtros.",
                    FontSize   = 13,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    Margin     = new Thickness(4, 20, 0, 20)
                });
                return;
            }

            foreach (var f in lista)
                _listaHost.Children.Add(_AccordionItem(f));
        }

        private Border _AccordionItem(FAQInfo f) {
            var wrapper = new Border {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(0, 0, 0, 8),
                Padding         = new Thickness(0)
            };
            var inner = new StackPanel();
            wrapper.Child = inner;

            // Cabecalho clicavel
            var header = new Border {
                Padding   = new Thickness(18, 14, 18, 14),
                Cursor    = Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent
            };
            // The three columns are the arrow, the stretching question and the count. _FecharTodos
            // finds the arrow as the first child of this grid, inside the header, which is the
            // first child of inner.
            var hGrid = new Grid();
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            hGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var seta = new TextBlock { Text = "▶", FontSize = 11, FontWeight=FontWeights.Bold, Foreground = ArtemisTheme.AccentSecundarioBrush, Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            hGrid.Children.Add(seta);
            var perg = new TextBlock { Text = f.Pergunta, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(perg, 1);
            hGrid.Children.Add(perg);
            var uteisLabel = new TextBlock {
                Text              = f.Uteis + " uteis",
                FontSize          = 10,
                Foreground        = ArtemisTheme.TextoDicaBrush,
                Margin            = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(uteisLabel, 2);
            hGrid.Children.Add(uteisLabel);
            header.Child = hGrid;
            inner.Children.Add(header);

            var body = new StackPanel { Margin = new Thickness(46, 0, 18, 16), Visibility = Visibility.Collapsed };
            // FAQs whose anchor has no section in the markdown file show the placeholder text.
            string resposta = _respostas.TryGetValue(f.Ancora, out var r) ? r : "Resposta em preparacao.";
            body.Children.Add(new TextBlock { Text = resposta, FontSize = 12, Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap, LineHeight = 20, LineStackingStrategy = LineStackingStrategy.BlockLineHeight });
            var votoPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            var f2 = f;
            // Votes are +1 for useful and -1 for not useful, matching the value
            // ProgressoUsuario.VotoFAQ is compared against.
            votoPanel.Children.Add(_BotaoVoto("\uD83D\uDC4D Util",    1, f2));
            votoPanel.Children.Add(_BotaoVoto("\uD83D\uDC4E Nao util", -1, f2));
            body.Children.Add(votoPanel);
            inner.Children.Add(body);

            // The open state is read before _FecharTodos collapses everything. Clicking an open
            // item therefore just closes it, while clicking a closed one closes the rest and opens
            // it.
            header.MouseLeftButtonUp += (s, e) => {
                bool open = body.Visibility == Visibility.Visible;
                _FecharTodos();
                if (!open) {
                    body.Visibility = Visibility.Visible;
                    seta.Text = "▼";
                    wrapper.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                } else {
                    seta.Text = "▶";
                    wrapper.BorderBrush = ArtemisTheme.BordaSutilBrush;
                }
            };

            // The indexer overwrites, so with a duplicate Id both items are shown but only the
            // last one can be focused or reset.
            _accordionItems[f.Id]  = wrapper;
            _accordionBodies[f.Id] = body;
            return wrapper;
        }

        private void _ExpandirFAQ(string faqId) {
            _FecharTodos();
            if (_accordionBodies.TryGetValue(faqId, out var body))
                body.Visibility = Visibility.Visible;
        }

        private void _FecharTodos() {
            foreach (var kvp in _accordionBodies)
                kvp.Value.Visibility = Visibility.Collapsed;
            foreach (var kvp in _accordionItems) {
                kvp.Value.BorderBrush = ArtemisTheme.BordaSutilBrush;
                // This walks the structure built by _AccordionItem (wrapper, StackPanel, header
                // Border, Grid, first TextBlock) to put the arrow back to ▶. The type checks skip
                // any item whose layout differs.
                if (kvp.Value.Child is StackPanel sp && sp.Children.Count > 0
                    && sp.Children[0] is Border hBorder
                    && hBorder.Child is Grid g && g.Children.Count > 0
                    && g.Children[0] is TextBlock seta)
                    seta.Text = "▶";
            }
        }

        private Border _BotaoVoto(string texto, int voto, FAQInfo f) {
            // The button is highlighted when the stored vote equals its own value. This is
            // computed once at creation; a click does not restyle it, so the new state appears on
            // the next render.
            bool jaVotado = ProgressoUsuario.VotoFAQ(f.Id) == voto;
            var btn = new Border {
                Background      = jaVotado ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.FundoSecaoSutilBrush,
                BorderBrush     = ArtemisTheme.BordaSutilBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(14),
                Padding         = new Thickness(12, 5, 12, 5),
                Margin          = new Thickness(0, 0, 8, 0),
                Cursor          = Cursors.Hand
            };
            btn.Child = new TextBlock { Text = texto, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = jaVotado ? System.Windows.Media.Brushes.White : ArtemisTheme.TextoCorpoBrush };
            btn.MouseLeftButtonUp += (s, e) => {
                ProgressoUsuario.VotarFAQ(f.Id, voto);
                _janela.MostrarToast("Voto registrado.", "★");
            };
            return btn;
        }

        /// <summary>
        /// Any exception while reading or parsing is swallowed, leaving whatever was already added.
        /// Items without an answer then show the placeholder.
        /// </summary>
        private void _CarregarRespostas() {
            try {
                string path = IndiceLoader.CaminhoArquivo("FAQ/perguntas.md");
                if (!System.IO.File.Exists(path)) return;
                string txt        = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                // The multiline anchor splits at every line that starts with "##" plus whitespace.
                // Text before the first heading also becomes a block, whose first line is used as
                // an id.
                string[] blocos   = System.Text.RegularExpressions.Regex.Split(txt, @"(?m)^##\s+");
                foreach (var bloco in blocos) {
                    if (string.IsNullOrWhiteSpace(bloco)) continue;
                    int nl = bloco.IndexOf('\n');
                    // A block whose heading has no following newline, such as a heading on the
                    // last line, is skipped. Trim removes the "\r" left by CRLF line endings.
                    if (nl < 0) continue;
                    string id   = bloco.Substring(0, nl).Trim();
                    string body = bloco.Substring(nl + 1).Trim();
                    // For a block "senha\nUse o link..." the key is "senha" and the value is "Use
                    // o link...". A repeated heading replaces the earlier answer.
                    _respostas[id] = body;
                }
            } catch { }
        }
    }
}
