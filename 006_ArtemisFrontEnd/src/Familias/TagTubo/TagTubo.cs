using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Artemis.FrontEnd.Familias.Actions;
using Artemis.FrontEnd.Shared;

namespace Artemis.FrontEnd.Familias.TagTubo
{
    /// <summary>
    /// Um lado da tag (papel 1 ou 2): a imagem-base mais a imagem da tag por cima. A imagem de cima some sem
    /// imagem (IsHitTestVisible = false); a sua POSIÇÃO segue o deslocamento ao longo do perpendicular.
    /// </summary>
    internal sealed class PapelNoTubo
    {
        /// <summary>Texto mostrado enquanto a prévia é gerada.</summary>
        internal const string TEXTO_GERANDO = "Gerando prévia…";

        internal readonly Border Papel;
        internal readonly Image Img;
        internal readonly TextBlock Motivo;

        internal readonly string Nome;
        internal IndicadorPrevia Indicador;
        internal bool SemLugar;

        internal Func<PreviaNoTubo> Gerar;
        internal Func<string> Chave;
        internal int Versao;
        internal int Tentativas;
        internal int Geradas;
        internal Func<double> OffsetAtual;

        // Camada da tag: presente só quando a prévia mostrada traz camadas.
        internal CamadasTubo Camadas;
        internal double OffsetMostrado;
        internal int Movidas;
        internal readonly Image ImgTag;
        internal double TagDx, TagDy;

        // Diagnóstico: quantas vezes este lado mostrou uma prévia PROVISÓRIA antes da definitiva.
        internal int Provisorias;
        internal Stopwatch ProvisoriaDesde;
        internal long ProvisoriaMs;

        internal PapelNoTubo(string nome, double altura, string tagPapel)
        {
            Nome = nome;
            Papel = TagTuboPage._Papel(altura, out var img, out var mot);
            Img = img;
            Motivo = mot;
            Papel.Tag = tagPapel;
            img.Tag = "imagem-previa-" + nome;
            mot.Tag = "motivo-previa-" + nome;
            mot.TextWrapping = TextWrapping.Wrap;
            mot.TextAlignment = TextAlignment.Center;
            // Ancoragem do indicador: o slot da imagem.
            if (Papel.Child is Grid g) { g.Tag = "artemis-previa-slot"; }

            // A imagem da tag: mesma caixa da imagem-base (Stretch/posição iguais - é sobreposição do mesmo desenho).
            var tag = new Image
            {
                Stretch = img.Stretch, StretchDirection = img.StretchDirection,
                HorizontalAlignment = img.HorizontalAlignment, VerticalAlignment = img.VerticalAlignment,
                SnapsToDevicePixels = img.SnapsToDevicePixels,
                IsHitTestVisible = false, Visibility = Visibility.Collapsed,
                Tag = "imagem-tag-previa-" + nome
            };
            ImgTag = tag;
            RenderOptions.SetBitmapScalingMode(ImgTag, BitmapScalingMode.HighQuality);
            if (Papel.Child is Grid g2)
            {
                // Na pilha do papel: logo acima da imagem-base.
                g2.Children.Insert(g2.Children.IndexOf(img) + 1, ImgTag);
            }
            // A imagem deslocada é recortada nos limites do papel.
            Papel.ClipToBounds = true;

            // Reposiciona a imagem da tag quando a imagem-base muda de tamanho.
            img.SizeChanged += (s, e) => _PosicionarTag();
        }

        /// <summary>Coloca uma imagem no lado. Desfaz a camada da tag (tira a imagem de cima e o deslocamento).</summary>
        internal void MostrarImagem(ImageSource src, string motivo)
        {
            // Clearing Camadas makes MoverTag return false until a new layered preview arrives.
            Camadas = null;
            ImgTag.Source = null; ImgTag.Visibility = Visibility.Collapsed;
            ImgTag.RenderTransform = Transform.Identity; TagDx = 0; TagDy = 0;
            Img.Source = src;
            Motivo.Text = src == null
                ? (string.IsNullOrWhiteSpace(motivo) ? "Sem prévia" : motivo)
                : "Sem prévia";
            Motivo.Visibility = src == null ? Visibility.Visible : Visibility.Collapsed;
        }

        // O offset ATUAL do cartão, limitado. Sem fonte ou com erro na leitura, vale 0.
        internal double LerOffset()
        {
            // A failing or missing offset source gives 0 instead of breaking the display.
            try { return OffsetAtual != null ? PosicaoTagTubo.LimitarOffsetMm(OffsetAtual()) : 0.0; }
            catch { return 0.0; }
        }

