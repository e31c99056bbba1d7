/*
 * Plays a multi-frame GIF inside a WPF Image by decoding every frame up front and compositing them
 * onto a single WriteableBitmap at the GIF's logical screen size. Tocar is the entry point: it
 * loads the frames, puts the canvas into the Image's Source, draws frame 0 and starts a
 * DispatcherTimer. On each tick the timer applies the outgoing frame's disposal method, draws the
 * next frame, and sets its own interval to that frame's delay. Tocar returns null on bad input, on
 * fewer than two frames, or on any error. Dispose stops the timer and detaches the canvas from the
 * Image.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Artemis.FrontEnd.Shared
{
    public sealed class GifAnimado : IDisposable
    {
        private WriteableBitmap _tela;
        private byte[] _backup;
        private readonly List<Quadro> _quadros = new List<Quadro>();
        private DispatcherTimer _timer;
        private Image _alvo;
        private int _i;
        private int _larg;
        private int _alt;
        /// <summary>
        /// Set by Dispose; makes repeated Dispose calls no-ops and makes any tick already queued
        /// return without touching the cleared state.
        /// </summary>
        private bool _morto;

        /// <summary>
        /// The timer is bound to the calling thread's dispatcher, so this should be called on the
        /// thread that owns the Image.
        /// </summary>
        public static GifAnimado Tocar(Image alvo, string caminho)
        {
            if (alvo == null || string.IsNullOrWhiteSpace(caminho)) return null;
            GifAnimado a = new GifAnimado();
            try
            {
                // A false result, such as a static image or a zero-sized screen, returns null
                // without setting the Image's Source.
                if (!a._Carregar(caminho)) return null;
                a._alvo = alvo;
                alvo.Source = a._tela;
                a._Iniciar();
                return a;
            }
            catch
            {
                try { a.Dispose(); } catch { }
                return null;
            }
        }

        private bool _Carregar(string caminho)
        {
            GifBitmapDecoder dec = new GifBitmapDecoder(new Uri(caminho, UriKind.Absolute),
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (dec.Frames.Count == 0) return false;
            // The canvas uses the GIF logical screen size from the file header and falls back to
            // the first frame's pixel size when that metadata is absent.
            _larg = _Consulta(dec.Metadata, "/logscrdesc/Width", dec.Frames[0].PixelWidth);
            _alt = _Consulta(dec.Metadata, "/logscrdesc/Height", dec.Frames[0].PixelHeight);
            if (_larg <= 0 || _alt <= 0) return false;
            foreach (BitmapFrame f in dec.Frames)
            {
                BitmapMetadata fm = f.Metadata as BitmapMetadata;
                // GIF delays are stored in hundredths of a second; a value of 0 or 1 becomes 10,
                // so frames always last at least 20 ms, and a missing delay gives 100 ms.
                int atraso = _Consulta(fm, "/grctlext/Delay", 10);
                if (atraso <= 1) atraso = 10; // GIF sem atraso
                _quadros.Add(new Quadro
                {
                    Fonte = f,
                    Area = new Int32Rect(_Consulta(fm, "/imgdesc/Left", 0), _Consulta(fm, "/imgdesc/Top", 0),
                        _Consulta(fm, "/imgdesc/Width", f.PixelWidth), _Consulta(fm, "/imgdesc/Height", f.PixelHeight)),
                    AtrasoMs = atraso * 10,
                    Descarte = _Consulta(fm, "/grctlext/Disposal", 0)
                });
            }
            // A single-frame GIF yields null from Tocar, leaving the caller to show it as an
            // ordinary image.
            if (_quadros.Count < 2) return false; // imagem estatica: o Image normal basta
            _tela = new WriteableBitmap(_larg, _alt, 96, 96, PixelFormats.Pbgra32, null);
            _backup = new byte[_larg * _alt * 4];
            return true;
        }

        /// <summary>
        /// Reads one metadata value as an int and returns the default when the metadata is null,
        /// the query is missing, or the conversion throws.
        /// </summary>
        private static int _Consulta(BitmapMetadata md, string caminho, int padrao)
        {
            try
            {
                if (md == null) return padrao;
                object v = md.GetQuery(caminho);
                if (v == null) return padrao;
                return Convert.ToInt32(v);
            }
            catch { return padrao; }
        }

        private void _Iniciar()
        {
            _i = 0;
            _Desenhar(_quadros[0]);
            _timer = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(_quadros[0].AtrasoMs)
            };
            _timer.Tick += (s, e) =>
            {
                if (_morto) return;
                Quadro atual = _quadros[_i];
                _Descartar(atual);
                _i = (_i + 1) % _quadros.Count;
                Quadro novo = _quadros[_i];
                _Desenhar(novo);
                _timer.Interval = TimeSpan.FromMilliseconds(novo.AtrasoMs);
            };
            _timer.Start();
        }

        private void _Desenhar(Quadro q)
        {
            try
            {
                // Disposal 3 ("restore previous") needs the whole canvas as it looked before this
                // frame was drawn, which _Descartar writes back afterwards.
                if (q.Descarte == 3) _tela.CopyPixels(_backup, _larg * 4, 0); // guarda p/ restaurar depois
                int st = q.Area.Width * 4;
                byte[] px = new byte[st * q.Area.Height];
                new FormatConvertedBitmap(q.Fonte, PixelFormats.Pbgra32, null, 0).CopyPixels(px, st, 0);
                byte[] fundo = new byte[px.Length];
                _tela.CopyPixels(new Int32Rect(q.Area.X, q.Area.Y, q.Area.Width, q.Area.Height), fundo, st, 0);
                // Composites the premultiplied frame over the canvas. A fully transparent pixel
                // keeps the canvas pixel, an opaque one replaces it, and a partial one adds
                // background times (255 - a) / 255. For example, a = 128 over a background channel
                // of 200 adds 200 * 127 / 255 = 99 to the source channel.
                for (int k = 0; k < px.Length; k += 4)
                {
                    byte a = px[k + 3];
                    if (a == 0) { px[k] = fundo[k]; px[k + 1] = fundo[k + 1]; px[k + 2] = fundo[k + 2]; px[k + 3] = fundo[k + 3]; }
                    else if (a < 255)
                    {
                        int inv = 255 - a;
                        px[k] = (byte)(px[k] + fundo[k] * inv / 255);
                        px[k + 1] = (byte)(px[k + 1] + fundo[k + 1] * inv / 255);
                        px[k + 2] = (byte)(px[k + 2] + fundo[k + 2] * inv / 255);
                        px[k + 3] = (byte)(a + fundo[k + 3] * inv / 255);
                    }
                }
                // Writes the composited block at the frame's offset; any exception in this method
                // is swallowed, and the frame is simply skipped.
                _tela.WritePixels(new Int32Rect(0, 0, q.Area.Width, q.Area.Height), px, st, q.Area.X, q.Area.Y);
            }
            catch { }
        }

        private void _Descartar(Quadro q)
        {
            try
            {
                // Disposal 2 clears only the frame's own rectangle to all-zero bytes, which is
                // fully transparent in Pbgra32.
                if (q.Descarte == 2)
                {
                    int st = q.Area.Width * 4;
                    byte[] limpo = new byte[st * q.Area.Height];
                    _tela.WritePixels(new Int32Rect(0, 0, q.Area.Width, q.Area.Height), limpo, st, q.Area.X, q.Area.Y);
                }
                else if (q.Descarte == 3)
                {
                    // Disposal 3 restores the entire canvas from the snapshot taken in _Desenhar;
                    // other disposal values leave the frame in place for the next one to draw
                    // over.
                    _tela.WritePixels(new Int32Rect(0, 0, _larg, _alt), _backup, _larg * 4, 0, 0);
                }
            }
            catch { }
        }

        /// <summary>
        /// The logical screen size, exposed as double so callers can size the Image; it is 0 when
        /// loading failed.
        /// </summary>
        public double Largura { get { return _larg; } }
        public double Altura { get { return _alt; } }

        public void Dispose()
        {
            if (_morto) return;
            _morto = true;
            try { if (_timer != null) { _timer.Stop(); _timer = null; } } catch { }
            try { if (_alvo != null) _alvo.Source = null; } catch { }
            _quadros.Clear();
            _tela = null;
            _backup = null;
        }

        /// <summary>
        /// One decoded frame, holding its source bitmap, its placement rectangle on the canvas, its
        /// delay in milliseconds and its raw GIF disposal code.
        /// </summary>
        private sealed class Quadro
        {
            public BitmapSource Fonte;
            public Int32Rect Area;
            public int AtrasoMs;
            public int Descarte;
        }
    }
}
