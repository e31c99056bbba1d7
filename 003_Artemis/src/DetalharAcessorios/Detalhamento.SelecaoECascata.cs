/*
 * Places annotation tags around model elements in a view, using sheet distances in millimetres
 * derived from feet and the view scale. ScorePosicoes adds up penalties for one candidate layout
 * of a group. SelecionarLayout then takes each group's lowest-scoring option, using priority to
 * break ties. DeslocamentoCascata moves tags that sit too far from their connector, either
 * directly or by bumping the tag that blocks them. ResolverSobreposicaoFinal relocates tags that
 * still overlap a neighbour. All of these share the tagsPos list of (u, v, entry) tuples, and
 * every move writes both the entry's uTag/vTag and its tagsPos slot so the two stay in step for
 * later checks.
 */
#nullable disable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Artemis.Acesso;
using Artemis.Core;
using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;


namespace DetalharAcessorios;

public partial class Detalhamento : IExternalCommand
{
    #region Score por posição

    /// <summary>
    /// Returns a penalty total where lower is better. posicoes[i] is paired with grupo[i], so both
    /// lists must be index-aligned and at least posicoes.Count long. Each position pays for
    /// physical and annotation hits, leader hits, overlap or closeness to tags outside the group,
    /// distance from its connector, and leaving the view. Each pair inside the group then pays for
    /// overlapping or for crossing leaders.
    /// </summary>
    private int ScorePosicoes(List<(double u, double v)> posicoes, List<AlvoEntry> grupo, HashSet<long> idsGrupo, List<(double u, double v, AlvoEntry e)> tagsPos)
    {
        // Tags belonging to the group are left out, so their current positions don't count against
        // the candidate layout being scored; overlap within the group is charged separately in the
        // pair loop below.
        var tagsFixos = tagsPos.Where(x => !idsGrupo.Contains(x.e.ElId)).Select(x => (x.u, x.v, x.e)).ToList();

        int score = 0;

        for (int i = 0; i < posicoes.Count; i++)
        {
            var (uPos, vPos) = posicoes[i];
            var myLocal = grupo[i];

            // Checa fisico + anotação (bounding boxes de elementos do modelo)
            score += PontosFisicosDaCabeca(uPos, vPos, myLocal.meiaU, myLocal.meiaV, idsGrupo, FatorNotaFisicoEt07());
            score += PESO_CONFLITO_ANOTACAO * CheckLista(uPos, vPos, myLocal.meiaU, myLocal.meiaV, _obstAnnot, idsGrupo);

            // Checa anotação ao longo das linhas do leader
            score += PontosDoLeader(uPos, vPos, myLocal, idsGrupo, tagsFixos, PESO_CONFLITO_ANOTACAO, FatorNotaFisicoEt07(), false);

            // Checa overlap com TODAS as tags que não são do grupo atual
            foreach (var o in tagsFixos)
            {
                // Boxes are treated as axis-aligned and centred, with half-sizes meiaU/meiaV. For
                // example, half-widths 2 and 3 overlap in u when |du| < 5, and count as merely
                // close when |du| < 5 + _espacoG.
                double oDu = Math.Abs(uPos - o.u);
                double oDv = Math.Abs(vPos - o.v);
                double oMinU = myLocal.meiaU + o.e.meiaU;
                double oMinV = myLocal.meiaV + o.e.meiaV;

                // Overlap and proximity are exclusive: an overlapping tag pays only
                // PESO_CONFLITO_TAG, never both weights.
                if (oDu < oMinU && oDv < oMinV)
                {
                    score += PESO_CONFLITO_TAG;
                }
                else if (oDu < oMinU + _espacoG && oDv < oMinV + _espacoG)
                {
                    score += PESO_PROXIMIDADE_TAG;
                }
            }

            // Peso de distância do conector
            double dU = uPos - myLocal.uConn;
            double dV = vPos - myLocal.vConn;
            // The model distance in feet is converted to mm and divided by the view scale, giving
            // the distance on the sheet.
            double dMm = (Ft2Mm(Math.Sqrt(dU * dU + dV * dV))) / _escala;

            // The table is cumulative: every threshold exceeded adds its weight. With entries (10,
            // a) and (20, b), a 15 mm leader adds a, and a 25 mm leader adds a + b.
            foreach (var (maxDist, peso) in TABELA_DISTANCIA)
            {
                if (dMm > maxDist) score += peso;
            }

            // Peso fixo se a posição candidata deixa a bbox da peça fora da viewport
            if (ForaDaVista(uPos, vPos, myLocal.meiaU, myLocal.meiaV))
                score += PESO_FORA_VISTA;
        }

        // Checa overlap ENTRE tags do mesmo grupo (para grupos com 2+ peças)
        for (int a = 0; a < posicoes.Count; a++)
        {
            // Each unordered pair is visited once (b > a), so a group of 3 checks 3 pairs, and a
            // single piece checks none.
            for (int b = a + 1; b < posicoes.Count; b++)
            {
                double du = Math.Abs(posicoes[a].u - posicoes[b].u);
                double dv = Math.Abs(posicoes[a].v - posicoes[b].v);
                double minU = grupo[a].meiaU + grupo[b].meiaU;
                double minV = grupo[a].meiaV + grupo[b].meiaV;

                if (du < minU && dv < minV)
                    score += PESO_CONFLITO_GRUPO;

                // Crossing leaders are only costed when both flags are on. The counter is
                // incremented atomically so that concurrent scoring calls don't lose counts.
                if (CUSTO_LEADER_ACESSORIO && CRUZA_LEADER_ACESSORIO)
                {
                    var rotA = RoteamentoDaTag(posicoes[a].u, posicoes[a].v, grupo[a]);
                    var rotB = RoteamentoDaTag(posicoes[b].u, posicoes[b].v, grupo[b]);
                    if (CruzamentoEntreLeaders(rotA, posicoes[a].u, posicoes[a].v, rotB, posicoes[b].u, posicoes[b].v))
                    {
                        score += PESO_CRUZA_LEADER_ACESSORIO;
                        Interlocked.Increment(ref _telCruzaLeader);
                    }
                }
            }
        }

        return score;
    }

