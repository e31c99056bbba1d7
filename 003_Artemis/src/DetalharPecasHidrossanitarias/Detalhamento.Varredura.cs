using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

using Artemis.BackEnd.Detalhamento;

using Autodesk.Revit.DB;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // ════════════════════════════════════════════════════════════════
        // FASE 1 DO MOTOR: para cada peça, as posições da varredura em bandas mais as diretas →
        // fase A (corpo, alvo vizinho, veto de anotação, nota da cabeça) → ilhas e quartis → teto
        // de ramificação → roteamentos de leader de cada posição (toques do conector ou da
        // silhueta) → leque ordenado → escolhida; depois a negociação entre as tags.
        // ════════════════════════════════════════════════════════════════
        void Fase1VarreduraPeca(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry e)> tagsPos,
            TempoPorEtapa.Voltas vF3m, bool emVoo)
        {
            long t0 = Stopwatch.GetTimestamp();
            _pfFaseAPeca = _pfIlhasPeca = _pfRamPeca = 0;
            _pfNPeca = 0;
            LogMotorPecaInicio(entries);
            for (int i = 0; i < entries.Count; i++)
            {
                AlvoEntry e = entries[i];
                if (e == null) continue;
                _prog.Posicionar(i, entries.Count);
                CancelamentoRapido.AbortarSeCancelado();
                var ign = new HashSet<long> { e.ElId };
                // Estourado o tempo da vista, as restantes vão pela busca gulosa.
                if (OrcamentoDeTempoEstourado()) { PosicionarPelaBuscaGulosa(e, tagsPos, ign); continue; }
                _pfNPeca++;

                long tA = Stopwatch.GetTimestamp();
                var cands = GerarCandidatosVarreduraPeca(e, out double dMm, out int nBandas, out bool bateuTeto);
                int nVarredura = cands.Count;
                cands.AddRange(CandidatosDiretosPeca(e));
                _telVarreGeradas += cands.Count;
                if (bateuTeto) _telVarreTetoPecas++;
                var posOk = FaseAPecaIndexada(e, cands, nVarredura, PecasAlvoVizinhas(e, entries), tagsPos, ign);
                long tI = Stopwatch.GetTimestamp();
                _pfFaseAPeca += tI - tA;
                var pos = IlhasEOrdemPeca(posOk, e.ElId, out _, out double tetoNota, out int nProximas, out int nZonas);
                pos = AmostrarPorCoberturaPeca(pos, POS_RAMIFICAM_MAX_PECA);
                long tR = Stopwatch.GetTimestamp();
                _pfIlhasPeca += tR - tI;

                // Cada posição ramifica nos seus roteamentos; nota = cabeça + leader.
                var leque = new List<PossibilidadeTagPeca>();
                int nRamificaram = 0;
                foreach (PosicaoCandidataPeca p in pos)
                {
                    RoteamentosDaPosicaoPeca(e, p.u, p.v, _rotsPeca);
                    if (_rotsPeca.Count == 0) continue;
                    nRamificaram++;
                    var daPosicao = new List<PossibilidadeTagPeca>(_rotsPeca.Count);
                    foreach (RoteamentoTag r in _rotsPeca)
                        daPosicao.Add(NovaPossibilidadePeca(e, p, r, ign, tagsPos));
                    _telVarreRamGeradas += daPosicao.Count;
                    FiltroPontaTPeca(daPosicao, e);
                    leque.AddRange(daPosicao);
                }
                _pfRamPeca += Stopwatch.GetTimestamp() - tR;
                if (leque.Count == 0) { _telVarreSemPosicao++; PosicionarPelaBuscaGulosa(e, tagsPos, ign); continue; }

                AplicarReguaNoLequePeca(leque, e);
                OrdenarLequePeca(leque, e);
                if (leque.Count > LEQUE_MAX_PECA)
                {
                    _telVarreRamTruncadas += leque.Count - LEQUE_MAX_PECA;
                    leque.RemoveRange(LEQUE_MAX_PECA, leque.Count - LEQUE_MAX_PECA);
                }
                RegistrarLequeDoFiltroTPeca(leque.Count, e);
                MedirTrocaPorDensidadePeca(leque);
                MedirEmpateNoTopoPeca(leque);
                var esc = EscolherDoLequePeca(leque, e, tagsPos, e.ElId, out bool cruzou);
                if (cruzou && e.ToquesD050 != null) _d050CruzouAssimMesmo.Add(e);
                _telVarrePecas++;
                _telVarreLeque += leque.Count;

                AplicarPossibilidadePeca(e, esc);
                tagsPos.Add((esc.u, esc.v, e));
                GuardarUniversoNegociacaoPeca(e, leque, leque.IndexOf(esc));
                // D-466: o leque de antes das tardias fica para a parte 2.
                if (_d466Peca) _d466PrePeca[e] = leque;
                LogVarrePeca(e.ElId, dMm, nBandas, nVarredura, cands.Count, pos.Count, nProximas, nZonas, tetoNota,
                    nRamificaram, leque.Count, esc, cruzou);
            }
            LogResumoVarreduraPeca(entries.Count);
            LogarResumoCustoLeader();
            LogPerfilPeca(t0);
            vF3m.Marca("fase1");
            // Com as tardias ainda em voo (D-466), a negociação fica para a parte 2.
            if (!_d466Peca)
            {
                // O efeito concorrente abre antes da negociação, só fora do voo.
                if (!emVoo) AbrirEfeitoConcorrentePeca();
                NegociarEntreTagsPeca(tagsPos);
                ExportarParaNegGlobalPeca(entries);
                vF3m.Marca("negociacao");
            }
        }

        // A vista tem cadeia: as planejadas das etapas tardias entram no mapa e a fase 1 roda.
        void Fase1VarreduraPecaAposCadeia(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry e)> tagsPos,
            TempoPorEtapa.Voltas vF3m, bool emVoo, long vid, HashSet<string> tardios)
        {
            InjetarPlanejadasTardiasPeca(vid, tardios);
            Fase1VarreduraPeca(entries, tagsPos, vF3m, emVoo);
        }

        // D-466, parte 2: depois da fase 1 e das etapas tardias, as planejadas delas entram no mapa,
        // cada leque da fase 1 é renotado contra elas (na mesma ordem das peças), a escolhida é
        // refeita e só então as tags negociam.
        void Parte2VarreduraPecaD466(List<AlvoEntry> entries, List<(double u, double v, AlvoEntry e)> tagsPos,
            TempoPorEtapa.Voltas vF3m, bool emVoo, Task fase1P)
        {
            // A falha da fase 1 sobe aqui; a marca D-466 vale so para esta vista.
            try { fase1P.GetAwaiter().GetResult(); }
            finally { _d466Peca = false; }
            InjetarPlanejadasTardiasPeca(_d466VidPeca, _d466TardiosPeca);
            tagsPos.Clear();
            ZerarUniversoNegociacaoPeca();
            int mudaram = 0;
            foreach (AlvoEntry e in entries)
            {
                if (e == null) continue;
                var ign = new HashSet<long> { e.ElId };
                if (!_d466PrePeca.TryGetValue(e, out List<PossibilidadeTagPeca> leque) || leque.Count == 0)
                {
                    PosicionarPelaBuscaGulosa(e, tagsPos, ign);
                    continue;
                }
                PossibilidadeTagPeca antes = leque[0];
                foreach (PossibilidadeTagPeca p in leque)
                    p.nota = ScorePosCabeca(p.u, p.v, e.meiaU, e.meiaV, tagsPos, ign)
                        + PontosDoLeader(p.u, p.v, e, ign, tagsPos, PENALIDADE_ANNOT, 1, true, p.rot);
                AplicarReguaNoLequePeca(leque, e);
                OrdenarLequePeca(leque, e);
                var esc = EscolherDoLequePeca(leque, e, tagsPos, e.ElId, out _);
                if (!ReferenceEquals(esc, antes)) mudaram++;
                AplicarPossibilidadePeca(e, esc);
                tagsPos.Add((esc.u, esc.v, e));
                GuardarUniversoNegociacaoPeca(e, leque, leque.IndexOf(esc));
                _d466FinalPeca[e] = leque;
            }
            NegLogPeca("  [D-466] (peca) parte 2: " + _d466FinalPeca.Count + " leque(s) renotado(s) contra as tardias ("
                + string.Join(",", _d466TardiosPeca ?? new HashSet<string>()) + "), " + mudaram + " escolhida(s) mudaram");
            NegociarEntreTagsPeca(tagsPos);
            ExportarParaNegGlobalPeca(entries);
            vF3m.Marca("d466_parte2");
        }

        // A possibilidade da posição pelo roteamento: nota da cabeça mais a do leader nessa rota.
        private PossibilidadeTagPeca NovaPossibilidadePeca(AlvoEntry e, PosicaoCandidataPeca p, RoteamentoTag r,
            HashSet<long> ign, List<(double u, double v, AlvoEntry e)> tagsPos)
        {
            return new PossibilidadeTagPeca
            {
                u = p.u, v = p.v, uFim = r.uFim, vFim = r.vFim, rot = r,
                nota = p.nota + PontosDoLeader(p.u, p.v, e, ign, tagsPos, PENALIDADE_ANNOT, 1, true, r),
                leaderMm = ComprimentoDoLeaderMm(p.u, p.v, r), distMm = p.distMm,
                rotulo = p.rot, ilha = p.ilha, penalConn = PenalConectorPeca(e, r.uFim, r.vFim),
                densidade = DensidadeNormalizadaPeca(p.u, p.v, ign)
            };
        }

        // A escolhida vai para a entrada: cabeça, ponta, cotovelo e o ponto real da ponta.
        private static void AplicarPossibilidadePeca(AlvoEntry e, PossibilidadeTagPeca esc)
        {
            e.uTag = esc.u; e.vTag = esc.v; e.conflitos = esc.nota;
            e.UToque = esc.uFim; e.VToque = esc.vFim; e.UCot = esc.rot.cotU; e.VCot = esc.rot.cotV; e.PtToqueRef = esc.rot.pFim;
        }

        // Roteamentos da tag na posição: para cada ponto de toque (os do conector, D050, ou os da
        // silhueta; sem eles, a ligação), cotovelo na horizontal e na vertical da tag. Cotovelo
        // dentro da caixa da tag não entra; com o veto ligado, ponta fora da área visível também não.
        private void RoteamentosDaPosicaoPeca(AlvoEntry e, double u, double v, List<RoteamentoTag> saida)
        {
            saida.Clear();
            _toquesPeca.Clear();
            SilhuetaPeca sil = null;
            if (e.ToquesD050 != null && e.ToquesD050.Count > 0)
                foreach (ToqueD050 t in e.ToquesD050) _toquesPeca.Add((t.u, t.v, t.p));
            else if (TOQUE_GEOM_REAL_PECA && (sil = SilhuetaDaPeca(e)) != null && sil.Ok && sil.Pontos != null && sil.Pontos.Count > 0)
            {
                MontarToquesDaSilhuetaPeca(sil, u, v, _toquesPeca);
                // Com o cardápio por peça, toda cabeça vê o mesmo cardápio da peça.
                if (CARDAPIO_POR_PECA_HIDRO && sil.Cardapio != null && sil.Cardapio.Count > 0)
                {
                    _toquesPeca.Clear();
                    _toquesPeca.AddRange(sil.Cardapio);
                    ContarMenuPeca(e, sil.Cardapio.Count);
                }
            }
            else
                _toquesPeca.Add((e.uConn, e.vConn, e.PtConn));
            foreach (var (tu, tv, tp) in _toquesPeca)
            {
                if (Math.Abs(tu - u) >= e.meiaU)
                    AcrescentarRoteamentoPeca(saida, _RotaPeca(tu, v, tu, tv, tp), e, sil, 0);
                if (Math.Abs(tv - v) >= e.meiaV)
                    AcrescentarRoteamentoPeca(saida, _RotaPeca(u, tv, tu, tv, tp), e, sil, 1);
            }
        }

        // Telemetria do menu: cabeças que viram o cardápio e, uma vez por peça, os pontos dele.
        private void ContarMenuPeca(AlvoEntry e, int n)
        {
            _menuPecaCabecas++;
            if (n == 1) _menuPecaCabecasComUm++;
            _menuPecaPontosTotal += n;
            double f = FracaoDaSilhuetaPeca(e);
            if (f >= 0) _menuPecaFracaoSoma += f;
            if (!_menuPecaSet.Add(e.ElId)) return;
            _menuPecaComMenu++;
            _menuPecaDistintosTotal += n;
            if (n > _menuPecaDistintosMax) _menuPecaDistintosMax = n;
        }

        private static RoteamentoTag _RotaPeca(double cotU, double cotV, double uFim, double vFim, XYZ pFim)
        {
            return new RoteamentoTag
            {
                cotU = cotU, cotV = cotV, uFim = uFim, vFim = vFim, pFim = pFim,
                reto = Math.Abs(cotU - uFim) < LEADER_SEG_MIN_FT && Math.Abs(cotV - vFim) < LEADER_SEG_MIN_FT
            };
        }

        // Acrescenta o roteamento sem repetir outro igual; com o veto ligado, a ponta fora da área
        // visível da peça sai e conta pela origem do toque.
        private void AcrescentarRoteamentoPeca(List<RoteamentoTag> saida, RoteamentoTag r, AlvoEntry e, SilhuetaPeca sil, int origem)
        {
            if (VETO_PONTA_FORA_PECA && sil != null)
            {
                _vetoPontaTestadasPeca++;
                bool coberta = PontaNaAreaVisivelPeca(sil, e, r.uFim, r.vFim, out bool peloBb);
                if (peloBb) _vetoPontaPeloBbPeca++;
                if (!coberta)
                {
                    _vetoPontaForaPeca++;
                    _vetoPontaPorOrigemPeca[origem]++;
                    return;
                }
            }
            double eps = Math.Max(MmP(0.05), LEADER_SEG_MIN_FT);
            foreach (RoteamentoTag x in saida)
                if (Math.Abs(x.cotU - r.cotU) < eps && Math.Abs(x.cotV - r.cotV) < eps
                    && Math.Abs(x.uFim - r.uFim) < eps && Math.Abs(x.vFim - r.vFim) < eps)
                    return;
            saida.Add(r);
        }
    }
}
