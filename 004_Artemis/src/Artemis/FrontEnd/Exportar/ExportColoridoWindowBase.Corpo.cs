/*
 * Builds in code the colored-export window's three-column body and its footer. The body has a
 * flexible left column with an empty scrolling StackPanel kept in _listaHost, a fixed middle
 * column from _BuildPainelVinculos, and a fixed scrolling settings column with the color-source
 * combo, preset buttons, destination path, open-folder toggle, active-source chip and status text.
 * Both builders store the controls they create in fields and wire their events to other methods of
 * the class, so they must run before anything reads those fields. The footer reads
 * MostrarBotaoConfigIFC when it is built and uses _exportando to block the IFC button. Two helpers
 * return bold section labels, one with a hover-highlighted info circle that shows a tooltip.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Microsoft.Win32;

namespace Artemis.FrontEnd.Exportar
{
    /// <summary>
    /// Janela base de export colorido: grid de Categorias (esquerda), painel de
    /// Vínculos (meio) e painel de config (cores, destino, opcoes) à direita,
    /// com rodapé de contagem e botões.
    /// </summary>
    public abstract partial class ExportColoridoWindowBase : Window
    {
        /// <summary>
        /// Each call creates a new set of controls and overwrites the fields. If it ran twice, the
        /// fields would point at the second tree while handlers stayed on the first.
        /// </summary>
        private Grid _BuildBody()
        {
            // The first column takes whatever the two fixed 340-px columns leave. For example, a
            // 1100-px-wide body gives the category list 1100 - 680 = 420 px.
            var root = new Grid { Background = ArtemisTheme.FundoSecaoSutilBrush, Margin = new Thickness(0) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });

            // ── Coluna 1: Grid de Categorias ─────────────────────────
            var gridHost = new Grid { Margin = new Thickness(18, 18, 9, 18) };
            // A single star row makes the Border fill the column height. Without it the list would
            // not be height-constrained, so it would grow instead of scrolling.
            gridHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var body = new Border
            {
                Background = ArtemisTheme.FundoConteudoBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 8, 12)
            };
            // Disabling horizontal scrolling limits the content to the viewport width, so rows
            // stretch or wrap instead of overflowing sideways. The 6-px right padding keeps the
            // scrollbar off the content.
            var scrollL = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 6, 0)
            };
            // _listaHost is left empty here. It is the field that category content must be added
            // to.
            _listaHost = new StackPanel();
            scrollL.Content = _listaHost;
            body.Child = scrollL;
            gridHost.Children.Add(body);
            Grid.SetColumn(gridHost, 0); root.Children.Add(gridHost);

            // ── Coluna 2: Painel de Vínculos ─────────────────────────
            var painelVinculos = _BuildPainelVinculos();
            // The middle column's layout and margins come entirely from _BuildPainelVinculos.
            Grid.SetColumn(painelVinculos, 1);
            root.Children.Add(painelVinculos);

            // ── Coluna 3: Configurações ──────────────────────────────
            var scrollR = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(9, 18, 18, 18),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            // Everything in the right column stacks vertically in this panel, in the order it is
            // added.
            var panel = new StackPanel();

            // Seção: Cores
            panel.Children.Add(_SectionHeader("Cores", null));
            panel.Children.Add(new TextBlock
            {
                Text = "Template de cores",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // ComboBox escolhe QUAL fonte de cores usar.
            _cboFonteCores = new ComboBox { FontSize = 12, Margin = new Thickness(0), MinHeight = 36,
                Background = ArtemisTheme.InputFundoBrush,
                Foreground = ArtemisTheme.InputTextoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1) };
            // WPF raises SelectionChanged for programmatic changes too, such as setting
            // SelectedIndex or SelectedItem. _AoTrocarFonteCores therefore also runs when code
            // fills or selects items in the combo after this point.
            _cboFonteCores.SelectionChanged += (s, e) => _AoTrocarFonteCores();
            panel.Children.Add(_cboFonteCores);

            // Stretch makes the import button span the full width of the settings column.
            _btnImportarPerfil = _BuildBotaoOutlineRoxoComIcone("Importar perfil", _BuildUploadIconGeometry());
            _btnImportarPerfil.Margin = new Thickness(0, 10, 0, 0);
            _btnImportarPerfil.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnImportarPerfil.Click += (s, e) => _ImportarPerfilCores();
            panel.Children.Add(_btnImportarPerfil);

            // Linha 2-col de salvar/exportar preset. Grid 3 colunas
            // (col do meio = 8px gap) em ratio 1:1 pra dois botões cheios.
            var linhaPreset = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // Two equal star columns around a fixed 8-px gap split the row evenly. For example,
            // with no scrollbar the column's 340 px minus the 9 + 18 margins leaves 313 px, and
            // (313 - 8) / 2 gives each button 152.5 px.
            linhaPreset.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            linhaPreset.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            linhaPreset.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _btnSalvarPreset = _BuildBotaoOutlineRoxoComIcone("Salvar preset", _BuildDiskIconGeometry());
            _btnSalvarPreset.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The tooltip is the only explanation of what the preset is saved for. The click
            // forwards to _SalvarPresetCores.
            _btnSalvarPreset.ToolTip =
                "Guarda as cores atuais com um nome. O preset passa a aparecer na lista " +
                "\"Template de cores\" desta janela e da outra.";
            _btnSalvarPreset.Click += (s, e) => _SalvarPresetCores();
            Grid.SetColumn(_btnSalvarPreset, 0);
            linhaPreset.Children.Add(_btnSalvarPreset);

            _btnExportarPreset = _BuildBotaoOutlineRoxoComIcone("Exportar preset", _BuildDownloadIconGeometry());
            _btnExportarPreset.HorizontalAlignment = HorizontalAlignment.Stretch;
            _btnExportarPreset.ToolTip =
                "Grava as cores atuais num arquivo para levar embora. Volta por \"Importar perfil\".";
            _btnExportarPreset.Click += (s, e) => _ExportarPresetCores();
            Grid.SetColumn(_btnExportarPreset, 2);
            linhaPreset.Children.Add(_btnExportarPreset);

            panel.Children.Add(linhaPreset);

            // Linha de gestão — Atualizar / Renomear / Excluir. Começa oculta;
            // botões icon-only com tooltip explicando.
            _linhaGerirPreset = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed };
            // The row starts Collapsed, so it takes no layout space until some code sets it
            // Visible. Its buttons show only icons, so each tooltip is the button's only text.
            _linhaGerirPreset.Children.Add(new TextBlock { Text = "Gerenciar",
                Foreground = ArtemisTheme.TextoCorpoBrush, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 10, 0) });

            // The refresh, pencil and trash buttons each forward to a method that acts on the
            // preset currently selected.
            _btnAtualizarPreset = _BuildBotaoIconePreset(_BuildRefreshIconGeometry(),
                "Atualizar este preset com as cores que estão na tela agora");
            _btnAtualizarPreset.Margin = new Thickness(0, 0, 8, 0);
            _btnAtualizarPreset.Click += (s, e) => _AtualizarPresetAtual();
            _linhaGerirPreset.Children.Add(_btnAtualizarPreset);

            _btnRenomearPreset = _BuildBotaoIconePreset(_BuildPencilIconGeometry(), "Renomear este preset");
            _btnRenomearPreset.Margin = new Thickness(0, 0, 8, 0);
            _btnRenomearPreset.Click += (s, e) => _RenomearPresetAtual();
            _linhaGerirPreset.Children.Add(_btnRenomearPreset);

            _btnExcluirPreset = _BuildBotaoIconePreset(_BuildTrashIconGeometry(), "Excluir este preset");
            _btnExcluirPreset.Click += (s, e) => _ExcluirPresetAtual();
            _linhaGerirPreset.Children.Add(_btnExcluirPreset);

            panel.Children.Add(_linhaGerirPreset);

            // A Border with only a Height set acts as an 18-px vertical spacer. Later spacers use
            // the same pattern.
            panel.Children.Add(new Border { Height = 18 });

            // Seção: Exportação (destino + abrir pasta)
            panel.Children.Add(_SectionHeader("Exportação", null));
            panel.Children.Add(new TextBlock
            {
                Text = "Destino do arquivo",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, 4)
            });

            // Input + botão browse lado a lado
            var dest = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            // The path box takes all remaining width, and the browse button gets only the width it
            // needs.
            dest.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dest.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // TextBox sem borda própria; o contorno vem do Border em volta.
            _txtCaminho = new TextBox
            {
                MinHeight = 36,
                Padding = new Thickness(10, 6, 10, 6),
                VerticalContentAlignment = VerticalAlignment.Center,
                Text = _CaminhoSugeridoInicial(),
                FontSize = 11,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = ArtemisTheme.InputTextoBrush
            };
            // The TextBox has zero border thickness and a transparent background. This Border
            // therefore supplies both the visible fill and the 8-px rounded outline. The box's
            // starting text comes from _CaminhoSugeridoInicial, which is evaluated once, here
            // during the build.
            var dTxt = new Border
            {
                Background = ArtemisTheme.InputFundoBrush,
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Child = _txtCaminho
            };
            Grid.SetColumn(dTxt, 0); dest.Children.Add(dTxt);

            _btnBrowse = _BuildIconButton(_BuildFolderIconGeometry(), "Escolher destino...");
            _btnBrowse.Margin = new Thickness(6, 0, 0, 0);
            // The folder button forwards to _AbrirSaveDialog, which is where a chosen path can
            // replace the text in _txtCaminho.
            _btnBrowse.Click += (s, e) => _AbrirSaveDialog();
            Grid.SetColumn(_btnBrowse, 1); dest.Children.Add(_btnBrowse);
            panel.Children.Add(dest);

            // Opening the folder defaults to on. The CheckBox is not placed in the panel itself:
            // it is passed to ToggleSwitchHelper.BuildToggleSwitch, and the returned element goes
            // in column 1, so _chkAbrirPasta.IsChecked remains the value to read.
            _chkAbrirPasta = new CheckBox { IsChecked = true };
            var abrirPastaRow = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            abrirPastaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            abrirPastaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            abrirPastaRow.Children.Add(new TextBlock
            {
                Text = "Abrir pasta ao terminar",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            });
            var abrirPastaToggle = ToggleSwitchHelper.BuildToggleSwitch(_chkAbrirPasta);
            Grid.SetColumn(abrirPastaToggle, 1);
            abrirPastaRow.Children.Add(abrirPastaToggle);
            panel.Children.Add(abrirPastaRow);

            // Seção: Cores — explica como resolver/customizar
            panel.Children.Add(new Border { Height = 18 });
            // The second argument of _SectionHeader carries the longer explanation for this
            // section. The italic TextBlock below repeats it in short form.
            panel.Children.Add(_SectionHeader("Sobre as cores",
                "As cores sao resolvidas a partir da fonte escolhida acima. Clique num swatch para personalizar uma cor individual. Subtipos herdam a cor do sistema-pai por padrao."));
            panel.Children.Add(new TextBlock
            {
                Text = "Clique num swatch para trocar a cor. Subtipos herdam a cor do sistema ate voce editar.",
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 0),
                FontStyle = FontStyles.Italic
            });

            // Caption explicativo ACIMA do chip — o chip abaixo recebe o nome da fonte ativa.
            panel.Children.Add(new TextBlock
            {
                Text = "Cores reaplicadas a partir de:",
                Foreground = ArtemisTheme.TextoDicaBrush,
                FontSize = 11,
                Margin = new Thickness(0, 14, 0, 6)
            });

            // Chip de fonte — pílula verde com checkmark à esquerda + nome da fonte.
            _chipFonteAtual = new Border
            {
                Background = ArtemisTheme.IsEscuro ? Brushes.Transparent : new SolidColorBrush(_Hex("#ECFDF5")),
                BorderBrush = new SolidColorBrush(_Hex(ArtemisTheme.IsEscuro ? "#34D399" : "#A7F3D0")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 5, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The chip's brushes are picked from ArtemisTheme.IsEscuro once, at build time. A
            // later theme change will not recolor it. The checkmark geometry spans 8 x 6 units,
            // and Stretch.Uniform scales it by min(12/8, 10/6) = 1.5, to about 12 x 9 px.
            var chipStack = new StackPanel { Orientation = Orientation.Horizontal };
            // Checkmark desenhado inline (Path), na cor do tema.
            chipStack.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 1,4 L 4,7 L 9,1"),
                Stroke = new System.Windows.Media.SolidColorBrush(_Hex(ArtemisTheme.IsEscuro ? "#34D399" : "#047857")),
                StrokeThickness = 1.6,
                Width = 12,
                Height = 10,
                Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            });
            // The label shows "(nenhuma)" until code writes the active source name. The chip is
            // left-aligned and sizes to its text, so the ellipsis only appears once the name
            // reaches the panel width.
            _lblFonteAtual = new TextBlock
            {
                Text = "(nenhuma)",
                Foreground = new SolidColorBrush(_Hex(ArtemisTheme.IsEscuro ? "#34D399" : "#047857")),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            chipStack.Children.Add(_lblFonteAtual);
            _chipFonteAtual.Child = chipStack;
            panel.Children.Add(_chipFonteAtual);
            panel.Children.Add(new Border { Height = 14 });

            // The status starts as "Pronto.". It wraps so that long messages stay within the
            // 340-px column.
            _lblStatus = new TextBlock
            {
                Text = "Pronto.",
                Foreground = ArtemisTheme.TextoCorpoBrush,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(_lblStatus);

            // The note starts Collapsed and takes no space unless some code makes it visible.
            _txtEmDesenvolvimento = new TextBlock
            {
                Text = "em desenvolvimento",
                Foreground = new SolidColorBrush(_Hex("#7355C8")),
                FontSize = 10.5,
                FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 0),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(_txtEmDesenvolvimento);

            // The whole settings stack scrolls vertically as one unit inside the third column.
            scrollR.Content = panel;
            Grid.SetColumn(scrollR, 2);
            root.Children.Add(scrollR);

            return root;
        }

        /// <summary>
        /// Builds the bottom bar with rounded bottom corners. It holds an icon and the _lblContagem
        /// count on the left and the action buttons on the right.
        /// </summary>
        private Border _BuildFooter()
        {
            var footer = new Border
            {
                Background = ArtemisTheme.CabecalhoBrush,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(18, 12, 18, 12),
                CornerRadius = new CornerRadius(0, 0, 12, 12)
            };
            var g = new Grid();
            // The star column pushes the three auto-sized button columns to the right edge. When
            // the IFC button is not added, column 1 has no content and shrinks to zero width.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var path = new System.Windows.Shapes.Path
            {
                Data = _BuildLayersIconGeometry(),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Width = 16, Height = 16,
                Fill = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            info.Children.Add(path);
            // _lblContagem starts with no text. Code that knows the count must fill it.
            _lblContagem = new TextBlock { Foreground = ArtemisTheme.TextoDicaBrush, VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
            info.Children.Add(_lblContagem);
            Grid.SetColumn(info, 0); g.Children.Add(info);

            // MostrarBotaoConfigIFC is read only here, so changing it after the footer is built
            // adds or removes nothing.
            if (MostrarBotaoConfigIFC)
            {
                var btnConfig = _BuildPillButton("Configurações IFC", _BuildGearIconGeometry(), false);
                btnConfig.Margin = new Thickness(0, 0, 8, 0);
                // Clicks are ignored while _exportando is true, so the IFC settings cannot be
                // opened during an export.
                btnConfig.Click += (s, e) => { if (!_exportando) OnAbrirConfigIFC(); };
                Grid.SetColumn(btnConfig, 1); g.Children.Add(btnConfig);
            }

            _btnCancelar = _BuildFooterButton("Cancelar", false);
            // _exportando is cleared before the window closes. Setting DialogResult throws
            // InvalidOperationException unless the window was opened with ShowDialog.
            _btnCancelar.Click += (s, e) => { _exportando = false; DialogResult = false; Close(); };
            Grid.SetColumn(_btnCancelar, 2); g.Children.Add(_btnCancelar);

            _btnExportar = _BuildFooterButton("Exportar", true);
            _btnExportar.Margin = new Thickness(10, 0, 0, 0);
            // Export goes through _OnExportarClick. The footer does not read the path or options
            // itself.
            _btnExportar.Click += (s, e) => _OnExportarClick();
            Grid.SetColumn(_btnExportar, 3); g.Children.Add(_btnExportar);

            footer.Child = g;
            return footer;
        }

        /// <summary>
        /// Returns a horizontal label followed by a small "i" circle whose tooltip holds the
        /// explanatory text.
        /// </summary>
        private UIElement _LabelComInfo(string texto, string tooltip)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 0) };
            sp.Children.Add(new TextBlock
            {
                Text = texto, Foreground = ArtemisTheme.TextoTituloBrush,
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            // A 16 x 16 Border with corner radius 8 (half its size) renders as a full circle. The
            // Help cursor signals that hovering it shows the tooltip.
            var circ = new Border
            {
                Width = 16, Height = 16,
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                BorderBrush = ArtemisTheme.TextoDicaBrush,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(6, 0, 0, 0),
                ToolTip = tooltip,
                Cursor = System.Windows.Input.Cursors.Help,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "i", Foreground = ArtemisTheme.TextoDicaBrush,
                    FontSize = 10, FontStyle = FontStyles.Italic, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            // No hover, borda e "i" passam para a cor de destaque.
            circ.MouseEnter += (s, e) =>
            {
                // The cast holds because Child is always the TextBlock created above. The circle's
                // border and letter switch to the accent brush together.
                circ.BorderBrush = ArtemisTheme.AccentSecundarioBrush;
                ((TextBlock)circ.Child).Foreground = ArtemisTheme.AccentSecundarioBrush;
            };
            circ.MouseLeave += (s, e) =>
            {
                // Leaving the circle restores TextoDicaBrush on both, matching the colors it was
                // built with.
                circ.BorderBrush = ArtemisTheme.TextoDicaBrush;
                ((TextBlock)circ.Child).Foreground = ArtemisTheme.TextoDicaBrush;
            };
            sp.Children.Add(circ);
            return sp;
        }

        /// <summary>Label sem info.</summary>
        private UIElement _LabelSimples(string texto) => new TextBlock
        {
            Text = texto,
            Foreground = ArtemisTheme.TextoTituloBrush,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold
        };

    }
}
