/*
 * Builds a help page as a WPF element tree: a fixed-width left navigation column and a scrollable
 * content column on the right. The constructor builds both columns once and opens the "Sobre"
 * section. Clicking a navigation item calls _TrocarSecao, which restyles every item, empties the
 * content panel and runs the builder for that section. Each builder fills the panel only through
 * the _Add* helpers, which append to the shared _conteudoArea, so the order of the calls is the
 * order on screen. GetContent hands the finished root grid to whatever hosts it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Ajuda
{
    /// <summary>
    /// Holds the help page's layout and the current section; all of the state lives in the three
    /// instance fields below.
    /// </summary>
    public class AjudaPage
    {
        /// <summary>
        /// Root of the whole page, with column 0 for navigation and column 1 for content, and the
        /// only element exposed outside the class.
        /// </summary>
        private readonly Grid _root;
        /// <summary>
        /// Shared target of every _Add* helper; assigned in _Build before the first section is
        /// shown, and emptied on each section switch.
        /// </summary>
        private StackPanel _conteudoArea;

        /// <summary>
        /// Each entry is { key, label }: the key indexes _navItems and must match a case in
        /// _TrocarSecao's switch, the label is the visible text, and array order is the
        /// top-to-bottom navigation order.
        /// </summary>
        private static readonly string[][] SECOES = new[] {
            new[]{ "Sobre",      "ℹ  Sobre"              },
            new[]{ "Fluxo",      "📋  Fluxo de Trabalho"  },
            new[]{ "Sistemas",   "🔧  Sistemas MEP"      },
            new[]{ "Dicas",      "💡  Dicas"             },
            new[]{ "Suporte",    "📞  Suporte"           },
        };

        /// <summary>
        /// Maps each section key to its navigation Border so _TrocarSecao can reset every item and
        /// find the active one.
        /// </summary>
        private readonly Dictionary<string, Border> _navItems = new Dictionary<string, Border>();

        /// <summary>
        /// The whole tree is built here, so GetContent is ready right after construction.
        /// </summary>
        public AjudaPage()
        {
            _root = new Grid();
            _Build();
        }

        /// <summary>
        /// Returns the same grid on every call rather than building a new one.
        /// </summary>
        public UIElement GetContent() { return _root; }

        /// <summary>
        /// The order of steps matters: the navigation must fill _navItems before _TrocarSecao
        /// highlights an item, and _conteudoArea must exist before _TrocarSecao clears and fills
        /// it.
        /// </summary>
        private void _Build()
        {
            // Navigation keeps 180 units; the star column gives all remaining width to the
            // content.
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var nav = _BuildNav();
            Grid.SetColumn(nav, 0);
            _root.Children.Add(nav);

            // Horizontal scrolling is disabled so the content gets the viewer's width and wrapping
            // text blocks break lines instead of growing sideways.
            var sv = new ScrollViewer
            {
                VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            _conteudoArea = new StackPanel
            {
                Margin = new Thickness(28, 20, 28, 20)
            };
            sv.Content = _conteudoArea;
            Grid.SetColumn(sv, 1);
            _root.Children.Add(sv);

            // Opens the page on the first section, which also highlights its navigation item.
            _TrocarSecao("Sobre");
        }

        /// <summary>
        /// Returns a Border with a 1-unit right edge acting as the divider, holding the heading and
        /// one clickable item per SECOES entry.
        /// </summary>
        private UIElement _BuildNav()
        {
            var border = new Border
            {
                Background      = ArtemisTheme.FundoJanelaBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(0, 0, 1, 0)
            };
            var sp = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };

            sp.Children.Add(new TextBlock
            {
                Text       = "AJUDA",
                FontSize   = 9,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(155, 168, 192)),
                Margin     = new Thickness(16, 0, 0, 10)
            });

            foreach (var s in SECOES)
            {
                var secao  = s[0];
                // The 3-unit left border stays transparent until the item is active, so switching
                // sections changes colour without shifting the layout.
                var item   = new Border
                {
                    Cursor          = System.Windows.Input.Cursors.Hand,
                    Background      = Brushes.Transparent,
                    BorderBrush     = Brushes.Transparent,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding         = new Thickness(14, 9, 8, 9),
                    Child = new TextBlock
                    {
                        Text       = s[1],
                        FontSize   = 12,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = ArtemisTheme.NavTextoBrush
                    }
                };
                sp.Children.Add(item);
                // A repeated key in SECOES would replace the earlier Border in the map, and that
                // earlier item would no longer be reset by _TrocarSecao.
                _navItems[secao] = item;

                // The lambda captures this per-iteration local, so each item switches to its own
                // section key.
                var captId = secao;
                item.MouseLeftButtonDown += (_, __) => _TrocarSecao(captId);
            }

            border.Child = sp;
            return border;
        }

        /// <summary>
        /// First returns every navigation item to the idle look, then highlights only the requested
        /// one, and last rebuilds the content panel.
        /// </summary>
        private void _TrocarSecao(string secao)
        {
            foreach (var kv in _navItems)
            {
                kv.Value.Background  = Brushes.Transparent;
                kv.Value.BorderBrush = Brushes.Transparent;
                var tb = kv.Value.Child as TextBlock;
                if (tb != null) tb.Foreground = ArtemisTheme.NavTextoBrush;
            }

            // A key missing from _navItems leaves every item idle; the switch below then has no
            // case, so the content panel stays empty.
            if (_navItems.TryGetValue(secao, out var active))
            {
                active.Background  = ArtemisTheme.NavAtivoFundoBrush;
                // A new brush is made on each switch for the active left bar.
                active.BorderBrush = new SolidColorBrush(Color.FromRgb(74, 56, 128));
                var tb = active.Child as TextBlock;
                if (tb != null) tb.Foreground = ArtemisTheme.TextoTituloBrush;
            }

            // The builders only append, so without this clear the new section would stack under
            // the old one.
            _conteudoArea.Children.Clear();

            switch (secao)
            {
                case "Sobre":    _BuildSobre();    break;
                case "Fluxo":    _BuildFluxo();    break;
                case "Sistemas": _BuildSistemas(); break;
                case "Dicas":    _BuildDicas();    break;
                case "Suporte":  _BuildSuporte();  break;
            }
        }

        /// <summary>
        /// Each entry is { title, text } and becomes one tip card; the seven cards appear in array
        /// order.
        /// </summary>
        private void _BuildDicas()
        {
            _AddTitulo("Dicas");

            var dicas = new[]
            {
                new[]{ "Prefixe os sistemas corretamente", "O RaltaTix identifica sistemas pela classificação configurada nas Preferências. Certifique-se de que o parâmetro 'Classificação do sistema' no Revit contém as palavras-chave corretas (ex: 'Esgoto', 'Pluvial', 'Água Fria')." },
                new[]{ "Configure os templates antes de criar vistas", "Os templates de vista determinam a visibilidade de categorias. Crie e configure os templates com o nome exato definido em Preferências antes de usar o botão 'Criar Vistas'." },
                new[]{ "Ordem recomendada de detalhamento", "Detalhe na seguinte ordem: 1) Colunas → 2) Tubos → 3) Conexões → 4) Acessórios → 5) Peças → 6) Cotas. Isso evita sobreposições." },
                new[]{ "Use 'Organizar' ao final", "Após detalhar, sempre use o botão 'Organizar' para resolver sobreposições de tags automaticamente." },
                new[]{ "Tags duplicadas em vistas dependentes", "Ao detalhar vistas dependentes, o algoritmo considera os elementos da vista pai. Ative 'Remover Tags Duplicadas' nas Preferências para evitar repetições." },
                new[]{ "Nomenclatura de vistas", "Revise o padrão de nomenclatura nas Preferências antes de criar as vistas. Uma vez criadas, renomear manualmente pode quebrar referências de pranchas." },
                new[]{ "Colorização por sistema", "Use a aba Colorização em Detalhamento para verificar visualmente se todos os sistemas estão sendo detectados corretamente antes de exportar." },
            };

            foreach (var d in dicas)
                _AddCardDica(d[0], d[1]);
        }

        /// <summary>
        /// Each entry is { number, title, description }, and the number is shown as text in the
        /// step badge, so steps appear in array order and not by number.
        /// </summary>
        private void _BuildFluxo()
        {
            _AddTitulo("Fluxo de Trabalho");
            _AddParagrafo("Sequência recomendada para detalhar um projeto com o RaltaTix:");

            var passos = new[]
            {
                new[]{ "01", "Login",                   "Realize o login para acessar todas as funcionalidades."                  },
                new[]{ "02", "Configurar Preferências",  "Acesse a aba Preferências e revise os templates de vista, escalas padrão e palavras-chave dos sistemas para o seu escritório." },
                new[]{ "03", "Configurar Detalhamento",  "Na aba Detalhamento, selecione quais anotações inserir em cada tipo de vista (Planta Baixa, Corte, Elevação, Vista 3D)." },
                new[]{ "04", "Configurar Famílias",      "Na aba Famílias, vincule as famílias de tags do seu escritório a cada disciplina (AF, EG, PL, etc.)." },
                new[]{ "05", "Criar Vistas",             "Use o botão 'Criar Vistas' no painel Detalhamento para gerar automaticamente todas as plantas, cortes e vistas 3D." },
                new[]{ "06", "Detalhar Vistas",          "Use 'Detalhar Vistas' para inserir tags, cotas e anotações conforme configurado."     },
                new[]{ "07", "Revisar e Organizar",      "Use o botão 'Organizar' para alinhar e reorganizar tags sobrepostas."                 },
                new[]{ "08", "Exportar",                 "Exporte pranchas (PDF), listas de materiais (Excel/PDF) ou IFC colorido."              },
            };

            foreach (var p in passos)
                _AddPasso(p[0], p[1], p[2]);
        }

        /// <summary>
        /// The heading at the top of each section; the same look is used in every section.
        /// </summary>
        private void _AddTitulo(string titulo)
        {
            _conteudoArea.Children.Add(new TextBlock
            {
                Text       = titulo,
                FontSize   = 20,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin     = new Thickness(0, 0, 0, 8)
            });
        }

        /// <summary>
        /// A smaller heading in the accent brush, used to separate groups within a section.
        /// </summary>
        private void _AddSubtitulo(string texto)
        {
            _conteudoArea.Children.Add(new TextBlock
            {
                Text       = texto,
                FontSize   = 12,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                Margin     = new Thickness(0, 6, 0, 6)
            });
        }

        /// <summary>
        /// Wraps to the content width; a "\n" in the text starts a new line inside the same block.
        /// </summary>
        private void _AddParagrafo(string texto)
        {
            _conteudoArea.Children.Add(new TextBlock
            {
                Text         = texto,
                FontSize     = 11,
                Foreground   = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 8),
                LineHeight   = 18
            });
        }

        /// <summary>
        /// A 1-unit-high Border filled with the border brush draws a horizontal rule with 10 units
        /// of space above and below.
        /// </summary>
        private void _AddSeparador()
        {
            _conteudoArea.Children.Add(new Border
            {
                Height     = 1,
                Background = ArtemisTheme.BordaBrush,
                Margin     = new Thickness(0, 10, 0, 10)
            });
        }

        /// <summary>
        /// Label and value row: the label takes the fixed 160-unit column 0 by default, the value
        /// takes the rest and wraps, so long values grow the row downwards.
        /// </summary>
        private void _AddLinha(string label, string valor)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            grid.Children.Add(new TextBlock
            {
                Text       = label,
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.AccentSecundarioBrush
            });

            var tb = new TextBlock
            {
                Text         = valor,
                FontSize     = 11,
                Foreground   = ArtemisTheme.TextoTituloBrush,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            _conteudoArea.Children.Add(grid);
        }

        /// <summary>
        /// One card per workflow step, with a round number badge in a 40-unit column and the title
        /// and description in the remaining width.
        /// </summary>
        private void _AddPasso(string numero, string titulo, string descricao)
        {
            var card = new Border
            {
                Background      = ArtemisTheme.FundoCardBrush,
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(12, 10, 12, 10),
                Margin          = new Thickness(0, 0, 0, 6)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // CornerRadius 15 is half of the 30-unit width and height, which makes the badge a
            // circle.
            var numBadge = new Border
            {
                Width          = 30,
                Height         = 30,
                CornerRadius   = new CornerRadius(15),
                Background     = ArtemisTheme.AccentSecundarioBrush,
                VerticalAlignment = VerticalAlignment.Top,
                Margin         = new Thickness(0, 2, 0, 0),
                Child = new TextBlock
                {
                    Text       = numero,
                    FontSize   = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = ArtemisTheme.TextoSobreAcentoBrush,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                    TextAlignment       = TextAlignment.Center
                }
            };
            Grid.SetColumn(numBadge, 0);
            grid.Children.Add(numBadge);

            var txt = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
            txt.Children.Add(new TextBlock
            {
                Text       = titulo,
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush
            });
            txt.Children.Add(new TextBlock
            {
                Text         = descricao,
                FontSize     = 10,
                Foreground   = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 3, 0, 0),
                LineHeight   = 15
            });
            Grid.SetColumn(txt, 1);
            grid.Children.Add(txt);
            card.Child = grid;
            _conteudoArea.Children.Add(card);
        }

        /// <summary>
        /// Tip card using the active-navigation background and an accent border; the title gets a
        /// fixed prefix glyph ahead of the given text.
        /// </summary>
        private void _AddCardDica(string titulo, string texto)
        {
            var card = new Border
            {
                Background      = ArtemisTheme.NavAtivoFundoBrush,
                BorderBrush     = ArtemisTheme.AccentSecundarioBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(14, 10, 14, 10),
                Margin          = new Thickness(0, 0, 0, 8)
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock
            {
                Text       = "💡  " + titulo,
                FontSize   = 11,
                FontWeight = FontWeights.Bold,
                Foreground = ArtemisTheme.AccentSecundarioBrush,
                Margin     = new Thickness(0, 0, 0, 5)
            });
            sp.Children.Add(new TextBlock
            {
                Text         = texto,
                FontSize     = 10,
                Foreground   = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                LineHeight   = 15
            });
            card.Child = sp;
            _conteudoArea.Children.Add(card);
        }

        /// <summary>
        /// Each system entry is { prefix, local name, hex colour, English name }, shown as a
        /// coloured round badge, the name, and the English name right-aligned; after that comes a
        /// list of pipe types as label and value rows.
        /// </summary>
        private void _BuildSistemas()
        {
            _AddTitulo("Sistemas MEP");
            _AddParagrafo("Referência dos sistemas hidrossanitários suportados. Os prefixos abaixo são usados na nomenclatura de vistas, tags e famílias de anotação.");
            _AddSeparador();

            var sistemas = new[]
            {
                new[]{ "AF",  "Água Fria",         "#2080C8", "Cold Water"       },
                new[]{ "AQ",  "Água Quente",       "#C84020", "Hot Water"        },
                new[]{ "EG",  "Esgoto",            "#B06018", "Sewage"           },
                new[]{ "PL",  "Pluvial",           "#3090A0", "Stormwater"       },
                new[]{ "CV",  "Ventilação",        "#808080", "Ventilation"      },
                new[]{ "RC",  "Recirculação",      "#C89020", "Recirculation"    },
                new[]{ "ES",  "Esgoto Sabão",      "#806040", "Greywater (soap)" },
                new[]{ "GD",  "Gordura",           "#C87820", "Grease waste (kitchen)"  },
                new[]{ "DR",  "Irrigação/Drenagem","#408040", "Irrigation/Drainage"    },
            };

            foreach (var s in sistemas)
            {
                var card = new Border
                {
                    Background      = ArtemisTheme.FundoCardBrush,
                    BorderBrush     = ArtemisTheme.BordaBrush,
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(5),
                    Padding         = new Thickness(12, 8, 12, 8),
                    Margin          = new Thickness(0, 0, 0, 5)
                };

                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Fixed 160-unit third column for the English name, so names of different lengths
                // line up on the right.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });

                SolidColorBrush dot;
                // ColorConverter throws on a string it cannot parse; any such failure falls back
                // to gray, so a bad entry still renders its card.
                try { dot = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s[2])); }
                catch { dot = Brushes.Gray; }
                // CornerRadius 16 is half of 32, so the badge is a circle with the prefix centred
                // inside it.
                var dotBorder = new Border
                {
                    Width = 32, Height = 32,
                    CornerRadius      = new CornerRadius(16),
                    Background        = dot,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text       = s[0],
                        FontSize   = 9,
                        FontWeight = FontWeights.Bold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment   = VerticalAlignment.Center,
                        TextAlignment       = TextAlignment.Center
                    }
                };
                Grid.SetColumn(dotBorder, 0);
                grid.Children.Add(dotBorder);

                var nome = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
                nome.Children.Add(new TextBlock { Text = s[1], FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush });
                Grid.SetColumn(nome, 1);
                grid.Children.Add(nome);

                // Right alignment within the 160-unit column puts the English name flush with the
                // card's right edge.
                var ing = new TextBlock { Text = s[3], FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
                Grid.SetColumn(ing, 2);
                grid.Children.Add(ing);

                card.Child = grid;
                _conteudoArea.Children.Add(card);
            }

            _AddSeparador();
            _AddSubtitulo("Tipos de Tubo (Mercado Brasileiro)");
            var tipos = new[]
            {
                new[]{ "PVC N",    "PVC Série Normal — padrão residencial"      },
                new[]{ "PVC R",    "PVC Série Reforçada — uso comercial/industrial" },
                new[]{ "PVC S",    "PVC Soldável — para água fria e quente"     },
                new[]{ "CPVC",     "CPVC — água quente e fria"                  },
                new[]{ "Cobre E",  "Cobre Classe E — instalações especiais"     },
                new[]{ "Aquatherm","Aquatherm PPR — polipropileno"              },
            };
            foreach (var t in tipos)
                _AddLinha(t[0], t[1]);
        }

        /// <summary>
        /// About section: title, a pill-shaped badge, a description, then company, compatibility
        /// rows and licence, separated by rules.
        /// </summary>
        private void _BuildSobre()
        {
            _AddTitulo("RaltaTix");

            // Left alignment keeps the badge as wide as its text instead of stretching across the
            // panel.
            var badge = new Border
            {
                Background      = ArtemisTheme.AccentSecundarioBrush,
                CornerRadius    = new CornerRadius(12),
                Padding         = new Thickness(14, 4, 14, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin          = new Thickness(0, 0, 0, 16)
            };
            badge.Child = new TextBlock
            {
                Text       = "versão 1.0  —  Beta",
                FontSize   = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoSobreAcentoBrush
            };
            _conteudoArea.Children.Add(badge);

            _AddParagrafo("RaltaTix é um plugin para Autodesk Revit voltado ao detalhamento automatizado de projetos hidrossanitários (MEP). Ele foi desenvolvido para acelerar a criação de vistas, inserção de tags, cotas e anotações, além de facilitar a exportação de pranchas e listas de materiais.");

            _AddSeparador();

            _AddSubtitulo("Empresa");
            _AddParagrafo("RaltaTix — Soluções BIM para Engenharia MEP");

            _AddSeparador();

            _AddSubtitulo("Compatibilidade");

            var compat = new[]
            {
                new[]{ "Revit",      "2024, 2025, 2026"        },
                new[]{ "Framework",  ".NET 4.8"                },
                new[]{ "Disciplinas","Hidráulico, Sanitário, Pluvial" },
            };

            foreach (var c in compat)
                _AddLinha(c[0], c[1]);

            _AddSeparador();

            _AddSubtitulo("Licença");
            _AddParagrafo("Software proprietário. Uso restrito a licenciados. Todos os direitos reservados — RaltaTix © 2025.");
        }

        /// <summary>
        /// Support section: a contact prompt, a bulleted checklist for reporting a problem, then
        /// system information rows.
        /// </summary>
        private void _BuildSuporte()
        {
            _AddTitulo("Suporte");
            _AddParagrafo("Encontrou um problema ou tem uma sugestão? Entre em contato:");

            _AddSeparador();

            _AddSubtitulo("Reportar Problema");
            // The bullets are plain text with "\n" breaks inside one paragraph, not separate
            // elements.
            _AddParagrafo("Ao reportar um problema, inclua:\n  • Versão do Revit (ex: 2025.1)\n  • Versão do RaltaTix\n  • Descrição do que aconteceu\n  • Mensagem de erro (se houver)");

            _AddSeparador();

            _AddSubtitulo("Informações do Sistema");

            var infos = new[]
            {
                new[]{ "Plugin",    "RaltaTix — Plugin Revit MEP" },
                new[]{ "Empresa",   "RaltaTix"            },
                new[]{ "Versão",    "1.0 Beta"        },
                new[]{ "Alvo",      "Revit 2022 a 2027"       },
                new[]{ "Framework", ".NET 4.8, 8 e 10 / WPF" },
            };

            foreach (var i in infos)
                _AddLinha(i[0], i[1]);
        }
    }
}
