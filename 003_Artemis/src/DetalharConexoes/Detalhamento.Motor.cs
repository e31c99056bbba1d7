using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;

namespace DetalharConexoes
{
    public partial class Detalhamento
    {
        // Motor individual: a fase 1 (PosicionarFase1) posiciona cada conexao pelo seu leque e deixa a fase 2
        // (negociacao) para ConcluirFase3, agora ou, no modo D466, guardada para depois.
        private void PosicionarIndividualMotor(List<ElementEntry> paraTagear, List<(double, double, ElementEntry)> tagsPosicionadas)
        {
            // Silhuetas, mascaras e o censo da ponta sao desta vista.
            ResetSilhuetaPorVista();
            ResetPontaPorVista();
            var motor = new EscopoFase1
            {
                dono = this,
                paraTagear = paraTagear,
                tagsPosicionadas = tagsPosicionadas,
                resultado = new ResultadoFase1(),
                semPosicao = new List<ElementEntry>(),
                degradadasJ0 = new List<ElementEntry>(),
                vF3m = new TempoPorEtapa.Voltas("conexao-fase1"),
                negGlobalLigada = NegociacaoGlobal.Ligada,
                emVoo = EtapasEmVoo.PodeAdiarAgora("conexao"),
            };
            motor.PosicionarFase1();
            // A fase 3 ja rodou (fora do D466): o efeito e as planejadas saem agora; as conexoes sem
            // posicao ficam guardadas para o fechamento nao as tagear.
            _semPosicaoDoMotor = motor.semPosicao;
            if (_parte2Conexao == null) motor.ExportarEfeito();
        }
    }
}
