using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Detalhamento;

// Rolagem da janela: só muda o visual da barra vertical; as linhas, o conteúdo
// e todo o comportamento continuam como estão. O ScrollViewer do WPF é
// regravado por um template próprio — barra fininha com pílula arredondada,
// que engrossa quando o ponteiro chega perto, no cursor de mão.
internal static class RolagemModerna
{
    /// <summary>
    /// Both XAML namespaces are declared so XamlReader.Parse can resolve the WPF elements and the
    /// x:Name attributes; without them parsing throws.
    /// </summary>
    private const string NS = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                              "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' ";

    internal static void Aplicar(System.Windows.Controls.ScrollViewer sv)
    {
        // A null viewer is ignored rather than thrown on.
        if (sv == null) return;
        // Já recebeu o template nesta janela (ScrollViewer carregado 2x): não repete.
        if (sv.Resources.Contains(typeof(System.Windows.Controls.Primitives.ScrollBar))) return;

        // The part names PART_ScrollContentPresenter and PART_VerticalScrollBar must stay as
        // written, because ScrollViewer looks them up by name to wire scrolling. Only a vertical
        // bar is declared, so content is never given a horizontal bar.
        sv.Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate " + NS + "TargetType='ScrollViewer'><Grid Background='{TemplateBinding Background}'>" +
            "<ScrollContentPresenter x:Name='PART_ScrollContentPresenter' CanContentScroll='{TemplateBinding CanContentScroll}'/>" +
            "<ScrollBar x:Name='PART_VerticalScrollBar' HorizontalAlignment='Right' Orientation='Vertical' " +
            "Maximum='{TemplateBinding ScrollableHeight}' ViewportSize='{TemplateBinding ViewportHeight}' " +
            "Value='{TemplateBinding VerticalOffset}' Visibility='{TemplateBinding ComputedVerticalScrollBarVisibility}'/>" +
            "</Grid></ControlTemplate>");

        // The style's Template setter gives each ScrollBar a Track named PART_Track with
        // IsDirectionReversed set, so the top of the track maps to offset zero.
        var estilo = (System.Windows.Style)System.Windows.Markup.XamlReader.Parse(
            "<Style " + NS + "TargetType='ScrollBar'>" +
            "<Setter Property='Width' Value='12'/>" +
            "<Setter Property='Background' Value='Transparent'/>" +
            "<Setter Property='Cursor' Value='Hand'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ScrollBar'>" +
            "<Grid Background='Transparent'><Track x:Name='PART_Track' IsDirectionReversed='True'>" +
            "<Track.Thumb><Thumb><Thumb.Template><ControlTemplate TargetType='Thumb'>" +
            "<Border x:Name='pil' Width='4' CornerRadius='2' Margin='0,4,3,4' HorizontalAlignment='Right' " +
            "Background='" + ArtemisTheme.TextoDicaHex + "' Opacity='0.35'/>" +
            "<ControlTemplate.Triggers><Trigger Property='IsDragging' Value='True'>" +
            "<Setter TargetName='pil' Property='Width' Value='8'/><Setter TargetName='pil' Property='CornerRadius' Value='4'/>" +
            "<Setter TargetName='pil' Property='Opacity' Value='0.9'/></Trigger></ControlTemplate.Triggers>" +
            "</ControlTemplate></Thumb.Template></Thumb></Track.Thumb></Track></Grid></ControlTemplate></Setter.Value></Setter></Style>");

        // Engrossa a pílula quando o ponteiro está sobre a barra (efeito de macOS/Fluent).
        estilo.Setters.Add(new System.Windows.EventSetter(System.Windows.UIElement.MouseEnterEvent,
            new System.Windows.Input.MouseEventHandler((s, e) => EngrossarPilula(s, true))));
        // Enter and leave are handled in code because a template trigger here only covers
        // dragging. Hover thickening needs the ScrollBar as sender.
        estilo.Setters.Add(new System.Windows.EventSetter(System.Windows.UIElement.MouseLeaveEvent,
            new System.Windows.Input.MouseEventHandler((s, e) => EngrossarPilula(s, false))));

        // Estilo implícito para todas as ScrollBars deste ScrollViewer (sem Key => aplica a todas do tipo)
        sv.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar), estilo);
    }

    // Os handlers do estilo recebem a ScrollBar; a pílula é o 'pil' do template dela.
    private static void EngrossarPilula(object barra, bool sobre)
    {
        // Anything other than a ScrollBar, or a bar whose template is not yet applied, is skipped.
        var b = barra as System.Windows.Controls.Primitives.ScrollBar;
        if (b == null || b.Template == null) return;
        var track = b.Template.FindName("PART_Track", b) as System.Windows.Controls.Primitives.Track;
        var thumb = track?.Thumb;
        // While dragging, the IsDragging trigger already holds width 8 and opacity 0.9. Leaving
        // the bar mid-drag must not shrink the pill.
        if (thumb == null || thumb.IsDragging) return;   // durante o arrasto mantém grossa
        // FindName on a template only finds parts after the template has been applied to that
        // Thumb.
        thumb.ApplyTemplate();                            // os parts do Thumb só existem após montar
        var barraPill = thumb.Template.FindName("pil", thumb) as System.Windows.Controls.Border;
        if (barraPill == null) return;
        // The hover values mirror the drag trigger except for opacity: 0.75 on hover against 0.9
        // while dragging. Rest is width 4, radius 2, opacity 0.35.
        barraPill.Width = sobre ? 8 : 4;
        barraPill.CornerRadius = new System.Windows.CornerRadius(sobre ? 4 : 2);
        barraPill.Opacity = sobre ? 0.75 : 0.35;
    }
}

