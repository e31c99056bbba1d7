using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;

namespace Artemis.FrontEnd.CriarPranchasFE
{
    /// <summary>
    /// Geometria e desenho da miniatura da folha. A folha e o papel -- nao o painel --
    /// e que decidem a escala.
    ///
    /// Escala unica nos dois eixos (uniform letterbox), tirada da folha, e a folha
    /// sai sempre centrada dentro do painel.
    /// </summary>
    internal static class MiniaturaDeLayout
    {
        /// <summary>
        /// Nomes da UI dos esqueletos, por indice.
        /// </summary>
        public static readonly string[] NomesEsqueletos = { "Uma zona", "Duas lado a lado", "Planta + cortes + legenda", "Grade 2 x 2" };

        // ---------------- geometria ----------------

        /// <summary>caixa em pixels + escala. Valida = falso quando nao ha informacao suficiente.</summary>
        public static GeometriaFolha Calcular(LayoutTemplate t, double canvasW, double canvasH,
            double padding, double folhaWmm = 0, double folhaHmm = 0, AreaUtilFolha? area = null)
        {
            var g = new GeometriaFolha { CanvasW = canvasW, CanvasH = canvasH };

            // A sheet size passed in wins over the template's, and an unknown or non-positive size
            // falls back to 841x594 mm.
            double fw = folhaWmm > 0 ? folhaWmm : (t != null && t.LarguraMm > 0 ? t.LarguraMm : 841);
            double fh = folhaHmm > 0 ? folhaHmm : (t != null && t.AlturaMm > 0 ? t.AlturaMm : 594);

            // Negative template margins are clamped to 0. Without a template the fallback margins
            // are 25 mm on the left and 10 mm on the other sides.
            double mEsq = t != null ? Math.Max(0, t.MargemEsq) : 25;
            double mDir = t != null ? Math.Max(0, t.MargemDir) : 10;
            double mSup = t != null ? Math.Max(0, t.MargemSup) : 10;
            double mInf = t != null ? Math.Max(0, t.MargemInf) : 10;

            // A valid usable area replaces the margins as given, with no clamping, and also
            // carries the occupied rectangles that are drawn later.
            if (area.HasValue && area.Value.Valida)
            {
                // o quadro real vence o chute das margens
                mEsq = area.Value.Esq; mDir = area.Value.Dir; mSup = area.Value.Sup; mInf = area.Value.Inf;
                g.CarimboMm  = area.Value.Ocupado;
                g.FonteAreaUtil = area.Value.Fonte;
            }

            double innerW = canvasW - 2 * padding;
            double innerH = canvasH - 2 * padding;
            // Returning the bare object with Escala unset leaves it invalid, so callers that check
            // Valida draw nothing instead of dividing by zero.
            if (innerW <= 1 || innerH <= 1 || fw <= 0 || fh <= 0) return g;

            // One scale for both axes keeps the sheet's proportions. Example: an 841x594 sheet in
            // a 400x300 inner area gives min(0.4756, 0.5051) = 0.4756 px/mm, so the width fills
            // and the height leaves about 8.6 px above and below.
            double esc = Math.Min(innerW / fw, innerH / fh);      // UNIFORME -- folha nunca
            if (esc <= 0) return g;                                // sai do proprio formato

            g.LarguraMm = fw; g.AlturaMm = fh; g.Escala = esc;
            g.FolhaW = fw * esc; g.FolhaH = fh * esc;
            // Offsets split the leftover space evenly, so the sheet is always centred whatever the
            // padding.
            g.OX = (canvasW - g.FolhaW) / 2.0;
            g.OY = (canvasH - g.FolhaH) / 2.0;
            g.MargemEsqPx = mEsq * esc;
            g.MargemTopPx = mSup * esc;
            // The usable size is floored at 1 mm, so margins wider than the sheet still give a
            // non-zero area to divide by.
            g.UtilWMm = Math.Max(1, fw - mEsq - mDir);
            g.UtilHMm = Math.Max(1, fh - mSup - mInf);
            g.UtilW = g.UtilWMm * esc;
            g.UtilH = g.UtilHMm * esc;
            return g;
        }