        /// <summary>Mostra uma prévia. Com camadas, compõe a base e coloca a imagem da tag por cima, deslocada
        /// pelo offset atual; sem camadas (ou se a base não compõe), mostra a imagem ou o motivo.</summary>
        internal void MostrarPrevia(PreviaNoTubo r)
        {
            if (r != null && r.Camadas != null)
            {
                // The offset is read before composing, so the tag lands where the card is now, not
                // where it was when the preview was generated.
                var offS = LerOffset();
                var src0 = CamadasTubo.ComporBase(r.Camadas);
                if (src0 != null)
                {
                    MostrarImagem(src0, null);
                    Camadas = r.Camadas;
                    ImgTag.Source = Camadas.Tag;
                    ImgTag.Visibility = Visibility.Visible;
                    _Deslocar(offS);
                    OffsetMostrado = offS;
                    return;
                }
            }
            // This path also covers a layered preview whose base cannot be composed: it falls back
            // to the flat image or the reason.
            MostrarImagem(r != null ? r.Imagem : null, r != null ? r.Motivo : "Sem prévia");
            OffsetMostrado = r != null ? r.OffsetMm : 0.0;
        }

        /// <summary>Desloca só a imagem da tag para o offset dado; a imagem-base fica.
        /// False = sem camada (o chamador reroda).</summary>
        internal bool MoverTag(double offsetMm)
        {
            // Without layers the caller must generate again, since a flat image cannot be shifted.
            if (Camadas == null) return false;
            var lim = PosicaoTagTubo.LimitarOffsetMm(offsetMm);
            _Deslocar(lim);
            Motivo.Visibility = Visibility.Collapsed;
            OffsetMostrado = lim;
            Movidas++;
            return true;
        }

        /// <summary>Calcula o deslocamento ao longo do perpendicular e reposiciona a imagem da tag.</summary>
        private void _Deslocar(double offsetMm)
        {
            double dx = 0, dy = 0;
            if (Camadas != null) CamadasTubo.Deslocamento(offsetMm, Camadas.PerpX, Camadas.PerpY, out dx, out dy);
            TagDx = dx; TagDy = dy; _PosicionarTag();
        }
        /// <summary>Recoloca a imagem da tag pela imagem-base. Escala = largura mostrada por largura da camada.</summary>
        private void _PosicionarTag()
        {
            try
            {
                // Also called on SizeChanged before any layers exist, so it must do nothing then.
                if (Camadas == null || ImgTag.Source == null) return;
                // The shift is in layer pixels and is scaled to the displayed width; for example,
                // a layer 400 wide shown 200 wide halves dx and dy. With unknown sizes the scale
                // is 1.
                var u = Camadas.Largura > 0 && Img.ActualWidth > 0 ? Img.ActualWidth / Camadas.Largura : 1.0;
                var tt = new TranslateTransform(TagDx * u, TagDy * u);
                // The transform is frozen since it is replaced, not changed, on each move.
                tt.Freeze();
                ImgTag.RenderTransform = tt;
            }
            catch { }
        }
    }

    /// <summary>
    /// A fila de prévia NO TUBO - uma por janela de tags. Gera uma prévia de cada vez, com memória por chave
    /// (volta instantânea sem regerar), recua e repete enquanto o Revit não está pronto, e mostra um indicador
    /// de espera em cada lado pendente.
    /// </summary>
    internal sealed class AgendaPreviaNoTubo(FrameworkElement raiz, string dono)
    {
        private const int TETO_QUADRO_MS = 500;
        private const int TETO_FIO_MS = 1000;
        // Repetições quando a geração pede nova tentativa: a cada REPETIR_MS, no máximo REPETIR_MAX vezes.
        private const int REPETIR_MAX = 10;
        private const int REPETIR_MS = 400;
        private readonly FrameworkElement _raiz = raiz;
        private readonly string _dono = dono;
        private readonly List<PapelNoTubo> _fila = new();
        private readonly List<PapelNoTubo> _conhecidos = new();
        private bool _agendado, _ocupado, _encerrada;
        private bool _esperandoVisivel;

        // Motivo para a fila esperar (null = pode gerar).
        internal Func<string> MotivoParaEsperar = MotivoPadraoParaEsperar;
        internal static string MotivoPadraoParaEsperar() =>
            Actions.PreviaTagNoTuboAction.EmVoo > 0
                ? "outra previa no tubo esta no Revit"
                : PreviaMotor.MotivoParaEsperarApi();

