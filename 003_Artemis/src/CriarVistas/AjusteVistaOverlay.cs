using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Artemis.FrontEnd.Shared;
using WpfBrushes = System.Windows.Media.Brushes;
using Document = Autodesk.Revit.DB.Document;
using View = Autodesk.Revit.DB.View;
using ViewSection = Autodesk.Revit.DB.ViewSection;
using View3D = Autodesk.Revit.DB.View3D;
using Transaction = Autodesk.Revit.DB.Transaction;
using ElementTransformUtils = Autodesk.Revit.DB.ElementTransformUtils;

namespace CriarVistas;

// ================================================================ overlay de ajuste da vista

/// <summary>
/// Alça(s) arrastável(is) SOBRE a vista amplificada, desenhadas em tela em cima dos limites de corte
/// (ou da Caixa 3D) — arrastar move aquele plano e, ao soltar, o valor é aplicado à vista
/// (CropBox / SectionBox). <see cref="DefinirParaRig"/> aceita alças já montadas, sem vista Revit.
/// </summary>
public sealed class AjusteVistaOverlay
{
    //================================ estado

    private readonly Image _img;
    public Grid Raiz { get; private set; }
    private readonly Canvas  _canvas;
    private readonly Border  _rotuloArraste;
    private readonly TextBlock _txtArraste;
    private Document? _doc;
    private View?     _vista;
    private Action?   _aposAplicar;
    private List<AlcaAjuste> _alcas  = new();
    /// <summary>Alças PRECOMPUTADAS trazidas de fora — quando presentes, substituem o cálculo sobre a
    /// view Revit na hora de desenhar.</summary>
    private List<AlcaAjuste>? _alcasRig;
    private bool      _arrastando;

    private static Color AZUL
        => Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioBrush is SolidColorBrush s ? s.Color
           : (Color)ColorConverter.ConvertFromString(Artemis.FrontEnd.Shared.ArtemisTheme.BotaoPrimarioHex);

    /// <summary>Envolve a imagem do overlay numa grade-irmã com um Canvas transparente em cima.</summary>
    public AjusteVistaOverlay(Image img)
    {
        _img = img;
        // The image margin moves to the new grid and the image is stretched, so the canvas laid
        // over it covers exactly the image area.
        var margem = img.Margin;
        img.Margin = new Thickness(0);
        var raiz = new Grid
        {
            Margin = margem,
            HorizontalAlignment = img.HorizontalAlignment,
            VerticalAlignment   = img.VerticalAlignment,
        };
        Raiz = raiz;
        img.HorizontalAlignment = HorizontalAlignment.Stretch;
        img.VerticalAlignment   = VerticalAlignment.Stretch;
        raiz.Children.Add(img);

        var canvas = new Canvas
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Stretch,
            Background = WpfBrushes.Transparent,   // exige Background para receber o mouse
            // As alças nascem invisíveis.
            Opacity = 0,
            IsHitTestVisible = false,
        };
        _canvas = canvas;
        raiz.Children.Add(_canvas);

