/*
 * Rebuilds one view's stored tag portrait from the IndependentTag elements actually in the view,
 * then optionally improves tag placement in the Revit document. Reposicionar reads the tags and
 * matches them to the portrait: first by element Id, then by host and distance. Unmatched portrait
 * entries are dropped, and tags the user moved become fixed shapes. The remaining alternatives are
 * negotiated in timed rounds against the fixed shapes. Moves are applied only inside a
 * TransactionGroup that is rolled back if Revit reverts or the caller cancels. The result is
 * written back through RetratoDaVista.Trocar and Registrar, and every exit reports through a
 * ResultadoRecalculoVista instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Autodesk.Revit.DB;

/*
 * RECALCULO DA VISTA - fecha uma vista armazenada, insulada do lote inteiro.
 * Esta vista mudou depois da colocacao (mais linhas, tags movidas ou apagadas), entao o
 * retrato dela ficou velho. Aqui a leitura vira a verdade das tags que sobraram, e o
 * retrato da vista se recompoe em cima delas:
 *
 *   1. leitura das IndependentTag da vista (FilteredElementCollector);
 *   2. retrato x leitura, nesta vista: casa por Id, depois por host e distancia;
 *   3. negociacao (NegociacaoNoPlano.NegociarNucleo), em rodadas com prazo;
 *   4a. so conferir - nao move NADA, grava o retrato como ele esta (a aceitacao do
 *       usuario quando a leitura confere);
 *   4. aplicacao com RollBack, em grupo proprio: um recalculo ruim volta inteiro
 *      na hora, sem sujar as outras vistas.
 * O que o usuario moveu vira fixa; o que ele apagou morre no retrato. Nada
 * fora desta vista e tocado.
 */
