/*
 * Builds the accessory-tag page: it parses one XAML layout, pulls its named elements into fields,
 * attaches a panel built in code, and wires every event handler. The layout has three columns: the
 * annotation-family list with search and family buttons, the tag preview above the tag-density
 * card, and a host Border for the sigla column built in code. The order of steps matters. The
 * density is loaded before the slider is placed, and the list is filled before its selection
 * handler is attached. The saved family is applied after that handler exists, and saved
 * disciplines are queued on the dispatcher so they run after this method returns. The handlers
 * share page state: _famSelecionada, _familias, _poluicaoVisual and the references to an open
 * family document.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;
using Autodesk.Revit.DB;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Familias.TagConexao;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagAcessorio
{
    public partial class TagAcessorioPage : ITagPage, IPaginaReaproveitavel, Artemis.FrontEnd.Preferencias.IParteRestauravel
    {
        /// <summary>
        /// Creates the whole visual tree and all the bindings in one pass. _root is only assigned
        /// here. The partial class's other methods (_RefreshPrevia, _RefreshMapeamento,
        /// _AtualizarPreviewDensidade and the rest) read the fields this method fills, so those
        /// fields are only meaningful after it has run.
        /// </summary>
        private void _Build()
        {
            // The layout is one string with ArtemisStyles.ResourcesXaml spliced into
            // Grid.Resources. The styles named by StaticResource below (BtnPillPrimary,
            // BtnPillOutline) must come from that block, or parsing fails. The column widths are
            // 300 fixed, then 8, star, 8, star, so the preview column and the sigla column split
            // the remaining width equally. The slider runs 0..100 with ticks every 5, which gives
            // 21 snap positions (0, 5, ..., 100). The hard-coded '50%' and its pill colour are
            // only the starting look until code repaints them.
            var xaml = ArtemisStyles.AplicarTema(@"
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
         (19/09, fix1909, D-055) IGUAL a coluna esquerda da Tag de Conexoes
         (TagConexaoPage.cs, COLUNA 0): busca, lista, Importar de 44 px,
         Copiar/Renomear/Excluir de 36 px, cartao BRANCO de densidade (raio 12,
         padding 16,18, titulo 13,5, pilula 12,5 que acompanha o valor, trilha
         semaforo de 10 px, thumb de 20) e a caixa da familia com o icone de
         informacao. Mesmos tamanhos, mesma ordem, mesmos espacamentos.
         Diferencas de proposito: a lupa e um Path (a da Conexao e emoji) e, no
         tema Escuro, titulo/fio/lupa vem do ArtemisTheme
         (_AplicarTemaEscuroDensidade).
         [SUPERSEDED 19/09] o bloco lavanda (#F7F3FF) de 11,5 px, thumb de 18,
         pilula roxa e botoes com emoji.
         Chave e valor NAO mudaram: poluicao_acessorio, int 0..100, padrao 50.
    ═══════════════════════════════════════════════════ -->
    <Border Grid.Column='0' Background='White'
            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
        <Border.Effect>
            <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
        </Border.Effect>
        <Grid Margin='14,14,14,14'>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='8'/>
                <RowDefinition Height='34'/>
                <RowDefinition Height='8'/>
                <RowDefinition Height='*'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>

            <StackPanel Grid.Row='0' Orientation='Horizontal' VerticalAlignment='Center'>
                <TextBlock Text='&#xE1CB;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                           Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                <TextBlock Text='Famílias de Anotação'
                           Foreground='#0F1B3D' FontWeight='SemiBold'
                           FontFamily='Segoe UI' FontSize='14' VerticalAlignment='Center'/>
            </StackPanel>

            <Border Grid.Row='2' Background='#F5F7FB' BorderBrush='#E5E8F0'
                    BorderThickness='1' CornerRadius='8' Padding='10,0'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='6'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <!-- lupa: Path 16x16 (a largura medida do emoji da Conexao: a caixa de
                         texto fica no MESMO x, 58); tinta 2,45..13,95 nos dois eixos com o
                         meio traco - cabe, centrada -->
                    <Path Grid.Column='0' Name='icoBuscaFamilia' Width='16' Height='16' Stretch='None'
                          Data='M 3.2,7 A 3.8,3.8 0 1 1 10.8,7 A 3.8,3.8 0 1 1 3.2,7 Z M 9.7,9.7 L 13.2,13.2'
                          Stroke='#8B92A3' StrokeThickness='1.5'
                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                          VerticalAlignment='Center'/>
                    <Grid Grid.Column='2'>
                        <TextBlock Name='txtBuscaPlaceholder' Text='Buscar família...'
                                   FontFamily='Segoe UI' FontSize='12'
                                   Foreground='#9CA3AF' VerticalAlignment='Center'
                                   IsHitTestVisible='False' Padding='2,4,0,4'/>
                        <TextBox Name='txtBuscaFamilia'
                                 BorderThickness='0' Background='Transparent'
                                 FontFamily='Segoe UI' FontSize='12' Foreground='#0F1B3D'
                                 VerticalAlignment='Center' Padding='0,4'/>
                    </Grid>
                </Grid>
            </Border>

            <ListBox Name='lstFamilias' Grid.Row='4' BorderThickness='0'
                     Background='Transparent'
                     ScrollViewer.VerticalScrollBarVisibility='Auto'
                     ScrollViewer.HorizontalScrollBarVisibility='Disabled'/>

            <Border Grid.Row='5' Background='Transparent' Margin='0,12,0,0' Padding='0'>
                <Grid>
                    <Grid.RowDefinitions>
                        <RowDefinition Height='Auto'/>
                        <RowDefinition Height='8'/>
                        <RowDefinition Height='Auto'/>
                    </Grid.RowDefinitions>
                    <Button Grid.Row='0' Name='btnImportarFamilia'
                            Style='{StaticResource BtnPillPrimary}'
                            FontSize='13' Height='44' Padding='12,0'
                            HorizontalAlignment='Stretch'>
                        <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                            <TextBlock Text='&#xE710;' FontFamily='Segoe MDL2 Assets'
                                       FontSize='14' Margin='0,0,8,0' VerticalAlignment='Center'/>
                            <TextBlock Text='Importar Família' VerticalAlignment='Center'/>
                        </StackPanel>
                    </Button>
                    <Grid Grid.Row='2'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='8'/>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='8'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <Button Grid.Column='0' Name='btnCopiarFamilia'
                                Style='{StaticResource BtnPillOutline}'
                                FontSize='11.5' Height='36' Padding='2,0'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#xE8C8;' FontFamily='Segoe MDL2 Assets'
                                           FontSize='13' Margin='0,0,5,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Copiar' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='2' Name='btnRenomearFamilia'
                                Style='{StaticResource BtnPillOutline}'
                                FontSize='11.5' Height='36' Padding='2,0'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#xE70F;' FontFamily='Segoe MDL2 Assets'
                                           FontSize='13' Margin='0,0,5,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Renomear' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                        <Button Grid.Column='4' Name='btnExcluirFamilia'
                                Style='{StaticResource BtnPillOutline}'
                                FontSize='11.5' Height='36' Padding='2,0'>
                            <StackPanel Orientation='Horizontal' HorizontalAlignment='Center'>
                                <TextBlock Text='&#xE74D;' FontFamily='Segoe MDL2 Assets'
                                           FontSize='13' Margin='0,0,5,0' VerticalAlignment='Center'/>
                                <TextBlock Text='Excluir' VerticalAlignment='Center'/>
                            </StackPanel>
                        </Button>
                    </Grid>
                </Grid>
            </Border>

            <Border Grid.Row='7' Background='#F5F7FB'
                    BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'
                    Margin='0,12,0,0' Padding='12,12'>
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='Auto'/>
                        <ColumnDefinition Width='8'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <TextBlock Grid.Column='0' Text='&#xE946;'
                               FontFamily='Segoe MDL2 Assets' FontSize='13'
                               Foreground='#1464BE'
                               VerticalAlignment='Top' Margin='0,2,0,0'/>
                    <TextBlock Grid.Column='2' Name='lblInfo'
                               Text='Nenhuma família selecionada.'
                               FontFamily='Segoe UI' FontSize='11.5' Foreground='#6B7280'
                               TextWrapping='Wrap' VerticalAlignment='Center'/>
                </Grid>
            </Border>
        </Grid>
    </Border>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 1 — PREVIEW DA TAG + PREVIEW DA DENSIDADE (19/09, D-055)
         (18/09, onda 3, T11d/e) o bloco 'Condicoes de Tag' saiu: a tag
         por condicao mora na coluna das Siglas (D-020) e as condicoes
         antigas aparecem la, ACIMA das regras (19/09, achados 1 e 4).
    ═══════════════════════════════════════════════════ -->
    <Grid Grid.Column='2'>
        <!-- (07/10, D-199) 'mesma coisa aqui para aumentar o tamanho da visualizacao': a linha da previa
             da tag e Auto, como na Tag de Conexoes (altura do conteudo, sem o Editar Familia); o que
             sobra vai para a imagem da densidade abaixo. [SUPERSEDED 07/10, D-199] Height='200' fixa. -->
        <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='8'/>
            <!-- (23/09) a Densidade nao ocupa mais linha propria: ela virou o topo do cartao
                 do preview, que e esta linha '*'. -->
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
                            <!-- (07/10, revisao) o nome em UMA linha (reticencias + dica com o nome inteiro): o papel
                                 tem a altura deste texto, e um nome de 2 linhas (o '<nome> - Cópia' que o Copiar
                                 Familia propoe) levava o papel a 132 x 107 e o cartao a 174 (o revisor mediu).
                                 Assim o papel fica 132 x 89 com qualquer nome e o cartao nao pula ao trocar de familia.
                                 [SUPERSEDED 07/10, revisao] TextWrapping='Wrap' no lblTagNome. -->
                            <StackPanel Name='stackInfoTag' Grid.Column='0' VerticalAlignment='Center' Margin='4,0,12,0'>
                                <TextBlock Name='lblTagNome' Text='Nome da Família'
                                           FontSize='13' FontWeight='Bold' Foreground='#1E3A6A'
                                           TextWrapping='NoWrap' TextTrimming='CharacterEllipsis'
                                           ToolTip='{Binding Text, RelativeSource={RelativeSource Self}}'
                                           Margin='0,0,0,4'/>
                                <TextBlock Name='lblTagTipo' Text='Tipos disponíveis: --'
                                           FontSize='10' Foreground='#888' Margin='0,0,0,12'/>
                                <TextBlock Text='Visualizar tipo:' FontSize='10'
                                           Foreground='#666' Margin='0,0,0,4'/>
                                <ComboBox Name='cmbPreviewTipo' FontSize='11'
                                          Height='26' Margin='0,0,0,8'/>
                                <!-- (07/10, D-199) o btnEditarFamilia saiu deste cartao, como na Tag de
                                     Conexoes. Ele so existia aqui na aba (a coluna da esquerda tem Importar,
                                     Copiar, Renomear e Excluir). [SUPERSEDED 07/10, D-199] o Button
                                     'Editar Familia' (lapis) abaixo do combo. -->
                            </StackPanel>
                            <!-- (19/09, fix1909 r2) o papel claro da Tag de Conexoes (#F4F6FA, fora do
                                 AplicarTema de proposito; fio de 1 px pelo tema no codigo -
                                 TagConexaoPage.AplicarMolduraDaPrevia): a tag e desenho escuro sobre
                                 claro. A padrao RaltaTix vem VETORIAL da DLL (TagAcessorioPage.PreviaTag.cs). -->
                            <!-- (07/10, D-199) o papel com a ALTURA do texto ao lado (Height = ActualHeight do
                                 stackInfoTag), como na Tag de Conexoes: la a previa e um bitmap que so reduz e
                                 nunca pede mais altura que o texto; aqui a tag vem VETORIAL (DrawingImage) e,
                                 na linha Auto, a VMT (114 x 101) puxava o cartao para 186 DIP e o papel para
                                 132 x 119 (a Conexao: 156 e 132 x 89; medido no render-abas-familias -Cartoes).
                                 Agora o desenho cabe no papel (Uniform) e o papel nao manda na altura. -->
                            <Grid Grid.Column='1' Height='{Binding ActualHeight, ElementName=stackInfoTag}'>
                                <Border Name='bordaPreviewTag' Background='#F4F6FA'
                                        CornerRadius='8' Padding='8' Margin='4'>
                                    <Image Name='imgPreview' Stretch='Uniform'
                                           HorizontalAlignment='Center' VerticalAlignment='Center'
                                           SnapsToDevicePixels='True'
                                           RenderOptions.BitmapScalingMode='HighQuality'/>
                                </Border>
                            </Grid>
                        </Grid>
                    </Border>
                </Grid>
            </Grid>
        </Border>

        <!-- PREVIEW DA DENSIDADE (19/09, fix1909, D-055) - no lugar do Metodo de
             Detalhamento, que ficou DORMENTE no codigo (_MontarCartaoMetodoDormente).
             O mesmo cartao do 'Preview da Vista' da Tag de Conexoes; o desenho segue a
             conta REAL do 05.5 - cota POR TIPO (PreviewDensidadeAcessorio). Com imagem
             real embutida (Artemis.PreviewDensidadeAcessorio.densidade_NNN.*), ela entra
             no lugar do desenho. -->
        <Border Grid.Row='2' Name='panelPreviewDensidade' Background='White'
                BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='Auto'/>
                </Grid.RowDefinitions>
            <!-- (23/09) UM cartao so, como o cardDensidadePeca da Tag de Pecas: pedido do
                 Caio - 'nao sao dois cards separados com preview e densidade e tudo no
                 mesmo'. O cabecalho proprio do preview saiu; o titulo do cartao agora e o
                 da densidade, e a previa e a ultima linha. -->
                <StackPanel Grid.Row='0'>
                    <!-- Header -->
                    <Grid Margin='0,0,0,12'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center'>
                            <TextBlock Text='&#xE9E9;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                                       Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                            <TextBlock Name='lblDensidadeTitulo'
                                       Text='Densidade de Tags'
                                       FontSize='13.5' FontWeight='SemiBold'
                                       Foreground='#0D1B3E'
                                       VerticalAlignment='Center'/>
                        </StackPanel>
                        <!-- #F57F17 = a cor que _AtualizarBadgePoluicao produz em 50%
                             (o padrao); o codigo repinta com o valor lido do cfg. -->
                        <Border Grid.Column='1'
                                Background='#F57F17' CornerRadius='13'
                                Padding='13,5' MinWidth='60'>
                            <TextBlock Name='lblPoluicaoValor'
                                       Text='50%' FontSize='12.5'
                                       FontWeight='Bold' Foreground='White'
                                       HorizontalAlignment='Center'/>
                        </Border>
                    </Grid>

                    <!-- Slider com track customizado -->
                    <Slider Name='sliderPoluicao'
                            Minimum='0' Maximum='100'
                            Value='50' IsSnapToTickEnabled='True'
                            TickFrequency='5' SmallChange='5' LargeChange='10'
                            Height='32'>
                        <Slider.Resources>
                            <Style TargetType='Thumb'>
                                <Setter Property='Width' Value='20'/>
                                <Setter Property='Height' Value='20'/>
                                <Setter Property='Template'>
                                    <Setter.Value>
                                        <ControlTemplate TargetType='Thumb'>
                                            <Grid>
                                                <!-- Sombra -->
                                                <Ellipse Width='20' Height='20'
                                                         Fill='#20000000' Margin='0,1,0,-1'/>
                                                <!-- Circulo externo -->
                                                <Ellipse Width='20' Height='20'
                                                         Fill='White'
                                                         Stroke='#5B3FA0'
                                                         StrokeThickness='2.5'/>
                                                <!-- Ponto central -->
                                                <Ellipse Width='7' Height='7'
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
                                    <!-- Track background (gradiente semaforo) -->
                                    <Border Height='10' CornerRadius='5'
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
                                        <Border CornerRadius='4.5'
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
                    <Grid Margin='2,10,2,0'>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='*'/>
                        </Grid.ColumnDefinitions>
                        <StackPanel Grid.Column='0' Orientation='Horizontal'
                                    HorizontalAlignment='Left'>
                            <Ellipse Width='7' Height='7' Fill='#4CAF50'
                                     VerticalAlignment='Center' Margin='0,0,5,0'/>
                            <TextBlock Text='Limpo' FontSize='10.5'
                                       Foreground='#558B2F'/>
                        </StackPanel>
                        <StackPanel Grid.Column='1' Orientation='Horizontal'
                                    HorizontalAlignment='Center'>
                            <Ellipse Width='7' Height='7' Fill='#FFC107'
                                     VerticalAlignment='Center' Margin='0,0,5,0'/>
                            <TextBlock Text='Equilibrado' FontSize='10.5'
                                       Foreground='#F57F17'/>
                        </StackPanel>
                        <StackPanel Grid.Column='2' Orientation='Horizontal'
                                    HorizontalAlignment='Right'>
                            <Ellipse Width='7' Height='7' Fill='#E53935'
                                     VerticalAlignment='Center' Margin='0,0,5,0'/>
                            <TextBlock Text='Detalhado' FontSize='10.5'
                                       Foreground='#C62828'/>
                        </StackPanel>
                    </Grid>
                </StackPanel>
                <Border Grid.Row='1' Margin='0,12,0,0' CornerRadius='8'
                        Background='#FFFFFF' BorderBrush='#E5E8F0' BorderThickness='1'
                        ClipToBounds='True'>
                    <Grid>
                        <!-- Stretch Uniform + centralizado: o quadro do desenho e fixo
                             (600 x 400), entao ele nao anda; so as tags mudam.
                             (07/10, D-181) com as imagens reais embutidas (800 x 545, o MESMO
                             quadro nos 16 degraus) vale o mesmo: centrada, sem cortar. -->
                        <Image Name='imgPreviewDensidade' Stretch='Uniform'
                               Margin='10' HorizontalAlignment='Center'
                               VerticalAlignment='Center'
                               RenderOptions.BitmapScalingMode='HighQuality'
                               SnapsToDevicePixels='True'/>
                        <StackPanel Name='avisoPreviewDensidade' Visibility='Collapsed'
                                    VerticalAlignment='Center' HorizontalAlignment='Center'>
                            <TextBlock Text='Prévia indisponível.'
                                       FontFamily='Segoe UI' FontSize='12.5' Foreground='#6B748C'
                                       HorizontalAlignment='Center'/>
                        </StackPanel>
                    </Grid>
                </Border>
                <!-- (07/10, D-198/D-199) o cartao igual ao da Tag de Conexoes: sai o 'NN%' repetido
                     (lblResumoDensidade: a pilula do cabecalho ja diz) e o paragrafo da regra
                     (lblRegraDensidade); a imagem (linha '*') fica com a altura que eles ocupavam.
                     A legenda por tipo so existe com o DESENHO de exemplo (sem as imagens reais na DLL)
                     e continua aqui, recolhida enquanto houver imagem real.
                     [SUPERSEDED 07/10, D-198/D-199] StackPanel Margin 2,12,2,0 com lblResumoDensidade,
                     gridLegendaDensidade e lblRegraDensidade ('Vale por tipo: 0% = 1 tag por tipo...'). -->
                <Grid Grid.Row='2' Name='gridLegendaDensidade' Margin='2,12,2,0'/>
            </Grid>
        </Border>
    </Grid>

    <!-- ═══════════════════════════════════════════════════
         COLUNA 2 — SIGLAS DOS ACESSORIOS (18/09, onda 3, T11d/e:
         PainelSiglas, montado em codigo)
    ═══════════════════════════════════════════════════ -->
    <Border Name='hostSiglas' Grid.Column='4'/>
</Grid>");

            // XamlReader.Load throws on malformed markup or on an unresolved StaticResource. That
            // happens before any field below is assigned, so a layout error leaves the page
            // without controls rather than half-wired.
            _root = (UIElement)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));

            // The outermost element of the string is a Grid, so this cast yields the root from
            // which every named lookup below starts.
            var root = _root as Grid;

            // Each lookup uses the Name given in the XAML. Renaming an element there without
            // changing the string here breaks the lookup, and most later uses guard against a null
            // result rather than failing.
            _lstFamilias         = _FindName<ListBox>(root, "lstFamilias");
            _lblInfo             = _FindName<TextBlock>(root, "lblInfo");
            _lblPreviewVazio     = _FindName<TextBlock>(root, "lblPreviewVazio");
            _panelPreviewTag     = _FindName<Border>(root, "panelPreviewTag");
            // _imgPreview is the image inside the light preview paper. Its Source is what the edit
            // button below saves and may restore.
            _imgPreview          = _FindName<Image>(root, "imgPreview");
            // (19/09, fix1909 r2) o papel claro como na Tag de Conexoes
            // (a padrao RaltaTix vem vetorial da DLL no TagAcessorioPage.PreviaTag.cs).
            TagConexaoPage.AplicarMolduraDaPrevia(_FindName<Border>(root, "bordaPreviewTag"));
            _lblTagNome          = _FindName<TextBlock>(root, "lblTagNome");
            _lblTagTipo          = _FindName<TextBlock>(root, "lblTagTipo");
            _cmbPreviewTipo      = _FindName<ComboBox>(root, "cmbPreviewTipo");
            // Looked up by name like the rest. Its users must cope with a null field when no
            // element carries that name.
            _lblMapeamentoHeader = _FindName<TextBlock>(root, "lblMapeamentoHeader");
            _stackCondicoes      = _FindName<StackPanel>(root, "stackCondicoes");
            // _RefreshCondicoes runs here on whatever _stackCondicoes holds at this point. It runs
            // again after the sigla column is built, on a panel created in code.
            _RefreshCondicoes();

            // Siglas dos Acessorios (LOCKED onda 3) montada na coluna 2 (D-020:
            // a tag por condicao mora aqui).
            var hostSiglas = _FindName<Border>(root, "hostSiglas");
            // Everything in this block, including the exceptions panel and the second condition
            // refresh, happens only when the host Border is found.
            if (hostSiglas != null)
            {
                // The sigla column gets the accessory category, the sigla table, the Revit
                // document and the window. It also gets _FamiliasDeTag and _FamiliaDasPreferencias
                // exactly as passed here; how it uses them is decided inside PainelSiglas.
                _painelSiglas = new PainelSiglas(
                    CategoriaSigla.Acessorio,          // T7: catalogo de nomeacao proprio
                    _tabelaSiglas, _doc, _window,      // T5: previa VERDADEIRA no Revit
                    _FamiliasDeTag,                    // D-028: so as DELES, selecionaveis
                    _FamiliaDasPreferencias);          // D-028: popup abre no escolhido
                // T6: Importar de fabrica - 'Escolher Outros...' passa a ser opcao da
                // caixinha 'Familia da tag' dentro do popup 'Adicionar condicao'.
                _painelSiglas.ImportarFamilia =
                    _ =>
                    {
                        // The callback ignores its argument and returns whatever
                        // _ImportarFamiliaDaCondicao yields for this page's window. An import
                        // started from the condition popup therefore runs the page's own import
                        // path.
                        return _ImportarFamiliaDaCondicao(_window);
                    };
                // 18/09 (T9/T10): 'Restaurar Tudo' desta coluna cobre as cinco abas
                _painelSiglas.AoRestaurarTudo = _aoRestaurarTudo;
                // 19/09, fix1909 §Esquerda: 'Restaurar de fabrica' PROPRIO da coluna
                // das siglas — a familia de anotacao em uso + a densidade de tags.
                _painelSiglas.AoRestaurarSecao = () =>
                {
                    // The section restore resets the annotation family first and the tag density
                    // second. Both happen on the one callback the sigla column raises.
                    _RestaurarFamiliaPadrao();
                    // Puts the density back to its factory value. Which controls this repaints is
                    // decided inside _RestaurarDensidadeDeFabrica.
                    _RestaurarDensidadeDeFabrica();
                };
                // The extra text tells the user what the section restore also resets. For example,
                // if DensidadeAcessorioDeFabrica() returns 50, the text reads 'a densidade das
                // tags (50%)'.
                _painelSiglas.RestaurarSecaoTambem =
                    "a densidade das tags (" + DensidadeAcessorioDeFabrica() + "%)";
                // The host is a Border, so it holds exactly one child. Assigning Raiz puts the
                // whole sigla column into the third layout column.
                hostSiglas.Child = _painelSiglas.Raiz;

                // D-100: aviso da atualizacao das regras de fabrica.
                if (_tabelaSiglas != null && _tabelaSiglas.MigracoesTela != null
                    && _tabelaSiglas.MigracoesTela.Count > 0)
                    _painelSiglas.AvisoMigracao = "Atualização das regras de fábrica: "
                        + string.Join("; ", _tabelaSiglas.MigracoesTela) + ".";

                // Builds the filter-exception editor for the pipe accessories themselves
                // (OST_PipeAccessory, not their tag category). The window is passed as a lambda,
                // so it is read each time the panel asks for it rather than fixed now.
                _painelExcecoes = new PainelExcecoes(
                    "filtro_ignorar_acessorio_",
                    BuiltInCategory.OST_PipeAccessory,
                    _doc, () => _window, "O acessório");
                // Saved exceptions take priority. Only when _excecoesLidas is null are the older
                // word-based exceptions converted through FiltrosIgnorar.DePalavrasSoFamilia and
                // used instead.
                _painelExcecoes.Definir(_excecoesLidas
                    ?? FiltrosIgnorar.DePalavrasSoFamilia(_excecoesLegado));
                // The exceptions panel is not placed in the XAML tree. It appears only through the
                // sigla column, which receives its root here.
                _painelSiglas.DefinirVistaFiltros(_painelExcecoes.Raiz);

                // (18/09, onda 3, T11d): o bloco 'Condicoes de Tag' da coluna 1
                // sai - a tag por condicao mora aqui (D-020).
                _stackCondicoes = new StackPanel();
                // Refreshes the conditions again, now against the StackPanel created just above
                // rather than one found in the layout.
                _RefreshCondicoes();
            }

            // The handler is attached only when the lookup returns a button. A null result
            // silently skips the wiring.
            var _btnAdicionarCondicao = _FindName<Button>(root, "btnAdicionarCondicao");
            if (_btnAdicionarCondicao != null) _btnAdicionarCondicao.Click += (s, e) =>
            {
                // Passing null asks the dialog for a new condition rather than an edit of an
                // existing one.
                var nova = _AbrirDialogCondicao(null);
                // A null result from the dialog leaves _condicoes untouched. Otherwise the
                // condition is appended at the end and the list is redrawn.
                if (nova != null) { _condicoes.Add(nova); _RefreshCondicoes(); }
            };

            // These three fields are read by _AtualizarBadgePoluicao and the density preview
            // methods. Any of them may be null, so the code below checks before using the slider.
            _sliderPoluicao      = _FindName<Slider>(root, "sliderPoluicao");
            _lblPoluicaoValor    = _FindName<TextBlock>(root, "lblPoluicaoValor");
            // The badge is the Border wrapping the percentage text in the card header. If the
            // label is missing, or its parent is not a Border, _badgePoluicao ends up null.
            _badgePoluicao       = _lblPoluicaoValor?.Parent as Border;

            // 19/09 (fix1909 §Direita, D-055): o preview da DENSIDADE - o MESMO cartao
            // do 'Preview da Vista' da Tag de Conexoes.
            _MontarPreviewDensidade(root);

            // (19/09, fix1909 r2) o TEMA ESCURO vem do ArtemisTheme no codigo - o
            // XAML da coluna 1 esta cheio de cores literais e _AplicarTema nao as troca.
            // So o tema Escuro pinta - sem regressao no Claro.
            _AplicarTemaEscuroDensidade(root);

            // (19/09, fix1909) CARREGA ANTES de posicionar o slider.
            _CarregarPoluicao();
            // Restaura posicao do slider + atualiza preview/badge sem disparar salvamento.
            if (_sliderPoluicao != null)
            {
                // _CarregarPoluicao has already run above, so _poluicaoVisual holds the loaded
                // value. The value is set before ValueChanged is subscribed, so this placement
                // does not go through the handler. RangeBase clamps it to the slider's 0..100
                // range: a loaded 120 shows as 100.
                _sliderPoluicao.Value = _poluicaoVisual;
                // The handler is not attached yet, so the badge text and colour are brought in
                // line with the loaded value by hand.
                _AtualizarBadgePoluicao();
                // Likewise the density preview is drawn once for the loaded value, since no
                // ValueChanged event will do it.
                _AtualizarPreviewDensidade();
                // From here on, every change of the slider, by dragging, the keyboard or code,
                // updates the visual value and both displays.
                _sliderPoluicao.ValueChanged += (s, e) =>
                {
                    // Slider.Value is a double, and Math.Round uses banker's rounding by default.
                    // A value of 47.6 becomes 48, while 52.5 becomes 52 (the nearest even number),
                    // not 53.
                    _poluicaoVisual = (int)Math.Round(_sliderPoluicao.Value);
                    // The badge is refreshed before the preview, and both read _poluicaoVisual as
                    // just rounded.
                    _AtualizarBadgePoluicao();
                    // Nothing is persisted here. The value stays in memory until it is saved from
                    // the sigla column.
                    _AtualizarPreviewDensidade();
                    // NAO grava no Slider.ValueChanged (regra do ARQUITETURA_UX); a densidade
                    // entra na familia ATIVA - 'Salvar nas preferencias' (a coluna das siglas).
                };
            }

            // Busca (com placeholder visual)
            _txtBuscaFamilia = _FindName<TextBox>(root, "txtBuscaFamilia");
            // The placeholder sits in the same Grid cell as the TextBox, and its IsHitTestVisible
            // is False. It is drawn behind the text and never steals clicks.
            var txtBuscaPh   = _FindName<TextBlock>(root, "txtBuscaPlaceholder");
            // Without the TextBox neither the placeholder toggle nor the filtering is wired, and
            // the list stays unfiltered.
            if (_txtBuscaFamilia != null)
            {
                // Runs on every keystroke, paste or programmatic change of the search text.
                _txtBuscaFamilia.TextChanged += (s, e) =>
                {
                    // Hidden rather than Collapsed keeps the placeholder's space, so the search
                    // row does not change height when the first character is typed.
                    if (txtBuscaPh != null)
                        txtBuscaPh.Visibility = string.IsNullOrEmpty(_txtBuscaFamilia.Text)
                            ? Visibility.Visible : Visibility.Hidden;
                    // The full current text is passed each time, so filtering always starts from
                    // the whole text and never from the previous result. An empty string is passed
                    // as is when the box is cleared.
                    _FiltrarLista(_txtBuscaFamilia.Text);
                };
            }

            // The family buttons are looked up by name. Each one gets a handler only when its
            // lookup returns a button.
            var btnImportarFamilia = _FindName<Button>(root, "btnImportarFamilia");
            var btnCopiarFamilia   = _FindName<Button>(root, "btnCopiarFamilia");
            var btnRenomearFamilia = _FindName<Button>(root, "btnRenomearFamilia");
            var btnExcluirFamilia  = _FindName<Button>(root, "btnExcluirFamilia");
            // Looked up like the others. Its click handler below is attached only if a button with
            // this name exists.
            var btnEditarFamilia   = _FindName<Button>(root, "btnEditarFamilia");

            // _familias is passed by ref, so the action may replace the page's list object itself,
            // not just its contents. The ListBox is passed so the action can update what it shows.
            // The category is the accessory tag category.
            if (btnImportarFamilia != null) btnImportarFamilia.Click += (s, e) =>
                ImportarFamiliaAction.Execute(_doc, _window, ref _familias,
                    _lstFamilias, BuiltInCategory.OST_PipeAccessoryTags);
            // The lambda reads _famSelecionada at click time, so the copy uses whatever family is
            // selected then. The result flows back through the same ref list and ListBox.
            if (btnCopiarFamilia != null) btnCopiarFamilia.Click += (s, e) =>
                CopiarFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias,
                    _lstFamilias, BuiltInCategory.OST_PipeAccessoryTags);
            // Renaming works on the family selected at click time. _familias can be reassigned by
            // the action through the ref argument.
            if (btnRenomearFamilia != null) btnRenomearFamilia.Click += (s, e) =>
                RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias,
                    _lstFamilias, BuiltInCategory.OST_PipeAccessoryTags);
            // Deletion is followed by page clean-up in the same handler. That clean-up runs after
            // the action returns, whatever the action did.
            if (btnExcluirFamilia != null) btnExcluirFamilia.Click += (s, e) =>
            {
                // Unlike the other actions, this one gets no window argument. It receives the
                // selected family, the ref list and the ListBox.
                ExcluirFamiliaAction.Execute(_doc, _famSelecionada, ref _familias,
                    _lstFamilias, BuiltInCategory.OST_PipeAccessoryTags);
                // The selection is cleared before refreshing, so the mapping and the preview are
                // redrawn for no family instead of the one just targeted.
                _famSelecionada = null;
                // The mapping is refreshed first, with _famSelecionada now null.
                _RefreshMapeamento();
                // With no selected family, the preview is redrawn for the empty state.
                _RefreshPrevia();
            };
            // Editing may replace the preview image, so the current one is kept aside first.
            if (btnEditarFamilia != null) btnEditarFamilia.Click += (s, e) =>
            {
                // Holds the current Source by reference so it can be put back if the edit leaves
                // the image blank.
                var bmpBackup = _imgPreview?.Source;
                // The open family document and its preview view are passed by ref, so the action
                // can keep them open and the page can close them later. The two callbacks let the
                // action refresh the type combo and label, then the preview, without knowing the
                // page's fields.
                EditarFamiliaAction.Execute(
                    _doc, _window, _famSelecionada,
                    ref _familyDocAberto, ref _viewPreviewAberta,
                    () => AtualizarDadosFamiliaAction.Execute(_doc, _famSelecionada, _cmbPreviewTipo, _lblTagTipo),
                    () => _RefreshPrevia());
                // If the edit leaves the preview empty but there was an image before, the old
                // image is restored. An image that was already empty stays empty.
                if (_imgPreview != null && _imgPreview.Source == null && bmpBackup != null)
                    _imgPreview.Source = bmpBackup;
            };

            // Changing the previewed type is handled by _OnPreviewTipoChanged. It is attached only
            // when the combo exists.
            if (_cmbPreviewTipo != null)
                _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;

            // The list is filled before SelectionChanged is subscribed, so filling it does not run
            // the selection logic below.
            _PreencherListaFamilias();
            // Every selection change, from the user or from code, goes through this handler. That
            // includes the one _AplicarFamiliaSalva may cause.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // Any family document left open by the edit action is closed first, through the
                // same ref fields, before the selection moves on.
                EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
                // SelectedIndex of -1 (no selection) gives a null name. Otherwise the item's
                // ToString() text is treated as the family name.
                string nomeSel    = _lstFamilias.SelectedIndex >= 0
                    ? _lstFamilias.SelectedItem?.ToString() : null;
                // The previous name is taken before _famSelecionada is overwritten. The comparison
                // below needs the old value.
                string nomeAnterior = _famSelecionada?.Nome;
                // Names are matched exactly. If two families share a name, FirstOrDefault picks
                // the first one. A name not found in _familias leaves the selection null.
                _famSelecionada   = !string.IsNullOrEmpty(nomeSel)
                    ? _familias.FirstOrDefault(f => f.Nome == nomeSel) : null;

                // Esquece o tipo salvo ao trocar familia manualmente.
                if (_famSelecionada != null && nomeAnterior != null
                    && nomeAnterior != _famSelecionada.Nome)
                {
                    // Reached only when moving from one family to a different one. For example, A
                    // to B clears the saved type, while the first selection (no previous name) or
                    // reselecting A keeps it. A selection that clears to none also keeps it.
                    _tipoSalvoCfg = "";
                    // The in-memory type is always cleared. The cleared value is written to the
                    // settings only when the change does not come from restoring the family.
                    if (!_restaurandoFamilia)
                        _SalvarTipoPadrao("");
                }

                // The mapping is refreshed before the preview, both for the new _famSelecionada
                // (which may be null).
                _RefreshMapeamento();
                _RefreshPrevia();

                // The public selection mirrors the page: the family name, or null when nothing
                // matched.
                FamiliaSelecionada = _famSelecionada?.Nome;
                // With a family selected, the per-discipline types are collected from DISCIPLINAS
                // and the combos in _cmbDisc. With none, the property becomes null rather than an
                // empty result.
                TiposPorDisciplina = _famSelecionada != null
                    ? ColetarMapeamentoAction.Execute(DISCIPLINAS, _cmbDisc) : null;
            };

            // Runs after the selection handler is attached, so any selection it makes goes through
            // the handler above, including the saved-type logic.
            _AplicarFamiliaSalva();

            // Aplica disciplinas salvas depois que o ComboBox estiver pronto.
            _lstFamilias.Dispatcher.BeginInvoke(
                (Action)(() => {
                    // The using declaration disposes the diagnostic step when the lambda ends. It
                    // brackets only the call below, which runs from the dispatcher queue after
                    // _Build has returned.
                    using var _passo = DiagAba.Passo("TagAcessorio", "BeginInvoke _AplicarDisciplinasSalvas");
                    // Queued with BeginInvoke rather than called directly, so it runs only after
                    // the work already queued on the dispatcher. By then the list and the
                    // discipline combos have been built and the first selection has been handled.
                    _AplicarDisciplinasSalvas();
                }));
        }
    }
}