    #endregion

    #region Seleção de layout

    /// <summary>
    /// Depends on each option's score being set beforehand; selection itself reads only score and
    /// prioridade. Writing the chosen positions into tagsPos here does not change the choice for
    /// later groups.
    /// </summary>
    private void SelecionarLayout(List<GrupoLayout> grupos, List<(double u, double v, AlvoEntry e)> tagsPos)
    {
        // Pré-indexa posição de cada elemento em tagsPos (evita IndexOf O(n²) no loop)
        var idxById = new Dictionary<long, int>();
        // If an ElId appears more than once, the last index wins.
        for (int i = 0; i < tagsPos.Count; i++)
            idxById[tagsPos[i].e.ElId] = i;

        // Single-pass: avalia tudo e seleciona o melhor por score (desempate pela prioridade)
        foreach (var g in grupos)
        {
            OpcaoLayout melhorOpcao = null;
            foreach (var opcao in g.opcoes)
            {
                // A lower score wins; on equal score the lower prioridade wins; on a full tie the
                // option listed first is kept.
                if (melhorOpcao == null) { melhorOpcao = opcao; continue; }
                if (opcao.score < melhorOpcao.score)
                    melhorOpcao = opcao;
                else if (opcao.score == melhorOpcao.score && opcao.prioridade < melhorOpcao.prioridade)
                    melhorOpcao = opcao;
            }

            g.melhor = melhorOpcao;

            if (melhorOpcao != null)
            {
                for (int i = 0; i < g.grupo.Count; i++)
                {
                    // posicoes is assumed index-aligned with g.grupo, as in ScorePosicoes.
                    g.grupo[i].uTag = melhorOpcao.posicoes[i].u;
                    g.grupo[i].vTag = melhorOpcao.posicoes[i].v;
                    g.grupo[i].conflitos = 0;

                    // Entries with no tagsPos slot get only their own uTag/vTag updated.
                    if (idxById.TryGetValue(g.grupo[i].ElId, out int idx))
                        tagsPos[idx] = (melhorOpcao.posicoes[i].u, melhorOpcao.posicoes[i].v, g.grupo[i]);
                }
            }
        }
    }

    /// <summary>
    /// Builds a text report of the four cheapest options per group. For the chosen option it
    /// recomputes the physical and annotation hits (via CheckLista) and the distance penalty for
    /// each piece; this breakdown is not the full score.
    /// </summary>
    private void MostrarRelatorioLayouts(List<GrupoLayout> grupos)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ET.07 — LAYOUTS ESCOLHIDOS POR GRUPO");
        sb.AppendLine(new string('=', 62));
        sb.AppendLine();

