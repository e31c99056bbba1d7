/*
 * Builds the right-hand column of the page. A header sits above a preview area that holds the
 * selected view's image, with a corner button and a label that both toggle an enlarged editing
 * mode. Below it, one scroll region holds the name/title block and a per-view overrides panel.
 * Each time the card resizes, that scroll region is capped so the preview row keeps its minimum
 * height. The overrides panel offers a view-template combo and a popup with view-range rows per
 * plan plane; offsets typed in the popup stay pending until they are committed, and whatever is
 * still pending is written when the popup closes.
 */
namespace Artemis.FrontEnd.CriarVistas.DetalhamentoConfig
{
    using global::CriarVistas;
    using Artemis.FrontEnd.Shared;
    using Autodesk.Revit.DB;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using Color = System.Windows.Media.Color;
    using Grid = System.Windows.Controls.Grid;

    public partial class DetalhamentoConfigPage
    {
        #region Painel direito overrides
        /// <summary>Coluna direita da linha principal — prévia da vista no topo e, logo abaixo, o bloco
        /// do nome/título da folha e o painel de overrides da vista, numa rolagem própria.</summary>
        private UIElement _BuildColPreview()
        {
            // The theme is read once, so the preview background chosen below stays as built for
            // the life of this column.
            bool escuro = ArtemisTheme.IsEscuro;
            var card    = _MakeCard();

            // Preview — cabeçalho fixo ("Preview da Vista") e, logo abaixo, a área da Image
            var col = new Grid();
            // Row 0 holds the header, row 1 the preview (it takes the leftover height but never
            // less than PREVIA_ALTURA_MIN), and row 2 the block below the preview, which would
            // grow with its content if its MaxHeight were not capped.
            col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            col.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
                MinHeight = PREVIA_ALTURA_MIN,
            });
            col.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var previewHeader = _MakeCardHeader("👁", "Preview da Vista");
            Grid.SetRow(previewHeader, 0);
            col.Children.Add(previewHeader);

            // The field keeps the preview frame reachable from the rest of the page; its child is
            // the grid built below.
            _previewArea = new Border
            {
                Background      = escuro
                    ? new SolidColorBrush(Color.FromRgb(14, 18, 40))
                    : new SolidColorBrush(Color.FromRgb(245, 247, 251)),
                BorderBrush     = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(14, 0, 14, 10)
            };
            Grid.SetRow(_previewArea, 1);

            // prévia + botões do canto
            var previewStack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            // The image is capped at 270×350, and Uniform stretch keeps its aspect ratio inside
            // that box; no source is assigned here.
            _imgPreview = new Image
            {
                MaxWidth  = 270,
                MaxHeight = 350,
                Stretch   = Stretch.Uniform,
                Margin    = new Thickness(0, 0, 0, 8)
            };
            previewStack.Children.Add(_imgPreview);

            // The placeholder shares the centered stack with the image, directly under it.
            var placeholder = new TextBlock
            {
                Text                = "Selecione uma vista\npara ver o preview.",
                FontSize            = 12,
                Foreground          = ArtemisTheme.TextoDicaBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment       = TextAlignment.Center,
                TextWrapping        = TextWrapping.Wrap
            };
            previewStack.Children.Add(placeholder);

            // The grid has no row or column definitions, so every child shares one cell and later
            // children draw on top; that is how the corner button and its label overlay the
            // preview content.
            var previewGrid = new Grid();
            // The content is wrapped in its own Border field so it can be reached separately from
            // the corner controls that sit in the same cell.
            _previewConteudo = new Border { Child = previewStack };
            previewGrid.Children.Add(_previewConteudo);

            // The button and the "Editar" label both call _AlternarAmpliado, so clicking either
            // one flips the same enlarged state.
            _btnAmpliar = _BotaoCanto(IconeExpandir, "Ampliar e editar a vista");
            _btnAmpliar.Click += (s, e) => _AlternarAmpliado();
            previewGrid.Children.Add(_btnAmpliar);
            previewGrid.Children.Add(_RotuloAoLadoDoCanto("Editar", () => _AlternarAmpliado()));