        /// <summary>
        /// Retangulo de uma zona em pixels do canvas. XPercent/YPercent sao o canto inferior
        /// esquerdo da zona na area util, em %, com Y de baixo para cima.
        /// </summary>
        public static Rect RegiaoPx(LayoutRegion r, GeometriaFolha g)
        {
            double left = g.OX + g.MargemEsqPx + g.UtilW * (r.XPercent / 100.0);
            // Y is measured from the bottom, so the top edge is the zone's upper bound (YPercent +
            // HeightPercent) flipped from 100. Example: Y=15, H=30 gives 100-15-30 = 55% of the
            // usable height below the usable top.
            double top  = g.OY + g.MargemTopPx + g.UtilH * (100.0 - r.YPercent - r.HeightPercent) / 100.0;
            // The width and height are floored at 1 px, so a zero-percent zone still has a
            // rectangle that can be hit and drawn.
            double w = Math.Max(1, g.UtilW * r.WidthPercent / 100.0);
            double h = Math.Max(1, g.UtilH * r.HeightPercent / 100.0);
            return new Rect(left, top, w, h);
        }

        /// <summary>Tamanho (mm) que a zona oferece, % x area util.</summary>
        public static void RegiaoMm(LayoutRegion r, GeometriaFolha g, out double wMm, out double hMm)
        {
            wMm = g.UtilWMm * r.WidthPercent / 100.0;
            hMm = g.UtilHMm * r.HeightPercent / 100.0;
        }

        /// <summary>
        /// Zona mais especifica que contem um ponto. Zonas podem se sobrepor; vence a de
        /// menor area. Divisores nao contam.
        /// </summary>
        public static LayoutRegion ZonaEm(Point p, LayoutTemplate t, GeometriaFolha g)
        {
            if (t == null || !g.Valida) return null;
            LayoutRegion melhor = null;
            double menor = double.MaxValue;
            foreach (var r in t.Regions)
            {
                // Divisors are drawn but never count as a target. Only the strict minimum area
                // replaces the current best, so among zones of equal area the first in Regions
                // wins.
                if (r.RegionType == "divisor") continue;
                Rect rp = RegiaoPx(r, g);
                if (!rp.Contains(p)) continue;
                double area = rp.Width * rp.Height;
                if (area < menor) { menor = area; melhor = r; }
            }
            return melhor;
        }

        /// <summary>
        /// Retangulo da vista dentro da zona. Sem tamanho de papel conhecido: a zona,
        /// contraida um pouco para nao tocar a borda. Com papel: o tamanho real,
        /// centrado na zona.
        /// </summary>
        public static Rect VistaNaZonaPx(TamanhoEmPapel papel, LayoutRegion r, GeometriaFolha g,
            out bool cabe, out bool conhecido)
        {
            Rect zona = RegiaoPx(r, g);
            conhecido = papel.Conhecido;
            // With no paper size there is nothing to measure, so the zone is shrunk by 8% overall
            // (4% on each side) and is always reported as fitting.
            if (!conhecido) { cabe = true; return Deflate(zona, 0.08); }

            double zWmm, zHmm;
            // The fit test uses millimetres, not the pixel rectangle, so the answer does not
            // depend on the preview's scale.
            cabe = CabeNaZona(papel, r, g, out zWmm, out zHmm);
            double w = papel.LarguraMm * g.Escala;
            double h = papel.AlturaMm * g.Escala;
            // centrada no centro da zona, mas DEIXA estourar: esmagar a vista para caber
            // esconderia que ela nao cabe.
            double cx = zona.X + zona.Width / 2, cy = zona.Y + zona.Height / 2;
            return new Rect(cx - w / 2, cy - h / 2, w, h);
        }

        /// <summary>Vista cabe na zona que tem? Usa MM (a fronteira e de TAMANHO). Com uma
        /// folga de 0,5 mm: o retangulo via float pode sobrar 1e-13 e virar "nao cabe" falso.</summary>
        public static bool CabeNaZona(TamanhoEmPapel papel, LayoutRegion r, GeometriaFolha g,
            out double zonaWmm, out double zonaHmm)
        {
            RegiaoMm(r, g, out zonaWmm, out zonaHmm);
            if (!papel.Conhecido) return true;                  // sem papel: nao afirma nada
            // The 0.5 mm allowance applies on each axis on its own. Example: a 420.3 mm wide view
            // still fits a 420 mm zone.
            return papel.LarguraMm <= zonaWmm + 0.5 && papel.AlturaMm <= zonaHmm + 0.5;
        }

