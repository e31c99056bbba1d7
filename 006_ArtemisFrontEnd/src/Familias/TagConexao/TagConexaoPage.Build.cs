/*
 * Builds the whole connection-tag page at run time. A XAML string is assembled around the shared
 * style resources, run through the theme step and parsed with XamlReader. Each named control is
 * then looked up in the resulting tree, kept in a field and wired to handlers that call other
 * methods of the class. The visible layout has three cards side by side: annotation families with
 * search and family actions; a tag preview above a density slider with a view preview; and the
 * rules column with its conditions and enumeration views. Two more cards are built but start
 * Collapsed in cells shared with visible ones. Order matters: the slider gets its stored value
 * before its handler is attached, the family list is filled before its selection handler exists,
 * and the saved family is applied after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagConexao
{
    public partial class TagConexaoPage : ITagPage, IPaginaReaproveitavel, Artemis.FrontEnd.Preferencias.IParteRestauravel
    {
        /// <summary>
        /// Creates the page's visual tree and fills the control fields; every method that reads
        /// those fields depends on this having run first. Its output is _root plus the fields and
        /// event subscriptions it sets up, not a return value. Most lookups are null-checked before
        /// they are wired. The family list is not: its SelectionChanged is attached directly near
        /// the end, so the lstFamilias element has to stay in the markup with that Name and type.
        /// </summary>
        private void _Build()
        {
            // The markup is one string, so the compiler checks none of it: a typo, an unclosed tag
            // or two elements sharing a Name only surface as an exception from XamlReader.Load
            // when the page is built. BtnPillPrimary and BtnPillOutline are StaticResource
            // references defined nowhere else in this text, so they must come from the inserted
            // ArtemisStyles.ResourcesXaml. The five root columns are 300 fixed, an 8 gap, a star,
            // an 8 gap and a star; with 980 pixels inside the margins, each star column gets (980
            // - 300 - 16) / 2 = 332.
            var xaml =
"\r\n" +
"<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n" +
"      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'\r\n" +
"      Margin='10,8,10,6'>\r\n" +
"\r\n" +
"    <Grid.Resources>\r\n" +
/* XAML extraído para Artemis.FrontEnd.Shared.ArtemisStyles — ver classe ArtemisStyles */
ArtemisStyles.ResourcesXaml +
"\r\n    </Grid.Resources>\r\n" +
"\r\n" +
"    <Grid.ColumnDefinitions>\r\n" +
"        <ColumnDefinition Width='300'/>\r\n" +
"        <ColumnDefinition Width='8'/>\r\n" +
"        <ColumnDefinition Width='*'/>\r\n" +
"        <ColumnDefinition Width='8'/>\r\n" +
"        <ColumnDefinition Width='*'/>\r\n" +
"    </Grid.ColumnDefinitions>\r\n" +
"\r\n" +
"    <!-- ═══════════════════════════════════════════════════\r\n" +
"         COLUNA 0 — FAMILIAS DE ANOTACAO\r\n" +
"    ═══════════════════════════════════════════════════ -->\r\n" +
"    <Border Grid.Column='0' Background='White'\r\n" +
"            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>\r\n" +
"        <Border.Effect>\r\n" +
"            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>\r\n" +
"        </Border.Effect>\r\n" +
"        <Grid Margin='14,14,14,14'>\r\n" +
"            <Grid.RowDefinitions>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"                <RowDefinition Height='8'/>\r\n" +
"                <RowDefinition Height='34'/>\r\n" +
"                <RowDefinition Height='8'/>\r\n" +
"                <RowDefinition Height='*'/>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"            </Grid.RowDefinitions>\r\n" +
"\r\n" +
"            <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>\r\n" +
"                <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'\r\n" +
"                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>\r\n" +
"                <TextBlock Text='Famílias de Anotação'\r\n" +
"                           Foreground='#0F1B3D' FontWeight='SemiBold'\r\n" +
"                           FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>\r\n" +
"            </StackPanel>\r\n" +
"\r\n" +
"            <Border Grid.Row='2' Background='#F5F7FB' BorderBrush='#E5E8F0'\r\n" +
"                    BorderThickness='1' CornerRadius='8' Padding='10,0'>\r\n" +
"                <Grid>\r\n" +
"                    <Grid.ColumnDefinitions>\r\n" +
"                        <ColumnDefinition Width='Auto'/>\r\n" +
"                        <ColumnDefinition Width='6'/>\r\n" +
"                        <ColumnDefinition Width='*'/>\r\n" +
"                    </Grid.ColumnDefinitions>\r\n" +
"                    <TextBlock Grid.Column='0' Text='&#x1F50D;' FontSize='12'\r\n" +
"                               Foreground='#8B92A3' VerticalAlignment='Center'/>\r\n" +
"                    <Grid Grid.Column='2'>\r\n" +
"                        <TextBlock Name='txtBuscaPlaceholder' Text='Buscar família...'\r\n" +
"                                   FontFamily='Segoe UI' FontSize='12'\r\n" +
"                                   Foreground='#9CA3AF' VerticalAlignment='Center'\r\n" +
"                                   IsHitTestVisible='False' Padding='2,4,0,4'/>\r\n" +
"                        <TextBox Name='txtBuscaFamilia'\r\n" +
"                                 BorderThickness='0' Background='Transparent'\r\n" +
"                                 FontFamily='Segoe UI' FontSize='12' Foreground='#0F1B3D'\r\n" +
"                                 VerticalAlignment='Center' Padding='0,4'/>\r\n" +
"                    </Grid>\r\n" +
"                </Grid>\r\n" +
"            </Border>\r\n" +
"\r\n" +
"            <ListBox Name='lstFamilias' Grid.Row='4' BorderThickness='0'\r\n" +
"                     Background='Transparent'\r\n" +
"                     ScrollViewer.VerticalScrollBarVisibility='Auto'\r\n" +
"                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>\r\n" +
"\r\n" +
"            <Border Grid.Row='5' Background='Transparent' Margin='0,12,0,0' Padding='0'>\r\n" +
"                <Grid>\r\n" +
"                    <Grid.RowDefinitions>\r\n" +
"                        <RowDefinition Height='Auto'/>\r\n" +
"                        <RowDefinition Height='8'/>\r\n" +
"                        <RowDefinition Height='Auto'/>\r\n" +
"                    </Grid.RowDefinitions>\r\n" +
"                    <Button Grid.Row='0' Name='btnImportarFamilia'\r\n" +
"                            Style='{StaticResource BtnPillPrimary}'\r\n" +
"                            FontSize='13' Height='44' Padding='12,0'\r\n" +
"                            HorizontalAlignment='Stretch'>\r\n" +
"                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>\r\n" +
"                            <TextBlock Text='&#xE710;' FontFamily='Segoe MDL2 Assets'\r\n" +
"                                       FontSize='14' Margin='0,0,8,0' VerticalAlignment='Center'/>\r\n" +
"                            <TextBlock Text='Importar Família' VerticalAlignment='Center'/>\r\n" +
"                        </StackPanel>\r\n" +
"                    </Button>\r\n" +
"                    <Grid Grid.Row='2'>\r\n" +
"                        <Grid.ColumnDefinitions>\r\n" +
"                            <ColumnDefinition Width='*'/>\r\n" +
"                            <ColumnDefinition Width='8'/>\r\n" +
"                            <ColumnDefinition Width='*'/>\r\n" +
"                            <ColumnDefinition Width='8'/>\r\n" +
"                            <ColumnDefinition Width='*'/>\r\n" +
"                        </Grid.ColumnDefinitions>\r\n" +
"                        <Button Grid.Column='0' Name='btnCopiarFamilia'\r\n" +
"                                Style='{StaticResource BtnPillOutline}'\r\n" +
"                                FontSize='11.5' Height='36' Padding='2,0'>\r\n" +
"                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>\r\n" +
"                                <TextBlock Text='&#xE8C8;' FontFamily='Segoe MDL2 Assets'\r\n" +
"                                           FontSize='13' Margin='0,0,5,0' VerticalAlignment='Center'/>\r\n" +
"                                <TextBlock Text='Copiar' VerticalAlignment='Center'/>\r\n" +
"                            </StackPanel>\r\n" +
"                        </Button>\r\n" +
"                        <Button Grid.Column='2' Name='btnRenomearFamilia'\r\n" +
"                                Style='{StaticResource BtnPillOutline}'\r\n" +
"                                FontSize='11.5' Height='36' Padding='2,0'>\r\n" +
"                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>\r\n" +
"                                <TextBlock Text='&#xE70F;' FontFamily='Segoe MDL2 Assets'\r\n" +
"                                           FontSize='13' Margin='0,0,5,0' VerticalAlignment='Center'/>\r\n" +
"                                <TextBlock Text='Renomear' VerticalAlignment='Center'/>\r\n" +
"                            </StackPanel>\r\n" +
"                        </Button>\r\n" +
"                        <Button Grid.Column='4' Name='btnExcluirFamilia'\r\n" +
"                                Style='{StaticResource BtnPillOutline}'\r\n" +
"                                FontSize='11.5' Height='36' Padding='2,0'>\r\n" +
"                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>\r\n" +
"                                <TextBlock Text='&#xE74D;' FontFamily='Segoe MDL2 Assets'\r\n" +
"                                           FontSize='13' Margin='0,0,5,0' VerticalAlignment='Center'/>\r\n" +
"                                <TextBlock Text='Excluir' VerticalAlignment='Center'/>\r\n" +
"                            </StackPanel>\r\n" +
"                        </Button>\r\n" +
"                    </Grid>\r\n" +
"                </Grid>\r\n" +
"            </Border>\r\n" +
"\r\n" +
"            <Border Grid.Row='7' Background='#F5F7FB'\r\n" +
"                    BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'\r\n" +
"                    Margin='0,12,0,0' Padding='12,12'>\r\n" +
"                <Grid>\r\n" +
"                    <Grid.ColumnDefinitions>\r\n" +
"                        <ColumnDefinition Width='Auto'/>\r\n" +
"                        <ColumnDefinition Width='8'/>\r\n" +
"                        <ColumnDefinition Width='*'/>\r\n" +
"                    </Grid.ColumnDefinitions>\r\n" +
"                    <TextBlock Grid.Column='0' Text='&#xE946;'\r\n" +
"                               FontFamily='Segoe MDL2 Assets' FontSize='13'\r\n" +
"                               Foreground='#1464BE'\r\n" +
"                               VerticalAlignment='Top' Margin='0,2,0,0'/>\r\n" +
"                    <TextBlock Grid.Column='2' Name='lblInfo'\r\n" +
"                               Text='Nenhuma família selecionada.'\r\n" +
"                               FontFamily='Segoe UI' FontSize='11.5' Foreground='#6B7280'\r\n" +
"                               TextWrapping='Wrap' VerticalAlignment='Center'/>\r\n" +
"                </Grid>\r\n" +
"            </Border>\r\n" +
"        </Grid>\r\n" +
"    </Border>\r\n" +
"\r\n" +
"    <!-- ═══════════════════════════════════════════════════\r\n" +
"         COLUNA 1 — PREVIEW + MAPEAMENTO\r\n" +
"    ═══════════════════════════════════════════════════ -->\r\n" +
"    <Grid Grid.Column='2'>\r\n" +
"        <!-- (14/09, pedido do Renato) o preview da tag passou a ter a ALTURA DO CONTEUDO.\r\n" +
"             Sem os botoes Editar Familia e Aplicar a Todos ele nao precisa de 40 por cento\r\n" +
"             da coluna: a linha de cima e Auto e o preview da vista fica com o resto.\r\n" +
"             Antes, de 07/09, era 2* para a tag e 3* para a vista. -->\r\n" +
"        <Grid.RowDefinitions>\r\n" +
"            <RowDefinition Height='Auto'/>\r\n" +
"            <RowDefinition Height='8'/>\r\n" +
"            <!-- (23/09) a Densidade nao ocupa mais linha propria: ela virou o topo do cartao\r\n" +
"                 do preview, que e esta linha '*'. -->\r\n" +
"            <RowDefinition Height='*'/>\r\n" +
"        </Grid.RowDefinitions>\r\n" +
"\r\n" +
"        <!-- PREVIEW DA TAG -->\r\n" +
"        <Border Grid.Row='0' Background='White'\r\n" +
"                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>\r\n" +
"            <Border.Effect>\r\n" +
"                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>\r\n" +
"            </Border.Effect>\r\n" +
"            <Grid Margin='14,14,14,14'>\r\n" +
"                <Grid.RowDefinitions>\r\n" +
"                    <RowDefinition Height='Auto'/>\r\n" +
"                    <RowDefinition Height='10'/>\r\n" +
"                    <RowDefinition Height='*'/>\r\n" +
"                </Grid.RowDefinitions>\r\n" +
"\r\n" +
"                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>\r\n" +
"                    <TextBlock Text='&#xE890;' FontFamily='Segoe MDL2 Assets' FontSize='16'\r\n" +
"                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>\r\n" +
"                    <TextBlock Text='Preview da Tag Selecionada'\r\n" +
"                               Foreground='#0F1B3D' FontWeight='SemiBold'\r\n" +
"                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>\r\n" +
"                </StackPanel>\r\n" +
"\r\n" +
"                <Grid Grid.Row='2'>\r\n" +
"                    <TextBlock Name='lblPreviewVazio'\r\n" +
"                               Text='Selecione uma família para visualizar a tag.'\r\n" +
"                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'\r\n" +
"                               HorizontalAlignment='Center' VerticalAlignment='Center'/>\r\n" +
"                    <Border Name='panelPreviewTag' Visibility='Collapsed'\r\n" +
"                            Background='Transparent'>\r\n" +
"                        <Grid>\r\n" +
"                            <Grid.ColumnDefinitions>\r\n" +
"                                <ColumnDefinition Width='*'/>\r\n" +
"                                <ColumnDefinition Width='140'/>\r\n" +
"                            </Grid.ColumnDefinitions>\r\n" +
"                            <StackPanel Grid.Column='0' VerticalAlignment='Center' Margin='4,0,12,0'>\r\n" +
"                                <TextBlock Name='lblTagNome' Text='Nome da Família'\r\n" +
"                                           FontSize='13' FontWeight='Bold' Foreground='#1E3A6A'\r\n" +
"                                           TextWrapping='Wrap' Margin='0,0,0,4'/>\r\n" +
"                                <TextBlock Name='lblTagTipo' Text='Tipos disponíveis: --'\r\n" +
"                                           FontSize='10' Foreground='#888' Margin='0,0,0,12'/>\r\n" +
"                                <TextBlock Text='Visualizar tipo:' FontSize='10'\r\n" +
"                                           Foreground='#666' Margin='0,0,0,4'/>\r\n" +
"                                <ComboBox Name='cmbPreviewTipo' FontSize='11'\r\n" +
"                                          Height='26' Margin='0,0,0,8'/>\r\n" +
"                            </StackPanel>\r\n" +
"                            <!-- (15/09, D-015) papel claro nos dois temas: a tag e desenho escuro\r\n" +
"                                 sobre branco. #F4F6FA fica fora do AplicarTema de proposito.\r\n" +
"                                 StretchDirection e decidido no codigo (TagConexaoPage.PreviewTag.cs):\r\n" +
"                                 previa embutida nunca amplia; a do Revit segue como antes.\r\n" +
"                                 (15/09 r2) fio de 1 px pelo tema, posto no codigo (AplicarMolduraDaPrevia):\r\n" +
"                                 no Escuro o papel claro nao fica solto sobre o painel quase preto. -->\r\n" +
"                            <Border Name='bordaPreviewTag' Grid.Column='1' Background='#F4F6FA'\r\n" +
"                                    CornerRadius='8' Padding='8' Margin='4'>\r\n" +
"                                <Image Name='imgPreview' Stretch='Uniform'\r\n" +
"                                       HorizontalAlignment='Center' VerticalAlignment='Center'\r\n" +
"                                       SnapsToDevicePixels='True'\r\n" +
"                                       RenderOptions.BitmapScalingMode='HighQuality'/>\r\n" +
"                            </Border>\r\n" +
"                        </Grid>\r\n" +
"                    </Border>\r\n" +
"                </Grid>\r\n" +
"            </Grid>\r\n" +
"        </Border>\r\n" +
"\r\n" +
"        <!-- PREVIEW DA VISTA  (07/09) ─────────────────────────────\r\n" +
"             Toma o lugar do Mapeamento de Disciplinas. As imagens sao\r\n" +
"             do Renato e ainda vao chegar; ate la o painel anuncia isso\r\n" +
"             em vez de fingir que esta pronto. -->\r\n" +
"        <Border Grid.Row='2' Name='panelPreviewVista' Background='White'\r\n" +
"                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>\r\n" +
"            <Border.Effect>\r\n" +
"                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>\r\n" +
"            </Border.Effect>\r\n" +
"            <Grid Margin='14,14,14,14'>\r\n" +
"                <Grid.RowDefinitions>\r\n" +
"                    <RowDefinition Height='Auto'/>\r\n" +
"                    <RowDefinition Height='*'/>\r\n" +
"                </Grid.RowDefinitions>\r\n" +
"            <!-- (23/09) UM cartao so, como o cardDensidadePeca da Tag de Pecas: pedido do\r\n" +
"                 Renato - 'nao sao dois cards separados com preview e densidade e tudo no\r\n" +
"                 mesmo'. O cabecalho proprio do preview saiu; o titulo do cartao agora e o\r\n" +
"                 da densidade, e a previa e a ultima linha. -->\r\n" +
"                <StackPanel Grid.Row='0'>\r\n" +
"                    <!-- Header -->\r\n" +
"                    <Grid Margin='0,0,0,12'>\r\n" +
"                        <Grid.ColumnDefinitions>\r\n" +
"                            <ColumnDefinition Width='*'/>\r\n" +
"                            <ColumnDefinition Width='Auto'/>\r\n" +
"                        </Grid.ColumnDefinitions>\r\n" +
"                        <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center'>\r\n" +
"                            <TextBlock Text='&#xE9E9;' FontFamily='Segoe MDL2 Assets' FontSize='16'\r\n" +
"                                       Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>\r\n" +
"                            <TextBlock Name='lblDensidadeTitulo'\r\n" +
"                                       Text='Densidade de Tags'\r\n" +
"                                       FontSize='13.5' FontWeight='SemiBold'\r\n" +
"                                       Foreground='#0D1B3E'\r\n" +
"                                       VerticalAlignment='Center'/>\r\n" +
"                        </StackPanel>\r\n" +
"                        <!-- #F57F17 = a cor que _AtualizarBadgePoluicao\r\n" +
"                             produz em 50%. O roxo que estava aqui nao\r\n" +
"                             saia daquela funcao: a tela abria numa cor\r\n" +
"                             que o proprio controle nunca usaria. -->\r\n" +
"                        <Border Grid.Column='1'\r\n" +
"                                Background='#F57F17' CornerRadius='13'\r\n" +
"                                Padding='13,5' MinWidth='60'>\r\n" +
"                            <TextBlock Name='lblPoluicaoValor'\r\n" +
"                                       Text='" + 50 + "%' FontSize='12.5'\r\n" +
"                                       FontWeight='Bold' Foreground='White'\r\n" +
"                                       HorizontalAlignment='Center'/>\r\n" +
"                        </Border>\r\n" +
"                    </Grid>\r\n" +
"\r\n" +
"                    <!-- Slider com track customizado -->\r\n" +
"                    <Slider Name='sliderPoluicao'\r\n" +
"                            Minimum='0' Maximum='100'\r\n" +
"                            Value='" + 50 + "' IsSnapToTickEnabled='True'\r\n" +
"                            TickFrequency='5' SmallChange='5' LargeChange='10'\r\n" +
"                            Height='32'>\r\n" +
"                        <Slider.Resources>\r\n" +
"                            <Style TargetType='Thumb'>\r\n" +
"                                <Setter Property='Width' Value='20'/>\r\n" +
"                                <Setter Property='Height' Value='20'/>\r\n" +
"                                <Setter Property='Template'>\r\n" +
"                                    <Setter.Value>\r\n" +
"                                        <ControlTemplate TargetType='Thumb'>\r\n" +
"                                            <Grid>\r\n" +
"                                                <!-- Sombra -->\r\n" +
"                                                <Ellipse Width='20' Height='20'\r\n" +
"                                                         Fill='#20000000' Margin='0,1,0,-1'/>\r\n" +
"                                                <!-- Circulo externo -->\r\n" +
"                                                <Ellipse Width='20' Height='20'\r\n" +
"                                                         Fill='White'\r\n" +
"                                                         Stroke='#5B3FA0'\r\n" +
"                                                         StrokeThickness='2.5'/>\r\n" +
"                                                <!-- Ponto central -->\r\n" +
"                                                <Ellipse Width='7' Height='7'\r\n" +
"                                                         Fill='#5B3FA0'\r\n" +
"                                                         HorizontalAlignment='Center'\r\n" +
"                                                         VerticalAlignment='Center'/>\r\n" +
"                                            </Grid>\r\n" +
"                                        </ControlTemplate>\r\n" +
"                                    </Setter.Value>\r\n" +
"                                </Setter>\r\n" +
"                            </Style>\r\n" +
"                        </Slider.Resources>\r\n" +
"                        <Slider.Template>\r\n" +
"                            <ControlTemplate TargetType='Slider'>\r\n" +
"                                <Grid VerticalAlignment='Center'>\r\n" +
"                                    <!-- Track background (gradiente semaforo) -->\r\n" +
"                                    <Border Height='10' CornerRadius='5'\r\n" +
"                                            VerticalAlignment='Center'>\r\n" +
"                                        <Border.Background>\r\n" +
"                                            <LinearGradientBrush StartPoint='0,0.5' EndPoint='1,0.5'>\r\n" +
"                                                <GradientStop Color='#4CAF50' Offset='0'/>\r\n" +
"                                                <GradientStop Color='#8BC34A' Offset='0.25'/>\r\n" +
"                                                <GradientStop Color='#FFC107' Offset='0.5'/>\r\n" +
"                                                <GradientStop Color='#FF9800' Offset='0.75'/>\r\n" +
"                                                <GradientStop Color='#E53935' Offset='1'/>\r\n" +
"                                            </LinearGradientBrush>\r\n" +
"                                        </Border.Background>\r\n" +
"                                        <Border CornerRadius='4.5'\r\n" +
"                                                Background='#30FFFFFF'/>\r\n" +
"                                    </Border>\r\n" +
"                                    <!-- Track real (invisivel, para o slider funcionar) -->\r\n" +
"                                    <Track x:Name='PART_Track'>\r\n" +
"                                        <Track.Thumb>\r\n" +
"                                            <Thumb/>\r\n" +
"                                        </Track.Thumb>\r\n" +
"                                    </Track>\r\n" +
"                                </Grid>\r\n" +
"                            </ControlTemplate>\r\n" +
"                        </Slider.Template>\r\n" +
"                    </Slider>\r\n" +
"\r\n" +
"                    <!-- Labels inferiores -->\r\n" +
"                    <Grid Margin='2,10,2,0'>\r\n" +
"                        <Grid.ColumnDefinitions>\r\n" +
"                            <ColumnDefinition Width='*'/>\r\n" +
"                            <ColumnDefinition Width='*'/>\r\n" +
"                            <ColumnDefinition Width='*'/>\r\n" +
"                        </Grid.ColumnDefinitions>\r\n" +
"                        <StackPanel Grid.Column='0' Orientation='Horizontal'\r\n" +
"                                    HorizontalAlignment='Left'>\r\n" +
"                            <Ellipse Width='7' Height='7' Fill='#4CAF50'\r\n" +
"                                     VerticalAlignment='Center' Margin='0,0,5,0'/>\r\n" +
"                            <TextBlock Text='Limpo' FontSize='10.5'\r\n" +
"                                       Foreground='#558B2F'/>\r\n" +
"                        </StackPanel>\r\n" +
"                        <StackPanel Grid.Column='1' Orientation='Horizontal'\r\n" +
"                                    HorizontalAlignment='Center'>\r\n" +
"                            <Ellipse Width='7' Height='7' Fill='#FFC107'\r\n" +
"                                     VerticalAlignment='Center' Margin='0,0,5,0'/>\r\n" +
"                            <TextBlock Text='Equilibrado' FontSize='10.5'\r\n" +
"                                       Foreground='#F57F17'/>\r\n" +
"                        </StackPanel>\r\n" +
"                        <StackPanel Grid.Column='2' Orientation='Horizontal'\r\n" +
"                                    HorizontalAlignment='Right'>\r\n" +
"                            <Ellipse Width='7' Height='7' Fill='#E53935'\r\n" +
"                                     VerticalAlignment='Center' Margin='0,0,5,0'/>\r\n" +
"                            <TextBlock Text='Detalhado' FontSize='10.5'\r\n" +
"                                       Foreground='#C62828'/>\r\n" +
"                        </StackPanel>\r\n" +
"                    </Grid>\r\n" +
"                </StackPanel>\r\n" +
"                <Border Grid.Row='1' Margin='0,12,0,0' CornerRadius='8'\r\n" +
"                        Background='#FFFFFF' BorderBrush='#E5E8F0' BorderThickness='1'\r\n" +
"                        ClipToBounds='True'>\r\n" +
"                    <Grid>\r\n" +
"                        <!-- A previa. As 16 imagens tem o MESMO tamanho em pixel\r\n" +
"                             e o MESMO recorte, entao Uniform + centralizado deixa\r\n" +
"                             o desenho parado enquanto so as tags mudam. -->\r\n" +
"                        <Image Name='imgPreviewVista' Stretch='Uniform'\r\n" +
"                               Margin='10' HorizontalAlignment='Center'\r\n" +
"                               VerticalAlignment='Center'\r\n" +
"                               RenderOptions.BitmapScalingMode='HighQuality'\r\n" +
"                               SnapsToDevicePixels='True'/>\r\n" +
"                        <!-- Só aparece se a imagem nao carregar (recurso ausente\r\n" +
"                             na DLL). Sem isto, falha de recurso viraria um\r\n" +
"                             retangulo cinza sem explicacao. -->\r\n" +
"                        <StackPanel Name='avisoPreviewVista' Visibility='Collapsed'\r\n" +
"                                    VerticalAlignment='Center' HorizontalAlignment='Center'>\r\n" +
"                            <TextBlock Text='Prévia indisponível.'\r\n" +
"                                       FontFamily='Segoe UI' FontSize='12.5' Foreground='#6B748C'\r\n" +
"                                       HorizontalAlignment='Center'/>\r\n" +
"                            <TextBlock Text='As imagens de referência não vieram nesta versão do plugin.'\r\n" +
"                                       FontFamily='Segoe UI' FontSize='11' Foreground='#8B92A3'\r\n" +
"                                       TextWrapping='Wrap' MaxWidth='320' TextAlignment='Center'\r\n" +
"                                       Margin='0,6,0,0'/>\r\n" +
"                        </StackPanel>\r\n" +
"                    </Grid>\r\n" +
"                </Border>\r\n" +
"            </Grid>\r\n" +
"        </Border>\r\n" +
"\r\n" +
"        <!-- MAPEAMENTO DE DISCIPLINAS — recolhido em 07/09.\r\n" +
"             NAO foi apagado de proposito: os controles continuam na\r\n" +
"             arvore, o _FindName os acha e o _RefreshMapeamento roda\r\n" +
"             como antes. Quem decide o prefixo agora e RegrasEnumeracao. -->\r\n" +
"        <!-- nome proprio: 'panelMapeamento' JA e o ScrollViewer interno\r\n" +
"             (linha ~575). Name repetido no mesmo XAML estoura em\r\n" +
"             XamlParseException ao ABRIR a janela, e o dotnet build\r\n" +
"             nao acusa. -->\r\n" +
"        <Border Grid.Row='2' Name='cardMapeamentoDormente' Visibility='Collapsed'\r\n" +
"                Background='White'\r\n" +
"                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>\r\n" +
"            <Border.Effect>\r\n" +
"                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>\r\n" +
"            </Border.Effect>\r\n" +
"            <Grid Margin='14,14,14,14'>\r\n" +
"                <Grid.RowDefinitions>\r\n" +
"                    <RowDefinition Height='Auto'/>\r\n" +
"                    <RowDefinition Height='12'/>\r\n" +
"                    <RowDefinition Height='Auto'/>\r\n" +
"                    <RowDefinition Height='12'/>\r\n" +
"                    <RowDefinition Height='*'/>\r\n" +
"                </Grid.RowDefinitions>\r\n" +
"\r\n" +
"                <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>\r\n" +
"                    <TextBlock Text='&#xE8AB;' FontFamily='Segoe MDL2 Assets' FontSize='16'\r\n" +
"                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>\r\n" +
"                    <TextBlock Name='lblMapeamentoHeader' Text='Mapeamento de Disciplinas'\r\n" +
"                               Foreground='#0F1B3D' FontWeight='SemiBold'\r\n" +
"                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>\r\n" +
"                </StackPanel>\r\n" +
"\r\n" +
"                <StackPanel Grid.Row='2'>\r\n" +
"                    <TextBlock Text='Sistema de Organização' FontFamily='Segoe UI' FontSize='11'\r\n" +
"                               Foreground='#6B7280' Margin='0,0,0,6'/>\r\n" +
"                    <Border Background='#F5F7FB' BorderBrush='#E5E8F0' BorderThickness='1'\r\n" +
"                            CornerRadius='12' Padding='4'>\r\n" +
"                        <Grid Name='gridToggleOrganizacao'>\r\n" +
"                            <Grid.ColumnDefinitions>\r\n" +
"                                <ColumnDefinition Width='*'/>\r\n" +
"                                <ColumnDefinition Width='*'/>\r\n" +
"                            </Grid.ColumnDefinitions>\r\n" +
"                            <Border Name='btnOrgSistema' Grid.Column='0'\r\n" +
"                                    Background='#1E50A0' Cursor='Hand'\r\n" +
"                                    CornerRadius='8' Padding='0,9'>\r\n" +
"                                <TextBlock Text='Por Tipo de Sistema' FontFamily='Segoe UI' FontSize='11.5'\r\n" +
"                                           FontWeight='SemiBold' Foreground='White'\r\n" +
"                                           HorizontalAlignment='Center'/>\r\n" +
"                            </Border>\r\n" +
"                            <Border Name='btnOrgFamilia' Grid.Column='1'\r\n" +
"                                    Background='Transparent' Cursor='Hand'\r\n" +
"                                    CornerRadius='8' Padding='0,9'>\r\n" +
"                                <TextBlock Text='Por Família de Tubulação' FontFamily='Segoe UI' FontSize='11.5'\r\n" +
"                                           FontWeight='SemiBold' Foreground='#6B7280'\r\n" +
"                                           HorizontalAlignment='Center'/>\r\n" +
"                            </Border>\r\n" +
"                        </Grid>\r\n" +
"                    </Border>\r\n" +
"                </StackPanel>\r\n" +
"\r\n" +
"                <Grid Grid.Row='4'>\r\n" +
"                    <TextBlock Name='lblMapeamentoVazio'\r\n" +
"                               Text='Selecione uma família para mapear os tipos por disciplina.'\r\n" +
"                               FontFamily='Segoe UI' FontSize='12' Foreground='#9CA3AF'\r\n" +
"                               HorizontalAlignment='Center' VerticalAlignment='Center'/>\r\n" +
"                    <ScrollViewer Name='panelMapeamento' Visibility='Collapsed'\r\n" +
"                                  VerticalScrollBarVisibility='Auto' HorizontalScrollBarVisibility='Disabled'>\r\n" +
"                        <StackPanel Name='stackMapeamento'/>\r\n" +
"                    </ScrollViewer>\r\n" +
"                </Grid>\r\n" +
"            </Grid>\r\n" +
"        </Border>\r\n" +
"    </Grid>\r\n" +
"\r\n" +
"    <!-- ═══════════════════════════════════════════════════\r\n" +
"         COLUNA 2 — REGRAS DE ENUMERACAO DAS TAGS   (07/09)\r\n" +
"         'se (parametro) contiver (X) enumerar como (P+[num])'\r\n" +
"    ═══════════════════════════════════════════════════ -->\r\n" +
"    <Border Grid.Column='4' Name='panelRegras' Background='White'\r\n" +
"            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>\r\n" +
"        <Border.Effect>\r\n" +
"            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>\r\n" +
"        </Border.Effect>\r\n" +
"        <Grid Margin='14,14,14,12'>\r\n" +
"            <Grid.RowDefinitions>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"                <RowDefinition Height='*'/>\r\n" +
"            </Grid.RowDefinitions>\r\n" +
"\r\n" +
"            <!-- (22/09) cabecalho: titulo | seletor Condicoes / Enumeracao (montado em codigo\r\n" +
"                 no hostSeletorConexao; o MESMO do cartao das Siglas da Peca) -->\r\n" +
"            <Grid Grid.Row='0'>\r\n" +
"                <Grid.ColumnDefinitions>\r\n" +
"                    <ColumnDefinition Width='*'/>\r\n" +
"                    <ColumnDefinition Width='Auto'/>\r\n" +
"                </Grid.ColumnDefinitions>\r\n" +
"                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>\r\n" +
"                    <TextBlock Text='&#xE8FD;' FontFamily='Segoe MDL2 Assets' FontSize='16'\r\n" +
"                               Foreground='#1464BE' VerticalAlignment='Center' Margin='0,0,8,0'/>\r\n" +
"                    <TextBlock Name='lblRegrasTitulo' Text='Conexões' FontFamily='Segoe UI' FontSize='13'\r\n" +
"                               FontWeight='SemiBold' Foreground='#0D1B3E' VerticalAlignment='Center'/>\r\n" +
"                </StackPanel>\r\n" +
"                <Border Grid.Column='1' Name='hostSeletorConexao' VerticalAlignment='Center' Margin='8,0,0,0'/>\r\n" +
"            </Grid>\r\n" +
"\r\n" +
"            <Grid Grid.Row='1' Margin='0,10,0,0'>\r\n" +
"\r\n" +
"            <!-- (22/09) VISTA CONDICOES: familia/tipo da tag por condicao (TagConexaoPage.Condicoes.cs) -->\r\n" +
"            <Grid Name='vistaCondicoesConexao'>\r\n" +
"                <Grid.RowDefinitions>\r\n" +
"                    <RowDefinition Height='Auto'/>\r\n" +
"                    <RowDefinition Height='Auto'/>\r\n" +
"                    <RowDefinition Height='*'/>\r\n" +
"                    <RowDefinition Height='Auto'/>\r\n" +
"                </Grid.RowDefinitions>\r\n" +
"                <TextBlock Grid.Row='0' Name='lblCondicoesConexao' Text='Condições de tag (0)' FontFamily='Segoe UI'\r\n" +
"                           FontSize='12' FontWeight='SemiBold' Foreground='#0F1B3D'/>\r\n" +
"                <TextBlock Grid.Row='1' Margin='0,2,0,10' TextWrapping='Wrap'\r\n" +
"                           FontFamily='Segoe UI' FontSize='11' Foreground='#8B92A3'\r\n" +
"                           Text='Cada condição escolhe a família (e o tipo) da tag para um grupo de conexões: por sistema, família, tipo ou outro parâmetro. A primeira que casar vence; sem nenhuma, vale a família selecionada à esquerda.'/>\r\n" +
"                <Grid Grid.Row='2'>\r\n" +
"                    <ScrollViewer Name='rolagemCondicoesConexao' VerticalScrollBarVisibility='Auto'\r\n" +
"                                  HorizontalScrollBarVisibility='Disabled' Visibility='Collapsed'>\r\n" +
"                        <StackPanel Name='stackCondicoesConexao'/>\r\n" +
"                    </ScrollViewer>\r\n" +
"                    <Border Name='vazioCondicoesConexao' Background='White' BorderBrush='#E5E8F0' BorderThickness='1'\r\n" +
"                            CornerRadius='8' Padding='12,10,12,10' VerticalAlignment='Top'>\r\n" +
"                        <StackPanel>\r\n" +
"                            <TextBlock Text='Nenhuma condição.' FontFamily='Segoe UI' FontSize='12'\r\n" +
"                                       FontWeight='SemiBold' Foreground='#0F1B3D'/>\r\n" +
"                            <TextBlock Text='Todas as conexões usam a família de tag selecionada à esquerda. Crie uma condição para usar outra tag num grupo de conexões.'\r\n" +
"                                       FontFamily='Segoe UI' FontSize='11' Foreground='#6B7280'\r\n" +
"                                       TextWrapping='Wrap' Margin='0,3,0,0'/>\r\n" +
"                        </StackPanel>\r\n" +
"                    </Border>\r\n" +
"                </Grid>\r\n" +
"                <StackPanel Grid.Row='3' Orientation='Horizontal' Margin='0,10,0,0'>\r\n" +
"                    <Border Name='btnNovaCondicaoConexao' Cursor='Hand' CornerRadius='6'\r\n" +
"                            Background='#EEF3FB' BorderBrush='#C9D8EE' BorderThickness='1'\r\n" +
"                            Padding='10,7,10,7'>\r\n" +
"                        <TextBlock Text='+  Nova condição' FontFamily='Segoe UI' FontSize='12'\r\n" +
"                                   FontWeight='SemiBold' Foreground='#1464BE'/>\r\n" +
"                    </Border>\r\n" +
"                </StackPanel>\r\n" +
"            </Grid>\r\n" +
"\r\n" +
"            <!-- VISTA ENUMERACAO: as regras de sempre (07/09) -->\r\n" +
"            <Grid Name='vistaRegrasConexao' Visibility='Collapsed'>\r\n" +
"            <Grid.RowDefinitions>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"                <RowDefinition Height='*'/>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"            </Grid.RowDefinitions>\r\n" +
"\r\n" +
"            <TextBlock Grid.Row='0' Margin='0,0,0,10' TextWrapping='Wrap'\r\n" +
"                       FontFamily='Segoe UI' FontSize='11' Foreground='#8B92A3'\r\n" +
"                       Text='A primeira regra que casar decide o prefixo. A de cima é avaliada antes — use as setas para reordenar. O que não casar com nenhuma vai para a exceção, no fim.'/>\r\n" +
"\r\n" +
"            <ScrollViewer Grid.Row='1' VerticalScrollBarVisibility='Auto'\r\n" +
"                          HorizontalScrollBarVisibility='Disabled'>\r\n" +
"                <StackPanel Name='stackRegras'/>\r\n" +
"            </ScrollViewer>\r\n" +
"\r\n" +
"            <StackPanel Grid.Row='2' Margin='0,10,0,0'>\r\n" +
"                <StackPanel Orientation='Horizontal'>\r\n" +
"                    <Border Name='btnNovaRegra' Cursor='Hand' CornerRadius='6'\r\n" +
"                            Background='#EEF3FB' BorderBrush='#C9D8EE' BorderThickness='1'\r\n" +
"                            Padding='10,7,10,7'>\r\n" +
"                        <TextBlock Text='+  Nova regra' FontFamily='Segoe UI' FontSize='12'\r\n" +
"                                   FontWeight='SemiBold' Foreground='#1464BE'/>\r\n" +
"                    </Border>\r\n" +
"                    <!-- Acao destrutiva: cor de apoio, nao de acento. Quem\r\n" +
"                         restaura padroes esta desfazendo o proprio trabalho,\r\n" +
"                         entao o botao nao pode competir com 'Nova regra'. -->\r\n" +
"                    <Border Name='btnRestaurarRegras' Cursor='Hand' CornerRadius='6'\r\n" +
"                            Background='#FFFFFF' BorderBrush='#DEE3EF' BorderThickness='1'\r\n" +
"                            Padding='10,7,10,7' Margin='8,0,0,0'>\r\n" +
"                        <TextBlock Text='Restaurar padrões' FontFamily='Segoe UI' FontSize='12'\r\n" +
"                                   Foreground='#6B748C'/>\r\n" +
"                    </Border>\r\n" +
"                </StackPanel>\r\n" +
"                <!-- (18/09, T11c) o rodape 'lblRegraResto' saiu daqui: a frase\r\n" +
"                     '... enumerada como G1, G2' mora no cartao da EXCECAO, o\r\n" +
"                     ultimo da coluna, onde o G agora se edita. -->\r\n" +
"            </StackPanel>\r\n" +
"            </Grid>\r\n" +
"            </Grid>\r\n" +
"        </Grid>\r\n" +
"    </Border>\r\n" +
"\r\n" +
"    <!-- ═══════════════════════════════════════════════════\r\n" +
"         METODO DE DETALHAMENTO — DORMENTE desde 07/09.\r\n" +
"         Pedido do Renato: 'quero que permaneca no codigo, mas de forma\r\n" +
"         dormente'. Recolhido, nao apagado — os controles seguem na\r\n" +
"         arvore e CarregarMetodos/SalvarMetodos continuam inteiros\r\n" +
"         (SalvarMetodos e o unico escritor de poluicao_conexao).\r\n" +
"         Ja era codigo morto no motor antes disto: o unico consumidor\r\n" +
"         dos 5 metodos (OrganizarGrupos) so roda no ramo else de\r\n" +
"         MOTOR_NOVO_CONEXAO, que nasce true.\r\n" +
"    ═══════════════════════════════════════════════════ -->\r\n" +
"    <Border Grid.Column='4' Name='panelMetodo' Visibility='Collapsed'\r\n" +
"            Background='White'\r\n" +
"            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>\r\n" +
"        <Border.Effect>\r\n" +
"            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>\r\n" +
"        </Border.Effect>\r\n" +
"        <Grid>\r\n" +
"            <Grid.RowDefinitions>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"                <RowDefinition Height='Auto'/>\r\n" +
"                <RowDefinition Height='*'/>\r\n" +
"            </Grid.RowDefinitions>\r\n" +
"\r\n" +
"            <Border Grid.Row='0' Background='White'\r\n" +
"                    CornerRadius='10,10,0,0' Padding='18,14'>\r\n" +
"                <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>\r\n" +
"                    <TextBlock Text='&#xE179;' FontFamily='Segoe MDL2 Assets' FontSize='16'\r\n" +
"                               Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>\r\n" +
"                    <TextBlock Text='Método de Detalhamento'\r\n" +
"                               Foreground='#0F1B3D' FontWeight='SemiBold'\r\n" +
"                               FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>\r\n" +
"                </StackPanel>\r\n" +
"            </Border>\r\n" +
"\r\n" +
"            <Border Grid.Row='1' Background='White' BorderBrush='#E5E8F0'\r\n" +
"                    BorderThickness='0,0,0,1' Padding='14,0'>\r\n" +
"                <Grid>\r\n" +
"                    <Grid.ColumnDefinitions>\r\n" +
"                        <ColumnDefinition Width='*'/>\r\n" +
"                        <ColumnDefinition Width='*'/>\r\n" +
"                        <ColumnDefinition Width='*'/>\r\n" +
"                        <ColumnDefinition Width='*'/>\r\n" +
"                    </Grid.ColumnDefinitions>\r\n" +
"\r\n" +
"                    <Border Grid.Column='0' Name='btnPlantaBaixa' Cursor='Hand'\r\n" +
"                            Background='Transparent' BorderBrush='#1E50A0' BorderThickness='0,0,0,2'\r\n" +
"                            Padding='0,14'>\r\n" +
"                        <TextBlock Text='Planta Baixa' FontFamily='Segoe UI' FontSize='12.5'\r\n" +
"                                   FontWeight='SemiBold' Foreground='#1E50A0' HorizontalAlignment='Center'/>\r\n" +
"                    </Border>\r\n" +
"\r\n" +
"                    <Border Grid.Column='1' Name='btnCorte' Cursor='Hand'\r\n" +
"                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'\r\n" +
"                            Padding='0,14'>\r\n" +
"                        <TextBlock Text='Corte' FontFamily='Segoe UI' FontSize='12.5'\r\n" +
"                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>\r\n" +
"                    </Border>\r\n" +
"\r\n" +
"                    <Border Grid.Column='2' Name='btnElevacao' Cursor='Hand'\r\n" +
"                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'\r\n" +
"                            Padding='0,14'>\r\n" +
"                        <TextBlock Text='Elevação' FontFamily='Segoe UI' FontSize='12.5'\r\n" +
"                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>\r\n" +
"                    </Border>\r\n" +
"\r\n" +
"                    <Border Grid.Column='3' Name='btnVista3D' Cursor='Hand'\r\n" +
"                            Background='Transparent' BorderBrush='Transparent' BorderThickness='0,0,0,2'\r\n" +
"                            Padding='0,14'>\r\n" +
"                        <TextBlock Text='Vista 3D' FontFamily='Segoe UI' FontSize='12.5'\r\n" +
"                                   FontWeight='Medium' Foreground='#6B7280' HorizontalAlignment='Center'/>\r\n" +
"                    </Border>\r\n" +
"                </Grid>\r\n" +
"            </Border>\r\n" +
"\r\n" +
"            <ScrollViewer Grid.Row='2' VerticalScrollBarVisibility='Auto' Padding='14,12'>\r\n" +
"                <Grid>\r\n" +
"                    <StackPanel Name='stackPlantaBaixa' Visibility='Visible'/>\r\n" +
"                    <StackPanel Name='stackCorte' Visibility='Collapsed'/>\r\n" +
"                    <StackPanel Name='stackElevacao' Visibility='Collapsed'/>\r\n" +
"                    <StackPanel Name='stackVista3D' Visibility='Collapsed'/>\r\n" +
"                </Grid>\r\n" +
"            </ScrollViewer>\r\n" +
"        </Grid>\r\n" +
"    </Border>\r\n" +
"</Grid>";

            // The theme step and the parse are scoped by a DiagAba.Passo step labelled with the
            // page and stage. The using block disposes whatever Passo returns when the block ends,
            // also when AplicarTema or the parse throws. The exception itself is not caught here
            // and leaves _Build.
            using (var _aba1refxaml = DiagAba.Passo("TagConexao", "XAML (AplicarTema + XamlReader.Load)"))
            {
                // The theme is applied to the text before anything is parsed, and its result
                // replaces xaml, so the parse below always sees the themed markup. Colours set
                // from code after loading, such as the dark-card pass by TemaEscuroCartoes further
                // down, are outside what this call receives.
                xaml = ArtemisStyles.AplicarTema(xaml);
                // The string is wrapped in a StringReader and then an XmlReader, the input this
                // XamlReader.Load overload accepts; both read only the in-memory text.
                var reader = XmlReader.Create(new StringReader(xaml));
                // The loaded root is stored in _root as a UIElement, and the cast throws
                // InvalidCastException if the markup's root ever stops being one. Every Name in
                // the markup is registered in the name scope created by this load, which is why a
                // repeated Name makes this call fail at run time.
                _root = (UIElement)XamlReader.Load(reader);
            }

            // The markup's root element is a Grid, so this is the same object as _root seen as a
            // Grid. The as cast gives null only if that root element changes type, and every
            // _FindName call below searches from this grid.
            var grid = _root as Grid;

            // Each _FindName call asks for the element with the given Name and the given type, and
            // the strings here must match the Name attributes in the markup exactly. The results
            // are kept in fields because handlers and other methods of the class read them after
            // _Build has returned.
            _lstFamilias = _FindName<ListBox>(grid, "lstFamilias");
            _lblInfo = _FindName<TextBlock>(grid, "lblInfo");
            // The empty-preview message and panelPreviewTag occupy the same cell. The markup
            // starts the panel Collapsed, so only the message shows until a family's preview is
            // displayed.
            _lblPreviewVazio = _FindName<TextBlock>(grid, "lblPreviewVazio");
            _panelPreviewTag = _FindName<Border>(grid, "panelPreviewTag");
            // The tag image has Stretch Uniform inside the fixed 140-wide column, so it keeps its
            // aspect ratio. Its width is capped by the border's margin of 4 and padding of 8 on
            // each side: 140 - 8 - 16 = 116 pixels at most.
            _imgPreview = _FindName<Image>(grid, "imgPreview");
            // The preview border is not kept in a field. It is handed straight to
            // AplicarMolduraDaPrevia, the only place in this method that touches it, before
            // TemaEscuroCartoes walks the grid.
            AplicarMolduraDaPrevia(_FindName<Border>(grid, "bordaPreviewTag"));
            // (15/09, D-015) cartoes nascem claros e o tema escuro os vira ANTES do terceiro
            // passe de layout (ContentRendered). Robusto a cartao novo no XAML: a lista nao e
            // fixa, vai pelo nome do recurso.
            TemaEscuroCartoes.Aplicar(grid);
            // The name and types labels start with the placeholder text from the markup, 'Nome da
            // Família' and 'Tipos disponíveis: --', and nothing in this method replaces it.
            _lblTagNome = _FindName<TextBlock>(grid, "lblTagNome");
            _lblTagTipo = _FindName<TextBlock>(grid, "lblTagTipo");
            // The combo has no items in the markup. Its SelectionChanged handler is attached
            // further down, after the family buttons are wired.
            _cmbPreviewTipo = _FindName<ComboBox>(grid, "cmbPreviewTipo");
            // The mapping controls belong to the card that the markup starts Collapsed, in the
            // same row as the view-preview card. They are still looked up and wired here exactly
            // like visible controls, and the combos inside that card are built below.
            _lblMapeamentoVazio = _FindName<TextBlock>(grid, "lblMapeamentoVazio");
            _lblMapeamentoHeader = _FindName<TextBlock>(grid, "lblMapeamentoHeader");
            // panelMapeamento is the ScrollViewer inside the mapping card, while the card itself
            // is named cardMapeamentoDormente. The two Names must stay distinct because both live
            // in the one name scope of this load.
            _panelMapeamento = _FindName<ScrollViewer>(grid, "panelMapeamento");
            // The two organisation toggles are Borders, not Buttons, so they have no Click event
            // and are wired through MouseLeftButtonDown further down.
            _btnOrgSistema = _FindName<Border>(grid, "btnOrgSistema");
            _btnOrgFamilia = _FindName<Border>(grid, "btnOrgFamilia");
            // Minimum 0, Maximum 100 and snapping to ticks every 5 come from the markup. The value
            // placed in the slider below comes from the stored setting, not from the 50
            // concatenated into the markup.
            _sliderPoluicao = _FindName<Slider>(grid, "sliderPoluicao");
            // The badge text is built in the markup by concatenating the number 50 between the
            // quote and the percent sign, giving '50%' until the first badge update replaces it.
            _lblPoluicaoValor = _FindName<TextBlock>(grid, "lblPoluicaoValor");
            // The badge is taken as the label's direct parent: in the markup the TextBlock is the
            // only child of the orange Border, so Parent is that Border. Wrapping the label in any
            // other container would make this as cast yield null. The ?. turns a missing label
            // into null as well, instead of throwing.
            _badgePoluicao = _lblPoluicaoValor?.Parent as Border;
            // The view image and the notice panel share one cell, and the notice starts Collapsed.
            // Both are kept in fields for the preview update that runs right below and on every
            // slider change.
            _imgPreviewVista = _FindName<Image>(grid, "imgPreviewVista");
            _avisoPreviewVista = _FindName<StackPanel>(grid, "avisoPreviewVista");

            // The stored density is loaded before the slider is touched, so _poluicaoVisual
            // already holds it when it is copied into the slider. The load runs even when no
            // slider was found.
            _CarregarPoluicao();
            // Without a slider, neither the badge nor the view preview is updated anywhere in this
            // method, and they keep the markup's initial 50% look and an unset image.
            if (_sliderPoluicao != null)
            {
                // The value is set before ValueChanged is subscribed, so this assignment never
                // reaches the handler below. That is why the badge and the view preview are
                // refreshed by hand right after it; subscribing first would run both updates twice
                // for the same value. The slider coerces the value into 0..100, so a stored 150
                // leaves the slider at 100 while _poluicaoVisual stays 150 until the first change.
                _sliderPoluicao.Value = _poluicaoVisual;
                // Badge first and then the view preview, the same order the change handler uses.
                _AtualizarBadgePoluicao();
                _AtualizarPreviewVista();
                // Each change copies the slider's value back into _poluicaoVisual as an int before
                // the two refreshes run, so both see the new number rather than the previous one.
                _sliderPoluicao.ValueChanged += (s, e) =>
                {
                    // Math.Round uses banker's rounding by default, so 52.5 becomes 52 and 57.5
                    // becomes 58. With snapping to ticks of 5, a drag normally lands on a multiple
                    // such as 55, which converts unchanged.
                    _poluicaoVisual = (int)Math.Round(_sliderPoluicao.Value);
                    _AtualizarBadgePoluicao();
                    // The view preview is refreshed on every value step during a drag, not only
                    // when the drag ends.
                    _AtualizarPreviewVista();
                };
            }
            // Cantos arredondados nos botões de organização
            if (_btnOrgSistema != null) _btnOrgSistema.CornerRadius = new CornerRadius(8);
            if (_btnOrgFamilia != null) _btnOrgFamilia.CornerRadius = new CornerRadius(8);
            // The left toggle passes true and the right one false to _SetOrganizacao. The markup
            // starts the left one styled as selected: filled blue with white text, while the right
            // one is transparent with grey text.
            if (_btnOrgSistema != null) _btnOrgSistema.MouseLeftButtonDown += (s, e) => _SetOrganizacao(true);
            if (_btnOrgFamilia != null) _btnOrgFamilia.MouseLeftButtonDown += (s, e) => _SetOrganizacao(false);

            // The four tabs and their panels sit inside panelMetodo, which the markup starts
            // Collapsed in the same cell as the rules panel. They are still looked up, filled and
            // wired below.
            _btnPlantaBaixa = _FindName<Border>(grid, "btnPlantaBaixa");
            _btnCorte = _FindName<Border>(grid, "btnCorte");
            _btnElevacao = _FindName<Border>(grid, "btnElevacao");
            _btnVista3D = _FindName<Border>(grid, "btnVista3D");
            // The four StackPanels share one Grid cell inside a single ScrollViewer, so only their
            // Visibility decides which one shows. The markup starts the plan-view panel Visible
            // and the other three Collapsed.
            _stackPlantaBaixa = _FindName<StackPanel>(grid, "stackPlantaBaixa");
            _stackCorte = _FindName<StackPanel>(grid, "stackCorte");
            _stackElevacao = _FindName<StackPanel>(grid, "stackElevacao");
            _stackVista3D = _FindName<StackPanel>(grid, "stackVista3D");

            // Building the rules is timed as its own DiagAba step, separate from the conditions
            // that follow.
            using (var _aba1refpasso = DiagAba.Passo("TagConexao", "regras (_MontarRegras)"))
            {
                // _MontarRegras receives the root grid rather than individual fields, so the rule
                // list, the new-rule and restore buttons it works with must be reachable from
                // there. All of them sit in vistaRegrasConexao, which the markup starts Collapsed
                // behind the conditions view.
                _MontarRegras(grid);
            }
            // The conditions view is the one the rules column shows first. Its list ScrollViewer
            // starts Collapsed and the 'Nenhuma condição.' card visible, and
            // _MontarCondicoesConexao gets the same root grid to reach them and the empty
            // hostSeletorConexao Border.
            _MontarCondicoesConexao(grid);
            // Each panel gets its cards from _PreencherCardsMetodo with a key of its own. The
            // filling keys ('Planta', 'Corte', 'Elevacao', 'Vista3D') are not the same set that
            // _TrocarMetodo receives below, where the plan view is 'PlantaBaixa', so each set must
            // keep matching what its own method expects.
            _PreencherCardsMetodo(_stackPlantaBaixa, "Planta");
            _PreencherCardsMetodo(_stackCorte, "Corte");
            _PreencherCardsMetodo(_stackElevacao, "Elevacao");
            _PreencherCardsMetodo(_stackVista3D, "Vista3D");

            // The tabs are Borders, so clicks arrive through MouseLeftButtonDown, and each one
            // passes the view name to _TrocarMetodo as a string.
            if (_btnPlantaBaixa != null) _btnPlantaBaixa.MouseLeftButtonDown += (s, e) => _TrocarMetodo("PlantaBaixa");
            if (_btnCorte != null) _btnCorte.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Corte");
            if (_btnElevacao != null) _btnElevacao.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Elevacao");
            if (_btnVista3D != null) _btnVista3D.MouseLeftButtonDown += (s, e) => _TrocarMetodo("Vista3D");

            // The search TextBox and its placeholder TextBlock share one cell. The TextBox is
            // declared after the placeholder, so it draws on top, and its Transparent background
            // lets the placeholder text show through.
            var txtBusca = _FindName<TextBox>(grid, "txtBuscaFamilia");
            var txtBuscaPh = _FindName<TextBlock>(grid, "txtBuscaPlaceholder");
            // The handler is attached only when the box exists. The placeholder is checked
            // separately inside it, so a missing placeholder still leaves filtering working.
            if (txtBusca != null) txtBusca.TextChanged += (s, e) =>
            {
                // The placeholder hides as soon as there is any text, including spaces alone,
                // since IsNullOrEmpty is false for '  '. Clearing the box back to empty shows it
                // again.
                if (txtBuscaPh != null) txtBuscaPh.Visibility = string.IsNullOrEmpty(txtBusca.Text) ? Visibility.Visible : Visibility.Collapsed;
                // The whole current text, untrimmed, goes to _FiltrarLista on every change,
                // including each keystroke and a paste.
                _FiltrarLista(txtBusca.Text);
            };

            // The family buttons are real Buttons and use Click, unlike the Border-based toggles,
            // tabs and rule buttons.
            var btnImportar = _FindName<Button>(grid, "btnImportarFamilia");
            var btnCopiar = _FindName<Button>(grid, "btnCopiarFamilia");
            var btnRenomear = _FindName<Button>(grid, "btnRenomearFamilia");
            var btnExcluir = _FindName<Button>(grid, "btnExcluirFamilia");

            // Every family action gets BuiltInCategory.OST_PipeFittingTags, Revit's pipe fitting
            // tag category, together with the list field by ref, which allows the action to store
            // a different list object in _familias. The ListBox and the window go in alongside
            // them.
            if (btnImportar != null) btnImportar.Click += (s, e) => ImportarFamiliaAction.Execute(_doc, _window, ref _familias, _lstFamilias, BuiltInCategory.OST_PipeFittingTags);
            // _famSelecionada is a field read inside the lambda, so copy and rename receive
            // whatever family is selected at click time, or null when none is, not the value at
            // the moment the handler was attached.
            if (btnCopiar != null) btnCopiar.Click += (s, e) => CopiarFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, BuiltInCategory.OST_PipeFittingTags);
            if (btnRenomear != null) btnRenomear.Click += (s, e) => RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, BuiltInCategory.OST_PipeFittingTags);
            // Unlike the other actions, delete is followed by local clean-up, so the page does not
            // keep showing the removed family.
            if (btnExcluir != null) btnExcluir.Click += (s, e) =>
            {
                // ExcluirFamiliaAction is the only family action here that receives no window.
                ExcluirFamiliaAction.Execute(_doc, _famSelecionada, ref _familias, _lstFamilias, BuiltInCategory.OST_PipeFittingTags);
                // The field is cleared before the two refreshes, so both see no selected family
                // when they rebuild the mapping and the tag preview.
                _famSelecionada = null;
                _RefreshMapeamento();
                _RefreshPrevia();
            };
            // The preview-type combo is wired to the named method _OnPreviewTipoChanged instead of
            // a lambda, and only when the combo was found.
            if (_cmbPreviewTipo != null) _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            // stackMapeamento is looked up right before the mapping combos are built. It is the
            // StackPanel inside the collapsed panelMapeamento ScrollViewer.
            _stackMapeamento = _FindName<StackPanel>(grid, "stackMapeamento");
            // The step label carries the number of project systems, counting null as 0: with three
            // systems it reads 'mapeamento dormente (3 sistema(s))'. Whatever _sistemasProjeto
            // holds at this point is what gets counted.
            using (var _aba1refpasso = DiagAba.Passo("TagConexao", "mapeamento dormente (" + (_sistemasProjeto?.Count ?? 0) + " sistema(s))"))
            {
                // The mapping combos are built before the family list is filled and before its
                // selection handler exists. This way they are in place when the first selection
                // refreshes the mapping and collects TiposPorDisciplina from _cmbDisc.
                _ConstruirCombosMapeamento();
            }

            // Filling the family list is timed as its own DiagAba step.
            using (var _aba1refpasso = DiagAba.Passo("TagConexao", "lista de familias"))
            {
                // The list is filled while no SelectionChanged handler is attached, so filling it
                // cannot run the selection logic below. A selection made during filling goes
                // unhandled until the next change.
                _PreencherListaFamilias();
            }

            // The handler is attached after filling and before the saved family is applied. As a
            // result, a selection that restoring makes on the list takes the same path as a user
            // click.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // Any family document opened for editing, and its preview view, is passed by ref
                // to FecharFamiliaAberta before the new selection is read, which allows the action
                // to reset those fields. This runs even when the selection changes to nothing.
                EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
                // SelectedIndex -1 means nothing is selected and gives null. Otherwise the item's
                // ToString is taken as the family name, so list items must render exactly as a
                // family's Nome.
                string nomeSel = _lstFamilias.SelectedIndex >= 0 ? _lstFamilias.SelectedItem?.ToString() : null;
                // FirstOrDefault takes the first family whose Nome equals the text, so with two
                // families of the same name the first one in _familias wins. A name not found in
                // _familias gives null, just like an empty selection.
                _famSelecionada = !string.IsNullOrEmpty(nomeSel)
                    ? _familias.FirstOrDefault(f => f.Nome == nomeSel)
                    : null;
                // Sem refrescar a previa, selecionar outra familia deixava o
                // preview da anterior. Mapeamento tambem, pelo mesmo motivo.
                _RefreshMapeamento();
                _RefreshPrevia();
                // FamiliaSelecionada is set after both refreshes, to the selected family's name or
                // to null.
                FamiliaSelecionada = _famSelecionada?.Nome;
                // The mapping is collected from DISCIPLINAS and the discipline combos after
                // _RefreshMapeamento has run for the new family. It is null, rather than an empty
                // result, when no family is selected.
                TiposPorDisciplina = _famSelecionada != null
                    ? ColetarMapeamentoAction.Execute(DISCIPLINAS, _cmbDisc)
                    : null;
            };
            // Applying the saved family is the last synchronous step, timed on its own. By now the
            // list, its handler, the rules, the conditions and the mapping combos all exist.
            using (var _aba1refpasso = DiagAba.Passo("TagConexao", "familia salva (selecao -> mapeamento, regras, previa)"))
            {
                // The saved family is applied only once the selection, mapping, rules and preview
                // it touches have been built above.
                _AplicarFamiliaSalva();
            }
            // Restoring the saved disciplines is queued on the list's dispatcher instead of called
            // now. BeginInvoke returns at once, so the call runs only after _Build and its caller
            // have returned and the dispatcher reaches it. It therefore sees the state left by
            // _AplicarFamiliaSalva, including any TiposPorDisciplina set by the selection handler.
            _lstFamilias.Dispatcher.BeginInvoke(new Action(() => _AplicarDisciplinasSalvas()));
        }
    }
}
