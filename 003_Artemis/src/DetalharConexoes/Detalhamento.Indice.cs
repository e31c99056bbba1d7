using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // ==================== INDICE ESPACIAL DOS OBSTACULOS ====================

        /// <summary>
        /// Grade de celulas quadradas (GRADE_CEL_MM de folha) com os indices dos obstaculos que
        /// tocam cada celula. Obstaculo que cobriria mais de GRADE_MAX_CELULAS celulas fica fora do
        /// tabuleiro, em Grandes, e entra em toda consulta.
        /// </summary>
        private sealed partial class GradeEspacial
        {
            public double Lado;
            public int N;
            public readonly Dictionary<long, List<int>> Celulas = new Dictionary<long, List<int>>();
            public readonly List<int> Grandes = new List<int>();

            public int Idx(double x) => (int)Math.Floor(x / Lado);

            // cx nos 32 bits altos, cy (sem sinal) nos baixos: celulas negativas nao colidem.
            public static long Chave(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;
        }

        // Lista de resposta das consultas fora da fase paralela (reaproveitada a cada consulta).
        private readonly List<int> _vizinhosObst = new List<int>(64);

        /// <summary>AABB de um obstaculo (girado ou nao).</summary>
        private static void CaixaDoObstaculo(ObstaculoRect o, out double uMin, out double vMin, out double uMax, out double vMax)
        {
            double hu = Math.Abs(o.hU * o.cosA) + Math.Abs(o.hV * o.sinA);
            double hv = Math.Abs(o.hU * o.sinA) + Math.Abs(o.hV * o.cosA);
            uMin = o.cU - hu; uMax = o.cU + hu; vMin = o.cV - hv; vMax = o.cV + hv;
        }

        private void ConstruirIndiceObstaculos()
        {
            _indiceObst = null;
            _carimboObst = null;
            _marcaObst = 0;
            if (_obstaculos == null || _obstaculos.Count == 0) return;
            double lado = MmP(GRADE_CEL_MM);
            if (!(lado > LEADER_SEG_MIN_FT)) return;
            var g = new GradeEspacial { Lado = lado, N = _obstaculos.Count };
            for (int i = 0; i < _obstaculos.Count; i++)
            {
                CaixaDoObstaculo(_obstaculos[i], out double uMin, out double vMin, out double uMax, out double vMax);
                int x0 = g.Idx(uMin), x1 = g.Idx(uMax), y0 = g.Idx(vMin), y1 = g.Idx(vMax);
                if ((x1 - x0 + 1L) * (y1 - y0 + 1L) > GRADE_MAX_CELULAS) { g.Grandes.Add(i); continue; }
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        long k = GradeEspacial.Chave(x, y);
                        if (!g.Celulas.TryGetValue(k, out var l)) g.Celulas[k] = l = new List<int>(4);
                        l.Add(i);
                    }
            }
            _indiceObst = g;
            _carimboObst = new int[_obstaculos.Count];
        }

        /// <summary>Obstaculos fora do tabuleiro do indice (entram em toda consulta).</summary>
        private int ObstaculosGrandes => _indiceObst != null ? _indiceObst.Grandes.Count : 0;

        private List<int> ObstaculosPerto(double u, double v, double meiaU, double meiaV)
        {
            return ObstaculosNoRetangulo(u - meiaU, v - meiaV, u + meiaU, v + meiaV);
        }

        /// <summary>
        /// Indices (em _obstaculos) dos obstaculos que podem tocar o retangulo, sem repeticao.
        /// null = sem indice ou retangulo grande demais: o chamador percorre todos. A lista devolvida
        /// e reaproveitada pela proxima consulta da mesma linha de execucao.
        /// </summary>
        private List<int> ObstaculosNoRetangulo(double uMin, double vMin, double uMax, double vMax)
        {
            GradeEspacial g = _indiceObst;
            if (g == null || _obstaculos == null) return null;
            int x0 = g.Idx(Math.Min(uMin, uMax)), x1 = g.Idx(Math.Max(uMin, uMax));
            int y0 = g.Idx(Math.Min(vMin, vMax)), y1 = g.Idx(Math.Max(vMin, vMax));
            if ((x1 - x0 + 1L) * (y1 - y0 + 1L) > 4L * GRADE_MAX_CELULAS) return null;

            int[] carimbo; int marca; List<int> res;
            if (_faseBParalela)
            {
                // Na fase B paralela, cada linha de execucao tem o seu carimbo e a sua lista.
                if (!ReferenceEquals(_tsDonoObst, this) || _tsCarimboObst == null || _tsCarimboObst.Length < g.N)
                {
                    _tsCarimboObst = new int[g.N];
                    _tsMarcaObst = 0;
                    _tsVizinhosObst = new List<int>(64);
                    _tsDonoObst = this;
                }
                carimbo = _tsCarimboObst; marca = ++_tsMarcaObst; res = _tsVizinhosObst;
            }
            else { carimbo = _carimboObst; marca = ++_marcaObst; res = _vizinhosObst; }
            res.Clear();
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    if (!g.Celulas.TryGetValue(GradeEspacial.Chave(x, y), out var l)) continue;
                    foreach (int i in l)
                        if (carimbo[i] != marca) { carimbo[i] = marca; res.Add(i); }
                }
            res.AddRange(g.Grandes);
            // Obstaculos acrescentados depois da grade entram sempre.
            for (int i = g.N; i < _obstaculos.Count; i++) res.Add(i);
            return res;
        }

        // ==================== CAIXA DE CORTE (3D) ====================

        /// <summary>Caixa de corte da vista 3D (null fora dela ou desligada) e o seu transform.</summary>
        private void PrepararCaixaDeCorte()
        {
            _sectionBox = null;
            _sbTransform = null;
            _sbInvCache = null;
            _sbInvCalc = false;
            try
            {
                if (_vista is View3D v3 && v3.IsSectionBoxActive)
                {
                    _sectionBox = v3.GetSectionBox();
                    _sbTransform = _sectionBox?.Transform;
                }
            }
            catch { _sectionBox = null; _sbTransform = null; }
        }

        /// <summary>Ponto (ja no sistema da caixa) dentro da caixa de corte, com a folga PONTA_EPS_MM.</summary>
        private bool DentroDaCaixa(XYZ l)
        {
            if (_sectionBox == null) return true;
            return l.X >= _sectionBox.Min.X - PONTA_EPS_MM && l.X <= _sectionBox.Max.X + PONTA_EPS_MM
                && l.Y >= _sectionBox.Min.Y - PONTA_EPS_MM && l.Y <= _sectionBox.Max.Y + PONTA_EPS_MM
                && l.Z >= _sectionBox.Min.Z - PONTA_EPS_MM && l.Z <= _sectionBox.Max.Z + PONTA_EPS_MM;
        }

        // ==================== OBSTACULOS - MARCADORES DE DETALHE ====================

        /// <summary>Marcadores de corte, elevacao e chamada desenhados na vista: a cabeca de cada um vira obstaculo.</summary>
        private void MapearObstaculos_MarcadoresDetalhe((double, double, double, double)? cropFiltro)
        {
            var marcadores = new List<Element>();
            foreach (var bic in new[] { BuiltInCategory.OST_Viewers, BuiltInCategory.OST_Sections, BuiltInCategory.OST_Elev })
                try { marcadores.AddRange(new FilteredElementCollector(_doc, _vista.Id).OfCategory(bic).WhereElementIsNotElementType().ToElements()); }
                catch { }
            var vistos = new HashSet<long>();
            foreach (Element m in marcadores)
            {
                try
                {
                    long id = ElementIdCompat.ValorId(m.Id);
                    if (!vistos.Add(id)) continue;
                    var r = BbParaUv(m.get_BoundingBox(_vista), id, TipoObstaculo.MarcadorDetalheCabeca);
                    if (!r.HasValue) continue;
                    CaixaDoObstaculo(r.Value, out double uMin, out double vMin, out double uMax, out double vMax);
                    if (cropFiltro.HasValue)
                    {
                        var cf = cropFiltro.Value;
                        if (uMax <= cf.Item1 || uMin >= cf.Item3 || vMax <= cf.Item2 || vMin >= cf.Item4) continue;
                    }
                    _obstaculos.Add(r.Value);
                }
                catch { }
            }
        }

        // ==================== CABECA EXISTENTE ====================

        /// <summary>
        /// Caixa real do desenho de uma tag existente em UV: com a cabeca medida sem o leader
        /// (D-101) vale ela; senao, cada lado do bounding box da vista so conta onde passa do leader
        /// (mais o alcance da seta); o resto vem do retangulo simulado (meias hw x hh na cabeca).
        /// false = sem medida (fica o retangulo simulado).
        /// </summary>
        private bool MedirCabecaExistente(IndependentTag tag, double hU, double hV, double hw, double hh,
            out double u0, out double v0, out double u1, out double v1)
        {
            u0 = hU - hw; v0 = hV - hh; u1 = hU + hw; v1 = hV + hh;
            _cabExistMedidas++;
            long id = ElementIdCompat.ValorId(tag.Id);
            if (_cabecaSemLeaderD101.TryGetValue(id, out var semLeader))
            {
                u0 = semLeader.UMin; v0 = semLeader.VMin; u1 = semLeader.UMax; v1 = semLeader.VMax;
                _cabExistSemLeaderUsadas++;
                return true;
            }
            BoundingBoxXYZ bb = null;
            try { bb = tag.get_BoundingBox(_vista); } catch { }
            ObstaculoRect? r = bb == null ? null : BbTagUvD096(tag, bb);
            if (!r.HasValue) { _cabExistSemBb++; return false; }

            var lu = new List<double>(); var lv = new List<double>(); var alc = new List<double>();
            if (tag.HasLeader)
            {
                bool livre = false;
                try { livre = tag.LeaderEndCondition == LeaderEndCondition.Free; } catch { }
                if (!livre) _cabExistAttached++;
                double alcance = MmP(AlcanceDaSetaMm(tag, out int estadoSeta));
                if (estadoSeta == SETA_LIDA) _cabExistSetaLida++;
                else if (estadoSeta == SETA_NENHUMA) _cabExistSetaNenhuma++;
                else _cabExistSetaDesconhecida++;
                var refs = new List<Reference>();
                try { refs.AddRange(tag.GetTaggedReferences()); } catch { }
                foreach (var rf in refs)
                {
                    XYZ cot = null, ponta = null;
                    try { if (tag.HasLeaderElbow(rf)) cot = tag.GetLeaderElbow(rf); } catch { }
                    if (livre) try { ponta = tag.GetLeaderEnd(rf); } catch { }
                    if (cot != null) { var p = UvDePt(cot); lu.Add(p.uC); lv.Add(p.vC); alc.Add(0); }
                    if (ponta != null) { var p = UvDePt(ponta); lu.Add(p.uC); lv.Add(p.vC); alc.Add(alcance); }
                }
            }
            var fontes = new int[4];
            var alem = new double[4];
            CabecaExistenteReal(hU, hV, r.Value.UMin, r.Value.VMin, r.Value.UMax, r.Value.VMax,
                lu.ToArray(), lv.ToArray(), alc.ToArray(), false, 0, 0, 0, 0, hw, hh,
                MmP(CABECA_EXIST_TOL_LADO_MM), out u0, out v0, out u1, out v1, fontes, alem);
            foreach (int f in fontes)
            {
                if (f == CAB_LADO_BB) _cabExistLadoBB++;
                else if (f == CAB_LADO_FAMILIA) _cabExistLadoFam++;
                else _cabExistLadoSim++;
            }
            // Quanto o desenho real passa do retangulo simulado, por lado (em mm de folha).
            double mm = MmP(1.0);
            if (mm > 0)
            {
                _cabExistExcEsq = Math.Max(_cabExistExcEsq, (hU - hw - u0) / mm);
                _cabExistExcBaixo = Math.Max(_cabExistExcBaixo, (hV - hh - v0) / mm);
                _cabExistExcDir = Math.Max(_cabExistExcDir, (u1 - hU - hw) / mm);
                _cabExistExcCima = Math.Max(_cabExistExcCima, (v1 - hV - hh) / mm);
                foreach (double a in alem)
                    if (!double.IsNaN(a)) _cabExistAlemPontaMaxMm = Math.Max(_cabExistAlemPontaMaxMm, a / mm);
            }
            if (u1 - u0 > 2 * hw || v1 - v0 > 2 * hh) _cabExistMaiores++;
            return true;
        }

        private string ResumoCabecaExistente()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "  [CABECA-EXIST] {0} cabeca(s) medida(s) ({1} sem bounding box, {2} maior(es) que o simulado, {3} com leader ancorado) | " +
                "lados: BB real {4}, familia {5}, simulado {6} | excesso max (mm): esq {7:F1}, baixo {8:F1}, dir {9:F1}, cima {10:F1} | " +
                "seta: {11} lida(s), {12} sem seta, {13} desconhecida(s) | alem da ponta max {14:F1} mm{15}",
                _cabExistMedidas, _cabExistSemBb, _cabExistMaiores, _cabExistAttached,
                _cabExistLadoBB, _cabExistLadoFam, _cabExistLadoSim,
                _cabExistExcEsq, _cabExistExcBaixo, _cabExistExcDir, _cabExistExcCima,
                _cabExistSetaLida, _cabExistSetaNenhuma, _cabExistSetaDesconhecida, _cabExistAlemPontaMaxMm,
                CABECA_EXIST_REAL ? "" : " - cfg conexao_cabeca_exist_real=false: usa o simulado");
        }
    }
}