        public static Rect Deflate(Rect r, double fracao)
        {
            double dx = r.Width * fracao, dy = r.Height * fracao;
            // Deflate keeps the centre and floors the result at 1 px. With fracao 0.08 a 100 px
            // box becomes 92 px, offset by 4 px.
            return new Rect(r.X + dx / 2, r.Y + dy / 2, Math.Max(1, r.Width - dx), Math.Max(1, r.Height - dy));
        }

        // ---------------- imantacao ----------------

        /// <summary>
        /// Linhas candidatas para imantar uma vista solta: as bordas/centros da area util,
        /// das outras zonas e de quaisquer outras vistas ja posicionadas. Em pixels do canvas.
        /// </summary>
        public static void CandidatosDeSnap(GeometriaFolha g, LayoutTemplate t,
            IEnumerable<Rect> outrasVistas, out List<double> xs, out List<double> ys)
        {
            xs = new List<double>(); ys = new List<double>();
            // An invalid geometry yields empty lists, so Snap finds no guide and leaves the
            // rectangle where it is.
            if (!g.Valida) return;
            Rect u = g.AreaUtilPx;
            // Each source adds three lines per axis: its two edges and its centre. The lists may
            // hold duplicates, which is harmless because only the nearest one is kept.
            xs.Add(u.Left); xs.Add(u.Right); xs.Add(u.Left + u.Width / 2);
            ys.Add(u.Top);  ys.Add(u.Bottom); ys.Add(u.Top + u.Height / 2);
            if (t != null)
                foreach (var r in t.Regions)
                {
                    if (r.RegionType == "divisor") continue;
                    Rect rp = RegiaoPx(r, g);
                    xs.Add(rp.Left); xs.Add(rp.Right); xs.Add(rp.Left + rp.Width / 2);
                    ys.Add(rp.Top);  ys.Add(rp.Bottom); ys.Add(rp.Top + rp.Height / 2);
                }
            // The caller should leave out the view being dragged, or it would snap to its own
            // edges with zero distance.
            if (outrasVistas != null)
                foreach (var o in outrasVistas)
                {
                    xs.Add(o.Left); xs.Add(o.Right); xs.Add(o.Left + o.Width / 2);
                    ys.Add(o.Top);  ys.Add(o.Bottom); ys.Add(o.Top + o.Height / 2);
                }
        }

        public struct Guia { public bool Vertical; public double Px; }

        /// <summary>
        /// Imanta o retangulo (em pixels do canvas) na melhor guia proxima, nos dois eixos
        /// de forma independente. Devolve o retangulo ja assentado e as guias para desenhar.
        /// Tolerancia em pixels do canvas.
        /// </summary>
        public static Rect Snap(Rect r, List<double> xs, List<double> ys, double tolPx, out List<Guia> guias)
        {
            guias = new List<Guia>();
            double desX = 0, desY = 0;
            double menor = double.MaxValue;
            double guiaX = 0, guiaY = 0;
            double menorY = double.MaxValue;

            double[] arestasX = { r.Left, r.Left + r.Width / 2, r.Right };
            double[] arestasY = { r.Top, r.Top + r.Height / 2, r.Bottom };

            // Each of the three features of the rectangle is tried against each guide. The strict
            // < means that on a tie the first pair found is kept.
            if (xs != null)
                foreach (double gx in xs)
                    foreach (double a in arestasX)
                    {
                        double d = Math.Abs(gx - a);
                        // The offset moves the whole rectangle, so it keeps its size and only the
                        // matched edge or centre lands on the guide.
                        if (d <= tolPx && d < menor) { menor = d; desX = gx - a; guiaX = gx; }
                    }
            if (ys != null)
                foreach (double gy in ys)
                    foreach (double a in arestasY)
                    {
                        double d = Math.Abs(gy - a);
                        if (d <= tolPx && d < menorY) { menorY = d; desY = gy - a; guiaY = gy; }
                    }

            // A guide is reported only for an axis that actually snapped. The other axis keeps an
            // offset of 0.
            if (menor < double.MaxValue) guias.Add(new Guia { Vertical = true, Px = guiaX });
            if (menorY < double.MaxValue) guias.Add(new Guia { Vertical = false, Px = guiaY });
            return new Rect(r.X + desX, r.Y + desY, r.Width, r.Height);
        }

