using System;
using System.Globalization;

namespace DetalharPecasHidrossanitarias
{
    public partial class Detalhamento
    {
        // Modo graduado: desligado por padrao (cfg peca_graduado).
        private void CarregarFlagsDoGraduadoPeca()
        {
            GRADUADO_PECA = LerBoolCfg("peca_graduado", GRADUADO_PECA);
            PISO_GRAD_PECA = LerIntCfg("peca_graduado_piso", PISO_GRAD_PECA);
        }

        private void ZerarTelemetriaGraduadoPeca()
        {
            _gCabLote = _gCabLoteZero = _gCabLoteMil = _gCabAnot = _gCabAnotZero = 0;
            _gLinLote = _gLinLoteZero = _gLinAnot = _gLinAnotBin = _gGrav = 0;
        }

        private void LogarGraduadoPeca()
        {
            Artemis.BackEnd.Detalhamento.BatchLog.Log(string.Format(CultureInfo.InvariantCulture,
                "  [GRADUADO-PECA] piso {0} | cabeca x lote {1} (zero {2}, mil {3}) | cabeca x anotacao {4} (zero {5}) | linha x lote {6} (zero {7}) | linha x anotacao {8} (binaria {9}) | gravidade {10}",
                PISO_GRAD_PECA, _gCabLote, _gCabLoteZero, _gCabLoteMil, _gCabAnot, _gCabAnotZero,
                _gLinLote, _gLinLoteZero, _gLinAnot, _gLinAnotBin, _gGrav));
        }

        // No modo graduado a nota do funil e a guardada na posicao; fora dele, a nota.
        private int NotaFunilPeca(PosicaoCandidataPeca p) => p.notaFunil != int.MinValue ? p.notaFunil : p.nota;

        // Silhuetas e contadores de uma vista nao passam a proxima.
        private void ResetSilhuetaPorVistaPeca()
        {
            _silhCachePeca.Clear();
            _silhMedidasPeca = _silhDensTetoPeca = _silhFbSemGeomPeca = _silhFbPoucosPontosPeca = 0;
            _silhFbErroPeca = _silhFbSemInversaPeca = _silhMedidasPobresPeca = 0;
            _silhPontosRetidosPeca = _silhTessTicksPeca = _silhPontosCortadosPeca = _silhPontosForaCropPeca = 0;
            _silhBandaConsultasPeca = _silhBandaPassosPeca = _silhDensArestasPeca = _silhDensPontosPeca = 0;
            _silhCoberturaDescartadosPeca = _silhMeioSemCorpoPeca = _silhRetaAplicadaPeca = 0;
            _silhRetaRejeitadaTolPeca = _silhRetaSnapPeca = _silhRetaSemPontoRealPeca = 0;
        }
        // Modo graduado: a cabeca paga o peso na fracao da sua caixa coberta pela forma (piso
        // PISO_GRAD_PECA); sobreposicao ate a tolerancia nao conta.
        private int _PontosGraduados(double uC, double vC, double mu, double mv,
            double u0, double v0, double u1, double v1, int peso, out bool zero)
        {
            double ou = Math.Min(uC + mu, u1) - Math.Max(uC - mu, u0);
            double ov = Math.Min(vC + mv, v1) - Math.Max(vC - mv, v0);
            zero = ou <= _tolGradPeca || ov <= _tolGradPeca;
            if (zero) return 0;
            double frac = Math.Min(1.0, ou * ov / Math.Max(4 * mu * mv, 1e-12));
            return Math.Max(PISO_GRAD_PECA, (int)Math.Ceiling(peso * frac));
        }

        private int PontosCabecaDoLotePeca(double uC, double vC, double mu, double mv,
            double tU, double tV, double oMu, double oMv)
        {
            _gCabLote++;
            int p = _PontosGraduados(uC, vC, mu, mv, tU - oMu, tV - oMv, tU + oMu, tV + oMv, PENALIDADE_ANNOT, out bool zero);
            if (zero) _gCabLoteZero++;
            else if (p >= PENALIDADE_ANNOT) _gCabLoteMil++;
            return p;
        }

        private int PontosCabecaSobreFormaPeca(double uC, double vC, double mu, double mv, ObstaculoRect o, int k, int peso)
        {
            _gCabAnot++;
            int p = _PontosGraduados(uC, vC, mu, mv, o.UMin, o.VMin, o.UMax, o.VMax, peso, out bool zero);
            if (zero) _gCabAnotZero++;
            return p;
        }

        // A soma graduada do lote fica entre o piso e o teto da penalidade plana de um toque.
        private int PisoDoLoteNoTetoPeca(int ann) => ann <= 0 ? 0 : Math.Max(PISO_GRAD_PECA, Math.Min(ann, PENALIDADE_ANNOT));

        // O leader nao e medido dentro da forma: paga o peso inteiro (binario).
        private int PontosLeaderSobreFormaPeca(RoteamentoTag r, double uC, double vC, ObstaculoRect ob, int i, int peso)
        {
            _gLinAnot++;
            _gLinAnotBin++;
            return peso;
        }

        private int PontosLeaderSobreCabecaDoLotePeca(RoteamentoTag r, double uC, double vC, ObstaculoRect cabeca)
        {
            _gLinLote++;
            return PESO_LEADER_HEAD_PECA;
        }
    }
}
