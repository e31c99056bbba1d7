/*
 * Builds a clickable tutorial card in code: a fixed-size bordered box with a gradient thumbnail
 * row on top and a text row below. The constructor stores the tutorial first and then calls the
 * thumbnail and content builders, which read it for the highlight flag, the completion lookup, the
 * title, the description, the duration and the level. Category and theme set the thumbnail colors
 * once, when the card is built. Moving the mouse in and out slides the card up and back through
 * its TranslateTransform, and releasing the left button raises Clicado with the tutorial.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;

namespace Artemis.FrontEnd.Suporte.Componentes;

/// <summary>Card de tutorial em vídeo com thumb colorida por categoria.</summary>
public class CartaoTutorialControl : Border
{
    /// <summary>
    /// Set before the builders run, because both of them read it while the visual tree is being
    /// made.
    /// </summary>
    public TutorialInfo Tutorial { get; }

    /// <summary>
    /// Raised when the left button is released anywhere on the card, and it passes the tutorial
    /// given to the constructor; the card does nothing else on a click.
    /// </summary>
    public event Action<TutorialInfo>? Clicado;

    public CartaoTutorialControl(TutorialInfo tutorial, CategoriaInfo? categoria)
    {
        Tutorial = tutorial;

        Width            = 240;
        Height           = 270;
        Margin           = new Thickness(0, 0, 14, 14);
        CornerRadius     = new CornerRadius(10);
        Background       = ArtemisTheme.FundoCardBrush;
        BorderBrush      = ArtemisTheme.BordaSutilBrush;
        BorderThickness  = new Thickness(1);
        Cursor           = System.Windows.Input.Cursors.Hand;
        RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        // A TranslateTransform is installed here so _AnimarSubir has one to animate; if
        // RenderTransform is replaced with another type, the hover does nothing.
        RenderTransform = new TranslateTransform(0, 0);

        Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = System.Windows.Media.Color.FromArgb(20, 0, 0, 0),
            BlurRadius = 16, ShadowDepth = 2, Opacity = 0.7,
        };

        var root = new Grid();
        // The thumbnail row is a fixed 140 units high, and the star row takes whatever height is
        // left of the card's 270 after the border.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(140) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Thumb
        var thumb = _ConstruirThumb(categoria);
        Grid.SetRow(thumb, 0);
        root.Children.Add(thumb);

        // Conteúdo
        var conteudo = _ConstruirConteudo();
        Grid.SetRow(conteudo, 1);
        root.Children.Add(conteudo);

        Child = root;

        // Hover
        MouseEnter += (_, _) => _AnimarSubir(true);
        MouseLeave += (_, _) => _AnimarSubir(false);
        MouseLeftButtonUp += (_, _) => Clicado?.Invoke(Tutorial);
    }

    /// <summary>
    /// Returns the rounded top box: a diagonal gradient from the category color to a midpoint
    /// between it and a fixed color, with a centered play glyph and up to two corner badges.
    /// </summary>
    private Border _ConstruirThumb(CategoriaInfo? cat)
    {
        // Cor do gradiente baseada na categoria
        string corHex = ArtemisTheme.IsEscuro
            ? (cat?.CorEscuro  ?? ArtemisTheme.AccentSecundarioHex)
            : (cat?.CorClaro   ?? ArtemisTheme.AccentSecundarioHex);

        // With no category, or a null color for the current theme, the secondary accent is used;
        // ConvertFromString throws if the chosen text is not a recognized color.
        var corBase = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(corHex);
        var roxoRis = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7355C8");

        var grad = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint   = new System.Windows.Point(1, 1),
        };
        grad.GradientStops.Add(new GradientStop(corBase, 0));
        // The end stop averages each channel with the fixed color. For example, R values of 200
        // and 100 give 150, and 201 and 100 also give 150 because of integer division; a sum is at
        // most 510, so the byte cast never wraps.
        grad.GradientStops.Add(new GradientStop(
            System.Windows.Media.Color.FromArgb(255,
                (byte)((corBase.R + roxoRis.R) / 2),
                (byte)((corBase.G + roxoRis.G) / 2),
                (byte)((corBase.B + roxoRis.B) / 2)),
            1));

        var border = new Border
        {
            Background   = grad,
            CornerRadius = new CornerRadius(10, 10, 0, 0),
        };

        // A single-cell Grid, so the play glyph and both badges overlap and are kept apart only by
        // their alignments.
        var canvas = new Grid();

        // Play icon
        var play = new TextBlock
        {
            Text                = "▶",
            FontSize            = 40,
            Foreground          = new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
        };
        canvas.Children.Add(play);

        // Badge Destaque
        if (Tutorial.Destaque)
        {
            // The top-left badge marks highlighted tutorials and can appear together with the
            // top-right completion badge.
            var badge = new Border
            {
                Background      = new SolidColorBrush(System.Windows.Media.Color.FromArgb(220, 0, 0, 0)),
                CornerRadius    = new CornerRadius(8),
                Padding         = new Thickness(8, 3, 8, 3),
                Margin          = new Thickness(10, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment   = VerticalAlignment.Top,
            };
            badge.Child = new TextBlock
            {
                Text       = "★ Destaque",
                FontSize   = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ArtemisTheme.AccentHex)),
            };
            canvas.Children.Add(badge);
        }

        // Badge Concluído
        if (Persistencia.ProgressoUsuario.TutorialConcluido(Tutorial.Id))
        {
            // Completion is read from stored progress once, when the card is built, so a tutorial
            // finished later shows no check until the card is recreated.
            var badge = new Border
            {
                Background      = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ArtemisTheme.StatusOkTextoHex)),
                CornerRadius    = new CornerRadius(12),
                Width           = 28,
                Height          = 28,
                Margin          = new Thickness(0, 10, 10, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Top,
            };
            badge.Child = new TextBlock
            {
                Text                = "✓",
                FontSize            = 16,
                FontWeight          = FontWeights.Bold,
                Foreground          = System.Windows.Media.Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };
            canvas.Children.Add(badge);
        }

        border.Child = canvas;
        return border;
    }

    private StackPanel _ConstruirConteudo()
    {
        var panel = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };

        // The title is cut with an ellipsis on one line, while the description below wraps but is
        // clipped at 32 units of height.
        panel.Children.Add(new TextBlock
        {
            Text         = Tutorial.Titulo,
            FontFamily   = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize     = 14,
            FontWeight   = FontWeights.SemiBold,
            Foreground   = ArtemisTheme.TextoTituloBrush,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        panel.Children.Add(new TextBlock
        {
            Text         = Tutorial.Descricao,
            FontFamily   = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize     = 11,
            Foreground   = ArtemisTheme.TextoDicaBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 4, 0, 10),
            MaxHeight    = 32,
        });

        var meta = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Duration and level sit side by side, each as a glyph plus text, with a right margin
        // between them.
        meta.Children.Add(_MetaItem("⏱", $"{Tutorial.DuracaoMin} min"));
        meta.Children.Add(_MetaItem("○", Tutorial.Nivel));
        panel.Children.Add(meta);

        return panel;
    }

    private StackPanel _MetaItem(string icone, string texto)
    {
        var sp = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin      = new Thickness(0, 0, 14, 0),
        };
        sp.Children.Add(new TextBlock
        {
            Text      = icone,
            FontSize  = 11,
            Foreground = ArtemisTheme.TextoDicaBrush,
            Margin    = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        sp.Children.Add(new TextBlock
        {
            Text      = texto,
            FontSize  = 11,
            Foreground = ArtemisTheme.TextoDicaBrush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return sp;
    }

    /// <summary>
    /// Animates Y toward -4 (up) on enter or 0 on leave over 160 ms; with no From value it starts
    /// at the current offset, so leaving partway through the rise reverses smoothly instead of
    /// jumping.
    /// </summary>
    private void _AnimarSubir(bool subir)
    {
        var anim = new DoubleAnimation
        {
            To       = subir ? -4 : 0,
            Duration = TimeSpan.FromMilliseconds(160),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        // BeginAnimation replaces any animation already running on Y, so quick enter and leave
        // events do not stack.
        if (RenderTransform is TranslateTransform tt)
            tt.BeginAnimation(TranslateTransform.YProperty, anim);
    }
}
