/*
 * Builds a borderless modal dialog that asks whether to restore defaults for only the open
 * section, for everything, or for nothing, and returns that choice as an EscolhaRestaurar.
 * Perguntar creates the dialog, anchors it to an owner window, shows it modally and then reads
 * Escolha. The constructor assembles the window as an interpolated XAML string, splicing in theme
 * colours and escaped caller text. It parses that string, looks up the named elements and wires
 * every exit path to _Fechar. _Fechar records the choice before closing, so by the time ShowDialog
 * returns, Escolha already holds the answer, or Cancelar if the window closed any other way.
 */
using System.Windows;
using System.Windows.Controls;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Preferencias;

// Dialogo para restaurar padroes (so a secao aberta | tudo),
// na mesma linguagem visual das demais janelas.
public class RestaurarPadroesDialog
{
    /// <summary>
    /// The window parsed from XAML, set once in the constructor; the three buttons below are the
    /// named elements looked up in it.
    /// </summary>
    public Window Janela { get; private set; }
    /// <summary>
    /// Starts as Cancelar in the constructor and is overwritten only by _Fechar.
    /// </summary>
    public EscolhaRestaurar Escolha { get; private set; }
    public Button BotaoTudo { get; private set; }
    public Button BotaoSecao { get; private set; }
    public Button BotaoCancelar { get; private set; }

