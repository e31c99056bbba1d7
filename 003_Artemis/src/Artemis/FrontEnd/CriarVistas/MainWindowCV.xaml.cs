/*
 * Builds the detailing-view creation window at run time from an inline XAML string, then caches
 * named elements in fields and attaches window-level behaviour. The markup pastes the shared
 * ArtemisStyles resource text into Window.Resources ahead of the local keyed styles. Its layout is
 * a rounded root border holding a two-column grid: a sidebar column that starts at width 0, and a
 * content column whose header and footer rows start at height 0 around an empty content grid. An
 * overlay of compact window buttons and a canvas that ignores hit-testing span both columns on
 * top. _Initialize parses the markup, caches six elements, applies the theme, wires the sidebar,
 * window and compact buttons, adds dragging, the logo click and corner clipping, forces the Splash
 * section when no other section is current, and defers the border LED to the Loaded event.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.CriarVistas
{
    // =====================================================================
    // MainWindow — Construtor de Vistas de Detalhamento (tema Elegant Blue)
    //
    //   - footer config: apenas btnProsseguir + btnFechar
    // =====================================================================
    public partial class MainWindowCV
    {
        /// <summary>
        /// _window and the six cached element fields are all assigned here, so this method must run
        /// before anything touches them. FindName only works after XamlReader.Load has produced the
        /// window and its name scope. The fields are filled before the theme and wiring helpers are
        /// called, and the initial _TrocarSecao call comes after every handler is attached.
        /// ArtemisStyles.ResourcesXaml is pasted raw inside Window.Resources, so it must be
        /// well-formed resource elements using the root's namespace prefixes. A key it shares with
        /// a local style below becomes a duplicate in one dictionary and makes the load throw.
        /// </summary>
        private void _Initialize()
        {
            // -------------------------------------------------------
            // XAML inline — ARTEMIS CRIAR VISTAS
            // -------------------------------------------------------
            var xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Artemis — Criar Vistas'
        Width='430' Height='660'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize'
        Background='Transparent'
        WindowStyle='None'
        AllowsTransparency='True'
        UseLayoutRounding='True'
        SnapsToDevicePixels='True'
        TextOptions.TextFormattingMode='Display'
        TextOptions.TextRenderingMode='ClearType'
        RenderOptions.ClearTypeHint='Enabled'>

    <Window.Resources>
" + Artemis.FrontEnd.Shared.ArtemisStyles.ResourcesXaml + @"

        <!-- CheckBox moderno (keyed) — quadrado 16x16 + check em Path.
             Aplicado seletivamente (ex: 'Apagar detalhes existentes antes'). -->
        <Style x:Key='ChkModerno' TargetType='{x:Type CheckBox}'>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Foreground' Value='#1E3A6A'/>
            <Setter Property='FontFamily' Value='Segoe UI'/>
            <Setter Property='FontSize' Value='12'/>
            <Setter Property='VerticalContentAlignment' Value='Center'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='CheckBox'>
                        <StackPanel Orientation='Horizontal' Background='Transparent'>
                            <Border x:Name='cbBd'
                                    Width='16' Height='16'
                                    Background='White'
                                    BorderBrush='#D1D5DB'
                                    BorderThickness='1.5'
                                    CornerRadius='3'
                                    VerticalAlignment='Center'
                                    SnapsToDevicePixels='True'>
                                <Grid>
                                    <Path x:Name='cbCheck'
                                          Stretch='Uniform' Margin='2.5'
                                          Stroke='White' StrokeThickness='2'
                                          StrokeStartLineCap='Round'
                                          StrokeEndLineCap='Round'
                                          StrokeLineJoin='Round'
                                          Data='M 0,4 L 3.5,7.5 L 9,0'
                                          Visibility='Collapsed'/>
                                </Grid>
                            </Border>
                            <ContentPresenter Margin='8,0,0,0'
                                              VerticalAlignment='Center'
                                              RecognizesAccessKey='True'/>
                        </StackPanel>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='cbBd' Property='BorderBrush' Value='#1464BE'/>
                            </Trigger>
                            <Trigger Property='IsChecked' Value='True'>
                                <Setter TargetName='cbBd' Property='Background' Value='#1464BE'/>
                                <Setter TargetName='cbBd' Property='BorderBrush' Value='#1464BE'/>
                                <Setter TargetName='cbCheck' Property='Visibility' Value='Visible'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='cbBd' Property='Opacity' Value='0.45'/>
                                <Setter Property='Foreground' Value='#9CA3AF'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!--  Botoes de janela do modo compacto (02/09, pedido do Breno:
              hover vermelho no fechar e branco meio transparente no minimizar,
              como nas outras funcoes do plugin).
              CUIDADO: este XAML vive dentro de uma string verbatim @ do C# —
              aspas duplas AQUI DENTRO precisam ser dobradas, senao terminam a
              string e o arquivo inteiro deixa de compilar (1794 erros).
              Padrao do resto do plugin: hover branco translucido no minimizar,
              #E81123 no fechar. Precisa de ControlTemplate porque o template
              implicito de Button ignora Background no hover.  -->
        <Style x:Key='BtnJanelaCompacta' TargetType='Button'>
            <Setter Property='Width'  Value='30'/>
            <Setter Property='Height' Value='26'/>
            <Setter Property='FontSize' Value='12'/>
            <Setter Property='Foreground' Value='#99FFFFFF'/>
            <Setter Property='Background' Value='Transparent'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='5'
                                Background='{TemplateBinding Background}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#26FFFFFF'/>
                                <Setter Property='Foreground' Value='#FFFFFF'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!--  ── botoes de janela sobre cabecalho CLARO (02/09) ──
              O cabecalho deixou de ser gradiente escuro: os Style de cima
              pintam glifo BRANCO e hover branco-translucido, que sobre branco
              ficam invisiveis. Nao ha Foreground local nestes botoes de
              proposito — valor local venceria o gatilho e o texto nao mudaria
              de cor no hover.  -->
        <Style x:Key='BtnJanelaClara' TargetType='Button'>
            <Setter Property='Width'  Value='34'/>
            <Setter Property='Height' Value='34'/>
            <Setter Property='FontSize' Value='13'/>
            <Setter Property='FontWeight' Value='Bold'/>
            <Setter Property='Foreground' Value='#5A6478'/>
            <Setter Property='Background' Value='Transparent'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='7'
                                Background='{TemplateBinding Background}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#14000000'/>
                                <Setter Property='Foreground' Value='#0D1B3E'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style x:Key='BtnFecharClara' TargetType='Button'
               BasedOn='{StaticResource BtnJanelaClara}'>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='7'
                                Background='{TemplateBinding Background}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#E81123'/>
                                <Setter Property='Foreground' Value='#FFFFFF'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#C42B1C'/>
                                <Setter Property='Foreground' Value='#FFFFFF'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!--  ── pilula clara do cabecalho (Migrar Pavimento) ──  -->
        <Style x:Key='BtnPilulaClara' TargetType='Button'>
            <Setter Property='FontSize' Value='11.5'/>
            <Setter Property='FontWeight' Value='SemiBold'/>
            <Setter Property='Foreground' Value='#0D1B3E'/>
            <Setter Property='Background' Value='#FFFFFF'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='8'
                                Background='{TemplateBinding Background}'
                                BorderBrush='#DDE3EE' BorderThickness='1'
                                Padding='13,7,15,7'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#F2F6FC'/>
                                <Setter TargetName='bg' Property='BorderBrush' Value='#9CC2E8'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#E6EEF9'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!--  == BOTOES DO RODAPE ==
              Os do rodape ainda usavam o `Btn` compartilhado do ArtemisStyles:
              CornerRadius 4 e hover por Opacity 0.85 (o botao inteiro desbota).
              Os das colunas ja estao em raio 9 com hover DE COR — o Breno viu a
              diferenca e apontou. Estes tres estilos falam a mesma lingua:
              raio 9, azul #1464BE, hover #1055A4, pressed #0C4688.           -->
        <Style x:Key='BtnRodapePrimario' TargetType='Button'>
            <Setter Property='FontFamily' Value='Segoe UI'/>
            <Setter Property='FontWeight' Value='SemiBold'/>
            <Setter Property='Foreground' Value='#FFFFFF'/>
            <Setter Property='Background' Value='#1464BE'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='9'
                                Background='{TemplateBinding Background}'
                                Padding='{TemplateBinding Padding}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#1055A4'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#0C4688'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bg' Property='Background' Value='#C8D2E0'/>
                                <Setter Property='Foreground' Value='#FFFFFF'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style x:Key='BtnRodapeSecundario' TargetType='Button'>
            <Setter Property='FontFamily' Value='Segoe UI'/>
            <Setter Property='FontWeight' Value='SemiBold'/>
            <Setter Property='Foreground' Value='#0D2B57'/>
            <Setter Property='Background' Value='#FFFFFF'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='9'
                                Background='{TemplateBinding Background}'
                                BorderBrush='#DDE3EE' BorderThickness='1'
                                Padding='{TemplateBinding Padding}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#F2F6FC'/>
                                <Setter TargetName='bg' Property='BorderBrush' Value='#9CC2E8'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#E6EEF9'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <!--  Cancelar: contorno vermelho, e nao vermelho cheio. Duas cores
              cheias lado a lado brigam pela atencao, e a acao destrutiva nao e
              a principal. Mesma linguagem do Remover das colunas.            -->
        <Style x:Key='BtnRodapePerigo' TargetType='Button'
               BasedOn='{StaticResource BtnRodapeSecundario}'>
            <Setter Property='Foreground' Value='#C83C3C'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='9'
                                Background='{TemplateBinding Background}'
                                BorderBrush='#EFC4C4' BorderThickness='1'
                                Padding='{TemplateBinding Padding}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#FDF3F3'/>
                                <Setter TargetName='bg' Property='BorderBrush' Value='#C83C3C'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#F8E4E4'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>

        <Style x:Key='BtnFecharCompacta' TargetType='Button'
               BasedOn='{StaticResource BtnJanelaCompacta}'>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border Name='bg' CornerRadius='5'
                                Background='{TemplateBinding Background}'>
                            <ContentPresenter HorizontalAlignment='Center'
                                              VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#E81123'/>
                                <Setter Property='Foreground' Value='#FFFFFF'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bg' Property='Background' Value='#C42B1C'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
    </Window.Resources>

    <Border Name='rootBorder' CornerRadius='16' Background='#0D1B3E' ClipToBounds='True'>
        <Grid Name='mainGrid'>
            <Grid.ColumnDefinitions>
                <ColumnDefinition Width='0'/>
                <ColumnDefinition Width='*'/>
            </Grid.ColumnDefinitions>

            <!-- ══════════════════════════════════════════════════════════
                 SIDEBAR — BARRA LATERAL DE NAVEGACAO
                 (oculta no modo compacto, Width=0)
            ══════════════════════════════════════════════════════════ -->
            <!--  #0D1B3E e a cor de producao (o codigo sobrescreve por
                 ArtemisTheme.SidebarBrush). O placeholder cinza fazia o rig
                 fotografar uma barra que nao existe.  -->
            <Border Grid.Column='0' Name='navSidebar' Background='#0D1B3E'>
                <StackPanel>

                    <!-- ── Logo ARTEMIS (topo da sidebar) — animacao Euler Disk ── -->
                    <!--  sem Background o Border nao participa de hit-test: o
                          Padding de 12/20 nao recebia clique e so a imagem de
                          60x60 era clicavel.  -->
                    <Border Name='navLogo' Padding='0,12,0,20' Cursor='Hand' ClipToBounds='False'
                            Background='Transparent'>
                        <Grid Name='sidebarLogoGrid' HorizontalAlignment='Center'>
                            <Image Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png'
                                   Width='60' Height='60' Opacity='1.0'/>
                            <Image Name='sidebarLogoGlow'
                                   Source='pack://application:,,,/Artemis.Core;component/Imagens/Logotipo/IconLightBlue.png'
                                   Width='60' Height='60'>
                                <Image.Effect>
                                    <DropShadowEffect Color='#00D9FF' ShadowDepth='0' BlurRadius='15' Opacity='1'/>
                                </Image.Effect>
                            </Image>
                        </Grid>
                    </Border>

                    <!-- ── Linha divisoria (ciano) ── -->
                    <Border Height='2' Background='#00D9FF' Margin='10,0,10,24' Opacity='0.9' CornerRadius='0.5'/>

                    <StackPanel VerticalAlignment='Center'>

                        <!-- ── Botao: CONFIGURACAO ── -->
                        <!--  A engrenagem era o glifo &#x2699;, que depende da fonte
                              instalada e sai com peso diferente em cada maquina.
                              Virou vetor: dentes desenhados, traco fino e uniforme,
                              dentro de uma pastilha arredondada que da alvo visual
                              ao item (pedido do Breno: 'um botao mais bonito').
                              Tinta entre 2,4 e 19,6 numa caixa de 22 — folga para o
                              traco de 1,5, por isso Stretch='None'.  -->
                        <Border Name='navConfiguracao' Cursor='Hand' Background='Transparent'
                                CornerRadius='0,10,10,0' Padding='0,14' Margin='0,30,8,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <Border Width='38' Height='38' Background='Transparent'
                                        Margin='0,0,0,6'>
                                    <Path Stretch='None' Width='30' Height='30'
                                          Stroke='#FFFFFF' StrokeThickness='1.9'
                                          Fill='Transparent'
                                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                          HorizontalAlignment='Center' VerticalAlignment='Center'
                                          Data='M 15,7.4 A 7.6,7.6 0 1 1 14.99,7.4
                                                M 15,12 A 3,3 0 1 1 14.99,12
                                                M 22.6,15 L 25.6,15   M 7.4,15 L 4.4,15
                                                M 15,22.6 L 15,25.6   M 15,7.4 L 15,4.4
                                                M 20.37,9.63 L 22.49,7.51
                                                M 9.63,9.63 L 7.51,7.51
                                                M 9.63,20.37 L 7.51,22.49
                                                M 20.37,20.37 L 22.49,22.49'/>
                                </Border>
                                <TextBlock Name='navTxtCriacao'
                                           Text='Criação' FontSize='11' FontWeight='SemiBold' Foreground='White'
                                           HorizontalAlignment='Center' TextAlignment='Center' TextWrapping='NoWrap'/>
                            </StackPanel>
                        </Border>

                        <!--  ── Botao: REVISAR ──
                              A tela seguinte ao Prosseguir ja existia, mas nao
                              tinha entrada na lateral: dava para chegar nela e
                              nao dava para VOLTAR sem refazer o caminho.
                              (Breno, 02/09.)  -->
                        <Border Name='navRevisar' Cursor='Hand' Background='Transparent'
                                CornerRadius='0,10,10,0' Padding='0,14' Margin='0,0,8,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <Border Width='38' Height='38' Background='Transparent'
                                        Margin='0,0,0,6'>
                                    <!--  lista com um visto: conferir o que foi criado.
                                          Tinta entre 4 e 26 numa caixa de 30 — folga
                                          para o traco de 1,9 (armadilha 8).  -->
                                    <Path Stretch='None' Width='30' Height='30'
                                          Stroke='#FFFFFF' StrokeThickness='1.9'
                                          Fill='Transparent'
                                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                          StrokeLineJoin='Round'
                                          HorizontalAlignment='Center' VerticalAlignment='Center'
                                          Data='M 5,8 L 8,8   M 5,15 L 8,15   M 5,22 L 8,22
                                                M 12,8 L 25,8   M 12,15 L 21,15
                                                M 12,22 L 17,22
                                                M 19,22.5 L 21.5,25 L 26,19.5'/>
                                </Border>
                                <TextBlock Name='navTxtRevisar'
                                           Text='Revisar' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC'
                                           HorizontalAlignment='Center' TextAlignment='Center' TextWrapping='NoWrap'/>
                            </StackPanel>
                        </Border>

                        <!-- ── Botao: DETALHAMENTO ── -->
                        <Border Name='navDetalhamento' Cursor='Hand' Background='Transparent'
                                Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F3AF;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Detalhamento' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC'
                                           HorizontalAlignment='Center' TextAlignment='Center' TextWrapping='NoWrap'/>
                            </StackPanel>
                        </Border>

                        <!-- ── Botao: PRANCHAS ── -->
                        <Border Name='navPranchas' Cursor='Hand' Background='Transparent'
                                Padding='0,12' Margin='0,0,0,2'>
                            <StackPanel HorizontalAlignment='Center'>
                                <TextBlock Text='&#x1F5BC;' FontSize='28' Foreground='#00D9FF' HorizontalAlignment='Center' Margin='0,0,0,6'/>
                                <TextBlock Text='Pranchas' FontSize='11' FontWeight='SemiBold' Foreground='#C8BADC'
                                           HorizontalAlignment='Center' TextAlignment='Center' TextWrapping='NoWrap'/>
                            </StackPanel>
                        </Border>

                        <!-- ── Sub-itens da secao Pranchas (accordion) ── -->
                        <!-- Visiveis apenas quando navPranchas esta ativo. Reproduzem
                             os 4 modos internos da MainWindowCP (Vistas/Agrupar/Layout/Gerar)
                             em formato compacto, indentados, com mesma logica de highlight. -->
                        <StackPanel Name='subnavPranchas' Visibility='Collapsed' Margin='0,0,0,4'>
                            <Border Name='navPrVistas' Cursor='Hand' Background='Transparent'
                                    Padding='0,8' Margin='0,0,0,1'>
                                <StackPanel HorizontalAlignment='Center'>
                                    <TextBlock Text='&#x1F441;' FontSize='20' Foreground='#00D9FF'
                                               HorizontalAlignment='Center' Margin='0,0,0,4'/>
                                    <TextBlock Text='Vistas' FontSize='10' FontWeight='SemiBold' Foreground='#C8BADC'
                                               HorizontalAlignment='Center' TextAlignment='Center' TextWrapping='NoWrap'/>
                                </StackPanel>
                            </Border>
                            <Border Name='navPrAgrupar' Cursor='Hand' Background='Transparent'
                                    Padding='0,8' Margin='0,0,0,1'>
                                <StackPanel HorizontalAlignment='Center'>
                                    <TextBlock Text='&#x1F4CB;' FontSize='20' Foreground='#00D9FF'
                                               HorizontalAlignment='Center' Margin='0,0,0,4'/>
                                    <TextBlock Text='Agrupar' FontSize='10' FontWeight='SemiBold' Foreground='#C8BADC'
                                               HorizontalAlignment='Center' TextAlignment='Center' TextWrapping='NoWrap'/>
                                </StackPanel>
                            </Border>
                            <!-- navPrLayout removido — Layout foi mesclado em Agrupar
                                 (3 colunas: Itens / Grupos / Layout+Preview).
                                 Mantido apenas como Border Collapsed para que codigo
                                 legado que faz FindName(""navPrLayout"") nao crashe. -->
                            <Border Name='navPrLayout' Visibility='Collapsed'/>
                            <Border Name='navPrGerar' Cursor='Hand' Background='Transparent'
                                    Padding='0,8' Margin='0,0,0,1'>
                                <StackPanel HorizontalAlignment='Center'>
                                    <TextBlock Text='&#x25B6;' FontSize='20' Foreground='#00D9FF'
                                               HorizontalAlignment='Center' Margin='0,0,0,4'/>
                                    <TextBlock Text='Gerar' FontSize='10' FontWeight='SemiBold' Foreground='#C8BADC'
                                               HorizontalAlignment='Center' TextAlignment='Center' TextWrapping='NoWrap'/>
                                </StackPanel>
                            </Border>
                        </StackPanel>

                    </StackPanel>
                </StackPanel>
            </Border>

            <!-- ══════════════════════════════════════════════════════════
                 CONTEUDO PRINCIPAL (coluna direita)
                 3 linhas: Cabecalho (0→54) + Area (*) + Rodape (0→50)
                 Header/footer ocultos no modo compacto (Height=0)
            ══════════════════════════════════════════════════════════ -->
            <Grid Grid.Column='1' Name='rightGrid'>
                <Grid.RowDefinitions>
                    <RowDefinition Height='0'/>
                    <RowDefinition Height='*'/>
                    <RowDefinition Height='0'/>
                </Grid.RowDefinitions>

                <!-- ── CABECALHO CLARO (02/09) — cores no codigo, p/ respeitar tema ──
                     Era uma barra de gradiente azul-escuro com texto branco. O
                     Breno pediu titulo escuro sobre fundo claro: menos cor
                     disputando espaco, o azul fica so onde ha acao.
                     Os Foreground vao no codigo (`_AplicarTema`), nao aqui,
                     porque o tema escuro precisa do contrario.  -->
                <Border Grid.Row='0' Name='headerBar' BorderThickness='0,0,0,1'
                        Background='White' BorderBrush='#E4E9F2'>
                    <Grid>
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width='*'/>
                            <ColumnDefinition Width='Auto'/>
                        </Grid.ColumnDefinitions>

                        <StackPanel Grid.Column='0' Margin='28,13,16,13' VerticalAlignment='Center'>
                            <!--  o tema CLARO e o padrao aqui, e nao no codigo, por
                                  dois motivos: o Foreground e HERDADO da janela
                                  (que e escura) — sem valor explicito o titulo
                                  sairia branco no branco; e assim o rig de render
                                  mostra a aparencia de verdade, sem o codigo rodar.
                                  `_AplicarTema` sobrescreve os tres no tema escuro.  -->
                            <TextBlock Name='hdrTitulo' Text='Criar Vistas de Detalhamento'
                                       FontSize='19.5' FontWeight='Bold' Foreground='#0D2B57'/>
                            <TextBlock Name='hdrSubtitulo'
                                       Text='Configure suas vistas selecionando áreas, ambientes e detalhes.'
                                       FontSize='11.5' Foreground='#6B748C' Margin='0,3,0,0'/>
                        </StackPanel>

                        <StackPanel Grid.Column='1' Orientation='Horizontal'
                                    VerticalAlignment='Center' Margin='0,0,14,0'>
                            <!--  os dois Style ja existiam (BtnJanelaCompacta /
                                  BtnFecharCompacta) e so o cabecalho COMPACTO os
                                  usava: aqui os botoes eram inertes. Width/Height/
                                  FontSize locais continuam vencendo os setters do
                                  Style; o hover vem do gatilho, que pinta o Border
                                  'bg' por TargetName e nao esbarra no valor local.  -->
                            <Button Name='btnMinimizar' Content='&#x2500;'
                                    Style='{StaticResource BtnJanelaClara}'
                                    Margin='0,0,3,0'/>
                            <Button Name='btnFecharJanela' Content='&#x2715;'
                                    Style='{StaticResource BtnFecharClara}'/>
                        </StackPanel>
                    </Grid>
                </Border>

                <!-- ── AREA DE CONTEUDO ── -->
                <Grid Grid.Row='1' Name='conteudoPrincipal'/>

                <!-- ── RODAPE — bg/border via codigo p/ respeitar tema ── -->
                <Border Grid.Row='2' Name='footerBar' BorderThickness='0,1,0,0'>
                    <Grid>
                        <!--  a faixa dizia so o que os botoes faziam; o mockup do
                              Breno traz a esquerda a frase que explica o QUE vai
                              acontecer. Fica visivel junto com o rodape de
                              Configuracao (mesma alternancia, em _TrocarSecao).  -->
                        <StackPanel Name='pnlRodapeInfo' Orientation='Horizontal'
                                    HorizontalAlignment='Left' VerticalAlignment='Center'
                                    Margin='20,0,0,0'>
                            <!--  informacao: tinta entre 2 e 14 numa caixa de 16  -->
                            <Path Data='M 8,2 A 6,6 0 1 1 7.99,2 M 8,5.2 L 8,5.4 M 8,7.4 L 8,11.6'
                                  Stroke='#1464BE' StrokeThickness='1.4' Fill='Transparent'
                                  StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                  Stretch='None' Width='16' Height='16'
                                  Margin='0,0,9,0' VerticalAlignment='Center'/>
                            <TextBlock Name='lblRodapeInfo'
                                       Text='As vistas serão criadas com base nas configurações selecionadas.'
                                       FontSize='11.5' Foreground='#6B748C'
                                       VerticalAlignment='Center'/>
                        </StackPanel>

                        <!-- Rodape Config: Prosseguir + Fechar (modo padrao) -->
                        <StackPanel Name='pnlFooterConfig'
                                    Orientation='Horizontal'
                                    HorizontalAlignment='Right'
                                    VerticalAlignment='Center'
                                    Margin='0,0,14,0'>
                            <!--  o rotulo continua Fechar, e nao Cancelar como no
                                  mockup: aqui o botao FECHA a janela, e as vistas ja
                                  criadas continuam no modelo. Chamar de Cancelar
                                  sugeriria desfazer, que nao e o que acontece.  -->
                            <!--  CONTEUDO COMPOSTO (armadilha 1): a seta e um
                                  Path, nao o caractere de seta, que muda de peso
                                  conforme a fonte instalada. Quem mexer aqui NAO
                                  pode fazer btnProsseguir.Content = texto — hoje
                                  ninguem faz (conferido por grep).             -->
                            <Button Name='btnProsseguir'
                                    Style='{StaticResource BtnRodapePrimario}'
                                    FontSize='13' Padding='22,9' Margin='0,0,10,0'>
                                <StackPanel Orientation='Horizontal'>
                                    <TextBlock Text='Prosseguir' VerticalAlignment='Center'/>
                                    <!--  tinta entre 3 e 13 numa caixa de 16  -->
                                    <Path Data='M 3,8 L 13,8 M 9,4 L 13,8 L 9,12'
                                          Stroke='#FFFFFF' StrokeThickness='1.6'
                                          Fill='Transparent'
                                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                          StrokeLineJoin='Round' Stretch='None'
                                          Width='16' Height='16'
                                          Margin='8,0,0,0' VerticalAlignment='Center'/>
                                </StackPanel>
                            </Button>
                            <Button Name='btnFechar' Content='Fechar'
                                    Style='{StaticResource BtnRodapeSecundario}'
                                    FontSize='12.5' Padding='18,9'/>
                        </StackPanel>

                        <!-- Rodape Detalhamento: checkbox Apagar + 3 botoes a direita (oculto por padrao) -->
                        <StackPanel Name='pnlFooterDetalhamento'
                                    Orientation='Horizontal'
                                    HorizontalAlignment='Right'
                                    VerticalAlignment='Center'
                                    Margin='0,0,14,0'
                                    Visibility='Collapsed'>
                            <!-- (29/08, a pedido do Breno) checkbox 'Apagar detalhes
                                 existentes antes' RETIRADO do rodape de Criar Vistas.
                                 Continua EXISTINDO, com Visibility='Collapsed' e
                                 IsChecked='False': o codigo le `chkApagarDetalhesCV`
                                 em tres pontos (linhas ~1118, ~1175, ~1301) e remover
                                 o controle quebraria a compilacao. Colapsado e
                                 desmarcado, o comportamento e nao apagar nada —
                                 que e o padrao seguro. -->
                            <CheckBox Name='chkApagarDetalhesCV' Content='Apagar detalhes existentes antes'
                                      Style='{StaticResource ChkModerno}'
                                      Visibility='Collapsed' IsChecked='False'
                                      VerticalAlignment='Center' Margin='0,0,16,0'/>
                            <Button Name='btnCancelarVistas' Content='Cancelar'
                                    Style='{StaticResource BtnRodapePerigo}'
                                    FontSize='12.5' Padding='16,9' Margin='0,0,10,0'/>
                            <!--  (28/09) 'Concluir': o rotulo dizia 'Criar Vistas' e o botao
                                  nao criava nada (as vistas nascem no Prosseguir). Agora ele
                                  apaga as vistas desmarcadas na coluna Status. O Name fica:
                                  o FindName do handler depende dele.  -->
                            <Button Name='btnCriarVistas'
                                    Style='{StaticResource BtnRodapePrimario}'
                                    FontSize='13' Padding='18,9' Margin='0,0,10,0'>
                                <StackPanel Orientation='Horizontal'>
                                    <Path Data='M 3,8.5 L 6.5,12 L 13,4.5'
                                          Stroke='#FFFFFF' StrokeThickness='1.6'
                                          Fill='Transparent'
                                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'
                                          StrokeLineJoin='Round' Stretch='None'
                                          Width='16' Height='16'
                                          Margin='0,0,7,0' VerticalAlignment='Center'/>
                                    <TextBlock Text='Concluir' VerticalAlignment='Center'/>
                                </StackPanel>
                            </Button>
                            <!-- (28/08, a pedido do Breno) o botao 'Criar Vistas e Detalhar'
                                 REMOVIDO: o rodape fica so com Cancelar e Criar
                                 Vistas (desde 28/09, 'Concluir'). O detalhamento tem botao proprio e
                                 juntar as duas acoes num clique so escondia
                                 quanto trabalho o botao dispara.
                                 O handler foi removido junto (ver ~:1123); o
                                 caminho PedirDetalhamento continua existindo
                                 para quem chama por codigo. -->
                        </StackPanel>
                    </Grid>
                </Border>
            </Grid>

            <!-- ══════════════════════════════════════════════════════════
                 BOTOES MODO COMPACTO (overlay no canto superior direito)
                 Visiveis apenas no modo compacto
            ══════════════════════════════════════════════════════════ -->
            <StackPanel Grid.Column='0' Grid.ColumnSpan='2' Name='compactButtons'
                        Orientation='Horizontal'
                        HorizontalAlignment='Right' VerticalAlignment='Top'
                        Margin='0,10,12,0'>
                <Button Name='btnMinCompact' Content='&#x2500;'
                        Style='{StaticResource BtnJanelaCompacta}' Margin='0,0,4,0'/>
                <!--  fechar: o glifo passa a ser o X de multiplicacao (U+2715),
                      igual ao resto do plugin — a letra 'X' maiuscula destoava  -->
                <Button Name='btnCloseCompact' Content='&#x2715;'
                        Style='{StaticResource BtnFecharCompacta}'/>
            </StackPanel>

            <!-- LED — cauda cometaria percorrendo a borda (criado em codigo) -->
            <Canvas Grid.Column='0' Grid.ColumnSpan='2' Name='ledCanvas'
                    IsHitTestVisible='False'/>
        </Grid>
    </Border>
</Window>";
            // Parses the assembled markup into a live Window. Attribute values use single quotes
            // so the C# verbatim string needs no escaping; the only doubled quotes sit inside an
            // XML comment. The markup carries no x:Class, which loose XAML read by XamlReader
            // cannot have. A style using BasedOn with StaticResource must stay below its base,
            // because static lookups resolve in document order during this call: BtnFecharClara
            // after BtnJanelaClara, BtnRodapePerigo after BtnRodapeSecundario, and
            // BtnFecharCompacta after BtnJanelaCompacta. Any markup error throws here before a
            // field is assigned, and the direct cast throws if the root stops being a Window.
            _window = (Window)XamlReader.Load(XmlReader.Create(new StringReader(xaml)));

            // FindName resolves against the name scope created by the load. The as casts give null
            // instead of throwing when a name is missing or its element changes type. _rootBorder
            // is dereferenced without a check when SizeChanged is attached below, so rootBorder
            // must stay a Border under exactly that name. Its ClipToBounds only clips children to
            // the layout rectangle, not to the 16 corner radius, which is why the rounding is
            // handled by the separate clip update on resize.
            _rootBorder = _window.FindName("rootBorder") as Border;
            // mainGrid has two columns. Column 0 holds navSidebar and is declared with Width 0, so
            // the sidebar takes no space until that ColumnDefinition is widened. Column 1 is
            // star-sized and receives the window's full 430 width while column 0 stays at 0.
            // compactButtons and ledCanvas span both columns, so they stay aligned to the whole
            // window whatever width the sidebar column is given.
            _mainGrid = _window.FindName("mainGrid") as Grid;
            // rightGrid has three rows: header in row 0, content in row 1 (star-sized) and footer
            // in row 2. Rows 0 and 2 are declared with Height 0, so after loading only the content
            // area shows. headerBar and footerBar are fully built, named and styled, but they are
            // squeezed to nothing until their RowDefinitions are given a height. While both stay
            // at 0 the content row gets the whole 660 height of the window.
            _rightGrid = _window.FindName("rightGrid") as Grid;
            // conteudoPrincipal is an empty Grid in row 1 of rightGrid. Nothing in the markup
            // fills it, so whatever a section displays has to be added to its Children in code.
            _conteudoPrincipal = _window.FindName("conteudoPrincipal") as Grid;
            // compactButtons is aligned top-right with a 10 top and 12 right margin. It is
            // declared after the sidebar and rightGrid in mainGrid, so it draws above both. It
            // holds btnMinCompact and btnCloseCompact, a separate pair from the header's
            // btnMinimizar and btnFecharJanela, with their own styles.
            _compactButtons = _window.FindName("compactButtons") as StackPanel;
            // ledCanvas is the last child of mainGrid, so anything placed on it renders above
            // every other element of the window. IsHitTestVisible False lets mouse input fall
            // through to the buttons and drag area beneath it. The markup leaves it empty, so it
            // draws nothing until the Loaded handler starts the LED.
            _ledCanvas = _window.FindName("ledCanvas") as Canvas;

            // Aplica paleta clara (Elegant Blue) — substitui defaults Dark do XAML inline
            _AplicarTemaJanela();

            // Listeners dos botoes da sidebar
            _ConectarEventosSidebar();

            // Window-level: botoes de janela (fechar/minimizar)
            _ConectarBotoesJanela();

            // Compact-level: botoes de janela (visiveis so no modo COMPACTO)
            _ConectarBotoesCompacto();

            // Drag handler — qualquer ponto livre da janela serve como banda de arraste.
            // Os Buttons internos consomem o evento primeiro
            // (Handled=true), entao o drag so dispara onde nao ha controle interativo.
            _window.MouseLeftButtonDown += (s, e) =>
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed by the time it runs, and the empty catch turns that into a silent no-op.
                // DragMove returns only after the button is released. Borders such as navLogo do
                // not mark MouseLeftButtonDown as handled, unlike Buttons. A press on the logo
                // therefore runs the logo handler first and then bubbles up here, where it can
                // also start a drag.
                try { _window.DragMove(); }
                catch { }
            };

            // Logo da sidebar — clica → volta para a secao "Splash"
            var navLogo = _window.FindName("navLogo") as Border;
            // The logo Border is looked up locally instead of being cached in a field. A renamed
            // or missing element just leaves the logo without a click action, rather than throwing
            // as a missing rootBorder would.
            if (navLogo != null)
            {
                // The handler reacts to MouseLeftButtonDown, so the section switch happens on
                // press, not on release. It leaves e.Handled false, so the same press continues to
                // the window-level handler and may begin a drag. The switch has already run by the
                // time that drag starts.
                navLogo.MouseLeftButtonDown += (s, e) =>
                {
                    // The same literal is used by the forced initial switch below, so the logo and
                    // the startup path reach the same section key. Renaming that section means
                    // changing both. The call is made on every press, even when Splash is already
                    // current.
                    _TrocarSecao("Splash");
                };
            }

            // Arredonda os cantos da janela (Border rootBorder CornerRadius 16)
            _rootBorder.SizeChanged += (s, e) => _UpdateClip();

            // Force-switch da secao inicial APOS todos os wirings (sidebar listeners etc).
            if (_secaoAtual == null || _secaoAtual == "Splash")
            {
                // The guard uses ordinary string equality, so it is case-sensitive. With
                // _secaoAtual null or exactly "Splash" the switch is forced; any other value, even
                // "splash" in lower case, is left as it is and no switch happens here. Switching
                // even when the field already reads "Splash" makes the section get entered with
                // the theme applied and every handler attached.
                _TrocarSecao("Splash");
            }

            // Inicia o LED da borda quando a janela carrega.
            _window.Loaded += (s, e) =>
            {
                // The LED start waits for Loaded because the window's elements, rootBorder and
                // ledCanvas included, have no measured size before the first layout pass, and
                // Loaded is raised once layout has run, before the window is first rendered. This
                // subscription only fires once the window is shown. If the window is built but
                // never shown, Loaded never fires and the LED never starts.
                _StartBorderLED();
            };
        }
    }
}
