/*
 * Builds a rounded category filter chip whose look switches between a solid fill with white text
 * and a faint tint with colored text and border. The constructor picks the color once from the
 * category and the current theme, builds the label, applies the starting state and makes a
 * left-button press raise Clicado with the category id. The chip never toggles itself, so a
 * listener must set Ativo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;

namespace Artemis.FrontEnd.Suporte.Componentes;

/// <summary>Chip de filtragem de categoria — alterna entre ativo (preenchido) e inativo (outline).</summary>
public class ChipCategoriaControl : Border
{
    public string  CategoriaId { get; }
    public event Action<string>? Clicado;

    private readonly TextBlock _txt;
    /// <summary>
    /// Fixed at construction; a later theme change alters only the inactive alpha values, which
    /// _AplicarEstado reads again on each call.
    /// </summary>
    private readonly string _corHex;
    private bool _ativo;

    public ChipCategoriaControl(CategoriaInfo? cat, bool inicialAtivo = false)
    {
        CategoriaId = cat?.Id ?? "";
        _corHex = ArtemisTheme.IsEscuro
            ? (cat?.CorEscuro  ?? ArtemisTheme.AccentSecundarioHex)
            : (cat?.CorClaro    ?? ArtemisTheme.AccentSecundarioHex);

        Cursor          = System.Windows.Input.Cursors.Hand;
        CornerRadius    = new CornerRadius(14);
        Padding         = new Thickness(14, 6, 14, 6);
        Margin          = new Thickness(0, 0, 8, 8);
        BorderThickness = new Thickness(1);

        _txt = new TextBlock
        {
            Text              = cat?.Nome ?? "",
            FontFamily        = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize          = 12,
            FontWeight        = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        Child = _txt;

        _AplicarEstado(inicialAtivo);

        MouseLeftButtonDown += (_, _) => Clicado?.Invoke(CategoriaId);
    }

    public bool Ativo
    {
        get => _ativo;
        // Each set rebuilds the brushes, even when the value is unchanged, and raises no event.
        set => _AplicarEstado(value);
    }

    private void _AplicarEstado(bool ativo)
    {
        _ativo = ativo;
        var c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_corHex);

        if (ativo)
        {
            Background  = new SolidColorBrush(c);
            BorderBrush = new SolidColorBrush(c);
            _txt.Foreground = System.Windows.Media.Brushes.White;
        }
        else
        {
            // The inactive state keeps the chip's RGB with low alpha: a fill of 45 and a border of
            // 90 out of 255 on the dark theme, and 30 and 60 on the light one.
            var outline = System.Windows.Media.Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)45 : (byte)30, c.R, c.G, c.B);
            Background  = new SolidColorBrush(outline);
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)90 : (byte)60, c.R, c.G, c.B));
            _txt.Foreground = new SolidColorBrush(c);
        }
    }
}
