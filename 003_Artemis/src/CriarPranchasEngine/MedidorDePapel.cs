using System.Collections.Generic;
using System.Linq;
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace CriarPranchasEngine
{
    /// <summary>
    /// Tamanho no papel de uma vista (mm), medido do View.Outline e cacheado por vista.
    ///
    /// <para>Quando o contorno nao pode ser medido, usa-se uma estimativa:
    /// o recorte da vista no papel, CropBox x Scale. Essa estimativa fica marcada
    /// como "estimada".</para>
    /// </summary>
    public struct TamanhoEmPapel
    {
        public double LarguraMm;
        public double AlturaMm;
        public bool Estimado;       // true: tamanho nao veio do View.Outline
        public string Fonte;        // "View.Outline" | "CropBox/Scale" | motivo do desconhecido
        // Provisorio: estimativa inicial, sem medir o Outline; a medicao definitiva
        // pode substitui-la.
        public bool Provisorio;
        // Caixa de recorte (CropBox/Scale), guardada tambem nas medidas pelo Outline.
        public double CropLarguraMm;
        public double CropAlturaMm;
        /// <summary>
        /// The 0.5 mm threshold means that a measurement of zero or near zero counts as not known.
        /// </summary>
        public bool CropConhecido { get { return CropLarguraMm > 0.5 && CropAlturaMm > 0.5; } }
        public bool Conhecido { get { return LarguraMm > 0.5 && AlturaMm > 0.5; } }

        public static TamanhoEmPapel Desconhecido(string fonte)
        {
            var t = new TamanhoEmPapel();
            t.LarguraMm = 0; t.AlturaMm = 0; t.Estimado = true; t.Fonte = fonte;
            return t;
        }

        public override string ToString()
        {
            if (!Conhecido) return "tamanho desconhecido";
            string s = LarguraMm.ToString("0") + "x" + AlturaMm.ToString("0") + " mm";
            return Estimado ? s + " (est.)" : s;
        }
    }

    /// <summary>
    /// Relogios leves para a calibracao de desempenho (L-10): soma de ticks por rotulo.
    /// Marca(rotulo) mede o tempo desde a ultima marca; Mede(rotulo, f) cronometra f.
    /// </summary>
    public sealed class Relogios
    {
        private readonly Dictionary<string, long> _soma = new Dictionary<string, long>();
        private long _ultimo = Stopwatch.GetTimestamp();

        private void _Somar(string nome, long d)
        {
            long v;
            _soma.TryGetValue(nome, out v);
            _soma[nome] = v + d;
        }

        public void Marca(string nome)
        {
            long agora = Stopwatch.GetTimestamp();
            _Somar(nome, agora - _ultimo);
            // The timestamp is read again so that the time spent in _Somar is not charged to the
            // next mark.
            _ultimo = Stopwatch.GetTimestamp();
        }

        public T Mede<T>(string nome, Func<T> f)
        {
            long t0 = Stopwatch.GetTimestamp();
            try { return f(); }
            finally { _Somar(nome, Stopwatch.GetTimestamp() - t0); }
        }

        public string Resumo()
        {
            // Milliseconds per tick, for example at 10,000,000 ticks per second each tick is
            // 0.0001 ms.
            double ms = 1000.0 / Stopwatch.Frequency;
            return string.Join(", ", _soma.OrderByDescending(k => k.Value)
                .Select(k => k.Key + " " + ((long)(k.Value * ms)).ToString()));
        }
    }

    public static class MedidorDePapel
    {
        // Limite de sanidade para o contorno medido, em mm.
        private const double TETO_MM = 3000.0;

        // cache por Id da vista
        private static readonly Dictionary<long, TamanhoEmPapel> _cache = new Dictionary<long, TamanhoEmPapel>();

        /// <summary>Limpa o cache; chamar quando o documento mudar.</summary>
        public static void LimparCache() { _cache.Clear(); }

        private const double FT_MM = 304.8;   // pes -> mm

        /// <summary>
        /// Mede o tamanho da vista no papel pelo View.Outline; sem ele, cai para a
        /// estimativa pelo recorte (CropBox/Scale).
        /// </summary>
        public static TamanhoEmPapel Medir(View view)
        {
            if (view == null) return TamanhoEmPapel.Desconhecido("sem vista");
            long key;
            // If the id cannot be read, the key is -1 and the result is still returned but never
            // cached.
            try { key = ElementIdCompat.ValorId(view.Id); } catch { key = -1; }
            TamanhoEmPapel cached;
            // The cache is keyed only by element id and does not track the document, so
            // LimparCache must run when the document changes.
            if (key >= 0 && _cache.TryGetValue(key, out cached)) return cached;
            var m = _Medir(view);
            if (key >= 0) _cache[key] = m;
            return m;
        }

        /// <summary>
        /// Estimativa sem medir o Outline: usa o cache se a vista ja foi medida, senao o recorte.
        /// A medicao definitiva pode substituir a estimativa.
        /// </summary>
        public static TamanhoEmPapel Estimar(View view)
        {
            if (view == null) return TamanhoEmPapel.Desconhecido("sem vista");
            if (view is ViewSchedule)
                return TamanhoEmPapel.Desconhecido("tabela");
            long key;
            try { key = ElementIdCompat.ValorId(view.Id); } catch { key = -1; }
            TamanhoEmPapel cached;
            // Estimar reuses a definitive measurement when one exists, but it never writes to the
            // cache, so a provisional estimate cannot hide a later Medir.
            if (key >= 0 && _cache.TryGetValue(key, out cached)) return cached;
            double cw, ch;
            _Recorte(view, out cw, out ch);
            if (cw > 0.5 && ch > 0.5)
                return new TamanhoEmPapel
                {
                    LarguraMm = cw, AlturaMm = ch, Estimado = true, Provisorio = true,
                    Fonte = "CropBox/Scale", CropLarguraMm = cw, CropAlturaMm = ch
                };
            var d = TamanhoEmPapel.Desconhecido("ainda nao medida");
            d.Provisorio = true;
            return d;
        }

        /// <summary>
        /// Preenche o contorno da vista (View.Outline) no GeoVista quando ele ainda nao existe.
        /// </summary>
        public static void CompletarContorno(View view, GeoVista g)
        {
            if (view == null || g == null || g.Outline != null) return;
            try
            {
                BoundingBoxUV o = view.Outline;
                if (o != null)
                    g.Outline = new double[]
                        { o.Min.U, o.Min.V, o.Max.U, o.Max.V };
            }
            catch { }
        }

        /// <summary>Recorte da vista (CropBox/Scale), em mm — referencia minima, so como o necessario.</summary>
        private static void _Recorte(View view, out double cw, out double chh)
        {
            cw = 0; chh = 0;
            try
            {
                int scale = view.Scale;
                if (scale > 0 && view.CropBoxActive)
                {
                    BoundingBoxXYZ crop = view.CropBox;
                    // Feet times 304.8 gives mm at model size, and dividing by the scale gives
                    // paper size. For example, a 100 ft crop at 1:100 is 304.8 mm.
                    cw = (crop.Max.X - crop.Min.X) * 304.8 / scale;
                    chh = (crop.Max.Y - crop.Min.Y) * 304.8 / scale;
                    // Crops of 0.5 mm or less in either direction count as no crop at all.
                    if (cw <= 0.5 || chh <= 0.5) { cw = 0; chh = 0; }
                }
            }
            catch { cw = 0; chh = 0; }
        }

        private static TamanhoEmPapel _Medir(View view)
        {
            // 1. Tabelas nao sao medidas aqui.
            if (view is ViewSchedule)
                return TamanhoEmPapel.Desconhecido("tabela");

            // 2. Estimativa para o caso em que ainda nao foi possivel medir.
            double cw, chh;
            // The crop size is computed first so it can be stored alongside the Outline result and
            // also serve as the fallback.
            _Recorte(view, out cw, out chh);

            // 3. Medicao real.
            try
            {
                BoundingBoxUV outline = view.Outline; // pode lancar em vista 3D/cat. incompativel
                if (outline != null)
                {
                    // Outline values are in feet on paper, so only the mm conversion is applied
                    // and there is no scale factor.
                    double w = (outline.Max.U - outline.Min.U) * 304.8;
                    double h = (outline.Max.V - outline.Min.V) * 304.8;
                    // sanidade: contornos acima do teto sao descartados
                    if (w > 0.5 && h > 0.5 && w < TETO_MM && h < TETO_MM)
                        return new TamanhoEmPapel
                        {
                            LarguraMm = w, AlturaMm = h, Estimado = false,
                            Fonte = "View.Outline", CropLarguraMm = cw, CropAlturaMm = chh
                        };
                }
            }
            catch { /* continue to formula */ }
            if (cw > 0.5 && chh > 0.5)
                return new TamanhoEmPapel
                {
                    LarguraMm = cw, AlturaMm = chh, Estimado = true,
                    Fonte = "CropBox/Scale", CropLarguraMm = cw, CropAlturaMm = chh
                };
            return TamanhoEmPapel.Desconhecido("sem outline");
        }
    }
}
