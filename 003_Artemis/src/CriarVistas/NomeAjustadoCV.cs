/*
 * Records the name adjustments made while creating views and shows them to the user. Registrar
 * appends each record to two shared static lists: the session list, kept until Limpar, and the
 * batch list, cleared by NovoLote. DaVista and DoDetalhe search the session list for the latest
 * matching record. Etiqueta, Explicacao and ExplicacaoDe turn a reason into a short label or a
 * sentence. Selo builds the small badge, and Mostrar builds a modal dialog listing only the batch.
 * The lists are static with no locking, so every caller in the process shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    // Relatório dos nomes ajustados na criação.
    //
    // Quando o pedido esbarra num nome em uso ou num nome que o Revit não aceita, o Criar
    // Vistas corrige e segue — e registra aqui o pedido e o nome obtido.
    public sealed class AjusteNomeCV
    {
        /// <summary>
        /// MotivoNomeCV.NaoCriada marks a view that was not created; in that case Final stays ""
        /// and Resumo, Selo and Mostrar leave out the created name.
        /// </summary>
        public MotivoNomeCV Motivo;
        public string       Pedido = "";          // nome pedido
        public string       Final  = "";          // nome obtido ("" em NaoCriada)
        /// <summary>
        /// DaVista rejects negative ids, so records left at -1 can only be found through ChaveDet.
        /// </summary>
        public long         VistaId = -1;         // -1 quando a vista não foi criada
        /// <summary>
        /// Filled from ChaveDetalhe; DoDetalhe compares it by exact string equality, so the three
        /// parts must be built the same way on both sides.
        /// </summary>
        public string       ChaveDet = "";        // área|subdisciplina|detalhe
    }

    public static class NomeAjustadoCV
    {
        // _sessao: tudo desde o último Limpar; _lote: só a corrida atual.
        private static readonly List<AjusteNomeCV> _sessao = new List<AjusteNomeCV>();
        /// <summary>
        /// Holds the same AjusteNomeCV instances as _sessao, so a change made to a record after
        /// Registrar shows up in both lists.
        /// </summary>
        private static readonly List<AjusteNomeCV> _lote   = new List<AjusteNomeCV>();

        // Chave da corrida: área, subdisciplina e detalhe.
        public static string ChaveDetalhe(string area, string sub, string det)
            => area + "|" + sub + "|" + det;

        /// <summary>
        /// Clears only the batch. Without this call before a run, Mostrar would also list records
        /// from earlier runs, while _sessao keeps them for the lookups.
        /// </summary>
        public static void NovoLote() { _lote.Clear(); }

        public static void Registrar(AjusteNomeCV a)
        {
            // A null record is dropped silently and does not reach either list.
            if (a == null) return;
            _lote.Add(a);
            _sessao.Add(a);
        }

        // Zera o relatório inteiro.
        public static void Limpar()
        {
            _sessao.Clear();
            _lote.Clear();
        }

        // POR VISTA, e o último ganha.
        public static AjusteNomeCV DaVista(long id)
        {
            // Negative ids, including the -1 of views that were not created, return null at once
            // without scanning.
            if (id < 0) return null;
            // Walks backwards so the latest record wins; e.g. if id 42 was registered twice, the
            // second record is returned.
            for (int i = _sessao.Count - 1; i >= 0; i--)
                if (_sessao[i].VistaId == id) return _sessao[i];
            return null;
        }

        // O último registro dessa chave, dando preferência ao que de fato saiu.
        public static AjusteNomeCV DoDetalhe(string chave)
        {
            // A null or empty key returns null.
            if (string.IsNullOrEmpty(chave)) return null;
            // O QUE REALMENTE SAIU nessa chave.
            var ajustada = _sessao.LastOrDefault(a => a.ChaveDet == chave && a.Motivo != MotivoNomeCV.NaoCriada);
            // A record that produced a view is preferred. When the key has none, the fallback
            // below can only find NaoCriada records, or null.
            if (ajustada != null) return ajustada;
            // Sem ajuste na chave: a falha, se houver.
            return _sessao.LastOrDefault(a => a.ChaveDet == chave);
        }

        // Etiqueta curta pro selo — o porquê inteiro fica na explicação.
        public static string Etiqueta(MotivoNomeCV m)
        {
            // Any value not listed, including NaoCriada, falls through to the default label.
            switch (m)
            {
                case MotivoNomeCV.NomeJaUsado: return "NOME JÁ USADO";
                case MotivoNomeCV.SemNome:     return "SEM NOME";
                case MotivoNomeCV.MesmoNome:   return "MESMO NOME";
                case MotivoNomeCV.Caractere:   return "CARACTERE";
                default:                       return "NÃO CRIADA";
            }
        }

        // Do JEITO QUE ACONTECEU: MesmoNome num Ambiente/Área tem texto próprio.
        public static string ExplicacaoDe(AjusteNomeCV a)
        {
            // The special text applies only to MesmoNome when the request starts with "Ambiente "
            // or "Área "; every other case falls back to Explicacao.
            if (a != null && a.Motivo == MotivoNomeCV.MesmoNome && a.Pedido != null &&
                (a.Pedido.StartsWith("Ambiente ") || a.Pedido.StartsWith("Área ")))
            {
                return "Já havia outro com esse nome; as vistas deste saem com o nome ajustado.";
            }
            // A null record gives an empty string rather than an explanation.
            return a == null ? "" : Explicacao(a.Motivo);
        }

        // O porquê de cada motivo.
        public static string Explicacao(MotivoNomeCV m)
        {
            // The default branch covers NaoCriada and any value not listed here.
            switch (m)
            {
                case MotivoNomeCV.NomeJaUsado: return "Já havia uma vista com esse nome no projeto.";
                case MotivoNomeCV.SemNome:     return "O nome deste tipo de vista está em branco nas Preferências.";
                case MotivoNomeCV.MesmoNome:   return "Outra vista criada agora já tinha esse nome (ex.: Hidráulico e Sanitário).";
                case MotivoNomeCV.Caractere:   return "O Revit não aceita : { } [ ] | ; < > ? ` ~ \\ em nome de vista.";
                default:                       return "O Revit recusou criar. Nada ficou na planta.";
            }
        }

        public static string Resumo(AjusteNomeCV a)
        {
            if (a == null) return "";
            // NaoCriada leaves out Final; e.g. a NomeJaUsado record with Final "Planta 2" gives
            // "criada como Planta 2 · " followed by its explanation.
            return a.Motivo == MotivoNomeCV.NaoCriada
                ? "não criada · " + Explicacao(a.Motivo)
                : "criada como " + a.Final + " · " + Explicacao(a.Motivo);
        }

        // Selo: círculo na cor de erro com "!" branco por cima; o tooltip traz motivo,
        // pedido e nome criado.
        public static FrameworkElement Selo(AjusteNomeCV a)
        {
            // A 16×16 size with CornerRadius 8, half the side, draws a full circle.
            var selo = new System.Windows.Controls.Border
            {
                Width = 16.0, Height = 16.0, CornerRadius = new CornerRadius(8.0),
                Background = ArtemisTheme.StatusErroTextoBrush,
                Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center
            };
            // A null record gives no tooltip, which is how Mostrar uses it in the header. For
            // NaoCriada the Pedido and Criada lines are omitted.
            selo.ToolTip = a == null ? null :
                Etiqueta(a.Motivo) + " — " + Explicacao(a.Motivo) +
                (a.Motivo == MotivoNomeCV.NaoCriada ? "" : "\nPedido: " + a.Pedido + "\nCriada: " + a.Final);
            selo.Child = new System.Windows.Controls.TextBlock
            {
                Text = "!", FontSize = 11.0, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            return selo;
        }

        // Janela do lote — só a corrida atual, selo + pedido → criada.
        // Background TRANSPARENTE + AllowsTransparency: sombra projetada fora do card sem quadrado cinza.
        // Clip arredondado no interior (Effect em Window não arredonda).
        public static bool Mostrar(Window dono = null)
        {
            // Returns false without closing overlays or opening anything when the batch is empty.
            if (_lote.Count == 0) return false;
            // Fecha os overlays de carregamento antes de mostrar o diálogo.
            try { OverlayCarregando.FecharTodos(); } catch { }
            // WPF only accepts AllowsTransparency together with WindowStyle.None; the transparent
            // background is what lets the shadow show around the card.
            var win = new Window
            {
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                SizeToContent = SizeToContent.Height, Width = 640.0, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, Title = "RaltaTix"
            };
            // Display formatting, ClearType and layout rounding keep text and one-pixel borders
            // sharp on a fixed-size window.
            TextOptions.SetTextFormattingMode(win, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(win, TextRenderingMode.ClearType);
            win.UseLayoutRounding = true;

            // Margin = folga FORA do card pro blur da sombra.
            var host = new System.Windows.Controls.Border { Margin = new Thickness(18) };
            // The shadow sits on the outer host, so the card's rounded Clip does not cut it off.
            host.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 22.0, ShadowDepth = 3.0, Opacity = 0.2
            };
            var card = new System.Windows.Controls.Border
            {
                Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaBrush,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14)
            };
            // ActualWidth and ActualHeight are only known after layout, so the clip is rebuilt on
            // every size change. Its radius of 14 matches CornerRadius, which keeps children
            // inside the rounded corners.
            card.SizeChanged += (s, e) => card.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, card.ActualWidth, card.ActualHeight), 14, 14);
            host.Child = card;

            var stack = new StackPanel();

            var header = new Grid { Margin = new Thickness(20, 16, 20, 14) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Reuses the badge with no record, so it has no tooltip. The cast holds because Selo
            // returns a Border. It is enlarged to 22 with radius 11 so it stays a circle.
            FrameworkElement selo = Selo(null);
            ((System.Windows.Controls.Border)selo).Width = 22.0; ((System.Windows.Controls.Border)selo).Height = 22.0; ((System.Windows.Controls.Border)selo).CornerRadius = new CornerRadius(11.0);
            selo.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(selo, 0);
            header.Children.Add(selo);
            var titulo = new System.Windows.Controls.TextBlock
            {
                Text = "Algumas vistas tiveram o nome ajustado", FontSize = 15,
                FontWeight = FontWeights.SemiBold, Foreground = ArtemisTheme.TextoTituloBrush,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titulo, 1);
            header.Children.Add(titulo);
            stack.Children.Add(header);

            stack.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = ArtemisTheme.BordaBrush });

            var lista = new StackPanel();
            // One row per batch record, in the order they were registered.
            for (int i = 0; i < _lote.Count; i++)
            {
                var a = _lote[i];
                var linha = new Grid { Margin = new Thickness(20, 10, 20, 10) };
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Etiqueta do motivo: cor de erro quando não criada, cor de aviso nos ajustes.
                bool naoCriada = a.Motivo == MotivoNomeCV.NaoCriada;
                // The badge color follows the reason: error colors for NaoCriada, warning colors
                // for every adjustment.
                var badge = new System.Windows.Controls.Border
                {
                    Background = naoCriada ? ArtemisTheme.StatusErroFundoBrush : ArtemisTheme.AvisoFundoBrush,
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new System.Windows.Controls.TextBlock
                    {
                        Text = Etiqueta(a.Motivo), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                        Foreground = naoCriada ? ArtemisTheme.StatusErroTextoBrush : ArtemisTheme.AvisoTextoBrush
                    }
                };
                Grid.SetColumn(badge, 0);
                linha.Children.Add(badge);

                var texto = new StackPanel();
                var correspondencia = new System.Windows.Controls.TextBlock
                {
                    FontSize = 12.5, Foreground = ArtemisTheme.TextoCorpoBrush, TextWrapping = TextWrapping.Wrap
                };
                // A blank or whitespace request, as in SemNome, is shown as "(sem nome)".
                string pedido = string.IsNullOrWhiteSpace(a.Pedido) ? "(sem nome)" : a.Pedido;
                correspondencia.Inlines.Add(new System.Windows.Documents.Run(pedido));
                // Views that were not created show only the request, with no arrow and no final
                // name.
                if (!naoCriada)
                {
                    correspondencia.Inlines.Add(new System.Windows.Documents.Run("  →  "));
                    correspondencia.Inlines.Add(new System.Windows.Documents.Run(a.Final) { FontWeight = FontWeights.SemiBold });
                }
                texto.Children.Add(correspondencia);
                // Uses ExplicacaoDe, not Explicacao, so the Ambiente/Área case of MesmoNome gets
                // its own sentence.
                texto.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = ExplicacaoDe(a), FontSize = 11.5,
                    Foreground = ArtemisTheme.TextoDicaBrush,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                });
                Grid.SetColumn(texto, 1);
                linha.Children.Add(texto);

                lista.Children.Add(linha);
                // A separator goes between rows but not after the last one.
                if (i < _lote.Count - 1)
                {
                    lista.Children.Add(new System.Windows.Controls.Border
                    {
                        Height = 1, Background = ArtemisTheme.BordaBrush,
                        Margin = new Thickness(20, 0, 20, 0)
                    });
                }
            }
            // Because the window sizes to its content height, it grows until the list reaches 420,
            // and from then on the list scrolls.
            var scroll = new System.Windows.Controls.ScrollViewer
            {
                Content = lista, MaxHeight = 420,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            stack.Children.Add(scroll);

            stack.Children.Add(new System.Windows.Controls.Border { Height = 1, Background = ArtemisTheme.BordaBrush });
            // Botão primário com cantos arredondados.
            var ok = new Button
            {
                Content = "Entendi", FontSize = 12.5, FontFamily = new FontFamily("Segoe UI"),
                FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                Background = ArtemisTheme.BotaoPrimarioBrush,
                Padding = new Thickness(22, 8, 22, 9), HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(20, 12, 20, 13), Cursor = System.Windows.Input.Cursors.Hand,
                Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                    "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                    "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>" +
                    "<Border x:Name='bd' CornerRadius='8' Background='{TemplateBinding Background}' " +
                    "Padding='{TemplateBinding Padding}'>" +
                    "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>" +
                    "<ControlTemplate.Triggers>" +
                    "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Opacity' Value='0.9'/></Trigger>" +
                    "</ControlTemplate.Triggers></ControlTemplate>")
            };
            // Closing ends ShowDialog; any exception raised by Close is swallowed.
            ok.Click += (s, e) => { try { win.Close(); } catch { } };
            stack.Children.Add(ok);

            card.Child = stack;
            // The window content is the host, not the card, so the host margin leaves transparent
            // room for the shadow.
            win.Content = host;
            // Sem barra de título: arrasta pelo card.
            win.MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };
            // Sem isto a janela pode ficar atrás do Revit.
            try
            {
                // WPF refuses as Owner a window that has never been shown, hence the IsVisible
                // check. Any failure here, including in the centering, is ignored.
                if (dono != null && dono.IsVisible) win.Owner = dono;
                RevitWindowCentering.CentralizarNoRevit(win);
            } catch { }
            // Sem dono WPF, o dono passa a ser a janela principal do processo do Revit.
            try
            {
                var h = new System.Windows.Interop.WindowInteropHelper(win);
                // Runs only when neither a WPF owner nor a native owner is set. It then sets the
                // native owner to the main window handle of the current process.
                if (win.Owner == null && h.Owner == System.IntPtr.Zero)
                    h.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            } catch { }
            // Blocks until the user closes the dialog, and only then reports true.
            win.ShowDialog();
            return true;
        }
    }
}