namespace Artemis.BackEnd.Detalhamento
{
    public static class RecalculoDaVista
    {
        /// <summary>
        /// Swallows any logging failure so a log problem can never interrupt a recalculation.
        /// </summary>
        static void Log(string s)
        {
            try { BatchLog.Log("  [REVISAO-RECALC] " + s); }
            catch { }
        }
        /// <summary>Retrato do lote para esta vista.</summary>
        public static bool TemRetrato(Document doc, long viewId)
        {
            // A view counts as having a portrait only when both a portrait is stored under the
            // document key and the batch review result for the view says it has one; any exception
            // answers false.
            try
            {
                if (doc == null) return false;
                if (RetratoDaVista.Obter(RevisaoDoLote.ChaveDoDocumento(doc), viewId) == null) return false;
                var res = RevisaoDoLote.Obter(viewId);
                return res != null && res.TemRetrato;
            }
            catch { return false; }
        }
        // ================================================================
        // RECALCULAR
        // ================================================================
        /// <summary>
        /// Reposiciona as tags da vista, na prova, a partir da leitura.
        /// cancelado: consultado entre as etapas e a cada rodada da negociacao. soConferir:
        /// nao move NADA - so reconhece o retrato como esta (caminho "conferir", a aceitacao
        /// do usuario: nao e verificacao silenciosa, escreve o retrato).
        /// Nunca lanca.
        /// </summary>
        public static ResultadoRecalculoVista Reposicionar(Document doc, View vista, Func<bool> cancelado, bool soConferir = false)
        {
            // The path starts as "conferir" or "reposicionar" and is replaced by "sem-retrato" on
            // early exits; Ok stays false until a path completes.
            var res = new ResultadoRecalculoVista { Caminho = soConferir ? "conferir" : "reposicionar" };
            var sw = Stopwatch.StartNew();
            long viewId = -1;
            // A null callback is replaced by one that never cancels, so the later cancel checks
            // need no null tests.
            if (cancelado == null) cancelado = () => false;
            try
            {
                if (doc == null || vista == null) { res.Caminho = "sem-retrato"; res.Motivo = "vista nao informada"; return res; }
                viewId = vista.Id.ValorId();
                if (!TemRetrato(doc, viewId)) { res.Caminho = "sem-retrato"; res.Motivo = "sem retrato do lote para esta vista"; return res; }

                var velho = RetratoDaVista.Obter(RevisaoDoLote.ChaveDoDocumento(doc), viewId);
                int escala = 0;
                try { escala = vista.Scale; } catch { }
                // Every distance below is derived from the scale, so a changed scale sends the
                // view to "sem-retrato" rather than comparing mismatched sizes.
                if (escala != velho.Escala)
                {
                    res.Caminho = "sem-retrato";
                    res.Motivo = "a escala mudou (" + velho.Escala + " -> " + escala + ")";
                    return res;
                }
                XYZ R = vista.RightDirection, U = vista.UpDirection;
                // A dot product below 0.9999 means a direction turned by more than about 0.8
                // degrees; the check is skipped when the portrait stored no directions.
                if (velho.R != null && velho.U != null
                    && (Dot(R, velho.R) < 0.9999 || Dot(U, velho.U) < 0.9999))
                { res.Caminho = "sem-retrato"; res.Motivo = "a orientacao da vista mudou"; return res; }

                // Returns with Ok false and the original path when the caller already holds a
                // transaction, because the apply step opens its own TransactionGroup.
                if (doc.IsModifiable) { res.Motivo = "ha uma transacao aberta"; return res; }

                // Revit lengths are in feet and a foot is 304.8 mm, so um is one paper millimetre
                // in model feet; at scale 100 it is 100 / 304.8, about 0.328 ft.
                double um = escala / 304.8;
                var swL = Stopwatch.StartNew();
                // --- Leitura: TODAS as IndependentTag DA VISTA ---
                var porHost = new Dictionary<long, List<Real>>();
                var porId = new Dictionary<long, Real>();
                var reais = new List<Real>();
                foreach (Element e in new FilteredElementCollector(doc, vista.Id)
                    .OfClass(typeof(IndependentTag)))
                {
                    var t = e as IndependentTag;
                    // Skips tags owned by any other view, so only this view's own annotations are
                    // read.
                    if (t == null || t.OwnerViewId != vista.Id) continue;
                    // A tag whose head position cannot be read is left out of the reading
                    // entirely.
                    XYZ p; try { p = t.TagHeadPosition; } catch { continue; }
                    // U and V are the head projected onto the view's right and up directions,
                    // which are the same axes the portrait shapes use; Host stays -1 when nothing
                    // is tagged.
                    var x = new Real { T = t, Id = t.Id.ValorId(), U = p.DotProduct(R), V = p.DotProduct(U), Host = -1 };
                    // Only the first tagged local element becomes the host key; tags with none are
                    // grouped together under -1.
                    try { foreach (ElementId h in t.GetTaggedLocalElementIds()) { x.Host = h.ValorId(); break; } }
                    catch { }
                    reais.Add(x); porId[x.Id] = x;
                    List<Real> g;
                    if (!porHost.TryGetValue(x.Host, out g)) porHost[x.Host] = g = new List<Real>();
                    g.Add(x);
                }
                long msLeitura = swL.ElapsedMilliseconds;
                // The reading is the slowest Revit call before negotiation, so cancellation is
                // checked right after it, before anything is changed.
                if (cancelado()) return Cancelar(res, sw, viewId, "na leitura");

                // --- Retrato x leitura: casa por Id, depois por host e distancia ---
                var novo = Copiar(velho);
                // Both thresholds are read in paper millimetres, clamped to at least 5 mm and 0.5
                // mm, and converted to feet; at scale 100 the default 40 mm radius is about 13.1
                // ft.
                double raio = Math.Max(5, CfgLeitura.LerDoubleCfg("dv_revisao_raio_movida_mm", 40)) * um;
                double tolMovida = Math.Max(0.5, CfgLeitura.LerDoubleCfg("dv_revisao_tol_movida_mm", 2)) * um;
                var casados = new Dictionary<RetratoDaVista.TagRet, Real>();
                var deslocadas = new HashSet<RetratoDaVista.TagRet>();
                // First pass: an exact TagId match wins, and Usada keeps each read tag bound to at
                // most one portrait entry.
                foreach (var tr in novo.Tags)
                    if (tr.TagId > 0)
                    {
                        Real x;
                        if (porId.TryGetValue(tr.TagId, out x) && !x.Usada)
                        {
                            x.Usada = true; casados[tr] = x; AjustarAtual(tr, x, um);
                        }
                    }
                var pares = new List<KeyValuePair<double, KeyValuePair<RetratoDaVista.TagRet, Real>>>();
                // Second pass: for entries still unmatched, candidates are unused tags on the same
                // host within one half-size of the shape plus 3 paper mm of any stored shape.
                foreach (var tr in novo.Tags)
                {
                    if (casados.ContainsKey(tr)) continue;
                    List<Real> local;
                    if (!porHost.TryGetValue(tr.Alvo, out local)) continue;
                    FormaTag f = tr.Atual;
                    if (f == null) continue;
                    double dmax = Math.Max(f.MeiaLen, f.MeiaAlt) + 3 * um;
                    foreach (Real x in local)
                    {
                        if (x.Usada) continue;
                        double d = DistFormas(tr, x.U, x.V);
                        if (d <= dmax) pares.Add(new KeyValuePair<double, KeyValuePair<RetratoDaVista.TagRet, Real>>(
                            d, new KeyValuePair<RetratoDaVista.TagRet, Real>(tr, x)));
                    }
                }
                // Sorting candidate pairs by distance makes the greedy assignment below give each
                // tag to its closest entry first.
                pares.Sort(delegate(KeyValuePair<double, KeyValuePair<RetratoDaVista.TagRet, Real>> a,
                    KeyValuePair<double, KeyValuePair<RetratoDaVista.TagRet, Real>> b) { return a.Key.CompareTo(b.Key); });
                foreach (var pr in pares)
                {
                    var tr = pr.Value.Key; var x = pr.Value.Value;
                    if (casados.ContainsKey(tr) || x.Usada) continue;
                    x.Usada = true; casados[tr] = x; AjustarAtual(tr, x, um);
                }
                // Third pass: an entry still unmatched takes the nearest unused tag on its host,
                // measured from its current shape, if it lies within raio; these count as moved by
                // the user.
                foreach (var tr in novo.Tags)
                {
                    if (casados.ContainsKey(tr)) continue;
                    List<Real> local;
                    if (!porHost.TryGetValue(tr.Alvo, out local)) continue;
                    FormaTag f = tr.Atual;
                    if (f == null) continue;
                    Real melhor = null; double db = double.MaxValue;
                    foreach (Real x in local)
                    {
                        if (x.Usada) continue;
                        double dd = x.U - f.U, dv = x.V - f.V;
                        double d = Math.Sqrt(dd * dd + dv * dv);
                        if (d < db) { db = d; melhor = x; }
                    }
                    if (melhor != null && db <= raio)
                    {
                        melhor.Usada = true; casados[tr] = melhor; deslocadas.Add(tr);
                    }
                }
                // Entries that found no tag were deleted by the user, so they are dropped from the
                // new portrait.
                var morreram = new List<RetratoDaVista.TagRet>();
                foreach (var tr in novo.Tags) if (!casados.ContainsKey(tr)) morreram.Add(tr);
                foreach (var tr in morreram) novo.Tags.Remove(tr);
                // Stores the matched element Id so the next recalculation can match in the first
                // pass.
                foreach (var kv in casados) kv.Key.TagId = kv.Value.Id;
                int soLeitura = 0;
                // Read tags left unused belong to no portrait entry and are counted as foreign.
                foreach (var x in reais) if (!x.Usada) soLeitura++;

                // dif holds each tag's offset from its portrait shape; offsets are also grouped by
                // tag kind, excluding tags flagged as moved, to find a shift common to many tags.
                var dif = new Dictionary<RetratoDaVista.TagRet, double[]>();
                var grupos = new Dictionary<string, List<double[]>>(StringComparer.Ordinal);
                foreach (var tr in novo.Tags)
                {
                    // casados holds every remaining entry because unmatched ones were removed
                    // above.
                    FormaTag f = tr.Atual; Real x = casados[tr];
                    if (f == null) continue;
                    double[] d = { x.U - f.U, x.V - f.V };
                    dif[tr] = d;
                    if (deslocadas.Contains(tr)) continue;
                    string gkey = Grupo(tr, f);
                    List<double[]> ds;
                    if (!grupos.TryGetValue(gkey, out ds)) grupos[gkey] = ds = new List<double[]>();
                    ds.Add(d);
                }
                // Only groups of three or more get a typical shift, the per-axis median; smaller
                // groups use a zero shift.
                var tip = new Dictionary<string, double[]>(StringComparer.Ordinal);
                foreach (var kv in grupos)
                    if (kv.Value.Count >= 3)
                        tip[kv.Key] = new[] { Mediana(kv.Value, 0), Mediana(kv.Value, 1) };
                int fixadas = 0;
                foreach (var tr in novo.Tags)
                {
                    FormaTag f = tr.Atual;
                    if (f == null) continue;
                    double[] d = dif[tr];
                    double[] dt;
                    // When no typical shift exists the residual is the full offset, and the
                    // tolerance below is widened by 1.5 paper mm to allow for that.
                    if (!tip.TryGetValue(Grupo(tr, f), out dt)) dt = new double[2];
                    double rdu = d[0] - dt[0], rdv = d[1] - dt[1];
                    // Example: default 2 mm at scale 50 (um about 0.164 ft) gives 0.33 ft in a
                    // group and 3.5 paper mm, about 0.57 ft, outside one.
                    var tolG = tip.ContainsKey(Grupo(tr, f)) ? tolMovida : tolMovida + 1.5 * um;
                    // A tag moved by the user, or one whose residual exceeds the tolerance,
                    // becomes fixed where it now stands minus the common shift; clearing Alt
                    // removes it from negotiation.
                    if (deslocadas.Contains(tr) || Math.Sqrt(rdu * rdu + rdv * rdv) > tolG)
                    {
                        FormaTag r = f.Transladada(rdu, rdv);
                        tr.Fixa = r; tr.Alt = null; fixadas++;
                    }
                }
                // Quadro atual ANTES de explorar: se a vista ficou limpa so pela leitura, acabou.
                var conflitosAntes = RetratoDaVista.Conferir(novo, novo.Tags, null);
                res.ConflitosAntes = conflitosAntes.Count;
                // SO CONFERIR: o quadro com as tags no lugar onde o usuario deixou. Nada move,
                // nada desanda: grava o retrato como ele esta e vira verificada. As alternativas
                // do retrato continuam valendo - negociacoes futuras podem usa-las.
                if (soConferir)
                {
                    RetratoDaVista.Trocar(novo);
                    RetratoDaVista.Registrar(novo, conflitosAntes, novo.Tags.Count > 0);
                    res.Ok = true;
                    res.ConflitosDepois = conflitosAntes.Count;
                    res.Ms = sw.Elapsed.TotalMilliseconds;
                    res.Motivo = "conferida como esta";
                    Log(string.Format(CultureInfo.InvariantCulture,
                        "vista {0} '{1}': CONFERIDA COMO ESTA (aprovar) | {2} tag(s) reais ({3} casadas, {4} alheia(s)), retrato {5} -> {6} tag(s) ({7} apagada(s), {8} movida(s) pelo usuario) | {9} conflito(s) | leitura {10} ms, total {11:0} ms",
                        viewId, novo.Nome, reais.Count, casados.Count, soLeitura, velho.Tags.Count, novo.Tags.Count,
                        morreram.Count, fixadas, conflitosAntes.Count, msLeitura, res.Ms));
                    return res;
                }
                if (cancelado()) return Cancelar(res, sw, viewId, "antes de negociar");
                // Alternatives reachable within half a paper millimetre count as simple
                // translations of the current shape.
                double passo = 0.5 * um;
                bool geral = CfgLeitura.LerBoolCfg("dv_retoque_geral", true);
                var provedoresD = new List<NegociacaoNoPlano.Provedor>();
                var provD = new Dictionary<string, NegociacaoNoPlano.Provedor>(StringComparer.Ordinal);
                var negFormaRank = new Dictionary<NegociacaoNoPlano.Alternativas,
                    KeyValuePair<RetratoDaVista.TagRet, List<int>>>();
                var fixasD = new List<FormaTag>();
                foreach (var tr in novo.Tags)
                {
                    FormaTag f = tr.Atual;
                    // Tags with no alternatives only take part as fixed obstacles for the
                    // negotiation.
                    if (tr.Alt == null) { if (f != null) fixasD.Add(f); continue; }
                    // Index 0 of each negotiable list is always the current shape, and indices
                    // maps every local position back to the stored alternative index.
                    var alt = new NegociacaoNoPlano.Alternativas { Alvo = tr.Alvo, Atual = 0 };
                    var indices = new List<int> { tr.Alt.Atual };
                    // Stored ranks are used only when there is one per shape; otherwise the
                    // alternative index itself serves as rank.
                    bool ranqueado = tr.Alt.Rank.Count == tr.Alt.Formas.Count;
                    alt.Formas.Add(f);
                    alt.Rank.Add(ranqueado ? tr.Alt.Rank[tr.Alt.Atual] : tr.Alt.Atual);
                    for (int k = 0; k < tr.Alt.Formas.Count; k++)
                    {
                        FormaTag g = tr.Alt.Formas[k];
                        if (k == tr.Alt.Atual || g == null) continue;
                        // Other alternatives join only if they are a translation within passo or,
                        // with dv_retoque_geral on, a reshaping the engine accepts.
                        if (RetoqueNoPlano.Transladavel(f, g, passo)
                            || (geral && RetoqueNoPlano.Reformavel(tr.Motor, f, g)))
                        {
                            alt.Formas.Add(g);
                            alt.Rank.Add(ranqueado ? tr.Alt.Rank[k] : k);
                            indices.Add(k);
                        }
                    }
                    // Tags are grouped into one provider per engine, split again by the SoConflito
                    // flag.
                    string pk = tr.Motor + (tr.SoConflito ? "#so" : "");
                    NegociacaoNoPlano.Provedor pv;
                    if (!provD.TryGetValue(pk, out pv))
                    {
                        pv = new NegociacaoNoPlano.Provedor
                        {
                            Motor = tr.Motor, SoConflito = tr.SoConflito,
                            Aplicar = delegate(IList<int> idx) { /* vista-prova: so a Negociacao mexe */ }
                        };
                        provD[pk] = pv; provedoresD.Add(pv);
                    }
                    pv.Tags.Add(alt);
                    // Keeps the link from each negotiated list back to its portrait entry and
                    // index mapping for the apply step.
                    negFormaRank[alt] = new KeyValuePair<RetratoDaVista.TagRet, List<int>>(tr, indices);
                }
                // Unmatched foreign tags become fixed obstacles only when the portrait or the
                // setting asks for it, up to dv_revisao_recalc_max_alheias of them; a maximum of 0
                // adds none.
                if (velho.AlheiasComoFixas || CfgLeitura.LerBoolCfg("dv_revisao_recalc_tags_alheias", false))
                {
                    if (soLeitura > 0)
                    {
                        var swF = Stopwatch.StartNew();
                        int nF = 0, maxF = Math.Max(0, CfgLeitura.LerIntCfg("dv_revisao_recalc_max_alheias", 300));
                        foreach (var x in reais)
                        {
                            if (x.Usada || nF >= maxF) continue;
                            FormaTag f = FormaDaCaixa(x.T, vista, R, U);
                            if (f != null) { fixasD.Add(f); nF++; }
                        }
                        Log("vista " + viewId + ": " + nF + " tag(s) alheia(s) como fixas pela caixa em " + swF.ElapsedMilliseconds + " ms");
                    }
                }
                // The whole negotiation has a deadline of at least 500 ms, default 12000, and each
                // round gets at most the round limit (at least 300 ms, default 3000) or the time
                // left.
                long pzoMs = Math.Max(500, CfgLeitura.LerIntCfg("dv_revisao_recalc_ms", 12000));
                long rodadaMs = Math.Max(300, CfgLeitura.LerIntCfg("dv_revisao_recalc_rodada_ms", 3000));
                var swN = Stopwatch.StartNew();
                int rodadasN = 0;
                int aleatD = 0;
                string achouD = null;
                bool cancelouN = false;
                // Each round writes its best choices into the lists' Atual, so the next round
                // starts from them; the loop ends at the deadline, on cancel, or when a round
                // returns nothing.
                while (provedoresD.Count > 0 && swN.ElapsedMilliseconds < pzoMs)
                {
                    if (cancelado()) { cancelouN = true; break; }
                    long restC = pzoMs - swN.ElapsedMilliseconds;
                    List<KeyValuePair<NegociacaoNoPlano.Provedor, int[]>> melhorD;
                    int rd, rt; long msC, msQ;
                    achouD = NegociacaoNoPlano.NegociarNucleo(viewId, escala, provedoresD, fixasD,
                        Math.Min(rodadaMs, restC), cancelado, true, out melhorD, out rd, out rt, out msC, out msQ,
                        aleatD);
                    rodadasN++;
                    if (melhorD == null || melhorD.Count == 0) break;
                    foreach (var kv in melhorD)
                        for (int i = 0; i < kv.Value.Length && i < kv.Key.Tags.Count; i++)
                            if (kv.Key.Tags[i] != null) kv.Key.Tags[i].Atual = kv.Value[i];
                    // The extra argument changes each round so successive rounds do not repeat the
                    // same search.
                    aleatD += 7919;
                }
                long msNeg = swN.ElapsedMilliseconds;
                // A cancel during negotiation returns before any document change.
                if (cancelouN || cancelado()) return Cancelar(res, sw, viewId, "na negociacao (" + rodadasN + " rodada(s))");
                var movs = new List<RetoqueNoPlano.Mov>();
                var alteradas = new Dictionary<RetratoDaVista.TagRet, int>();
                foreach (var kvN in negFormaRank)
                {
                    NegociacaoNoPlano.Alternativas a = kvN.Key;
                    RetratoDaVista.TagRet tr = kvN.Value.Key;
                    List<int> indices = kvN.Value.Value;
                    // Atual 0 is the current shape, so only lists that picked another shape
                    // produce a move.
                    if (a.Atual <= 0 || a.Atual >= a.Formas.Count) continue;
                    movs.Add(new RetoqueNoPlano.Mov
                    {
                        Motor = tr.Motor, Alvo = tr.Alvo,
                        Cur = a.Formas[0], Nova = a.Formas[a.Atual]
                    });
                    alteradas[tr] = indices[a.Atual];
                }
                // Confere ANTES de gastar regeneracao: troca de alternativa so fica se nao
                // aumentar os conflitos. Do contrario, nada e escrito - a vista nao recebe nada
                // que tenha piorado ate aqui.
                var propostas = new Dictionary<RetratoDaVista.TagRet, FormaTag>();
                // The proposals are looked up through the index mapping, so they are the stored
                // alternatives the moves refer to.
                foreach (var kv in alteradas) propostas[kv.Key] = kv.Key.Alt.Formas[kv.Value];
                var conflitosDepois = movs.Count > 0 ? RetratoDaVista.Conferir(novo, novo.Tags, propostas) : conflitosAntes;
                string motivo = "nada a mover";
                // The moves are kept only if conflicts do not increase; an equal count is still
                // accepted.
                bool mexe = movs.Count > 0 && conflitosDepois.Count <= conflitosAntes.Count;
                if (movs.Count > 0 && !mexe)
                    motivo = "a negociacao nao reduziu os pares (" + conflitosAntes.Count + " -> "
                        + conflitosDepois.Count + "): fica como esta";
                long msRevit = 0;
                if (mexe)
                {
                    var swR = Stopwatch.StartNew();
                    // The group wraps every transaction AplicarRetoque opens, so a bad result can
                    // be undone as a whole and a good one merged by Assimilate.
                    using (var tg = new TransactionGroup(doc, "RaltaTix - Recalcular vista"))
                    {
                        tg.Start();
                        int aplicados; bool revertido;
                        string r = NegociacaoGlobal.AplicarRetoque(doc, viewId, escala, movs, out aplicados, out revertido);
                        // On revert or cancel the group is rolled back; a cancel with no revert
                        // returns at once, while a revert records Revit's message and continues to
                        // save the portrait.
                        if (revertido || cancelado())
                        {
                            tg.RollBack();
                            mexe = false;
                            if (!revertido) { msRevit = swR.ElapsedMilliseconds; return Cancelar(res, sw, viewId, "depois de mover (RollBack)"); }
                            motivo = "REVERTIDO pelo Revit (" + r + ")";
                        }
                        else { tg.Assimilate(); motivo = r; }
                    }
                    msRevit = swR.ElapsedMilliseconds;
                }
                // Stored alternatives advance to the chosen indices only after the document really
                // changed; otherwise the reported conflicts fall back to the earlier count.
                if (mexe)
                    foreach (var kv in alteradas) kv.Key.Alt.Atual = kv.Value;
                else
                    conflitosDepois = conflitosAntes;
                // --- Regrava o retrato com o estado atual real ---
                RetratoDaVista.Trocar(novo);
                // Counts again after the Atual changes, so the registered conflicts match the
                // saved portrait.
                var ficou = RetratoDaVista.Conferir(novo, novo.Tags, null);
                RetratoDaVista.Registrar(novo, ficou, novo.Tags.Count > 0);
                // Marking the view may fail without undoing the portrait already written.
                try { RevisaoDoLote.MarcarRecalculada(viewId); } catch { }
                res.Ok = true;
                res.ConflitosDepois = ficou.Count;
                res.Ms = sw.Elapsed.TotalMilliseconds;
                res.Motivo = motivo;
                Log(string.Format(CultureInfo.InvariantCulture,
                    "vista {0} '{1}' (retrato: " + velho.Fonte + "): {2} tag(s) reais ({3} casadas, {4} alheia(s)), retrato {5} -> {6} tag(s) ({7} apagada(s), {8} movida(s) pelo usuario = fixas) | conflitos {9} -> {10} | {11} movimento(s): {12} | leitura {13} ms, negociacao {14} ms em {15} rodada(s), Revit {16} ms, total {17:0} ms",
                    viewId, novo.Nome, reais.Count, casados.Count, soLeitura, velho.Tags.Count, novo.Tags.Count,
                    morreram.Count, fixadas, res.ConflitosAntes, res.ConflitosDepois, movs.Count, motivo,
                    msLeitura, msNeg, rodadasN, msRevit, res.Ms));
                if (achouD != null) Log("vista " + viewId + ": " + achouD);
            }
            catch (Exception ex)
            {
                // Any exception ends here with Ok false and its type and message in Motivo, which
                // keeps the method from throwing.
                res.Ok = false; res.Motivo = "erro: " + ex.GetType().Name + ": " + ex.Message;
                res.Ms = sw.Elapsed.TotalMilliseconds;
                Log("vista " + viewId + ": ERRO " + res.Motivo + " em " + res.Ms.ToString("0", CultureInfo.InvariantCulture) + " ms");
            }
            return res;
        }
        static ResultadoRecalculoVista Cancelar(ResultadoRecalculoVista res, Stopwatch sw, long viewId, string onde)
        {
            // Cancelado true with Ok false tells the caller that nothing was written.
            res.Ok = false; res.Cancelado = true; res.Motivo = "cancelado " + onde;
            res.Ms = sw.Elapsed.TotalMilliseconds;
            Log("vista " + viewId + ": CANCELADO " + onde + " em " + res.Ms.ToString("0", CultureInfo.InvariantCulture) + " ms (nada mudou)");
            return res;
        }
        // ================================================================
        /// <summary>Copia o retrato; as alternativas de cada tag vao para listas novas.</summary>
        static RetratoDaVista.Retrato Copiar(RetratoDaVista.Retrato o)
        {
            var n = new RetratoDaVista.Retrato
            {
                Doc = o.Doc, Vista = o.Vista, Escala = o.Escala, R = o.R, U = o.U, D = o.D,
                O = o.O, CalcMs = o.CalcMs, AreaVistaMm2 = o.AreaVistaMm2, Nome = o.Nome,
                Tipo = o.Tipo, Formas = o.Formas, FormasAntesDoCorte = o.FormasAntesDoCorte,
                Quando = o.Quando, Fonte = o.Fonte, AlheiasComoFixas = o.AlheiasComoFixas
            };
            foreach (var tr in o.Tags)
            {
                var c = new RetratoDaVista.TagRet
                {
                    Motor = tr.Motor, Alvo = tr.Alvo, SoConflito = tr.SoConflito,
                    Fixa = tr.Fixa, TagId = tr.TagId
                };
                if (tr.Alt != null)
                {
                    c.Alt = new NegociacaoNoPlano.Alternativas { Alvo = tr.Alt.Alvo, Atual = tr.Alt.Atual };
                    c.Alt.Formas.AddRange(tr.Alt.Formas);
                    c.Alt.Rank.AddRange(tr.Alt.Rank);
                }
                n.Tags.Add(c);
            }
            return n;
        }
        /// <summary>
        /// Returns the distance to the nearest shape the entry could occupy: its fixed shape when
        /// it has no alternatives, else the closest alternative; MaxValue when there are none.
        /// </summary>
        static double DistFormas(RetratoDaVista.TagRet tr, double u, double v)
        {
            double best = double.MaxValue;
            if (tr.Alt == null)
            {
                FormaTag f = tr.Fixa;
                if (f != null)
                {
                    double du = u - f.U, dv = v - f.V;
                    best = Math.Sqrt(du * du + dv * dv);
                }
                return best;
            }
            foreach (var f in tr.Alt.Formas)
            {
                if (f == null) continue;
                double du = u - f.U, dv = v - f.V;
                double d = Math.Sqrt(du * du + dv * dv);
                if (d < best) best = d;
            }
            return best;
        }
        /// <summary>A tag que o Revit mostra e o lugar dela de agora vencem o que o retrato
        /// diz sobre a atual: o usuario troca de alternativa movendo (MTag) e o retrato nao acompanha.</summary>
        static void AjustarAtual(RetratoDaVista.TagRet tr, Real x, double umMm)
        {
            if (tr.Alt == null) return;
            double dAtual = double.MaxValue;
            FormaTag atual = tr.Atual;
            if (atual != null)
            {
                double du = x.U - atual.U, dv = x.V - atual.V;
                dAtual = Math.Sqrt(du * du + dv * dv);
            }
            int best = -1; double dBest = dAtual;
            for (int i = 0; i < tr.Alt.Formas.Count; i++)
            {
                FormaTag f = tr.Alt.Formas[i];
                if (f == null) continue;
                double du = x.U - f.U, dv = x.V - f.V;
                double d = Math.Sqrt(du * du + dv * dv);
                // The 1e-9 margin keeps an equally distant shape from displacing the current one.
                if (d < dBest - 1e-9) { dBest = d; best = i; }
            }
            if (best >= 0 && best != tr.Alt.Atual && dAtual - dBest > umMm) tr.Alt.Atual = best;
        }
        /// <summary>
        /// The key joins the short engine name, half-length and half-height in millimetres to one
        /// decimal, and the cosine to three decimals; a half-length of 0.0164 ft reads as 5.
        /// </summary>
        static string Grupo(RetratoDaVista.TagRet tr, FormaTag f)
        {
            return RetratoDaVista.MotorCurto(tr.Motor) + "|"
                + Math.Round(f.MeiaLen * 304.8, 1).ToString(CultureInfo.InvariantCulture) + "x"
                + Math.Round(f.MeiaAlt * 304.8, 1).ToString(CultureInfo.InvariantCulture) + "|"
                + Math.Round(f.Cos, 3).ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Takes the median of one coordinate: [2,9,4] gives 4, [1,3,5,7] gives (3+5)/2 = 4, and an
        /// empty list gives 0.
        /// </summary>
        static double Mediana(List<double[]> l, int i)
        {
            var v = new List<double>(l.Count);
            foreach (var d in l) v.Add(d[i]);
            v.Sort();
            int n = v.Count;
            if (n == 0) return 0;
            return n % 2 == 0 ? (v[n / 2 - 1] + v[n / 2]) / 2 : v[n / 2];
        }
        /// <summary>
        /// Compares a live direction with one stored as three numbers.
        /// </summary>
        static double Dot(XYZ a, double[] b) { return a.X * b[0] + a.Y * b[1] + a.Z * b[2]; }
        /// <summary>Tag 'alheia solta' vira forma com a CAIXA dela. O centro das
        /// extremidades NAO vale aqui (ele nao foi o ponto de colocacao da tag).</summary>
        static FormaTag FormaDaCaixa(IndependentTag t, View v, XYZ R, XYZ U)
        {
            // Returns null when the tag has no box in the view or any step throws, so that tag is
            // simply not added.
            try
            {
                BoundingBoxXYZ bb = t.get_BoundingBox(v);
                if (bb == null) return null;
                double uMin = double.MaxValue, uMax = double.MinValue, vMin = double.MaxValue, vMax = double.MinValue;
                // Bits 0, 1 and 2 of i choose Min or Max for X, Y and Z, visiting all eight box
                // corners before projecting them onto the view axes.
                for (int i = 0; i < 8; i++)
                {
                    XYZ p = new XYZ((i & 1) == 0 ? bb.Min.X : bb.Max.X,
                        (i & 2) == 0 ? bb.Min.Y : bb.Max.Y, (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                    double u = p.DotProduct(R), vv = p.DotProduct(U);
                    if (u < uMin) uMin = u;
                    if (u > uMax) uMax = u;
                    if (vv < vMin) vMin = vv;
                    if (vv > vMax) vMax = vv;
                }
                // The centre and half-sizes come from the projected extents, so a box 10 by 4
                // paper units gives half-sizes 5 and 2.
                var f = new FormaTag { U = (uMin + uMax) / 2, V = (vMin + vMax) / 2, MeiaLen = (uMax - uMin) / 2, MeiaAlt = (vMax - vMin) / 2 };
                f.CalcularEnvolvente();
                return f;
            }
            catch { return null; }
        }
        /// <summary>
        /// One read tag: its element, Id, host, projected head position and whether a portrait
        /// entry already claimed it.
        /// </summary>
        private sealed class Real
        {
            public IndependentTag T;
            public long Id, Host;
            public double U, V;
            public bool Usada;
        }
    }
}