    // Abre o dialogo ancorado na janela dona (se ela estiver viva); senao centraliza no Revit.
    public static EscolhaRestaurar Perguntar(
        string nomeSecao, string textoSecao, string textoTudo,
        bool permitirSecao, bool permitirTudo, Window dono)
    {
        // The constructor only builds the window; nothing is shown until ShowDialog below.
        var d = new RestaurarPadroesDialog(nomeSecao, textoSecao, textoTudo,
                                           permitirSecao, permitirTudo);
        // Anchoring happens before ShowDialog because WindowStartupLocation and Owner only affect
        // placement when set before the window is shown.
        d._Ancorar(dono);
        // Sem dono WPF, usa a janela principal do processo como dono nativo.
        try
        {
            var helper = new System.Windows.Interop.WindowInteropHelper(d.Janela);
            // Checks both the WPF owner and the native owner, so a native owner is added only when
            // _Ancorar set neither.
            if (d.Janela.Owner == null && helper.Owner == System.IntPtr.Zero)
            {
                // MainWindowHandle is IntPtr.Zero when the process has no main window; the dialog
                // then simply has no native owner.
                helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
        }
        catch { }
        // Blocks until the window closes, whether through _Fechar or any other close.
        d.Janela.ShowDialog();
        // Holds Cancelar unless a button or Escape went through _Fechar.
        return d.Escolha;
    }

    public RestaurarPadroesDialog(
        string nomeSecao, string textoSecao, string textoTudo,
        bool permitirSecao, bool permitirTudo)
    {
        // The default makes any close that bypasses _Fechar count as a cancel.
        Escolha = EscolhaRestaurar.Cancelar;
        // These theme values are spliced raw into attribute values, so each must be a string WPF
        // can convert to a brush, or XamlReader.Parse throws.
        string fundo    = ArtemisTheme.FundoCardHex;
        string borda    = ArtemisTheme.BordaHex;
        string titulo   = ArtemisTheme.TextoTituloHex;
        string corpo    = ArtemisTheme.TextoCorpoHex;
        string discreto = ArtemisTheme.TextoDicaHex;
        string secao    = ArtemisTheme.FundoSecaoSutilHex;
        string acento   = ArtemisTheme.BotaoPrimarioHex;
        string sobre    = ArtemisTheme.TextoSobreAcentoHex;
        string perigo   = ArtemisTheme.StatusErroTextoHex;
        string perigoF  = ArtemisTheme.StatusErroFundoHex;
        string hover    = ArtemisTheme.BotaoOutlineFundoSutilHex;

        // Only caller-supplied text goes through _X; the theme values above are inserted
        // unescaped.
        string nomeX  = _X(nomeSecao);
        string textoX = _X(textoSecao);
        string tudoX  = _X(textoTudo);

        // XAML definido em codigo e carregado em tempo de execucao.
        string xaml = $@"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Title='Restaurar padrões'
        Width='580' SizeToContent='Height'
        WindowStartupLocation='CenterScreen'
        ResizeMode='NoResize' WindowStyle='None'
        AllowsTransparency='True' Background='Transparent'
        ShowInTaskbar='False' UseLayoutRounding='True'
        SnapsToDevicePixels='True'
        FontFamily='Segoe UI Variable Display, Segoe UI, Arial'
        TextOptions.TextFormattingMode='Display'
        TextOptions.TextRenderingMode='ClearType'>
    <Window.Resources>
        <Style x:Key='BtnPrim' TargetType='Button'>
            <Setter Property='FontWeight' Value='SemiBold'/>
            <Setter Property='BorderThickness' Value='0'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Background' Value='{acento}'/>
            <Setter Property='Foreground' Value='{sobre}'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{{TemplateBinding Background}}'
                                CornerRadius='12' Padding='{{TemplateBinding Padding}}'
                                TextElement.Foreground='{{TemplateBinding Foreground}}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.88'/>
                            </Trigger>
                            <Trigger Property='IsPressed' Value='True'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.72'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.40'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        <Style x:Key='BtnOut' TargetType='Button'>
            <Setter Property='FontWeight' Value='SemiBold'/>
            <Setter Property='BorderThickness' Value='1'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Background' Value='Transparent'/>
            <Setter Property='Foreground' Value='{corpo}'/>
            <Setter Property='BorderBrush' Value='{borda}'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{{TemplateBinding Background}}'
                                BorderBrush='{{TemplateBinding BorderBrush}}'
                                BorderThickness='{{TemplateBinding BorderThickness}}'
                                CornerRadius='12' Padding='{{TemplateBinding Padding}}'
                                TextElement.Foreground='{{TemplateBinding Foreground}}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Background' Value='{hover}'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.40'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
        <Style x:Key='BtnPerigo' TargetType='Button'>
            <Setter Property='FontWeight' Value='SemiBold'/>
            <Setter Property='BorderThickness' Value='1'/>
            <Setter Property='Cursor' Value='Hand'/>
            <Setter Property='Background' Value='Transparent'/>
            <Setter Property='Foreground' Value='{perigo}'/>
            <Setter Property='BorderBrush' Value='{perigo}'/>
            <Setter Property='Template'>
                <Setter.Value>
                    <ControlTemplate TargetType='Button'>
                        <Border x:Name='bd' Background='{{TemplateBinding Background}}'
                                BorderBrush='{{TemplateBinding BorderBrush}}'
                                BorderThickness='{{TemplateBinding BorderThickness}}'
                                CornerRadius='12' Padding='{{TemplateBinding Padding}}'
                                TextElement.Foreground='{{TemplateBinding Foreground}}'>
                            <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
                        </Border>
                        <ControlTemplate.Triggers>
                            <Trigger Property='IsMouseOver' Value='True'>
                                <Setter TargetName='bd' Property='Background' Value='{perigoF}'/>
                            </Trigger>
                            <Trigger Property='IsEnabled' Value='False'>
                                <Setter TargetName='bd' Property='Opacity' Value='0.40'/>
                            </Trigger>
                        </ControlTemplate.Triggers>
                    </ControlTemplate>
                </Setter.Value>
            </Setter>
        </Style>
    </Window.Resources>
    <Border CornerRadius='16' Background='{fundo}' BorderBrush='{borda}' BorderThickness='1' Margin='12'>
        <Border.Effect>
            <DropShadowEffect Color='#1E2A44' BlurRadius='22' ShadowDepth='4' Direction='270' Opacity='0.28'/>
        </Border.Effect>
        <Grid x:Name='gridRaiz'>
            <Grid.RowDefinitions>
                <RowDefinition Height='Auto'/>
                <RowDefinition Height='Auto'/>
            </Grid.RowDefinitions>
            <Border x:Name='faixaTitulo' Grid.Row='0' CornerRadius='15,15,0,0' Height='48'>
                <Border.Background>
                    <LinearGradientBrush StartPoint='0,0' EndPoint='1,0'>
                        <GradientStop Color='#19316B' Offset='0'/>
                        <GradientStop Color='#1E50A0' Offset='1'/>
                    </LinearGradientBrush>
                </Border.Background>
                <TextBlock Text='Restaurar padrões' FontSize='14' FontWeight='SemiBold'
                           Foreground='White' VerticalAlignment='Center' Margin='20,0,0,0'/>
            </Border>
            <StackPanel Grid.Row='1' Margin='24,18,24,20'>
                <TextBlock Text='O que volta ao padrão de fábrica?' FontSize='13' FontWeight='SemiBold'
                           Foreground='{titulo}' Margin='0,0,0,12'/>
                <Border Background='{secao}' BorderBrush='{borda}' BorderThickness='1'
                        CornerRadius='8' Padding='14,10,14,11' Margin='0,0,0,8'>
                    <StackPanel>
                        <TextBlock FontSize='12.5' FontWeight='SemiBold' Foreground='{titulo}'
                                   TextWrapping='Wrap'><Run Text='Só esta seção'/><Run Text=' — {nomeX}'/></TextBlock>
                        <TextBlock Text='{textoX}' FontSize='12' LineHeight='18' Foreground='{corpo}'
                                   TextWrapping='Wrap' Margin='0,3,0,0'/>
                    </StackPanel>
                </Border>
                <Border Background='{secao}' BorderBrush='{borda}' BorderThickness='1'
                        CornerRadius='8' Padding='14,10,14,11' Margin='0,0,0,6'>
                    <StackPanel>
                        <TextBlock Text='Tudo' FontSize='12.5' FontWeight='SemiBold' Foreground='{perigo}'/>
                        <TextBlock Text='{tudoX}' FontSize='12' LineHeight='18' Foreground='{corpo}'
                                   TextWrapping='Wrap' Margin='0,3,0,0'/>
                    </StackPanel>
                </Border>
                <TextBlock Text='Nada muda sem esta escolha.' FontSize='11' Foreground='{discreto}'
                           Margin='2,2,0,18'/>
                <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'>
                    <Button x:Name='btnTudo' Content='Restaurar TUDO' MinWidth='132'
                            Style='{{StaticResource BtnPerigo}}'
                            FontSize='12.5' Padding='18,10,18,10' Margin='0,0,10,0'/>
                    <Button x:Name='btnSecao' Content='Só esta seção' MinWidth='132'
                            Style='{{StaticResource BtnPrim}}'
                            FontSize='12.5' Padding='18,10,18,10' Margin='0,0,10,0'/>
                    <Button x:Name='btnCancelar' Content='Cancelar' MinWidth='110'
                            Style='{{StaticResource BtnOut}}'
                            FontSize='12.5' Padding='18,10,18,10'/>
                </StackPanel>
            </StackPanel>
        </Grid>
    </Border>
</Window>";

        // Doubled braces in the interpolated string become the literal single braces of the
        // {TemplateBinding} and {StaticResource} markup extensions. A single-brace placeholder
        // inserts a C# value.
        Janela = (Window)System.Windows.Markup.XamlReader.Parse(xaml);
        // FindName resolves these names in the namescope created by parsing the root Window.
        // Renaming an x:Name in the XAML makes the lookup return null, and the following member
        // access then throws.
        BotaoTudo   = (Button)Janela.FindName("btnTudo");
        BotaoSecao  = (Button)Janela.FindName("btnSecao");
        BotaoCancelar = (Button)Janela.FindName("btnCancelar");

        // Quando Restaurar TUDO nao e permitido aqui, o botao fica desabilitado com o motivo.
        BotaoTudo.IsEnabled = permitirTudo;
        // The section button is disabled without any explanatory tooltip; only the Tudo button
        // gets one.
        BotaoSecao.IsEnabled = permitirSecao;
        if (!permitirTudo)
        {
            BotaoTudo.ToolTip = "Indisponível aqui: esta janela não coordena as outras páginas.";
        }

        // Every button routes through _Fechar, so the recorded choice and the close always happen
        // together.
        BotaoTudo.Click += (s, e) => _Fechar(EscolhaRestaurar.Tudo);
        BotaoSecao.Click += (s, e) => _Fechar(EscolhaRestaurar.SoEstaSecao);
        BotaoCancelar.Click += (s, e) => _Fechar(EscolhaRestaurar.Cancelar);
        // With WindowStyle None there is no system close button, so Escape and the Cancelar button
        // are the built-in ways to dismiss; both yield Cancelar.
        Janela.KeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _Fechar(EscolhaRestaurar.Cancelar);
            }
        };

