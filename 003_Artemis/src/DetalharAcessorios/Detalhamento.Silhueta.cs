using System;
using System.Collections.Generic;
using System.Globalization;

using Artemis.BackEnd.Detalhamento;

using Autodesk.Revit.DB;

namespace DetalharAcessorios
{
    public partial class Detalhamento
    {
        // ==================== CARDÁPIO DE TOQUES DA SILHUETA ====================

        // Borda: os pontos medidos da silhueta, um a cada passo (mm de folha) ao longo do contorno.
        // Devolve quantos entraram.
        private int BordaDoAcessorio(SilhuetaAcessorio sil, List<(double u, double v, XYZ p)> pts, double passoMm)
        {
            if (sil == null || !sil.Ok || sil.Pontos == null) return 0;
            double passo = MmP(passoMm);
            if (!(passo > 0)) return 0;
            double passo2 = passo * passo;
            int antes = pts.Count;
            foreach (var c in sil.Pontos)
            {
                bool perto = false;
                for (int k = 0; k < pts.Count && !perto; k++)
                {
                    double du = pts[k].u - c.u, dv = pts[k].v - c.v;
                    perto = du * du + dv * dv < passo2;
                }
                if (!perto) pts.Add(c);
            }
            return pts.Count - antes;
        }

        // Interior: grade centrada no retângulo da silhueta, só as células dentro dela; o passo
        // engrossa enquanto a grade passa do teto de pontos. Devolve quantos entraram.
        private int GradeDentroDoAcessorio(SilhuetaAcessorio sil, List<(double u, double v, XYZ p)> pts, double passoMm)
        {
            if (sil == null || !sil.Ok || sil.Pontos == null || sil.Pontos.Count == 0) return 0;
            double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            foreach (var p in sil.Pontos)
            {
                if (p.u < uMin) uMin = p.u;
                if (p.u > uMax) uMax = p.u;
                if (p.v < vMin) vMin = p.v;
                if (p.v > vMax) vMax = p.v;
            }
            double passo = MmP(passoMm);
            if (!(passo > 0)) return 0;
            int nU = (int)Math.Floor((uMax - uMin) / passo);
            int nV = (int)Math.Floor((vMax - vMin) / passo);
            if (nU < 1 && nV < 1) return 0;
            int engrossos = 0;
            for (; (long)(nU + 1) * (nV + 1) > CARDAPIO_MAX_PONTOS_ACESSORIO && engrossos < 12; engrossos++)
            {
                passo *= 1.5;
                nU = (int)Math.Floor((uMax - uMin) / passo);
                nV = (int)Math.Floor((vMax - vMin) / passo);
            }
            if (engrossos > 0) _cardapioAcessEngrossados++;
            double u0 = uMin + (uMax - uMin - nU * passo) * 0.5;
            double v0 = vMin + (vMax - vMin - nV * passo) * 0.5;
            double tolClone2 = MmP(0.05);
            tolClone2 *= tolClone2;
            int antes = pts.Count;
            for (int iu = 0; iu <= nU; iu++)
                for (int iv = 0; iv <= nV; iv++)
                {
                    double u = u0 + iu * passo, v = v0 + iv * passo;
                    _cardapioAcessCelulas++;
                    if (!PontaDentroDaSilhuetaAcessorio(sil, u, v)) { _cardapioAcessFora++; continue; }
                    bool clone = false;
                    for (int k = 0; k < pts.Count && !clone; k++)
                    {
                        double du = pts[k].u - u, dv = pts[k].v - v;
                        clone = du * du + dv * dv < tolClone2;
                    }
                    // Sem XYZ: a ponta é reconstruída no plano do ponto de referência.
                    if (clone) _cardapioAcessClones++; else pts.Add((u, v, null));
                }
            return pts.Count - antes;
        }

        // Cobertura gulosa max-min: sempre o ponto da silhueta mais distante dos já escolhidos,
        // até TOQUES_POR_POSICAO_ACESSORIO pontos.
        private void CoberturaMaxMinComumAcessorio(SilhuetaAcessorio sil, List<(double u, double v, XYZ p)> pts)
        {
            var contorno = sil != null ? sil.Pontos : null;
            if (contorno == null || contorno.Count == 0) return;
            int slots = Math.Min(Math.Max(1, TOQUES_POR_POSICAO_ACESSORIO), contorno.Count);
            double[] dist2 = _cobertDistAcessorio;
            if (dist2 == null || dist2.Length < contorno.Count) dist2 = _cobertDistAcessorio = new double[contorno.Count];
            for (int i = 0; i < contorno.Count; i++)
            {
                double menor = double.MaxValue;
                for (int j = 0; j < pts.Count; j++)
                {
                    double du = contorno[i].u - pts[j].u, dv = contorno[i].v - pts[j].v;
                    if (du * du + dv * dv < menor) menor = du * du + dv * dv;
                }
                dist2[i] = menor;
            }
            double minimo2 = MmP(0.05);
            minimo2 *= minimo2;
            for (int slot = 0; slot < slots; slot++)
            {
                int escolhido = -1;
                double maior = minimo2;
                for (int i = 0; i < contorno.Count; i++)
                    if (dist2[i] > maior) { maior = dist2[i]; escolhido = i; }
                if (escolhido < 0) { _silhCoberturaDescartadosAcessorio += slots - slot; return; }
                pts.Add(contorno[escolhido]);
                for (int i = 0; i < contorno.Count; i++)
                {
                    double du = contorno[i].u - contorno[escolhido].u, dv = contorno[i].v - contorno[escolhido].v;
                    if (du * du + dv * dv < dist2[i]) dist2[i] = du * du + dv * dv;
                }
            }
        }

