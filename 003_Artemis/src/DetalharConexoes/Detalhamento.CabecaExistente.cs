/*
 * Measures the space that existing tag heads take up in the view's UV plane, as part of the
 * Detalhamento class. ObterDimsHeadTag and AprenderLadosLimposPorTipoD097 both get a tag's box
 * from CaixaNaVista and pass it through BbTagUvD096. In 3D views, BbTagUvD096 shrinks the
 * model-aligned box to half sizes along the view's right and up axes. MedirCabecasSemLeaderD101
 * turns leaders off inside a transaction that it rolls back, so it can measure each box without
 * its leader. AprenderLadosLimposPorTipoD097 uses LadosSujosD097 to drop the box sides that the
 * leader touches and keeps the remaining distances per tag type, and LadosAprendidosD097 reduces
 * them to medians. CabecaExistenteReal and CaixaDaFamiliaGirada are static geometry helpers, and
 * AlcanceDaSetaMm caches arrowhead reach per type in _setaPorTipoDeTag, which ResetCabecaExist
 * clears together with the counters.
 */
using System;
using System.Collections.Concurrent;
using Artemis.Acesso;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento
    {
        #region CABEÇA EXIST - DIMENSOES E FLAGS

        /// <summary>
        /// Meias dimensoes U/V da cabeca da tag, medidas do ponto da cabeca ate a borda mais
        /// proxima da caixa da tag na vista. Sem medida valida, fica com _meiaU/_meiaV.
        /// </summary>
        private (double w, double h) ObterDimsHeadTag(IndependentTag tg)
        {
            // Both halves start at the fallback _meiaU/_meiaV, and each early return (no view box,
            // no UV rect, no head position) hands that pair back unchanged.
            double padraoU = _meiaU;
            double padraoV = _meiaV;
            try
            {
                BoundingBoxXYZ bb = OcultacaoAteOFim.CaixaNaVista(tg, _vista);
                if (bb == null)
                    return (padraoU, padraoV);
                ObstaculoRect? caixa = BbTagUvD096(tg, bb);
                if (!caixa.HasValue)
                    return (padraoU, padraoV);
                XYZ head = tg.TagHeadPosition;
                if (head == null)
                    return (padraoU, padraoV);
                (double uH, double vH) = UvDePt(head);
                ObstaculoRect r = caixa.Value;
                // Each half is the distance from the head to the nearer of the two opposite edges,
                // so an off-centre head yields the smaller side; e.g. a head at u=2 in a box from
                // 0 to 5 gives min(2,3)=2.
                double meiaU = Math.Min(Math.Abs(uH - r.UMin), Math.Abs(r.UMax - uH));
                double meiaV = Math.Min(Math.Abs(vH - r.VMin), Math.Abs(r.VMax - vH));
                // A half below MmP(0.5) counts as a degenerate measurement, for example a head
                // lying on an edge, and each axis falls back on its own, so U can be measured
                // while V uses the fallback.
                if (meiaU < MmP(0.5))
                    meiaU = padraoU;
                if (meiaV < MmP(0.5))
                    meiaV = padraoV;
                return (meiaU, meiaV);
            }
            catch { }
            return (padraoU, padraoV);
        }

        private void CarregarFlagsDaCabecaExist()
        {
            // CABECA_EXIST_REAL gets true as its default whatever it held before, while the other
            // two flags pass their current value as the default for a missing key.
            CABECA_EXIST_REAL = LerBoolCfg("conexao_cabeca_exist_real", true);
            CABECA_EXIST_3D_FAMILIA = LerBoolCfg("conexao_cabeca_exist_3d_familia", CABECA_EXIST_3D_FAMILIA);
            DEBUG_OBST_CONEXAO = LerBoolCfg("conexao_debug_obstaculos", DEBUG_OBST_CONEXAO);
        }

        /// <summary>
        /// Clears the counters and the per-run collections, including the arrowhead cache that
        /// AlcanceDaSetaMm fills, so after a reset arrowheads are read from the document again.
        /// </summary>
        private void ResetCabecaExist()
        {
            _cabExistMedidas = 0;
            _cabExistSemBb = 0;
            _cabExistMaiores = 0;
            _cabExistAttached = 0;
            _cabExistLadoBB = 0; _cabExistLadoFam = 0; _cabExistLadoSim = 0;
            _cabExistOriH = 0; _cabExistOriV = 0; _cabExistOriModelo = 0; _cabExistOriErro = 0;
            _cabExistExcCima = 0;
            _cabExistExcBaixo = 0;
            _cabExistExcEsq = 0;
            _cabExistExcDir = 0;
            _cabExistIds.Clear();
            _cabecasExistReais.Clear();
            _setaPorTipoDeTag.Clear();
            _cabExistSetaLida = _cabExistSetaNenhuma = _cabExistSetaDesconhecida = _cabExistLadosSeta = 0;
            _cabExistSetaMaxMm = _cabExistAlemPontaMaxMm = 0;
            _cabExist3dFamilia = 0;
            _debugBbExist.Clear();
            _cabExistDesinfladas = 0;
        }

        #endregion

        #region CABEÇA EXIST - CAIXA DA TAG EM UV

        /// <summary>
        /// Caixa UV da tag. Fora de vista 3D eh o bounding box projetado; em vista 3D a caixa
        /// eh "desinflada": as meias dimensoes U/V sao resolvidas a partir das meias dimensoes
        /// do bounding box alinhado aos eixos do modelo.
        /// </summary>
        private ObstaculoRect? BbTagUvD096(IndependentTag tg, BoundingBoxXYZ bb)
        {
            // Outside 3D views, the projected box from BbParaUv is returned as it is, typed
            // ElementoFisico rather than HeadTag.
            if (!(_vista is View3D))
                return BbParaUv(bb, ElementIdCompat.ValorId(tg.Id), TipoObstaculo.ElementoFisico);
            try
            {
                XYZ min = bb.Min;
                XYZ max = bb.Max;
                // With a non-identity transform, the 8 corners are mapped through it and enclosed
                // again, so min/max become axis-aligned in model coordinates before the half sizes
                // are taken.
                if (bb.Transform != null && !bb.Transform.IsIdentity)
                {
                    double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
                    double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
                    foreach (double x in new[] { bb.Min.X, bb.Max.X })
                    {
                        foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                        {
                            foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                            {
                                XYZ p = bb.Transform.OfPoint(new XYZ(x, y, z));
                                x0 = Math.Min(x0, p.X);
                                y0 = Math.Min(y0, p.Y);
                                z0 = Math.Min(z0, p.Z);
                                x1 = Math.Max(x1, p.X);
                                y1 = Math.Max(y1, p.Y);
                                z1 = Math.Max(z1, p.Z);
                            }
                        }
                    }
                    min = new XYZ(x0, y0, z0);
                    max = new XYZ(x1, y1, z1);
                }

                // Finds the half sizes hU,hV that best fit the model half extents as hU·|right| +
                // hV·|up|, by least squares; the sums below build the normal equations [rr ru; ru
                // uu]·[hU hV] = [rm um]. Example: a plan-like view with right=(1,0,0), up=(0,1,0)
                // and meia=(2,1,0.5) gives rr=uu=1, ru=0, so hU=2 and hV=1.
                double[] meia = { (max.X - min.X) / 2, (max.Y - min.Y) / 2, (max.Z - min.Z) / 2 };
                double[] dirR = { Math.Abs(_right.X), Math.Abs(_right.Y), Math.Abs(_right.Z) };
                double[] dirU = { Math.Abs(_up.X), Math.Abs(_up.Y), Math.Abs(_up.Z) };
                double rr = 0, uu = 0, ru = 0, rm = 0, um = 0;
                for (int k = 0; k < 3; k++)
                {
                    rr += dirR[k] * dirR[k];
                    uu += dirU[k] * dirU[k];
                    ru += dirR[k] * dirU[k];
                    rm += dirR[k] * meia[k];
                    um += dirU[k] * meia[k];
                }
                // det goes toward zero when |right| and |up| are nearly parallel, which makes the
                // solve unstable, so the plain projected box is used instead; LEADER_SEG_MIN_FT
                // serves as the threshold.
                double det = rr * uu - ru * ru;
                if (Math.Abs(det) < LEADER_SEG_MIN_FT)
                    return BbParaUv(bb, ElementIdCompat.ValorId(tg.Id), TipoObstaculo.ElementoFisico);

                // A negative solution is clamped to 0, which can leave a rect with zero width or
                // height on one axis.
                double meiaU = Math.Max(0, (rm * uu - um * ru) / det);
                double meiaV = Math.Max(0, (um * rr - rm * ru) / det);
                // The centre is the model box centre projected to UV; only this path types the
                // rect HeadTag and counts it in _cabExistDesinfladas.
                UvDePt((min + max) * 0.5, out double cU, out double cV);
                _cabExistDesinfladas++;
                return ObstaculoRect.FromAABB(cU - meiaU, cV - meiaV, cU + meiaU, cV + meiaV,
                    ElementIdCompat.ValorId(tg.Id), TipoObstaculo.HeadTag);
            }
            catch
            {
                // Exceptions anywhere in the solve fall back to the projected box typed
                // ElementoFisico.
                return BbParaUv(bb, ElementIdCompat.ValorId(tg.Id), TipoObstaculo.ElementoFisico);
            }
        }

        #endregion

        #region CABEÇA EXIST - MEDIÇÃO SEM LEADER (transacao revertida)

        /// <summary>
        /// Measures the UV box that each visible tag with a leader would have with HasLeader off,
        /// and stores it in _cabecaSemLeaderD101 keyed by tag id. The edits happen in a transaction
        /// that is rolled back, so the leader and visibility changes do not stay in the document.
        /// </summary>
        private void MedirCabecasSemLeaderD101()
        {
            // Results and counters are reset first, so any early return leaves an empty map
            // instead of measurements from a previous run.
            _cabecaSemLeaderD101.Clear();
            _cabExistSemLeaderTentadas = 0; _cabExistSemLeaderUsadas = 0;
            _cabExistSemLeaderFalhou = 0; _cabExistSemLeaderTransacaoFalhou = false;
            if (!CABECA_EXIST_SEM_LEADER) return; // checkbox desmarcado
            var tagsAlvo = new System.Collections.Generic.List<IndependentTag>();
            try
            {
                // The enumeration includes hidden tags, so IsHidden filters them out here; only
                // tags that have a leader become targets.
                foreach (IndependentTag tg in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _vista))
                {
                    try
                    {
                        if (tg.IsHidden(_vista)) continue;
                        if (tg.HasLeader) tagsAlvo.Add(tg);
                    }
                    catch { }
                }
            }
            catch { return; } // enumeracao falhou
            _cabExistSemLeaderTentadas = tagsAlvo.Count;
            if (tagsAlvo.Count == 0) return;
            // Com transacao ja aberta nao da pra abrir a transacao revertida.
            if (_doc.IsModifiable)
            {
                _cabExistSemLeaderTransacaoFalhou = true;
                return;
            }
            Transaction tSem = null;
            try
            {
                // If Start does not report Started, the method marks the transaction as failed and
                // returns with no measurements; tSem is disposed by hand on these exits because
                // the using block below has not been entered yet.
                tSem = new Transaction(_doc, "RaltaTix - Medir cabecas sem leader (revertida)");
                if (tSem.Start() != TransactionStatus.Started)
                {
                    _cabExistSemLeaderTransacaoFalhou = true;
                    tSem.Dispose();
                    return;
                }
            }
            catch
            {
                _cabExistSemLeaderTransacaoFalhou = true;
                tSem?.Dispose();
                return;
            }
            using (tSem)
            {
                try
                {
                    // Hidden elements are revealed inside the same transaction, so the rollback
                    // undoes the reveal as well.
                    OcultacaoAteOFim.RevelarNaTransacaoDesfeita(_doc, _vista);
                    // gravouOk records which tags accepted HasLeader=false; a tag that threw is
                    // counted as a failure and skipped in the measuring loop.
                    var gravouOk = new bool[tagsAlvo.Count];
                    for (int ti = 0; ti < tagsAlvo.Count; ti++)
                    {
                        try { tagsAlvo[ti].HasLeader = false; gravouOk[ti] = true; }
                        catch { _cabExistSemLeaderFalhou++; }
                    }
                    // Regenerate must run before the boxes are read, otherwise get_BoundingBox
                    // could still reflect the tags with their leaders.
                    _doc.Regenerate();
                    for (int ti = 0; ti < tagsAlvo.Count; ti++)
                    {
                        if (!gravouOk[ti])
                            continue;
                        try
                        {
                            BoundingBoxXYZ bb2 = tagsAlvo[ti].get_BoundingBox(_vista);
                            var r = bb2 == null ? null : BbTagUvD096(tagsAlvo[ti], bb2);
                            // A box is kept only if both its U and V spans exceed PONTA_EPS_MM;
                            // null or thinner boxes count as failures.
                            if (r.HasValue
                                && r.Value.UMax - r.Value.UMin > PONTA_EPS_MM
                                && r.Value.VMax - r.Value.VMin > PONTA_EPS_MM)
                                _cabecaSemLeaderD101[ElementIdCompat.ValorId(tagsAlvo[ti].Id)] = r.Value;
                            else
                                _cabExistSemLeaderFalhou++;
                        }
                        catch { _cabExistSemLeaderFalhou++; }
                    }
                }
                catch
                {
                    // An exception in the batch discards every measurement taken so far, so the
                    // map holds either a complete set or nothing.
                    _cabExistSemLeaderTransacaoFalhou = true;
                    _cabecaSemLeaderD101.Clear(); // roll back incompleto: medicao parcial
                }
                finally
                {
                    try
                    {
                        // The rollback runs in finally whether or not measuring succeeded, but
                        // only while the transaction still reports Started; the using then
                        // disposes it.
                        if (tSem.GetStatus() == TransactionStatus.Started)
                            tSem.RollBack();
                    }
                    catch { }
                }
            }
        }
        #endregion

        #region CABEÇA EXIST - LADOS SUJOS E LADOS APRENDIDOS POR TIPO

        /// <summary>
        /// Lados da caixa (0=ESQUERDA, 1=BAIXO, 2=DIREITA, 3=CIMA) tocados por algum ponto do
        /// leader (cotovelo ou ponta). Ponto dentro da caixa que nao encosta em borda nenhuma
        /// suja o lado mais proximo.
        /// </summary>
        private bool[] LadosSujosD097(
            ObstaculoRect r, System.Collections.Generic.List<double> lu, System.Collections.Generic.List<double> lv)
        {
            var sujo = new bool[4];
            // The touch tolerance is MmP(1.5) in 3D views and MmP(0.5) otherwise, and it also
            // grows the box when deciding whether a point counts as inside.
            double bb = MmP(VistaInclinadaD094() ? 1.5 : 0.5);
            // lv is indexed with lu's count, so both lists must have the same length; a null or
            // empty lu leaves all four sides clean.
            for (int k = 0; k < (lu?.Count ?? 0); k++)
            {
                double uH = lu[k], vH = lv[k];
                bool dnaDivisa = uH >= r.UMin - bb && uH <= r.UMax + bb;
                bool nasVerti = vH >= r.VMin - bb && vH <= r.VMax + bb;
                // Points outside the box grown by the tolerance are ignored and dirty no side.
                if (!(dnaDivisa && nasVerti)) continue;
                double[] dist = {
                    Math.Abs(uH - r.UMin), // 0: ESQUERDA
                    Math.Abs(vH - r.VMin), // 1: BAIXO
                    Math.Abs(uH - r.UMax), // 2: DIREITA
                    Math.Abs(vH - r.VMax)  // 3: CIMA
                };
                bool algum = false;
                // One point can dirty two sides, e.g. an elbow near the bottom-left corner that
                // lies within tolerance of both left and bottom.
                for (int i = 0; i < 4; i++)
                {
                    if (dist[i] > bb) continue;
                    sujo[i] = true;
                    algum = true;
                }
                if (algum) continue;
                // Nenhuma borda encostada: fica com o lado mais perto.
                int mais = 0;
                // The strict < keeps the lower index on a tie, so equal distances favour left,
                // then bottom, right and top.
                for (int i = 1; i < 4; i++)
                    if (dist[i] < dist[mais]) mais = i;
                sujo[mais] = true;
            }
            return sujo;
        }

        /// <summary>
        /// Mediana, por lado, das distancias limpas aprendidas para o tipo de tag.
        /// Lado sem amostra = NaN; tipo desconhecido = null.
        /// </summary>
        private double[] LadosAprendidosD097(long tipo)
        {
            System.Collections.Generic.List<double>[] aprendidos;
            // An unknown type returns null, which is different from a known type whose four sides
            // are all NaN.
            if (!_ladosLimposPorTipo.TryGetValue(tipo, out aprendidos))
                return null;
            var ld = new double[4];
            for (int i = 0; i < 4; i++)
            {
                if (aprendidos[i].Count == 0)
                { ld[i] = double.NaN; continue; }
                // Sorting a copy leaves the learned samples in insertion order. Example: samples
                // {3,1,4,2} sort to 1,2,3,4, and index 4/2=2 picks 3.
                var meio = new System.Collections.Generic.List<double>(aprendidos[i]);
                meio.Sort();
                ld[i] = meio[meio.Count / 2]; // pares: a de tras
            }
            return ld;
        }

        /// <summary>
        /// Percorre as tags visiveis da vista e guarda, por tipo de tag, a distancia da cabeca
        /// ate cada lado da caixa que o leader nao suja.
        /// </summary>
        private void AprenderLadosLimposPorTipoD097()
        {
            // The map and these counters are rebuilt from scratch on each call, so samples never
            // carry over between runs.
            _ladosLimposPorTipo.Clear();
            _cabExistLadoSujo = 0;
            _cabExistLadoAprendido = 0;
            _cabExistLadoFamilia = 0;
            try
            {
                foreach (IndependentTag tg in OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _vista))
                {
                    try
                    {
                        if (tg.IsHidden(_vista)) continue;
                        BoundingBoxXYZ bb = OcultacaoAteOFim.CaixaNaVista(tg, _vista);
                        if (bb == null) continue;
                        ObstaculoRect? caixa = BbTagUvD096(tg, bb);
                        if (!caixa.HasValue) continue;
                        XYZ head = tg.TagHeadPosition;
                        if (head == null) continue;
                        // The head's UV position is the origin for the distances stored below.
                        UvDePt(head, out double uH, out double vH);

                        var lu = new System.Collections.Generic.List<double>();
                        var lv = new System.Collections.Generic.List<double>();
                        if (tg.HasLeader)
                        {
                            // The leader tip is read with GetLeaderEnd only for free-end leaders;
                            // otherwise, or when that gives null, the centre of the tagged element
                            // from ObterCentro is used as the tip.
                            bool pontaLivre = false;
                            try { pontaLivre = tg.LeaderEndCondition == LeaderEndCondition.Free; }
                            catch { }
                            // Each tagged reference adds its elbow, if it has one, and its tip; a
                            // failure for one reference drops only that point.
                            foreach (Reference refTag in tg.GetTaggedReferences())
                            {
                                try
                                {
                                    if (tg.HasLeaderElbow(refTag))
                                    {
                                        UvDePt(tg.GetLeaderElbow(refTag), out double uCot, out double vCot);
                                        lu.Add(uCot);
                                        lv.Add(vCot);
                                    }
                                }
                                catch { }
                                try
                                {
                                    XYZ ponta = pontaLivre ? tg.GetLeaderEnd(refTag) : null;
                                    if (ponta == null)
                                    {
                                        Element alvo = _doc.GetElement(refTag);
                                        if (alvo != null)
                                            ponta = ObterCentro(alvo);
                                    }
                                    if (ponta != null)
                                    {
                                        UvDePt(ponta, out double uPonta, out double vPonta);
                                        lu.Add(uPonta);
                                        lv.Add(vPonta);
                                    }
                                }
                                catch { }
                            }
                        }

                        ObstaculoRect r = caixa.Value;
                        bool[] sujo = LadosSujosD097(r, lu, lv);
                        // Samples are grouped by the tag's type id, so all tags of one type share
                        // the learned sides.
                        long tipo = ElementIdCompat.ValorId(tg.GetTypeId());
                        System.Collections.Generic.List<double>[] lados;
                        if (!_ladosLimposPorTipo.TryGetValue(tipo, out lados))
                        {
                            lados = new[]
                            {
                                new System.Collections.Generic.List<double>(),
                                new System.Collections.Generic.List<double>(),
                                new System.Collections.Generic.List<double>(),
                                new System.Collections.Generic.List<double>()
                            };
                            _ladosLimposPorTipo[tipo] = lados;
                        }
                        // Distances are signed, so left/bottom are normally negative and right/top
                        // positive; e.g. a head at u=2 in a box from 0 to 5 stores -2 on the left
                        // and 3 on the right. A tag without a leader adds all four sides.
                        double[] dist = { r.UMin - uH, r.VMin - vH, r.UMax - uH, r.VMax - vH };
                        for (int i = 0; i < 4; i++)
                        {
                            if (!sujo[i])
                                lados[i].Add(dist[i]);
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private bool VistaInclinadaD094()
        {
            // Every 3D view counts as inclined here, whatever its view direction.
            return _vista is View3D;
        }

        #endregion

        #region CABEÇA EXIST - CAIXA REAL DO DESENHO

        /// <summary>
        /// Caixa do desenho da cabeca de cota: cada lado vem do bounding box real quando ele
        /// passa do leader (fonte 0), senao da caixa da familia (fonte 1), senao do circulo
        /// simulado (fonte 2).
        /// </summary>
        internal static void CabecaExistenteReal(
            double uH, double vH,               // ponta do leader em UV
            double bbU0, double bbV0, double bbU1, double bbV1, // bounding box REAL do desenho do Revit
            double[] leaderU, double[] leaderV, // pontos do leader na vista, UV
            double[] leaderAlcance,             // alcance em cada ponto; null/0 = nenhum
            bool temFamilia,                    // familia mediu
            double fu0, double fv0, double fu1, double fv1, // cantos da familia em UV (so quando temFamilia)
            double simMeiaU, double simMeiaV,   // raio do circulo, em UV
            double tolFt,                       // folga de encosto
            out double u0, out double v0, out double u1, out double v1,
            int[] fontes,                       // null ou len>=4: fonte de cada lado
            double[] alemDoLeader)              // null ou len>=4: quanto a caixa REAL passa do leader
        {
            // Two ranges are tracked: the raw leader extent (leaderMin/Max), which feeds
            // alemDoLeader, and the extent grown by each point's reach (bd/bc), which decides
            // whether the real box passes the leader.
            double leaderMinU = double.PositiveInfinity, leaderMaxU = double.NegativeInfinity;
            double leaderMinV = double.PositiveInfinity, leaderMaxV = double.NegativeInfinity;
            double bdU = double.PositiveInfinity, bcU = double.NegativeInfinity;
            double bdV = double.PositiveInfinity, bcV = double.NegativeInfinity;
            // Only the length shared by leaderU and leaderV is used, and a null array means no
            // leader points.
            int nLeader = leaderU != null && leaderV != null ? Math.Min(leaderU.Length, leaderV.Length) : 0;
            for (int ki = 0; ki < nLeader; ki++)
            {
                // Reach is taken as 0 when leaderAlcance is null, shorter than the point arrays,
                // or holds a value that is not positive.
                double alc = leaderAlcance != null && ki < leaderAlcance.Length && leaderAlcance[ki] > 0 ? leaderAlcance[ki] : 0;
                if (leaderU[ki] < leaderMinU) leaderMinU = leaderU[ki];
                if (leaderU[ki] > leaderMaxU) leaderMaxU = leaderU[ki];
                if (leaderV[ki] < leaderMinV) leaderMinV = leaderV[ki];
                if (leaderV[ki] > leaderMaxV) leaderMaxV = leaderV[ki];
                if (leaderU[ki] - alc < bdU) bdU = leaderU[ki] - alc;
                if (leaderU[ki] + alc > bcU) bcU = leaderU[ki] + alc;
                if (leaderV[ki] - alc < bdV) bdV = leaderV[ki] - alc;
                if (leaderV[ki] + alc > bcV) bcV = leaderV[ki] + alc;
            }
            if (alemDoLeader != null && alemDoLeader.Length >= 4)
            {
                // A positive value means the real box reaches past the leader on that side, a
                // negative one that the leader sticks out; NaN when there are no leader points.
                alemDoLeader[0] = nLeader > 0 ? leaderMinU - bbU0 : double.NaN;
                alemDoLeader[1] = nLeader > 0 ? leaderMinV - bbV0 : double.NaN;
                alemDoLeader[2] = nLeader > 0 ? bbU1 - leaderMaxU : double.NaN;
                alemDoLeader[3] = nLeader > 0 ? bbV1 - leaderMaxV : double.NaN;
            }

            int fonte0, fonte1, fonte2, fonte3;

            // With no leader points bdU stays +infinity, so every side takes the real box (source
            // 0). Example: bbU0=-2, one leader point at u=-1 with reach 0.3 and tol 0.1: -2 <
            // -1.4, so u0=-2 from the real box; with bbU0=-1.35 the test fails and the family or
            // the simulated edge is used.
            if (bbU0 < bdU - tolFt) { u0 = bbU0; fonte0 = 0; }
            else if (temFamilia) { u0 = uH + fu0; fonte0 = 1; }
            else { u0 = uH - simMeiaU; fonte0 = 2; }

            // Family corners are offsets added to the head (uH,vH), not absolute coordinates,
            // while the simulated circle places each side one radius away from the head.
            if (bbV0 < bdV - tolFt) { v0 = bbV0; fonte1 = 0; }
            else if (temFamilia) { v0 = vH + fv0; fonte1 = 1; }
            else { v0 = vH - simMeiaV; fonte1 = 2; }

            if (bbU1 > bcU + tolFt) { u1 = bbU1; fonte2 = 0; }
            else if (temFamilia) { u1 = uH + fu1; fonte2 = 1; }
            else { u1 = uH + simMeiaU; fonte2 = 2; }

            if (bbV1 > bcV + tolFt) { v1 = bbV1; fonte3 = 0; }
            else if (temFamilia) { v1 = vH + fv1; fonte3 = 1; }
            else { v1 = vH + simMeiaV; fonte3 = 2; }

            // fontes is written only when it has room for four entries; otherwise the sources are
            // worked out and dropped.
            if (fontes != null && fontes.Length >= 4)
            {
                fontes[0] = fonte0;
                fontes[1] = fonte1;
                fontes[2] = fonte2;
                fontes[3] = fonte3;
            }
        }

        /// <summary>
        /// Caixa alinhada que envolve o retangulo da familia girado pelo angulo dado.
        /// </summary>
        internal static void CaixaDaFamiliaGirada(double x0, double y0, double x1, double y1, double ang,
                                                  out double u0, out double v0, out double u1, out double v1)
        {
            // Rotation is counterclockwise by ang radians about the origin, so the output stays
            // relative to the same origin as the input, matching the head-relative family offsets
            // used by CabecaExistenteReal.
            double cos = Math.Cos(ang);
            double sin = Math.Sin(ang);
            u0 = double.PositiveInfinity;
            v0 = double.PositiveInfinity;
            u1 = double.NegativeInfinity;
            v1 = double.NegativeInfinity;
            for (int canto = 0; canto < 4; canto++)
            {
                // The two low bits of canto pick the corner: 0=(x0,y0), 1=(x1,y0), 2=(x0,y1),
                // 3=(x1,y1). Example: box (-1,-0.5)-(1,0.5) at π/2 gives u from -0.5 to 0.5 and v
                // from -1 to 1.
                double x = (canto & 1) == 0 ? x0 : x1;
                double y = (canto & 2) == 0 ? y0 : y1;
                double u = x * cos - y * sin;
                double v = x * sin + y * cos;
                // Tiny results from rounding in cos/sin, such as cos(π/2), are snapped to 0 so
                // edges that should be zero stay exactly zero.
                if (Math.Abs(u) < 1e-12) u = 0;
                if (Math.Abs(v) < 1e-12) v = 0;
                if (u < u0) u0 = u;
                if (u > u1) u1 = u;
                if (v < v0) v0 = v;
                if (v > v1) v1 = v;
            }
        }

        #endregion

        #region CABEÇA EXIST - ALCANCE DA SETA

        /// <summary>
        /// Alcance da seta do leader do tipo da tag, em mm, guardado pelo ID do tipo.
        /// estado: 0 lida da familia, 1 sem seta (0mm), 2 nao lida (fallback de 3mm).
        /// </summary>
        private double AlcanceDaSetaMm(IndependentTag tg, out int estado)
        {
            ElementId tipoId = null;
            // long.MinValue marks a missing key: such tags are neither looked up nor cached, and
            // their arrowhead is read again on each call.
            long chave = long.MinValue;
            try
            {
                tipoId = tg.GetTypeId();
                if (tipoId != null)
                    chave = ElementIdCompat.ValorId(tipoId);
            }
            catch { }

            System.Collections.Generic.KeyValuePair<int, double> guardado;
            // On a cache hit, the stored state and mm come back without reading the document;
            // entries remain until ResetCabecaExist clears them.
            if (chave != long.MinValue && _setaPorTipoDeTag.TryGetValue(chave, out guardado))
            {
                estado = guardado.Key;
                return guardado.Value;
            }

            // The default of state 2 with 3 mm stays when the type or parameter is missing, the
            // parameter is not an ElementId, or the arrow size is absent or not positive.
            estado = 2;
            double mm = 3;
            try
            {
                Element tipo = tipoId != null ? _doc.GetElement(tipoId) : null;
                Parameter pSeta = tipo != null ? tipo.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD) : null;
                if (pSeta != null && pSeta.StorageType == StorageType.ElementId)
                {
                    ElementId setaId = pSeta.AsElementId();
                    // A null id or an id value of -1 means the type has no arrowhead: state 1 with
                    // a reach of 0 mm.
                    if (setaId == null || ElementIdCompat.ValorId(setaId) == -1L)
                    {
                        estado = 1;
                        mm = 0;
                    }
                    else
                    {
                        Element seta = _doc.GetElement(setaId);
                        double? tamanho = seta == null ? null : _LerDouble(seta, BuiltInParameter.ARROW_SIZE);
                        if (tamanho.HasValue && tamanho.Value > 0)
                        {
                            estado = 0;
                            // ARROW_SIZE comes back in the document's internal length and is
                            // converted with Ft2Mm; only a positive size reaches this branch.
                            mm = Ft2Mm(tamanho.Value);
                        }
                    }
                }
            }
            catch
            {
                // Any exception sets the default pair again, even if part of the read had already
                // changed estado or mm.
                estado = 2;
                mm = 3;
            }

            // Defaults are cached as well, so a type whose arrow could not be read keeps 3 mm for
            // the rest of the run.
            if (chave != long.MinValue)
                _setaPorTipoDeTag[chave] = new System.Collections.Generic.KeyValuePair<int, double>(estado, mm);
            return mm;
        }

        #endregion
    }
}