        /// <summary>Prende o retangulo dentro da folha (vista solta nao pode sair pra fora do papel).</summary>
        public static Rect DentroDaFolha(Rect r, GeometriaFolha g)
        {
            Rect f = g.FolhaPx;
            double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            // A rectangle larger than the sheet on an axis has its centre clamped to the sheet's
            // extent, so it overhangs evenly instead of jumping to one side.
            double minX = r.Width <= f.Width ? f.Left + r.Width / 2 : f.Left;
            double maxX = r.Width <= f.Width ? f.Right - r.Width / 2 : f.Right;
            double minY = r.Height <= f.Height ? f.Top + r.Height / 2 : f.Top;
            double maxY = r.Height <= f.Height ? f.Bottom - r.Height / 2 : f.Bottom;
            cx = Math.Max(minX, Math.Min(maxX, cx));
            cy = Math.Max(minY, Math.Min(maxY, cy));
            return new Rect(cx - r.Width / 2, cy - r.Height / 2, r.Width, r.Height);
        }

        // ---------------- posicao livre e dimensoes reais ----------------

        /// <summary>Centro de um retangulo em pixels -> posicao em mm na folha (origem embaixo-esquerda).</summary>
        public static PosicaoNaFolha CentroPxParaMm(Rect rPx, GeometriaFolha g)
        {
            double cx = rPx.X + rPx.Width / 2, cy = rPx.Y + rPx.Height / 2;
            return new PosicaoNaFolha
            {
                XMm = (cx - g.OX) / g.Escala,
                YMm = (g.OY + g.FolhaH - cy) / g.Escala,
                FolhaWMm = g.LarguraMm, FolhaHMm = g.AlturaMm
            };
        }

        /// <summary>Retangulo em pixels para uma vista livre: dimensoes dadas, centro na posicao dela.
        /// Ignora o tamanho da zona.</summary>
        public static Rect RetanguloPorPosicao(PosicaoNaFolha p, double wPx, double hPx, GeometriaFolha g)
        {
            // If the sheet has changed size since the position was saved, X and Y are scaled in
            // proportion. Example: a position saved on 841 mm drawn on 594 mm uses 594/841 =
            // 0.706. A stored size of 0 means no rescaling.
            double escX = p.FolhaWMm > 0 ? g.LarguraMm / p.FolhaWMm : 1;
            double escY = p.FolhaHMm > 0 ? g.AlturaMm / p.FolhaHMm : 1;
            double cx = g.OX + p.XMm * escX * g.Escala;
            double cy = g.OY + g.FolhaH - p.YMm * escY * g.Escala;
            return new Rect(cx - wPx / 2, cy - hPx / 2, wPx, hPx);
        }

        /// <summary>
        /// Retangulo da vista na miniatura. COM posicao livre: tamanho do encaixe e
        /// centro na posicao que o usuario arrastou; `cabe` responde pela folha. SEM posicao:
        /// o encaixe da vista na zona, e `cabe` responde pela zona, em MM.
        /// </summary>
        public static Rect RectDaVista(TamanhoEmPapel papel, LayoutRegion zona, PosicaoNaFolha? pos,
            GeometriaFolha g, out bool cabe, out bool conhecido)
        {
            Rect aEncaixar = VistaNaZonaPx(papel, zona, g, out cabe, out conhecido);
            if (!pos.HasValue || !pos.Value.Valida) return aEncaixar;

            // The free rectangle takes the fitted size from VistaNaZonaPx and only moves the
            // centre, so the view's size still comes from the paper or the zone.
            Rect livre = RetanguloPorPosicao(pos.Value, aEncaixar.Width, aEncaixar.Height, g);
            // Once the view is placed freely, fit means lying inside the sheet, not inside the
            // zone. An unknown size always counts as fitting.
            cabe = !conhecido || CabeNaFolha(livre, g);
            return livre;
        }

        /// <summary>Tudo dentro do quadro do papel? (em pixels, com folga de 0,5)</summary>
        public static bool CabeNaFolha(Rect rPx, GeometriaFolha g)
        {
            Rect f = g.FolhaPx;
            return rPx.Left >= f.Left - 0.5 && rPx.Top >= f.Top - 0.5
                && rPx.Right <= f.Right + 0.5 && rPx.Bottom <= f.Bottom + 0.5;
        }

