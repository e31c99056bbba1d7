using System;
using System.Collections.Generic;
using System.Globalization;

namespace CriarVistas
{
    /// <summary>
    /// Detector de posição do retângulo de referência USANDO SÓ OS PIXELS.
    ///
    /// A borda vermelha é procurada como bandas finas, verticais e horizontais, na máscara dos pixels
    /// vermelhos. Quatro bandas (esquerda, direita, topo e base) que fecham um retângulo com escala
    /// H/V coerente com o retângulo do modelo definem a posição medida.
    /// </summary>
    public static class DetectorReferencia
    {
        // Cultura fixa para os textos de diagnóstico desta classe.
        private static readonly CultureInfo PT = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Classifica um pixel como vermelho. Canais na ordem BGRA; limites vêm das opções.
        /// </summary>
        public static bool EhVermelho(byte b, byte g, byte r, byte a, OpcoesDeteccao o)
        {
            o ??= new OpcoesDeteccao();
            // Alpha and red must reach their minimums, and green and blue must both stay at or
            // below GBMax, before dominance is checked.
            if (a < o.AMin || r < o.RMin || g > o.GBMax || b > o.GBMax) return false;
            // Red must exceed the larger of green and blue by Dominancia. For example, r = 200, g
            // = 90, b = 120 gives a margin of 80.
            return (r - Math.Max(g, b)) >= o.Dominancia;
        }

        /// <summary>
        /// Agrupa a máscara paralela ao eixo: em cada coluna (ou linha) perpendicular mede o bloco
        /// contíguo mais longo, tolerando lacunas de até GapMax pixels. Colunas vizinhas com blocos
        /// sobrepostos formam uma banda; o núcleo da banda são as colunas cujo bloco passa de
        /// FracaoNucleo do maior. Bandas mais espessas que EspessuraMax são descartadas. Devolve as
        /// bandas ordenadas pelo comprimento, do maior para o menor.
        /// </summary>
        public static List<BandaPx> Bandas(byte[] mascara, int largura, int altura, bool vertical, OpcoesDeteccao o)
        {
            o ??= new OpcoesDeteccao();
            int nCols = vertical ? largura : altura;        // colunas perpendiculares
            int comp = vertical ? altura : largura;         // tamanho na direção do eixo

            var bestLen = new int[nCols];
            var bestIni = new int[nCols];
            var bestFim = new int[nCols];
            for (int col = 0; col < nCols; col++)
            {
                int blockLen = 0, blockIni = 0, blockFim = -1;
                int gapDe = -1, gapAte = -1;
                for (int p = 0; p < comp; p++)
                {
                    int idx = vertical ? p * largura + col : col * largura + p;
                    if (mascara[idx] == 0) continue;
                    // This is the first painted pixel in the column, so a block starts here. An
                    // all-zero column leaves blockFim at -1 and blockLen at 0.
                    if (gapDe < 0) { gapDe = p; gapAte = p; continue; }
                    // This is the first painted pixel after a run of more than GapMax unpainted
                    // ones, so the current block closes here. With GapMax = 2, pixels at 10 and 13
                    // stay in one block, but 10 and 14 split it.
                    if (p - gapAte - 1 > o.GapMax)
                    {
                        int len = gapAte - gapDe + 1;
                        if (len > blockLen) { blockLen = len; blockIni = gapDe; blockFim = gapAte; }
                        gapDe = p;
                    }
                    gapAte = p;
                }
                if (gapDe >= 0)
                {
                    int len = gapAte - gapDe + 1;
                    if (len > blockLen) { blockLen = len; blockIni = gapDe; blockFim = gapAte; }
                }
                bestLen[col] = blockLen; bestIni[col] = blockIni; bestFim[col] = blockFim;
            }

            var bandas = new List<BandaPx>();
            int i = 0;
            while (i < nCols)
            {
                if (bestLen[i] < o.CompMinPx) { i++; continue; }
                int ini = i, fim = i;
                // Neighbouring columns join the band only when their longest blocks overlap along
                // the axis. Blocks at 10..50 and 40..90 join; 10..50 and 60..90 start a new band.
                while (fim + 1 < nCols && bestLen[fim + 1] >= o.CompMinPx
                    && Math.Max(bestIni[fim + 1], bestIni[fim]) <= Math.Min(bestFim[fim + 1], bestFim[fim]))
                    fim++;
                i = fim + 1;

                int bestCol = ini;
                for (int q = ini; q <= fim; q++) if (bestLen[q] > bestLen[bestCol]) bestCol = q;
                // The core is the contiguous run of columns around the longest one whose blocks
                // reach FracaoNucleo of that length. With a longest block of 200 and FracaoNucleo
                // 0.5, a column must reach 100 to count. Antialiased fringe columns are left out.
                double thr = o.FracaoNucleo * bestLen[bestCol];
                int r2 = bestCol, l2 = bestCol;
                while (r2 - 1 >= ini && bestLen[r2 - 1] >= thr) r2--;
                while (l2 + 1 <= fim && bestLen[l2 + 1] >= thr) l2++;
                int espessura = l2 - r2 + 1;
                // Too many core columns means a filled red area rather than a thin stroke. The
                // band is dropped, and i has already moved past it.
                if (espessura > o.EspessuraMax) continue; // massa, não linha fina

                double somaPeso = 0, somaPorta = 0;
                var lensN = new List<int>(); var iniN = new List<int>(); var fimN = new List<int>();
                for (int q = r2; q <= l2; q++)
                {
                    // The centre is the length-weighted mean of the column centres, taken at q +
                    // 0.5. Cores at columns 5 and 6 with lengths 100 and 300 give (100*5.5 +
                    // 300*6.5) / 400 = 6.25.
                    somaPeso += bestLen[q]; somaPorta += bestLen[q] * (q + 0.5);
                    // Ini collects each column's block start, Fim collects the position just past
                    // the block end (exclusive), and Comprimento collects the block length. Each
                    // is then reduced to its median, so one ragged column does not shift the
                    // band's ends.
                    lensN.Add(bestIni[q]); iniN.Add(bestFim[q] + 1); fimN.Add(bestLen[q]);
                }
                bandas.Add(new BandaPx
                {
                    Vertical = vertical,
                    Centro = somaPorta / somaPeso,
                    Ini = _Mediana(lensN),
                    Fim = _Mediana(iniN),
                    Espessura = espessura,
                    Comprimento = (int)Math.Round(_Mediana(fimN)),
                });
            }
            // Longest bands come first, so the MaxBandas truncation in Detectar keeps the most
            // prominent strokes.
            bandas.Sort((a, b) => b.Comprimento.CompareTo(a.Comprimento));
            return bandas;
        }

