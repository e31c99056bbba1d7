/*
 * Shows a spinning arc (loading) and the "Prévia indisponível" text over an image that Envolver
 * has already wrapped in its own Grid. With a FioDoCirculo, the arc is built on that thread's
 * dispatcher as the root of a VisualTarget, and a _Hospede places the matching HostVisual in the
 * window's tree; without one, the arc is a normal child of the grid. Pronto and FalhaNoFio report
 * how that asynchronous build ended, and CairParaArvore drops the thread and rebuilds the arc in
 * the tree. Mostrar hides the error and MostrarErro hides the circle, so the two share the grid
 * without overlapping.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Artemis.FrontEnd.Familias
{
    /// <summary>
    /// O círculo de carregando e o erro "Prévia indisponível" sobre a imagem de um slot. Com o fio
    /// (FioDoCirculo) o círculo gira na thread dele, dentro de um HostVisual; sem ele, na árvore da janela.
    /// </summary>
    internal sealed class IndicadorPrevia
    {
        /// <summary>
        /// The grid returned by Envolver; it holds the image first, then the circle and the error
        /// text on top of it.
        /// </summary>
        private readonly Grid _grade;
        /// <summary>
        /// Null means tree mode; CairParaArvore sets it to null for good.
        /// </summary>
        private FioDoCirculo _fio;
        /// <summary>
        /// Either a _Hospede (thread mode) or a plain arc; created on the first Mostrar and reused
        /// after that.
        /// </summary>
        private FrameworkElement _circulo;
        private TextBlock _erro;
        /// <summary>
        /// Both are written on the circle thread and read on the window thread, hence volatile.
        /// </summary>
        private volatile bool _pronto;
        private volatile string _falhaNoFio;

        /// <summary>Quadros renderizados desde que o círculo do fio ficou pronto (o motor conta).</summary>
        internal int QuadrosDesdePronto;

        /// <summary>
        /// Adds nothing to the grid; the circle and the error appear only on the first Mostrar or
        /// MostrarErro.
        /// </summary>
        internal IndicadorPrevia(Grid grade, FioDoCirculo fio)
        {
            _grade = grade;
            _fio = fio;
        }

        internal bool NoFio { get { return _fio != null; } }
        /// <summary>
        /// True at once in tree mode; in thread mode, only after the thread has set the arc as the
        /// VisualTarget root.
        /// </summary>
        internal bool Pronto { get { return !NoFio || _pronto; } }
        internal string FalhaNoFio { get { return _falhaNoFio; } }
        /// <summary>
        /// IsVisible also accounts for the grid's ancestors, so a hidden tab counts as not visible.
        /// </summary>
        internal bool Visivel { get { return _circulo != null && _circulo.Visibility == Visibility.Visible && _grade.IsVisible; } }
        internal string Modo { get { return NoFio ? "no fio" : "na arvore"; } }

        /// <summary>Põe a imagem dentro de uma grade, no lugar dela no pai; nulo (com o motivo) se o pai não deixa.</summary>
        internal static Grid Envolver(Image img, out string porque)
        {
            porque = null;
            if (img == null) { porque = "sem imagem"; return null; }
            DependencyObject pai = img.Parent;
            var grade = new Grid
            {
                Width = img.Width, Height = img.Height, Margin = img.Margin,
                HorizontalAlignment = img.HorizontalAlignment, VerticalAlignment = img.VerticalAlignment
            };
            // In a Panel, the grid takes the image's index and its attached Grid/Dock values, so
            // it fills the same slot. Example: an image at index 2 with Grid.Row 1 leaves a grid
            // at index 2 with Grid.Row 1.
            if (pai is Panel painel)
            {
                int i = painel.Children.IndexOf(img);
                // Removing the image first detaches it from its old parent, so it can be added to
                // the grid below.
                painel.Children.RemoveAt(i);
                foreach (DependencyProperty p in new[] { Grid.RowProperty, Grid.ColumnProperty, Grid.RowSpanProperty, Grid.ColumnSpanProperty, DockPanel.DockProperty })
                    grade.SetValue(p, img.GetValue(p));
                painel.Children.Insert(i, grade);
            }
            else if (pai is Decorator dec) { dec.Child = null; dec.Child = grade; }
            else if (pai is ContentControl cc) { cc.Content = null; cc.Content = grade; }
            else { porque = pai == null ? "imagem fora da arvore" : "pai " + pai.GetType().Name; return null; }
            // The margin has moved to the grid; keeping it on the image as well would apply it
            // twice.
            img.Margin = new Thickness(0);
            grade.Children.Add(img);
            return grade;
        }

        // Um arco que gira sem parar; criado na thread que vai mostrá-lo.
        private static FrameworkElement _Arco()
        {
            // The centre (14,14) is the middle of the 28×28 box, so the arc turns in place.
            var rot = new RotateTransform(0, 14, 14);
            var arco = new Path
            {
                Width = 28, Height = 28, Stroke = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6)), StrokeThickness = 3,
                Data = Geometry.Parse("M14,2 A12,12 0 1 1 2,14"), RenderTransform = rot,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            // One full turn every 900 ms, repeating with no end.
            rot.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(900)) { RepeatBehavior = RepeatBehavior.Forever });
            return arco;
        }

        // O HostVisual entra na árvore por este elemento.
        private sealed class _Hospede : FrameworkElement
        {
            private readonly HostVisual _hv;
            /// <summary>
            /// AddVisualChild and the two overrides below are what let WPF render this single
            /// HostVisual child.
            /// </summary>
            internal _Hospede(HostVisual hv) { _hv = hv; AddVisualChild(hv); }
            protected override int VisualChildrenCount { get { return 1; } }
            protected override Visual GetVisualChild(int index) { return _hv; }
        }

        internal void Mostrar()
        {
            EsconderErro();
            if (_circulo == null) _circulo = NoFio ? _CriarNoFio() : _Arco();
            // The check lets Mostrar run again after Esconder without adding the circle twice.
            if (!_grade.Children.Contains(_circulo)) _grade.Children.Add(_circulo);
            _circulo.Visibility = Visibility.Visible;
        }

        private FrameworkElement _CriarNoFio()
        {
            var hv = new HostVisual();
            // Asynchronous: the element is returned before the arc exists, and Pronto turns true
            // later. Measure and Arrange are needed because a VisualTarget root has no parent
            // layout to size it. On an exception, _pronto stays false and the message is exposed
            // through FalhaNoFio.
            _fio.Dispatcher.BeginInvoke((Action)delegate
            {
                try
                {
                    var alvo = new VisualTarget(hv);
                    FrameworkElement arco = _Arco();
                    arco.Measure(new Size(28, 28));
                    arco.Arrange(new Rect(0, 0, 28, 28));
                    alvo.RootVisual = arco;
                    _pronto = true;
                }
                catch (Exception ex) { _falhaNoFio = ex.GetType().Name + ": " + ex.Message; }
            });
            return new _Hospede(hv) { Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>O círculo do fio falhou: passa a girar na árvore.</summary>
        internal void CairParaArvore()
        {
            // Visibility is read before the removal, so the tree arc reappears only if the old
            // circle was showing.
            bool via = Visivel;
            if (_circulo != null) _grade.Children.Remove(_circulo);
            _circulo = null;
            // With _fio null, NoFio is false and Pronto is true, so the next Mostrar builds _Arco
            // on the window thread.
            _fio = null;
            _falhaNoFio = null;
            if (via) Mostrar();
        }

        internal void Esconder()
        {
            if (_circulo != null) _circulo.Visibility = Visibility.Collapsed;
        }

        internal void MostrarErro()
        {
            // The error text replaces the circle; the two are never shown together through these
            // methods.
            Esconder();
            if (_erro == null)
            {
                _erro = new TextBlock
                {
                    Text = "Prévia indisponível", Foreground = Brushes.Gray, FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                _grade.Children.Add(_erro);
            }
            _erro.Visibility = Visibility.Visible;
        }

        internal void EsconderErro()
        {
            if (_erro != null) _erro.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only the overlays are removed; the grid and the image stay. A later Mostrar or
        /// MostrarErro builds the overlays again.
        /// </summary>
        internal void Remover()
        {
            if (_circulo != null) _grade.Children.Remove(_circulo);
            if (_erro != null) _grade.Children.Remove(_erro);
            _circulo = null;
            _erro = null;
        }
    }
}
