/*
 * Groups the pipes to be tagged into clusters by closeness, builds a list of candidate tag layouts
 * for each cluster, and scores candidate tag positions. OrganizarGrupos clusters the pipes
 * greedily, splits oversized anchor clusters, sorts each cluster by vPipe descending, collects
 * layout options from the layout builders and then clamps every option with ClampUv. ScorePosicoes
 * and ScorePosicoesLegacy each add up integer penalties for one option and pair posicoes[k] with
 * grupo[k], so position order must follow the cluster order fixed here. ContarConflitosPonderado
 * gives the weighted obstacle term, and the 16G helpers build keys, hash positions, reorder the
 * top-K list and average tag-to-pipe distance.
 */
using Autodesk.Revit.UI;

using System;
using System.Collections.Generic;
using System.Linq;

using BatchLog = Artemis.BackEnd.Detalhamento.BatchLog;


namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        #region 16E. ORGANISAR TUBOS POR GRUPOS
        /// <summary>
        /// Returns one GrupoLayout per cluster that is kept, each holding the cluster sorted by
        /// vPipe descending, its id set and its layout options. Clusters of one pipe are dropped
        /// unless LAYOUT_FORCADO is set. The tagsPosicionadas argument is not read here.
        /// </summary>
        List<GrupoLayout> OrganizarGrupos(List<TuboEntry> paraTagear, List<(double u, double v, TuboEntry e)> tagsPosicionadas)
        {
            // Chave de agrupamento:
            //   Planta → XY do modelo (inalterado).
            //   Outros casos (elevação/corte) → UV da folha (FRENTE).
            List<GrupoLayout> grupoInfo = new();
            // tol_dist_grupo is in metres, converted to feet; the default 0.5 is 500 mm. The same
            // value is recomputed in mm only for the log below.
            double ft = M2Ft(LerDoubleCfg("tol_dist_grupo", TOL_GRUPO_M) * 1000.0);
            // Anchor mode compares sheet UV (uPipe/vPipe) and applies only outside plan views when
            // GRUPO_POR_ANCORA is set. In every other case the model XY (cx/cy) is compared.
            bool portAncora = !_ehPlanta && GRUPO_POR_ANCORA;
            List<List<TuboEntry>> agrupados = new();

            // [diag-grp] antes de agrupar — lista que entra
            try
            {
                // Logging is wrapped in try/catch with an empty handler, so a failure while
                // formatting the diagnostics never stops the grouping.
                double tolMm = LerDoubleCfg("tol_dist_grupo", TOL_GRUPO_M) * 1000.0;
                BatchLog.Log("  [GRP] Agrupamento iniciado — tolerancia=" + tolMm.ToString() + "mm (" + ft.ToString("F3") + " ft) | criterio=" + (portAncora ? "ANCORA UV" : "XY modelo") + " | " + paraTagear.Count + " tubos:");
                for (int di = 0; di < paraTagear.Count; di++)
                {
                    var dpt = paraTagear[di];
                    BatchLog.Log("  [GRP]   Tubo " + di + " id=" + dpt.ElId + (portAncora ? (" uPipe=" + dpt.uPipe.ToString("F3") + " vPipe=" + dpt.vPipe.ToString("F3")) : (" cx=" + dpt.cx.ToString("F3") + " cy=" + dpt.cy.ToString("F3"))));
                }
            }
            catch { }
                // Single greedy pass. Each pipe joins the first existing cluster that has any
                // member within ft on both axes, which is a square window and not a radius.
                // Clusters are never merged afterwards, so a pipe near two clusters joins only the
                // earlier one, and the result depends on the order of paraTagear.
                foreach (var t in paraTagear)
            {
                bool colocado = false;
                foreach (var g in agrupados)
                {
                    // Example with ft = 1.64: a pipe at u 0.0, v 0.0 and a member at u 1.2, v 1.5
                    // match, since both differences are under 1.64. A member at u 1.2, v 1.7 does
                    // not match.
                    if (g.Any(e =>
                        portAncora
                         ? Math.Abs(t.uPipe - e.uPipe) < ft && Math.Abs(t.vPipe - e.vPipe) < ft
                         : Math.Abs(t.cx - e.cx) < ft && Math.Abs(t.cy - e.cy) < ft))
                    {
                        g.Add(t);
                        colocado = true;
                        break;
                    }
                }
                // A pipe that matches no cluster starts a new cluster with itself as the only
                // member.
                if (!colocado) agrupados.Add(new List<TuboEntry> { t });
            }
            // Split final de grupos densos em ancora (UV) — grupos acima do
            // limite maximo sao divididos em sub-grupos consecutivos. Nao afeta
            // o modo XY (planta) nem grupos pequenos.
            if (portAncora)
            {
                List<List<TuboEntry>> apos = new();
                foreach (var g in agrupados)
                {
                    // Clusters of at most GRUPO_ANCORA_MAX pipes are kept unchanged and as the
                    // same list object.
                    if (g.Count <= GRUPO_ANCORA_MAX) { apos.Add(g); continue; }
                    // Sorting by uPipe, with ElId as the tie-breaker, makes the split repeatable
                    // and keeps each chunk contiguous from left to right.
                    var sorted = g.OrderBy(t => t.uPipe).ThenBy(t => t.ElId).ToList();
                    // Consecutive chunks of GRUPO_ANCORA_MAX. With a maximum of 4, a cluster of 10
                    // becomes chunks of 4, 4 and 2.
                    for (int i = 0; i < sorted.Count; i += GRUPO_ANCORA_MAX)
                        apos.Add(sorted.Skip(i).Take(GRUPO_ANCORA_MAX).ToList());
                }
                agrupados = apos;
            }
            DesenharGruposDebug(agrupados);
            // [diag-grp] depois de agrupar — lista final
            try
            {
                BatchLog.Log("  [GRP] Formados " + agrupados.Count + " grupos brutos:");
                for (int gi = 0; gi < agrupados.Count; gi++)
                {
                    string gids = string.Join(",", agrupados[gi].Select(t => t.ElId));
                    // The note marks clusters of size 1 or less, which the loop below skips unless
                    // LAYOUT_FORCADO is set.
                    BatchLog.Log("  [GRP]   Grupo " + gi + " size=" + agrupados[gi].Count + " ids=[" + gids + "]" + (agrupados[gi].Count <= 1 ? " (será descartado por size<=1)" : ""));
                }
            }
            catch { }
        foreach (var grupo in agrupados)
        {
            // With LAYOUT_FORCADO a single pipe still gets options. The "Individual" fallback is
            // not added in that case either.
            if (grupo.Count <= 1 && !LAYOUT_FORCADO) continue;

            // The sort happens in place, so the list stored in GrupoLayout.grupo has this
            // top-to-bottom order. Every layout builder and both score methods index positions
            // against this order.
            grupo.Sort((a, b) => b.vPipe.CompareTo(a.vPipe));

            // The cluster's own element ids, later used to keep its pipes out of obstacle
            // conflicts and to exclude its tags from the already placed tags.
            HashSet<long> idsGrupo = new(grupo.Select(e => e.ElId));

            double vTopo = grupo.Max(e => e.vPipe);
            double vBase = grupo.Min(e => e.vPipe);

            // uEsqBase is the tag-centre u just clear of the left edge of the leftmost pipe, with
            // uDirBase its mirror on the right. Example: uPipe 10, raioFt 0.1, _offset 0.2, _meiaU
            // 0.5 gives 10 - 0.1 - 0.2 - 0.5 = 9.2.
            double uEsqBase = grupo.Min(e => e.uPipe - e.raioFt) - _offset - _meiaU;
            double uDirBase = grupo.Max(e => e.uPipe + e.raioFt) + _offset + _meiaU;

            var opcoes = new List<OpcaoLayout>();

            // Layouts do grupo (Detalhamento.Layouts.cs).
            List<(double, double)> LayoutSplitPosicional() => _LayoutSplitPosicional(grupo, uEsqBase, uDirBase);
            List<(double, double)> LayoutCascata(string lado) => _LayoutCascata(grupo, lado, vTopo, uEsqBase, uDirBase);
            List<(double, double)> LayoutColuna(string lado) => _LayoutColuna(grupo, lado, vTopo, uEsqBase, uDirBase);
            List<(double, double)> LayoutLinha() => _LayoutLinha(grupo, vTopo + _offset + _meiaV);
            List<(double, double)> LayoutLinhaAbaixo() => _LayoutLinha(grupo, vBase - _offset - _meiaV);
            List<(double, double)> LayoutEscalonado(string lado) => _LayoutEscalonado(grupo, lado, vTopo, uEsqBase, uDirBase);
            List<(double, double)> LayoutSplitPB() => _LayoutSplitPB(grupo);
            List<(double, double)> LayoutSplitVerticalPB() => _LayoutSplitVerticalPB(grupo);
            List<(double, double)> LayoutCascataPB(string lado) => _LayoutCascata(grupo, lado, vTopo, uEsqBase, uDirBase);
            List<(double, double)> LayoutColunaPB(string lado) => _LayoutColunaPB(grupo, lado, vTopo, vBase, uEsqBase, uDirBase);
            List<(double, double)> LayoutEscalonadoPB(string lado) => _LayoutEscalonado(grupo, lado, vTopo, uEsqBase, uDirBase);
            (double, double) dentroOffset(double u, double v) => ClampUv(u, v);
            // Adds an option only when _LayoutLivre accepts its positions for this cluster.
            // Options built with opcoes.Add directly skip that check.
            void AdicionarOpcaoSeLivre(string nome, int prioridade, List<(double, double)> posicoes, bool leaderVertical)
            {
                if (_LayoutLivre(grupo, posicoes))
                    opcoes.Add(new OpcaoLayout { nome = nome, prioridade = prioridade, posicoes = posicoes, leaderVertical = leaderVertical });
            }

            if (!_ehPlanta)
            {
                #region Familia 06: layouts posicionais
                // In section and elevation views, every family except Linha is added without the
                // _LayoutLivre check. Each family is still gated by its _et06 flag.
                if (_et06Split)
                {
                    opcoes.Add(new OpcaoLayout
                    {
                        nome = "Split Posicional",
                        prioridade = 0,
                        posicoes = LayoutSplitPosicional()
                    });
                }

                if (_et06Cascata)
                {
                    opcoes.Add(new OpcaoLayout
                    {
                        nome = "Cascata ESQ",
                        prioridade = 1,
                        posicoes = LayoutCascata("esq")
                    });
                    opcoes.Add(new OpcaoLayout
                    {
                        nome = "Cascata DIR",
                        prioridade = 1,
                        posicoes = LayoutCascata("dir")
                    });
                }

                if (_et06Coluna)
                {
                    opcoes.Add(new OpcaoLayout
                    {
                        nome = "Coluna ESQ",
                        prioridade = 2,
                        posicoes = LayoutColuna("esq")
                    });
                    opcoes.Add(new OpcaoLayout
                    {
                        nome = "Coluna DIR",
                        prioridade = 2,
                        posicoes = LayoutColuna("dir")
                    });
                }

                if (_et06Linha)
                {
                    AdicionarOpcaoSeLivre("Linha", 3, LayoutLinha(), false);
                }

                if (_et06Escalonado)
                {
                    opcoes.Add(new OpcaoLayout
                    {
                        nome = "Escalonado ESQ",
                        prioridade = 4,
                        posicoes = LayoutEscalonado("esq")
                    });
                    opcoes.Add(new OpcaoLayout
                    {
                        nome = "Escalonado DIR",
                        prioridade = 4,
                        posicoes = LayoutEscalonado("dir")
                    });
                }

                // The extra options get a cost callback that scores only the first point, pts[0],
                // with weighted conflicts, ignoring the cluster's own ids. The second argument is
                // true when the cluster has more than one pipe.
                if (MOTOR_NOVO && !MetodoIsoladoNaUi())
                {
                    opcoes.AddRange(GerarOpcoesMotorPlanta(grupo, vTopo, vBase, uEsqBase, uDirBase,
                        pts => ContarConflitosPonderado(pts[0].u, pts[0].v, idsGrupo, grupo.Count > 1)));
                }
                if (MOTOR_NOVO && !MetodoIsoladoNaUi())
                {
                    opcoes.AddRange(GerarOpcoesGradeCluster(grupo,
                        pts => ContarConflitosPonderado(pts[0].u, pts[0].v, idsGrupo, grupo.Count > 1)));
                }
                #endregion
            }
            else
            {
                #region Particular ESTRUTURAL: split PB vertical + sub-layouts
                // Extents here are measured on sheet UV (vPipe/uPipe) even though grouping in plan
                // used model XY.
                double yLarg = grupo.Max(e => e.vPipe) - grupo.Min(e => e.vPipe);
                double xLarg = grupo.Max(e => e.uPipe) - grupo.Min(e => e.uPipe);
                double largMax = Math.Max(yLarg, xLarg);
                // Treated as square when the two extents differ by less than 5% of the larger one.
                // Example: yLarg 1.00 and xLarg 0.97 differ by 0.03 < 0.05, so the result is true.
                // When both extents are 0, largMax is 0 and the result is false.
                bool verticalAbsoluto = largMax > 0 && Math.Abs(yLarg - xLarg) < largMax * 0.05;
                // In the square case, the ESQ cascade gets a leader that is not vertical and the
                // DIR cascade gets a vertical one. Otherwise both sides get a vertical leader only
                // when the cluster is at least as tall as it is wide.
                bool leaderAbaixoEsq = !verticalAbsoluto && xLarg <= yLarg;
                bool leaderAbaixoDir = verticalAbsoluto || xLarg <= yLarg;

                // ---- 1. SPLIT vertical ----
                if (_et06Split)
                {
                    // Both split variants share priority 0 and differ only in the leaderVertical
                    // flag passed with them.
                    AdicionarOpcaoSeLivre("Split PB", 0, LayoutSplitPB(), leaderVertical: false);
                    AdicionarOpcaoSeLivre("Split Vertical PB", 0, LayoutSplitVerticalPB(), leaderVertical: true);
                }

                // ---- 2. CASCATA PB: ESQ e DIR quando a extensao em X e Y e a mesma ----
                if (_et06Cascata)
                {
                    // Cascades are added without the _LayoutLivre check. Only a square cluster
                    // gets both sides; any other shape gets one ESQ-built option.
                    if (verticalAbsoluto)
                    {
                        opcoes.Add(new OpcaoLayout
                        {
                            nome = "Cascata PB ESQ",
					        prioridade = 1,
                            posicoes = LayoutCascataPB("esq"),
                            leaderVertical = leaderAbaixoEsq
                        });
                        opcoes.Add(new OpcaoLayout
                        {
                            nome = "Cascata PB DIR",
					        prioridade = 1,
                            posicoes = LayoutCascataPB("dir"),
                            leaderVertical = leaderAbaixoDir
                        });
                    }
                    else
                    {
                        opcoes.Add(new OpcaoLayout
                        {
                            nome = "Cascata PB",
					        prioridade = 1,
                            posicoes = LayoutCascataPB("esq"),
                            leaderVertical = leaderAbaixoEsq
                        });
                    }
                }

                // ---- 3. COLUNA PB ----
                if (_et06Coluna)
                {
                    // Columns, rows and staggers in plan go through AdicionarOpcaoSeLivre, so an
                    // option whose positions are not free is dropped.
                    AdicionarOpcaoSeLivre("Coluna PB ESQ", 2, LayoutColunaPB("esq"), false);
                    AdicionarOpcaoSeLivre("Coluna PB DIR", 2, LayoutColunaPB("dir"), false);
                }

                // ---- 4. LINHA PB ----
                if (_et06Linha)
                {
                    // Both row options use a vertical leader, one row above vTopo and one below
                    // vBase, each offset by _offset plus half the tag height.
                    AdicionarOpcaoSeLivre("Linha", 3, LayoutLinha(), true);
                    AdicionarOpcaoSeLivre("Linha Abaixo", 3, LayoutLinhaAbaixo(), true);
                }

                // ---- 5. ESCALONADO PB ----
                // Tubos são ordenados por vPipe descendente (já feito no início do foreach).
                if (_et06Escalonado)
                {
                    AdicionarOpcaoSeLivre("Escalonado PB ESQ", 4, LayoutEscalonadoPB("esq"), false);
                    AdicionarOpcaoSeLivre("Escalonado PB DIR", 4, LayoutEscalonadoPB("dir"), false);
                }

                if (MOTOR_NOVO && !MetodoIsoladoNaUi())
                {
                    opcoes.AddRange(GerarOpcoesMotorPlanta(grupo, vTopo, vBase, uEsqBase, uDirBase,
                        pts => ContarConflitosPonderado(pts[0].u, pts[0].v, idsGrupo, grupo.Count > 1)));
                }
                if (MOTOR_NOVO && !MetodoIsoladoNaUi())
                {
                    opcoes.AddRange(GerarOpcoesGradeCluster(grupo,
                        pts => ContarConflitosPonderado(pts[0].u, pts[0].v, idsGrupo, grupo.Count > 1)));
                }
                #endregion
            }

            // The fallback keeps each pipe's own uTag/vTag and its own leaderVertical through
            // lvPorTag, at priority 99.
            if (!LAYOUT_FORCADO)
            {
                // Fallback comum aos dois ramos (Corte e Planta).
                opcoes.Add(new OpcaoLayout
                {
                    nome = "Individual",
                    prioridade = 99,
                    posicoes = grupo.Select(e => (e.uTag, e.vTag)).ToList(),
                    lvPorTag = grupo.Select(e => e.leaderVertical).ToList()
                });
            }

            // NORMALIZACAO DE POSICOES NA ORIGEM: aplica dentroOffset a todas as
            // opcoes, DEPOIS que toda a geracao acabou.
            foreach (var o in opcoes)
                o.posicoes = o.posicoes.Select(p => dentroOffset(p.Item1, p.Item2)).ToList();

            // Clamping runs after all options are generated, so the _LayoutLivre checks above saw
            // the positions before ClampUv was applied.
            grupoInfo.Add(new GrupoLayout
            {
                grupo = grupo,
                opcoes = opcoes,
                idsGrupo = idsGrupo
            });
        }

        return grupoInfo;
        }
        #endregion

        #region 16F. SCORE E CONFLITOS
        /// <summary>
        /// Adds up integer penalties for one option: weighted obstacles, overlap with or closeness
        /// to tags placed outside the cluster, tags outside the plan view, leaders against outside
        /// tags, overlaps inside the option, leader crossings and hits inside the cluster, and,
        /// outside plan views, vertical and horizontal drift. Without grupo, only the obstacle,
        /// outside-tag and inside-overlap terms apply.
        /// </summary>
        int ScorePosicoes(List<(double u, double v)> posicoes, HashSet<long> idsGrupo, List<(double u, double v, TuboEntry e)> tagsPosicionadas,
            List<TuboEntry> grupo = null,
            bool leaderVertical = false,
            List<bool> lvPorTag = null)
        {
            // lvPorTag takes priority over the shared flag. An index past the end of lvPorTag
            // counts as a leader that is not vertical.
            bool LeaderVerticalDaTag(int k) => lvPorTag == null ? leaderVertical : (k < lvPorTag.Count) && lvPorTag[k];

            // Tags from this cluster are excluded, so an option is not penalised against tags it
            // would replace.
            List<(double u, double v, TuboEntry e)> outras = tagsPosicionadas
                .Where(t => !idsGrupo.Contains(t.e.ElId))
                .ToList();
            int s = 0;
            for (int k = 0; k < posicoes.Count; k++)
            {
                var (uCentro, vCentro) = posicoes[k];

                // The emGrupo flag passed to PesoDoObstaculo is true only when grupo is given and
                // has more than one pipe.
                s += ContarConflitosPonderado(uCentro, vCentro, idsGrupo, grupo != null && grupo.Count > 1);

                foreach (var o in outras)
                {
                    double du = Math.Abs(uCentro - o.u);
                    double dv = Math.Abs(vCentro - o.v);
                    // Boxes that touch, within one full tag width and height, add 100. Otherwise
                    // being within that size plus _espaco adds 1. Example with _meiaU 0.5 and
                    // _espaco 0.2: du 0.9 overlaps, du 1.1 counts as a neighbour if dv is also in
                    // range.
                    if (du < 2 * _meiaU && dv < 2 * _meiaV) s += 100; // mesma posicao (overlap fisico)
                    else if (du < (2 * _meiaU + _espaco) && dv < (2 * _meiaV + _espaco)) s += 1;  // vizinhanca
                }

                // Tags fora da vista (planta)
                if (_ehPlanta && grupo != null && k < grupo.Count && ForaDaVista(uCentro, vCentro))
                    s += PESO_FORA_VISTA;

                // Leader da tag contra as tags ja posicionadas fora do grupo
                if (grupo != null && k < grupo.Count)
                {
                    s += PenalidadeLeaderContraExternos(grupo[k], uCentro, vCentro,
                        LeaderVerticalDaTag(k), outras, idsGrupo);
                }
            }

            // Tags na mesma posicao umas das outras (mesmo cluster)
            for (int i = 0; i < posicoes.Count; i++)
                for (int j = i + 1; j < posicoes.Count; j++)
                    if (Math.Abs(posicoes[i].u - posicoes[j].u) < 2 * _meiaU &&
                        Math.Abs(posicoes[i].v - posicoes[j].v) < 2 * _meiaV) s += 5;

            // Leaders dentro do grupo: cruzamento entre leaders, leader sobre o head
            // de outra tag e leader sobre outro tubo do grupo
            if (grupo != null)
            {
                // Only indices present in both lists are compared, so extra positions or extra
                // pipes get no leader checks.
                int n = Math.Min(posicoes.Count, grupo.Count);
                for (int i = 0; i < n; i++)
                {
                    // Each leader is drawn as two segments, tag centre to elbow and elbow to pipe.
                    // Both segments are tested below.
                    var (uCot, vCot) = CotoveloLeaderUv(posicoes[i].u, posicoes[i].v, grupo[i].uPipe, grupo[i].vPipe, LeaderVerticalDaTag(i));
                    for (int j = 0; j < n; j++)
                    {
                        if (i == j) continue;

                        // The j > i test counts each crossing pair once, whereas the head and pipe
                        // hits below are checked for every ordered pair.
                        if (j > i && LeadersSeCruzamUv(posicoes[i].u, posicoes[i].v, grupo[i].uPipe, grupo[i].vPipe, LeaderVerticalDaTag(i),
                                                       posicoes[j].u, posicoes[j].v, grupo[j].uPipe, grupo[j].vPipe, LeaderVerticalDaTag(j)))
                            s += PESO_CRUZA_LEADER;

                        // Tag j's head box is its centre plus or minus _meiaU and _meiaV, with id
                        // 0.
                        ObstaculoRect headOutra = ObstaculoRect.FromAABB(
                            posicoes[j].u - _meiaU, posicoes[j].v - _meiaV,
                            posicoes[j].u + _meiaU, posicoes[j].v + _meiaV, 0L, TipoObstaculo.HeadTag);
                        if (SegmentoCruzaObstaculoUv(posicoes[i].u, posicoes[i].v, uCot, vCot, headOutra) ||
                            SegmentoCruzaObstaculoUv(uCot, vCot, grupo[i].uPipe, grupo[i].vPipe, headOutra))
                            s += PESO_LEADER_HEAD;

                        // The pipe box uses the radius, but never less than MmP(1.0), so a pipe
                        // with zero radius can still be hit.
                        double raio = Math.Max(grupo[j].raioFt, MmP(1.0));
                        ObstaculoRect tuboOutro = ObstaculoRect.FromAABB(
                            grupo[j].uPipe - raio, grupo[j].vPipe - raio,
                            grupo[j].uPipe + raio, grupo[j].vPipe + raio, 0L, TipoObstaculo.HeadTag);
                        if (SegmentoCruzaObstaculoUv(posicoes[i].u, posicoes[i].v, uCot, vCot, tuboOutro) ||
                            SegmentoCruzaObstaculoUv(uCot, vCot, grupo[i].uPipe, grupo[i].vPipe, tuboOutro))
                            s += PESO_LEADER_TEXTO;
                    }
                }
            }

            // Oscilacao + distancia horizontal (NAO-planta).
            if (!_ehPlanta && grupo != null)
            {
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    double dy = Math.Abs(posicoes[i].v - grupo[i].vPipe);
                    // One penalty of 5 for each whole _vStep between the tag and its pipe
                    // vertically. Example: dy of 2.5 steps gives floor 2, so 10 is added.
                    s += 5 * (int)Math.Floor(dy / _vStep);
                }
                // Penaliza afastamento horizontal alem do gap minimo (raio + offset + meia tag)
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    double dx = Math.Abs(posicoes[i].u - grupo[i].uPipe);
                    double gapMinimo = grupo[i].raioFt + _offset + _meiaU;
                    double excesso = Math.Max(0.0, dx - gapMinimo);
                    // Only distance beyond the closest clear gap counts, at 2 per whole tag width.
                    // Example: an excess of 1.5 × _tagLarg adds 2.
                    s += 2 * (int)Math.Floor(excesso / _tagLarg);
                }
            }

            return s;
        }

        /// <summary>
        /// Adds PesoDoObstaculo for each obstacle whose box meets the tag box grown by _margem on
        /// every side. Obstacles whose id is in ignorarIds are skipped; with null, every obstacle
        /// is tested.
        /// </summary>
        int ContarConflitosPonderado(double uCentro, double vCentro,
            HashSet<long> ignorarIds = null, bool emGrupo = false)
        {
            double tagUMeio = _meiaU + _margem;
            double tagVMeio = _meiaV + _margem;
            int score = 0;
            foreach (var o in _obstaculos)
            {
                if (ignorarIds != null && ignorarIds.Contains(o.id)) continue;
                if (!ColideTagComObstaculo(uCentro, vCentro, tagUMeio, tagVMeio, o)) continue;
                score += PesoDoObstaculo(o.tipo, emGrupo);
            }
            return score;
        }
        #endregion


        #region 16G. DISTANCIA E OSCILACAO
        /// <summary>
        /// Turns millimetres into a whole count of 0.1 mm, with halves rounded away from zero.
        /// Example: 12.25 gives 122.5 and then 123, and -12.25 gives -123.
        /// </summary>
        static long DistKey(double mm)
            => (long)Math.Round(mm * 10, MidpointRounding.AwayFromZero);

        // Hash estavel das posicoes (reservado para log/diagnostico)
        static string HashPosicoes(List<(double u, double v)> pos)
        {
            // A null list gives the literal text "null", so it stays separate from any list of
            // positions.
            if (pos == null) return "null";
            var sb = new System.Text.StringBuilder(pos.Count * 16);
            for (int i = 0; i < pos.Count; i++)
            {
                // Each point is written as u;v| in whole 0.1 mm units after Ft2Mm, so positions
                // that differ by less than 0.05 mm give the same text.
                sb.Append((long)Math.Round(Ft2Mm(pos[i].u) * 10, MidpointRounding.AwayFromZero));
                sb.Append(';');
                sb.Append((long)Math.Round(Ft2Mm(pos[i].v) * 10, MidpointRounding.AwayFromZero));
                sb.Append('|');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Moves the chosen option to the front of g.topK. Any exception is caught and ignored.
        /// </summary>
        static void PromoverTopK(GrupoLayout g, OpcaoLayout escolhida)
        {
            try
            {
                if (g == null || g.topK == null || escolhida == null) return;
                // If escolhida is not in topK, Remove does nothing and Insert still adds it at the
                // front, so the list grows by one.
                g.topK.Remove(escolhida);
                g.topK.Insert(0, escolhida);
            }
            catch { }
        }

        /// <summary>
        /// Average sheet distance in millimetres from each tag position to its own pipe, pairing by
        /// index over the shorter list. Example: distances of 10 and 30 give 20. Null or empty
        /// input and any exception return 0.
        /// </summary>
        double DeslocamentoFormacaoMm(List<(double u, double v)> posicoes, List<TuboEntry> grupo)
        {
            try
            {
                if (posicoes == null || grupo == null || posicoes.Count == 0 || grupo.Count == 0) return 0.0;
                int n = Math.Min(posicoes.Count, grupo.Count);
                if (n == 0) return 0.0;
                double s = 0.0;
                for (int i = 0; i < n; i++)
                    s += DistMmFolha(posicoes[i].u, posicoes[i].v, grupo[i].uPipe, grupo[i].vPipe);
                return s / n;
            }
            catch { return 0.0; }
        }

        // [ScorePosicoesLegacy] Versao antiga do score:
        //   - Obstaculos sao tratados SEM peso hierarquico (todos custam 3 fixo)
        //   - Distancia na planta pela TABELA_DISTANCIA fixa.
        int ScorePosicoesLegacy(List<(double u, double v)> posicoes, HashSet<long> idsGrupo,
              List<(double u, double v, TuboEntry e)> tagsPosicionadas,
              List<TuboEntry> grupo = null,
              bool incluirDistanciaPlanta = true,
              bool incluirDistanciaNaoPlanta = true)
        {
            // Same pairing and term order as ScorePosicoes, but without the leader penalties.
            // Overlap with outside tags costs 3 instead of 100.
            List<(double u, double v, TuboEntry e)> outras = tagsPosicionadas
                .Where(x => !idsGrupo.Contains(x.e.ElId))
                .ToList();
            int s = 0;
            for (int k = 0; k < posicoes.Count; k++)
            {
                var (uCentro, vCentro) = posicoes[k];
                // 3 por obstaculo (FIXO na versao antiga, sem peso hierarquico). Quando em grupo,
                // a parte nao fisica dos conflitos usa PESO_OBST_FISICO_GRUPO.
                bool emGrupo = grupo != null && grupo.Count > 1;
                // The conflict count is taken twice, with the last flag false and then true. In a
                // cluster, the true-flag count costs 3 each and the rest of the false-flag count
                // costs PESO_OBST_FISICO_GRUPO each. Example: counts 5 and 2 give 3×2 +
                // PESO_OBST_FISICO_GRUPO×3.
                int calcular_peso = ContarConflitos(uCentro, vCentro, idsGrupo, false);
                if (emGrupo)
                {
                    int obstsRealFull = ContarConflitos(uCentro, vCentro, idsGrupo, true);
                    s += 3 * obstsRealFull + PESO_OBST_FISICO_GRUPO * (calcular_peso - obstsRealFull);
                }
                else
                {
                    s += 3 * calcular_peso;
                }
                // Outras tags (mesma logica do original).
                foreach (var o in outras)
                {
                    double du = Math.Abs(uCentro - o.u);
                    double dv = Math.Abs(vCentro - o.v);
                    if (du < 2 * _meiaU && dv < 2 * _meiaV) s += 3;
                    else if (du < (2 * _meiaU + _espaco) &&
                            dv < (2 * _meiaV + _espaco)) s += 1;
                }
                // Distancia no PLANTA via TABELA_DISTANCIA fixa.
                // Note que `_escala` esta no denominador na versao antiga.
                if (_ehPlanta && grupo != null && k < grupo.Count)
                {
                    // The distance term can be turned off on its own. The outside-view penalty
                    // below still applies in plan for every k that has a pipe.
                    if (incluirDistanciaPlanta)
                    {
                        var e = grupo[k];
                        double dx = uCentro - e.uPipe;
                        double dy = vCentro - e.vPipe;
                        // The straight-line distance in millimetres is divided by _escala before
                        // it is compared with the table.
                        double distMm = Ft2Mm(Math.Sqrt(dx * dx + dy * dy)) / _escala;
                        // Costs add up across rows: every row whose limit the distance exceeds
                        // adds its cost. Example with rows (50, 2) and (100, 5): 120 adds 7 and 70
                        // adds 2.
                        foreach (var (limiteMm, custo) in TABELA_DISTANCIA)
                            if (distMm > limiteMm) s += custo;
                    }
                    // Posicao fora da vista.
                    if (ForaDaVista(uCentro, vCentro))
                        s += PESO_FORA_VISTA;
                }
            }
            // Tags na mesma posicao entre si (mesma logica do original).
            for (int i = 0; i < posicoes.Count; i++)
                for (int j = i + 1; j < posicoes.Count; j++)
                    if (Math.Abs(posicoes[i].u - posicoes[j].u) < 2 * _meiaU &&
                        Math.Abs(posicoes[i].v - posicoes[j].v) < 2 * _meiaV) s += 5;
            // Oscilacao + distancia horizontal (NAO-planta).
            if (!_ehPlanta && grupo != null && incluirDistanciaNaoPlanta)
            {
                // Same drift penalties as ScorePosicoes, skipped entirely when
                // incluirDistanciaNaoPlanta is false.
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    double dy = Math.Abs(posicoes[i].v - grupo[i].vPipe);
                    s += 5 * (int)Math.Floor(dy / _vStep);
                }
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    double dx = Math.Abs(posicoes[i].u - grupo[i].uPipe);
                    double gapMinimo = grupo[i].raioFt + _offset + _meiaU;
                    double excesso = Math.Max(0.0, dx - gapMinimo);
                    s += 2 * (int)Math.Floor(excesso / _tagLarg);
                }
            }
            return s;
        }
        #endregion

    }
}