        // ==================== TOQUES DE RETA NA FAIXA REAL DA SILHUETA ====================

        // Estreita [uMin, uMax] para a faixa real da silhueta na altura vTag (caso reto).
        private void FaixaRetaUAcessorio(AlvoEntry e, double vTag, ref double uMin, ref double uMax)
        {
            var sil = TOQUE_GEOM_REAL_ACESSORIO && LEADER_LIVRE_ACESSORIO ? SilhuetaDaAcessorio(e) : null;
            if (sil == null || !sil.Ok || sil.BinTam <= 0 || sil.FxUMin == null) return;
            if (FaixaDaBandaAcessorio(sil.FxUMin, sil.FxUMax, (vTag - sil.VMin) / sil.BinTam, ref uMin, ref uMax))
                _silhRetaAplicadaAcessorio++;
            else
                _silhRetaRejeitadaTolAcessorio++;
        }

        // Estreita [vMin, vMax] para a faixa real da silhueta na posição uTag (caso reto).
        private void FaixaRetaVAcessorio(AlvoEntry e, double uTag, ref double vMin, ref double vMax)
        {
            var sil = TOQUE_GEOM_REAL_ACESSORIO && LEADER_LIVRE_ACESSORIO ? SilhuetaDaAcessorio(e) : null;
            if (sil == null || !sil.Ok || sil.BinTam <= 0 || sil.FxVMin == null) return;
            if (FaixaDaBandaAcessorio(sil.FxVMin, sil.FxVMax, (uTag - sil.UMin) / sil.BinTam, ref vMin, ref vMax))
                _silhRetaAplicadaAcessorio++;
            else
                _silhRetaRejeitadaTolAcessorio++;
        }

        // A faixa do bin cheio mais perto do bin da tag, até SILH_RETO_TOL_BINS_ACESSORIO bins dele;
        // bin vazio tem Min > Max.
        private bool FaixaDaBandaAcessorio(double[] fxMin, double[] fxMax, double binReal, ref double lo, ref double hi)
        {
            _silhBandaConsultasAcessorio++;
            int n = fxMin.Length;
            if (n == 0 || double.IsNaN(binReal)) return false;
            int bin = (int)Math.Floor(binReal);
            if (bin < -SILH_RETO_TOL_BINS_ACESSORIO || bin >= n + SILH_RETO_TOL_BINS_ACESSORIO) return false;
            for (int d = 0; d <= SILH_RETO_TOL_BINS_ACESSORIO; d++)
            {
                _silhBandaPassosAcessorio++;
                foreach (int b in new[] { bin - d, bin + d })
                    if (b >= 0 && b < n && fxMin[b] <= fxMax[b]) { lo = fxMin[b]; hi = fxMax[b]; return true; }
            }
            return false;
        }

        // Ponto onde o toque de reta entra no corpo: parte da borda mais próxima e entra até a
        // metade do corpo, limitado a 3 mm de folha. Sem corpo, a própria borda.
        private double EntrarNoCorpoAcessorio(double borda, double lo, double hi)
        {
            double half = (hi - lo) * 0.5;
            if (!(half > 0)) { _silhMeioSemCorpoAcessorio++; return borda; }
            double p = Math.Min(half, MmP(3.0));
            return Math.Abs(borda - hi) < Math.Abs(borda - lo) ? hi - p : lo + p;
        }

        // A ponta da reta em U vai ao ponto medido da silhueta mais perto, na banda de v, dentro
        // de [lo, hi]; sem ponto medido ali, fica onde estava.
        private double SnapURealNaBandaAcessorio(AlvoEntry e, double v, double uFim, double lo, double hi)
        {
            return SnapRealNaBandaAcessorio(e, v, uFim, lo, hi, true);
        }

        private double SnapVRealNaBandaAcessorio(AlvoEntry e, double u, double vFim, double lo, double hi)
        {
            return SnapRealNaBandaAcessorio(e, u, vFim, lo, hi, false);
        }

