using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Artemis.BackEnd.Detalhamento;
using Autodesk.Revit.DB;

namespace DetalharTubos
{
    // O choque entre duas posicoes de tag (corpo x corpo, leader x leader, leader x corpo) pelo
    // juiz global, e os resumos que a gravacao deixa no diario.
    public partial class Detalhamento
    {
        private static FormaTag FormaDaPossTubo(PossibilidadeTagTubo p)
        {
            return NegociacaoGlobal.FormaGiradaComReta(p.u, p.v, p.cosT, p.sinT, p.meiaLen, p.meiaAlt,
                p.comLeader, p.ldU0, p.ldV0, p.ldU1, p.ldV1);
        }

        private bool TestarParChoqueTubo(PossibilidadeTagTubo a, PossibilidadeTagTubo b, out bool cc, out bool ll, out bool lc)
        {
            return JuizGlobal.Choca(FormaDaPossTubo(a), FormaDaPossTubo(b), InflCabecaTubo(), MmP(1.0), out cc, out ll, out lc);
        }

        // o gancho do rig decide quando existe; senao, o envelope descarta e o juiz decide o resto
        private bool NegoChoqueTubo(PossibilidadeTagTubo a, PossibilidadeTagTubo b)
        {
            if (_choqueDoRigTubo != null) return _choqueDoRigTubo(a, b);
            return ParChoqueDesenhoTubo(a, b, InflCabecaTubo(), out _, out _, out _);
        }

        private static bool AabbSeCruzam(double u1, double v1, double hu1, double hv1, double u2, double v2, double hu2, double hv2)
        {
            return Math.Abs(u1 - u2) < hu1 + hu2 && Math.Abs(v1 - v2) < hv1 + hv2;
        }

        private static string CustoT0Tubo(int nota, int penal, int maxFx, int somaFx, double dist)
        {
            return string.Format(CultureInfo.InvariantCulture, "nota {0}, penal {1}, faixa max {2} (soma {3}), {4:0.0} mm", nota, penal, maxFx, somaFx, dist);
        }

        // tubo sem posicao: o motivo vai para o diario (no maximo 20 linhas por passada)
        private void DiagnosticarTuboSemPosicao(Element p)
        {
            _diagSemPosicaoTubo++;
            if (_diagSemPosicaoTubo > 20) return;
            LogTubo("    [TUBO-SEM-POSICAO] tubo " + SafeId(p) + ": nenhuma posicao livre"
                    + (_textoNaoCoubeTubo ? " (o texto nao coube - vai a flecha)" : ""));
        }

        // a nota da posicao escolhida: a que ficou sobre obstaculo conta no diario
        private void ConferirNotaEscolhida(Plano plano)
        {
            if (plano == null || !_possDoPlanoTubo.TryGetValue(plano, out PossibilidadeTagTubo p) || p == null) return;
            if (NotaComReguaTubo(p) > 0) _escolhidasComNotaTubo++;
        }

