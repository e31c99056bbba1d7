/*
 * Saves and restores tag positions for the "peca" engine per view, times tag insertion and
 * obstacle mapping, tries an optional block layout, and hands planned tags to plan negotiation and
 * later stages. Each AlvoEntry carries the element's view UV geometry and its tag, touch and
 * dimension fields. SigReaplicaPeca builds the key that ReaplicarPeca and GuardarPeca use to
 * accept or write a stored position. RegistrarPlanejadasPeca publishes the shapes and then calls
 * RegistrarNegoPlanoPeca, whose Aplicar callback calls back into RegistrarPlanejadasPeca while
 * _negoPlanoAplicandoPeca is set. InjetarPlanejadasTardiasPeca adds later stages' planned shapes
 * to _obstAnnot under negative ids, keeping the parallel class, shape and veto lists aligned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Artemis.BackEnd.Detalhamento;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento : IExternalCommand
    {
        /// <summary>Assinatura da peça para reaplicar a posição guardada.</summary>
        private string SigReaplicaPeca(AlvoEntry entry)
        {
            // Stays null when GetSymForEl throws. The signature then starts with "?", so it can
            // only match a position that was also stored without a symbol.
            FamilySymbol simbolo = null;
            try
            {
                simbolo = GetSymForEl(entry.el);
            }
            catch
            {
            }
            // Layout is "symbol;uEl,vEl;uConn,vConn;meiaU,meiaV", each number written through
            // ReaplicacaoDeTags.A. If the element or connector moves, or the tag half-size
            // changes, the string no longer matches and the stored position is rejected.
            string idSimbolo = simbolo == null ? "?" : IdReaplica(simbolo.Id).ToString(CultureInfo.InvariantCulture);
            return idSimbolo
                + ";" + ReaplicacaoDeTags.A(entry.uEl) + "," + ReaplicacaoDeTags.A(entry.vEl)
                + ";" + ReaplicacaoDeTags.A(entry.uConn) + "," + ReaplicacaoDeTags.A(entry.vConn)
                + ";" + ReaplicacaoDeTags.A(entry.meiaU) + "," + ReaplicacaoDeTags.A(entry.meiaV);
        }

        /// <summary>Reaplica as posições guardadas desta vista nas peças de mesma assinatura.</summary>
        private List<AlvoEntry> ReaplicarPeca(List<AlvoEntry> entries, out string como)
        {
            List<AlvoEntry> reaplicadas = new List<AlvoEntry>();
            como = "";
            // With reapplication off, the caller gets an empty list, and como says why.
            if (!ReaplicacaoDeTags.Ligada)
            {
                como = "desligada";
                return reaplicadas;
            }
            try
            {
                // Stored positions for this view's key and the "peca" channel, keyed by element
                // id.
                Dictionary<long, PosicaoGuardada> guardadas = ReaplicacaoDeTags.Buscar(ChaveVistaReaplicaPeca(), "peca");
                if (guardadas.Count == 0)
                {
                    como = "nada guardado desta vista";
                    return reaplicadas;
                }
                int semRegistro = 0;
                int assinaturaDiferente = 0;
                foreach (AlvoEntry entry in entries)
                {
                    PosicaoGuardada pos;
                    // Each entry lands in exactly one of three outcomes: no record, a signature
                    // mismatch, or a match that is reapplied.
                    if (!guardadas.TryGetValue(IdReaplica(entry.el.Id), out pos))
                    {
                        semRegistro++;
                    }
                    else if (pos.Sig != SigReaplicaPeca(entry))
                    {
                        assinaturaDiferente++;
                    }
                    else
                    {
                        // Copies every stored field onto the entry. PtToque is kept as three
                        // doubles and rebuilt into an XYZ here; a null stays null.
                        entry.uTag = pos.UTag;
                        entry.vTag = pos.VTag;
                        entry.UToque = pos.UToque;
                        entry.VToque = pos.VToque;
                        entry.UCot = pos.UCot;
                        entry.VCot = pos.VCot;
                        entry.PtToqueRef = pos.PtToque == null ? null : new XYZ(pos.PtToque[0], pos.PtToque[1], pos.PtToque[2]);
                        reaplicadas.Add(entry);
                    }
                }
                // Example: "2 sem registro, 1 por assinatura diferente, 5 guardada(s)". The last
                // number is the total stored for the view, not how many were reapplied.
                como = string.Format(CultureInfo.InvariantCulture, "{0} sem registro, {1} por assinatura diferente, {2} guardada(s)", semRegistro, assinaturaDiferente, guardadas.Count);
            }
            catch (Exception ex)
            {
                // On any exception the list is emptied, so the caller treats nothing as reapplied.
                reaplicadas.Clear();
                como = "erro: " + ex.Message;
            }
            return reaplicadas;
        }

        /// <summary>Guarda as posições das tags desta vista para a próxima vez.</summary>
        private string GuardarPeca(IEnumerable<AlvoEntry> todas)
        {
            if (!ReaplicacaoDeTags.Ligada)
            {
                return "desligada";
            }
            try
            {
                List<PosicaoGuardada> posicoes = new List<PosicaoGuardada>();
                foreach (AlvoEntry entry in todas)
                {
                    // Entries with no element, or with NaN in uTag or vTag, are skipped, so only
                    // entries that have a tag position are stored.
                    if (entry == null || entry.el == null || double.IsNaN(entry.uTag) || double.IsNaN(entry.vTag))
                    {
                        continue;
                    }
                    PosicaoGuardada pos = new PosicaoGuardada();
                    pos.ElemId = IdReaplica(entry.el.Id);
                    pos.Sig = SigReaplicaPeca(entry);
                    pos.UTag = entry.uTag;
                    pos.VTag = entry.vTag;
                    pos.UToque = entry.UToque;
                    pos.VToque = entry.VToque;
                    pos.UCot = entry.UCot;
                    pos.VCot = entry.VCot;
                    // Flattens the XYZ into the same three-double form that ReaplicarPeca reads
                    // back.
                    pos.PtToque = entry.PtToqueRef == null ? null : new double[] { entry.PtToqueRef.X, entry.PtToqueRef.Y, entry.PtToqueRef.Z };
                    posicoes.Add(pos);
                }
                return ReaplicacaoDeTags.Gravar(ChaveVistaReaplicaPeca(), "peca", posicoes);
            }
            catch (Exception ex)
            {
                return "erro: " + ex.Message;
            }
        }

        /// <summary>
        /// Counts the IndependentTag elements in the current view. -1 tells InserirTags the count
        /// is unknown.
        /// </summary>
        private int ContarTagsLancar()
        {
            try
            {
                return new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag)).GetElementCount();
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>Lança as tags medindo o tempo e quantas foram criadas.</summary>
        private (int, int) InserirTags(List<AlvoEntry> entries)
        {
            // The counts are taken before and after the insertion. The finally block logs time and
            // count even when InserirTagsCorpo throws, and the exception still propagates.
            // Example: antes 40 and depois 52 log "12"; if either count is -1, "?" is logged.
            int antes = ContarTagsLancar();
            Stopwatch relogio = Stopwatch.StartNew();
            try
            {
                return InserirTagsCorpo(entries);
            }
            finally
            {
                relogio.Stop();
                int depois = ContarTagsLancar();
                // Logging errors are swallowed so they cannot replace the result or the original
                // exception.
                try
                {
                    TempoPorEtapa.Somar("dentro:lancar:peca", relogio.ElapsedMilliseconds);
                    string criadas = antes >= 0 && depois >= 0 ? (depois - antes).ToString() : "?";
                    BatchLog.Log(string.Format("[LANCAR-TAGS] (peca) {0} tag(s) criada(s) em {1} ms", criadas, relogio.ElapsedMilliseconds));
                }
                catch
                {
                }
            }
        }

        /// <summary>Monta o mapa de obstáculos medindo o tempo e o uso do cache da vista.</summary>
        private void MapearObstaculos(List<IndependentTag> tagsExistentes)
        {
            // Cache counters are snapshotted so only this call's hits and misses are reported.
            // Example: 10 hits before and 25 after log 15 reused boxes. If a counter drops during
            // the call, its raw current value is logged instead.
            int acertosAntes = CacheDaVista.Acertos;
            int errosAntes = CacheDaVista.Erros;
            Stopwatch relogio = Stopwatch.StartNew();
            try
            {
                MapearObstaculosCorpo(tagsExistentes);
            }
            finally
            {
                relogio.Stop();
                try
                {
                    int acertos = CacheDaVista.Acertos;
                    int erros = CacheDaVista.Erros;
                    TempoPorEtapa.Somar("dentro:obst:peca", relogio.ElapsedMilliseconds);
                    BatchLog.Log(string.Format("[OBST-TEMPO] (peca) {0} ms | {1} caixa(s) reaproveitada(s), {2} calculada(s){3}",
                        relogio.ElapsedMilliseconds,
                        acertos >= acertosAntes ? acertos - acertosAntes : acertos,
                        erros >= errosAntes ? erros - errosAntes : erros,
                        CacheDaVista.Ligado ? "" : " (cache DESLIGADO)"));
                }
                catch
                {
                }
            }
        }

        /// <summary>Dispõe as tags em blocos quando ligado; devolve as que ficaram para o motor de sempre.</summary>
        private List<AlvoEntry> TentarBlocosPeca(List<AlvoEntry> entries, Action refazerMapa)
        {
            // If the config cannot be read, entries come back unchanged and the block layout is
            // skipped.
            ConfigBlocosValores config;
            try
            {
                config = ConfigBlocos.Ler();
            }
            catch
            {
                return entries;
            }
            if (!config.Ligado)
            {
                return entries;
            }
            string tipoVista = DisposicaoEmBlocosRevit.TipoVista(_view);
            // Views whose type is not enabled in the config are left to the usual engine.
            if (!config.LigadoPara(tipoVista))
            {
                NegLogPeca("  [BLOCOS] (peca) vista " + tipoVista + " fora de disposicao_blocos_vistas (ou sem familia): nada");
                return entries;
            }
            if (entries == null || entries.Count == 0)
            {
                return entries;
            }
            ResultadoBlocos resultado;
            try
            {
                List<ElemBloco> elems = new List<ElemBloco>(entries.Count);
                foreach (AlvoEntry entry in entries)
                {
                    // Without a valid connector, the tag box W×H is zero; meia values are halves,
                    // so they are doubled. The body box is uEl±raioU and vEl±raioV, used only when
                    // both radii are positive. Example: uEl 10 and raioU 2 give BuMin 8 and BuMax
                    // 12.
                    bool temConector = !double.IsNaN(entry.uConn) && !double.IsNaN(entry.vConn);
                    elems.Add(new ElemBloco
                    {
                        Id = ReaplicacaoRevit.Id(entry.el.Id),
                        Au = entry.uConn,
                        Av = entry.vConn,
                        W = temConector ? 2d * entry.meiaU : 0d,
                        H = temConector ? 2d * entry.meiaV : 0d,
                        TemCorpo = entry.raioU > 0d && entry.raioV > 0d,
                        BuMin = entry.uEl - entry.raioU,
                        BvMin = entry.vEl - entry.raioV,
                        BuMax = entry.uEl + entry.raioU,
                        BvMax = entry.vEl + entry.raioV
                    });
                }
                // Physical obstacles go in with Duro false and annotation obstacles with Duro
                // true.
                List<ObstBloco> obsts = new List<ObstBloco>(_obstPhys.Count + _obstAnnot.Count);
                foreach (ObstaculoRect o in _obstPhys)
                {
                    obsts.Add(new ObstBloco { cU = o.cU, cV = o.cV, hU = o.hU, hV = o.hV, cosA = o.cosA, sinA = o.sinA, Id = o.id, Duro = false });
                }
                foreach (ObstaculoRect o in _obstAnnot)
                {
                    obsts.Add(new ObstBloco { cU = o.cU, cV = o.cV, hU = o.hU, hV = o.hV, cosA = o.cosA, sinA = o.sinA, Id = o.id, Duro = true });
                }
                // The view's UV extent is passed as four doubles, or null when no extent is known.
                double[] viewUv = _viewUv.HasValue
                    ? new double[] { _viewUv.Value.Item1, _viewUv.Value.Item2, _viewUv.Value.Item3, _viewUv.Value.Item4 }
                    : null;
                resultado = DisposicaoEmBlocos.Resolver(elems, obsts, viewUv, DisposicaoEmBlocosRevit.Param(config, _escala));
            }
            catch (Exception ex)
            {
                NegLogPeca("  [BLOCOS] (peca) erro: " + ex.Message + " - o motor de sempre roda com todas");
                return entries;
            }
            List<AlvoEntry> emBlocos = new List<AlvoEntry>();
            foreach (BlocoBloco bloco in resultado.Blocos)
            {
                foreach (SlotBloco slot in bloco.Slots)
                {
                    // slot.Elem is an index into entries. This holds because elems was built in
                    // the same order as entries.
                    AlvoEntry entry = entries[slot.Elem];
                    entry.uTag = slot.Hu;
                    entry.vTag = slot.Hv;
                    entry.UCot = slot.Cu;
                    entry.VCot = slot.Cv;
                    entry.UToque = slot.Tu;
                    entry.VToque = slot.Tv;
                    // Slots give only UV touch coordinates, so any earlier 3D touch point is
                    // dropped.
                    entry.PtToqueRef = null;
                    emBlocos.Add(entry);
                }
            }
            NegLogPeca("  " + resultado.Resumo("peca", tipoVista));
            if (emBlocos.Count == 0)
            {
                return entries;
            }
            // The HashSet works by reference, and restantes keeps the original order. Block tags
            // are inserted at once. The obstacle map is rebuilt only when some entries are left,
            // so the usual engine sees the new tags.
            HashSet<AlvoEntry> conjunto = new HashSet<AlvoEntry>(emBlocos);
            List<AlvoEntry> restantes = entries.Where(e => !conjunto.Contains(e)).ToList();
            GarantirPontaDeSetaDaTagPeca(emBlocos);
            InserirTags(emBlocos);
            if (restantes.Count > 0 && refazerMapa != null)
            {
                refazerMapa();
            }
            return restantes;
        }

        /// <summary>Entrega as possibilidades de cada tag à negociação no plano e aplica a escolha devolvida.</summary>
        private void RegistrarNegoPlanoPeca(List<AlvoEntry> entries, long vid)
        {
            // Nothing is done when negotiation is off or no choices were recorded.
            if (!NegociacaoNoPlano.Ligado || _escolhasNegoPeca.Count == 0)
            {
                return;
            }
            try
            {
                NegociacaoNoPlano.Provedor provedor = new NegociacaoNoPlano.Provedor { Motor = "peca" };
                List<EscolhaPecaNego> escs = new List<EscolhaPecaNego>();
                List<List<PossibilidadeTagPeca>> cands = new List<List<PossibilidadeTagPeca>>();
                foreach (EscolhaPecaNego escolha in _escolhasNegoPeca)
                {
                    AlvoEntry entry = escolha.entry;
                    // A tag needs at least two possibilities in its leque to have anything to
                    // negotiate.
                    if (entry == null || entry.el == null || escolha.leque == null || escolha.leque.Count < 2)
                    {
                        continue;
                    }
                    // Index of the possibility finally chosen; a negative index skips the tag.
                    int idxFinal = IdxDaFinalPecaNG(escolha, entry);
                    if (idxFinal < 0)
                    {
                        continue;
                    }
                    PossibilidadeTagPeca final = escolha.leque[idxFinal];
                    // When on, and the final choice's tip has a non-negative D050 level,
                    // alternatives whose tip level is negative are left out.
                    bool soVisivel = PONTA_SO_VIZINHO_VISIVEL_PECA && entry.ToquesD050 != null
                        && !(NivelD050DaPonta(entry, final.uFim, final.vFim) < 0);
                    // Atual 0 marks position 0, the final choice, as current. Rank keeps the leque
                    // index for each offered shape.
                    NegociacaoNoPlano.Alternativas alternativas = new NegociacaoNoPlano.Alternativas { Alvo = entry.ElId, Atual = 0 };
                    List<PossibilidadeTagPeca> lista = new List<PossibilidadeTagPeca> { final };
                    alternativas.Rank.Add(idxFinal);
                    // The first shape comes from the entry's current fields. The others come from
                    // each possibility's own u, v and rot values.
                    alternativas.Formas.Add(NegociacaoGlobal.FormaAabbComL(entry.uTag, entry.vTag, entry.meiaU, entry.meiaV, !double.IsNaN(entry.UToque), entry.UCot, entry.VCot, entry.UToque, entry.VToque));
                    // First pass: possibilities whose nota is not above the final's, until lista
                    // holds MaxFormas shapes, the final included.
                    for (int k = 0; k < escolha.leque.Count && lista.Count < NegociacaoNoPlano.MaxFormas; k++)
                    {
                        PossibilidadeTagPeca p = escolha.leque[k];
                        if (k == idxFinal || p == null || p.nota > final.nota)
                        {
                            continue;
                        }
                        if (soVisivel && NivelD050DaPonta(entry, p.uFim, p.vFim) < 0)
                        {
                            continue;
                        }
                        lista.Add(p);
                        alternativas.Rank.Add(k);
                        alternativas.Formas.Add(NegociacaoGlobal.FormaAabbComL(p.u, p.v, entry.meiaU, entry.meiaV, true, p.rot.cotU, p.rot.cotV, p.rot.uFim, p.rot.vFim));
                    }
                    // Second pass: possibilities worse than the final by at most NotaExtra, up to
                    // MaxFormas2 of them, ranked from 100000 up to tell them apart. Example: final
                    // nota 3 and NotaExtra 2 accept nota 4 or 5 and reject 3 or 6.
                    for (int m = 0, extras = 0; m < escolha.leque.Count && extras < NegociacaoNoPlano.MaxFormas2 && NegociacaoNoPlano.NotaExtra > 0; m++)
                    {
                        PossibilidadeTagPeca p = escolha.leque[m];
                        if (m == idxFinal || p == null || p.nota <= final.nota || p.nota > final.nota + NegociacaoNoPlano.NotaExtra)
                        {
                            continue;
                        }
                        if (soVisivel && NivelD050DaPonta(entry, p.uFim, p.vFim) < 0)
                        {
                            continue;
                        }
                        lista.Add(p);
                        alternativas.Rank.Add(100000 + m);
                        extras++;
                        alternativas.Formas.Add(NegociacaoGlobal.FormaAabbComL(p.u, p.v, entry.meiaU, entry.meiaV, true, p.rot.cotU, p.rot.cotV, p.rot.uFim, p.rot.vFim));
                    }
                    // Only tags with at least one alternative besides the final are offered.
                    if (lista.Count >= 2)
                    {
                        provedor.Tags.Add(alternativas);
                        escs.Add(escolha);
                        cands.Add(lista);
                    }
                }
                if (provedor.Tags.Count == 0)
                {
                    return;
                }
                // ix holds one index per offered tag, in the same order as escs and cands. An
                // index of 0 or out of range keeps the current choice. Otherwise the candidate is
                // copied onto the entry, and escolha.idx is moved to its leque position.
                provedor.Aplicar = ix =>
                {
                    for (int t = 0; t < ix.Count && t < escs.Count; t++)
                    {
                        if (ix[t] <= 0 || ix[t] >= cands[t].Count)
                        {
                            continue;
                        }
                        PossibilidadeTagPeca p = cands[t][ix[t]];
                        AlvoEntry q = escs[t].entry;
                        q.uTag = p.u;
                        q.vTag = p.v;
                        q.conflitos = p.nota;
                        q.UToque = p.uFim;
                        q.VToque = p.vFim;
                        q.UCot = p.rot.cotU;
                        q.VCot = p.rot.cotV;
                        q.PtToqueRef = p.rot.pFim;
                        escs[t].idx = escs[t].leque.IndexOf(p);
                    }
                    // The flag stops RegistrarPlanejadasPeca from registering negotiation again
                    // from inside this callback. finally clears it even on error.
                    _negoPlanoAplicandoPeca = true;
                    try
                    {
                        RegistrarPlanejadasPeca(entries, vid);
                    }
                    finally
                    {
                        _negoPlanoAplicandoPeca = false;
                    }
                };
                NegociacaoNoPlano.Registrar(vid, provedor);
            }
            catch (CancelamentoDoLote)
            {
                throw;
            }
            catch
            {
            }
        }

        /// <summary>Entrega as tags planejadas às etapas seguintes sem lançar.</summary>
        private void RegistrarPlanejadasPeca(List<AlvoEntry> entries, long vid = 0L)
        {
            // Nothing is published when the feature is off or there is no entries list or view.
            if (!TagsPlanejadas.Ligado || entries == null || _view == null)
            {
                return;
            }
            try
            {
                List<TagsPlanejadas.Planejada> planejadas = new List<TagsPlanejadas.Planejada>();
                foreach (AlvoEntry entry in entries)
                {
                    if (entry == null || entry.el == null)
                    {
                        continue;
                    }
                    // The shape includes a leader only when UToque is not NaN.
                    FormaTag forma = NegociacaoGlobal.FormaAabbComL(entry.uTag, entry.vTag, entry.meiaU, entry.meiaV, !double.IsNaN(entry.UToque), entry.UCot, entry.VCot, entry.UToque, entry.VToque);
                    planejadas.Add(new TagsPlanejadas.Planejada { Alvo = entry.ElId, Forma = forma });
                }
                // A vid of 0 means the current view's id.
                TagsPlanejadas.TrocarDoMotor(vid != 0L ? vid : ElementIdCompat.ValorId(_view.Id), "peca", planejadas);
                // Skipped while Aplicar runs, because that callback already belongs to a
                // registered negotiation.
                if (!_negoPlanoAplicandoPeca)
                {
                    RegistrarNegoPlanoPeca(entries, vid != 0L ? vid : ElementIdCompat.ValorId(_view.Id));
                }
                NegLogPeca("  [CONTINUO] (peca) " + planejadas.Count.ToString() + " tag(s) planejada(s) entregue(s) as etapas seguintes sem lancar (D-448)");
            }
            catch (CancelamentoDoLote)
            {
                throw;
            }
            catch (Exception ex)
            {
                NegLogPeca("  [CONTINUO] (peca) ERRO registrando as planejadas: " + ex.Message);
            }
        }

        /// <summary>Injeta no mapa de anotações as tags planejadas pelas etapas tardias declaradas.</summary>
        private void InjetarPlanejadasTardiasPeca(long vid, HashSet<string> tardios)
        {
            if (tardios == null || tardios.Count == 0)
            {
                return;
            }
            try
            {
                // Leader segment thickness scales with the view scale. Example: _escala 100 gives
                // 0.05 × 100 / 304.8 ≈ 0.0164.
                double espessura = 0.05 * (_escala / 304.8);
                int antes = _obstAnnot.Count;
                int injetadas = 0;
                List<double[]> segmentos = new List<double[]>();
                // Negative ids mark shapes injected from planned tags. Collecting them stops the
                // same target being injected twice across calls.
                HashSet<long> jaNoMapa = new HashSet<long>();
                foreach (ObstaculoRect o in _obstAnnot)
                {
                    if (o.id < 0L)
                    {
                        jaNoMapa.Add(o.id);
                    }
                }
                foreach (TagsPlanejadas.Planejada planejada in TagsPlanejadas.DaVistaSempre(vid, "peca"))
                {
                    // Only planned tags from engines in the declared late chain are used.
                    if (planejada == null || planejada.Motor == null || !EtapasEmVoo.NaCadeia(tardios, planejada.Motor))
                    {
                        continue;
                    }
                    // The target id is negated and 0 becomes -1. Example: Alvo 812 → -812.
                    long id = -Math.Abs(planejada.Alvo == 0L ? 1L : planejada.Alvo);
                    if (jaNoMapa.Contains(id))
                    {
                        continue;
                    }
                    // The segment list is reused, so it is cleared for each tag before Obstaculos
                    // refills it.
                    segmentos.Clear();
                    double uMin, vMin, uMax, vMax;
                    TagsPlanejadas.Obstaculos(planejada.Forma, out uMin, out vMin, out uMax, out vMax, segmentos);
                    // The box is added with class 0. Each leader segment gets class 1 and the
                    // thickness above, and is added only when Segmento accepts it.
                    AddFormaTardiaPeca(MapaExistenteComum.Aabb(uMin, vMin, uMax, vMax, id, 0));
                    foreach (double[] s in segmentos)
                    {
                        FormaExistente forma;
                        if (MapaExistenteComum.Segmento(s[0], s[1], s[2], s[3], espessura, id, 1, out forma))
                        {
                            AddFormaTardiaPeca(forma);
                        }
                    }
                    injetadas++;
                }
                // Rebuilt only when shapes were added. The veto array is extended for the new rows
                // from their classes; a row with no class gets -1 and is not vetoed. Then the
                // index and density map are rebuilt so the new shapes count.
                if (_obstAnnot.Count > antes)
                {
                    if (_vetaAnnotPeca != null)
                    {
                        int tamanhoAntigo = _vetaAnnotPeca.Length;
                        Array.Resize(ref _vetaAnnotPeca, _obstAnnot.Count);
                        for (int r = tamanhoAntigo; r < _obstAnnot.Count; r++)
                        {
                            int classe = r < _classeAnnotPeca.Count ? _classeAnnotPeca[r] : -1;
                            _vetaAnnotPeca[r] = classe >= 0 && VetoAnotacaoExistente.ClasseVeta(classe);
                        }
                    }
                    ConstruirIndiceObstaculosPeca();
                    ConstruirMapaDensidadePeca();
                }
                NegLogPeca("  [CONTINUO] (peca) LER UMA VEZ: " + injetadas.ToString() + " planejada(s) de " + string.Join(",", tardios) + " entraram no mapa na vaga (" + (_obstAnnot.Count - antes).ToString() + " forma(s))");
            }
            catch (CancelamentoDoLote)
            {
                throw;
            }
            catch (Exception ex)
            {
                NegLogPeca("  [CONTINUO] (peca) LER UMA VEZ: ERRO injetando as planejadas: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends to all three lists together so one index refers to the same shape in each. The
        /// veto extension above relies on this alignment.
        /// </summary>
        private void AddFormaTardiaPeca(FormaExistente forma)
        {
            _obstAnnot.Add(ParaObstaculoPeca(forma));
            _classeAnnotPeca.Add(forma.Classe);
            _retratoAnnotPeca.Add(forma);
        }
    }
}
