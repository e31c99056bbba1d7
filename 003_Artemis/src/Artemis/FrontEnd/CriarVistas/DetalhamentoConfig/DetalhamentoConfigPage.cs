/*
 * Builds the options column of the detailing configuration page in code, and shows or hides the
 * preference-divergence alert at its top. _BuildColOpcoes creates the controls and stores them in
 * page fields, such as radio buttons, import and preference buttons, status labels, the search
 * box, type toggles, the view list and the divergence host. Other methods of the partial class
 * read and update those fields. Its wiring sends radio changes to _AtualizarModoConfig, search
 * text to _FiltrarVistas and bar buttons to the bulk select, rename and delete handlers.
 * MostrarDivergencias does nothing until _BuildColOpcoes has run, because it writes into the host
 * border that method creates.
 */
using Artemis.FrontEnd.Shared;
using CriarVistas;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ViewType = Autodesk.Revit.DB.ViewType;
using WpfColor = System.Windows.Media.Color;

namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    public partial class DetalhamentoConfigPage
    {
        // =====================================================================
        // COL CONFIG
        // =====================================================================
        UIElement _BuildColOpcoes()
        {
            // The theme is read once here, so every color chosen below from this flag is fixed
            // when the column is built.
            var dark = ArtemisTheme.IsEscuro;

            // The grid starts with three rows: top at 2*, a 14-unit gap, and bottom at 3*. Later
            // steps collapse the top two and switch the top row to Auto, so the final layout is
            // the divergence host on top and the views card filling the rest.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });

            var cardConfig = _MakeCard();
            var configPanel = new StackPanel();
            configPanel.Children.Add(_MakeCardHeader("⚙", "Configuracao de Detalhamento"));
            configPanel.Children.Add(new Border { Height = 1, Background = ArtemisTheme.BordaBrush, Margin = new Thickness(18, 0, 18, 12) });

            var configContent = new StackPanel { Margin = new Thickness(22, 0, 22, 18) };

            // The star column takes the radio text and the Auto column keeps the preferences
            // button at its natural width on the right.
            var salvaRow = new Grid();
            salvaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            salvaRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The same group name is passed to both radio buttons, and this one starts checked.
            // Checked fires only for the button becoming checked, so each switch runs
            // _AtualizarModoConfig once.
            _rbUsarSalva = _MakeRadioButton("ConfigDetalhamento", "Usar configuracao salva (Preferencias)", true);
            _rbUsarSalva.Checked += (s, e) => _AtualizarModoConfig();
            salvaRow.Children.Add(_rbUsarSalva);

            // Three byte values are chosen per theme, one set for dark and one for light. The
            // imported-preferences button below uses the same set.
            _btnVerPrefSalva = _MakeActionButton(
                "⚙  Ver Preferencias",
                dark ? (byte)143 : (byte)107,
                dark ? (byte)101 : (byte)79,
                dark ? (byte)255 : (byte)160);
            _btnVerPrefSalva.VerticalAlignment = VerticalAlignment.Center;
            _btnVerPrefSalva.Margin = new Thickness(6, 0, 0, 0);
            _btnVerPrefSalva.Click += _OnVerPreferenciasSalva;
            Grid.SetColumn(_btnVerPrefSalva, 1);
            salvaRow.Children.Add(_btnVerPrefSalva);
            configContent.Children.Add(salvaRow);

            // The 28-unit left indent is shared with the import row and the import status label,
            // so each option's dependent content sits indented under its radio button.
            _painelResumo = new StackPanel { Margin = new Thickness(28, 6, 0, 12) };
            // The initial text announces the automatic load, in a green tone chosen by theme.
            _lblConfigStatus = new TextBlock
            {
                Text = "Configura\u00e7\u00e3o de Prefer\u00eancias sera carregada automaticamente.",
                FontSize = 11,
                Foreground = dark
                    ? new SolidColorBrush(WpfColor.FromRgb(76, 217, 140))
                    : new SolidColorBrush(WpfColor.FromRgb(40, 160, 80)),
                TextWrapping = TextWrapping.Wrap
            };
            _painelResumo.Children.Add(_lblConfigStatus);
            configContent.Children.Add(_painelResumo);

            configContent.Children.Add(new Border { Height = 1, Background = ArtemisTheme.BordaBrush, Margin = new Thickness(0, 4, 0, 14) });

            // The second option in the same group starts unchecked, so the saved-configuration
            // mode is the default.
            _rbImportar = _MakeRadioButton("ConfigDetalhamento", "Importar configuracao de arquivo externo", false);
            _rbImportar.Margin = new Thickness(0, 0, 0, 8);
            _rbImportar.Checked += (s, e) => _AtualizarModoConfig();
            configContent.Children.Add(_rbImportar);

            var importRow = new Grid { Margin = new Thickness(28, 0, 0, 0) };
            importRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            importRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            importRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The file picker starts disabled, matching the default saved-configuration mode.
            // Nothing in this method enables it.
            _btnImportar = new Button
            {
                Content = "Selecionar Arquivo...",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(14, 7, 14, 7),
                Background = dark
                    ? new SolidColorBrush(WpfColor.FromRgb(27, 33, 60))
                    : new SolidColorBrush(WpfColor.FromRgb(236, 238, 244)),
                Foreground = ArtemisTheme.TextoDicaBrush,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                IsEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // A custom template replaces the default button chrome so the Background and Padding
            // set above are drawn. It gives a 6-unit rounded border that fades to 0.88 opacity on
            // hover.
            var importTpl = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='6' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.88'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
            // Parse returns object, so the cast is needed. Malformed template XAML would throw
            // here, while the column is being built.
            _btnImportar.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(importTpl);
            _btnImportar.Click += _OnImportarConfig;
            importRow.Children.Add(_btnImportar);

            // This button goes in column 2, after the 8-unit spacer column beside the file picker.
            _btnVerPrefImportada = _MakeActionButton(
                "⚙  Ver Preferencias",
                dark ? (byte)143 : (byte)107,
                dark ? (byte)101 : (byte)79,
                dark ? (byte)255 : (byte)160);
            _btnVerPrefImportada.VerticalAlignment = VerticalAlignment.Center;
            // It starts disabled and collapsed, so it takes no space in the import row until other
            // code shows it.
            _btnVerPrefImportada.IsEnabled = false;
            _btnVerPrefImportada.Visibility = Visibility.Collapsed;
            _btnVerPrefImportada.Click += _OnVerPreferenciasImportada;
            Grid.SetColumn(_btnVerPrefImportada, 2);
            importRow.Children.Add(_btnVerPrefImportada);
            configContent.Children.Add(importRow);

            // The label starts empty and takes the shared 28-unit indent under the import option.
            _lblImportStatus = new TextBlock
            {
                Text = "",
                FontSize = 11,
                Foreground = ArtemisTheme.AccentBrush,
                Margin = new Thickness(28, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            configContent.Children.Add(_lblImportStatus);

            configPanel.Children.Add(configContent);
            cardConfig.Child = configPanel;

            // Rows 0 and 1 are set to zero height before anything is placed in them, hiding that
            // area of the layout.
            root.RowDefinitions[0].Height = new GridLength(0);
            root.RowDefinitions[1].Height = new GridLength(0);

            // card pesquisa + lista de vistas
            var cardVistas = _MakeCard();
            // The five rows hold header, action and search bar, type toggles, column headers, and
            // the list. Only the last row is star-sized, so the list gets the remaining height.
            var vistasPanel = new Grid();
            vistasPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            vistasPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            vistasPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            vistasPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            vistasPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var vistasHeader = _MakeCardHeader("🗂", "Vistas para Revisar");
            Grid.SetRow(vistasHeader, 0);
            vistasPanel.Children.Add(vistasHeader);

            // Barra combinada: acoes em massa a esquerda e a pesquisa a direita.
            var barraVistas = new Grid { Margin = new Thickness(18, 0, 18, 10) };
            barraVistas.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            barraVistas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var botoesEsq = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Select and deselect both call _ToggleAllVistas with true or false. Each bar button
            // gets an 8-unit right margin to space them out.
            var btnAll = _BotaoBarra("Selecionar Todas", IconeCheckQuad, ModoBarra.Preenchido);
            btnAll.Margin = new Thickness(0, 0, 8, 0);
            btnAll.Click += (s, e) => _ToggleAllVistas(true);
            botoesEsq.Children.Add(btnAll);

            var btnNone = _BotaoBarra("Desmarcar Todas", IconeCheckQuad, ModoBarra.Contorno);
            btnNone.Margin = new Thickness(0, 0, 8, 0);
            btnNone.Click += (s, e) => _ToggleAllVistas(false);
            botoesEsq.Children.Add(btnNone);

            var btnRename = _BotaoBarra("Renomear", IconeLapis, ModoBarra.Contorno);
            btnRename.Margin = new Thickness(0, 0, 8, 0);
            btnRename.Click += (s, e) => _RenomearVista();
            botoesEsq.Children.Add(btnRename);

            // Delete uses the Perigo bar mode, unlike the outline mode of its neighbors.
            var btnDelete = _BotaoBarra("Eliminar", IconeLixeira, ModoBarra.Perigo);
            btnDelete.Margin = new Thickness(0, 0, 8, 0);
            btnDelete.Click += (s, e) => _EliminarVistas();
            botoesEsq.Children.Add(btnDelete);

            Grid.SetColumn(botoesEsq, 0);
            barraVistas.Children.Add(botoesEsq);

            // The search box is capped at 260 units wide and pinned to the right of its column.
            var searchBox = new Border
            {
                BorderBrush = ArtemisTheme.InputBordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Background = ArtemisTheme.InputFundoBrush,
                MaxWidth = 260,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            var searchDock = new DockPanel();
            // The path is a circle of radius 4 centered at (7,7) plus a handle from (10,10) to
            // (13.5,13.5), which fits the 16x16 box without stretching. It is not hit-testable, so
            // clicks on it do not reach it.
            var searchIcon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 7,7 m -4,0 a 4,4 0 1 0 8,0 a 4,4 0 1 0 -8,0 M 10,10 L 13.5,13.5"),
                Stroke = ArtemisTheme.TextoDicaBrush,
                StrokeThickness = 1.4,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 8, 0),
                IsHitTestVisible = false
            };
            searchDock.Children.Add(searchIcon);

            _txtBusca = new TextBox
            {
                FontSize = 12,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 6, 8, 6),
                Background = Brushes.Transparent,
                Foreground = ArtemisTheme.InputTextoBrush,
                CaretBrush = ArtemisTheme.InputTextoBrush,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 200
            };
            // Every text change, including each keystroke, re-runs the list filter.
            _txtBusca.TextChanged += (s, e) => _FiltrarVistas();
            // The icon keeps the default Left dock. As the last child, the text box also fills the
            // remaining width because DockPanel fills with its last child by default.
            DockPanel.SetDock(_txtBusca, Dock.Right);
            searchDock.Children.Add(_txtBusca);
            searchBox.Child = searchDock;

            // Mantem o placeholder dentro do mesmo container do input, alinhado a
            // esquerda logo apos a lupa.
            var searchHost = new Grid { HorizontalAlignment = HorizontalAlignment.Right };
            searchHost.Children.Add(searchBox);

            // The placeholder is not hit-testable, so clicks pass to the box underneath. Its left
            // margin places it after the magnifier icon.
            var searchPlaceholder = new TextBlock
            {
                Text = "Pesquisar vista...",
                FontSize = 12,
                Foreground = ArtemisTheme.TextoDicaBrush,
                IsHitTestVisible = false,
                Margin = new Thickness(46, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The placeholder hides as soon as the box gains focus, whatever its text.
            _txtBusca.GotFocus += (s, e) => { searchPlaceholder.Visibility = Visibility.Hidden; };
            _txtBusca.LostFocus += (s, e) =>
            {
                // It reappears on focus loss only when the box is empty. Typed text keeps it
                // hidden.
                if (string.IsNullOrEmpty(_txtBusca.Text))
                    searchPlaceholder.Visibility = Visibility.Visible;
            };
            searchHost.Children.Add(searchPlaceholder);

            var searchColumn = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            searchColumn.Children.Add(searchHost);
            // The discipline filter button sits to the right of the search box in the same
            // horizontal strip.
            searchColumn.Children.Add(_BotaoFiltroDisciplina());
            Grid.SetColumn(searchColumn, 1);
            barraVistas.Children.Add(searchColumn);

            Grid.SetRow(barraVistas, 1);
            vistasPanel.Children.Add(barraVistas);

            var filtrosBar = new WrapPanel
            {
                Margin = new Thickness(18, 2, 18, 10),
                Orientation = Orientation.Horizontal
            };

            // This collects the view types actually present, so toggles are made only for types
            // that exist.
            var tiposVistasExistentes = new HashSet<ViewType>();
            foreach (var view in _vistasDisponiveis)
                tiposVistasExistentes.Add(view.ViewType);
            // The current view is tracked outside _vistasDisponiveis, so its type is added
            // separately.
            if (_vistaAtual != null)
                tiposVistasExistentes.Add(_vistaAtual.ViewType);

            // The order of this array sets the toggle order. Present types not listed here get no
            // toggle.
            var filtros = new[]
            {
                new { Tipo = ViewType.FloorPlan,      Label = "Planta Baixa"  },
                new { Tipo = ViewType.CeilingPlan,    Label = "Planta Forro"  },
                new { Tipo = ViewType.Section,        Label = "Corte"         },
                new { Tipo = ViewType.Elevation,      Label = "Elevacao"      },
                new { Tipo = ViewType.ThreeD,         Label = "Vista 3D"      },
                new { Tipo = ViewType.Detail,         Label = "Detalhe"       },
                new { Tipo = ViewType.AreaPlan,       Label = "Planta Area"   },
                new { Tipo = ViewType.EngineeringPlan, Label = "Engenharia"   },
            };

            foreach (var f in filtros)
            {
                // A listed type absent from every view is skipped, so no toggle is shown for an
                // empty type.
                if (!tiposVistasExistentes.Contains(f.Tipo)) continue;
                // The count is the number of available views of this type.
                int count = _vistasDisponiveis.Count(v => v.ViewType == f.Tipo);
                // The current view adds one more. For example, two floor plans available plus a
                // current floor plan shows a count of 3.
                if (_vistaAtual != null && _vistaAtual.ViewType == f.Tipo) count++;
                var btn = _CriarToggleTipo(f.Label, count);
                // The indexer overwrites any earlier toggle stored for the same type instead of
                // throwing.
                _filtrosTipo[f.Tipo] = btn;
                filtrosBar.Children.Add(btn);
            }
            Grid.SetRow(filtrosBar, 2);
            vistasPanel.Children.Add(filtrosBar);

            // The column header gets the status width and a fixed dark blue brush that does not
            // change with the theme.
            var headerColunas = _MontarCabecalhoColunas(_largStatus,
                new SolidColorBrush(WpfColor.FromRgb(13, 43, 87)));
            Grid.SetRow(headerColunas, 3);
            vistasPanel.Children.Add(headerColunas);

            // Extended selection allows Ctrl and Shift multi-selection of view rows.
            _lstVistas = new ListBox
            {
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                SelectionMode = SelectionMode.Extended,
                Margin = new Thickness(10, 0, 10, 12),
                ItemContainerStyle = _EstiloLinhaVista()
            };
            Grid.SetRow(_lstVistas, 4);
            // The list is filled here, after the type toggles are registered in _filtrosTipo and
            // the search box exists.
            _PopularListaVistas();
            vistasPanel.Children.Add(_lstVistas);

            cardVistas.Child = vistasPanel;
            Grid.SetRow(cardVistas, 2);
            root.Children.Add(cardVistas);

            // The top row becomes Auto, so its height follows the divergence card and collapses
            // when the card host has no child. Row 1 stays at zero height.
            root.RowDefinitions[0].Height = GridLength.Auto;

            // Cartao de divergencia (Preferencias orfas) no topo da coluna.
            _hostDivergencia = new Border();
            Grid.SetRow(_hostDivergencia, 0);
            root.Children.Add(_hostDivergencia);

            return root;
        }

        // Exibe/oculta o cartao de divergencias no topo da coluna.
        public void MostrarDivergencias(ResultadoDivergencia r, Action aoDispensar = null)
        {
            // Before the column is built there is no host, so the call does nothing.
            if (_hostDivergencia == null) return;
            // Guarda o resultado exibido no cartao.
            _resultadoNoCartao = (r != null && r.TemDivergencia) ? r : null;
            // Any exception while building the alert clears the card and is logged. A failure
            // inside the logging itself is swallowed, so the caller never sees an exception.
            try
            {
                // The alert is shown with noCard false and _CorrigirDivergencias as its fix
                // action. A null child hides the card, and the Auto top row then shrinks to zero.
                _hostDivergencia.Child = (r != null && r.TemDivergencia)
                    ? DivergenciaPreferencias.Alerta(r, () =>
                    {
                        // Dismissing clears the card first and then runs the caller's optional
                        // callback.
                        _hostDivergencia.Child = null;
                        aoDispensar?.Invoke();
                    }, noCard: false, aoCorrigir: _CorrigirDivergencias)
                    : null;
            }
            catch (Exception ex)
            { _hostDivergencia.Child = null; try { DiagVistas.Erro("MostrarDivergencias", ex); } catch { } }
        }
    }
}
