using Artemis.BackEnd.Detalhamento; // Motor (texto + BatchLog) e resolução de paths por família
using Artemis.Core;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        // D-384 §6 — CONFERÊNCIA DA FOTO: a tarefa paralela só conta quando o conjunto é o
        // mesmo da foto, nenhuma tag congelada depois da foto está PERTO de uma posição que a
        // tarefa testou, o serial não faria um reparo que a tarefa pulou e o memo da vista
        // não foi solto nem bateria o teto. Qualquer recusa devolve o motivo e refaz em serial.
        private string ConferirEspeculadoPeca(List<EscolhaPecaNego> cols, List<int> comp, int[] idx,
                                              EspeculadoNegoPeca r, FotoRodadaNegoPeca foto, bool[] congelado)
        {
            if (_rigSemConferenciaPeca) return null; // [RIG D-384]
            if (r.Erro != null || r.Ctx == null || r.IdxMembros == null)
                return "a tarefa nao terminou";
            if (r.Comp.Length != comp.Count)
                return "o conjunto mudou";
            for (int i = 0; i < comp.Count; i++)
                if (r.Comp[i] != comp[i]) return "o conjunto mudou";

            // Congeladas NESTA rodada que a foto ainda nao tinha.
            List<PossibilidadeTagPeca> podeCongelada = null;
            // A tag frozen after the snapshot is one set now but not in the snapshot; without both
            // arrays no new frozen tag is seen and this check is skipped.
            if (congelado != null && foto.Congelado != null)
                for (int i = 0; i < congelado.Length; i++)
                    if (congelado[i] && !foto.Congelado[i])
                    {
                        if (podeCongelada == null) podeCongelada = new List<PossibilidadeTagPeca>();
                        // The frozen position of member i is the candidate at its current index in
                        // its own fan, so idx must stay aligned with cols.
                        podeCongelada.Add(cols[i].leque[idx[i]]);
                    }
            bool temParFixoFixo = false;
            if (podeCongelada != null)
            {
                bool useiCongeladaNova = false;
                // O leque de CADA membro ate o exposto pela tarefa (ou inteiro no rig de universo).
                int[] ctxExp = r.Ctx.Exposto;
                for (int i = 0; i < comp.Count && !useiCongeladaNova; i++)
                {
                    List<PossibilidadeTagPeca> lq = cols[comp[i]].leque;
                    // Only the prefix of each member's fan up to the index the task exposed is
                    // checked, clamped to the last valid index; with no exposure data, or under
                    // the universe rig, the whole fan is checked.
                    int topo = (_rigConferenciaUniversoPeca || ctxExp == null || i >= ctxExp.Length)
                        ? lq.Count - 1 : Math.Min(ctxExp[i], lq.Count - 1);
                    for (int k = 0; k <= topo && !useiCongeladaNova; k++)
                        for (int j = 0; j < podeCongelada.Count; j++)
                            if (!ReferenceEquals(lq[k], podeCongelada[j]) && PertoNoJuizPeca(lq[k], podeCongelada[j]))
                            { useiCongeladaNova = true; break; }
                }
                if (useiCongeladaNova)
                {
                    _parRefeitoCongeladaPeca++;
                    return "uma tag congelada na rodada depois da foto esta PERTO de uma posicao que ele testou (o serial a testaria)";
                }
                // A REDE (D-386): o serial, com a congelada NOVA, faria um repara que a tarefa pulou — refaz.
                if (r.Ctx.PulouReparoSemFixos && !_rigSemReparoSoSerialPeca) { _parRefeitoReparoPeca++; return "o reparo que o serial faria com a congelada nova (a foto nao tinha congelada)"; }
                // Reaching here means new frozen tags exist but all are far from what the task
                // tested; the task is still accepted and counted as such.
                temParFixoFixo = true;
            }

            // O memo nesta rodada: tem que bater com o estado da foto e caber no teto.
            HerancaNegociacaoPeca he = _herancaNegoPeca;
            string memoMotivo = null;
            if (he == null) memoMotivo = "sem o estado da vista";
            else
            {
                // Rejected cells are only supported inside a single section; anywhere else the
                // task's layer hit the memo ceiling and cannot be merged.
                if (r.Ctx.Recusadas > 0 && (r.Ctx.Secao == null || !r.Ctx.Secao.Unico))
                    // Camada PRESA no teto fora de uma secao unica: fora do caso suportado pelo paralelo.
                    memoMotivo = "a camada da tarefa bateu o teto do memo da vista";
                else if (he.Solturas != foto.Solturas)
                    memoMotivo = "o memo da vista foi solto depois da foto";
                else if (he.Celulas > he.CelulasMax / 2) memoMotivo = "o serial soltaria o memo na vez dele (passou da metade do teto)";
                else if (he.Celulas + r.Ctx.CelulasNovas > he.CelulasMax) memoMotivo = "o serial bateria o teto do memo na vez dele";
            }
            if (memoMotivo != null)
            {
                _parRefeitoMemoPeca++;
                return "memo: " + memoMotivo;
            }
            if (temParFixoFixo) _parCongeladaLongePeca++;
            // Null means approved; any non-null string is the reason the caller redoes the work
            // serially.
            return null; // conferido
        }

        // Duas candidatas pertencem ao mesmo grupo quando o envelope de uma encosta no da
        // outra a menos da margem (piso 1 mm do juiz).
        private bool PertoNoJuizPeca(PossibilidadeTagPeca a, PossibilidadeTagPeca b)
        {
            // CHOQUE VIRTUAL (RIG D-386): com o rig ligado tudo fica perto. FORA do rig, nada muda.
            if (_choqueDoRigPeca != null || _gravidadeDoRigPeca != null) return true;
            // The tolerance never drops below the judge's 1 mm floor, so a zero or tiny _margem
            // still groups candidates that nearly touch.
            double tol = Math.Max(_margem, Mm1JuizPeca);
            // Two candidates count as near unless one envelope lies entirely past the other on U
            // or on V by more than the tolerance; touching or overlapping within the margin on
            // both axes is near.
            return !(a.envUMax + tol < b.envUMin) && !(a.envUMin - tol > b.envUMax)
                && !(a.envVMax + tol < b.envVMin) && !(a.envVMin - tol > b.envVMax);
        }

        // D-384: incorpora o trabalho de uma tarefa aprovada ao estado oficial da vista:
        // mesma ordem de [LOG], mesmos contadores, heranca (conjuntos, memo e mortos).
        private void JuntarEspeculadoPeca(EspeculadoNegoPeca r)
        {
            // Juntado makes merging idempotent, so a second pass over the same task adds no
            // counters or log lines twice.
            if (r == null || r.Juntado || r.Ctx == null) return; // re-passada: ja veio
            r.Juntado = true;
            CtxTarefaNegoPeca x = r.Ctx;
            // Log lines are replayed in the task's own order, with frozen-tag markers resolved
            // against the current view state.
            foreach (string lg in x.Log) NegLogPeca(ResolverMarcasCongeladasPeca(lg));
            _chqTestesPeca += x.ChqTestes;
            _chqConflitosPeca += x.ChqConflitos;
            _chqSoCabecaPeca += x.ChqSoCabeca;
            _chqComLeaderPeca += x.ChqComLeader;
            _negoAnuladasCruzPeca += x.ChqAnuladas;
            _nReparosPeca += x.Reparos;
            _nReparoMovsPeca += x.ReparoMovs;
            if (x.Combinacoes > 0) SomarCombinacoesNegoPeca(x.Combinacoes);
            HerancaNegociacaoPeca he = _herancaNegoPeca;
            if (he == null) return;
            he.Clusters += x.HClusters; he.SementesTentadas += x.HSementesTentadas;
            he.SementesAdotadas += x.HSementesAdotadas; he.FusoesSemeadas += x.HFusoesSemeadas;
            he.Consultas += x.HConsultas; he.Novas += x.HNovas;
            he.MortosHerdados += x.HMortosHerdados; he.MortosFiltro += x.HMortosFiltro;
            if (x.Conj != null)
            {
                ConjuntoNegociadoPeca c = new ConjuntoNegociadoPeca
                    { Id = he.Conjuntos.Count, Tags = x.Conj.Tags, Fronteira = x.Conj.Fronteira, Livre = x.Conj.Livre };
                he.Conjuntos.Add(c);
                // Every member of the merged set is pointed at the new Id, replacing any earlier
                // set it belonged to.
                foreach (int m in x.Conj.Comp) he.ConjuntoDe[m] = c.Id;
            }
            // Memo layers merge per outer key: an absent key takes the task's dictionary as is, an
            // existing one is overwritten entry by entry, so the task's values win.
            foreach (KeyValuePair<long, Dictionary<long, byte>> kv in x.Camada)
                if (!he.Memo.TryGetValue(kv.Key, out Dictionary<long, byte> dst))
                    he.Memo[kv.Key] = kv.Value;
                else
                    foreach (KeyValuePair<long, byte> p in kv.Value) dst[p.Key] = p.Value;
            he.Celulas += x.CelulasNovas;
            // Rejected cells are only counted as not stored inside a single section, matching the
            // only case the check accepts.
            if (x.Secao != null && x.Secao.Unico) he.NaoGuardadas += x.Recusadas;
            // Removals run before additions, so a dead entry the task both removed and re-added
            // ends up present.
            if (x.MortosTirados.Count > 0) he.Mortos.RemoveAll(o => x.MortosTirados.Contains(o));
            he.Mortos.AddRange(x.MortosNovos);
        }

        // O resumo do paralelo D-384 vai so ao BatchLog (arquivo temporario da execucao).
        private void LogParaleloPeca()
        {
            try
            {
                int refeitos = _parRefeitoCongeladaPeca + _parRefeitoReparoPeca + _parRefeitoMemoPeca;
                string msg = string.Format(
                    "  [NEGOCIA-PECA] paralelo (D-384): {0} | {1} rodada(s) com clusters em paralelo, {2} cluster(s) especulado(s), {3} usado(s) ({4} com congelada nova LONGE do que ele testou), {5} refeito(s) em serie (congelada nova PERTO {6}, reparo so do serial {7}, memo {8}); {9} rodada(s) sem secao (memo da vista na metade do teto) | ate {10} thread(s) | {11} ms nas secoes paralelas — cfg peca_negociacao_paralela / _threads",
                    !NEGO_PARALELO_PECA ? "desligado (cfg)"
                        : !NEGO_INCREMENTAL_PECA ? "DESLIGADO (escada)"
                        : NEGO_MS_VISTA_PECA > 0 ? "DESLIGADO (teto por vista do Nivel)"
                        : NEGO_THREADS_PECA < 2 ? "DESLIGADO (threads < 2)"
                        : (_herancaNegoPeca == null || !_herancaNegoPeca.Persistente) ? "DESLIGADO (heranca desligada)"
                        : "LIGADO",
                    _parRodadasPeca, _parClustersPeca,
                    _parUsadosPeca, _parCongeladaLongePeca, refeitos,
                    _parRefeitoCongeladaPeca, _parRefeitoReparoPeca, _parRefeitoMemoPeca,
                    _parPuladasMemoPeca, _parThreadsUsadasPeca, _parMsParaleloPeca)
                  + Artemis.BackEnd.Detalhamento.NegoT5.SufixoParalelo(NEGO_K_UNICO_PECA,
                    _t5RodadasPeca, _t5SolturasPeca, _t5SerialMemoPeca, _t5SerialSozinhaPeca,
                    _t5SerialSemEfeitoPeca);
                // Any failure while formatting or writing the summary is swallowed so logging
                // never stops the command.
                BatchLog.Log(msg);
            }
            catch { }
        }

        // D-384 — PONTE para a negociação global: para cada entry registra um no com o leque
        // da escolha final desta passagem (_escolhasNegoPeca) e anexa a SONDA J0 do componente.
        // Falha vai ao exportador; cancelamento do lote sobe.
        private void ExportarParaNegGlobalPeca(List<AlvoEntry> entries)
        {
            if (!Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Ligada) return;
            // ExportadorEntrou runs before the try, and the early returns inside it still reach
            // the finally that clears the launched heads.
            Artemis.BackEnd.Detalhamento.NegociacaoGlobal.ExportadorEntrou();
            try
            {
                if (entries == null || _right == null || _up == null) return;
                Artemis.BackEnd.Detalhamento.CfgNegGlobal cfg = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Cfg
                    ?? new Artemis.BackEnd.Detalhamento.CfgNegGlobal();
                double margemF = MmP(1.0);
                Artemis.BackEnd.Detalhamento.NegociacaoGlobal.InformarEixos("peca",
                    new[] { _right.X, _right.Y, _right.Z }, new[] { _up.X, _up.Y, _up.Z }, margemF);
                Dictionary<AlvoEntry, EscolhaPecaNego> escPorEntry = new Dictionary<AlvoEntry, EscolhaPecaNego>();
                // Only the first choice per entry is kept; later duplicates for the same entry are
                // ignored.
                foreach (EscolhaPecaNego e in _escolhasNegoPeca)
                    if (e != null && e.entry != null && !escPorEntry.ContainsKey(e.entry))
                        escPorEntry[e.entry] = e;
                // Rodada atual inteira — sempre travada.
                HashSet<long> rodada = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.TagsDaRodadaJ0(_doc, _view);
                Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0> cache =
                    new Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0>();
                foreach (AlvoEntry en in entries)
                {
                    if (en == null || en.el == null) continue;
                    escPorEntry.TryGetValue(en, out EscolhaPecaNego esc);
                    Artemis.BackEnd.Detalhamento.NoGlobal no = NoDaPecaParaNegGlobal(en, esc, en.ElId, cfg);
                    if (no != null) Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Registrar(no);
                    if (no != null) // uma SONDA por componente (D-393)
                        Artemis.BackEnd.Detalhamento.NegociacaoGlobal.AnexarSondaJ0(no,
                            SondarJ0Peca(en, esc, rodada, cache, entries));
                }
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote)
            {
                // Batch cancellation is rethrown so it reaches the batch; any other failure is
                // reported to the exporter and the loop ends.
                throw;
            }
            catch (Exception e)
            {
                Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FalhaExportador("peca", e);
            }
            finally { _cabecaLancadaNG = null; }
        }

        // D-384: a cabeça que ESTE lançamento pôs na tag, relativa a uTag/vTag da entry.
        private void AnotarCabecaLancadaPecaNG(AlvoEntry entry, double uH, double vH)
        {
            if (!Artemis.BackEnd.Detalhamento.NegociacaoGlobal.Ligada || entry == null) return;
            if (_cabecaLancadaNG == null)
                _cabecaLancadaNG = new Dictionary<AlvoEntry, double[]>();
            // The head is stored relative to the entry's tag point; example: uH 10.5 with uTag
            // 10.0 stores 0.5.
            _cabecaLancadaNG[entry] = new[] { uH - entry.uTag, vH - entry.vTag };
        }

        // Empacota a visão do detector na posição ESCOLHIDA desta passagem. A final exportada
        // (EhAFinalDaEntryPecaNG) define o idx; sem leque a carta é a própria tag.
        private Artemis.BackEnd.Detalhamento.NoGlobal NoDaPecaParaNegGlobal(AlvoEntry en,
            EscolhaPecaNego esc, long host, Artemis.BackEnd.Detalhamento.CfgNegGlobal cfg)
        {
            if (en == null) return null;
            Artemis.BackEnd.Detalhamento.NoGlobal no = null;
            string motivoLeque = "sem leque da negociacao";
            if (esc != null && esc.leque != null && esc.leque.Count > 0)
            {
                // A negative index means the exported final position was not found in the fan, so
                // the node is built from the tag alone.
                int ativo = IdxDaFinalPecaNG(esc, en);
                if (ativo >= 0)
                {
                    PossibilidadeTagPeca ativoP = esc.leque[ativo];
                    List<Artemis.BackEnd.Detalhamento.CandBruta> forma =
                        new List<Artemis.BackEnd.Detalhamento.CandBruta>(esc.leque.Count);
                    foreach (PossibilidadeTagPeca p in esc.leque)
                        forma.Add(CandBrutaPeca(p, ativoP, en));
                    no = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.MontarNo("peca", "peca", host,
                        0L, 0L, _margem, forma, ativo, cfg, true, false, false);
                }
                else motivoLeque = "final nao identificada no leque (nenhuma com a cabeca, o toque e o cotovelo da entry)";
            }
            if (no == null)
            {
                // Sem leque ou sem final identificada: a carta mínima é a própria tag; o MOTIVO
                // classifica por que não há negociação no ponto.
                Artemis.BackEnd.Detalhamento.CandBruta cr = new Artemis.BackEnd.Detalhamento.CandBruta
                {
                    Forma = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(
                        en.uTag, en.vTag, en.meiaU, en.meiaV, !double.IsNaN(en.UToque), en.UCot, en.VCot,
                        en.UToque, en.VToque),
                    PontaU = en.UToque, PontaV = en.VToque, CotU = en.UCot, CotV = en.VCot
                };
                no = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.MontarNo("peca", "peca", host,
                    0L, 0L, _margem, new List<Artemis.BackEnd.Detalhamento.CandBruta> { cr }, 0, cfg, true, false, true);
                // The reason is kept only on the fallback node, explaining why the point has no
                // negotiation.
                if (no != null) no.MotivoImovel = motivoLeque;
            }
            // A cabeca inicial e o proprio uTag/vTag.
            if (no != null) { no.CabecaPlanU = en.uTag; no.CabecaPlanV = en.vTag; }
            double[] cl;
            if (no != null && _cabecaLancadaNG != null && _cabecaLancadaNG.TryGetValue(en, out cl))
                Artemis.BackEnd.Detalhamento.NegociacaoGlobal.CabecaLancada(no, cl[0], cl[1]);
            return no;
        }

        // A candidata com a cabeca do entry E o mesmo toque/cotovelo do entry. Quando a
        // posicao ESCOLHIDA nao esta no leque, IdxDaFinalPecaNG devolve -1 e o no nasce imovel.
        private static bool EhAFinalDaEntryPecaNG(PossibilidadeTagPeca p, AlvoEntry en)
        {
            // Position is compared exactly, while tip and elbow use a NaN-aware comparison so two
            // NaN values count as equal.
            return p != null && p.u == en.uTag && p.v == en.vTag
                && NegociacaoGlobal.IgualNaN(p.uFim, en.UToque) && NegociacaoGlobal.IgualNaN(p.vFim, en.VToque)
                && NegociacaoGlobal.IgualNaN(p.rot.cotU, en.UCot) && NegociacaoGlobal.IgualNaN(p.rot.cotV, en.VCot);
        }

        private static int IdxDaFinalPecaNG(EscolhaPecaNego esc, AlvoEntry en)
        {
            // The chosen index is tried first; a full scan runs only when it is out of range or
            // does not match the entry.
            if (esc.idx >= 0 && esc.idx < esc.leque.Count && EhAFinalDaEntryPecaNG(esc.leque[esc.idx], en))
                return esc.idx;
            for (int i = 0; i < esc.leque.Count; i++)
                if (EhAFinalDaEntryPecaNG(esc.leque[i], en)) return i;
            return -1;
        }

        // Candidata do detector -> CandBruta. Piorou compara pela regua nativa, depois a
        // penalidade e a faixa do leader contra a final.
        private Artemis.BackEnd.Detalhamento.CandBruta CandBrutaPeca(PossibilidadeTagPeca p, PossibilidadeTagPeca f, AlvoEntry en)
        {
            if (p == null) return null;
            // Ordering is lexicographic: native ruler score, then penalty, then leader band;
            // Piorou is set only when the candidate is strictly worse.
            int piora = NotaComReguaPeca(p).CompareTo(NotaComReguaPeca(f));
            if (piora == 0) piora = PenalNegoPeca(p).CompareTo(PenalNegoPeca(f));
            if (piora == 0) piora = FaixaLeaderPeca(p.leaderMm).CompareTo(FaixaLeaderPeca(f.leaderMm));
            return new Artemis.BackEnd.Detalhamento.CandBruta
            {
                Forma = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(
                    p.u, p.v, en.meiaU, en.meiaV, true, p.rot.cotU, p.rot.cotV, p.rot.uFim, p.rot.vFim),
                LeaderMm = p.leaderMm, DistMm = p.distMm, Piorou = piora > 0,
                Tier = Math.Sign((p.nota > 0 ? 1 : 0) - (f.nota > 0 ? 1 : 0)),
                PontaU = p.rot.uFim, PontaV = p.rot.vFim, CotU = p.rot.cotU, CotV = p.rot.cotV,
                ChaveNativa = NotaComReguaPeca(p), Pref = PenalNegoPeca(p),
                Faixa = FaixaLeaderPeca(p.leaderMm)
            };
        }

        // Posições que a varredura teria testado nesta tag (D-393): as da varredura mais os
        // DIRETOS, selecionadas por distancia ao corpo. Cada uma é morta pela forma, aceita
        // na cabeca ou vetada por anotações (só da rodada ou de outras).
        private Artemis.BackEnd.Detalhamento.SondaJ0 SondarJ0Peca(AlvoEntry en, EscolhaPecaNego esc,
            HashSet<long> rodada, Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0> cache,
            List<AlvoEntry> entries)
        {
            Artemis.BackEnd.Detalhamento.SondaJ0 sonda = new Artemis.BackEnd.Detalhamento.SondaJ0
                { Motor = "peca" };
            Artemis.BackEnd.Detalhamento.RelogioMotor swJ0 = Artemis.BackEnd.Detalhamento.RelogioMotor.StartNew();
            // When the global side declines the probe, it is returned empty without timing or the
            // after-probe call.
            if (!Artemis.BackEnd.Detalhamento.NegociacaoGlobal.AntesDaSondaJ0(sonda)) return sonda;
            try
            {
                sonda.MargemFt = MmP(0.5);
                if (esc == null || esc.leque == null || esc.leque.Count == 0)
                { sonda.Pulada = "sem leque (guloso)"; return sonda; }
                if (!OBST_TAG_VETO_PECA || _vetaAnnotPeca == null) { sonda.Pulada = "veto desligado (peca_obst_tag_veto)"; return sonda; }
                long propH = 0;
                // Reading the element id may throw; the own-element set is then left empty.
                try { propH = en.el != null ? en.ElId : 0L; } catch { }
                HashSet<long> proprios = new HashSet<long>();
                if (propH != 0) proprios.Add(propH);
                HashSet<long> rodSonda = new HashSet<long>(proprios);
                if (rodada != null) rodSonda.UnionWith(rodada);
                List<(double u, double v, AlvoEntry dono)> vis = new List<(double, double, AlvoEntry)>();
                // The first fan entry is taken as the serial starting position, so the fan must
                // keep that order.
                PossibilidadeTagPeca start = esc.leque[0]; // a posicao que o serial inicia (~cabeca do entry)
                sonda.NotaStart = ScorePosCabeca(start.u, start.v, en.meiaU, en.meiaV, vis, rodSonda);
                sonda.DistStart = DistAoCorpoMmPeca(start.u, start.v, en);
                sonda.DistFinal = DistAoCorpoMmPeca(en.uTag, en.vTag, en);
                double tetoDistMm;
                int topoVarrido;
                bool varreuTudo;
                // Os DIRETOS entram na MESMA lista, depois dos da varredura.
                List<(double u, double v, string origem)> testar =
                    GerarCandidatosVarreduraPeca(en, out tetoDistMm, out topoVarrido, out varreuTudo);
                // Direct candidates go after the sweep ones, so selection by distance sees sweep
                // positions first for equal distances.
                testar.AddRange(CandidatosDiretosPeca(en));
                List<double[]> cabecasOrd = new List<double[]>(testar.Count);
                foreach (var c in testar) cabecasOrd.Add(new[] { c.u, c.v });
                List<double[]> roteiro = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.SelecionarPosicoesJ0(
                    cabecasOrd, (a, b) => DistAoCorpoMmPeca(a, b, en), Math.Max(sonda.DistStart, sonda.DistFinal), 2000);
                Artemis.BackEnd.Detalhamento.NegociacaoGlobal.MarcarCoberturaJ0(sonda, roteiro);
                // Tags vizinhas da entry (a posicao nao pode cobrir outra peca alvo).
                List<AlvoEntry> vizinhas = PecasAlvoVizinhas(en, entries);
                foreach (double[] par in roteiro)
                {
                    double u = par[0], v = par[1];
                    sonda.Testadas++;
                    // Positions over the entry's own body or covering a neighbouring target
                    // fitting are dead by shape and never reach the annotation veto.
                    if (TagSobreProprioCorpoPeca(u, v, en) || TagCobreOutraPecaAlvo(u, v, en, vizinhas)) { sonda.MortasForma++; continue; }
                    List<Artemis.BackEnd.Detalhamento.VetorJ0> vetores = VetoresJ0Peca(u, v, en.meiaU, en.meiaV, proprios, rodada, cache);
                    if (vetores.Count == 0) { sonda.AceitasCabeca++; continue; }
                    bool soRodada = true;
                    foreach (Artemis.BackEnd.Detalhamento.VetorJ0 vt in vetores)
                        if (!vt.DaRodada) { soRodada = false; break; }
                    double notaCab = ScorePosCabeca(u, v, en.meiaU, en.meiaV, vis, rodSonda);
                    Artemis.BackEnd.Detalhamento.VetadaJ0 vt0 = new Artemis.BackEnd.Detalhamento.VetadaJ0
                    {
                        Cabeca = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.CabecaJ0(u, v, en.meiaU, en.meiaV),
                        DistMm = par[2], Nota = notaCab, SoRodada = soRodada, Vetores = vetores
                    };
                    // Only a round-only veto can dominate the start, since vetoes from other
                    // annotations cannot be moved by this round.
                    vt0.DominaStart = soRodada && Artemis.BackEnd.Detalhamento.NegociacaoGlobal.DominaStart(
                        notaCab, par[2], sonda.NotaStart, sonda.DistStart);
                    if (soRodada) sonda.VetadasRodada++; else sonda.VetadasOutras++;
                    Artemis.BackEnd.Detalhamento.NegociacaoGlobal.GuardarVetadaJ0(sonda, vt0);
                }
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (Exception ex) { sonda.Pulada = "falhou (" + ex.GetType().Name + ")"; }
            sonda.Ms = swJ0.ElapsedMilliseconds;
            Artemis.BackEnd.Detalhamento.NegociacaoGlobal.DepoisDaSondaJ0(sonda);
            return sonda;
        }

        // Raspagem das anotações a 0,5 mm de folga + identidade: cada anotação que veta a
        // posição vira um VetorJ0 (sem molduras nem as do próprio elemento).
        private List<Artemis.BackEnd.Detalhamento.VetorJ0> VetoresJ0Peca(double u, double v, double mu, double mv,
            HashSet<long> proprios, HashSet<long> rodada, Dictionary<long, Artemis.BackEnd.Detalhamento.VetorJ0> cache)
        {
            List<Artemis.BackEnd.Detalhamento.VetorJ0> vetores = new List<Artemis.BackEnd.Detalhamento.VetorJ0>();
            if (_vetaAnnotPeca == null || _obstAnnot == null || _obstAnnot.Count == 0) return vetores;
            double qs = MmP(0.5);
            // The half-extents are widened by 0.5 mm so annotations within that gap also veto.
            double seg_u = mu + qs, seg_v = mv + qs;
            List<int> cand = AnnotNoRetangulo(u - seg_u, v - seg_v, u + seg_u, v + seg_v);
            // Without a spatial query result every annotation index is scanned.
            int nCand = cand != null ? cand.Count : _obstAnnot.Count;
            List<int> sobrepostas = new List<int>();
            for (int k = 0; k < nCand; k++)
            {
                int i = cand != null ? cand[k] : k;
                if (i < 0 || i >= _vetaAnnotPeca.Length || !_vetaAnnotPeca[i]) continue;
                ObstaculoRect r = _obstAnnot[i];
                if (!TestaColisao(u, v, seg_u, seg_v, r)) continue;
                int classe = (i < _classeAnnotPeca.Count) ? _classeAnnotPeca[i] : -1;
                if (VetoAnotacaoExistente.EhMoldura(classe, 2.0 * Math.Abs(r.hU), 2.0 * Math.Abs(r.hV), mu, mv)) continue;
                if (VetoAnotacaoExistente.DonoEhOProprio(_donosAnnotPeca[i], proprios)) continue;
                sobrepostas.Add(i);
            }
            HashSet<long> idsTestados = new HashSet<long>();
            foreach (int i in sobrepostas)
            {
                ObstaculoRect r = _obstAnnot[i];
                // Several rectangles can share one annotation id; each id yields one vector.
                if (!idsTestados.Add(r.id)) continue;
                int classe = (i < _classeAnnotPeca.Count) ? _classeAnnotPeca[i] : -1;
                // Class 1 maps to type 1, class 0 to type 0, and any other class, including
                // unknown, to type 2.
                int tipo = classe == 1 ? 1 : (classe == 0 ? 0 : 2);
                vetores.Add(Artemis.BackEnd.Detalhamento.NegociacaoGlobal.VetorJ0De(_doc, r.id, tipo, rodada, cache));
            }
            return vetores;
        }

        // Tenta a memória de padrões sobre as médias das pontas de cada membro do conjunto;
        // a combinação é comparada pela mesma regua do CmpCustoNegoPeca.
        private int[] TentarMemoriaPeca(List<EscolhaPecaNego> cols, List<int> comp, List<PossibilidadeTagPeca>[] U,
                                        Func<int, int, int, int, bool> aresta, int msOrc, out string como)
        {
            int k = comp.Count;
            como = "";
            // Patterns need at least two members; single tags are not tried.
            if (k < 2) { como = "k<" + 2; return null; }
            double tH = _tagAlturaG, tL = _tagLargG; // do PRÓPRIO tipo deste lote
            if (tH <= 0 || tL <= 0) { como = "tamanho da tag desconhecido"; return null; }
            List<double> pu = new List<double>(), pv = new List<double>();
            for (int t = 0; t < k; t++)
            {
                if (U[t] == null || U[t].Count == 0) { como = "membro sem leque"; return null; }
                double su = 0, sv = 0;
                foreach (PossibilidadeTagPeca p in U[t]) { su += p.uFim; sv += p.vFim; }
                // Each member's target point is the mean tip over its whole fan.
                pu.Add(su / U[t].Count); pv.Add(sv / U[t].Count);
            }
            List<Artemis.BackEnd.Detalhamento.AlvoArranjo> alvos = Artemis.BackEnd.Detalhamento.UsoDaMemoria.Alvos(
                Artemis.BackEnd.Detalhamento.MemoriaDePadroesRevit.BibliotecaParaUso(), "peca",
                pu, pv, tH, tL, _escala / 304.8, true);
            Func<int[], int[]> chave = e =>
            {
                CustoDaCombinacaoNegoPeca(U, e, out int fa, out int fb, out int ra, out int rb, out double di);
                return new[] { fa, fb, ra, rb };
            };
            Func<int[], double> dist = e =>
            {
                CustoDaCombinacaoNegoPeca(U, e, out int fa, out int fb, out int ra, out int rb, out double di);
                return di;
            };
            return Artemis.BackEnd.Detalhamento.UsoDaMemoria.Escolher(alvos,
                (IList<double>)pu, (IList<double>)pv, tH,
                m => U[m].Count, (m, q) => U[m][q].u, (m, q) => U[m][q].v,
                (m, q) => NotaComReguaPeca(U[m][q]) == 0, aresta,
                e => chave(e)[0] == 0,
                (a, b) => {
                    int[] ca = chave(a), cb = chave(b);
                    return CmpCustoNegoPeca(0, ca[0], ca[1], ca[2], ca[3], dist(a),
                                            0, cb[0], cb[1], cb[2], cb[3], dist(b));
                },
                e => {
                    CustoDaCombinacaoNegoPeca(U, e, out int fa, out int fb, out int ra, out int rb, out double di);
                    return CustoT0Peca(fa, fb, ra, rb, di);
                },
                msOrc, out como);
        }

        private static long IdReaplica(ElementId id) { return id.Value; }
        // Chave da REAPLICACAO = chave da vista.
        private string ChaveVistaReaplicaPeca() => Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.ChaveVista(_doc, _view);
    }
}
