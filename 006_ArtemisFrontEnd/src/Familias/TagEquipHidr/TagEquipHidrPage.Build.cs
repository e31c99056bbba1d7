/*
 * Builds the whole page at runtime from a single XAML string. The string is recoloured for the
 * current light or dark theme, parsed with XamlReader, and then searched by name so its controls
 * can be stored in the partial class's fields and given event handlers. The markup is loaded
 * without a code-behind class, so no fields are generated for its names; every control the rest of
 * the class touches must be captured here by name. Most handlers read shared fields such as
 * _famSelecionada, _familias, _doc and _window when they fire, not when they are attached. The
 * method ends by filling the family list, then hooking list selection, then restoring the saved
 * family and discipline choices, in that order.
 */
using System;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Artemis.FrontEnd.Familias;
using Artemis.FrontEnd.Familias.TagPeca;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagEquipHidr
{
    /// <summary>
    /// Monta a UI XAML e conecta os eventos em runtime.
    /// </summary>
    public partial class TagEquipHidrPage : ITagPage
    {
        /// <summary>
        /// Must run before any method that uses the captured fields (_lstFamilias, _imgPreview,
        /// _cmbPreviewTipo and the rest), because they stay unset until the lookups below. It also
        /// reads _doc, _window, _filtrosEquipHidr and _excecoesLidas, so those need their values
        /// before the call. A second call would parse a new tree and overwrite every captured
        /// reference, while the earlier handlers stay attached to the old controls.
        /// </summary>
        private void _Build()
        {
            // (28/09) XAML clonado do TagPeca (4 colunas + painel lateral + previews +
            // Mapeamento + Condicoes), com o termo Peca->Equipamento Hidrahulico e DISCIPLINAS.
            bool _escuro = ArtemisTheme.IsEscuro;
            // Each dark value replaces one fixed literal in the markup below. In the light theme
            // each pick equals the literal it replaces, so the Replace chain after the markup
            // changes nothing. For example, with IsEscuro true every '#1E50A0' in the markup
            // becomes '#6FB3FF'.
            string _azul = _escuro ? "#6FB3FF" : "#1E50A0";
            // TextoTituloHex, NavTextoHex and BordaHex come from ArtemisTheme, so the dark-theme
            // colours follow that class, while the light-theme values are the markup's own
            // literals.
            string _tituloC = _escuro ? ArtemisTheme.TextoTituloHex : "#0F1B3D";
            string _muted = _escuro ? ArtemisTheme.NavTextoHex : "#6B7280";
            string _borda = _escuro ? ArtemisTheme.BordaHex : "#E5E8F0";

            // Attributes use single quotes, so the verbatim string needs no doubled double quotes.
            // ArtemisStyles.ResourcesXaml is spliced into the root Grid's Resources because the
            // buttons below use StaticResource BtnPillPrimary and BtnPillOutline. Those resolve
            // only against resources defined in an ancestor, and without them loading throws.
            // Every Name value is a key that _FindName uses later, so renaming one here means
            // changing the matching lookup string. The root columns are a fixed 300-pixel family
            // column, two 8-pixel gutters, and two star columns that split the remaining width
            // equally.
            string xaml = @"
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

    <!-- COLUNA 0 — FAMILIAS -->
    <Border Grid.Column='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8' VerticalAlignment='Center'>
                <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <TextBlock Text='Famílias de Anotação'
                           Foreground='#0F1B3D' FontWeight='SemiBold'
                           FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
            </StackPanel>

            <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

            <Border Grid.Row='2' Margin='10,8,10,4' Background='White'
                    BorderBrush='#C0C8DC' BorderThickness='1' CornerRadius='6'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.Column='0' Text='&#xE721;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                               Foreground='#6B7280' VerticalAlignment='Center' Margin='8,0,6,0'/>
                    <TextBox Name='txtBuscarFamilia' Grid.Column='1' Text='Buscar família...'
                             Foreground='#6B7280' FontSize='11' BorderThickness='0'
                             Background='Transparent' VerticalAlignment='Center' Padding='0,6,8,6'/>
                </Grid>
            </Border>

            <ListBox Name='lstFamilias' Grid.Row='3' BorderThickness='0'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>

            <Border Grid.Row='4' Height='1' Background='#E5E8F0'/>

            <Border Grid.Row='5' Background='Transparent' Margin='10,8,10,6' Padding='0'>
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

            <Border Grid.Row='7' BorderBrush='#E5E8F0' BorderThickness='0,1,0,0' Padding='12,8,12,10'>
                <TextBlock Name='lblInfo' Text='Nenhuma família selecionada.'
                           FontSize='11' Foreground='#6B7280' TextWrapping='Wrap'/>
            </Border>
        </Grid>
    </Border>

    <!-- COLUNA 1 — PREVIEW + MAPEAMENTO -->
    <Grid Grid.Column='2'>
        <Grid.RowDefinitions>
            <RowDefinition Height='200'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- Preview -->
        <Border Grid.Row='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='Auto'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Preview da Tag Selecionada'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <Grid Grid.Row='2'>
                    <TextBlock Name='lblPreviewVazio' Text='Selecione uma família para visualizar a tag.'
                               FontSize='12' Foreground='#AAA'
                               HorizontalAlignment='Center' VerticalAlignment='Center'/>
                    <Border Name='panelPreviewTag' Visibility='Collapsed' Margin='12,8'>
                        <Grid>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='140'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Grid.Column='0' VerticalAlignment='Center' Margin='4,0,12,0'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='14' FontWeight='SemiBold' Foreground='#1E50A0'
                                           TextWrapping='Wrap' Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponiveis: --'
                                           FontSize='11' Foreground='#6B7280' Margin='0,0,0,10'/>
                                <TextBlock Text='Visualizar tipo:' FontSize='10'
                                           Foreground='#6B7280' Margin='0,0,0,4'/>
                                <ComboBox Name='cmbPreviewTipo' FontSize='11' Height='26'/>
                            </StackPanel>
                            <Image Name='imgPreview' Grid.Column='1' Stretch='Uniform'
                                   HorizontalAlignment='Center' VerticalAlignment='Center'
                                   RenderOptions.BitmapScalingMode='HighQuality' Margin='4'/>
                        </Grid>
                    </Border>
                </Grid>

                <Border Grid.Row='3' BorderBrush='#E5E8F0' BorderThickness='0,1,0,0' Padding='12,8,12,10'>
                    <Button Name='btnEditarFamilia' Style='{StaticResource BtnPillOutline}'
                            HorizontalAlignment='Left' Padding='10,5'>
                        <StackPanel Orientation='Horizontal'>
                            <TextBlock Text='&#xE70F;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                                       VerticalAlignment='Center' Margin='0,0,6,0'/>
                            <TextBlock Text='Editar Família' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Button>
                </Border>
            </Grid>
        </Border>

        <!-- Mapeamento + Condicoes (com tabs) -->
        <Border Grid.Row='2' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <!-- Tabs -->
                <Grid Grid.Row='0' Margin='8,8,8,0'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <Border Grid.Column='0' Name='tabBtnMapeamento' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,8'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#xE8AB;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                                       Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,6,0'/>
                            <TextBlock Text='Mapeamento de Disciplinas' FontSize='11' FontWeight='SemiBold'
                                       Foreground='#1E50A0' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Border>
                    <Border Grid.Column='1' Name='tabBtnCondicoes' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#xE115;' FontFamily='Segoe MDL2 Assets' FontSize='12'
                                       Foreground='#6B7280' VerticalAlignment='Center' Margin='0,0,6,0'/>
                            <TextBlock Text='Condicoes de Tag' FontSize='11' FontWeight='SemiBold'
                                       Foreground='#6B7280' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Border>
                </Grid>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <!-- Linha 2 reservada (header agora dentro de panelCondicoes) -->
                <Grid Grid.Row='2' Name='headerCondicoes' Visibility='Collapsed'/>

                <!-- Conteudo Mapeamento -->
                <Grid Grid.Row='3' Name='panelMapeamentoSub'>
                    <Grid>
                        <Grid.RowDefinitions>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='*'/>
                        </Grid.RowDefinitions>
                        <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,8,12,4'>
                            <TextBlock Name='lblMapeamentoHeader' Text='Mapeamento de Disciplinas'
                                       FontSize='12' FontWeight='SemiBold' Foreground='#0F1B3D' VerticalAlignment='Center'/>
                        </StackPanel>
                        <Border Grid.Row='1' Padding='10,4,10,4'>
                            <StackPanel>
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
                        </Border>
                        <Grid Grid.Row='2'>
                            <TextBlock Name='lblMapeamentoVazio'
                                       Text='Selecione uma família para mapear os tipos por disciplina.'
                                       FontSize='12' Foreground='#AAA'
                                       HorizontalAlignment='Center' VerticalAlignment='Center'/>
                            <ScrollViewer Name='panelMapeamento' Visibility='Collapsed'
                                          VerticalScrollBarVisibility='Auto' Padding='10,8'>
                                <StackPanel Name='stackMapeamento'/>
                            </ScrollViewer>
                        </Grid>
                    </Grid>
                </Grid>

                <!-- Conteudo Condicoes (visual identico ao TagPeca) -->
                <Border Grid.Row='3' Name='panelCondicoes' Visibility='Collapsed'
                        Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'
                        Margin='8,4,8,8'>
                    <Grid>
                        <Grid.RowDefinitions>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='Auto'/>
                            <RowDefinition Height='*'/>
                        </Grid.RowDefinitions>

                        <Grid Grid.Row='0' Margin='12,12,12,8'>
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='Auto'/>
                            </Grid.ColumnDefinitions>
                            <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
                                <TextBlock Text='&#xE115;' FontFamily='Segoe MDL2 Assets' FontSize='14'
                                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                                <TextBlock Text='Condicoes de Tag' FontSize='13' FontWeight='SemiBold'
                                           Foreground='#0F1B3D' VerticalAlignment='Center'/>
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
                            <StackPanel Name='stackCondicoes' Margin='8,6'/>
                        </ScrollViewer>
                    </Grid>
                </Border>
            </Grid>
        </Border>
    </Grid>

    <!-- COLUNA 2 — FILTROS + METODO DE DETALHAMENTO -->
    <Grid Grid.Column='4'>
        <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- Filtros de Elementos -->
        <Border Grid.Row='0' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8'>
                    <TextBlock Text='&#xE71C;' FontFamily='Segoe MDL2 Assets' FontSize='14'
                               Foreground='#D96000' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Filtros de Elementos' FontSize='13' FontWeight='SemiBold'
                               Foreground='#0F1B3D' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <!-- (28/09) as EXCECOES (PainelExcecoes, montado em codigo) no lugar da caixa de
                     palavras; MaxHeight: a lista rola em vez de empurrar o cartao do Metodo -->
                <Border Name='hostExcecoes' Grid.Row='2' Margin='12,10,12,12' MaxHeight='260'/>
            </Grid>
        </Border>

        <!-- Metodo de Detalhamento -->
        <Border Grid.Row='2' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>

                <StackPanel Grid.Row='0' Orientation='Horizontal' Margin='12,12,12,8' VerticalAlignment='Center'>
                    <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                    <TextBlock Text='Metodo de Detalhamento'
                               Foreground='#0F1B3D' FontWeight='SemiBold'
                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
                </StackPanel>
                <Border Grid.Row='1' Height='1' Background='#E5E8F0'/>

                <Grid Grid.Row='2'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'
                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Planta' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#1E50A0' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Corte' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Elevacao' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                    <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'
                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'
                            Padding='0,8' Margin='2,4,2,0'>
                        <TextBlock Text='Vista 3D' FontSize='10' FontWeight='SemiBold'
                                   Foreground='#6B7280' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>

                <ScrollViewer Grid.Row='3' VerticalScrollBarVisibility='Auto' Padding='12,8'>
                    <Grid>
                        <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>
                        <StackPanel Name='stackCorte' Visibility='Collapsed'/>
                        <StackPanel Name='stackElevacao' Visibility='Collapsed'/>
                        <StackPanel Name='stackVista3D' Visibility='Collapsed'/>
                    </Grid>
                </ScrollViewer>
            </Grid>
        </Border>
    </Grid>
</Grid>";

            // Plain, case-sensitive text substitution over the whole markup, including the spliced
            // ResourcesXaml. Only colours written exactly as these four literals follow the theme;
            // every other hex literal in the markup stays as written. In the light theme the four
            // calls map each literal to itself.
            xaml = xaml
                .Replace("#1E50A0", _azul)
                .Replace("#0F1B3D", _tituloC)
                .Replace("#6B7280", _muted)
                .Replace("#E5E8F0", _borda);

            // The recoloured markup passes through ArtemisStyles.AplicarTema and is then read via
            // an XmlReader. XamlReader.Load throws on malformed XAML or an unresolved static
            // resource, so a bad edit to the string above surfaces here at runtime, not at compile
            // time.
            var reader = XmlReader.Create(new System.IO.StringReader(ArtemisStyles.AplicarTema(xaml)));
            // The cast succeeds because the markup's root element is a Grid; _root keeps the whole
            // parsed tree.
            _root = (UIElement)XamlReader.Load(reader);

            // The 'as' cast gives null only if the root stops being a Grid. Every lookup below
            // searches from this grid.
            var grid = _root as Grid;

            // Captura referencias nomeadas
            _lstFamilias = _FindName<ListBox>(grid, "lstFamilias");
            // Each field captured here is read later by the refresh and action methods of the
            // class. The lookup strings must match the Name attributes in the markup exactly, case
            // included.
            _lblInfo = _FindName<TextBlock>(grid, "lblInfo");
            _lblPreviewVazio = _FindName<TextBlock>(grid, "lblPreviewVazio");
            // lblPreviewVazio and panelPreviewTag share one grid cell. The markup starts the panel
            // Collapsed, so only the empty-state text shows until something makes the panel
            // visible.
            _panelPreviewTag = _FindName<Border>(grid, "panelPreviewTag");
            _imgPreview = _FindName<Image>(grid, "imgPreview");
            _lblTagNome = _FindName<TextBlock>(grid, "lblTagNome");
            _lblTagTipo = _FindName<TextBlock>(grid, "lblTagTipo");
            // _cmbPreviewTipo is handed to AtualizarDadosFamiliaAction in the edit handler and
            // watched by _OnPreviewTipoChanged, so it must be captured before both.
            _cmbPreviewTipo = _FindName<ComboBox>(grid, "cmbPreviewTipo");
            _lblMapeamentoVazio = _FindName<TextBlock>(grid, "lblMapeamentoVazio");
            _lblMapeamentoHeader = _FindName<TextBlock>(grid, "lblMapeamentoHeader");
            // Like the preview, the mapping ScrollViewer starts Collapsed behind
            // lblMapeamentoVazio in the same cell.
            _panelMapeamento = _FindName<ScrollViewer>(grid, "panelMapeamento");
            // btnOrgSistema and btnOrgFamilia are Borders, not Buttons, so below they get
            // MouseLeftButtonDown handlers instead of Click.
            _btnOrgSistema = _FindName<Border>(grid, "btnOrgSistema");
            _btnOrgFamilia = _FindName<Border>(grid, "btnOrgFamilia");

            // ── Barra de busca (mesmo estilo do TagPeca) ──
            _txtBusca = _FindName<System.Windows.Controls.TextBox>(grid, "txtBuscarFamilia");
            // The placeholder behaviour and live filtering are attached only when the lookup
            // returns a text box.
            if (_txtBusca != null)
            {
                // Replaces the accented text written in the markup with an unaccented placeholder.
                // The focus and TextChanged handlers compare against or restore this exact string,
                // so all of them must stay identical. It is set before the TextChanged handler is
                // attached, so this initial text does not trigger a filter.
                _txtBusca.Text = "Buscar familia...";
                // ColorConverter.ConvertFromString returns an object, hence the Color cast.
                // IsEscuro is re-read each time a handler below sets a colour, not cached here.
                _txtBusca.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                        Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#6B7280" : "#9CA3AF"));
                // Clears the box only while it still shows the placeholder, so a real query
                // survives leaving and re-entering the box.
                _txtBusca.GotFocus += (s, e) =>
                {
                    if (_txtBusca.Text == "Buscar familia...")
                    {
                        // Setting Text to empty fires TextChanged, which calls
                        // _FiltrarListaFamilias with an empty query.
                        _txtBusca.Text = "";
                        // Typed text uses the theme's body colour in dark mode and a fixed literal
                        // in light mode, different from the placeholder colour.
                        _txtBusca.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                                Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro
                                    ? Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoHex : "#1F2937"));
                    }
                };
                // Restores the placeholder only when the box is empty, so a query like 'hidr'
                // stays visible after focus moves away.
                _txtBusca.LostFocus += (s, e) =>
                {
                    // Whitespace-only text counts as empty. For example, '   ' is replaced by the
                    // placeholder, and the TextChanged that follows maps it to an empty query, not
                    // a three-space one.
                    if (string.IsNullOrWhiteSpace(_txtBusca.Text))
                    {
                        _txtBusca.Text = "Buscar familia...";
                        _txtBusca.Foreground = new System.Windows.Media.SolidColorBrush(
                            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                                Artemis.FrontEnd.Shared.ArtemisTheme.IsEscuro ? "#6B7280" : "#9CA3AF"));
                    }
                };
                // Fires on every keystroke and also on the placeholder swaps that the focus
                // handlers make in code.
                _txtBusca.TextChanged += (s, e) =>
                {
                    // The placeholder maps to an empty query. For example, 'hidr' passes through
                    // unchanged, while 'Buscar familia...' becomes ''. A user who types exactly
                    // the placeholder text is therefore treated as searching for nothing.
                    var q = _txtBusca.Text == "Buscar familia..." ? "" : _txtBusca.Text;
                    _FiltrarListaFamilias(q);
                };
            }

            // (28/09) PainelExcecoes (chave filtro_ignorar_equiphidr_)
            var _hostExc = _FindName<System.Windows.Controls.Border>(grid, "hostExcecoes");
            // The exceptions panel is built in code and placed into the empty Border only when the
            // Border is found; otherwise _painelExcecoes keeps its previous value.
            if (_hostExc != null)
            {
                // The key prefix, CATEGORIA_ELEMENTO and _doc configure the panel. The window is
                // passed as a lambda, so the panel gets the current _window field each time it
                // calls it, not the value at build time.
                _painelExcecoes = new Artemis.FrontEnd.Familias.Siglas.PainelExcecoes(
                    "filtro_ignorar_equiphidr_", CATEGORIA_ELEMENTO, _doc,
                    () => _window, "O equipamento");
                // Exceptions already loaded into _excecoesLidas take precedence. Only when that
                // field is null are exceptions derived from the filter words in _filtrosEquipHidr.
                _painelExcecoes.Definir(_excecoesLidas ?? FiltrosIgnorar.DePalavrasSoFamilia(_filtrosEquipHidr));
                // Raiz is the panel's root element; assigning it as Child makes it the Border's
                // single content.
                _hostExc.Child = _painelExcecoes.Raiz;
            }

            // T1.5 (TagPeca: txtFiltros) — a caixa de filtros que os comandos leem
            _txtFiltros = _FindName<System.Windows.Controls.TextBox>(grid, "txtFiltros");
            if (_txtFiltros != null)
            {
                _txtFiltros.Text = _filtrosEquipHidr;
                _txtFiltros.TextChanged += (s, e) => _filtrosEquipHidr = _txtFiltros.Text;
            }

            // Ajusta CornerRadius dos cards de toggle após carregar
            if (_btnOrgSistema != null) _btnOrgSistema.CornerRadius = new System.Windows.CornerRadius(8);
            if (_btnOrgFamilia != null) _btnOrgFamilia.CornerRadius = new System.Windows.CornerRadius(8);

            // Eventos do toggle de organizacao
            if (_btnOrgSistema != null)
                _btnOrgSistema.MouseLeftButtonDown += (s, e) => _SetOrganizacao(true);
            // Passing false selects the layout labelled for the piping family, and true (just
            // above) the one labelled for the system type, matching the two options in the markup.
            if (_btnOrgFamilia != null)
                _btnOrgFamilia.MouseLeftButtonDown += (s, e) => _SetOrganizacao(false);

            // Tab headers and their content stacks are captured as pairs. The markup places all
            // four content stacks in one Grid cell with only stackPlantaBaixa visible, matching
            // the first tab's accent underline.
            _btnPlantaBaixa = _FindName<Border>(grid, "btnPlantaBaixa");
            _btnCorte = _FindName<Border>(grid, "btnCorte");
            _btnElevacao = _FindName<Border>(grid, "btnElevacao");
            _btnVista3D = _FindName<Border>(grid, "btnVista3D");
            _stackPlantaBaixa = _FindName<StackPanel>(grid, "stackPlantaBaixa");
            _stackCorte = _FindName<StackPanel>(grid, "stackCorte");
            _stackElevacao = _FindName<StackPanel>(grid, "stackElevacao");
            _stackVista3D = _FindName<StackPanel>(grid, "stackVista3D");

            // Each stack is filled once here, with its key passed to _PreencherCardsMetodo. The
            // tab handlers below only switch which stack shows, via _TrocarMetodo, which takes
            // 'PlantaBaixa' for the first tab where this call uses 'Planta'.
            _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(_stackCorte, "Corte");
            _PreencherCardsMetodo(_stackElevacao, "Elevacao");
            _PreencherCardsMetodo(_stackVista3D, "Vista3D");

            // Eventos de método (tab)
            if (_btnPlantaBaixa != null)
                _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo("PlantaBaixa");
            if (_btnCorte != null)
                _btnCorte.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Corte");
            if (_btnElevacao != null)
                _btnElevacao.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Elevacao");
            if (_btnVista3D != null)
                _btnVista3D.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Vista3D");

            // Eventos de familia
            var btnImportar = _FindName<Button>(grid, "btnImportarFamilia");
            // These buttons are kept in locals because only their Click handlers need them.
            var btnCopiar   = _FindName<Button>(grid, "btnCopiarFamilia");
            var btnRenomear = _FindName<Button>(grid, "btnRenomearFamilia");
            var btnExcluir  = _FindName<Button>(grid, "btnExcluirFamilia");
            var btnEditar   = _FindName<Button>(grid, "btnEditarFamilia");

            // _familias is passed by ref, so if the action assigns a new list the field itself is
            // updated. CATEGORIA_FILTRO is passed the same way to the import, copy, rename and
            // delete actions.
            if (btnImportar != null) btnImportar.Click += (s, e) =>
                ImportarFamiliaAction.Execute(_doc, _window, ref _familias, _lstFamilias, CATEGORIA_FILTRO);

            // _famSelecionada is read when the button is clicked, not when the handler is
            // attached. The copy therefore acts on whatever family is selected at that moment,
            // which can be null.
            if (btnCopiar != null) btnCopiar.Click += (s, e) =>
                CopiarFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);

            // Rename gets the list box and _familias by ref, so both can reflect the new name
            // without this handler touching them.
            if (btnRenomear != null) btnRenomear.Click += (s, e) =>
                RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);

            // Delete needs extra steps after the action, so its handler is a block rather than a
            // single call.
            if (btnExcluir != null) btnExcluir.Click += (s, e) =>
            {
                // Unlike the import, copy and rename actions, delete receives no window.
                ExcluirFamiliaAction.Execute(_doc, _famSelecionada, ref _familias, _lstFamilias, CATEGORIA_FILTRO);
                // Cleared after the delete, so the two refreshes that follow run as if no family
                // were selected.
                _famSelecionada = null;
                _RefreshMapeamento();
                _RefreshPrevia();
            };

            // Editing is wrapped with an image backup so the preview is guarded across the edit.
            if (btnEditar != null) btnEditar.Click += (s, e) =>
            {
                // Keeps the current preview image. If editing leaves imgPreview without a source,
                // the old image is restored below, so an edit whose refresh produces no image does
                // not blank the preview.
                var imgBackup = _imgPreview?.Source;
                // The open family document and preview view are passed by ref, so the action can
                // store them in _familyDocAberto and _viewPreviewAberta. The selection handler
                // later closes them through FecharFamiliaAberta. Both callbacks re-read
                // _famSelecionada when they are invoked.
                EditarFamiliaAction.Execute(
                    _doc, _window, _famSelecionada,
                    ref _familyDocAberto, ref _viewPreviewAberta,
                    () => AtualizarDadosFamiliaAction.Execute(_doc, _famSelecionada, _cmbPreviewTipo, _lblTagTipo),
                    () => _RefreshPrevia());
                // Restores only when all three conditions hold: the image control exists, it now
                // has no source, and there was a source before. A new image set by the refresh is
                // left alone.
                if (_imgPreview != null && _imgPreview.Source == null && imgBackup != null)
                    _imgPreview.Source = imgBackup;
            };

            // Attached after the combo is captured; every change of the previewed type goes to
            // _OnPreviewTipoChanged.
            if (_cmbPreviewTipo != null)
                _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            // Mapeamento
            _stackMapeamento = _FindName<StackPanel>(grid, "stackMapeamento");
            // Runs only after _stackMapeamento is captured, so the combo-building step can use it.
            _ConstruirCombosMapeamento();

            // Tabs do painel direito
            _tabBtnMapeamento = _FindName<Border>(grid, "tabBtnMapeamento");
            _tabBtnCondicoes = _FindName<Border>(grid, "tabBtnCondicoes");
            _panelMapeamentoSub = _FindName<Grid>(grid, "panelMapeamentoSub");
            _panelCondicoes = _FindName<Border>(grid, "panelCondicoes");
            _stackCondicoes = _FindName<StackPanel>(grid, "stackCondicoes");
            // headerCondicoes stays a local: an empty, collapsed Grid in the markup that both tab
            // handlers capture in their closures and hand to _SetTabCondicoes.
            var headerCondicoes = _FindName<Grid>(grid, "headerCondicoes");

            // False returns to the mapping tab and true opens the conditions tab.
            // panelMapeamentoSub and panelCondicoes occupy the same row, with the conditions panel
            // starting Collapsed.
            if (_tabBtnMapeamento != null)
                _tabBtnMapeamento.MouseLeftButtonDown += (s, e) => _SetTabCondicoes(false, headerCondicoes);
            if (_tabBtnCondicoes != null)
                _tabBtnCondicoes.MouseLeftButtonDown += (s, e) => _SetTabCondicoes(true, headerCondicoes);

            // The add button sits inside panelCondicoes, so it can only be reached while the
            // conditions tab is shown.
            var btnAdicionarCond = _FindName<Button>(grid, "btnAdicionarCondicao");
            if (btnAdicionarCond != null)
                btnAdicionarCond.Click += (s, e) =>
                {
                    // A null argument passes no existing condition to the dialog. A null result is
                    // taken as cancel, so nothing is added or redrawn.
                    var nova = _AbrirDialogCondicao(null);
                    // Appends to _condicoes, then redraws the list so the new entry appears.
                    if (nova != null) { _condicoes.Add(nova); _RefreshCondicoes(); }
                };
            // Draws the conditions already held in _condicoes once at build time.
            _RefreshCondicoes();

            // Filled before the SelectionChanged handler is attached, so populating the list does
            // not run the selection logic.
            _PreencherListaFamilias();

            // Each selection change closes any family opened for editing and resolves the selected
            // name to a family. It then refreshes the mapping and preview and publishes the result
            // through FamiliaSelecionada and TiposPorDisciplina.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // Runs first, so a family opened by the edit action is closed before the selection
                // moves on.
                Artemis.FrontEnd.Familias.Actions.EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);

                // Items are matched by their ToString text. SelectedIndex -1, meaning nothing is
                // selected, yields null.
                string nomeSel = _lstFamilias.SelectedIndex >= 0
                    ? _lstFamilias.SelectedItem?.ToString() : null;

                // Captured before _famSelecionada is reassigned, so the old and new names can be
                // compared.
                string _nomeAnterior = _famSelecionada?.Nome;

                // Lookup is by exact name, and with duplicate names the first match wins. An empty
                // name, or one not found in _familias, gives null.
                _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                    ? _familias.FirstOrDefault(f => f.Nome == nomeSel) : null;

                // The saved type is reset only when moving from one family to a different one. For
                // example, A to B clears it, while A to A, a first selection (no previous name) or
                // clearing the selection (new family null) keeps it. This way a type saved earlier
                // survives the first selection after the build.
                if (_famSelecionada != null && _nomeAnterior != null && _nomeAnterior != _famSelecionada.Nome)
                {
                    // Both the field and the persisted value are cleared, so the previous family's
                    // type is not reapplied to the new one.
                    _tipoSalvoCfg = "";
                    // Persists the empty type through _SalvarTipoPadrao, so the reset also holds
                    // the next time the saved type is read.
                    _SalvarTipoPadrao("");
                }

                // Mapping is refreshed before the preview, the same order the delete handler uses.
                _RefreshMapeamento();
                _RefreshPrevia();
                // Publishes only the name, null when nothing is selected.
                FamiliaSelecionada = _famSelecionada?.Nome;
                // Collected after both refreshes, from the DISCIPLINAS list and the _cmbDisc
                // combos as _RefreshMapeamento left them; null when no family is selected.
                TiposPorDisciplina = _famSelecionada != null
                    ? Artemis.FrontEnd.Familias.Actions.ColetarMapeamentoAction.Execute(DISCIPLINAS, _cmbDisc)
                    : null;
            };

            // Runs after the SelectionChanged handler is attached, so any selection it makes goes
            // through that handler. The discipline mapping is then queued on the list's Dispatcher
            // with an empty argument array. It therefore runs only after _Build returns and the
            // work already queued ahead of it has finished.
            _AplicarFamiliaSalva();

            // Aplica o mapeamento salvo pelo usuario (padrao do TagPeca) depois que
            // a lista de familias estiver pronta, via Dispatcher.
            _lstFamilias.Dispatcher.BeginInvoke(
                new Action(() => _AplicarDisciplinasSalvas()),
                Array.Empty<object>());
        }
    }
}
