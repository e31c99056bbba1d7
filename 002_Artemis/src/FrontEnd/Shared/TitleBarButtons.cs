using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.Shared
{
    /// <summary>
    /// Botões da barra de título das janelas sem borda (minimizar, maximizar, fechar e o "?" dos
    /// tutoriais): planos, com o desenho em traço na cor do texto e fundo ao passar o mouse.
    /// </summary>
    public static class TitleBarButtons
    {
        public static Button CriarMinimizar(Action acao) => _Botao(Geometry.Parse("M 0,5 L 10,5"), acao, false);
        public static Button CriarMaximizar(Action acao) => _Botao(Geometry.Parse("M 0,0 L 10,0 L 10,10 L 0,10 Z"), acao, false);
        public static Button CriarFechar(Action acao) => _Botao(Geometry.Parse("M 0,0 L 10,10 M 10,0 L 0,10"), acao, true);

        /// <summary>O "?" que abre a Central no tutorial <paramref name="tutId"/> da janela.</summary>
        public static Button CriarAjuda(Window dono, string tutId)
        {
            var b = _Botao(GeometriaAjuda(), () => TutoriaisGancho.Ajuda(dono, tutId), false);
            b.ToolTip = "Tutoriais";
            return b;
        }

        /// <summary>O ponto de interrogação, numa caixa de 10x10, para desenhar em traço.</summary>
        public static Geometry GeometriaAjuda()
        {
            var g = Geometry.Parse("M 2.5,3.2 A 2.6,2.6 0 1 1 5.8,5.6 C 5.2,5.9 5,6.3 5,7 M 5,9.2 L 5,9.3");
            g.Freeze();
            return g;
        }

        /// <summary>Põe <paramref name="novo"/> logo antes de <paramref name="vizinho"/> no painel dele.</summary>
        public static bool InserirAntes(Button vizinho, Button novo)
        {
            // Num Grid os dois ficariam na mesma célula, um sobre o outro: só painéis em fila.
            if (!(vizinho?.Parent is Panel p) || p is Grid || novo == null) return false;
            p.Children.Insert(p.Children.IndexOf(vizinho), novo);
            return true;
        }

        private static Button _Botao(Geometry desenho, Action acao, bool fechar)
        {
            var traco = new Path
            {
                Data = desenho, StrokeThickness = 1.2, Stretch = Stretch.None, IsHitTestVisible = false,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            var fundo = new FrameworkElementFactory(typeof(Border));
            fundo.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
            conteudo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            conteudo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            fundo.AppendChild(conteudo);

            var b = new Button
            {
                Width = 46, Height = 32, Content = traco, Focusable = false, Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent, Foreground = ArtemisTheme.TextoTituloBrush,
                Template = new ControlTemplate(typeof(Button)) { VisualTree = fundo },
            };
            traco.Stroke = b.Foreground;
            b.MouseEnter += (s, e) =>
            {
                b.Background = fechar ? new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23)) : ArtemisTheme.NavAtivoFundoBrush;
                if (fechar) traco.Stroke = Brushes.White;
            };
            b.MouseLeave += (s, e) => { b.Background = Brushes.Transparent; traco.Stroke = b.Foreground; };
            b.Click += (s, e) => acao?.Invoke();
            return b;
        }
    }
}
