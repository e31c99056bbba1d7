using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.FrontEnd.Shared;

namespace CriarVistas
{
    // ============================================================================
    //  EditorLimitesVista  --  o editor de limites (recorte da planta/corte, caixa da 3D)
    // ============================================================================
    //
    //   Entrar(motor): tira a foto do contexto e mostra; cada limite tem o seu campo (em metros,
    //   como GeometriaEditor exibe) e, com posição medida, uma alça que se arrasta na foto.
    //   Aplicar grava pelo motor e relê; Concluir aplica o que ficou pendente e sai; Cancelar sai.
    //   A geometria (arraste, encaixe, campos) é a do GeometriaEditor.
    public class EditorLimitesVista
    {
        /// <summary>Diagnóstico do editor; null = sem log.</summary>
        public static Action<string> Log;
        /// <summary>
        /// Called by Aplicar with the exception when the motor throws.
        /// </summary>
        public static Action<string, Exception> LogErro;
        /// <summary>Motor de fora do Revit (bancada); sem documento, a página usa este.</summary>
        public static Func<IMotorEditor> MotorParaRig;

        /// <summary>Gravou: as vistas afetadas.</summary>
        public event Action<IList<long>> Aplicou;
        /// <summary>Saiu do editor: se alguma gravação valeu e as vistas afetadas.</summary>
        public event Action<bool, IList<long>> Saiu;

        public FrameworkElement Raiz { get; }

        private readonly bool _compacto;
        private readonly Grid _foto = new Grid();
        private readonly Image _img = new Image { Stretch = Stretch.None };
        private readonly Canvas _alcas = new Canvas();
        private readonly StackPanel _campos = new StackPanel();
        private readonly TextBlock _aviso = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        private IMotorEditor _motor;
        private ModoEditor _modo;
        private FotoEditor _fotoAtual;
        /// <summary>
        /// Goes up before every photo and is passed to the motor with it.
        /// </summary>
        private int _versao;
        private bool _alterou;
        /// <summary>
        /// Keyed by LimiteEditavel.Chave, and the latest value per key wins. It is cleared only
        /// after a successful apply or a new Entrar.
        /// </summary>
        private readonly Dictionary<string, double> _pendentes = new Dictionary<string, double>();

        public EditorLimitesVista(bool compacto)
        {
            _compacto = compacto;
            _foto.Children.Add(_img);
            _foto.Children.Add(_alcas);
            var raiz = new DockPanel { LastChildFill = true };
            // Compact mode has only Aplicar. Leaving the editor there is up to the host.
            var lado = new StackPanel { Width = compacto ? 170 : 220, Margin = new Thickness(10, 0, 0, 0) };
            lado.Children.Add(_campos);
            lado.Children.Add(_aviso);
            var aplicar = new Button { Content = "Aplicar", Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(8, 3, 8, 3) };
            aplicar.Click += (s, e) => _Aplicar();
            lado.Children.Add(aplicar);
            if (!compacto)
            {
                var concluir = new Button { Content = "Concluir", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 3, 8, 3) };
                concluir.Click += (s, e) => Concluir();
                lado.Children.Add(concluir);
                var cancelar = new Button { Content = "Cancelar", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(8, 3, 8, 3) };
                cancelar.Click += (s, e) => _Sair();
                lado.Children.Add(cancelar);
            }
            DockPanel.SetDock(lado, Dock.Right);
            raiz.Children.Add(lado);
            // The Viewbox scales the photo and the handle canvas together, so canvas coordinates
            // stay in photo pixels.
            raiz.Children.Add(new Viewbox { Child = _foto, Stretch = Stretch.Uniform });
            Raiz = raiz;
        }

        public void Entrar(IMotorEditor motor)
        {
            // Throws on a null motor or one with no modes. It always starts in the first mode with
            // nothing pending and no change recorded.
            _motor = motor ?? throw new ArgumentNullException(nameof(motor));
            if (motor.Modos == null || motor.Modos.Count == 0) throw new InvalidOperationException("a vista nao tem editor");
            _modo = motor.Modos[0];
            _alterou = false;
            _pendentes.Clear();
            _Fotografar();
        }

        /// <summary>Aplica o que está pendente e sai; uma recusa do Revit mantém o editor aberto.</summary>
        public void Concluir()
        {
            if (_motor == null) return;
            // If pending changes fail to apply, the editor stays open showing the error. With
            // nothing pending, it exits directly.
            if (_pendentes.Count > 0 && !_Aplicar()) return;
            _Sair();
        }

