/*
 * Builds and shows a modal, borderless WPF dialog, entirely in code, that creates or edits a
 * CondicaoPeca: a name, the tag family and type to apply, and an ordered list of rules. Each rule
 * row has a parameter, an operator, a value, a unit and an E/OU connector. The rows live in the
 * shared regraWidgets list, which drives everything else: adicionarRegra appends to it, each
 * delete button removes from it, atualizar redraws the logic preview from it, and the save handler
 * turns it back into RegraPeca objects. The dialog edits a copy, so the caller's condition is
 * untouched unless the copy is returned after a successful save.
 */
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    public partial class TagConexaoPage
    {
        /// <summary>
        /// Returns the edited copy when the user saves, and null when the dialog closes any other
        /// way. A null argument opens the dialog in create mode with an empty CondicaoPeca.
        /// </summary>
        private CondicaoPeca? _AbrirDialogCondicaoConexao(CondicaoPeca? existente)
        {
            // The editing flag drives the window title, the header text and how the working copy
            // is created.
            bool editando = existente != null;
            CondicaoPeca cond;
            // When editing, every scalar field and each rule is copied into new objects. Typing,
            // toggling or deleting in the dialog then never touches the caller's instance, and
            // cancelling needs no rollback.
            if (!editando)
                cond = new CondicaoPeca();
            else
                cond = new CondicaoPeca
                {
                    Nome            = existente!.Nome,
                    TagFamiliaNome  = existente.TagFamiliaNome,
                    TagTipoNome     = existente.TagTipoNome,
                    OperadorLogico  = existente.OperadorLogico,
                    Regras          = existente.Regras.Select(r => new RegraPeca
                    {
                        Parametro = r.Parametro,
                        Operador  = r.Operador,
                        Valor     = r.Valor,
                        Unidade   = r.Unidade,
                        Conector  = r.Conector,
                    }).ToList()
                };

            // The tag combo is filled from this list: families that have a first symbol id, whose
            // symbol passes ServeNaAba for CATEGORIA_FILTRO, sorted by name. If a saved
            // TagFamiliaNome no longer qualifies, the IndexOf lookup further down finds nothing
            // and the combo starts with no selection.
            var tagNomes = _familias
                .Where(f => f.PrimeiroSimboloId != null)
                .Where(f =>
                {
                    // The as-cast can hand ServeNaAba a null symbol, and any exception counts as
                    // "not usable".
                    try { return TagMulticategoriaRevit.ServeNaAba(_doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol, CATEGORIA_FILTRO); }
                    catch { return false; }
                })
                .Select(f => f.Nome).OrderBy(n => n).ToList();

            // WPF only allows AllowsTransparency when WindowStyle is None. Together with the
            // transparent background, this lets the rounded, shadowed Border set as Content be the
            // only visible frame.
            var win = new Window
            {
                Title                 = editando ? "Editar Condição" : "Criar Condição",
                Width                 = 744,
                Height                = 684,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode            = ResizeMode.NoResize,
                Background            = Brushes.Transparent,
                AllowsTransparency    = true,
                WindowStyle           = WindowStyle.None,
                FontFamily            = new FontFamily("Segoe UI"),
            };
            // WindowChrome makes the top 42 pixels act as a caption, so the borderless window can
            // be dragged there. A zero resize border keeps it fixed-size. If setting the chrome
            // fails, the window still opens, just without that drag area.
            try
            {
                var chrome = new System.Windows.Shell.WindowChrome
                {
                    CaptionHeight          = 42,
                    CornerRadius           = new CornerRadius(0),
                    GlassFrameThickness    = new Thickness(0),
                    ResizeBorderThickness  = new Thickness(0),
                    UseAeroCaptionButtons  = false
                };
                // Attaching the chrome to the window is what turns the settings above into the
                // draggable caption.
                System.Windows.Shell.WindowChrome.SetWindowChrome(win, chrome);
            }
            catch { }

            // Each theme colour comes from a hex string on ArtemisTheme and is parsed once per
            // dialog into a brush. The controls and hover handlers below reuse these brushes.
            var brFundo    = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.FundoJanelaHex)!;
            var brCard     = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.FundoCardHex)!;
            var brTexto    = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoTituloHex)!;
            var brTextoCorpo = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoCorpoHex)!;
            var brDim      = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.TextoDicaHex)!;
            var brBorder   = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.BordaHex)!;
            var brInput    = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.InputFundoHex)!;
            // brBlue is used for the icon, the add button, the save button and the E connectors in
            // the preview. The E badge itself uses brAccent instead.
            var brBlue     = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.BotaoPrimarioHex)!;
            var brAccent   = (SolidColorBrush)new BrushConverter().ConvertFromString(ArtemisTheme.AccentSecundarioHex)!;

            // _gsx2 holds a ResourceDictionary in XAML. It defines an implicit Button style with
            // no default chrome, keyed styles for text boxes, combo boxes and their items, and a
            // slim scrollbar. The dictionary is parsed at runtime and merged into the window's
            // resources. Keys that are referenced through StaticResource (RsbThumb, RcbToggle,
            // RcbItem) are defined before the styles that use them, because StaticResource lookups
            // inside one dictionary resolve in document order.
            string _gsx2 = @"<ResourceDictionary
    xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
    xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">

  <!-- Button default — strip do chrome WPF (sem hover sharp/quadrado) -->
  <Style TargetType=""{x:Type Button}"">
    <Setter Property=""OverridesDefaultStyle"" Value=""True""/>
    <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
    <Setter Property=""Background"" Value=""Transparent""/>
    <Setter Property=""BorderThickness"" Value=""0""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type Button}"">
          <ContentPresenter HorizontalAlignment=""{TemplateBinding HorizontalContentAlignment}""
                            VerticalAlignment=""{TemplateBinding VerticalContentAlignment}""/>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style x:Key=""RTextBox"" TargetType=""{x:Type TextBox}"">
    <Setter Property=""BorderBrush"" Value=""#D1D5DB""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Background"" Value=""White""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Padding"" Value=""12,0,12,0""/>
    <Setter Property=""Height"" Value=""36""/>
    <Setter Property=""VerticalContentAlignment"" Value=""Center""/>
    <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type TextBox}"">
          <Border x:Name=""Bd"" CornerRadius=""8""
                  Background=""{TemplateBinding Background}""
                  BorderBrush=""{TemplateBinding BorderBrush}""
                  BorderThickness=""{TemplateBinding BorderThickness}"">
            <ScrollViewer x:Name=""PART_ContentHost"" Focusable=""False""
                          HorizontalScrollBarVisibility=""Hidden""
                          VerticalScrollBarVisibility=""Hidden""
                          Padding=""{TemplateBinding Padding}""
                          VerticalAlignment=""Center""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#9CA3AF""/>
            </Trigger>
            <Trigger Property=""IsFocused"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#1464BE""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <ControlTemplate x:Key=""RcbToggle"" TargetType=""{x:Type ToggleButton}"">
    <Border x:Name=""Bd""
            Background=""{TemplateBinding Background}""
            BorderBrush=""{TemplateBinding BorderBrush}""
            BorderThickness=""{TemplateBinding BorderThickness}""
            CornerRadius=""8"">
      <Grid>
        <Grid.ColumnDefinitions>
          <ColumnDefinition Width=""*""/>
          <ColumnDefinition Width=""28""/>
        </Grid.ColumnDefinitions>
        <Path Grid.Column=""1"" Fill=""#6B7280""
              HorizontalAlignment=""Center"" VerticalAlignment=""Center""
              Data=""M 0 0 L 4 4 L 8 0 Z""/>
      </Grid>
    </Border>
    <ControlTemplate.Triggers>
      <Trigger Property=""IsMouseOver"" Value=""True"">
        <Setter TargetName=""Bd"" Property=""BorderBrush"" Value=""#9CA3AF""/>
      </Trigger>
    </ControlTemplate.Triggers>
  </ControlTemplate>

  <Style x:Key=""RcbItem"" TargetType=""{x:Type ComboBoxItem}"">
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""Padding"" Value=""12,8,12,8""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBoxItem}"">
          <Border x:Name=""Bd"" Background=""{TemplateBinding Background}""
                  Padding=""{TemplateBinding Padding}""
                  CornerRadius=""5"" Margin=""2,1,2,1"">
            <ContentPresenter VerticalAlignment=""Center""/>
          </Border>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsHighlighted"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""Background"" Value=""#EEF4FF""/>
            </Trigger>
            <Trigger Property=""IsSelected"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""Background"" Value=""#DBEAFE""/>
              <Setter Property=""Foreground"" Value=""#1464BE""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style TargetType=""{x:Type Thumb}"" x:Key=""RsbThumb"">
    <Setter Property=""IsTabStop"" Value=""False""/>
    <Setter Property=""Focusable"" Value=""False""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type Thumb}"">
          <Border x:Name=""Bd"" Background=""#CBD5E1"" CornerRadius=""4"" Margin=""2,0,2,0""/>
          <ControlTemplate.Triggers>
            <Trigger Property=""IsMouseOver"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""Background"" Value=""#94A3B8""/>
            </Trigger>
            <Trigger Property=""IsDragging"" Value=""True"">
              <Setter TargetName=""Bd"" Property=""Background"" Value=""#64748B""/>
            </Trigger>
          </ControlTemplate.Triggers>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>

  <Style TargetType=""{x:Type ScrollBar}"">
    <Setter Property=""Background"" Value=""Transparent""/>
    <Setter Property=""BorderThickness"" Value=""0""/>
    <Setter Property=""Width"" Value=""10""/>
    <Setter Property=""MinWidth"" Value=""10""/>
    <Setter Property=""SnapsToDevicePixels"" Value=""True""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ScrollBar}"">
          <Grid Background=""Transparent"">
            <Track x:Name=""PART_Track"" IsDirectionReversed=""True"" Focusable=""False"">
              <Track.Thumb>
                <Thumb Style=""{StaticResource RsbThumb}""/>
              </Track.Thumb>
              <Track.IncreaseRepeatButton>
                <RepeatButton Command=""ScrollBar.PageDownCommand"" Opacity=""0"" Focusable=""False""/>
              </Track.IncreaseRepeatButton>
              <Track.DecreaseRepeatButton>
                <RepeatButton Command=""ScrollBar.PageUpCommand"" Opacity=""0"" Focusable=""False""/>
              </Track.DecreaseRepeatButton>
            </Track>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
    <Style.Triggers>
      <Trigger Property=""Orientation"" Value=""Horizontal"">
        <Setter Property=""Width"" Value=""Auto""/>
        <Setter Property=""MinWidth"" Value=""0""/>
        <Setter Property=""Height"" Value=""10""/>
        <Setter Property=""MinHeight"" Value=""10""/>
        <Setter Property=""Template"">
          <Setter.Value>
            <ControlTemplate TargetType=""{x:Type ScrollBar}"">
              <Grid Background=""Transparent"">
                <Track x:Name=""PART_Track"" IsDirectionReversed=""False"" Focusable=""False"">
                  <Track.Thumb>
                    <Thumb Style=""{StaticResource RsbThumb}""/>
                  </Track.Thumb>
                  <Track.IncreaseRepeatButton>
                    <RepeatButton Command=""ScrollBar.PageRightCommand"" Opacity=""0"" Focusable=""False""/>
                  </Track.IncreaseRepeatButton>
                  <Track.DecreaseRepeatButton>
                    <RepeatButton Command=""ScrollBar.PageLeftCommand"" Opacity=""0"" Focusable=""False""/>
                  </Track.DecreaseRepeatButton>
                </Track>
              </Grid>
            </ControlTemplate>
          </Setter.Value>
        </Setter>
      </Trigger>
    </Style.Triggers>
  </Style>

  <Style x:Key=""RComboBox"" TargetType=""{x:Type ComboBox}"">
    <Setter Property=""BorderBrush"" Value=""#D1D5DB""/>
    <Setter Property=""BorderThickness"" Value=""1""/>
    <Setter Property=""Background"" Value=""White""/>
    <Setter Property=""Foreground"" Value=""#1F2937""/>
    <Setter Property=""FontSize"" Value=""12""/>
    <Setter Property=""Padding"" Value=""12,0,12,0""/>
    <Setter Property=""Height"" Value=""36""/>
    <Setter Property=""Cursor"" Value=""Hand""/>
    <Setter Property=""ItemContainerStyle"" Value=""{StaticResource RcbItem}""/>
    <Setter Property=""Template"">
      <Setter.Value>
        <ControlTemplate TargetType=""{x:Type ComboBox}"">
          <Grid>
            <ToggleButton Focusable=""False""
                          IsChecked=""{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}""
                          ClickMode=""Press""
                          Background=""{TemplateBinding Background}""
                          BorderBrush=""{TemplateBinding BorderBrush}""
                          BorderThickness=""{TemplateBinding BorderThickness}""
                          Template=""{StaticResource RcbToggle}""/>
            <ContentPresenter IsHitTestVisible=""False""
                              Content=""{TemplateBinding SelectionBoxItem}""
                              ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                              Margin=""{TemplateBinding Padding}""
                              VerticalAlignment=""Center""
                              HorizontalAlignment=""Left""
                              TextBlock.Foreground=""{TemplateBinding Foreground}""
                              TextBlock.FontSize=""{TemplateBinding FontSize}""/>
            <Popup Placement=""Bottom"" IsOpen=""{TemplateBinding IsDropDownOpen}""
                   AllowsTransparency=""True"" Focusable=""False"" PopupAnimation=""Fade"">
              <Grid SnapsToDevicePixels=""True""
                    MinWidth=""{TemplateBinding ActualWidth}""
                    MaxHeight=""{TemplateBinding MaxDropDownHeight}""
                    Margin=""0,4,0,0"">
                <Border Background=""White"" BorderThickness=""1""
                        BorderBrush=""#D1D5DB"" CornerRadius=""8""/>
                <ScrollViewer Margin=""4"" SnapsToDevicePixels=""True"">
                  <StackPanel IsItemsHost=""True"" KeyboardNavigation.DirectionalNavigation=""Contained""/>
                </ScrollViewer>
              </Grid>
            </Popup>
          </Grid>
        </ControlTemplate>
      </Setter.Value>
    </Setter>
  </Style>
