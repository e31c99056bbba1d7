/*
 * Shows a modal, borderless picker in which the user chooses the direction a cut or elevation view
 * will look: north, south, east (L) or west (O). The constructor normalizes the view type and the
 * suggestion, and then Initialize does the setup. Initialize fills the placeholder tokens of an
 * inline XAML string with theme colours, texts for that view type and an icon path, parses it into
 * a Window, and wires the buttons and keys to the shared Resultado property. A pick stores its
 * code in Resultado and closes the window, while Esc and the close button store null. Callers
 * construct the object, call ShowDialog, which sets an owner window and centers the dialog before
 * blocking, and then read Resultado.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
 /// <summary>
 /// Wraps one parsed WPF Window. Resultado holds the chosen code after ShowDialog returns, or null
 /// when the dialog was cancelled or closed without a choice.
 /// </summary>
 public class DirecaoWindow
 {
 /// <summary>
 /// The window is built once, in the constructor, so each prompt needs a new instance; a closed WPF
 /// window cannot be shown again.
 /// </summary>
 private Window _window;
 /// <summary>
 /// Null means there is no suggestion. Otherwise Enter returns this exact string, even if it is not
 /// one of the four codes.
 /// </summary>
 private readonly string _sugestao;
 /// <summary>
 /// Only Elevacao or Corte ever reaches this field, so every text and icon choice has exactly two
 /// variants.
 /// </summary>
 private readonly TipoDetalhe _tipo;
 /// <summary>
 /// Stays null until a direction is chosen. The cancel paths set it back to null explicitly.
 /// </summary>
 public string Resultado { get; private set; }

 /// <summary>
 /// The default is a cut view with "N" suggested. Passing null or "" gives no suggestion at all.
 /// </summary>
 public DirecaoWindow(string sugestao = "N") : this(sugestao, TipoDetalhe.Corte) { }

 public DirecaoWindow(string sugestao, TipoDetalhe tipo)
 {
 // Any other TipoDetalhe value collapses to Corte. This assignment must come before Initialize,
 // because _Txt and the icon choice read _tipo.
 _tipo = tipo == TipoDetalhe.Elevacao ? TipoDetalhe.Elevacao : TipoDetalhe.Corte;
 // An empty string becomes null so that later checks only have to test for null. For example, ""
 // hides the Enter hints and leaves nothing focused.
 _sugestao = string.IsNullOrEmpty(sugestao) ? null : sugestao;
 // The WPF Window is created here, so the constructor has to run on an STA thread that WPF can
 // use.
 Initialize(_sugestao);
 }

 /// <summary>
 /// Returns the caption for a fixed key, in its elevation or cut wording depending on _tipo. An
 /// unknown key yields an empty string.
 /// </summary>
 private string _Txt(string qual)
 {
 bool elev = _tipo == TipoDetalhe.Elevacao;
 switch (qual)
 {
 case "titulo": return elev ? "Direção da Elevação" : "Direção do Corte";
 case "sub": return elev ? "Escolha para onde a vista de elevação vai olhar."
 : "Escolha para onde a vista de corte vai olhar.";
 case "pergunta": return elev ? "Para onde a elevação olha?" : "Para onde o corte olha?";
 case "nenhuma": return elev ? "Nenhuma direção marcada: clique na seta para onde a elevação deve olhar."
 : "Nenhuma direção marcada: clique na seta para onde o corte deve olhar.";
 default: return "";
 }
 }

 /// <summary>
 /// Turns a direction code into the name shown in the suggestion label, for example "L" becomes
 /// "Leste". Any other string is returned unchanged, so "X" shows as "X".
 /// </summary>
 private static string _NomePorSigla(string s)
 {
 switch (s)
 {
 case "N": return "Norte";
 case "S": return "Sul";
 case "L": return "Leste";
 case "O": return "Oeste";
 default: return s;
 }
 }

 /// <summary>
 /// Order matters here. The XAML string is built and parsed first, and only then can named elements
 /// be found and wired, focus set, the label filled and the Enter hints hidden.
 /// </summary>
 private void Initialize(string sugestao)
 {
 // ── paleta Artemis ──
 // Centralizada em ArtemisTheme.
 string corCard = ArtemisTheme.FundoCardHex; // branco
 string corCorpo = ArtemisTheme.FundoSecaoSutilHex; // off-white
 string corBorda = ArtemisTheme.BordaSutilHex;
 // Tom da CASCA do Artemis. No escuro o Botao Primario vira roxo fosco,
 // que aqui so serviria de moldura — a seta e o nome da direcao precisam
 // ler em qualquer um dos dois temas.
 bool escuro = ArtemisTheme.IsEscuro;
 // The accent uses the fixed shell blue in both themes. The soft accent below splits by theme,
 // so hover and focus fills stay distinct from the stroke colour in both themes.
 string corAccent = "#1464BE";
 // Only the soft accent depends on IsEscuro. The strong accent stays the same in both themes.
 string corAccSuave = escuro ? "#1B2144" : "#E8F1FB";
 string corDica = ArtemisTheme.TextoDicaHex;
 string corTitulo = ArtemisTheme.TextoTituloHex; // azul-noite

 // ícones vetoriais: fachada para elevação, tesoura para corte
 string iconeTesoura = _tipo == TipoDetalhe.Elevacao
 ? "M 4,4 L 20,4 L 20,18 L 4,18 Z M 2.5,21 L 21.5,21 M 9.5,18 L 9.5,11 L 14.5,11 L 14.5,18"
 : "M 6.2,3.5 L 16.6,17.4 M 17.8,3.5 L 7.4,17.4 M 3.0,19.4 A 2.4,2.4 0 1 1 7.8,19.4 A 2.4,2.4 0 1 1 3.0,19.4 Z M 16.2,19.4 A 2.4,2.4 0 1 1 21.0,19.4 A 2.4,2.4 0 1 1 16.2,19.4 Z";

 // Each @NAME@ token is replaced everywhere it occurs; for example, @T_TITULO@ fills both the
 // window Title and the header. No token is a substring of another, so the order of the Replace
 // calls does not matter. The values land inside single-quoted XAML attributes, so a value
 // containing an apostrophe or '<' would make the parse fail.
 string xaml =
"""
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
 Title='@T_TITULO@'
 Width='640' Height='524'
 WindowStartupLocation='CenterScreen'
 ResizeMode='NoResize'
 WindowStyle='None'
 AllowsTransparency='True'
 ShowInTaskbar='False'
 Background='Transparent'
 TextOptions.TextFormattingMode='Display'
 TextOptions.TextRenderingMode='ClearType'
 UseLayoutRounding='True'
 FontFamily='Segoe UI Variable Display, Segoe UI, Arial'>

 <Window.Resources>

 <!--  BOTAO-PILHA de direcao (mockup aprovado pelo Bruno, 02/09).
 Antes era um cartao quadrado de 94 com o rotulo POR FORA, embaixo.
 Agora a seta e o nome vivem DENTRO da mesma pilha — a janela fica
 larga e baixa, e some a coluna de rotulos soltos.
 Nenhuma margem negativa: tudo mora dentro dos 152x48 do controle
 (foi margem negativa que cortou o topo dos cartoes antigos). -->
 <Style x:Key='BtnDir' TargetType='Button'>
 <Setter Property='Background' Value='@CARD@'/>
 <Setter Property='BorderThickness' Value='0'/>
 <Setter Property='Cursor' Value='Hand'/>
 <Setter Property='Width' Value='152'/>
 <Setter Property='Height' Value='48'/>
 <Setter Property='Template'>
 <Setter.Value>
 <ControlTemplate TargetType='Button'>
 <Border Name='pilha' CornerRadius='10'
 Background='{TemplateBinding Background}'
 BorderBrush='@ACCENT@' BorderThickness='1.4'>
 <Border.Effect>
 <DropShadowEffect ShadowDepth='1' BlurRadius='5'
 Opacity='0.07' Color='#000000'/>
 </Border.Effect>
 <ContentPresenter HorizontalAlignment='Center'
 VerticalAlignment='Center'/>
 </Border>
 <ControlTemplate.Triggers>
 <Trigger Property='IsMouseOver' Value='True'>
 <Setter TargetName='pilha' Property='Background' Value='@ACCSUAVE@'/>
 <Setter TargetName='pilha' Property='BorderThickness' Value='2'/>
 </Trigger>
 <!--  foco = ONDE O ENTER VAI, nao ESCOLHIDO. A sugestao
 so recebe foco; se aqui pintassemos o fundo solido
 na cor primaria, a janela abriria parecendo que ja
 havia uma escolha feita (defeito de 28/08). -->
 <Trigger Property='IsKeyboardFocused' Value='True'>
 <Setter TargetName='pilha' Property='Background' Value='@ACCSUAVE@'/>
 <Setter TargetName='pilha' Property='BorderThickness' Value='2'/>
 </Trigger>
 <Trigger Property='IsPressed' Value='True'>
 <Setter TargetName='pilha' Property='Opacity' Value='0.78'/>
 </Trigger>
 </ControlTemplate.Triggers>
 </ControlTemplate>
 </Setter.Value>
 </Setter>
 </Style>

 <Style x:Key='LblDir' TargetType='TextBlock'>
 <Setter Property='FontSize' Value='12.5'/>
 <Setter Property='FontWeight' Value='SemiBold'/>
 <Setter Property='Foreground' Value='@ACCENT@'/>
 <Setter Property='Margin' Value='10,0,0,0'/>
 <Setter Property='VerticalAlignment' Value='Center'/>
 </Style>

 <Style x:Key='SetaDir' TargetType='Path'>
 <Setter Property='Stroke' Value='@ACCENT@'/>
 <Setter Property='StrokeThickness' Value='2.2'/>
 <Setter Property='StrokeStartLineCap' Value='Round'/>
 <Setter Property='StrokeEndLineCap' Value='Round'/>
 <Setter Property='StrokeLineJoin' Value='Round'/>
 <!--  Stretch=None com a tinta entre 5 e 23 numa caixa de 28: sobra
 folga de 3,9 para o traco em toda a volta. Com Uniform a
 geometria encaixa, mas o traco e CENTRADO na linha e metade da
 espessura cai fora e e aparada — foi o que cortou as pontas. -->
 <Setter Property='Stretch' Value='None'/>
 <Setter Property='Width' Value='28'/>
 <Setter Property='Height' Value='28'/>
 <Setter Property='VerticalAlignment' Value='Center'/>
 </Style>

 <Style x:Key='Chip' TargetType='Border'>
 <Setter Property='Background' Value='@CARD@'/>
 <Setter Property='BorderBrush' Value='@BORDA@'/>
 <Setter Property='BorderThickness' Value='1'/>
 <Setter Property='CornerRadius' Value='5'/>
 <Setter Property='Padding' Value='8,2,8,3'/>
 <Setter Property='Margin' Value='6,0,6,0'/>
 <Setter Property='VerticalAlignment' Value='Center'/>
 </Style>

 <Style x:Key='BtnIcone' TargetType='Button'>
 <Setter Property='Background' Value='Transparent'/>
 <Setter Property='BorderThickness' Value='0'/>
 <Setter Property='Cursor' Value='Hand'/>
 <Setter Property='Template'>
 <Setter.Value>
 <ControlTemplate TargetType='Button'>
 <Border Name='bg' CornerRadius='8' Background='Transparent'
 Width='34' Height='34'>
 <ContentPresenter HorizontalAlignment='Center'
 VerticalAlignment='Center'/>
 </Border>
 <ControlTemplate.Triggers>
 <Trigger Property='IsMouseOver' Value='True'>
 <Setter TargetName='bg' Property='Background' Value='@CORPO@'/>
 </Trigger>
 </ControlTemplate.Triggers>
 </ControlTemplate>
 </Setter.Value>
 </Setter>
 </Style>
 </Window.Resources>

 <Border CornerRadius='16' Background='@CORPO@'
 BorderBrush='@BORDA@' BorderThickness='1' Margin='12'>
 <Border.Effect>
 <DropShadowEffect ShadowDepth='6' BlurRadius='24' Opacity='0.17' Color='#000000'/>
 </Border.Effect>

 <Grid>
 <Grid.RowDefinitions>
 <RowDefinition Height='Auto'/>
 <RowDefinition Height='Auto'/>
 <RowDefinition Height='*'/>
 <RowDefinition Height='Auto'/>
 </Grid.RowDefinitions>

 <!-- cabecalho -->
 <Border Grid.Row='0' Background='@CARD@' CornerRadius='16,16,0,0'
 BorderBrush='@BORDA@' BorderThickness='0,0,0,1'
 Padding='22,16,16,16'
 Name='dragBar' Cursor='SizeAll'>
 <Grid>
 <Grid.ColumnDefinitions>
 <ColumnDefinition Width='Auto'/>
 <ColumnDefinition Width='*'/>
 <ColumnDefinition Width='Auto'/>
 </Grid.ColumnDefinitions>

 <Border Grid.Column='0' Width='40' Height='40' CornerRadius='10'
 Background='@ACCSUAVE@' Margin='0,0,14,0'>
 <!--  tesoura DESENHADA, nao o glifo U+2702: o glifo depende
 da fonte instalada e ja nos deu apice achatado.
 Tinta em 2,25..22,55 numa caixa de 24. -->
 <Path Data='@ICONE@'
 Stroke='@ACCENT@' StrokeThickness='1.5' Fill='Transparent'
 StrokeLineJoin='Round' StrokeStartLineCap='Round'
 StrokeEndLineCap='Round' Stretch='None'
 Width='24' Height='24'
 HorizontalAlignment='Center' VerticalAlignment='Center'/>
 </Border>

 <StackPanel Grid.Column='1' VerticalAlignment='Center'>
 <TextBlock Text='@T_TITULO@'
 Foreground='@TITULO@' FontSize='17.5' FontWeight='SemiBold'/>
 <TextBlock Text='@T_SUB@'
 Foreground='@DICA@' FontSize='12.5' Margin='0,4,0,0'/>
 </StackPanel>

 <!--  (07/10, D-179) o X fica FORA do Tab. Sem seta em foco o 1o Tab
 caia nele e o Enter seguinte cancelava o corte calado (medido:
 Tab 1 = btnClose, depois N, O, L, S). Esc e o clique no X
 continuam cancelando. -->
 <Button Grid.Column='2' Name='btnClose' Style='{StaticResource BtnIcone}'
 IsTabStop='False'
 VerticalAlignment='Top' ToolTip='Cancelar (Esc)'>
 <TextBlock Text='&#x2715;' FontSize='15' Foreground='@DICA@'/>
 </Button>
 </Grid>
 </Border>

 <!-- pergunta + sugestao -->
 <StackPanel Grid.Row='1' Margin='26,20,26,0'>
 <TextBlock Text='@T_PERGUNTA@'
 FontSize='14' FontWeight='SemiBold' Foreground='@ACCENT@'/>
 <TextBlock Name='lblSugestao' FontSize='12'
 Foreground='@DICA@' TextWrapping='Wrap' Margin='0,5,0,0'/>
 </StackPanel>

 <!-- rosa dos ventos -->
 <Grid Grid.Row='2' Margin='26,14,26,14'>
 <Grid.RowDefinitions>
 <RowDefinition Height='*'/>
 <!--  MEIO em Auto, nao '*'. Medido: com as tres linhas em
 '*' a do meio ficava com ~81 px e o anel de 104 saia
 ESPREMIDO — e mexer no tamanho da caixa do miolo nao
 mudava um pixel, porque o limite era a linha. -->
 <RowDefinition Height='Auto'/>
 <RowDefinition Height='*'/>
 </Grid.RowDefinitions>
 <Grid.ColumnDefinitions>
 <ColumnDefinition Width='*'/>
 <ColumnDefinition Width='*'/>
 <ColumnDefinition Width='*'/>
 </Grid.ColumnDefinitions>

 <Button Grid.Row='0' Grid.Column='1' Name='btnN' Style='{StaticResource BtnDir}'
 HorizontalAlignment='Center' VerticalAlignment='Center'>
 <StackPanel Orientation='Horizontal'>
 <Path Data='M 14,23 L 14,6 M 7,13 L 14,6 L 21,13' Style='{StaticResource SetaDir}'/>
 <TextBlock Text='NORTE' Style='{StaticResource LblDir}'/>
 </StackPanel>
 </Button>

 <Button Grid.Row='1' Grid.Column='0' Name='btnO' Style='{StaticResource BtnDir}'
 HorizontalAlignment='Center' VerticalAlignment='Center'>
 <StackPanel Orientation='Horizontal'>
 <Path Data='M 23,14 L 6,14 M 13,7 L 6,14 L 13,21' Style='{StaticResource SetaDir}'/>
 <TextBlock Text='OESTE' Style='{StaticResource LblDir}'/>
 </StackPanel>
 </Button>

 <!--  miolo: anel suave + disco branco com a tesoura, e os quatro
 pontinhos apontando para as pilhas (como no mockup). -->
 <Grid Grid.Row='1' Grid.Column='1' HorizontalAlignment='Center' VerticalAlignment='Center'
 Width='150' Height='134'>
 <Border Width='104' Height='104' CornerRadius='52' Background='@ACCSUAVE@'
 HorizontalAlignment='Center' VerticalAlignment='Center'/>
 <Border Width='82' Height='82' CornerRadius='41' Background='@CARD@'
 BorderBrush='@BORDA@' BorderThickness='1'
 HorizontalAlignment='Center' VerticalAlignment='Center'>
 <Path Data='@ICONE@'
 Stroke='@ACCENT@' StrokeThickness='1.6' Fill='Transparent'
 StrokeLineJoin='Round' StrokeStartLineCap='Round'
 StrokeEndLineCap='Round' Stretch='None'
 Width='24' Height='24'
 HorizontalAlignment='Center' VerticalAlignment='Center'/>
 </Border>
 <Ellipse Width='7' Height='7' Fill='@ACCENT@' HorizontalAlignment='Center' VerticalAlignment='Top'/>
 <Ellipse Width='7' Height='7' Fill='@ACCENT@' HorizontalAlignment='Center' VerticalAlignment='Bottom'/>
 <Ellipse Width='7' Height='7' Fill='@ACCENT@' HorizontalAlignment='Left' VerticalAlignment='Center'/>
 <Ellipse Width='7' Height='7' Fill='@ACCENT@' HorizontalAlignment='Right' VerticalAlignment='Center'/>
 </Grid>

 <Button Grid.Row='1' Grid.Column='2' Name='btnL' Style='{StaticResource BtnDir}'
 HorizontalAlignment='Center' VerticalAlignment='Center'>
 <StackPanel Orientation='Horizontal'>
 <Path Data='M 5,14 L 22,14 M 15,7 L 22,14 L 15,21' Style='{StaticResource SetaDir}'/>
 <TextBlock Text='LESTE' Style='{StaticResource LblDir}'/>
 </StackPanel>
 </Button>

 <Button Grid.Row='2' Grid.Column='1' Name='btnS' Style='{StaticResource BtnDir}'
 HorizontalAlignment='Center' VerticalAlignment='Center'>
 <StackPanel Orientation='Horizontal'>
 <Path Data='M 14,5 L 14,22 M 7,15 L 14,22 L 21,15' Style='{StaticResource SetaDir}'/>
 <TextBlock Text='SUL' Style='{StaticResource LblDir}'/>
 </StackPanel>
 </Button>
 </Grid>

 <!-- barra de atalhos -->
 <Border Grid.Row='3' CornerRadius='0,0,16,16' Background='@ACCSUAVE@'
 BorderBrush='@BORDA@' BorderThickness='0,1,0,0' Padding='22,12,22,13'>
 <StackPanel Orientation='Horizontal' VerticalAlignment='Center'>
 <Border Width='20' Height='20' CornerRadius='10'
 BorderBrush='@ACCENT@' BorderThickness='1.3'
 VerticalAlignment='Center' Margin='0,0,10,0'>
 <TextBlock Text='i' FontSize='11' FontWeight='SemiBold'
 Foreground='@ACCENT@'
 HorizontalAlignment='Center' VerticalAlignment='Center'/>
 </Border>
 <TextBlock Text='Setas do teclado escolhem' FontSize='11.5'
 Foreground='@TITULO@' VerticalAlignment='Center'/>
 <!--  (07/10, D-179) chipEnter/lblEnter somem quando NAO ha sugestao:
 sem direcao em foco, o Enter nao escolhe nada. -->
 <Border Name='chipEnter' Style='{StaticResource Chip}'>
 <TextBlock Text='Enter' FontSize='11' Foreground='@TITULO@'/>
 </Border>
 <TextBlock Name='lblEnter' Text='aceita a sugestão' FontSize='11.5'
 Foreground='@TITULO@' VerticalAlignment='Center'/>
 <Border Style='{StaticResource Chip}'>
 <TextBlock Text='Esc' FontSize='11' Foreground='@TITULO@'/>
 </Border>
 <TextBlock Text='cancela' FontSize='11.5'
 Foreground='@TITULO@' VerticalAlignment='Center'/>
 </StackPanel>
 </Border>
 </Grid>
 </Border>
</Window>
"""
 .Replace("@CARD@", corCard)
 .Replace("@CORPO@", corCorpo)
 .Replace("@BORDA@", corBorda)
 .Replace("@ACCENT@", corAccent)
 .Replace("@DICA@", corDica)
 .Replace("@ACCSUAVE@", corAccSuave)
 .Replace("@TITULO@", corTitulo)
 .Replace("@T_TITULO@", _Txt("titulo"))
 .Replace("@T_SUB@", _Txt("sub"))
 .Replace("@T_PERGUNTA@", _Txt("pergunta"))
 .Replace("@ICONE@", iconeTesoura);

 // XamlReader.Load builds the whole element tree from the finished string. Malformed XAML throws
 // here, out of the constructor.
 var reader = XmlReader.Create(new StringReader(xaml));
 _window = (Window)XamlReader.Load(reader);

 // FindName resolves the Name attributes in the XAML, and the cast with 'as' yields null when a
 // name does not match. These four names must stay in sync with the markup.
 var btnN = _window.FindName("btnN") as Button;
 var btnS = _window.FindName("btnS") as Button;
 var btnL = _window.FindName("btnL") as Button;
 var btnO = _window.FindName("btnO") as Button;

 // Resultado is set before Close, so its value is already in place when the blocking ShowDialog
 // call returns to the caller.
 Action<string> escolher = cod => { Resultado = cod; _window.Close(); };
 btnN.Click += (s, e) => escolher("N");
 btnS.Click += (s, e) => escolher("S");
 btnL.Click += (s, e) => escolher("L");
 btnO.Click += (s, e) => escolher("O");

 var btnClose = _window.FindName("btnClose") as Button;
 // The close button clears Resultado, so the dialog reports a cancel even if a value had been
 // stored earlier.
 if (btnClose != null) btnClose.Click += (s, e) => { Resultado = null; _window.Close(); };

 // Barra de título customizada → arrastar a janela
 var dragBar = _window.FindName("dragBar") as Border;
 if (dragBar != null)
 dragBar.MouseLeftButtonDown += (s, e) =>
 {
 // Only single clicks start a drag. DragMove needs the left button to be held down, so any
 // exception it throws is swallowed rather than left to escape the handler.
 if (e.ClickCount == 1) { try { _window.DragMove(); } catch { } }
 };

 // The handler sits on the window itself, so arrow keys pick a direction right away whatever
 // element has focus. Up gives N, Down gives S, Right gives L and Left gives O.
 _window.KeyDown += (s, e) =>
 {
 switch (e.Key)
 {
 case Key.Up: escolher("N"); break;
 case Key.Down: escolher("S"); break;
 case Key.Right: escolher("L"); break;
 case Key.Left: escolher("O"); break;
 // Enter always returns the stored suggestion, not the button that currently has focus.
 case Key.Enter:
 // Enter ACEITA a sugestao. Sem sugestao, a tecla e ignorada
 // (nao marca Handled); Esc e o X continuam cancelando.
 if (_sugestao == null) return;
 escolher(_sugestao);
 break;
 case Key.Escape: Resultado = null; _window.Close(); break;
 // Any other key, Tab included, is left unhandled so that normal keyboard navigation keeps
 // working.
 default: return;
 }
 // Handled is only set on the paths that acted, which excludes both the default case and Enter
 // when there is no suggestion.
 e.Handled = true;
 };

 // foco = ONDE O ENTER VAI: a direcao sugerida recebe o foco.
 Button alvoFoco = null;
 // Focus only shows where Enter will go. With no suggestion, nothing is focused, and btnClose is
 // kept out of the Tab order.
 if (sugestao != null)
 {
 // An unrecognized suggestion falls back to focusing the north button. For example, "X" focuses
 // NORTE, yet Enter still returns "X".
 alvoFoco = sugestao == "N" ? btnN
 : sugestao == "S" ? btnS
 : sugestao == "L" ? btnL
 : sugestao == "O" ? btnO
 : btnN;
 }
 if (alvoFoco != null) alvoFoco.Focus();

 var lblSug = _window.FindName("lblSugestao") as TextBlock;
 // With no suggestion, the label asks the user to click an arrow. With "S", it reads "...: Sul."
 // after the fixed prefix.
 if (lblSug != null)
 lblSug.Text = sugestao == null
 ? _Txt("nenhuma")
 : "Sugestão pela contagem de elementos: " + _NomePorSigla(sugestao) + ".";

 // 07/10, D-179: sem sugestao o Enter nao escolhe NADA, entao a dica
 // "Enter aceita a sugestao" mentia. Esconde as duas pistas e fica so
 // o Esc. Com sugestao, a barra volta a valer.
 if (sugestao == null)
 {
 // Collapsed removes both hint elements from the layout, so the Esc hint moves left into their
 // place instead of leaving a gap.
 var chipEnter = _window.FindName("chipEnter") as FrameworkElement;
 var lblEnter = _window.FindName("lblEnter") as FrameworkElement;
 if (chipEnter != null) chipEnter.Visibility = Visibility.Collapsed;
 if (lblEnter != null) lblEnter.Visibility = Visibility.Collapsed;
 }
 }

 /// <summary>
 /// Sets an owner for the dialog and centers it, and then blocks until the window closes. It should
 /// be called once per instance.
 /// </summary>
 public void ShowDialog()
 {
 // (13/09, rodada 9c) Dono da janela vindo do Revit: alt-tab e z-order.
 try
 {
 // The main window handle of the current process becomes the owner, which keeps the dialog above
 // that window. A zero handle means there is no main window, so this step is skipped.
 IntPtr parent = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
 if (parent != IntPtr.Zero)
 new System.Windows.Interop.WindowInteropHelper(_window).Owner = parent;
 }
 catch { }
 // Centraliza no centro do Revit
 try { Artemis.FrontEnd.Shared.RevitWindowCentering.CentralizarNoRevit(_window); } catch { }
 // Garante um dono caso a janela ainda nao tenha nenhum.
 try
 {
 var _hw = new System.Windows.Interop.WindowInteropHelper(_window);
 // This second attempt only acts when neither the WPF Owner nor the interop owner is set, for
 // example when the first attempt threw before assigning one.
 if (_window.Owner == null && _hw.Owner == IntPtr.Zero)
 _hw.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
 }
 catch { }
 // Runs the modal loop. When it returns, Resultado holds the choice, or null if there was none.
 _window.ShowDialog();
 }
 }
}