        private double SnapRealNaBandaAcessorio(AlvoEntry e, double banda, double fim, double lo, double hi, bool emU)
        {
            var sil = TOQUE_GEOM_REAL_ACESSORIO && LEADER_LIVRE_ACESSORIO ? SilhuetaDaAcessorio(e) : null;
            if (sil == null || !sil.Ok || sil.Pontos == null || sil.BinTam <= 0) return fim;
            double melhor = fim, dMelhor = double.MaxValue;
            foreach (var p in sil.Pontos)
            {
                double naBanda = emU ? p.v : p.u, aoLongo = emU ? p.u : p.v;
                if (Math.Abs(naBanda - banda) > sil.BinTam || aoLongo < lo || aoLongo > hi) continue;
                double d = Math.Abs(aoLongo - fim);
                if (d < dMelhor) { dMelhor = d; melhor = aoLongo; }
            }
            if (dMelhor == double.MaxValue) { _silhRetaSemPontoRealAcessorio++; return fim; }
            _silhRetaSnapAcessorio++;
            return melhor;
        }

        // ==================== SOLTURA FINAL (ET.08b) ====================

        // Obstáculos físicos da lista sob a cabeça, sem folga (ids ignorados ficam de fora).
        private static int PontosFisicosBrutos(double uC, double vC, double mu, double mv, List<ObstaculoRect> lista, HashSet<long> ignorar)
        {
            int n = 0;
            if (lista == null) return 0;
            foreach (var ob in lista)
                if ((ignorar == null || !ignorar.Contains(ob.id)) && TestaColisao(uC, vC, mu, mv, ob)) n++;
            return n;
        }

        // Os segmentos a1-a2 e b1-b2 se cruzam (orientação estrita: encostar não cruza).
        private static bool TestaCruzamentoSegmento((double u, double v) a1, (double u, double v) a2, (double u, double v) b1, (double u, double v) b2)
        {
            double Orient((double u, double v) p, (double u, double v) q, (double u, double v) r)
                => (q.u - p.u) * (r.v - p.v) - (q.v - p.v) * (r.u - p.u);
            double d1 = Orient(b1, b2, a1), d2 = Orient(b1, b2, a2), d3 = Orient(a1, a2, b1), d4 = Orient(a1, a2, b2);
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        // Nota do candidato da soltura: distância do leader em mm de folha, mais a colisão com
        // tag e a saída da vista; os pontos intermediários do leader (o cotovelo) vão em pCands
        // para o chamador conferir.
        private int CalloutDist(AlvoEntry e, double cu, double cv, bool tagColide, bool foraVista, List<(double u, double v)> pCands)
        {
            var r = RoteamentoDaTag(cu, cv, e);
            if (!r.reto) pCands.Add((r.cotU, r.cotV));
            int nota = (int)Math.Round(ComprimentoDoLeaderMm(cu, cv, r));
            if (tagColide) nota += PESO_CONFLITO_TAG;
            if (foraVista) nota += PESO_FORA_VISTA;
            return nota;
        }

        // ==================== RÉGUA DA PONTA DESENHADA (D2.10) ====================

        // Confere, tag a tag, a ponta que o Revit desenhou contra a que o motor escolheu
        // (mm de folha).
        private string ReguaPontaDesenhadaAcessorio(List<TagInseridaT07> ins, List<AlvoEntry> ents)
        {
            int n = 0, longe = 0;
            double soma = 0, pior = 0;
            double esc = _escala > 0 ? _escala : 1.0;
            for (int k = 0; k < ins.Count && k < ents.Count; k++)
            {
                var t = ins[k];
                var e = ents[k];
                if (t == null || t.Tag == null || t.Ref == null || e == null) continue;
                try
                {
                    XYZ desenhada = t.Tag.GetLeaderEnd(t.Ref);
                    if (desenhada == null) continue;
                    var (ud, vd) = UvDePt(desenhada);
                    double um = double.IsNaN(e.UToque) ? e.uConn : e.UToque;
                    double vm = double.IsNaN(e.VToque) ? e.vConn : e.VToque;
                    double mm = Ft2Mm(Math.Sqrt((ud - um) * (ud - um) + (vd - vm) * (vd - vm))) / esc;
                    n++;
                    soma += mm;
                    if (mm > pior) pior = mm;
                    if (mm > LEADER_PARALELO_TOL_MM) longe++;
                }
                catch { }
            }
            return string.Format(CultureInfo.InvariantCulture,
                "  [REGUA-PONTA-ACESSORIO] {0} ponta(s) desenhada(s) conferida(s) | desvio medio {1:F2} mm de folha, pior {2:F2} mm | {3} alem de {4:F1} mm",
                n, n > 0 ? soma / n : 0.0, pior, longe, LEADER_PARALELO_TOL_MM);
        }
    }
}
