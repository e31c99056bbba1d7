using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.FrontEnd.Shared;
using Transform = Autodesk.Revit.DB.Transform;
using Point = System.Windows.Point;

namespace CriarVistas;

/// <summary>
/// Pedido que o painel de passagem grava na sessão ao pedir o "Ajuste ao vivo": a vista nasceu
/// para ser ajustada sem janela — o comando se encerra e o modo vive entre as duas janelas do
/// Revit (ExternalEvent do <see cref="AjusteAoVivoCV"/>).
/// </summary>
public sealed class PedidoAjusteAoVivo
{
    public long VistaId;
    public long VistaAtivaAntesId = -1;
    public bool Ampliado = true;
    public List<long> SelecionadasIds = new();
}

/// <summary>
/// Estado da revisão a guardar na sessão quando o usuário aciona o "Ajuste ao vivo" a partir da
/// etapa Revisar: vista a revisar, ampliada e itens selecionados.
/// </summary>
public sealed class EstadoRevisar
{
    public long VistaId;
    public bool Ampliado;
    public List<long> SelecionadasIds = new();
}

/// <summary>
/// Disparo pendente do ajuste: a alça do painel só enfileira (leve, na thread de UI); o handler do
/// <see cref="AjusteAoVivoCV"/> aplica. "Chave" agrupa os disparos da mesma alça num único passo — sem isso um
/// segurar-e-arrastar (vários lotes) enche o histórico e cada Ctrl+Z desfaz um lote, não o gesto.
/// </summary>
public sealed class PassoAjuste
{
    public string Chave;
    public double Pes;
}

/// <summary>
/// A vista antes de qualquer Passagem alterar o recorte, as caixas e os níveis-limite do range,
/// para que o Cancelar possa reaplicá-la.
/// </summary>
public sealed class GeometriaOriginalVista
{
    public bool CropAtivo;
    public XYZ CropMin;
    public XYZ CropMax;
    public Transform CropTransform;
    public XYZ Origem;
    public double? FarClipCorte;
    public bool TemSectionBox;
    public XYZ SbMin;
    public XYZ SbMax;
    public Transform SbTransform;
    public Dictionary<PlanViewPlane, double> FaixaOffsets;
    public Dictionary<PlanViewPlane, ElementId> FaixaNiveis;
}

