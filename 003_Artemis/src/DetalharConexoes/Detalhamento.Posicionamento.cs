/*
 * Places tags around elements in a view by working in 2D view coordinates: model points are
 * projected onto the view's right and up vectors (_right, _up) as U and V. Candidate tag centres
 * are scored by how many obstacles in _obstaculos a tag box would hit and how many already-placed
 * tags it would overlap. PosicionarIndividual places each entry on its own and appends it to the
 * shared tagsPosicionadas list. OrganizarGrupos must run after that, because it reads those
 * UTag/VTag values and that list, and then may swap a cluster's positions for a layout pattern
 * that scores clearly better. The file also builds the per-piece listing key and an element
 * criticality score.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharConexoes
{
    public partial class Detalhamento : IExternalCommand
    {
        // Chave de agrupamento da listagem por peça:
        //   [nome IFC da família] · [nome IFC do tipo] · [diâmetros mm] · [ângulo entre conectores].
        private string _ChaveAgrupamento(Element el)
        {
            // Both parts stay "?" when any lookup below throws, because the catch swallows every
            // exception.
            string itemIfc = "?", tipoIfc = "?";
            try {
                // The family name is only available when the type is a FamilySymbol; other element
                // types give "?" for the item part.
                var tinit = _doc.GetElement(el.GetTypeId()) as ElementType;
                itemIfc = Artemis.Shared.EscolhasDoLote.NomeIfc((tinit as FamilySymbol)?.FamilyName ?? "?");
                tipoIfc = Artemis.Shared.EscolhasDoLote.NomeIfc(tinit?.Name ?? "?");
                // Peça sem conectores no lote IFC: a medida entra no tipo para não unir peças distintas.
                if (Artemis.Shared.EscolhasDoLote.IfcNoLote)
                {
                    // A non-FamilyInstance, or one without an MEPModel, yields a null manager here
                    // and is treated like a piece with no connectors.
                    var mep = (el as FamilyInstance)?.MEPModel?.ConnectorManager;
                    if (mep == null || mep.Connectors.Size == 0)
                        tipoIfc += "~" + TagsDeVinculo.MedidaIfc(el);
                }
            } catch { }

            // Diâmetros dos conectores para distinguir peças com mesmo item+tipo mas tamanhos diferentes
            List<int> diametrosMm = null;
            // diametrosMm stays null when there is no connector manager, but becomes an empty list
            // when a manager exists and every Radius read fails; ChaveDaPeca receives these as
            // distinct values.
            try
            {
                var mgr = (el as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (mgr != null)
                {
                    var lstD = new List<int>();
                    foreach (Connector c in mgr.Connectors)
                    {
                        try
                        {
                            // Radius is in Revit's internal feet, so the diameter in mm is 2 × r ×
                            // 304.8, rounded. Example: r = 0.082 ft gives 0.164 × 304.8 = 49.99,
                            // stored as 50.
                            int dMm = (int)Math.Round(c.Radius * 2 * 304.8);
                            // Diameters are listed in connector enumeration order; a connector
                            // whose Radius read throws is skipped rather than aborting the list.
                            lstD.Add(dMm);
                        }
                        catch { }
                    }
                    diametrosMm = lstD;
                }
            }
            catch { }
            // Ângulo MÁXIMO entre os eixos dos conectores da própria peça.
            double? angulo = null;
            try
            {
                var mgr = (el as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (mgr != null)
                {
                    var dirs = new List<XYZ>();
                    foreach (Connector c in mgr.Connectors)
                    {
                        // BasisZ of the connector's coordinate system is its axis direction; it is
                        // normalised so the dot product below equals the cosine of the angle.
                        try { dirs.Add(c.CoordinateSystem.BasisZ.Normalize()); } catch { }
                    }
                    // With fewer than two readable directions the angle stays null, so
                    // single-connector pieces carry no angle in the key.
                    if (dirs.Count >= 2)
                    {
                        double max = 0;
                        for (int i = 0; i < dirs.Count; i++)
                            for (int j = i + 1; j < dirs.Count; j++)
                            {
                                double dot = dirs[i].DotProduct(dirs[j]);
                                // Rounding can push the dot product of unit vectors slightly past
                                // ±1, and Math.Acos would then return NaN.
                                if (dot >  1) dot =  1;
                                if (dot < -1) dot = -1;
                                double a = Math.Acos(dot) * 180.0 / Math.PI;
                                // Folding angles above 90° makes the result depend only on the
                                // axes, not on which way they point. Example: straight opposite
                                // connectors give dot −1, so 180° becomes 0°; an elbow at 135°
                                // becomes 45°; a 90° tee stays 90°.
                                if (a > 90) a = 180 - a;
                                if (a > max) max = a;
                            }
                        angulo = max;
                    }
                }
            }
            catch { }
            // The four parts, with their null or "?" fallbacks, are combined by ChaveDaPeca into
            // the final key string.
            return Artemis.Shared.NumeracaoPorPeca.ChaveDaPeca(itemIfc, tipoIfc, diametrosMm, angulo);
        }

        // =================================================================
        // CENTROS EM UV DOS ELEMENTOS (id, U, V)
        // =================================================================
        private List<(long id, double U, double V)> CentrosUvDe(List<Element> els)
        {
            // The capacity is preset from the input size, and a null input returns an empty list
            // rather than null.
            var centros = new List<(long id, double U, double V)>(els?.Count ?? 0);
            if (els == null) return centros;
            foreach (var el in els)
            {
                if (el == null) continue;
                XYZ pt;
                // Elements whose centre lookup throws or returns null are left out, so the result
                // can be shorter than the input.
                try { pt = ObterCentro(el); } catch { pt = null; }
                if (pt == null) continue;
                UvDePt(pt, out double u, out double v);
                long id = 0;
                // The id stays 0 when reading it throws, so several such elements would share id
                // 0.
                try { id = ElementIdCompat.ValorId(el.Id); } catch { }
                centros.Add((id, u, v));
            }
            return centros;
        }

        // Criticidade com centros já projetados e cache por elemento.
        private double CalcularCriticidadeRapida(Element el, List<(long id, double U, double V)> outros,
            Dictionary<long, (bool ok, double U, double V)> cache)
        {
            // The caller owns the cache, keyed by element id. A failed centre is cached as ok =
            // false, so later calls return 0 without retrying ObterCentro.
            long id = 0;
            try { id = ElementIdCompat.ValorId(el.Id); } catch { }
            if (!cache.TryGetValue(id, out var centro))
            {
                XYZ pt;
                try { pt = ObterCentro(el); } catch { pt = null; }
                if (pt == null)
                    centro = (false, 0.0, 0.0);
                else
                {
                    UvDePt(pt, out double u0, out double v0);
                    centro = (true, u0, v0);
                }
                cache[id] = centro;
            }
            // An element without a centre gets criticality 0.
            if (!centro.ok) return 0;

            double uC = centro.U, vC = centro.V;
            double criticidade = 0;
            // The 30 mm reach is measured on paper and scaled to model feet. Each neighbour adds a
            // linear share, so one at 15 mm adds 5 and one at the same spot adds 10.
            double alcance = MmP(30.0);
            foreach (var o in outros)
            {
                // The neighbour list may contain the element itself (for example, when built by
                // CentrosUvDe from the same list), so its own id is skipped.
                if (o.id == id) continue;
                double dist = Math.Sqrt((uC - o.U) * (uC - o.U) + (vC - o.V) * (vC - o.V));
                // The reach scales with the drawing scale. Example: at _escala 50, 30 mm on paper
                // is 30 × 50 / 304.8 ≈ 4.92 ft in the model.
                if (dist < alcance)
                    criticidade += (alcance - dist) / alcance * 10;
            }

            // In this second pass, each neighbour closer than DIST_RUIM_MM on paper adds a flat 3.
            // A close neighbour therefore counts in both passes.
            double distRuim = MmP(DIST_RUIM_MM);
            int vizinhosRuins = 0;
            foreach (var o in outros)
            {
                if (o.id != id && Math.Sqrt((uC - o.U) * (uC - o.U) + (vC - o.V) * (vC - o.V)) < distRuim)
                    vizinhosRuins++;
            }
            criticidade += vizinhosRuins * 3.0;
            // Each obstacle that collides with a tag box centred on the element itself adds 5.
            criticidade += ContarConflitos(uC, vC) * 5.0;
            return criticidade;
        }

        // Criticidade de um elemento: proximidade dos vizinhos na vista + conflitos no centro.
        private double CalcularCriticidade(Element el, List<Element> todosNaVista)
        {
            // Same scoring as CalcularCriticidadeRapida, but it recomputes every neighbour's
            // centre in both passes with no cache. ObterCentro is not wrapped here, so its
            // exceptions reach the caller.
            XYZ centro = ObterCentro(el);
            if (centro == null) return 0;

            double criticidade = 0;
            UvDePt(centro, out double uC, out double vC);
            double alcance = MmP(30.0);
            foreach (var outro in todosNaVista)
            {
                // Here the element is matched by ElementId equality rather than by a numeric id.
                if (outro.Id == el.Id) continue;
                XYZ pt = ObterCentro(outro);
                if (pt == null) continue;
                UvDePt(pt, out double uO, out double vO);
                double dist = Math.Sqrt((uC - uO) * (uC - uO) + (vC - vO) * (vC - vO));
                if (dist < alcance)
                    criticidade += (alcance - dist) / alcance * 10;
            }

            double distRuim = MmP(DIST_RUIM_MM);
            int vizinhosRuins = 0;
            foreach (var outro in todosNaVista)
            {
                if (outro.Id == el.Id) continue;
                XYZ pt = ObterCentro(outro);
                if (pt == null) continue;
                UvDePt(pt, out double uO, out double vO);
                if (Math.Sqrt((uC - uO) * (uC - uO) + (vC - vO) * (vC - vO)) < distRuim)
                    vizinhosRuins++;
            }
            criticidade += vizinhosRuins * 3.0;
            criticidade += ContarConflitos(uC, vC) * 5.0;
            return criticidade;
        }

        // Origem da instância; senão centro da BoundingBox na vista.
        private XYZ ObterCentro(Element el)
        {
            // For family instances the centre is the transform origin (the insertion point), not
            // the geometric middle. If reading the transform throws, the view bounding box is used
            // instead.
            if (el is FamilyInstance fi)
            {
                try { return fi.GetTotalTransform().Origin; } catch { }
            }
            var bb = el.get_BoundingBox(_vista);
            // get_BoundingBox for a view can return null, and the resulting null centre makes
            // callers skip the element or score it 0.
            if (bb != null) return (bb.Min + bb.Max) / 2.0;
            return null;
        }

        /// <summary>
        /// There are 304.8 mm in one foot.
        /// </summary>
        private static double MmParaPes(double mm) => mm / 304.8;

        // mm no papel -> pés no modelo, com o fator cacheado pela escala atual.
        private double MmP(double mmPapel)
        {
            // The factor is _escala / 304.8 and is recomputed only when _escala differs from the
            // scale it was last computed for. Example: at scale 100, 15 mm becomes 15 × 100 /
            // 304.8 ≈ 4.92 ft.
            if (_mmpEscalaCache != _escala)
            {
                _mmpFator = MmParaPes(_escala);
                _mmpEscalaCache = _escala;
            }
            return mmPapel * _mmpFator;
        }

        // Projeção de um ponto do modelo nos eixos da vista (U = direita, V = cima).
        private void UvDePt(XYZ pt, out double u, out double v)
        {
            // U and V are plain dot products with the view axes, so model points that differ only
            // along the view direction project to the same UV.
            u = pt.X * _right.X + pt.Y * _right.Y + pt.Z * _right.Z;
            v = pt.X * _up.X + pt.Y * _up.Y + pt.Z * _up.Z;
        }

        // Ponto do modelo com o UV pedido, deslocando refPt só no plano da vista.
        private XYZ PtDeUv(double uAlvo, double vAlvo, XYZ refPt)
        {
            // This is the reverse of UvDePt. refPt moves by dU along _right and dV along _up, so
            // its component along the view direction is kept, and projecting the result gives the
            // requested UV when the axes are orthonormal unit vectors.
            UvDePt(refPt, out double uRef, out double vRef);
            double dU = uAlvo - uRef;
            double dV = vAlvo - vRef;
            return new XYZ(
                refPt.X + _right.X * dU + _up.X * dV,
                refPt.Y + _right.Y * dU + _up.Y * dV,
                refPt.Z + _right.Z * dU + _up.Z * dV);
        }

        // Retângulo UV (AABB dos 8 cantos projetados) de uma BoundingBox do modelo.
        private Detalhamento.ObstaculoRect? BbParaUv(BoundingBoxXYZ bb, long elementId,
            Detalhamento.TipoObstaculo tipo = Detalhamento.TipoObstaculo.ElementoFisico)
        {
            if (bb == null) return null;
            // Starting from the opposite extremes lets the first corner set all four limits.
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            for (int k = 0; k < 8; k++)
            {
                // The three bits of k pick Min or Max per axis, covering all 8 corners. Example: k
                // = 0 gives (Min, Min, Min), k = 5 gives (Max.X, Min.Y, Max.Z), and k = 7 gives
                // (Max, Max, Max).
                double x = (k & 1) == 0 ? bb.Min.X : bb.Max.X;
                double y = (k & 2) == 0 ? bb.Min.Y : bb.Max.Y;
                double z = (k & 4) == 0 ? bb.Min.Z : bb.Max.Z;
                UvDePt(new XYZ(x, y, z), out double u, out double v);
                if (u < uMin) uMin = u;
                if (u > uMax) uMax = u;
                if (v < vMin) vMin = v;
                if (v > vMax) vMax = v;
            }
            // The result is the UV box that encloses the projected 3D box. In rotated views it can
            // be larger than the element's real outline.
            return Detalhamento.ObstaculoRect.FromAABB(uMin, vMin, uMax, vMax, elementId, tipo);
        }

        // Limites UV de uma BoundingBox, com transformação opcional dos cantos.
        private (double uMin, double vMin, double uMax, double vMax) UvBoundsOfBb(BoundingBoxXYZ bbx, Transform xform)
        {
            // Uses the same 8-corner sweep as BbParaUv, but each corner can first be mapped
            // through xform, such as a box's own transform for boxes in local coordinates. A null
            // xform uses the corners as given.
            double uMin = double.MaxValue, vMin = double.MaxValue;
            double uMax = double.MinValue, vMax = double.MinValue;
            foreach (double x in new[] { bbx.Min.X, bbx.Max.X })
                foreach (double y in new[] { bbx.Min.Y, bbx.Max.Y })
                    foreach (double z in new[] { bbx.Min.Z, bbx.Max.Z })
                    {
                        var p = xform != null ? xform.OfPoint(new XYZ(x, y, z)) : new XYZ(x, y, z);
                        UvDePt(p, out double u, out double v);
                        if (u < uMin) uMin = u;
                        if (u > uMax) uMax = u;
                        if (v < vMin) vMin = v;
                        if (v > vMax) vMax = v;
                    }
            return (uMin, vMin, uMax, vMax);
        }

        // Mantém a caixa da tag inteira dentro da janela da vista em UV.
        private void ClampUv(double u, double v, out double cu, out double cv)
        {
            // With no view window known, the point is returned unchanged.
            if (_viewUv == null) { cu = u; cv = v; return; }
            (double minUmin, double minVmin, double maxUmax, double maxVmax) vu = _viewUv.Value;
            // The centre is limited to the window shrunk by the tag's half-size on each side, so
            // the whole tag box stays inside. Example: U window 0..10 with _meiaU 1 sends u = −3
            // to 1 and u = 12 to 9. If the window is narrower than the tag, Math.Max wins and the
            // centre goes to the lower edge plus the half-size.
            cu = Math.Max(vu.minUmin + _meiaU, Math.Min(u, vu.maxUmax - _meiaU));
            cv = Math.Max(vu.minVmin + _meiaV, Math.Min(v, vu.maxVmax - _meiaV));
        }

        /// <summary>
        /// Tuple form of the clamp, used in LINQ projections over candidate position lists.
        /// </summary>
        private (double U, double V) ClampUvTuple(double u, double v) => ClampUv(u, v);

        /// <summary>
        /// Obstacles are mapped first and logged afterwards, so the log reflects the freshly built
        /// list.
        /// </summary>
        void MapearObstaculosCorpo() { MapearObstaculosTipado(); ProfMotor.LogObstaculos(); }

        int ContarConflitos(double uC, double vC, HashSet<long> ignorarIds = null)
        {
            // The tag's half-sizes are grown by _margem, so obstacles that only come near the tag
            // also count as conflicts.
            double mU = _meiaU + _margem;
            double mV = _meiaV + _margem;
            // ObstaculosPerto returns indexes into _obstaculos. When it returns null, every
            // obstacle is tested.
            var perto = ObstaculosPerto(uC, vC, mU, mV); // grade espacial — mesma condição, índice
            int n = perto?.Count ?? _obstaculos.Count;
            int conflitos = 0;
            for (int i = 0; i < n; i++)
            {
                var o = perto != null ? _obstaculos[perto[i]] : _obstaculos[i];
                // ignorarIds lets a caller exclude its own element or group, so a piece never
                // collides with itself.
                if (ignorarIds != null && ignorarIds.Contains(o.id)) continue;
                // The result is a count of obstacles hit, not an overlap area.
                if (ColideTagComObstaculo(uC, vC, mU, mV, o)) conflitos++;
            }
            return conflitos;
        }

        // Versão com pesos por tipo de obstáculo.
        int ContarConflitosPonderado(double uC, double vC, HashSet<long> ignorarIds = null)
        {
            // Same candidate test as ContarConflitos, but each hit adds PesoDoObstaculo for that
            // obstacle's type instead of 1.
            double mU = _meiaU + _margem;
            double mV = _meiaV + _margem;
            var perto = ObstaculosPerto(uC, vC, mU, mV); // grade espacial — mesma condição, índice
            int n = perto?.Count ?? _obstaculos.Count;
            int peso = 0;
            for (int i = 0; i < n; i++)
            {
                var o = perto != null ? _obstaculos[perto[i]] : _obstaculos[i];
                if (ignorarIds != null && ignorarIds.Contains(o.id)) continue;
                if (ColideTagComObstaculo(uC, vC, mU, mV, o))
                    peso += PesoDoObstaculo(o.tipo);
            }
            return peso;
        }

        // Versão com tags (para posicionamento sequencial)
        int ContarConflitosComTags(double uC, double vC,
            List<(double U, double V, Detalhamento.ElementEntry entry)> tagsPosicionadas,
            HashSet<long> ignorarIds = null)
        {
            // Starts from the obstacle count, which honours ignorarIds; placed tags are never
            // filtered by id.
            int conflitos = ContarConflitos(uC, vC, ignorarIds);

            // Também conta sobreposição com tags já posicionadas
            double tUmin = uC - _meiaU - _margem;
            double tVmin = vC - _meiaV - _margem;
            double tUmax = uC + _meiaU + _margem;
            double tVmax = vC + _meiaV + _margem;
            foreach (var (tagU, tagV, _) in tagsPosicionadas)
            {
                double oUmin = tagU - _meiaU;
                double oVmin = tagV - _meiaV;
                double oUmax = tagU + _meiaU;
                double oVmax = tagV + _meiaV;
                if (tUmin < oUmax && tUmax > oUmin && tVmin < oVmax && tVmax > oVmin)
                    conflitos++;
            }
            return conflitos;
        }

        // True quando a caixa da tag (uC,vC) fica PARCIALMENTE fora da janela da vista, em UV.
        // Borda exata é dentro. Sem janela UV devolve false.
        bool ForaDaVista(double uC, double vC)
        {
            // Example: U window 0..10 with _meiaU 1 gives true for uC 9.5 (edge at 10.5) and false
            // for uC 9 (edge exactly at 10).
            if (_viewUv == null) return false;
            (double minUmin, double minVmin, double maxUmax, double maxVmax) vu = _viewUv.Value;
            return uC - _meiaU < vu.minUmin || uC + _meiaU > vu.maxUmax
                || vC - _meiaV < vu.minVmin || vC + _meiaV > vu.maxVmax;
        }
        /// <summary>
        /// Entries are placed in list order. Each placed tag is appended to tagsPosicionadas, so
        /// later entries avoid earlier ones and the order changes the result.
        /// </summary>
        void PosicionarIndividual(List<Detalhamento.ElementEntry> entries,
            List<(double U, double V, Detalhamento.ElementEntry entry)> tagsPosicionadas)
        {
            foreach (var entry in entries)
            {
                // posMin holds the piece's U and posMax its V.
                double posMin = entry.UEl;
                double posMax = entry.VEl;
                var myIds = new HashSet<long> { ElementIdCompat.ValorId(entry.El.Id) };

                // Candidatos: 4 lados da peça, afastados pelo offset + meia tag
                double candLeftU   = posMin - _offset  - _meiaU;
                // Each side candidate puts the tag's near edge _offset away from the piece centre.
                // Example: UEl 10, _offset 0.5, _meiaU 1 gives left 8.5 and right 11.5.
                double candRightU  = posMin + _offset  + _meiaU;
                double candUpV     = posMax + _offset  + _meiaV;
                double candDownV   = posMax - _offset  - _meiaV;

                // Começa no lado ESQUERDO da peça (default inicial)
                double melhorU = candLeftU;
                double melhorV = posMax;  // centro vertical da peça
                // MaxValue makes sure the first scored candidate is always recorded.
                int melhorConflitos = int.MaxValue;
                bool achou = false;

                // Round t slides every side by t × _passo. Example: _passo 0.2 at t = 3 puts the
                // left candidate at VEl − 0.6. Because ties need a strictly lower count, the order
                // E, D, C, B is the preference among equal scores.
                for (int t = 0; t < MAX_TENTATIVAS && !achou; t++)
                {
                    double desloc = t * _passo;
                    // E/D descem em V; C/B andam para a direita em U
                    for (int ladoIdx = 0; ladoIdx < 4; ladoIdx++)
                    {
                        double cU, cV;
                        switch (ladoIdx)
                        {
                            case 0: cU = candLeftU;       cV = posMax - desloc; break; // E
                            case 1: cU = candRightU;      cV = posMax - desloc; break; // D
                            case 2: cU = posMin + desloc; cV = candUpV;         break; // C
                            default:cU = posMin + desloc; cV = candDownV;       break; // B
                        }
                        int conf = ContarConflitosComTags(cU, cV, tagsPosicionadas, myIds);
                        if (conf == 0)
                        {
                            // The first zero-conflict candidate wins at once: break ends the side
                            // loop and achou ends the rounds.
                            melhorU = cU; melhorV = cV; melhorConflitos = 0; achou = true; break;
                        }
                        if (conf < melhorConflitos)
                        {
                            melhorConflitos = conf;
                            melhorU = cU;
                            melhorV = cV;
                        }
                    }
                }

                // Sem posição livre nos lados: busca radial em 8 direções, afastando a cada anel.
                if (!achou)
                {
                    // Ring radius starts at _offset plus the larger half-size and grows by 15 mm
                    // of paper per ring, over 6 rings. Angles go 0°, 45°, … 315° from the right,
                    // counterclockwise in UV. Example: 0.5 + 1 with a 0.6 step gives radius 2.1 on
                    // ring 1 and 5.1 on ring 6.
                    double fup2 = _offset + Math.Max(_meiaU, _meiaV);
                    double step2 = MmP(15.0);
                    for (int k = 1; k <= 6 && !achou; k++)
                    {
                        double up2 = fup2 + k * step2;
                        for (int a = 0; a < 8; a++)
                        {
                            double ang = a * Math.PI * 0.25;
                            double cU = entry.UEl + up2 * Math.Cos(ang);
                            double cV = entry.VEl + up2 * Math.Sin(ang);
                            int conf = ContarConflitosComTags(cU, cV, tagsPosicionadas, myIds);
                            if (conf == 0)
                            {
                                melhorU = cU; melhorV = cV; melhorConflitos = 0; achou = true; break;
                            }
                            // Não-zero menor fica como melhor até agora
                            if (conf < melhorConflitos)
                            {
                                // melhorConflitos carries over from the side search, so a ring
                                // point replaces the side result only when it has strictly fewer
                                // conflicts.
                                melhorConflitos = conf; melhorU = cU; melhorV = cV;
                            }
                        }
                    }
                }

                // Clamp total da tag dentro da janela em UV: válido em qualquer ângulo da vista.
                ClampUv(melhorU, melhorV, out double tagU2, out double tagV2);
                // The stored conflict count is the one measured before clamping.
                melhorU = tagU2; melhorV = tagV2;

                // Determina em qual lado a tag ficou relativo à peça (esq/dir/cima/baixo)
                double dEsq   = Math.Abs(melhorU - candLeftU)  + Math.Abs(melhorV - posMax);
                double dDir   = Math.Abs(melhorU - candRightU) + Math.Abs(melhorV - posMax);
                double dAcima = Math.Abs(melhorU - entry.UEl) + Math.Abs(melhorV - candUpV);
                double dAbaixo= Math.Abs(melhorU - entry.UEl) + Math.Abs(melhorV - candDownV);
                double minD = Math.Min(Math.Min(dEsq, dDir), Math.Min(dAcima, dAbaixo));
                string lado;
                // Sides are checked against the minimum with LEADER_SEG_MIN_FT tolerance in the
                // order ESQ, DIR, ACIMA. An earlier side wins when it is within tolerance of a
                // slightly smaller later one, and ABAIXO is the fallback.
                if (Math.Abs(minD - dEsq) < LEADER_SEG_MIN_FT) lado = "ESQ";
                else if (Math.Abs(minD - dDir) < LEADER_SEG_MIN_FT) lado = "DIR";
                else if (Math.Abs(minD - dAcima) < LEADER_SEG_MIN_FT) lado = "ACIMA";
                else lado = "ABAIXO";

                // OrganizarGrupos later reads UTag/VTag and this list entry, so both must be
                // written here.
                entry.UTag = melhorU;
                entry.VTag = melhorV;
                entry.Conflitos = melhorConflitos;
                entry.Lado = lado;
                tagsPosicionadas.Add((melhorU, melhorV, entry));
            }
        }

        void OrganizarGrupos(List<Detalhamento.ElementEntry> entries,
            List<(double U, double V, Detalhamento.ElementEntry entry)> tagsPosicionadas)
        {
            // Agrupa peças próximas em UV (U e V, não só V)
            // — Vista isométrica/perspectiva tem eixos UV, não X/Y
            double tolGrupo = MmParaPes(TOL_GRUPO_MM);
            // TOL_GRUPO_MM goes through MmParaPes, not MmP, so the grouping tolerance is a fixed
            // model distance that does not follow the view scale.
            var grupos = new List<List<Detalhamento.ElementEntry>>();

            // Grouping is greedy and done in one pass. An entry joins the first group with any
            // member within tolerance on both U and V, and groups are never merged. Example with
            // tolerance 0.6: A(0,0) starts a group, B(1,0) starts another, and C(0.5,0) joins A's
            // group although it is also near B.
            foreach (var entry in entries)
            {
                bool encaixou = false;
                foreach (var grupo in grupos)
                {
                    foreach (var outra in grupo)
                    {
                        if (Math.Abs(entry.UEl - outra.UEl) < tolGrupo &&
                            Math.Abs(entry.VEl - outra.VEl) < tolGrupo)
                        {
                            grupo.Add(entry);
                            encaixou = true;
                            break;
                        }
                    }
                    if (encaixou) break;
                }
                if (!encaixou)
                    grupos.Add(new List<Detalhamento.ElementEntry> { entry });
            }

            // Múltiplos métodos por grupo: testa padrões de distribuição e escolhe o
            // de menor pontuação; em empate vence a menor prioridade.
            foreach (var grupo in grupos)
            {
                // Single-piece groups keep their individual placement.
                if (grupo.Count <= 1) continue;
                // Ordena por V decrescente: da peça mais ALTA para a mais baixa
                grupo.Sort((a, b) => b.VEl.CompareTo(a.VEl));

                // After sorting, index i in the group lines up with position i of every pattern.
                // ScorePosicoes and the apply loop both rely on this. The group's ids are ignored
                // in obstacle counts so its own pieces are not counted.
                var idsGrupo = new HashSet<long>(grupo.Select(e => ElementIdCompat.ValorId(e.El.Id)));
                // Column bases sit one offset plus half a tag outside the group's extreme pieces.
                // Example: U from 2 to 5, _offset 0.5, _meiaU 1 gives uEsqBase 0.5 and uDirBase
                // 6.5.
                double vTopo = grupo.Max(e => e.VEl);
                double uEsqBase = grupo.Min(e => e.UEl) - _offset - _meiaU;
                double uDirBase = grupo.Max(e => e.UEl) + _offset + _meiaU;

                // The scope object carries the sorted group, this instance and the bases into each
                // pattern method. The apply loop reads one position per member, by index.
                var esc = new EscopoBases { escopoGrupo = new EscopoGrupo { grupo = grupo, escopoOrganizar = new EscopoOrganizar { dono = this } }, uEsqBase = uEsqBase, uDirBase = uDirBase, vTopo = vTopo };
                // Each method has a display name, a generator and a priority, where lower priority
                // wins ties.
                var metodos = new List<(string nome, Func<List<(double U, double V)>> f, int prio)>();
                // _metodosAtivos switches pattern families on by key. The Individual entry is
                // added regardless.
                if (_metodosAtivos.Contains("Split"))
                    metodos.Add(("Split Posicional",  esc.DuasColunas,         0));
                if (_metodosAtivos.Contains("Cascata"))
                {
                    metodos.Add(("Cascata ESQ",     esc.EscadaEsq,         1));
                    metodos.Add(("Cascata DIR",     esc.EscadaDir,         1));
                }
                if (_metodosAtivos.Contains("Coluna"))
                {
                    metodos.Add(("Coluna ESQ",      esc.ColunaEsq,          2));
                    metodos.Add(("Coluna DIR",      esc.ColunaDir,          2));
                }
                if (_metodosAtivos.Contains("Linha"))
                    metodos.Add(("Linha",             esc.Linha,    3));
                if (_metodosAtivos.Contains("Escalonado"))
                {
                    metodos.Add(("Escalonado ESQ",  esc.ZigueZagueEsq,      4));
                    metodos.Add(("Escalonado DIR",  esc.ZigueZagueDir,      4));
                }
                // Individual: SEMPRE calculado como fallback.
                // Tie-break por prioridade: menor = mais elegante = ganha empate.
                // Individual recebe prio alta (99) para perder tie vs Coluna/Linha/etc.
                metodos.Add(("Individual",      () => grupo.Select(e => (e.UTag, e.VTag)).ToList(),       99));

                // MaxValue makes the first method always win initially; later ones replace it on a
                // lower score, or on an equal score with lower priority.
                int melhorConf = int.MaxValue;
                List<(double U, double V)> melhorPos = null;
                int melhorPrio = 99;
                string melhorNome = "Individual";

                foreach (var (nome, fn, prio) in metodos)
                {
                    var posicoes = fn();
                    // Candidates are clamped to the view window before scoring, so the score and
                    // any applied position refer to in-window points.
                    posicoes = posicoes.Select(p => ClampUvTuple(p.U, p.V)).ToList();
                    int conf = ScorePosicoes(posicoes, idsGrupo, tagsPosicionadas, grupo);
                    // Example: Coluna and Linha both scoring 4 gives Coluna, because priority 2 is
                    // below 3.
                    if (conf < melhorConf || (conf == melhorConf && prio < melhorPrio))
                    {
                        melhorConf = conf;
                        melhorPos = posicoes;
                        melhorPrio = prio;
                        melhorNome = nome;
                    }
                }

                // A pattern must score at least 2 below the current individual positions. Example:
                // individual 10 and pattern 9 reverts to Individual, while pattern 8 is applied.
                if (melhorPos != null && melhorNome != "Individual")
                {
                    // Comparação com as posições individuais atuais: o método especializado
                    // só é aplicado se vencer por mais de 1 ponto.
                    var posIndividual = grupo.Select(e => ClampUvTuple(e.UTag, e.VTag)).ToList();
                    int confIndividual = ScorePosicoes(posIndividual, idsGrupo, tagsPosicionadas, grupo);

                    if (melhorConf >= confIndividual - 1) melhorNome = "Individual";
                }

                if (melhorPos != null && melhorNome != "Individual")
                {
                    // Each member's tag is updated, and its entry in tagsPosicionadas is replaced
                    // by element id. Groups are handled in creation order, so later groups are
                    // scored against the moved tags.
                    for (int i = 0; i < grupo.Count; i++)
                    {
                        double bestU = melhorPos[i].U, bestV = melhorPos[i].V;
                        grupo[i].UTag = bestU;
                        grupo[i].VTag = bestV;
                        for (int j = 0; j < tagsPosicionadas.Count; j++)
                        {
                            if (ElementIdCompat.ValorId(tagsPosicionadas[j].entry.El.Id) == ElementIdCompat.ValorId(grupo[i].El.Id))
                            { tagsPosicionadas[j] = (bestU, bestV, grupo[i]); break; }
                        }
                    }
                }
            }
        }

        // Pontua um candidato de posições para um grupo (menor = melhor).
        // Componentes: conflitos com obstáculos e proximidade de tags externas,
        // colisões pairwise dentro do candidato, desvio vertical da peça e
        // afastamento horizontal além do offset default.
        int ScorePosicoes(List<(double U, double V)> posicoes, HashSet<long> idsGrupo,
            List<(double U, double V, Detalhamento.ElementEntry entry)> tagsPosicionadas,
            List<Detalhamento.ElementEntry> grupo = null)
        {
            // The group's own tags are excluded so a candidate is not penalised against the
            // positions it would replace.
            var tagsOutras = tagsPosicionadas
                .Where(x => !idsGrupo.Contains(ElementIdCompat.ValorId(x.entry.El.Id))).ToList();
            int score = 0;

            // (a) conflitos com obstáculos + sobreposição/proximidade com tags externas
            for (int i = 0; i < posicoes.Count; i++)
            {
                double u1 = posicoes[i].U, v1 = posicoes[i].V;
                // Each obstacle hit costs 3, with the group's own elements ignored.
                score += 3 * ContarConflitos(u1, v1, idsGrupo);
                foreach (var (u2, v2, _) in tagsOutras)
                {
                    double dU = Math.Abs(u1 - u2), dV = Math.Abs(v1 - v2);
                    // Boxes overlap when the centres are closer than a full tag size on both axes,
                    // which costs 3; being only within an extra _espaco costs 1. Example with
                    // _meiaU 1 and _espaco 0.5, checking only U: dU 1.5 costs 3 and dU 2.3 costs
                    // 1.
                    if (dU < 2 * _meiaU && dV < 2 * _meiaV) score += 3;
                    else if (dU < 2 * _meiaU + _espaco && dV < 2 * _meiaV + _espaco) score += 1;
                }
            }
            // colisões pairwise entre tags do próprio candidato
            for (int i = 0; i < posicoes.Count; i++)
                for (int j = i + 1; j < posicoes.Count; j++)
                    if (Math.Abs(posicoes[i].U - posicoes[j].U) < 2 * _meiaU
                     && Math.Abs(posicoes[i].V - posicoes[j].V) < 2 * _meiaV)
                        score += 5;

            // (b) penalidade por desvio vertical em relação à peça
            if (grupo != null)
            {
                // Position i is compared with grupo[i], so both must be in the same order.
                // Example: _vStep 0.4 and dV 0.9 gives floor(2.25) = 2, costing 10.
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    double dV = Math.Abs(posicoes[i].V - grupo[i].VEl);
                    // 5 por espaçamento vertical de tag afastado da altura da peça.
                    score += 5 * (int)Math.Floor(dV / _vStep);
                }
            }

            // (c) penalidade por afastamento horizontal: cada largura de tag além do
            // offset default custa 2.
            if (grupo != null)
            {
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    // The default distance is the side-candidate distance _offset + _meiaU; only
                    // the excess counts, in whole tag widths. Example: 0.5 + 1 with _tagLarg 2 and
                    // dU 5.8 gives excess 4.3, floor 2, costing 4.
                    double dU = Math.Abs(posicoes[i].U - grupo[i].UEl);
                    double defaultD = _offset + _meiaU;
                    double excesso = Math.Max(0, dU - defaultD);
                    score += 2 * (int)Math.Floor(excesso / _tagLarg);
                }
            }

            // The integer total is used both to pick the best pattern and to compare it with the
            // individual positions; lower is better.
            return score;
        }
    }
}