        var faixa = Janela.FindName("faixaTitulo") as Border;
        // The window has no chrome, so dragging the title strip is the only way to move it.
        // DragMove throws if the left button is no longer down, and that exception is swallowed.
        if (faixa != null) faixa.MouseLeftButtonDown += (s, e) => { try { Janela.DragMove(); } catch { } };
        var raiz = Janela.FindName("gridRaiz") as System.Windows.Controls.Grid;
        // Clips the grid to the border's rounded shape so the title strip's square background
        // cannot poke past the corners. The window is 580 wide; minus 2×12 margin and 2×1 border,
        // the grid is 554 wide. It is clipped with radius 15, the outer radius 16 minus the
        // 1-pixel border. The clip is rebuilt on every size change because the height comes from
        // SizeToContent.
        if (raiz != null) raiz.SizeChanged += (s, e) => raiz.Clip = new System.Windows.Media.RectangleGeometry(
            new System.Windows.Rect(0, 0, raiz.ActualWidth, raiz.ActualHeight), 15, 15);
        // Initial focus goes to the non-destructive Cancelar button, so an immediate keyboard
        // activation does not restore anything.
        Janela.Loaded += (s, e) => BotaoCancelar.Focus();
    }

    /// <summary>
    /// Sets Escolha before Close, because ShowDialog returns during Close and Perguntar reads
    /// Escolha right after; any exception from Close is ignored.
    /// </summary>
    private void _Fechar(EscolhaRestaurar escolha)
    {
        Escolha = escolha;
        try { Janela.Close(); } catch { }
    }

    /// <summary>
    /// Uses the owner only if it is loaded, because WPF throws when Owner is set to a window that
    /// has not been shown. Otherwise the window is handed to RevitWindowCentering, and any failure
    /// leaves the default CenterScreen placement from the XAML.
    /// </summary>
    private void _Ancorar(Window dono)
    {
        try
        {
            if (dono != null && dono.IsLoaded)
            {
                Janela.Owner = dono;
                Janela.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                Artemis.FrontEnd.Shared.RevitWindowCentering.CentralizarNoRevit(Janela);
            }
        }
        catch { }
    }

    private static string _X(string s)
    {
        // Escapes text before it is spliced into single-quoted XAML attributes. "&" must be
        // replaced first, or the entities added by the later replacements would be escaped again.
        // CR is dropped and LF becomes "&#10;", so a CRLF line break survives as one line break
        // inside the attribute.
        string e = (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;")
                            .Replace(">", "&gt;").Replace("'", "&apos;")
                            .Replace("\"", "&quot;").Replace("\r", "").Replace("\n", "&#10;");
        // In a XAML attribute a value starting with "{" is parsed as a markup extension, and the
        // "{}" prefix marks it as literal text. For example, "{abc}" becomes "{}{abc}" and shows
        // as "{abc}". Null input has already become "" and passes through unchanged.
        return e.StartsWith("{") ? "{}" + e : e;
    }
}
