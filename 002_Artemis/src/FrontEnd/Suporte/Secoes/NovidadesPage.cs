/*
 * Builds the release-notes view as a WPF StackPanel that is filled once in the constructor and
 * handed out unchanged by GetContent. _CarregarChangelog reads Novidades/changelog.md line by line
 * into version entries. _Build then adds a banner for the first entry and one timeline row per
 * entry through _EntradaTimeline. Each row's highlight comes from comparing its version with
 * ProgressoUsuario.UltimaVersaoVista. A missing file, a parse exception before any heading and a
 * file with no version headings all produce the same placeholder text instead of the timeline.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using Artemis.FrontEnd.Suporte.Conteudo;
using Artemis.FrontEnd.Suporte.Persistencia;

namespace Artemis.FrontEnd.Suporte.Secoes;

/// <summary>
/// Pagina de Novidades — timeline das ultimas releases (lida de Novidades/changelog.md).
/// Cada entrada e um card com version badge + data + itens.
/// </summary>
public class NovidadesPage
{
    private readonly IndiceConteudo _indice;
    private readonly StackPanel _root;

    public NovidadesPage(IndiceConteudo indice)
    {
        _indice = indice;
        _root = new StackPanel();
        // _root must exist before _Build runs, since every step appends to it. The page is never
        // rebuilt, so changes to the changelog appear only in a new instance.
        _Build();
    }

    public UIElement GetContent() => _root;

    private void _Build()
    {
        var entradas = _CarregarChangelog();
        // An empty list covers a missing file, an exception before the first heading and a file
        // whose headings never match the pattern.
        if (entradas.Count == 0)
        {
            _root.Children.Add(new TextBlock
            {
                Text = "Sem novidades registradas ainda.",
                FontSize = 13,
                Foreground = ArtemisTheme.TextoDicaBrush,
                Margin = new Thickness(4, 16, 0, 16),
            });
            return;
        }

        // Banner do topo: versao atual
        var atual = entradas[0];
        var banner = new Border
        {
            Background = ArtemisTheme.AccentSecundarioBrush,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 14, 20, 14),
            Margin = new Thickness(0, 0, 0, 24),
        };
        var bannerStack = new StackPanel();
        bannerStack.Children.Add(new TextBlock
        {
            Text = "🚀  VERSAO ATUAL · " + atual.Versao,
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Opacity = 0.85,
        });
        bannerStack.Children.Add(new TextBlock
        {
            Text = "Publicada em " + atual.Data,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 4, 0, 0),
        });
        banner.Child = bannerStack;
        _root.Children.Add(banner);

        var ultimaVista = ProgressoUsuario.UltimaVersaoVista;
        foreach (var ent in entradas)
        {
            // The comparison is an exact ordinal string match. With a last-seen value of "v1.2.0",
            // only the v1.2.0 row stays plain, and every other row, older or newer, gets the
            // accent dot and the NOVO badge.
            _root.Children.Add(_EntradaTimeline(ent, ent.Versao != ultimaVista));
        }
    }

    private UIElement _EntradaTimeline(EntradaChangelog entr, bool eNova)
    {
        // There are two columns: a fixed 28-pixel rail for the line and the dot, and a star column
        // that takes the remaining width for the text.
        var wrap = new Grid
        {
            Margin = new Thickness(0, 0, 0, 18),
        };
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Linha vertical (timeline)
        var line = new Grid();
        // The bar has no Height, so it stretches over the full row height, and the dot is drawn
        // over it at the top.
        var vbar = new Border
        {
            Width = 2,
            Background = ArtemisTheme.BordaSutilBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        line.Children.Add(vbar);
        var dot = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            Background = eNova ? ArtemisTheme.AccentSecundarioBrush : ArtemisTheme.BordaSutilBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 0, 0),
        };
        line.Children.Add(dot);
        Grid.SetColumn(line, 0);
        wrap.Children.Add(line);

        var content = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };

        // Versao + data + badge NOVO
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new TextBlock
        {
            Text = entr.Versao + "  ·  " + entr.Data,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = ArtemisTheme.TextoTituloBrush,
        });
        if (eNova)
        {
            var badge = new Border
            {
                Background = ArtemisTheme.AccentBrush,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            badge.Child = new TextBlock
            {
                Text = "NOVO",
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
            };
            header.Children.Add(badge);
        }
        content.Children.Add(header);

        // Itens
        foreach (var item in entr.Itens)
        {
            var itemPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0),
            };
            // The prefix gets a fixed 22-pixel width so item texts line up whether the prefix is
            // the plain bullet or an emoji.
            itemPanel.Children.Add(new TextBlock
            {
                Text = item.Prefixo,
                FontSize = 12,
                Width = 22,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            });
            itemPanel.Children.Add(new TextBlock
            {
                Text = item.Texto,
                FontSize = 12,
                Foreground = ArtemisTheme.TextoCorpoBrush,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 700,
            });
            content.Children.Add(itemPanel);
        }

        Grid.SetColumn(content, 1);
        wrap.Children.Add(content);
        return wrap;
    }

    private List<EntradaChangelog> _CarregarChangelog()
    {
        var entradas = new List<EntradaChangelog>();
        try
        {
            // The path is resolved through IndiceLoader. A missing file returns the empty list
            // without touching the parser.
            var path = IndiceLoader.CaminhoArquivo("Novidades/changelog.md");
            if (!File.Exists(path)) return entradas;

            // The file is read as UTF-8 so the emoji markers compare correctly with the literals
            // below.
            var raw = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            EntradaChangelog? cur = null;
            foreach (var line in raw)
            {
                // A heading needs "##", a three-part number with an optional leading v, then an em
                // dash or hyphen and the rest of the line. For example, "## v3.1.0 — notas" gives
                // Versao "v3.1.0" and Data "notas", while "## v3.1 - notas" does not match and is
                // ignored.
                var m = Regex.Match(line, @"^##\s+(?<v>v?\d+\.\d+\.\d+)\s*[—\-]\s*(?<d>.+)$");
                if (m.Success)
                {
                    // A new heading closes the entry being filled.
                    if (cur != null) entradas.Add(cur);
                    cur = new EntradaChangelog
                    {
                        Versao = m.Groups["v"].Value,
                        Data = m.Groups["d"].Value.Trim(),
                    };
                    continue;
                }
                // Only lines starting exactly with "- " count as items. Bullets before the first
                // heading, indented bullets and any other lines are skipped.
                if (cur != null && line.StartsWith("- "))
                {
                    var texto = line.Substring(2).TrimStart();
                    // The bullet is the default. When one of the five markers opens the text, it
                    // becomes the prefix and is removed from the item text.
                    string prefixo = "•";
                    if (texto.StartsWith("🆕")) { prefixo = "🆕"; texto = texto.Substring(2).TrimStart(); }
                    else if (texto.StartsWith("🛠")) { prefixo = "🛠"; texto = texto.Substring(2).TrimStart(); }
                    else if (texto.StartsWith("🐛")) { prefixo = "🐛"; texto = texto.Substring(2).TrimStart(); }
                    else if (texto.StartsWith("✨")) { prefixo = "✨"; texto = texto.Substring(2).TrimStart(); }
                    else if (texto.StartsWith("⚡")) { prefixo = "⚡"; texto = texto.Substring(2).TrimStart(); }
                    cur.Itens.Add((prefixo, texto));
                }
            }
            // The last entry has no following heading to close it, so it is added here.
            if (cur != null) entradas.Add(cur);
        }
        catch
        {
            // Silencia falhas do parse.
        }
        // After an exception, the entries completed before the failure are returned and the one
        // being filled is lost, which can leave a partial timeline.
        return entradas;
    }

    /// <summary>
    /// A mutable holder for one heading; Itens keeps items in file order.
    /// </summary>
    private class EntradaChangelog
    {
        public string Versao = "";
        public string Data = "";
        public List<(string Prefixo, string Texto)> Itens = new();
    }
}