        private static double _Mediana(List<int> v)
        {
            if (v.Count == 0) return 0;
            v.Sort();
            int n = v.Count;
            // This reorders the caller's list in place. An even count averages the two middle
            // values, so the result can end in .5.
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
        }

        /// <summary>Máscara = pixel já classificado como vermelho. 1 byte por pixel.</summary>
        public static byte[] Mascara(byte[] bgra, int largura, int altura, int stride, OpcoesDeteccao o, out int quantos)
        {
            o ??= new OpcoesDeteccao();
            var m = new byte[largura * altura];
            quantos = 0;
            for (int y = 0; y < altura; y++)
            {
                int row = y * stride;
                for (int x = 0; x < largura; x++)
                {
                    int p = row + x * 4;
                    if (EhVermelho(bgra[p + 0], bgra[p + 1], bgra[p + 2], bgra[p + 3], o))
                    {
                        m[y * largura + x] = 1;
                        quantos++;
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Mede o retângulo de referência direto nos pixels.
        /// Conservador: só entrega a posição se as bordas verticais fecham com as horizontais num
        /// único retângulo com escala H/V consistente e resíduo pequeno; senão devolve o motivo.
        /// </summary>
        public static ResultadoDeteccao Detectar(byte[] bgra, int largura, int altura, int stride,
            RetanguloModelo refe, PrevisaoReferencia prev, OpcoesDeteccao o)
        {
            o ??= new OpcoesDeteccao();
            var r = new ResultadoDeteccao();
            // The stride must hold at least four bytes per pixel, and the buffer must cover every
            // row. Otherwise the pixel loops would read past the end.
            if (bgra == null || largura <= 0 || altura <= 0 || stride < largura * 4
                || bgra.Length < stride * altura)
                return _Falha(r, "imagem invalida");
            // Sem retângulo de referência válido no modelo a escala medida não tem sentido.
            if (!refe.Valido)
                return _Falha(r, "retangulo de referencia vazio no modelo");

            int nVerm;
            var mask = Mascara(bgra, largura, altura, stride, o, out nVerm);
            r.PixelsVermelhos = nVerm;
            // With no red pixels there is nothing to pair. The early exit also avoids building
            // bands from an empty mask.
            if (nVerm == 0) return _Falha(r, "borda vertical nao encontrada (0 pixels vermelhos)");

            var verticais = Bandas(mask, largura, altura, true, o);
            var horizontais = Bandas(mask, largura, altura, false, o);
            r.BandasVerticais = verticais.Count;
            r.BandasHorizontais = horizontais.Count;
            if (verticais.Count < 2) return _Falha(r, "borda vertical esquerda/direita nao encontrada (" + verticais.Count + " banda(s) vertical(is))");
            if (horizontais.Count < 2) return _Falha(r, "borda horizontal nao encontrada (" + horizontais.Count + " banda(s) horizontal(is))");
            // The pairing below grows roughly with the fourth power of the band count. The longest
            // MaxBandas per axis cap that cost.
            if (verticais.Count > o.MaxBandas) verticais.RemoveRange(o.MaxBandas, verticais.Count - o.MaxBandas);
            if (horizontais.Count > o.MaxBandas) horizontais.RemoveRange(o.MaxBandas, horizontais.Count - o.MaxBandas);

            // Casamento: cada par de bandas verticais (esq,dir) x cada par de horizontais (topo,base).
            // As pontas de cada borda têm de chegar às bordas do outro eixo e a razão entre as escalas
            // H e V tem de bater com a esperada.
            double razaoEsperada = 1.0;
            BandaPx[] melhor = null;
            double maiorPeso = -1;
            double menorErro = double.MaxValue;
            var candidatos = new List<Tuple<BandaPx[], double, double>>();
            double menorDesvio = double.NaN;
            int combinacoes = 0;
            int bordasComPares = 0;
            for (int v = 0; v < verticais.Count; v++)
            {
                for (int w = v + 1; w < verticais.Count; w++)
                {
                    var porEsq = verticais[v].Centro < verticais[w].Centro ? verticais[v] : verticais[w];
                    var porDir = verticais[v].Centro < verticais[w].Centro ? verticais[w] : verticais[v];
                    double xEsq = porEsq.Centro, xDir = porDir.Centro;
                    // Borders closer together than CompMinPx cannot form a rectangle whose strokes
                    // passed the same minimum length.
                    if (xDir - xEsq < o.CompMinPx) continue;
                    for (int ht = 0; ht < horizontais.Count; ht++)
                    {
                        for (int hb = ht + 1; hb < horizontais.Count; hb++)
                        {
                            combinacoes++;
                            var porTopo = horizontais[ht].Centro < horizontais[hb].Centro ? horizontais[ht] : horizontais[hb];
                            var porBase = horizontais[ht].Centro < horizontais[hb].Centro ? horizontais[hb] : horizontais[ht];
                            double ty = porTopo.Centro, yb = porBase.Centro;
                            if (yb - ty < o.CompMinPx) continue;

                            // Tolerância das pontas: 3 px + 2% do lado + a maior espessura das quatro bandas.
                            int espMax = Math.Max(Math.Max(porEsq.Espessura, porDir.Espessura),
                                                  Math.Max(porTopo.Espessura, porBase.Espessura));
                            // Each vertical border's ends must land on the top and bottom centres.
                            // For example, a side of 400 px with a thickest band of 3 px allows 3
                            // + 8 + 3 = 14 px.
                            double tolV = 3 + 0.02 * (yb - ty) + espMax;
                            double tolH = 3 + 0.02 * (xDir - xEsq) + espMax;
                            if (Math.Abs(porEsq.Ini - ty) > tolV || Math.Abs(porEsq.Fim - yb) > tolV
                                || Math.Abs(porDir.Ini - ty) > tolV || Math.Abs(porDir.Fim - yb) > tolV
                                || Math.Abs(porTopo.Ini - xEsq) > tolH || Math.Abs(porTopo.Fim - xDir) > tolH
                                || Math.Abs(porBase.Ini - xEsq) > tolH || Math.Abs(porBase.Fim - xDir) > tolH)
                                continue;
                            bordasComPares++;

                            double ctrB = (xDir - xEsq) / refe.Largura;
                            double ctr = (yb - ty) / refe.Altura;
                            // The measured horizontal to vertical scale ratio is compared with
                            // razaoEsperada (1.0 here). For example, 2.00 px per unit across and
                            // 1.96 down gives a desvio of about 2%.
                            double desvio = Math.Abs(ctrB / ctr / razaoEsperada - 1);
                            if (desvio > o.RazaoEscalaMax)
                            {
                                // The smallest rejected desvio is kept only for the failure text,
                                // so the user sees how close the best rectangle came.
                                if (double.IsNaN(menorDesvio) || desvio < menorDesvio) menorDesvio = desvio;
                                continue;
                            }

                            // The summed lengths of the four strokes act as a weight that favours
                            // large, well-drawn rectangles over small red shapes.
                            double importancia = porEsq.Comprimento + porDir.Comprimento
                                               + porTopo.Comprimento + porBase.Comprimento;
                            // Distância total entre o contorno encontrado e a previsão, quando houver.
                            double erroProposta = 0;
                            if (prev != null)
                            {
                                erroProposta =
                                     Math.Abs(xEsq - prev.XEsq)
                                   + Math.Abs(xDir - prev.XDir)
                                   + Math.Abs(ty - prev.YTopo)
                                   + Math.Abs(yb - prev.YBase);
                            }
                            var bandas = new[] { porEsq, porDir, porTopo, porBase };
                            candidatos.Add(Tuple.Create(bandas, importancia, erroProposta));
                            // maiorPeso is final only after the loop, so the tie test runs in a
                            // second pass.
                            if (importancia > maiorPeso) maiorPeso = importancia;
                        }
                    }
                }
            }
            r.Combinacoes = combinacoes;

            if (candidatos.Count == 0)
            {
                // No pair closed geometrically, as opposed to pairs closing but failing the scale
                // check. The two cases get distinct messages.
                if (bordasComPares == 0)
                    return _Falha(r, "as bordas vermelhas nao fecham um retangulo (" + verticais.Count + "V/" + horizontais.Count + "H)");
                return _Falha(r, string.Format(PT,
                    "escala H/V difere {0:0.0}% (tolerancia {1:0.0}%)", menorDesvio * 100, o.RazaoEscalaMax * 100));
            }

            // Entre os candidatos empatados com o de maior peso, vence o mais próximo da previsão.
            foreach (var jp in candidatos)
            {
                // Candidates within FracaoEmpate of the heaviest count as tied. With maiorPeso
                // 1000 and FracaoEmpate 0.1, weights from 900 up stay in play.
                if (jp.Item2 < (1 - o.FracaoEmpate) * maiorPeso) continue;   // não empatado
                // Without a prediction every erroProposta is 0, so the first tied candidate in
                // loop order wins.
                if (melhor == null || jp.Item3 < menorErro)
                {
                    melhor = jp.Item1;
                    menorErro = jp.Item3;
                }
            }

            // The array order is fixed when each candidate is built: left, right, top, bottom.
            r.XEsq = melhor[0].Centro; r.XDir = melhor[1].Centro;
            r.YTopo = melhor[2].Centro; r.YBase = melhor[3].Centro;
            r.EscalaH = (r.XDir - r.XEsq) / refe.Largura;
            r.EscalaV = (r.YBase - r.YTopo) / refe.Altura;
            r.Razao = r.EscalaH / r.EscalaV;
            r.Espessura = (melhor[0].Espessura + melhor[1].Espessura + melhor[2].Espessura + melhor[3].Espessura) / 4.0;

            double residuoMax;
            var mapa = MapaFoto.PelaReferencia(r.XEsq, r.XDir, r.YTopo, r.YBase, refe, largura, altura, out residuoMax);
            r.ResiduoPx = residuoMax;
            // The allowed residual grows with image width. A 1000 px image allows 2 + 5 = 7 px.
            double tol = 2 + 0.005 * largura;
            // The residual is stored before this check, so a failure report still carries it.
            if (mapa == null) return _Falha(r, "mapa medido invalido");
            if (residuoMax > tol)
                return _Falha(r, string.Format(PT, "residuo {0:0.0} px (max {1:0.0})", residuoMax, tol));

            r.Achou = true;
            r.Mapa = mapa;
            string comprPrev = "";
            if (prev != null)
            {
                // This is the scale implied by the prediction. The deviation shown in the text is
                // the measured map scale relative to it, and it is NaN when the predicted width is
                // not positive.
                double escRef = (prev.XDir - prev.XEsq) / refe.Largura;
                comprPrev = string.Format(PT, " | premissa dxE={0:+0.0;-0.0;0.0} dxD={1:+0.0;-0.0;0.0} dyT={2:+0.0;-0.0;0.0} dyB={3:+0.0;-0.0;0.0} desc={4:0.00}%",
                    r.XEsq - prev.XEsq, r.XDir - prev.XDir, r.YTopo - prev.YTopo, r.YBase - prev.YBase,
                    escRef > 0 ? (mapa.Escala / escRef - 1) * 100 : double.NaN);
            }
            r.Detalhe = string.Format(PT,
                "referencia ACHADA esp={0:0.#}px xE={1:0.0} xD={2:0.0} yT={3:0.0} yB={4:0.0} escH={5:0.00} escV={6:0.00} razao={7:0.000} resid={8:0.0}px bandas={9}V/{10}H verm={11}{12}",
                r.Espessura, r.XEsq, r.XDir, r.YTopo, r.YBase, r.EscalaH, r.EscalaV, r.Razao, r.ResiduoPx,
                r.BandasVerticais, r.BandasHorizontais, r.PixelsVermelhos, comprPrev);
            // The map carries the same diagnostic text as the result.
            mapa.Detalhe = r.Detalhe;
            return r;
        }

        private static ResultadoDeteccao _Falha(ResultadoDeteccao r, string motivo)
        {
            r.Achou = false;
            r.Motivo = motivo;
            r.Detalhe = "POSICAO NAO MEDIDA (" + motivo + ") verm=" + r.PixelsVermelhos
                      + " bandas=" + r.BandasVerticais + "V/" + r.BandasHorizontais + "H - sem alcas";
            return r;
        }

        /// <summary>
        /// Apaga os pixels vermelhos que estão a até raioPx de algum segmento dos traços dados (em
        /// pixels da imagem), pintando-os com a cor (b,g,r) opaca. Pixels que não são vermelhos não
        /// são tocados. Devolve quantos pixels foram apagados.
        /// </summary>
        public static int ApagarReferencia(byte[] bgra, int largura, int altura, int stride,
            IList<System.Windows.Point[]> tracosPx, double raioPx, byte b, byte g, byte r)
        {
            if (bgra == null || tracosPx == null || raioPx <= 0) return 0;
            int apagados = 0;
            double raio2 = raioPx * raioPx;
            foreach (var pontos in tracosPx)
            {
                if (pontos == null) continue;
                for (int i = 0; i + 1 < pontos.Length; i++)
                {
                    var cima = pontos[i]; var baixo = pontos[i + 1];
                    // The scan box is the segment's bounding box grown by the radius plus one
                    // pixel, clamped to the image. Only pixels there can lie within raioPx.
                    int xa = Math.Max(0, (int)Math.Floor(Math.Min(cima.X, baixo.X) - raioPx - 1));
                    int xb = Math.Min(largura - 1, (int)Math.Ceiling(Math.Max(cima.X, baixo.X) + raioPx + 1));
                    int ya = Math.Max(0, (int)Math.Floor(Math.Min(cima.Y, baixo.Y) - raioPx - 1));
                    int yb = Math.Min(altura - 1, (int)Math.Ceiling(Math.Max(cima.Y, baixo.Y) + raioPx + 1));
                    double dx = baixo.X - cima.X, dy = baixo.Y - cima.Y;
                    double segLen2 = dx * dx + dy * dy;
                    for (int y = ya; y <= yb; y++)
                        for (int x = xa; x <= xb; x++)
                        {
                            double cx = x + 0.5, cy = y + 0.5;
                            // The pixel centre is projected onto the segment and clamped to t in
                            // [0, 1], which gives the distance to the nearest point of the
                            // segment. A zero-length segment is treated as a point.
                            double t = segLen2 > 0
                                ? ((cx - cima.X) * dx + (cy - cima.Y) * dy) / segLen2
                                : 0;
                            if (t < 0) t = 0; else if (t > 1) t = 1;
                            double qx = cima.X + t * dx - cx, qy = cima.Y + t * dy - cy;
                            if (qx * qx + qy * qy > raio2) continue;
                            int p = y * stride + x * 4;
                            byte B = bgra[p + 0], G = bgra[p + 1], R = bgra[p + 2], A = bgra[p + 3];
                            // Só o pixel vermelho é apagado.
                            bool vermelho = A >= 128 && R >= 150 && (R - Math.Max(G, B)) >= 40;
                            if (!vermelho) continue;
                            // Erased pixels become fully opaque in the given colour, whatever
                            // their original alpha.
                            bgra[p + 0] = b; bgra[p + 1] = g; bgra[p + 2] = r; bgra[p + 3] = 255;
                            apagados++;
                        }
                }
            }
            return apagados;
        }

        /// <summary>
        /// True se todo pixel da imagem é transparente ou quase branco (>= 245 nos três canais),
        /// ou se a imagem é nula ou vazia.
        /// </summary>
        public static bool PareceBranca(byte[] bgra, int largura, int altura, int stride)
        {
            if (bgra == null || largura <= 0 || altura <= 0) return true;
            for (int y = 0; y < altura; y++)
            {
                int row = y * stride;
                for (int x = 0; x < largura; x++)
                {
                    int p = row + x * 4;
                    // Fully transparent pixels are ignored regardless of their colour channels.
                    if (bgra[p + 3] == 0) continue;
                    if (bgra[p + 0] < 245 || bgra[p + 1] < 245 || bgra[p + 2] < 245) return false;
                }
            }
            return true;
        }
    }
}