        // Memória por chave; esvaziada quando muda a geração da ação.
        private readonly Dictionary<string, PreviaNoTubo> _memoria = new();
        private int _geracao = Actions.PreviaTagNoTuboAction.Geracao;
        private int _SincronizarMemoria()
        {
            var gVivo = Actions.PreviaTagNoTuboAction.Geracao;
            if (gVivo != _geracao)
            {
                if (_memoria.Count > 0)
                    DiagAba.Linha("   " + _dono + ": previa no tubo - memoria da janela esvaziada (" + _memoria.Count + ", acao de familia)");
                _memoria.Clear(); _geracao = gVivo;
            }
            return gVivo;
        }
        internal const string SUF_CAMADAS = "|camadas";
        internal static string _ComAjuste(string k, double offsetMm) =>
            k + "|off" + PosicaoTagTubo.LimitarOffsetMm(offsetMm).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        internal int Pendentes => _fila.Count + (_ocupado ? 1 : 0);
        internal int Acertos;
        /// <summary>Desliga o círculo de espera desta janela (diagnóstico de travamento).</summary>
        internal bool SemCirculo;

        internal void Pedir(PapelNoTubo p, Func<string> chave, Func<PreviaNoTubo> gerar)
        {
            if (_encerrada || p == null) return;
            // Raising Versao marks any preview already in flight for this side as stale.
            p.Versao++;
            p.ProvisoriaDesde = null;
            if (!_conhecidos.Contains(p)) _conhecidos.Add(p);
            // Memória por CHAVE: prévia já gerada dessa combinação volta instantânea.
            string k = null;
            // A failing key function counts as no key: the preview is generated and simply not
            // cached.
            try { k = chave?.Invoke(); } catch { k = null; }
            _SincronizarMemoria();
            // Primeiro a prévia com camadas (serve para qualquer offset), depois a do offset atual.
            if (k != null && (_memoria.TryGetValue(k + SUF_CAMADAS, out var mem) || _memoria.TryGetValue(_ComAjuste(k, p.LerOffset()), out mem)))
            {
                // A cache hit takes the side out of the queue and drops its pending generator, so
                // nothing regenerates it.
                _fila.Remove(p);
                p.Gerar = null;
                _EsconderCirculo(p);
                p.MostrarPrevia(mem);
                ++Acertos;
                return;
            }
            p.Gerar = gerar; p.Chave = chave; p.Tentativas = 0;
            p.MostrarImagem(null, PapelNoTubo.TEXTO_GERANDO);
            _MostrarCirculo(p);
            if (!_fila.Contains(p)) _fila.Add(p);
            _Agendar();
        }

        internal void Encerrar()
        {
            // Set before anything is torn down, so callbacks that are already queued return at
            // once.
            _encerrada = true;
            _fila.Clear();
            try { _repetir?.Stop(); } catch { }
            foreach (var c in _conhecidos) { try { c.Indicador?.Remover(); } catch { } }
            try { _fio?.Encerrar(); } catch { }
            _fio = null;
        }

        private void _Agendar()
        {
            // Only one dispatch may be pending and only one generation may run at a time; every
            // entry point comes through here.
            if (_agendado || _ocupado || _encerrada || _fila.Count == 0) return;
            // Janela invisível: espera ela voltar a ficar visível.
            if (_raiz == null || !_raiz.IsVisible)
            {
                // The handler is attached once and removes itself when the root becomes visible,
                // so repeated calls while hidden do not pile up handlers.
                if (_raiz != null && !_esperandoVisivel)
                {
                    _esperandoVisivel = true;
                    DependencyPropertyChangedEventHandler h = null;
                    h = new DependencyPropertyChangedEventHandler((s, e) =>
                    {
                        if (!_raiz.IsVisible) return;
                        _raiz.IsVisibleChanged -= h; _esperandoVisivel = false; _Agendar();
                    });
                    _raiz.IsVisibleChanged += h;
                }
                return;
            }
            _agendado = true;
            // ContextIdle lets input and layout run first, so generation does not freeze the page.
            try { _raiz.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(_Proximo)); }
            catch { _agendado = false; }
        }