</ResourceDictionary>";
            // The markup passes through ArtemisStyles.AplicarTema before parsing, so the parsed
            // dictionary is whatever text that call returns.
            _gsx2 = ArtemisStyles.AplicarTema(_gsx2);
            try
            {
                // XamlReader builds the dictionary from an XmlReader over the string. If parsing
                // fails, the empty catch leaves the window without the merged styles. Then the
                // keyed lookups below return null, and the controls keep only their inline
                // properties.
                using var sr = new System.IO.StringReader(_gsx2);
                using var xr = System.Xml.XmlReader.Create(sr);
                var rd       = (ResourceDictionary)System.Windows.Markup.XamlReader.Load(xr);
                // Merging rather than replacing win.Resources keeps any other resources the window
                // has. It also puts the implicit Button and ScrollBar styles in scope for every
                // control inside the window.
                win.Resources.MergedDictionaries.Add(rd);
            }
            catch { }
            // The as-casts give null when a key is missing, for example after a failed parse.
            // Every later style assignment is guarded on these two variables for that reason.
            var styleTB = win.Resources["RTextBox"]  as Style;
            var styleCB = win.Resources["RComboBox"] as Style;

            // Eight auto-height rows stack the layout top to bottom. Only row 4, the rule list, is
            // star-sized, so it takes whatever height the other rows leave inside the fixed
            // 684-pixel window. The Grid.SetRow indices used below depend on this order.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 0: Header
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 1: Divider
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 2: Nome + Tag
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 3: Regras header
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 4: Regras scroll
            // Row 5 holds the info band that explains how to toggle connectors.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 6: Preview lógica
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 7: Footer buttons

            // The margin on the outer Border leaves transparent space around the card, so the drop
            // shadow has room to render inside the window bounds. The same constant sets the
            // corner radius and that margin.
            win.Content = new Border
            {
                CornerRadius    = new CornerRadius(FONTE_COMBO_TAM),
                Background      = brFundo,
                Margin          = new Thickness(FONTE_COMBO_TAM),
                Effect          = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 0.28, Color = Colors.Black },
                SnapsToDevicePixels = true,
                Child           = root
            };

            // ── Cores locais ──────────────────────────────────────────────
            var brBorderLocal  = brBorder;
            // These locals are the same brush objects under other names; no new brushes are
            // created.
            var brDimLocal     = brDim;
            var brBlueLocal    = brBlue;
            var brInputLocal   = brInput;

            // ════════════════════════════════════════════════════
            // ROW 0: HEADER
            // ════════════════════════════════════════════════════
            var headerGrid = new Grid();
            // The header's left column stretches for the icon and text. The auto column on the
            // right is sized to the two caption buttons.
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left: icon + title + subtitle
            var headerLeft = new Grid { Margin = new Thickness(24, 20, 0, 16) };
            headerLeft.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerLeft.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A rounded square with the input background, holding an icon glyph from the Segoe
            // MDL2 Assets font in the primary colour.
            var iconBox = new Border
            {
                Width            = 40,
                Height           = 40,
                CornerRadius     = new CornerRadius(10),
                Background       = brInputLocal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin           = new Thickness(0, 0, FONTE_COMBO_TAM, 0)
            };
            // The glyph is a private-use code point of the Segoe MDL2 Assets font, so it renders
            // only with that FontFamily set.
            iconBox.Child = new TextBlock
            {
                Text                = "\uE71C",
                FontFamily          = new FontFamily("Segoe MDL2 Assets"),
                FontSize            = 18,
                Foreground          = brBlueLocal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            };
            Grid.SetColumn(iconBox, 0);
            headerLeft.Children.Add(iconBox);

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // The header title repeats the window title, since WindowStyle None hides the system
            // title bar.
            textStack.Children.Add(new TextBlock
            {
                Text       = editando ? "Editar Condição" : "Criar Condição",
                FontSize   = 18,
                FontWeight = FontWeights.Bold,
                Foreground = brTexto
            });
            // Subtitle in the hint colour, sized by the same constant used for the form fonts.
            textStack.Children.Add(new TextBlock
            {
                Text       = "Defina regras para aplicar uma tag automaticamente.",
                FontSize   = FONTE_COMBO_TAM,
                Foreground = brDimLocal,
                Margin     = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(textStack, 1);
            headerLeft.Children.Add(textStack);
            Grid.SetColumn(headerLeft, 0);
            headerGrid.Children.Add(headerLeft);

            // Right: minimize + close buttons
            var headerBtns = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                VerticalAlignment   = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // Local helper for the flat caption buttons. It replaces the button template with a
            // Border named Bd around a centred ContentPresenter. A mouse-over trigger recolours Bd
            // with hoverBg. The glyph colour is switched by MouseEnter and MouseLeave handlers,
            // because the content TextBlock's Foreground is set locally and is not bound to the
            // template.
            Button MakeHdrBtn(string glyph, SolidColorBrush hoverBg, SolidColorBrush hoverFg, CornerRadius cr)
            {
                var b = new Button
                {
                    Width   = 44,
                    Height  = 36,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    VerticalContentAlignment   = VerticalAlignment.Stretch
                };
                // The buttons sit inside the 42-pixel WindowChrome caption area. Without this
                // flag, WindowChrome treats clicks there as caption drags, and the buttons never
                // receive Click.
                System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(b, true);
                var tpl  = new ControlTemplate(typeof(Button));
                // The element name Bd must match the TargetName used by the trigger setter below,
                // or the hover background has nothing to apply to.
                var bd   = new FrameworkElementFactory(typeof(Border), "Bd");
                bd.SetValue(Border.CornerRadiusProperty,  cr);
                bd.SetValue(Border.BackgroundProperty,    Brushes.Transparent);
                var cp_  = new FrameworkElementFactory(typeof(ContentPresenter));
                cp_.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                cp_.SetValue(FrameworkElement.VerticalAlignmentProperty,   VerticalAlignment.Center);
                bd.AppendChild(cp_);
                tpl.VisualTree = bd;
                // A single trigger on IsMouseOver. When the mouse leaves, WPF reverts Bd to the
                // transparent background set on the factory.
                var trg  = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
                trg.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
                tpl.Triggers.Add(trg);
                b.Template = tpl;
                // The glyph starts in the hint colour, and the handlers below swap it to hoverFg
                // and back.
                var ic2 = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = brDimLocal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                b.Content = ic2;
                b.MouseEnter += (s, e) => ic2.Foreground = hoverFg;
                b.MouseLeave += (s, e) => ic2.Foreground = brDimLocal;
                return b;
            }

            // The minimize button has square corners and a light grey hover background, computed
            // from fixed RGB values.
            var minBtn2 = MakeHdrBtn("\uE921", new SolidColorBrush(Color.FromRgb(243, 244, 246)), brTexto, new CornerRadius(0));
            // The close button rounds only its top-right corner, by the same constant as the outer
            // card, so its red hover fill follows the card's corner.
            var closeBtn2 = MakeHdrBtn("\uE8BB",
                new SolidColorBrush(Color.FromRgb(232, 17, 35)), Brushes.White,
                new CornerRadius(0, FONTE_COMBO_TAM, 0, 0));
            // Minimizing a modal dialog is allowed; the owner stays disabled until the dialog
            // closes.
            minBtn2.Click  += (s, e) => win.WindowState = WindowState.Minimized;
            // Setting DialogResult to false ends ShowDialog with false, so the method returns
            // null, just as Cancel does.
            closeBtn2.Click += (s, e) => { win.DialogResult = false; win.Close(); };

            headerBtns.Children.Add(minBtn2);
            headerBtns.Children.Add(closeBtn2);
            Grid.SetColumn(headerBtns, 1);
            headerGrid.Children.Add(headerBtns);

            Grid.SetRow(headerGrid, 0);
            root.Children.Add(headerGrid);

            // ════════════════════════════════════════════════════
            // ROW 1: DIVIDER
            // ════════════════════════════════════════════════════
            var divider1 = new Border
            {
                Height     = 1,
                Background = brBorderLocal
            };
            // A one-pixel line in the border colour separates the header from the form.
            Grid.SetRow(divider1, 1);
            root.Children.Add(divider1);

            // ════════════════════════════════════════════════════
            // ROW 2: NOME + TAG COLUMNS
            // ════════════════════════════════════════════════════
            var topGrid = new Grid
            {
                Margin = new Thickness(24, 16, 24, FONTE_COMBO_TAM)
            };
            // Two equal star columns with a fixed 16-pixel gutter between them. The name field
            // goes in column 0 and the tag selectors in column 2.
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Column A: Nome da condição
            var colA = new StackPanel();
            colA.Children.Add(new TextBlock
            {
                Text       = "Nome da condição",
                FontSize   = FONTE_COMBO_TAM,
                FontWeight = FontWeights.SemiBold,
                Foreground = brTexto,
                Margin     = new Thickness(0, 0, 0, 6)
            });
            // Local values such as FontSize, Padding, Height and BorderBrush take precedence over
            // the RTextBox style setters. The style applied below therefore contributes mainly its
            // rounded template and hover/focus triggers.
            var txtNome = new TextBox
            {
                FontSize                    = FONTE_COMBO_TAM,
                Padding                     = new Thickness(FONTE_COMBO_TAM, 0, FONTE_COMBO_TAM, 0),
                Text                        = cond.Nome,
                BorderBrush                 = brBorderLocal,
                BorderThickness             = new Thickness(1),
                Height                      = 36,
                VerticalContentAlignment    = VerticalAlignment.Center
            };
            // Applied only when the dictionary loaded. Otherwise the box keeps the default TextBox
            // template with the inline settings.
            if (styleTB != null) txtNome.Style = styleTB;
            colA.Children.Add(txtNome);
            Grid.SetColumn(colA, 0);
            topGrid.Children.Add(colA);

            // Column B: Tag + Tipo
            var colB = new StackPanel();
            colB.Children.Add(new TextBlock
            {
                Text        = "Tag a ser aplicada",
                FontSize    = FONTE_COMBO_TAM,
                FontWeight  = FontWeights.SemiBold,
                Foreground  = brTexto,
                Margin      = new Thickness(0, 0, 0, 6)
            });
            // Tag family selector. Its items are plain name strings, so SelectedItem.ToString() is
            // the family name that gets saved.
            var cmbTag = new ComboBox
            {
                FontSize                 = FONTE_COMBO_TAM,
                Height                   = 36
            };
            if (styleCB != null) cmbTag.Style = styleCB;
            foreach (var n in tagNomes) cmbTag.Items.Add(n);
            // A saved family missing from tagNomes gives -1, which leaves the combo unselected.
            // The save handler then refuses to save until a tag is picked.
            int tagIdx = tagNomes.IndexOf(cond.TagFamiliaNome);
            if (tagIdx >= 0) cmbTag.SelectedIndex = tagIdx;
            // The combo is not added directly. The element returned by
            // BotaoImportarFamilia.ComboComImportar goes into colB, with the document and a
            // callback that runs _ImportarFamiliaDaCondicao for this dialog window.
            colB.Children.Add(BotaoImportarFamilia.ComboComImportar(cmbTag, _doc, () => _ImportarFamiliaDaCondicao(win)));
            colB.Children.Add(new TextBlock
            {
                Text       = "Tipo a ser aplicado",
                FontSize   = FONTE_COMBO_TAM,
                FontWeight = FontWeights.SemiBold,
                Foreground = brTexto,
                Margin     = new Thickness(0, 10, 0, 6)
            });
            var cmbTagTipo = new ComboBox
            {
                FontSize                 = FONTE_COMBO_TAM,
                Height                   = 36
            };
            if (styleCB != null) cmbTagTipo.Style = styleCB;
            colB.Children.Add(cmbTagTipo);
            // ManterTipoAoReimportar is given both combos, tying the tag combo to its type combo.
            BotaoImportarFamilia.ManterTipoAoReimportar(cmbTag, cmbTagTipo);
            // popularTipos rebuilds the type combo. Item 0 is always the sentinel "-- Qualquer
            // --". Next come the symbol names of the first document Family whose name exactly
            // equals the selected tag. Finally it selects the item that matches tipoInicial
            // ordinally, or index 0 when there is no match. For example, tipoInicial "" selects
            // "-- Qualquer --", which the save handler stores back as an empty TagTipoNome.
            Action<string?> popularTipos = tipoInicial =>
            {
                cmbTagTipo.Items.Clear();
                cmbTagTipo.Items.Add("-- Qualquer --");
                // With no tag selected, the family name is empty, the lookup is skipped and only
                // the sentinel remains.
                string famNome = cmbTag.SelectedItem?.ToString() ?? "";
                if (!string.IsNullOrEmpty(famNome))
                    try
                    {
                        // Looks through every Family in the document. A failure in the lookup is
                        // swallowed, leaving the sentinel plus any names added before the failure.
                        var fam = new FilteredElementCollector(_doc).OfClass(typeof(Family))
                            .Cast<Family>().FirstOrDefault(f => f.Name == famNome);
                        if (fam != null)
                            foreach (var id3 in fam.GetFamilySymbolIds())
                                if (_doc.GetElement(id3) is FamilySymbol fs) cmbTagTipo.Items.Add(fs.Name);
                    }
                    catch { }
                // Pré-seleção por nome.
                int tIdx = -1;
                // Matching is ordinal and case-sensitive against the symbol names. A renamed or
                // deleted type falls back to the sentinel.
                if (!string.IsNullOrEmpty(tipoInicial))
                    for (int li = 0; li < cmbTagTipo.Items.Count; li++)
                        if (string.Equals(cmbTagTipo.Items[li]?.ToString(), tipoInicial, StringComparison.Ordinal)) { tIdx = li; break; }
                cmbTagTipo.SelectedIndex = tIdx >= 0 ? tIdx : 0;
            };
            // The initial fill runs before the SelectionChanged handler is attached. The saved
            // type is therefore preselected once, instead of being reset by the handler.
            popularTipos(cond.TagTipoNome); // editando: pre-seleciona o tipo salvo no item
            // Changing the family always resets the type to "-- Qualquer --", because type names
            // of the old family are meaningless for the new one.
            cmbTag.SelectionChanged += (s, e) => popularTipos(""); // troca de familia: default
            Grid.SetColumn(colB, 2);
            topGrid.Children.Add(colB);
            Grid.SetRow(topGrid, 2);
            root.Children.Add(topGrid);

            // ════════════════════════════════════════════════════
            // ROW 3: REGRAS HEADER
            // ════════════════════════════════════════════════════
            var regrasHdr = new Grid { Margin = new Thickness(24, 4, 24, 8) };
            // The star column holds the title and hint, and the auto column holds the add button.
            regrasHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            regrasHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var regrasHdrLeft = new StackPanel();
            regrasHdrLeft.Children.Add(new TextBlock
            {
                Text       = "Regras",
                FontSize   = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = brTexto
            });
            regrasHdrLeft.Children.Add(new TextBlock
            {
                Text       = "Condições que devem ser atendidas para aplicar esta tag.",
                FontSize   = 11,
                Foreground = brDimLocal,
                Margin     = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(regrasHdrLeft, 0);
            regrasHdr.Children.Add(regrasHdrLeft);

            // The implicit Button style from the merged dictionary strips the default chrome. The
            // rounded, bordered inner Border is the visible button, and its background changes
            // through the mouse handlers below.
            var btnAdd = new Button
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding           = new Thickness(0),
                BorderThickness   = new Thickness(0),
                Background        = Brushes.Transparent,
                Cursor            = Cursors.Hand
            };
            var btnAddInner = new Border
            {
                CornerRadius    = new CornerRadius(6),
                BorderBrush     = brBlueLocal,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(FONTE_COMBO_TAM, 6, FONTE_COMBO_TAM, 6),
                Background      = Brushes.Transparent
            };
            var addContent = new StackPanel { Orientation = Orientation.Horizontal };
            addContent.Children.Add(new TextBlock
            {
                Text                = "+",
                FontSize            = 13,
                FontWeight          = FontWeights.Bold,
                Foreground          = brBlueLocal,
                VerticalAlignment   = VerticalAlignment.Center,
                Margin              = new Thickness(0, 0, 5, 0)
            });
            addContent.Children.Add(new TextBlock
            {
                Text              = "Adicionar regra",
                FontSize          = 11,
                FontWeight        = FontWeights.SemiBold,
                Foreground        = brBlueLocal,
                VerticalAlignment = VerticalAlignment.Center
            });
            btnAddInner.Child = addContent;
            btnAdd.Content = btnAddInner;

            // The hover uses the input background brush and reverts to transparent on leave.
            btnAdd.MouseEnter += (s, e) => btnAddInner.Background = brInputLocal;
            btnAdd.MouseLeave += (s, e) => btnAddInner.Background = Brushes.Transparent;
            Grid.SetColumn(btnAdd, 1);
            regrasHdr.Children.Add(btnAdd);
            Grid.SetRow(regrasHdr, 3);
            root.Children.Add(regrasHdr);

            // ════════════════════════════════════════════════════
            // ROW 4: REGRAS SCROLL AREA
            // ════════════════════════════════════════════════════
            var stackRegras = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Rules stack vertically inside a scroll viewer capped at 240 pixels. Beyond that
            // height, the list scrolls instead of pushing the preview and footer out of the
            // fixed-size window.
            var regrasScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight                   = 240,
                Margin                      = new Thickness(24, 0, 24, 0),
                Content                     = stackRegras
            };
            Grid.SetRow(regrasScroll, 4);
            root.Children.Add(regrasScroll);

            // ════════════════════════════════════════════════════
            // ROW 5: INFO BAND
            // ════════════════════════════════════════════════════
            var infoBand = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin      = new Thickness(24, 8, 24, 8)
            };
            // Info glyph from Segoe MDL2 Assets, shown beside the hint about clicking connectors.
            infoBand.Children.Add(new TextBlock
            {
                Text              = "\uE946",
                FontFamily        = new FontFamily("Segoe MDL2 Assets"),
                FontSize          = FONTE_COMBO_TAM,
                Foreground        = brBlueLocal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(0, 0, 6, 0)
            });
            infoBand.Children.Add(new TextBlock
            {
                Text              = "Clique no conector E / OU entre as regras para alternar o operador lógico.",
                FontSize          = 11,
                Foreground        = brDimLocal,
                VerticalAlignment = VerticalAlignment.Center
            });
            Grid.SetRow(infoBand, 5);
            root.Children.Add(infoBand);

            // ════════════════════════════════════════════════════
            // ROW 6: PREVIEW LOGIC BOX
            // ════════════════════════════════════════════════════
            var lblLogica = new TextBlock
            {
                FontSize   = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight   = 22
            };

            // Rounded panel holding the preview caption, subtitle and the scrolling lblLogica
            // text.
            var logicaBorder = new Border
            {
                Margin          = new Thickness(24, 0, 24, 16),
                Padding         = new Thickness(16, FONTE_COMBO_TAM, 16, FONTE_COMBO_TAM),
                Background      = brInputLocal,
                CornerRadius    = new CornerRadius(8),
                BorderBrush     = brBorderLocal,
                BorderThickness = new Thickness(1)
            };
            var logicaStack = new StackPanel();
            logicaStack.Children.Add(new TextBlock
            {
                Text       = "Preview da lógica",
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = brTexto,
                Margin     = new Thickness(0, 0, 0, 2)
            });
            logicaStack.Children.Add(new TextBlock
            {
                Text       = "Será aplicada quando:",
                FontSize   = 10,
                Foreground = brDimLocal,
                Margin     = new Thickness(0, 0, 0, 6)
            });
            // A MaxHeight of 66 with the label's LineHeight of 22 shows three wrapped preview
            // lines (66 / 22 = 3) before a vertical scrollbar appears. Horizontal scrolling is
            // disabled so the text wraps instead.
            logicaStack.Children.Add(new ScrollViewer
            {
                Content = lblLogica,
                MaxHeight = 66,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
            logicaBorder.Child = logicaStack;
            Grid.SetRow(logicaBorder, 6);
            root.Children.Add(logicaBorder);

            // ════════════════════════════════════════════════════
            // ROW 7: FOOTER BUTTONS
            // ════════════════════════════════════════════════════
            var footerGrid = new Grid();
            // The footer has two rows: a thin divider, then the right-aligned Cancel and Save
            // buttons.
            footerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Thin divider above footer
            var divider3 = new Border
            {
                Height     = 1,
                Background = brBorderLocal
            };
            Grid.SetRow(divider3, 0);
            footerGrid.Children.Add(divider3);

            var footerBtns = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin              = new Thickness(24, FONTE_COMBO_TAM, 24, 18)
            };
            // Like the add button, the visible shape is the inner Border. The Button itself is
            // transparent, with no padding or border.
            var cancelBtn = new Button
            {
                Padding         = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background      = Brushes.Transparent,
                Margin          = new Thickness(0, 0, 8, 0),
                Cursor          = Cursors.Hand
            };
            var cancelBtnInner = new Border
            {
                CornerRadius    = new CornerRadius(6),
                BorderBrush     = brBorderLocal,
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(20, 9, 20, 9),
                Background      = Brushes.Transparent,
                Child           = new TextBlock { Text = "Cancelar", FontSize = FONTE_COMBO_TAM, FontWeight = FontWeights.SemiBold, Foreground = brTexto }
            };
            cancelBtn.Content = cancelBtnInner;
            // The hover colour for Cancel depends on ArtemisTheme.IsEscuro, so the dark and light
            // themes each get their own shade.
            var brCancelHover = (SolidColorBrush)new BrushConverter().ConvertFromString(
                ArtemisTheme.IsEscuro ? "#2A3458" : "#EEF2F8")!;
            cancelBtn.MouseEnter += (s, e) => cancelBtnInner.Background = brCancelHover;
            cancelBtn.MouseLeave += (s, e) => cancelBtnInner.Background = Brushes.Transparent;

            var saveBtn = new Button
            {
                Padding         = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background      = Brushes.Transparent,
                Cursor          = Cursors.Hand
            };
            // The darker hover shade for Save is likewise chosen by the theme flag. MouseLeave
            // restores the primary brush.
            var brBlueHover = (SolidColorBrush)new BrushConverter().ConvertFromString(
                ArtemisTheme.IsEscuro ? "#0E4D99" : "#163E80")!;
            // Primary action in the filled primary colour with white text, placed after Cancel in
            // the right-aligned footer.
            var saveBtnInner = new Border
            {
                CornerRadius  = new CornerRadius(6),
                Background    = brBlueLocal,
                Padding       = new Thickness(20, 9, 20, 9),
                Child         = new TextBlock { Text = "Salvar condição", FontSize = FONTE_COMBO_TAM, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White }
            };
            saveBtn.Content = saveBtnInner;
            saveBtn.MouseEnter += (s, e) => saveBtnInner.Background = brBlueHover;
            saveBtn.MouseLeave += (s, e) => saveBtnInner.Background = brBlueLocal;

            footerBtns.Children.Add(cancelBtn);
            footerBtns.Children.Add(saveBtn);
            // The button stack goes in footer row 1, below the divider in row 0.
            Grid.SetRow(footerBtns, 1);
            footerGrid.Children.Add(footerBtns);

            // The footer takes root row 7, the last row.
            Grid.SetRow(footerGrid, 7);
            root.Children.Add(footerGrid);

            // ════════════════════════════════════════════════════
            // REGRA ITEM FACTORY
            // ════════════════════════════════════════════════════

            // Params: built-in first, then others
            var paramMap = new Dictionary<string, StorageType>();
            // paramMap maps each selectable parameter name to a StorageType. The number check
            // later uses that type to pick numeric or text operators and to show the unit combo.
            // The three fixed entries are always text.
            paramMap["Nome da familia"] = StorageType.String;
            paramMap["Tipo da familia"] = StorageType.String;
            paramMap["Sistema"]         = StorageType.String;

            // Amostra de ate 30 conexoes do modelo para descobrir os parametros disponiveis.
            try
            {
                // Takes at most 30 pipe-fitting instances, not types. Each parameter with a
                // definition and a non-blank name is added once, so the StorageType of the first
                // element seen wins. Any exception stops the sampling and keeps what was collected
                // so far.
                foreach (var elAmostra in new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_PipeFitting)
                    .WhereElementIsNotElementType().Take(30).ToList())
                {
                    foreach (Parameter prmAmostra in elAmostra.Parameters)
                    {
                        if (prmAmostra?.Definition == null) continue;
                        string nomePrm = prmAmostra.Definition.Name;
                        if (!string.IsNullOrWhiteSpace(nomePrm) && !paramMap.ContainsKey(nomePrm))
                            paramMap[nomePrm] = prmAmostra.StorageType;
                    }
                }
            }
            catch { }

            // Parameters used by the existing rules but absent from the sample are added, so the
            // saved rule can still be selected in its combo. Their type is inferred from the rule.
            // One of the four comparison operators, or a non-empty unit, makes it Double; anything
            // else makes it String. Example: a rule "X maior que 10" with no unit gives X the type
            // Double.
            foreach (var regraEx in cond.Regras ?? new List<RegraPeca>())
            {
                string p = (regraEx?.Parametro ?? "").Trim();
                if (p.Length > 0 && !paramMap.ContainsKey(p))
                {
                    string opEx = (regraEx!.Operador ?? "").Trim();
                    bool dupEx = opEx == "maior que" || opEx == "menor que"
                        || opEx == "maior ou igual" || opEx == "menor ou igual" || !string.IsNullOrEmpty(regraEx.Unidade);
                    paramMap[p] = dupEx ? StorageType.Double : StorageType.String;
                }
            }

            // parametros feeds every rule's parameter combo. The three fixed names get
            // control-character sort keys so they lead the list, and every other name sorts by
            // itself.
            string[] parametros = paramMap.Keys
                .OrderBy(n => n == "Nome da familia" ? "\0" : n == "Tipo da familia" ? "\u0001" : n == "Sistema" ? "\u0002" : n)
                .ToArray();

            // Colours for regra widgets
            var brGreen   = new SolidColorBrush(Color.FromRgb(5, 150, 82));
            // Connector lines use the theme border colour. brGreen marks OU in both the badge and
            // the preview.
            var brConnLine = brBorderLocal; // linha do conector segue a cor de borda do tema

            // regraWidgets stores all rows and updates live-preview
            var regraWidgets = new List<(ComboBox cP, ComboBox cO, TextBox tV, ComboBox cV, ComboBox cU, string[] conector, Grid connPanel)>();

            // Declared nullable and assigned afterwards. Every event handler calls it through
            // atualizar?.Invoke, so a call made before assignment does nothing.
            Action? atualizar = null;
            atualizar = () =>
            {
                // Rebuilds the preview from scratch on every change. It walks regraWidgets in
                // order and writes parameter, operator and quoted value for each row. Between rows
                // it inserts that row's own connector: bold, green for OU, blue otherwise. The
                // first row's connector is stored but never printed.
                lblLogica.Inlines.Clear();
                bool primeiro = true;

                foreach (var w in regraWidgets)
                {
                    if (!primeiro)
                    {
                        // conector is a one-element array shared with the badge click handler and
                        // the save handler, so all three always see the current E/OU value.
                        string conn = w.conector[0];
                        bool connOR = conn == "OU";
                        lblLogica.Inlines.Add(new Run($" {conn} ")
                        {
                            FontWeight = FontWeights.Bold,
                            Foreground = connOR ? brGreen : brBlue
                        });
                    }

                    var param = w.cP.SelectedItem?.ToString() ?? "";
                    var op    = w.cO.SelectedItem?.ToString() ?? "";
                    // The value comes from whichever value widget is showing. The text box is used
                    // unless the combo is visible, so a value typed earlier in a now-hidden widget
                    // is not shown.
                    var val   = w.cV.Visibility != Visibility.Visible ? w.tV.Text : w.cV.SelectedItem?.ToString() ?? "";
                    // The unit is appended with a leading space only while the unit combo is
                    // visible. For example, value "10" with unit "mm" previews as "10 mm" inside
                    // the quotes.
                    var unit  = w.cU.Visibility == Visibility.Visible ? " " + w.cU.SelectedItem?.ToString() : "";

                    lblLogica.Inlines.Add(new Run(param + " ") { Foreground = brTextoCorpo });
                    lblLogica.Inlines.Add(new Run(op + " ")    { FontWeight = FontWeights.SemiBold, Foreground = brBlue });
                    // "existe"/"nao existe" são operadores sem valor: param + operador já são a condição completa.
                    if (!OperadoresCondicao.SemValor(OperadoresCondicao.Valor(w.cO.SelectedItem)))
                        lblLogica.Inlines.Add(new Run($"\"{val}{unit}\"") { FontWeight = FontWeights.Bold, Foreground = brBlue });

                    primeiro = false;
                }

                // With no rows, the preview shows a dimmed placeholder instead of staying blank.
                if (!regraWidgets.Any())
                    lblLogica.Inlines.Add(new Run("(sem regras)") { Foreground = brDimLocal });
            };

            // adicionarRegra appends one rule row. A null argument creates a blank row with
            // defaults; a RegraPeca argument restores its parameter, operator, value, unit and
            // connector.
            Action<RegraPeca?> adicionarRegra = null!;
            adicionarRegra = regra =>
            {
                // Evaluated before this row is added to regraWidgets. Only the row that starts an
                // empty list hides its connector panel.
                bool primeiroItem = regraWidgets.Count == 0;
                // Missing connectors default to "E". The array wrapper lets closures created below
                // change the value in place.
                string[] conector = { regra?.Conector ?? "E" }; // local mutable ref

                var itemWrap = new Grid { Margin = new Thickness(0, 0, 0, 2) };
                // A fixed 48-pixel left column holds the connector panel, so rows with and without
                // a visible connector keep their cards aligned.
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Connector panel
                var connPanel = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                // The star rows above and below the auto badge row stretch the two 2-pixel lines
                // to fill the row height. This draws one vertical line through the badge.
                connPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                connPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                connPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                var connLineTop = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(connLineTop, 0);
                connPanel.Children.Add(connLineTop);

                bool isOU = conector[0] == "OU";
                // The badge colour follows the initial connector: green for OU, the accent brush
                // for anything else.
                var badgeBorder = new Border
                {
                    CornerRadius      = new CornerRadius(11),
                    Background        = isOU ? brGreen : brAccent,
                    Padding           = new Thickness(FONTE_COMBO_TAM, 4, FONTE_COMBO_TAM, 4),
                    Cursor            = Cursors.Hand,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                var badgeTxt = new TextBlock
                {
                    Text                = conector[0],
                    FontSize            = 11,
                    FontWeight          = FontWeights.Bold,
                    Foreground          = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                badgeBorder.Child = badgeTxt;
                Grid.SetRow(badgeBorder, 1);
                connPanel.Children.Add(badgeBorder);

                var connLineBottom = new Border { Width = 2, Background = brConnLine, HorizontalAlignment = HorizontalAlignment.Center };
                Grid.SetRow(connLineBottom, 2);
                connPanel.Children.Add(connLineBottom);

                // Clicking flips the shared connector. "OU" becomes "E", and every other value,
                // including an unexpected saved string, becomes "OU". The badge colour and text
                // are updated, and the preview is rebuilt.
                badgeBorder.MouseLeftButtonUp += (s, e) =>
                {
                    conector[0] = conector[0] == "OU" ? "E" : "OU";
                    bool newIsOU = conector[0] == "OU";
                    badgeBorder.Background = newIsOU ? brGreen : brAccent;
                    badgeTxt.Text = conector[0];
                    atualizar?.Invoke();
                };

                // The first row has nothing before it to connect to, so its panel is collapsed.
                // The delete handler applies the same rule to whichever row becomes first.
                if (primeiroItem)
                    connPanel.Visibility = Visibility.Collapsed;

                Grid.SetColumn(connPanel, 0);
                itemWrap.Children.Add(connPanel);

                // Main regra row card
                var gridRow = new Grid { VerticalAlignment = VerticalAlignment.Center };
                // Nine columns: parameter and value share the star width. The operator (130), unit
                // (60) and delete (30) columns are fixed, with 10-pixel spacers between them.
                // Value text and value combo both sit in column 4 and take turns being visible.
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // [0]parametro
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });                  // spacer
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });                 // [2]operador
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });                  // spacer
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // [4]valor text
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });                  // spacer
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });                  // [6]unidade
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });                  // spacer
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });                  // [8]delete

                // Parametro combo
                var cP = new ComboBox { FontSize = FONTE_COMBO_TAM, Height = 34 };
                // The local Height of 34 overrides the style's 36, keeping rule rows slightly
                // shorter than the form fields above.
                if (styleCB != null) { cP.Style = styleCB; cP.Height = 34; }
                foreach (var p in parametros) cP.Items.Add(p);
                // Defaults to the first parameter in sorted order. A saved parameter is then
                // selected by exact name. Every existing rule's parameter was added to paramMap,
                // so it normally has a matching entry.
                cP.SelectedIndex = 0;
                if (regra?.Parametro != null)
                    for (int pi = 0; pi < parametros.Length; pi++)
                        if (parametros[pi] == regra.Parametro) { cP.SelectedIndex = pi; break; }
                Grid.SetColumn(cP, 0);
                gridRow.Children.Add(cP);

                // Operador combo
                var cO = new ComboBox { FontSize = FONTE_COMBO_TAM, Height = 34 };
                if (styleCB != null) { cO.Style = styleCB; cO.Height = 34; }
                Grid.SetColumn(cO, 2);
                gridRow.Children.Add(cO);

                // Valor content textbox
                var tV = new TextBox
                {
                    FontSize                 = FONTE_COMBO_TAM,
                    Height                   = 34,
                    Padding                  = new Thickness(FONTE_COMBO_TAM, 0, FONTE_COMBO_TAM, 0),
                    Text                     = regra?.Valor ?? "",
                    VerticalContentAlignment = VerticalAlignment.Center,
                    BorderBrush              = brBorderLocal,
                    BorderThickness          = new Thickness(1),
                    Background               = brInputLocal,
                    Foreground               = brTextoCorpo
                };
                // The text box starts with the saved value, or empty for a new row. atuValores
                // later decides whether it or the combo is shown.
                if (styleTB != null) { tV.Style = styleTB; tV.Height = 34; }
                Grid.SetColumn(tV, 4);
                gridRow.Children.Add(tV);

                // Valor variable combobox (hidden by default)
                var cV = new ComboBox { FontSize = FONTE_COMBO_TAM, Height = 34 };
                // The value combo is listed for operators "e igual a" and "diferente de";
                // atuValores fills it on demand.
                if (styleCB != null) { cV.Style = styleCB; cV.Height = 34; }
                Grid.SetColumn(cV, 4);
                // Collapsed until atuValores decides the operator needs a chooser.
                cV.Visibility = Visibility.Collapsed;
                gridRow.Children.Add(cV);

                // Unidade combobox (hidden by default)
                var cU = new ComboBox { FontSize = FONTE_COMBO_TAM, Height = 34 };
                if (styleCB != null) { cU.Style = styleCB; cU.Height = 34; }
                // Units are fixed to mm, cm and m with mm as default. A saved unit replaces the
                // default only on an exact match.
                foreach (var un in new[] { "mm", "cm", "m" }) cU.Items.Add(un);
                cU.SelectedIndex = 0;
                if (!string.IsNullOrEmpty(regra?.Unidade))
                    for (int ui = 0; ui < cU.Items.Count; ui++)
                        if ((cU.Items[ui]?.ToString()) == regra.Unidade) { cU.SelectedIndex = ui; break; }
                Grid.SetColumn(cU, 6);
                // Hidden at first. atuOps and atuValores show it only for numeric parameters with
                // an operator that takes a value.
                cU.Visibility = Visibility.Collapsed;
                gridRow.Children.Add(cU);

                // Delete button
                var deleteBtn = new Button
                {
                    Width           = 32,
                    Height          = 32,
                    Padding         = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background      = Brushes.Transparent,
                    Cursor          = Cursors.Hand
                };
                // Delete glyph from Segoe MDL2 Assets in a fixed red. A light red hover background
                // is set by the handlers below.
                var btnDelBg = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background   = Brushes.Transparent,
                    Child        = new TextBlock { Text = "\uE74D", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center }
                };
                deleteBtn.Content = btnDelBg;
                deleteBtn.MouseEnter += (s, e) => btnDelBg.Background = new SolidColorBrush(Color.FromRgb(254, 226, 226));
                deleteBtn.MouseLeave += (s, e) => btnDelBg.Background = Brushes.Transparent;
                Grid.SetColumn(deleteBtn, 8);
                gridRow.Children.Add(deleteBtn);

                // Wrap row in card border
                var rowBorder = new Border
                {
                    Background      = brCard,
                    BorderBrush     = brBorderLocal,
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(8),
                    Padding         = new Thickness(14, 10, 14, 10),
                    Margin          = new Thickness(0, 0, 0, 0),
                    Effect          = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Opacity = 0.06, Color = Colors.Black },
                    Child           = gridRow
                };
                // The card goes in the star column next to the connector panel.
                Grid.SetColumn(rowBorder, 1);
                itemWrap.Children.Add(rowBorder);
                // Rows are appended to stackRegras in the same order as regraWidgets. The visible
                // order therefore matches the preview order and the order of the saved rules.
                stackRegras.Children.Add(itemWrap);

                // --- Atualização do campo de valor visivel conforme o operador ---
                Action atuValores = () =>
                {
                    // atuValores picks which value widget to show from the operator's value, not
                    // its displayed label. A no-value operator hides both widgets. "e igual a" and
                    // "diferente de" show a combo of values from _ObterValoresParametroConexao.
                    // Every other operator shows free text. The unit combo appears only for Double
                    // or Integer parameters whose operator takes a value.
                    string prm   = cP.SelectedItem?.ToString() ?? "";
                    // Compara pelo valor do operador, nao pelo rotulo exibido.
                    string opAtual = OperadoresCondicao.Valor(cO.SelectedItem);
                    // isF is compared against the stored operator value, so it holds even when the
                    // combo shows a different label.
                    bool isF     = opAtual == "e igual a" || opAtual == "diferente de";
                    bool isUn    = OperadoresCondicao.SemValor(opAtual);

                    // A parameter missing from paramMap counts as non-numeric.
                    bool num = paramMap.TryGetValue(prm, out var t) && (t == StorageType.Double || t == StorageType.Integer);
                    cU.Visibility = num && !isUn ? Visibility.Visible : Visibility.Collapsed;

                    if (isUn)
                    {
                        // When the combo was showing, its selection is copied into the text box
                        // before hiding it. Switching back to a text operator then keeps the
                        // value. The ?? keeps the old text if nothing was selected.
                        if (cV.Visibility == Visibility.Visible)
                            tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                        tV.Visibility = Visibility.Collapsed;
                        cV.Visibility = Visibility.Collapsed;
                    }
                    else if (isF)
                    {
                        // The value to keep is the combo selection, or else the text box. The list
                        // is refilled for the current parameter, and the old value is reselected
                        // if it matches exactly. Otherwise the first item is chosen. If the value
                        // list is empty, SelectedIndex stays -1 and the row previews and saves an
                        // empty value.
                        var val = cV.SelectedItem?.ToString() ?? tV.Text;
                        cV.Items.Clear();
                        foreach (var op3 in _ObterValoresParametroConexao(prm)) cV.Items.Add(op3);
                        if (!string.IsNullOrEmpty(val))
                            for (int vi = 0; vi < cV.Items.Count; vi++)
                                if ((cV.Items[vi]?.ToString()) == val) { cV.SelectedIndex = vi; break; }
                        if (cV.SelectedIndex < 0 && cV.Items.Count > 0) cV.SelectedIndex = 0;
                        tV.Visibility = Visibility.Collapsed;
                        cV.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        // Same carry-over as the no-value branch. It runs only when the combo was
                        // the visible widget, so typed text is otherwise left alone.
                        if (cV.Visibility == Visibility.Visible)
                            tV.Text = cV.SelectedItem?.ToString() ?? tV.Text;
                        tV.Visibility = Visibility.Visible;
                        cV.Visibility = Visibility.Collapsed;
                    }
                };

                // --- Atualização lógica dos operadores pelo tipo de parâmetro ---
                Action atuOps = () =>
                {
                    // atuOps rebuilds the operator list for the current parameter. It asks
                    // OperadoresCondicao.Para for the operator values, shows each through Rotulo,
                    // keeps the previous selection if its label is still offered, and otherwise
                    // falls back to the first. It then calls atuValores, because the operator may
                    // have changed.
                    string prm = cP.SelectedItem?.ToString() ?? "";
                    bool num   = paramMap.TryGetValue(prm, out var t2) && (t2 == StorageType.Double || t2 == StorageType.Integer);
                    string[] opss = OperadoresCondicao.Para(num, prm);
                    // val holds the displayed label, so the reselection below compares labels with
                    // labels.
                    string? val = cO.SelectedItem?.ToString();

                    cO.Items.Clear();
                    foreach (var op in opss) cO.Items.Add(OperadoresCondicao.Rotulo(op));

                    if (val != null)
                        for (int oi = 0; oi < cO.Items.Count; oi++)
                            if ((cO.Items[oi]?.ToString()) == val) { cO.SelectedIndex = oi; break; }
                    if (cO.SelectedIndex < 0 && cO.Items.Count > 0) cO.SelectedIndex = 0;

                    // This visibility is provisional: the atuValores call right after recomputes
                    // it with the operator taken into account.
                    cU.Visibility = num ? Visibility.Visible : Visibility.Collapsed;
                    atuValores();
                };

                // Setup order matters. atuOps fills the operators and picks a default. Then the
                // saved operator is located by comparing each item's value with regra.Operador.
                // atuValores runs again so the value widget matches that operator rather than the
                // default. Finally the saved value is selected in the combo if the combo is the
                // widget shown.
                atuOps();
                if (regra?.Operador != null)
                    for (int oi2 = 0; oi2 < cO.Items.Count; oi2++)
                        if (OperadoresCondicao.Valor(cO.Items[oi2]) == regra.Operador) { cO.SelectedIndex = oi2; break; }
                atuValores();

                // The text box already holds regra.Valor. If that value is not in the combo's
                // list, the combo keeps the selection atuValores chose.
                if (regra?.Valor != null && cV.Visibility == Visibility.Visible)
                    for (int vi = 0; vi < cV.Items.Count; vi++)
                        if ((cV.Items[vi]?.ToString()) == regra.Valor) { cV.SelectedIndex = vi; break; }

                // Handlers are attached only after the initial selections, so setup does not fire
                // them. A parameter change cascades: atuOps, then atuValores, then the preview.
                cP.SelectionChanged += (s, e) => { atuOps(); atualizar?.Invoke(); };
                // An operator change can swap the value widget or hide the unit, so atuValores
                // runs before the preview is rebuilt.
                cO.SelectionChanged += (s, e) => { atuValores(); atualizar?.Invoke(); };
                tV.TextChanged      += (s, e) => atualizar?.Invoke();
                cV.SelectionChanged += (s, e) => atualizar?.Invoke();
                cU.SelectionChanged += (s, e) => atualizar?.Invoke();

                // The tuple holds the row's control references and its connector array. The delete
                // handler captures this exact tuple, and list removal compares tuples element by
                // element, so it removes this row's entry.
                var tuple = (cP, cO, tV, cV, cU, conector, connPanel);
                regraWidgets.Add(tuple);

                deleteBtn.Click += (s, e) =>
                {
                    regraWidgets.Remove(tuple);
                    stackRegras.Children.Remove(itemWrap);
                    // After a removal, the row that is now first hides its connector panel. Its
                    // stored connector is kept and saved, but the preview does not print it.
                    if (regraWidgets.Count > 0)
                        regraWidgets[0].connPanel.Visibility = Visibility.Collapsed;
                    atualizar?.Invoke();
                };

                // The preview is refreshed after each added row. Loading several saved rules
                // therefore redraws it once per rule.
                atualizar?.Invoke();
            };

            // Load existing rules or add blank first
            if (cond.Regras.Count > 0)
                foreach (var r in cond.Regras)
                    adicionarRegra(r);
            else
                adicionarRegra(null);

            // Each click appends a blank row at the end. Because the list is then non-empty, that
            // row's connector panel stays visible with "E".
            btnAdd.Click += (s, e) => adicionarRegra(null);
            // Called directly, since atualizar has been assigned by now. It fills the preview once
            // the initial rows are in place.
            atualizar();

            // ---- SAVE ----
            saveBtn.Click += (s, e) =>
            {
                // Fields are written into the working copy before validation. If validation fails,
                // the dialog stays open and the next Save overwrites them again. The copy leaves
                // this method only when DialogResult ends up true.
                cond.Nome             = txtNome.Text.Trim();
                cond.TagFamiliaNome   = cmbTag.SelectedItem?.ToString() ?? "";
                string tipoVal        = cmbTagTipo.SelectedItem?.ToString() ?? "";
                // The "-- Qualquer --" sentinel is stored as an empty type name. popularTipos maps
                // that back to the sentinel when the condition is edited again.
                cond.TagTipoNome      = tipoVal == "-- Qualquer --" ? "" : tipoVal;
                // The condition-level operator is always written as "E". The per-rule Conector
                // values hold the E/OU choice made in the dialog.
                cond.OperadorLogico   = "E"; // backward-compat
                // Rules are saved in regraWidgets order, with the operator value rather than its
                // label. Value and unit follow the visible widgets, and no-value operators store
                // an empty Valor. Example: a numeric rule with "10" and "cm" visible saves Valor
                // "10" and Unidade "cm".
                cond.Regras           = regraWidgets.Select(w => new RegraPeca
                {
                    Parametro = w.cP.SelectedItem?.ToString() ?? "",
                    Operador  = OperadoresCondicao.Valor(w.cO.SelectedItem),
                    // "existe"/"nao existe" nao tem valor — grava vazio, nao o widget escondido.
                    Valor     = OperadoresCondicao.SemValor(OperadoresCondicao.Valor(w.cO.SelectedItem))
                                    ? ""
                                    : (w.cV.Visibility != Visibility.Visible ? w.tV.Text : w.cV.SelectedItem?.ToString() ?? ""),
                    Unidade   = w.cU.Visibility == Visibility.Visible ? (w.cU.SelectedItem?.ToString() ?? "") : "",
                    Conector  = w.conector[0]
                }).ToList();

                // A blank or whitespace-only name shows an alert owned by the dialog and returns
                // without closing, so the user can correct the field.
                if (string.IsNullOrWhiteSpace(cond.Nome))
                {
                    DialogoAviso.Alerta(win, "Digite um nome para a condição antes de salvar.", "Condição sem nome");
                    return;
                }
                // A tag family is required. The type may stay at "-- Qualquer --", which saves as
                // empty.
                if (string.IsNullOrEmpty(cond.TagFamiliaNome))
                {
                    DialogoAviso.Alerta(win, "Escolha a tag que será aplicada antes de salvar.", "Nenhuma tag escolhida");
                    return;
                }
                // DialogResult true ends ShowDialog with true, so the method returns the working
                // copy.
                win.DialogResult = true;
                win.Close();
            };
            // Same result as the header close button: ShowDialog returns false and the method
            // returns null.
            cancelBtn.Click += (s, e) => { win.DialogResult = false; win.Close(); };

            // Define o dono da janela.
            Artemis.FrontEnd.Shared.DonoRevit.Garantir(win, _window);
            // Fallback: sem dono, usa a janela principal do processo.
            try
            {
                // When DonoRevit.Garantir left the window without either a WPF owner or a native
                // owner handle, the current process's main window handle becomes the native owner.
                // CenterOwner and modal stacking then have a window to refer to. A zero
                // main-window handle simply leaves the window unowned.
                var h = new System.Windows.Interop.WindowInteropHelper(win);
                if (win.Owner == null && h.Owner == IntPtr.Zero)
                    h.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            // ShowDialog blocks until the window closes. Only a true result, reached through the
            // save handler, returns the edited copy; Cancel, the close button, or any other close
            // returns null.
            var res = win.ShowDialog();
            return res == true ? cond : null;
        }
    }
}
