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
    }
}