        private void _Sair()
        {
            // The affected views are read before _motor is cleared. Afterwards Concluir and
            // _Aplicar do nothing until the next Entrar.
            IList<long> afetadas = _motor != null ? _motor.VistasAfetadas : new List<long>();
            // Saiu reports true if any apply succeeded in this session, even when the user then
            // cancels.
            bool alterou = _alterou;
            _motor = null;
            Saiu?.Invoke(alterou, afetadas);
        }

        private void _Fotografar()
        {
            _versao++;
            string motivo;
            _fotoAtual = _motor.Fotografar(_modo, _versao, out motivo);
            Log?.Invoke("[editor] foto v" + _versao + " de \"" + _motor.NomeVista + "\": " + (_fotoAtual?.Imagem != null ? "ok" : motivo));
            // With no image in the photo, only a MotorEditorRevit offers a fallback image.
            // Otherwise the image is cleared.
            _img.Source = _fotoAtual?.Imagem ?? (_motor as MotorEditorRevit)?.ImagemReserva;
            // With no photo the warning shows the motor's reason, otherwise the photo's chip.
            _aviso.Text = _fotoAtual == null ? motivo : (_fotoAtual.Chip ?? "");
            _aviso.Foreground = ArtemisTheme.TextoCorpoBrush;
            _MontarCampos();
            _MontarAlcas();
        }

        /// <summary>
        /// Without a photo this is a new empty list on every read.
        /// </summary>
        private List<LimiteEditavel> _Limites => _fotoAtual?.Limites ?? new List<LimiteEditavel>();

        private void _MontarCampos()
        {
            _campos.Children.Clear();
            foreach (LimiteEditavel l in _Limites.Where(x => x != null))
            {
                LimiteEditavel lim = l;
                _campos.Children.Add(new TextBlock { Text = lim.Rotulo, FontSize = 11, Foreground = ArtemisTheme.TextoCorpoBrush, Margin = new Thickness(0, 6, 0, 2) });
                var txt = new TextBox { Text = GeometriaEditor.Exibir(lim, lim.Valor), IsEnabled = lim.Editavel, ToolTip = lim.Bloqueio, Tag = lim };
                // Both focus loss and Enter read the field. The second read after Enter finds no
                // change and adds nothing.
                txt.LostFocus += (s, e) => _LerCampo(txt, lim);
                txt.KeyDown += (s, e) => { if (e.Key == Key.Enter) _LerCampo(txt, lim); };
                _campos.Children.Add(txt);
            }
        }

        private void _LerCampo(TextBox txt, LimiteEditavel l)
        {
            double pes;
            // Unreadable text puts back the current value and leaves nothing pending.
            if (!GeometriaEditor.LerCampo(txt.Text, l, out pes)) { txt.Text = GeometriaEditor.Exibir(l, l.Valor); return; }
            _Mudar(l, pes, false);
        }

        // Novo valor (encaixado nas margens e no limite oposto) vira pendente.
        private void _Mudar(LimiteEditavel l, double pes, bool respeitarContexto)
        {
            // Typed values clamp with respeitarContexto false, while dragged ones use true.
            double v = GeometriaEditor.ClampDoLimite(l, _Limites, pes, respeitarContexto);
            // If clamping leaves the value unchanged, the field is rewritten to show the current
            // value and nothing becomes pending.
            if (!GeometriaEditor.Mudou(l.Valor, v)) { _AtualizarCampo(l); return; }
            l.Valor = v;
            _pendentes[l.Chave] = v;
            _AtualizarCampo(l);
            _MontarAlcas();
        }

        private void _AtualizarCampo(LimiteEditavel l)
        {
            foreach (TextBox t in _campos.Children.OfType<TextBox>())
                if (t.Tag == l && !t.IsKeyboardFocusWithin) t.Text = GeometriaEditor.Exibir(l, l.Valor);
        }

        // Alças só com foto cuja posição foi medida (ou pela premissa) e fora da 3D.
        private void _MontarAlcas()
        {
            _alcas.Children.Clear();
            var f = _fotoAtual;
            // No handles for the 3D box, for a photo without an image, or when TemAlcas is false.
            if (f == null || !f.TemAlcas || f.Modo == ModoEditor.Caixa3D || f.Imagem == null) return;
            // The canvas takes the photo's pixel size so handle positions line up with the image.
            _alcas.Width = f.Imagem.PixelWidth; _alcas.Height = f.Imagem.PixelHeight;
            RetanguloModelo r;
            if (GeometriaEditor.Retangulo(_Limites, out r))
                _alcas.Children.Add(_Linha(f.Mapa.Px(r.UEsq), f.Mapa.Py(r.VTopo), f.Mapa.Px(r.UDir), f.Mapa.Py(r.VBase)));
            foreach (LimiteEditavel l in _Limites.Where(x => x != null && x.Editavel))
            {
                Point p;
                if (!GeometriaEditor.AlcaEmPx(l, f.Mapa, _Limites, out p)) continue;
                _alcas.Children.Add(_Alca(l, p));
            }
        }