        /// <summary>
        /// Retangulo onde a IMAGEM aparece dentro do retangulo da vista.
        /// Com o crop em mm: proporcao EXATA (largura e altura partem da mesma escala),
        /// centrada na vista. Sem crop, ou crop maior que a vista: o proprio retangulo da vista.
        /// </summary>
        public static Rect RetanguloDaImagem(Rect vistaPx, TamanhoEmPapel papel,
            double escalaPxPorMm, out string fonte)
        {
            fonte = "outline";
            // The fallback source is "outline", and the source is set to "crop" only when the crop
            // image is actually used.
            if (!papel.CropConhecido || escalaPxPorMm <= 0) return vistaPx;
            double iw = papel.CropLarguraMm * escalaPxPorMm, ih = papel.CropAlturaMm * escalaPxPorMm;
            // crop maior que a caixa: fica o retangulo da vista
            if (iw > vistaPx.Width + 0.5 || ih > vistaPx.Height + 0.5) return vistaPx;
            fonte = "crop";
            return new Rect(vistaPx.X + (vistaPx.Width - iw) / 2,
                            vistaPx.Y + (vistaPx.Height - ih) / 2, iw, ih);
        }

        // ---------------- QA ----------------

        /// <summary>
        /// Quantos pares de vistas se sobrepoem. Duas vistas dentro da mesma zona
        /// podem cair uma em cima da outra.
        /// </summary>
        public static int ContarSobreposicoes(IList<Rect> rects, double folgaPx = 0.5)
        {
            if (rects == null) return 0;
            int n = 0;
            for (int i = 0; i < rects.Count; i++)
                for (int j = i + 1; j < rects.Count; j++)
                {
                    Rect a = rects[i], b = rects[j];
                    // Edges that merely touch, or overlap by no more than folgaPx, count as
                    // separate. Each pair is counted once, in O(n²).
                    bool sep = a.Right <= b.Left + folgaPx || b.Right <= a.Left + folgaPx
                            || a.Bottom <= b.Top + folgaPx || b.Bottom <= a.Top + folgaPx;
                    if (!sep) n++;
                }
            return n;
        }

        /// <summary>
        /// Tipo de zona que casa com um tipo de vista.
        /// </summary>
        public static string TipoDeZonaPara(PlaceableType tipo)
        {
            switch (tipo)
            {
                case PlaceableType.PlantaBaixa:
                case PlaceableType.PlantaForro:
                case PlaceableType.PlantaArea:
                case PlaceableType.PlantaEngenharia: return "planta";
                case PlaceableType.Elevacao:         return "elevacao";
                case PlaceableType.Corte:            return "corte";
                case PlaceableType.Vista3D:          return "3d";
                case PlaceableType.Detalhe:
                case PlaceableType.Desenho:          return "detalhe";
                case PlaceableType.Legenda:          return "legenda";
                case PlaceableType.Tabela:
                case PlaceableType.ListaMateriais:   return "tabela";
                default:                             return "livre";
            }
        }

        /// <summary>Vista casa com a zona? Zona 'livre' (ou sem tipo) aceita qualquer coisa.</summary>
        public static bool TipoCasa(PlaceableType tipo, string regionType)
        {
            // A null, empty or "livre" zone accepts every view type. Otherwise the match is exact,
            // so a view mapped to "livre" fits only free zones.
            if (string.IsNullOrEmpty(regionType) || regionType == "livre") return true;
            return TipoDeZonaPara(tipo) == regionType;
        }

        // ---------------- icones ----------------