/// <summary>
/// A vista fica aberta sem comando ativo, com uma paleta flutuante ao lado dos controles
/// nativos (zoom/pan). Os disparos das alças entram numa fila e um IExternalEventHandler os drena:
/// soma os deslocamentos por alça e, quando há mais de uma alça no lote, aplica tudo dentro de um
/// TransactionGroup assimilado, que vira uma linha única no histórico. Ao Concluir, a fila pendente é
/// drenada antes, a paleta fecha, a vista ativa anterior volta e a sessão se retoma; ao Cancelar, a
/// geometria original da vista é reaplicada antes disso.
/// </summary>
public static class AjusteAoVivoCV
{
    private sealed class Handler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            try { AjusteAoVivoCV._Drenar(app); }
            catch (Exception ex) { try { DiagVistas.Erro("AjusteAoVivoCV.Handler", ex); } catch { } }
        }
        public string GetName() => "RaltaTix Criar Vistas — ajuste ao vivo";
    }

    private static Handler? _handler;
    private static ExternalEvent? _evento;
    // Fila dos disparos da alça, drenada no handler para agregar a rajada antes de criar Transactions.
    private static readonly object _trava = new();
    private static readonly List<PassoAjuste> _fila = new();
    private static Action<UIApplication>? _acaoFinal;

    // Estado do modo atual: nulo quando inativo. Documento+vista ficam aqui para descartar
    // passos pendentes se o usuário trocar o documento ativo enquanto o modo está aberto.
    private static PaletaAjusteAoVivo? _paleta;
    private static PainelAjusteAmpliado? _painel;
    private static Document? _doc;
    private static View? _vista;
    private static GeometriaOriginalVista? _original;
    private static PedidoAjusteAoVivo? _pedido;
    private static int _lotes;

    public static bool Ativo => _painel != null;

    /// <summary>Cria o ExternalEvent durante a abertura, ainda dentro do contexto do comando.</summary>
    public static void Preparar()
    {
        if (_evento != null) return;
        _handler = new Handler();
        _evento = ExternalEvent.Create(_handler);
    }

    /// <summary>Abre o modo a partir da sessão suspensa; <paramref name="retomar"/> retoma a sessão ao final.</summary>
    public static void Suspender(SessaoSuspensaCV sessao, UIDocument uidoc, Document doc, PainelAjusteAmpliado painel, Action<UIApplication> retomar)
    {
        Preparar();
        if (sessao == null || sessao.Ajuste == null || painel == null || doc == null || uidoc == null)
            throw new InvalidOperationException("pedido de ajuste ao vivo incompleto.");
        var pedido = sessao.Ajuste;
        var vista = doc.GetElement(ElementIdCompat.DeId(pedido.VistaId)) as View;
        if (vista == null || !vista.IsValidObject) throw new InvalidOperationException("a vista do ajuste ao vivo nao existe mais.");
        // The view must become active before the geometry is captured and the palette opens. The
        // handles work on what is on screen.
        uidoc.ActiveView = vista;
        // This is captured once, at opening, before any batch. Cancel reapplies exactly this
        // state, regardless of how many batches were applied.
        _original = PainelAjusteAmpliado.CapturarOriginal(vista);
        _doc = doc; _vista = vista; _painel = painel; _pedido = pedido; _lotes = 0;
        // Leftovers from a previous mode that ended without draining would otherwise be applied to
        // the new view.
        lock (_trava) _fila.Clear();
        _acaoFinal = null;
        painel.Definir(doc, vista, null, Concluir, aoVivo: true, aoCancelar: Cancelar, despachar: Enfileirar);
        PainelAjusteAmpliado.SoltarDoPai(painel.Raiz);
        _paleta = new PaletaAjusteAoVivo(painel.Raiz, Concluir);
        _paleta.Show();
        RetomadaCV.GuardarSessao(sessao, retomar);
        DiagVistas.Log($"ajuste ao vivo (sem modal): vista ativa = \"{vista.Name}\"; comando encerrado — zoom e pan livres, paleta de pe");
    }

    /// <summary>
    /// Enfileira um disparo da alça. Retorna null se aceito, ou o motivo se não pôde (sem modo
    /// ativo ou ExternalEvent não disponível).
    /// </summary>
    public static string? Enfileirar(PassoAjuste p)
    {
        // Everything here runs on the UI thread, off the API context. It only queues and raises,
        // and the Revit changes happen in the handler.
        if (p == null || _evento == null || _painel == null) return "ajuste ao vivo inativo";
        lock (_trava) _fila.Add(p);
        try { _evento.Raise(); }
        catch (Exception ex) { DiagVistas.Erro("AjusteAoVivoCV.Raise", ex); return ex.Message; }
        return null;
    }

    /// <summary>
    /// Conclui o modo, mantendo estado atual como histórico normal do Revit.
    /// </summary>
    public static void Concluir() => _PedirFinal(false);

    public static void Cancelar() => _PedirFinal(true);

    private static void _PedirFinal(bool cancelar)
    {
        // Without a live ExternalEvent nothing would run in the Revit API context. The request is
        // ignored and the mode stays open.
        if (_evento == null || _painel == null) return; // finalização exige ExternalEvent vivo
        _acaoFinal = app => _Finalizar(app, cancelar);
        DiagVistas.Log($"ajuste ao vivo: {(cancelar ? "Cancelar" : "Concluir")} pedido — Raise()");
        try { _evento.Raise(); }
        catch (Exception ex) { DiagVistas.Erro("AjusteAoVivoCV.RaiseFinal", ex); }
    }

    /// <summary>Ciclo único do handler: drena o lote, aplica em transação curta e, se houver finalização pendente, executa no fim do mesmo ciclo.</summary>
    private static void _Drenar(UIApplication app)
    {
        if (_painel == null) return;
        var uidoc = app.ActiveUIDocument;
        var doc = uidoc?.Document;
        // Object.Equals compares references. Another document made active, or the view deleted,
        // ends the mode instead of applying into the wrong context.
        if (doc == null || !doc.Equals(_doc) || _vista == null || !_vista.IsValidObject)
        {
            DiagVistas.Log("ajuste ao vivo: documento ou vista mudou — modo encerrado");
            Descartar("documento ou vista sumiu");
            // A sessão suspensa fica válida: o usuário abre o Criar Vistas de novo e continua.
            try { DialogoAviso.Alerta(null, "O projeto ou a vista ativa mudou enquanto o ajuste estava aberto. Abra o Criar Vistas de novo para continuar.", "O ajuste ao vivo foi encerrado"); }
            catch { }
            return;
        }
        List<PassoAjuste> lote;
        // The batch is copied and the queue cleared under the lock. Triggers that arrive while the
        // batch is being applied go to the next cycle and are not lost.
        lock (_trava) { lote = new(_fila); _fila.Clear(); }
        if (lote.Count > 0)
        {
            // Agrega PRIMEIRO: soma os deltas por alça, preservando a ordem da primeira aparição. Clique e depois
            // arraste no topo são dois disparos, mas um gesto só.
            var somados = new List<KeyValuePair<string, double>>();
            foreach (var p in lote)
            {
                // A linear search is enough because a batch has few distinct handles. Order of
                // first appearance decides the order in which the handles are applied.
                int i = somados.FindIndex(kv => kv.Key == p.Chave);
                if (i < 0) somados.Add(new KeyValuePair<string, double>(p.Chave, p.Pes));
                else somados[i] = new KeyValuePair<string, double>(p.Chave, somados[i].Value + p.Pes);
            }
            _lotes++;
            // Transactions dentro de TransactionGroup não aparecem separados no histórico: o agrupamento fica visível.
            TransactionGroup? tg = null;
            // A single handle already produces a single transaction, so the group is only opened
            // when there are two or more.
            if (somados.Count > 1)
            {
                try { tg = new TransactionGroup(_doc!, $"RaltaTix — Ajuste ao vivo (lote {_lotes})"); tg.Start(); }
                catch (Exception ex) { DiagVistas.Erro("AjusteAoVivoCV.grupo", ex); tg = null; }
            }
            try
            {
                foreach (var kv in somados)
                {
                    // A burst that cancels itself out (there and back) is not applied and creates
                    // no step in the history.
                    if (Math.Abs(kv.Value) < 1e-12) continue;
                    string? erro = _painel.AplicarNoContexto(kv.Key, kv.Value);
                    if (erro != null)
                    {
                        // O erro aparece na alça, sem encerrar o modo inteiro: o usuário corrige e segue.
                        _painel.MostrarErro(kv.Key, erro);
                    }
                }
            }
            finally
            {
                // Assimilate no finally: o grupo vira um único passo no histórico, mesmo se uma alça falhar.
                try { if (tg != null && tg.HasStarted()) tg.Assimilate(); }
                catch (Exception ex) { DiagVistas.Erro("AjusteAoVivoCV.lote.Assimilate", ex); }
            }
            try { _painel.AtualizarValores(); } catch { /* painel mostra a aplicação real */ }
            DiagVistas.Log($"ajuste ao vivo: lote {_lotes} — {lote.Count} passo(s) em {somados.Count} alca(s)");
        }
        // Processada depois dos passos pendentes: o que ainda estava na fila entra antes do fechamento.
        var acao = _acaoFinal;
        // _acaoFinal is cleared before it runs, so a second Raise that arrives in the meantime
        // will not finalise twice.
        if (acao != null) { _acaoFinal = null; acao(app); }
    }

    /// <summary>Cancelar recoloca a geometria capturada na abertura. Concluir preserva a visualização como está.</summary>
    private static void _Finalizar(UIApplication app, bool cancelar)
    {
        var uidoc = app.ActiveUIDocument;
        var doc = _doc;
        var v = _vista;
        var pedido = _pedido;
        var original = _original;
        if (cancelar && doc != null && v != null && v.IsValidObject && original != null)
        {
            try
            {
                PainelAjusteAmpliado.ReaplicarOriginal(doc, v, original);
                DiagVistas.Log($"ajuste ao vivo: CANCELADO — geometria original reaplicada em \"{v.Name}\"");
            }
            catch (Exception ex) { DiagVistas.Erro("AjusteAoVivoCV.ReaplicarOriginal", ex); }
        }
        FecharPaleta();
        // Devolve a vista que estava ativa antes do ajuste; se ela não for uma planta baixa válida,
        // cai na primeira planta baixa do projeto.
        try
        {
            View? alvo = null;
            if (doc != null && pedido != null && pedido.VistaAtivaAntesId >= 0)
                alvo = doc.GetElement(ElementIdCompat.DeId(pedido.VistaAtivaAntesId)) as View;
            // The previous view is restored only if it is a valid floor plan. If not, the first
            // floor plan by name is used. If there is none, the active view is left alone.
            if (!_EhPlantaBaixa(alvo) && doc != null) alvo = _PrimeiraPlantaBaixa(doc);
            if (alvo != null && uidoc != null && (uidoc.ActiveView == null || uidoc.ActiveView.Id != alvo.Id))
            {
                uidoc.ActiveView = alvo;
                DiagVistas.Log($"ajuste ao vivo: vista ativa restaurada = \"{alvo.Name}\"");
            }
        }
        catch (Exception ex) { DiagVistas.Erro("AjusteAoVivoCV.restaurarVista", ex); }
        // This is cleared before resuming, so Ativo becomes false and new triggers are refused
        // with "inativo".
        _painel = null; _doc = null; _vista = null; _original = null; _pedido = null;
        lock (_trava) _fila.Clear(); // disparos ainda enfileirados são descartados
        DiagVistas.Log($"ajuste ao vivo: {(cancelar ? "cancelado" : "concluido")} — retomando o Criar Vistas na Revisar");
        RetomadaCV.RetomarAgora(app);
    }

    private static bool _EhPlantaBaixa(View? v)
    {
        if (!(v is ViewPlan vp)) return false;
        try { return vp.IsValidObject && vp.ViewType == ViewType.FloorPlan && vp.GenLevel != null && !vp.IsTemplate; }
        catch { return false; }
    }

    private static View? _PrimeiraPlantaBaixa(Document doc)
    {
        try
        {
            var plantas = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => _EhPlantaBaixa(v));
            return plantas.OrderBy(v => v.Name).FirstOrDefault();
        }
        catch { return null; }
    }

    /// <summary>Fecha a paleta (usuário ou finalização).</summary>
    public static void FecharPaleta()
    {
        var p = _paleta;
        _paleta = null;
        if (p == null) return;
        // The content is detached first so the shared panel can be reparented after the window
        // closes. Closing by code skips the Closing cancel.
        try { p.SoltarConteudo(); p.FecharPeloCodigo(); }
        catch (Exception ex) { DiagVistas.Erro("AjusteAoVivoCV.FecharPaleta", ex); }
    }

    /// <summary>Encerra o modo sem retomar a sessão: fecha a paleta e descarta os passos pendentes.</summary>
    public static void Descartar(string motivo)
    {
        FecharPaleta();
        if (_painel != null) DiagVistas.Log($"ajuste ao vivo: descartado ({motivo})");
        _painel = null; _doc = null; _vista = null; _original = null; _pedido = null; _acaoFinal = null;
        lock (_trava) _fila.Clear();
    }
}

