/*
 * Builds a contact panel from top to bottom: a banner, a row of four clickable channel cards, and
 * a service-hours box. Everything is created once in the constructor, and after that the only
 * change is the card border colour on hover. _CardCanal builds each card from display text, an
 * accent hex colour and an action. Every action passes a fixed URI to _AbrirUrl, which asks the
 * operating system shell to open it and ignores any failure. The banner colours are chosen from
 * two fixed hex pairs by reading ArtemisTheme.IsEscuro at build time.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Suporte.Secoes;

/// <summary>
/// Aba "Contato": cards clicaveis para WhatsApp, email, Instagram, site.
/// </summary>
public class ContatoPage
{
    private readonly StackPanel _root;

    public ContatoPage()
    {
        _root = new StackPanel();
        _Build();
    }

    public UIElement GetContent() => _root;

    /// <summary>
    /// Fixed hex strings are parsed into brushes here. Because the choice depends on IsEscuro when
    /// the page is built, these two colours will not follow a later theme change by themselves.
    /// </summary>
    private void _Build()
    {
        // Banner topo
        var bannerBorda = new Border
        {
            Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(
                    ArtemisTheme.IsEscuro ? "#1B2144" : "#EEF0FF")),
            BorderBrush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(
                    ArtemisTheme.IsEscuro ? "#2E3566" : "#DADEFB")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(26, 20, 26, 22),
            Margin = new Thickness(0, 0, 0, 22)
        };
        var bannerStack = new StackPanel();
        bannerStack.Children.Add(new TextBlock
        {
            Text = "ESTAMOS AQUI PARA AJUDAR",
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.AccentSecundarioBrush
        });
        bannerStack.Children.Add(new TextBlock
        {
            Text = "Tempo medio de resposta: 12 minutos no horario comercial.",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
            Margin = new Thickness(0, 6, 0, 6)
        });
        bannerStack.Children.Add(new TextBlock
        {
            Text = "Escolha o canal que voce preferir. Se nao for urgente, o email costuma ter respostas mais detalhadas.",
            FontSize = 12.5,
            Foreground = ArtemisTheme.TextoDicaBrush,
            TextWrapping = TextWrapping.Wrap
        });
        bannerBorda.Child = bannerStack;
        _root.Children.Add(bannerBorda);

        // 4 cards em grid
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 24) };
        // Four equal star columns give each card a quarter of the width, whatever the window size.
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Each action captures a literal URI, and the shell decides which program handles it, such
        // as a web browser for http(s) or the mail client for mailto.
        var cardWhats = _CardCanal(
            icone: "💬",
            nome: "WhatsApp",
            subt: "Comunidade",
            desc: "Tire duvidas no grupo com a equipe e outros usuarios.",
            cta: "Entrar no grupo",
            corHex: "#25D366",
            onClick: () => _AbrirUrl("https://chat.whatsapp.com/CONVITE_DO_GRUPO"));
        // The outer cards have 0 margin on their outer side and 6 on the inner side, and the
        // middle cards have 6 on both sides. Every gap between cards is therefore 6+6=12 px, and
        // the row stays flush with the page edges.
        cardWhats.Margin = new Thickness(0, 0, 6, 0);
        Grid.SetColumn(cardWhats, 0);
        grid.Children.Add(cardWhats);

        // The mailto query carries a URL-encoded subject, with %20 standing for each space.
        var cardEmail = _CardCanal(
            icone: "✉",
            nome: "Email",
            subt: "Detalhado",
            desc: "Resposta no mesmo dia util.",
            cta: "Enviar email",
            corHex: "#7355C8",
            onClick: () => _AbrirUrl("mailto:suporte@fornecedor-exemplo.example?subject=Suporte%20Artemis"));
        cardEmail.Margin = new Thickness(6, 0, 6, 0);
        Grid.SetColumn(cardEmail, 1);
        grid.Children.Add(cardEmail);

        var cardInsta = _CardCanal(
            icone: "📷",
            nome: "Instagram",
            subt: "Novidades",
            desc: "Dicas, lancamentos e bastidores do Artemis.",
            cta: "Abrir perfil",
            corHex: "#E1306C",
            onClick: () => _AbrirUrl("https://www.instagram.com/perfil_exemplo"));
        cardInsta.Margin = new Thickness(6, 0, 6, 0);
        Grid.SetColumn(cardInsta, 2);
        grid.Children.Add(cardInsta);

        var cardSite = _CardCanal(
            icone: "🌐",
            nome: "Site oficial",
            subt: "Base de conhecimento",
            desc: "Tutoriais publicos e artigos.",
            cta: "Abrir site",
            corHex: "#1464BE",
            onClick: () => _AbrirUrl("https://fornecedor-exemplo.example/"));
        cardSite.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(cardSite, 3);
        grid.Children.Add(cardSite);

        _root.Children.Add(grid);

        // Horario de atendimento
        var horario = new Border
        {
            Background = ArtemisTheme.FundoSecaoSutilBrush,
            BorderBrush = ArtemisTheme.BordaSutilBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20, 16, 20, 16),
            Margin = new Thickness(0, 0, 0, 16)
        };
        var horarioStack = new StackPanel();
        horarioStack.Children.Add(new TextBlock
        {
            Text = "HORARIO DE ATENDIMENTO",
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = ArtemisTheme.TextoDicaBrush
        });
        horarioStack.Children.Add(new TextBlock
        {
            Text = "Segunda a sexta, das 8h as 18h. WhatsApp direto: +55 11 5555-0100. Fora do horario, deixe sua mensagem que retornamos no proximo dia util.",
            FontSize = 12,
            Foreground = ArtemisTheme.TextoCorpoBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            LineHeight = 20
        });
        horario.Child = horarioStack;
        _root.Children.Add(horario);
    }

    /// <summary>
    /// corHex must be a string that ColorConverter can parse, because an invalid one throws here.
    /// This method runs from the constructor, so a bad value would make the page fail to build.
    /// </summary>
    private Border _CardCanal(
        string icone, string nome, string subt,
        string desc, string cta, string corHex,
        Action onClick)
    {
        // The minimum height keeps the cards close to the same height even when their descriptions
        // differ in length.
        var bd = new Border
        {
            Background = ArtemisTheme.FundoCardBrush,
            BorderBrush = ArtemisTheme.BordaSutilBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 18, 20, 20),
            Cursor = Cursors.Hand,
            MinHeight = 220
        };

        var stack = new StackPanel();

        // The parsed colour is reused for the icon, the subtitle, the CTA background and the hover
        // border, so one hex value gives the card its whole accent.
        var corConv = (Color)ColorConverter.ConvertFromString(corHex);
        var corBrush = new SolidColorBrush(corConv);

        // Icone dentro de circulo
        var iconeContainer = new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(27),
            Background = new SolidColorBrush(
                Color.FromArgb(ArtemisTheme.IsEscuro ? (byte)42 : (byte)28,
                    corConv.R, corConv.G, corConv.B)),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14)
        };
        // The container is a circle because its corner radius of 27 is half its 54 px size. Its
        // fill keeps the accent's RGB with alpha 42 in dark theme or 28 in light, e.g. #25D366
        // becomes ARGB 42,37,211,102, about 16% opaque.
        iconeContainer.Child = new TextBlock
        {
            Text = icone,
            FontSize = 24,
            Foreground = corBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(iconeContainer);

        stack.Children.Add(new TextBlock
        {
            Text = subt,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = corBrush,
            Margin = new Thickness(0, 0, 0, 3)
        });
        stack.Children.Add(new TextBlock
        {
            Text = nome,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush
        });
        // The minimum height reserves space for the description even when it fits on one line,
        // which keeps the CTA button from moving up on short texts.
        stack.Children.Add(new TextBlock
        {
            Text = desc,
            FontSize = 12,
            Foreground = ArtemisTheme.TextoDicaBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 16),
            MinHeight = 50,
            VerticalAlignment = VerticalAlignment.Top
        });

        // CTA button
        var ctaBorda = new Border
        {
            Background = corBrush,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10)
        };
        // The star column takes the label and the auto column sizes to the arrow, so the arrow
        // stays against the right edge of the button.
        var ctaGrid = new Grid();
        ctaGrid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ctaGrid.ColumnDefinitions.Add(
            new ColumnDefinition { Width = GridLength.Auto });
        var ctaTexto = new TextBlock
        {
            Text = cta,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(ctaTexto, 0);
        ctaGrid.Children.Add(ctaTexto);
        var ctaSeta = new TextBlock
        {
            Text = "→",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(ctaSeta, 1);
        ctaGrid.Children.Add(ctaSeta);
        ctaBorda.Child = ctaGrid;
        stack.Children.Add(ctaBorda);

        bd.Child = stack;

        // The whole card is the click target, not only the CTA, and the click fires when the left
        // mouse button is released. The null-conditional call makes a null action do nothing.
        bd.MouseLeftButtonUp += (s, e) => onClick?.Invoke();
        // On hover the border takes the card's accent colour, and on leave it goes back to the
        // shared subtle border brush.
        bd.MouseEnter += (s, e) =>
            bd.BorderBrush = corBrush;
        bd.MouseLeave += (s, e) =>
            bd.BorderBrush = ArtemisTheme.BordaSutilBrush;

        return bd;
    }

    /// <summary>
    /// UseShellExecute = true makes the shell resolve the URL or mailto URI to its default handler
    /// instead of starting it as an executable. Any exception is swallowed, so if no handler exists
    /// the click simply gives no feedback.
    /// </summary>
    private static void _AbrirUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch
        {
            // silencioso
        }
    }
}
