/*
 * Resolves overlaps between placed tags, aligns clusters of loose tags into rows or columns, and
 * draws debug rectangles for obstacles, tags and leaders inside the Revit document. Tag positions
 * live twice: in each TuboEntry (uTag, vTag) and as tuples in the shared tagsPos list that the
 * collision tests read. MoverTag keeps the two in step, so every repositioning goes through it.
 * The overlap pass and the alignment pass score candidate positions with the same collision
 * helpers (ConflitaComAlgumaTag, ForaDaVista). The bump report recomputes the remaining far tags.
 * The debug drawers each open their own transaction and do nothing unless DEBUG_OBSTACULOS is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {

        // ═══════════════════════════════════════════════
        //  ET.11 — Reposicionamento final (sem sobreposição)
        // ═══════════════════════════════════════════════
        private void ResolverSobreposicaoFinal(List<TuboEntry> entries, List<(double u, double v, TuboEntry e)> tagsPos)
        {
            // Only entries that visually clash with another new tag become candidates; if none
            // clash the method returns before building any log or report.
            var candidatos = new List<TuboEntry>();
            foreach (var e in entries)
                if (ConflitoVisualEntreNovas(e, entries)) candidatos.Add(e);

            if (candidatos.Count == 0) return;

            // Compare(a, b) is dist(b).CompareTo(dist(a)), so entries whose tag is farthest from
            // its nearest visual neighbour come first. Ties fall back to descending ElId so the
            // order is deterministic.
            candidatos.Sort((a, b) =>
            {
                double va = DistVisualAoVizinhoUv(b.uTag, b.vTag, entries, b.ElId);
                double vb = DistVisualAoVizinhoUv(a.uTag, a.vTag, entries, a.ElId);
                int byDist = va.CompareTo(vb); return byDist != 0 ? byDist : b.ElId.CompareTo(a.ElId);
            });

            int movidas = 0;
            var log = new List<string>();

            foreach (var entry in candidatos)
            {
                // Conflict is re-checked here because moving an earlier candidate can already have
                // cleared this one.
                if (!ConflitoVisualEntreNovas(entry, entries))
                {
                    log.Add($"{NomeCurto(entry),-22} ja resolvido pelo movimento de vizinha — mantido");
                    continue;
                }

                List<(double u, double v)> posicoes;

                // Grouped entries stay near their current spot when group bumping is off. Twelve
                // cross-shaped offsets are tried at one, two and three tag heights or widths. For
                // example, if _meiaV = 0.01 and _margem = 0.005, stepV = 0.025 and the vertical
                // offsets are ±0.025, ±0.05 and ±0.075.
                if (!BUMP_MOVE_GRUPOS && entry.groupId >= 0)
                {
                    posicoes = new List<(double u, double v)>();
                    double stepV = 2.0 * _meiaV + _margem;
                    double stepU = 2.0 * _meiaU + _margem;
                    for (int k = 1; k <= 3; k++)
                    {
                        posicoes.Add((entry.uTag, entry.vTag + k * stepV));
                        posicoes.Add((entry.uTag, entry.vTag - k * stepV));
                        posicoes.Add((entry.uTag + k * stepU, entry.vTag));
                        posicoes.Add((entry.uTag - k * stepU, entry.vTag));
                    }
                }
                else
                {
                    posicoes = GerarCandidatosRadiais(entry);
                }

                // The entry's own tag is ignored so it never collides with itself at its old
                // position.
                var ignE = new HashSet<long> { entry.ElId };

                double clipU = entry.uTag, clipV = entry.vTag;
                int melhorPen = int.MaxValue;
                bool achou = false;

                // The current position's score, including its own conflict and out-of-view flags,
                // is the baseline. A candidate is taken only if it scores strictly lower, so the
                // tag stays put when nothing beats where it is.
                melhorPen = ScoreCandidatoReposicionamento(entry.uTag, entry.vTag, tagsPos, ignE, ConflitaComAlgumaTag(entry.uTag, entry.vTag, tagsPos, ignE), ForaDaVista(entry.uTag, entry.vTag), entry);

                // First pass accepts only positions free of tag overlap and inside the view.
                // Because the comparison is strict, the earliest of equally scored positions wins.
                foreach (var (cu, cv) in posicoes)
                {
                    bool conflitaTag = ConflitaComAlgumaTag(cu, cv, tagsPos, ignE);
                    bool foraVista   = ForaDaVista(cu, cv);
                    if (conflitaTag || foraVista) continue;
                    int pen = ScoreCandidatoReposicionamento(cu, cv, tagsPos, ignE, false, false, entry);
                    if (pen < melhorPen) { melhorPen = pen; clipU = cu; clipV = cv; achou = true; }
                }

                // Fallback pass, reached only when no clean position beat the baseline.
                // Conflicting or out-of-view positions are scored with their flags, so a less bad
                // spot can still be chosen.
                if (!achou)
                {
                    foreach (var (cu, cv) in posicoes)
                    {
                        bool conflitaTag = ConflitaComAlgumaTag(cu, cv, tagsPos, ignE);
                        bool foraVista   = ForaDaVista(cu, cv);
                        int pen = ScoreCandidatoReposicionamento(cu, cv, tagsPos, ignE,
                                        conflitaTag, foraVista, entry);
                        if (pen < melhorPen) { melhorPen = pen; clipU = cu; clipV = cv; achou = true; }
                    }
                }

                if (achou)
                {
                    // Distances are measured on the sheet before and after the move, for the log
                    // only.
                    double distOld = DistMmFolha(entry.uTag, entry.vTag, entry.uPipe, entry.vPipe);
                    double distNew = DistMmFolha(clipU, clipV, entry.uPipe, entry.vPipe);

                    MoverTag(entry, clipU, clipV, tagsPos);
                    movidas++;
                    log.Add($"{NomeCurto(entry),-22} {distOld,6:F1}mm -> {distNew,6:F1}mm  (score={melhorPen})");
                }
                else
                {
                    log.Add($"{NomeCurto(entry),-22} NAO ACHOU POSICAO ALTERNATIVA");
                }
            }

            // The summary is built only when _Mostrar(false) allows it. The detected count is the
            // number of initial candidates, including those later resolved by a neighbour's move.
            if (_Mostrar(false))
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("ET.08b — GARANTIA FINAL (SEM SOBREPOSICAO ENTRE TAGS)");
                sb.AppendLine(new string('=', 62));
                sb.AppendLine();
                sb.AppendLine($"Tags sobrepostas detectadas : {candidatos.Count}");
                sb.AppendLine($"Tags reposicionadas         : {movidas}");
                sb.AppendLine();
                if (log.Count > 0)
                {
                    sb.AppendLine("Log:");
                    foreach (var l in log) sb.AppendLine($"  {l}");
                }
                _Relatorio("Resumo técnico da verificação final: tags que se sobrepunham e para onde foram movidas.",
                    "Relatório de sobreposição de tags", sb.ToString());
            }
        }

        /// <summary>
        /// ET.09c — alinhamento ortogonal das tags livres. Agrupa as tags por proximidade
        /// e alinha cada grupo de 3 ou mais em coluna ou em linha.
        /// O alinhamento só é aplicado se todas as tags do grupo passarem nas guardas:
        /// deslocamento limitado, sem conflitos, dentro da vista, sem sobrepor outras tags
        /// e sem piorar as leaders.
        /// </summary>
        private void AlinharTagsAcumuladas(List<TuboEntry> entries, List<(double u, double v, TuboEntry e)> tagsPos)
        {
            try
            {
                // Alignment needs at least three tags overall and at least three ungrouped ones;
                // grouped entries are never aligned.
                if (!ALINHAMENTO_FINAL || entries == null || entries.Count < 3) return;
                var livres = entries.Where(e => e.groupId < 0).ToList();
                if (livres.Count < 3) return;

                // Agrupa por contiguidade local (Δu < 3·meiaU E Δv < 3·meiaV).
                double prL = 3.0 * _meiaU, prV = 3.0 * _meiaV;
                // Single-linkage clustering: a tag joins a cluster when it is near any one of its
                // members. If it bridges several clusters, they are merged into the first one hit.
                // Visiting in ElId order keeps the result repeatable.
                var clusters = new List<List<TuboEntry>>();
                foreach (var item in livres.OrderBy(x => x.ElId))
                {
                    var hits = new List<List<TuboEntry>>();
                    // The inner break makes each cluster appear in hits at most once, however many
                    // of its members are near.
                    foreach (var cl in clusters)
                        foreach (var m in cl)
                            if (Math.Abs(item.uTag - m.uTag) < prL && Math.Abs(item.vTag - m.vTag) < prV)
                            { hits.Add(cl); break; }
                    if (hits.Count == 0) { clusters.Add(new List<TuboEntry> { item }); continue; }
                    hits[0].Add(item);
                    for (int k = 1; k < hits.Count; k++)
                    {
                        hits[0].AddRange(hits[k]);
                        clusters.Remove(hits[k]);
                    }
                }

                int checados = 0, alinhados = 0;
                // Guard radius: no tag may move farther than one and a half vertical steps from
                // where it is.
                double tol = 1.5 * _vStep;
                foreach (var group in clusters)
                {
                    if (group.Count < 3) continue;

                    // Spacing is at least one tag height plus margin. For example, with _vStep =
                    // 0.02 and 2·_meiaV + _margem = 0.025, passoV = 0.025.
                    double passoV = Math.Max(_vStep, 2.0 * _meiaV + _margem);
                    double passoL = Math.Max(2.0 * _meiaU + _espaco, 2.0 * _meiaU + _margem);
                    double minU = group.Min(e => e.uTag), maxU = group.Max(e => e.uTag);
                    double minV = group.Min(e => e.vTag), maxV = group.Max(e => e.vTag);
                    // A cluster that is no wider than it is tall is stacked into a column (shared
                    // u); otherwise it is laid out as a row (shared v).
                    bool eixoHoriz = (maxU - minU) <= (maxV - minV);

                    var alvo = new Dictionary<TuboEntry, (double u, double v)>();
                    HashSet<long> grupoIds;
                    bool alvoOk = true;
                    if (eixoHoriz)
                    {
                        // Column: every tag gets the median u. Tags are stacked downward from the
                        // topmost v in descending v order, so their vertical order is kept.
                        double uMediano = Mediana(group.Select(e => e.uTag).ToList());
                        var porV = group.OrderByDescending(e => e.vTag).ThenBy(e => e.ElId).ToList();
                        double vTop = porV[0].vTag;
                        for (int k = 0; k < porV.Count; k++)
                            alvo[porV[k]] = (uMediano, vTop - k * passoV);
                    }
                    else
                    {
                        // Row: every tag gets the median v and is spaced rightward from the
                        // smallest u in ascending u order.
                        double vMediano = Mediana(group.Select(e => e.vTag).ToList());
                        var porU = group.OrderBy(e => e.uTag).ThenBy(e => e.ElId).ToList();
                        double uBase = porU[0].uTag;
                        for (int k = 0; k < porU.Count; k++)
                            alvo[porU[k]] = (uBase + k * passoL, vMediano);
                    }

                    grupoIds = new HashSet<long>(group.Select(e => e.ElId));
                    // Every tag in the cluster must pass every guard; the first failure marks the
                    // whole cluster and stops checking.
                    foreach (var item in group)
                    {
                        var (au, av) = alvo[item];
                        double vsx = au - item.uTag, vsy = av - item.vTag;
                        if (Math.Sqrt(vsx * vsx + vsy * vsy) > tol) { alvoOk = false; break; }

                        // Cluster members and the tag itself are excluded, since they are all
                        // moving together.
                        var ignA = new HashSet<long>(grupoIds) { item.ElId };
                        // ContarConflitos is called with ignorarFisico set and must report no
                        // conflicts at the target.
                        if (ContarConflitos(au, av, ignA, ignorarFisico: true) > 0) { alvoOk = false; break; }
                        if (ForaDaVista(au, av)) { alvoOk = false; break; }
                        // Overlap is tested only against tags outside the cluster, because
                        // members' old positions are about to change.
                        if (ConflitaComAlgumaTag(au, av, tagsPos, grupoIds)) { alvoOk = false; break; }

                        // The leader penalty against external items is compared at the old and the
                        // new position; any increase rejects the cluster.
                        int penBase = PenalidadeLeaderContraExternos(item, item.uTag, item.vTag,
                            item.leaderVertical, tagsPos, ignA);
                        int penAlvo = PenalidadeLeaderContraExternos(item, au, av,
                            item.leaderVertical, tagsPos, ignA);
                        if (penAlvo > penBase) { alvoOk = false; break; }

                        // Counts how many other tags' elbow leaders cross this tag's box at the
                        // target versus at its current place; more crossings at the target rejects
                        // the cluster.
                        int pbAlvo = 0, pbBase = 0;
                        var obsTagAlvo = ObstaculoRect.FromAABB(au - _meiaU, av - _meiaV, au + _meiaU, av + _meiaV, 0L, TipoObstaculo.HeadTag);
                        var obsTagBase = ObstaculoRect.FromAABB(item.uTag - _meiaU, item.vTag - _meiaV, item.uTag + _meiaU, item.vTag + _meiaV, 0L, TipoObstaculo.HeadTag);
                        foreach (var (oU, oV, other) in tagsPos)
                        {
                            if (other == null || other.ElId == item.ElId) continue;
                            var (cU, cV) = CotoveloLeaderUv(oU, oV, other.uPipe, other.vPipe, other.leaderVertical);
                            if (SegmentoCruzaObstaculoUv(oU, oV, cU, cV, obsTagAlvo)
                                || SegmentoCruzaObstaculoUv(cU, cV, other.uPipe, other.vPipe, obsTagAlvo))
                                pbAlvo++;
                            if (SegmentoCruzaObstaculoUv(oU, oV, cU, cV, obsTagBase)
                                || SegmentoCruzaObstaculoUv(cU, cV, other.uPipe, other.vPipe, obsTagBase))
                                pbBase++;
                        }
                        if (pbAlvo > pbBase) { alvoOk = false; break; }
                    }
                    // A rejected cluster is counted and left entirely untouched: there are no
                    // partial moves.
                    if (!alvoOk) { checados++; continue; }

                    // All guards passed, so every member is moved through MoverTag to keep tagsPos
                    // in sync.
                    foreach (var item in group)
                    {
                        var (au, av) = alvo[item];
                        MoverTag(item, au, av, tagsPos);
                    }
                    alinhados++;
                }
                if (alinhados > 0 || checados > 0)
                    Artemis.BackEnd.Detalhamento.BatchLog.Log(
                        "  [ALINH] ET.09c: " + alinhados + " cluster(s) alinhado(s), " + checados + " abortado(s) pelas guardas");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed so alignment can never abort the command; a
                // failing logger is swallowed too.
                try { Artemis.BackEnd.Detalhamento.BatchLog.LogErro("AlinharTagsAcumuladas", ex); }
                catch { }
            }

            // Mediana aritmética (para eixo de alinhamento sem viés de outliers).
            static double Mediana(List<double> xs)
            {
                // Sorts the given list in place. For [1, 3, 2, 4]: sorted, n = 2, even count, so
                // it returns (2 + 3) / 2 = 2.5. Callers pass clusters of three or more, so the
                // list is never empty.
                xs.Sort();
                int n = xs.Count / 2;
                return (xs.Count % 2 == 1) ? xs[n] : (xs[n - 1] + xs[n]) / 2.0;
            }
        }

        // ═══════════════════════════════════════════════
        //  ET.08 — Identifica tags que distam mais que 50mm
        //  do elemento no papel, da mais distante para a
        //  mais próxima
        // ═══════════════════════════════════════════════
        private List<TuboEntry> IdentificarRuins(List<TuboEntry> entries)
        {
            // Grouped entries are included only when group bumping is enabled. Only tags farther
            // than DIST_RUIM_MM on the sheet qualify, and they are returned farthest first.
            return entries
                .Where(e => (BUMP_MOVE_GRUPOS || e.groupId < 0)
                         && DistMmFolha(e.uTag, e.vTag, e.uPipe, e.vPipe) > DIST_RUIM_MM)
                .OrderByDescending(e => DistMmFolha(e.uTag, e.vTag, e.uPipe, e.vPipe))
                .ToList();
        }

        /// <summary>
        /// Builds 52 candidate tag centres around the pipe: four orthogonal positions just outside
        /// it, then six rings of eight points. The orthogonal ones come first, so they win ties
        /// under the strict comparison used when scoring.
        /// </summary>
        private List<(double u, double v)> GerarCandidatosRadiais(TuboEntry e)
        {
            var lista = new List<(double u, double v)>();
            // Each orthogonal candidate clears the pipe radius, the offset and half the tag size
            // along its own axis.
            double raioEfetivo = e.raioFt;

            // 4 ortogonais colados (mais próximos do centro)
            lista.Add((e.uPipe + raioEfetivo + _offset + _meiaU, e.vPipe));
            lista.Add((e.uPipe,                         e.vPipe + raioEfetivo + _offset + _meiaV));
            lista.Add((e.uPipe - raioEfetivo - _offset - _meiaU, e.vPipe));
            lista.Add((e.uPipe,                         e.vPipe - raioEfetivo - _offset - _meiaV));

            // Anéis radiais: base = raio + offset + meia_tag, passo entre anéis = 15mm, 6 anéis de 8 pontos
            double raioForaDoPipe = raioEfetivo + _offset + Math.Max(_meiaU, _meiaV);
            // Rings start beyond the larger half tag size, so a diagonal point also clears the
            // pipe. Each ring is MmP(15.0) farther out than the previous one.
            double step = MmP(15.0);

            for (int ring = 1; ring <= 6; ring++)
            {
                double r = raioForaDoPipe + ring * step;
                for (int ang = 0; ang < 8; ang++)
                {
                    // Angles step by 45°: 0°, 45°, …, 315°.
                    double fi = ang * Math.PI / 4.0;
                    double u = e.uPipe + r * Math.Cos(fi);
                    double v = e.vPipe + r * Math.Sin(fi);
                    lista.Add((u, v));
                }
            }

            return lista;
        }

        /// <summary>
        /// Converts the model-space distance with Ft2Mm and divides by _escala. For example, a
        /// distance Ft2Mm turns into 2500 mm at _escala 50 is 50 mm on the sheet.
        /// </summary>
        private double DistMmFolha(double u1, double v1, double u2, double v2)
        {
            double du = u1 - u2, dv = v1 - v2;
            return Ft2Mm(Math.Sqrt(du * du + dv * dv)) / _escala;
        }


        /// <summary>
        /// Identifica qual TuboEntry está ocupando (sobrepondo) a posição do alvoU/V.
        /// Retorna null se não achar.
        /// </summary>
        private TuboEntry IdentificarBloqueador(double u, double v, TuboEntry R,
            List<(double u, double v, TuboEntry e)> tagsPos)
        {
            // Returns the first tag in list order whose box overlaps the query box, skipping R
            // itself. Two equal boxes centred at the points overlap when the centres are closer
            // than a full width and a full height.
            foreach (var (cu, cv, bloq) in tagsPos)
            {
                if (bloq.ElId == R.ElId) continue;
                // Strict comparisons mean boxes that only touch edge to edge are not blockers.
                if (Math.Abs(u - cu) < 2 * _meiaU && Math.Abs(v - cv) < 2 * _meiaV)
                    return bloq;
            }
            return null;
        }

        /// <summary>
        /// Verifica se a posição (u,v) colide com qualquer tag (exceto as do ignorar set).
        /// </summary>
        private bool ConflitaComAlgumaTag(double u, double v,
            List<(double u, double v, TuboEntry e)> tagsSim,
            HashSet<long> ignorar)
        {
            // Same box-overlap test as IdentificarBloqueador, but any ElId in the ignore set is
            // skipped and only a yes/no answer is returned.
            foreach (var (cu, cv, bloq) in tagsSim)
            {
                if (ignorar.Contains(bloq.ElId)) continue;
                if (Math.Abs(u - cu) < 2 * _meiaU && Math.Abs(v - cv) < 2 * _meiaV)
                    return true;
            }
            return false;
        }

        /// <summary>Atualiza uTag/vTag do TuboEntry E na lista tagsPos compartilhada.</summary>
        private void MoverTag(TuboEntry e, double u, double v,
            List<(double u, double v, TuboEntry e)> tagsPos)
        {
            // The entry is updated first. The tuple in tagsPos must then be replaced, because
            // tuples are values and would otherwise keep the stale position.
            e.uTag = u;
            e.vTag = v;
            // Conflict count is zeroed so it gets recomputed for the new position.
            e.conflitos = 0; // recalcular depois do reposicionamento
            // Only the first tuple with a matching ElId is replaced. If none matches, tagsPos is
            // left unchanged.
            for (int i = 0; i < tagsPos.Count; i++)
            {
                if (tagsPos[i].e.ElId == e.ElId)
                {
                    tagsPos[i] = (u, v, e);
                    return;
                }
            }
        }

        /// <summary>Nome curto (22 chars) pra log.</summary>
        private string NomeCurto(TuboEntry e)
        {
            try
            {
                // Truncated to 22 characters to fit the left-aligned 22-wide column used in the
                // logs. Any exception reading the family name yields "?".
                var n = FamName(e.el);
                return n.Length > 22 ? n.Substring(0, 22) : n;
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Mostra relatório completo do que o Bump fez em todas as iterações
        /// (sempre, independente de _Mostrar()).
        /// </summary>
        private void MostrarRelatorioBump(List<TuboEntry> ruinsInicial, int iterGastas,
            int maxIter, int trocasDir, int trocasBump,
            List<string> log, List<TuboEntry> entries)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"ET.08 — DESLOCAMENTO EM CASCATA (PLANTA)");
            sb.AppendLine(new string('=', 62));
            sb.AppendLine();
            sb.AppendLine($"Ruins iniciais    : {ruinsInicial.Count} (dist > {DIST_RUIM_MM:F0}mm)");
            sb.AppendLine($"Iteracoes gastas  : {iterGastas} / {maxIter} max");
            sb.AppendLine($"Movimentos DIRETO : {trocasDir}");
            sb.AppendLine($"Movimentos BUMP   : {trocasBump}");
            sb.AppendLine();

            // Estado final dos ruins
            var ruinsFinal = IdentificarRuins(entries);
            sb.AppendLine($"Ruins restantes   : {ruinsFinal.Count}");
            if (ruinsFinal.Count > 0)
            {
                sb.AppendLine($"  (nao encontraram posicao melhor — ficam como estao)");
                foreach (var r in ruinsFinal.Take(10))
                {
                    var dist = DistMmFolha(r.uTag, r.vTag, r.uPipe, r.vPipe);
                    sb.AppendLine($"    {NomeCurto(r),-22} {dist,6:F1}mm");
                }
            }
            sb.AppendLine();

            if (log.Count > 0)
            {
                sb.AppendLine($"Log de movimentos:");
                foreach (var l in log)
                    sb.AppendLine($"  {l}");
            }

            // Shown through DialogoAviso with no owner window, independent of _Mostrar; the full
            // text goes into the expandable details.
            Artemis.FrontEnd.Shared.DialogoAviso.Info(null,
                "Resumo técnico do deslocamento em cascata: tags longe do elemento e os movimentos feitos.",
                "Relatório de deslocamento de tags",
                new Artemis.FrontEnd.Shared.OpcoesAviso { Detalhes = sb.ToString(), RotuloDetalhes = "Mostrar relatório" });
        }

        /// <summary>
        /// Desenha os _obstaculos acumulados como retângulos-debug no documento.
        /// Cada tipo recebe cor própria (AplicarCorDebug); tudo é
        /// criado em uma única transação.
        /// </summary>
        private void DesenharObstaculosDebug()
        {
            // Nothing is drawn unless the debug flag is on, obstacles exist, and both the view and
            // the document are set.
            if (!DEBUG_OBSTACULOS) return;
            if (_obstaculos == null || _obstaculos.Count == 0) return;
            if (_view == null || _doc == null) return;

            XYZ refPt = _ObterRefPtDebug();

            // Obstacles are drawn one type at a time in this palette's order; obstacles of any
            // type not listed here are never drawn.
            var paleta = new Dictionary<TipoObstaculo, Color>
            {
                { TipoObstaculo.ElementoFisico,  new Color(0,0,0) },
                { TipoObstaculo.HeadTag,         new Color(60, 60, 60) },
                { TipoObstaculo.LinhaChamada,     new Color(120, 120, 200) },
                { TipoObstaculo.TextoAnotacao,   new Color(140, 140, 140) },
            };

            // Everything is drawn in one transaction, committed once at the end.
            using (var trans = new Transaction(_doc, "RaltaTix - Debug Obstaculos"))
            {
                trans.Start();

                foreach (var kv in paleta)
                {
                    var tipo = kv.Key;
                    var cor = kv.Value;
                    var acc = new List<ElementId>();

                    foreach (var o in _obstaculos)
                    {
                        if (o.tipo != tipo) continue;

                        try
                        {
                            // A non-zero sine means a rotated box. Its corners come from the half
                            // extents along the rotated axes: dx = hU·(cos, sin), dy = hV·(−sin,
                            // cos). At 90°, dx = (0, hU) and dy = (−hV, 0).
                            if (o.sinA != 0.0)
                            {
                                // Rotacionado — 4 cantos
                                double dxU = o.hU * o.cosA;
                                double dxV = o.hU * o.sinA;
                                double dyU = -o.hV * o.sinA;
                                double dyV =  o.hV * o.cosA;

                                var p1 = PtDeUv(o.cU - dxU - dyU, o.cV - dxV - dyV, refPt);
                                var p2 = PtDeUv(o.cU + dxU - dyU, o.cV + dxV - dyV, refPt);
                                var p3 = PtDeUv(o.cU + dxU + dyU, o.cV + dxV + dyV, refPt);
                                var p4 = PtDeUv(o.cU - dxU + dyU, o.cV - dxV + dyV, refPt);
                                DrawQuadDbg(p1, p2, p3, p4, acc);
                            }
                            else
                            {
                                // Axis-aligned boxes thinner than LEADER_SEG_MIN_FT in either
                                // direction are skipped; rotated boxes get no such check.
                                if (o.hU < LEADER_SEG_MIN_FT || o.hV < LEADER_SEG_MIN_FT) continue;

                                var p1 = PtDeUv(o.cU - o.hU, o.cV - o.hV, refPt);
                                var p2 = PtDeUv(o.cU + o.hU, o.cV - o.hV, refPt);
                                var p3 = PtDeUv(o.cU + o.hU, o.cV + o.hV, refPt);
                                var p4 = PtDeUv(o.cU - o.hU, o.cV + o.hV, refPt);
                                DrawQuadDbg(p1, p2, p3, p4, acc);
                            }
                        }
                        catch { /* geometria inválida no papel: pular */ }
                    }

                    // Colour is applied once per type, to all quads drawn for that type.
                    if (acc.Count > 0)
                        AplicarCorDebug(acc, cor);
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Desenha as tags (caixa de 2·meiaU × 2·meiaV centrada em uTag/vTag)
        /// como retângulos-debug. Um retângulo por TuboEntry.
        /// </summary>
        private void DesenharTagsDebug(List<TuboEntry> paraTagear)
        {
            if (!DEBUG_OBSTACULOS) return;
            if (paraTagear == null || paraTagear.Count == 0) return;
            if (_view == null || _doc == null) return;

            XYZ refPt = _ObterRefPtDebug();

            var acc = new List<ElementId>();

            using (var trans = new Transaction(_doc, "RaltaTix - Debug Tags"))
            {
                trans.Start();

                foreach (var e in paraTagear)
                {
                    try
                    {
                        double cu = e.uTag, cv = e.vTag;
                        // A tag at exactly (0, 0) is treated as not yet placed and skipped.
                        if (cu == 0 && cv == 0) continue;

                        var p1 = PtDeUv(cu - _meiaU, cv - _meiaV, refPt);
                        var p2 = PtDeUv(cu + _meiaU, cv - _meiaV, refPt);
                        var p3 = PtDeUv(cu + _meiaU, cv + _meiaV, refPt);
                        var p4 = PtDeUv(cu - _meiaU, cv + _meiaV, refPt);
                        DrawQuadDbg(p1, p2, p3, p4, acc);
                    }
                    catch { }
                }

                // Every tag box is coloured red in one call.
                AplicarCorDebug(acc, new Color(255, 0, 0));

                trans.Commit();
            }
        }

        /// <summary>
        /// Desenha cada leader em cotovelo como dois segmentos (tag→cotovelo e
        /// cotovelo→coluna) a partir dos UVs reais, com meia-largura MmP(0.05).
        /// </summary>
        private void DesenharLeadersDebug(List<TuboEntry> paraTagear)
        {
            if (!DEBUG_OBSTACULOS) return;
            if (paraTagear == null || paraTagear.Count == 0) return;
            if (_view == null || _doc == null) return;

            XYZ refPt = _ObterRefPtDebug();

            var acc = new List<ElementId>();

            // meia-largura dos segmentos de debug
            double hWid = MmP(0.05);

            using (var trans = new Transaction(_doc, "RaltaTix - Debug Leaders"))
            {
                trans.Start();

                foreach (var e in paraTagear)
                {
                    try
                    {
                        if (e.uTag == 0 && e.vTag == 0) continue;

                        // Elbow point: a vertical leader runs from the tag straight to the pipe's
                        // v and then sideways to the pipe (elbow at uTag, vPipe). Otherwise it
                        // runs sideways first and then vertically (elbow at uPipe, vTag).
                        double cotU = e.leaderVertical ? e.uTag : e.uPipe;
                        double cotV = e.leaderVertical ? e.vPipe : e.vTag;

                        DesenharSegmentoLeader(e.uTag, e.vTag, cotU, cotV, hWid, refPt, acc);
                        DesenharSegmentoLeader(cotU, cotV, e.uPipe, e.vPipe, hWid, refPt, acc);
                    }
                    catch { }
                }

                AplicarCorDebug(acc, new Color(255, 0, 0));

                trans.Commit();
            }
        }

        /// <summary>Retângulo-debug de largura hWid entre (uA,vA)–(uB,vB) em UVs reais.</summary>
        private void DesenharSegmentoLeader(double uA, double vA, double uB, double vB,
            double hWid, XYZ refPt, List<ElementId> acc)
        {
            double du = uB - uA, dv = vB - vA;
            double len = Math.Sqrt(du * du + dv * dv);
            // Segments shorter than LEADER_SEG_MIN_FT are not drawn, which also keeps len away
            // from zero in the divisions below.
            if (len < LEADER_SEG_MIN_FT) return;

            // Unit direction and its left normal span a thin rectangle around the segment. From
            // (0,0) to (2,0): ux = 1, uy = 0, normal (0, 1), midpoint (1, 0), so the corners are
            // (0,−h), (2,−h), (2,h) and (0,h).
            double ux = du / len, uy = dv / len; // longitudinal
            double px = -uy,      py = ux;       // perpendicular
            double halfLen = len * 0.5;
            double midU = (uA + uB) * 0.5, midV = (vA + vB) * 0.5;

            double dxU = halfLen * ux, dxV = halfLen * uy;
            double dyU = hWid    * px, dyV = hWid    * py;

            var p1 = PtDeUv(midU - dxU - dyU, midV - dxV - dyV, refPt);
            var p2 = PtDeUv(midU + dxU - dyU, midV + dxV - dyV, refPt);
            var p3 = PtDeUv(midU + dxU + dyU, midV + dxV + dyV, refPt);
            var p4 = PtDeUv(midU - dxU + dyU, midV - dxV + dyV, refPt);
            DrawQuadDbg(p1, p2, p3, p4, acc);
        }
    }
}