        for (int g = 0; g < grupos.Count; g++)
        {
            var gl = grupos[g];
            sb.AppendLine($"Grupo {g + 1} ({gl.grupo.Count} peca{(gl.grupo.Count == 1 ? "" : "s")})");
            sb.AppendLine(new string('-', 62));

            // OrderBy is stable, so options with equal scores keep their original order in the top
            // 4.
            var topOpcoes = gl.opcoes.OrderBy(o => o.score).Take(4).ToList();
            sb.AppendLine("  Candidatos (top 4):");
            foreach (var op in topOpcoes)
            {
                // This marker relies on reference equality with the option stored by
                // SelecionarLayout.
                string marca = op == gl.melhor ? "  <-- ESCOLHIDO" : "";
                sb.AppendLine($"    {op.nome,-20} score={op.score,6}  prio={op.prioridade}{marca}");
            }

            if (gl.melhor != null)
            {
                sb.AppendLine("  Breakdown por peca (fis/ann + distancia):");
                for (int i = 0; i < gl.grupo.Count; i++)
                {
                    var e = gl.grupo[i];
                    var pos = gl.melhor.posicoes[i];
                    double uP = pos.u, vP = pos.v;

                    int fis = PESO_CONFLITO_FISICO * CheckLista(uP, vP, e.meiaU, e.meiaV, _obstPhys, gl.idsGrupo);
                    int ann = PESO_CONFLITO_ANOTACAO * CheckLista(uP, vP, e.meiaU, e.meiaV, _obstAnnot, gl.idsGrupo);

                    double du = uP - e.uConn, dv = vP - e.vConn;
                    double dmm = (Ft2Mm(Math.Sqrt(du * du + dv * dv))) / _escala;
                    int pd = 0;
                    foreach (var (maxD, p) in TABELA_DISTANCIA) if (dmm > maxD) pd += p;

                    string famN = TruncarTxt(GetFamilyName(e.el), 26);
                    sb.AppendLine($"    {famN,-26} fis={fis,4} ann={ann,5} dist={dmm,5:F1}mm/+{pd,3}");
                }
            }
            sb.AppendLine();
        }