        /// <summary>
        /// Geometria de icone (path) por tipo de vista -- o simbolo convencional da
        /// planta/corte/elevacao, como o projetista conhece.
        /// </summary>
        public static string IconePara(PlaceableType tipo)
        {
            switch (tipo)
            {
                case PlaceableType.PlantaBaixa:
                case PlaceableType.PlantaForro:
                case PlaceableType.PlantaArea:    // mesmo simbolo -- a vista de area e uma planta com outro filtro
                    // a planta vista de cima: contorno + divisoes internas
                    return "M 2.5,3 L 13.5,3 L 13.5,13 L 2.5,13 Z M 2.5,8 L 9,8 M 9,3 L 9,13";
                case PlaceableType.Elevacao:
                    return "M 2,13 L 14,13 M 3,13 L 3,6 L 8,3 L 13,6 L 13,13 M 6,13 L 6,9 L 10,9 L 10,13";
                case PlaceableType.Corte:
                    return "M 2,11 L 14,11 M 4,11 L 4,6 M 12,11 L 12,6 M 4,6 L 6.5,3.5 M 12,6 L 9.5,3.5";
                case PlaceableType.Vista3D:
                    return "M 8,2 L 14,5.5 L 14,11 L 8,14.5 L 2,11 L 2,5.5 Z M 2,5.5 L 8,9 L 14,5.5 M 8,9 L 8,14.5";
                case PlaceableType.Desenho:
                    return "M 3,13 L 3,10.5 L 10.5,3 L 13,5.5 L 5.5,13 Z M 9,4.5 L 11.5,7";
                case PlaceableType.Imagem:
                    return "M 2,3 L 14,3 L 14,13 L 2,13 Z M 2,11 L 6,7.5 L 9,10 L 11,8.5 L 14,11";
                case PlaceableType.Detalhe:
                    return "M 6.5,2.5 A 4,4 0 1 0 6.5,10.5 A 4,4 0 1 0 6.5,2.5 M 9.5,9.5 L 13.5,13.5";
                case PlaceableType.Legenda:
                    return "M 3,4 L 13,4 M 3,8 L 13,8 M 3,12 L 13,12";
                case PlaceableType.Tabela:
                case PlaceableType.ListaMateriais:
                    return "M 2.5,3 L 13.5,3 L 13.5,13 L 2.5,13 Z M 2.5,6.5 L 13.5,6.5 M 2.5,10 L 13.5,10 M 6.5,3 L 6.5,13";
                default:
                    return "M 8,3 A 5,5 0 1 0 8,13 A 5,5 0 1 0 8,3"; // indefinido
            }
        }

        public static Color CorDaZona(string regionType)
        {
            // This throws if the colour string returned for the type cannot be parsed.
            return (Color)ColorConverter.ConvertFromString(LayoutManager.GetRegionTypeColor(regionType));
        }

        public static Color CorDoTipo(PlaceableType tipo) { return CorDaZona(TipoDeZonaPara(tipo)); }

        // ---------------- desenho de zonas ----------------

        /// <summary>Canvas da miniatura completa (folha inteira com zonas). Folha centrada, sem cortar.</summary>
        public static Canvas Desenhar(LayoutTemplate t, double wPx, double hPx)
        {
            var cv = new Canvas { Width = wPx, Height = hPx, Background = Brushes.Transparent, ClipToBounds = true, IsHitTestVisible = false, SnapsToDevicePixels = true };
            // The padding is small so that the zones use as much of the thumbnail as possible.
            const double padding = 3; // folga minima: as zonas usam o maximo do papel disponivel
            GeometriaFolha g = Calcular(t, wPx, hPx, padding);
            if (!g.Valida) return cv;

            DesenharFolha(cv, g, false);
            if (t != null) foreach (var r in t.Regions) DesenharRegiao(cv, r, g, false, false);
            return cv;
        }

        /// <summary>Folha (papel + margens + carimbo) na escala da miniatura.</summary>
        public static void DesenharFolha(Canvas cv, GeometriaFolha g, bool detalhe)
        {
            var folha = new System.Windows.Shapes.Rectangle
            {
                Width = g.FolhaW, Height = g.FolhaH,
                Fill = Brushes.White,
                Stroke = ArtemisTheme.TextoDicaBrush,
                StrokeThickness = detalhe ? 1 : 0.7,
                IsHitTestVisible = false, SnapsToDevicePixels = true
            };
            // The shadow is left out in dark theme and on the small thumbnail.
            if (detalhe && !ArtemisTheme.IsEscuro)
            {
                folha.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black, Direction = 270, ShadowDepth = 2, BlurRadius = 10, Opacity = 0.12
                };
            }
            Canvas.SetLeft(folha, g.OX);
            Canvas.SetTop(folha, g.OY);
            cv.Children.Add(folha);

            // The small thumbnail draws only the sheet outline. The usable area and title block
            // are drawn only in the detailed view.
            if (!detalhe) return; // na miniatura pequena so a folha; area util e carimbo so no detalhe

