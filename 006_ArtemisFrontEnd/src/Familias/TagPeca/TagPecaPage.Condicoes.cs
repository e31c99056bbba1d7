/*
 * Builds and runs a modal WPF dialog, entirely in code, that creates or edits a CondicaoPeca: a
 * name, a tag family with an optional type, and a list of parameter rules joined by E/OU
 * connectors. The static AbrirDialogCondicao works on a copy of the given condition. It fills the
 * tag combo with families that pass TagMulticategoriaRevit.ServeNaAba for the requested category,
 * and it samples the Revit document for parameter names and storage types. Each rule row is a set
 * of combos and a text box recorded in regraWidgets. Per-row callbacks keep the operator list,
 * value input and unit visibility in step with the chosen parameter and operator, and a shared
 * callback redraws the logic preview from that list. Saving copies the widgets back into the copy,
 * checks the name and tag, and returns the copy; any other close returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Grid = System.Windows.Controls.Grid;
using Brushes = System.Windows.Media.Brushes;

namespace Artemis.FrontEnd.Familias.TagPeca;

public partial class TagPecaPage
{
    /// <summary>
    /// Instance entry point. It forwards this page's document, host window, family list,
    /// CATEGORIA_FILTRO and its own parameter-value and family-import callbacks to the shared
    /// static dialog, then passes its result straight back, which is null when the user does not
    /// save.
    /// </summary>
    private CondicaoPeca? _AbrirDialogCondicao(CondicaoPeca? existente)
        => AbrirDialogCondicao(_doc, _window, _familias, CATEGORIA_FILTRO, _ObterValoresParametro, _ImportarFamiliaDaCondicao, existente);

    /// <summary>
    /// O mesmo diálogo para as outras páginas de tag: as famílias de tag oferecidas são as da
    /// categoria dada, e os valores de parâmetro e a importação de família vêm da página.
    /// </summary>
    internal static CondicaoPeca? AbrirDialogCondicao(Document doc, Window dono, List<Artemis.FrontEnd.Shared.FamiliaInfo> familias, BuiltInCategory categoriaTag,
        Func<string, List<string>> valoresParametro, Func<Window, string> importarFamilia, CondicaoPeca? existente)
    {
        // Works on a copy and never on existente. For an existing condition the scalar fields are
        // copied and every rule is rebuilt as a new RegraPeca, so edits and the save handler below
        // only touch cond. The caller's object is therefore unchanged when the dialog is cancelled
        // or closed. A null existente starts from a fresh CondicaoPeca with that type's defaults.
        var cond = existente is null ? new CondicaoPeca() : new CondicaoPeca
        {
            Nome            = existente.Nome,
            TagFamiliaNome  = existente.TagFamiliaNome,
            TagTipoNome     = existente.TagTipoNome,
            OperadorLogico  = existente.OperadorLogico,
            Regras          = existente.Regras.Select(r => new RegraPeca
            {
                Parametro  = r.Parametro,
                Operador   = r.Operador,
                Valor      = r.Valor,
                Unidade    = r.Unidade,
                Conector   = r.Conector
            }).ToList()
        };

        // Offers only families whose first symbol id is set and for which ServeNaAba accepts that
        // element for categoriaTag. The element goes through an "as" cast, so an element that is
        // not a FamilySymbol reaches ServeNaAba as null. Any exception while checking one family
        // drops only that family instead of aborting the dialog. Names are sorted, so the combo
        // order does not depend on the order of the incoming list.
        var tagNames = familias
            .Where(f => f.PrimeiroSimboloId != null)
            .Where(f =>
            {
                try
                {
                    return TagMulticategoriaRevit.ServeNaAba(
                        doc.GetElement(f.PrimeiroSimboloId) as FamilySymbol,
                        categoriaTag);
                }
                catch { return false; }
            })
            .Select(f => f.Nome)
            .OrderBy(n => n)
            .ToList();

        // The window is borderless, transparent and fixed in size. The visible surface is the
        // rounded card set as content further down, and the card's 12-pixel margin leaves room for
        // its drop shadow inside the 744x684 window. With WindowStyle.None the Title is not drawn
        // inside the window; the custom header below shows the same wording.
        var win = new Window
        {
            Title                 = existente is null ? "Criar Condição" : "Editar Condição",
            Width                 = 744,
            Height                = 684,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode            = ResizeMode.NoResize,
            // Fundo do content (em volta do card) — TRANSPARENTE para o card pairar
            Background            = System.Windows.Media.Brushes.Transparent,
            AllowsTransparency    = true,
            WindowStyle           = WindowStyle.None,
            FontFamily            = new System.Windows.Media.FontFamily("Segoe UI"),
        };

        // ─── brushes do tema ───
        System.Windows.Media.SolidColorBrush Pincel(string hex) =>
            (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
        // Pincel parses each theme hex string through BrushConverter into a new SolidColorBrush.
        // These brushes are created once, when the dialog opens, and are shared by every control
        // and rule row built below.
        var brCard   = Pincel(Artemis.FrontEnd.Shared.ArtemisTheme.FundoCardHex);
        var brTitulo = Pincel(Artemis.FrontEnd.Shared.ArtemisTheme.TextoTituloHex);
        var brTexto  = Pincel(Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoHex);
        var brDica   = Pincel(Artemis.FrontEnd.Shared.ArtemisTheme.TextoDicaHex);
        var brBorder = Pincel(Artemis.FrontEnd.Shared.ArtemisTheme.BordaHex);
        var brInput  = Pincel(Artemis.FrontEnd.Shared.ArtemisTheme.InputFundoHex);
        var brBlue   = Pincel(Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioHex);
        var brAccent = Pincel(Artemis.FrontEnd.Shared.ArtemisTheme.AccentSecundarioHex);

        // WindowStyle.None removes the system title bar, so WindowChrome makes the top 42 pixels
        // act as a draggable caption area, with no resize border and no glass frame. If setting
        // the chrome throws, the exception is swallowed and the dialog still opens without that
        // drag area.
        try
        {
            System.Windows.Shell.WindowChrome.SetWindowChrome(win,
                new System.Windows.Shell.WindowChrome
                {
                    CaptionHeight             = 42,
                    CornerRadius              = new System.Windows.CornerRadius(0),
                    GlassFrameThickness       = new System.Windows.Thickness(0),
                    ResizeBorderThickness     = new System.Windows.Thickness(0),
                    UseAeroCaptionButtons     = false,
                });
        }
        catch { }

        // Aplicar tema aos dicionários ANTES de criar widgets
        try
        {
            // Order inside this dictionary matters: StaticResource resolves at load time against
            // entries already parsed, so RsbThumb must come before the ScrollBar style, and
            // RcbToggle and RcbItem must come before RComboBox. The key-less Button style applies
            // to every Button in the window and reduces each one to a bare ContentPresenter, so
            // the hand-built inner Borders below draw all backgrounds and hover states. The
            // caption buttons replace that Template with their own. The key-less ScrollBar style
            // likewise restyles every scroll viewer in the dialog.
            const string cssTextBox  = """
                <ResourceDictionary
                    xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                    xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">

                  <!-- Button default — strip do chrome WPF (sem hover sharp/quadrado) -->
                  <Style TargetType="{x:Type Button}">
                    <Setter Property="OverridesDefaultStyle" Value="True"/>
                    <Setter Property="SnapsToDevicePixels" Value="True"/>
                    <Setter Property="Background" Value="Transparent"/>
                    <Setter Property="BorderThickness" Value="0"/>
                    <Setter Property="Cursor" Value="Hand"/>
                    <Setter Property="Template">
                      <Setter.Value>
                        <ControlTemplate TargetType="{x:Type Button}">
                          <ContentPresenter HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}"
                                            VerticalAlignment="{TemplateBinding VerticalContentAlignment}"/>
                        </ControlTemplate>
                      </Setter.Value>
                    </Setter>
                  </Style>

                  <Style x:Key="RTextBox" TargetType="{x:Type TextBox}">
                    <Setter Property="BorderBrush" Value="#D1D5DB"/>
                    <Setter Property="BorderThickness" Value="1"/>
                    <Setter Property="Background" Value="White"/>
                    <Setter Property="Foreground" Value="#1F2937"/>
                    <Setter Property="FontSize" Value="12"/>
                    <Setter Property="Padding" Value="12,0,12,0"/>
                    <Setter Property="Height" Value="36"/>
                    <Setter Property="VerticalContentAlignment" Value="Center"/>
                    <Setter Property="SnapsToDevicePixels" Value="True"/>
                    <Setter Property="Template">
                      <Setter.Value>
                        <ControlTemplate TargetType="{x:Type TextBox}">
                          <Border x:Name="Bd" CornerRadius="8"
                                  Background="{TemplateBinding Background}"
                                  BorderBrush="{TemplateBinding BorderBrush}"
                                  BorderThickness="{TemplateBinding BorderThickness}">
                            <ScrollViewer x:Name="PART_ContentHost" Focusable="False"
                                          HorizontalScrollBarVisibility="Hidden"
                                          VerticalScrollBarVisibility="Hidden"
                                          Padding="{TemplateBinding Padding}"
                                          VerticalAlignment="Center"/>
                          </Border>
                          <ControlTemplate.Triggers>
                            <Trigger Property="IsMouseOver" Value="True">
                              <Setter TargetName="Bd" Property="BorderBrush" Value="#9CA3AF"/>
                            </Trigger>
                            <Trigger Property="IsFocused" Value="True">
                              <Setter TargetName="Bd" Property="BorderBrush" Value="#1464BE"/>
                            </Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Setter.Value>
                    </Setter>
                  </Style>

                  <ControlTemplate x:Key="RcbToggle" TargetType="{x:Type ToggleButton}">
                    <Border x:Name="Bd"
                            Background="{TemplateBinding Background}"
                            BorderBrush="{TemplateBinding BorderBrush}"
                            BorderThickness="{TemplateBinding BorderThickness}"
                            CornerRadius="8">
                      <Grid>
                        <Grid.ColumnDefinitions>
                          <ColumnDefinition Width="*"/>
                          <ColumnDefinition Width="28"/>
                        </Grid.ColumnDefinitions>
                        <Path Grid.Column="1" Fill="#6B7280"
                              HorizontalAlignment="Center" VerticalAlignment="Center"
                              Data="M 0 0 L 4 4 L 8 0 Z"/>
                      </Grid>
                    </Border>
                    <ControlTemplate.Triggers>
                      <Trigger Property="IsMouseOver" Value="True">
                        <Setter TargetName="Bd" Property="BorderBrush" Value="#9CA3AF"/>
                      </Trigger>
                    </ControlTemplate.Triggers>
                  </ControlTemplate>

                  <Style x:Key="RcbItem" TargetType="{x:Type ComboBoxItem}">
                    <Setter Property="FontSize" Value="12"/>
                    <Setter Property="Foreground" Value="#1F2937"/>
                    <Setter Property="Padding" Value="12,8,12,8"/>
                    <Setter Property="Cursor" Value="Hand"/>
                    <Setter Property="Template">
                      <Setter.Value>
                        <ControlTemplate TargetType="{x:Type ComboBoxItem}">
                          <Border x:Name="Bd" Background="{TemplateBinding Background}"
                                  Padding="{TemplateBinding Padding}"
                                  CornerRadius="5" Margin="2,1,2,1">
                            <ContentPresenter VerticalAlignment="Center"/>
                          </Border>
                          <ControlTemplate.Triggers>
                            <Trigger Property="IsHighlighted" Value="True">
                              <Setter TargetName="Bd" Property="Background" Value="#EEF4FF"/>
                            </Trigger>
                            <Trigger Property="IsSelected" Value="True">
                              <Setter TargetName="Bd" Property="Background" Value="#DBEAFE"/>
                              <Setter Property="Foreground" Value="#1464BE"/>
                            </Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Setter.Value>
                    </Setter>
                  </Style>

                  <Style TargetType="{x:Type Thumb}" x:Key="RsbThumb">
                    <Setter Property="IsTabStop" Value="False"/>
                    <Setter Property="Focusable" Value="False"/>
                    <Setter Property="Template">
                      <Setter.Value>
                        <ControlTemplate TargetType="{x:Type Thumb}">
                          <Border x:Name="Bd" Background="#CBD5E1" CornerRadius="4" Margin="2,0,2,0"/>
                          <ControlTemplate.Triggers>
                            <Trigger Property="IsMouseOver" Value="True">
                              <Setter TargetName="Bd" Property="Background" Value="#94A3B8"/>
                            </Trigger>
                            <Trigger Property="IsDragging" Value="True">
                              <Setter TargetName="Bd" Property="Background" Value="#64748B"/>
                            </Trigger>
                          </ControlTemplate.Triggers>
                        </ControlTemplate>
                      </Setter.Value>
                    </Setter>
                  </Style>

                  <Style TargetType="{x:Type ScrollBar}">
                    <Setter Property="Background" Value="Transparent"/>
                    <Setter Property="BorderThickness" Value="0"/>
                    <Setter Property="Width" Value="10"/>
                    <Setter Property="MinWidth" Value="10"/>
                    <Setter Property="SnapsToDevicePixels" Value="True"/>
                    <Setter Property="Template">
                      <Setter.Value>
                        <ControlTemplate TargetType="{x:Type ScrollBar}">
                          <Grid Background="Transparent">
                            <Track x:Name="PART_Track" IsDirectionReversed="True" Focusable="False">
                              <Track.Thumb>
                                <Thumb Style="{StaticResource RsbThumb}"/>
                              </Track.Thumb>
                              <Track.IncreaseRepeatButton>
                                <RepeatButton Command="ScrollBar.PageDownCommand" Opacity="0" Focusable="False"/>
                              </Track.IncreaseRepeatButton>
                              <Track.DecreaseRepeatButton>
                                <RepeatButton Command="ScrollBar.PageUpCommand" Opacity="0" Focusable="False"/>
                              </Track.DecreaseRepeatButton>
                            </Track>
                          </Grid>
                        </ControlTemplate>
                      </Setter.Value>
                    </Setter>
                    <Style.Triggers>
                      <Trigger Property="Orientation" Value="Horizontal">
                        <Setter Property="Width" Value="Auto"/>
                        <Setter Property="MinWidth" Value="0"/>
                        <Setter Property="Height" Value="10"/>
                        <Setter Property="MinHeight" Value="10"/>
                        <Setter Property="Template">
                          <Setter.Value>
                            <ControlTemplate TargetType="{x:Type ScrollBar}">
                              <Grid Background="Transparent">
                                <Track x:Name="PART_Track" IsDirectionReversed="False" Focusable="False">
                                  <Track.Thumb>
                                    <Thumb Style="{StaticResource RsbThumb}"/>
                                  </Track.Thumb>
                                  <Track.IncreaseRepeatButton>
                                    <RepeatButton Command="ScrollBar.PageRightCommand" Opacity="0" Focusable="False"/>
                                  </Track.IncreaseRepeatButton>
                                  <Track.DecreaseRepeatButton>
                                    <RepeatButton Command="ScrollBar.PageLeftCommand" Opacity="0" Focusable="False"/>
                                  </Track.DecreaseRepeatButton>
                                </Track>
                              </Grid>
                            </ControlTemplate>
                          </Setter.Value>
                        </Setter>
                      </Trigger>
                    </Style.Triggers>
                  </Style>

                  <Style x:Key="RComboBox" TargetType="{x:Type ComboBox}">
                    <Setter Property="BorderBrush" Value="#D1D5DB"/>
                    <Setter Property="BorderThickness" Value="1"/>
                    <Setter Property="Background" Value="White"/>
                    <Setter Property="Foreground" Value="#1F2937"/>
                    <Setter Property="FontSize" Value="12"/>
                    <Setter Property="Padding" Value="12,0,12,0"/>
                    <Setter Property="Height" Value="36"/>
                    <Setter Property="Cursor" Value="Hand"/>
                    <Setter Property="ItemContainerStyle" Value="{StaticResource RcbItem}"/>
                    <Setter Property="Template">
                      <Setter.Value>
                        <ControlTemplate TargetType="{x:Type ComboBox}">
                          <Grid>
                            <ToggleButton Focusable="False"
                                          IsChecked="{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}"
                                          ClickMode="Press"
                                          Background="{TemplateBinding Background}"
                                          BorderBrush="{TemplateBinding BorderBrush}"
                                          BorderThickness="{TemplateBinding BorderThickness}"
                                          Template="{StaticResource RcbToggle}"/>
                            <ContentPresenter IsHitTestVisible="False"
                                              Content="{TemplateBinding SelectionBoxItem}"
                                              ContentTemplate="{TemplateBinding SelectionBoxItemTemplate}"
                                              Margin="{TemplateBinding Padding}"
                                              VerticalAlignment="Center"
                                              HorizontalAlignment="Left"
                                              TextBlock.Foreground="{TemplateBinding Foreground}"
                                              TextBlock.FontSize="{TemplateBinding FontSize}"/>
                            <Popup Placement="Bottom" IsOpen="{TemplateBinding IsDropDownOpen}"
                                   AllowsTransparency="True" Focusable="False" PopupAnimation="Fade">
                              <Grid SnapsToDevicePixels="True"
                                    MinWidth="{TemplateBinding ActualWidth}"
                                    MaxHeight="{TemplateBinding MaxDropDownHeight}"
                                    Margin="0,4,0,0">
                                <Border Background="White" BorderThickness="1"
                                        BorderBrush="#D1D5DB" CornerRadius="8"/>
                                <ScrollViewer Margin="4" SnapsToDevicePixels="True">
                                  <StackPanel IsItemsHost="True" KeyboardNavigation.DirectionalNavigation="Contained"/>
                                </ScrollViewer>
                              </Grid>
                            </Popup>
                          </Grid>
                        </ControlTemplate>
                      </Setter.Value>
                    </Setter>
                  </Style>
                </ResourceDictionary>
                """;

            // The XAML text passes through ArtemisStyles.AplicarTema before parsing and is read
            // through an XmlReader into XamlReader.Load. The resulting dictionary is merged into
            // this window's resources, not the application's, so it affects only this dialog. This
            // must run before any control is built, because the keyed styles are looked up right
            // after it.
            using var sr = new System.IO.StringReader(Artemis.FrontEnd.Shared.ArtemisStyles.AplicarTema(cssTextBox));
            using var xr = System.Xml.XmlReader.Create(sr);
            var rd = (System.Windows.ResourceDictionary)System.Windows.Markup.XamlReader.Load(xr);
            win.Resources.MergedDictionaries.Add(rd);
        }
        catch { /* fallback: BorderThickness + Background cobrem */ }

        // Referências aos estilos de TextBox e ComboBox do dicionário
        var styleTB = win.Resources["RTextBox"] as System.Windows.Style;
        // Both lookups search the merged dictionary and yield null if parsing failed. Every later
        // use checks for null; without a style, the inline BorderBrush, BorderThickness, Height
        // and Padding on each control stay in effect. That is why those properties are set both
        // inline and in the styles.
        var styleCB = win.Resources["RComboBox"] as System.Windows.Style;

        // Every row is auto-sized except row 4, the rule list, which is star-sized and takes the
        // leftover height. Together with the list's MaxHeight of 240, this keeps the preview and
        // footer inside the fixed-height window.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 0 header
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 1 divider
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 2 nome+tag+tipo
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 3 regras header
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // 4 regras scroll
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 5 dica
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 6 preview
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 7 footer

        // Card branco flutuante dentro do Border transparente
        var card = new Border
        {
            CornerRadius    = new System.Windows.CornerRadius(12),
            Background      = brCard,
            Margin          = new Thickness(12),
            Effect          = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius  = 22,
                ShadowDepth = 0,
                Opacity     = 0.28,
                Color       = System.Windows.Media.Colors.Black,
            },
            SnapsToDevicePixels = true,
            Child           = root
        };
        // The card, not the window, holds the layout root, so everything added to root below
        // appears inside the rounded, shadowed card.
        win.Content = card;

        // These are plain aliases, not new brushes: brGrayLight is the same object as brBorder,
        // and brGrayDim is the same object as brDica.
        var brGrayLight = brBorder;
        var brGrayDim   = brDica;

        // ─── HEADER (custom) ───
        var header = new Grid();
        // The star column holds the icon and titles. The auto column holds the minimize and close
        // buttons, which therefore sit against the card's right edge.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var headerL = new Grid { Margin = new Thickness(24, 20, 0, 16) };
        headerL.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerL.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The icon tile's glyph comes from the Segoe MDL2 Assets symbol font, as do the
        // caption-button and delete glyphs below.
        var iconBox = new Border
        {
            Width = 40, Height = 40,
            CornerRadius = new System.Windows.CornerRadius(10),
            Background = brInput,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "\uE71C",
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 18,
                Foreground = brBlue,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        Grid.SetColumn(iconBox, 0);
        headerL.Children.Add(iconBox);

        // The title uses the same existente test as the window Title, so create and edit wording
        // stay consistent.
        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        headerText.Children.Add(new TextBlock
        {
            Text = existente is null ? "Criar Condição" : "Editar Condição",
            FontSize = 18, FontWeight = FontWeights.Bold, Foreground = brTitulo
        });
        headerText.Children.Add(new TextBlock
        {
            Text = "Defina regras para aplicar uma tag automaticamente.",
            FontSize = 12, Foreground = brGrayDim, Margin = new Thickness(0, 4, 0, 0)
        });
        Grid.SetColumn(headerText, 1);
        headerL.Children.Add(headerText);

        Grid.SetColumn(headerL, 0);
        header.Children.Add(headerL);

        // VerticalAlignment Top pins the caption buttons to the card's top edge instead of
        // centring them on the taller title block.
        var headerButtons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

        // Caption buttons: contrastam com o fundo da modal (escuro no tema escuro)
        System.Windows.Controls.Button MkCap(string glyph,
                                              System.Windows.Media.SolidColorBrush hoverBg,
                                              System.Windows.Media.SolidColorBrush hoverFg,
                                              System.Windows.CornerRadius cr)
        {
            // MkCap builds one 44x36 transparent caption button with a glyph TextBlock as content.
            // The hover background comes from a template trigger. The hover glyph colour is set in
            // MouseEnter and MouseLeave, because the foreground belongs to the content TextBlock
            // and not to the templated Border.
            var b = new System.Windows.Controls.Button
            {
                Width = 44,
                Height = 36,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
            };
            // The button lies inside the 42-pixel WindowChrome caption area. Without this flag,
            // mouse input there is treated as caption input for dragging the window, and the
            // button would not get its clicks.
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            // Template com cantos configuráveis — botão fica dentro do card arredondado,
            // então só o canto superior direito (fechar) precisa ter radius.
            var ct = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button));
            // The template's Border is named "Bd" so the IsMouseOver trigger's Setter can target
            // it by name. The corner radius passed to MkCap is fixed into the template here.
            var bd = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border), "Bd");
            bd.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, cr);
            bd.SetValue(System.Windows.Controls.Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            var cp = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
            cp.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
                System.Windows.HorizontalAlignment.Center);
            cp.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty,
                System.Windows.VerticalAlignment.Center);
            bd.AppendChild(cp);
            ct.VisualTree = bd;
            var trig = new System.Windows.Trigger
            {
                Property = System.Windows.UIElement.IsMouseOverProperty,
                Value = true
            };
            // The hover brush replaces the transparent template background only while IsMouseOver
            // is true. When the trigger turns off, WPF reverts to the template value.
            trig.Setters.Add(new System.Windows.Setter(
                System.Windows.Controls.Border.BackgroundProperty, hoverBg, "Bd"));
            ct.Triggers.Add(trig);
            b.Template = ct;
            var tb = new System.Windows.Controls.TextBlock
            {
                Text = glyph,
                FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                FontSize = 10,
                Foreground = brGrayDim,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            b.Content = tb;
            // Each closure captures this button's own tb and hoverFg, so each caption button
            // returns its own glyph to brGrayDim when the mouse leaves.
            b.MouseEnter += (s, e) => tb.Foreground = hoverFg;
            b.MouseLeave += (s, e) => tb.Foreground = brGrayDim;
            return b;
        }

        // The close button rounds only its top-right corner, with radius 12, which equals the
        // card's CornerRadius, so its hover fill follows the card's rounded corner. The minimize
        // button is not at a corner and stays square.
        var minBtn   = MkCap("\uE921", brInput, brTitulo, new System.Windows.CornerRadius(0));
        var closeBtn = MkCap("\uE8BB", new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xE8, 0x11, 0x23)),
                          System.Windows.Media.Brushes.White,
                          new System.Windows.CornerRadius(0, 12, 0, 0));
        minBtn.Click += (s, e) => win.WindowState = WindowState.Minimized;
        // Close sets DialogResult to false, so ShowDialog returns false and the method returns
        // null, the same outcome as Cancel.
        closeBtn.Click += (s, e) => { win.DialogResult = false; win.Close(); };

        headerButtons.Children.Add(minBtn);
        headerButtons.Children.Add(closeBtn);

        Grid.SetColumn(headerButtons, 1);
        header.Children.Add(headerButtons);

        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // Rows are assigned with Grid.SetRow, so the order of the Children.Add calls does not
        // decide vertical placement.
        var divider1 = new Border { Height = 1, Background = brBorder };
        Grid.SetRow(divider1, 1);
        root.Children.Add(divider1);

        // ─── 2-COLUMN SECTION: nome (left) + tag/tipo (right) ───
        var section2 = new Grid { Margin = new Thickness(24, 16, 24, 12) };
        // Two equal star columns with a fixed 16-pixel gutter hold the condition name on the left
        // and the tag family and type stacked on the right.
        section2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        section2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        section2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Coluna 1: Nome da condição
        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = "Nome da condição",
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTitulo,
            Margin = new Thickness(0, 0, 0, 6)
        });
        // The box is pre-filled with the condition's current name. On save the name is trimmed and
        // must not be blank.
        var txtNome = new TextBox
        {
            FontSize = 12, Padding = new Thickness(12, 0, 12, 0),
            Text = cond.Nome,
            BorderBrush = brBorder, BorderThickness = new Thickness(1), Height = 36,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        if (styleTB != null) txtNome.Style = styleTB;
        left.Children.Add(txtNome);
        Grid.SetColumn(left, 0);
        section2.Children.Add(left);

        // Coluna 2: Tag + Tipo
        var right = new StackPanel();

        right.Children.Add(new TextBlock
        {
            Text = "Tag a ser aplicada",
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTitulo,
            Margin = new Thickness(0, 0, 0, 6)
        });
        // The combo holds only the filtered, sorted family names. A saved family that is not among
        // them leaves the combo with no selection, and saving then stops with the missing-tag
        // alert.
        var cmbTag = new System.Windows.Controls.ComboBox { FontSize = 12, Height = 36 };
        if (styleCB != null) cmbTag.Style = styleCB;
        foreach (var fn in tagNames) cmbTag.Items.Add(fn);
        var idxTag = tagNames.IndexOf(cond.TagFamiliaNome);
        if (idxTag >= 0) cmbTag.SelectedIndex = idxTag;
        // ComboComImportar returns the element placed in the panel instead of the bare combo. Its
        // import callback passes this dialog window, not the page's window, to importarFamilia.
        right.Children.Add(
            BotaoImportarFamilia.ComboComImportar(cmbTag, doc, () => importarFamilia(win)));

        right.Children.Add(new TextBlock
        {
            Text = "Tipo a ser aplicado",
            FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTitulo,
            Margin = new Thickness(0, 10, 0, 6)
        });
        // The type combo starts empty; popularTipos fills it from the selected family just below.
        var cmbTagTipo = new System.Windows.Controls.ComboBox { FontSize = 12, Height = 36 };
        if (styleCB != null) cmbTagTipo.Style = styleCB;
        right.Children.Add(cmbTagTipo);

        // Reimportar a mesma familia preserva o tipo escolhido
        BotaoImportarFamilia.ManterTipoAoReimportar(cmbTag, cmbTagTipo);

        // popularTipos rebuilds the type list for the selected family. Index 0 is always the
        // sentinel "-- Qualquer --", which the save handler turns into an empty TagTipoNome. The
        // family is found by exact Name among all Family elements in the document, and each of its
        // symbols adds its name. With no family selected, or if the lookup throws, only the
        // sentinel remains. tipoInicial is matched ordinally: with items [sentinel, "T1", "T2"]
        // and tipoInicial "T2", index 2 is selected; an empty or absent name falls back to 0.
        Action<string> popularTipos = tipoInicial =>
        {
            cmbTagTipo.Items.Clear();
            cmbTagTipo.Items.Add("-- Qualquer --");
            var famNome = cmbTag.SelectedItem?.ToString() ?? "";
            if (!string.IsNullOrEmpty(famNome))
            {
                try
                {
                    var fam = new FilteredElementCollector(doc)
                        .OfClass(typeof(Family))
                        .Cast<Family>()
                        .FirstOrDefault(f => f.Name == famNome);
                    if (fam != null)
                    {
                        foreach (var symId in fam.GetFamilySymbolIds())
                        {
                            if (doc.GetElement(symId) is FamilySymbol sym)
                                cmbTagTipo.Items.Add(sym.Name);
                        }
                    }
                }
                catch { }
            }
            var idx = -1;
            if (!string.IsNullOrEmpty(tipoInicial))
                for (int i = 0; i < cmbTagTipo.Items.Count; i++)
                    if (string.Equals(cmbTagTipo.Items[i]?.ToString(), tipoInicial, StringComparison.Ordinal))
                    { idx = i; break; }
            cmbTagTipo.SelectedIndex = idx >= 0 ? idx : 0;
        };
        // The first fill restores the saved type. After that, this SelectionChanged handler passes
        // an empty name, so a change of tag family puts the type back on the sentinel instead of
        // looking for the old family's type.
        popularTipos(cond.TagTipoNome);
        cmbTag.SelectionChanged += (s, e) => popularTipos("");

        Grid.SetColumn(right, 2);
        section2.Children.Add(right);

        Grid.SetRow(section2, 2);
        root.Children.Add(section2);

        // ─── REGRAS HEADER ───
        var regrasGrid = new Grid { Margin = new Thickness(24, 4, 24, 8) };
        // The rules header shows the title and description in the star column and the add-rule
        // button in the auto column on the right.
        regrasGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        regrasGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var regrasLeft = new StackPanel();
        regrasLeft.Children.Add(new TextBlock
        {
            Text = "Regras",
            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = brTitulo
        });
        regrasLeft.Children.Add(new TextBlock
        {
            Text = "Condições que devem ser atendidas para aplicar esta tag.",
            FontSize = 11, Foreground = brGrayDim, Margin = new Thickness(0, 2, 0, 0)
        });
        Grid.SetColumn(regrasLeft, 0);
        regrasGrid.Children.Add(regrasLeft);

        // The add button is a chrome-less Button whose look comes entirely from the inner Border.
        // Hover only swaps that Border's background.
        var btnAddBase = new System.Windows.Controls.Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        var btnAddInner = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(6),
            BorderBrush = brBlue, BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 6, 12, 6),
            Background = System.Windows.Media.Brushes.Transparent
        };
        var addStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        addStack.Children.Add(new TextBlock
        {
            Text = "+", FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = brBlue, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0)
        });
        addStack.Children.Add(new TextBlock
        {
            Text = "Adicionar regra", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = brBlue, VerticalAlignment = VerticalAlignment.Center
        });
        btnAddInner.Child = addStack;
        btnAddBase.Content = btnAddInner;
        btnAddBase.MouseEnter += (s, e) => btnAddInner.Background = brInput;
        btnAddBase.MouseLeave += (s, e) => btnAddInner.Background = System.Windows.Media.Brushes.Transparent;
        Grid.SetColumn(btnAddBase, 1);
        regrasGrid.Children.Add(btnAddBase);

        Grid.SetRow(regrasGrid, 3);
        root.Children.Add(regrasGrid);

        // ─── SCROLL LIST ───
        var stackRegras     = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        // Rule rows go into stackRegras inside this scroll viewer. MaxHeight 240 caps the list, so
        // extra rules scroll instead of pushing the preview and footer out of the fixed-size
        // window.
        var scrollRegras = new ScrollViewer
        {
            Content = stackRegras,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 240,
            Margin = new Thickness(24, 0, 24, 0)
        };
        Grid.SetRow(scrollRegras, 4);
        root.Children.Add(scrollRegras);

        // ─── INFO LIGACAO ───
        var logicaHint = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(24, 8, 24, 8) };
        // The hint row explains that the connector pills are clickable; the toggling itself is
        // wired in adicionarRegra.
        logicaHint.Children.Add(new TextBlock
        {
            Text = "\uE946",
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 12, Foreground = brBlue,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        });
        logicaHint.Children.Add(new TextBlock
        {
            Text = "Clique no conector E / OU entre as regras para alternar o operador lógico.",
            FontSize = 11, Foreground = brGrayDim, VerticalAlignment = VerticalAlignment.Center
        });
        Grid.SetRow(logicaHint, 5);
        root.Children.Add(logicaHint);

        // ─── PREVIEW ───
        // TextBlock com Inlines tipados: parâmetro no texto do corpo, operador e valor
        // em azul, conector OU em verde e conector E em azul.
        var lblLogica = new System.Windows.Controls.TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
        };
        // The preview text sits in a scroll viewer with MaxHeight 66. At LineHeight 22 that shows
        // three wrapped lines (3 x 22 = 66) before it scrolls. Horizontal scrolling is disabled,
        // so long logic wraps instead of widening the card.
        var previewBorder = new Border
        {
            Margin = new Thickness(24, 0, 24, 16),
            Padding = new Thickness(16, 12, 16, 12),
            Background = brInput,
            CornerRadius = new System.Windows.CornerRadius(8),
            BorderBrush = brBorder,
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = "Preview da lógica",
                        FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = brTitulo,
                        Margin = new Thickness(0, 0, 0, 2)
                    },
                    new TextBlock
                    {
                        Text = "Será aplicada quando:",
                        FontSize = 10, Foreground = brGrayDim,
                        Margin = new Thickness(0, 0, 0, 6)
                    },
                    new ScrollViewer
                    {
                        Content = lblLogica,
                        MaxHeight = 66,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                    }
                }
            }
        };
        Grid.SetRow(previewBorder, 6);
        root.Children.Add(previewBorder);

        // ─── FOOTER (linha sutil + Cancelar / Salvar) ───
        var footer = new Grid();
        // The footer has a divider in its first row and the right-aligned Cancel and Save buttons
        // in its second.
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Linha de separação acima
        var footerDivider = new Border { Height = 1, Background = brBorder };
        Grid.SetRow(footerDivider, 0);
        footer.Children.Add(footerDivider);

        var footerRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(24, 12, 24, 18)
        };

        // Each hover colour is chosen from ArtemisTheme.IsEscuro once, when the dialog opens, with
        // one value for the dark theme and one for the light theme.
        var brCancelHover = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter()
            .ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#2A3458" : "#EEF2F8")!;
        // Cancel and Save follow the same pattern as the add button: a bare Button wraps a Border
        // whose background is swapped on MouseEnter and MouseLeave.
        var btnCancelBase = new System.Windows.Controls.Button
        {
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Margin = new Thickness(0, 0, 8, 0), Cursor = System.Windows.Input.Cursors.Hand
        };
        var btnCancelInner = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(6),
            BorderBrush = brGrayLight, BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 9, 20, 9),
            Background = Brushes.Transparent,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "Cancelar", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = brTitulo
            }
        };
        btnCancelBase.Content = btnCancelInner;
        btnCancelBase.MouseEnter += (s, e) => btnCancelInner.Background = brCancelHover;
        btnCancelBase.MouseLeave += (s, e) => btnCancelInner.Background = Brushes.Transparent;

        var brBlueHover = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter()
            .ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#0E4D99" : "#163E80")!;
        // Botão + label explícito (label nunca some quando hover/tema mudam)
        var btnSaveBase = new System.Windows.Controls.Button
        {
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The Save label sits directly in the inner Border, so the hover handlers change only the
        // Border's background and never touch the text.
        var btnSaveInner = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(6),
            Background = brBlue,
            Padding = new Thickness(20, 9, 20, 9),
            Child = new System.Windows.Controls.TextBlock
            {
                Text = "Salvar condição", FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White
            }
        };
        btnSaveBase.Content = btnSaveInner;
        btnSaveBase.MouseEnter += (s, e) => btnSaveInner.Background = brBlueHover;
        btnSaveBase.MouseLeave += (s, e) => btnSaveInner.Background = brBlue;

        // Cancel is added first, so it appears to the left of Save in the right-aligned row.
        footerRow.Children.Add(btnCancelBase);
        footerRow.Children.Add(btnSaveBase);
        Grid.SetRow(footerRow, 1);

        footer.Children.Add(footerRow);

        Grid.SetRow(footer, 7);
        root.Children.Add(footer);

        // ─── Coleta de parâmetros disponíveis no modelo ───
        var paramMap = new Dictionary<string, StorageType>
        {
            ["Nome da familia"] = StorageType.String,
            ["Tipo da familia"] = StorageType.String,
            ["Sistema"]         = StorageType.String,
        };
        // paramMap decides which parameters a rule can pick and whether each one counts as
        // numeric. The three fixed names are always present as String. The try block then samples
        // up to 30 non-type elements of OST_PlumbingFixtures, a category used whatever
        // categoriaTag is. It records each parameter name once, keeping the StorageType from the
        // first element that has it, and skips blank names. If anything throws, sampling stops
        // there and the names gathered so far are kept.
        try
        {
            var candidatos = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType()
                .Take(30).ToList();
            foreach (var el in candidatos)
            foreach (Parameter p in el.Parameters)
            {
                if (p?.Definition is null) continue;
                var n = p.Definition.Name;
                if (string.IsNullOrWhiteSpace(n) || paramMap.ContainsKey(n)) continue;
                paramMap[n] = p.StorageType;
            }
        }
        catch { }

        // Param de uma regra existente que NÃO está nos elementos consultados. Sem isto o
        // ComboBox de unidade fica OCULTO e a unidade salva se perde ao reabrir.
        // Inclui todos os params da regra no conjunto de parâmetros.
        foreach (var rx in cond.Regras ?? new List<RegraPeca>())
        {
            // Saved rule names are trimmed and blank ones skipped. A name already found in the
            // sampled elements keeps its sampled StorageType.
            var pn = (rx?.Parametro ?? "").Trim();
            if (pn.Length == 0 || paramMap.ContainsKey(pn)) continue;
            var opx = (rx.Operador ?? "").Trim();
            // With no element to read the type from, the type is inferred from the saved rule: a
            // comparison operator or a non-empty unit marks it Double, and anything else String.
            // Example: a rule on a parameter missing from the sample, with operator "maior que"
            // and unit "mm", becomes Double, so its unit combo is shown and "mm" is restored when
            // the row is rebuilt.
            bool num = opx == "maior que" || opx == "menor que"
                    || opx == "maior ou igual" || opx == "menor ou igual"
                    || !string.IsNullOrEmpty(rx.Unidade);
            paramMap[pn] = num ? StorageType.Double : StorageType.String;
        }

        // The three fixed names get sort keys made of one control character, which sort before
        // ordinary names, so those three lead the list and the sampled names follow in name order.
        // Each new rule row starts on index 0, so a blank rule begins on one of the fixed names.
        var parametros = paramMap.Keys
            .OrderBy(n => n == "Nome da familia" ? "\0"
                       : n == "Tipo da familia"  ? "\u0001"
                       : n == "Sistema"          ? "\u0002"
                       : n)
            .ToArray();
        // This brush marks OU connectors in both the pill and the preview. E uses brAccent on the
        // pill but brBlue in the preview text.
        var brGreen     = new System.Windows.Media.SolidColorBrush(
                             System.Windows.Media.Color.FromRgb(0x05, 0x96, 0x52)); // #059652
        // brConnLine colours the vertical lines of each connector zone. regraWidgets, declared
        // next, holds one tuple per visible row in display order and is what the preview and Save
        // read. The connector is a one-element array, so the pill's click handler, the preview and
        // Save all see the same changeable value. conGrid is kept so a delete can hide the
        // connector of the row that becomes first.
        var brConnLine  = brBorder;

        // ─── Lista de painéis de regra ───
        var regraWidgets = new List<(
            ComboBox cmbP, ComboBox cmbO, TextBox tv,
            ComboBox cmbV, ComboBox cmbU, string[] conector,
            System.Windows.Controls.Grid conGrid)>();

        // ─── Atualização do preview ───
        Action atualizar = null!;
        // Rebuilds the preview from scratch on each call by walking regraWidgets in order. A row's
        // connector is printed only before rows after the first, so the first row's stored
        // connector never appears. The value comes from the dropdown when it is visible, otherwise
        // from the text box, with the unit appended after a space when the unit combo is visible.
        // Operators for which SemValor is true print no value. Example with two rows, the second
        // joined by OU: P1 op1 "10 mm" OU P2 op2 "abc".
        atualizar = () =>
        {
            lblLogica.Inlines.Clear();
            bool primeiro = true;
            // Construir preview com runs tipados (cores do tema)
            foreach (var w in regraWidgets)
            {
                if (!primeiro)
                {
                    var c  = w.conector[0];
                    var isOu = c == "OU";

                    lblLogica.Inlines.Add(new System.Windows.Documents.Run($" {c} ")
                    { Foreground = isOu ? brGreen : brBlue,
                      FontWeight = System.Windows.FontWeights.Bold });
                }
                // The operator text printed is the displayed label. The value check below runs
                // SemValor on OperadoresCondicao.Valor of the same item, the same test Save uses.
                var p = w.cmbP.SelectedItem?.ToString() ?? "";
                var o = w.cmbO.SelectedItem?.ToString() ?? "";
                var v = w.cmbV.Visibility == System.Windows.Visibility.Visible
                    ? (w.cmbV.SelectedItem?.ToString() ?? "")
                    : w.tv.Text;
                var u = w.cmbU.Visibility == System.Windows.Visibility.Visible
                    ? " " + w.cmbU.SelectedItem?.ToString() : "";
                // Parâmetro na cor do texto do corpo
                lblLogica.Inlines.Add(new System.Windows.Documents.Run(p + " ")
                { Foreground = brTexto });
                // Operador em semibold azul
                lblLogica.Inlines.Add(new System.Windows.Documents.Run(o + " ")
                { Foreground = brBlue, FontWeight = System.Windows.FontWeights.SemiBold });
                // Valor entre aspas em bold azul
                if (!OperadoresCondicao.SemValor(OperadoresCondicao.Valor(w.cmbO.SelectedItem)))
                    lblLogica.Inlines.Add(new System.Windows.Documents.Run($"\"{v}{u}\"")
                    { Foreground = brBlue, FontWeight = System.Windows.FontWeights.Bold });
                primeiro = false;
            }
            // With no rows the preview shows a placeholder; Save still accepts an empty rule list.
            if (!regraWidgets.Any())
                lblLogica.Inlines.Add(new System.Windows.Documents.Run("(sem regras)")
                    { Foreground = brGrayDim });
        };

        // ─── Adicionar regra ───
        System.Action<RegraPeca?>? adicionarRegra = null;
        // adicionarRegra appends one rule row, pre-filled from regra or blank when regra is null,
        // registers it in regraWidgets and refreshes the preview. Each row is a two-column grid: a
        // 48-pixel connector zone (line, clickable E/OU pill, line) and a card with parameter,
        // operator, value, unit and delete controls. A missing Conector defaults to "E".
        adicionarRegra = regra =>
        {
            // This is computed before the new row is registered. The first row has nothing before
            // it to connect to, so its connector zone is collapsed further down.
            var ehPrimeira = regraWidgets.Count == 0;
            var conector = new[] { regra?.Conector ?? "E" };

            // Item wrap: 48px conector zone + flex card
            var itemWrap = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
            itemWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Conector zone esquerda — linha + pill vertical
            var connGrid = new Grid
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            };
            // The star rows above and below the auto row stretch the two 2-pixel lines to the
            // row's height and keep the pill vertically centred.
            connGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            connGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            connGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // Linha segmentada vertical (no row 0 expande)
            var lineTop = new Border
            {
                Width = 2,
                Background = brConnLine,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };
            System.Windows.Controls.Grid.SetRow(lineTop, 0);
            connGrid.Children.Add(lineTop);

            // Pill conector — clicável pra alternar
            var isOu = conector[0] == "OU";
            var badgeBorder = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(11),
                Background = isOu ? brGreen : brAccent,
                Padding = new Thickness(12, 4, 12, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };
            var badgeTxt = new System.Windows.Controls.TextBlock
            {
                Text = conector[0],
                FontSize = 11, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };
            badgeBorder.Child = badgeTxt;
            System.Windows.Controls.Grid.SetRow(badgeBorder, 1);
            connGrid.Children.Add(badgeBorder);

            // Linha segmentada abaixo
            var lineBot = new Border
            {
                Width = 2,
                Background = brConnLine,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };
            System.Windows.Controls.Grid.SetRow(lineBot, 2);
            connGrid.Children.Add(lineBot);

            // Click handler toggle E <-> OU
            badgeBorder.MouseLeftButtonUp += (s, e) =>
            {
                // Flips the shared cell, so Save and the next preview pick up the new connector
                // without reading the pill. The pill's colour and text are then updated by hand to
                // match.
                conector[0] = conector[0] == "OU" ? "E" : "OU";
                var newIsOu = conector[0] == "OU";
                badgeBorder.Background = newIsOu ? brGreen : brAccent;
                badgeTxt.Text = conector[0];
                atualizar?.Invoke();
            };

            // Esconder conector da primeira regra
            if (ehPrimeira) connGrid.Visibility = System.Windows.Visibility.Collapsed;
            System.Windows.Controls.Grid.SetColumn(connGrid, 0);
            itemWrap.Children.Add(connGrid);

            // Grid interno da regra (param, op, valor, unidade, remover, com gaps)
            var sg = new Grid { VerticalAlignment = VerticalAlignment.Center };
            // Parameter and value split the remaining width equally; operator is 130, unit 60 and
            // delete 30, with 10-pixel gaps. The text box and the value dropdown share column 4,
            // and only one of them is visible at a time.
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // param
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });                     // gap
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });                      // op
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });                     // gap
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // valor texto
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });                     // gap
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });   // unidade
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });                     // gap
            sg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });   // remover

            // Param
            var cmbP = new System.Windows.Controls.ComboBox { FontSize = 12, Height = 34 };
            if (styleCB != null) { cmbP.Style = styleCB; cmbP.Height = 34; }
            foreach (var par in parametros) cmbP.Items.Add(par);
            // The combo starts on the first parameter and then selects the saved parameter by
            // exact match. Saved names were added to paramMap, trimmed, above, so a non-blank
            // saved name with no surrounding spaces is always found; one with such spaces stays on
            // index 0.
            cmbP.SelectedIndex = 0;
            if (regra?.Parametro != null)
                for (int i = 0; i < parametros.Length; i++)
                    if (parametros[i] == regra.Parametro) { cmbP.SelectedIndex = i; break; }
            Grid.SetColumn(cmbP, 0);
            sg.Children.Add(cmbP);

            // Operador
            var cmbO = new System.Windows.Controls.ComboBox { FontSize = 12, Height = 34 };
            if (styleCB != null) { cmbO.Style = styleCB; cmbO.Height = 34; }
            // The operator items are filled later by atuOps, because they depend on whether the
            // selected parameter is numeric.
            Grid.SetColumn(cmbO, 2);
            sg.Children.Add(cmbO);

            // Valor — TextBox (texto) e ComboBox (lista)
            var tV = new System.Windows.Controls.TextBox
            {
                FontSize = 12, Height = 34, Padding = new Thickness(12, 0, 12, 0),
                Text = regra?.Valor ?? "",
                VerticalContentAlignment = VerticalAlignment.Center,
                BorderBrush = brBorder, BorderThickness = new Thickness(1)
            };
            if (styleTB != null) { tV.Style = styleTB; tV.Height = 34; }
            Grid.SetColumn(tV, 4);
            sg.Children.Add(tV);

            // The dropdown starts collapsed; atuValores decides, per operator, whether the
            // free-text box or this list is shown.
            var cmbV = new System.Windows.Controls.ComboBox { FontSize = 12, Height = 34, Visibility = System.Windows.Visibility.Collapsed };
            if (styleCB != null) { cmbV.Style = styleCB; cmbV.Height = 34; }
            Grid.SetColumn(cmbV, 4);
            sg.Children.Add(cmbV);

            // Unidade
            var cmbU = new System.Windows.Controls.ComboBox { FontSize = 12, Height = 34, Visibility = System.Windows.Visibility.Collapsed };
            if (styleCB != null) { cmbU.Style = styleCB; cmbU.Height = 34; }
            // Units offered are mm, cm and m. A saved unit outside this list leaves the first
            // item, mm, selected.
            foreach (var u in new[] { "mm", "cm", "m" }) cmbU.Items.Add(u);
            cmbU.SelectedIndex = 0;
            if (!string.IsNullOrEmpty(regra?.Unidade))
                for (int i = 0; i < cmbU.Items.Count; i++)
                    if (cmbU.Items[i].ToString() == regra.Unidade) { cmbU.SelectedIndex = i; break; }
            Grid.SetColumn(cmbU, 6);
            sg.Children.Add(cmbU);

            // Botao remover (32x32)
            var btnDelBase = new System.Windows.Controls.Button
            {
                Width = 32, Height = 32, Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The delete button uses the same pattern as the other buttons: a transparent Button
            // around a Border whose background is swapped on hover.
            var btnDelBg = new Border
            {
                CornerRadius = new System.Windows.CornerRadius(6),
                Background = System.Windows.Media.Brushes.Transparent,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = "\uE74D",
                    FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
                    FontSize = 14,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(0xEF, 0x44, 0x44)),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }
            };
            btnDelBase.Content = btnDelBg;
            btnDelBase.MouseEnter += (s, e) => btnDelBg.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFE, 0xE2, 0xE2));
            btnDelBase.MouseLeave += (s, e) => btnDelBg.Background = System.Windows.Media.Brushes.Transparent;
            Grid.SetColumn(btnDelBase, 8);
            sg.Children.Add(btnDelBase);

            // Card wrap: Border com fundo + sombra DropShadow sutil
            var cardRegra = new Border
            {
                Background = brCard,
                BorderBrush = brBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 0),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 8,
                    ShadowDepth = 1,
                    Opacity = 0.06,
                    Color = System.Windows.Media.Colors.Black,
                },
                Child = sg
            };
            // The card goes into column 1 beside the connector zone. The row is appended at the
            // end of stackRegras, matching the position its tuple takes at the end of regraWidgets
            // below.
            Grid.SetColumn(cardRegra, 1);
            itemWrap.Children.Add(cardRegra);
            stackRegras.Children.Add(itemWrap);

            // ─── Atualização dos campos de valor (conforme operador e tipo) ───
            Action atuValores = () =>
            {
                // atuValores sets which value input is visible and whether the unit combo shows,
                // from the current parameter and operator. Operators where SemValor is true hide
                // both inputs. "e igual a" and "diferente de", compared as
                // OperadoresCondicao.Valor results, use the dropdown filled from valoresParametro
                // for the parameter. Every other operator uses the text box. The unit combo shows
                // only for Double or Integer parameters whose operator takes a value.
                var pn = cmbP.SelectedItem?.ToString() ?? "";
                var opV = OperadoresCondicao.Valor(cmbO.SelectedItem);
                var oTxt = opV == "e igual a" || opV == "diferente de";
                var semValor = OperadoresCondicao.SemValor(opV);
                var isNum = paramMap.TryGetValue(pn, out var st)
                            && (st == StorageType.Double || st == StorageType.Integer);
                cmbU.Visibility = isNum && !semValor
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
                // A value selected in the dropdown is copied into tV before hiding, so it survives
                // a later switch back to an operator that takes a value.
                if (semValor)
                {
                    // Reter o valor do modo anterior antes de ocultar
                    if (cmbV.Visibility == System.Windows.Visibility.Visible)
                        tV.Text = cmbV.SelectedItem?.ToString() ?? tV.Text;
                    tV.Visibility = System.Windows.Visibility.Collapsed;
                    cmbV.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (oTxt)
                {
                    // The current value is taken from the dropdown selection, or from the text box
                    // when nothing is selected, and matched against the new list. If it is
                    // missing, the first item is chosen. An empty list leaves the dropdown visible
                    // with nothing selected, which saves as an empty value.
                    string antigo = cmbV.SelectedItem?.ToString() ?? tV.Text;
                    cmbV.Items.Clear();
                    foreach (var valor in valoresParametro(pn)) cmbV.Items.Add(valor);
                    // Restaura o valor anterior no dropdown
                    if (!string.IsNullOrEmpty(antigo))
                        for (int i = 0; i < cmbV.Items.Count; i++)
                            if (cmbV.Items[i].ToString() == antigo) { cmbV.SelectedIndex = i; break; }
                    if (cmbV.SelectedIndex < 0 && cmbV.Items.Count > 0)
                        cmbV.SelectedIndex = 0;
                    tV.Visibility = System.Windows.Visibility.Collapsed;
                    cmbV.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    // Transfere o valor do dropdown para o texto ao mudar de modo
                    if (cmbV.Visibility == System.Windows.Visibility.Visible)
                        tV.Text = cmbV.SelectedItem?.ToString() ?? tV.Text;
                    tV.Visibility = System.Windows.Visibility.Visible;
                    cmbV.Visibility = System.Windows.Visibility.Collapsed;
                }
            };

            // atuOps rebuilds the operator list for the current parameter. OperadoresCondicao.Para
            // picks the operators from the numeric flag and the parameter name, and Rotulo
            // supplies the text shown. The previous choice is kept by label when the new list
            // still has it; otherwise the first operator is taken. atuValores runs last, so the
            // value inputs match whichever operator ended up selected.
            Action atuOps = () =>
            {
                var pn = cmbP.SelectedItem?.ToString() ?? "";
                var isNum = paramMap.TryGetValue(pn, out var st)
                            && (st == StorageType.Double || st == StorageType.Integer);
                var ops = OperadoresCondicao.Para(isNum, pn);
                var anteriorOp = cmbO.SelectedItem?.ToString();   // rótulo mostrado (ex.: "igual", "menor que")
                cmbO.Items.Clear();
                foreach (var o in ops) cmbO.Items.Add(OperadoresCondicao.Rotulo(o));
                if (anteriorOp != null)
                    for (int i = 0; i < cmbO.Items.Count; i++)
                        if (cmbO.Items[i].ToString() == anteriorOp) { cmbO.SelectedIndex = i; break; }
                if (cmbO.SelectedIndex < 0 && cmbO.Items.Count > 0) cmbO.SelectedIndex = 0;
                // This unit visibility depends on the type only; the atuValores call that follows
                // also hides the unit for operators without a value.
                cmbU.Visibility = isNum ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                atuValores();
            };

            // On the first fill cmbO has no previous selection, so it lands on the first operator
            // offered for the preselected parameter.
            atuOps();

            // Restaura o OPERADOR salvo por valor (não por posição)
            if (regra?.Operador != null)
            {
                // Saved rules store the operator value, not the label shown, so each item is
                // converted with Valor before comparing. A saved operator not offered for this
                // parameter leaves the first operator selected.
                for (int i = 0; i < cmbO.Items.Count; i++)
                {
                    if (OperadoresCondicao.Valor(cmbO.Items[i]) == regra.Operador)
                    { cmbO.SelectedIndex = i; break; }
                }
            }

            // recalcula os campos de valor para o operador restaurado
            atuValores();

            // Restaura selecao de valor em listas
            if (regra?.Valor != null && cmbV.Visibility == System.Windows.Visibility.Visible)
                for (int i = 0; i < cmbV.Items.Count; i++)
                    if (cmbV.Items[i].ToString() == regra.Valor) { cmbV.SelectedIndex = i; break; }

            // Handlers are attached only after the row is fully restored, so the programmatic
            // selections above do not set off atuOps, atuValores or preview refreshes during
            // setup. From here on, a new parameter rebuilds operators and value inputs, a new
            // operator rebuilds the value inputs, and every change refreshes the preview.
            cmbP.SelectionChanged += (s, e) => { atuOps(); atualizar?.Invoke(); };
            cmbO.SelectionChanged += (s, e) => { atuValores(); atualizar?.Invoke(); };
            tV.TextChanged        += (s, e) => atualizar?.Invoke();
            cmbV.SelectionChanged += (s, e) => atualizar?.Invoke();
            cmbU.SelectionChanged += (s, e) => atualizar?.Invoke();

            // The delete handler captures this same tuple, and Remove matches it by comparing its
            // control references, which are unique to this row.
            var w2 = (cmbP, cmbO, tV, cmbV, cmbU, conector, conGrid: connGrid);
            regraWidgets.Add(w2);
            btnDelBase.Click += (s, e) =>
            {
                // After the row leaves both the list and the panel, the row that is now first gets
                // its connector zone collapsed, so the first row never shows a connector. Its
                // stored conector is left unchanged and is still saved.
                regraWidgets.Remove(w2);
                stackRegras.Children.Remove(itemWrap);
                if (regraWidgets.Count > 0)
                    regraWidgets[0].conGrid.Visibility = System.Windows.Visibility.Collapsed;
                atualizar?.Invoke();
            };

            // Each added row refreshes the preview, so rows added with the add button appear in it
            // at once.
            atualizar?.Invoke();
        };

        // Saved rules are recreated one row per rule, in order. A condition with no rules gets one
        // blank row to fill in.
        if (cond.Regras.Count > 0)
            foreach (var r in cond.Regras) adicionarRegra(r);
        else
            adicionarRegra(null);

        // Add always appends a blank row at the end. Its connector pill shows unless the list was
        // empty, for example after every row was deleted.
        btnAddBase.Click += (s, e) => adicionarRegra(null);

        atualizar();

        // ─── Save / Cancel ───
        btnSaveBase.Click += (s, e) =>
        {
            // Save copies the widgets into cond before validating, so a failed check leaves cond
            // partly overwritten while the dialog stays open. The next click rebuilds every field
            // from the widgets again, and cond reaches the caller only if this handler sets
            // DialogResult to true.
            cond.Nome           = txtNome.Text.Trim();
            cond.TagFamiliaNome = cmbTag.SelectedItem?.ToString() ?? "";
            var tipo            = cmbTagTipo.SelectedItem?.ToString() ?? "";
            cond.TagTipoNome    = tipo == "-- Qualquer --" ? "" : tipo;
            // The condition-level operator is always written as "E"; the E/OU chosen for each row
            // is stored in that rule's Conector.
            cond.OperadorLogico = "E";
            // Rules are rebuilt from regraWidgets in display order, which reflects every addition
            // and deletion since the dialog opened.
            cond.Regras = regraWidgets.Select(w =>
            {
                var r = new RegraPeca();
                r.Parametro = w.cmbP.SelectedItem?.ToString() ?? "";
                r.Operador  = OperadoresCondicao.Valor(w.cmbO.SelectedItem);
                // Operators without a value store an empty Valor, even if text was left in the
                // hidden box; otherwise the visible input supplies it. Unidade is stored only when
                // the unit combo is visible, so a text parameter never carries a unit.
                r.Valor     = OperadoresCondicao.SemValor(OperadoresCondicao.Valor(w.cmbO.SelectedItem))
                              ? ""
                              : (w.cmbV.Visibility == System.Windows.Visibility.Visible
                                    ? (w.cmbV.SelectedItem?.ToString() ?? "")
                                    : w.tv.Text);
                r.Unidade   = w.cmbU.Visibility == System.Windows.Visibility.Visible
                                    ? (w.cmbU.SelectedItem?.ToString() ?? "")
                                    : "";
                r.Conector  = w.conector[0];
                return r;
            }).ToList();

            // The blank name (after trimming) is checked first, then the missing tag family. Each
            // failure shows an alert owned by this dialog and returns without closing it.
            if (string.IsNullOrWhiteSpace(cond.Nome))
            {
                Artemis.FrontEnd.Shared.DialogoAviso.Alerta(win,
                    "Digite um nome para a condição antes de salvar.", "Condição sem nome");
                return;
            }
            if (string.IsNullOrEmpty(cond.TagFamiliaNome))
            {
                Artemis.FrontEnd.Shared.DialogoAviso.Alerta(win,
                    "Escolha a tag que será aplicada antes de salvar.", "Nenhuma tag escolhida");
                return;
            }

            // Setting DialogResult to true ends the modal loop, so ShowDialog returns true and
            // cond is handed back.
            win.DialogResult = true;
            win.Close();
        };

        btnCancelBase.Click += (s, e) => { win.DialogResult = false; win.Close(); };

        // DonoRevit.Garantir gets the caller's window to attach this dialog to. The block below
        // handles the case where that leaves neither a managed nor a native owner: it sets the
        // process main window handle as the native owner, so the dialog stays above the host.
        Artemis.FrontEnd.Shared.DonoRevit.Garantir(win, dono);
        // Dono nativo: só vale no 1º show — depois do handle, Owner só pode ser mudado via
        // interop, senão o setter managed lança InvalidOperationException.
        try
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(win);
            if (win.Owner == null && helper.Owner == IntPtr.Zero)
                helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
        }
        catch { }
        // Any close other than Save (the close button, Cancel or a system close) leaves
        // DialogResult not true. The caller then receives null, and its own condition is
        // untouched.
        if (win.ShowDialog() != true) return null;

        return cond;
    }
}
