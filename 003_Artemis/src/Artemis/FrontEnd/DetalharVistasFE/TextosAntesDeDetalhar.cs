/*
 * Holds the help texts and the WPF styling for the pre-detailing tour and checklist, plus the
 * click-to-open help balloon. Ajuda maps a key to a title followed by paragraphs; Paragrafos
 * strips the title, while AjudaPopup shows the whole entry. EstiloAntes builds frozen brushes, the
 * round help button, the tour buttons, and the link that AjudaPopup places under its text.
 * AjudaPopup reuses one Popup, rebuilds its content on each Abrir, and remembers the last close,
 * so the click that closed it on an indicator does not reopen it at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    // ============================================================================
    // PREPARACAO ANTES DE DETALHAR - textos, estilo e balao de ajuda do tour e do
    // checklist.
    // ============================================================================
    internal sealed class PassoAntes
    {
        public string   Chave;          // chave do config
        public string   Capitulo;
        public string   Titulo;
        public string[] Textos;         // descricao + o como marcar
        public string   Nota;
        public bool     RolarAoTopo;    // antes do passo, leva o checklist de volta

        /// <summary>
        /// Held as a function, so the target element is found each time it is invoked rather than
        /// fixed when the step is built.
        /// </summary>
        public Func<FrameworkElement> Alvo; // onde o indicador aponta na interface
    }

    internal static class TextosAntesDeDetalhar
    {
        public const string CHAVE_CONCLUIDO = "tutorial_antes_de_detalhar_concluido";
        public const string CHAVE_OCULTO    = "tutorial_antes_de_detalhar_oculto";

        // paragrafos de um item: o primeiro e o titulo, os demais o texto. Assim o
        // texto do ajudinha e o do tour nao podem divergir - quando um mudar, o
        // outro muda junto.
        public static string[] Paragrafos(string chave)
        {
            string[] inteiro;
            // An unknown key yields an empty array; otherwise the result is the entry without its
            // first string. E.g. "engrupo" holds four strings and returns its three paragraphs.
            if (!Ajuda.TryGetValue(chave, out inteiro)) return new string[0];
            // A new array is returned, so callers can change it without touching Ajuda.
            var resto = new string[inteiro.Length - 1];
            Array.Copy(inteiro, 1, resto, 0, resto.Length);
            return resto;
        }

        /// <summary>
        /// Each entry has the title first, then one or more paragraphs; AjudaPopup shows all of
        /// them, and Paragrafos returns all but the title.
        /// </summary>
        public static readonly Dictionary<string, string[]> Ajuda = new Dictionary<string, string[]>
        {
            { "taggear", new[] { "Taggear",
                "Lança as tags nas peças deste vínculo, nas vistas que você escolheu.",
                "O arquivo do vínculo não muda." } },
            { "envinc", new[] { "Enumerar (vínculo)",
                "Grava o número de cada peça (AF01, EG02…) dentro do arquivo do vínculo, para a tag mostrar.",
                "Só liga com Taggear ligado. Altera o arquivo do vínculo: se ele for recarregado, pode ser preciso enumerar de novo." } },
            { "desag", new[] { "Desagrupar",
                "Desfaz o grupo no seu projeto antes de detalhar, em todas as cópias dele, inclusive as que estão fora destas vistas.",
                "As peças ficam no mesmo lugar, soltas, e cada uma recebe seu próprio número." } },
            { "engrupo", new[] { "Enumerar (grupo)",
                "Dá número às peças do grupo.",
                "Sem desagrupar, as cópias continuam agrupadas: cada cópia recebe seu número onde o Revit deixa, e o que não pode variar recebe um número só para todas.",
                "Desligado: as tags saem, mas as peças do grupo não são alteradas." } },
        };
    }

    internal static class EstiloAntes
    {
        public static Brush Br(string hex)
        {
            // Freezing makes the brush read-only and usable from any thread, so one instance can
            // be shared by many controls.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze(); return b;
        }

        // navy #0D1B3E -> #1A2F66
        public static Brush GradienteNavy()
        {
            // Angle 0.0 runs the gradient horizontally, from the first color on the left to the
            // second on the right.
            var g = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#0D1B3E"),
                                            (Color)ColorConverter.ConvertFromString("#1A2F66"), 0.0);
            g.Freeze(); return g;
        }

        // "?" desenhado dentro de um circulo, com a cor dada
        public static Border BotaoAjuda(Brush cor, double tamanho, string dica, Action clique)
        {
            // The path has a fixed 10x14 size with Stretch.None, so the glyph keeps its size
            // whatever tamanho is; only the circle scales.
            var interrogacao = new Path
            {
                Data = Geometry.Parse("M 1.5,4.2 A 3.5,3.5 0 1 1 6.5,7.35 C 5.6,7.8 5,8.45 5,9.45 L 5,10.05 M 5,12.2 L 5,12.6"),
                Stroke = cor, StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None, Width = 10, Height = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                // 1px a mais nos botoes a partir de 22
                Margin = new Thickness(tamanho >= 22 ? 1 : 0, 0, 0, 0)
            };
            // A corner radius of half the size turns the square border into a circle.
            var b = new Border
            {
                Width = tamanho, Height = tamanho, CornerRadius = new CornerRadius(tamanho / 2.0),
                BorderBrush = cor, BorderThickness = new Thickness(1.5),
                Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
                Opacity = 0.8, ToolTip = dica, Child = interrogacao,
                VerticalAlignment = VerticalAlignment.Center
            };
            b.MouseEnter += (s, e) => { b.Opacity = 1.0; };
            b.MouseLeave += (s, e) => { b.Opacity = 0.8; };
            // Marking the click handled stops it from reaching elements underneath, and any
            // exception from the callback is swallowed.
            b.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { clique(); } catch { } };
            return b;
        }

        // botao do tour (cantos 9)
        public static Button Botao(string texto, bool primario)
        {
            // The template is built in code: a Border named "bg" whose background, border brush
            // and padding are bound to the button's own values, with the content centered inside
            // it.
            var t = new ControlTemplate(typeof(Button));
            var borda = new FrameworkElementFactory(typeof(Border), "bg");
            borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            borda.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borda.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            borda.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
            borda.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudo.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            conteudo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borda.AppendChild(conteudo);
            t.VisualTree = borda;
            var gatilho = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // The triggers target "bg" by name: hover swaps in a fixed background chosen by
            // primario, and a disabled button drops the border's opacity to 0.4.
            gatilho.Setters.Add(new Setter(Border.BackgroundProperty, Br(primario ? "#1A468D" : "#F4F7FD"), "bg"));
            t.Triggers.Add(gatilho);
            var gatilhoDesabilitado = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            gatilhoDesabilitado.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4, "bg"));
            t.Triggers.Add(gatilhoDesabilitado);

            // A primary button uses one brush for fill and border, with white text; the other
            // style has a white fill and a separate border brush.
            var botao = new Button { Template = t, Content = texto, Cursor = System.Windows.Input.Cursors.Hand, FontSize = 13, FontFamily = Fonte,
                                     Padding = new Thickness(13, 7, 13, 7),
                                     Background = primario ? Br("#1E50A0") : System.Windows.Media.Brushes.White,
                                     BorderBrush = primario ? Br("#1E50A0") : Br("#E1E6F0"),
                                     Foreground = primario ? System.Windows.Media.Brushes.White : Br("#1B2440") };
            return botao;
        }

        // "Ver no tour" - link azul
        public static TextBlock Link(string texto, Action clique)
        {
            var l = new TextBlock { Text = texto, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Br("#1E50A0"), Cursor = System.Windows.Input.Cursors.Hand,
                                    Margin = new Thickness(0, 2, 0, 0) };
            // As in BotaoAjuda, the click is marked handled and exceptions from the callback are
            // swallowed.
            l.MouseLeftButtonDown += (s, e) => { e.Handled = true; try { clique(); } catch { } };
            return l;
        }

        /// <summary>
        /// Each shared brush is built once through Br, so it is frozen and can be reused by every
        /// caller.
        /// </summary>
        public static readonly Brush Navy       = Br("#0D1B3E");
        public static readonly Brush Ciano      = Br("#00D9FF");
        public static readonly Brush CianoTexto = Br("#8FE9FF");
        public static readonly Brush NumTexto   = Br("#B9C6E8");
        public static readonly Brush TextoCartao = Br("#2A3350");
        public static readonly Brush Dica       = Br("#5A6478");
        public static readonly Brush NotaFundo  = Br("#F3F6FC");
        public static readonly Brush Veu        = Br("#9E060C1E"); // escuro a ~62% - o olhar fica no balao
        /// <summary>
        /// The family string lists fallbacks in order; WPF uses the first one installed.
        /// </summary>
        public static readonly FontFamily Fonte = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
    }

    // Popup do "?" de um botao da interface. Ao fechar, guarda quando e sobre qual
    // indicador fechou, para o mesmo clique nao reabrir o balao; ao abrir, poe
    // cursor de seta onde nenhum cursor foi definido.
    internal sealed class AjudaPopup
    {
        /// <summary>
        /// StaysOpen false closes the balloon on any click outside it, including a click on the
        /// indicator that opened it. AllowsTransparency lets the margin around the rounded box and
        /// its shadow show through.
        /// </summary>
        private readonly Popup _pop = new Popup { StaysOpen = false, AllowsTransparency = true,
                                                  Placement = PlacementMode.Bottom,
                                                  PopupAnimation = PopupAnimation.None };
        /// <summary>
        /// _fechadoEm and _alvoFechado record when (in UTC) and on which target the balloon last
        /// closed; Abrir uses them for its reopen guard.
        /// </summary>
        private DateTime _fechadoEm = DateTime.MinValue;
        private UIElement _alvoFechado;

        public AjudaPopup()
        {
            _pop.Closed += delegate
            {
                _fechadoEm = DateTime.UtcNow;
                _alvoFechado = _pop.PlacementTarget;
            };
            _pop.Opened += delegate
            {
                // sobe a arvore visual a partir do balao: so quem nao tem Cursor
                // definido recebe a seta.
                System.Windows.DependencyObject o = _pop.Child;
                while (o != null)
                {
                    var fe = o as FrameworkElement;
                    // The walk goes upward, from the balloon's root box through its visual
                    // parents. SetCurrentValue sets the arrow without discarding a binding or
                    // style on the property.
                    if (fe != null && fe.Cursor == null) fe.SetCurrentValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Arrow);
                    o = VisualTreeHelper.GetParent(o);
                }
            };
        }

        /// <summary>
        /// Closing this way also raises Closed, so it arms the reopen guard for the current target.
        /// </summary>
        public void Fechar() { _pop.IsOpen = false; }

        public void Abrir(FrameworkElement alvo, string chave, Action verNoTour)
        {
            // o clique que acabou de fechar o balao neste indicador nao o reabre
            if (ReferenceEquals(_alvoFechado, alvo) && (DateTime.UtcNow - _fechadoEm).TotalMilliseconds < 250) return;

            string[] itens;
            // Unknown keys show nothing; itens[0] becomes the bold title and each later string a
            // wrapped paragraph.
            if (!TextosAntesDeDetalhar.Ajuda.TryGetValue(chave, out itens)) return;

            var col = new StackPanel { Width = 286 };
            col.Children.Add(new TextBlock { Text = itens[0], FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                                              Foreground = ArtemisTheme.TextoTituloBrush, Margin = new Thickness(0, 0, 0, 4) });
            for (int i = 1; i < itens.Length; i++)
                col.Children.Add(new TextBlock { Text = itens[i], FontSize = 13, LineHeight = 19.5, TextWrapping = TextWrapping.Wrap,
                                                  Foreground = ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 0, 0, 6) });
            // The link closes the balloon first, then hands over to verNoTour.
            var link = EstiloAntes.Link("Ver no tour", delegate
            {
                _pop.IsOpen = false;
                verNoTour();
            });
            col.Children.Add(link);

            var caixa = new Border { Background = ArtemisTheme.FundoCardBrush, BorderBrush = ArtemisTheme.BordaBrush,
                                     BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                                     Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(12, 4, 12, 14),
                                     Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 22, ShadowDepth = 4, Opacity = 0.20 },
                                     Child = col };
            // Display formatting mode snaps the small text to pixels, which renders it sharper at
            // these sizes.
            TextOptions.SetTextFormattingMode(caixa, TextFormattingMode.Display);

            // The content is rebuilt on every open, so each call shows the current strings in
            // Ajuda for that key.
            _pop.Child = caixa;
            _pop.PlacementTarget = alvo;
            // o balao nasce logo embaixo do indicador, centrado nele. So 2px de
            // respiro: o cursor passa pelo vao e o balao nao fecha no meio do caminho.
            _pop.HorizontalOffset = alvo.ActualWidth / 2.0 - 169.0;
            _pop.VerticalOffset = 2;
            _pop.IsOpen = true;
        }
    }
}