            // area util (dashed)
            var util = new System.Windows.Shapes.Rectangle
            {
                Width = g.UtilW, Height = g.UtilH, Fill = Brushes.Transparent,
                Stroke = ArtemisTheme.TextoDicaBrush, StrokeThickness = 0.6,
                StrokeDashArray = new DoubleCollection { 4, 3 }, Opacity = 0.7, IsHitTestVisible = false
            };
            Canvas.SetLeft(util, g.OX + g.MargemEsqPx);
            Canvas.SetTop(util, g.OY + g.MargemTopPx);
            cv.Children.Add(util);

            if (g.CarimboMm != null)
                foreach (RetMm rc in g.CarimboMm)
                {
                    var c = new System.Windows.Shapes.Rectangle
                    {
                        Width = Math.Max(1, rc.W * g.Escala), Height = Math.Max(1, rc.H * g.Escala),
                        Fill = new SolidColorBrush(Color.FromArgb(28, 120, 120, 120)),
                        Stroke = new SolidColorBrush(Color.FromArgb(90, 120, 120, 120)),
                        StrokeThickness = 0.5, IsHitTestVisible = false, ToolTip = rc.Nome
                    };
                    Canvas.SetLeft(c, g.OX + rc.X0 * g.Escala);
                    // Rectangles are stored in millimetres with Y going up, so the top of the
                    // rectangle in pixels comes from its upper edge Y1, flipped against the sheet
                    // height.
                    Canvas.SetTop(c, g.OY + (g.AlturaMm - rc.Y1) * g.Escala); // mm: Y vem de baixo
                    cv.Children.Add(c);
                }
        }

