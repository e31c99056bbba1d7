/*
 * Shows a borderless, transparent dialog centred on its owner that asks whether to run a tour, and
 * reports the answer through a public field. The static Deve reads two preference flags to decide
 * whether to offer it at all. The constructor builds the card, header, two option buttons and a
 * footer checkbox row. Both buttons and the Escape key go through one local sair lambda: it saves
 * the "hidden" flag if the box is checked, sets FazerTour, and closes. The checkbox state lives in
 * a captured local that the helper reads and writes through delegates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Ap = Artemis.FrontEnd.Shared.PreferenciasUI;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    /// <summary>
    /// Card flutuante que oferece o tour antes de o usuário ligar qualquer chave. Vive SOBRE a
    /// própria janela: nada replica o conteúdo dela. Duas saídas — fazer o tour ou agora não (Esc
    /// equivale a agora não) — e a caixa "Não exibir novamente". O sair aqui é CLOSE PURO: o
    /// resultado passa pelo campo FazerTour e quem executa o tour é quem abriu este card.
    /// </summary>
    internal sealed class OfertaTour : Window
    {
        /// <summary>
        /// Starts false and is set only inside sair, just before Close, so any other way of closing
        /// the window leaves it false.
        /// </summary>
        public bool FazerTour;

        /// <summary>
        /// Oferece o tour só enquanto ele não foi concluído nem ocultado pelo usuário. Na dúvida
        /// (erro ao ler as preferências), não exibe.
        /// </summary>
        public static bool Deve()
        {
            try
            {
                // Both flags default to false when missing, so on a first run this returns true;
                // either flag being true suppresses the offer.
                return !Ap.Ler("tutorial_antes_de_detalhar_concluido", false) &&
                       !Ap.Ler("tutorial_antes_de_detalhar_oculto", false);
            }
            catch
            {
                return false;
            }
        }

        public OfertaTour(Window dono, int passos)
        {
            Owner = dono;
            // CenterOwner positions the card relative to the Owner assigned on the line above.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            // WPF requires WindowStyle.None when AllowsTransparency is true, so the order of these
            // two lines matters. The transparent background lets only the rounded card and its
            // shadow show.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // The window takes its size from the content: 420 for the panel plus 14 margin on each
            // side gives 448 wide.
            SizeToContent = SizeToContent.WidthAndHeight;
            FontFamily = EstiloAntes.Fonte;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

            Title = "Primeira vez aqui?";
            var raiz = new StackPanel { Width = 420 };
            var card = new Border
            {
                Background    = Brushes.White,
                CornerRadius  = new CornerRadius(14),
                Child         = raiz,
                Margin        = new Thickness(14) // fôlego para a sombra dentro da janela transparente
            };
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black, BlurRadius = 40, ShadowDepth = 10, Opacity = 0.35
            };
            // Cantos arredondados na borda do card. A sombra é propriedade do Border e extrapola o
            // contorno, então o Border não pode carregar o Clip. O recorte é do FILHO (que é a área
            // do card): contorna o card sem roubar nada do efeito.
            raiz.SizeChanged += (s, e) =>
            {
                try
                {
                    // This is rebuilt on every size change so the clip follows the current size;
                    // radius 14 matches the card's CornerRadius. If building it fails, layout
                    // carries on without rounded corners.
                    raiz.Clip = new System.Windows.Media.RectangleGeometry(
                        new Rect(0, 0, raiz.ActualWidth, raiz.ActualHeight), 14, 14);
                }
                catch { }
            };
            Content = card;

            var topo = new StackPanel();
            var barra = new Border { Background = EstiloAntes.GradienteNavy(), Padding = new Thickness(20, 16, 20, 14) };
            barra.Child = topo;
            // Makes the borderless window draggable by its header. DragMove throws when the left
            // button is not down, so the empty catch keeps a stray event from escaping the
            // handler.
            barra.MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
            topo.Children.Add(new TextBlock
            {
                Text = "PRIMEIRA VEZ AQUI?", FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = EstiloAntes.CianoTexto
            });
            topo.Children.Add(new TextBlock
            {
                Text = "O que é cada opção desta janela", FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, Margin = new Thickness(0, 6, 0, 4)
            });
            topo.Children.Add(new TextBlock
            {
                Text = "Em 1 minuto: vínculos, grupos e o que Taggear, Enumerar e Desagrupar fazem no seu projeto.",
                FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 19,
                Foreground = EstiloAntes.Br("#C9D4F0")
            });
            // The header is the first child, so raiz's clip rounds its top corners.
            raiz.Children.Add(barra);

            // A linha inteira da caixa é clicável. O estado fica numa variável capturada para o sair
            // ler sem virar campo da janela: marcada, grava a chave de oculto ao sair, seja qual for
            // a escolha.
            bool marcado = false;
            // The getter and setter closures let the helper read and flip marcado without holding
            // any state or reference to the window.
            var caixa = _CaixaNaoExibir(() => marcado, v => marcado = v);

            Action<bool> sair = tour =>
            {
                // An unchecked box writes nothing, so choosing "Agora não" without it keeps Deve
                // true next time. A failing Gravar is ignored so the window still closes.
                try { if (marcado) Ap.Gravar("tutorial_antes_de_detalhar_oculto", true); } catch { }
                FazerTour = tour;
                Close();
            };

            var opcoes = new StackPanel { Margin = new Thickness(16, 14, 16, 6) };
            // passos is joined into the subtitle, for example 5 gives "5 passos, sobre a própria
            // janela". Passing null for the second option selects the stroked-icon branch in
            // _Opcao.
            opcoes.Children.Add(_Opcao(true, "Fazer o tour",
                passos + " passos, sobre a própria janela",
                "M 8,5 L 8,19 L 19,12 Z", () => sair(true)));
            opcoes.Children.Add(_Opcao(false, "Agora não", "pergunto de novo na próxima vez",
                null, () => sair(false)));
            raiz.Children.Add(opcoes);

            // With LastChildFill false the reminder docks to the right instead of stretching over
            // the remaining space, keeping the checkbox left and the reminder right.
            var rodape = new DockPanel { Margin = new Thickness(16, 8, 16, 14), LastChildFill = false };
            DockPanel.SetDock(caixa, Dock.Left);
            rodape.Children.Add(caixa);
            var lembrete = new TextBlock
            {
                Text = "o ? do título traz o tour de volta", FontSize = 12.4,
                Foreground = EstiloAntes.Dica, VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(lembrete, Dock.Right);
            rodape.Children.Add(lembrete);
            raiz.Children.Add(rodape);

            // Only Escape is handled; every other key does nothing here.
            KeyDown += (s, e) => { if (e.Key == Key.Escape) sair(false); };
        }

        /// <summary>Linha clicável "Não exibir novamente" com caixinha real.</summary>
        private static FrameworkElement _CaixaNaoExibir(Func<bool> ler, Action<bool> gravar)
        {
            // The box's look comes entirely from ler() through pintar, so the helper never holds
            // its own copy of the checked state.
            var caixa = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1.5),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 9, 0)
            };
            // Margin -1.5 cancels the 1.5 border thickness, so the 18×18 path lines up with the
            // box's outer edge rather than its inner area.
            var tique = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 4.5,9.2 L 7.6,12.2 L 13.5,6"),
                Stroke = Brushes.White, StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.None,
                Width = 18, Height = 18, Margin = new Thickness(-1.5)
            };
            caixa.Child = tique;
            var rotulo = new TextBlock
            {
                Text = "Não exibir novamente", FontSize = 12.4, VerticalAlignment = VerticalAlignment.Center
            };
            // The transparent background makes the whole row hit-testable, including the gap
            // between box and label; with a null background, clicks in the gaps would not reach
            // the row.
            var linha = new StackPanel
            {
                Orientation = Orientation.Horizontal, Cursor = Cursors.Hand,
                Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center
            };
            linha.Children.Add(caixa);
            linha.Children.Add(rotulo);

            var azul = EstiloAntes.Br("#1E50A0");
            var borda = EstiloAntes.Br("#C0C8DC");
            var texto = EstiloAntes.Dica;
            var textoForte = EstiloAntes.Br("#1E3A6A");
            // Checked gives a blue fill and border, a visible tick and the strong text colour.
            // Unchecked gives a white fill, grey border, collapsed tick and hint-coloured text.
            Action pintar = () =>
            {
                bool m = ler();
                caixa.Background  = m ? azul : Brushes.White;
                caixa.BorderBrush = m ? azul : borda;
                tique.Visibility  = m ? Visibility.Visible : Visibility.Collapsed;
                rotulo.Foreground = m ? textoForte : texto;
            };
            pintar();
            // Hover previews the blue border and strong text whatever the state; leaving repaints
            // from the real state.
            linha.MouseEnter += (s, e) => { caixa.BorderBrush = azul; rotulo.Foreground = textoForte; };
            linha.MouseLeave += (s, e) => pintar();
            linha.MouseLeftButtonDown += (s, e) =>
            {
                // Marking the click handled stops it bubbling to the row's ancestors.
                e.Handled = true;
                gravar(!ler());
                pintar();
                // pintar would return an unchecked box to its grey border while the pointer is
                // still over the row, so the hover look is applied again.
                if (linha.IsMouseOver) { caixa.BorderBrush = azul; rotulo.Foreground = textoForte; }
            };
            return linha;
        }

        /// <summary>
        /// pri picks the filled primary palette or the white secondary one. A non-null iconePlay is
        /// drawn as a filled path; null falls back to a stroked built-in path.
        /// </summary>
        private static Border _Opcao(bool pri, string titulo, string sub, string iconePlay, Action clique)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var bola = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(8),
                Background = pri ? EstiloAntes.Br("#2EFFFFFF") : EstiloAntes.Br("#EAF0FC"),
                Margin = new Thickness(0, 0, 12, 0)
            };
            if (iconePlay != null)
            {
                bola.Child = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(iconePlay), Fill = Brushes.White,
                    Width = 24, Height = 24, Stretch = Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    RenderTransform = new ScaleTransform(0.75, 0.75, 12, 12)
                };
            }
            else
            {
                bola.Child = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 12,4 A 8,8 0 1 1 11.99,4 Z M 12,8 L 12,12 L 15,14"),
                    Stroke = EstiloAntes.Br("#1E50A0"), StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Width = 24, Height = 24, Stretch = Stretch.None,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    RenderTransform = new ScaleTransform(0.75, 0.75, 12, 12)
                };
            }
            Grid.SetColumn(bola, 0);
            g.Children.Add(bola);

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(new TextBlock
            {
                Text = titulo, FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = pri ? Brushes.White : EstiloAntes.Br("#1B2440")
            });
            textos.Children.Add(new TextBlock
            {
                Text = sub, FontSize = 12, Opacity = 0.8,
                Foreground = pri ? Brushes.White : EstiloAntes.Br("#1B2440"),
                Margin = new Thickness(0, 1, 0, 0)
            });
            Grid.SetColumn(textos, 1);
            g.Children.Add(textos);

            // fundo and sobre are captured by the hover handlers below, which swap the background
            // on enter and restore it on leave.
            var fundo = pri ? EstiloAntes.Br("#1E50A0") : Brushes.White;
            var sobre = pri ? EstiloAntes.Br("#1A468D") : EstiloAntes.Br("#F4F7FD");
            var btn = new Border
            {
                Background = fundo,
                BorderBrush = pri ? EstiloAntes.Br("#1E50A0") : EstiloAntes.Br("#E1E6F0"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Child = g
            };
            btn.MouseEnter += (s, e) => btn.Background = sobre;
            btn.MouseLeave += (s, e) => btn.Background = fundo;
            // For both options the clique passed in calls sair, so a click here closes the window;
            // marking it handled keeps it from bubbling further.
            btn.MouseLeftButtonDown += (s, e) => { e.Handled = true; clique(); };
            return btn;
        }
    }
}
