/*
 * Resolves tag placements for connections whose candidate possibilities clash, draws debug
 * obstacle geometry, and formats negotiation log lines. The relaxation takes the most contested
 * tags out of a cluster and solves the rest again. It then places each removed tag alone against
 * everything already placed, and keeps the result only if total clash gravity does not rise.
 * Shared state is the frozen set (_fixosNego), which DefinirFixosNego installs before each
 * measurement or solve and clears after, plus a time-limit override and counters for the summary
 * log. Parallel tasks buffer log lines with markers that ResolverMarcasCongeladasNego later
 * expands against the current frozen set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.BackEnd.Detalhamento;

namespace DetalharConexoes;

public partial class Detalhamento : IExternalCommand
{
    /// <summary>
    /// Picks one possibility for c against the frozen tags only and writes its index to idxAtual.
    /// It returns 0 or 1 when a clash-free possibility exists, where 1 means the index changed. It
    /// returns -1 or -2 when none exists, so callers test the sign for "free". With an empty
    /// universe it returns -1 and leaves idxAtual untouched.
    /// </summary>
    private int ResolverSozinhaContraFixos(ConexaoPosicionada c, ref int idxAtual)
    {
        var uni = Universo(c);
        int melhor = -1, mFC = 0, mNT = 0, mLD = 0; double mLM = 0;
        for (int i = 0; i < uni.Count; i++)
        {
            var p = uni[i];
            // Only possibilities that clash with no frozen tag compete in the cost comparison.
            if (ChocaComFixoNego(p)) continue;
            int tFC = p.foraCrop, tNT = NotaComRegua(p), tLD = FaixaLeader(p.leaderMm); double tLM = p.distMm;
            // The first non-clashing candidate seeds the best. A later one replaces it only when
            // CmpCusto returns a negative result for its tuple against the best's, so ties keep
            // the earlier index.
            if (melhor < 0 || CmpCusto(0, tFC, tNT, tLD, tLD, tLM, 0, mFC, mNT, mLD, mLD, mLM) < 0)
            { melhor = i; mFC = tFC; mNT = tNT; mLD = tLD; mLM = tLM; }
        }
        bool livre = melhor >= 0;
        if (!livre)
        {
            // Fallback when every possibility clashes: choose the one with the smallest summed
            // gravity against all frozen tags. The inner sum stops once it reaches the current
            // minimum, since that candidate can no longer win, and ties keep the earlier index.
            // Example: sums 5, 3, 3 select index 1.
            int menor = int.MaxValue;
            for (int i = 0; i < uni.Count; i++)
            { int g = 0; for (int k = 0; k < _fixosNego.Count && g < menor; k++) g += NegoGravidade(uni[i], _fixosNego[k]); if (g < menor) { menor = g; melhor = i; } }
        }
        _nSozinhasContraFixo++;
        // antes is 1 only when a different index was chosen; it is folded into the sign-coded
        // return value.
        int antes = (melhor >= 0 && melhor != idxAtual) ? 1 : 0;
        NegLog($"  [NEGOCIA] sozinha contra congeladas (D-089): conexao {c.Id} | idx {idxAtual} -> {melhor} de {uni.Count} | {(livre ? "posicao LIVRE dos fixos" : "nenhuma livre dos fixos — a de menor gravidade")}");
        if (melhor >= 0) idxAtual = melhor;
        return livre ? antes : -1 - antes;
    }
    /// <summary>
    /// Gravidade TOTAL do arranjo sel: soma de NegoGravidade entre todos os pares do arranjo e de cada tag
    /// contra os fixos congelados (exceto ela própria). O relaxamento só aceita o arranjo-alvo se não piora essa soma.
    /// </summary>
    private int GravidadeTotalNego(List<PossibilidadeTag>[] U, int[] sel)
    {
        // Each unordered pair is counted once because k starts at i+1. The frozen-set term skips
        // an entry that is the very same object as p, so a tag present in both is not charged
        // against itself. With _fixosNego null only the pair sum counts.
        int n = U.Length, tot = 0;
        for (int i = 0; i < n; i++)
        {
            var p = U[i][sel[i]];
            for (int k = i + 1; k < n; k++) tot += NegoGravidade(p, U[k][sel[k]]);
            if (_fixosNego != null) for (int f = 0; f < _fixosNego.Count; f++) if (!ReferenceEquals(_fixosNego[f], p)) tot += NegoGravidade(p, _fixosNego[f]);
        }
        return tot;
    }
    /// <summary>
    /// Conflitos por tag do grupo: para cada conexão, soma os pares em choque com as outras do grupo
    /// (só as lim primeiras possibilidades de cada uma); testados recebe quantos pares foram testados.
    /// </summary>
    private long[] ContarConflitosPorTagNego(List<ConexaoPosicionada> cols, List<int> grupo, int lim,
                                             out long[] testados)
    {
        // Universes are fetched once per member so the nested pair loops index plain lists.
        int n = grupo.Count;
        var us = new List<PossibilidadeTag>[n];
        for (int i = 0; i < n; i++) us[i] = Universo(cols[grupo[i]]);
        var conf = new long[n]; testados = new long[n];
        for (int i = 0; i < n; i++)
        {
            // Only the first lim possibilities of each member are compared. Example: lim 10 with
            // universes of 25 and 4 entries tests 10 × 4 = 40 pairs, credited to both members'
            // testados.
            int ki = Math.Min(lim, us[i].Count);
            for (int j = i + 1; j < n; j++)
            {
                int kj = Math.Min(lim, us[j].Count);
                long bateram = 0;
                for (int a = 0; a < ki; a++)
                {
                    // Cancellation is polled every 64 outer iterations to keep the check cheap
                    // inside the quadratic loop.
                    if ((a & 63) == 0) CancelamentoRapido.AbortarSeCancelado();
                    var pa = us[i][a];
                    for (int b = 0; b < kj; b++) if (NegoChoque(pa, us[j][b])) bateram++;
                }
                // A clashing pair counts against both members, so conf ranks how contested each
                // tag is across the whole group.
                conf[i] += bateram; conf[j] += bateram;
                testados[i] += (long)ki * kj; testados[j] += (long)ki * kj;
            }
        }
        return conf;
    }
    /// <summary>
    /// Relaxamento do terminal (D-090): enquanto o cluster não acha arranjo LIVRE e há tempo, TIRA a tag mais
    /// contestada (maior nº de pares em choque) e resolve o RESTO de novo. As tags tiradas são recolocadas,
    /// uma a uma, SOZINHAS contra o resto e os fixos congelados, e aceitas mesmo com choque.
    /// O arranjo final (com reparo local, se ligado) só é ACEITO se não piora a gravidade TOTAL; senão volta
    /// o arranjo anterior. Devolve quantas conexões terminaram fora da posição original.
    /// </summary>
    private int RelaxarTerminalNego(List<ConexaoPosicionada> cols, List<int> comp, int[] idx, ref long paresTestados, Func<List<PossibilidadeTag>> fixosDeFora)
    {
        var sw = RelogioMotor.StartNew();
        int n = comp.Count;
        // Time budget in ms is NEGO_RELAX_MS when positive. Otherwise it is a cluster base plus
        // NEGO_MS_POR_TAG for each tag beyond four, capped by NEGO_MS_TETO_ABS; for example, n = 6
        // adds two per-tag increments.
        int teto = NEGO_RELAX_MS > 0 ? NEGO_RELAX_MS : Math.Min(NEGO_MS_TETO_ABS, NEGO_MS_CLUSTER + Math.Max(0, n - 4) * NEGO_MS_POR_TAG);
        // The starting arrangement is saved both as indices and as possibility objects, so it can
        // be restored and moved tags can be counted by reference at the end.
        var selAp = new int[n];
        for (int i = 0; i < n; i++) selAp[i] = idx[comp[i]];
        var usAp = new List<PossibilidadeTag>[n];
        for (int i = 0; i < n; i++) usAp[i] = Universo(cols[comp[i]]);
        var apBase = new PossibilidadeTag[n];
        for (int i = 0; i < n; i++) apBase[i] = usAp[i][selAp[i]];
        // Base da gravidade, medida COM os fixos: o relaxamento SÓ aceita o arranjo-alvo que não piore essa gravidade.
        DefinirFixosNego(fixosDeFora());
        // The final measurement installs fixosDeFora() the same way, so both gravities include the
        // outside frozen tags. Clearing right after keeps the removal loop's ranking free of them.
        int baseGrav = GravidadeTotalNego(usAp, selAp);
        DefinirFixosNego(null);
        var resto = new List<int>(comp); var tiradas = new List<int>();
        var tirouNome = new List<string>();
        bool sacou = false, teto2 = false;
        _nRelax++;
        // At least one tag may be removed even if NEGO_RELAX_MAX is zero or negative. The loop
        // also stops when fewer than two tags remain in the joint solve.
        while (resto.Count >= 2 && tiradas.Count < Math.Max(1, NEGO_RELAX_MAX))
        {
            if (sw.ElapsedMilliseconds >= teto) { teto2 = true; break; }
            // The rank uses at least 10 possibilities per tag. The most contested tag is removed,
            // the first one on ties, and the top five are kept for the detailed log.
            var conf = ContarConflitosPorTagNego(cols, resto, Math.Max(10, NEGO_RELAX_RANK_CONTAGEM), out var tst);
            int m = 0;
            for (int a = 1; a < resto.Count; a++) if (conf[a] > conf[m]) m = a;
            var tirarRank = Enumerable.Range(0, resto.Count).OrderByDescending(a => conf[a]).Select(a => $"{cols[resto[a]].Id}={conf[a]:N0}/{tst[a]:N0}").Take(5);
            tirouNome.Add($"tirada {tiradas.Count + 1}: conexao {cols[resto[m]].Id} ({conf[m]:N0} par(es) em choque) | ranking: {string.Join(" · ", tirarRank)}");
            tiradas.Add(resto[m]); resto.RemoveAt(m);
            // With fewer than two tags left nothing needs joint solving, so the remainder counts
            // as free.
            if (resto.Count < 2) { sacou = true; break; }
            // The inner solve gets the time left in the budget, never less than 1000 ms, through
            // the override field. The finally block resets that field and the frozen set even if
            // the solve throws.
            int rest = (int)Math.Max(1000L, teto - sw.ElapsedMilliseconds);
            _msTetoOverrideNego = rest;
            DefinirFixosNego(fixosDeFora());
            // O resto, ordenado, é resolvido de novo com o tempo que sobra do teto.
            var restoLista = new List<int>(resto); restoLista.Sort();
            bool solucaoR, tetoR;
            try
            {
                ResolverClusterIncremental(cols, restoLista, idx, ref paresTestados, out solucaoR, out tetoR, false);
            }
            finally { _msTetoOverrideNego = 0; DefinirFixosNego(null); }
            // When the resolver reports both flags false, the remainder is logged as free and
            // removal stops. A set timeout flag stops on the clock. Otherwise another tag is
            // removed and the smaller rest is solved again.
            if (!solucaoR && !tetoR) { sacou = true; break; }
            if (tetoR) { teto2 = true; break; }
        }
        int sozinhasLivres = 0;
        var jaResolv = new HashSet<int>(resto);
        // Each removed tag is placed against the outside frozen tags plus the current positions of
        // the rest and of tags already put back, so later reinsertions respect earlier ones. The
        // list returned by fixosDeFora is extended in place. A clashing placement is still written
        // to idx; only non-negative results count as free.
        foreach (int t in tiradas) // na ordem em que foram tiradas (a mais contestada primeiro)
        {
            var fixos = fixosDeFora();
            foreach (int k2 in jaResolv) fixos.Add(Universo(cols[k2])[idx[k2]]);
            DefinirFixosNego(fixos);
            int atual = idx[t];
            int r2 = ResolverSozinhaContraFixos(cols[t], ref atual);
            idx[t] = atual;
            DefinirFixosNego(null);
            if (r2 >= 0) sozinhasLivres++;
            jaResolv.Add(t);
        }
        // Idx do arranjo terminal (resto + tiradas recolocadas)
        var selAlvo = new int[n]; for (int i = 0; i < n; i++) selAlvo[i] = idx[comp[i]];
        DefinirFixosNego(fixosDeFora());
        // Optional local repair refines the target with the frozen set installed and the remaining
        // time, again at least 1000 ms.
        if (NEGO_REPARO_LOCAL) selAlvo = RepararLocalNego(usAp, selAlvo, (int)Math.Max(1000L, teto - sw.ElapsedMilliseconds),
            out _, out _, out _, out _);
        long gAlvo = GravidadeTotalNego(usAp, selAlvo);
        DefinirFixosNego(null);
        // Equal gravity is accepted. On rejection each index is recovered by looking up the saved
        // possibility object, falling back to the saved index if the lookup fails.
        bool aceita = gAlvo <= baseGrav;
        for (int i = 0; i < n; i++)
        {
            if (aceita) idx[comp[i]] = selAlvo[i];
            else { int lt = usAp[i].IndexOf(apBase[i]); idx[comp[i]] = lt >= 0 ? lt : selAp[i]; }
        }
        if (!aceita) _nRelaxRejeitado++;
        // Moves are counted by object identity against the saved starting possibilities; this
        // count is the return value.
        int regrediu = 0;
        for (int i = 0; i < n; i++) if (!ReferenceEquals(usAp[i][idx[comp[i]]], apBase[i])) regrediu++;
        if (sacou) _nRelaxLivre++;
        _nSacrificadas += tiradas.Count; _nSacrificadasLivres += sozinhasLivres;
        NegLog($"  [NEGOCIA] relaxamento (D-090) k={n} sem livre: {tiradas.Count} tag(s) tirada(s) -> resto de {resto.Count} {(sacou ? "LIVRE" : teto2 ? "sem livre (relogio)" : "ainda sem livre")} | recolocadas contra o resto: {sozinhasLivres} livre(s), {tiradas.Count - sozinhasLivres} em choque | gravidade {baseGrav} -> {gAlvo}: {(aceita ? "ACEITO" : "REJEITADO (piorava — voltou o arranjo anterior)")} | {regrediu} movimento(s) em {sw.ElapsedMilliseconds} ms (teto {teto} ms)");
        foreach (var linha in tirouNome) NegLog("      " + linha);
        return regrediu;
    }
    private void LogCongelamentoNego()
    {
        // Reports the cumulative freeze, repair and relaxation counters, plus the config keys that
        // control them, only when incremental negotiation is on.
        if (!NEGO_INCREMENTAL) return;
        NegLog($"  [NEGOCIA] congelamento (D-089): {(NEGO_CONGELAR_TERMINAL ? "LIGADO" : "desligado")} | {_nConjCongelados} conjunto(s) congelado(s), {_nCongelados} tag(s) | {_nSozinhasContraFixo} tag(s) sozinha(s) resolvida(s) contra congeladas | reparo local: {(NEGO_REPARO_LOCAL ? "LIGADO" : "desligado")} | {_nReparos} cluster(s) reparado(s), {_nReparoMovs} movimento(s) | relaxamento (D-090): {(NEGO_RELAXAR ? "LIGADO" : "desligado")} | {_nRelax} cluster(s), {_nRelaxLivre} com o resto LIVRE, {_nSacrificadas} tag(s) tirada(s) ({_nSacrificadasLivres} recolocada(s) livre(s)), {_nRelaxRejeitado} rejeitado(s) por piorar — cfg conexao_negociacao_congelar_terminal / _reparo_local / _relaxar / _relax_max / _relax_ms / _reparo_peso_cabeca");
    }
    private void DesenharObstaculosDebugConexao()
    {
        // Draws each obstacle's rectangle as colored model lines in the current view. It does
        // nothing unless the debug flag is set and obstacles exist.
        if (!DEBUG_OBST_CONEXAO || _obstaculos == null) return;
        int n = 0, erros = 0;
        var porCor = new Dictionary<string, int>();
        try
        {
            XYZ refPt = null;
            // Lines lie on a sketch plane through the transformed section box center, falling back
            // to the view origin and then the global origin. Its normal is right × up, so the
            // plane faces the view.
            try { if (_sectionBox != null && _sbTransform != null) refPt = _sbTransform.OfPoint((_sectionBox.Min + _sectionBox.Max) * 0.5); } catch { refPt = null; }
            if (refPt == null) refPt = _vista.Origin ?? XYZ.Zero;
            var normal = _right.CrossProduct(_up).Normalize();
            using var t = new Transaction(_doc, "RaltaTix - Debug Obstaculos Conexoes");
            t.Start();
            var planoSk = SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(normal, refPt));
            // Draws an axis-aligned rectangle from view u/v coordinates. Edges shorter than
            // PONTA_EPS_MM are skipped to avoid degenerate lines, and any failure inside counts as
            // one error for that rectangle.
            void Retangulo(double u0, double v0, double u1, double v1, Autodesk.Revit.DB.Color cor, string nome)
            {
                try
                {
                    var p1 = PtDeUv(u0, v0, refPt); var p2 = PtDeUv(u1, v0, refPt);
                    var p3 = PtDeUv(u1, v1, refPt); var p4 = PtDeUv(u0, v1, refPt);
                    var ovr = new OverrideGraphicSettings();
                    ovr.SetProjectionLineColor(cor);
                    ovr.SetProjectionLineWeight(3);
                    Line geo(XYZ a, XYZ b) { try { return a.DistanceTo(b) > PONTA_EPS_MM ? Line.CreateBound(a, b) : null; } catch { return null; } }
                    foreach (var ln in new[] { geo(p1, p2), geo(p2, p3), geo(p3, p4), geo(p4, p1) })
                    {
                        if (ln == null) continue;
                        var mc = _doc.Create.NewModelCurve(ln, planoSk);
                        _vista.SetElementOverrides(mc.Id, ovr);
                        try { mc.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("RaltaTix DEBUG obstaculos - " + nome); } catch { }
                        n++;
                    }
                    // porCor counts rectangles, not lines, per obstacle label for the summary log.
                    porCor.TryGetValue(nome, out int qt);
                    porCor[nome] = qt + 1;
                }
                catch { erros++; }
            }
            foreach (var o in _obstaculos)
            {
                // Obstacle types outside these five get no color and are not drawn.
                Autodesk.Revit.DB.Color cor = null; string nome = null;
                switch (o.tipo)
                {
                    case TipoObstaculo.HeadTag: cor = new Autodesk.Revit.DB.Color(220, 0, 0); nome = "cabeca de tag existente (vermelho)"; break;
                    case TipoObstaculo.LinhaChamada: cor = new Autodesk.Revit.DB.Color(255, 0, 255); nome = "linha de chamada existente (magenta)"; break;
                    // corpo de PEÇA = LARANJA, ACESSÓRIO = AZUL
                    case TipoObstaculo.PecaHidro: cor = new Autodesk.Revit.DB.Color(255, 140, 0); nome = "corpo de peca (laranja)"; break;
                    case TipoObstaculo.Acessorio: cor = new Autodesk.Revit.DB.Color(0, 90, 255); nome = "acessorio (azul)"; break;
                    case TipoObstaculo.ConectorPecaHidro: cor = new Autodesk.Revit.DB.Color(255, 170, 0); nome = "conector de peca (amarelo)"; break;
                }
                if (cor == null) continue;
                // A zero sine means an unrotated box, drawn from its min/max bounds; otherwise the
                // oriented path below is used.
                if (o.sinA == 0) Retangulo(o.UMin, o.VMin, o.UMax, o.VMax, cor, nome);
                else
                {
                    try
                    {
                        // retângulo ORIENTADO: os 4 cantos rotacionados de volta no espaço da vista
                        var ovr = new OverrideGraphicSettings();
                        ovr.SetProjectionLineColor(cor);
                        ovr.SetProjectionLineWeight(3);
                        var canto = new XYZ[4];
                        for (int q = 0; q < 4; q++)
                        {
                            // Corners go (-hU,-hV), (+hU,-hV), (+hU,+hV), (-hU,+hV) in the box's
                            // local frame. They are rotated by cosA and sinA and shifted to the
                            // center (cU, cV), so consecutive corners form the four edges.
                            double du = (q == 0 || q == 3 ? -o.hU : o.hU);
                            double dv = (q < 2 ? -o.hV : o.hV);
                            canto[q] = PtDeUv(o.cU + du * o.cosA - dv * o.sinA, o.cV + du * o.sinA + dv * o.cosA, refPt);
                        }
                        for (int e = 0; e < 4; e++)
                        {
                            // Degenerate or failing edges are skipped one at a time without
                            // counting an error.
                            Line ln; try { if (canto[e].DistanceTo(canto[(e + 1) % 4]) <= PONTA_EPS_MM) continue; ln = Line.CreateBound(canto[e], canto[(e + 1) % 4]); } catch { continue; }
                            var mc = _doc.Create.NewModelCurve(ln, planoSk);
                            _vista.SetElementOverrides(mc.Id, ovr);
                            try { mc.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set("RaltaTix DEBUG obstaculos - " + nome); } catch { }
                            n++;
                        }
                        porCor.TryGetValue(nome, out int qtO);
                        porCor[nome] = qtO + 1;
                    }
                    catch { erros++; }
                }
            }
            // All lines are committed together. An exception anywhere before this is caught below,
            // counted and logged.
            t.Commit();
        }
        catch (Exception ex) { erros++; try { BatchLog.Log($"  [DEBUG-OBST] falhou: {ex.Message}"); } catch { } }
        // The summary is logged even after a failure, with the line count, errors and rectangles
        // per label.
        try
        {
            var partes = new List<string>();
            foreach (var kv in porCor) partes.Add($"{kv.Value} {kv.Key}");
            BatchLog.Log($"  [DEBUG-OBST] (D-094) {n} linha(s) de modelo desenhada(s) na vista, {erros} erro(s) | {string.Join(" · ", partes)} | comentario '{DEBUG_OBST_COMENTARIO}' (selecione e apague) — cfg conexao_debug_obstaculos");
        }
        catch { }
    }
    /// <summary>
    /// Returns null for points closer than PONTA_EPS_MM or if line creation throws, the same guard
    /// as the local helper above.
    /// </summary>
    private static Autodesk.Revit.DB.Line Tentar(XYZ a, XYZ b) { try { return a.DistanceTo(b) > PONTA_EPS_MM ? Line.CreateBound(a, b) : null; } catch { return null; } }
    /// <summary>
    /// Routes the frozen set, its lookup cache and the time override through the _ts backing
    /// fields. The cache dictionary is created on first read.
    /// </summary>
    private List<PossibilidadeTag> _fixosNego { get => _tsFixosNego; set => _tsFixosNego = value; }
    private Dictionary<PossibilidadeTag, bool> _cacheFixoNego => _tsCacheFixoNego ??= new Dictionary<PossibilidadeTag, bool>();
    private int _msTetoOverrideNego { get => _tsMsTetoOverrideNego; set => _tsMsTetoOverrideNego = value; }
    /// <summary>
    /// Raises slot m of the task's Exposto array to p, keeping a running maximum. A null context, a
    /// missing array or an out-of-range m is ignored.
    /// </summary>
    private static void ExporNego(CtxTarefaNego ctx, int m, int p)
    {
        var exposto = ctx?.Exposto;
        if (exposto != null && m >= 0 && m < exposto.Length && p > exposto[m]) exposto[m] = p;
    }
    /// <summary>
    /// Com uma tarefa paralela ativa, guarda a linha no log da tarefa (com carimbo de tempo e thread
    /// depois do recuo) e devolve true; sem tarefa devolve false.
    /// </summary>
    private static bool NegLogBufferizado(string msg)
    {
        // The stamp goes after the leading spaces so indentation survives. Example: "  [NEGOCIA]
        // x" becomes "  [t+12ms T7] [NEGOCIA] x". Without a stopwatch no stamp is added.
        var ctx = _tsCtxNego;
        if (ctx == null) return false;
        var sw = ctx.Secao?.Sw;
        string carimbo = sw != null ? string.Format(CultureInfo.InvariantCulture, "[t+{0}ms T{1}] ", sw.ElapsedMilliseconds, Thread.CurrentThread.ManagedThreadId) : "";
        int recuo = 0;
        while (recuo < msg.Length && msg[recuo] == ' ') recuo++;
        ctx.Log.Add(msg.Substring(0, recuo) + carimbo + msg.Substring(recuo));
        return true;
    }
    /// <summary>
    /// Inside a parallel task the frozen count is deferred: a marker carrying mortosFixo is emitted
    /// and expanded later. Outside a task the text is formatted directly, or left empty when
    /// nothing is frozen.
    /// </summary>
    private string SufixoCongeladasHerancaNego(int mortosFixo)
    {
        if (_tsCtxNego != null) return "\u0001H" + mortosFixo.ToString(CultureInfo.InvariantCulture) + "\u0001";
        if (_fixosNego == null) return "";
        return string.Format(", {0:N0} por {1} tag(s) congelada(s) (D-089)", mortosFixo, _fixosNego.Count);
    }
    /// <summary>
    /// Uses the same deferral for the repair suffix; its marker carries no number.
    /// </summary>
    private string SufixoCongeladasReparoNego()
    {
        if (_tsCtxNego != null) return "\u0001R\u0001";
        if (_fixosNego == null) return "";
        return " | contra " + _fixosNego.Count.ToString() + " tag(s) congelada(s)";
    }
    /// <summary>
    /// Troca as marcas (\u0001H...\u0001 e \u0001R\u0001) deixadas pelas tarefas paralelas pelo texto
    /// das tags congeladas atuais.
    /// </summary>
    private string ResolverMarcasCongeladasNego(string linha)
    {
        // Lines without the marker character pass through unchanged.
        if (linha.IndexOf('\u0001') < 0) return linha;
        var fixos = _fixosNego;
        var sb = new StringBuilder(linha.Length + 32);
        int pos = 0;
        while (pos < linha.Length)
        {
            char ch = linha[pos];
            // A marker character with no closing partner is copied literally. Unknown markers, and
            // every marker when no frozen set is active, are dropped. Example: an H12 marker with
            // three frozen tags becomes ", 12 por 3 tag(s) congelada(s) (D-089)".
            int fim = ch == '\u0001' ? linha.IndexOf('\u0001', pos + 1) : -1;
            if (fim < 0) { sb.Append(ch); pos++; continue; }
            string marca = linha.Substring(pos + 1, fim - pos - 1);
            if (marca.Length > 0 && marca[0] == 'H')
            {
                // The number was written with the invariant culture and is parsed the same way; a
                // non-numeric H marker would throw FormatException.
                int mortos = int.Parse(marca.Substring(1), CultureInfo.InvariantCulture);
                if (fixos != null) sb.Append(string.Format(", {0:N0} por {1} tag(s) congelada(s) (D-089)", mortos, fixos.Count));
            }
            else if (marca == "R" && fixos != null) sb.Append(" | contra " + fixos.Count.ToString() + " tag(s) congelada(s)");
            pos = fim + 1;
        }
        return sb.ToString();
    }
    private void ZerarTelemetriaParaleloNego()
    {
        // Sets every parallel and _t5 counter back to zero before a new run.
        _parRodadas = _parClusters = _parUsados = _parThreadsUsadas = _parCongeladaLonge = 0;
        _parRefeitoCongelada = _parRefeitoReparo = _parRefeitoMemo = _parPuladasMemo = 0;
        _parMsParalelo = 0L;
        _t5RodadasNego = _t5SolturasNego = _t5SerialMemoNego = _t5SerialSozinhaNego = _t5SerialSemEfeitoNego = 0;
    }
    /// <summary>
    /// Quantos clusters de uma só conexão, em conflito e ainda não congelados, vêm antes do cluster raizAlvo.
    /// </summary>
    private static int SozinhasAntesDoClusterNego(Dictionary<int, List<int>> porRaiz, HashSet<int> raizConflita, bool congelar, bool[] congelado, int raizAlvo)
    {
        // Without freezing nothing is counted. Otherwise clusters are walked in the dictionary's
        // enumeration order up to raizAlvo; if raizAlvo is absent, every qualifying cluster
        // counts.
        if (!congelar) return 0;
        int cont = 0;
        foreach (var kv in porRaiz)
        {
            if (kv.Key == raizAlvo) break;
            var membros = kv.Value;
            if (membros.Count == 1 && raizConflita.Contains(kv.Key) && !congelado[membros[0]]) cont++;
        }
        return cont;
    }
}