        EmitirRelatorio("RaltaTix - Relatorio ET.07", sb.ToString(), false);
    }

    /// <summary>
    /// Returns "" for null or empty input and otherwise cuts to at most max characters.
    /// </summary>
    private static string TruncarTxt(string s, int max)
        => string.IsNullOrEmpty(s) ? "" : s.Length > max ? s.Substring(0, max) : s;

    #endregion

    #region Pass 2 — deslocamento em cascata

    // Muitas tags ficam afastadas do conector porque a posição mais próxima está
    // ocupada por outra tag. Mover a tag bloqueadora libera essa posição.
    //
    // Algoritmo: identifica as peças mais afastadas (> DIST_RUIM_MM). Para cada uma,
    // percorre os candidatos radiais do mais próximo ao mais distante:
    //   1. Livre → move (passo DIRETO)
    //   2. Bloqueada por tag B → move A para o candidato e B para a primeira
    //      posição livre dela (passo BUMP).
    // Repete até nenhuma peça se mover ou consumir o orçamento de iterações.

    private void DeslocamentoCascata(
        List<AlvoEntry> entries,
        List<(double u, double v, AlvoEntry e)> tagsPos)
    {
        // When no tag exceeds DIST_RUIM_MM, nothing is moved and no summary is logged.
        var ruinsInicial = IdentificarRuins(entries);
        if (ruinsInicial.Count == 0) return;

        // Each iteration applies at most one move, so the budget is twice the starting count: for
        // example, 3 far tags allow 6 moves.
        int maxIter = ruinsInicial.Count * 2;
        int trocasDireto = 0, trocasBump = 0, iterGastas = 0;
        var log = new List<string>();

        for (int iter = 0; iter < maxIter; iter++)
        {
            iterGastas = iter + 1;
            // The list is rebuilt every iteration, because a bump can make B far or fix it; the
            // farthest tag is tried first.
            var ruins = IdentificarRuins(entries);
            if (ruins.Count == 0) break;

            bool moveu = false;

            foreach (var R in ruins)
            {
                double antes = DistMmFolha(R.uTag, R.vTag, R.uConn, R.vConn);

                // Candidates are sorted from nearest to farthest from the connector, which lets
                // the distance test below stop the scan early.
                var candidatas = GerarCandidatosRadiais(R).OrderBy(c => DistMmFolha(c.u, c.v, R.uConn, R.vConn)).ToList();

                // With crossing costs enabled there are two passes. The first rejects any
                // candidate whose leader crosses the batch; the second, run only if nothing moved,
                // allows such candidates. The condition on moveu ends the passes after a move.
                int maxTent = (CUSTO_LEADER_ACESSORIO && CRUZA_LEADER_ACESSORIO) ? 2 : 1;
                for (int tent = 0; tent < maxTent && !moveu; tent++)
                foreach (var cand in candidatas)
                {
                    double d = DistMmFolha(cand.u, cand.v, R.uConn, R.vConn);
                    // A candidate must shorten the leader by more than 0.1 mm; this also prevents
                    // swapping back and forth between equal positions.
                    if (d >= antes - 0.1) break;  // já órdenado; restantes são piores

                    var ignR = new HashSet<long> { R.ElId };

                    if (CheckLista(cand.u, cand.v, R.meiaU, R.meiaV, _obstPhys, ignR) > 0) continue;
                    if (CheckLista(cand.u, cand.v, R.meiaU, R.meiaV, _obstAnnot, ignR) > 0) continue;
                    if (LeaderBateEmAnotacao(cand.u, cand.v, R, ignR)) continue;

                    // Passada pré-score: bin caro no 1º ciclo; cruzamento liberado no 2º
                    if (tent == 0 && LeaderCruzaAlgumDoLote(cand.u, cand.v, R, tagsPos)) continue;

                    // Returns the first tag in tagsPos order whose box overlaps the candidate, so
                    // only one blocker is handled even if several overlap.
                    var bloq = IdentificarBloqueador(cand.u, cand.v, R, tagsPos);

                    if (bloq == null)
                    {
                        MoverTag(R, cand.u, cand.v, tagsPos);
                        log.Add($"iter{iter + 1}  DIRETO  {NomeCurto(R),-22} {antes,6:F1}mm -> {d,6:F1}mm");
                        trocasDireto++;
                        moveu = true;
                        break;
                    }

                    // Há bloqueador B: testa mover R para o candidato e B para outra posição

                    // Constrói lista de posições simuladas sem R e sem B
                    var tagsSim = tagsPos
                        .Where(t => t.e.ElId != R.ElId && t.e.ElId != bloq.ElId)
                        .ToList();
                    // Adiciona R na nova posição teórica
                    tagsSim.Add((cand.u, cand.v, R));

                    // Tenta várias direções para mover B, da mais próxima do conector
                    var candsB = GerarCandidatosRadiais(bloq)
                        .OrderBy(c => DistMmFolha(c.u, c.v, bloq.uConn, bloq.vConn))
                        .ToList();

                    // B's candidates are tested against a simulated list that lacks the old
                    // positions of R and B but includes R at its candidate spot, so B cannot land
                    // where R is going.
                    bool moveuB = false;
                    foreach (var cB in candsB)
                    {
                        var ignAB = new HashSet<long> { R.ElId, bloq.ElId };

                        if (CheckLista(cB.u, cB.v, bloq.meiaU, bloq.meiaV, _obstPhys, ignAB) > 0) continue;
                        if (CheckLista(cB.u, cB.v, bloq.meiaU, bloq.meiaV, _obstAnnot, ignAB) > 0) continue;
                        if (LeaderBateEmAnotacao(cB.u, cB.v, bloq, ignAB)) continue;
                        // Only B is ignored here, so B must also stay clear of R's new spot in
                        // tagsSim.
                        if (ConflitaComAlgumaTag(cB.u, cB.v, bloq.meiaU, bloq.meiaV, tagsSim, new HashSet<long> { bloq.ElId })) continue;

                        // Passada pré-score: bin caro no 1º ciclo; cruzamento liberado no 2º
                        if (tent == 0 && LeaderCruzaAlgumDoLote(cB.u, cB.v, bloq, tagsSim)) continue;

                        // Aceitar sem checar a distância final de B; o loop exterior
                        // volta a tratar B se ele ficar afastado
                        MoverTag(R, cand.u, cand.v, tagsPos);
                        // Both moves are committed together, and only once B has a valid spot; if
                        // no spot for B is found, R tries its next candidate.
                        MoverTag(bloq, cB.u, cB.v, tagsPos);
                        log.Add($"iter{iter + 1}  BUMP    {NomeCurto(R),-22} {antes,6:F1}mm -> {d,6:F1}mm  (empurrou {NomeCurto(bloq)})");
                        trocasBump++;
                        moveu = true; moveuB = true;
                        break;
                    }
                    if (moveuB) break;
                }
                // Stops after the first move, so the next iteration re-ranks the far tags using
                // the updated positions.
                if (moveu) break;
            }

            // An iteration with no move ends the loop early, so iterGastas can stay below maxIter.
            if (!moveu) break;  // nenhum movimento possível — fim do loop
        }

        // ── Loggar resumo do passo 3 ──
        LogarResumoBump(ruinsInicial.Count, iterGastas, maxIter, trocasDireto, trocasBump, log.Count);
    }

    /// <summary>
    /// Only distances strictly greater than DIST_RUIM_MM count; results are ordered from farthest
    /// to nearest.
    /// </summary>
    private List<AlvoEntry> IdentificarRuins(List<AlvoEntry> entries) =>
        entries.Where(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn) > DIST_RUIM_MM)
            .OrderByDescending(e => DistMmFolha(e.uTag, e.vTag, e.uConn, e.vConn))
            .ToList();

    /// <summary>
    /// Builds 52 candidates: 4 positions beside the element and 6 rings of 8. The side positions
    /// offset along one axis from the element centre (uEl/vEl) but keep the connector's coordinate
    /// on the other axis.
    /// </summary>
    private List<(double u, double v)> GerarCandidatosRadiais(AlvoEntry e)
    {
        var candidatos = new List<(double u, double v)>();

        // 4 cardeais diretos (peça colada no conector, 1 lado cada)
        candidatos.Add((e.uEl + e.raioU + _offset + e.meiaU, e.vConn));
        candidatos.Add((e.uConn, e.vEl + e.raioV + _offset + e.meiaV));
        candidatos.Add((e.uEl - e.raioU - _offset - e.meiaU, e.vConn));
        candidatos.Add((e.uConn, e.vEl - e.raioV - _offset - e.meiaV));

        // The rings start beyond the larger of the two clearances. If the u clearance is 5 and the
        // v clearance is 3, ring 1 lies at 5 + one ring step from the connector.
        double baseDist = Math.Max(
            e.raioU + _offset + e.meiaU,
            e.raioV + _offset + e.meiaV);
        double passoAnel = MmP(PASSO_ANEL_MM);

        for (int anel = 1; anel <= 6; anel++)
        {
            double dist = baseDist + anel * passoAnel;
            for (int j = 0; j < 8; j++)
            {
                // Steps of 45°, from 0 to 315°, around the connector.
                double angle = j * Math.PI / 4;
                candidatos.Add((
                    e.uConn + dist * Math.Cos(angle),
                    e.vConn + dist * Math.Sin(angle)
                ));
            }
        }

        return candidatos;
    }

    /// <summary>
    /// Same conversion as the scoring: Euclidean distance in feet, converted to mm and divided by
    /// _escala, giving sheet millimetres.
    /// </summary>
    private double DistMmFolha(double u1, double v1, double u2, double v2)
    {
        double su = u1 - u2, sv = v1 - v2;
        return (Ft2Mm(Math.Sqrt(su * su + sv * sv))) / _escala;
    }

    /// <summary>
    /// Strict comparisons mean boxes that only touch at an edge do not block.
    /// </summary>
    private AlvoEntry IdentificarBloqueador(double u, double v, AlvoEntry R, List<(double u, double v, AlvoEntry e)> tagsPos)
    {
        foreach (var o in tagsPos)
        {
            if (o.e.ElId == R.ElId) continue;
            double du = Math.Abs(u - o.u);
            double dv = Math.Abs(v - o.v);
            double minU = R.meiaU + o.e.meiaU;
            double minV = R.meiaV + o.e.meiaV;
            if (du < minU && dv < minV) return o.e;
        }
        return null;
    }

    /// <summary>
    /// Like IdentificarBloqueador, but it skips every id in ignorar and only reports whether a
    /// conflict exists.
    /// </summary>
    private bool ConflitaComAlgumaTag(double u, double v, double mu, double mv,
        List<(double u, double v, AlvoEntry e)> tagsSim, HashSet<long> ignorar)
    {
        foreach (var o in tagsSim)
        {
            if (ignorar.Contains(o.e.ElId)) continue;
            double du = Math.Abs(u - o.u);
            double dv = Math.Abs(v - o.v);
            double minU = mu + o.e.meiaU;
            double minV = mv + o.e.meiaV;
            if (du < minU && dv < minV) return true;
        }
        return false;
    }

    /// <summary>
    /// Also resets conflitos. Only the first tagsPos slot with that ElId is updated; if none
    /// exists, only the entry changes.
    /// </summary>
    private void MoverTag(AlvoEntry e, double u, double v, List<(double u, double v, AlvoEntry e)> tagsPos)
    {
        e.uTag = u;
        e.vTag = v;
        e.conflitos = 0;
        for (int i = 0; i < tagsPos.Count; i++)
        {
            if (tagsPos[i].e.ElId == e.ElId)
            {
                tagsPos[i] = (u, v, e);
                return;
            }
        }
    }

    /// <summary>
    /// Any exception while reading the family name yields "?" so that report lines are still
    /// written.
    /// </summary>
    private string NomeCurto(AlvoEntry e)
    {
        try { return TruncarTxt(GetFamilyName(e.el), 22); }
        catch { return "?"; }
    }

    /// <summary>
    /// Remaining far tags are recomputed from the current entries, and at most the 10 farthest are
    /// listed.
    /// </summary>
    private void MostrarRelatorioBump(List<AlvoEntry> ruinsInicial, int iterGastas, int maxIter, int trocasDir, int trocasBump, List<string> log, List<AlvoEntry> entries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("ET.08 — DESLOCAMENTO EM CASCATA");
        sb.AppendLine(new string('=', 62));
        sb.AppendLine();
        sb.AppendLine($"Ruins iniciais    : {ruinsInicial.Count} (dist > {DIST_RUIM_MM:F0}mm)");
        sb.AppendLine($"Iteracoes gastas  : {iterGastas} / {maxIter} max");
        sb.AppendLine($"Movimentos DIRETO : {trocasDir}");
        sb.AppendLine($"Movimentos BUMP   : {trocasBump}");
        sb.AppendLine();

        var ruinsRestantes = IdentificarRuins(entries);
        sb.AppendLine($"Ruins restantes   : {ruinsRestantes.Count}");
        if (ruinsRestantes.Count > 0)
        {
            sb.AppendLine("  (nao encontraram posicao melhor — ficam como estao)");
            foreach (var r in ruinsRestantes.Take(10))
            {
                double d = DistMmFolha(r.uTag, r.vTag, r.uConn, r.vConn);
                sb.AppendLine($"    {NomeCurto(r),-22} {d,6:F1}mm");
            }
        }

        sb.AppendLine();
        if (log.Count > 0)
        {
            sb.AppendLine("Log de movimentos:");
            foreach (var l in log) sb.AppendLine($"  {l}");
        }

        EmitirRelatorio("RaltaTix - Relatorio ET.08", sb.ToString(), false);
    }

    #endregion

    /// <summary>
    /// Each entry is collected at most once, on its first overlapping neighbour, so the check costs
    /// O(n²) pairwise tests.
    /// </summary>
    private void ResolverSobreposicaoFinal(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry e)> tagsPos)
    {
        // Peças cuja bbox de tag sobrepõe a de algum vizinho
        var sobrepostas = new List<AlvoEntry>();
        foreach (var e in entries)
            foreach (var o in entries)
            {
                if (e.ElId == o.ElId) continue;
                double dU = e.meiaU + o.meiaU, dV = e.meiaV + o.meiaV;
                if (Math.Abs(e.uTag - o.uTag) < dU && Math.Abs(e.vTag - o.vTag) < dV)
                {
                    sobrepostas.Add(e);
                    break;
                }
            }
        if (sobrepostas.Count == 0) return;

        // Entries are processed in ascending zOrg, then ZpbeamID order. Because earlier moves
        // update tagsPos, later entries are checked against the new positions.
        sobrepostas.Sort((x, y) => x.zOrg != y.zOrg ? x.zOrg.CompareTo(y.zOrg) : x.ZpbeamID.CompareTo(y.ZpbeamID));
        var log = new List<string>();
        int resolvidos = 0;

        // Candidato só vale se não sobrepõe peça física nem outra anotação.
        bool PosicaoValidaSoltura(double cu, double cv, double mu, double mv, AlvoEntry e, HashSet<long> ignE)
        {
            // Rejects a spot that hits physical obstacles (by the raw count) or any annotation.
            if (PontosFisicosBrutos(cu, cv, mu, mv, _obstPhys, ignE) > 0) return false;
            return CheckLista(cu, cv, mu, mv, _obstAnnot, ignE) == 0;
        }
        // Counts crossings only between segments separated by exactly one segment (i-1→i against
        // i+1→i+2); routes with fewer than 4 points give 0.
        int ContarCruzamentos(List<(double u, double v)> rota)
        {
            int c = 0;
            for (int i = 1; i < rota.Count - 2; i++)
                if (TestaCruzamentoSegmento(rota[i - 1], rota[i], rota[i + 1], rota[i + 2]))
                    c++;
            return c;
        }

        foreach (var entry in sobrepostas)
        {
            var cands = GerarCandidatosRadiais(entry);
            var ignE = new HashSet<long> { entry.ElId };

            // The score starts from CalloutDist, then adds 1000 for each partial position it
            // reports that fails PosicaoValidaSoltura, plus 1000 for each crossing within the
            // candidate's own route.
            int PontuarCandidato(double cu, double cv, bool tagColide, bool foraVista)
            {
                var rota = new List<(double u, double v)>();
                var pCands = new List<(double u, double v)>();
                int parciais = CalloutDist(entry, cu, cv, tagColide, foraVista, pCands);
                foreach (var pc in pCands)
                    if (!PosicaoValidaSoltura(pc.u, pc.v, entry.meiaU, entry.meiaV, entry, ignE))
                        parciais += 1000;
                RoteamentoDaTag(cu, cv, entry, rota);
                int cru = ContarCruzamentos(rota);
                return parciais + cru * 1000;
            }

            // The current position is not itself scored, so whenever a candidate scores below
            // int.MaxValue the entry moves there, even to a costly spot.
            double uMelhor = entry.uTag, vMelhor = entry.vTag;
            int melhorScore = int.MaxValue;
            bool encontrada = false;

            // Passo 1: só candidatos sem colisão com outras tags e dentro da vista
            foreach (var (cu, cv) in cands)
            {
                // Pass 1 keeps only candidates that are clear of other tags and inside the view.
                bool tagColide = ConflitaComAlgumaTag(cu, cv, entry.meiaU, entry.meiaV, tagsPos, ignE);
                bool foraVista = ForaDaVista(cu, cv, entry.meiaU, entry.meiaV);
                if (tagColide || foraVista) continue;
                int sc = PontuarCandidato(cu, cv, false, false);
                if (sc < melhorScore) { melhorScore = sc; uMelhor = cu; vMelhor = cv; encontrada = true; }
            }

            // Passo 2: nenhum candidato livre — pontua todos, informando colisão e fora-da-vista
            if (!encontrada)
            {
                // Pass 2 scores every candidate, with the collision and outside-view flags passed
                // to CalloutDist to weigh them.
                foreach (var (cu, cv) in cands)
                {
                    bool tagColide = ConflitaComAlgumaTag(cu, cv, entry.meiaU, entry.meiaV, tagsPos, ignE);
                    bool foraVista = ForaDaVista(cu, cv, entry.meiaU, entry.meiaV);
                    int sc = PontuarCandidato(cu, cv, tagColide, foraVista);
                    if (sc < melhorScore) { melhorScore = sc; uMelhor = cu; vMelhor = cv; encontrada = true; }
                }
            }

            // This is false only when no candidate scores below int.MaxValue.
            if (encontrada)
            {
                double antes = DistMmFolha(entry.uTag, entry.vTag, entry.uConn, entry.vConn);
                double depois = DistMmFolha(uMelhor, vMelhor, entry.uConn, entry.vConn);
                MoverTag(entry, uMelhor, vMelhor, tagsPos);
                resolvidos++;
                log.Add($"{NomeCurto(entry),-22} {antes,6:F1}mm -> {depois,6:F1}mm  (score={melhorScore})");
            }
            else
            {
                log.Add($"{NomeCurto(entry),-22} NAO ACHOU POSICAO ALTERNATIVA");
            }
        }

        LogarResumoSobreposicao(sobrepostas.Count, resolvidos);
    }
}
