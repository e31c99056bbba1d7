using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using Artemis.BackEnd.Detalhamento;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DetalharAcessorios
{
    public partial class Detalhamento
    {
        // O que o Execute deixa para a gravação (GravarAcessorio, agora ou adiada):
        // as tags posicionadas e o retrato de todas as entradas, reaplicadas inclusive.
        private List<(double s, double n, AlvoEntry a)> _posicionadasAcessorio;
        private List<AlvoEntry> _todasEntriesAcessorio;

        // ════════════════════════════════════════════════════════════════
        // MOTOR DE VARREDURA: para cada acessório, as posições da varredura em anéis mais as
        // diretas → cortes (corpo, alvo vizinho, veto de anotação) → ilhas e quartis → roteamentos
        // de leader de cada posição → leque ordenado → escolhida; depois a negociação entre tags.
        // ════════════════════════════════════════════════════════════════
        private void MotorVarreduraAcessorio(List<AlvoEntry> entries, List<(double s, double n, AlvoEntry a)> positioned)
        {
            ZerarTelemetriaVarredura();
            ZerarTelemetriaLeader();
            _amostrasPercentilAcessorio = 0;
            _divergenciasNotaAcessorio = 0;
            AbrirCronometroMotorAcessorio();
            ZerarUniversoNegociacaoAcessorio();
            ZerarNivelAcessorio();
            ConstruirIndiceObstaculosAcessorio();
            CarregarFlagsDaDensidadeAcessorio();
            ConstruirMapaDensidadeAcessorio();
            LogMotorAcessorioInicio(entries);

            bool emVoo = EtapasEmVoo.PodeAdiarAgora("acessorio");
            _vooTarefaAcessorio = null;
            // Em voo o cálculo segue fora da linha do Revit (silhuetas lidas antes, aqui); o
            // Execute adia a gravação.
            if (emVoo)
            {
                foreach (var e in entries) try { SilhuetaDaAcessorio(e); } catch { }
                _vooTarefaAcessorio = EtapasEmVoo.Lancar(() => Fase1VarreduraAcessorio(entries, positioned, true));
                return;
            }
            Fase1VarreduraAcessorio(entries, positioned, false);
        }

        private void Fase1VarreduraAcessorio(List<AlvoEntry> entries, List<(double s, double n, AlvoEntry a)> positioned, bool emVoo)
        {
            var tagsPos = new List<(double u, double v, AlvoEntry e)>();
            var rotas = new List<RoteamentoTag>();
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                _prog.Posicionar(i, entries.Count);
                var ign = new HashSet<long> { e.ElId };
                // Estourado o tempo da vista, as restantes vão pela busca gulosa.
                if (OrcamentoDeTempoEstourado()) { PosicionarPelaBuscaGulosa(e, tagsPos, ign); continue; }

                var cands = GerarCandidatosVarreduraAcessorio(e, out double dMm, out int nBandas, out bool bateuTeto);
                int nVarredura = cands.Count;
                cands.AddRange(CandidatosDiretosAcessorio(e));
                _telVarreGeradas += cands.Count;
                if (bateuTeto) _telVarreTetoAcessorios++;

                var vizinhas = AcessoriosAlvoVizinhas(e, entries);
                var posOk = FaseAAcessorioIndexada(e, cands, nVarredura, vizinhas, tagsPos, ign);
                int nOk = posOk.Count;
                var pos = IlhasEOrdemAcessorio(posOk, e.ElId, out _, out double tetoNota, out int nProximas, out int nZonas);
                _telVarreCortadas += nOk - pos.Count;
                pos = AmostrarPorCoberturaAcessorio(pos, LEQUE_MAX_ACESSORIO);

                // Cada posição ramifica nos seus roteamentos de leader; nota = cabeça + leader.
                var leque = new List<PossibilidadeTagAcessorio>();
                int nRamificaram = 0;
                foreach (var p in pos)
                {
                    RoteamentosDaPosicaoAcessorio(e, p.u, p.v, rotas);
                    if (rotas.Count == 0) continue;
                    nRamificaram++;
                    var daPosicao = new List<PossibilidadeTagAcessorio>(rotas.Count);
                    foreach (var r in rotas)
                    {
                        daPosicao.Add(new PossibilidadeTagAcessorio
                        {
                            u = p.u, v = p.v, uFim = r.uFim, vFim = r.vFim, rot = r,
                            nota = p.nota + NotaDoLeaderAcessorio(p.u, p.v, r, ign, tagsPos, e.ElId),
                            leaderMm = ComprimentoDoLeaderMm(p.u, p.v, r), distMm = p.distMm,
                            rotulo = p.rot, ilha = p.ilha,
                            densidade = DensidadeNormalizadaAcessorio(p.u, p.v, ign)
                        });
                    }
                    _telVarreRamGeradas += daPosicao.Count;
                    CortarComprimentoNaPosicao(daPosicao);
                    leque.AddRange(daPosicao);
                }
                if (leque.Count == 0) { _telVarreSemPosicao++; PosicionarPelaBuscaGulosa(e, tagsPos, ign); continue; }

                AplicarReguaNoLequeAcessorio(leque, e);
                OrdenarLequeAcessorio(leque);
                MedirTrocaPorDensidadeAcessorio(leque);
                MedirPontasDoLequeAcessorio(leque, e);
                var esc = EscolherDoLequeAcessorio(leque, e, tagsPos, e.ElId, out bool cruzou);
                _telVarreAcessorios++;
                _telVarreLeque += leque.Count;

                e.uTag = esc.u; e.vTag = esc.v; e.conflitos = esc.nota;
                e.UToque = esc.uFim; e.VToque = esc.vFim; e.UCot = esc.rot.cotU; e.VCot = esc.rot.cotV; e.PtToqueRef = esc.rot.pFim;
                tagsPos.Add((esc.u, esc.v, e));
                GuardarUniversoNegociacaoAcessorio(e, leque, leque.IndexOf(esc));
                LogVarreAcessorio(e.ElId, dMm, nBandas, nVarredura, cands.Count, pos.Count, nProximas, nZonas, tetoNota,
                    nRamificaram, leque.Count, esc, cruzou);
            }
            LogResumoVarreduraAcessorio(entries.Count);
            LogarResumoCustoLeader();

            // Sem voo, a negociação roda já; em voo fica para a fase 3, na volta da vista.
            if (!emVoo) NegociarEntreTagsAcessorio(tagsPos);
            foreach (var t in tagsPos) positioned.Add((t.u, t.v, t.e));
        }

        // Na volta da vista: espera o cálculo em voo e deixa as posições prontas para a fase 3.
        private void EmpacotarAlocacaoMediaAcessorio(List<AlvoEntry> entries, List<(double s, double n, AlvoEntry a)> positioned)
        {
            try { _vooTarefaAcessorio?.Wait(); }
            finally { _vooTarefaAcessorio = null; }
            // Quem o voo não posicionou (falha do cálculo) vai pela busca gulosa.
            var ja = new HashSet<AlvoEntry>(positioned.Select(p => p.a));
            var tagsPos = positioned.Select(p => (p.s, p.n, p.a)).ToList();
            foreach (var e in entries)
                if (!ja.Contains(e)) PosicionarPelaBuscaGulosa(e, tagsPos, new HashSet<long> { e.ElId });
            positioned.Clear();
            foreach (var t in tagsPos) positioned.Add(t);
        }

        // Fase 3 do voo: negociação entre as tags com o juízo do rig, dentro do teto de pausa, e
        // a gravação.
        private Result Fase3IncrementalVarreduraAcessorio(List<AlvoEntry> entries, List<(double s, double n, AlvoEntry a)> positioned,
            Func<object, object, bool> choque, Func<object, object, int> gravidade,
            double pausaSegundos, Func<bool> contarRodada,
            EfeitoConcorrente efeitoConc, Dictionary<AlvoEntry, FamilySymbol> efeitoSym,
            HerancaNegociacaoAcessorio heranca)
        {
            _choqueDoRigAcessorio = choque;
            _gravidadeDoRigAcessorio = gravidade;
            _efeitoConcAcessorio = efeitoConc;
            _efeitoSymAcessorio = efeitoSym;
            _herancaNegoAcessorio = heranca;
            // O teto de pausa vira o teto de tempo da negociação desta vista.
            if (pausaSegundos > 0) NEGO_MS_VISTA_ACESSORIO = (int)Math.Min(int.MaxValue, pausaSegundos * 1000.0);
            if (contarRodada())
            {
                var tagsPos = positioned.Select(p => (p.s, p.n, p.a)).ToList();
                NegociarEntreTagsAcessorio(tagsPos);
                positioned.Clear();
                foreach (var t in tagsPos) positioned.Add(t);
            }
            _posicionadasAcessorio = positioned;
            return GravarAcessorio();
        }

        /// <summary>
        /// Guarda de laço das fases adiadas: o teto de pausa (s) da vista e a contagem das
        /// iterações, até FATOR_MAX_ITERACOES voltas por acessório.
        /// </summary>
        private sealed class GuardaDoLacoAcessorio
        {
            public double pauseTimeSecondsLimit;
            public int Teto;
            public int Iteracoes;

            public bool CountLoopIterations(int n)
            {
                Iteracoes += n;
                return Iteracoes <= Teto;
            }
        }

        private GuardaDoLacoAcessorio _guardaDoLacoAcessorio;

        private GuardaDoLacoAcessorio Check()
        {
            return _guardaDoLacoAcessorio ?? (_guardaDoLacoAcessorio = new GuardaDoLacoAcessorio
            {
                pauseTimeSecondsLimit = NEGO_MS_VISTA_ACESSORIO / 1000.0,
                Teto = FATOR_MAX_ITERACOES * Math.Max(1, _escolhasNegoAcessorio.Count)
            });
        }

        // ════════════════════════════════════════════════════════════════
        // GRAVAÇÃO: lança as tags posicionadas e guarda as posições para reaplicar.
        // ════════════════════════════════════════════════════════════════
        private Result GravarAcessorio()
        {
            var entries = new List<AlvoEntry>();
            var vistas = new HashSet<AlvoEntry>();
            if (_posicionadasAcessorio != null)
                foreach (var p in _posicionadasAcessorio)
                    if (p.a != null && vistas.Add(p.a)) entries.Add(p.a);
            _prog.Inserir();
            GarantirPontaDeSetaDaTagAcessorio(entries);
            var (ok, err) = InserirTags(entries);
            NegLogAcessorio("  [REAPLICA] (acessorio) gravar: " + GuardarAcessorio(_todasEntriesAcessorio ?? entries));
            return ok == 0 && err > 0 ? Result.Failed : Result.Succeeded;
        }

        private int ContarTagsLancar()
        {
            try { return new FilteredElementCollector(_doc, _view.Id).OfClass(typeof(IndependentTag)).GetElementCount(); }
            catch { return -1; }
        }

        /// <summary>Lança as tags medindo o tempo e quantas foram criadas.</summary>
        private (int, int) InserirTags(List<AlvoEntry> entries)
        {
            // Counts of -1 mean the count failed, and then the number of created tags is reported
            // as "?".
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
                try
                {
                    TempoPorEtapa.Somar("dentro:lancar:acessorio", relogio.ElapsedMilliseconds);
                    string criadas = antes >= 0 && depois >= 0 ? (depois - antes).ToString() : "?";
                    BatchLog.Log(string.Format("[LANCAR-TAGS] (acessorio) {0} tag(s) criada(s) em {1} ms", criadas, relogio.ElapsedMilliseconds));
                }
                catch
                {
                }
            }
        }
    }
}