        /// <summary>Desenha uma zona. Retorna o retangulo (pra interacao no designer).</summary>
        public static System.Windows.Shapes.Rectangle DesenharRegiao(Canvas cv, LayoutRegion r, GeometriaFolha g, bool comRotulo, bool vazia)
        {
            Rect rect = RegiaoPx(r, g);
            bool ehDivisor = r.RegionType == "divisor";
            Color c = CorDaZona(r.RegionType);

            // Divisors are always the most opaque. In the labelled view empty zones are shaded a
            // little more than filled ones so they stand out, and the unlabelled thumbnail uses a
            // stronger fill.
            byte fillAlpha = ehDivisor ? (byte)150 : comRotulo ? (vazia ? (byte)22 : (byte)10) : (byte)70;
            var z = new System.Windows.Shapes.Rectangle { Width = rect.Width, Height = rect.Height };
            z.Fill = new SolidColorBrush(Color.FromArgb(fillAlpha, c.R, c.G, c.B));
            z.Stroke = new SolidColorBrush(Color.FromArgb(ehDivisor ? (byte)200 : (byte)150, c.R, c.G, c.B));
            z.StrokeThickness = comRotulo ? 1 : 0.5;
            z.RadiusX = comRotulo ? 2 : 0; z.RadiusY = comRotulo ? 2 : 0;
            z.IsHitTestVisible = false;
            z.SnapsToDevicePixels = true;   // borda inteira: zona em % cai em coordenada fracionada
            if (comRotulo && vazia && !ehDivisor) z.StrokeDashArray = new DoubleCollection { 5, 3 };

            Canvas.SetLeft(z, rect.X);
            Canvas.SetTop(z, rect.Y);
            cv.Children.Add(z);

            // The label is drawn only in zones larger than 34x16 px, and the drop hint only in
            // zones larger than 120x44 px, so the text is not cut down to nothing.
            if (comRotulo && !ehDivisor && rect.Width > 34 && rect.Height > 16)
            {
                var lbl = new TextBlock
                {
                    Text = (r.Name ?? LayoutManager.GetRegionTypeLabel(r.RegionType)).ToUpperInvariant(),
                    FontSize = 9.0, FontWeight = FontWeights.SemiBold,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    Foreground = new SolidColorBrush(Color.FromArgb(vazia ? (byte)190 : (byte)110, c.R, c.G, c.B)),
                    MaxWidth = Math.Max(1, rect.Width - 12), TextTrimming = TextTrimming.CharacterEllipsis,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(lbl, rect.X + 6);
                Canvas.SetTop(lbl, rect.Y + 4);
                cv.Children.Add(lbl);

                if (vazia && rect.Width > 120 && rect.Height > 44)
                {
                    var drop = new TextBlock
                    {
                        Text = "arraste uma vista para ca", FontSize = 9.5,
                        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                        Foreground = ArtemisTheme.TextoDicaBrush, Opacity = 0.8,
                        IsHitTestVisible = false
                    };
                    // The text is measured before it is added so that DesiredSize can be used to
                    // centre it.
                    drop.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(drop, rect.X + (rect.Width - drop.DesiredSize.Width) / 2);
                    Canvas.SetTop(drop, rect.Y + (rect.Height - drop.DesiredSize.Height) / 2);
                    cv.Children.Add(drop);
                }
            }
            return z;
        }

        // ---------------- wizard de criacao ----------------

        /// <summary>
        /// Zonas de partida para cada esqueleto do wizard.
        /// </summary>
        public static List<LayoutRegion> Esqueleto(int indice)
        {
            var outs = new List<LayoutRegion>();
            switch (indice)
            {
                case 0: // Folha inteira livre -- composicao a mao
                    outs.Add(new LayoutRegion { Name = "Area", RegionType = "livre", XPercent = 0, YPercent = 0, WidthPercent = 100, HeightPercent = 100 });
                    break;
                case 1: // Lado a lado
                    outs.Add(new LayoutRegion { Name = "Planta A", RegionType = "planta", XPercent = 0,  YPercent = 0, WidthPercent = 50, HeightPercent = 100 });
                    outs.Add(new LayoutRegion { Name = "Planta B", RegionType = "planta", XPercent = 50, YPercent = 0, WidthPercent = 50, HeightPercent = 100 });
                    break;
                case 2: // Planta grande + 2 cortes em baixo + legenda embaixo
                    outs.Add(new LayoutRegion { Name = "Planta",   RegionType = "planta",  XPercent = 0,  YPercent = 45, WidthPercent = 100, HeightPercent = 55 });
                    outs.Add(new LayoutRegion { Name = "Corte A",  RegionType = "corte",   XPercent = 0,  YPercent = 15, WidthPercent = 50, HeightPercent = 30 });
                    outs.Add(new LayoutRegion { Name = "Corte B",  RegionType = "corte",   XPercent = 50, YPercent = 15, WidthPercent = 50, HeightPercent = 30 });
                    outs.Add(new LayoutRegion { Name = "Legenda",  RegionType = "legenda", XPercent = 0,  YPercent = 0,  WidthPercent = 100, HeightPercent = 15 });
                    break;
                // Any index outside 0 to 2, including a negative one, gives the 2x2 grid.
                default: // 2x2
                    outs.Add(new LayoutRegion { Name = "Zona 1", RegionType = "livre", XPercent = 0,  YPercent = 50, WidthPercent = 50, HeightPercent = 50 });
                    outs.Add(new LayoutRegion { Name = "Zona 2", RegionType = "livre", XPercent = 50, YPercent = 50, WidthPercent = 50, HeightPercent = 50 });
                    outs.Add(new LayoutRegion { Name = "Zona 3", RegionType = "livre", XPercent = 0,  YPercent = 0,  WidthPercent = 50, HeightPercent = 50 });
                    outs.Add(new LayoutRegion { Name = "Zona 4", RegionType = "livre", XPercent = 50, YPercent = 0,  WidthPercent = 50, HeightPercent = 50 });
                    break;
            }
            // Ordem starts at 1 and follows the order in which zones are added.
            for (int i = 0; i < outs.Count; i++) outs[i].Ordem = i + 1;
            return outs;
        }

        /// <summary>
        /// Monta o template de comeco do wizard -- folha padrao + esqueleto.
        /// </summary>
        public static LayoutTemplate NovoTemplate(string nome, string formato, string orientacao, int esqueleto)
        {
            var outTpl = new LayoutTemplate
            {
                Id = "user_" + Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = string.IsNullOrWhiteSpace(nome) ? "Novo layout" : nome.Trim(),
                IsBuiltIn = false,
                Regions = Esqueleto(esqueleto)
            };
            // A null format or orientation defaults to A1 in landscape.
            outTpl.AplicarFolhaPadrao(formato ?? "A1", orientacao ?? "Paisagem");
            return outTpl;
        }
    }
}