        _txtArraste = new TextBlock
        {
            Foreground = WpfBrushes.White, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
        };
        var rotulo = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(13, 27, 62)),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 4),
            Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            Child = _txtArraste,
        };
        _rotuloArraste = rotulo;

        // Mouse sobre a área da imagem mostra as alças; ao sair (sem arraste em curso) elas somem.
        raiz.MouseEnter += (_, __) => _Mostrar(true);
        // During a drag the mouse is captured and may leave the area; hiding the canvas then would
        // fade out the handle being dragged.
        raiz.MouseLeave += (_, __) => { if (!_arrastando) _Mostrar(false); };

        // Reposiciona quando a imagem muda de tamanho.
        img.SizeChanged += (_, __) => _Reposicionar();
    }

    /// <summary>Aponta o overlay para uma vista específica (a que está sendo amplificada).</summary>
    public void Definir(Document doc, View vista, Action? aposAplicar)
    {
        _doc = doc; _vista = vista; _aposAplicar = aposAplicar;
        _alcasRig = null;
        // Only sections and 3D views accept dragging; for other views the canvas still fades in
        // but lets clicks fall through to the image.
        _canvas.IsHitTestVisible = vista is ViewSection or View3D;
        _Reposicionar();
        // O layout da imagem recém-colocada pode ainda não estar resolvido quando o overlay é
        // definido — uma re-passada no despacho do WPF acerta o tamanho real.
        Raiz.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                                    new Action(_Reposicionar));
    }

    /// <summary>
    /// Aponta o overlay para alças já montadas, sem Revit (doc/vista null) — só o desenho e o arraste
    /// em tela ficam ativos.
    /// </summary>
    internal void DefinirParaRig(List<AlcaAjuste> alcas)
    {
        _doc = null; _vista = null; _aposAplicar = null;
        _alcasRig = alcas ?? new List<AlcaAjuste>();
        _canvas.IsHitTestVisible = true;
        _Reposicionar();
        _Mostrar(true);
    }

    //================================ visual

    private void _Mostrar(bool sim)
    {
        // Passar o mouse leva a opacidade a 1 suavemente (160ms); sair leva a 0 também suavemente.
        var alvo = sim ? 1.0 : 0.0;
        _canvas.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(alvo, TimeSpan.FromMilliseconds(160)));
    }

    /// <summary>Monta as alças sobre o Canvas, no tamanho atual da imagem.</summary>
    private void _Reposicionar()
    {
        _canvas.Children.Clear();
        _alcas = new List<AlcaAjuste>();

        double cw = _img.ActualWidth;
        double ch = _img.ActualHeight;
        // Sem vista + sem rig, ou imagem ainda pequena demais, não há alça possível.
        if ((_vista is null && _alcasRig is null) || cw < 40 || ch < 40) return;

        // Canvas no tamanho da imagem.
        _canvas.Width = cw;
        _canvas.Height = ch;

        // Alças precomputadas (sem view Revit) ou calculadas a partir da vista; o desenho de baixo é
        // o MESMO para os dois casos.
        if (_alcasRig is not null)
        {
            _alcas = _alcasRig;
        }
        else
        try
        {
            // Only an active crop box or an active section box produces handles; any other view
            // leaves the list empty and just the dashed guide is drawn.
            if (_vista is ViewSection vs && vs.CropBoxActive)
                _alcas = AjusteVista.AlcasCorte(vs.CropBox, vs.ViewDirection, cw, ch);
            else if (_vista is View3D v3 && v3.IsSectionBoxActive)
            {
                var o = v3.GetOrientation();
                _alcas = AjusteVista.AlcasCaixa3D(v3.GetSectionBox(), o.ForwardDirection, o.UpDirection, cw, ch);
            }
        }
        catch (Exception ex) { DiagVistas.Erro("AjusteVistaOverlay._Reposicionar", ex); return; }

        // Guia pontilhada do perímetro completo.
        var guia = new System.Windows.Shapes.Rectangle
        {
            Width = cw, Height = ch,
            Stroke = new SolidColorBrush(Color.FromArgb(102, AZUL.R, AZUL.G, AZUL.B)),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            IsHitTestVisible = false,
        };
        _canvas.Children.Add(guia);

        foreach (var alca in _alcas)
            _canvas.Children.Add(_Alca(alca));

        // The floating label is re-added last on every rebuild because Clear removes it, and being
        // last keeps it above the handles.
        _canvas.Children.Add(_rotuloArraste);
    }

    /// <summary>
    /// Cursor que anuncia, antes do clique, o sentido em que a alça se arrasta.
    /// </summary>
    private Cursor _CursorDe(AlcaAjuste a)
    {
        // A alça "Linha" mostra as quatro setas (SizeAll).
        if (a.Rotulo == "Linha") return Cursors.SizeAll;
        // Above 0.92 the axis is close enough to horizontal or vertical to get a straight resize
        // cursor.
        if (Math.Abs(a.DirX) > 0.92) return Cursors.SizeWE;
        if (Math.Abs(a.DirY) > 0.92) return Cursors.SizeNS;
        // O resto é diagonal.
        return a.DirX * a.DirY > 0 ? Cursors.SizeNWSE : Cursors.SizeNESW;
    }

    private FrameworkElement _Alca(AlcaAjuste a)
    {
        const double T = 26;   // área sensível (px)

        var raiz = new Grid
        {
            Width = T, Height = T,
            // Grade quase transparente ocupa a área SENSÍVEL inteira (não só o pontinho).
            Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0)),
            Cursor = _CursorDe(a),
            ToolTip = a.Rotulo + " — " + a.Dica + ". Clique e arraste.",
            // Alça oculta fica translúcida, mas continua operável.
            Opacity = a.Oculta ? 0.45 : 1,
        };
        var ponto = new System.Windows.Shapes.Ellipse
        {
            Width = 13, Height = 13,
            Fill = new SolidColorBrush(Color.FromArgb(184, AZUL.R, AZUL.G, AZUL.B)),  // #B8 por cima da vista
            Stroke = WpfBrushes.White,
            StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 5, ShadowDepth = 1, Opacity = 0.25 },
        };
        raiz.Children.Add(ponto);

        // Símbolo por dentro da bolinha: "+" na alça de Linha, seta na de Profundidade.
        if (a.Rotulo == "Linha" || a.Rotulo == "Profundidade")
        {
            var sinal = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(a.Rotulo == "Linha" ? "M 4,1.5 L 4,6.5 M 1.5,4 L 6.5,4" : "M 2,1.5 L 4.5,4 L 2,6.5"),
                Stroke = WpfBrushes.White,
                StrokeThickness = 1.3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.None,
                Width = 8, Height = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            raiz.Children.Add(sinal);
        }

        // Hover → bolinha cresce (13 → 16) para evidenciar a área operável.
        raiz.MouseEnter += (_, __) => { ponto.Width = ponto.Height = 16; };
        raiz.MouseLeave += (_, __) => { if (!_arrastando) ponto.Width = ponto.Height = 13; };

        // The square is centred on the handle point but clamped inside the canvas, so handles on
        // the edges stay fully grabbable.
        Canvas.SetLeft(raiz, Math.Max(0, Math.Min(_canvas.Width - T, a.Px - T / 2)));
        Canvas.SetTop(raiz, Math.Max(0, Math.Min(_canvas.Height - T, a.Py - T / 2)));

        Point inicio = default;
        double left0 = 0, top0 = 0;
        double pes = 0;

        raiz.MouseLeftButtonDown += (s, e) =>
        {
            // Handled stops the click from reaching the image or the grid underneath while the
            // drag starts.
            e.Handled = true;
            inicio = e.GetPosition(_canvas);
            left0 = Canvas.GetLeft(raiz);
            top0 = Canvas.GetTop(raiz);
            pes = 0;
            _arrastando = true;
            raiz.CaptureMouse();
            _txtArraste.Text = a.Rotulo + "  " + AjusteVista.Metros(0, comSinal: true);
            _rotuloArraste.Visibility = Visibility.Visible;
            _PosicionarRotulo(left0 + T / 2, top0);
        };

        raiz.MouseMove += (s, e) =>
        {
            // Capture can be lost without a button-up (for example when focus changes); moves are
            // ignored from then on.
            if (!_arrastando || !raiz.IsMouseCaptured) return;
            var p = e.GetPosition(_canvas);
            double dx = p.X - inicio.X, dy = p.Y - inicio.Y;
            // The footage comes from the handle itself, not from the on-screen offset, so the
            // label and the applied value follow the same conversion.
            pes = a.PesDoArraste(dx, dy);
            // Projects the mouse delta onto the handle's unit axis, so the handle only slides
            // along its own direction; e.g. DirX=1, DirY=0 with dx=30, dy=12 gives t=30 and the
            // vertical part is dropped.
            double t = dx * a.DirX + dy * a.DirY;      // desloca ao longo do eixo da alça
            Canvas.SetLeft(raiz, left0 + t * a.DirX);
            Canvas.SetTop(raiz, top0 + t * a.DirY);
            _txtArraste.Text = a.Rotulo + "  " + AjusteVista.Metros(pes, comSinal: true)
                               + (a.Rotulo == "Linha" ? (pes >= 0 ? "  (para dentro)" : "  (para fora)") : "");
            _PosicionarRotulo(Canvas.GetLeft(raiz) + T / 2, Canvas.GetTop(raiz));
        };

        raiz.MouseLeftButtonUp += (s, e) =>
        {
            // A button-up with no drag in progress, such as one after capture was lost, is
            // ignored.
            if (!_arrastando) return;
            e.Handled = true;
            _arrastando = false;
            raiz.ReleaseMouseCapture();
            _rotuloArraste.Visibility = Visibility.Collapsed;
            ponto.Width = ponto.Height = 13;
            // Arrasto < 1 cm (em pés) = clique sem querer: volta.
            if (Math.Abs(pes) < 0.03280839895013123)
            { _Reposicionar(); return; }
            _Aplicar(a, pes);
        };

        return raiz;
    }

    /// <summary>Posiciona o rótulo flutuante sobre a alça (acima dela; cai para baixo se estourar o topo).</summary>
    private void _PosicionarRotulo(double x, double y)
    {
        // Measuring with unlimited space gives the label's natural size before it has been laid
        // out on the canvas.
        _rotuloArraste.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = _rotuloArraste.DesiredSize.Width;
        double h = _rotuloArraste.DesiredSize.Height;
        double left = x - w / 2;
        double top = y - h - 8;
        // When there is no room above, the label drops below the handle, clear of its 26 px
        // square.
        if (top < 0) top = y + 30;
        left = Math.Max(0, Math.Min(_canvas.Width - w, left));
        Canvas.SetLeft(_rotuloArraste, left);
        Canvas.SetTop(_rotuloArraste, top);
    }

    //================================ aplicar à vista

    private void _Aplicar(AlcaAjuste a, double pes)
    {
        // Alças vindas de fora não têm Document/vista — o arraste NÃO aplica.
        if (_doc is null || _vista is null) return;
        string vistaNome = "?";
        // Reading the name can throw on a view that is no longer valid; the log then shows "?"
        // rather than aborting the adjustment.
        try { vistaNome = _vista.Name; } catch { }
        DiagVistas.Log($"[ajuste] {a.Rotulo} {AjusteVista.Metros(pes, comSinal: true)} em \"{vistaNome}\"");

        // A assinatura da vista é registrada ANTES e DEPOIS do ajuste.
        bool aplicado = false;
        string? motivoFalha = null;
        try
        {
            // The view signature is logged before the transaction and again only after a
            // successful commit, so a failed write leaves just the "before" record.
            if (_vista is View3D v3) AssinaturaVista.Registrar(_doc, v3, $"AJUSTE ANTES ({a.Rotulo})");
            if (_vista is ViewSection vsBefore) AssinaturaVista.RegistrarCorte(_doc, vsBefore, $"AJUSTE ANTES ({a.Rotulo})");

            using (var t = new Transaction(_doc, $"RaltaTix — Ajustar {a.Rotulo.ToLowerInvariant()}"))
            {
                t.Start();
                if (a.VetorMover != null)
                {
                    var d = a.VetorMover(pes);
                    // Handles with a move vector shift the whole view element instead of editing
                    // its box.
                    ElementTransformUtils.MoveElement(_doc, _vista.Id, d);
                    aplicado = true;
                }
                else
                {
                    // A handle without VetorMover is expected to carry NovaCaixa; a null result
                    // means the new box would be under 1 cm.
                    var nova = a.NovaCaixa!(pes);
                    if (nova is null)
                    {
                        motivoFalha = "a caixa ficaria com menos de 1 cm.";
                    }
                    else if (_vista is ViewSection vs)
                    {
                        vs.CropBox = nova;
                        aplicado = true;
                    }
                    else if (_vista is View3D v3b)
                    {
                        v3b.SetSectionBox(nova);
                        aplicado = true;
                    }
                }
                // Commit only when something was actually written; a box that would shrink below 1
                // cm, or a view type that matches neither branch, rolls back so no empty undo step
                // is left in the model.
                if (aplicado) t.Commit();
                else t.RollBack();
            }

            if (aplicado)
            {
                if (_vista is View3D v3a) AssinaturaVista.Registrar(_doc, v3a, $"AJUSTE DEPOIS ({a.Rotulo})");
                if (_vista is ViewSection vsAfter) AssinaturaVista.RegistrarCorte(_doc, vsAfter, $"AJUSTE DEPOIS ({a.Rotulo})");
            }
        }
        catch (Exception ex)
        {
            aplicado = false;
            // Guarda a MENSAGEM real do Revit (não só o tipo) para o aviso mostrar por que a escrita
            // foi recusada.
            motivoFalha = (ex.Message ?? "").Trim();
            if (motivoFalha.Length == 0) motivoFalha = ex.GetType().Name;
            DiagVistas.Erro("AjusteVistaOverlay._Aplicar", ex);
        }

        if (aplicado)
        {
            // Failures in the post-apply callback are only logged; the change is already committed
            // and must not be reported as a failed adjustment.
            try { _aposAplicar?.Invoke(); }
            catch (Exception ex) { DiagVistas.Erro("AjusteVistaOverlay.aposAplicar", ex); }
        }
        else
        {
            // O aviso fica acima da janela que contém o overlay.
            try
            {
                DialogoAviso.Alerta(Window.GetWindow(Raiz),
                    $"Não consegui aplicar o ajuste \"{a.Rotulo}\": {motivoFalha ?? "sem detalhe."}\n\nA vista não foi alterada.",
                    "Ajuste não aplicado");
            }
            catch { }
            // Nothing changed in the model, so the handles are rebuilt from the current box and
            // the dragged one returns to its original spot.
            _Reposicionar();   // nada no Revit → a alça volta ao ponto do recorte original
        }
    }
}
