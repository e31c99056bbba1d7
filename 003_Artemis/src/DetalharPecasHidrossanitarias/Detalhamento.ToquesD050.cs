/*
 * For each target piece, finds touch points on its drawn silhouette next to each pipe connector,
 * in view u/v coordinates, and logs one line per connector. CalcularToquesPorConectorPeca resets
 * the run counters and builds a 3D box for each owner in the connector cache. It then looks up
 * each connector's neighbour through VizinhoDoConectorD050, trying network references first, then
 * a virtual cone match, then the nearest geometry. It projects the neighbour's J point and passes
 * the surviving connectors, with the piece silhouette, to ToquesD050Nucleo. The core keeps one T
 * point per connector plus band points, orders them by level, drops near-duplicates and applies
 * the ceiling. The owner boxes, the per-category visibility sets and the category cache live for
 * one run and must exist before any neighbour lookup.
 */
using CLeitura = Artemis.BackEnd.Detalhamento.CfgLeitura;
using ElementIdCompat = Autodesk.Revit.DB.ElementIdCompat;
using LigacoesDaPeca = Artemis.BackEnd.Detalhamento.LigacoesDaPeca;
using RelogioMotor = Artemis.BackEnd.Detalhamento.RelogioMotor;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        // Nucleo dos toques: para cada conector, o ponto T da silhueta no menor
        // anel (anelFt) em volta de J que fica a afastFt do desenho do vizinho
        // (sem ele, o ponto mais perto de J, marcado como costura), mais ate 4
        // pontos da faixa em volta de T. Depois ordena por nivel (T antes),
        // descarta os duplicados a menos de dedupFt e corta no teto.
        internal static List<ToqueD050> ToquesD050Nucleo(IList<(double, double, XYZ)> silh, IList<ConnVizIn> conns,
            double rtFt, double afastFt, double faixaFt, double dedupFt, double anelFt, int teto,
            SaidaConnD050[] porConn, out int tetoExcedente)
        {
            // Set first so that the early returns below report zero trimmed touches.
            tetoExcedente = 0;
            var brutos = new List<ToqueD050>();
            // An empty silhouette or a null connector list yields an empty list, and porConn is
            // left untouched.
            if (silh == null || silh.Count == 0 || conns == null) return brutos;
            // The negated test also catches NaN, so the ring division below never runs with a
            // zero, negative or NaN ring width.
            if (!(anelFt > 0)) anelFt = LEADER_SEG_MIN_FT;
            for (int ci = 0; ci < conns.Count; ci++)
            {
                ConnVizIn cv = conns[ci];
                // When porConn is missing or too short, writes go to a throwaway object and the
                // loop needs no branches; otherwise the slot is filled on demand, so the caller
                // reads results by the same index.
                SaidaConnD050 saida = (porConn == null || ci >= porConn.Length)
                    ? new SaidaConnD050()
                    : (porConn[ci] ?? (porConn[ci] = new SaidaConnD050()));
                if (cv == null) { saida.semDesenho = true; continue; }
                // iPerto is the nearest silhouette point within rtFt whatever its clearance; iT is
                // the best candidate that also clears the neighbour's drawing.
                int iT = -1, iPerto = -1, anelT = int.MaxValue;
                double dT = double.MaxValue, dPerto = double.MaxValue;
                for (int si = 0; si < silh.Count; si++)
                {
                    double du = silh[si].Item1 - cv.uJ, dv = silh[si].Item2 - cv.vJ;
                    double d = Math.Sqrt(du * du + dv * dv);
                    if (d > rtFt) continue;
                    // The nearest point is recorded before the clearance test, so it stays
                    // available as the fallback when every point is too close to the neighbour.
                    if (d < dPerto) { dPerto = d; iPerto = si; }
                    if (DistAoDesenhoDoVizinho(cv, silh[si].Item1, silh[si].Item2) < afastFt) continue;
                    // Ring index of the point. For example, with anelFt = 0.01 and d = 0.025,
                    // d/anelFt gives 2.5 before LEADER_SEG_MIN_FT is subtracted and the result is
                    // rounded up; lower rings sit closer to J.
                    int anel = (int)Math.Ceiling(d / anelFt - LEADER_SEG_MIN_FT);
                    // The lowest ring wins and distance breaks ties inside a ring; with strict
                    // comparisons, an exact tie keeps the earlier silhouette index.
                    if (anel < anelT || (anel == anelT && d < dT)) { anelT = anel; dT = d; iT = si; }
                }
                // No silhouette point lies within rtFt of J, so this connector gets no touches.
                if (iPerto < 0) { saida.semDesenho = true; continue; }
                // Every nearby point is too close to the neighbour's drawing: fall back to the
                // nearest point, mark it as a seam, and recompute its ring from dPerto.
                if (iT < 0)
                {
                    iT = iPerto;
                    saida.costura = true;
                    anelT = (int)Math.Ceiling(dPerto / anelFt - LEADER_SEG_MIN_FT);
                }
                saida.temT = true;
                saida.uT = silh[iT].Item1;
                saida.vT = silh[iT].Item2;
                saida.anel = anelT;
                // In the seam case this clearance can be below afastFt, and the log shows it.
                saida.afastFt = DistAoDesenhoDoVizinho(cv, saida.uT, saida.vT);
                brutos.Add(new ToqueD050 { u = saida.uT, v = saida.vT, p = silh[iT].Item3, nivel = cv.nivel,
                    connIdx = cv.connIdx, vizId = cv.vizId, via = cv.via, ehT = true });
                var faixa = new List<(double, int)>();
                // A band width of zero or less disables the band points, and only T is emitted.
                if (faixaFt > 0)
                {
                    for (int si = 0; si < silh.Count; si++)
                    {
                        if (si == iT) continue;
                        double du = silh[si].Item1 - saida.uT, dv = silh[si].Item2 - saida.vT;
                        double d = Math.Sqrt(du * du + dv * dv);
                        if (d > faixaFt) continue;
                        // Band points must clear the neighbour's drawing by the same afastFt as T.
                        if (DistAoDesenhoDoVizinho(cv, silh[si].Item1, silh[si].Item2) < afastFt) continue;
                        faixa.Add((d, si));
                    }
                    // Sorts by distance to T with the index as tiebreak, so the same input always
                    // picks the same four points.
                    faixa.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
                }
                for (int k = 0; k < faixa.Count && k < 4; k++)
                {
                    var w = silh[faixa[k].Item2];
                    brutos.Add(new ToqueD050 { u = w.Item1, v = w.Item2, p = w.Item3, nivel = cv.nivel,
                        connIdx = cv.connIdx, vizId = cv.vizId, via = cv.via, ehT = false });
                    saida.faixa++;
                }
            }
            // Indices are sorted instead of the touches so that the final index comparison gives
            // List.Sort, which is not stable, a stable order.
            var ordem = new List<int>(brutos.Count);
            for (int x = 0; x < brutos.Count; x++) ordem.Add(x);
            ordem.Sort((a, b) =>
            {
                int c = brutos[a].nivel.CompareTo(brutos[b].nivel);
                if (c != 0) return c;
                // The operands are reversed so that within one level the T touches come before the
                // band touches.
                c = (brutos[b].ehT ? 1 : 0).CompareTo(brutos[a].ehT ? 1 : 0);
                if (c != 0) return c;
                return a.CompareTo(b);
            });
            // Greedy dedup in sorted order: a touch is dropped when it lies within dedupFt of any
            // touch already kept. Lower levels and T points therefore win their spots. Each touch
            // is checked against all kept ones.
            var unicos = new List<ToqueD050>();
            foreach (int idx in ordem)
            {
                ToqueD050 t = brutos[idx];
                bool dup = false;
                for (int j = 0; j < unicos.Count && !dup; j++)
                {
                    double du = unicos[j].u - t.u, dv = unicos[j].v - t.v;
                    // Compares squared distances to avoid a square root; with dedupFt at zero
                    // nothing is dropped, because a squared distance is never below zero.
                    if (du * du + dv * dv < dedupFt * dedupFt) dup = true;
                }
                if (!dup) unicos.Add(t);
            }
            // The ceiling is applied after dedup and removes the tail, which holds the highest
            // levels and the band points, and the caller receives the removed count.
            if (unicos.Count > teto)
            {
                tetoExcedente = unicos.Count - teto;
                unicos.RemoveRange(teto, unicos.Count - teto);
            }
            return unicos;
        }

        // ----- melhoria2-d050: toques por conector vizinho da peca -----
        // Escreve os toques de cada ponta em alvo.ToquesD050 (coord. u/v do plano
        // da vista) e registra no log o resultado de cada conector.
        private void CalcularToquesPorConectorPeca(List<AlvoEntry> entries)
        {
            // Counters are reset on every call, so the logged totals cover only this run.
            _d050F6 = _d050F1b = _d050F1 = _d050F0 = _d050ComToques = _d050Pecas = 0;
            _d050TetoExcedente = _d050Costura = _d050JForaCaixa = _d050OcultoImediato = _d050Link = 0;
            _d050DivergeClassif = _d050ComparadosClassif = 0;
            _d050PontasDuplicadas = 0; _d050ForaCatOculto = _d050ForaCatVisivel = 0;
            _d050ReservaUnivPecas = _d050ReservaUnivRotas = 0;
            _d050ReservaLequePecas = _d050ReservaLequeRotas = 0;
            // Both caches depend on the current view, so they are rebuilt per run.
            _idsVisiveisPorCatD050.Clear(); _d050CruzouAssimMesmo.Clear();
            var cronD050 = RelogioMotor.StartNew();
            // A null list returns after the reset but before _d050Rodou is set and before _d050Ms
            // is written.
            if (entries == null) return;
            GarantirCaixaDeCortePeca();
            // Cutting by the box is only allowed when both box fields are present.
            bool podeCortarD050 = _sbPeca != null && _sbInvPeca != null;
            Dictionary<long, int> catCache = new Dictionary<long, int>();

            // melhoria2-d050 / Poda-sensitiva Passo 2: caixa 3D por dono do cache.
            // Agrupa os pontos dos conectores por ElementId dono e guarda o bbox
            // axis-aligned 3D desses pontos. VizinhoDoConectorD050 descarta um dono
            // sem GetElement quando a distancia do ponto consulta a caixa dele ja
            // passa da tolerancia ou da distancia do melhor ate o momento.
            Dictionary<long, List<XYZ>> origensPorDono = new Dictionary<long, List<XYZ>>();
            // Groups the cached connector origins (Item1) by owner id (Item4); the same lists
            // later supply the nearest connector origin of a physical neighbour.
            foreach (var tConn in _connCacheEx)
            {
                List<XYZ> lst;
                if (!origensPorDono.TryGetValue(tConn.Item4, out lst))
                {
                    lst = new List<XYZ>(4); origensPorDono[tConn.Item4] = lst;
                }
                lst.Add(tConn.Item1);
            }
            _caixaDonoD050 = new Dictionary<long, double[]>();
            foreach (var kv in origensPorDono)
            {
                // Minimum slots start at MaxValue and maximum slots at MinValue, so the first
                // point sets both bounds; the layout is min X,Y,Z and then max X,Y,Z.
                double[] cx3 = new double[6] {
                    double.MaxValue, double.MaxValue, double.MaxValue,
                    double.MinValue, double.MinValue, double.MinValue };
                foreach (var pt in kv.Value)
                {
                    if (pt.X < cx3[0]) cx3[0] = pt.X;
                    if (pt.Y < cx3[1]) cx3[1] = pt.Y;
                    if (pt.Z < cx3[2]) cx3[2] = pt.Z;
                    if (pt.X > cx3[3]) cx3[3] = pt.X;
                    if (pt.Y > cx3[4]) cx3[4] = pt.Y;
                    if (pt.Z > cx3[5]) cx3[5] = pt.Z;
                }
                _caixaDonoD050[kv.Key] = cx3;
            }

            // Set only after the owner boxes exist, which VizinhoDoConectorD050 relies on.
            _d050Rodou = true;
            foreach (AlvoEntry alvo in entries)
            {
                if (alvo == null) continue;
                // Cleared first so a piece that fails or ends with no touches keeps nothing from
                // an earlier run.
                alvo.ToquesD050 = null;
                _d050Pecas++;
                long nid = 0;
                // nid stays 0 when the id cannot be read; it is still used as the host id in the
                // owner comparisons below.
                try { nid = alvo.ElId; } catch { }
                try
                {
                    FamilyInstance fi = alvo.el as FamilyInstance;
                    // Anything that is not a family instance with an MEP model is counted as F0
                    // and gets no touches.
                    if (fi == null || fi.MEPModel == null) { _d050F0++; continue; }
                    int dupLigacao;
                    List<Connector> conns = LigacoesDaPeca.ConectoresDeTubo(_doc, fi, out dupLigacao);
                    _d050PontasDuplicadas += dupLigacao;
                    if (conns.Count == 0) { _d050F0++; continue; }
                    HashSet<long> famIds = LigacoesDaPeca.IdsDaFamilia(_doc, fi);
                    List<ConectorClassificado> classif = null;
                    // Classification is optional; if it fails, classif stays null and the
                    // comparison counters are skipped for this piece.
                    try { classif = ConectoresClassificadosDaPeca(fi, nid); } catch { }
                    var silhConn = new List<ConnVizIn>();
                    var falhas = new List<string>();
                    var idxs = new List<int>();
                    int connCount = conns.Count;
                    for (int ci = 0; ci < connCount; ci++)
                    {
                        Connector cIn = conns[ci];
                        string owner = "host"; string pType = "?";
                        string fonte = "nenhum"; string via = "-";
                        // Each connector produces exactly one entry in falhas, either a final log
                        // line or a '#' placeholder filled in later.
                        string vered = "naoClassificado";
                        double alvoFt = -1;
                        XYZ org = null;
                        try { org = cIn.Origin; } catch { }
                        try
                        {
                            // An owner whose id differs from the piece's id is logged as nested,
                            // and its connector is not matched against the classification.
                            long ownerId = ElementIdCompat.ValorId(cIn.Owner.Id);
                            if (ownerId != nid) owner = "aninhado:" + ownerId.ToString();
                        }
                        catch { }
                        try { pType = cIn.PipeSystemType.ToString(); } catch { }
                        if (org == null)
                        { falhas.Add(LinhaPontaConn(nid, ci, connCount, owner, pType, "ilegivel", "-", -1, false, null, alvo, "naoClassificado")); continue; }
                        bool? confere = null;
                        // A classified connector is matched by origin within M2Ft(1.0). confere
                        // records whether the classifier saw a visible or virtual-visible
                        // neighbour.
                        if (classif != null && owner == "host")
                            foreach (ConectorClassificado cc in classif)
                                if (cc.origem != null && cc.origem.DistanceTo(org) < M2Ft(1.0))
                                { vered = cc.veredito.ToString().ToUpperInvariant(); confere = cc.vizinhoVisivel || cc.virtualVisivel; break; }
                        bool ocultoViz, cruzouLink;
                        string motDiv;
                        VizinhoD050 vz = VizinhoDoConectorD050(cIn, org, famIds, catCache, origensPorDono, out ocultoViz, out cruzouLink, out motDiv);
                        if (cruzouLink) _d050Link++;
                        // A hidden network neighbour is logged as "oculto", or as
                        // "foraCat:<category>/<state>" when its category lies outside the physical
                        // set, and the suffix decides which counter grows.
                        if (ocultoViz)
                        {
                            _d050OcultoImediato++;
                            fonte = "oculto";
                            if (motDiv != null)
                            {
                                fonte = "foraCat:" + motDiv;
                                if (motDiv.EndsWith("/visivel", StringComparison.Ordinal)) _d050ForaCatVisivel++; else _d050ForaCatOculto++;
                            }
                        }
                        if (confere != null)
                        {
                            _d050ComparadosClassif++;
                            // A divergence is counted when the classifier and this lookup disagree
                            // on whether a neighbour exists.
                            if (confere.Value != (vz != null)) _d050DivergeClassif++;
                        }
                        if (vz == null)
                        { falhas.Add(LinhaPontaConn(nid, ci, connCount, owner, pType, fonte, "-", -1, false, null, alvo, vered)); continue; }
                        // Via codes: 1 is the network reference, 2 is the virtual cone, and
                        // anything else is the geometry search (3).
                        via = vz.via == 1 ? "rede" : vz.via == 2 ? "virtual" : "geom";
                        string sLin = vz.id.ToString() + "/" + NomeCategoriaD050(vz.el);
                        XYZ J;
                        double[] ivz, jVizV;
                        double jVizMeia;
                        // If no J point can be derived from the neighbour, the connector is logged
                        // with the neighbour's id and category and is skipped.
                        if (!JDoVizinhoD050(vz, org, out J, out ivz, out jVizV, out jVizMeia))
                        { falhas.Add(LinhaPontaConn(nid, ci, connCount, owner, pType, sLin, via, -1, false, null, alvo, vered)); continue; }
                        // alvoFt holds Ft2Mm of the distance from the connector origin to J, and
                        // the log prints it with one decimal.
                        alvoFt = Ft2Mm(org.DistanceTo(J));
                        double uJ, vJ;
                        // J must pass the piece's filters with tolerance 1e-06; this also yields
                        // its u/v, and a failure counts as J outside the box.
                        if (MotivoForaDasPeneirasPeca(J, podeCortarD050, 1e-06, out uJ, out vJ) != 0)
                        { _d050JForaCaixa++; falhas.Add(LinhaPontaConn(nid, ci, connCount, owner, pType, sLin, via, alvoFt, true, null, alvo, vered)); continue; }
                        var uvOrg = UvDePt(org);
                        // nivel maps network to 0, geometry to 1 and virtual to 2, so the core
                        // prefers network touches, then geometry, then virtual when it dedups and
                        // trims.
                        silhConn.Add(new ConnVizIn { uConn = uvOrg.Item1, vConn = uvOrg.Item2,
                            uJ = uJ, vJ = vJ, vizU = ivz, vizV = jVizV, meiaLarg = jVizMeia, J = J,
                            nivel = vz.via == 1 ? 0 : vz.via == 3 ? 1 : 2, connIdx = ci,
                            vizId = vz.id, via = vz.via });
                        idxs.Add(ci);
                        // A placeholder in the form
                        // "#k|ci|owner|type|neighbour|via|alvoFt|verdict" is stored, because the T
                        // result in porConn[k] only exists after the core runs.
                        falhas.Add(null);
                        falhas[falhas.Count - 1] = "#" + (silhConn.Count - 1).ToString() + "|" + ci.ToString()
                            + "|" + owner + "|" + pType + "|" + sLin + "|" + via + "|" + alvoFt.ToString("F1")
                            + "|" + vered;
                    }
                    List<ToqueD050> toquesBrutos = null;
                    // Sized to silhConn so that index k in the placeholder addresses both arrays.
                    SaidaConnD050[] porConn = new SaidaConnD050[silhConn.Count];
                    SilhuetaPeca silhPeca = SilhuetaDaPeca(alvo);
                    int excd = 0;
                    bool silhOk = silhPeca != null && silhPeca.Ok && silhPeca.Pontos != null && silhPeca.Pontos.Count > 0;
                    // Connectors with a neighbour but no usable silhouette count as F6.
                    if (silhConn.Count > 0 && !silhOk) _d050F6++;
                    if (silhConn.Count > 0 && silhOk)
                    {
                        // Ring width and dedup distance are both MmP(1).
                        toquesBrutos = ToquesD050Nucleo(silhPeca.Pontos, silhConn,
                            M2Ft(ALVO_CONECTOR_RAIO_MM_PECA), MmP(PONTA_CONN_AFAST_MM_PECA),
                            MmP(PONTA_CONN_FAIXA_MM_PECA), MmP(1), MmP(1), PONTA_CONN_TETO_PECA,
                            porConn, out excd);
                        _d050TetoExcedente += excd;
                        // For network neighbours, every touch of that connector is shifted by the
                        // same offset so that T lands on J. For example, T at (1.00, 2.00) and J
                        // at (1.10, 2.00) give cu = 0.10, and a band touch at (1.02, 2.01) moves
                        // to (1.12, 2.01).
                        if (toquesBrutos != null && PONTA_NO_VIZINHO_PECA)
                            foreach (var sc in silhConn)
                            {
                                if (sc.via == 1 && sc.J != null)
                                {
                                    ToqueD050 tT = null;
                                    foreach (ToqueD050 q in toquesBrutos)
                                        if (q.connIdx == sc.connIdx && q.ehT) { tT = q; break; }
                                    // No shift happens when this connector's T was dropped by
                                    // dedup or by the ceiling.
                                    if (tT != null)
                                    {
                                        double cu = sc.uJ - tT.u, cv = sc.vJ - tT.v;
                                        foreach (ToqueD050 q in toquesBrutos)
                                            if (q.connIdx == sc.connIdx)
                                            {
                                                q.u += cu; q.v += cv;
                                                if (q.ehT) q.p = sc.J;
                                                else if (q.p != null && tT.p != null) q.p = sc.J + (q.p - tT.p);
                                            }
                                        _d460Movidos++;
                                    }
                                }
                            }
                    }
                    bool semDesenho = false;
                    // Replays the lines in connector order: plain lines are logged as they are,
                    // and placeholders are expanded with the core's result for that connector.
                    foreach (var f in falhas)
                        if (f == null) continue;
                        else if (!f.StartsWith("#")) NegLogPeca(f);
                        else
                        {
                            string[] pf = f.Substring(1).Split('|');
                            int k = int.Parse(pf[0]);
                            SaidaConnD050 s = k < porConn.Length ? porConn[k] : null; var cData = silhConn[k];
                            if (s != null && s.costura) _d050Costura++;
                            // Any connector that reached the core without getting a T marks the
                            // piece as lacking a drawing.
                            if (s == null || !s.temT) semDesenho = true;
                            NegLogPeca(LinhaPontaConnComT(nid, int.Parse(pf[1]), connCount,
                                pf[2], pf[3], pf[4], pf[5], pf[6], pf[7],
                                cData, s, alvo));
                        }
                    // Pieces with touches count as ComToques; otherwise F1b when the silhouette
                    // existed but some connector had no T, and F1 for every other case.
                    if (toquesBrutos != null && toquesBrutos.Count > 0)
                    { alvo.ToquesD050 = toquesBrutos; _d050ComToques++; }
                    else if (silhConn.Count > 0 && silhOk && semDesenho) _d050F1b++;
                    else _d050F1++;
                }
                catch (Exception ex)
                { alvo.ToquesD050 = null; _d050F0++; NegLogPeca(string.Format("  [PONTA-CONN] vista=" + VistaIdLogPeca() + " peca={0} F0 (excecao {1}: {2}) - comportamento de hoje", nid, ex.GetType().Name, ex.Message)); }
            }
            cronD050.Stop();
            // Elapsed time covers the box build and all pieces.
            _d050Ms = cronD050.ElapsedMilliseconds;

        }

        // VizinhoDoConector: vizinho de uma ponta da peca, ou null.
        // 1) Rede (AllRefs, ponta End fora da familia da peca): visivel -> ele;
        //    so ocultos -> null com oculto=true (e foraCat da 1a categoria fora).
        // 2) Virtual: conector livre do cache a frente da ponta, dentro do cone
        //    e do raio configurados; o mais proximo.
        // 3) Geometria: flex ou conexao/acessorio mais proximo dentro da tolerancia.
        private VizinhoD050 VizinhoDoConectorD050(Connector c, XYZ o, HashSet<long> famIds, Dictionary<long, int> catCache, Dictionary<long, List<XYZ>> origensPorDono, out bool oculto, out bool link, out string foraCat)
        {
            oculto = false; link = false; foraCat = null;
            // Becomes true as soon as any End reference outside the piece's family exists, so
            // reaching the end of the loop means all such references were hidden.
            bool topoOculto = false;
            try
            {
                ConnectorSet sWalk = null;
                try { sWalk = c.AllRefs; } catch { }
                if (sWalk != null)
                    foreach (Connector r in sWalk)
                    {
                        Element dono = null;
                        try { dono = r.Owner; } catch { }
                        // System elements are skipped, so only element owners count as neighbours.
                        if (dono == null || (dono is MEPSystem)) continue;
                        long idD; try { idD = ElementIdCompat.ValorId(dono.Id); } catch { continue; }
                        if (famIds.Contains(idD)) continue; // mesma familia da peca
                        // Only End-type references count; an unreadable type is skipped as well.
                        try { if (r.ConnectorType != ConnectorType.End) continue; } catch { continue; }
                        topoOculto = true;
                        if (_idsFisicosVisiveis.Contains(idD) || _idsFlexVisiveis.Contains(idD))
                        {
                            XYZ o2 = null; double raio = 0;
                            try { o2 = r.Origin; } catch { }
                            // The radius is taken only for round profiles; any other shape leaves
                            // it at 0.
                            try { if (r.Shape == ConnectorProfileType.Round) raio = r.Radius; } catch { }
                            return new VizinhoD050 { id = idD, el = dono, via = 1, origemViz = o2, raioConnViz = raio };
                        }
                        // Only the first hidden reference's category is reported.
                        if (foraCat == null) foraCat = ForaDasCategoriasD050(dono);
                    }
            }
            catch { }
            // A hidden network neighbour stops the search here; the virtual and geometry searches
            // are not tried.
            if (topoOculto) { oculto = true; return null; }
            bool conectado = false; try { conectado = c.IsConnected; } catch { }
            // link is set only when the connector reports a connection but no qualifying network
            // reference was found.
            if (conectado) link = true;
            // VIRTUAL: cone imaginado na ponta livre.
            double virtRaioMax = M2Ft(CONN_VIRTUAL_RAIO_MM_PECA);
            // A configured radius of zero or less turns the virtual search off.
            if (virtRaioMax > 0)
            {
                XYZ eixo0 = null;
                try { eixo0 = c.CoordinateSystem?.BasisZ; } catch { }
                if (eixo0 != null)
                {
                    double bestD = double.MaxValue; int bi = -1;
                    for (int i = 0; i < _connCacheEx.Count; i++)
                    {
                        var cc = _connCacheEx[i];
                        if (famIds.Contains(cc.Item4)) continue;
                        // Cache entries flagged in Item3 or without a direction (Item2) cannot be
                        // virtual partners.
                        if (cc.Item3 || cc.Item2 == null) continue;
                        double dx = cc.Item1.X - o.X, dy = cc.Item1.Y - o.Y;
                        double dz = cc.Item1.Z - o.Z;
                        double d2 = dx*dx + dy*dy + dz*dz;
                        // Skips candidates beyond the radius and candidates at the exact same
                        // point, which would make the later division by zero distance.
                        if (d2 > virtRaioMax*virtRaioMax || d2 <= 0) continue;
                        // The candidate's direction must point back toward this connector: their
                        // dot product must be at most -CONN_VIRTUAL_COS_PECA.
                        if (eixo0.X*cc.Item2.X+eixo0.Y*cc.Item2.Y+eixo0.Z*cc.Item2.Z > -CONN_VIRTUAL_COS_PECA) continue;
                        double dist = Math.Sqrt(d2);
                        // The candidate must lie inside the cone along this connector's axis: the
                        // cosine between the axis and the offset is at least
                        // CONN_VIRTUAL_COS_PECA.
                        if ((dx*eixo0.X+dy*eixo0.Y+dz*eixo0.Z) / dist < CONN_VIRTUAL_COS_PECA) continue;
                        if (d2 >= bestD) continue;
                        bestD = d2; bi = i;
                    }
                    if (bi >= 0)
                    {
                        var cc = _connCacheEx[bi];
                        Element eV = null;
                        // If the element cannot be fetched, the search falls through to the
                        // geometry step.
                        try { eV = _doc.GetElement(ElementIdCompat.DeId(cc.Item4)); } catch { }
                        if (eV != null)
                            return new VizinhoD050 {
                                id = cc.Item4, el = eV, via = 2, origemViz = cc.Item1 };
                    }
                }
            }
            // OCULTO POR GEOMETRIA: o mais proximo dentro da tolerancia.
            double tol = M2Ft(ALVO_CONECTOR_TOL_MM_PECA);
            VizinhoD050 best = null; double bestDist = double.MaxValue;
            // Poda por caixas: cada dono do _connCacheEx e visto uma vez; a caixa
            // dele descarta sem GetElement quem ja esta longe demais.
            var visto = new HashSet<long>();
            // Box pruning is on by default and can be turned off with the peca_vizinho_poda_caixa
            // setting.
            bool usaCaixaD050 = _caixaDonoD050 != null
                && CLeitura.LerBoolCfg("peca_vizinho_poda_caixa", true);
            for (int ai = 0; ai < _connCacheEx.Count; ai++)
            {
                long idC = _connCacheEx[ai].Item4;
                if (famIds.Contains(idC)) continue;
                // Each owner is examined once even when it has several cached connectors.
                if (!visto.Add(idC)) continue;
                double[] cxD;
                if (usaCaixaD050 && _caixaDonoD050.TryGetValue(idC, out cxD))
                {
                    // Per-axis gap from the point to the box, which is zero inside it. For
                    // example, a box spanning X 0..1 and o.X = 1.3 give dxC = 0.3. The distance is
                    // never larger than the distance to any of the owner's points, so a pruned
                    // owner could not have beaten tol or bestDist.
                    double dxC = Math.Max(0, Math.Max(cxD[0] - o.X, o.X - cxD[3]));
                    double dyC = Math.Max(0, Math.Max(cxD[1] - o.Y, o.Y - cxD[4]));
                    double dzC = Math.Max(0, Math.Max(cxD[2] - o.Z, o.Z - cxD[5]));
                    double dCaixaC = Math.Sqrt(dxC*dxC + dyC*dyC + dzC*dzC);
                    if (dCaixaC >= tol || dCaixaC >= bestDist) continue;
                }
                // The category comes from the shared cache; 0 means unreadable, and such owners
                // fail the test below.
                int catPV = CategoriaD050(idC, catCache);
                bool ehFlexCat = (catPV == -2008044);
                bool ehFisCat = (catPV == -2008049) || (catPV == -2008055);
                // Only the three category values tested here are considered.
                if (!ehFlexCat && !ehFisCat) continue;
                Element el = null;
                try { el = _doc.GetElement(ElementIdCompat.DeId(idC)); } catch { }
                if (el == null) continue;
                XYZ bestPt = null;
                double dist;
                // Owners treated as flex are measured to their curve; the others to their nearest
                // cached connector origin.
                if (ehFlexCat) { dist = DistAteCurvaD050(el, o); }
                else
                {
                    dist = double.MaxValue;
                    List<XYZ> pontos;
                    if (origensPorDono.TryGetValue(idC, out pontos))
                        foreach (var p in pontos)
                        {
                            double dd = p.DistanceTo(o);
                            if (dd < dist) { dist = dd; bestPt = p; }
                        }
                }
                // A strict comparison means that on equal distances the first owner found is kept.
                if (dist < tol && dist < bestDist)
                {
                    bestDist = dist;
                    best = new VizinhoD050 { id = idC, el = el, via = 3, origemViz = bestPt };
                }
            }
            // A second pass over the visible flex ids, which need not be in the connector cache.
            // Any winner here carries no origemViz, and an equal distance does not replace the
            // current best.
            foreach (long idF in _idsFlexVisiveis)
            {
                if (famIds.Contains(idF)) continue;
                Element el = null;
                try { el = _doc.GetElement(ElementIdCompat.DeId(idF)); } catch { }
                if (el == null) continue;
                double dist = DistAteCurvaD050(el, o);
                if (dist < tol && dist < bestDist)
                {
                    bestDist = dist;
                    best = new VizinhoD050 { id = idF, el = el, via = 3 };
                }
            }
            return best;
        }

        /// <summary>
        /// Returns the owner's category name with "/visivel" or "/oculto", or null when the
        /// category is in CATS_FISICO, is missing, or reading it throws.
        /// </summary>
        private string ForaDasCategoriasD050(Element dono)
        {
            try
            {
                if (dono == null || dono.Category == null) return null;
                long cid = ElementIdCompat.ValorId(dono.Category.Id);
                // The physical category set is built on first use and then reused.
                if (_catsFisicoD050 == null)
                {
                    HashSet<long> hs = new HashSet<long>();
                    foreach (BuiltInCategory bc in CATS_FISICO) hs.Add((long)bc);
                    _catsFisicoD050 = hs;
                }
                if (_catsFisicoD050.Contains(cid)) return null;
                HashSet<long> vis;
                // The visible ids of a category are collected once per run from the view; an
                // element counts as visible when CacheDaVista.Bb returns a box for it.
                if (!_idsVisiveisPorCatD050.TryGetValue(cid, out vis))
                {
                    vis = new HashSet<long>();
                    try
                    {
                        foreach (Element e in new FilteredElementCollector(_doc, _view.Id)
                            .OfCategoryId(dono.Category.Id).WhereElementIsNotElementType().ToElements())
                        {
                            try { if (Artemis.BackEnd.Detalhamento.CacheDaVista.Bb(e, _view) != null) vis.Add(ElementIdCompat.ValorId(e.Id)); } catch { }
                        }
                    }
                    catch { }
                    _idsVisiveisPorCatD050[cid] = vis;
                }
                string nCat = "?";
                try { nCat = dono.Category.Name ?? "?"; } catch { }
                // The log uses '|' as its field separator and the caller checks the "/visivel"
                // suffix, so pipes and spaces must not appear in the name.
                nCat = nCat.Replace(' ', '_').Replace('|', '/');
                return nCat + (vis.Contains(ElementIdCompat.ValorId(dono.Id)) ? "/visivel" : "/oculto");
            }
            catch { return null; }
        }
        // categoria do vizinho (ValorId) com cache por ElementId (os mesmos
        // vizinhos repetem entre conectores; GetElement e caro)
        private int CategoriaD050(long id, Dictionary<long, int> cache)
        {
            int v;
            if (cache.TryGetValue(id, out v)) return v;
            // 0 is also cached for missing elements and categories, so failed lookups are not
            // repeated.
            v = 0;
            try
            {
                Element e = _doc.GetElement(ElementIdCompat.DeId(id));
                if (e != null && e.Category != null) v = (int)ElementIdCompat.ValorId(e.Category.Id);
            }
            catch { }
            cache[id] = v;
            return v;
        }

        // nome curto da categoria p/ o log (flex, tubo, conexao, acessorio, peca)
        private static string NomeCategoriaD050(Element el)
        {
            try
            {
                // Type checks come first; a missing category throws and yields "?".
                if (el is FlexPipe) return "flex";
                if (el is Pipe) return "tubo";
                long cid = ElementIdCompat.ValorId(el.Category.Id);
                if (cid == -2008049L) return "conexao";
                if (cid == -2008055L) return "acessorio";
                if (cid == -2001160L) return "peca";
                return "outro";
            }
            catch { return "?"; }
        }

        // Pontos do eixo de um tubo/flex: extremos da Location.Curve (reta) ou
        // a tesselagem dela; sem Location.Curve, os Points do flex. Devolve
        // tambem a curva de localizacao quando existir.
        private static List<XYZ> PontosDaCurvaD050(Element el, out Curve curva)
        {
            curva = null;
            List<XYZ> fora = new List<XYZ>();
            // Location.Curve: extremos da reta ou tesselagem.
            try
            {
                LocationCurve lc = el.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    curva = lc.Curve;
                    // A straight line contributes only its two endpoints; any other curve is
                    // tessellated.
                    if (curva is Line)
                    {
                        fora.Add(curva.GetEndPoint(0));
                        fora.Add(curva.GetEndPoint(1));
                    }
                    else
                    {
                        foreach (XYZ px in curva.Tessellate()) fora.Add(px);
                    }
                    // When a location curve exists, FlexPipe.Points is never read.
                    return fora;
                }
            }
            catch { }
            // FlexPipe.Points quando nao ha Location.Curve.
            try
            {
                // Reached only when there is no location curve or reading it threw; curva then
                // stays null unless it was assigned before the failure.
                FlexPipe fp = el as FlexPipe;
                if (fp != null && fp.Points != null)
                {
                    foreach (XYZ px in fp.Points) fora.Add(px);
                }
            }
            catch { }
            return fora;
        }
    }
}
