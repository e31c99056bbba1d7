/*
 * Builds the whole mechanical-equipment tag page for a Revit add-in from one XAML string. The
 * markup is themed, parsed into a three-column Grid, and its named controls are bound to the
 * page's fields. It then restores the saved tag-density value, fills the four detailing-method
 * tabs, and routes the import, copy, rename, delete and edit buttons to Action classes that share
 * the page's family list, ListBox and selected family. Selecting a family closes any family
 * document opened by editing, resolves the family by name, refreshes mapping and preview, and
 * publishes FamiliaSelecionada and TiposPorDisciplina. Saved family and discipline choices are
 * applied after that, the disciplines through a queued dispatcher call, and the condition list is
 * rendered from _condicoes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagEquipMec
{
    public partial class TagEquipMecPage : ITagPage
    {
        /// <summary>
        /// Revit built-in category of mechanical equipment tags. The import, copy, rename and
        /// delete actions below all receive it as their category argument, so it is the single
        /// place that ties this page's family operations to one category.
        /// </summary>
        private const BuiltInCategory CATEGORIA_ALVO = BuiltInCategory.OST_MechanicalEquipmentTags;

        /// <summary>
        /// Creates the visual tree and all event wiring in one pass, and every field it assigns
        /// stays unset until it has run. The order of steps matters: the density value is restored
        /// before the slider handler is attached, the combos are built and the list is filled
        /// before the selection handler exists, and saved selections are applied only after it.
        /// </summary>
        private void _Build()
        {
            // The shared resource text is spliced into Grid.Resources so that StaticResource keys
            // such as BtnPillPrimary, BtnPillOutline and BtnAzul resolve while XamlReader parses
            // the string; a missing key makes the load fail. The column widths are 300, 8, star,
            // 8, star. For example, in a 1000 px host the 10 px side margins leave 980, and
            // subtracting the 316 px of fixed columns leaves 664, so each star column gets 332.
            // Every Name attribute is a key for a _FindName lookup below, so the two must stay in
            // step.
            var xmlStr = ArtemisStyles.AplicarTema(@"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='10,8,10,6'>

    <Grid.Resources>
" + ArtemisStyles.ResourcesXaml + @"
    </Grid.Resources>

    <Grid.ColumnDefinitions>
        <ColumnDefinition Width='300'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
        <ColumnDefinition Width='8'/>
        <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 0 — FAMILIAS DE ANOTACAO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='0' Background='White'
            BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='4'>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='36'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <Border Grid.Row='0' Background='Transparent' Padding='10,0'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Famílias de Anotação'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
            </Border>

            <ListBox Name='lstFamilias' Grid.Row='1' BorderThickness='0'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>

            <Border Grid.Row='2' Background='Transparent' Margin='0,10,0,0' Padding='8,8'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='4'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>
                    <Button Grid.Row='0' Name='btnImportarFamilia'
                            Style='{StaticResource BtnPillPrimary}'
                            FontSize='12' Padding='10,10' HorizontalAlignment='Stretch'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#x2B06;' FontSize='12' Margin='0,0,6,0' VerticalAlignment='Center'/>
                            <TextBlock Text='Importar Família' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Button>
                    <Grid Grid.Row='2'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='6'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Button Grid.Column='0' Name='btnCopiarFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x2398;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Copiar' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='2' Name='btnRenomearFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x270E;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Renomear' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='4' Name='btnExcluirFamilia'
                                Style='{StaticResource BtnPillOutline}' FontSize='10.5' Padding='4,7'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F5D1;' FontSize='11' Margin='0,0,4,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Excluir' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </Grid>
                </Grid>
            </Border>

            <!-- NIVEL DE POLUICAO VISUAL -->
            <Border Grid.Row='3' BorderBrush='#C0C8DC' BorderThickness='0,1,0,0'>
                <Border Padding='12,14'>
                    <Border.Background>
                        <LinearGradientBrush StartPoint='0,0' EndPoint='1,1'>
                            <GradientStop Color='#F7F3FF' Offset='0'/>
                            <GradientStop Color='#EDE8FA' Offset='1'/>
                        </LinearGradientBrush>
                    </Border.Background>
                    <StackPanel>
                        <!-- Header -->
                        <Grid Margin='0,0,0,10'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='Auto'/>
                            </Grid.ColumnDefinitions>
                            <TextBlock Grid.Column='0'
                                       Text='Densidade de Tags'
                                       FontSize='11.5' FontWeight='SemiBold'
                                       Foreground='#3D2E6B'/>
                            <Border Grid.Column='1'
                                    Background='#5B3FA0' CornerRadius='10'
                                    Padding='8,2'>
                                <TextBlock Name='lblPoluicaoValor'
                                           Text='50%' FontSize='10.5'
                                           FontWeight='Bold' Foreground='White'
                                           HorizontalAlignment='Center'/>
                            </Border>
                        </Grid>

                        <!-- Slider com track customizado -->
                        <Slider Name='sliderPoluicao'
                                Minimum='0' Maximum='100'
                                Value='50' IsSnapToTickEnabled='True'
                                TickFrequency='5' SmallChange='5' LargeChange='10'
                                Height='22'>
                            <Slider.Resources>
                                <Style TargetType='Thumb'>
                                    <Setter Property='Width' Value='18'/>
                                    <Setter Property='Height' Value='18'/>
                                    <Setter Property='Template'>
                                        <Setter.Value>
                                            <ControlTemplate TargetType='Thumb'>
                                                <Grid>
                                                    <!-- Sombra -->
                                                    <Ellipse Width='18' Height='18'
                                                             Fill='#20000000' Margin='0,1,0,-1'/>
                                                    <!-- Circulo externo -->
                                                    <Ellipse Width='18' Height='18'
                                                             Fill='White'
                                                             Stroke='#5B3FA0'
                                                             StrokeThickness='2.5'/>
                                                    <!-- Ponto central -->
                                                    <Ellipse Width='6' Height='6'
                                                             Fill='#5B3FA0'
                                                             HorizontalAlignment='Center'
                                                             VerticalAlignment='Center'/>
                                                </Grid>
                                            </ControlTemplate>
                                        </Setter.Value>
                                    </Setter>
                                </Style>
                            </Slider.Resources>
                            <Slider.Template>
                                <ControlTemplate TargetType='Slider'>
                                    <Grid VerticalAlignment='Center'>
                                        <!-- Track background (gradiente) -->
                                        <Border Height='6' CornerRadius='3'
                                                VerticalAlignment='Center'>
                                            <Border.Background>
                                                <LinearGradientBrush StartPoint='0,0.5' EndPoint='1,0.5'>
                                                    <GradientStop Color='#4CAF50' Offset='0'/>
                                                    <GradientStop Color='#8BC34A' Offset='0.25'/>
                                                    <GradientStop Color='#FFC107' Offset='0.5'/>
                                                    <GradientStop Color='#FF9800' Offset='0.75'/>
                                                    <GradientStop Color='#E53935' Offset='1'/>
                                                </LinearGradientBrush>
                                            </Border.Background>
                                            <Border CornerRadius='3'
                                                    Background='#30FFFFFF'/>
                                        </Border>
                                        <!-- Track real (invisivel, para o slider funcionar) -->
                                        <Track x:Name='PART_Track'>
                                            <Track.Thumb>
                                                <Thumb/>
                                            </Track.Thumb>
                                        </Track>
                                    </Grid>
                                </ControlTemplate>
                            </Slider.Template>
                        </Slider>

                        <!-- Labels inferiores -->
                        <Grid Margin='2,6,2,0'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' Orientation='Horizontal'
                                        HorizontalAlignment='Left'>
                                <Ellipse Width='6' Height='6' Fill='#4CAF50'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Limpo' FontSize='9.5'
                                           Foreground='#558B2F'/>
                            </StackPanel>
                            <StackPanel Grid.Column='1' Orientation='Horizontal'
                                        HorizontalAlignment='Center'>
                                <Ellipse Width='6' Height='6' Fill='#FFC107'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Equilibrado' FontSize='9.5'
                                           Foreground='#F57F17'/>
                            </StackPanel>
                            <StackPanel Grid.Column='2' Orientation='Horizontal'
                                        HorizontalAlignment='Right'>
                                <Ellipse Width='6' Height='6' Fill='#E53935'
                                         VerticalAlignment='Center' Margin='0,0,4,0'/>
                                <TextBlock Text='Detalhado' FontSize='9.5'
                                           Foreground='#C62828'/>
                            </StackPanel>
                        </Grid>
                    </StackPanel>
                </Border>
            </Border>

            <Border Grid.Row='4' Background='#EEF2FF'
                    BorderBrush='#C0C8DC' BorderThickness='0,1,0,0' Padding='8,8'>
                <TextBlock Name='lblInfo' Text='Nenhuma família selecionada.'
                           FontSize='11' Foreground='#666' TextWrapping='Wrap'/>
            </Border>
        </Grid>
    </Border>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 1 — PREVIEW + CRITERIOS + MAPEAMENTO
    ═══════════════════════════════════════════════════ -->
    <Grid Grid.Column='2'>
        <Grid.RowDefinitions>
            <RowDefinition Height='200'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='Auto' MinHeight='150' MaxHeight='260'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- PREVIEW DA TAG -->
        <Border Grid.Row='0' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='10'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Preview da Tag Selecionada'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>

                <Grid Grid.Row='2'>
                    <TextBlock Name='lblPreviewVazio'
                               Text='Selecione uma família para visualizar a tag.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <Border Name='panelPreviewTag' Visibility='Collapsed'
                            Background='Transparent'>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='140'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' VerticalAlignment='Center' Margin='4,0,12,0'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='13' FontWeight='Bold' Foreground='#1E3A6A'
                                           TextWrapping='Wrap' Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponiveis: --'
                                           FontSize='10' Foreground='#888' Margin='0,0,0,12'/>
                                <TextBlock Text='Visualizar tipo:' FontSize='10'
                                           Foreground='#666' Margin='0,0,0,4'/>
                                <ComboBox Name='cmbPreviewTipo' FontSize='11'
                                          Height='26' Margin='0,0,0,8'/>
                                <Button Name='btnEditarFamilia' Content='Editar Família'
                                        Style='{StaticResource BtnAzul}' FontSize='10'
                                        Padding='8,4' HorizontalAlignment='Left'/>
                            </StackPanel>
                            <Image Name='imgPreview' Grid.Column='1' Stretch='Uniform'
                                   HorizontalAlignment='Center' VerticalAlignment='Center'
                                   RenderOptions.BitmapScalingMode='HighQuality' Margin='4'/>
                        </Grid>
                    </Border>
                </Grid>
            </Grid>
        </Border>

        <!-- CRITERIOS (CONDICOES DE TAG) -->
        <Border Grid.Row='2' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <Grid Grid.Row='0' Margin='14,14,14,10'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>
                    <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                        <TextBlock Text='&#xE115;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                                   Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                        <TextBlock Text='Condicoes de Tag'
                                   Foreground='#0F1B3D' FontWeight='SemiBold'
                                   FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                    </StackPanel>
                    <Button Name='btnAdicionarCondicao' Grid.Column='1'
                            Style='{StaticResource BtnPillOutline}' FontSize='10' Padding='8,4'>
                        <StackPanel Orientation='Horizontal'>
                            <TextBlock Text='&#xECC8;' FontFamily='Segoe MDL2 Assets' FontSize='10' Margin='0,0,4,0'/>
                            <TextBlock Text='Adicionar'/>
                        </StackPanel>
                    </Button>
                </Grid>

                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto'>
                    <StackPanel Name='stackCondicoes' Margin='14,8,14,8'/>
                </ScrollViewer>
            </Grid>
        </Border>

        <!-- MAPEAMENTO DE DISCIPLINAS -->
        <Border Grid.Row='4' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='12'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='12'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE8AB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Name='lblMapeamentoHeader' Text='Mapeamento de Disciplinas'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>

                <StackPanel Grid.Row='2'>
                    <TextBlock Text='Sistema de Organização' FontFamily='Segoe UI' FontSize='11'
                               Foreground='#6B7280' Margin='0,0,0,6'/>
                    <Border Background='#F5F7FB' BorderBrush='#E5E8F0' BorderThickness='1'
                            CornerRadius='12' Padding='4'>
                        <Grid Name='gridToggleOrganizacao'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='*'/>
                            </Grid.ColumnDefinitions>
                            <Border Name='btnOrgSistema' Grid.Column='0'
                                    Background='#1E50A0' Cursor='Hand'
                                    CornerRadius='8' Padding='0,9'>
                                <TextBlock Text='Por Tipo de Sistema' FontFamily='Segoe UI' FontSize='11.5'
                                           FontWeight='SemiBold' Foreground='White'
                                           HorizontalAlignment='Center'/>
                            </Border>
                            <Border Name='btnOrgFamilia' Grid.Column='1'
                                    Background='Transparent' Cursor='Hand'
                                    CornerRadius='8' Padding='0,9'>
                                <TextBlock Text='Por Família de Tubulação' FontFamily='Segoe UI' FontSize='11.5'
                                           FontWeight='SemiBold' Foreground='#6B7280'
                                           HorizontalAlignment='Center'/>
                            </Border>
                        </Grid>
                    </Border>
                </StackPanel>

                <Grid Grid.Row='4'>
                    <TextBlock Name='lblMapeamentoVazio'
                               Text='Selecione uma família para mapear os tipos por disciplina.'
                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <ScrollViewer Name='panelMapeamento' Visibility='Collapsed'
                                  VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>
                        <StackPanel Name='stackMapeamento'/>
                    </ScrollViewer>
                </Grid>
            </Grid>
        </Border>
    </Grid>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 2 — METODO DE DETALHAMENTO
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='4' Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
            </Grid.RowDefinitions>

            <Border Grid.Row='0' Background='White'
                    CornerRadius='10,10,0,0' Padding='18,14'>
                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Método de Detalhamento'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
            </Border>

            <Border Grid.Row='1' Background='White' BorderBrush='#E5E8F0'
                    BorderThickness='0,0,0,1' Padding='14,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>

                    <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Planta Baixa' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='SemiBold' Foreground='#1E50A0' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Corte' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Elevação' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>

                    <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,14'>
                        <TextBlock Text='Vista 3D' FontFamily='Segoe UI' FontSize='12.5'
                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>
            </Border>

            <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto' Padding='14,12'>
                <Grid>
                    <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>
                    <StackPanel Name='stackCorte' Visibility='Collapsed'/>
                    <StackPanel Name='stackElevacao' Visibility='Collapsed'/>
                    <StackPanel Name='stackVista3D' Visibility='Collapsed'/>
                </Grid>
            </ScrollViewer>
        </Grid>
    </Border>
</Grid>");

            // The XAML is parsed at runtime, so markup errors surface here as exceptions rather
            // than at build time. The result is cast to UIElement and kept as the page root.
            _root = (UIElement)XamlReader.Load(XmlReader.Create(new System.IO.StringReader(xmlStr)));
            // The outermost element of the string is a Grid, so this cast yields it. raiz is the
            // element that every named lookup below searches from.
            var raiz = _root as System.Windows.Controls.Grid;
            _lstFamilias = _FindName<ListBox>(raiz, "lstFamilias");
            _lblInfo           = _FindName<TextBlock>(raiz, "lblInfo");
            // lblPreviewVazio and panelPreviewTag sit in the same Grid cell: one is placeholder
            // text and the other is the content panel, which starts collapsed.
            _lblPreviewVazio   = _FindName<TextBlock>(raiz, "lblPreviewVazio");
            _panelPreviewTag   = _FindName<Border>(raiz, "panelPreviewTag");
            _imgPreview        = _FindName<Image>(raiz, "imgPreview");
            _lblTagNome        = _FindName<TextBlock>(raiz, "lblTagNome");
            _lblTagTipo        = _FindName<TextBlock>(raiz, "lblTagTipo");
            // cmbPreviewTipo is found here, but its SelectionChanged handler is attached only
            // later, after the button wiring.
            _cmbPreviewTipo    = _FindName<ComboBox>(raiz, "cmbPreviewTipo");

            // These are the mapping header, the empty-state text, the collapsed scroll panel and
            // the two organization toggles. The toggles are Borders, so they get mouse handlers
            // instead of Click.
            _lblMapeamentoVazio  = _FindName<TextBlock>(raiz, "lblMapeamentoVazio");
            _lblMapeamentoHeader = _FindName<TextBlock>(raiz, "lblMapeamentoHeader");
            _panelMapeamento   = _FindName<System.Windows.Controls.ScrollViewer>(raiz, "panelMapeamento");
            _btnOrgSistema     = _FindName<Border>(raiz, "btnOrgSistema");
            _btnOrgFamilia     = _FindName<Border>(raiz, "btnOrgFamilia");

            // In the markup the slider runs from 0 to 100 with ticks every 5, snapping on and a
            // starting value of 50, which the restored value replaces below.
            _sliderPoluicao    = _FindName<Slider>(raiz, "sliderPoluicao");
            _lblPoluicaoValor  = _FindName<TextBlock>(raiz, "lblPoluicaoValor");
            // The badge has no name in the markup. It is reached as the label's Parent, which is
            // the Border that directly wraps lblPoluicaoValor. If the label is moved into any
            // other container, this as-cast gives null.
            _badgePoluicao     = (_lblPoluicaoValor?.Parent) as Border;

            // 1. Restaura estado SALVO primeiro (pra nao sobrescrever)
            _CarregarPoluicao();

            // 2. Atualiza visuais com valor restaurado
            if (_sliderPoluicao != null)
            {
                // The restored value is pushed into the slider before ValueChanged is attached, so
                // this assignment does not run the handler, and the badge is refreshed explicitly
                // on the next line. RangeBase coerces Value into 0–100, so an out-of-range
                // restored number is shown clamped, while _poluicaoVisual keeps that number until
                // the thumb moves.
                _sliderPoluicao.Value = _poluicaoVisual;
                _AtualizarBadgePoluicao();
                _sliderPoluicao.ValueChanged += (s, e) =>
                {
                    // Math.Round uses midpoint-to-even by default, and the result is then cast to
                    // int. A dragged value snaps to a multiple of 5, so 45.0 gives 45. A
                    // non-snapped 62.5 set from code would give 62, and 63.5 would give 64.
                    _poluicaoVisual = (int)Math.Round(_sliderPoluicao.Value);
                    _AtualizarBadgePoluicao();
                };
            }

            // Garante CornerRadius nos toggles
            if (_btnOrgSistema != null) _btnOrgSistema.CornerRadius = new CornerRadius(8);
            if (_btnOrgFamilia != null) _btnOrgFamilia.CornerRadius = new CornerRadius(8);

            // _SetOrganizacao gets true from the 'Por Tipo de Sistema' border and false from the
            // 'Por Família de Tubulação' border. A left mouse press on either Border triggers it,
            // since Borders have no Click event.
            if (_btnOrgSistema != null)
                _btnOrgSistema.MouseLeftButtonDown += (s, e) => _SetOrganizacao(true);
            if (_btnOrgFamilia != null)
                _btnOrgFamilia.MouseLeftButtonDown += (s, e) => _SetOrganizacao(false);

            // These are the four tab borders and their four content stacks. The stacks must be
            // found here, before _PreencherCardsMetodo fills them on the next lines.
            _btnPlantaBaixa    = _FindName<Border>(raiz, "btnPlantaBaixa");
            _btnCorte          = _FindName<Border>(raiz, "btnCorte");
            _btnElevacao       = _FindName<Border>(raiz, "btnElevacao");
            _btnVista3D        = _FindName<Border>(raiz, "btnVista3D");
            _stackPlantaBaixa  = _FindName<StackPanel>(raiz, "stackPlantaBaixa");
            _stackCorte        = _FindName<StackPanel>(raiz, "stackCorte");
            _stackElevacao     = _FindName<StackPanel>(raiz, "stackElevacao");
            _stackVista3D      = _FindName<StackPanel>(raiz, "stackVista3D");

            // Each stack is filled once at build time with its own key. The plan stack is filled
            // with "Planta", while its tab handler below passes "PlantaBaixa" to _TrocarMetodo, so
            // the two calls use separate key sets.
            _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(_stackCorte, "Corte");
            _PreencherCardsMetodo(_stackElevacao, "Elevacao");
            _PreencherCardsMetodo(_stackVista3D, "Vista3D");

            // Each tab passes a fixed key to _TrocarMetodo on a left mouse press. The four stacks
            // overlap in one Grid cell, and only stackPlantaBaixa is visible at load.
            if (_btnPlantaBaixa != null)
                _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo("PlantaBaixa");
            if (_btnCorte != null)
                _btnCorte.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Corte");
            if (_btnElevacao != null)
                _btnElevacao.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Elevacao");
            if (_btnVista3D != null)
                _btnVista3D.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Vista3D");

            // Botões CRUD
            var btnImportar = _FindName<Button>(raiz, "btnImportarFamilia");
            // These buttons are kept as locals because they are needed only to attach handlers,
            // and each one is checked for null before wiring.
            var btnCopiar   = _FindName<Button>(raiz, "btnCopiarFamilia");
            var btnRenomear = _FindName<Button>(raiz, "btnRenomearFamilia");
            var btnExcluir  = _FindName<Button>(raiz, "btnExcluirFamilia");
            // btnEditarFamilia lives inside the collapsed preview panel. The lookup still finds
            // it, because named elements are registered in the name scope whether or not they are
            // visible.
            var btnEditar   = _FindName<Button>(raiz, "btnEditarFamilia");

            // _familias is passed by ref together with the ListBox, so an action can replace the
            // page's family collection and repopulate the list. Import is the only one of these
            // five buttons whose action does not take _famSelecionada.
            if (btnImportar != null)
                btnImportar.Click += (s, e) => ImportarFamiliaAction.Execute(_doc, _window, ref _familias, _lstFamilias, CATEGORIA_ALVO);
            // Copy and rename read _famSelecionada when clicked, not when wired, because the
            // lambda reads the field through the page instance. With nothing selected, they
            // receive null.
            if (btnCopiar != null)
                btnCopiar.Click += (s, e) => CopiarFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_ALVO);
            if (btnRenomear != null)
                btnRenomear.Click += (s, e) => RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_ALVO);
            if (btnExcluir != null)
                btnExcluir.Click += (s, e) =>
                {
                    // Unlike the other family actions, delete takes no window argument.
                    ExcluirFamiliaAction.Execute(_doc, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_ALVO);
                    // The selection is cleared whether or not the action removed anything. Mapping
                    // and preview are then rebuilt from that null selection.
                    _famSelecionada = null;
                    // Mapping is refreshed before the preview, the same order the list's selection
                    // handler uses.
                    _RefreshMapeamento(); _RefreshPrevia();
                };
            if (btnEditar != null)
                btnEditar.Click += (s, e) => {
                    // The current preview image is kept before editing so that the check after the
                    // action can put it back.
                    var imagemAntiga = _imgPreview?.Source;
                    // The two ref fields let the action store the opened family document and its
                    // preview view on the page, and the list's selection handler later hands the
                    // same fields to FecharFamiliaAberta. The first callback passes cmbPreviewTipo
                    // and lblTagTipo to AtualizarDadosFamiliaAction, and the second rebuilds the
                    // preview.
                    EditarFamiliaAction.Execute(
                        _doc, _window, _famSelecionada,
                        ref _familyDocAberto, ref _viewPreviewAberta,
                        () => AtualizarDadosFamiliaAction.Execute(_doc, _famSelecionada, _cmbPreviewTipo, _lblTagTipo),
                        () => { _RefreshPrevia(); });
                    // Se nova view nao gerou imagem, restaurar a anterior (nao limpar)
                    if (_imgPreview != null && _imgPreview.Source == null && imagemAntiga != null)
                        _imgPreview.Source = imagemAntiga;
                };

            // Changing the previewed type is handled by _OnPreviewTipoChanged.
            if (_cmbPreviewTipo != null)
                _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            // The mapping stack is found and the discipline combos are built before the list is
            // filled and before the selection handler is attached. Because of that order, every
            // run of the handler's ColetarMapeamentoAction call comes after
            // _ConstruirCombosMapeamento.
            _stackMapeamento   = _FindName<StackPanel>(raiz, "stackMapeamento");
            _ConstruirCombosMapeamento();

            // The list is filled before SelectionChanged has a handler, so any selection made
            // while filling does not run the handler below.
            _PreencherListaFamilias();

            // The handler's steps, in order, are: close any open family document, resolve the new
            // family, possibly clear the saved default type, refresh the panels, and publish the
            // result.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // FecharFamiliaAberta receives the same ref fields that EditarFamiliaAction fills.
                // It is called on every selection change, including a change to no selection.
                EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
                // A SelectedIndex of -1 means nothing is selected and gives null; otherwise the
                // item's ToString text becomes the lookup key.
                var nomeSel = _lstFamilias.SelectedIndex >= 0 ? _lstFamilias.SelectedItem?.ToString() : null;
                // The previous name is taken before _famSelecionada is overwritten, so the check
                // below can tell a real switch from a first selection.
                var nomeAnterior = _famSelecionada?.Nome;
                // The lookup compares that text with each family's Nome, so list items must show
                // exactly the family name. With duplicate names the first match wins, and no match
                // gives null.
                _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                    ? System.Linq.Enumerable.FirstOrDefault(_familias, f => f.Nome == nomeSel)
                    : null;

                // Limpa tagPadrao ao trocar de familia
                if (_famSelecionada != null && nomeAnterior != null && nomeAnterior != _famSelecionada.Nome)
                {
                    // The saved type is cleared only when both names exist and differ. Going from
                    // A to B clears it in the field and in storage. Going from nothing to A, from
                    // A to nothing, or reselecting A keeps it.
                    _tipoSalvoCfg = "";
                    _SalvarTipoPadrao("");
                }

                // Both refreshes run after _famSelecionada is reassigned, so they see the new
                // family or null.
                _RefreshMapeamento();
                _RefreshPrevia();

    // FamiliaSelecionada receives the name or null. TiposPorDisciplina is read from DISCIPLINAS
    // and _cmbDisc after _RefreshMapeamento, so it reflects the combos as that refresh left them;
    // when no family is selected it is null.
    FamiliaSelecionada = _famSelecionada?.Nome;
                TiposPorDisciplina = _famSelecionada != null
                    ? ColetarMapeamentoAction.Execute(DISCIPLINAS, _cmbDisc)
                    : null;
            };

            // _AplicarFamiliaSalva runs after the selection handler is attached, so if it changes
            // the selection, the change goes through the handler. _AplicarDisciplinasSalvas is
            // queued with BeginInvoke at default priority instead of being called directly. It
            // therefore runs after _Build returns and after the handler's synchronous refresh, so
            // the saved disciplines are applied after that rebuild rather than before it.
            _AplicarFamiliaSalva();
            ((DispatcherObject)_lstFamilias).Dispatcher.BeginInvoke((Action)(() => _AplicarDisciplinasSalvas()), Array.Empty<object>());

            // The conditions stack is found late and rendered from the current contents of
            // _condicoes, and the add button below extends that same list.
            _stackCondicoes    = _FindName<StackPanel>(raiz, "stackCondicoes");
            _RefreshCondicoes();

            var btnAdd = _FindName<Button>(raiz, "btnAdicionarCondicao");
            if (btnAdd != null)
                btnAdd.Click += (s, e) =>
                {
                    // The dialog is opened with null because no existing condition is passed. A
                    // null result adds nothing. Otherwise the condition is appended with no
                    // duplicate check, and the whole list is redrawn.
                    var c = _AbrirDialogCondicao(null);
                    if (c != null) { _condicoes.Add(c); _RefreshCondicoes(); }
                };
        }
    }
}