            _previewArea.Child = previewGrid;
            col.Children.Add(_previewArea);

            // The block receives two callbacks: Gravar performs the save and AposGravar runs after
            // a save has completed.
            _blocoNomeTitulo = new BlocoNomeTituloCV
            {
                Gravar     = _GravarNomeTitulo,
                AposGravar = _AposNomeTituloGravado,
            };

            // The overrides panel is built Collapsed, so at first only the name/title block shows
            // below the preview.
            _painelOverrides = _BuildOverridesPanel();

            // Os dois ficam logo abaixo da prévia (o do nome/título primeiro, o de overrides abaixo dele) e
            // a rolagem da página passeia por eles — é por isso que o scrollviewer cobre os dois dentro.
            var abaixo = new StackPanel();
            // The order of the stack sets the on-screen order: name/title first, overrides under
            // it.
            abaixo.Children.Add(_blocoNomeTitulo.Raiz);
            abaixo.Children.Add(_painelOverrides);

            // Disabling the horizontal bar makes the content measure at the column width instead
            // of growing sideways. Focusable=false keeps the viewer itself out of keyboard focus,
            // so Tab goes straight to its inner controls.
            _rolagemAbaixoPrevia = new ScrollViewer
            {
                Content                     = abaixo,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable                   = false,
            };
            // The scroll region goes in the Auto row 2, which is why its height has to be capped
            // from code.
            Grid.SetRow(_rolagemAbaixoPrevia, 2);
            col.Children.Add(_rolagemAbaixoPrevia);
            // Abaixo da prévia a página rola e a prévia fica parada: o que está embaixo não
            // espreme a área da folha nem a empurra para fora do card.
            card.SizeChanged += (s, e) => _LimitarAbaixoDaPrevia(card, previewHeader);

