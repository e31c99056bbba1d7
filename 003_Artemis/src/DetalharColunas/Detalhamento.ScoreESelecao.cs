/*
 * Chooses and adjusts where pipe tags sit in a view, working on TuboEntry objects and on a shared
 * list of (u, v, entry) tuples that the conflict checks read. Layout selection scores every option
 * of each group, keeps a top-K, and either keeps the Individual option or writes the winning group
 * positions into the entries and the shared list. Three other passes shift tags in V or toward
 * their pipe: row staggering, column de-overlap and a cascade of direct moves and bumps. The first
 * two mirror each change into the shared list through an ElId-to-index map, and the cascade does
 * so through MoverTag, so entry fields and list tuples stay in step. A last helper tests whether a
 * tag visually clashes with other entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Artemis.BackEnd.Detalhamento;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        //
        // Avalia as opções de layout de cada grupo, ordena o top-K e aplica a escolhida.
        // A opção "Individual" só perde para uma opção de grupo com menos conflitos
        // (ou mesmo número de conflitos e leaders mais curtos).
        //
        private void SelecionarLayout(List<GrupoLayout> gruposAvaliados, List<(double, double, TuboEntry)> tagsPosicionadas)
        {
            // Maps each ElId to its index in tagsPosicionadas, so applying a group replaces that
            // tag's tuple in place instead of adding a second one; with duplicate ElIds the last
            // index wins.
            var indicePorElId = new Dictionary<long, int>();
            for (int i = 0; i < tagsPosicionadas.Count; i++)
            {
                indicePorElId[tagsPosicionadas[i].Item3.ElId] = i;
            }

            // numGrupo is 1-based and is written as groupId on entries of an applied group, so
            // applied groups get a groupId of 1 or more, which the passes below tell apart from
            // groupId < 0.
            int numGrupo = 0;
            foreach (GrupoLayout g in gruposAvaliados)
            {
                numGrupo++;

                // Descarta opções com posições repetidas (a Individual sempre fica)
                try
                {
                    // Duplicates are found by hashing each option's position list: the first
                    // option with a given hash is kept and later ones are dropped, while every
                    // option named Individual is kept regardless. An exception leaves g.opcoes as
                    // it was, since it is only reassigned at the end.
                    if (g.opcoes != null && g.opcoes.Count > 1)
                    {
                        var vistos = new HashSet<string>();
                        var unicas = new List<OpcaoLayout>(g.opcoes.Count);
                        foreach (OpcaoLayout op in g.opcoes)
                        {
                            if (op.nome == "Individual" || vistos.Add(HashPosicoes(op.posicoes)))
                            {
                                unicas.Add(op);
                            }
                        }
                        g.opcoes = unicas;
                    }
                }
                catch { }

                // Each option gets its metrics here: score (conflicts, lower is better, the value
                // that decides against Individual), scoreLegacy (only logged and compared for
                // divergence), density summed over its positions, and two distances in mm.
                foreach (OpcaoLayout op in g.opcoes)
                {
                    op.score = ScorePosicoes(op.posicoes, g.idsGrupo, tagsPosicionadas, g.grupo, op.leaderVertical, op.lvPorTag);
                    op.scoreLegacy = ScorePosicoesLegacy(op.posicoes, g.idsGrupo, tagsPosicionadas, g.grupo, true, true);
                    op.densidade = 0;
                    for (int k = 0; k < op.posicoes.Count; k++)
                    {
                        op.densidade += PontosDensidadeScore(op.posicoes[k].Item1, op.posicoes[k].Item2, g.idsGrupo);
                    }
                    // Formation displacement is only measured in plan views; elsewhere it is 0, so
                    // it never separates options there.
                    op.distGrupoMm = _ehPlanta ? DeslocamentoFormacaoMm(op.posicoes, g.grupo) : 0d;
                    op.compTotalMm = 0d;
                    // Leader length pairs position k with pipe k over the first min(positions,
                    // pipes) pairs, and lvPorTag[k] overrides the option-wide leaderVertical when
                    // it has an entry for k. E.g. an lvPorTag of length 1 on a 3-pipe group uses
                    // lvPorTag[0] for the first tag and leaderVertical for the other two.
                    int n = Math.Min(op.posicoes.Count, g.grupo.Count);
                    for (int k = 0; k < n; k++)
                    {
                        bool lv = op.lvPorTag != null && k < op.lvPorTag.Count ? op.lvPorTag[k] : op.leaderVertical;
                        op.compTotalMm += ComprimentoLeaderMm(op.posicoes[k].Item1, op.posicoes[k].Item2, g.grupo[k].uPipe, g.grupo[k].vPipe, lv);
                    }
                }

                OpcaoLayout? individual = g.opcoes.FirstOrDefault(o => o.nome == "Individual");

                try
                {
                    // The top-K list sorts by score, then DistKey of leader length and of
                    // displacement, then density and priority, and last by name in ordinal order,
                    // so fully equal options still get a repeatable order. A failure leaves topK
                    // empty rather than null.
                    g.topK = g.opcoes
                        .OrderBy(op => op.score)
                        .ThenBy(op => DistKey(op.compTotalMm))
                        .ThenBy(op => DistKey(op.distGrupoMm))
                        .ThenBy(op => op.densidade)
                        .ThenBy(op => op.prioridade)
                        .ThenBy(op => op.nome, StringComparer.Ordinal)
                        .Take(TOPK_N)
                        .ToList();
                }
                catch
                {
                    g.topK = new List<OpcaoLayout>();
                }

                try
                {
                    BatchMetrics.IncrementarGrupos(1);
                    // Combinations are counted after duplicate removal, so only distinct options
                    // add to the batch total.
                    BatchMetrics.IncrementarCombinacoes(g.opcoes.Count);
                }
                catch { }

                try
                {
                    // Lengths and displacements are formatted with the invariant culture, so the
                    // decimal separator in the log is '.' on any machine.
                    var sb = new StringBuilder();
                    sb.Append("  [SEL] Grupo ").Append(numGrupo).Append(" (").Append(g.grupo.Count).Append(" tubos) ehPlanta=").Append(_ehPlanta).Append(" | candidatos: ");
                    bool primeiro = true;
                    foreach (OpcaoLayout op in g.opcoes)
                    {
                        if (!primeiro) sb.Append(", ");
                        sb.Append(op.nome).Append("=").Append(op.score)
                          .Append("(comp=").Append(op.compTotalMm.ToString("0.0", CultureInfo.InvariantCulture))
                          .Append("mm,v1=").Append(op.scoreLegacy)
                          .Append(",d=").Append(op.densidade)
                          .Append(",g=").Append(op.distGrupoMm.ToString("0.0", CultureInfo.InvariantCulture))
                          .Append(")");
                        primeiro = false;
                    }
                    BatchLog.Log(sb.ToString());
                }
                catch { }

                // Grupo pequeno com Individual sem conflitos e nenhuma opção de grupo igualmente limpa
                if (g.grupo.Count <= 2 && individual != null && individual.score == 0
                    && !g.opcoes.Any(o => o.nome != "Individual" && o.score == 0))
                {
                    try
                    {
                        BatchLog.Log("  [SEL] -> Individual (early-exit: grupo<=2 e individual.score==0)");
                    }
                    catch { }
                    // Early exit: with at most two pipes, a conflict-free Individual wins outright
                    // when no group option is also conflict-free. The length comparison below is
                    // skipped and no group positions are written.
                    PromoverTopK(g, individual);
                    continue;
                }

                // Melhor opção de grupo: score, comprimento, deslocamento, densidade, prioridade
                OpcaoLayout? melhorGrupo = null;
                // Picks the best non-Individual option by comparing, in order, score, DistKey of
                // leader length, DistKey of displacement, density and priority. On a full tie the
                // option met first stays, unlike topK, which also breaks ties by name. E.g. two
                // options with score 2 whose lengths give keys 40 and 35 pick the second.
                foreach (OpcaoLayout op in g.opcoes)
                {
                    if (op.nome == "Individual") continue;
                    if (melhorGrupo == null || op.score < melhorGrupo.score)
                    {
                        melhorGrupo = op;
                    }
                    else if (op.score == melhorGrupo.score)
                    {
                        long compOp = DistKey(op.compTotalMm);
                        long compMelhor = DistKey(melhorGrupo.compTotalMm);
                        if (compOp < compMelhor)
                        {
                            melhorGrupo = op;
                        }
                        else if (compOp == compMelhor)
                        {
                            long distOp = DistKey(op.distGrupoMm);
                            long distMelhor = DistKey(melhorGrupo.distGrupoMm);
                            if (distOp < distMelhor)
                            {
                                melhorGrupo = op;
                            }
                            else if (distOp == distMelhor)
                            {
                                if (op.densidade < melhorGrupo.densidade)
                                {
                                    melhorGrupo = op;
                                }
                                else if (op.densidade == melhorGrupo.densidade && op.prioridade < melhorGrupo.prioridade)
                                {
                                    melhorGrupo = op;
                                }
                            }
                        }
                    }
                }

                // Registra quando a escolha do score atual diverge do score legado
                try
                {
                    // The legacy winner is taken over all options, Individual included, by
                    // scoreLegacy alone, keeping the first lowest.
                    OpcaoLayout? melhorLegacy = null;
                    foreach (OpcaoLayout op in g.opcoes)
                    {
                        if (melhorLegacy == null || op.scoreLegacy < melhorLegacy.scoreLegacy)
                        {
                            melhorLegacy = op;
                        }
                    }
                    // For this log, Individual counts as the choice when no group option exists or
                    // when its score is at least MARGEM_INDIVIDUAL below the best group score; the
                    // decision further down compares the scores without this margin.
                    OpcaoLayout? escolhaV2 = melhorGrupo == null
                        ? individual
                        : (individual != null && individual.score <= melhorGrupo.score - MARGEM_INDIVIDUAL ? individual : melhorGrupo);
                    if (escolhaV2 != null && melhorLegacy != null && escolhaV2.nome != melhorLegacy.nome)
                    {
                        // Divergences are counted per view type, under "?" when the column view
                        // type is null.
                        string tipoVista = _tipoVistaColuna ?? "?";
                        BatchLog.Log("  [SEL-DIV] tipoVista=" + tipoVista + " v2=" + escolhaV2.nome + "(" + escolhaV2.score.ToString() + ") v1=" + melhorLegacy.nome + "(" + melhorLegacy.scoreLegacy.ToString() + ")");
                        BatchQualityMetrics.RegistrarDivergencia(tipoVista);
                    }
                }
                catch { }

                // No group option is left (for example only Individual was offered): Individual is
                // promoted if present; otherwise the group's entries keep their current positions.
                if (melhorGrupo == null)
                {
                    if (individual != null)
                    {
                        try
                        {
                            BatchLog.Log("  [SEL] -> Individual (nenhuma opcao de grupo disponivel)");
                        }
                        catch { }
                        LogNotaDaEscolha(numGrupo, individual, g, tagsPosicionadas);
                        PromoverTopK(g, individual);
                    }
                    continue;
                }

                // The group wins only with strictly fewer conflicts, or with equal conflicts and a
                // strictly smaller DistKey of total leader length; on a full tie Individual stays.
                // E.g. at 1 vs 1 conflicts, 48 mm beats 52 mm only if DistKey maps the two to
                // different values.
                bool grupoVence;
                if (individual == null)
                {
                    grupoVence = true;
                }
                else if (melhorGrupo.score != individual.score)
                {
                    grupoVence = melhorGrupo.score < individual.score;
                }
                else
                {
                    grupoVence = DistKey(melhorGrupo.compTotalMm) < DistKey(individual.compTotalMm);
                }

                if (!grupoVence)
                {
                    try
                    {
                        BatchLog.Log(string.Format(
                            "  [SEL] -> Individual MANTIDO: conflitos {0} vs {1} ({2}), comprimento {3:F1} vs {4:F1}mm — grupo nao foi melhor",
                            individual!.score, melhorGrupo.score, melhorGrupo.nome, individual.compTotalMm, melhorGrupo.compTotalMm));
                    }
                    catch { }
                    // individual is non-null here, because a null individual sets grupoVence to
                    // true.
                    LogNotaDaEscolha(numGrupo, individual!, g, tagsPosicionadas);
                    PromoverTopK(g, individual!);
                    continue;
                }

                try
                {
                    BatchLog.Log(string.Format(
                        "  [SEL] -> APLICADO: {0} — conflitos {1} vs {2} (individual), comprimento {3:F1} vs {4}mm",
                        melhorGrupo.nome,
                        melhorGrupo.score,
                        individual == null ? "n/a" : individual.score.ToString(),
                        melhorGrupo.compTotalMm,
                        individual == null ? "n/a" : individual.compTotalMm.ToString("F1")));
                }
                catch { }
                LogNotaDaEscolha(numGrupo, melhorGrupo, g, tagsPosicionadas);
                PromoverTopK(g, melhorGrupo);

                // Applies the winner by matching position k to pipe k, so posicoes needs at least
                // g.grupo.Count entries. The per-tag leader direction follows the same rule used
                // when summing leader lengths.
                for (int k = 0; k < g.grupo.Count; k++)
                {
                    TuboEntry entry = g.grupo[k];
                    entry.uTag = melhorGrupo.posicoes[k].Item1;
                    entry.vTag = melhorGrupo.posicoes[k].Item2;
                    entry.leaderVertical = melhorGrupo.lvPorTag != null && k < melhorGrupo.lvPorTag.Count ? melhorGrupo.lvPorTag[k] : melhorGrupo.leaderVertical;
                    // groupId and scoreAplicado mark the entry as placed by this group; entries of
                    // groups that keep Individual are not touched.
                    entry.groupId = numGrupo;
                    entry.scoreAplicado = melhorGrupo.score;
                    long elId = entry.ElId;
                    // Tags already in the list are replaced in place. New ones are appended and
                    // indexed, so a later group sharing the ElId updates that same slot.
                    if (indicePorElId.TryGetValue(elId, out int idx))
                    {
                        tagsPosicionadas[idx] = (melhorGrupo.posicoes[k].Item1, melhorGrupo.posicoes[k].Item2, entry);
                    }
                    else
                    {
                        indicePorElId[elId] = tagsPosicionadas.Count;
                        tagsPosicionadas.Add((melhorGrupo.posicoes[k].Item1, melhorGrupo.posicoes[k].Item2, entry));
                    }
                }
            }

            // Runs once after every group is processed, so it sees each group's final topK.
            if (MEMORIA_ALTERNATIVAS)
            {
                RegistrarMemoriaAlternativas(gruposAvaliados);
            }
        }

        // Tags individuais com leader horizontal na mesma fileira V e com faixas U sobrepostas
        // são escalonadas em V para desfazer leaders colineares.
        private void EscalonarFileirasNaoPlanta(List<TuboEntry> entries, List<(double, double, TuboEntry)> tagsPos)
        {
            try
            {
                // tolV is half a tag height: tags whose V differs by less than this count as one
                // row. passoV is a full tag height plus the margin, the spacing used between
                // staggered tags.
                double tolV = _meiaV;
                double passoV = 2d * _meiaV + _margem;
                var indicePorElId = new Dictionary<long, int>();
                for (int i = 0; i < tagsPos.Count; i++)
                {
                    indicePorElId[tagsPos[i].Item3.ElId] = i;
                }

                var fileiras = new List<List<TuboEntry>>();
                // Only tags with groupId < 0 and horizontal leaders take part, visited from lowest
                // V upward. A tag joins the first row whose first member is within tolV in V and
                // whose tag-to-pipe U span overlaps at least one member's span; otherwise it opens
                // a new row. E.g. with _meiaV = 1, tags at v 10.0 and 10.4 with spans [0, 5] and
                // [3, 8] share a row; spans [0, 5] and [6, 8] do not.
                foreach (TuboEntry e in entries.Where(x => x.groupId < 0 && !x.leaderVertical).OrderBy(x => x.vTag))
                {
                    double uMin = Math.Min(e.uTag, e.uPipe);
                    double uMax = Math.Max(e.uTag, e.uPipe);
                    bool alocada = false;
                    foreach (List<TuboEntry> fileira in fileiras)
                    {
                        if (Math.Abs(e.vTag - fileira[0].vTag) >= tolV) continue;
                        bool sobrepoe = false;
                        foreach (TuboEntry outra in fileira)
                        {
                            double oMin = Math.Min(outra.uTag, outra.uPipe);
                            double oMax = Math.Max(outra.uTag, outra.uPipe);
                            // Strict comparisons: spans that only touch at an end do not overlap.
                            if (uMin < oMax && uMax > oMin)
                            {
                                sobrepoe = true;
                                break;
                            }
                        }
                        if (sobrepoe)
                        {
                            fileira.Add(e);
                            alocada = true;
                            break;
                        }
                    }
                    if (!alocada)
                    {
                        fileiras.Add(new List<TuboEntry> { e });
                    }
                }

                int escalonadas = 0;
                foreach (List<TuboEntry> fileira in fileiras)
                {
                    if (fileira.Count < 2) continue;
                    // After sorting by U the first tag stays in place; the k-th tag is moved to
                    // vBase + k*passoV (vBase is the lowest v in the row), clamped to the view. For example, with
                    // _meiaV=1, _margem=0.5 the tags move to vBase+2.5, vBase+5.0 and so on.
                    double vBase = fileira.Min(x => x.vTag);
                    fileira.Sort((t1, t2) => t1.uTag.CompareTo(t2.uTag));
                    for (int k = 1; k < fileira.Count; k++)
                    {
                        TuboEntry entry = fileira[k];
                        double vNovo = ClampUv(entry.uTag, vBase + k * passoV).Item2;
                        if (Math.Abs(vNovo - entry.vTag) < LEADER_SEG_MIN_FT) continue;
                        var ignorar = new HashSet<long> { entry.ElId };
                        // A target is rejected if it hits an obstacle, leaves the view, overlaps
                        // another tag or raises the leader penalty against other tags, with the
                        // tag itself ignored in these checks. A rejected tag stays put, while
                        // later tags still aim at their own k-based height, so the ladder can have
                        // gaps.
                        if (ContarConflitos(entry.uTag, vNovo, ignorar, true) > 0
                            || ForaDaVista(entry.uTag, vNovo)
                            || ConflitaComAlgumaTag(entry.uTag, vNovo, tagsPos, ignorar))
                        {
                            continue;
                        }
                        int penalAtual = PenalidadeLeaderContraExternos(entry, entry.uTag, entry.vTag, entry.leaderVertical, tagsPos, ignorar);
                        if (PenalidadeLeaderContraExternos(entry, entry.uTag, vNovo, entry.leaderVertical, tagsPos, ignorar) > penalAtual) continue;

                        entry.vTag = vNovo;
                        // The entry's vTag is already updated; the tuple is mirrored only when the
                        // tag is in tagsPos.
                        if (indicePorElId.TryGetValue(entry.ElId, out int idx))
                        {
                            tagsPos[idx] = (entry.uTag, vNovo, entry);
                        }
                        escalonadas++;
                    }
                }

                if (escalonadas > 0)
                {
                    BatchLog.Log("  ET.09c (nao-planta) EscalonarFileiras: " + escalonadas.ToString() + " tag(s) escalonada(s) em V (leaders colineares desfeitos)");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and tags moved before the failure keep their
                // new places.
                try
                {
                    BatchLog.LogErro("EscalonarFileirasNaoPlanta", ex);
                }
                catch { }
            }
        }

        // Separa em V as tags empilhadas na mesma coluna U; se o limite da vista impedir
        // descer, as tags acima são empurradas para cima.
        private void DeOverlapGlobal(List<TuboEntry> paraTagear, List<(double, double, TuboEntry)> tagsPosicionadas)
        {
            var indicePorElId = new Dictionary<long, int>();
            for (int i = 0; i < tagsPosicionadas.Count; i++)
            {
                indicePorElId[tagsPosicionadas[i].Item3.ElId] = i;
            }
            double passoV = 2d * _meiaV + _margem;

            // A tag joins the first column whose first member's uTag is within one tag width (2 *
            // _meiaU); group tags stay out unless BUMP_MOVE_GRUPOS is set. There is no V proximity
            // test, so every tag at a similar U shares one column.
            var colunas = new List<List<TuboEntry>>();
            foreach (TuboEntry e in paraTagear)
            {
                if (!BUMP_MOVE_GRUPOS && e.groupId >= 0) continue;
                bool alocada = false;
                foreach (List<TuboEntry> coluna in colunas)
                {
                    if (Math.Abs(e.uTag - coluna[0].uTag) < 2d * _meiaU)
                    {
                        coluna.Add(e);
                        alocada = true;
                        break;
                    }
                }
                if (!alocada)
                {
                    colunas.Add(new List<TuboEntry> { e });
                }
            }

            foreach (List<TuboEntry> coluna in colunas)
            {
                if (coluna.Count < 2) continue;
                // Columns are sorted top to bottom by V, and each tag closer than passoV under the
                // one above is moved to exactly passoV below it.
                coluna.Sort((t1, t2) => t2.vTag.CompareTo(t1.vTag));
                for (int m = 1; m < coluna.Count; m++)
                {
                    if (coluna[m - 1].vTag - coluna[m].vTag >= passoV) continue;

                    double vAlvo = coluna[m - 1].vTag - passoV;
                    double vNovo = ClampUv(coluna[m].uTag, vAlvo).Item2;
                    coluna[m].vTag = vNovo;
                    // If the clamp kept the tag more than LEADER_SEG_MIN_FT above its target, the
                    // view edge stopped it, so the tags above are pushed up in turn. E.g. passoV
                    // 2.5, tags at 10 and 9, view floor at 8.5: the lower tag lands at 8.5 instead
                    // of 7.5, and the upper one rises to 11.
                    if (vNovo > vAlvo + LEADER_SEG_MIN_FT)
                    {
                        for (int q = m - 1; q >= 0; q--)
                        {
                            double vMinimo = coluna[q + 1].vTag + passoV;
                            // Stops at the first tag that already clears the one below by passoV,
                            // since this push does not reach the tags above it.
                            if (coluna[q].vTag >= vMinimo) break;
                            double vSubido = ClampUv(coluna[q].uTag, vMinimo).Item2;
                            coluna[q].vTag = vSubido;
                            if (indicePorElId.TryGetValue(coluna[q].ElId, out int idxQ))
                            {
                                tagsPosicionadas[idxQ] = (coluna[q].uTag, vSubido, coluna[q]);
                            }
                        }
                    }
                    if (indicePorElId.TryGetValue(coluna[m].ElId, out int idxM))
                    {
                        tagsPosicionadas[idxM] = (coluna[m].uTag, vNovo, coluna[m]);
                    }
                }
            }
        }

        // Aproxima tags ruins do seu tubo: move direto para um candidato livre ou
        // empurra a tag bloqueadora para outra posição válida (bump).
        private void DeslocamentoCascata(List<TuboEntry> entries, List<(double, double, TuboEntry)> tagsPos)
        {
            // Bad tags come from IdentificarRuins; with none, the pass does nothing and shows no
            // report.
            List<TuboEntry> ruinsIniciais = IdentificarRuins(entries);
            if (ruinsIniciais.Count == 0)
            {
                return;
            }
            // Each iteration moves at most one bad tag, directly or with one bump, so the cap is
            // twice the initial bad count: 3 bad tags allow at most 6 iterations. The loop also
            // ends when no tag is bad or an iteration moves nothing.
            int maxIteracoes = ruinsIniciais.Count * 2;
            int iteracoes = 0;
            int diretos = 0;
            int bumps = 0;
            var relatorio = new List<string>();

            for (int iter = 0; iter < maxIteracoes; iter++)
            {
                iteracoes = iter + 1;
                // The bad list is rebuilt each iteration, since the previous move changed tag
                // positions.
                List<TuboEntry> ruins = IdentificarRuins(entries);
                if (ruins.Count == 0)
                {
                    break;
                }
                bool moveu = false;
                foreach (TuboEntry ruim in ruins)
                {
                    double distAtual = DistMmFolha(ruim.uTag, ruim.vTag, ruim.uPipe, ruim.vPipe);
                    var ignRDens = new HashSet<long> { ruim.ElId };
                    // Candidates are tried nearest to the pipe first, measured on the sheet in mm,
                    // with lower normalized density breaking ties.
                    List<(double, double)> candidatos = GerarCandidatosRadiais(ruim)
                        .OrderBy(c => DistMmFolha(c.Item1, c.Item2, ruim.uPipe, ruim.vPipe))
                        .ThenBy(c => DensidadeNormalizada(c.Item1, c.Item2, ignRDens))
                        .ToList();
                    var ignR = new HashSet<long> { ruim.ElId };
                    int penalAtualR = PenalidadeLeaderContraExternos(ruim, ruim.uTag, ruim.vTag, ruim.leaderVertical, tagsPos, ignR);

                    foreach (var (uCand, vCand) in candidatos)
                    {
                        double distNova = DistMmFolha(uCand, vCand, ruim.uPipe, ruim.vPipe);
                        // A candidate must shorten the tag-to-pipe distance by at least
                        // LEADER_BIN_MM; e.g. with a 2 mm bin, a tag 20 mm away only accepts spots
                        // under 18 mm.
                        if (distNova >= distAtual - LEADER_BIN_MM) continue;
                        var ignorar = new HashSet<long> { ruim.ElId };
                        if (ContarConflitos(uCand, vCand, ignorar, true) > 0
                            || ForaDaVista(uCand, vCand)
                            || PenalidadeLeaderContraExternos(ruim, uCand, vCand, ruim.leaderVertical, tagsPos, ignorar) > penalAtualR)
                        {
                            continue;
                        }

                        // Group tags returned as blockers can only be bumped when BUMP_MOVE_GRUPOS
                        // is set.
                        TuboEntry bloqueador = IdentificarBloqueador(uCand, vCand, ruim, tagsPos);
                        if (bloqueador != null && !BUMP_MOVE_GRUPOS && bloqueador.groupId >= 0) continue;

                        if (bloqueador == null)
                        {
                            MoverTag(ruim, uCand, vCand, tagsPos);
                            relatorio.Add($"iter{iter + 1} DIRETO {NomeCurto(ruim),-22} {distAtual,6:F1}mm -> {distNova,6:F1}mm");
                            diretos++;
                            moveu = true;
                            break;
                        }

                        // A bump only frees the spot if the blocker is the sole tag in the way, so
                        // the candidate is dropped when any other tag also conflicts there.
                        if (ConflitaComAlgumaTag(uCand, vCand, tagsPos, new HashSet<long> { ruim.ElId, bloqueador.ElId })) continue;

                        // The blocker's new spot is checked against a list with both tags removed
                        // and the bad tag already at its candidate, so the blocker cannot land on
                        // that new position and is not blocked by its own old one.
                        List<(double, double, TuboEntry)> semRuimEBloqueador = tagsPos
                            .Where(t => t.Item3.ElId != ruim.ElId && t.Item3.ElId != bloqueador.ElId)
                            .ToList();
                        semRuimEBloqueador.Add((uCand, vCand, ruim));
                        var ignXDens = new HashSet<long> { bloqueador.ElId };
                        List<(double, double)> candidatosBloqueador = GerarCandidatosRadiais(bloqueador)
                            .OrderBy(c => DistMmFolha(c.Item1, c.Item2, bloqueador.uPipe, bloqueador.vPipe))
                            .ThenBy(c => DensidadeNormalizada(c.Item1, c.Item2, ignXDens))
                            .ToList();
                        int penalAtualX = PenalidadeLeaderContraExternos(bloqueador, bloqueador.uTag, bloqueador.vTag, bloqueador.leaderVertical, tagsPos, ignXDens);

                        bool empurrou = false;
                        // The blocker need not get closer to its pipe: the nearest spot that is
                        // clash-free, in view and no worse in leader penalty is taken.
                        foreach (var (uX, vX) in candidatosBloqueador)
                        {
                            var ignRX = new HashSet<long> { ruim.ElId, bloqueador.ElId };
                            if (ContarConflitos(uX, vX, ignRX, true) <= 0
                                && !ForaDaVista(uX, vX)
                                && !ConflitaComAlgumaTag(uX, vX, semRuimEBloqueador, ignXDens)
                                && PenalidadeLeaderContraExternos(bloqueador, uX, vX, bloqueador.leaderVertical, semRuimEBloqueador, ignXDens) <= penalAtualX)
                            {
                                // Both moves are committed only once the blocker has a place, so a
                                // failed bump leaves both tags untouched.
                                MoverTag(ruim, uCand, vCand, tagsPos);
                                MoverTag(bloqueador, uX, vX, tagsPos);
                                relatorio.Add($"iter{iter + 1} BUMP   {NomeCurto(ruim),-22} {distAtual,6:F1}mm -> {distNova,6:F1}mm  (empurrou {NomeCurto(bloqueador)})");
                                bumps++;
                                moveu = true;
                                empurrou = true;
                                break;
                            }
                        }
                        if (empurrou)
                        {
                            break;
                        }
                    }
                    // Breaking after one move restarts the search with a fresh bad list.
                    if (moveu)
                    {
                        break;
                    }
                }
                if (!moveu)
                {
                    break;
                }
            }

            if (_Mostrar(false))
            {
                MostrarRelatorioBump(ruinsIniciais, iteracoes, maxIteracoes, diretos, bumps, relatorio, entries);
            }
        }

        // Verdadeiro se a tag nova sobrepõe outra tag, cruza seu leader ou se um dos
        // leaders atravessa a cabeça da outra tag.
        private bool ConflitoVisualEntreNovas(TuboEntry nova, List<TuboEntry> entries)
        {
            // The new tag's leader is two segments, tag to elbow and elbow to pipe; the elbow is
            // computed once and tested against every other entry.
            var (cotoveloU, cotoveloV) = CotoveloLeaderUv(nova.uTag, nova.vTag, nova.uPipe, nova.vPipe, nova.leaderVertical);
            foreach (TuboEntry outra in entries)
            {
                if (outra.ElId == nova.ElId) continue;

                // Heads overlap when their centers are closer than a full tag width in U and a
                // full tag height in V; edges that touch exactly do not count.
                if (Math.Abs(nova.uTag - outra.uTag) < 2d * _meiaU && Math.Abs(nova.vTag - outra.vTag) < 2d * _meiaV)
                {
                    return true;
                }
                if (LeadersSeCruzamUv(nova.uTag, nova.vTag, nova.uPipe, nova.vPipe, nova.leaderVertical,
                        outra.uTag, outra.vTag, outra.uPipe, outra.vPipe, outra.leaderVertical))
                {
                    return true;
                }

                // The other tag's head is a rectangle reaching _meiaU and _meiaV from its center,
                // and each of the new leader's two segments is tested against it.
                ObstaculoRect cabecaOutra = ObstaculoRect.FromAABB(outra.uTag - _meiaU, outra.vTag - _meiaV, outra.uTag + _meiaU, outra.vTag + _meiaV, 0L, TipoObstaculo.HeadTag);
                if (SegmentoCruzaObstaculoUv(nova.uTag, nova.vTag, cotoveloU, cotoveloV, cabecaOutra)
                    || SegmentoCruzaObstaculoUv(cotoveloU, cotoveloV, nova.uPipe, nova.vPipe, cabecaOutra))
                {
                    return true;
                }

                // The test also runs the other way: the other tag's two-segment leader is checked
                // against the new tag's head.
                var (cotoveloOutraU, cotoveloOutraV) = CotoveloLeaderUv(outra.uTag, outra.vTag, outra.uPipe, outra.vPipe, outra.leaderVertical);
                ObstaculoRect cabecaNova = ObstaculoRect.FromAABB(nova.uTag - _meiaU, nova.vTag - _meiaV, nova.uTag + _meiaU, nova.vTag + _meiaV, 0L, TipoObstaculo.HeadTag);
                if (SegmentoCruzaObstaculoUv(outra.uTag, outra.vTag, cotoveloOutraU, cotoveloOutraV, cabecaNova)
                    || SegmentoCruzaObstaculoUv(cotoveloOutraU, cotoveloOutraV, outra.uPipe, outra.vPipe, cabecaNova))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
