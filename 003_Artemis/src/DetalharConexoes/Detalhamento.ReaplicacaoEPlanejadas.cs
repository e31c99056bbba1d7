/*
 * Lets the connection ("conexao") stage skip or share work with other stages in a view.
 * ReaplicarConexaoTudo reuses positions that GuardarConexao stored in the previous run, but only
 * when every entry's stored signature still matches. Both methods share the signature dictionary
 * _sigReapConexao, so signatures computed during the reapply attempt are reused when saving.
 * TentarBlocosConexao tries block layout before the engine; it marks entries and adds their tags
 * and leaders to _obstaculos, and JuntarBlocosConexao merges those entries with the engine's. The
 * remaining methods publish this stage's planned tag shapes to TagsPlanejadas and plan
 * negotiation, and load other stages' planned tags into the obstacle map without creating them in
 * Revit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DetalharConexoes
{
    public partial class Detalhamento
    {
        // === v9.40: Reaplicacao de Tags ======================

        /// <summary>Tenta REAPLICAR as posicoes gravadas na rodada anterior desta
        ///  vista, pulando o motor inteiro (varredura, leque, negociacao).
        ///  TUDO ou NADA: se algum marcador nao tem registro ou mudou de
        ///  assinatura, a vista inteira roda pelo motor.</summary>
        bool ReaplicarConexaoTudo(List<ElementEntry> l, out string como)
        {
            // Resets the message and rebuilds the shared signature dictionary on each call, so a
            // later GuardarConexao sees only this run's signatures. When reapplying is switched
            // off, the dictionary is left empty rather than null.
            como = "";
            _sigReapConexao = new Dictionary<long, string>();
            if (!Artemis.BackEnd.Detalhamento.ReaplicacaoDeTags.Ligada)
            {
                como = "desligada";
                return false;
            }
            try
            {
                // Computes signatures for every entry before looking anything up, even if nothing
                // is stored. GuardarConexao can then reuse them, and can save as "-" any signed
                // element that is missing from its own list.
                foreach (ElementEntry e in l)
                {
                    _sigReapConexao[Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.Id(e.El.Id)] = SigReaplicaConexao(e);
                }
                // Stored records for this view and the "conexao" engine, looked up by the same
                // long element id used as the signature key.
                var mem = Artemis.BackEnd.Detalhamento.ReaplicacaoDeTags.Buscar(
                    Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.ChaveVista(_doc, _vista), "conexao");
                if (mem.Count == 0)
                {
                    como = "nada guardado desta vista";
                    return false;
                }
                // soLinhaVert counts matched records whose Extra is "-", meaning the element ended
                // without a tag in the previous run.
                int aplicados = 0, semReg = 0, mudou = 0, soLinhaVert = 0;
                foreach (ElementEntry e in l)
                {
                    Artemis.BackEnd.Detalhamento.PosicaoGuardada p;
                    // An element with no stored record or a changed signature is counted and
                    // skipped, and no entry field is written in this first pass.
                    if (!mem.TryGetValue(Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.Id(e.El.Id), out p)) { semReg++; continue; }
                    if (p.Sig != _sigReapConexao[Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.Id(e.El.Id)]) { mudou++; continue; }
                    aplicados++;
                    if (p.Extra == "-") soLinhaVert++;
                }
                // All or nothing. With 10 entries, 9 matches and 1 changed signature, aplicados is
                // 9 < 10, so the method returns false with "0 de 10" and leaves every entry as it
                // was for the engine.
                if (aplicados < l.Count)
                {
                    como = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "0 de {0} reaplicada(s): {1} sem registro, {2} por assinatura diferente - a vista roda inteira",
                        l.Count, semReg, mudou);
                    return false;
                }
                // Tudo reaplicado: tira da fila os que ficaram sem tag na
                // rodada anterior (Extra "-").
                l.RemoveAll(delegate (ElementEntry e2)
                {
                    return mem[Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.Id(e2.El.Id)].Extra == "-";
                });
                foreach (ElementEntry e in l)
                {
                    // Copies the stored tag, touch and elbow coordinates into the entry.
                    // LeaderVertical is true only for Extra "1"; "0" gives false.
                    var p = mem[Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.Id(e.El.Id)];
                    e.UTag = p.UTag;
                    e.VTag = p.VTag;
                    e.UToque = p.UToque;
                    e.VToque = p.VToque;
                    e.UCot = p.UCot;
                    e.VCot = p.VCot;
                    e.LeaderVertical = (p.Extra == "1");
                }
                // {0} is used for both counts because aplicados equals the list size before the
                // "-" entries were removed.
                como = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} de {0} reaplicada(s) ({1} sem tag como antes): pula o motor (varredura, leque, negociacao)",
                    aplicados, soLinhaVert);
                return true;
            }
            catch (Exception ex) { como = "erro: " + ex.Message; return false; }
        }

        /// <summary>Guarda as posicoes desta rodada pra proxima vez reaplicar.
        ///  Quem ficou sem tag vai com Extra "-". Marcadores com assinatura
        ///  calculada que nao vieram na lista tambem vao com Extra "-".
        ///  Retorna a mensagem do que aconteceu.</summary>
        string GuardarConexao(List<ElementEntry> l)
        {
            // Returns early when switched off, so nothing is written and the previous records
            // stay.
            if (!Artemis.BackEnd.Detalhamento.ReaplicacaoDeTags.Ligada) return "desligada";
            try
            {
                var registros = new List<Artemis.BackEnd.Detalhamento.PosicaoGuardada>();
                var doLote = new HashSet<long>();
                foreach (ElementEntry e in l)
                {
                    // Null entries or entries without an element are not saved.
                    if (e == null || e.El == null) continue;
                    long id = Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.Id(e.El.Id);
                    string sig;
                    // Reuses the signature from ReaplicarConexaoTudo when present; otherwise it
                    // computes one now, so a missing dictionary only costs time.
                    if (_sigReapConexao == null || !_sigReapConexao.TryGetValue(id, out sig))
                        sig = SigReaplicaConexao(e);
                    // An entry counts as tagged only when both tag coordinates are numbers. Extra
                    // is stored as "-", "1" or "0", the encoding ReaplicarConexaoTudo reads back.
                    bool comTag = !double.IsNaN(e.UTag) && !double.IsNaN(e.VTag);
                    doLote.Add(id);
                    registros.Add(new Artemis.BackEnd.Detalhamento.PosicaoGuardada
                    {
                        ElemId = id,
                        Sig = sig,
                        UTag = e.UTag,
                        VTag = e.VTag,
                        UToque = e.UToque,
                        VToque = e.VToque,
                        UCot = e.UCot,
                        VCot = e.VCot,
                        Extra = !comTag ? "-" : (e.LeaderVertical ? "1" : "0")
                    });
                }
                // Elements signed during the reapply attempt but absent from this list are saved
                // with NaN coordinates and Extra "-". Next run they can still match, so the
                // all-or-nothing check passes and they are removed again. Example: 10 signatures
                // and 8 entries give 2 such records.
                if (_sigReapConexao != null)
                {
                    foreach (var kv in _sigReapConexao)
                    {
                        if (!doLote.Contains(kv.Key))
                            registros.Add(new Artemis.BackEnd.Detalhamento.PosicaoGuardada
                            {
                                ElemId = kv.Key, Sig = kv.Value,
                                UTag = double.NaN, VTag = double.NaN, Extra = "-"
                            });
                    }
                }
                // Gravar's returned string is passed on as this method's message; the records
                // carry the same view key and engine name that Buscar uses.
                return Artemis.BackEnd.Detalhamento.ReaplicacaoDeTags.Gravar(
                    Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.ChaveVista(_doc, _vista), "conexao", registros);
            }
            catch (Exception ex) { return "erro: " + ex.Message; }
        }

        /// <summary>Tentativa de COLOCAR EM BLOCOS (disposicao_blocos).
        ///  Roda antes do motor; quando resolve, devolve as entries JA MARCADAS
        ///  com o lugar e poe as tags e leaders dos blocos no mapa de
        ///  obstaculos; quando nao, devolve null e o motor de sempre roda a
        ///  vista inteira.</summary>
        List<ElementEntry> TentarBlocosConexao(List<ElementEntry> entries)
        {
            Artemis.BackEnd.Detalhamento.ConfigBlocosValores cfg;
            // A config read failure returns null, so the engine handles the whole view.
            try { cfg = Artemis.BackEnd.Detalhamento.ConfigBlocos.Ler(); }
            catch { return null; }
            if (!cfg.Ligado) return null;
            string tipoVista = Artemis.BackEnd.Detalhamento.DisposicaoEmBlocosRevit.TipoVista(_vista);
            // The view type must be enabled in the config; otherwise this is only logged.
            if (!cfg.LigadoPara(tipoVista))
            {
                // Vista fora das marcadas: deixa registrado no log.
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [BLOCOS] (conexao) vista " + tipoVista + " fora de disposicao_blocos_vistas (ou sem familia): nada"); } catch { }
                return null;
            }
            // An empty or null list is checked after the config and view-type checks, so those
            // logs still appear for empty views.
            if (entries == null || entries.Count == 0) return null;
            Artemis.BackEnd.Detalhamento.ResultadoBlocos res;
            try
            {
                // Each entry becomes an ElemBloco with the same id key as reapply. Every tag has
                // the same size, twice the half sizes _meiaU and _meiaV.
                var blocosEnt = new List<Artemis.BackEnd.Detalhamento.ElemBloco>(entries.Count);
                foreach (ElementEntry e in entries)
                {
                    blocosEnt.Add(new Artemis.BackEnd.Detalhamento.ElemBloco
                    {
                        Id = Artemis.BackEnd.Detalhamento.ReaplicacaoRevit.Id(e.El.Id),
                        Au = e.UEl, Av = e.VEl,
                        W = 2 * _meiaU, H = 2 * _meiaV,
                        TemCorpo = e.CorpoMedido,
                        BuMin = e.UCorpoMin, BvMin = e.VCorpoMin, BuMax = e.UCorpoMax, BvMax = e.VCorpoMax
                    });
                }
                // Head tags, annotation text, leader lines and detail-marker heads become hard
                // obstacles. A detail-marker line is flagged as crossable by leader lines only.
                // Any other type is neither.
                var obst = new List<Artemis.BackEnd.Detalhamento.ObstBloco>(_obstaculos.Count);
                foreach (ObstaculoRect o in _obstaculos)
                {
                    obst.Add(new Artemis.BackEnd.Detalhamento.ObstBloco
                    {
                        cU = o.cU, cV = o.cV, hU = o.hU, hV = o.hV, cosA = o.cosA, sinA = o.sinA,
                        Id = o.id,
                        // MarcadorDetalheLinha nao e duro: so a linha pode cruzar
                        Duro = (o.tipo == TipoObstaculo.HeadTag || o.tipo == TipoObstaculo.TextoAnotacao
                                || o.tipo == TipoObstaculo.LinhaChamada || o.tipo == TipoObstaculo.MarcadorDetalheCabeca),
                        LinhaPodeCruzar = (o.tipo == TipoObstaculo.MarcadorDetalheLinha)
                    });
                }
                // View bounds are passed as a four-value array when known, otherwise null.
                double[] uv = _viewUv.HasValue ? new[] {_viewUv.Value.Item1, _viewUv.Value.Item2, _viewUv.Value.Item3, _viewUv.Value.Item4} : null;
                res = Artemis.BackEnd.Detalhamento.DisposicaoEmBlocos.Resolver(blocosEnt, obst, uv, Artemis.BackEnd.Detalhamento.DisposicaoEmBlocosRevit.Param(cfg, _escala));
            }            catch (Exception ex)
            {
                // A solver failure is logged and returns null before any entry or obstacle has
                // been changed.
                try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  [BLOCOS] (conexao) erro: " + ex.Message + " - o motor de sempre roda com todas"); } catch { }
                return null;
            }
            // s.Elem indexes entries directly, since blocosEnt was built in the same order. Each
            // slot writes tag, elbow and touch coordinates onto its entry.
            var marcados = new List<ElementEntry>();
            // bumpId gives each obstacle added here a distinct id, ID_BLOCO_BASE minus a running
            // count.
            long bumpId = 0;
            double bleW = HWid_Leader;
            foreach (Artemis.BackEnd.Detalhamento.BlocoBloco b in res.Blocos)
            {
                foreach (Artemis.BackEnd.Detalhamento.SlotBloco s in b.Slots)
                {
                    ElementEntry en = entries[s.Elem];
                    en.UTag = s.Hu;
                    en.VTag = s.Hv;
                    en.UCot = s.Cu;
                    en.VCot = s.Cv;
                    en.UToque = s.Tu;
                    en.VToque = s.Tv;
                    en.LeaderVertical = s.PrimeiroVertical;
                    marcados.Add(en);
                    // The tag box is added as a head-tag obstacle centered at (Hu, Hv) with the
                    // slot's width and height. Later stages then avoid it just like an existing
                    // tag.
                    _obstaculos.Add(ObstaculoRect.FromAABB(
                        s.Hu - s.W / 2, s.Hv - s.H / 2, s.Hu + s.W / 2, s.Hv + s.H / 2,
                        ID_BLOCO_BASE - (bumpId++), TipoObstaculo.HeadTag));
                    // Cada trecho do leader em L (2 trechos) vira obstaculo.
                    double[][] segsBump = new[] { new[] { s.Hu, s.Hv, s.Cu, s.Cv }, new[] { s.Cu, s.Cv, s.Tu, s.Tv } };
                    foreach (double[] q in segsBump)
                    {
                        double ddu = q[2] - q[0], ddv = q[3] - q[1];
                        double llen = Math.Sqrt(ddu * ddu + ddv * ddv);
                        // Segments shorter than LEADER_SEG_MIN_FT add no obstacle, for example
                        // when the elbow sits on the touch point.
                        if (llen < LEADER_SEG_MIN_FT) continue;
                        // An oriented box along the segment. Example: (0,0) to (3,4) gives center
                        // (1.5, 2), half length 2.5, half width bleW and angle atan2(4,3).
                        _obstaculos.Add(ObstaculoRect.FromOBB(
                            0.5 * (q[0] + q[2]), 0.5 * (q[1] + q[3]), 0.5 * llen, bleW,
                            Math.Atan2(ddv, ddu),
                            ID_BLOCO_BASE - (bumpId++), TipoObstaculo.LinhaChamada));
                    }
                }
            }
            if (marcados.Count > 0)
            {
                // Rebuilds the leader-relevant subset, the spatial index and the density map only
                // when something was placed. A failure in the last two is swallowed.
                _obstaculosLeaderRelevantes = new List<ObstaculoRect>(
                    _obstaculos.Where(o => o.tipo == TipoObstaculo.HeadTag || o.tipo == TipoObstaculo.TextoAnotacao || o.tipo == TipoObstaculo.LinhaChamada));
                try { ConstruirIndiceObstaculos(); ConstruirMapaDensidade(); } catch { }
            }
            try { Artemis.BackEnd.Detalhamento.BatchLog.Log("  " + res.Resumo("conexao", tipoVista)); } catch { }
            // Null when no slot was filled; in that case no obstacle was added either.
            return marcados.Count > 0 ? marcados : null;
        }

        /// <summary>Junta os marcados pelos blocos com os do motor, NA ORDEM
        ///  ORIGINAL; os do motor que nao estavam na ordem original vao no
        ///  fim, sem repetir.</summary>
        static List<ElementEntry> JuntarBlocosConexao(List<ElementEntry> ordemAntes, List<ElementEntry> blocos, List<ElementEntry> doMotor)
        {
            // Collects every entry handled by either path.
            var dentro = new HashSet<ElementEntry>(blocos);
            foreach (ElementEntry e in doMotor) dentro.Add(e);
            // Keeps the original order for those entries. Example: before [A,B,C,D], blocks [C],
            // engine [A,E] gives [A,C] here, then E is appended to give [A,C,E].
            var resultado = new List<ElementEntry>(ordemAntes.Where(e => dentro.Contains(e)));
            var jaTem = new HashSet<ElementEntry>(resultado);
            // jaTem.Add fails for entries already present, so engine entries are not repeated.
            foreach (ElementEntry e in doMotor) { if (jaTem.Add(e)) resultado.Add(e); }
            return resultado;
        }

        /// <summary>v9.50 D-430: registra na negociacao no plano da vista
        ///  (Artemis.BackEnd.Detalhamento.NegociacaoNoPlano), para cada tag
        ///  posicionada, a forma atual e as alternativas que nao sao piores
        ///  (mais as da fatia extra). Aplicar reposiciona as entries escolhidas
        ///  e republica as planejadas da vista.</summary>
        void RegistrarNegoPlanoConexao(ResultadoFase1 resultado, long vid)
        {
            // Does nothing when negotiation is off or there is nothing positioned.
            if (!Artemis.BackEnd.Detalhamento.NegociacaoNoPlano.Ligado
                || resultado == null || resultado.posicionadas == null) return;
            try
            {
                // Keeps every positioned (id, entry) pair, including those with no alternatives.
                // Aplicar then republishes the whole view's set, not only the changed tags.
                var todas = new List<System.ValueTuple<long, ElementEntry>>();
                foreach (ConexaoPosicionada e in resultado.posicionadas)
                {
                    if (e != null && e.entry != null) todas.Add(new System.ValueTuple<long, ElementEntry>(e.Id, e.entry));
                }
                var prov = new Artemis.BackEnd.Detalhamento.NegociacaoNoPlano.Provedor
                {
                    Motor = "conexao"
                };
                var cps = new List<ElementEntry>();
                var cands = new List<List<PossibilidadeTag>>();
                foreach (ConexaoPosicionada e in resultado.posicionadas)
                {
                    if (e == null || e.entry == null) continue;
                    // Candidates come from the fan when one exists, otherwise from Universo.
                    List<PossibilidadeTag> cand = (e.leque != null && e.leque.Count > 0) ? e.leque : Universo(e);
                    if (cand == null || cand.Count < 2) continue; // so um: nada a negociar
                    PossibilidadeTag atual = null;
                    foreach (PossibilidadeTag p in cand)
                    {
                        // The current form is found by exact equality of the candidate position
                        // with the placed tag position. If none matches exactly, the tag is not
                        // negotiated.
                        if (p != null && p.u == e.uTag && p.v == e.vTag) { atual = p; break; }
                    }
                    if (atual == null) continue;
                    // Atual is 0 because the current form is always first in Formas and candVar.
                    // Rank holds each form's index in the original candidate list.
                    var alt = new Artemis.BackEnd.Detalhamento.NegociacaoNoPlano.Alternativas
                    {
                        Alvo = e.Id,
                        Atual = 0
                    };
                    var candVar = new List<PossibilidadeTag> { atual };
                    alt.Rank.Add(cand.IndexOf(atual));
                    alt.Formas.Add(Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(e.uTag, e.vTag, _meiaU, _meiaV, true, e.rot.cotU, e.rot.cotV, e.rot.uToque, e.rot.vToque));
                    foreach (PossibilidadeTag p in cand)
                    {
                        // MaxFormas caps this first group including the current form.
                        if (candVar.Count >= Artemis.BackEnd.Detalhamento.NegociacaoNoPlano.MaxFormas) break;
                        // so o que nao esta pior que o atual: nota e fora do
                        // crop iguais ou menores
                        if (p == null || ReferenceEquals(p, atual)
                            || !(p.nota <= atual.nota && p.foraCrop <= atual.foraCrop)) continue;
                        candVar.Add(p);
                        alt.Rank.Add(cand.IndexOf(p));
                        alt.Formas.Add(Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(p.u, p.v, _meiaU, _meiaV, true, p.rot.cotU, p.rot.cotV, p.rot.uToque, p.rot.vToque));
                    }
                    // v9.52 fase 2: as formas da fatia EXTRA (nota pior ate
                    // NotaExtra, sem mais fora do crop) entram no fim do bloco.
                    int extraEnt = 0;
                    // Extra group: candidates scored worse but by at most NotaExtra, with no more
                    // out-of-crop. Example: current 10 and NotaExtra 3 accept 12 and 13 but not
                    // 13.5. The group is disjoint from the first, and its rank is offset by
                    // 100000.
                    if (Artemis.BackEnd.Detalhamento.NegociacaoNoPlano.NotaExtra > 0)
                    {
                        foreach (PossibilidadeTag p in cand)
                        {
                            if (extraEnt >= Artemis.BackEnd.Detalhamento.NegociacaoNoPlano.MaxFormas2) break;
                            if (p == null || ReferenceEquals(p, atual) || !(p.foraCrop <= atual.foraCrop)) continue;
                            if (!(p.nota > atual.nota && p.nota <= atual.nota + Artemis.BackEnd.Detalhamento.NegociacaoNoPlano.NotaExtra)) continue;
                            candVar.Add(p);
                            alt.Rank.Add(100000 + cand.IndexOf(p));
                            extraEnt++;
                            alt.Formas.Add(Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(p.u, p.v, _meiaU, _meiaV, true, p.rot.cotU, p.rot.cotV, p.rot.uToque, p.rot.vToque));
                        }
                    }
                    // A tag needs at least one alternative besides its current form.
                    if (candVar.Count < 2) continue;
                    prov.Tags.Add(alt);
                    // cps and cands stay parallel to prov.Tags, so index k in Aplicar refers to
                    // the same tag in all three.
                    cps.Add(e.entry);
                    cands.Add(candVar);
                }
                if (prov.Tags.Count == 0) return;
                // Local copies of the half sizes are captured by the delegate below.
                var meiaULoc = _meiaU;
                var meiaVLoc = _meiaV;
                // ix[k] is the chosen index into cands[k]. Index 0 is the current form, so it
                // changes nothing, and out-of-range values are ignored. Lado is "ESQ" when the tag
                // lies left of the element in u.
                prov.Aplicar = delegate(IList<int> ix)
                {
                    for (int k = 0; k < ix.Count && k < cps.Count; k++)
                    {
                        if (ix[k] > 0 && ix[k] < cands[k].Count)
                        {
                            PossibilidadeTag p = cands[k][ix[k]];
                            ElementEntry en = cps[k];
                            en.UTag = p.u;
                            en.VTag = p.v;
                            en.Lado = (p.u < en.UEl) ? "ESQ" : "DIR";
                            en.LeaderVertical = p.rot.leaderVertical;
                            en.UToque = p.rot.uToque;
                            en.VToque = p.rot.vToque;
                            en.UCot = p.rot.cotU;
                            en.VCot = p.rot.cotV;
                        }
                    }
                    // Republishes planned shapes for all positioned tags from their entry fields
                    // as they are now, replacing this engine's set for the view.
                    var plan = new List<Artemis.BackEnd.Detalhamento.TagsPlanejadas.Planejada>();
                    foreach (System.ValueTuple<long, ElementEntry> t in todas)
                    {
                        plan.Add(new Artemis.BackEnd.Detalhamento.TagsPlanejadas.Planejada
                        {
                            Alvo = t.Item1,
                            Forma = Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(t.Item2.UTag, t.Item2.VTag, meiaULoc, meiaVLoc, true, t.Item2.UCot, t.Item2.VCot, t.Item2.UToque, t.Item2.VToque)
                        });
                    }
                    Artemis.BackEnd.Detalhamento.TagsPlanejadas.TrocarDoMotor(vid, "conexao", plan);
                };
                // Registers the provider under the view id; the negotiation calls Aplicar later.
                Artemis.BackEnd.Detalhamento.NegociacaoNoPlano.Registrar(vid, prov);
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch { /* so negociacao: nunca atrapalha o lancamento */ }
        }

        /// <summary>D-448: registra as tags posicionadas como as planejadas
        ///  desta etapa na vista (Artemis.BackEnd.Detalhamento.TagsPlanejadas),
        ///  sem lancar, e as passa pra negociacao no plano.</summary>
        void RegistrarPlanejadasConexao(ResultadoFase1 resultado)
        {
            // Requires planned tags switched on, a result and a view.
            if (!Artemis.BackEnd.Detalhamento.TagsPlanejadas.Ligado
                || resultado == null || resultado.posicionadas == null || _vista == null) return;
            try
            {
                var planejadas = new List<Artemis.BackEnd.Detalhamento.TagsPlanejadas.Planejada>();
                foreach (ConexaoPosicionada e in resultado.posicionadas)
                {
                    if (e == null) continue;
                    // Positioned results always carry an L leader, so the flag is true.
                    Artemis.BackEnd.Detalhamento.FormaTag f =
                        Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(
                            e.uTag, e.vTag, _meiaU, _meiaV, true, e.rot.cotU, e.rot.cotV, e.rot.uToque, e.rot.vToque);
                    planejadas.Add(new Artemis.BackEnd.Detalhamento.TagsPlanejadas.Planejada { Alvo = e.Id, Forma = f });
                }
                // Replaces this engine's planned set for the view, then hands the same result to
                // negotiation, which checks its own switch.
                Artemis.BackEnd.Detalhamento.TagsPlanejadas.TrocarDoMotor(
                    ElementIdCompat.ValorId(_vista.Id), "conexao", planejadas);
                LogMotor("  [CONTINUO] (conexao) " + planejadas.Count + " tag(s) planejada(s) registrada(s) sem lancar (D-448)");
                RegistrarNegoPlanoConexao(resultado, ElementIdCompat.ValorId(_vista.Id));
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (Exception ex) { LogMotor("  [CONTINUO] (conexao) ERRO registrando as planejadas: " + ex.Message); }
        }

        /// <summary>D-448: mesma coisa do RegistrarPlanejadasConexao, direto das
        ///  entries (sem calculo em voo); o leader em L so entra quando ha
        ///  ponto de toque.</summary>
        void RegistrarPlanejadasConexaoEntries(List<ElementEntry> entries)
        {
            // Same as the method above, built from entries.
            if (!Artemis.BackEnd.Detalhamento.TagsPlanejadas.Ligado
                || entries == null || _vista == null) return;
            try
            {
                var planejadas = new List<Artemis.BackEnd.Detalhamento.TagsPlanejadas.Planejada>();
                foreach (ElementEntry e in entries)
                {
                    if (e == null || e.El == null) continue;
                    // The L leader is included only when UToque is a number.
                    Artemis.BackEnd.Detalhamento.FormaTag f =
                        Artemis.BackEnd.Detalhamento.NegociacaoGlobal.FormaAabbComL(
                            e.UTag, e.VTag, _meiaU, _meiaV, !double.IsNaN(e.UToque), e.UCot, e.VCot, e.UToque, e.VToque);
                    planejadas.Add(new Artemis.BackEnd.Detalhamento.TagsPlanejadas.Planejada { Alvo = ElementIdCompat.ValorId(e.El.Id), Forma = f });
                }
                Artemis.BackEnd.Detalhamento.TagsPlanejadas.TrocarDoMotor(
                    ElementIdCompat.ValorId(_vista.Id), "conexao", planejadas);
                LogMotor("  [CONTINUO] (conexao) " + planejadas.Count + " tag(s) planejada(s) (sem calculo em voo) registrada(s) sem lancar (D-448)");
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (Exception ex) { LogMotor("  [CONTINUO] (conexao) ERRO registrando as planejadas: " + ex.Message); }
        }

        /// <summary>Injeta no mapa de obstaculos as tags planejadas de outras
        ///  etapas nesta vista (a caixa, se cair no crop, e os trechos do
        ///  leader), sem existirem no Revit. Guarda o crop pra
        ///  InjetarPlanejadasTardiasConexao.</summary>
        void ObstaculosPlanejadosConexao((double, double, double, double)? cropFiltro)
        {
            // Counter and crop are set before the switch check, so InjetarPlanejadasTardiasConexao
            // later sees the crop from this call.
            _planejadasRecebidasConexao = 0;
            _cropPlanejadasConexao = cropFiltro;
            if (!Artemis.BackEnd.Detalhamento.TagsPlanejadas.Ligado || _vista == null) return;
            try
            {
                var segs = new List<double[]>();
                // Planned tags for this view as returned for the "conexao" engine. The segment
                // list is cleared for each one because Obstaculos fills it.
                foreach (Artemis.BackEnd.Detalhamento.TagsPlanejadas.Planejada p in
                    Artemis.BackEnd.Detalhamento.TagsPlanejadas.DaVista(ElementIdCompat.ValorId(_vista.Id), "conexao"))
                {
                    segs.Clear();
                    double pu0, pv0, pu1, pv1;
                    Artemis.BackEnd.Detalhamento.TagsPlanejadas.Obstaculos(p.Forma, out pu0, out pv0, out pu1, out pv1, segs);
                    // Planned obstacles get negative ids from the target element, with 0 mapped to
                    // -1. Example: 12345 becomes -12345, and -7 stays -7.
                    // InjetarPlanejadasTardiasConexao relies on this sign.
                    long idPlan = -Math.Abs(p.Alvo == 0 ? 1L : p.Alvo);
                    bool naoCrop = true;
                    if (cropFiltro.HasValue)
                    {
                        var cm = cropFiltro.Value;
                        // Crop is (uMin, vMin, uMax, vMax). The box is added only when it strictly
                        // overlaps the crop, while leader segments go to
                        // AddSegmentoLeaderObstaculo with the crop passed along.
                        naoCrop = (pu1 > cm.Item1 && pu0 < cm.Item3 && pv1 > cm.Item2 && pv0 < cm.Item4);
                    }
                    if (naoCrop)
                        _obstaculos.Add(ObstaculoRect.FromAABB(pu0, pv0, pu1, pv1, idPlan, TipoObstaculo.HeadTag));
                    foreach (double[] ss in segs) AddSegmentoLeaderObstaculo(ss[0], ss[1], ss[2], ss[3], HWid_Leader, idPlan, cropFiltro, TipoObstaculo.LinhaChamada);
                    // Counts each planned tag read, whether or not its box was added.
                    _planejadasRecebidasConexao++;
                }
                if (_planejadasRecebidasConexao > 0)
                    LogMotor("  [CONTINUO] (conexao) " + _planejadasRecebidasConexao + " tag(s) PLANEJADA(s) de outras etapas no mapa de obstaculos (sem existir no Revit)");
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (Exception ex) { LogMotor("  [CONTINUO] (conexao) ERRO lendo as planejadas: " + ex.Message); }
        }

        /// <summary>Mesma coisa do ObstaculosPlanejadosConexao, so para as
        ///  planejadas das etapas tardias indicadas que ainda nao estao no mapa;
        ///  reconstroi o indice e a densidade quando entrou algo.</summary>
        void InjetarPlanejadasTardiasConexao(long vid, HashSet<string> tardios)
        {
            // No late stages means nothing to inject.
            if (tardios == null || tardios.Count == 0) return;
            try
            {
                int antesObs = _obstaculos.Count;
                int injetadas = 0;
                // Uses the crop stored by the last ObstaculosPlanejadosConexao call.
                var cropCm = _cropPlanejadasConexao;
                // Mesmo criterio do ObstaculosPlanejadosConexao: caixa no crop +
                // trechos do leader; pula quem ja esta no mapa.
                var _segsV = new List<double[]>();
                // Every negative id already in the map is treated as already present, so repeated
                // calls do not add a planned tag twice.
                var jaFoiNoMapa = new System.Collections.Generic.HashSet<long>();
                foreach (ObstaculoRect _o in _obstaculos)
                    if (_o.id < 0) jaFoiNoMapa.Add(_o.id);
                // Only planned tags from engines on the chain of the listed late stages are taken.
                foreach (Artemis.BackEnd.Detalhamento.TagsPlanejadas.Planejada p in
                    Artemis.BackEnd.Detalhamento.TagsPlanejadas.DaVistaSempre(vid, "conexao"))
                {
                    if (p == null || p.Motor == null
                        || !Artemis.BackEnd.Detalhamento.EtapasEmVoo.NaCadeia(tardios, p.Motor))
                        continue;
                    long idPlan = -Math.Abs(p.Alvo == 0 ? 1L : p.Alvo);
                    // Skips targets already in the map. Two planned tags with the same target add
                    // only the first.
                    if (jaFoiNoMapa.Contains(idPlan)) continue;
                    _segsV.Clear();
                    double pu0, pv0, pu1, pv1;
                    Artemis.BackEnd.Detalhamento.TagsPlanejadas.Obstaculos(p.Forma, out pu0, out pv0, out pu1, out pv1, _segsV);
                    bool naoCrop = true;
                    if (cropCm.HasValue)
                    {
                        var cm = cropCm.Value;
                        naoCrop = (pu1 > cm.Item1 && pu0 < cm.Item3 && pv1 > cm.Item2 && pv0 < cm.Item4);
                    }
                    if (naoCrop)
                        _obstaculos.Add(ObstaculoRect.FromAABB(pu0, pv0, pu1, pv1, idPlan, TipoObstaculo.HeadTag));
                    foreach (double[] ss in _segsV) AddSegmentoLeaderObstaculo(ss[0], ss[1], ss[2], ss[3], HWid_Leader, idPlan, cropCm, TipoObstaculo.LinhaChamada);
                    injetadas++;
                }
                // Rebuilds the index and density map only when obstacles grew. A planned tag may
                // be counted with nothing added, for example when its box and segments fall
                // outside the crop.
                if (_obstaculos.Count > antesObs)
                {
                    ConstruirIndiceObstaculos();
                    ConstruirMapaDensidade();
                }
                LogMotor("  [CONTINUO] (conexao) LER UMA VEZ: " + injetadas + " planejada(s) de " + String.Join(",", tardios) + " entraram no mapa na vaga (" + (_obstaculos.Count - antesObs) + " obstaculo(s))");
            }
            catch (Artemis.BackEnd.Detalhamento.CancelamentoDoLote) { throw; }
            catch (Exception ex) { LogMotor("  [CONTINUO] (conexao) LER UMA VEZ: ERRO injetando as planejadas: " + ex.Message); }
        }
    }
}
