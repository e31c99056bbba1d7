/*
 * Draws the level timeline for the materials list and handles grouping and ungrouping of levels,
 * plus the animated LED border around the window. The `_lstNiveis` list is the single source of
 * order: each CheckBox carries its NivelNode in Tag, and every edit is followed by
 * `_SincronizarListaNodes` so `_listaNodes` mirrors that order. Grouping merges adjacent list
 * items into one parent node whose Bounds are kept sorted by ZMin; ungrouping splits a parent back
 * into one node per bound. The diagram reads `Bounds.First()` and `Bounds.Last()`, so it depends
 * on that sort. The LED border runs six glowing dots on looping keyframe animations around the
 * window edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using ComprasDoMeuJeito; 
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.ListaMateriais
{
    public partial class MainWindowLM
    {
        private void _AtualizarDiagramaLegado()
        {
            // Skips drawing while the canvas has no measured height or there is nothing to draw;
            // the Min/Max calls below would throw on an empty list.
            if (_canvasDiagrama == null || _lstNiveis == null || _lstNiveis.Items.Count == 0 || _canvasDiagrama.ActualHeight == 0) return;
            _canvasDiagrama.Children.Clear();

            double w = _canvasDiagrama.ActualWidth;
            double h = _canvasDiagrama.ActualHeight;
            
            // Built in the same order as `_lstNiveis.Items`, so index i in the loop below refers
            // to the same checkbox and node.
            List<NivelNode> todosNodos = _lstNiveis.Items.Cast<CheckBox>().Select(cb => (NivelNode)cb.Tag).ToList();
            // Bound heights are multiplied by 0.3048 (feet to metres); the offsets added later are
            // already in metres.
            double minZ = todosNodos.SelectMany(n => n.Bounds).Min(b => b.ZMin) * 0.3048;
            double maxZ = todosNodos.SelectMany(n => n.Bounds).Max(b => b.ZMax) * 0.3048;

            double minOffset = todosNodos.Min(n => n.OffsetBase);
            double maxOffset = todosNodos.Max(n => n.OffsetTopo);

            // A negative base offset pushes the bottom of the scale down and a positive top offset
            // pushes the top up, so offset boxes stay inside the canvas.
            if (minOffset < 0) minZ += minOffset; // Guarda espaco visual para descida do piso (pe-direito)
            if (maxOffset > 0) maxZ += maxOffset;
            
            double rangeM = maxZ - minZ;
            // Keeps the division in EscalaY finite when every level sits at nearly the same
            // height.
            if (rangeM < 0.1) rangeM = 1.0; // Protecao para pavimento unico

            double margemTopo = 18;
            double margemBase = 18;
            double areaUtil = Math.Max(1, h - margemTopo - margemBase);

            // Maps a height in metres to a canvas Y, with maxZ at the top margin and minZ at the
            // bottom one. Example: h = 236 gives areaUtil = 200; with minZ = 0 and maxZ = 10, z =
            // 5 gives 18 + 0.5 × 200 = 118.
            double EscalaY(double zMetros)
            {
                // Padding absoluto fixo (18px) para garantir 100% de confinamento e integridade visual das pontas
                double y = ((maxZ - zMetros) / rangeM) * areaUtil;
                return margemTopo + y;
            }

            int total = todosNodos.Count;
            for (int i = 0; i < total; i++)
            {
                var checkbox = (CheckBox)_lstNiveis.Items[i];
                var nodo = todosNodos[i];
                
                // The first bound is the lowest one only because grouped Bounds are kept sorted by
                // ZMin.
                double zMinNodo = nodo.Bounds.First().ZMin * 0.3048;
                double yLabel = EscalaY(zMinNodo);
                
                // Desenha o nivel em si (se selecionado desenha a barra colorida full opacidade)
                if (checkbox.IsChecked == true)
                {
                    // The box runs from the lowest bound plus the base offset up to the highest
                    // bound plus the top offset, so grouped levels draw as one tall box.
                    double offBase = nodo.Bounds.First().ZMin * 0.3048 + nodo.OffsetBase;
                    double zMax = nodo.Bounds.Last().ZMax * 0.3048 + nodo.OffsetTopo;
                    
                    double yTopo = EscalaY(zMax);
                    double yBase = EscalaY(offBase);
                    double nodeH = Math.Max(1, yBase - yTopo);

                    // Any nonzero offset switches the box from translucent blue to translucent
                    // orange with an orange border.
                    bool isOffset = nodo.OffsetBase != 0 || nodo.OffsetTopo != 0;
                    
                    Rectangle rNode = new Rectangle {
                        Width = Math.Max(1, w - 40),
                        Height = nodeH,
                        Fill = isOffset ? new SolidColorBrush(Color.FromArgb(60, 255, 165, 0)) : new SolidColorBrush(Color.FromArgb(60, 0, 217, 255)),
                        Stroke = isOffset ? Brushes.Orange : Brushes.DeepSkyBlue,
                        StrokeThickness = 1,
                        StrokeDashArray = new DoubleCollection { 2, 2 }
                    };
                    // The box spans the width minus a 20px margin on each side.
                    Canvas.SetLeft(rNode, 20);
                    Canvas.SetTop(rNode, yTopo);
                    _canvasDiagrama.Children.Add(rNode);
                }
                
                // Sempre desenha o label, com ou sem selecao, para facilitar a identificacao na timeline
                var line = new Line { X1 = 10, X2 = w - 10, Y1 = yLabel, Y2 = yLabel, Stroke = Brushes.LightGray, StrokeThickness = 1 };
                _canvasDiagrama.Children.Add(line);

                // Le z-min do nivel (nao da caixa), sem o offset -- que nao entra no ZMin/ZMax.
                double altNivel = nodo.Bounds.First().ZMin * 0.3048;

                // Uses the pt-BR culture, so 3.5 is shown as "3,50m". Nodes with more than one
                // bound get the grouped suffix.
                var txt = new TextBlock {
                    Text = nodo.Name + (nodo.Bounds.Count > 1 ? " (Agrupado)" : "") + "   " + altNivel.ToString("F2", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + "m",
                    FontSize = 10,
                    Foreground = ArtemisTheme.TextoCorpoBrush,
                    FontWeight = checkbox.IsChecked == true ? FontWeights.Bold : FontWeights.Normal
                };
                Canvas.SetLeft(txt, 15);
                // Places the label 15px above its level line.
                Canvas.SetTop(txt, yLabel - 15);
                _canvasDiagrama.Children.Add(txt);
            }
        }

        /// <summary>
        /// Opens the grouping dialog with the current nodes in list order and applies each returned
        /// group. Then it resyncs the node list and redraws.
        /// </summary>
        private void BtnAgrupar_Click(object sender, RoutedEventArgs e)
        {
            if (_lstNiveis == null) return;
            var todosNodos = new List<NivelNode>();
            foreach(CheckBox cb in _lstNiveis.Items) todosNodos.Add((NivelNode)cb.Tag);

            var win = new Artemis.FrontEnd.CriarCarrinhoFE.AgruparWindow(todosNodos) { Owner = _window };
            // When the window has no WPF owner, the native owner is set to the process main window
            // handle. Any failure here is ignored so the dialog still opens.
            try { var helper = new System.Windows.Interop.WindowInteropHelper(win); if (win.Owner == null && helper.Owner == IntPtr.Zero) helper.Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; } catch { }

            if (win.ShowDialog() == true)
            {
                // Aplica cada grupo escolhido; sem grupos, usa a selecao simples
                var grupos = (win.GruposParaAgrupar != null && win.GruposParaAgrupar.Count > 0)
                    ? win.GruposParaAgrupar.Where(g => g != null && g.Count >= 2).ToList()
                    : new List<List<NivelNode>> { win.NodosSelecionados };

                int aplicados = 0, ignorados = 0;
                foreach (var grupo in grupos)
                {
                    if (_AplicarGrupo(grupo)) aplicados++;
                    else ignorados++;
                }

                _SincronizarListaNodes();
                _AtualizarDiagrama();

                // The user is only told when at least one group was rejected for not being
                // contiguous.
                if (ignorados > 0)
                    MessageBox.Show($"{aplicados} bloco(s) agrupado(s); {ignorados} ignorado(s) por nao estarem lado a lado na lista.",
                        "RaltaTix - Lista de Materiais", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Posicao atual do nivel na lista (int.MaxValue se nao esta mais la)
        private int _IndiceNaLista(NivelNode n)
        {
            // Linear scan compared with ==. The int.MaxValue sentinel lets callers filter out
            // nodes already removed, for example by an earlier group in the same batch.
            for (int i = 0; i < _lstNiveis.Items.Count; i++)
                if ((NivelNode)((CheckBox)_lstNiveis.Items[i]).Tag == n) return i;
            return int.MaxValue;
        }

        // Aplica um grupo de selecoes em posicoes QUAISQUER da torre.
        // Suporta a uniao de grupos manuais com os automaticos ja agrupados:
        // o pai recebe todos os niveis do grupo e os demais sao absorvidos e
        // removidos. Devolve false se o grupo estiver vazio, com < 2 itens
        // ou nao estiver lado a lado na lista.
        private bool _AplicarGrupo(List<NivelNode> selecionados)
        {
            // Nodes no longer in the list are dropped; at least two must remain.
            if (selecionados == null || selecionados.Count < 2) return false;

            var idx = new List<int>();
            foreach (var n in selecionados)
            {
                int i = _IndiceNaLista(n);
                if (i != int.MaxValue) idx.Add(i);
            }
            if (idx.Count < 2) return false;

            // After sorting, the indices must be consecutive. Indices 3, 4, 5 pass, while 3, 5
            // fails because the gap is 2.
            idx.Sort();
            for (int k = 1; k < idx.Count; k++)
                if (idx[k] - idx[k - 1] > 1) return false; // lado a lado

            // The smallest index is where the merged parent goes, taking the place of the topmost
            // absorbed item.
            int insertIdx = idx.First();
            // Orders the group by list position so the joined name and the offsets follow list
            // order, not the order the caller passed in.
            List<NivelNode> ordenados = selecionados.Where(n => _IndiceNaLista(n) != int.MaxValue).OrderBy(_IndiceNaLista).ToList();
            string newName = string.Join(" + ", ordenados.Select(n => n.Name));

            // The top offset comes from the first item in list order and the base offset from the
            // last.
            NivelNode pai = new NivelNode
            {
                Name = newName,
                Bounds = new List<NativeBound>(),
                OffsetTopo = ordenados.First().OffsetTopo,
                OffsetBase = ordenados.Last().OffsetBase
            };

            // Une os Bounds de todos os niveis do grupo e remove os checkboxs absorvidos
            var itemsParaRemover = new List<CheckBox>();
            // Gathers bounds from every member, including members that are already groups, so
            // groups nest into one flat list of bounds.
            foreach (var n in selecionados)
            {
                foreach (CheckBox cb in _lstNiveis.Items)
                {
                    if ((NivelNode)cb.Tag == n)
                    {
                        pai.Bounds.AddRange(((NivelNode)cb.Tag).Bounds);
                        itemsParaRemover.Add(cb);
                    }
                }
            }

            // Items are removed after the scan because removing while iterating `_lstNiveis.Items`
            // would invalidate the enumeration.
            foreach (var cb in itemsParaRemover)
            {
                _lstNiveis.Items.Remove(cb);
            }

            // Ordena dos mais baixos para os mais altos
            pai.Bounds = pai.Bounds.OrderBy(b => b.ZMin).ToList();

            // Inserted at the first absorbed index, which is still valid since all removed items
            // sat at or after it.
            _AddNodeToList(pai, insertIdx);
            return true;
        }

        // Roda os niveis achados automaticamente (que estao lado a lado) como origem de grupos apos "Ler Modelo"
        private void _AgruparAutomatico()
        {
            // Uses the dialog's suggestion logic without showing it. Suggested groups that are not
            // contiguous make `_AplicarGrupo` return false and are skipped silently.
            try
            {
                if (_lstNiveis == null || _lstNiveis.Items.Count < 2) return;
                
                var todosNodos = new List<NivelNode>();
                foreach(CheckBox cb in _lstNiveis.Items) todosNodos.Add((NivelNode)cb.Tag);
                
                var gruposSugeridos = Artemis.FrontEnd.CriarCarrinhoFE.AgruparWindow.CalcularSugestao(todosNodos);
                
                if (gruposSugeridos != null) 
                {
                    foreach (var grupo in gruposSugeridos)
                    {
                        if (grupo == null || grupo.Count < 2) continue;
                        _AplicarGrupo(grupo);
                    }
                    // Only the node list is resynced here; the diagram is not redrawn by this
                    // method.
                    _SincronizarListaNodes();
                }
            }
            catch { }
        }

        /// <summary>
        /// Splits the selected grouped item into one node per bound, back in its place in the list.
        /// </summary>
        private void BtnDesagrupar_Click(object sender, RoutedEventArgs e)
        {
            if (_lstNiveis == null || _lstNiveis.SelectedItem == null) { MessageBox.Show("Selecione (clique sobre o nome) o pavimento agrupado na lista para separa-lo.", "Artemis", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            
            CheckBox cbAgrupado = (CheckBox)_lstNiveis.SelectedItem;
            NivelNode nodo = (NivelNode)cbAgrupado.Tag;
            
            // A node with a single bound has nothing to split, so nothing happens.
            if (nodo.Bounds.Count <= 1) return;
            
            int insertIdx = _lstNiveis.Items.IndexOf(cbAgrupado);
            _lstNiveis.Items.Remove(cbAgrupado);
            
            // Reinsere cada bound original, do mais alto para o mais baixo
            foreach (var b in nodo.Bounds.OrderByDescending(b => b.ZMax))
            {
                // Every split node copies both offsets of the group, so each piece keeps the
                // group's base and top offsets.
                NivelNode nNovo = new NivelNode
                {
                    Name = _NomeNivelSeguro(b),
                    Bounds = new List<NativeBound> { b },
                    OffsetBase = nodo.OffsetBase, // Heranca em cadeia garantida
                    OffsetTopo = nodo.OffsetTopo
                };
                _AddNodeToList(nNovo, insertIdx);
                insertIdx++; // ajusta a posicao de onde o proximo comeca
            }
            
            _SincronizarListaNodes();
            _AtualizarDiagrama();
        }

        /// <summary>
        /// Rebuilds `_listaNodes` from the checkbox Tags in the list's current order. It must run
        /// after any change to `_lstNiveis`.
        /// </summary>
        private void _SincronizarListaNodes()
        {
            if (_lstNiveis == null || _listaNodes == null) return;
            _listaNodes.Clear();
            foreach(CheckBox cb in _lstNiveis.Items) _listaNodes.Add((NivelNode)cb.Tag);
        }

        private void _StartBorderLED()
        {
            if (_ledCanvas == null || _window == null) return;
            // Falls back to the declared size before the window has been laid out.
            double W = _window.ActualWidth > 0 ? _window.ActualWidth : _window.Width;
            double H = _window.ActualHeight > 0 ? _window.ActualHeight : _window.Height;
            if (W < 10 || H < 10) return;

            // Trilho retangular percorrido em velocidade constante, P = 2(W+H):
            // os cantos caem em t = W/P, (W+H)/P e (2W+H)/P.
            double P = 2.0 * (W + H);
            double s1 = W / P;                    // t do 1o canto (horario)
            double s2 = (W + H) / P;              // canto inferior direito
            double s3 = (W + H + W) / P;          // canto inferior esquerdo

            // Six dots, each smaller, softer and dimmer than the one before and starting 0.3s
            // later, form a fading tail behind the leading dot.
            var configs = new[] {
                new { Size = 6.0, Blur = 16.0, Delay = 0.0, Opacity = 1.00 },
                new { Size = 4.5, Blur = 12.0, Delay = 0.3, Opacity = 0.80 },
                new { Size = 3.5, Blur = 10.0, Delay = 0.6, Opacity = 0.60 },
                new { Size = 2.8, Blur = 8.0,  Delay = 0.9, Opacity = 0.42 }, 
                new { Size = 2.2, Blur = 6.0,  Delay = 1.2, Opacity = 0.28 },
                new { Size = 1.8, Blur = 5.0,  Delay = 1.5, Opacity = 0.16 }
            };

            foreach (var cfg in configs)
            {
                var dot = _CreateLedDot(cfg.Size, cfg.Blur);
                _ledCanvas.Children.Add(dot);
                // All dots share a 9s lap; half the size is the offset that centres each dot on
                // the window edge.
                _AnimateLedDot(dot, W, H, s1, s2, s3, 9.0, cfg.Size / 2.0, cfg.Delay, cfg.Opacity);
            }
        }

        /// <summary>
        /// The dot is a white centre fading through cyan to a transparent rim. A zero-depth drop
        /// shadow in the same cyan makes it glow evenly on all sides.
        /// </summary>
        private static Ellipse _CreateLedDot(double size, double blur)
        {
            var grad = new RadialGradientBrush();
            grad.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            grad.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#00D9FF"), 0.4));
            grad.GradientStops.Add(new GradientStop(Colors.Transparent, 1.0));
            var ell = new Ellipse { Width = size, Height = size, Fill = grad };
            ell.Effect = new DropShadowEffect
            {
                Color = (Color)ColorConverter.ConvertFromString("#00D9FF"),
                ShadowDepth = 0, BlurRadius = blur, Opacity = 1.0
            };
            return ell;
        }

        // Animacao forever em Left/Top/Opacity; beginSec atrasa o inicio
        // de cada LED para formar a cauda atras do primeiro
        private static void _AnimateLedDot(Ellipse dot,
            double W, double H,
            double t1, double t2, double t3, double dur, double half,
            double beginSec, double fullOpacity)
        {
            var begin = TimeSpan.FromSeconds(beginSec);
            var d = TimeSpan.FromSeconds(dur);

            // Left goes from the left edge to the right edge by t1, holds until t2, goes back by
            // t3, then holds. Together with Top this traces the edges clockwise from the top-left
            // corner.
            var aLeft = new DoubleAnimationUsingKeyFrames { Duration = d, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(0.0)));
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(W - half, KeyTime.FromPercent(t1)));
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(W - half, KeyTime.FromPercent(t2)));
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(t3)));
            aLeft.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.LeftProperty, aLeft);

            // Top stays on the top edge until t1, moves down by t2, holds along the bottom until
            // t3, then returns up the left side.
            var aTop = new DoubleAnimationUsingKeyFrames { Duration = d, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(0.0)));
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(t1)));
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(H - half, KeyTime.FromPercent(t2)));
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(H - half, KeyTime.FromPercent(t3)));
            aTop.KeyFrames.Add(new LinearDoubleKeyFrame(-half, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(Canvas.TopProperty, aTop);

            // Invisivel no primeiro trecho; acende logo apos o primeiro canto
            // e apaga no final do ciclo
            double a = t1 + 0.03;
            double b = 0.97;
            var aOp = new DoubleAnimationUsingKeyFrames { Duration = d, RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            aOp.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromPercent(0.0)));
            aOp.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromPercent(t1)));
            aOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(a)));
            aOp.KeyFrames.Add(new LinearDoubleKeyFrame(fullOpacity, KeyTime.FromPercent(b)));
            aOp.KeyFrames.Add(new LinearDoubleKeyFrame(0.0, KeyTime.FromPercent(1.0)));
            dot.BeginAnimation(UIElement.OpacityProperty, aOp);
        }
    }
}
