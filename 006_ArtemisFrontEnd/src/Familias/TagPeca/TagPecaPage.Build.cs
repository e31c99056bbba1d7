/*
 * Builds the content of the plumbing-fixture tag page. A three-column WPF layout is written as a
 * XAML string, recoloured for the current theme and loaded with XamlReader, and its named controls
 * are then cached in the page's fields and wired to the family actions. The left column lists
 * annotation families with search and Import/Copy/Rename/Delete, the middle column shows the tag
 * preview and the tag-density card, and the right column hosts a PainelSiglas built in code. Order
 * matters inside _Build: controls are found before handlers attach, the density card is mounted
 * before the filter cards, and the list is filled before its selection handler exists. The saved
 * family is restored only after that handler is in place, and the filter controls start in a
 * collapsed host before being handed to the PainelSiglas as its Filtros view.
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
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Preferencias;
using Artemis.FrontEnd.Familias.Siglas;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Familias.TagConexao;

namespace Artemis.FrontEnd.Familias.TagPeca
{
    /// <summary>
    /// Widget "Tag Peca" (B4-BIM470): gerencia e importa familias de anotacao para pecas.
    /// </summary>
    public partial class TagPecaPage : ITagPage, IPaginaReaproveitavel, IParteRestauravel
    {
        /// <summary>
        /// Creates _root and every cached control of the page in one pass, so it has to run before
        /// any member reads _lstFamilias, _imgPreview or the other fields it sets. Handlers are
        /// attached only for controls that _FindName returns as non-null. The exception is
        /// _lstFamilias: its SelectionChanged is attached without a check, so the markup must keep
        /// a ListBox named lstFamilias. Each lambda reads fields such as _famSelecionada when the
        /// event fires, not when _Build runs.
        /// </summary>
        private void _Build()
        {
            // ================================================================
            // XAML do conteúdo
            // ================================================================
            // Coluna 0: famílias de anotação (busca, lista, Importar, Copiar/Renomear/Excluir e
            // o cartão informativo). Coluna 1: preview da tag selecionada e a densidade de tags.
            // Coluna 2: o host do PainelSiglas, montado em código.
            string azulLojistas = ArtemisTheme.IsEscuro ? "#6FB3FF" : "#1E50A0";
            // In the dark theme each colour comes from ArtemisTheme. In the light theme it is the
            // same literal the markup already uses, so the Replace calls further down leave the
            // light XAML unchanged. Example: in the light theme azulLojistas is #1E50A0, which is
            // replaced by itself; in the dark theme every #1E50A0 becomes #6FB3FF.
            string textoTitulo  = ArtemisTheme.IsEscuro ? ArtemisTheme.TextoTituloHex : "#0F1B3D";
            // textoNav replaces the grey #6B7280 that lblInfo and the second line of the density
            // placeholder are written with.
            string textoNav     = ArtemisTheme.IsEscuro ? ArtemisTheme.NavTextoHex : "#6B7280";
            // Only these four exact literals are swapped, and Replace is ordinal and
            // case-sensitive. Other colours keep their written value in both themes, such as the
            // preview paper #F4F6FA, the shadow #202A3A, the fills #F5F7FB and the slider gradient
            // stops.
            string borda        = ArtemisTheme.IsEscuro ? ArtemisTheme.BordaHex : "#E5E8F0";
            // Columns 0, 2 and 4 hold content, while 1 and 3 are 8-unit gaps. Column 0 is fixed at
            // 300 and the two star columns share the rest equally. Example: at 1224 wide, minus
            // the 10+10 grid margin, 1204 − 300 − 16 = 888, so the preview column and the Siglas
            // column get 444 each. ArtemisStyles.ResourcesXaml is spliced into Grid.Resources
            // before the colour replacement, so its text goes through the same Replace calls, and
            // StaticResource keys such as BtnPillPrimary are looked up from there upward.
            string xaml = ArtemisStyles.AplicarTema(@"
<Grid xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
      xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
      Margin='10,8,10,6'>

    <Grid.Resources>
" + Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml + @"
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
         (19/09, fix1909 r3) IGUAL a coluna esquerda das Tags de Conexoes e de Acessorios
         ('deixe igual é na tag de conexões', Caio): largura 300, cartao de raio 10 com
         sombra e margem 14, busca de 34 px (lupa desenhada + texto de ajuda que some ao
         digitar), lista, Importar de 44 px, Copiar/Renomear/Excluir de 36 px em 3 colunas
         iguais e o cartao da familia com o icone de informacao. Mesmos tamanhos, mesma
         ordem, mesmos espacamentos - o bloco abaixo e COPIA do da Tag de Acessorios.
         [SUPERSEDED 22/09] 'SEM o cartao Densidade de Tags de proposito: a Peca nao tem
         densidade (nenhuma chave poluicao_peca, nenhum mapa de densidade no 05.3)'. Desde
         22/09 a Peca TEM densidade (poluicao_peca, 05.3.58) e o cartao mora na COLUNA DO
         MEIO, abaixo do preview (pedido do Caio); esta coluna continua so a lista.
         [SUPERSEDED 19/09 r3] a coluna de 260 px com Importar baixo (padding 8,6), botoes de
         10 px centrados e a informacao da familia em texto solto no rodape.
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

            <Border Grid.Row='6' Background='#F5F7FB'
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

    <!-- COLUNA 1 — PREVIEW + FILTROS
         (18/09, onda 3, T11d/e) o bloco 'Condicoes de Tag' saiu daqui: a tag por
         condicao mora na coluna das Siglas (D-020), e as condicoes antigas aparecem
         la, ACIMA das regras (19/09, achados 1 e 4).
         (19/09, fix1909) pedido literal do Caio: 'tira essa informação de metodo de
         posicionamento' - o cartao 'Metodo de Posicionamento' (AI Automatico, '5 layouts
         avaliados...') SAIU. Era so texto: nenhuma chave de cfg ligada a ele (o 05.3 escolhe o
         layout sozinho). Os Filtros ocupam o resto da coluna (a caixa das palavras cresce):
         sem buraco embaixo.
         (19/09, fix1909) 'seria legal um preview assim tambem na tag de peça hidrossanitaria':
         o cartao da previa no MESMO desenho das Tags de Conexoes/Acessorios (texto a
         esquerda, papel claro com a tag a direita). A tag padrao RaltaTix vem VETORIAL da DLL
         (TagPecaPage.PreviaTag.cs): sem EditFamily/ExportImage ao abrir a aba. -->
    <Grid Grid.Column='2'>
        <!-- (07/10, D-181 r2) a 1a linha era Height=220 FIXA e o conteudo do cartao da tag pede 203
             (medido: render-aba-tagpeca.ps1 -Densidade, Measure com altura livre na largura real).
             Agora Auto com piso 204 (o cartao nao pula ao trocar de familia) e teto 220 (o de antes:
             uma tag alta nunca come a densidade de baixo). Os 16 DIP voltam para a imagem da
             densidade. A altura do conteudo e a regra da Tag de Conexoes (14/09, pedido do Caio).
             (07/10, D-199) 'deixa a parte de preview do mesmo tamanho que e em tag de conexoes': a linha
             e Auto SEM piso nem teto, como a da Tag de Conexoes (TagConexaoPage.cs, coluna 1). Sem o
             Editar Familia o conteudo pede o mesmo que la; o que sobra vai para a imagem da densidade.
             [SUPERSEDED 07/10, D-199] MinHeight='204' MaxHeight='220' (o piso e o teto do r2 acima). -->
        <Grid.RowDefinitions>
            <RowDefinition Height='Auto'/>
            <RowDefinition Height='8'/>
            <RowDefinition Height='*'/>
        </Grid.RowDefinitions>

        <!-- PREVIEW DA TAG (o desenho da aba Tag de Acessorios / Conexoes) -->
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
                            <!-- (07/10, D-199) a coluna do papel e a da Tag de Conexoes (140, Padding 8).
                                 [SUPERSEDED 07/10, D-199] Width='210' e Padding='10'. -->
                            <Grid.ColumnDefinitions>
                                <ColumnDefinition Width='*'/>
                                <ColumnDefinition Width='140'/>
                            </Grid.ColumnDefinitions>
                            <!-- (07/10, D-199) 'tire o botao editar familia aqui': o btnEditarFamilia saiu
                                 deste cartao. Ele so existia aqui na aba (a coluna da esquerda tem Importar,
                                 Copiar, Renomear e Excluir); o handler em _Build fica sem botao (_FindName nulo).
                                 [SUPERSEDED 07/10, D-199] o Button 'Editar Familia' abaixo do combo. -->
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
                            </StackPanel>
                            <!-- papel claro nos dois temas, o MESMO da Tag de Conexoes (#F4F6FA, fora do
                                 AplicarTema de proposito - #FFFFFF viraria o fundo de campo escuro): a tag e
                                 desenho escuro sobre claro, como no Revit. O fio de 1 px vem do tema no
                                 codigo (TagConexaoPage.AplicarMolduraDaPrevia). -->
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

        <!-- (22/09) DENSIDADE DE TAGS, no lugar dos Filtros (que foram para a vista Filtros
             do cartao da direita). O slider, a pilula e o semaforo da Tag de Acessorios; a
             previa RESERVADA para a imagem de cada nivel (TagPecaPage.Densidade.cs).
             cfg poluicao_peca, padrao 100 = todas as pecas (o motor de antes). -->
        <Border Grid.Row='2' Name='cardDensidadePeca' Background='White' BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='10'>
            <Border.Effect>
                <DropShadowEffect Color='#202A3A' ShadowDepth='0' BlurRadius='12' Opacity='0.06'/>
            </Border.Effect>
            <!-- (07/10, D-181 r2) a imagem do banheiro (800x746) e QUASE QUADRADA e a moldura e larga
                 e baixa: com a frase embaixo a moldura tinha 407x183 e a foto saia 181x169 (escala 0,23,
                 tags de ~5 px; medido no render 1224x656). A frase foi para a ESQUERDA da moldura (o
                 desenho do cartao da tag acima: texto a esquerda, papel a direita) e a moldura ganha a
                 altura que ela ocupava. [SUPERSEDED 07/10 r2] a linha 4 (Auto) com a frase embaixo. -->
            <Grid Margin='14,14,14,14'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='Auto'/>
                    <RowDefinition Height='*'/>
                </Grid.RowDefinitions>
                <!-- (07/10, revisao) o cabecalho com as medidas da Tag de Conexoes (Margin 12 embaixo, titulo
                     13,5): slider, legenda e moldura ficam na MESMA altura que la (antes 2 DIP acima).
                     [SUPERSEDED 07/10, revisao] Margin='0,0,0,10' e FontSize='14'. -->
                <Grid Grid.Row='0' Margin='0,0,0,12'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='Auto'/>
                    </Grid.ColumnDefinitions>
                    <StackPanel Grid.Column='0' Orientation='Horizontal' VerticalAlignment='Center'>
                        <TextBlock Text='&#xE9E9;' FontFamily='Segoe MDL2 Assets' FontSize='16'
                                   Foreground='#1E50A0' VerticalAlignment='Center' Margin='0,0,8,0'/>
                        <TextBlock Name='lblDensidadePecaTitulo' Text='Densidade de Tags' FontSize='13.5' FontWeight='SemiBold'
                                   FontFamily='Segoe UI' Foreground='#0F1B3D' VerticalAlignment='Center'/>
                    </StackPanel>
                    <Border Grid.Column='1' Background='#C62828' CornerRadius='13' Padding='13,5' MinWidth='60'>
                        <TextBlock Name='lblDensidadePecaValor' Text='100%' FontSize='12.5'
                                   FontWeight='Bold' Foreground='White' HorizontalAlignment='Center'/>
                    </Border>
                </Grid>
                <Slider Grid.Row='1' Name='sliderDensidadePeca'
                        Minimum='0' Maximum='100'
                        Value='100' IsSnapToTickEnabled='True'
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
                                            <Ellipse Width='20' Height='20' Fill='#20000000' Margin='0,1,0,-1'/>
                                            <Ellipse Width='20' Height='20' Fill='White' Stroke='#5B3FA0' StrokeThickness='2.5'/>
                                            <Ellipse Width='7' Height='7' Fill='#5B3FA0' HorizontalAlignment='Center' VerticalAlignment='Center'/>
                                        </Grid>
                                    </ControlTemplate>
                                </Setter.Value>
                            </Setter>
                        </Style>
                    </Slider.Resources>
                    <Slider.Template>
                        <ControlTemplate TargetType='Slider'>
                            <Grid VerticalAlignment='Center'>
                                <Border Height='10' CornerRadius='5' VerticalAlignment='Center'>
                                    <Border.Background>
                                        <LinearGradientBrush StartPoint='0,0.5' EndPoint='1,0.5'>
                                            <GradientStop Color='#4CAF50' Offset='0'/>
                                            <GradientStop Color='#8BC34A' Offset='0.25'/>
                                            <GradientStop Color='#FFC107' Offset='0.5'/>
                                            <GradientStop Color='#FF9800' Offset='0.75'/>
                                            <GradientStop Color='#E53935' Offset='1'/>
                                        </LinearGradientBrush>
                                    </Border.Background>
                                    <Border CornerRadius='4.5' Background='#30FFFFFF'/>
                                </Border>
                                <Track x:Name='PART_Track'>
                                    <Track.Thumb>
                                        <Thumb/>
                                    </Track.Thumb>
                                </Track>
                            </Grid>
                        </ControlTemplate>
                    </Slider.Template>
                </Slider>
                <Grid Grid.Row='2' Margin='2,10,2,0'>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                        <ColumnDefinition Width='*'/>
                    </Grid.ColumnDefinitions>
                    <StackPanel Grid.Column='0' Orientation='Horizontal' HorizontalAlignment='Left'>
                        <Ellipse Width='7' Height='7' Fill='#4CAF50' VerticalAlignment='Center' Margin='0,0,5,0'/>
                        <TextBlock Text='Limpo' FontSize='10.5' Foreground='#558B2F'/>
                    </StackPanel>
                    <StackPanel Grid.Column='1' Orientation='Horizontal' HorizontalAlignment='Center'>
                        <Ellipse Width='7' Height='7' Fill='#FFC107' VerticalAlignment='Center' Margin='0,0,5,0'/>
                        <TextBlock Text='Equilibrado' FontSize='10.5' Foreground='#F57F17'/>
                    </StackPanel>
                    <StackPanel Grid.Column='2' Orientation='Horizontal' HorizontalAlignment='Right'>
                        <Ellipse Width='7' Height='7' Fill='#E53935' VerticalAlignment='Center' Margin='0,0,5,0'/>
                        <TextBlock Text='Detalhado' FontSize='10.5' Foreground='#C62828'/>
                    </StackPanel>
                </Grid>
                <!-- (07/10, D-198) 'nao precisa dessa descricao aqui ao lado, deixe como esta na parte de
                     conexoes, so vai alterando a imagem': a frase (lblResumoDensidadePeca) saiu e a moldura
                     e a do cartao da Tag de Conexoes (panelPreviewVista: Margin 0,12,0,0, fundo #FFFFFF, fio
                     #E5E8F0, raio 8, imagem com Margin 10), na largura toda do cartao.
                     [SUPERSEDED 07/10, D-198] a coluna de 140 com a frase a esquerda da moldura (r2 acima),
                     a moldura #F5F7FB e a imagem com Margin 6. -->
                <Grid Grid.Row='3' Margin='0,12,0,0'>
                    <Border Name='molduraPreviewDensidadePeca' Background='#FFFFFF'
                            BorderBrush='#E5E8F0' BorderThickness='1' CornerRadius='8'>
                        <Grid>
                            <Image Name='imgPreviewDensidadePeca' Stretch='Uniform' Margin='10' Visibility='Collapsed'
                                   HorizontalAlignment='Center' VerticalAlignment='Center'
                                   SnapsToDevicePixels='True'
                                   RenderOptions.BitmapScalingMode='HighQuality'/>
                            <StackPanel Name='avisoPreviewDensidadePeca' VerticalAlignment='Center'
                                        HorizontalAlignment='Center' Margin='12'>
                                <TextBlock Text='Prévia da densidade' FontSize='12' FontWeight='SemiBold'
                                           Foreground='#0F1B3D' HorizontalAlignment='Center'/>
                                <TextBlock Text='A imagem de cada nível entra aqui.' FontSize='11'
                                           Foreground='#6B7280' HorizontalAlignment='Center' Margin='0,3,0,0'
                                           TextWrapping='Wrap' TextAlignment='Center'/>
                            </StackPanel>
                        </Grid>
                    </Border>
                </Grid>
            </Grid>
        </Border>

        <!-- (22/09) os FILTROS moram na vista Filtros do cartao da direita (PainelSiglas).
             Este host ESCONDIDO so guarda o conteudo ate o _Build entregar ao painel; a caixa
             txtSkipKeywords e a MESMA (CarregarMetodos e SalvarMetodos nao mudam). -->
        <Border Grid.Row='2' Name='hostFiltrosOrigem' Visibility='Collapsed'>
            <!-- (22/09) as palavras em CARTOES, uma por cartao (TagPecaPage.Filtros.cs): pedido do
                 Caio, 'um a um, para ser mais organizado e facil de ler'. A caixa txtSkipKeywords
                 continua sendo o DADO (escondida): os cartoes a editam e o Salvar a le, como antes. -->
            <!-- (28/09) as EXCECOES: o PainelExcecoes (Siglas\PainelExcecoes.cs) entra no host;
                 a caixa escondida e a linha legada peca_skip_keywords (so leitura de volta) -->
            <Grid Name='conteudoFiltros'>
                <Border Name='hostExcecoes'/>
                <TextBox Name='txtSkipKeywords' Visibility='Collapsed' MinHeight='72'
                         VerticalAlignment='Stretch' VerticalContentAlignment='Top'
                         TextWrapping='Wrap' AcceptsReturn='False' VerticalScrollBarVisibility='Auto'
                         BorderBrush='#E5E8F0' BorderThickness='1'
                         Padding='8,6' FontSize='11'/>
            </Grid>
        </Border>
    </Grid>

    <!-- COLUNA 2 — SIGLAS DAS PECAS (18/09, onda 3, T11d/e: PainelSiglas, montado em codigo) -->
    <Border Name='hostSiglas' Grid.Column='4'/>
</Grid>");
            // O XAML é texto comum: as cores azuis/pretas do desenho viram as do tema.
            xaml = xaml.Replace("#1E50A0", azulLojistas)
                       .Replace("#0F1B3D", textoTitulo)
                       .Replace("#6B7280", textoNav)
                       .Replace("#E5E8F0", borda);

            // XamlReader.Load reads the markup through an XmlReader over a StringReader, and the
            // using block disposes that reader once the tree is built. If Load throws, _Build
            // stops before any control field below is assigned.
            using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xaml)))
            {
                // The root element is a Grid, so the cast to UIElement holds. Names given with
                // Name in the markup are registered in the namescope of this loaded root, which is
                // what makes lookup by name on it possible.
                _root = (UIElement)XamlReader.Load(reader);
            }

            // Typed as Grid for the lookups below; it would be null only if the root element of
            // the markup were made some other type.
            var grid = _root as System.Windows.Controls.Grid;

            // Each lookup asks for one named control of the expected type, and the strings have to
            // match the Name attributes in the markup exactly, case included.
            _lstFamilias       = _FindName<ListBox>(grid, "lstFamilias");
            _lblInfo           = _FindName<TextBlock>(grid, "lblInfo");
            // lblPreviewVazio and panelPreviewTag share one grid cell. The border starts
            // Collapsed, so until something makes it visible only this placeholder text shows
            // there.
            _lblPreviewVazio   = _FindName<TextBlock>(grid, "lblPreviewVazio");
            _panelPreviewTag   = _FindName<Border>(grid, "panelPreviewTag");
            // imgPreview sits in a Grid whose Height is bound to the ActualHeight of stackInfoTag.
            // The paper is therefore as tall as the text beside it, and the Uniform stretch
            // shrinks the drawing to fit instead of letting it grow the card.
            _imgPreview        = _FindName<System.Windows.Controls.Image>(grid, "imgPreview");
            // lblTagNome stays on one line and is trimmed with an ellipsis; its ToolTip is bound
            // to its own Text, so the full name is still shown on hover.
            _lblTagNome        = _FindName<TextBlock>(grid, "lblTagNome");
            // lblTagTipo starts as 'Tipos disponíveis: --' until a family fills it.
            _lblTagTipo        = _FindName<TextBlock>(grid, "lblTagTipo");
            _cmbPreviewTipo    = _FindName<ComboBox>(grid, "cmbPreviewTipo");
            // txtSkipKeywords is collapsed and never shown. It holds the filter keywords as text,
            // and the filter cards edit it.
            _txtSkipKeywords   = _FindName<TextBox>(grid, "txtSkipKeywords");
            // A moldura da previa segue a da Tag de Conexoes.
            TagConexaoPage.AplicarMolduraDaPrevia(_FindName<Border>(grid, "bordaPreviewTag"));
            // Runs on the tree as loaded from XAML, after the preview frame is set and before the
            // density card, the filter cards and the PainelSiglas are added. Controls created by
            // those later steps are not passed through this call.
            TemaEscuroCartoes.Aplicar(grid);
            // The type combo is wired before the saved family is restored further down, so a type
            // selection made during that restore also reaches _OnPreviewTipoChanged.
            if (_cmbPreviewTipo != null)
                _cmbPreviewTipo.SelectionChanged += _OnPreviewTipoChanged;
            // The hidden box starts with the saved keywords, and `??` falls back to
            // SKIP_KEYWORDS_DEFAULT only when the saved value is null. An empty saved string stays
            // empty, so a keyword list the user emptied does not come back as the default.
            if (_txtSkipKeywords != null)
                _txtSkipKeywords.Text = _skipKeywordsSalvas ?? SKIP_KEYWORDS_DEFAULT;
            // Cartao DENSIDADE DE TAGS; monta ANTES dos Filtros: o slider
            // precisa existir ao carregar a familia.
            _MontarDensidadePeca(grid);
            // The filter cards are mounted after the hidden box already holds its saved or default
            // text, and after the density card, following the order the note above asks for.
            _MontarCardsFiltros(grid);

            // ── Lista de famílias ──────────────────────────────────────────
            _txtBusca = _FindName<TextBox>(grid, "txtBuscaFamilia");
            // The placeholder and the search TextBox share one cell. The TextBox is declared later
            // with a transparent background, so it is drawn over the placeholder, and the
            // placeholder has IsHitTestVisible off so clicks reach the box.
            TextBlock txtBuscaPh = _FindName<TextBlock>(grid, "txtBuscaPlaceholder");
            // Without a search box no filtering is wired, and the list keeps whatever
            // _PreencherListaFamilias put in it.
            if (_txtBusca != null)
                _txtBusca.TextChanged += (s, e) =>
                {
                    // The placeholder is visible only while the box is empty. Example: typing 'V'
                    // collapses it, and deleting back to '' shows it again.
                    if (txtBuscaPh != null)
                        txtBuscaPh.Visibility = string.IsNullOrEmpty(_txtBusca.Text)
                            ? Visibility.Visible : Visibility.Collapsed;
                    // Each change refilters with the whole current text, so typing, pasting and
                    // deleting all go through the same path.
                    _FiltrarListaFamilias(_txtBusca.Text);
                };

            // The action buttons are looked up once here, and each one is wired below only if it
            // was found.
            var btnImportarFamilia = _FindName<Button>(grid, "btnImportarFamilia");
            var btnCopiarFamilia   = _FindName<Button>(grid, "btnCopiarFamilia");
            var btnRenomearFamilia = _FindName<Button>(grid, "btnRenomearFamilia");
            var btnExcluirFamilia  = _FindName<Button>(grid, "btnExcluirFamilia");
            var btnEditarFamilia  = _FindName<Button>(grid, "btnEditarFamilia");

            // Every family action gets OST_PlumbingFixtureTags, Revit's plumbing-fixture tag
            // category, plus ref _familias so it can replace the page's family array, together
            // with the ListBox that shows it.
            if (btnImportarFamilia != null)
                btnImportarFamilia.Click += (s, e) => ImportarFamiliaAction.Execute(_doc, _window, ref _familias, _lstFamilias, BuiltInCategory.OST_PlumbingFixtureTags);

            // Copy, and Rename below, act on _famSelecionada as it is at click time; with nothing
            // selected they receive null.
            if (btnCopiarFamilia != null)
                btnCopiarFamilia.Click += (s, e) => CopiarFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, BuiltInCategory.OST_PlumbingFixtureTags);

            // Unlike Delete, this handler leaves _famSelecionada as it was after the action
            // returns.
            if (btnRenomearFamilia != null)
                btnRenomearFamilia.Click += (s, e) => RenomearFamiliaAction.Execute(_doc, _window, _famSelecionada, ref _familias, _lstFamilias, BuiltInCategory.OST_PlumbingFixtureTags);

            // Delete needs more than one step, so this handler clears the selection and redraws
            // the preview after the action.
            if (btnExcluirFamilia != null)
                btnExcluirFamilia.Click += (s, e) =>
                {
                    // The action runs first because it needs the family that is still selected.
                    ExcluirFamiliaAction.Execute(_doc, _famSelecionada, ref _familias, _lstFamilias, BuiltInCategory.OST_PlumbingFixtureTags);
                    // The selection is cleared on every normal return from the delete, whether or
                    // not a family was removed.
                    _famSelecionada = null;
                    // With _famSelecionada now null, the preview is redrawn for no family.
                    _RefreshPreview();
                };

            if (btnEditarFamilia != null)
                btnEditarFamilia.Click += (s, e) =>
                {
                    // The current preview image is kept so it can be put back if the edit leaves
                    // the Image with no Source.
                    var imgEditAntes = _imgPreview?.Source;
                    // The opened family document and preview view are stored through ref in
                    // _familyDocAberto and _viewPreviewAberta, where the list handler later closes
                    // them. The second callback refreshes the preview, and the first does nothing.
                    EditarFamiliaAction.Execute(_doc, _window, _famSelecionada,
                        ref _familyDocAberto, ref _viewPreviewAberta,
                        () => { }, () => { _RefreshPreview(); });
                    // The earlier image is put back only when one existed and the Source is now
                    // null; a non-null image set during the edit is kept.
                    if (_imgPreview != null && _imgPreview.Source == null && imgEditAntes != null)
                        _imgPreview.Source = imgEditAntes;
                };

            // The list is filled before the SelectionChanged handler below is attached, so filling
            // it does not run that handler.
            _PreencherListaFamilias();
            // Every selection change goes through the same sequence: close any open family
            // document, resolve the new family, drop the saved type on a real switch, redraw the
            // preview, then publish the name.
            _lstFamilias.SelectionChanged += (s, e) =>
            {
                // Any family document opened by the edit action is closed first on every change,
                // so it is not carried over to the next selection.
                EditarFamiliaAction.FecharFamiliaAberta(ref _familyDocAberto, ref _viewPreviewAberta);
                // SelectedIndex is -1 when nothing is selected, which gives null. Otherwise the
                // item's text is used as the family name, so list items must print as a family's
                // Nome.
                var nomeSel = _lstFamilias.SelectedIndex >= 0 ? _lstFamilias.SelectedItem?.ToString() : null;
                // The previous name is read before _famSelecionada is overwritten; it is null on
                // the first selection.
                var famAntiga = _famSelecionada?.Nome;
                // The name is matched exactly against Nome, and with duplicate names the first
                // match wins. An empty or unknown name leaves _famSelecionada null.
                _famSelecionada = !string.IsNullOrEmpty(nomeSel) ? _familias.FirstOrDefault(f => f.Nome == nomeSel) : null;
                // The saved preview type is dropped only on a switch between two different
                // families. Example: going from 'A' to 'B' clears it, while the first selection
                // (famAntiga null), picking 'A' again, or clearing the selection keep it.
                if (_famSelecionada != null && famAntiga != null && famAntiga != _famSelecionada.Nome)
                {
                    // The in-memory type is cleared on every real switch.
                    _tipoSalvoCfg = "";
                    // The stored value is written as empty only when _restaurandoFamilia is false.
                    // A switch made during a restore changes only the in-memory value and leaves
                    // the stored type as it was.
                    if (!_restaurandoFamilia) _SalvarTipoPadrao("");
                }
                // The preview is redrawn after _famSelecionada and _tipoSalvoCfg have their new
                // values, so it is built for the new family with the type already cleared.
                _RefreshPreview();
                // FamiliaSelecionada receives the selected name, or null when nothing matched.
                FamiliaSelecionada = _famSelecionada?.Nome;
                // TiposPorDisciplina is reset to null on every change, including reselecting the
                // same family or clearing the selection.
                TiposPorDisciplina = null;
            };

            // Restaura familia salva (atualiza array de familias + label)
            _AplicarFamiliaSalva();

            // ── Seção Condições de Tag ─────────────────────────────────────
            _stackCondicoes = _FindName<StackPanel>(grid, "stackCondicoes");
            // The conditions are refreshed here against whatever _FindName returned for
            // stackCondicoes. When the Siglas column is built below, _stackCondicoes is replaced
            // and the refresh runs again.
            _RefreshCondicoes();

            // The add-condition handler is attached only if a button named btnAdicionarCondicao is
            // in the tree. The PainelSiglas also gets the same _NovaCondicao through its
            // NovaCondicao member below.
            var btnAdicionarCondicao = _FindName<Button>(grid, "btnAdicionarCondicao");
            if (btnAdicionarCondicao != null)
                btnAdicionarCondicao.Click += (s, e) => { _NovaCondicao(); };

            // ── Coluna Siglas: PainelSiglas, a MESMA peca da aba Tag de Conexao,
            // com menu de acoes por regra e tags por condicao.
            var hostSiglas = _FindName<System.Windows.Controls.Border>(grid, "hostSiglas");
            // The whole right column depends on hostSiglas, including moving the filters and the
            // second condition refresh. Without it the filter content stays in its collapsed host
            // in the middle column.
            if (hostSiglas != null)
            {
                // The panel is created for CategoriaSigla.Peca with this page's rule table,
                // document and window. _FamiliasDeTag and _FamiliaDasPreferencias are passed as
                // method groups, so the panel calls back into this page for them.
                _painelSiglas = new PainelSiglas(CategoriaSigla.Peca, _tabelaSiglas,
                    _doc, _window, _FamiliasDeTag, _FamiliaDasPreferencias);
                // O Importar do PainelSiglas usa a janela da propria aba.
                _painelSiglas.ImportarFamilia = (_ => _ImportarFamiliaDaCondicao(_window));
                // The page's AoRestaurarTudo callback is forwarded to the panel as is.
                _painelSiglas.AoRestaurarTudo = _aoRestaurarTudo;
                // The section restore runs three steps in a fixed order: default family, then
                // factory conditions, then factory density.
                _painelSiglas.AoRestaurarSecao = () =>
                {
                    // The family is restored first, before the conditions and the density that
                    // follow.
                    _RestaurarFamiliaPadrao();
                    _RestaurarCondicoesDeFabrica();
                    // The density reset is the last step. The note assigned right after this
                    // lambda tells the user about it and is built once, when _Build runs, from
                    // DensidadePecaDeFabrica(). Example: a return of 100 makes it read 'a
                    // densidade das tags (100%), além das ...'.
                    _RestaurarDensidadeDeFabrica();
                };
                // A Restaurar desta coluna tambem e dona da densidade; a nota do modal avisa.
                _painelSiglas.RestaurarSecaoTambem = "a densidade das tags (" + DensidadePecaDeFabrica().ToString() + "%), além das condições de fábrica que faltarem em Condições (as suas ficam)";
                // The panel creates new conditions through the same _NovaCondicao method the page
                // uses.
                _painelSiglas.NovaCondicao = _NovaCondicao;
                // The panel's Raiz becomes the only child of the right-hand host.
                hostSiglas.Child = _painelSiglas.Raiz;
                // Aviso acima das regras quando as regras de fabrica foram migradas.
                if (_tabelaSiglas != null && _tabelaSiglas.MigracoesTela != null
                    && _tabelaSiglas.MigracoesTela.Count > 0)
                {
                    // The warning is set only when the table exists and lists at least one
                    // migration, with entries joined by '; '. Example: two entries X and Y give
                    // 'Atualização das regras de fábrica: X; Y.'
                    _painelSiglas.AvisoMigracao = "Atualização das regras de fábrica: " + string.Join("; ", _tabelaSiglas.MigracoesTela) + ".";
                }
                // conteudoFiltros is found by name, while its host is taken from its direct Parent
                // instead of by name, so the two stay matched as long as the Grid is the Border's
                // direct child.
                System.Windows.Controls.Grid conteudoFiltros =
                    _FindName<System.Windows.Controls.Grid>(grid, "conteudoFiltros");
                // A missing conteudoFiltros gives a null host, and the move below is skipped.
                System.Windows.Controls.Border hostFiltrosOrigem =
                    conteudoFiltros != null ? conteudoFiltros.Parent as System.Windows.Controls.Border : null;

                // The move happens only when both are found; otherwise the filters stay in the
                // collapsed host.
                if (conteudoFiltros != null && hostFiltrosOrigem != null)
                {
                    // Os FILTROS viram a VISTA 'Filtros' do cartao da direita: o conteudo
                    // sai do host escondido e o painel o recoloca (DefinirVistaFiltros).
                    hostFiltrosOrigem.Child = null;
                    // The content is detached from hostFiltrosOrigem on the line before, because a
                    // WPF element can have only one parent and WPF throws when an attached element
                    // is given to another container. The hidden txtSkipKeywords moves along with
                    // it, so _txtSkipKeywords still refers to the same box.
                    _painelSiglas.DefinirVistaFiltros(conteudoFiltros);
                }
                // As condicoes aparecem como regras no painel das Siglas.
                _stackCondicoes = new System.Windows.Controls.StackPanel();
                // Once the panel is in place, _stackCondicoes has just been set to a new
                // StackPanel, and the conditions are refreshed a second time into that new
                // instance.
                _RefreshCondicoes();
            }
        }
    }
}