/// <summary>
/// Janela mínima ao lado do Revit que hospeda o painel do ajuste; fechar pelo usuário equivale a Concluir.
/// </summary>
public sealed class PaletaAjusteAoVivo : Window
{
    private ContentControl _host = null!;
    private readonly Action _aoFecharPeloUsuario;
    private bool _fechandoPeloCodigo;
    public PaletaAjusteAoVivo(UIElement conteudo, Action aoFecharPeloUsuario)
    {
        _aoFecharPeloUsuario = aoFecharPeloUsuario;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowActivated = false; // propriedade + WS_EX_NOACTIVATE (aplicado em SourceInitialized)
        Title = "RaltaTix — Ajuste ao vivo";
        FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI, Arial");
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
        UseLayoutRounding = true;
        var wa = SystemParameters.WorkArea;
        Width = 320; Left = wa.Right - 340; Top = wa.Top + 110;
        Content = Artemis.FrontEnd.CriarVistas.MainWindowCV.MontarCardPalete(conteudo, () => { try { DragMove(); } catch { } }, out _host,
            "A vista está aberta no Revit: zoom e pan livres. Cada clique aplica.");
        try { new System.Windows.Interop.WindowInteropHelper(this).Owner = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle; }
        catch (Exception ex) { DiagVistas.Erro("PaletaAjusteAoVivo.Owner", ex); } // Owner → dono (o Revit) minimiza/restaura junto; WPF sempre acima do dono
        SourceInitialized += (_, _) =>
        {
            try
            {
                IntPtr h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // The extended style needs the HWND, which only exists after SourceInitialized.
                // ShowActivated only covers the first display.
                SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE);
            }
            catch (Exception ex) { DiagVistas.Erro("PaletaAjusteAoVivo.NOACTIVATE", ex); } // paleta não rouba o foco do Revit
        };
        Closing += (_, e) =>
        {
            // Closing by the user is cancelled and turned into Concluir. The window only really
            // closes through FecharPeloCodigo, after the handler has drained.
            if (_fechandoPeloCodigo) return;
            e.Cancel = true;
            try { _aoFecharPeloUsuario?.Invoke(); }
            catch (Exception ex) { DiagVistas.Erro("PaletaAjusteAoVivo.Closing", ex); }
        };
    }

    public void SoltarConteudo() { if (_host != null) _host.Content = null; }

    public void FecharPeloCodigo()
    {
        _fechandoPeloCodigo = true;
        try { Close(); } catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
}

