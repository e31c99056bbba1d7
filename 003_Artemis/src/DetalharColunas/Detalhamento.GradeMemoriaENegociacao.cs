/*
 * Builds candidate grid layouts for groups of column tags, records and confirms per-view tag
 * alternatives, scores one tag's conflicts by obstacle type, and wraps the negotiation between
 * tags. GerarOpcoesGradeCluster tries several column counts and nine offsets through MontarGrade,
 * clamps and scores each grid with a caller-supplied function, and keeps up to five distinct ones.
 * RegistrarMemoriaAlternativas stores each group's topK options per tag, and
 * ConfirmarMemoriaAplicadas later records the applied choice along with the tag head read from the
 * document. MedirConflitoDetalhado counts body and leader hits, which NotaConflitoProprio turns
 * into a weighted note. NegociarEntreTags sets the shared _herancaNego state around the inner
 * negotiation and clears it in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Artemis.Core;
using Artemis.BackEnd.Detalhamento;
namespace DetalharColunas
{
    public partial class Detalhamento : IExternalCommand
    {
        #region Opcoes de layout de grupo - cluster de bolhas
        private List<OpcaoLayout> GerarOpcoesGradeCluster(
            List<TuboEntry> grupo, Func<List<(double u, double v)>, int> scoreRapido)
        {
            var opcoes = new List<OpcaoLayout>();
            try
            {
                int n = grupo.Count;
                // Groups of fewer than three tags yield no grid options; an exception also returns
                // whatever options were collected so far.
                if (n < 3) { return opcoes; }
                double baseU = grupo.Average(e => e.uPipe);
                double baseV = grupo.Average(e => e.vPipe);
                // One tag width (twice the half width) plus spacing, used as the horizontal step
                // between grid cells.
                double larguraCluster = 2.0 * _meiaU + _espaco;
                double spanU = grupo.Max(e => e.uPipe) - grupo.Min(e => e.uPipe);
                double spanV = grupo.Max(e => e.vPipe) - grupo.Min(e => e.vPipe);
                // For n = 5, sqrt is 2.24, so colsIdeal = 3 and the candidates are 3, 4, 2, 5, 1;
                // for n = 4 they reduce to 2, 3, 1, 4 after Distinct.
                int colsIdeal = (int)Math.Ceiling(Math.Sqrt(n));
                var candidatosCols = new List<int> { colsIdeal, colsIdeal + 1, colsIdeal - 1, n, 1 };
                // Side offsets shift the grid by half the group's horizontal span plus one cell,
                // and vertical offsets by half the vertical span plus one row step and half a tag
                // height, so off-centre grids clear the pipes' extent.
                double sU = spanU / 2.0 + larguraCluster;
                double sV = spanV / 2.0 + _vStep + _meiaV;
                var offsets = new (double du, double dv, string nome)[]
                {
                    (0,     0,  "C"),
                    (0,     sV, "ACIMA"),
                    (0,    -sV, "ABAIXO"),
                    (-sU,   0,  "ESQ"),
                    ( sU,   0,  "DIR"),
                    (-sU,   sV, "ACIMA-ESQ"),
                    ( sU,   sV, "ACIMA-DIR"),
                    (-sU,  -sV, "ABAIXO-ESQ"),
                    ( sU,  -sV, "ABAIXO-DIR")
                };
                var candidatos = new List<(int score, double deslocMm, List<(double u, double v)> posicoes, string nome)>();
                foreach (int cols in candidatosCols.Distinct().Where(c => c >= 1 && c <= n))
                {
                    // With n = 5 and cols = 3 this gives 2 rows, the second holding only 2 tags.
                    int rows = (int)Math.Ceiling((double)n / cols);
                    foreach (var offset in offsets)
                    {
                        var pos = MontarGrade(grupo, cols, baseU + offset.du, baseV + offset.dv, larguraCluster, rows);
                        for (int k = 0; k < pos.Count; k++)
                        {
                            // Clamping happens before scoring so both the score and the
                            // displacement are measured on the positions that would actually be
                            // used.
                            pos[k] = ClampUv(pos[k].u, pos[k].v);
                        }
                        int score = scoreRapido(pos);
                        double deslocMm = DeslocamentoFormacaoMm(pos, grupo);
                        candidatos.Add((score, deslocMm, pos, "Grade " + cols + "x" + rows + " " + offset.nome));
                    }
                }
                // Different column counts or offsets can produce identical positions after
                // clamping; the position hash keeps only the first, best-ranked copy.
                var usados = new HashSet<string>();
                // Lowest score wins, then the smaller displacement key, then the name compared
                // ordinally, so equal candidates always rank in the same order.
                foreach (var c in candidatos
                    .OrderBy(a => a.score)
                    .ThenBy(a => DistKey(a.deslocMm))
                    .ThenBy(a => a.nome, StringComparer.Ordinal))
                {
                    if (usados.Add(HashPosicoes(c.posicoes)))
                    {
                        opcoes.Add(new OpcaoLayout { nome = c.nome, prioridade = 1, posicoes = c.posicoes, leaderVertical = true });
                        // Every grid option gets priority 1 and vertical leaders, and the list
                        // stops at five entries.
                        if (opcoes.Count >= 5) { break; }
                    }
                }
            }
            catch (Exception exc)
            {
                try { BatchLog.LogErro("GerarOpcoesGradeCluster", exc); } catch { }
            }
            return opcoes;
        }
        private List<(double u, double v)> MontarGrade(
            List<TuboEntry> grupo, int cols, double uC, double vC, double passoU, int rows)
        {
            int n = grupo.Count;
            // Tags are ranked top to bottom by pipe v, then left to right by u, with the original
            // index as the final tie-break, and this ranking is cut into rows of cols tags.
            var ordemGlobal = Enumerable.Range(0, n).OrderByDescending(i => grupo[i].vPipe).ThenBy(i => grupo[i].uPipe).ThenBy(i => i).ToList();
            var resultPos = new (double u, double v)[n];
            for (int r = 0; r < rows; r++)
            {
                // Each row is re-sorted by pipe u so tags keep their left-to-right order inside
                // the row.
                var linha = ordemGlobal.Skip(r * cols).Take(cols).OrderBy(i => grupo[i].uPipe).ThenBy(i => i).ToList();
                int m = linha.Count;
                for (int j = 0; j < m; j++)
                {
                    // Cells are centred on uC and vC; with m = 3, j = 0, 1, 2 gives offsets of -1,
                    // 0 and +1 times passoU, and with rows = 2 row 0 sits half a _vStep above vC
                    // and row 1 half a step below. A short last row is centred by itself.
                    resultPos[linha[j]] = (uC + (j - (m - 1) / 2.0) * passoU, vC + ((rows - 1) / 2.0 - r) * _vStep);
                }
            }
            // Positions are stored by original group index, so entry k belongs to grupo[k], which
            // is what the callers that index positions by tag rely on.
            return resultPos.ToList();
        }
        #endregion

        #region Cuidados - registry do detalhar (offset, conflitos, propagacao)
        private void RegistrarMemoriaAlternativas(List<GrupoLayout> grupos)
        {
            // Registra as alternativas de TAG de cada coluna (topK do grupo) na memoria por id de vista
            try
            {
                if (grupos == null || _view is null) { return; }
                // Alternatives are keyed by _viewIdColuna here, while confirmation derives the id
                // from _view.Id.
                long viewId = _viewIdColuna;
                int gi = -1;
                foreach (var g in grupos)
                {
                    gi++;
                    if (g?.grupo is null || g.grupo.Count == 0) { continue; }
                    // A group without topK still registers an empty alternative list for each of
                    // its tags.
                    var topK = g.topK ?? new List<OpcaoLayout>();
                    for (int ti = 0; ti < g.grupo.Count; ti++)
                    {
                        var alts = new List<AlternativaDeTagColuna>();
                        foreach (var op in topK)
                        {
                            // An option with fewer positions than the group has tags contributes
                            // nothing for the tags beyond its end.
                            if (op?.posicoes is null || ti >= op.posicoes.Count) { continue; }
                            alts.Add(new AlternativaDeTagColuna
                            {
                                uTag = op.posicoes[ti].u,
                                vTag = op.posicoes[ti].v,
                                leaderVertical = op.lvPorTag != null && ti < op.lvPorTag.Count ? op.lvPorTag[ti] : op.leaderVertical,
                                score = op.score,
                                nomeLayout = op.nome
                            });
                        }
                        MemoriaAlternativasColunas.Registrar(viewId, g.grupo[ti].ElId, g.grupo[ti].groupId, alts);
                    }
                }
            }
            catch (Exception ex)
            {
                try { BatchLog.LogErro("RegistrarMemoriaAlternativas", ex); } catch { }
            }
        }
        private void ConfirmarMemoriaAplicadas(List<TuboEntry> paraTagear)
        {
            // Confirma a alternativa APLICADA de cada coluna - tag, leader e cabeca da tag - na memoria de alternativas
            try
            {
                if (paraTagear is null || _view is null) { return; }
                // The confirmed state combines the column's chosen tag uv, leader orientation,
                // pipe uv, the actual tag head and the view's right and up vectors.
                long viewId = ElementIdCompat.ValorId(_view.Id);
                foreach (var e in paraTagear)
                {
                    if (e is null) { continue; }
                    XYZ tagHead = null;
                    // The tag lookup has its own try so a deleted or unreadable tag leaves tagHead
                    // null without stopping confirmation for the remaining columns.
                    try
                    {
                        if (e.tagId != null && e.tagId != ElementId.InvalidElementId)
                        {
                            var tg = _doc.GetElement(e.tagId) as IndependentTag;
                            if (tg != null && tg.IsValidObject) { tagHead = tg.TagHeadPosition; }
                        }
                    }
                    catch { }
                    MemoriaAlternativasColunas.ConfirmarAplicada(
                        viewId, e.ElId, e.tagId, e.uTag, e.vTag, e.leaderVertical,
                        e.uPipe, e.vPipe, tagHead, _right, _up);
                }
                BatchLog.Log("  [MEM-ALT] memoria de alternativas confirmada p/ " + paraTagear.Count.ToString() + " coluna(s) (vista " + viewId.ToString() + ")");
            }
            catch (Exception ex)
            {
                try { BatchLog.LogErro("ConfirmarMemoriaAplicadas", ex); } catch { }
            }
        }
        // Medicao detalhada de conflitos de uma TAG por tipo de obstaculo
        private ConflitoDetalhado MedirConflitoDetalhado(
            TuboEntry e, double uTag, double vTag, bool leaderVertical, HashSet<long> ignorarIds = null)
        {
            var c = new ConflitoDetalhado();
            if (e == null || _obstaculos == null) { return c; }
            long eid = 0;
            try { eid = e.ElId; } catch { }
            // Tag half extents are widened by the margin, so near misses within _margem count as
            // collisions.
            double halfU = _meiaU + _margem, halfV = _meiaV + _margem;
            foreach (var o in _obstaculos)
            {
                // Obstacles carrying the column's own id, or any id in ignorarIds, are excluded in
                // both passes.
                if (o.id == eid) { continue; }
                if (ignorarIds != null && ignorarIds.Contains(o.id)) { continue; }
                if (!ColideTagComObstaculo(uTag, vTag, halfU, halfV, o)) { continue; }
                switch (o.tipo)
                {
                    case TipoObstaculo.HeadTag: c.corpoTag++; break;
                    case TipoObstaculo.LinhaChamada: c.corpoLeader++; break;
                    case TipoObstaculo.TextoAnotacao: c.corpoTexto++; break;
                    default: c.corpoFisico++; break;
                }
            }
            // Leader em cotovelo: testa as duas pernas contra os obstaculos
            var (cx, cy) = CotoveloLeaderUv(uTag, vTag, e.uPipe, e.vPipe, leaderVertical);
            // Second pass tests the two legs of the elbow leader, from tag to elbow and from elbow
            // to pipe; an obstacle crossed by both legs is counted once.
            foreach (var o in _obstaculos)
            {
                if (o.id == eid) { continue; }
                if (ignorarIds != null && ignorarIds.Contains(o.id)) { continue; }
                if (!SegmentoCruzaObstaculoUv(uTag, vTag, cx, cy, o)
                    && !SegmentoCruzaObstaculoUv(cx, cy, e.uPipe, e.vPipe, o)) { continue; }
                switch (o.tipo)
                {
                    case TipoObstaculo.HeadTag: c.leaderTag++; break;
                    case TipoObstaculo.LinhaChamada: c.leaderLeader++; break;
                    case TipoObstaculo.TextoAnotacao: c.leaderTexto++; break;
                    default: c.leaderFisico++; break;
                }
            }
            // The density distance is -1 when there are no density points.
            c.distMediaMm = MediaPonderadaDistanciasMm(uTag, vTag, ignorarIds);
            return c;
        }
        // Media das distancias (mm) aos pontos de densidade, ponderada por Cauchy
        private double MediaPonderadaDistanciasMm(double u, double v, HashSet<long> ignorarIds = null)
        {
            if (_pontosDensidade == null || _pontosDensidade.Count == 0) { return -1; }
            // MmP(1.0) is used as the internal length of one millimetre, so dividing by it
            // converts distances to mm; a near-zero scale returns the -1 sentinel.
            double escala = MmP(1.0);
            if (escala < 1e-12) { return -1; }
            double sumPeso = 0, sumPonderado = 0;
            foreach (var p in _pontosDensidade)
            {
                if (ignorarIds != null && ignorarIds.Contains(p.id)) { continue; }
                double dxMm = (u - p.u) / escala;
                double dyMm = (v - p.v) / escala;
                double distMm2 = dxMm * dxMm + dyMm * dyMm;
                // The +25 keeps the weight finite at zero distance and makes nearby points
                // dominate; with points at 0 and 10 mm the weights are 0.04 and 0.008, giving
                // (0*0.04 + 10*0.008) / 0.048 = 1.67 mm.
                double peso = 1.0 / (distMm2 + 25);   // Cauchy
                sumPeso += peso;
                sumPonderado += Math.Sqrt(distMm2) * peso;
            }
            if (sumPeso <= 0) { return -1; }
            return sumPonderado / sumPeso;   // distancia em mm
        }
        // Nota PROPRIA do candidato pelos pesos de obstaculo e de leader
        private int NotaConflitoProprio(ConflitoDetalhado c, bool emGrupo)
        {
            if (c == null) { return 0; }
            // Physical obstacles use a separate weight when the tag belongs to a group.
            int pesoFisico = emGrupo ? PESO_OBST_FISICO_GRUPO : PESO_OBST_FISICO;
            // notaCorpo and notaLeader are written into c as a side effect before NotaFixa is read
            // from it.
            c.notaCorpo = c.corpoTag * PESO_OBST_HEADTAG + c.corpoTexto * PESO_OBST_TEXTO
                + c.corpoLeader * PESO_OBST_INDIC + c.corpoFisico * pesoFisico;
            c.notaLeader = c.leaderLeader * PESO_CRUZA_LEADER + c.leaderTag * PESO_LEADER_HEAD
                + c.leaderTexto * PESO_LEADER_TEXTO;
            return c.NotaFixa;
        }
        #endregion

        #region (E3.2) Negociacao entre Tags
        // Teste de choque entre duas possibilidades de tag, com contagem de telemetria no contexto da tarefa ou na instancia
        private bool NegoChoque(PossibilidadeTag a, PossibilidadeTag b)
        {
            // Counters go to the per-thread task context when one is set, otherwise to the
            // instance fields.
            var c = _tsCtxColuna;
            if (_choqueDoRig != null)
            {
                // A rigged collision function, when set, replaces the envelope gate and the
                // detailed test entirely.
                bool r0 = _choqueDoRig(a, b);
                if (c != null) { c.ChqTestes++; if (r0) { c.ChqConflitos++; } return r0; }
                _chqTestes++; if (r0) { _chqConflitos++; } return r0;
            }
            // Gate pelos envelopes expandidos pela folga: envelopes separados nao chocam
            double folgaFtEnv = Math.Max(_margem, MmP(1.0));
            // Disjoint envelopes return false before any counter is incremented, so telemetry
            // counts only pairs that reached the detailed test.
            if (a.envUMax + folgaFtEnv < b.envUMin || a.envUMin - folgaFtEnv > b.envUMax
                || a.envVMax + folgaFtEnv < b.envVMin || a.envVMin - folgaFtEnv > b.envVMax) { return false; }
            bool raw = TestarParChoque(a, b, out bool sobreC, out bool envLA, out bool envLB);
            if (c != null)
            {
                c.ChqTestes++;
                if (raw)
                {
                    c.ChqConflitos++;
                    // A head-only conflict is one where the heads overlap and neither leader
                    // envelope is involved.
                    if (sobreC && !envLA && !envLB) { c.ChqSoCabeca++; }
                    if (envLA || envLB) { c.ChqComLeader++; }
                }
                return raw;
            }
            _chqTestes++;
            if (raw)
            {
                _chqConflitos++;
                if (sobreC && !envLA && !envLB) { _chqSoCabeca++; }
                if (envLA || envLB) { _chqComLeader++; }
            }
            return raw;
        }
        // Deslocamento (em mm) da posição da tag em relação ao tubo, para log
        private string NegPosMm(PossibilidadeTag p, TuboEntry e)
        {
            double sUnit = MmP(1.0);
            // The format shows an explicit sign and zero as +0, rounded to whole mm, so offsets of
            // 12.6 and -4.2 mm print as (+13,-4).
            return string.Format("({0:+0;-0;+0},{1:+0;-0;+0})", (p.u - e.uPipe) / sUnit, (p.v - e.vPipe) / sUnit);
        }
        // Soma as combinacoes avaliadas pelo negociador nas metricas do lote
        private static void SomarCombinacoesNegoColuna(long n)
        {
            try
            {
                // Only positive counts reach the batch metrics, and any failure there is ignored.
                if (n > 0) { BatchMetrics.IncrementarCombinacoes(n, "C:\\Users\\usuario\\source\\repos\\projeto\\integ-2411\\BackEnd\\02. Detalhamento\\05.1 Detalhar Colunas\\05.1.22 - Negociacao entre Tags (E3.2).cs"); }
            }
            catch { }
        }
        // Log do negociador no log da tarefa (contexto ThreadStatic) ou no BatchLog.
        private static void NegLog(string msg)
        {
            var c = _tsCtxColuna;
            // Inside a task context the message is buffered in that context's log instead of going
            // straight to BatchLog.
            if (c != null) { c.Log.Add(msg); return; }
            try { BatchLog.Log(msg); } catch { }
        }
        /// <summary>
        /// The wide fan is preferred when it has entries; otherwise the regular fan is the universe
        /// of possibilities.
        /// </summary>
        private static List<PossibilidadeTag> Universo(ColunaPosicionada c)
            => (c.lequeAmplo != null && c.lequeAmplo.Count > 0) ? c.lequeAmplo : c.leque;
        // (E3.2 Fase 1.5) Negocia as posições das tags das colunas para evitar choque entre tags
        private void NegociarEntreTags(ResultadoFase1 resultado, List<(double x, double y, TuboEntry e)> tagsPosicionadas)
        {
            try
            {
                // Cada execução começa sem herança anterior
                _herancaNego = null;
                // The start hook runs before any inheritance is built, even when resultado is
                // null.
                IAPosInicioNegoColuna(resultado);
                // Herança incremental: só com duas ou mais colunas e modo incremental ligado
                if (resultado != null && resultado.posicionadas != null && resultado.posicionadas.Count >= 2 && NEGO_INCREMENTAL)
                {
                    // Negotiation ids are assigned before building the inheritance, which is
                    // created from the same positioned columns.
                    AtribuirIdsNego(resultado.posicionadas);
                    _herancaNego = NovaHerancaNegociacao(resultado.posicionadas, NEGO_HERANCA);
                }
                // If the inner negotiation throws, the end hook is skipped and the exception
                // propagates, while finally still clears _herancaNego.
                NegociarEntreTagsInterno(resultado, tagsPosicionadas);
                IAPosFimNegoColuna();
            }
            finally
            {
                // Em qualquer saída, descarta a herança
                _herancaNego = null;
            }
        }
        #endregion
    }
}