        private void _Proximo()
        {
            _agendado = false;
            if (_encerrada || _ocupado || _fila.Count == 0) return;
            // A fila RECUA enquanto há motivo para esperar e repete depois.
            string motivo;
            try { motivo = MotivoParaEsperar?.Invoke(); } catch { motivo = null; }
            // While Revit is busy the queue backs off and retries on the timer; the side stays at
            // the head of the queue.
            if (motivo != null)
            {
                // A reason is logged only when it changes, so repeated checks do not flood the
                // log.
                if (motivo != _ultimaEspera) DiagAba.Linha("   " + _dono + ": previa no tubo espera - " + motivo);
                _ultimaEspera = motivo;
                _ArmarRepetir();
                return;
            }
            _ultimaEspera = null;
            var p = _fila[0];
            _fila.RemoveAt(0);
            _ocupado = true;
            // Cede um quadro para o indicador aparecer antes de gerar.
            _CederQuadro(p, () => _Rodar(p));
        }

        private void _Rodar(PapelNoTubo p)
        {
            var gerar = p.Gerar; var chave = p.Chave; var versao = p.Versao;
            p.Gerar = null;
            // Gerar is null when a cache hit in Pedir served the side after it was queued, so
            // there is nothing to generate; the queue just moves on.
            if (gerar == null) { _ocupado = false; _Agendar(); return; }
            _fila.Remove(p);
            var gSolicitada = Actions.PreviaTagNoTuboAction.Geracao;
            PreviaNoTubo r = null;
            string k = null; double off = 0; var relogio = Stopwatch.StartNew();
            bool stale;
            try
            {
                k = chave?.Invoke();
                off = p.LerOffset();
                if (gerar != null && !_encerrada) r = gerar();
            }
            catch (Exception ex)
            {
                DiagAba.Linha("   " + _dono + ": previa no tubo (" + p.Nome + ") ERRO " + ex.GetType().Name + ": " + ex.Message);
                r = PreviaNoTubo.ComMotivo("Prévia indisponível", false);
            }
            finally { _ocupado = false; }
            // After Encerrar nothing may be shown, stored or rescheduled.
            if (_encerrada) return;
            // Memória: só a definitiva com imagem, da mesma geração em que foi pedida.
            if (r != null && r.Imagem != null && !r.Provisoria && k != null)
                if (_SincronizarMemoria() == gSolicitada)
                    _memoria[r.Camadas != null ? k + SUF_CAMADAS : _ComAjuste(k, off)] = r;
            // The side was asked again (Pedir bumps Versao) while this preview was being
            // generated, so this result is stale and must not replace what the newer request
            // shows.
            stale = p.Versao != versao;
            // PROVISÓRIA: mostra já e põe a definitiva na fila.
            if (!stale && r != null && r.Provisoria && r.Definitiva != null)
            {
                p.MostrarPrevia(r);
                p.Provisorias++; p.ProvisoriaMs = relogio.ElapsedMilliseconds;
                p.ProvisoriaDesde = Stopwatch.StartNew();
                p.Gerar = r.Definitiva; p.Tentativas = 0;
                if (!_fila.Contains(p)) _fila.Add(p);
                DiagAba.Linha("   " + _dono + ": previa no tubo (" + p.Nome + ") " + relogio.ElapsedMilliseconds + " ms - PROVISORIA (guardada por nome: " + (r.Camadas != null ? "camadas" : "imagem") + ") - o render do projeto vai para a fila");
                // The queue keeps moving while the definitive render waits its turn.
                _Agendar();
                return;
            }
            // Retries are capped at REPETIR_MAX (10) tries, 400 ms apart, so about 4 s; after that
            // the result is shown as it is.
            if (!stale && r != null && r.Repetir && p.Tentativas < REPETIR_MAX)
            {
                p.Tentativas++; p.Gerar = gerar; _RepetirDepois(p); return;
            }
            if (!stale)
            {
                p.Geradas++;
                _EsconderCirculo(p);
                p.MostrarPrevia(r);
                var npdef = "";
                if (p.ProvisoriaDesde != null)
                { npdef = " | trocou a PROVISORIA (mostrada em " + p.ProvisoriaMs + " ms) depois de " + p.ProvisoriaDesde.ElapsedMilliseconds + " ms"; p.ProvisoriaDesde = null; }
                DiagAba.Linha("   " + _dono + ": previa no tubo (" + p.Nome + ") " + relogio.ElapsedMilliseconds + " ms - " + (r != null && r.Imagem != null ? (r.Camadas != null ? "camadas" : "imagem") + (r.Tubo != null ? " (tubo " + r.Tubo + ")" : "") : "motivo: " + (r != null ? r.Motivo : "?")) + npdef);
            }
            // Also reached when stale, so the queue is not left idle.
            _Agendar();
        }

