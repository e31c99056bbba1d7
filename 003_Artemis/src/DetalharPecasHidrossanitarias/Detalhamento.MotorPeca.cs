using System;
using System.Collections.Generic;
using System.Globalization;

using Artemis.BackEnd.Detalhamento;

using Autodesk.Revit.DB;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // Memoria do motor na vista: bytes que o dominio de bits dos clusters alocou.
        private sealed class MemoriaNegoPeca
        {
            public long DominioBits;
        }

        private readonly MemoriaNegoPeca _m_sim = new MemoriaNegoPeca();

        // Toda solucao candidata do cluster passa aqui: na tarefa paralela expoe as posicoes; nao
        // pode chocar com as tags fixas; so um custo estritamente melhor troca a melhor livre.
        private bool consideraSolucaoPeca(int[] c, List<int> comp, List<EscolhaPecaNego> cols,
            List<PossibilidadeTagPeca>[] possByI, AlvoEntry[] entriesC, SondaClusterNego sonda, RelogioMotor swc,
            EstatisticaBuscaNegoPeca estT0, string viaT0, ref int[] melhorLivre, ref int mlNota, ref int mlPenal,
            ref int mlMaxFx, ref int mlSomaFx, ref double mlDist, ref long msUltMelhoraEst)
        {
            CtxTarefaNegoPeca ctx = _tsCtxNegoPeca;
            if (ctx != null)
                for (int m = 0; m < c.Length; m++) ExporNegoPeca(ctx, m, c[m]);
            if (_fixosNegoPeca != null)
                for (int m = 0; m < c.Length; m++)
                    if (ChocaComFixoNegoPeca(possByI[m][c[m]], entriesC[m])) return false;
            CustoDaCombinacaoNegoPeca(possByI, c, out int nota, out int penal, out int maxFx, out int somaFx, out double dist);
            if (melhorLivre != null && CmpCustoNegoPeca(0, nota, penal, maxFx, somaFx, dist, 0, mlNota, mlPenal, mlMaxFx, mlSomaFx, mlDist) >= 0)
                return false;
            // O vetor do chamador e reaproveitado pela busca: guarda-se uma copia.
            melhorLivre = (int[])c.Clone();
            msUltMelhoraEst = swc.ElapsedMilliseconds;
            mlNota = nota; mlPenal = penal; mlMaxFx = maxFx; mlSomaFx = somaFx; mlDist = dist;
            long nos = estT0 != null ? estT0.Nos : 0L;
            sonda.Melhoria(swc.ElapsedMilliseconds, nos, viaT0, CustoT0Peca(nota, penal, maxFx, somaFx, dist));
            if (estT0 != null && estT0.T4 != null) estT0.T4.Melhoria(nos);
            return true;
        }

        // Na tarefa paralela a semente entra com a mesma aceitacao das outras solucoes: a posicao
        // que ela usa fica exposta para a conferencia do especulado.
        private static bool SementeRespeitaTarefaPeca(CtxTarefaNegoPeca ctx, List<int> comp, int clu, int valv)
        {
            if (ctx == null || clu < 0 || clu >= comp.Count) return true;
            ExporNegoPeca(ctx, clu, valv);
            return true;
        }

        // Modo graduado: cabeca x cabeca paga o peso de cabeca na fracao sobreposta (piso
        // PISO_GRAD_PECA); leader sobre cabeca paga o seu peso inteiro; so linha x linha pesa 1.
        private int GravidadeGraduadaPeca(PossibilidadeTagPeca a, AlvoEntry ea, PossibilidadeTagPeca b, AlvoEntry eb,
            bool cabeca, bool linhas, bool toque)
        {
            int g = 0;
            if (cabeca)
                g = _PontosGraduados(a.u, a.v, ea.meiaU, ea.meiaV, b.u - eb.meiaU, b.v - eb.meiaV, b.u + eb.meiaU, b.v + eb.meiaV,
                    NEGO_REPARO_PESO_CABECA_PECA, out _);
            if (toque) g = Math.Max(g, NEGO_REPARO_PESO_LEADER_CABECA_PECA);
            return Math.Max(1, g);
        }

        // J do vizinho: o ponto dele mais perto da ponta (na curva, quando tem; senao a origem do
        // conector dele); o desenho do vizinho em uv (os extremos da curva, ou so J) e a meia largura.
        private bool JDoVizinhoD050(VizinhoD050 vz, XYZ org, out XYZ J, out double[] vizU, out double[] vizV, out double meia)
        {
            J = null; vizU = null; vizV = null; meia = 0;
            if (vz == null || org == null) return false;
            Curve c = (vz.el?.Location as LocationCurve)?.Curve;
            if (c != null)
            {
                J = c.Project(org)?.XYZPoint;
                var (u0, v0) = UvDePt(c.GetEndPoint(0));
                var (u1, v1) = UvDePt(c.GetEndPoint(1));
                vizU = new[] { u0, u1 };
                vizV = new[] { v0, v1 };
            }
            else if (vz.origemViz != null)
            {
                J = vz.origemViz;
                var (uj, vj) = UvDePt(J);
                vizU = new[] { uj };
                vizV = new[] { vj };
            }
            if (J == null) return false;
            MEPCurve tubo = vz.el as MEPCurve;
            meia = tubo != null && tubo.Diameter > 0 ? tubo.Diameter / 2.0 : Math.Max(0.0, vz.raioConnViz);
            return true;
        }

        // Cardapio da peca, uma vez por silhueta: a semente, a borda (um ponto por passo) e o interior
        // visivel em grade (que engrossa ate o teto de pontos); abaixo do piso o passo cai a metade,
        // ate CARDAPIO_REFINO_MAX_PECA vezes.
        private void MedirCardapioDaPecaHidro(SilhuetaPeca sil)
        {
            if (!CARDAPIO_POR_PECA_HIDRO || sil == null || sil.Cardapio != null) return;
            var pts = new List<(double u, double v, XYZ p)> { (sil.USemente, sil.VSemente, sil.PSemente) };
            sil.Cardapio = pts;
            _cardapioPecaMedidas++;
            try
            {
                if (!sil.Ok || sil.Pontos == null || sil.Pontos.Count == 0) { _cardapioPecaSoSemente++; return; }
                double passo = CARDAPIO_PASSO_MM_PECA > 0 ? CARDAPIO_PASSO_MM_PECA : 1.0;
                int borda, grade, refinos = 0;
                while (true)
                {
                    pts.RemoveRange(1, pts.Count - 1);
                    borda = CARDAPIO_BORDA_PECA ? _BordaDoCardapioPeca(sil, pts, passo) : 0;
                    grade = _GradeDoCardapioPeca(sil, pts, passo);
                    if (pts.Count >= CARDAPIO_PISO_PECA || refinos >= CARDAPIO_REFINO_MAX_PECA) break;
                    passo /= 2.0;
                    refinos++;
                }
                if (refinos > 0) _cardapioPecaRefinados++;
                if (pts.Count < CARDAPIO_PISO_PECA) _cardapioPecaAbaixoDoPiso++;
                if (pts.Count == 1) _cardapioPecaSoSemente++;
                _cardapioPecaPontosTotal += pts.Count;
                _cardapioPecaBordaTotal += borda;
                _cardapioPecaGradeTotal += grade;
                _cardapioPecaPassoFinalSoma += passo;
                foreach (var p in pts) { if (p.p != null) _cardapioPecaComXyz++; else _cardapioPecaSemXyz++; }
            }
            catch { _cardapioPecaErros++; }
        }

        // Borda: os pontos medidos da silhueta a pelo menos um passo (mm de folha) dos ja escolhidos.
        private int _BordaDoCardapioPeca(SilhuetaPeca sil, List<(double u, double v, XYZ p)> pts, double passoMm)
        {
            double passo2 = MmP(passoMm);
            passo2 *= passo2;
            int antes = pts.Count;
            foreach (var c in sil.Pontos)
            {
                bool perto = false;
                for (int k = 0; k < pts.Count && !perto; k++)
                    perto = (pts[k].u - c.u) * (pts[k].u - c.u) + (pts[k].v - c.v) * (pts[k].v - c.v) < passo2;
                if (!perto) pts.Add(c);
            }
            return pts.Count - antes;
        }

        // Interior: grade centrada no retangulo da silhueta, so as celulas dentro dela.
        private int _GradeDoCardapioPeca(SilhuetaPeca sil, List<(double u, double v, XYZ p)> pts, double passoMm)
        {
            double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
            foreach (var p in sil.Pontos)
            {
                uMin = Math.Min(uMin, p.u); uMax = Math.Max(uMax, p.u);
                vMin = Math.Min(vMin, p.v); vMax = Math.Max(vMax, p.v);
            }
            double passo = MmP(passoMm);
            if (!(passo > 0)) return 0;
            int nU = (int)Math.Floor((uMax - uMin) / passo), nV = (int)Math.Floor((vMax - vMin) / passo);
            bool engrossou = false;
            for (int i = 0; (long)(nU + 1) * (nV + 1) > CARDAPIO_MAX_PONTOS_PECA && i < 12; i++)
            {
                passo *= 1.5;
                nU = (int)Math.Floor((uMax - uMin) / passo);
                nV = (int)Math.Floor((vMax - vMin) / passo);
                engrossou = true;
            }
            if (engrossou) _cardapioPecaEngrossados++;
            double u0 = uMin + (uMax - uMin - nU * passo) * 0.5, v0 = vMin + (vMax - vMin - nV * passo) * 0.5;
            double tolClone2 = MmP(0.05);
            tolClone2 *= tolClone2;
            int antes = pts.Count;
            for (int iu = 0; iu <= nU; iu++)
                for (int iv = 0; iv <= nV; iv++)
                {
                    double u = u0 + iu * passo, v = v0 + iv * passo;
                    _cardapioPecaCelulas++;
                    if (!PontaDentroDaSilhuetaPeca(sil, u, v)) { _cardapioPecaFora++; continue; }
                    bool clone = false;
                    for (int k = 0; k < pts.Count && !clone; k++)
                        clone = (pts[k].u - u) * (pts[k].u - u) + (pts[k].v - v) * (pts[k].v - v) < tolClone2;
                    if (clone) _cardapioPecaClones++; else pts.Add((u, v, null));
                }
            return pts.Count - antes;
        }

        // Regua da ponta desenhada (D2.10): a ponta que o Revit desenhou contra a que o motor
        // escolheu, em mm de folha.
        private string ReguaPontaDesenhadaPeca(List<TagInseridaT07> ins, List<AlvoEntry> ents)
        {
            int n = 0, longe = 0;
            double soma = 0, pior = 0;
            double esc = _escala > 0 ? _escala : 1.0;
            for (int k = 0; k < ins.Count && k < ents.Count; k++)
            {
                XYZ desenhada = _PontaDesenhadaPeca(ins[k]);
                AlvoEntry e = ents[k];
                if (desenhada == null || e == null) continue;
                var (ud, vd) = UvDePt(desenhada);
                double um = double.IsNaN(e.UToque) ? e.uConn : e.UToque;
                double vm = double.IsNaN(e.VToque) ? e.vConn : e.VToque;
                double mm = Ft2Mm(Math.Sqrt((ud - um) * (ud - um) + (vd - vm) * (vd - vm))) / esc;
                n++;
                soma += mm;
                if (mm > pior) pior = mm;
                if (mm > LEADER_PARALELO_TOL_MM) longe++;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "  [REGUA-PONTA-PECA] {0} ponta(s) desenhada(s) conferida(s) | desvio medio {1:F2} mm de folha, pior {2:F2} mm | {3} alem de {4:F1} mm",
                n, n > 0 ? soma / n : 0.0, pior, longe, LEADER_PARALELO_TOL_MM);
        }

        // Regua da ponta na vista: quantas pontas desenhadas caem fora do recorte da vista.
        private string ReguaPontaViewPeca(List<TagInseridaT07> ins, List<AlvoEntry> ents)
        {
            int n = 0, fora = 0;
            foreach (TagInseridaT07 t in ins)
            {
                XYZ desenhada = _PontaDesenhadaPeca(t);
                if (desenhada == null) continue;
                n++;
                var (u, v) = UvDePt(desenhada);
                if (_viewUv.HasValue && (u < _viewUv.Value.L || u > _viewUv.Value.R || v < _viewUv.Value.B || v > _viewUv.Value.T)) fora++;
            }
            return string.Format(CultureInfo.InvariantCulture,
                "  [REGUA-PONTA-VISTA-PECA] {0} ponta(s) desenhada(s) | {1} fora do recorte da vista{2}",
                n, fora, _viewUv.HasValue ? "" : " (vista sem recorte)");
        }

        private static XYZ _PontaDesenhadaPeca(TagInseridaT07 t)
        {
            if (t == null || t.Tag == null || t.Ref == null) return null;
            try { return t.Tag.GetLeaderEnd(t.Ref); }
            catch { return null; }
        }

        // Resumo dos toques por conector (D050) da vista.
        private string ResumoPontaPorConectorPeca(List<AlvoEntry> entries)
        {
            if (!_d050Rodou) return "  [PONTA-CONN] RESUMO: desligado nesta vista (cfg peca_ponta_por_conector)";
            return string.Format(CultureInfo.InvariantCulture,
                "  [PONTA-CONN] RESUMO: {0} peca(s), {1} com toques | F0 {2}, F1 {3}, F1b {4}, F6 {5} | costura {6}, J fora da caixa {7}, teto excedido {8}, link {9}, oculto {10} (fora da categoria: {11} visivel(is), {12} oculto(s)) | pontas duplicadas {13} | classificacao: {14} divergencia(s) em {15} | reserva: leque {16} peca(s)/{17} rota(s), universo {18}/{19} | {20} escolhida(s) cruzando mesmo assim | {21} ms",
                _d050Pecas, _d050ComToques, _d050F0, _d050F1, _d050F1b, _d050F6, _d050Costura, _d050JForaCaixa, _d050TetoExcedente,
                _d050Link, _d050OcultoImediato, _d050ForaCatVisivel, _d050ForaCatOculto, _d050PontasDuplicadas,
                _d050DivergeClassif, _d050ComparadosClassif, _d050ReservaLequePecas, _d050ReservaLequeRotas,
                _d050ReservaUnivPecas, _d050ReservaUnivRotas, _d050CruzouAssimMesmo.Count, _d050Ms);
        }
    }
}