// Seletor da densidade do detalhamento: trilho em degradê com marca no meio e
// botão redondo, na identidade Artemis. Valor de 0 a 100, em passos de 5.
public static class SliderNivel
{
    // Número formatado para XAML com cultura invariante (no pt-BR a decimal é vírgula).
    private static string _Inv(double v)
    {
        // For example, 0.42 becomes "0.42". Under pt-BR it would become "0,42", which XAML cannot
        // parse as an Offset.
        return v.ToString(CultureInfo.InvariantCulture);
    }

    // Trilho neutro até pouco antes do meio, passando à cor de destaque no fim.
    public static System.Windows.Controls.Slider Criar(int inicial)
    {
        // With snap on and TickFrequency 5, the value lands on multiples of 5. An initial 37 shows
        // as 37 until the user moves the thumb, and any set value is coerced into 0..100.
        Slider crSldVal = new Slider {
            Minimum = 0, Maximum = 100, Value = inicial,
            IsSnapToTickEnabled = true, TickFrequency = 5, SmallChange = 5, LargeChange = 10,
            IsMoveToPointEnabled = true, Height = 24, VerticalAlignment = VerticalAlignment.Center
        };
        // If the template fails to parse, the slider keeps the default WPF look and still works.
        try {
            // The track is named PART_Track so Slider can position the thumb and handle
            // move-to-point clicks.
            crSldVal.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Slider'>" +
            "<Grid Background='Transparent'>" +
            "<Border Height='6' CornerRadius='3' VerticalAlignment='Center'>" +
            "<Border.Background><LinearGradientBrush StartPoint='0,0.5' EndPoint='1,0.5'>" +
            "<GradientStop Color='" + ArtemisTheme.BordaSutilHex + "' Offset='0'/>" +
            "<GradientStop Color='" + ArtemisTheme.BordaSutilHex + "' Offset='" + _Inv(0.42) + "'/>" +
            "<GradientStop Color='" + ArtemisTheme.AccentSecundarioHex + "' Offset='1'/></LinearGradientBrush></Border.Background></Border>" +
            "<Border Width='1' Height='10' Opacity='0.5' HorizontalAlignment='Center'" +
            "        VerticalAlignment='Center' Background='" + ArtemisTheme.TextoDicaHex + "'/>" +
            "<Track x:Name='PART_Track'><Track.Thumb><Thumb/></Track.Thumb></Track></Grid></ControlTemplate>");
        } catch (Exception) { }
        // Estilo implícito da Thumb (chave = tipo) nos recursos do próprio slider.
        try { crSldVal.Resources.Add(typeof(Thumb), _EstiloThumb()); } catch (Exception) { }
        return crSldVal;
    }

    // Botão redondo da ponta: sombra leve, anel na cor de destaque sobre o fundo
    // do card e bolinha central na mesma cor; cresce um pouco sob o ponteiro.
    private static Style _EstiloThumb()
    {
        // This style is resolved implicitly by type from the slider's resources, so it reaches
        // only this slider's Thumb.
        return (Style)System.Windows.Markup.XamlReader.Parse(
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Thumb'>" +
            "<Setter Property='Width' Value='20'/><Setter Property='Height' Value='20'/>" +
            "<Setter Property='Cursor' Value='Hand'/>" +
            "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Thumb'>" +
            "<Grid x:Name='gTh' RenderTransformOrigin='0.5,0.5'>" +
            "<Ellipse Width='20' Height='20' Fill='#20000000' Margin='0,1,0,-1'/>" +
            "<Ellipse Width='20' Height='20' Fill='" + ArtemisTheme.FundoCardHex + "' " +
            "        Stroke='" + ArtemisTheme.AccentSecundarioHex + "' StrokeThickness='2.5'/>" +
            "<Ellipse Width='7' Height='7' Fill='" + ArtemisTheme.AccentSecundarioHex + "' " +
            "        HorizontalAlignment='Center' VerticalAlignment='Center'/></Grid>" +
            "<ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
            "<Setter TargetName='gTh' Property='RenderTransform'><Setter.Value><ScaleTransform ScaleX='1.08' ScaleY='1.08'/></Setter.Value></Setter>" +
            "</Trigger></ControlTemplate.Triggers>" +
            "</ControlTemplate></Setter.Value></Setter></Style>");
    }
}