        private DispatcherTimer _repetir;
        private string _ultimaEspera;
        private FioDoCirculo _fio;
        private bool _fioFalhou;

        private void _RepetirDepois(PapelNoTubo p)
        {
            if (!_fila.Contains(p)) _fila.Add(p);
            _ArmarRepetir();
        }

        private void _ArmarRepetir()
        {
            try
            {
                if (_repetir == null)
                {
                    _repetir = new DispatcherTimer(DispatcherPriority.Background, _raiz.Dispatcher) { Interval = TimeSpan.FromMilliseconds(REPETIR_MS) };
                    // The timer is one-shot: it stops itself on each tick and is restarted by each
                    // call, so waits never stack up.
                    _repetir.Tick += (s, e) => { _repetir.Stop(); _Agendar(); };
                }
                _repetir.Stop();
                _repetir.Start();
            }
            catch { }
        }

        // Indicador de prévia pendente sobre a imagem do lado.
        private void _MostrarCirculo(PapelNoTubo p)
        {
            if (SemCirculo) return;
            try
            {
                // SemLugar records that wrapping the image failed, so the attempt is not repeated
                // on every request.
                if (p.Indicador == null && !p.SemLugar)
                {
                    var grade = IndicadorPrevia.Envolver(p.Img, out var motivoGrade);
                    if (grade == null)
                    {
                        // Sem lugar: fica sem círculo.
                        p.SemLugar = true;
                        DiagAba.Linha("   " + _dono + ": previa no tubo sem lugar para o circulo (" + motivoGrade + ")");
                    }
                    else
                        p.Indicador = new IndicadorPrevia(grade, _Fio());
                }
                p.Indicador?.Mostrar();
            }
            catch { }
        }

        private void _EsconderCirculo(PapelNoTubo p) { try { p.Indicador?.Esconder(); } catch { } }

        /// <summary>Fio do círculo. Morreu → recria na próxima prévia; se a criação falhar, o círculo fica na árvore.</summary>
        private FioDoCirculo _Fio()
        {
            // Once creating the thread has failed, it is not tried again and the circle lives in
            // the window's tree.
            if (_fioFalhou) return null;
            if (_fio != null && _fio.Vivo) return _fio;
            _fio = FioDoCirculo.Criar(TETO_FIO_MS, s => DiagAba.Linha("   " + s), out var onde);
            if (_fio == null)
            {
                _fioFalhou = true;
                DiagAba.Linha("   " + _dono + ": circulo por HostVisual FALHOU (" + onde + ") -> circulo na arvore");
            }
            return _fio;
        }

        /// <summary>Chama <paramref name="depois"/> depois de pelo menos um quadro novo com o indicador pronto
        /// (IndicadorPrevia.Pronto), ou ao passar TETO_QUADRO_MS.</summary>
        private void _CederQuadro(PapelNoTubo p, Action depois)
        {
            var rel = Stopwatch.StartNew();
            var feito = false;
            var quadros = 0; var ultimo = TimeSpan.MinValue;
            EventHandler aoQuadro = null;
            DispatcherTimer rede = null;
            Action tentar = () =>
            {
                if (feito) return;
                var pronto = p.Indicador == null || p.Indicador.Pronto;
                // The waiting side runs only after at least one fresh frame with the indicator
                // ready, or once TETO_QUADRO_MS (500 ms) has passed, so a stalled render never
                // blocks generation forever.
                if (!((quadros >= 1 && pronto) || rel.ElapsedMilliseconds > TETO_QUADRO_MS)) return;
                feito = true;
                try { CompositionTarget.Rendering -= aoQuadro; } catch { }
                try { rede?.Stop(); } catch { }
                depois();
            };
            aoQuadro = (s, e) =>
            {
                // Rendering can fire more than once for the same frame; a repeated RenderingTime
                // is ignored so the frame count only grows on a new frame.
                if (e is RenderingEventArgs re) { if (re.RenderingTime == ultimo) return; ultimo = re.RenderingTime; }
                quadros++; tentar();
            };
            try
            {
                // O timer garante que o teto de tempo seja checado mesmo sem quadros novos.
                rede = new DispatcherTimer(DispatcherPriority.Background, _raiz.Dispatcher) { Interval = TimeSpan.FromMilliseconds(60) };
                rede.Tick += (s, e) => tentar();
                rede.Start();
                CompositionTarget.Rendering += aoQuadro;
            }
            catch { if (!feito) { feito = true; depois(); } }
        }
    }
}
