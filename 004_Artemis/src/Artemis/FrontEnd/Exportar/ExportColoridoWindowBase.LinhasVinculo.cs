/*
 * Builds the WPF pieces of the colored-export window that lists Revit links: menu items with
 * outline icons, a custom checkbox, a kebab button, colored icon boxes and per-link status text.
 * Styles and templates are written as XAML strings and parsed with XamlReader, and the menu-item
 * and checkbox styles are kept in fields after the first parse so later calls reuse them.
 * _ResolverEstiloVinculo turns a link name into an icon, color and group by keyword, which
 * _BuildIconeBoxComGeometria then draws. A link's color goes through a palette dialog into
 * LinkOverrideStore before the list is rebuilt, while _AtualizarStatusLinha patches one row in
 * place and _SetVisibilidadeLinkNaVista hides or unhides the link in the 3D view inside a Revit
 * transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Acesso;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.Exportar;
using Artemis.Exportar.Sketchfab;
using TextBox = System.Windows.Controls.TextBox;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Screen = System.Windows.Forms.Screen;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = Artemis.FrontEnd.Shared.DialogoAviso;

namespace Artemis.FrontEnd.Exportar;

/// <summary>
/// Base da janela de exportacao colorida.
/// Contem helpers de menu, estilos, icones e status/visibilidade dos vinculos.
/// </summary>
public abstract partial class ExportColoridoWindowBase : Window
{
    /// <summary>
    /// Devolve (e cria na primeira vez) o Style de MenuItem com Foreground
    /// e Background do flavor pedido. Cache estatico entre janelas.
    /// </summary>
    private Style _GetMenuItemStyle(bool destrutivo)
    {
        // Each flavor has its own cache field, so the XAML is parsed at most once per flavor while
        // that field stays set; a normal request never returns the destructive style, or the
        // reverse.
        if (destrutivo && _menuItemDestrutivoStyleCache != null)
            return _menuItemDestrutivoStyleCache;
        if (!destrutivo && _menuItemStyleCache != null)
            return _menuItemStyleCache;

        // Only the color values differ between the two flavors; the template below is shared, so a
        // layout change in the XAML applies to both.
        string fg = destrutivo ? "#B91C1C" : "#1F2937";
        string fgHover = destrutivo ? "#7F1D1D" : "#1F2937";
        string bgHover = destrutivo ? "#FEF2F2" : "#F3F0FA";

        // Interpolated verbatim string: the doubled braces come out as single braces, so the
        // parser sees a real {TemplateBinding}. Replacing the template drops the default MenuItem
        // chrome, leaving only the Header in a rounded Border, so no submenu arrow or icon column
        // is drawn.
        string xaml =
 $@"
<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
       TargetType='MenuItem'>
    <Setter Property='Foreground' Value='{fg}'/>
    <Setter Property='Padding' Value='10,8,12,8'/>
    <Setter Property='Margin' Value='0,1,0,1'/>
    <Setter Property='Cursor' Value='Hand'/>
    <Setter Property='Template'>
        <Setter.Value>
            <ControlTemplate TargetType='MenuItem'>
                <Border x:Name='Bg' Background='Transparent' CornerRadius='6'
                        Padding='{{TemplateBinding Padding}}'
                        Margin='{{TemplateBinding Margin}}'
                        SnapsToDevicePixels='True'>
                    <ContentPresenter ContentSource='Header' RecognizesAccessKey='True'/>
                </Border>
                <ControlTemplate.Triggers>
                    <Trigger Property='IsHighlighted' Value='True'>
                        <Setter TargetName='Bg' Property='Background' Value='{bgHover}'/>
                        <Setter Property='Foreground' Value='{fgHover}'/>
                    </Trigger>
                    <Trigger Property='IsMouseOver' Value='True'>
                        <Setter TargetName='Bg' Property='Background' Value='{bgHover}'/>
                    </Trigger>
                </ControlTemplate.Triggers>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";

        // Parsing throws if the XAML is malformed; nothing here catches it, so a broken edit fails
        // at the first menu build rather than silently.
        var style = (Style)XamlReader.Parse(xaml);
        // The result is stored only after a successful parse, so a failure leaves the cache null
        // and the next call tries again.
        if (destrutivo)
            _menuItemDestrutivoStyleCache = style;
        else
            _menuItemStyleCache = style;
        return style;
    }

    /// <summary>
    /// Constroi um MenuItem com icone outline a esquerda + texto, no estilo
    /// usado em popup de contexto (paleta de cores) e em dropdowns.
    /// </summary>
    private MenuItem _BuildMenuItem(Geometry icone, string texto,
        Action onClick, bool destrutivo = false)
    {
        // Cor do icone: vermelho no destrutivo, roxo no normal.
        string iconColor = destrutivo ? "#B91C1C" : "#5D3FA8";

        // The header is a horizontal panel of icon then text; MenuItem.Header takes it as content
        // and the custom template shows it through ContentPresenter.
        var header = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Stroke-only path with a transparent fill, scaled uniformly into 14x14, so the
        // small-coordinate outline geometries below (roughly 0 to 12) grow to fit while keeping
        // their proportions.
        var icon = new System.Windows.Shapes.Path
        {
            Data = icone,
            Stroke = new SolidColorBrush(_Hex(iconColor)),
            StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Fill = System.Windows.Media.Brushes.Transparent,
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        header.Children.Add(icon);
        header.Children.Add(new TextBlock
        {
            Text = texto,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The style decides the text color and hover background; the icon color is set separately
        // above, so both must be kept in step when changing a flavor.
        var item = new MenuItem { Header = header, Style = _GetMenuItemStyle(destrutivo) };
        // The click only forwards to the supplied action; a null onClick gives an item that does
        // nothing when clicked.
        item.Click += (s, e) => onClick?.Invoke();
        return item;
    }

    /// <summary>Geometria de paleta de tintas.</summary>
    private Geometry _GeomIconePalette()
    {
        // The last three short segments are near-zero-length lines that show as dots only because
        // the menu icon uses round line caps.
        return Geometry.Parse(
            "M 2,6 C 2,3 4,1 6,1 C 9,1 11,3 11,6 C 11,8 10,9 8,9 " +
            "L 7,9 L 7,11 C 7,11 5,11 4,10 C 3,9 2,8 2,6 Z " +
            "M 4,4 L 4.5,4 M 7,3 L 7.5,3 M 9,5 L 9.5,5");
    }

    /// <summary>Geometria de cubo (material).</summary>
    private Geometry _GeomIconeMaterial()
    {
        // Outline of a hexagon with inner lines from the center point (6,5) to three corners, read
        // as a cube when stroked.
        return Geometry.Parse(
            "M 1,3 L 6,1 L 11,3 L 11,9 L 6,11 L 1,9 Z " +
            "M 1,3 L 6,5 L 11,3 M 6,5 L 6,11");
    }

    /// <summary>Icone de desfazer (undo arrow).</summary>
    private Geometry _GeomIconeUndo()
    {
        // The first subpath is the arrow body and curve; the second closes a small triangle that
        // forms the arrowhead.
        return Geometry.Parse(
            "M 2,5 L 5,2 L 5,4 L 8,4 C 9.5,4 10.5,5 10.5,7 C 10.5,9 9.5,10 8,10 L 4,10 " +
            "M 5,4 L 5,6 L 2,5 Z");
    }

    /// <summary>
    /// Opens the palette dialog for one link, stores the chosen color for that link's id and
    /// rebuilds the link list so the new color shows; any exception is reported to the user in an
    /// error dialog.
    /// </summary>
    private void _AplicarCorGeralVinculo(RevitLinkInstance li)
    {
        try
        {
            // The numeric id is the key used for both reading and writing the override, so it must
            // match what _PopularListaVinculos uses to look colors up.
            long linkId = li.Id.ValorId();
            // Lê cor atual pra pre-marcar (default cinza neutro).
            byte[]? atual = LinkOverrideStore.GetCorGeral(linkId);
            // A stored color is read as its first three bytes, in R, G, B order; with nothing
            // stored the palette opens on (128,128,128). A shorter array throws here and ends in
            // the catch below.
            byte rIni = atual != null ? atual[0] : (byte)128;
            byte gIni = atual != null ? atual[1] : (byte)128;
            byte bIni = atual != null ? atual[2] : (byte)128;

            // Aplica direto. Owner setado pro popup ficar sobre esta janela.
            PaletaCoresWindow paleta = new PaletaCoresWindow(rIni, gIni, bIni, customizavel: false);
            // Setting Owner keeps the modal palette above this window and centered on it rather
            // than behind it.
            paleta.Owner = this;
            try
            {
                // Native-owner fallback, only applied when neither the WPF owner nor a native
                // owner is set; it then uses the process main window handle. Failures here are
                // ignored because the dialog can still open without an owner.
                var helperPopupVinculo = new System.Windows.Interop.WindowInteropHelper(paleta);
                if (paleta.Owner == null && helperPopupVinculo.Owner == System.IntPtr.Zero)
                    helperPopupVinculo.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            // ShowDialog returns true only on confirmation; false or null (closed or cancelled)
            // leaves the stored color untouched.
            if (paleta.ShowDialog() != true) return;

            var (r, g, b) = paleta.CorEscolhida;

            // The color is written before the refresh so the rebuilt list reads the new value.
            LinkOverrideStore.SetCorGeral(linkId, r, g, b);

            // Full rebuild rather than patching one row, since the color affects more than the
            // status cells that _AtualizarStatusLinha can update.
            _PopularListaVinculos();
        }
        catch (Exception ex)
        {
            // Shows the exception message as the dialog's detail text, so the user can copy it
            // when reporting the problem.
            MessageBox.Erro(this,
                "Tente de novo. Se o erro continuar, copie os detalhes e " +
                "envie ao suporte do RaltaTix.",
                titulo: "Não foi possível aplicar a cor ao vínculo",
                opcoes: new Artemis.FrontEnd.Shared.OpcoesAviso
                {
                    Detalhes = ex.Message,
                });
        }
    }


    /// <summary>
    /// Atualiza diretamente o StatusDot+Label da linha do vinculo dentro do card raiz,
    /// sem reconstruir tudo. Funciona porque o card eh sempre um Border > Grid > StackPanel
    /// da coluna 3 com um StackPanel [Ellipse, TextBlock].
    /// </summary>
    private void _AtualizarStatusLinha(System.Windows.Controls.Border card, bool visivel, bool disponivel)
    {
        // Depends on the row layout Border > Grid > StackPanel in column 3 > inner StackPanel
        // [Ellipse, TextBlock]. Any mismatch returns early and exceptions are swallowed, so a
        // changed layout just leaves the row unchanged.
        try
        {
            var grid = card.Child as System.Windows.Controls.Grid;
            if (grid == null) return;
            foreach (var child in grid.Children)
            {
                // Only the first StackPanel in grid column 3 is handled; the method returns after
                // it.
                if (child is StackPanel sp
                    && System.Windows.Controls.Grid.GetColumn(sp) == 3)
                {
                    string text;
                    Color cor;
                    // Availability is checked first: an unavailable link shows the gray label
                    // whatever the visibility flag is. For example (visivel: true, disponivel:
                    // false) gives "Nao disponivel".
                    if (!disponivel)
                    {
                        text = "Nao disponivel";
                        cor = System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A);
                    }
                    else if (visivel)
                    {
                        text = "Visivel";
                        cor = System.Windows.Media.Color.FromRgb(0x20, 0xA0, 0x60);
                    }
                    else
                    {
                        text = "Nao visivel";
                        cor = System.Windows.Media.Color.FromRgb(0xE6, 0x4A, 0x4A);
                    }
                    // cada item do StackPanel eh um StackPanel [Ellipse, TextBlock]
                    if (sp.Children.Count == 0) return;
                    // Only the first inner panel is updated; the Ellipse must be at index 0 and
                    // the TextBlock at index 1.
                    var inner = sp.Children[0] as StackPanel;
                    if (inner == null || inner.Children.Count < 2) return;
                    if (inner.Children[0] is System.Windows.Shapes.Ellipse ellipse)
                        ellipse.Fill = new SolidColorBrush(cor);
                    if (inner.Children[1] is TextBlock tb)
                    {
                        tb.Text = text;
                        // Dot fill and label text share one color, so both reflect the same state.
                        tb.Foreground = new SolidColorBrush(cor);
                    }
                    return;
                }
            }
        }
        catch { }
    }


    /// <summary>
    /// Custom checkbox template: a rounded 18x18 box with a stroked check mark. It is parsed once
    /// and kept in _styleCheckboxModerno for later calls.
    /// </summary>
    private Style _GetModernCheckboxStyle()
    {
        if (_styleCheckboxModerno != null) return _styleCheckboxModerno;

        // A plain const string, not interpolated, so the single braces in {x:Null} reach the
        // parser as written.
        const string xaml =
            "\r\n" +
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n" +
            "       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'\r\n" +
            "       TargetType='CheckBox'>\r\n" +
            "    <Setter Property='FocusVisualStyle' Value='{x:Null}'/>\r\n" +
            "    <Setter Property='Background' Value='Transparent'/>\r\n" +
            "    <Setter Property='Template'>\r\n" +
            "        <Setter.Value>\r\n" +
            "            <ControlTemplate TargetType='CheckBox'>\r\n" +
            "                <Border x:Name='Box' Width='18' Height='18'\r\n" +
            "                        CornerRadius='4'\r\n" +
            "                        Background='Transparent'\r\n" +
            "                        BorderBrush='#A097C5'\r\n" +
            "                        BorderThickness='2'>\r\n" +
            "                    <Path x:Name='Check'\r\n" +
            "                          Data='M 1.5,4.5 L 5,8 L 11,1.5'\r\n" +
            "                          Stroke='White' StrokeThickness='2'\r\n" +
            "                          StrokeStartLineCap='Round' StrokeEndLineCap='Round'\r\n" +
            "                          StrokeLineJoin='Round'\r\n" +
            "                          Visibility='Collapsed'\r\n" +
            "                          Stretch='Uniform' Margin='2'/>\r\n" +
            "                </Border>\r\n" +
            "                <ControlTemplate.Triggers>\r\n" +
            "                    <Trigger Property='IsChecked' Value='True'>\r\n" +
            "                        <Setter TargetName='Box' Property='Background' Value='#7355C8'/>\r\n" +
            "                        <Setter TargetName='Box' Property='BorderBrush' Value='#7355C8'/>\r\n" +
            "                        <Setter TargetName='Check' Property='Visibility' Value='Visible'/>\r\n" +
            "                    </Trigger>\r\n" +
            "                    <Trigger Property='IsMouseOver' Value='True'>\r\n" +
            "                        <Setter TargetName='Box' Property='BorderBrush' Value='#7355C8'/>\r\n" +
            "                    </Trigger>\r\n" +
            "                    <Trigger Property='IsEnabled' Value='False'>\r\n" +
            "                        <Setter TargetName='Box' Property='Opacity' Value='0.4'/>\r\n" +
            "                    </Trigger>\r\n" +
            "                </ControlTemplate.Triggers>\r\n" +
            "            </ControlTemplate>\r\n" +
            "        </Setter.Value>\r\n" +
            "    </Setter>\r\n" +
            "</Style>";

        // Parsing happens only on the first call; when it throws, the field stays null and the
        // next call tries again.
        _styleCheckboxModerno = (Style)XamlReader.Parse(xaml);
        return _styleCheckboxModerno;
    }

    /// <summary>
    /// Constroi um botao kebab (⋮) Style chip minimalista.
    /// </summary>
    private Button _BuildKebabButton()
    {
        // Three vertical dots — usamos StackPanel com 3 Ellipses.
        var btn = new Button
        {
            Width = 26,
            Height = 26,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(0),
        };
        // The template replaces the default button chrome. A CornerRadius of 13 is half of the
        // 26x26 size, so the hover background is a full circle. The background color in the
        // trigger is an 8-digit hex value, so it includes transparency.
        btn.Template = (System.Windows.Controls.ControlTemplate)XamlReader.Parse(
            "\r\n" +
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n" +
            "                 xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'\r\n" +
            "                 TargetType='Button'>\r\n" +
            "    <Border x:Name='Bg' Background='{TemplateBinding Background}'\r\n" +
            "            CornerRadius='13'>\r\n" +
            "        <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>\r\n" +
            "    </Border>\r\n" +
            "    <ControlTemplate.Triggers>\r\n" +
            "        <Trigger Property='IsMouseOver' Value='True'>\r\n" +
            "            <Setter TargetName='Bg' Property='Background' Value='#1A7355C8'/>\r\n" +
            "        </Trigger>\r\n" +
            "    </ControlTemplate.Triggers>\r\n" +
            "</ControlTemplate>");

        // The dots are the button's Content, shown centered by the ContentPresenter in the
        // template above.
        var dots = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Three 3.5-unit dots, each with 1 unit of margin above and below, stack to 3 x (3.5 + 2)
        // = 16.5 units, which fits inside the 26-unit button.
        for (int i = 0; i < 3; i++)
        {
            dots.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 3.5, Height = 3.5,
                Fill = Artemis.FrontEnd.Shared.ArtemisTheme.TextoCorpoBrush,
                Margin = new Thickness(0, 1, 0, 1),
            });
        }
        // Each call builds a new button with its own template instance, so none of this is shared
        // between buttons.
        btn.Content = dots;
        return btn;
    }

    /// <summary>
    /// Mapeia keyword no nome do vinculo → estilo (geometria + cor + nome de cor + grupo).
    /// Ordem importa: keywords mais especificos primeiro.
    /// </summary>
    private (Geometry geom, Color cor, string nomeCor, string grupo) _ResolverEstiloVinculo(string nome)
    {
        // Upper-casing the name once lets every keyword below be written in capitals; a null name
        // becomes empty and falls through to the generic style. Checks run top to bottom and the
        // first match returns, so order decides ties, e.g. "HIDRO AGUA QUENTE" resolves to
        // Hidráulica because that check comes before Água Quente.
        string n = (nome ?? "").ToUpperInvariant();

        // Incendio — vermelho forte (laranja-vermelho)
        if (_ContemAlgum(n, new[] { "INCEND", "SPRINK", "SPK", "HIDRANT" }))
            return (_IconeRaio(), _Hex("#D04020"), "Vermelho", "Incêndio");

        // Piscina — azul claro cyan
        if (_ContemAlgum(n, new[] { "PISC", "PISCINA" }))
            return (_IconeGotaAgua(), _Hex("#0098C8"), "Azul claro", "Piscina");

        // HVAC — verde agua
        if (_ContemAlgum(n, new[] { "HVAC", "AVAC", "AR COND", "AR_COND", "CHILLER", "FANCOIL", "VRF" }))
            return (_IconeVentilador(), _Hex("#20A088"), "Verde agua", "HVAC");
        // Same icon and color as HVAC but a separate group label, so mechanical links are grouped
        // apart.
        if (_ContemAlgum(n, new[] { "MECAN" }))
            return (_IconeVentilador(), _Hex("#20A088"), "Verde agua", "Mecânica");

        // Eletrica — amarelo
        if (_ContemAlgum(n, new[] { "ELETR", "ELÉTR", "ELET" }))
            return (_IconeRaio(), _Hex("#E6B800"), "Amarelo", "Elétrica");

        // Cabeamento — amarelo
        if (_ContemAlgum(n, new[] { "CABEAM", "TELECO", "TELEFON", "LOGIC" }))
            return (_IconeRaio(), _Hex("#E6B800"), "Amarelo", "Cabeamento");

        // Pluvial — azul
        if (_ContemAlgum(n, new[] { "PLUV" }))
            return (_IconeGotaAgua(), _Hex("#3090A0"), "Azul", "Pluvial");

        // Esgoto — marrom
        if (_ContemAlgum(n, new[] { "ESGOT", "SANIT" }))
            return (_IconeGotaAgua(), _Hex("#B06018"), "Marrom", "Esgoto");

        // Hidraulica — azul saturado (verificar antes de Agua Quente/Fria)
        if (_ContemAlgum(n, new[] { "HIDROSSAN", "HIDRO", "HIDR", "HIDRAUL" }))
            return (_IconeGotaAgua(), _Hex("#1E78C8"), "Azul", "Hidráulica");
        // The keywords with a trailing space need a following space in the name to apply at all.
        if (_ContemAlgum(n, new[] { "AGUA QUENTE", "AQ " }))
            return (_IconeGotaAgua(), _Hex("#C84020"), "Vermelho", "Água Quente");
        if (_ContemAlgum(n, new[] { "AGUA FRIA", "AF " }))
            return (_IconeGotaAgua(), _Hex("#1E78C8"), "Azul", "Água Fria");

        // Drenagem — azul cyan frio
        if (_ContemAlgum(n, new[] { "DRENAG", "DREN" }))
            return (_IconeGotaAgua(), _Hex("#3090A0"), "Azul", "Drenagem");

        // Reuso — verde
        if (_ContemAlgum(n, new[] { "REUSO", "REÚSO" }))
            return (_IconeGotaAgua(), _Hex("#508070"), "Verde", "Reúso");

        // Gas — laranja
        if (_ContemAlgum(n, new[] { "GAS", "GLP" }))
            return (_IconeGenerico(), _Hex("#FF8800"), "Laranja", "Gás");

        // Estrutura — cinza escuro
        if (_ContemAlgum(n, new[] { "ESTRUTU", "ESTRUT" }))
            return (_IconeCubo(), _Hex("#5C5C5C"), "Cinza", "Estrutura");
        // EST isolado (com word boundary)
        if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\bEST\b"))
            return (_IconeCubo(), _Hex("#5C5C5C"), "Cinza", "Estrutura");
        // This check runs after the structure checks, so a name that contains both structure and
        // foundation keywords is grouped as Estrutura.
        if (_ContemAlgum(n, new[] { "FUNDAC", "FUND" }))
            return (_IconeCubo(), _Hex("#404040"), "Cinza", "Fundação");

        // Topografia — verde/oliva
        if (_ContemAlgum(n, new[] { "TOPOG", "TOPO" }))
            return (_IconePredio(), _Hex("#808060"), "Verde", "Topografia");

        // Arquitetura — branco
        if (_ContemAlgum(n, new[] { "ARQUIT", "ARQ" }))
            return (_IconePredio(), _Hex("#C8C0B0"), "Branco", "Arquitetura");

        // Civil — bege
        if (_ContemAlgum(n, new[] { "CIVIL" }))
            return (_IconePredio(), _Hex("#A0907C"), "Bege", "Civil");

        // Generico — roxo + icone generico
        return (_IconeGenerico(), _Hex("#7355C8"), "Roxo", "Genérico");
    }

    /// <summary>
    /// Box 28x28 com cor de fundo + glyph branco 16x16 (escala o icone).
    /// </summary>
    private Border _BuildIconeBoxComGeometria(Geometry geom, Color cor)
    {
        // A 28x28 colored tile with a 16x16 glyph leaves a 6-unit border on each side when
        // centered.
        var box = new Border
        {
            Width = 28,
            Height = 28,
            Background = new SolidColorBrush(cor),
            CornerRadius = new CornerRadius(6),
        };
        // The glyph is filled, not stroked, and Stretch.Uniform scales any geometry to the 16x16
        // area, so the icons' own coordinate range does not matter.
        var icone = new System.Windows.Shapes.Path
        {
            Data = geom,
            Stretch = Stretch.Uniform,
            Width = 16,
            Height = 16,
            Fill = System.Windows.Media.Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The caller owns the returned Border and places it in the row layout.
        box.Child = icone;
        return box;
    }

    /// <summary>Geometrias de icone (16x16 padrao).</summary>
    private Geometry _IconeCubo()
    {
        // Icons from here on are drawn in a 0 to 16 coordinate space, unlike the 0 to 12 menu
        // icons above.
        return Geometry.Parse(
            "M3,5 L8,2 L13,5 L13,11 L8,14 L3,11 Z " +
            "M3,5 L8,8 L13,5 M8,8 L8,14");
    }

    /// <summary>
    /// A teardrop closed back to its starting tip at (8,1), so it fills as one solid shape.
    /// </summary>
    private Geometry _IconeGotaAgua()
    {
        return Geometry.Parse(
            "M8,1 C8,1 3,7 3,10.5 C3,13.5 5.2,15 8,15 " +
            "C10.8,15 13,13.5 13,10.5 C13,7 8,1 8,1 Z");
    }

    /// <summary>
    /// One closed zigzag polygon used for fire, electrical and cabling links.
    /// </summary>
    private Geometry _IconeRaio()
    {
        return Geometry.Parse(
            "M9,1 L4,9 L7,9 L6,15 L12,7 L9,7 L10,1 Z");
    }

    /// <summary>
    /// The outer pentagon is the house outline; the second open subpath outlines a door.
    /// </summary>
    private Geometry _IconePredio()
    {
        return Geometry.Parse(
            "M2,14 L2,6 L8,2 L14,6 L14,14 Z " +
            "M5,14 L5,9 L11,9 L11,14");
    }

    /// <summary>
    /// Each call builds a new GeometryGroup, so callers never share or modify one icon instance.
    /// </summary>
    private Geometry _IconeVentilador()
    {
        // 4 petalas + centro — geometria com 5 sub-paths via GeometryGroup
        var grp = new GeometryGroup();
        // 4 petalas como teardrops
        grp.Children.Add(Geometry.Parse("M8,8 C8,8 6,3 8,1 C10,3 8,8 8,8 Z"));  // top
        // Each petal starts and ends at the center (8,8) and bulges out toward one edge, so the
        // four petals meet in the middle.
        grp.Children.Add(Geometry.Parse("M8,8 C8,8 13,6 15,8 C13,10 8,8 8,8 Z")); // right
        grp.Children.Add(Geometry.Parse("M8,8 C8,8 6,13 8,15 C10,13 8,8 8,8 Z")); // bottom
        grp.Children.Add(Geometry.Parse("M8,8 C8,8 3,10 1,8 C3,6 8,8 8,8 Z")); // left
        // centro circular
        grp.Children.Add(new EllipseGeometry(new Point(8, 8), 1.5, 1.5));
        // The small center circle is added last, on top of the petal tips.
        return grp;
    }

    /// <summary>
    /// A rectangle split by two vertical lines and one horizontal line into a grid, used for gas
    /// and for names that match no keyword.
    /// </summary>
    private Geometry _IconeGenerico()
    {
        return Geometry.Parse(
            "M2,4 L14,4 L14,12 L2,12 Z " +
            "M5,4 L5,12 M11,4 L11,12 M2,8 L14,8");
    }

    /// <summary>
    /// Devolve um rotulo amigavel da cor (RGB). Heuristica simples pelos
    /// componentes RGB.
    /// </summary>
    private string _NomeAmigavelCor(byte r, byte g, byte b)
    {
        // Hue is guessed from the strongest channel, and saturation from the spread between the
        // largest and smallest channel.
        int max = Math.Max(r, Math.Max(g, b));
        int min = Math.Min(r, Math.Min(g, b));
        // A spread under 25 counts as neutral: (128,128,128) has spread 0 and max 128, giving
        // "Cinza"; (30,40,35) gives "Preto".
        if (max - min < 25)
        {
            if (max < 70) return "Preto";
            if (max > 220) return "Branco";
            return "Cinza";
        }
        // A strict red maximum with strong green and little blue counts as orange: (255,140,0)
        // gives "Laranja", while (200,40,40) gives "Vermelho".
        if (r > g && r > b)
        {
            if (g > 100 && b < 80) return "Laranja";
            return "Vermelho";
        }
        if (g > r && g > b)
        {
            if (b > 100) return "Verde agua";
            return "Verde";
        }
        // A blue maximum with a strong red share counts as purple: (115,85,200) gives "Roxo".
        if (b > r && b > g)
        {
            if (r > 100) return "Roxo";
            return "Azul";
        }
        // Reached only when no single channel is strictly highest, e.g. (220,220,40): red ties
        // green, so the strict branches are skipped and this gives "Amarelo".
        if (r > 200 && g > 150 && b < 80) return "Amarelo";
        if (r > 100 && g < 100 && b < 80) return "Marrom";
        return "Cor personalizada";
    }

    /// <summary>
    /// Nome amigavel do vinculo: remove a extensao .rvt; nome vazio vira "(sem nome)".
    /// </summary>
    private string _NomeAmigavelLink(string nome)
    {
        // Null and empty names both return the placeholder.
        if (string.IsNullOrEmpty(nome)) return "(sem nome)";
        // The extension check ignores case: "Predio.RVT" becomes "Predio". The suffix is always
        // four characters, so Length - 4 is the cut point.
        if (nome.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
            nome = nome.Substring(0, nome.Length - 4);
        return nome;
    }

    /// <summary>
    /// Hides or unhides the link instance in the export 3D view; it does nothing when no 3D view is
    /// set, and errors are swallowed so the view stays as it was.
    /// </summary>
    private void _SetVisibilidadeLinkNaVista(long linkIdValue, bool visivel)
    {
        if (_view3D == null) return;
        // Converts the stored numeric id back into an ElementId for the Revit API calls.
        ElementId linkId = ElementIdCompat.DeId(linkIdValue);
        try
        {
            // Revit only allows changes to a view inside an open transaction. If an exception
            // skips Commit, the using block disposes the started transaction and Revit rolls it
            // back.
            using (Transaction t = new Transaction(_doc, "RaltaTix - Visibilidade do vinculo"))
            {
                t.Start();
                // Hide and Unhide take a collection, so the single id is wrapped in a list.
                List<ElementId> ids = new List<ElementId> { linkId };
                if (visivel)
                    _view3D.UnhideElements(ids);
                else
                    _view3D.HideElements(ids);
                // Commit makes the hide or unhide permanent in the document, so it persists after
                // the window closes.
                t.Commit();
            }
        }
        catch (Exception) { }
    }
}