        private static Rectangle _Linha(double x0, double y0, double x1, double y1)
        {
            var r = new Rectangle
            {
                Width = Math.Abs(x1 - x0), Height = Math.Abs(y1 - y0), Stroke = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE)),
                StrokeThickness = 3, IsHitTestVisible = false
            };
            Canvas.SetLeft(r, Math.Min(x0, x1));
            Canvas.SetTop(r, Math.Min(y0, y1));
            return r;
        }

        private Ellipse _Alca(LimiteEditavel l, Point p)
        {
            const double D = 22;
            var e = new Ellipse { Width = D, Height = D, Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromRgb(0x14, 0x64, 0xBE)), StrokeThickness = 3, Cursor = Cursors.SizeAll, ToolTip = l.Rotulo };
            Canvas.SetLeft(e, p.X - D / 2);
            Canvas.SetTop(e, p.Y - D / 2);
            Point inicio = default(Point);
            double valorInicio = 0;
            // The start point and value are kept so each move works from the total displacement
            // since the press. Rounding therefore does not build up over many moves.
            e.MouseLeftButtonDown += (s, a) => { inicio = a.GetPosition(_alcas); valorInicio = l.Valor; e.CaptureMouse(); a.Handled = true; };
            e.MouseMove += (s, a) =>
            {
                if (!e.IsMouseCaptured) return;
                // Coordenadas do Canvas = pixels da foto (o Viewbox escala os dois juntos).
                Point agora = a.GetPosition(_alcas);
                // The scale is 1.0 because canvas coordinates are already photo pixels.
                double v = GeometriaEditor.ValorDoArraste(l, _fotoAtual.Mapa, 1.0, agora.X - inicio.X, agora.Y - inicio.Y, valorInicio);
                double novo = GeometriaEditor.ClampDoLimite(l, _Limites, v, true);
                l.Valor = novo;
                _pendentes[l.Chave] = novo;
                _AtualizarCampo(l);
                Point q;
                // During the drag only this handle moves. The frame and the other handles are
                // rebuilt on release.
                if (GeometriaEditor.AlcaEmPx(l, _fotoAtual.Mapa, _Limites, out q)) { Canvas.SetLeft(e, q.X - D / 2); Canvas.SetTop(e, q.Y - D / 2); }
            };
            e.MouseLeftButtonUp += (s, a) => { if (e.IsMouseCaptured) { e.ReleaseMouseCapture(); _MontarAlcas(); } };
            return e;
        }

        // Grava os pendentes; com sucesso, relê, avisa e refotografa quando a janela pede.
        private bool _Aplicar()
        {
            // Nothing to apply counts as success, so Concluir can exit.
            if (_motor == null || _pendentes.Count == 0) return true;
            IDictionary<string, double> relidos;
            string erro;
            // The motor gets a copy of the pending values.
            try { erro = _motor.Aplicar(_modo, new Dictionary<string, double>(_pendentes), "RaltaTix — Ajustar limites", out relidos); }
            catch (Exception ex) { LogErro?.Invoke("[editor] aplicar", ex); erro = ex.Message; relidos = null; }
            if (erro != null)
            {
                _aviso.Text = "Não aplicado: " + erro;
                _aviso.Foreground = Brushes.IndianRed;
                return false;
            }
            string porque;
            // PrecisaRefoto is asked before the re-read values overwrite the limits.
            bool refoto = GeometriaEditor.PrecisaRefoto(_Limites, out porque);
            _pendentes.Clear();
            foreach (LimiteEditavel l in _Limites)
                if (l != null && relidos != null && relidos.TryGetValue(l.Chave, out double lido)) { l.Valor = lido; _AtualizarCampo(l); }
            _alterou = true;
            if (_motor is IMotorEditorCache cache) cache.Invalidar();
            Aplicou?.Invoke(_motor.VistasAfetadas);
            // The 3D box is always photographed again, since it has no handles to redraw.
            if (refoto || _modo == ModoEditor.Caixa3D) _Fotografar(); else _MontarAlcas();
            return true;
        }
    }
}
