/*
 * Turns what is drawn in the view into rectangular obstacles in the view's UV plane and chooses
 * one label position per positioned connection so that the chosen positions do not collide. Pipe
 * boxes, text notes, generic annotations and dimensions (their lines, witness lines, value text
 * and leaders) are added to _obstaculos, filtered against an optional crop rectangle. Segments are
 * clipped against a rotated section box in its local frame, using an inverse transform that is
 * computed once. A cluster negotiation widens a window of tried candidates step by step, prunes
 * candidates that lack support, memoizes pair conflicts and keeps the best conflict-free record,
 * then writes the picks into idx. The IAPos methods frame that negotiation: the start method
 * orders the candidates and keeps a snapshot, the choices method records the final pick by object
 * identity, and the end method releases the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharConexoes
{
    public partial class Detalhamento
    {
        // Membros com gemeo nos outros motores (colunas, pecas), trazidos com os nomes deste.

        // Caixa orientada do tubo na vista (ObbDeTubo), como obstaculo do tipo pedido.
        private ObstaculoRect? ExtrairObbTubo(Element el, TipoObstaculo tipo)
        {
            // A null result means the element gives no box in this view, so the caller gets null
            // instead of an obstacle.
            var obb = ObbDeTubo.Extrair(el, _vista);
            if (obb == null) return null;
            // The tuple holds the centre U/V, the half length, the half width and the angle, in
            // the order FromOBB takes them.
            var (cU, cV, hLen, hWid, ang) = obb.Value;
            return ObstaculoRect.FromOBB(cU, cV, hLen, hWid, ang, ElementIdCompat.ValorId(el.Id), tipo);
        }

        // Modo graduado: desligado por padrao (cfg conexao_graduado).
        private void CarregarFlagsDoGraduadoConexao()
        {
            // The current field values are passed as the defaults for both keys.
            GRADUADO_CONEXAO = LerBoolCfg("conexao_graduado", GRADUADO_CONEXAO);
            PISO_GRAD_CONEXAO = LerIntCfg("conexao_graduado_piso", PISO_GRAD_CONEXAO);
        }

        // Textos e anotacoes genericas da vista como obstaculos de texto; as tags ficam com
        // MapearObstaculos_TagsExistentes.
        private void MapearObstaculos_AnotacoesTextos((double, double, double, double)? cropFiltro)
        {
            try {
                // The inner try drops only the annotation that fails. The outer try abandons the
                // category only when the collection itself throws.
                foreach (Element el in FotoDaVista.DaCategoria(_doc, _vista, BuiltInCategory.OST_GenericAnnotation)) {
                    try {
                        // A box with no value is skipped, so no obstacle is added for that
                        // element.
                        var caixa = BbParaUvRecortado(CacheDaVista.Bb(el, _vista));
                        if (caixa.HasValue)
                            AdicionarAabbSeVisivel(el, caixa.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
                    } catch { }
                }
            } catch { }
            try {
                // Text notes take the same path as generic annotations and get the same obstacle
                // type, TextoAnotacao.
                foreach (TextNote tn in FotoDaVista.DaClasse(_doc, _vista, typeof(TextNote)).Cast<TextNote>()) {
                    try {
                        var caixa = BbParaUvRecortado(CacheDaVista.Bb(tn, _vista));
                        if (caixa.HasValue)
                            AdicionarAabbSeVisivel(tn, caixa.Value, cropFiltro, TipoObstaculo.TextoAnotacao);
                    } catch { }
                }
            } catch { }
        }

        // Inversa do transform do section box, calculada uma vez (_sbInvCalc separa o null
        // guardado do ainda nao calculado).
        private Autodesk.Revit.DB.Transform SbInverse()
        {
            // The flag and the cache are separate so that a null inverse, which happens when there
            // is no transform, is also remembered and not recomputed on every call. Nothing here
            // clears the flag, so later calls return the first value computed.
            if (!_sbInvCalc)
            {
                _sbInvCalc = true;
                _sbInvCache = _sbTransform == null ? null : _sbTransform.Inverse;
            }
            return _sbInvCache;
        }

        // D-355: intervalo visivel [t0,t1] do segmento base->topo nas faces do section box,
        // medido no sistema local da caixa (inversa do transform).
        private bool ClipVisivelParam(Autodesk.Revit.DB.XYZ ptBase, Autodesk.Revit.DB.XYZ ptTopo,
            out double t0, out double t1)
        {
            // The outputs default to the whole segment [0,1], so they hold defined values on every
            // false return as well.
            t0 = 0;
            t1 = 1;
            // With no box or no transform this returns false. ClipSegmentoVisivel checks the same
            // condition first and treats it as fully visible.
            if (_sectionBox == null || _sbTransform == null) return false;
            try
            {
                var inv = SbInverse();
                if (inv == null) return false;
                // In the box's local frame the box is axis-aligned, so the Min/Max faces can be
                // compared coordinate by coordinate.
                var a = inv.OfPoint(ptBase);
                var b = inv.OfPoint(ptTopo);
                double[] pt = { a.X, a.Y, a.Z };
                double[] d = { b.X - a.X, b.Y - a.Y, b.Z - a.Z };
                double[] minF = { _sectionBox.Min.X, _sectionBox.Min.Y, _sectionBox.Min.Z };
                double[] maxF = { _sectionBox.Max.X, _sectionBox.Max.Y, _sectionBox.Max.Z };
                // Slab method: each axis narrows [t0,t1] to the part of the segment that lies
                // between that axis's two faces. What is left after all three axes is the part
                // inside the box.
                for (int ax = 0; ax < 3; ax++)
                {
                    // A segment parallel to this axis's faces gives no bound on t. It lies either
                    // wholly inside the slab (skip the axis) or wholly outside (reject).
                    if (Math.Abs(d[ax]) < 1e-12)
                    {
                        if (pt[ax] < minF[ax] || pt[ax] > maxF[ax]) return false;
                        continue;
                    }
                    // Example: pt.X = 0, d.X = 10, Min.X = 2, Max.X = 5 gives t1e = 0.2 and t2e =
                    // 0.5, so the interval narrows to [0.2,0.5] on this axis.
                    var t1e = (minF[ax] - pt[ax]) / d[ax];
                    var t2e = (maxF[ax] - pt[ax]) / d[ax];
                    // A negative direction makes the Min face the exit, so the pair is swapped to
                    // keep entry ≤ exit.
                    if (t1e > t2e) { var tmp = t1e; t1e = t2e; t2e = tmp; }
                    if (t1e > t0) t0 = t1e;
                    if (t2e < t1) t1 = t2e;
                    // Once the entry passes the exit, no part of the segment is inside the box.
                    if (t0 > t1) return false;
                }
                return true;
            }
            catch { return false; }
        }

            // ------------------------------------------------------------------
        // Clip de segmento (3D) contra a SectionBox logica.
        // ------------------------------------------------------------------
        // Retorna false se o segmento esta inteiramente fora da box; caso contrario
        // devolve em ca/cb o trecho contido nela.
        private bool ClipSegmentoVisivel(XYZ a, XYZ b, out XYZ ca, out XYZ cb)
        {
            // Sem sectionBox considera o segmento intacto.
            ca = a; cb = b;
            // With no section box the whole segment counts as visible, so it is returned unchanged
            // with true.
            if (_sectionBox == null || _sbTransform == null) return true;
            // This is false when the segment is outside, when the inverse is null, or when the
            // parameter clip throws. All three drop the segment.
            if (!ClipVisivelParam(a, b, out double tt, out double tu)) return false;
            XYZ d = b - a;
            // Example: a = (0,0,0), b = (10,0,0), tt = 0.2 and tu = 0.5 give ca = (2,0,0) and cb =
            // (5,0,0).
            ca = a + d * tt; cb = a + d * tu;
            return true;
        }

        // Ordem de custo de duas combinacoes: violacoes, fora do recorte, nota, maior faixa de
        // leader, soma das faixas e distancia, nessa ordem. Negativo: a primeira e melhor.
        private static int CmpCusto(double aViol, double aForaCrop, double aNota, double aFaixa, double aSomaFaixa, double aDist,
            double bViol, double bForaCrop, double bNota, double bFaixa, double bSomaFaixa, double bDist)
        {
            // Lexicographic order: each later criterion is looked at only when all earlier ones
            // tie.
            int c = aViol.CompareTo(bViol);
            if (c == 0) c = aForaCrop.CompareTo(bForaCrop);
            if (c == 0) c = aNota.CompareTo(bNota);
            if (c == 0) c = aFaixa.CompareTo(bFaixa);
            if (c == 0) c = aSomaFaixa.CompareTo(bSomaFaixa);
            // Distance breaks a tie only when the two distances differ by more than
            // LEADER_SEG_MIN_FT. Smaller differences return 0, and callers then keep the existing
            // record.
            if (c == 0 && Math.Abs(aDist - bDist) > LEADER_SEG_MIN_FT) c = aDist.CompareTo(bDist);
            return c;
        }

        // Adiciona o segmento A-B (linha de chamada) como um único obstáculo
        // OBB alinhado ao segmento, com meia-largura hWid. Segmentos
        // degenerados são ignorados.
        void AddSegmentoLeaderObstaculo(double uA, double vA, double uB, double vB,
                                        double hWid, long id, (double, double, double, double)? cropFiltro, TipoObstaculo tipo = TipoObstaculo.LinhaChamada)
        {
            double dx = uB - uA, dy = vB - vA;
            double len = System.Math.Sqrt(dx * dx + dy * dy);
            // Segments shorter than the threshold add nothing. This also keeps len away from zero
            // in the division that follows.
            if (len < LEADER_SEG_MIN_FT) return;
            double ux = dx / len, uy = dy / len;
            // The OBB's centre is the midpoint and its half length is half the segment. Example: A
            // = (0,0) and B = (0,2) give centre (0,1), half length 1 and angle π/2.
            double meiaLen = len / 2;
            double cuA = (uA + uB) / 2, cvA = (vA + vB) / 2;
            double ang = System.Math.Atan2(uy, ux);
            var obs = ObstaculoRect.FromOBB(cuA, cvA, meiaLen, hWid, ang, id, tipo);
            // The obstacle is added only when ObbDentroDoCrop accepts it against the optional
            // crop.
            if (ObbDentroDoCrop(obs, cropFiltro))
                _obstaculos.Add(obs);
        }

        /// <summary>
        /// Every visible dimension adds obstacles: its dimension line, a witness segment from each
        /// reference to its projection on that line, a box fallback when there is no usable line,
        /// the value text of each segment (or of the whole dimension), and leaders from the text to
        /// their end. Each Revit property read is wrapped, so a failing read skips only that piece.
        /// </summary>
        private void MapearObstaculos_Cotas((double, double, double, double)? cropFiltro)
        {
            // MmP(0.05) is the half width used for every line obstacle of a dimension.
            double espessura = MmP(0.05);
            try {
                foreach (Dimension dim in FotoDaVista.DaClasse(_doc, _vista, typeof(Dimension)).Cast<Dimension>()) {
                    try {
                        // A dimension is skipped when it is hidden. If IsHidden throws, the
                        // dimension is treated as visible.
                        try { if (dim.IsHidden(_vista)) continue; } catch { }
                        Curve linha = null;
                        try { linha = dim.Curve; } catch { }
                        double angulo = 0;
                        bool temLinha = false;
                        if (linha != null) {
                            try {
                                var (x0, y0) = UvDePt(linha.GetEndPoint(0));
                                var (x1, y1) = UvDePt(linha.GetEndPoint(1));
                                double dx = x1 - x0;
                                double dy = y1 - y0;
                                // A line too short for this test leaves temLinha false, so the
                                // dimension falls back to the bounding-box obstacle below.
                                if (dx * dx + dy * dy > LEADER_SEG_MIN_FT) {
                                    // The angle is folded into [-π/2, π/2] so that a line drawn
                                    // right to left rotates the text like one drawn left to right.
                                    // Example: dx = -1, dy = 0 gives π, which folds to 0.
                                    angulo = Math.Atan2(dy, dx);
                                    while (angulo > Math.PI / 2) angulo -= Math.PI;
                                    while (angulo < -Math.PI / 2) angulo += Math.PI;
                                    temLinha = true;
                                    AddSegmentoLeaderObstaculo(x0, y0, x1, y1, espessura, ElementIdCompat.ValorId(dim.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                }
                            } catch { }
                        }
                        // Linhas de chamada: de cada referência até sua projeção na linha de cota
                        if (temLinha && linha != null) {
                            try {
                                ReferenceArray refs = dim.References;
                                if (refs != null) {
                                    foreach (Reference rf in refs) {
                                        try {
                                            XYZ ptRef = null;
                                            // A reference without a global point, or one whose
                                            // projection fails, adds nothing.
                                            try { ptRef = rf.GlobalPoint; } catch { }
                                            if (ptRef == null) continue;
                                            IntersectionResult proj = null;
                                            try { proj = linha.Project(ptRef); } catch { }
                                            if (proj == null) continue;
                                            XYZ ptProj = proj.XYZPoint;
                                            if (ptProj == null) continue;
                                            var (rx, ry) = UvDePt(ptRef);
                                            var (px, py) = UvDePt(ptProj);
                                            AddSegmentoLeaderObstaculo(rx, ry, px, py, espessura, ElementIdCompat.ValorId(dim.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                        } catch { }
                                    }
                                }
                            } catch { }
                        }
                        // With no usable line, the dimension's whole UV bounding box becomes one
                        // TextoAnotacao AABB instead of line and text obstacles.
                        if (!temLinha) {
                            try {
                                (double, double, double, double)? caixaUv = BbParaUvRecortado(CacheDaVista.Bb(dim, _vista));
                                if (caixaUv.HasValue) {
                                    var caixa = caixaUv.Value;
                                    bool dentro = true;
                                    if (cropFiltro.HasValue) {
                                        var crop = cropFiltro.Value;
                                        // The crop tuple is read as (minU, minV, maxU, maxV) and
                                        // overlap uses strict inequalities. Example: box (0,0,1,1)
                                        // and crop (1,0,2,1) only touch, so the box is left out.
                                        dentro = caixa.Item3 > crop.Item1 && caixa.Item1 < crop.Item3 && caixa.Item4 > crop.Item2 && caixa.Item2 < crop.Item4;
                                    }
                                    if (dentro)
                                        _obstaculos.Add(ObstaculoRect.FromAABB(caixa.Item1, caixa.Item2, caixa.Item3, caixa.Item4, ElementIdCompat.ValorId(dim.Id), TipoObstaculo.TextoAnotacao));
                                }
                            } catch { }
                        }
                        // Text size comes from the dimension type through a per-type cache. It
                        // feeds the text box sizes below.
                        double textSize = ObterTextSizeCotaPorTipo(dim.DimensionType);
                        bool temSegmentos = false;
                        // A dimension with segments gives one text box and leader per segment. The
                        // continue below then skips the whole-dimension text, so nothing is added
                        // twice.
                        try { temSegmentos = dim.NumberOfSegments > 0; } catch { }
                        if (temSegmentos) {
                            try {
                                foreach (DimensionSegment seg in dim.Segments) {
                                    try {
                                        XYZ ptTexto = null;
                                        try { ptTexto = seg.TextPosition; } catch { }
                                        if (ptTexto == null) continue;
                                        // An empty value string makes AdicionarObstaculoTextoCota
                                        // size the box as if the text had 4 characters.
                                        string valor = "";
                                        try { valor = seg.ValueString ?? ""; } catch { }
                                        // The angle is 0 when the dimension had no usable line, so
                                        // the text box stays axis-aligned.
                                        AdicionarObstaculoTextoCota(ptTexto, valor, textSize, ElementIdCompat.ValorId(dim.Id), cropFiltro, angulo);
                                        XYZ ptPonta = null;
                                        try { ptPonta = seg.LeaderEndPosition; } catch { }
                                        if (ptPonta != null) {
                                            var (tx, ty) = UvDePt(ptTexto);
                                            var (lx, ly) = UvDePt(ptPonta);
                                            AddSegmentoLeaderObstaculo(tx, ty, lx, ly, espessura, ElementIdCompat.ValorId(dim.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                                        }
                                    } catch { }
                                }
                            } catch { }
                            // Skips the single-text path, which applies only to dimensions without
                            // segments.
                            continue;
                        }
                        XYZ posTexto = null;
                        try { posTexto = dim.TextPosition; } catch { }
                        // Without a text position the dimension contributes only the line
                        // obstacles added above.
                        if (posTexto == null) continue;
                        string valorCota = "";
                        try { valorCota = dim.ValueString ?? ""; } catch { }
                        AdicionarObstaculoTextoCota(posTexto, valorCota, textSize, ElementIdCompat.ValorId(dim.Id), cropFiltro, angulo);
                        bool temLeader = false;
                        try { temLeader = dim.HasLeader; } catch { }
                        // A leader is added only when the dimension reports one and its end
                        // position can be read.
                        if (temLeader) {
                            XYZ pontaLeader = null;
                            try { pontaLeader = dim.LeaderEndPosition; } catch { }
                            if (pontaLeader != null) {
                                var (tx, ty) = UvDePt(posTexto);
                                var (lx, ly) = UvDePt(pontaLeader);
                                AddSegmentoLeaderObstaculo(tx, ty, lx, ly, espessura, ElementIdCompat.ValorId(dim.Id), cropFiltro, TipoObstaculo.LinhaChamada);
                            }
                        }
                    } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// Reads TEXT_SIZE from the dimension type. It returns MmP(2.5) when the type is null, the
        /// parameter is missing or not a double, or the value is not positive. Results are cached
        /// by type id.
        /// </summary>
        private double ObterTextSizeCotaPorTipo(DimensionType dt)
        {
            double fallback = MmP(2.5);
            if (dt == null) return fallback;
            try {
                long chave = ElementIdCompat.ValorId(dt.Id);
                double cacheResult;
                // A cache hit skips the parameter read. Each type is read at most once unless the
                // outer try fails.
                if (_cacheTextSizeCotaPorTipo.TryGetValue(chave, out cacheResult)) return cacheResult;
                double resultado = fallback;
                try {
                    Parameter p = dt.get_Parameter(BuiltInParameter.TEXT_SIZE);
                    if (p != null && p.StorageType == StorageType.Double) {
                        double valor = p.AsDouble();
                        if (valor > 0) resultado = valor;
                    }
                } catch { }
                // The fallback is cached too, so a type without a valid size is not read again.
                _cacheTextSizeCotaPorTipo[chave] = resultado;
                return resultado;
            } catch {
                return fallback;
            }
        }

        // Adiciona o obstáculo rotacionado do texto de uma cota.
        private void AdicionarObstaculoTextoCota(XYZ ptText, string valor, double textSize, long id, (double, double, double, double)? cropFiltro, double rotAng = 0)
        {
            var (cx, cy) = UvDePt(ptText);
            // Half width is estimated as 0.6·textSize per character, halved, plus a 0.2·textSize
            // margin. Example: "1250" with textSize 0.01 gives 4·0.01·0.6·0.5 + 0.002 = 0.014.
            // Null or empty text counts as 4 characters.
            double hw = ((valor == null || valor.Length == 0) ? 4.0 : valor.Length) * textSize * 0.6 * 0.5 + textSize * 0.2;
            // Half height is 0.6·textSize, so the box is 1.2 text sizes tall.
            double hh = textSize * 0.6;
            ObstaculoRect rect = ObstaculoRect.FromOBB(cx, cy, hw, hh, rotAng, id, TipoObstaculo.TextoAnotacao);
            // Boxes that ObbDentroDoCrop rejects are not added.
            if (!ObbDentroDoCrop(rect, cropFiltro)) return;
            _obstaculos.Add(rect);
        }

        /// <summary>
        /// Sets each candidate's idNego to its index in its member's universe at the time of the
        /// call. A later reorder of a universe does not change these numbers.
        /// </summary>
        private static void AtribuirIdsNego(List<ConexaoPosicionada> cols)
        {
            for (int a = 0; a < cols.Count; a++)
            {
                var possD = Universo(cols[a]);
                for (int b = 0; b < possD.Count; b++)
                    possD[b].idNego = b;
            }
        }

        /// <summary>
        /// Builds a negotiation inheritance record sized to cols. It keeps a snapshot of each
        /// universe's size, zeroed versions, ConjuntoDe at -1 for every member, and a cell ceiling
        /// of at least 10000.
        /// </summary>
        private HerancaNegociacao NovaHerancaNegociacao(List<ConexaoPosicionada> cols, bool persistente)
        {
            int n = cols.Count;
            var cib = new HerancaNegociacao
            {
                Persistente = persistente,
                N = n,
                Tamanho = new int[n],
                Versao = new int[n],
                ConjuntoDe = new int[n],
                CelulasMax = Math.Max(10000, NEGO_MEMO_MAX),
            };
            for (int a = 0; a < n; a++)
            {
                // Tamanho copies the universe counts now, so later growth of a universe is not
                // reflected here.
                cib.Tamanho[a] = Universo(cols[a]).Count;
                cib.ConjuntoDe[a] = -1;
            }
            return cib;
        }

        // negociacao de um cluster por ESCADA de janelas: alarga a janela de tentativas ate achar
        // uma combinacao LIVRE e continua enquanto ela melhora; relogio e teto de pares cortam a busca.
        private int ResolverClusterNegociacao(List<ConexaoPosicionada> cols, List<int> comp, int[] idx, ref long paresTestados, out bool terminal, out bool esgotado,
            bool reguaJaAplicada = false)
        {
            terminal = false;
            esgotado = false;
            int n = comp.Count;
            // A regua de distancias entra no universo do cluster antes da busca (como nas pecas).
            if (!reguaJaAplicada) AplicarReguaNoClusterConexao(cols, comp, idx);
            var relogio = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego("conexao", n);
            long paresInicio = paresTestados;
            // The cluster ids are used only in log lines.
            string idsCluster = string.Join(",", comp.Select(c => cols[c].Id));

            int maxLeque = 0;
            // maxLeque is the largest universe in the cluster. The window ladder ends when the
            // window reaches it.
            for (int k = 0; k < n; k++) maxLeque = Math.Max(maxLeque, Universo(cols[comp[k]]).Count);
            int janela = Math.Max(1, NEGO_JANELA);
            int[] escolha = null;
            bool livre = false;
            bool estourouOrcamento = false;
            int violacoes = 0;
            int orcamento = Math.Max(1000, NEGO_ORCAMENTO);
            // The time limit grows for each member beyond 4 and is then capped. Example: n = 6
            // gives NEGO_MS_CLUSTER + 2·NEGO_MS_POR_TAG, limited to NEGO_MS_TETO_ABS.
            int msLimite = NEGO_MS_CLUSTER + Math.Max(0, n - 4) * NEGO_MS_POR_TAG;
            Artemis.BackEnd.Detalhamento.RelogioMotor.ContextoNego("conexao", n);
            if (msLimite > NEGO_MS_TETO_ABS) msLimite = NEGO_MS_TETO_ABS;

            // recorde: melhor combinacao LIVRE achada ate aqui
            int[] recorde = null;
            // The record fields start at their maximums. The first free combination is accepted
            // anyway through the recorde == null test.
            int recNota = int.MaxValue;
            double recDist = double.MaxValue;
            int recFaixa = int.MaxValue;
            int recSomaFaixa = int.MaxValue;
            int recForaCrop = int.MaxValue;

            // memo de pares por (membro a, membro b): 1 = conflita, 2 = livre
            var memo = new Dictionary<int, byte>[n, n];
            long pares = paresTestados;
            // The pair ceiling counts from the caller's running total, so each call gets its own
            // allowance while paresTestados keeps accumulating across clusters.
            long tetoPares = pares + Math.Max(100000, NEGO_ORC_PARES);
            bool paresEstourados = false;
            long chamadasAresta = 0;
            // The arguments are member positions within comp and candidate indices within those
            // members' universes. The result is true when the two candidates collide.
            Func<int, int, int, int, bool> conflita = (ma, pa, mb, pb) =>
            {
                chamadasAresta++;
                // Cancellation and the progress pulse run once every 16384 calls, which keeps this
                // check cheap inside the pruning loops.
                if ((chamadasAresta & 16383L) == 0)
                {
                    Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                    Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                }
                // Ordering the members means (a,pa,b,pb) and (b,pb,a,pa) share one memo cell, and
                // NegoChoque always gets the lower member first.
                if (ma > mb)
                {
                    int tm = ma; ma = mb; mb = tm;
                    int tp = pa; pa = pb; pb = tp;
                }
                var celulas = memo[ma, mb];
                if (celulas == null) { celulas = new Dictionary<int, byte>(); memo[ma, mb] = celulas; }
                // The key is unique within a member pair. Example: if mb's universe has 10
                // candidates, pa = 3 and pb = 7 give key 37.
                int chave = pa * Universo(cols[comp[mb]]).Count + pb;
                if (celulas.TryGetValue(chave, out byte visto)) return visto == 1;
                pares++;
                // Going over the ceiling only raises a flag. The current test still finishes and
                // is memoized, and the loops stop on the flag.
                if (pares > tetoPares) paresEstourados = true;
                bool choca = NegoChoque(Universo(cols[comp[ma]])[pa], Universo(cols[comp[mb]])[pb]);
                celulas[chave] = choca ? (byte)1 : (byte)2;
                return choca;
            };

            // Each pass of this loop handles one window size of the ladder.
            while (true)
            {
                Artemis.BackEnd.Detalhamento.CancelamentoRapido.AbortarSeCancelado();
                Artemis.BackEnd.Detalhamento.EfeitoTentativas.Pulso();
                int[] tam = new int[n];
                // Only the first janela candidates of each member are tried, or fewer when its
                // universe is smaller.
                for (int k = 0; k < n; k++) tam[k] = Math.Min(janela, Universo(cols[comp[k]]).Count);
                // Rebuilds an all-alive matrix for the current window. It is used for pruning and
                // for the unpruned final searches.
                bool[][] MatrizViva()
                {
                    var mz = new bool[n][];
                    for (int k = 0; k < n; k++)
                    {
                        mz[k] = new bool[tam[k]];
                        for (int p = 0; p < tam[k]; p++) mz[k][p] = true;
                    }
                    return mz;
                }
                bool[][] vivo = MatrizViva();

                // poda: tentativa sem nenhuma vizinha livre em algum membro sai da janela
                bool mudou = true;
                bool vazio = false;
                while (mudou && !vazio && !paresEstourados)
                {
                    mudou = false;
                    for (int a = 0; a < n && !vazio && !paresEstourados; a++)
                    {
                        int vivos = 0;
                        for (int pa = 0; pa < tam[a] && !paresEstourados; pa++)
                        {
                            if (!vivo[a][pa]) continue;
                            bool apoiada = true;
                            for (int b = 0; b < n && apoiada; b++)
                            {
                                if (b == a) continue;
                                bool temApoio = false;
                                for (int pb = 0; pb < tam[b] && !temApoio; pb++)
                                    if (vivo[b][pb] && !conflita(a, pa, b, pb)) temApoio = true;
                                apoiada = temApoio;
                            }
                            if (!apoiada) { vivo[a][pa] = false; mudou = true; }
                            else vivos++;
                        }
                        // A member with no live candidate left proves that this window holds no
                        // free combination.
                        if (vivos == 0) vazio = true;
                    }
                }

                // When pairs or time run out, an existing record is returned. Otherwise one last
                // search runs over the unpruned window with its own clock of max(2000 ms, a tenth
                // of the limit), seeded greedily.
                if (paresEstourados || relogio.ElapsedMilliseconds > msLimite)
                {
                    if (recorde != null)
                    {
                        escolha = recorde;
                        livre = true;
                        violacoes = 0;
                        // The budget flag is set here too, but livre is true, so the final log
                        // reports a free combination.
                        estourouOrcamento = true;
                        break;
                    }
                    bool[][] todas = MatrizViva();
                    var relFinal = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
                    int msFinal = Math.Max(2000, msLimite / 10);
                    int[] sementeFinal = SeedGreedyLivre(comp, cols, todas, tam, conflita);
                    escolha = BuscarMelhorCombinacao(comp, cols, todas, tam, conflita, false, orcamento, sementeFinal, relFinal, msFinal, out livre, out violacoes, out _, int.MaxValue, -1, -1, true, null, null, null);
                    estourouOrcamento = true;
                    // esgotado is set only when even this last search found no free combination.
                    esgotado = !livre;
                    break;
                }

                // Emptiness from pruning is a proof on its own. Otherwise the proof holds only
                // when the search was not truncated, which is set further below.
                bool provadoSemLivre = vazio;
                bool achouLivre = false;
                bool melhorou = false;
                if (!vazio)
                {
                    // A search seeded with the record starts from a known free combination. Before
                    // any record exists, the seed is the greedy pick over live candidates.
                    int[] semente = recorde ?? SeedGreedyLivre(comp, cols, vivo, tam, conflita);
                    bool truncou = false;
                    int[] combo = null;
                    // The rank-layer search runs only before the first free combination. Its
                    // result is marked truncated, so it never counts as proof of absence.
                    if (NEGO_BOTTOMUP && recorde == null)
                    {
                        combo = BuscarPorCamadasDeRank(comp, cols, vivo, tam, conflita, orcamento, relogio, msLimite, out bool livreCamadas, out int violCamadas);
                        if (combo != null)
                        {
                            livre = livreCamadas;
                            violacoes = violCamadas;
                            truncou = true;
                        }
                    }
                    if (combo == null)
                        combo = BuscarMelhorCombinacao(comp, cols, vivo, tam, conflita, true, orcamento, semente, relogio, msLimite, out livre, out violacoes, out truncou, int.MaxValue, -1, -1, true, null, null, null);
                    // The cost is computed only for free combinations, which is why CmpCusto gets
                    // 0 violations on both sides.
                    if (combo != null && livre)
                    {
                        int nota = 0;
                        double dist = 0;
                        int maiorFaixa = 0;
                        int somaFaixa = 0;
                        int foraCrop = 0;
                        for (int k = 0; k < n; k++)
                        {
                            var pt = Universo(cols[comp[k]])[combo[k]];
                            nota += pt.nota;
                            dist += pt.distMm;
                            foraCrop += pt.foraCrop;
                            // maiorFaixa keeps the worst leader band in the combination and
                            // somaFaixa their total. Both rank ahead of distance in CmpCusto.
                            int faixa = FaixaLeader(pt.leaderMm);
                            if (faixa > maiorFaixa) maiorFaixa = faixa;
                            somaFaixa += faixa;
                        }
                        // Only a strictly better cost replaces the record. Ties keep the older
                        // combination.
                        if (recorde == null || CmpCusto(0, foraCrop, nota, maiorFaixa, somaFaixa, dist, 0, recForaCrop, recNota, recFaixa, recSomaFaixa, recDist) < 0)
                        {
                            string motivo = recorde == null ? "1a livre" : string.Format("melhorou de nota {0}/faixa {1}/dist {2:F1}", recNota, recFaixa, recDist);
                            recorde = combo;
                            recNota = nota;
                            recDist = dist;
                            recFaixa = maiorFaixa;
                            recSomaFaixa = somaFaixa;
                            recForaCrop = foraCrop;
                            melhorou = true;
                            NegLog(string.Format("  [NEGOCIA] cluster [{0}] janela {1}: combinacao LIVRE ({2}) -> nota {3}, maior faixa {4}, dist {5:F1}mm; CONTINUA alargando para procurar melhor", idsCluster, janela, motivo, nota, maiorFaixa, dist));
                        }
                        // achouLivre stays true even when the free combination found did not beat
                        // the record.
                        achouLivre = true;
                    }
                    provadoSemLivre = !truncou;
                }

                // Once the window covers the largest universe, this is the last step of the
                // ladder.
                if (janela >= maxLeque)
                {
                    if (recorde != null)
                    {
                        escolha = recorde;
                        livre = true;
                        violacoes = 0;
                        NegLog(string.Format("  [NEGOCIA] cluster [{0}] escada COMPLETA (leque inteiro = {1}): melhor combinacao LIVRE tem nota {2}, dist {3:F1}mm", idsCluster, janela, recNota, recDist));
                        break;
                    }
                    if (!provadoSemLivre)
                    {
                        // Doubling saturates: any budget from 1073741823 upward goes straight to
                        // int.MaxValue, so it never overflows. The window stays the same, so the
                        // loop retries until it finds a free combination, gets a proof, or hits
                        // the time or pair limit.
                        orcamento = orcamento >= 1073741823 ? int.MaxValue : orcamento * 2;
                        NegLog(string.Format("  [NEGOCIA] cluster [{0}] leque INTEIRO ({1}) sem combinacao livre e sem prova -> orcamento DOBRADO para {2} nos (tentando mais)", idsCluster, janela, orcamento));
                        continue;
                    }
                    // Absence is proven over the full window, so the combination with the fewest
                    // violations is applied and terminal is reported.
                    bool[][] todas = MatrizViva();
                    var relFinal = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNewNego();
                    int msFinal = Math.Max(2000, msLimite / 10);
                    escolha = BuscarMelhorCombinacao(comp, cols, todas, tam, conflita, false, orcamento, SeedGreedyLivre(comp, cols, todas, tam, conflita), relFinal, msFinal, out livre, out violacoes, out _, int.MaxValue, -1, -1, true, null, null, null);
                    terminal = true;
                    break;
                }

                // After the first free combination, the ladder stops as soon as a wider window
                // fails to beat the record.
                if (recorde != null && !melhorou)
                {
                    escolha = recorde;
                    livre = true;
                    violacoes = 0;
                    NegLog(string.Format("  [NEGOCIA] cluster [{0}] janela {1} NAO melhorou o recorde (nota {2}, dist {3:F1}mm) -> PARA de alargar", idsCluster, janela, recNota, recDist));
                    break;
                }

                // Before any free combination the window grows by NEGO_JANELA, and after one by
                // NEGO_PASSO_POS_LIVRE. Example: a step of 3 with maxLeque 8 gives windows 3, 6,
                // 8.
                int passo = recorde == null ? Math.Max(1, NEGO_JANELA) : Math.Max(1, NEGO_PASSO_POS_LIVRE);
                int novaJanela = Math.Min(maxLeque, janela + passo);
                if (!achouLivre)
                    NegLog(string.Format("  [NEGOCIA] cluster [{0}] janela {1} sem combinacao livre ({2}) -> alarga para {3}", idsCluster, janela, provadoSemLivre ? "ausencia PROVADA na janela" : "orcamento estourou — ausencia NAO provada", novaJanela));
                janela = novaJanela;
            }

            // Hands the accumulated pair count back to the caller's running total.
            paresTestados = pares;
            int movimentos = 0;
            if (escolha != null)
            {
                for (int k = 0; k < n; k++)
                {
                    // idx is indexed by position in cols (comp[k]) and escolha by position in the
                    // cluster (k). Only changed entries count as movements.
                    if (idx[comp[k]] != escolha[k])
                    {
                        idx[comp[k]] = escolha[k];
                        movimentos++;
                    }
                }
            }
            // The clock is stopped first so the elapsed time in the log covers only the
            // negotiation.
            relogio.Stop();

            string desfecho;
            if (livre)
                desfecho = string.Format("combinacao LIVRE, {0} movimento(s)", movimentos);
            else if (estourouOrcamento)
                desfecho = string.Format("orcamento estourado (esgotamento NAO provado) — aplicada a melhor achada ({0} violacao(oes)), {1} movimento(s); aumentar conexao_negociacao_orcamento(_pares) pode destravar", violacoes == int.MaxValue ? -1 : violacoes, movimentos);
            else
                desfecho = string.Format("SEM combinacao livre no leque inteiro (PROVADO) — aplicada a de menos violacoes ({0}), {1} movimento(s)", violacoes == int.MaxValue ? -1 : violacoes, movimentos);
            // The logged window is capped at maxLeque, and the pair count is the difference for
            // this call only.
            NegLog(string.Format("  [NEGOCIA] cluster [{0}] k={1} janela={2}: {3} par(es), {4} celula(s) memoizada(s), {5}ms -> {6}",
                idsCluster, n, Math.Min(janela, maxLeque), paresTestados - paresInicio, CelulasMemo(memo, n), relogio.ElapsedMilliseconds, desfecho));
            return movimentos;
        }

        // Semente gulosa: cada membro, na ordem, fica com a primeira posicao viva que nao choca
        // com as ja escolhidas (sem nenhuma, a primeira viva).
        private static int[] SeedGreedyLivre(List<int> comp, List<ConexaoPosicionada> cols, bool[][] viva, int[] tam,
            Func<int, int, int, int, bool> conflita)
        {
            // Members are visited in comp order, and each is checked only against those chosen
            // before it.
            int n = comp.Count;
            var esc = new int[n];
            for (int a = 0; a < n; a++)
            {
                int primeira = -1, livre = -1;
                for (int p = 0; p < tam[a] && livre < 0; p++)
                {
                    if (!viva[a][p]) continue;
                    if (primeira < 0) primeira = p;
                    bool ok = true;
                    // Later members are not checked again against earlier picks, so the seed can
                    // still contain conflicts.
                    for (int b = 0; b < a && ok; b++) ok = !conflita(a, p, b, esc[b]);
                    if (ok) livre = p;
                }
                // A member with no live candidate gets index 0, even when that candidate was
                // pruned.
                esc[a] = livre >= 0 ? livre : Math.Max(0, primeira);
            }
            return esc;
        }

        // De baixo para cima: procura uma combinacao livre so com os ranks ate 1, depois ate 2, ...
        // A primeira camada com combinacao livre decide.
        private int[] BuscarPorCamadasDeRank(List<int> comp, List<ConexaoPosicionada> cols, bool[][] vivo, int[] tam,
            Func<int, int, int, int, bool> conflita, int orcamento, RelogioMotor relogio, int msLimite, out bool livre, out int violacoes)
        {
            livre = false;
            violacoes = int.MaxValue;
            // The layer number goes where the other callers pass int.MaxValue, so the search is
            // limited to ranks up to the current layer.
            int maxRank = tam.Length == 0 ? 0 : tam.Max();
            for (int camada = 1; camada <= maxRank; camada++)
            {
                var combo = BuscarMelhorCombinacao(comp, cols, vivo, tam, conflita, true, orcamento, null, relogio, msLimite,
                    out livre, out violacoes, out bool estourou, camada, -1, -1, false);
                if (combo != null && livre) return combo;
                // Once a layer runs out of budget the climb stops and null is returned, so the
                // caller falls back to the regular search.
                if (estourou) break;
            }
            return null;
        }

        // Incremental: o cluster cresce um membro por vez e cada prefixo e negociado com os ja
        // resolvidos; o resultado da ultima rodada (o cluster inteiro) decide terminal e esgotado.
        private int ResolverClusterIncremental(List<ConexaoPosicionada> cols, List<int> comp, int[] idx, ref long paresTestados,
            out bool terminal, out bool esgotado, bool reguaJaAplicada = false)
        {
            // The outputs start false and stay false for clusters with fewer than two members,
            // which run no rounds and report 0 movements.
            terminal = false;
            esgotado = false;
            int movimentos = 0;
            // The ruler is applied once for the whole cluster, and true is passed to each round so
            // it is not reapplied.
            if (!reguaJaAplicada) AplicarReguaNoClusterConexao(cols, comp, idx);
            // Rounds start at two members, since a single member has nothing to negotiate. Each
            // round works on the shared idx, so it starts from the picks of the previous one.
            for (int k = 2; k <= comp.Count; k++)
                movimentos += ResolverClusterNegociacao(cols, comp.Take(k).ToList(), idx, ref paresTestados, out terminal, out esgotado, true);
            return movimentos;
        }

        // Celulas preenchidas da memoria de pares do cluster.
        private static int CelulasMemo(Dictionary<int, byte>[,] memo, int n)
        {
            // All n×n cells are summed, though only cells with a < b are ever filled.
            int total = 0;
            for (int a = 0; a < n; a++)
                for (int b = 0; b < n; b++)
                    if (memo[a, b] != null) total += memo[a, b].Count;
            return total;
        }

        private Artemis.BackEnd.Detalhamento.IAPosicao.Cand IAPosCandConexao(Detalhamento.PossibilidadeTag p, ElementEntry e,
                                                             int i, int start, double mmFt)
        {
            // Offset of the candidate from the fitting anchor in sheet mm; without an entry or a
            // usable scale it is 0 rather than a division by zero.
            double s = e != null && mmFt > 0 ? (p.u - e.UEl) / mmFt : 0d;
            double n = e != null && mmFt > 0 ? (p.v - e.VEl) / mmFt : 0d;
            // The candidate is marked as the start when i equals start. The ta feature is 1 when
            // leaderMm exceeds LEADER_SEG_MIN_FT.
            return IAPosicoesMotor.NovaCand(i, i, i == start, p.u, p.v, _meiaU, _meiaV, new[]
            {
                // s/n: cabeca-ancora em mm de folha; w/h: 2 x meia-medida (pes).
                0d, 0d, 0d, 0d, 0d, 0d, s, n, 2d * _meiaU, 2d * _meiaV,
                p.leaderMm > LEADER_SEG_MIN_FT ? 1 : 0, // ta
                p.leaderMm, p.distMm,                   // l, d
                p.nota,                                 // o: cabeca + leader
                0d, p.notaRegua,                        // nota_leader, nota_regua
                0d, 0d, 0d, 0d, 0d, 0d
            });
        }

        // Inicio da negociacao das conexoes da VISTA: calcula a ordem das candidatas (D-818).
        private void IAPosInicioNegoConexao(ResultadoFase1 resultado)
        {
            // Reset before the early returns, so a later IAPosEscolhasConexao finds nothing if this
            // start is aborted.
            _iaPosHojeConexao = null;
            // Clearing the snapshot before the early returns means a later IAPosEscolhasConexao
            // finds nothing to record.
            _iaPosStartHojeConexao = null;
            IAPosicoesMotor m = _iaPosConexao;
            List<ConexaoPosicionada> cols = resultado != null ? resultado.posicionadas : null;
            // Without a model, a result or positioned connections, there is nothing to order.
            if (m == null || cols == null || cols.Count == 0) return;
            try
            {
                Stopwatch swCalc = Stopwatch.StartNew();
                // mmFt is model feet per sheet millimetre. Example: scale 50 gives 50/304.8 ≈
                // 0.164, so a 0.5 ft offset becomes about 3.05 mm on the sheet.
                double mmFt = Math.Max(1, _escala) / 304.8;
                // The snapshot is kept only when the model records or runs in shadow mode.
                bool guarda = m.Gravar || m.Sombra;
                if (guarda)
                {
                    _iaPosHojeConexao = new List<Detalhamento.PossibilidadeTag>[cols.Count];
                    _iaPosStartHojeConexao = new int[cols.Count];
                }

                var ordem = new Dictionary<long, List<IAPosicao.Cand>>();
                for (int i = 0; i < cols.Count; i++)
                {
                    ConexaoPosicionada c = cols[i];
                    // Sem universo ou ja ordenada: fica fora da ordem calculada.
                    List<Detalhamento.PossibilidadeTag> uni = c != null ? Universo(c) : null;
                    // Members with iaOrdem already set are skipped, so a repeated start does not
                    // reorder them again.
                    if (uni == null || uni.Count == 0 || c.iaOrdem != 0) continue;
                    var cands = new List<IAPosicao.Cand>(uni.Count);
                    for (int k = 0; k < uni.Count; k++) cands.Add(IAPosCandConexao(uni[k], c.entry, k, c.idxInicial, mmFt));
                    if (guarda)
                    {
                        // Copia do universo, para achar depois o objeto escolhido pelo negociador.
                        _iaPosHojeConexao[i] = new List<Detalhamento.PossibilidadeTag>(uni);
                        _iaPosStartHojeConexao[i] = c.idxInicial;
                        m.GravarTag(c.Id, cands, null, 0, uni.Count, 2 * _meiaU, 2 * _meiaV);
                        m.GuardarSombra(c.Id, cands);
                    }
                    // Keys are positions in cols. The loop below casts them back to find the
                    // connection.
                    ordem[i] = cands;
                }
                // Sem ordem pronta ou sem conexao, nada a aplicar.
                if (!m.OrdemPronta() || ordem.Count == 0) return;

                Dictionary<long, int> nHoje;
                Dictionary<long, int[]> ord = m.CalcularOrdem(ordem, _escala, out nHoje);
                int ne = 0, nh = 0;
                foreach (KeyValuePair<long, List<IAPosicao.Cand>> kv in ordem)
                {
                    ConexaoPosicionada c = cols[(int)kv.Key];
                    // iaOrdem becomes 1 for every member looked at here, and 2 only when its
                    // universe was actually reordered.
                    c.iaOrdem = 1;
                    int[] sel;
                    bool so = ord.TryGetValue(kv.Key, out sel);
                    if (so)
                    {
                        // Reordena os objetos do universo pela ordem calculada; a partida segue
                        // o seu objeto.
                        IAPosicoesMotor.Aplicar(Universo(c), sel);
                        // idxInicial is remapped so the same start object stays the start after
                        // reordering.
                        c.idxInicial = IAPosicoesMotor.NovaPosicao(sel, c.idxInicial);
                        c.iaOrdem = 2;
                        ne++;
                    }
                    int pe;
                    // The model's preferred start is used only when it differs from the current
                    // start and its candidate's nota is 0. Its index is then mapped through the
                    // new order.
                    if (m.Partida && nHoje.TryGetValue(kv.Key, out pe) && pe != kv.Value.FindIndex(x => x.Start) && kv.Value[pe].Nota == 0d) // nota 0 (D-820)
                    {
                        int np = so ? IAPosicoesMotor.NovaPosicao(sel, pe) : pe;
                        // A negative mapped position leaves iaPartida unchanged.
                        if (np >= 0) { c.iaPartida = np; nh++; }
                    }
                }
                m.LogOrdem(ordem.Count, ne, nh, swCalc.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                // Members handled before the exception keep their new order, and the rest stay in
                // their current order.
                NegLog("  [IA-POSICOES] (conexao) ERRO no inicio da negociacao (o que faltou ficou na ordem de hoje): " + e.Message);
            }
        }

        // idx[i] = possibilidade escolhida pelo negociador para a conexao posicionada i (negativo = sem escolha).
        // Grava a escolha final pela posicao do objeto escolhido no universo guardado.
        private void IAPosEscolhasConexao(List<ConexaoPosicionada> cols, int[] idx)
        {
            IAPosicoesMotor m = _iaPosConexao;
            List<Detalhamento.PossibilidadeTag>[] tags = _iaPosHojeConexao;
            if (m == null || tags == null || cols == null || idx == null) return;
            try
            {
                // The loop is bounded by all three lengths, so mismatched arrays never index out
                // of range.
                for (int i = 0; i < cols.Count && i < tags.Length && i < idx.Length; i++)
                {
                    ConexaoPosicionada c = cols[i];
                    List<Detalhamento.PossibilidadeTag> ui = c != null ? Universo(c) : null;
                    // Members without a snapshot, or with no pick or an out-of-range pick, are
                    // skipped.
                    if (tags[i] == null || ui == null || idx[i] < 0 || idx[i] >= ui.Count) continue;
                    // A escolha e o OBJETO: procura-o no universo guardado.
                    PossibilidadeTag esc = ui[idx[i]];
                    int r = -1;
                    // The pick is found by reference in the snapshot, so r is its position in the
                    // order recorded at the start, even after the universe was reordered.
                    for (int k = 0; k < tags[i].Count; k++) if (ReferenceEquals(tags[i][k], esc)) { r = k; break; }
                    // Nothing is recorded when the picked object is not in the snapshot.
                    if (r >= 0) m.GravarFinal(c.Id, r, 0);
                }
            }
            catch { }
        }

        // Fim da negociacao: solta o mapa de hoje e fecha a sombra.
        private void IAPosFimNegoConexao()
        {
            // Clears the snapshot so a later choices call records nothing. SombraFim runs whenever
            // a model exists, even if the start returned early.
            IAPosicoesMotor m = _iaPosConexao;
            _iaPosHojeConexao = null;
            _iaPosStartHojeConexao = null;
            if (m != null) m.SombraFim(_escala);
        }
    }
}
