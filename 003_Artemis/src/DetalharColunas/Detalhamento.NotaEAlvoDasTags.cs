/*
 * Breaks a layout option's score into itemized penalty lines, turns them into a log note, checks
 * which parameter each column tag reads, and measures an element's visible rectangle in view UV
 * coordinates. DecomporScore goes through a group's candidate tag positions and emits one
 * LinhaDaNota per penalty. DecomporLeaderContraExternos adds the leader penalties for one tag.
 * TextoDaNota sums the lines by origin and compares the total with the option's stored score;
 * LogNotaDaEscolha writes that note to the batch log. ConferirAlvoDasTags pairs column tags with
 * their host pipe's expected name and checks them inside one Revit transaction, while
 * RetanguloVisivelUv accumulates geometry counters that ResetGeomVisivelPorVista zeroes for each
 * view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DetalharColunas
{
    public partial class Detalhamento
    {
        /// <summary>
        /// Rebuilds a score as separate penalty lines, each with a weight, type label, element id,
        /// origin and tag index or indexes. Index i in posicoes is matched with grupo[i] and
        /// lvPorTag[i], so grupo-based checks only run for positions that have a group entry.
        /// TextoDaNota sums the weights and expects the total to equal the score stored on the
        /// option.
        /// </summary>
        private List<LinhaDaNota> DecomporScore(List<(double, double)> posicoes, HashSet<long> idsGrupo, List<(double, double, TuboEntry)> tagsPosicionadas, List<TuboEntry> grupo, bool leaderVertical, List<bool> lvPorTag)
        {
            var linhas = new List<LinhaDaNota>(16);
            // With no positions or no obstacle map, nothing is scored and the empty list is
            // returned. TextoDaNota then prints "nada" or a mismatch marker.
            if (posicoes == null || _obstaculos == null)
            {
                return linhas;
            }

            // Orientation for each tag falls back to the shared leaderVertical flag when lvPorTag
            // is null or shorter than the index.
            bool LeaderVerticalDa(int indice) => lvPorTag != null && indice < lvPorTag.Count ? lvPorTag[indice] : leaderVertical;

            // Tags of this group's own elements, and entries with a null TuboEntry, are removed.
            // Group members are scored against each other only by the sibling checks further down,
            // never as foreign tags.
            List<(double, double, TuboEntry)> outrasTags = tagsPosicionadas
                .Where(t => t.Item3 != null && (idsGrupo == null || !idsGrupo.Contains(t.Item3.ElId)))
                .ToList();
            // A group with a single entry counts as not grouped when PesoDoObstaculo chooses the
            // obstacle weight.
            bool emGrupo = grupo != null && grupo.Count > 1;
            // Only the obstacle test uses half-extents widened by _margem; the tag-against-tag
            // tests below use the bare half-extents.
            double meiaUComMargem = _meiaU + _margem;
            double meiaVComMargem = _meiaV + _margem;

            for (int i = 0; i < posicoes.Count; i++)
            {
                double u = posicoes[i].Item1;
                double v = posicoes[i].Item2;

                foreach (ObstaculoRect obst in _obstaculos)
                {
                    // Obstacles that are elements of this group are ignored, so a tag is never
                    // penalized for covering its own pipes.
                    if (idsGrupo != null && idsGrupo.Contains(obst.id))
                    {
                        continue;
                    }
                    if (ColideTagComObstaculo(u, v, meiaUComMargem, meiaVComMargem, obst))
                    {
                        linhas.Add(new LinhaDaNota { peso = PesoDoObstaculo(obst.tipo, emGrupo), tipo = NomeDoTipoObst(obst.tipo), id = obst.id, origem = OrigemParcela.Corpo, tagA = i, tagB = -1 });
                    }
                }

                foreach ((double uOutra, double vOutra, TuboEntry tubo) in outrasTags)
                {
                    // Two equal boxes overlap when the distance between centres is under twice the
                    // half-size on both axes. Example with _meiaU=1, _meiaV=0.5 and _espaco=0.2:
                    // du=1.5, dv=0.3 gives overlap (+100); du=2.1, dv=0.3 gives near (+1), since
                    // 2.1 < 2.2 and 0.3 < 1.2. The else branch makes sure only one of the two is
                    // added.
                    double du = Math.Abs(u - uOutra);
                    double dv = Math.Abs(v - vOutra);
                    // If reading ElId throws, the id stays 0, and TextoDaNota then leaves the id
                    // out of the printed line.
                    long idTubo = 0L;
                    try
                    {
                        idTubo = tubo.ElId;
                    }
                    catch
                    {
                    }
                    if (du < 2.0 * _meiaU && dv < 2.0 * _meiaV)
                    {
                        linhas.Add(new LinhaDaNota { peso = 100, tipo = "sobrepoe-tag", id = idTubo, origem = OrigemParcela.Tags, tagA = i, tagB = -1 });
                    }
                    else if (du < 2.0 * _meiaU + _espaco && dv < 2.0 * _meiaV + _espaco)
                    {
                        linhas.Add(new LinhaDaNota { peso = 1, tipo = "perto-tag", id = idTubo, origem = OrigemParcela.Tags, tagA = i, tagB = -1 });
                    }
                }

                // The out-of-view penalty applies only in plan views, and only to positions that
                // have a matching group entry.
                if (_ehPlanta && grupo != null && i < grupo.Count && ForaDaVista(u, v))
                {
                    linhas.Add(new LinhaDaNota { peso = PESO_FORA_VISTA, tipo = "fora-vista", id = 0L, origem = OrigemParcela.Extra, tagA = i, tagB = -1 });
                }

                if (grupo != null && i < grupo.Count)
                {
                    // The leader checks need the pipe point from grupo[i], which is why they sit
                    // inside the same bounds check.
                    DecomporLeaderContraExternos(grupo[i], u, v, LeaderVerticalDa(i), outrasTags, idsGrupo, i, linhas);
                }
            }

            // Each unordered pair of sibling positions is tested once (b > a). The line keeps both
            // tag indexes so the note prints them as "@a x b".
            for (int a = 0; a < posicoes.Count; a++)
            {
                for (int b = a + 1; b < posicoes.Count; b++)
                {
                    if (Math.Abs(posicoes[a].Item1 - posicoes[b].Item1) < 2.0 * _meiaU && Math.Abs(posicoes[a].Item2 - posicoes[b].Item2) < 2.0 * _meiaV)
                    {
                        linhas.Add(new LinhaDaNota { peso = 5, tipo = "sobrepoe-irma", id = 0L, origem = OrigemParcela.Intra, tagA = a, tagB = b });
                    }
                }
            }

            if (grupo != null)
            {
                // The pair checks run only over indexes that exist in both positions and grupo.
                int total = Math.Min(posicoes.Count, grupo.Count);
                for (int a = 0; a < total; a++)
                {
                    (double uCotovelo, double vCotovelo) = CotoveloLeaderUv(posicoes[a].Item1, posicoes[a].Item2, grupo[a].uPipe, grupo[a].vPipe, LeaderVerticalDa(a));
                    // b goes over every other tag, including b < a, because the head and column
                    // checks are one-directional: a's leader against b's head or pipe. The
                    // leader-crossing test is symmetric, so it is counted only when b > a.
                    for (int b = 0; b < total; b++)
                    {
                        if (a == b)
                        {
                            continue;
                        }
                        if (b > a && LeadersSeCruzamUv(posicoes[a].Item1, posicoes[a].Item2, grupo[a].uPipe, grupo[a].vPipe, LeaderVerticalDa(a), posicoes[b].Item1, posicoes[b].Item2, grupo[b].uPipe, grupo[b].vPipe, LeaderVerticalDa(b)))
                        {
                            linhas.Add(new LinhaDaNota { peso = PESO_CRUZA_LEADER, tipo = "leaderxleader", id = 0L, origem = OrigemParcela.Intra, tagA = a, tagB = b });
                        }

                        // Sibling b's tag head as a box centred on its position with bare
                        // half-extents. The id and type serve only the intersection test.
                        ObstaculoRect cabeca = ObstaculoRect.FromAABB(posicoes[b].Item1 - _meiaU, posicoes[b].Item2 - _meiaV, posicoes[b].Item1 + _meiaU, posicoes[b].Item2 + _meiaV, 0L, TipoObstaculo.HeadTag);
                        // The leader is modelled as two segments, tag to elbow and elbow to pipe.
                        // A hit on either segment adds a single line for this pair.
                        if (SegmentoCruzaObstaculoUv(posicoes[a].Item1, posicoes[a].Item2, uCotovelo, vCotovelo, cabeca) || SegmentoCruzaObstaculoUv(uCotovelo, vCotovelo, grupo[a].uPipe, grupo[a].vPipe, cabeca))
                        {
                            linhas.Add(new LinhaDaNota { peso = PESO_LEADER_HEAD, tipo = "leaderxhead-irma", id = 0L, origem = OrigemParcela.Intra, tagA = a, tagB = b });
                        }

                        // The radius is kept at least MmP(1.0), so a pipe with zero radius still
                        // gives a box of real size to test against.
                        double raio = Math.Max(grupo[b].raioFt, MmP(1.0));
                        ObstaculoRect coluna = ObstaculoRect.FromAABB(grupo[b].uPipe - raio, grupo[b].vPipe - raio, grupo[b].uPipe + raio, grupo[b].vPipe + raio, 0L, TipoObstaculo.HeadTag);
                        if (SegmentoCruzaObstaculoUv(posicoes[a].Item1, posicoes[a].Item2, uCotovelo, vCotovelo, coluna) || SegmentoCruzaObstaculoUv(uCotovelo, vCotovelo, grupo[a].uPipe, grupo[a].vPipe, coluna))
                        {
                            linhas.Add(new LinhaDaNota { peso = PESO_LEADER_TEXTO, tipo = "leaderxcoluna-irma", id = 0L, origem = OrigemParcela.Intra, tagA = a, tagB = b });
                        }
                    }
                }
            }

            // The distance penalties apply only outside plan views.
            if (!_ehPlanta && grupo != null)
            {
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    double distV = Math.Abs(posicoes[i].Item2 - grupo[i].vPipe);
                    // Each full _vStep of vertical distance from the pipe adds 5. Example:
                    // distV=0.7 with _vStep=0.25 gives floor(2.8)=2, so the weight is 10. Less
                    // than one step gives 0, and nothing is added.
                    int peso = 5 * (int)Math.Floor(distV / _vStep);
                    if (peso != 0)
                    {
                        linhas.Add(new LinhaDaNota { peso = peso, tipo = "dist-v", id = 0L, origem = OrigemParcela.Extra, tagA = i, tagB = -1 });
                    }
                }
                for (int i = 0; i < posicoes.Count && i < grupo.Count; i++)
                {
                    double distU = Math.Abs(posicoes[i].Item1 - grupo[i].uPipe);
                    // Horizontal distance is penalized only beyond the minimum of pipe radius +
                    // _offset + half tag width. Example: radius 0.1, _offset 0.2, _meiaU 0.5 gives
                    // a minimum of 0.8. With distU=2.0 the excess is 1.2; with _tagLarg=0.5,
                    // floor(2.4)=2, so the weight is 4.
                    double distMinima = grupo[i].raioFt + _offset + _meiaU;
                    double excesso = Math.Max(0.0, distU - distMinima);
                    int peso = 2 * (int)Math.Floor(excesso / _tagLarg);
                    if (peso != 0)
                    {
                        linhas.Add(new LinhaDaNota { peso = peso, tipo = "dist-u", id = 0L, origem = OrigemParcela.Extra, tagA = i, tagB = -1 });
                    }
                }
            }

            return linhas;
        }

        /// <summary>
        /// Appends to saida the penalties for one tag's leader, all with origin Leader and tagB =
        /// -1. It makes three passes: other placed tags (their leaders, heads and pipes),
        /// annotation obstacles, and physical obstacles. Each pass tests both leader segments
        /// through the same elbow.
        /// </summary>
        private void DecomporLeaderContraExternos(TuboEntry e, double uTag, double vTag, bool leaderVertical, List<(double, double, TuboEntry)> outrasTags, HashSet<long> ignorarIds, int idxTag, List<LinhaDaNota> saida)
        {
            // If ElId throws, idProprio stays 0, and every tag or obstacle whose id is 0 is then
            // skipped as if it were this tag's own.
            long idProprio = 0L;
            try
            {
                idProprio = e.ElId;
            }
            catch
            {
            }
            (double uCotovelo, double vCotovelo) = CotoveloLeaderUv(uTag, vTag, e.uPipe, e.vPipe, leaderVertical);

            if (outrasTags != null)
            {
                foreach ((double uOutra, double vOutra, TuboEntry outra) in outrasTags)
                {
                    if (outra == null)
                    {
                        continue;
                    }
                    long idOutra = 0L;
                    try
                    {
                        idOutra = outra.ElId;
                    }
                    catch
                    {
                    }
                    // The tag's own entry is skipped, so its leader is never compared with itself.
                    if (idOutra == idProprio)
                    {
                        continue;
                    }
                    // DecomporScore already filtered outrasTags by group id; this check also
                    // covers callers that pass a different list.
                    if (ignorarIds != null && ignorarIds.Contains(idOutra))
                    {
                        continue;
                    }

                    // The other tag's orientation comes from its own TuboEntry.leaderVertical, not
                    // from the per-tag list of the option being scored.
                    if (LeadersSeCruzamUv(uTag, vTag, e.uPipe, e.vPipe, leaderVertical, uOutra, vOutra, outra.uPipe, outra.vPipe, outra.leaderVertical))
                    {
                        saida.Add(new LinhaDaNota { peso = PESO_CRUZA_LEADER, tipo = "leaderxleader", id = idOutra, origem = OrigemParcela.Leader, tagA = idxTag, tagB = -1 });
                    }

                    // The other tag's head box carries its id, so the note shows which tag is hit.
                    ObstaculoRect cabeca = ObstaculoRect.FromAABB(uOutra - _meiaU, vOutra - _meiaV, uOutra + _meiaU, vOutra + _meiaV, idOutra, TipoObstaculo.HeadTag);
                    if (SegmentoCruzaObstaculoUv(uTag, vTag, uCotovelo, vCotovelo, cabeca) || SegmentoCruzaObstaculoUv(uCotovelo, vCotovelo, e.uPipe, e.vPipe, cabeca))
                    {
                        saida.Add(new LinhaDaNota { peso = PESO_LEADER_HEAD, tipo = "leaderxhead", id = idOutra, origem = OrigemParcela.Leader, tagA = idxTag, tagB = -1 });
                    }

                    double raio = Math.Max(outra.raioFt, MmP(1.0));
                    ObstaculoRect coluna = ObstaculoRect.FromAABB(outra.uPipe - raio, outra.vPipe - raio, outra.uPipe + raio, outra.vPipe + raio, idOutra, TipoObstaculo.HeadTag);
                    if (SegmentoCruzaObstaculoUv(uTag, vTag, uCotovelo, vCotovelo, coluna) || SegmentoCruzaObstaculoUv(uCotovelo, vCotovelo, e.uPipe, e.vPipe, coluna))
                    {
                        saida.Add(new LinhaDaNota { peso = PESO_LEADER_TEXTO, tipo = "leaderxcoluna", id = idOutra, origem = OrigemParcela.Leader, tagA = idxTag, tagB = -1 });
                    }
                }
            }

            // This pass uses _obstaculosLeaderRelevantes when it is set and the full obstacle list
            // otherwise.
            List<ObstaculoRect> anotacoes = _obstaculosLeaderRelevantes ?? _obstaculos;
            if (anotacoes != null)
            {
                foreach (ObstaculoRect obst in anotacoes)
                {
                    if (obst.id == idProprio)
                    {
                        continue;
                    }
                    if (ignorarIds != null && ignorarIds.Contains(obst.id))
                    {
                        continue;
                    }
                    int peso;
                    // Only callout lines, tag heads and annotation text are scored here. For any
                    // other type, the default case's continue moves on to the next obstacle in the
                    // foreach.
                    switch (obst.tipo)
                    {
                        case TipoObstaculo.LinhaChamada:
                            peso = PESO_CRUZA_LEADER;
                            break;
                        case TipoObstaculo.HeadTag:
                            peso = PESO_LEADER_HEAD;
                            break;
                        case TipoObstaculo.TextoAnotacao:
                            peso = PESO_LEADER_TEXTO;
                            break;
                        default:
                            continue;
                    }
                    if (SegmentoCruzaObstaculoUv(uTag, vTag, uCotovelo, vCotovelo, obst) || SegmentoCruzaObstaculoUv(uCotovelo, vCotovelo, e.uPipe, e.vPipe, obst))
                    {
                        saida.Add(new LinhaDaNota { peso = peso, tipo = NomeDoTipoObst(obst.tipo), id = obst.id, origem = OrigemParcela.Leader, tagA = idxTag, tagB = -1 });
                    }
                }
            }

            // This pass always covers the full _obstaculos list and keeps only types that EhFisico
            // accepts. Their weight comes from PesoDoObstaculoLeader, not from the switch above.
            if (_obstaculos != null)
            {
                foreach (ObstaculoRect obst in _obstaculos)
                {
                    if (obst.id == idProprio)
                    {
                        continue;
                    }
                    if (ignorarIds != null && ignorarIds.Contains(obst.id))
                    {
                        continue;
                    }
                    if (!EhFisico(obst.tipo))
                    {
                        continue;
                    }
                    if (SegmentoCruzaObstaculoUv(uTag, vTag, uCotovelo, vCotovelo, obst) || SegmentoCruzaObstaculoUv(uCotovelo, vCotovelo, e.uPipe, e.vPipe, obst))
                    {
                        saida.Add(new LinhaDaNota { peso = PesoDoObstaculoLeader(obst.tipo), tipo = NomeDoTipoObst(obst.tipo), id = obst.id, origem = OrigemParcela.Leader, tagA = idxTag, tagB = -1 });
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the penalty lines for one option and formats them into one line grouped by
        /// origin, then appends the total. Any exception is returned as a "falhou" text instead of
        /// being thrown, so logging cannot break the layout run.
        /// </summary>
        private string TextoDaNota(OpcaoLayout op, GrupoLayout gl, List<(double, double, TuboEntry)> tagsPosicionadas)
        {
            try
            {
                List<LinhaDaNota> linhas = DecomporScore(op.posicoes, gl.idsGrupo, tagsPosicionadas, gl.grupo, op.leaderVertical, op.lvPorTag);
                if (linhas.Count == 0)
                {
                    // No lines but a nonzero stored score means the rebuilt breakdown disagrees
                    // with the option, so it is flagged.
                    return op.score == 0 ? "nada" : "VAZIO mas nota=" + op.score + " (!)";
                }

                var sb = new StringBuilder();
                int soma = 0;
                int escritas = 0;
                // The position of each label must equal the int value of its OrigemParcela,
                // because line.origem is compared with the index o.
                string[] origens = { "corpo", "leader", "tags", "intra", "extra" };
                for (int o = 0; o < origens.Length; o++)
                {
                    bool primeira = true;
                    foreach (LinhaDaNota linha in linhas)
                    {
                        if ((int)linha.origem != o)
                        {
                            continue;
                        }
                        // Every line is added to the sum, even after the log cap, so the total
                        // stays exact; only the text is capped at NOTA_MAX_PARCELAS_LOG.
                        soma += linha.peso;
                        if (escritas >= NOTA_MAX_PARCELAS_LOG)
                        {
                            continue;
                        }
                        if (primeira)
                        {
                            if (sb.Length > 0)
                            {
                                sb.Append(" | ");
                            }
                            sb.Append(origens[o]).Append(' ');
                            primeira = false;
                        }
                        else
                        {
                            sb.Append(' ');
                        }
                        // Lines print as "+weight type(id)@tag", with "xB" for pairs and tag
                        // indexes shown 1-based. For example, sibling overlap between tags 0 and 2
                        // prints "+5 sobrepoe-irma@1x3".
                        sb.Append('+').Append(linha.peso).Append(' ').Append(linha.tipo);
                        if (linha.id != 0L)
                        {
                            sb.Append('(').Append(linha.id).Append(')');
                        }
                        if (linha.tagA >= 0)
                        {
                            sb.Append('@').Append(linha.tagA + 1);
                            if (linha.tagB >= 0)
                            {
                                sb.Append('x').Append(linha.tagB + 1);
                            }
                        }
                        escritas++;
                    }
                }
                // Tells how many lines were left out because of the cap.
                if (linhas.Count > escritas)
                {
                    sb.Append(" | ...+").Append(linhas.Count - escritas).Append(" parcela(s)");
                }
                sb.Append(" = ").Append(soma);
                // A total that differs from op.score means the rebuild here no longer matches the
                // scoring that chose the option, and the note says so.
                if (soma != op.score)
                {
                    sb.AppendFormat("  (!) DIVERGE da nota guardada ({0}) — o estado (mapa/tagsPosicionadas) mudou entre o re-score e agora, ou o espelho descolou do ScorePosicoes", op.score);
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "falhou: " + ex.Message;
            }
        }

        /// <summary>
        /// Logs the breakdown of the chosen option only when its score is positive. Any failure is
        /// swallowed.
        /// </summary>
        private void LogNotaDaEscolha(int idxGrupo, OpcaoLayout escolhida, GrupoLayout gl, List<(double, double, TuboEntry)> tagsPosicionadas)
        {
            try
            {
                if (escolhida == null || escolhida.score <= 0)
                {
                    return;
                }
                Artemis.BackEnd.Detalhamento.BatchLog.Log("  [NOTA] Grupo " + idxGrupo + " opcao=" + escolhida.nome + " | " + TextoDaNota(escolhida, gl, tagsPosicionadas));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Pairs each column tag in the view with its host pipe and that pipe's expected name, then
        /// lets SeltaDex.AlvoParametroTag.Conferir check and fill the parameter the tag family
        /// reads. Everything runs in one transaction. It also counts tags on pipes with no name,
        /// logs them and registers a report warning. Failures are logged and ignored.
        /// </summary>
        private void ConferirAlvoDasTags(List<TuboEntry> tubos)
        {
            if (tubos == null || tubos.Count == 0)
            {
                return;
            }
            try
            {
                // Maps pipe entries by element id value. For duplicate ids the last entry wins,
                // and entries that fail or have no element are left out.
                var porElemento = new Dictionary<long, TuboEntry>();
                foreach (TuboEntry tubo in tubos)
                {
                    try
                    {
                        if (tubo?.el?.Id != null)
                        {
                            porElemento[ElementIdCompat.ValorId(tubo.el.Id)] = tubo;
                        }
                    }
                    catch
                    {
                    }
                }
                if (porElemento.Count == 0)
                {
                    return;
                }

                var pares = new List<SeltaDex.ParTagHospedeiro>();
                // If the column-family lookup throws, familiasDeColuna stays null. The family
                // filter is then skipped, and every tag is treated as a column tag.
                HashSet<long> familiasDeColuna = null;
                try
                {
                    familiasDeColuna = new HashSet<long>(_FamiliasDeTagDeColuna());
                }
                catch
                {
                    familiasDeColuna = null;
                }

                int foraDaConferencia = 0;
                // The missing-number warning stays on when the config read fails.
                bool avisarSemNumero = true;
                try
                {
                    avisarSemNumero = Artemis.BackEnd.Detalhamento.CfgLeitura.LerBoolCfg(CHAVE_TAG_SEM_NUMERO_D0811, true);
                }
                catch
                {
                }
                int semNumero = 0;
                var exemplosSemNumero = new List<long>();

                // Goes over all tags of the view, hidden ones included.
                foreach (IndependentTag tag in Artemis.BackEnd.Detalhamento.OcultacaoAteOFim.TagsDaVistaComEscondidas(_doc, _view))
                {
                    try
                    {
                        IList<ElementId> idsMarcados = null;
                        try
                        {
                            ISet<ElementId> locais = tag.GetTaggedLocalElementIds();
                            idsMarcados = locais?.ToList();
                        }
                        catch
                        {
                            idsMarcados = null;
                        }
                        // Tags with no local tagged elements, or whose tagged ids cannot be read,
                        // are skipped.
                        if (idsMarcados == null || idsMarcados.Count == 0)
                        {
                            continue;
                        }

                        if (familiasDeColuna != null && familiasDeColuna.Count > 0)
                        {
                            long idFamilia = -1L;
                            try
                            {
                                FamilySymbol simbolo = _doc.GetElement(tag.GetTypeId()) as FamilySymbol;
                                Family familia = simbolo?.Family;
                                idFamilia = familia != null ? ElementIdCompat.ValorId(familia.Id) : -1L;
                            }
                            catch
                            {
                            }
                            // A tag is first accepted by family id. Otherwise it falls back to a
                            // check on the family name.
                            bool ehDeColuna = idFamilia >= 0L && familiasDeColuna.Contains(idFamilia);
                            if (!ehDeColuna)
                            {
                                string nomeFamilia = null;
                                try
                                {
                                    nomeFamilia = (_doc.GetElement(tag.GetTypeId()) as FamilySymbol)?.Family?.Name;
                                }
                                catch
                                {
                                }
                                // A name counts as a column family if it contains "coluna" or a
                                // standalone "col" with no letter on either side. "TAG-COL"
                                // matches; "Protocolo" does not, because "col" there follows 'o'.
                                ehDeColuna = nomeFamilia != null && nomeFamilia.IndexOf("coluna", StringComparison.OrdinalIgnoreCase) >= 0;
                                int pos = nomeFamilia == null ? -1 : nomeFamilia.IndexOf("col", StringComparison.OrdinalIgnoreCase);
                                while (!ehDeColuna && pos >= 0)
                                {
                                    bool inicioOk = pos == 0 || !char.IsLetter(nomeFamilia[pos - 1]);
                                    // pos + 3 reaching the length means "col" ends the name, which
                                    // counts as a valid end.
                                    bool fimOk = pos + 3 >= nomeFamilia.Length || !char.IsLetter(nomeFamilia[pos + 3]);
                                    ehDeColuna = inicioOk && fimOk;
                                    // Searches again from pos + 1 until a standalone match is
                                    // found or no more matches remain.
                                    pos = nomeFamilia.IndexOf("col", pos + 1, StringComparison.OrdinalIgnoreCase);
                                }
                            }
                            if (!ehDeColuna)
                            {
                                // A tag of another family that marks one of these pipes is only
                                // counted as outside the check, then skipped.
                                if (idsMarcados.Any(id => id != null && porElemento.ContainsKey(ElementIdCompat.ValorId(id))))
                                {
                                    foraDaConferencia++;
                                }
                                continue;
                            }
                        }

                        // Pairs the tag with the first tagged pipe that has a non-blank name and
                        // stops there. Nameless pipes before that one may each be counted as
                        // missing a number.
                        foreach (ElementId idMarcado in idsMarcados)
                        {
                            if (!porElemento.TryGetValue(ElementIdCompat.ValorId(idMarcado), out TuboEntry tubo))
                            {
                                continue;
                            }
                            string nome = null;
                            try
                            {
                                nome = EscolherParametroNomenclatura(tubo.el)?.AsString();
                            }
                            catch
                            {
                            }
                            if (string.IsNullOrWhiteSpace(nome))
                            {
                                string textoTag = null;
                                try
                                {
                                    textoTag = tag.TagText;
                                }
                                catch
                                {
                                }
                                // A nameless pipe is counted only when the warning is on and the
                                // tag's displayed text does not already pass TextoTemNomeD0811.
                                if (avisarSemNumero && !TextoTemNomeD0811(textoTag))
                                {
                                    semNumero++;
                                    // Keeps at most five example ids for the message, while
                                    // semNumero counts every case.
                                    if (exemplosSemNumero.Count < 5)
                                    {
                                        exemplosSemNumero.Add(ElementIdCompat.ValorId(tubo.el.Id));
                                    }
                                }
                            }
                            else
                            {
                                pares.Add(new SeltaDex.ParTagHospedeiro { Tag = tag, Hospedeiro = tubo.el, ValorEsperado = nome });
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                if (semNumero > 0)
                {
                    string listaTubos = string.Join(", ", exemplosSemNumero);
                    try
                    {
                        Artemis.BackEnd.Detalhamento.BatchLog.Log("  [COLUNA-SEM-NUMERO] (08/11) ET.06.3: " + semNumero + " tag(s) de coluna em tubo de coluna da vista SEM nome (tubos " + listaTubos + ") - aviso no relatorio");
                    }
                    catch
                    {
                    }
                    string nomeVista = "?";
                    try
                    {
                        nomeVista = _view.Name;
                    }
                    catch
                    {
                    }
                    try
                    {
                        Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarAvisoTipo(TextoAvisoTagSemNumeroD0811(nomeVista, semNumero, listaTubos, false));
                    }
                    catch
                    {
                    }
                }

                if (pares.Count == 0)
                {
                    return;
                }

                // Collects the prefixes used by the plugin test: every non-blank rule sigla plus
                // the exception's effective sigla. Prefixes taken from the expected values are
                // then added if they are not already present, ignoring case.
                var siglas = new List<string>();
                try
                {
                    if (_tabelaRegrasColuna != null)
                    {
                        foreach (var regra in _tabelaRegrasColuna.Regras)
                        {
                            if (regra != null && !string.IsNullOrWhiteSpace(regra.Sigla))
                            {
                                siglas.Add(regra.Sigla.Trim());
                            }
                        }
                        if (_tabelaRegrasColuna.Excecao != null)
                        {
                            siglas.Add(_tabelaRegrasColuna.Excecao.SiglaEfetiva);
                        }
                    }
                }
                catch
                {
                }

                foreach (string prefixo in Artemis.Shared.NumeracaoPorPeca.PrefixosDosValores(pares.Select(p => p.ValorEsperado)))
                {
                    if (!siglas.Any(s => string.Equals(s, prefixo, StringComparison.OrdinalIgnoreCase)))
                    {
                        siglas.Add(prefixo);
                    }
                }

                // A value counts as plugin-produced when, after trimming, it starts with some
                // sigla and that sigla's own test accepts it. Siglas are tried in list order.
                Func<string, bool> ehValorDoPlugin = valor =>
                {
                    if (string.IsNullOrWhiteSpace(valor))
                    {
                        return false;
                    }
                    string limpo = valor.Trim();
                    foreach (string sigla in siglas)
                    {
                        if (limpo.StartsWith(sigla, StringComparison.OrdinalIgnoreCase) && _TesteDoPluginDaColuna(sigla)(limpo))
                        {
                            return true;
                        }
                    }
                    return false;
                };

                // All parameter writes from Conferir happen in this one transaction. It is
                // committed on success and rolled back when an exception is thrown.
                using (var transacao = new Transaction(_doc, "RaltaTix — Conferir alvo da tag"))
                {
                    transacao.Start();
                    try
                    {
                        int preenchidos = SeltaDex.AlvoParametroTag.Conferir(
                            _doc,
                            pares,
                            "Detalhar Colunas",
                            msg =>
                            {
                                try
                                {
                                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  [alvo-tag] " + msg);
                                }
                                catch
                                {
                                }
                            },
                            new SeltaDex.OpcoesConferencia
                            {
                                EhValorDoPlugin = ehValorDoPlugin,
                                AoRotuloSemCampo = fam => Artemis.BackEnd.Detalhamento.BatchMetrics.RegistrarAvisoRotulo(fam, "o número"),
                                AoRotuloResolvido = fam => Artemis.BackEnd.Detalhamento.BatchMetrics.RetirarAvisoRotulo(fam)
                            });
                        transacao.Commit();
                        // The summary is logged only when something was filled or tags were
                        // skipped.
                        if (preenchidos > 0 || foraDaConferencia > 0)
                        {
                            Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format("  ET.06.3 ConferirAlvoDasTags -- {0} elemento(s) preenchido(s) no parametro que a familia de tag realmente le | {1} tag(s) em tubo de coluna com familia que nao e de coluna (fora da conferencia) | siglas do teste do plugin: {2}", preenchidos, foraDaConferencia, string.Join(",", siglas)));
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // The rollback is guarded because the exception can come after Commit,
                            // for example from the log call, when the transaction has already
                            // ended.
                            if (transacao.HasStarted() && !transacao.HasEnded())
                            {
                                transacao.RollBack();
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            Artemis.BackEnd.Detalhamento.BatchLog.Log("  ET.06.3 ConferirAlvoDasTags -- transacao desfeita (" + ex.GetType().Name + ": " + ex.Message + ")");
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    Artemis.BackEnd.Detalhamento.BatchLog.Log("  ET.06.3 ConferirAlvoDasTags -- falhou (ignorado): " + ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Zeroes the geometry counters and the tessellation time that RetanguloVisivelUv
        /// accumulates, so each view's numbers start from nothing.
        /// </summary>
        private void ResetGeomVisivelPorVista()
        {
            _geomTrocados = _geomEncolheu = _geomCresceu = _geomNovoSemBb = 0;
            _geomFbSemGeom = _geomFbSemInversa = _geomFbPoucosPontos = _geomFbErro = 0;
            _geomRazaoEncolheuSoma = _geomRazaoCresceuSoma = 0.0;
            _geomTessTicks = 0;
        }

        /// <summary>
        /// Gives the axis-aligned UV box of the element's geometry as seen in _view, optionally
        /// through the section-box inverse. It returns false when the feature is off, the element
        /// is null, there is no geometry, no inverse, fewer than eight points, or an exception;
        /// each of these except the first two increments its own counter.
        /// </summary>
        private bool RetanguloVisivelUv(Element el, out double u0, out double v0, out double u1, out double v1)
        {
            // The out values start at zero, so early false returns leave them zeroed.
            u0 = v0 = u1 = v1 = 0.0;
            if (!OBST_GEOM_VISIVEL || el == null)
            {
                return false;
            }
            // The timer starts after the feature/null check, so those quick exits add no time.
            long inicio = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                var opcoes = new Options { View = _view, IncludeNonVisibleObjects = false, ComputeReferences = false };
                GeometryElement geometria = el.get_Geometry(opcoes);
                if (geometria == null)
                {
                    _geomFbSemGeom++;
                    return false;
                }

                // Points are mapped through the section box only when both the box and its
                // transform exist. An inverse that cannot be obtained aborts the call.
                bool usarSectionBox = _sectionBox != null && _sbTransform != null;
                Transform inversa = null;
                if (usarSectionBox)
                {
                    inversa = SbInverse();
                    if (inversa == null)
                    {
                        _geomFbSemInversa++;
                        return false;
                    }
                }

                var pontos = new List<(double, double)>(256);
                ColetarPontosDeGeometria(geometria, usarSectionBox, inversa, pontos, 0);
                // Fewer than eight collected points is rejected and counted as a fallback.
                if (pontos.Count < 8)
                {
                    _geomFbPoucosPontos++;
                    return false;
                }

                // The box is seeded with the first point and then grown to the min and max of all
                // points.
                u0 = u1 = pontos[0].Item1;
                v0 = v1 = pontos[0].Item2;
                for (int i = 1; i < pontos.Count; i++)
                {
                    if (pontos[i].Item1 < u0)
                    {
                        u0 = pontos[i].Item1;
                    }
                    if (pontos[i].Item1 > u1)
                    {
                        u1 = pontos[i].Item1;
                    }
                    if (pontos[i].Item2 < v0)
                    {
                        v0 = pontos[i].Item2;
                    }
                    if (pontos[i].Item2 > v1)
                    {
                        v1 = pontos[i].Item2;
                    }
                }

                // A side narrower than 2 × MmP(2.0) is widened to exactly that size around its
                // centre. For example, u0=u1=c becomes c ± MmP(2.0), so thin or point-like
                // geometry still gives a box that can be hit.
                double meiaMinima = MmP(2.0);
                if (u1 - u0 < 2.0 * meiaMinima)
                {
                    double centroU = (u0 + u1) / 2.0;
                    u0 = centroU - meiaMinima;
                    u1 = centroU + meiaMinima;
                }
                if (v1 - v0 < 2.0 * meiaMinima)
                {
                    double centroV = (v0 + v1) / 2.0;
                    v0 = centroV - meiaMinima;
                    v1 = centroV + meiaMinima;
                }
                return true;
            }
            catch
            {
                _geomFbErro++;
                return false;
            }
            finally
            {
                // Elapsed ticks are added on every path after the timer starts, including early
                // returns and exceptions.
                _geomTessTicks += System.Diagnostics.Stopwatch.GetTimestamp() - inicio;
            }
        }
    }
}