/// <summary>
/// Uma alça sobre o recorte: posição em pixels na tela, normal da face apontando para FORA na tela,
/// e quantos pés a face se move por pixel de arraste na direção da normal.
/// </summary>
public sealed class AlcaAjuste
{
    public string Rotulo;
    public string Dica;
    public double Px, Py;
    // Normal da face para fora, na tela (unitária).
    public double DirX, DirY;
    public double PesPorPixel;
    // Face voltada para longe da câmera.
    public bool Oculta;
    /// <summary>Novo bbox da vista com a face deslocada por d pés ao longo da normal; null = caixa degenerada.</summary>
    public Func<double, BoundingBoxXYZ?> NovaCaixa;
    /// <summary>Deslocamento 3D da linha de corte ao longo da direção da vista. Null quando a alça não move a linha de corte.</summary>
    public Func<double, XYZ?>? VetorMover;
    /// <summary>
    /// This is the dot product of the drag with the outward normal. Dragging away from the box is
    /// positive and grows the face. Example: dy = −10 px on the top (DirY −1) at 0.05 ft/px gives
    /// +0.5 ft.
    /// </summary>
    public double PesDoArraste(double dxPx, double dyPx) => (dxPx * DirX + dyPx * DirY) * PesPorPixel;
}

/// <summary>
/// Alças de ajuste do recorte de uma vista e da caixa de corte 3D: cada alça traz a posição em pixels
/// e a normal na tela, e converte o arraste em pés para gerar o novo bbox.
/// </summary>
public static class AjusteVista
{
    private const double FT2M = 0.3048;
    /// <summary>Mínimo físico abaixo do qual erro de ponto flutuante pode varrer/inverter o bbox.</summary>
    public const double MIN_PES = 0.03280839895013123; // 0.01 m