            // The column grid becomes the card's only child, so the SizeChanged handler measures
            // exactly this layout.
            card.Child = col;
            return card;
        }

        /// <summary>Altura máxima do que fica abaixo da prévia: a do card menos a prévia mínima e o
        /// cabeçalho.</summary>
        private void _LimitarAbaixoDaPrevia(Border card, FrameworkElement cabecalho)
        {
            // If either element is missing, the method returns and leaves any earlier cap
            // unchanged.
            if (_rolagemAbaixoPrevia == null || card == null) return;
            // This gives the card's inner height, without its top and bottom borders.
            double alturaCard = card.ActualHeight - card.BorderThickness.Top - card.BorderThickness.Bottom;
            // The header height includes its vertical margins; with no header, only the card
            // height counts.
            double nobreza = cabecalho != null
                ? cabecalho.ActualHeight + cabecalho.Margin.Top + cabecalho.Margin.Bottom
                : 0;
            // Example with a minimum of 300: a card of 600 with 1+1 borders gives 598; a 40-high
            // header leaves 558; 558−40−300 = 218. A card shorter than header plus minimum gives 0
            // rather than a negative height.
            double max = Math.Max(0, alturaCard - nobreza - PREVIA_ALTURA_MIN);
            // MaxHeight is written only when it moves by more than half a pixel. This stops the
            // layout changes set off by each write from setting it again over sub-pixel
            // differences. Its default is positive infinity, so the first call always writes.
            if (double.IsNaN(_rolagemAbaixoPrevia.MaxHeight) || Math.Abs(_rolagemAbaixoPrevia.MaxHeight - max) > 0.5)
                _rolagemAbaixoPrevia.MaxHeight = max;
        }

        /// <summary>
        /// Creates one filter pill whose text is "label (count)", for example "Plantas (12)". Every
        /// pill starts checked, so all types are shown until the user turns one off.
        /// </summary>
        private ToggleButton _CriarToggleTipo(string label, int count)
        {
            var toggle = new ToggleButton
            {
                Content             = label + " (" + count + ")",
                FontSize            = 11,
                FontFamily          = new FontFamily("Segoe UI"),
                FontWeight          = FontWeights.SemiBold,
                IsChecked           = true,   // todos ativos por padrão
                Padding             = new Thickness(16, 6, 16, 7),
                Margin              = new Thickness(0, 0, 8, 6),
                Cursor              = Cursors.Hand,
                BorderThickness     = new Thickness(1)
            };

            // The template draws a Border with rounded corners whose background, border brush and
            // padding are template-bound. This lets the brushes set by _AtualizarCorToggle show
            // through, and the border dims to 0.88 opacity on mouse-over.
            string templateXaml = @"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'><Border x:Name='bd' Background='{TemplateBinding Background}' CornerRadius='16' BorderThickness='1' BorderBrush='{TemplateBinding BorderBrush}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.88'/></Trigger></ControlTemplate.Triggers></ControlTemplate>";
            // The XAML is parsed on every call, so each toggle gets its own template instance.
            toggle.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(templateXaml);

            // IsChecked=true was set in the initializer before any handler was attached, so no
            // Checked event fired; the first coloring has to be applied by hand here.
            _AtualizarCorToggle(toggle);

            // On every state change the pill is recolored first and then the view list is filtered
            // again, so the list always reflects the full set of pill states.
            toggle.Checked   += (s, e) => { _AtualizarCorToggle(toggle); _FiltrarVistas(); };
            toggle.Unchecked += (s, e) => { _AtualizarCorToggle(toggle); _FiltrarVistas(); };

            return toggle;
        }

        private void _AtualizarCorToggle(ToggleButton toggle)
        {
            // IsChecked is nullable; only true counts as active, so null is drawn as off.
            bool ativo = toggle.IsChecked == true;
            if (ativo)
            {
                // Active pills are filled with the accent color and use white text. Inactive pills
                // are white with a light border and dark text.
                toggle.Background  = new SolidColorBrush(Color.FromRgb(20, 100, 190));
                toggle.BorderBrush = new SolidColorBrush(Color.FromRgb(20, 100, 190));
                toggle.Foreground  = Brushes.White;
            }
            else
            {
                toggle.Background  = Brushes.White;
                toggle.BorderBrush = new SolidColorBrush(Color.FromRgb(203, 222, 246));
                toggle.Foreground  = new SolidColorBrush(Color.FromRgb(13, 43, 87));
            }
        }

        /// <summary>
        /// Returns whatever DisciplinaVista.TemplatePreferido gives for the view.
        /// </summary>
        private string _ObterTemplatePrefPorTipo(View v)
        {
            return DisciplinaVista.TemplatePreferido(v);
        }

        private StackPanel _BuildOverridesPanel()
        {
            // The panel starts Collapsed; nothing in this method makes it visible.
            var panel = new StackPanel { Margin = new Thickness(8, 0, 8, 8), Visibility = Visibility.Collapsed };

            // Separador
            panel.Children.Add(new Border
            {
                Height = 1,
                Background = ArtemisTheme.BordaBrush,
                Margin = new Thickness(0, 0, 0, 6)
            });

            // Cabeçalho da seção — mesmo padrão dos demais cards da esquerda.
            var headerPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 10) };
            // A fixed 16×16 icon drawn at its native size, because Stretch is None.
            headerPanel.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 8,5.6 A 2.4,2.4 0 1 0 8.01,5.6 M 8,2 L 8,4 M 8,12 L 8,14 M 2,8 L 4,8 M 12,8 L 14,8 M 3.8,3.8 L 5.2,5.2 M 10.8,10.8 L 12.2,12.2 M 12.2,3.8 L 10.8,5.2 M 5.2,10.8 L 3.8,12.2"),
                Stroke = new SolidColorBrush(Color.FromRgb(20, 100, 190)),
                StrokeThickness = 1.3,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None,
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            headerPanel.Children.Add(new TextBlock
            {
                Text = "Configuração desta vista",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(13, 43, 87)),
                VerticalAlignment = VerticalAlignment.Center
            });
            panel.Children.Add(headerPanel);

            // Label
            panel.Children.Add(new TextBlock
            {
                Text = "Modelo de Vista",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(13, 43, 87)),
                Margin = new Thickness(2, 0, 0, 6)
            });

            // ComboBox single-select
            _cmbModeloVista = new ComboBox
            {
                FontSize = 12,
                FontFamily = new FontFamily("Segoe UI"),
                Margin = new Thickness(0, 0, 0, 12),
                IsEditable = false,
                Padding = new Thickness(10, 8, 8, 9),
                Foreground = new SolidColorBrush(Color.FromRgb(13, 43, 87)),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(221, 227, 238)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            // Indexes 0 and 1 are fixed choices, so the available template at list position i sits
            // at combo index i+2.
            _cmbModeloVista.Items.Add("(Preferencias)");
            _cmbModeloVista.Items.Add("(Nenhum)");
            // _templatesDisponiveis must be filled and non-null before this panel is built; if it
            // is empty, only the two fixed entries appear.
            foreach (var t in _templatesDisponiveis)
                _cmbModeloVista.Items.Add(t.Name);
            // The index is set before the handler is attached, so this initial selection does not
            // run _OnModeloVistaChanged.
            _cmbModeloVista.SelectedIndex = 0;
            _cmbModeloVista.SelectionChanged += _OnModeloVistaChanged;
            panel.Children.Add(_cmbModeloVista);

            #region FAIXA DE VISTA — topo / plano de corte / fundo / profundidade
            // cada plano tem um nível e um offset em relação a ele
            var cardFaixa = new StackPanel();
            cardFaixa.Children.Add(new TextBlock
            {
                Text = "Faixa de Vista",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = ArtemisTheme.TextoTituloBrush,
                Margin = new Thickness(2, 0, 0, 8)
            });

            var cardInterno = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(228, 233, 242)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            // Four columns: label, offset field, level combo and unit; the field column takes all
            // remaining width.
            var faixaGrid = new Grid();
            faixaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // rótulo
            faixaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // campo
            faixaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // nível
            faixaGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });  // unidade

            // rótulos com os nomes que o Revit usa
            _lblFaixaNivel = _CriarLinhaFaixa(faixaGrid, 0, "Nivel:",  "—", 3);
            _lblFaixaTopo  = _CriarLinhaFaixa(faixaGrid, 1, "Topo:",   "—", 1);
            _txtFaixaTopo  = _CriarTextBoxOffset(faixaGrid, 1, PlanViewPlane.TopClipPlane);
            _cmbFaixaTopo  = _CriarComboNivelFaixa(faixaGrid, 1, PlanViewPlane.TopClipPlane);
            _lblFaixaCorte = _CriarLinhaFaixa(faixaGrid, 2, "Plano de corte:", "—", 1);
            _txtFaixaCorte = _CriarTextBoxOffset(faixaGrid, 2, PlanViewPlane.CutPlane);
            _cmbFaixaCorte = _CriarComboNivelFaixa(faixaGrid, 2, PlanViewPlane.CutPlane);
            // Only the cut-plane combo is disabled; its offset box stays editable.
            _cmbFaixaCorte.IsEnabled = false;     // o plano de corte parte sempre do nível da vista
            _cmbFaixaCorte.ToolTip   = "O plano de corte parte sempre do nível da vista (regra do Revit).";
            _lblFaixaFundo = _CriarLinhaFaixa(faixaGrid, 3, "Fundo:",  "—", 1);
            _txtFaixaFundo = _CriarTextBoxOffset(faixaGrid, 3, PlanViewPlane.BottomClipPlane);
            _cmbFaixaFundo = _CriarComboNivelFaixa(faixaGrid, 3, PlanViewPlane.BottomClipPlane);
            _lblFaixaProfundidade = _CriarLinhaFaixa(faixaGrid, 4, "Profundidade:", "—", 1);
            _txtFaixaProfundidade = _CriarTextBoxOffset(faixaGrid, 4, PlanViewPlane.ViewDepthPlane);
            _cmbFaixaProfundidade = _CriarComboNivelFaixa(faixaGrid, 4, PlanViewPlane.ViewDepthPlane);

            cardInterno.Child = faixaGrid;
            cardFaixa.Children.Add(cardInterno);

            var notaOverride = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(236, 243, 252)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 12, 9),
                Margin = new Thickness(0, 2, 0, 0)
            };
            var notaOverrideGrid = new Grid();
            notaOverrideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            notaOverrideGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var iconeInfo = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M 8,2 A 6,6 0 1 1 7.99,2 M 8,5.2 L 8,5.4 M 8,7.4 L 8,11.6"),
                Stroke = new SolidColorBrush(Color.FromRgb(20, 100, 190)),
                StrokeThickness = 1.3,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None,
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(iconeInfo, 0);
            notaOverrideGrid.Children.Add(iconeInfo);
            var notaTexto = new TextBlock
            {
                Text = "Override do modelo de vista se aplica somente a esta vista.",
                FontSize = 10.5,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(Color.FromRgb(64, 90, 124)),
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(notaTexto, 1);
            notaOverrideGrid.Children.Add(notaTexto);
            notaOverride.Child = notaOverrideGrid;
            cardFaixa.Children.Add(notaOverride);

            // botão que abre o popup da faixa de vista
            _btnFaixa = _BotaoFaixa();

            // The fixed 340 width keeps the popup the same size wherever it opens, and the 16
            // margin leaves room for the drop shadow inside the transparent popup.
            var conteudo = new Border
            {
                Background = ArtemisTheme.FundoCardBrush,
                BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Width = 340,
                Margin = new Thickness(16)
            };
            conteudo.Child = cardFaixa;
            conteudo.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black,
                BlurRadius = 14,
                ShadowDepth = 2,
                Opacity = 0.18
            };

            // StaysOpen=false closes the popup on an outside click. AllowsTransparency lets the
            // rounded corners and the shadow render without a rectangular background. Placement
            // Left opens it beside the button, shifted by the two offsets.
            _popupFaixa = new Popup
            {
                PlacementTarget = _btnFaixa,
                Placement = PlacementMode.Left,
                HorizontalOffset = 8,
                VerticalOffset = -16,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = conteudo
            };
            // ListaSuspensa.Ligar links the button to this popup.
            ListaSuspensa.Ligar(_btnFaixa, _popupFaixa);
            // Closing by any route, including an outside click, runs _GravarFaixaPendente, so
            // edits that were never committed are not lost.
            _popupFaixa.Closed += (s, e) => _GravarFaixaPendente();

            // O texto digitado com o foco na caixa fica pendente até a caixa perder o foco ou o usuário
            // apertar Enter; o que ainda estiver pendente é gravado quando o popup fecha.
            foreach (var tb in new[] { _txtFaixaTopo, _txtFaixaCorte, _txtFaixaFundo, _txtFaixaProfundidade })
            {
                // A box that was not created is skipped.
                if (tb == null) continue;
                // The local copy gives each closure its own box reference.
                var alvo = tb;
                alvo.TextChanged += (s, e) =>
                {
                    // Only typing while the box holds keyboard focus marks it pending; text set
                    // from code while unfocused is not marked. Either way the summary is
                    // refreshed.
                    if (alvo.IsKeyboardFocusWithin) _faixaPendente.Add(alvo);
                    _AtualizarResumoFaixa();
                };
                // Leaving the box removes it from the pending set, so the close handler does not
                // treat it as pending again.
                alvo.LostFocus += (s, e) => _faixaPendente.Remove(alvo);
                alvo.KeyDown += (s, e) =>
                {
                    // Enter removes the box from the pending set as well; other keys leave it
                    // pending.
                    if (e.Key == Key.Enter) _faixaPendente.Remove(alvo);
                };
            }

            // TextBlock has no TextChanged event, so the property descriptor watches the level
            // label's Text and refreshes the summary whenever it changes.
            if (_lblFaixaNivel != null)
                System.ComponentModel.DependencyPropertyDescriptor
                    .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                    .AddValueChanged(_lblFaixaNivel, (s, e) => _AtualizarResumoFaixa());

            // The popup is added to the panel only to join the element tree. Its content renders
            // in a separate popup window, so it takes no space in the stack layout.
            panel.Children.Add(_btnFaixa);
            panel.Children.Add(_popupFaixa);

            // The summary is computed once, after every range field exists, so the button starts
            // with current values.
            _AtualizarResumoFaixa();
            #endregion

            // The caller receives the panel still Collapsed.
            return panel;
        }
        #endregion
    }
}
