/*
 * Shows a modal WPF dialog listing the view names that ended up without a view template, grouped
 * by reason. Mostrar first calls _Colher once per prefix, and each call removes its matching
 * entries from the caller's list. Whatever is left unprefixed becomes the "other warnings" group,
 * and the caller's list is emptied as a side effect. It then builds a borderless, transparent
 * window in code: a shadowed rounded card with a header, one section per non-empty group (added by
 * _Secao) and a footer button that closes it. Owner and centering are set up before ShowDialog
 * blocks until the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;            // Process
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives; // ButtonBase (Click)
using System.Windows.Documents;
using System.Windows.Input;          // MouseButtonEventArgs (DragMove)
using System.Windows.Interop;        // WindowInteropHelper
using System.Windows.Markup;          // XamlReader (template do botão)
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace CriarVistas
{
    /// <summary>
    /// Janela final do comando Criar Vistas: avisa que algumas vistas foram criadas
    /// sem o modelo de vista, agrupando os nomes por motivo.
    /// <para>Janela arredondada sem moldura, com sombra, DragMove e RevitWindowCentering.</para>
    /// </summary>
    public static class AvisoModelosVista
    {
        // Prefixos que separam os avisos recebidos numa mesma lista em secções diferentes:
        // versão posterior do Revit, modelo não encontrado e modelo não cadastrado.
        // O que não tiver prefixo cai em "Outros avisos".
        public const string PFX_VERSAO = "ARTX_TPL_VERSAO|";
        public const string PFX_AUSENTE = "ARTX_TPL_AUSENTE|";
        public const string PFX_SEMCADASTRO = "ARTX_TPL_SEMCADASTRO|";

        // Mostra uma janelinha arredondada com as vistas que ficaram sem modelo,
        // agrupadas por motivo. Esvazia `avisos` e devolve true se a janela foi mostrada.
        public static bool Mostrar(List<string> avisos, Window dono = null)
        {
            // A null or empty list returns false at once, and no window is built.
            if (avisos == null || avisos.Count == 0) return false;

            // Each _Colher call removes its matches from avisos, so after all three only
            // unprefixed entries remain. Example: ["ARTX_TPL_AUSENTE|Planta 1", "x",
            // "ARTX_TPL_VERSAO|Corte A"] gives versao = ["Corte A"] and ausentes = ["Planta 1"],
            // and leaves avisos = ["x"].
            List<string> versao = _Colher(avisos, PFX_VERSAO);
            List<string> ausentes = _Colher(avisos, PFX_AUSENTE);
            List<string> semCadastro = _Colher(avisos, PFX_SEMCADASTRO);

            // Leftover entries are trimmed and blank ones are dropped; unlike in _Colher,
            // duplicates are kept here.
            var semModelo = new List<string>();
            foreach (string a in avisos)
                if (!string.IsNullOrWhiteSpace(a)) semModelo.Add(a.Trim());
            // From here on the caller's list is empty, whether or not a window ends up being
            // shown.
            avisos.Clear();

            // Every entry may have been blank or prefix-only, such as "ARTX_TPL_AUSENTE|   ". In
            // that case false is returned, even though the list has already been cleared.
            if (versao.Count + ausentes.Count + semCadastro.Count + semModelo.Count == 0) return false;

            // Any exception from OverlayCarregando.FecharTodos is swallowed so that it cannot stop
            // the dialog.
            try { OverlayCarregando.FecharTodos(); } catch { }

            // With no window style, transparency allowed and a transparent background, only the
            // card and its shadow are visible. SizeToContent.Height keeps the width fixed at 560
            // while the height follows the number of sections and names.
            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                SizeToContent = SizeToContent.Height,
                Width = 560,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Title = "RaltaTix"
            };
            // Display formatting, ClearType rendering and layout rounding together snap text and
            // edges to device pixels.
            TextOptions.SetTextFormattingMode(win, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(win, TextRenderingMode.ClearType);
            win.UseLayoutRounding = true;

            // The 18-unit margin leaves room inside the transparent window for the drop shadow to
            // be drawn around the card.
            var margem = new Border { Margin = new Thickness(18) };
            margem.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 22, ShadowDepth = 3, Opacity = 0.2 };

            var card = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE9, 0xF2)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12)
            };
            // Cantos arredondados de verdade: um clip geométrico que se recalcula
            // sempre que o tamanho do card muda.
            card.SizeChanged += (s, e) =>
                card.Clip = new RectangleGeometry(new Rect(0, 0, card.ActualWidth, card.ActualHeight), 12, 12);
            margem.Child = card;

            var painel = new StackPanel();

            // ---------- Cabeçalho (avisos) ----------
            var head = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xFA, 0xEE)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xF3, 0xE0, 0xB4)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(20, 16, 20, 15)
            };
            // The icon column sizes to its content and the text column takes the rest, so long
            // titles wrap instead of widening the window.
            var head_grid = new Grid();
            head_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The geometry draws a triangle outline with a vertical stroke and a short stroke
            // inside it. Stretch.None keeps those coordinates as they are inside the 18x18 box.
            var icone = new Path
            {
                Data = Geometry.Parse("M 9,2.5 L 16.5,15.5 L 1.5,15.5 Z M 9,7 L 9,11 M 9,12.8 L 9,13"),
                Stroke = new SolidColorBrush(Color.FromRgb(0xD1, 0x94, 0x0F)),
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.None,
                Width = 18,
                Height = 18,
                Margin = new Thickness(0, 1, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(icone, 0);
            head_grid.Children.Add(icone);

            var textos = new StackPanel();
            // The title depends on whether any prefixed group has names. When only unprefixed
            // entries remain, the more generic "loading had warnings" wording is used instead.
            textos.Children.Add(new TextBlock
            {
                Text = (ausentes.Count > 0 || semCadastro.Count > 0 || versao.Count > 0)
                    ? "Algumas vistas foram criadas sem modelo de vista"
                    : "O carregamento dos modelos de vista teve avisos",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0D, 0x2B, 0x57)),
                TextWrapping = TextWrapping.Wrap
            });
            textos.Children.Add(new TextBlock
            {
                Text = "As vistas existem e podem ser usadas — só não receberam a formatação do modelo. Você pode aplicá-lo depois.",
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x74, 0x8C)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
            Grid.SetColumn(textos, 1);
            head_grid.Children.Add(textos);

            head.Child = head_grid;
            painel.Children.Add(head);

            // ---------- Conteúdo (uma secção por motivo) ----------
            var corpo = new StackPanel { Margin = new Thickness(20, 6, 20, 4) };
            // _Secao adds nothing for an empty list, so only the reasons present appear, always in
            // this fixed order regardless of input order.
            _Secao(corpo, versao, "Modelo de vista de uma versão posterior do Revit",
                "Foi salvo num Revit mais novo que este, então não pode ser importado. Reexporte o pacote de modelos a partir desta versão.");
            _Secao(corpo, ausentes, "Modelo de vista não encontrado",
                "Está cadastrado nas Preferências, mas não existe neste projeto nem na sua pasta de modelos.");
            _Secao(corpo, semCadastro, "Sem modelo cadastrado",
                "Estes tipos de vista não têm modelo definido em Preferências > Vistas.");
            _Secao(corpo, semModelo, "Outros avisos",
                "O que mais o carregamento dos modelos de vista encontrou.");
            painel.Children.Add(corpo);

            // ---------- Rodapé ----------
            var fundo = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF9, 0xFC)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE9, 0xF2)),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(20, 12, 20, 13)
            };
            var bt = new Button
            {
                Content = "Entendi",
                FontSize = 12.5,
                FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE)),
                Padding = new Thickness(22, 8, 22, 9),
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The template replaces the default button chrome with a rounded border. That border
            // takes Background and Padding from the button through TemplateBinding, and its
            // triggers darken it on hover and on press.
            bt.Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                "<Border x:Name='bd' CornerRadius='9' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'>" +
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                "<ControlTemplate.Triggers>" +
                "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='#1055A4'/></Trigger>" +
                "<Trigger Property='IsPressed' Value='True'><Setter TargetName='bd' Property='Background' Value='#0C4688'/></Trigger>" +
                "</ControlTemplate.Triggers></ControlTemplate>");
            // Closing the window ends the ShowDialog call below, after which Mostrar returns true.
            bt.Click += (s, e) => { try { win.Close(); } catch { } };
            fundo.Child = bt;
            painel.Children.Add(fundo);

            card.Child = painel;
            win.Content = margem;
            // With no title bar, a left click on the window starts a drag; any exception from
            // DragMove is ignored.
            win.MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };

            try
            {
                // The owner is set only when the given window is visible. The centering call runs
                // either way, and an exception from either step is ignored.
                if (dono != null && dono.IsVisible)
                {
                    win.Owner = dono;
                    win.ShowInTaskbar = false;
                }
                Artemis.FrontEnd.Shared.RevitWindowCentering.CentralizarNoRevit(win);
            }
            catch { }
            // Sem dono WPF, a janela passa a ter como dono a janela principal do processo.
            try
            {
                var interop = new WindowInteropHelper(win);
                // Checking interop.Owner as well keeps any native owner already present from being
                // replaced.
                if (win.Owner == null && interop.Owner == IntPtr.Zero)
                    interop.Owner = Process.GetCurrentProcess().MainWindowHandle;
            }
            catch { }
            // ShowDialog blocks until the window closes, and true is returned however it was
            // closed.
            win.ShowDialog();
            return true;
        }

        // Tira de `avisos` as entradas com o prefixo dado e devolve o texto depois do
        // prefixo, sem vazios nem repetições, na ordem em que apareciam na lista.
        private static List<string> _Colher(List<string> avisos, string prefixo)
        {
            var nomes = new List<string>();
            // Walking backward lets RemoveAt(i) run without shifting indices not yet visited.
            // Names are therefore gathered last to first, and Reverse then restores the forward
            // order. Example: with "P|a", "P|b", "P|a" the loop adds a, then b, then skips the
            // earlier a, giving [a, b], which reverses to [b, a]. A repeated name is placed by its
            // last occurrence.
            for (int i = avisos.Count - 1; i >= 0; i--)
            {
                // Null entries become empty strings so StartsWith cannot throw. They never match a
                // non-empty prefix and stay in the list, where Mostrar's blank check later drops
                // them.
                string a = avisos[i] ?? "";
                // The ordinal comparison is exact and case-sensitive, so prefixes must match
                // character for character.
                if (!a.StartsWith(prefixo, StringComparison.Ordinal)) continue;
                string r = a.Substring(prefixo.Length).Trim();
                // An entry with an empty remainder or a repeated name is still removed by the next
                // line; it is just not added to the result.
                if (r.Length > 0 && !nomes.Contains(r)) nomes.Add(r);
                avisos.RemoveAt(i);
            }
            nomes.Reverse();
            return nomes;
        }
        // Uma secção com título+explicação e a lista de nomes numa "caixa" clara.
        // Não acrescenta nada se a lista estiver vazia.
        private static void _Secao(StackPanel host, List<string> nomes, string titulo, string explicacao)
        {
            // A null or empty list produces no section at all, not even the title.
            if (nomes == null || nomes.Count == 0) return;
            var sec = new StackPanel { Margin = new Thickness(0, 12, 0, 6) };
            sec.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x0D, 0x2B, 0x57)),
                TextWrapping = TextWrapping.Wrap
            });
            sec.Children.Add(new TextBlock
            {
                Text = explicacao,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x74, 0x8C)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 7)
            });
            // The names sit inside a lightly filled, bordered box, one row per name.
            var caixa = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF9, 0xFC)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE4, 0xE9, 0xF2)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(12, 9, 12, 10)
            };
            var lista = new StackPanel();
            foreach (string nome in nomes)
            {
                // Each row has an auto column holding the dot and a star column holding the name,
                // which wraps within the remaining width.
                var linha = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // A 5x5 border with a corner radius of 2.5 is drawn as a circle. Top alignment
                // with a 7-unit top margin keeps it beside the first line of a wrapped name rather
                // than centred on the whole row.
                var bolinha = new Border
                {
                    Width = 5, Height = 5,
                    CornerRadius = new CornerRadius(2.5),
                    Background = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE)),
                    Margin = new Thickness(2, 7, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(bolinha, 0);
                linha.Children.Add(bolinha);
                var txt = new TextBlock
                {
                    Text = nome,
                    FontSize = 11.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x24, 0x2B, 0x3A)),
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(txt, 1);
                linha.Children.Add(txt);
                lista.Children.Add(linha);
            }
            caixa.Child = lista;
            sec.Children.Add(caixa);
            // Sections are appended to the host in the order _Secao is called.
            host.Children.Add(sec);
        }
    }
}