        private void LogResumoMotorTubos(int planejadas, int nHorizontais)
        {
            LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  [TUBO-MOTOR] {0} tag(s) planejada(s) de {1} tubo(s) | fase 1 preferida {2}, reserva {3}, fase 2 (leader) {4} | sem posicao {5}, nao coube {6}, sem medida {7}, sem simbolo {8}, filtrado na tela {9} | {10} escolhida(s) com nota | {11} ms{12}",
                planejadas, nHorizontais, _tuboF1Pref, _tuboF1Fallback, _tuboF2Leader, _tuboSemPosicao, _tuboNaoCoube,
                _tuboSemDimensao, _tuboSemSimbolo, _tuboFiltradoTela, _escolhidasComNotaTubo,
                _swMotorTubos != null ? _swMotorTubos.ElapsedMilliseconds : 0L, _tuboDegradado ? " | TETO DE TEMPO atingido" : ""));
        }

        private void LogResumoLequeTubo()
        {
            if (_lequeTubos == 0) return;
            LogTubo(string.Format(CultureInfo.InvariantCulture,
                "  [LEQUE-TUBO] {0} tubo(s), {1} candidata(s) (maior {2}), {3} com nota, {4} com nota de leader | START fase 1 {5}, fase 2 {6}, sem START {7}, nao a primeira {8} | teto cortou {9} | falhas {10} | {11} ms",
                _lequeTubos, _lequeCandidatas, _lequeMaior, _lequeComNota, _lequeComNotaLeader, _lequeStartF1, _lequeStartF2,
                _lequeSemStart, _lequeStartNaoPrimeira, _lequeTetoCortou, _lequeFalhas, _lequeMs));
        }

        // pares de tags planejadas que se chocam, e quantas o Revit aceitou
        private string ResumoChoqueTubo(List<Plano> entries, List<(Plano, ElementId)> ok)
        {
            int pares = 0;
            for (int i = 0; i < entries.Count; i++)
                for (int j = i + 1; j < entries.Count; j++)
                {
                    Plano a = entries[i], b = entries[j];
                    if (AabbSeCruzam(a.UTag, a.VTag, a.AabbHalfU, a.AabbHalfV, b.UTag, b.VTag, b.AabbHalfU, b.AabbHalfV)) pares++;
                }
            return string.Format(CultureInfo.InvariantCulture, "  [TUBO-CHOQUE] {0} planejada(s), {1} inserida(s), {2} par(es) de caixas que se cruzam no plano",
                entries.Count, ok == null ? 0 : ok.Count, pares);
        }

        private int _diagSemPosicaoTubo, _escolhidasComNotaTubo;

        // as posicoes que o guloso testou contam como combinacoes no cartao do lote
        private void SomarGulosoNoCardTubo()
        {
            if (_cardGulosoPosTubo > 0) SomarCombinacoesNegoTubo(_cardGulosoPosTubo);
            _cardGulosoPosTubo = 0L;
        }

        // a classe de uma escolha: fase 1 preferida, fase 1 reserva ou fase 2 (com leader)
        private static int ClasseDoMotorTubo(PossibilidadeTagTubo p)
        {
            return p.fase == 2 ? 2 : (p.alturaPreferida ? 0 : 1);
        }

        // a negociacao trocou a escolha: os contadores do motor passam a contar a final
        private void TrocarClasseDoMotorTubo(PossibilidadeTagTubo start, PossibilidadeTagTubo final)
        {
            int de = ClasseDoMotorTubo(start), para = ClasseDoMotorTubo(final);
            if (de == para) return;
            _motorClasseTrocada++;
            if (de == 0) _tuboF1Pref--; else if (de == 1) _tuboF1Fallback--; else _tuboF2Leader--;
            if (para == 0) _tuboF1Pref++; else if (para == 1) _tuboF1Fallback++; else _tuboF2Leader++;
        }

        // depois da negociacao, as escolhas finais que ainda se chocam vao para o diario
        private void ConferirEscolhaFinalTubo(List<EscolhaTuboNego> cols)
        {
            int choques = 0;
            for (int i = 0; i < cols.Count; i++)
                for (int j = i + 1; j < cols.Count; j++)
                {
                    EscolhaTuboNego a = cols[i], b = cols[j];
                    if (a.idx < 0 || b.idx < 0) continue;
                    if (NegoChoqueTubo(a.leque[a.idx], b.leque[b.idx])) choques++;
                }
            LogTubo("  [NEGOCIA-TUBO] escolha final: " + cols.Count + " tubo(s), " + choques + " par(es) ainda em choque");
        }

        private void LogMedidaDasTagsTubo(List<ItemFilaTubo> fila)
        {
            int comMedida = 0, semMedida = 0;
            foreach (ItemFilaTubo it in fila)
            {
                if (it?.Start?.Sym == null) continue;
                if (it.Start.TagW > 0 && it.Start.TagH > 0) comMedida++; else semMedida++;
            }
            LogTubo("  [TUBO-MEDIDA] tags da fila: " + comMedida + " com medida, " + semMedida + " sem");
        }

        private void ZerarEstadoDaNegociacaoLigadaTubo()
        {
            _negociouTubo = false;
            _colsNegoTubo = null;
            _filaNegoTubo = null;
            _entriesNegoTubo = null;
            _fixosNegoTubo = null;
            _possDoPlanoTubo.Clear();
        }
    }
}
