/*
 * Measures, after the fact, where pipe tags landed against their plan and logs the totals, and
 * keeps the view's crop region as UV polygons so pipe segments and tag boxes can be tested against
 * it. MedirColocacaoD191Tubo compares each tag's box and head with its Plano and feeds the _d191
 * counters. LogResumoD191Tubo drains the pending list through that method before it prints.
 * PrepararRecorteTubo must run first: it resets the counters and fills _recorteTuboPolis.
 * AplicarRecorteNoTuboD204, CaixaNoRecorteTubo and RetanguloNoRecorteTubo then read
 * _recorteTuboPolis and clip or test against it with the static polygon helpers.
 */
using Artemis.Acesso;
using Artemis.FrontEnd.Shared;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DetalharTubos
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>
        /// Sorts one tag into "meio" (the pipe axis lies inside the tag's band) or "lado" (the tag
        /// sits above or below the pipe) and adds its error to the _d191 counters and maxima. All
        /// distances are signed projections onto the on-screen perpendicular of the pipe and are
        /// reported in paper mm.
        /// </summary>
        private void MedirColocacaoD191Tubo(Plano p, IndependentTag tag)
        {
            // Any exception drops only this tag's measurement. Counters already incremented before
            // the throw keep their increments.
            try
            {
                if (p == null || tag == null || p.Pipe == null)
                    return;
                // The tuple is read as the min U, min V, max U, max V of the tag box in view UV. A
                // missing box skips the tag.
                var bbt = BbParaUv(tag.get_BoundingBox(_view));
                if (!bbt.HasValue)
                    return;
                double cU0 = bbt.Value.Item1, cV0 = bbt.Value.Item2, cU1 = bbt.Value.Item3, cV1 = bbt.Value.Item4;
                double offsCaixa;
                // The box corners go in by ref and may come back changed. Later height and centre
                // values use whatever this call leaves in them.
                bool eixoForaDaCaixaD189 = CaixaSemOEixoD191Tubo(p, ref cU0, ref cV0, ref cU1, ref cV1, out offsCaixa);
                if (eixoForaDaCaixaD189)
                {
                    _d191EixoNaEnvolvente++;
                    double exc = FtParaMmPapel(offsCaixa);
                    if (exc > _d191EixoExcessoMaxMm)
                        _d191EixoExcessoMaxMm = exc;
                }
                PosicaoTagTubo.PerpDaTela(p.DuDir, p.DvDir, out double pu, out double pv);
                double rPipe = RaioExternoTubo.Ler(p.Pipe);
                // Signed distance of the planned tag point from the pipe point along the
                // perpendicular, in model units.
                double folha = (p.UTag - p.UPipe) * pu + (p.VTag - p.VPipe) * pv; // posicao PLANEJADA (folha)
                double offPlan = PosicaoTagTubo.OffsetFolhaParaModelo(p.OffsetMm, _escala);
                // Removing the planned offset leaves the signed position the axis check uses. Its
                // sign later picks "acima" or "abaixo".
                double eixoVis = folha - offPlan;
                // Example: rPipe 0.05 and TagH 0.02 give a limit of 0.06, so eixoVis 0.04 is
                // "meio". The 1e-9 makes an exact touch count as "lado".
                if (System.Math.Abs(eixoVis) < rPipe + p.TagH / 2 - 1e-9)
                {
                    // MEIO (eixo na caixa): o erro e cabeca x EIXO, medido pela cabeca da tag
                    UvDePt(tag.TagHeadPosition, out double cabU, out double cabV);
                    // The last argument is true only when this Plano is in the _d343Invertidos
                    // set. A null set counts as not inverted.
                    double erroM = ErroDaCabecaDoMeioD191Tubo(cabU, cabV, p.UPipe, p.VPipe, pu, pv, offPlan, _d343Invertidos != null && _d343Invertidos.Contains(p));
                    double emm = System.Math.Abs(FtParaMmPapel(erroM));
                    _d191Meio++;
                    // The worst case is tracked by absolute paper mm, together with the tag's id
                    // value.
                    if (emm > _d191MeioMaxMm) { _d191MeioMaxMm = emm; _d191MeioPiorId = ElementIdCompat.ValorId(tag.Id); }
                    return;
                }
                _d191Lado++;
                // perpX means the pipe runs along U, so the tag height is its V extent. perpY
                // means it runs along V.
                bool perpX = System.Math.Abs(System.Math.Abs(p.DuDir) - 1) < EPS_CONSULTA_FT;
                bool perpY = System.Math.Abs(System.Math.Abs(p.DvDir) - 1) < EPS_CONSULTA_FT;
                // fora dos eixos do modelo: altura REAL pela caixa do MUNDO
                double altRealNaVista = double.NaN;
                // The world-box height is used only when the box was not reshaped by the axis
                // check, the view is off the model axes, and the real height could be computed.
                bool mundo = !eixoForaDaCaixaD189 && !VistaNosEixosDoModeloTubo() && AlturaRealNaVistaForaD191Tubo(tag, p, out altRealNaVista);
                // tubo girado na tela: caixa PRESA A CABECA
                double centroU = double.NaN, centroV = double.NaN;
                // The rigid centre is used only when the head-attached box applies to this pipe
                // direction and the centre could be computed. Otherwise centroU and centroV stay
                // NaN.
                bool rigida = CaixaPresaACabecaValeTubo(VistaNosEixosDoModeloTubo(), p.DuDir, p.DvDir, false) && CentroRigidoDaTagTubo(p, tag, out centroU, out centroV);
                // With no way to get a height, the tag stays counted in _d191Lado but gets no
                // overlap measurement.
                if (!perpX && !perpY && !mundo && !rigida)
                    return;
                if (perpX || perpY)
                    _d191LadoAlinhado++;
                if (eixoForaDaCaixaD189)
                    _d191LadoAlturaPlanejada++;
                // Takes the box extent across the pipe. For perpY, and for any non-axis direction,
                // the U extent is used, and mundo or rigida may replace it below.
                double altura = perpX ? cV1 - cV0 : cU1 - cU0;
                if (mundo)
                {
                    altura = altRealNaVista;
                    _d191LadoMundo++;
                }
                // The planned TagH is the floor for the world-derived height.
                if (mundo && p.TagH > altura)
                    altura = p.TagH;
                // Signed perpendicular distance from the pipe point to the centre of the (possibly
                // reshaped) box.
                double centro = ((cU0 + cU1) / 2 - p.UPipe) * pu + ((cV0 + cV1) / 2 - p.VPipe) * pv;
                if (rigida)
                {
                    // The rigid centre replaces the box centre. The height becomes the planned
                    // TagH unless the world height already set it.
                    centro = (centroU - p.UPipe) * pu + (centroV - p.VPipe) * pv;
                    if (!mundo)
                        altura = p.TagH;
                    _d191LadoRigida++;
                }
                // The result is read as in the summary log: positive means the tag box invades the
                // pipe.
                double sobre = PosicaoTagTubo.Sobreposicao(eixoVis > 0 ? "acima" : "abaixo", rPipe, altura, centro - offPlan);
                double smm = FtParaMmPapel(sobre);
                if (smm > CABECA_NO_LUGAR_MM_TUBO)
                    _d191LadoInvade++;
                if (smm < _d191LadoMinMm)
                    _d191LadoMinMm = smm;
                if (smm > _d191LadoMaxMm)
                    _d191LadoMaxMm = smm;
                // Min and max keep the sign. The worst tag is chosen by magnitude, so a large gap
                // can outrank a small invasion.
                if (System.Math.Abs(smm) > _d191LadoPiorMm)
                {
                    _d191LadoPiorMm = System.Math.Abs(smm);
                    _d191LadoPiorId = ElementIdCompat.ValorId(tag.Id);
                }
                // Perpendicular drift of the measured centre from the planned position, in paper
                // mm.
                double desvio = System.Math.Abs(FtParaMmPapel(centro - folha));
                if (desvio > _d191LadoDesvioMaxMm)
                    _d191LadoDesvioMaxMm = desvio;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Recovers the tag's true on-screen height in views off the model axes. It uses the
        /// world-aligned box half-extents, the view's right and up vectors, and the readable text
        /// angle. It returns false with NaN when any input is missing or the computation fails.
        /// </summary>
        private bool AlturaRealNaVistaForaD191Tubo(IndependentTag tag, Plano p, out double hReal)
        {
            hReal = double.NaN;
            try
            {
                if (tag == null || p == null || _right == null || _up == null)
                    return false;
                BoundingBoxXYZ bb = tag.get_BoundingBox(_view);
                // Only an identity transform is accepted, because dx, dy and dz are used as
                // half-extents along the world axes.
                if (bb == null || (bb.Transform != null && !bb.Transform.IsIdentity))
                    return false;
                // The pipe's screen angle in degrees. Example: DuDir 0 and DvDir 1 give 90 before
                // the readable-angle adjustment.
                double angulo = AnguloLegivelDoTextoTubo(System.Math.Atan2(p.DvDir, p.DuDir) * 180.0 / System.Math.PI);
                double dx = (bb.Max.X - bb.Min.X) / 2.0, dy = (bb.Max.Y - bb.Min.Y) / 2.0, dz = (bb.Max.Z - bb.Min.Z) / 2.0;
                bool ok = MedidaRealDaCaixaDoMundoTubo(dx, dy, dz, _right.X, _right.Y, _right.Z, _up.X, _up.Y, _up.Z, angulo,
                    out double largura, out hReal, out double residuo);
                // The residue maximum is updated even when the computation reports failure. The
                // summary prints it times 100 as a percentage.
                if (!double.IsNaN(residuo) && residuo > _d191MundoResiduoMax)
                    _d191MundoResiduoMax = residuo;
                if (!ok)
                {
                    _d191MundoSemConta++;
                    // NaN is reset on failure so the caller never reads a partial height.
                    hReal = double.NaN;
                }
                return ok;
            }
            catch
            {
                hReal = double.NaN;
                return false;
            }
        }
        /// <summary>
        /// Resumo unico do [TUBO-D191]: mede as tags pendentes e registra o meio, o lado e os piores casos.
        /// </summary>
        private void LogResumoD191Tubo()
        {
            try
            {
                // Pending tags are measured here, once, and the list is cleared so a second call
                // does not count them twice.
                if (_d191Pendentes != null)
                {
                    foreach (var pend in _d191Pendentes)
                        MedirColocacaoD191Tubo(pend.Item1, pend.Item2);
                    _d191Pendentes.Clear();
                }
                var ci = CultureInfo.InvariantCulture;
                // The min/max text is printed only if some side tag was actually measured.
                // Otherwise those fields still hold their starting values.
                string ladoS = (_d191LadoAlinhado != 0 || _d191LadoMundo != 0 || _d191LadoRigida != 0)
                    ? string.Format(ci, "sobreposicao min {0:0.00} / max {1:0.00} mm (> 0 invade; {2} invade(m) mais de 0,01 mm), caixa x plano (perpendicular) max {3:0.00} mm",
                        _d191LadoMinMm, _d191LadoMaxMm, _d191LadoInvade, _d191LadoDesvioMaxMm)
                    : "sem tubo de lado medido";
                // Invariant culture keeps a dot as the decimal separator whatever the machine
                // locale.
                LogTubo(string.Format(ci, "  [TUBO-D191] meio {0} tag(s): cabeca x eixo max {1:0.00} mm | acima/abaixo {2} tag(s) ({3} alinhada(s)): {4} (MEDIDO depois da correcao fina: BB e cabeca relidos apos o Commit; so tag SEM leader; D-191) | envolvente comecando no EIXO (o ponto da referencia nela, a caixa e a de fora): {5} tag(s), excesso max {6:0.00} mm (D-191 encosto) | de lado alinhadas com a altura PLANEJADA (a do ET.05, ver [TUBO-MEDIDA-ET05]): {7} - o encosto delas NAO e medido aqui (so a prancha prova) | fora dos eixos do modelo (3D/corte girado, 15/10): {8} medida(s) com a altura REAL pela caixa do MUNDO (residuo max {9:0.0}%), {10} sem a conta (a envolvente projetada, a de antes)",
                        _d191Meio, _d191MeioMaxMm, _d191Lado, _d191LadoAlinhado, ladoS, _d191EixoNaEnvolvente, _d191EixoExcessoMaxMm, _d191LadoAlturaPlanejada, _d191LadoMundo, _d191MundoResiduoMax * 100.0, _d191MundoSemConta)
                    + string.Format(ci, " | pior Meio: tag {0} ({1:0.00} mm) | pior lado: tag {2} (|sobreposicao| {3:0.00} mm) | de lado de tubo GIRADO na tela medidas pela caixa PRESA A CABECA (05.2.59): {4}",
                        _d191MeioPiorId, _d191MeioMaxMm, _d191LadoPiorId, _d191LadoPiorMm, _d191LadoRigida));
                // The D343 and D359 summaries share this try, so an exception above skips them.
                LogResumoRigidaD343Tubo();
                LogTubo(ResumoMeioParaleloD343());
                LogTubo(ResumoAfastaD359Tubo());
            }
            catch
            {
            }
            // Outside the try, so this summary is logged even when the ones above fail.
            LogResumoD343Tubo();
        }
        /// <summary>
        /// [RECORTE-TUBO-15-10] O TRECHO DO TUBO QUE A VISTA MOSTRA: o intervalo do segmento dentro dos
        /// poligonos de recorte (em UV). Todas as interseccoes do segmento com as arestas entram; o intervalo
        /// continuo mais longo dentro de UM poligono manda. Sem poligonos, o tubo inteiro vale. Retorna false
        /// quando o segmento nao cruza os poligonos (sem trecho visivel).
        /// </summary>
        internal static bool TrechoVisivelNoRecorteTubo(double u0, double v0, double u1, double v1,
            IList<double[]> polis, out double t0, out double t1)
        {
            // t0 and t1 are parameters along the segment, 0 at (u0,v0) and 1 at (u1,v1).
            t0 = 0;
            t1 = 1;
            if (polis == null || polis.Count == 0)
                return true;
            double du = u1 - u0, dv = v1 - v0;
            double melhorT0 = -1, t0c = 0, t1c = 0;
            var ts = new List<double>(16);
            foreach (var pol in polis)
            {
                // Each polygon is a flat array of x,y pairs. Fewer than three vertices is skipped.
                // If every polygon is skipped, the result is false.
                if (pol == null || pol.Length < 6)
                    continue;
                int n = pol.Length / 2;
                ts.Clear();
                // The segment ends are always breakpoints, so pieces before the first crossing and
                // after the last are tested as well.
                ts.Add(0.0);
                ts.Add(1.0);
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    double ax = pol[2 * i], ay = pol[2 * i + 1];
                    double bx = pol[2 * j], by = pol[2 * j + 1];
                    double ex = bx - ax, ey = by - ay;
                    // Cross product of segment and edge directions. Near zero means parallel, so
                    // there is no single crossing.
                    double den = du * ey - dv * ex;
                    if (System.Math.Abs(den) < 1e-15)
                        continue;
                    // tt is the crossing's parameter on the pipe segment and uu its parameter on
                    // the polygon edge.
                    double tt = ((ax - u0) * ey - (ay - v0) * ex) / den;
                    double uu = ((ax - u0) * dv - (ay - v0) * du) / den;
                    // Only crossings strictly inside the segment are kept. The edge parameter gets
                    // a small tolerance so hits at a vertex are not lost.
                    if (tt > 0 && tt < 1 && uu >= -1e-12 && uu <= 1 + 1e-12)
                        ts.Add(tt);
                }
                // After sorting, each gap between neighbouring breakpoints lies wholly inside or
                // wholly outside, so its midpoint decides. Example: a square crossed at 0.25 and
                // 0.75 gives midpoints 0.125 out, 0.5 in, 0.875 out, so the run is 0.25 to 0.75.
                ts.Sort();
                double seg0 = double.NaN, seg1 = double.NaN;
                for (int i = 0; i + 1 < ts.Count; i++)
                {
                    double a = ts[i], b = ts[i + 1];
                    // Duplicate breakpoints, such as a crossing exactly at a vertex shared by two
                    // edges, give empty gaps that are ignored.
                    if (b - a < 1e-12)
                        continue;
                    double m = (a + b) * 0.5;
                    if (PontoNoPoligonoOuBordaTubo(u0 + du * m, v0 + dv * m, pol))
                    {
                        // Adjacent inside gaps join into one run that starts at its first gap.
                        if (double.IsNaN(seg0)) seg0 = a;
                        seg1 = b;
                    }
                    else
                    {
                        // An outside gap closes the run. melhorT0 holds the longest run length
                        // seen across all polygons and starts at -1.
                        if (!double.IsNaN(seg0) && seg1 - seg0 > melhorT0)
                        {
                            melhorT0 = seg1 - seg0;
                            t0c = seg0;
                            t1c = seg1;
                        }
                        seg0 = double.NaN;
                        seg1 = double.NaN;
                    }
                }
                // Closes a run that reaches t = 1.
                if (!double.IsNaN(seg0) && seg1 - seg0 > melhorT0)
                {
                    melhorT0 = seg1 - seg0;
                    t0c = seg0;
                    t1c = seg1;
                }
            }
            // A visible stretch no longer than 1e-12 counts as none.
            if (melhorT0 <= 1e-12)
                return false;
            t0 = t0c;
            t1 = t1c;
            return true;
        }
        /// <summary>
        /// A caixa girada (centro, cosseno/seno, meias largura e altura) cabe inteira em algum poligono de
        /// recorte: os 4 cantos dentro ou na borda e nenhuma aresta da caixa cruzando propriamente o contorno.
        /// </summary>
        internal static bool CaixaDentroDoRecorteTubo(double cU, double cV, double cT, double sT,
            double hL, double hA, IList<double[]> polis)
        {
            // Any polygon that holds the whole box is enough. An empty or null list means no crop.
            if (polis == null || polis.Count == 0)
                return true;
            // Half-axis vectors: (cT,sT) scaled by hL along the box, and (-sT,cT) scaled by hA
            // across it. Example: centre (0,0), cT 1, sT 0, hL 2, hA 1 gives corners (-2,-1),
            // (2,-1), (2,1), (-2,1).
            double do1u = cT * hL, dy1v = sT * hL;
            double dx2u = -sT * hA, dy2v = cT * hA;
            var c = new double[8]
            {
                cU - do1u - dx2u, cV - dy1v - dy2v,
                cU + do1u - dx2u, cV + dy1v - dy2v,
                cU + do1u + dx2u, cV + dy1v + dy2v,
                cU - do1u + dx2u, cV - dy1v + dy2v
            };
            foreach (var pol in polis)
            {
                if (pol == null || pol.Length < 6)
                    continue;
                // All four corners must be inside or on the edge of this polygon.
                bool dentro = true;
                for (int k = 0; k < 4 && dentro; k++)
                {
                    if (!PontoNoPoligonoOuBordaTubo(c[2 * k], c[2 * k + 1], pol))
                        dentro = false;
                }
                if (!dentro)
                    continue;
                int n = pol.Length / 2;
                // Corners inside are not enough for a concave polygon, so no box edge may properly
                // cross any polygon edge. Touching the outline is allowed.
                for (int i = 0; i < n && dentro; i++)
                {
                    int j = (i + 1) % n;
                    for (int k = 0; k < 4 && dentro; k++)
                    {
                        int k2 = (k + 1) % 4;
                        if (CruzamPropriamenteTubo(pol[2 * i], pol[2 * i + 1], pol[2 * j], pol[2 * j + 1],
                            c[2 * k], c[2 * k + 1], c[2 * k2], c[2 * k2 + 1]))
                            dentro = false;
                    }
                }
                if (dentro)
                    return true;
            }
            // Also reached when every polygon was skipped as invalid.
            return false;
        }
        /// <summary>
        /// [RECORTE-TUBO-FOLGA-2MM] O mesmo teste DA CAIXA PRESA AO TUBO (CaixaDentroDoRecorteTubo), com a caixa
        /// aumentada pela folga em cada lado. &lt;= 0 = colada, sem folga.
        /// </summary>
        internal static bool CaixaDentroComFolgaTubo(double cU, double cV, double cT, double sT, double hL,
            double hA, IList<double[]> polis, double folga)
        {
            // A negative margin is treated as zero. The margin is added to each half-extent, so
            // the box grows by twice the margin in each dimension.
            double fo = folga > 0 ? folga : 0.0;
            return CaixaDentroDoRecorteTubo(cU, cV, cT, sT, hL + fo, hA + fo, polis);
        }
        /// <summary>
        /// PONTO DENTRO DE POLIGONO (raycast horizontal, paridade).
        /// </summary>
        private static bool PontoNoPoligonoTubo(double x, double y, double[] p)
        {
            // Even-odd rule: a horizontal ray to the right flips the flag at each edge crossing.
            // The strict comparison counts a vertex shared by two edges only once and ensures piy
            // differs from pjy before the division.
            int n = p.Length / 2;
            bool dentro = false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double pix = p[2 * i], piy = p[2 * i + 1], pjx = p[2 * j], pjy = p[2 * j + 1];
                if ((piy > y) != (pjy > y))
                {
                    double xCruz = (pjx - pix) * (y - piy) / (pjy - piy) + pix;
                    if (x < xCruz)
                        dentro = !dentro;
                }
            }
            return dentro;
        }
        private static bool PontoNoPoligonoOuBordaTubo(double x, double y, double[] p)
        {
            // Points exactly on the outline can fall either way under the parity test, so an
            // explicit distance check follows.
            if (PontoNoPoligonoTubo(x, y, p))
                return true;
            int n = p.Length / 2;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                double ax = p[2 * i], ay = p[2 * i + 1], bx = p[2 * j], by = p[2 * j + 1];
                double dx = bx - ax, dy = by - ay;
                double len2 = dx * dx + dy * dy;
                // Projects the point onto the edge, clamped to its ends. A zero-length edge falls
                // back to its first vertex.
                double t = len2 > 0 ? ((x - ax) * dx + (y - ay) * dy) / len2 : 0;
                if (t < 0) t = 0; else if (t > 1) t = 1;
                double rx = (ax + dx * t) - x, ry = (ay + dy * t) - y;
                // A squared distance of 1e-14 means within 1e-7 of the edge.
                if (rx * rx + ry * ry <= 1e-14)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// CRUZAMENTO PROPRIO (nao encosto) entre os segmentos a-b e c-d: sinais estritamente
        /// opostos dos dois cruzados. Encostar numa quina ou tangenciar nao conta.
        /// </summary>
        private static bool CruzamPropriamenteTubo(double ax, double ay, double bx, double by,
            double cx, double cy, double dx, double dy)
        {
            // d1 and d2 give the side of c and d relative to a-b. d3 and d4 give the side of a and
            // b relative to c-d.
            double d1 = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            double d2 = (bx - ax) * (dy - ay) - (by - ay) * (dx - ax);
            double d3 = (dx - cx) * (ay - cy) - (dy - cy) * (ax - cx);
            double d4 = (dx - cx) * (by - cy) - (dy - cy) * (bx - cx);
            // Both pairs must lie strictly on opposite sides beyond 1e-12. Collinear overlap,
            // touching an end or grazing a corner returns false.
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12))
                && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }
        // =====================================================================
        // [RECORTE-TUBO-15-10] PRECOMPUTACAO do recorte da vista (poligonos em UV)
        private void PrepararRecorteTubo()
        {
            // Every per-view clipping counter and cache is reset here, so this must run before any
            // segment is clipped in the view.
            _recorteTuboPolis = null;
            _trechoVisivelTubo = new Dictionary<long, double[]>();
            _recorteTubosInteiros = _recorteTubosCortados = _recorteTubosSemTrecho = 0;
            _recorteCandLeque = _recorteCandGuloso = _recorteCandFlecha = _recorteCorrecao = _recorteCandClassico = 0;
            _caixaCorteTubo = null;
            _caixaCorteTuboInv = null;
            _recorteTubosCortadosCaixa = _recorteTubosSemTrechoCaixa = 0;
            _profTrechoCortados = _profTrechoSemTrecho = 0;
            CarregarFolgaRecorteTubo();
            string tecnica = "vista";
            string cauda = "";
            try
            {
                // tecnica and cauda only label the mode text. Errors while reading them fall into
                // the outer catch.
                tecnica = TipoDaVistaRecorteD294();
                var v3 = _view as Autodesk.Revit.DB.View3D;
                if (v3 != null)
                    cauda = LerCaixaDeCorteTuboD294(v3);
                // In perspective the polygons stay null, so nothing is limited.
                if (v3 != null && v3.IsPerspective)
                {
                    _recorteTuboModo = "3D em PERSPECTIVA (recorte sem limite: a projecao do motor e ortogonal)" + cauda;
                    return;
                }
                if (!_view.CropBoxActive)
                {
                    // _caixaCorteTubo was cleared above, so it is non-null here only if the
                    // reading just above set it. Only then can the section-box outline become the
                    // crop.
                    string contorno = v3 != null && _caixaCorteTubo != null ? ContornoDaCaixaDeCorteComoRecorteTubo(v3) : null;
                    _recorteTuboModo = tecnica + ": recorte DESLIGADO na vista " + (contorno ?? "(sem limite)") + cauda;
                    return;
                }
                var lacos = new List<double[]>();
                int vertices = 0;
                try
                {
                    Autodesk.Revit.DB.ViewCropRegionShapeManager mgr = _view.GetCropRegionShapeManager();
                    if (mgr != null)
                    {
                        foreach (Autodesk.Revit.DB.CurveLoop laco in mgr.GetCropShape())
                        {
                            var coords = new List<double>();
                            foreach (Autodesk.Revit.DB.Curve curva in laco)
                            {
                                IList<Autodesk.Revit.DB.XYZ> pts = curva.Tessellate();
                                // The last point of each tessellated curve is skipped because it
                                // repeats the next curve's first point in a closed loop.
                                for (int i = 0; i + 1 < pts.Count; i++)
                                {
                                    UvDePt(pts[i], out double pu, out double pv);
                                    coords.Add(pu);
                                    coords.Add(pv);
                                }
                            }
                            // Loops with fewer than three UV vertices are dropped.
                            if (coords.Count >= 6)
                            {
                                lacos.Add(coords.ToArray());
                                vertices += coords.Count / 2;
                            }
                        }
                    }
                }
                catch
                {
                    // A failure part-way discards every loop, and the code falls back to the
                    // CropBox below.
                    lacos.Clear();
                    vertices = 0;
                }
                if (lacos.Count > 0)
                {
                    _recorteTuboPolis = lacos;
                    _recorteTuboModo = tecnica + ": forma do recorte: " + lacos.Count.ToString() + " laco(s), "
                        + vertices.ToString() + " vertice(s)" + cauda;
                    return;
                }
                Autodesk.Revit.DB.BoundingBoxXYZ cb = _view.CropBox;
                // A missing transform is treated as identity.
                Autodesk.Revit.DB.Transform tr = cb.Transform ?? Autodesk.Revit.DB.Transform.Identity;
                _recorteTuboPolis = new List<double[]>
                {
                    PoligonoDoCropBoxTubo(
                        new double[] { cb.Min.X, cb.Min.Y, cb.Min.Z },
                        new double[] { cb.Max.X, cb.Max.Y, cb.Max.Z },
                        new double[] { tr.Origin.X, tr.Origin.Y, tr.Origin.Z },
                        new double[] { tr.BasisX.X, tr.BasisX.Y, tr.BasisX.Z },
                        new double[] { tr.BasisY.X, tr.BasisY.Y, tr.BasisY.Z },
                        new double[] { tr.BasisZ.X, tr.BasisZ.Y, tr.BasisZ.Z },
                        new double[] { _right.X, _right.Y, _right.Z },
                        new double[] { _up.X, _up.Y, _up.Z })
                };
                _recorteTuboModo = tecnica + ": CropBox (8 cantos pelo Transform)" + cauda;
            }
            catch (System.Exception proceso)
            {
                _recorteTuboPolis = null;
                // On any failure there is no crop limit. The mode text records the exception type.
                _recorteTuboModo = tecnica + ": FALHOU ao ler (" + proceso.GetType().Name + ") - sem limite" + cauda;
            }
        }
        /// <summary>
        /// Com o recorte da vista desligado: o contorno da caixa de corte do 3D passa a ser o poligono de recorte
        /// (cfg "tubo_recorte_caixa_corte_3d"). Devolve o texto do resumo, ou null sem contorno.
        /// </summary>
        private string ContornoDaCaixaDeCorteComoRecorteTubo(Autodesk.Revit.DB.View3D v3)
        {
            try
            {
                // The setting defaults to true. When off, the crop stays unlimited and this text
                // says why.
                if (!LerBoolCfgTubo("tubo_recorte_caixa_corte_3d", true))
                    return "(sem limite: cfg tubo_recorte_caixa_corte_3d=false)";
                Autodesk.Revit.DB.BoundingBoxXYZ caixa = v3.GetSectionBox();
                if (caixa == null)
                    return null;
                Autodesk.Revit.DB.Transform tr = caixa.Transform ?? Autodesk.Revit.DB.Transform.Identity;
                double[] contorno = ContornoDaCaixaDeCorteTubo(
                    new double[] { caixa.Min.X, caixa.Min.Y, caixa.Min.Z },
                    new double[] { caixa.Max.X, caixa.Max.Y, caixa.Max.Z },
                    new double[] { tr.Origin.X, tr.Origin.Y, tr.Origin.Z },
                    new double[] { tr.BasisX.X, tr.BasisX.Y, tr.BasisX.Z },
                    new double[] { tr.BasisY.X, tr.BasisY.Y, tr.BasisY.Z },
                    new double[] { tr.BasisZ.X, tr.BasisZ.Y, tr.BasisZ.Z },
                    new double[] { _right.X, _right.Y, _right.Z },
                    new double[] { _up.X, _up.Y, _up.Z });
                if (contorno == null)
                    return null;
                // On success the single outline replaces the polygon list. The returned text
                // becomes part of the mode summary.
                _recorteTuboPolis = new List<double[]> { contorno };
                return "| o CONTORNO da caixa de corte limita a CAIXA DA TAG (" + (contorno.Length / 2).ToString() + " vertices, 15/10)";
            }
            catch (System.Exception ex)
            {
                _recorteTuboPolis = null;
                return "(sem limite: contorno da caixa de corte FALHOU, " + ex.GetType().Name + ")";
            }
        }
        /// <summary>
        /// [RECORTE-TUBO-15-10] Corta o segmento UV do tubo ao trecho visivel no recorte (e na caixa de corte do 3D);
        /// false quando nada do tubo aparece na vista.
        /// </summary>
        private bool AplicarRecorteNoTuboD204(Autodesk.Revit.DB.Element pipe, Autodesk.Revit.DB.Curve curva,
            ref double u0, ref double v0, ref double u1, ref double v1, ref Autodesk.Revit.DB.XYZ mid)
        {
            // Section-box coordinates come from _caixaCorteTubo. Only without a box does
            // FaixaDoTrechoTubo supply coordinates and end points, and profundo then chooses which
            // counters record the result.
            double[] coordDaCalc = _caixaCorteTubo;
            double[] pontaCalcCurta = null, pontaCalcLarga = null;
            bool profundo = false;
            if (coordDaCalc == null)
                profundo = FaixaDoTrechoTubo(pipe, curva, out pontaCalcCurta, out pontaCalcLarga, out coordDaCalc);
            // With neither a crop nor a box, the segment is kept whole and is not recorded in
            // _trechoVisivelTubo.
            if (_recorteTuboPolis == null && coordDaCalc == null)
                return true;
            if (_caixaCorteTubo != null && _caixaCorteTuboInv != null && curva != null)
            {
                try
                {
                    // Pipe ends are brought into the section box's own frame through the inverse
                    // transform. A failure leaves both ends null.
                    Autodesk.Revit.DB.XYZ ca = _caixaCorteTuboInv.OfPoint(curva.GetEndPoint(0));
                    Autodesk.Revit.DB.XYZ cb = _caixaCorteTuboInv.OfPoint(curva.GetEndPoint(1));
                    pontaCalcCurta = new double[] { ca.X, ca.Y, ca.Z };
                    pontaCalcLarga = new double[] { cb.X, cb.Y, cb.Z };
                }
                catch
                {
                    pontaCalcLarga = null;
                    pontaCalcCurta = null;
                }
            }
            if (!TrechoVisivelComCaixaTubo(u0, v0, u1, v1,
                pontaCalcCurta, pontaCalcLarga, coordDaCalc, _recorteTuboPolis,
                out double t0, out double t1, out int ondeCortou))
            {
                _recorteTubosSemTrecho++;
                // Bit 1 of ondeCortou marks a cut by the box, or by the depth band when profundo.
                if ((ondeCortou & 1) != 0)
                {
                    if (profundo) _profTrechoSemTrecho++; else _recorteTubosSemTrechoCaixa++;
                }
                return false;
            }
            if ((ondeCortou & 1) != 0)
            {
                if (profundo) _profTrechoCortados++; else _recorteTubosCortadosCaixa++;
            }
            // A range within 1e-9 of the full 0..1 counts as the whole pipe.
            if (t0 <= 1e-9 && t1 >= 1.0 - 1e-9)
                _recorteTubosInteiros++;
            else
            {
                _recorteTubosCortados++;
                double du = u1 - u0, dv = v1 - v0;
                // The new ends are found by linear interpolation of the UV segment at t0 and t1.
                double ru1 = u0 + du * t0, rv1 = v0 + dv * t0;
                double ru2 = u0 + du * t1, rv2 = v0 + dv * t1;
                u0 = ru1;
                v0 = rv1;
                u1 = ru2;
                v1 = rv2;
                try
                {
                    // The midpoint is re-evaluated at the centre of the visible range using the
                    // normalized parameter. If that fails, the previous mid is kept.
                    if (curva != null)
                        mid = curva.Evaluate((t0 + t1) * 0.5, true);
                }
                catch
                {
                }
            }
            try
            {
                // Stores the visible UV segment, whole or cut, under the pipe's id value. Later
                // entries for the same id overwrite earlier ones.
                if (pipe != null)
                    _trechoVisivelTubo[ElementIdCompat.ValorId(pipe.Id)] = new double[] { u0, v0, u1, v1 };
            }
            catch
            {
            }
            return true;
        }
        /// <summary>
        /// A caixa 2D presa ao tubo cabe no recorte da vista, com a folga do recorte. Sem o recorte, tudo visivel.
        /// </summary>
        private bool CaixaNoRecorteTubo(double cU, double cV, double cT, double sT, double hL, double hA)
        {
            if (_recorteTuboPolis == null)
                return true;
            // A NaN foot margin means none was set in feet, so the mm setting is converted
            // instead.
            double folgaFt = double.IsNaN(_folgaRecorteTuboFt)
                ? MmP(_folgaRecorteTuboMm) : _folgaRecorteTuboFt;
            return CaixaDentroComFolgaTubo(cU, cV, cT, sT, hL, hA, _recorteTuboPolis, folgaFt);
        }
        /// <summary>
        /// O mesmo teste para um retangulo alinhado aos eixos U e V. Sem o recorte, tudo visivel.
        /// </summary>
        private bool RetanguloNoRecorteTubo(double uMin, double vMin, double uMax, double vMax)
        {
            // The rectangle becomes a box with cosine 1 and sine 0. Example: (0,0) to (4,2) gives
            // centre (2,1) and half-extents 2 and 1.
            return CaixaNoRecorteTubo((uMin + uMax) * 0.5, (vMin + vMax) * 0.5,
                1.0, 0.0, (uMax - uMin) * 0.5, (vMax - vMin) * 0.5);
        }
    }
}