    /// <summary>As quatro laterais do recorte, a profundidade e a linha de corte (seção).</summary>
    public static List<AlcaAjuste> AlcasCorte(BoundingBoxXYZ? crop, XYZ? viewDirection, double larguraPx, double alturaPx)
    {
        var alcas = new List<AlcaAjuste>();
        if (crop == null || larguraPx <= 0 || alturaPx <= 0) return alcas;
        Transform? tf = crop.Transform;
        double W = crop.Max.X - crop.Min.X, H = crop.Max.Y - crop.Min.Y;
        if (W <= 0 || H <= 0) return alcas;
        // Scales are in feet per pixel per axis, from the crop in local coordinates. Example: W =
        // 20 ft in 400 px gives 0.05 ft/px.
        double pesPorPixelX = W / larguraPx;
        double pesPorPixelY = H / alturaPx;

        Func<double, double, double, double, double, double, BoundingBoxXYZ?> Caixa = (x0, y0, z0, x1, y1, z1) =>
        {
            // Any edge shorter than 1 cm returns null, which rejects the step instead of producing
            // an inverted or zero-size crop.
            if (x1 - x0 < AjusteVista.MIN_PES || y1 - y0 < AjusteVista.MIN_PES || z1 - z0 < AjusteVista.MIN_PES) return null;
            var nova = new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };
            // O novo bbox preserva a transform do recorte original.
            if (tf != null) { try { nova.Transform = tf; } catch { } }
            return nova;
        };

