/*
 * Builds the two cards of the view-detailing configuration page as WPF element trees in code and
 * returns each as a UIElement for the page to place. The configuration card lets the user choose
 * between saved preferences and an imported file, and the views card holds a counter,
 * bulk-selection buttons, a search box, view-type and sheet filters, and the view list. Both
 * methods store their interactive controls in fields of the partial class, so handlers defined
 * elsewhere can read and update them after construction. _BuildCardVistas reads _vistasDisponiveis
 * and _vistaAtual while building, so those must be loaded before it runs; a null
 * _vistasDisponiveis makes the foreach throw.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using ViewType = Autodesk.Revit.DB.ViewType;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    public partial class DetalharVistasConfigPage
    {
        /// <summary>
        /// Assembles the configuration card: a header, then a four-column grid (icon, status text,
        /// "Gerenciar" action in column 2), then a collapsed panel holding the two source radio
        /// options side by side.
        /// </summary>
        private UIElement _BuildCardConfig()
        {
            var card = _MakeCard();
            var sp = new StackPanel();

            // Cabecalho com titulo + subtitulo explicativo.
            sp.Children.Add(_MakeCardHeader(
                "Configuração", null,
                "Use suas preferências salvas ou importe uma configuração.",
                ICO_ENGRENAGEM));

            // Area de conteudo (com padding-x = S4).
            var conteudo = new Grid { Margin = new Thickness(S4, 4, S4, 12) };
            conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            conteudo.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 1) Icone indicativo do estado.
            var icn = new System.Windows.Shapes.Path
            {
                Fill = ArtemisTheme.TextoDicaBrush,
                Stretch = Stretch.Uniform,
                Width = 15, Height = 15,
                Margin = new Thickness(2, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // If ICO_MARCADOR fails to parse, the exception is swallowed and the Path stays empty,
            // but it still reserves its 15x15 box in the Auto column, so the text column does not
            // shift.
            try { icn.Data = System.Windows.Media.Geometry.Parse(ICO_MARCADOR); } catch { }
            Grid.SetColumn(icn, 0);
            conteudo.Children.Add(icn);

            // 2) Texto do estado (muda conforme a escolha do usuario).
            var textoPainel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The title sits above the source button in the same vertical stack, so the button
            // reads as a clickable subtitle under "Preferências".
            textoPainel.Children.Add(new TextBlock
            {
                Text = "Preferências",
                FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = ArtemisTheme.TextoTituloBrush
            });

            // Botao sem caixa propria que abre a escolha da origem da configuracao.
            _btnFonteConfig = new Button
            {
                Style = null, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 2, 6, 2),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                ToolTip = "Escolher a origem da configuração."
            };
            // Style is cleared above and this template replaces the button chrome with one rounded
            // Border whose background changes only on mouse-over. The hover colour is spliced into
            // the XAML text from ArtemisTheme.NavAtivoFundoHex, so that value must be a string
            // XAML accepts as a brush. If parsing or the cast fails, the catch keeps the button's
            // default template.
            try
            {
                _btnFonteConfig.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Border x:Name='bdF' Background='Transparent' CornerRadius='6' " +
                    "       Padding='{TemplateBinding Padding}' SnapsToDevicePixels='True'>" +
                    "<ContentPresenter HorizontalAlignment='Left' VerticalAlignment='Center'/></Border>" +
                    "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
                    "<Setter TargetName='bdF' Property='Background' Value='" + ArtemisTheme.NavAtivoFundoHex + "'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            }
            catch { }

            // Texto do modo + seta inline, dentro de um StackPanel horizontal
            // que o Content do botao exibe sem caixa propria.
            var contFonte = new StackPanel { Orientation = Orientation.Horizontal };
            // _lblConfigModo is the mode caption inside the button; it trims with an ellipsis, so
            // a long caption cannot widen the star column.
            _lblConfigModo = new TextBlock
            {
                Text = "Usar configuração salva",
                FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            contFonte.Children.Add(_lblConfigModo);
            contFonte.Children.Add(new TextBlock
            {
                Text = "  ▾", FontSize = 10, Foreground = ArtemisTheme.TextoDicaBrush,
                VerticalAlignment = VerticalAlignment.Center
            });
            _btnFonteConfig.Content = contFonte;
            // Clicking the caption or its arrow runs _OnAbrirListaFonte; the whole StackPanel is
            // the button content, so both are hit targets.
            _btnFonteConfig.Click += _OnAbrirListaFonte;

            textoPainel.Children.Add(_btnFonteConfig);

            // Resumo da selecao ativa (oculto por padrao).
            _painelResumo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            // Holds the active-selection summary; its parent _painelResumo starts collapsed, so
            // this text is not visible until other code changes that panel's Visibility.
            _lblConfigStatus = new TextBlock
            {
                Text = "Preferências do RaltaTix",
                FontSize = 12, Foreground = ArtemisTheme.StatusOkTextoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            _painelResumo.Children.Add(_lblConfigStatus);
            textoPainel.Children.Add(_painelResumo);

            Grid.SetColumn(textoPainel, 1);
            conteudo.Children.Add(textoPainel);

            // 3) Acoes a direita: botao principal do estado atual (so Preferencias).
            _btnVerPrefSalva = _MakeBotao(_Btn.Secundario, "Gerenciar");
            _btnVerPrefSalva.VerticalAlignment = VerticalAlignment.Center;
            _btnVerPrefSalva.Margin = new Thickness(12, 0, 8, 0);
            _btnVerPrefSalva.ToolTip = "Abrir as Preferências do RaltaTix.";
            _btnVerPrefSalva.Click += _OnVerPreferenciasSalva;
            Grid.SetColumn(_btnVerPrefSalva, 2);
            conteudo.Children.Add(_btnVerPrefSalva);

            _btnExpandirFonte = _MakeBotao(_Btn.Ghost, "›"); _btnExpandirFonte.Visibility = Visibility.Collapsed;

            sp.Children.Add(conteudo);

            // Painel colapsavel com opcoes adicionais (importar).
            _painelFonteConfig = new StackPanel { Visibility = Visibility.Collapsed };
            _painelFonteConfig.Children.Add(new Border
            {
                Height = 1,
                Background = ArtemisTheme.BordaSutilBrush,
                Margin = new Thickness(S4, 0, S4, 8)
            });

            // Two star columns around a fixed S6 column split the width equally between the saved
            // and import options. The vertical divider in the middle column stretches to the
            // taller of the two sides.
            var painelFonte = new Grid { Margin = new Thickness(S4, 0, S4, 8) };
            painelFonte.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            painelFonte.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(S6) });
            painelFonte.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var divisor = new Border { Width = 1, Background = ArtemisTheme.BordaSutilBrush, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch };
            Grid.SetColumn(divisor, 1); painelFonte.Children.Add(divisor);

            // Radio: salva
            var spRadioSalva = new StackPanel();
            // Both radios share the group name "ArtemisModoConfig", so checking one unchecks the
            // other; this one is created checked, the import one unchecked.
            _rbUsarSalva = _MakeRadioButton("ArtemisModoConfig", "Usar configuração salva", true);
            // Handlers are attached after _MakeRadioButton returns, so whatever initial check
            // state it applies does not call _AtualizarModoConfig during construction. Both
            // Checked and Unchecked are wired on both radios, so one switch raises the update from
            // each of them.
            _rbUsarSalva.Checked += (s, e) => _AtualizarModoConfig();
            _rbUsarSalva.Unchecked += (s, e) => _AtualizarModoConfig();
            spRadioSalva.Children.Add(_rbUsarSalva);
            Grid.SetColumn(spRadioSalva, 0); painelFonte.Children.Add(spRadioSalva);

            // Radio: importar + botao
            var spRadioImport = new StackPanel();
            _rbImportar = _MakeRadioButton("ArtemisModoConfig", "Importar de arquivo externo", false);
            _rbImportar.Checked += (s, e) => _AtualizarModoConfig();
            _rbImportar.Unchecked += (s, e) => _AtualizarModoConfig();
            spRadioImport.Children.Add(_rbImportar);
            var spImportarAcoes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(S6, 8, 0, 0) };
            _btnImportar = _MakeBotao(_Btn.Secundario, "Selecionar arquivo");
            // Starts disabled in line with the initially unchecked import radio; nothing in this
            // method enables it.
            _btnImportar.IsEnabled = false;
            _btnImportar.ToolTip = "Escolher um pacote .artemis / .zip / .cfg com a configuracao a usar.";
            _btnImportar.Click += _OnImportarConfig;
            spImportarAcoes.Children.Add(_btnImportar);
            _btnVerPrefImportada = _MakeBotao(_Btn.Ghost, "Visualizar");
            _btnVerPrefImportada.Margin = new Thickness(8, 0, 0, 0);
            // The view button starts both disabled and collapsed, so it is neither shown nor
            // clickable until other code changes both properties.
            _btnVerPrefImportada.IsEnabled = false;
            _btnVerPrefImportada.Visibility = Visibility.Collapsed;
            _btnVerPrefImportada.ToolTip = "Ver (somente leitura) as preferências do arquivo importado.";
            _btnVerPrefImportada.Click += _OnVerPreferenciasImportada;
            spImportarAcoes.Children.Add(_btnVerPrefImportada);
            spRadioImport.Children.Add(spImportarAcoes);
            // Empty at build time; with wrapping on and a left margin of S6 it lines up under the
            // import buttons inside the right column.
            _lblImportStatus = new TextBlock
            {
                Text = "",
                FontSize = 12,
                Foreground = ArtemisTheme.AccentBrush,
                Margin = new Thickness(S6, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            spRadioImport.Children.Add(_lblImportStatus);
            Grid.SetColumn(spRadioImport, 2); painelFonte.Children.Add(spRadioImport);

            _painelFonteConfig.Children.Add(painelFonte);

            sp.Children.Add(_painelFonteConfig);
            card.Child = sp;
            return card;
        }

        /// <summary>
        /// Builds the views card as a four-row grid: header with counter, toolbar, filter row, and
        /// the list in the star row that takes all remaining height.
        /// </summary>
        private UIElement _BuildCardVistas()
        {
            var card = _MakeCard();
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // header
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toolbar
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // filtros
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // lista

            // Header com contador.
            _lblContadorVistas = _MakeSubtitulo("");
            _lblContadorVistas.HorizontalAlignment = HorizontalAlignment.Right;
            _lblContadorVistas.VerticalAlignment = VerticalAlignment.Center;
            var header = _MakeCardHeader(
                "Vistas para Detalhar",
                _lblContadorVistas,
                "Selecione as vistas que deseja detalhar.",
                ICO_CAMADAS);
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // Toolbar: marcar/desmarcar + busca.
            var tools = new Grid { Margin = new Thickness(S4, 0, S4, 4) };
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var marcaDesmarca = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var btnAllComIcone = _MakeBotaoIcone(
                _Btn.Secundario,
                "M9 16.2 L4.8 12 L3.4 13.4 L9 19 L21 7 L19.6 5.6 Z",
                "Marcar todas");
            btnAllComIcone.Margin = new Thickness(0, 0, 8, 0);
            btnAllComIcone.ToolTip = "Marcar todas as vistas listadas.";
            // Both bulk buttons call _ToggleAllVistas, with true to mark and false to unmark.
            btnAllComIcone.Click += (s, e) => _ToggleAllVistas(true);
            marcaDesmarca.Children.Add(btnAllComIcone);
            var btnNenhumComIcone = _MakeBotaoIcone(
                _Btn.Secundario,
                "M19 6.4 L17.6 5 L12 10.6 L6.4 5 L5 6.4 L10.6 12 L5 17.6 L6.4 19 L12 13.4 L17.6 19 L19 17.6 L13.4 12 Z",
                "Desmarcar todas");
            btnNenhumComIcone.Margin = new Thickness(0, 0, 8, 0);
            btnNenhumComIcone.ToolTip = "Desmarcar todas as vistas listadas.";
            btnNenhumComIcone.Click += (s, e) => _ToggleAllVistas(false);
            marcaDesmarca.Children.Add(btnNenhumComIcone);
            Grid.SetColumn(marcaDesmarca, 0);
            tools.Children.Add(marcaDesmarca);

            // Busca como "pill" (borda arredondada + icone + placeholder).
            var buscaPill = new Border
            {
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Background = ArtemisTheme.InputFundoBrush,
                MaxWidth = 260,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            var buscaDock = new DockPanel();
            // Icone lupa dentro do pill, na esquerda, como acessorio visivel.
            try
            {
                var lupa = new System.Windows.Shapes.Path
                {
                    Data = System.Windows.Media.Geometry.Parse("M 10 3 A 7 7 0 1 0 9.99 3 Z M 10 5 A 5 5 0 1 0 9.99 5 Z M 14.8 16.2 L 16.2 14.8 L 21.5 20.1 L 20.1 21.5 Z"),
                    Fill = ArtemisTheme.TextoDicaBrush,
                    Stretch = Stretch.Uniform,
                    Width = 13, Height = 13,
                    Margin = new Thickness(9, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                DockPanel.SetDock(lupa, Dock.Left);
                buscaDock.Children.Add(lupa);
            }
            catch { }
            // Border and background are removed so the pill Border supplies the visible frame.
            _txtBusca = new TextBox
            {
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4, 8, 4),
                Background = Brushes.Transparent,
                Foreground = ArtemisTheme.InputTextoBrush,
                CaretBrush = ArtemisTheme.InputTextoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 90
            };
            // Every keystroke re-runs _FiltrarVistas.
            _txtBusca.TextChanged += (s, e) => _FiltrarVistas();
            // Placeholder como TextBlock sobreposto.
            var placeholder = new TextBlock
            {
                Text = "Pesquisar vista...",
                FontSize = 12,
                Foreground = ArtemisTheme.TextoDicaBrush,
                IsHitTestVisible = false,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Hidden, not Collapsed, so the overlay keeps its layout space. It is shown again on
            // focus loss only when the box is empty. For example, typing "corte" and tabbing away
            // leaves it hidden.
            _txtBusca.GotFocus += (s, e) => placeholder.Visibility = Visibility.Hidden;
            _txtBusca.LostFocus += (s, e) => { if (string.IsNullOrEmpty(_txtBusca.Text)) placeholder.Visibility = Visibility.Visible; };
            {
                // As the last child of the DockPanel this grid fills the width left after the
                // magnifier, because DockPanel's last child fills by default.
                var ga = new Grid();
                ga.Children.Add(_txtBusca);
                ga.Children.Add(placeholder);
                buscaDock.Children.Add(ga);
            }
            buscaPill.Child = buscaDock;

            var spBuscaAlinhado = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            spBuscaAlinhado.Children.Add(buscaPill);
            Grid.SetColumn(spBuscaAlinhado, 1);
            tools.Children.Add(spBuscaAlinhado);

            Grid.SetRow(tools, 1);
            grid.Children.Add(tools);

            // Filtros por tipo de vista + Pranchas tambem no mesmo card.
            var filtroRow = new WrapPanel { Margin = new Thickness(S4, 0, S4, 4), Orientation = Orientation.Horizontal };

            // Descobre quais tipos ja existem entre as vistas encontradas
            var tiposPresentes = new HashSet<ViewType>();
            foreach (var v in _vistasDisponiveis)
                tiposPresentes.Add(v.ViewType);
            if (_vistaAtual != null)
                tiposPresentes.Add(_vistaAtual.ViewType);

            // Fixed order and labels of the type filters; a ViewType present in the model but
            // missing from this array gets no toggle.
            var tipos = new[]
            {
                (Tipo: ViewType.FloorPlan, Label: "Planta Baixa"),
                (Tipo: ViewType.CeilingPlan, Label: "Planta Forro"),
                (Tipo: ViewType.Section, Label: "Corte"),
                (Tipo: ViewType.Elevation, Label: "Elevação"),
                (Tipo: ViewType.ThreeD, Label: "Vista 3D"),
                (Tipo: ViewType.Detail, Label: "Detalhe"),
                (Tipo: ViewType.AreaPlan, Label: "Planta Área"),
                (Tipo: ViewType.EngineeringPlan, Label: "Engenharia")
            };

            var opcoesTipo = new List<KeyValuePair<string, ToggleButton>>();
            foreach (var t in tipos)
            {
                if (!tiposPresentes.Contains(t.Tipo)) continue;
                // Counts matching available views, then adds one when _AtualForaDaLista reports
                // the current view outside the list and its type matches. Example: with three
                // floor plans and two sections available and a current section outside the list,
                // the toggles read "Planta Baixa  (3)" and "Corte  (3)".
                int cnt = _vistasDisponiveis.Count(v => v.ViewType == t.Tipo);
                // So inclui a vista atual na contagem se ela ainda nao esta na lista de disponíveis
                if (_AtualForaDaLista() && _vistaAtual.ViewType == t.Tipo) cnt++;
                var tb = _CriarToggleTipo(t.Label, cnt);
                // The same toggle object is stored in _filtrosTipo under its ViewType and paired
                // with its counted label in opcoesTipo for the filter button.
                _filtrosTipo[t.Tipo] = tb;
                opcoesTipo.Add(new KeyValuePair<string, ToggleButton>(t.Label + "  (" + cnt + ")", tb));
            }

            // When no listed type is present the type-filter button is left out entirely, while
            // the sheet button below is always added.
            if (opcoesTipo.Count > 0)
                filtroRow.Children.Add(_CriarBotaoFiltros(opcoesTipo));
            // Filtro por prancha.
            _CarregarPranchas();
            _btnPrancha = _CriarBotaoPrancha();
            filtroRow.Children.Add(_btnPrancha);

            Grid.SetRow(filtroRow, 2);
            grid.Children.Add(filtroRow);

            // Lista de vistas.
            _lstVistas = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                SelectionMode = SelectionMode.Extended,
                Margin = new Thickness(4, 0, 4, 8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(_lstVistas, ScrollBarVisibility.Auto);
            ScrollViewer.SetVerticalScrollBarVisibility(_lstVistas, ScrollBarVisibility.Auto);
            Grid.SetRow(_lstVistas, 3);
            // The list is filled after its properties and row are set, and before it joins the
            // grid.
            _PopularListaVistas();
            grid.Children.Add(_lstVistas);

            // The grid becomes the card's only child and the card is returned for the page to
            // place.
            card.Child = grid;
            return card;
        }
    }
}
