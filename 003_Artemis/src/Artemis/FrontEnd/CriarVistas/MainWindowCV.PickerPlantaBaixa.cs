/*
 * Shows a modal picker for choosing a floor plan view in the open Revit document, then makes the
 * chosen view active and remembers it together with its level. The method collects the plans that
 * have a level and groups them by level in elevation order. It builds a borderless WPF window from
 * an inline XAML string and fills the left panel with a collapsible block per level. Clicking a
 * row updates the preview on the right. The chosen view lives in a local variable that the row,
 * button and post-dialog code all share. The method returns null when the project has no plans,
 * when the user closes without confirming, or when Revit refuses to activate the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using Color = System.Windows.Media.Color;
using Grid = System.Windows.Controls.Grid;
using Path = System.Windows.Shapes.Path;
using Orientation = System.Windows.Controls.Orientation;

namespace Artemis.FrontEnd.CriarVistas
{
    public partial class MainWindowCV
    {
        // =================================================================
        // Picker de planta baixa (compacto) - usado pelos 2 fluxos
        // =================================================================
        private ViewPlan _MostrarPickerPlantaBaixa(string titulo, string mensagem)
        {
            // The collector keeps only non-template views of type FloorPlan that have a GenLevel,
            // so ceiling plans, other plan types and templates never reach the list. The null
            // check on GenLevel must stay ahead of the sorts, because they read
            // GenLevel.Elevation. Ties on elevation are then ordered by view name.
            var plantas = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(v => !v.IsTemplate
                         && v.ViewType == ViewType.FloorPlan
                         && v.GenLevel != null)
                .OrderBy(v => v.GenLevel.Elevation)
                .ThenBy(v => v.Name)
                .ToList();

            // With no plans, an alert is shown over the main window and null is returned before
            // any picker window is built. Callers of this method therefore have to treat null as
            // "nothing to open".
            if (plantas.Count == 0)
            {
                DialogoAviso.Alerta(_window,
                    "Este projeto não tem nenhuma planta baixa. Crie uma planta no Revit e abra o Criar Vistas novamente.",
                    "Nenhuma planta baixa no projeto");
                return null;
            }

            // Views are grouped by the value ValorId returns for their level id. Each group keeps
            // the first view's GenLevel as its Level, which is fine because every view in the
            // group has the same level id. OrderBy is stable, so two levels at the same elevation
            // keep the order in which they first appear in the sorted list. For example, two plans
            // on a level at 0 ft and one on a level at 10 ft produce two groups: the 0 ft group
            // with two views, then the 10 ft group with one.
            var agrupadas = plantas
                .GroupBy(v => v.GenLevel.Id.ValorId())
                .Select(g => new { Level = g.First().GenLevel, Vistas = g.ToList() })
                .OrderBy(x => x.Level.Elevation)
                .ToList();

            // -----------------------------------------------------------------
            // XAML
            // -----------------------------------------------------------------
            string xamlPicker = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='RaltaTix - Abrir Planta Baixa'
        Width='980' Height='780'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='Transparent'
        WindowStyle='None'
        AllowsTransparency='True'
        UseLayoutRounding='True'
        SnapsToDevicePixels='True'
        FontFamily='Segoe UI Variable Display, Segoe UI, Arial'
        TextOptions.TextFormattingMode='Display'
        TextOptions.TextRenderingMode='ClearType'
        RenderOptions.ClearTypeHint='Enabled'>
    <Window.Resources>
        <Style x:Key='BtnPrim' TargetType='Button'>
            <Setter Property='Background'      Value='#1464BE'/>
            <Setter Property='Foreground'      Value='White'/>
            <Setter Property='FontSize'        Value='13'/>
            <Setter Property='FontWeight'      Value='SemiBold'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Padding'         Value='22,10,22,10'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='9'
                                Background='{TemplateBinding Background}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'
                                              Margin='{TemplateBinding Padding}'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Opacity' Value='0.90'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bg' Property='Opacity' Value='0.78'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style x:Key='BtnSec' TargetType='Button' BasedOn='{StaticResource BtnPrim}'>
            <Setter Property='Background' Value='#FFFFFF'/>
            <Setter Property='Foreground' Value='#42506B'/>
            <Setter Property='FontWeight' Value='Normal'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='9' Background='{TemplateBinding Background}'
                                BorderBrush='#D8DFEC' BorderThickness='1'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'
                                              Margin='{TemplateBinding Padding}'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#F1F4FA'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!--  BARRA DE ROLAGEM — mesma FORMA do resto do plugin
              (`ArtemisStyles`: 10 px, thumb com raio 4 e margem 2, cinza que
              vira azul no hover), com a PALETA desta janela. Nao dava para
              reaproveitar o recurso original: ele resolve as cores pelo tema
              ESCURO e o thumb sumiria no fundo branco.  -->
        <Style x:Key='ScrollThumbClaro' TargetType='Thumb'>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Thumb'>
                        <Border x:Name='thumbBd' Background='#C9D2E1'
                                CornerRadius='4' Margin='2'/>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='thumbBd' Property='Background' Value='#1464BE'/>
                            </Trigger>
                            <Trigger Property='IsDragging' Value='True'>
                                <Setter TargetName='thumbBd' Property='Background' Value='#1464BE'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style TargetType='ScrollBar'>
            <Setter Property='Background' Value='Transparent'/>
            <Setter Property='Width'      Value='10'/>
            <Setter Property='MinWidth'   Value='10'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <!--  IsDirectionReversed=True: arrastar o thumb para baixo
                          rola o conteudo para baixo (mesmo do ArtemisStyles).  -->
                    <ControlTemplate TargetType='ScrollBar'>
                        <Grid Background='Transparent'>
                            <Track x:Name='PART_Track' IsDirectionReversed='True'>
                                <Track.Thumb>
                                    <Thumb Style='{StaticResource ScrollThumbClaro}'/>
                                </Track.Thumb>
                                <Track.IncreaseRepeatButton>
                                    <RepeatButton Command='ScrollBar.PageDownCommand'
                                                  Opacity='0' Focusable='False'/>
                                </Track.IncreaseRepeatButton>
                                <Track.DecreaseRepeatButton>
                                    <RepeatButton Command='ScrollBar.PageUpCommand'
                                                  Opacity='0' Focusable='False'/>
                                </Track.DecreaseRepeatButton>
                            </Track>
                        </Grid>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style x:Key='BtnX' TargetType='Button'>
            <Setter Property='Background'      Value='Transparent'/>
            <Setter Property='Foreground'      Value='#6B748C'/>
            <Setter Property='FontSize'        Value='15'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor'          Value='Hand'/>
            <Setter Property='Width'           Value='32'/>
            <Setter Property='Height'          Value='32'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='8' Background='{TemplateBinding Background}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#E81123'/>
                                <Setter Property='Foreground' Value='White'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
    </Window.Resources>

    <Border Name='rootBorder' CornerRadius='14' Background='#F4F6FA'
            BorderBrush='#DEE3EF' BorderThickness='1' Margin='12'>
        <Border.Effect>
            <DropShadowEffect ShadowDepth='0' BlurRadius='26' Opacity='0.28' Color='#000000'/>
        </Border.Effect>

        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <!-- ─────────── cabecalho ─────────── -->
            <Border Grid.Row='0' Name='dragBar' Background='White' CornerRadius='14,14,0,0'
                    BorderBrush='#E4E9F2' BorderThickness='0,0,0,1'
                    Padding='24,18,16,18' Cursor='SizeAll'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>

                    <Border Grid.Column='0' Width='42' Height='42' CornerRadius='11'
                            Background='#E8F1FB' Margin='0,0,15,0' VerticalAlignment='Top'>
                        <Path Data='M 12,3 L 21,8 L 21,17 L 12,22 L 3,17 L 3,8 Z M 3,8 L 12,13 L 21,8 M 12,13 L 12,22'
                              Stroke='#1464BE' StrokeThickness='1.6' Fill='Transparent'
                              StrokeLineJoin='Round' Stretch='None' Width='24' Height='24'
                              HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    </Border>

                    <StackPanel Grid.Column='1' VerticalAlignment='Center'>
                        <TextBlock Name='lblTitulo' FontSize='17.5' FontWeight='SemiBold'
                                   Foreground='#0D1B3E'/>
                        <TextBlock Name='lblMensagem' FontSize='12.5' Foreground='#6B748C'
                                   TextWrapping='Wrap' Margin='0,4,0,0' MaxWidth='700'
                                   HorizontalAlignment='Left'/>
                    </StackPanel>

                    <Button Grid.Column='2' Name='btnFechar' Style='{StaticResource BtnX}'
                            Content='&#x2715;' VerticalAlignment='Top'/>
                </Grid>
            </Border>

            <!-- ─────────── corpo ─────────── -->
            <Grid Grid.Row='1' Margin='22,18,22,14'>
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width='1.12*'/>
                    <ColumnDefinition Width='18'/>
                    <ColumnDefinition Width='1*'/>
                </Grid.ColumnDefinitions>

                <!-- lista -->
                <Border Grid.Column='0' Background='White' CornerRadius='12'
                        BorderBrush='#E4E9F2' BorderThickness='1'>
                    <Grid>
                        <Grid.RowDefinitions>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='*'/>
                        </Grid.RowDefinitions>

                        <Border Grid.Row='0' Padding='16,14,16,12'
                                BorderBrush='#EDF1F7' BorderThickness='0,0,0,1'>
                            <Grid>
                                <Grid.ColumnDefinitions>
                                    <ColumnDefinition Width='Auto'/>
                                    <ColumnDefinition Width='*'/>
                                    <ColumnDefinition Width='Auto'/>
                                </Grid.ColumnDefinitions>
                                <Path Grid.Column='0'
                                      Data='M 12,3 L 21,7.5 L 12,12 L 3,7.5 Z M 3,12 L 12,16.5 L 21,12 M 3,16.5 L 12,21 L 21,16.5'
                                      Stroke='#1464BE' StrokeThickness='1.5' Fill='Transparent'
                                      StrokeLineJoin='Round' Stretch='None' Width='24' Height='24'
                                      Margin='0,0,10,0' VerticalAlignment='Center'/>
                                <TextBlock Grid.Column='1' Text='Vistas disponíveis neste pavimento'
                                           FontSize='13' FontWeight='SemiBold' Foreground='#242B3A'
                                           VerticalAlignment='Center'/>
                                <Border Grid.Column='2' Background='#E8F1FB' CornerRadius='11'
                                        Padding='10,3,10,4' VerticalAlignment='Center'>
                                    <TextBlock Name='lblContagem' FontSize='11' FontWeight='SemiBold'
                                               Foreground='#1464BE'/>
                                </Border>
                            </Grid>
                        </Border>

                        <ScrollViewer Grid.Row='1' VerticalScrollBarVisibility='Auto'
                                      HorizontalScrollBarVisibility='Disabled' Padding='12,10,12,12'>
                            <StackPanel Name='pnlPlantas'/>
                        </ScrollViewer>
                    </Grid>
                </Border>

                <!-- preview -->
                <Grid Grid.Column='2'>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='*'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>

                    <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='2,0,0,10'>
                        <Path Data='M 2,12 C 5,6.5 8.5,4.5 12,4.5 C 15.5,4.5 19,6.5 22,12 C 19,17.5 15.5,19.5 12,19.5 C 8.5,19.5 5,17.5 2,12 Z M 12,8.6 A 3.4,3.4 0 1 1 11.99,8.6 Z'
                              Stroke='#1464BE' StrokeThickness='1.5' Fill='Transparent'
                              StrokeLineJoin='Round' Stretch='None' Width='24' Height='24'
                              Margin='0,0,9,0' VerticalAlignment='Center'/>
                        <TextBlock Text='Preview da vista' FontSize='13' FontWeight='SemiBold'
                                   Foreground='#242B3A' VerticalAlignment='Center'/>
                    </StackPanel>

                    <Border Grid.Row='1' Background='White' CornerRadius='12'
                            BorderBrush='#E4E9F2' BorderThickness='1' Padding='12'>
                        <Grid>
                            <TextBlock Name='lblPreviewPlaceholder' Text='Selecione uma vista na lista.'
                                       FontSize='12' Foreground='#9AA5BC'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'
                                       TextWrapping='Wrap' TextAlignment='Center'/>
                            <Image Name='imgPreview' Stretch='Uniform'/>
                        </Grid>
                    </Border>

                    <Border Grid.Row='2' Background='#EDF3FB' CornerRadius='10'
                            Padding='13,10,13,11' Margin='0,12,0,0'>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='Auto'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <Path Grid.Column='0'
                                  Data='M 5,3 L 14,3 L 19,8 L 19,21 L 5,21 Z M 14,3 L 14,8 L 19,8'
                                  Stroke='#1464BE' StrokeThickness='1.5' Fill='Transparent'
                                  StrokeLineJoin='Round' Stretch='None' Width='24' Height='24'
                                  Margin='0,0,10,0' VerticalAlignment='Center'/>
                            <StackPanel Grid.Column='1' VerticalAlignment='Center'>
                                <TextBlock Name='lblPreviewNome' FontSize='12' FontWeight='SemiBold'
                                           Foreground='#242B3A' TextWrapping='Wrap'/>
                                <TextBlock Name='lblPreviewEscala' FontSize='11'
                                           Foreground='#6B748C' Margin='0,2,0,0' TextWrapping='Wrap'/>
                            </StackPanel>
                        </Grid>
                    </Border>
                </Grid>
            </Grid>

            <!-- ─────────── rodape ─────────── -->
            <Border Grid.Row='2' Background='White' CornerRadius='0,0,14,14'
                    BorderBrush='#E4E9F2' BorderThickness='0,1,0,0'
                    Padding='22,14,22,16'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>

                    <Grid Grid.Column='0' VerticalAlignment='Center' Margin='0,0,20,0'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='Auto'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Border Grid.Column='0' Width='22' Height='22' CornerRadius='11'
                                BorderBrush='#1464BE' BorderThickness='1.3'
                                Margin='0,0,11,0' VerticalAlignment='Center'>
                            <TextBlock Text='i' FontSize='11.5' FontWeight='SemiBold'
                                       Foreground='#1464BE'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <StackPanel Grid.Column='1' VerticalAlignment='Center'>
                            <TextBlock Text='Dica' FontSize='11.5' FontWeight='SemiBold'
                                       Foreground='#242B3A'/>
                            <TextBlock Text='As vistas estão organizadas por nível (elevação). Escolha a planta que representa o pavimento que deseja configurar.'
                                       FontSize='11' Foreground='#6B748C'
                                       TextWrapping='Wrap' Margin='0,2,0,0'/>
                        </StackPanel>
                    </Grid>

                    <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center'>
                        <Button Name='btnCancelar' Content='Cancelar' Style='{StaticResource BtnSec}'
                                Margin='0,0,10,0'/>
                        <Button Name='btnAbrir' Style='{StaticResource BtnPrim}'>
                            <StackPanel Orientation='Horizontal'>
                                <TextBlock Text='Abrir Vista' VerticalAlignment='Center'/>
                                <Path Data='M 4,10 L 15,10 M 10.5,5.5 L 15,10 L 10.5,14.5'
                                      Stroke='White' StrokeThickness='1.8'
                                      StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                      StrokeLineJoin='Round' Stretch='None'
                                      Width='20' Height='20' Margin='10,0,0,0'
                                      VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </StackPanel>
                </Grid>
            </Border>
        </Grid>
    </Border>
</Window>";

            // The window is created at runtime from the XAML text, so a markup error only shows up
            // here, as an exception thrown when the method is called. Elements are looked up by
            // the Name values written in the XAML, so renaming one there means changing the
            // matching FindName call below.
            var win = (Window)XamlReader.Parse(xamlPicker);
            // === MODAL: mesmo dono do menu principal (nao some ao clicar fora) ===
            if (_window != null && _window.IsVisible)
            {
                // Making the main window the owner keeps the picker above it and tied to it. The
                // else branch only runs when there is no visible main window, and any failure to
                // centre there is ignored.
                win.Owner = _window;
            }
            else
            {
                // Sem janela principal visivel: apenas centraliza no Revit.
                try { RevitWindowCentering.CentralizarNoRevit(win); } catch { }
            }

            // Only dragBar and btnFechar are checked for null further down; every other lookup
            // here is used directly, so each of those names must exist in the XAML.
            var lblTitulo          = (TextBlock)win.FindName("lblTitulo");
            var lblMensagem        = (TextBlock)win.FindName("lblMensagem");
            var pnlPlantas         = (StackPanel)win.FindName("pnlPlantas");
            var lblContagem        = (TextBlock)win.FindName("lblContagem");
            var btnAbrir           = (Button)win.FindName("btnAbrir");
            var btnCancel          = (Button)win.FindName("btnCancelar");
            var btnFechar          = (Button)win.FindName("btnFechar");
            var dragBar            = (Border)win.FindName("dragBar");
            var imgPreview         = (Image)win.FindName("imgPreview");
            var lblPreviewPlaceholder = (TextBlock)win.FindName("lblPreviewPlaceholder");
            var lblPreviewNome     = (TextBlock)win.FindName("lblPreviewNome");
            var lblPreviewEscala   = (TextBlock)win.FindName("lblPreviewEscala");

            // The caller's title and message fill the header, which lets the same picker serve
            // different flows with their own wording.
            lblTitulo.Text   = titulo;
            lblMensagem.Text = mensagem;
            // The badge counts every plan across all levels and uses the singular for exactly one,
            // giving "1 vista" or, for example, "7 vistas".
            lblContagem.Text = plantas.Count + (plantas.Count == 1 ? " vista" : " vistas");
            // These texts stand until the first row is clicked; the preview closure overwrites
            // them with the view's name and scale.
            lblPreviewNome.Text = "Nenhuma vista selecionada";
            lblPreviewEscala.Text = "Selecione uma vista na lista para visualizar o preview.";

            // Drag via cabeçalho
            if (dragBar != null)
                dragBar.MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };

            // The current choice is shared by closure: the hover handlers read it, the row click
            // handler writes it, btnAbrir checks it, and the code after ShowDialog returns it.
            // Null means no row has been clicked yet.
            ViewPlan selecionada   = null;

            // -----------------------------------------------------------------
            // Preview: atualiza thumbnail e metadados para a vista clicada
            // -----------------------------------------------------------------
            Action<ViewPlan> atualizarPreview = (ViewPlan v) =>
            {
                // A null view leaves the preview as it is.
                if (v == null) return;
                lblPreviewNome.Text = v.Name;
                // If reading Scale throws, the label falls back to 100 and reads "Escala 1:100",
                // so one unreadable view cannot break the preview.
                int escala = 100;
                try { escala = v.Scale; } catch { }
                lblPreviewEscala.Text = "Escala 1:" + escala;

                // A thumbnail is requested from _ExportarThumbnailPicker on every click, with no
                // caching here, so clicking the same row again exports again.
                var thumbPrev = _ExportarThumbnailPicker(v);
                if (thumbPrev != null)
                {
                    // The image and the placeholder text sit in the same grid cell, so the
                    // placeholder has to be collapsed or it would show through the thumbnail.
                    imgPreview.Source = thumbPrev;
                    lblPreviewPlaceholder.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // When there is no thumbnail, the previous image is cleared so the last view's
                    // picture does not stay beside the new name. The placeholder text is changed
                    // from the initial hint and shown again.
                    imgPreview.Source = null;
                    lblPreviewPlaceholder.Text = "Preview indisponivel.";
                    lblPreviewPlaceholder.Visibility = System.Windows.Visibility.Visible;
                }
            };

            // -----------------------------------------------------------------
            // Lista: painel por pavimento com linhas-sinalizadoras
            // -----------------------------------------------------------------
            var linhasVista = new List<Border>();
            // Level colours cycle through this five-entry palette by group index, so the sixth
            // level gets the first colour again (5 % 5 = 0).
            string[] palheta = { "#1464BE", "#8B5CF6", "#10B981", "#F59E0B", "#EC4899" };
            int idx = 0;
            foreach (var grupo in agrupadas)
            {
                // Level elevation comes in Revit's internal feet; multiplying by 0.3048 gives
                // metres for the header. For example, 10 ft becomes 3.048 and is shown as "3.05"
                // by the F2 format.
                double elev = grupo.Level.Elevation * 0.3048;
                string corNivel = palheta[idx % palheta.Length];
                idx++;

                // One brush per level is shared by the elevation text, the vertical side bar and
                // each row icon in that level, which ties the three visually together.
                var corNivelBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(corNivel));

                // Itens colapsáveis do nível.
                var itensDoNivel = new StackPanel { Margin = new System.Windows.Thickness(11, 0, 0, 4) };
                // The chevron starts in the expanded shape; the header click handler swaps its
                // geometry between the two path strings used below.
                var chevron = new Path
                {
                    Data = Geometry.Parse("M 7,9 L 11,13 L 15,9"),
                    Stroke = new SolidColorBrush(Color.FromRgb(107, 116, 140)),
                    StrokeThickness = 1.8,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Fill = Brushes.Transparent,
                    Stretch = Stretch.None,
                    Width = 22,
                    Height = 22,
                    Margin = new System.Windows.Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // A transparent background, rather than none, makes the whole header strip respond
                // to the mouse, including the gaps between its texts. Otherwise hover and the
                // collapse click would only fire over the text and the chevron.
                var cabNivel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new System.Windows.Thickness(0, 4, 0, 6),
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent
                };
                cabNivel.Children.Add(chevron);
                cabNivel.Children.Add(new TextBlock
                {
                    Text = grupo.Level.Name,
                    FontSize = 12.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(13, 27, 62)),
                    VerticalAlignment = VerticalAlignment.Center
                });
                cabNivel.Children.Add(new TextBlock
                {
                    Text = "(elev. " + elev.ToString("F2") + " m)",
                    FontSize = 11.5,
                    Foreground = corNivelBrush,
                    Margin = new System.Windows.Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });

                // The hover brush is frozen once per header and reused on every MouseEnter instead
                // of being created on each event.
                var fundoCab = new SolidColorBrush(Color.FromRgb(241, 244, 250));
                fundoCab.Freeze();
                cabNivel.MouseEnter += (s, e) => cabNivel.Background = fundoCab;
                cabNivel.MouseLeave += (s, e) => cabNivel.Background = Brushes.Transparent;
                cabNivel.MouseLeftButtonDown += (s, e) =>
                {
                    // The toggle reads the current visibility of the level's item panel. Visible
                    // becomes Collapsed with the sideways chevron; otherwise the panel is shown
                    // again with the downward chevron. Marking the event handled keeps the click
                    // from bubbling to ancestor handlers in the list.
                    bool recolher = itensDoNivel.Visibility == System.Windows.Visibility.Visible;
                    itensDoNivel.Visibility = recolher ? System.Windows.Visibility.Collapsed
                                                       : System.Windows.Visibility.Visible;
                    chevron.Data = Geometry.Parse(recolher ? "M 9,7 L 13,11 L 9,15" : "M 7,9 L 11,13 L 15,9");
                    e.Handled = true;
                };

                // The header is added to the list before the level's box, so every header sits
                // directly above its own rows in the shared StackPanel.
                pnlPlantas.Children.Add(cabNivel);

                // Each level box is a two-column grid: a 3-px coloured bar on the left and the
                // star-sized column holding the collapsible rows. When the rows collapse, the bar
                // shrinks with them.
                var grupoBox = new Grid { Margin = new System.Windows.Thickness(6, 0, 0, 0) };
                grupoBox.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
                grupoBox.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var barra = new Border
                {
                    Background = corNivelBrush,
                    CornerRadius = new System.Windows.CornerRadius(1.5),
                    Margin = new System.Windows.Thickness(0, 2, 0, 2)
                };
                Grid.SetColumn(barra, 0);
                grupoBox.Children.Add(barra);

                Grid.SetColumn(itensDoNivel, 1);
                grupoBox.Children.Add(itensDoNivel);
                pnlPlantas.Children.Add(grupoBox);

                // Rows are ordered by name within each level. The grouped list was already sorted
                // by name, so this ordering mainly applies when groups are built differently.
                foreach (var planta in grupo.Vistas.OrderBy(x => x.Name))
                {
                    // The same fallback to 100 as in the preview is used, so the row badge and the
                    // preview label agree when Scale cannot be read.
                    int escala = 100;
                    try { escala = planta.Scale; } catch { }

                    var linha = new Border
                    {
                        Background = Brushes.White,
                        BorderBrush = new SolidColorBrush(Color.FromRgb(228, 233, 242)),
                        BorderThickness = new System.Windows.Thickness(1),
                        CornerRadius = new System.Windows.CornerRadius(8),
                        Padding = new System.Windows.Thickness(9, 5, 9, 5),
                        Margin = new System.Windows.Thickness(0, 0, 0, 5),
                        Cursor = Cursors.Hand
                    };

                    var linhaInterna = new Grid();
                    linhaInterna.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    linhaInterna.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    linhaInterna.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    var linhaIcone = new Path
                    {
                        Data = Geometry.Parse("M 4,2.5 L 11.5,2.5 L 16,7 L 16,17.5 L 4,17.5 Z M 11.5,2.5 L 11.5,7 L 16,7"),
                        Stroke = corNivelBrush,
                        StrokeThickness = 1.3,
                        Fill = Brushes.Transparent,
                        StrokeLineJoin = PenLineJoin.Round,
                        Stretch = Stretch.None,
                        Width = 20,
                        Height = 20,
                        Margin = new System.Windows.Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(linhaIcone, 0);
                    linhaInterna.Children.Add(linhaIcone);

                    var linhaTexto = new TextBlock
                    {
                        Text = planta.Name,
                        FontSize = 12,
                        Foreground = new SolidColorBrush(Color.FromRgb(36, 43, 58)),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Grid.SetColumn(linhaTexto, 1);
                    linhaInterna.Children.Add(linhaTexto);

                    var linhaEscalaBox = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(241, 244, 250)),
                        CornerRadius = new System.Windows.CornerRadius(5),
                        Padding = new System.Windows.Thickness(7, 1, 7, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = "1:" + escala,
                            FontSize = 10.5,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = new SolidColorBrush(Color.FromRgb(107, 116, 140))
                        }
                    };
                    Grid.SetColumn(linhaEscalaBox, 2);
                    linhaInterna.Children.Add(linhaEscalaBox);

                    linha.Child = linhaInterna;
                    // linhasVista collects every row from every level, so one click can restyle
                    // rows in other level blocks too.
                    linhasVista.Add(linha);

                    // The handlers below capture these two locals, so each row's events refer to
                    // its own view and its own border.
                    var vistaRef   = planta;
                    var linhaRef   = linha;

                    linha.MouseEnter += (s, e) =>
                    {
                        // Hover tinting is skipped for the selected row. Otherwise moving the
                        // mouse off it would reset its selected background to white.
                        if (selecionada != vistaRef)
                            linhaRef.Background = new SolidColorBrush(Color.FromRgb(247, 250, 255));
                    };
                    linha.MouseLeave += (s, e) =>
                    {
                        if (selecionada != vistaRef)
                            linhaRef.Background = Brushes.White;
                    };
                    linha.MouseLeftButtonDown += (s, e) =>
                    {
                        // A click records the view, then restyles every row by reference
                        // comparison. The clicked row gets a pale blue background and a 1.6-px
                        // blue border; all others go back to white with a 1-px grey border, which
                        // also clears any hover tint left on them.
                        selecionada = vistaRef;
                        foreach (var l in linhasVista)
                        {
                            bool sel = (object)l == (object)linhaRef;
                            l.Background      = sel ? new SolidColorBrush(Color.FromRgb(232, 241, 251))
                                                    : Brushes.White;
                            l.BorderBrush     = new SolidColorBrush(sel ? Color.FromRgb(20, 100, 190)
                                                                        : Color.FromRgb(228, 233, 242));
                            l.BorderThickness = new System.Windows.Thickness(sel ? 1.6 : 1);
                        }
                        // The preview is refreshed on every click, including each click of a
                        // double-click, so a double-click exports the thumbnail before the window
                        // closes.
                        atualizarPreview(vistaRef);
                        // A double-click raises the Open button's Click event, so it goes through
                        // the same handler as pressing the button. Because the selection was set
                        // two lines above, that handler confirms and closes the window.
                        if (e.ClickCount >= 2) btnAbrir.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        e.Handled = true;
                    };

                    itensDoNivel.Children.Add(linha);
                }
            }

            // confirmado separates closing through Open from closing through Cancel, the X button,
            // or any other route that skips these handlers. It starts false, so every close is
            // treated as a cancel unless the Open handler runs.
            bool confirmado = false;
            btnAbrir.Click += (s, e) =>
            {
                // Pressing Open with nothing chosen shows an info dialog owned by the picker and
                // keeps the window open, without changing confirmado.
                if (selecionada == null)
                {
                    DialogoAviso.Info(win, "Escolha uma planta na lista ao lado para continuar.",
                        "Nenhuma planta selecionada");
                    return;
                }
                // The flag is set before Close, because the code after ShowDialog reads it as soon
                // as the window is closed.
                confirmado = true;
                win.Close();
            };
            // Cancel and the X button both reset the flag and close, giving the same null result
            // to the caller.
            btnCancel.Click += (s, e) => { confirmado = false; win.Close(); };
            if (btnFechar != null)
                btnFechar.Click += (s, e) => { confirmado = false; win.Close(); };

            // Garante dono valido antes do ShowDialog (modal no Revit)
            try
            {
                // When the picker has no WPF owner, its Win32 owner is set to the current
                // process's main window handle so the dialog stays tied to that window. Setting it
                // through the interop helper avoids needing a WPF Window object for that window.
                // Any failure is ignored and the dialog opens without an owner.
                var helper = new System.Windows.Interop.WindowInteropHelper(win);
                if (win.Owner == null && helper.Owner == IntPtr.Zero)
                    helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }

            // ShowDialog blocks until one of the close paths above runs. The selection and flag
            // read next are the values the handlers left behind.
            win.ShowDialog();
            // Null is returned unless Open closed the window with a view chosen; no Revit state is
            // touched in that case.
            if (!confirmado || selecionada == null) return null;

            // Guarda pra reusar nas criações subsequentes sem re-prompt.
            // Abre a vista ativa no Revit para a criação começar NELA.
            // try/catch: se o Revit não abrir a vista, o fluxo não pode
            // morrer em silêncio.
            try
            {
                // The view is made active first. If this assignment throws, the two captured
                // fields below are never written, so a failed open leaves the earlier captured
                // view and level as they were.
                _uidoc.ActiveView = selecionada;
                // Storing the view and its level lets later creation steps reuse them without
                // showing the picker again.
                _viewCapturada    = selecionada;
                _nivelCapturado   = selecionada.GenLevel;
            }
            catch (Exception exAbrir)
            {
                // Logging has its own try, so an error while logging cannot stop the error dialog
                // from appearing.
                try { global::CriarVistas.DiagVistas.Erro("_MostrarPickerPlantaBaixa.ActiveView", exAbrir); } catch { }
                // The error dialog is owned by the main window, names the view that failed to open
                // and passes the exception message as its details.
                DialogoAviso.Erro(_window,
                    "O Revit não abriu a vista \"" + selecionada.Name + "\". "
                    + "Tente de novo; se continuar, abra a vista pelo Navegador de Projeto e volte ao Criar Vistas.",
                    "Não foi possível abrir a vista",
                    new OpcoesAviso { Detalhes = exAbrir.Message });
                return null;
            }

            // The returned view is the one already active in Revit and stored in the captured
            // fields.
            return selecionada;
        }
    }
}