        alcas.Add(new AlcaAjuste { Rotulo = "Topo", Dica = "Altura do topo do recorte",
            Px = larguraPx / 2, Py = 0, DirX = 0, DirY = -1, PesPorPixel = pesPorPixelY,
            NovaCaixa = d => Caixa(crop.Min.X, crop.Min.Y, crop.Min.Z, crop.Max.X, crop.Max.Y + d, crop.Max.Z) });
        alcas.Add(new AlcaAjuste { Rotulo = "Base", Dica = "Altura da base do recorte",
            Px = larguraPx / 2, Py = alturaPx, DirX = 0, DirY = 1, PesPorPixel = pesPorPixelY,
            NovaCaixa = d => Caixa(crop.Min.X, crop.Min.Y - d, crop.Min.Z, crop.Max.X, crop.Max.Y, crop.Max.Z) });
        alcas.Add(new AlcaAjuste { Rotulo = "Esquerda", Dica = "Lateral esquerda do recorte",
            Px = 0, Py = alturaPx / 2, DirX = -1, DirY = 0, PesPorPixel = pesPorPixelX,
            NovaCaixa = d => Caixa(crop.Min.X - d, crop.Min.Y, crop.Min.Z, crop.Max.X, crop.Max.Y, crop.Max.Z) });
        alcas.Add(new AlcaAjuste { Rotulo = "Direita", Dica = "Lateral direita do recorte",
            Px = larguraPx, Py = alturaPx / 2, DirX = 1, DirY = 0, PesPorPixel = pesPorPixelX,
            NovaCaixa = d => Caixa(crop.Min.X, crop.Min.Y, crop.Min.Z, crop.Max.X + d, crop.Max.Y, crop.Max.Z) });
        alcas.Add(new AlcaAjuste { Rotulo = "Profundidade", Dica = "Quanto o corte enxerga para dentro (arraste para a direita = mais fundo)",
            Px = larguraPx - 22, Py = alturaPx - 22, DirX = 1, DirY = 0, PesPorPixel = pesPorPixelX,
            NovaCaixa = d => Caixa(crop.Min.X, crop.Min.Y, crop.Min.Z - d, crop.Max.X, crop.Max.Y, crop.Max.Z) });
        if (viewDirection != null && viewDirection.GetLength() > 1e-9)
        {
            // The view direction points toward the observer, so its negation goes into the model.
            // Dragging up gives a positive d and moves the cut line inward.
            XYZ paraDentro = viewDirection.Normalize().Negate();
            alcas.Add(new AlcaAjuste { Rotulo = "Linha", Dica = "Posição da linha de corte (arraste para cima = para dentro do modelo)",
                Px = larguraPx / 2, Py = alturaPx / 2, DirX = 0, DirY = -1, PesPorPixel = pesPorPixelX,
                VetorMover = d => paraDentro * d });
        }
        return alcas;
    }

    /// <summary>As seis faces da section box projetadas na tela pela câmera (forward/up). NovaCaixa
    /// desloca só a face da alça, no eixo local da caixa, mantendo a transform original.</summary>
    public static List<AlcaAjuste> AlcasCaixa3D(BoundingBoxXYZ? sb, XYZ? forward, XYZ? up, double larguraPx, double alturaPx)
    {
        var alcas = new List<AlcaAjuste>();
        if (sb == null || forward == null || up == null || larguraPx <= 0 || alturaPx <= 0) return alcas;
        XYZ fwdN = forward.Normalize(), upN = up.Normalize();
        XYZ right = fwdN.CrossProduct(upN).Normalize();
        Transform tf = sb.Transform ?? Transform.Identity;
        // The section box's Min/Max are in its local frame, so each of the 8 corners goes through
        // the transform before projecting. The screen extent is the min/max of those projections
        // on right and up.
        double sx0 = double.MaxValue, sx1 = double.MinValue, sy0 = double.MaxValue, sy1 = double.MinValue;
        for (int i = 0; i < 8; i++)
        {
            var cw = tf.OfPoint(new XYZ((i & 1) == 0 ? sb.Min.X : sb.Max.X, (i & 2) == 0 ? sb.Min.Y : sb.Max.Y, (i & 4) == 0 ? sb.Min.Z : sb.Max.Z));
            double projR = cw.DotProduct(right), projU = cw.DotProduct(upN);
            sx0 = Math.Min(sx0, projR); sx1 = Math.Max(sx1, projR);
            sy0 = Math.Min(sy0, projU); sy1 = Math.Max(sy1, projU);
        }
        if (sx1 - sx0 < 1e-9 || sy1 - sy0 < 1e-9) return alcas;
        // A single scale keeps the box's aspect ratio: the tighter axis limits it and the other is
        // centred by offX/offY. Example: 10 ft wide and 5 ft tall in a 200×200 px area gives
        // min(20, 40) = 20 px/ft, offX = 0 and offY = 50.
        double pxPorPe = Math.Min(larguraPx / (sx1 - sx0), alturaPx / (sy1 - sy0));
        double offX = (larguraPx - (sx1 - sx0) * pxPorPe) / 2, offY = (alturaPx - (sy1 - sy0) * pxPorPe) / 2;
        // Screen Y grows downward, so vertical position is measured from the top (sy1) minus the
        // projection on up.
        Func<XYZ, Point> px = w => new Point(offX + (w.DotProduct(right) - sx0) * pxPorPe, offY + (sy1 - w.DotProduct(upN)) * pxPorPe);
        var ctrLocal = new XYZ((sb.Min.X + sb.Max.X) / 2, (sb.Min.Y + sb.Max.Y) / 2, (sb.Min.Z + sb.Max.Z) / 2);

        foreach (var (eixo, sinal, rotulo, dica) in new[] { (2, 1, "Topo", "Topo da caixa de corte"), (2, -1, "Base", "Base da caixa de corte"), (1, 1, "N", "Face norte (para cima na planta)"), (1, -1, "S", "Face sul (para baixo na planta)"), (0, 1, "L", "Face leste (direita na planta)"), (0, -1, "O", "Face oeste (esquerda na planta)") })
        {
            double lx = eixo == 0 ? (sinal > 0 ? sb.Max.X : sb.Min.X) : ctrLocal.X;
            double ly = eixo == 1 ? (sinal > 0 ? sb.Max.Y : sb.Min.Y) : ctrLocal.Y;
            double lz = eixo == 2 ? (sinal > 0 ? sb.Max.Z : sb.Min.Z) : ctrLocal.Z;
            var c2d = tf.OfPoint(new XYZ(lx, ly, lz));
            XYZ normal = (eixo == 0 ? tf.BasisX : eixo == 1 ? tf.BasisY : tf.BasisZ).Normalize().Multiply(sinal);
            // offU is negated for the same reason: a normal pointing up on screen must become
            // negative Y.
            double offR = normal.DotProduct(right), offU = -normal.DotProduct(upN);
            double len = Math.Sqrt(offR * offR + offU * offU);
            // A projected length below 0.05 means the face points almost straight at or away from
            // the camera. Dividing by it would give an erratic direction and an enormous
            // feet-per-pixel value.
            if (len < 0.05) continue; // normal quase alinhada à câmera: sem direção de arraste na tela
            Point p = px(c2d);
            int eixoC = eixo, sinalC = sinal;
            alcas.Add(new AlcaAjuste { Rotulo = rotulo, Dica = dica, Px = p.X, Py = p.Y,
                DirX = offR / len, DirY = offU / len, PesPorPixel = 1.0 / (len * pxPorPe),
                Oculta = normal.DotProduct(fwdN) > 0,
                NovaCaixa = d =>
                {
                    double nx0 = sb.Min.X, ny0 = sb.Min.Y, nz0 = sb.Min.Z, nx1 = sb.Max.X, ny1 = sb.Max.Y, nz1 = sb.Max.Z;
                    // For a negative-sign face, a positive d still means outward, so Min
                    // decreases. The box grows for d > 0 on every face.
                    if (eixoC == 0) { if (sinalC > 0) nx1 += d; else nx0 -= d; }
                    if (eixoC == 1) { if (sinalC > 0) ny1 += d; else ny0 -= d; }
                    if (eixoC == 2) { if (sinalC > 0) nz1 += d; else nz0 -= d; }
                    if (nx1 - nx0 < AjusteVista.MIN_PES || ny1 - ny0 < AjusteVista.MIN_PES || nz1 - nz0 < AjusteVista.MIN_PES) return null;
                    var nova = new BoundingBoxXYZ { Min = new XYZ(nx0, ny0, nz0), Max = new XYZ(nx1, ny1, nz1) };
                    if (sb.Transform != null) { try { nova.Transform = sb.Transform; } catch { } }
                    return nova;
                }});
        }
        return alcas;
    }

    public static string Metros(double pes, bool comSinal = true)
    {
        double m = pes * FT2M;
        string abs = Math.Abs(m).ToString("0.00") + " m";
        // The minus sign is the Unicode character "−", not the hyphen. Zero is shown as "+0.00 m".
        return comSinal ? (m >= 0 ? "+" : "−") + abs : abs;
    }
}
