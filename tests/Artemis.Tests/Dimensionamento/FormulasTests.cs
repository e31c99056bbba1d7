using DimensionamentoHidraulico;
using Xunit;

namespace Artemis.Tests.Dimensionamento
{
    /// <summary>Fórmulas e tabelas do dimensionamento, cada regra com um valor calculado à mão.</summary>
    public class FormulasTests
    {
        [Fact]
        public void Velocidade_Reynolds_e_atrito()
        {
            // 1 L/s em 25 mm: v = 0,001 / (π·0,025²/4) = 2,037 m/s; Re a 20 °C = 2,037·0,025/1,004e-6 = 50 727.
            double v = MotorHidraulicoPuro.Velocidade(1.0, 25);
            Assert.Equal(2.0372, v, 3);
            double re = MotorHidraulicoPuro.Reynolds(v, 25, 20);
            Assert.Equal(50727, re, 0);
            // Colebrook (iterativo) 0,02104 e Swamee-Jain (explícito) 0,02094 para ε/D = 6e-5.
            Assert.Equal(0.02104, MotorHidraulicoPuro.FatorAtritoColebrook(re, 0.0015 / 25), 4);
            Assert.Equal(0.02094, MotorHidraulicoPuro.FatorAtritoSwameeJain(re, 0.0015 / 25), 4);
            // Laminar: f = 64/Re.
            Assert.Equal(0.064, MotorHidraulicoPuro.FatorAtritoColebrook(1000, 0.001), 6);
        }

        [Fact]
        public void Perdas_de_carga_pelos_tres_metodos()
        {
            // Darcy: J = f/D·v²/2g = 0,02104/0,025·2,037²/19,62 = 0,178 m/m.
            Assert.Equal(0.1780, MotorHidraulicoPuro.JDarcy(1.0, 25, 0.0015, 20), 3);
            // Hazen-Williams (SI): 10,643·0,001^1,852/(140^1,852·0,025^4,87) = 0,1988 m/m.
            Assert.Equal(0.1988, MotorHidraulicoPuro.JHazenWilliams(1.0, 25, 140), 3);
            // Fair-Whipple-Hsiao (Q em L/s, D em mm): 8,69e6·1·25^-4,75/10 = 0,1990 m/m.
            Assert.Equal(0.1990, MotorHidraulicoPuro.JFairWhippleHsiao(1.0, 25), 3);
        }

        [Fact]
        public void Limite_de_velocidade_e_vazao_pelos_pesos()
        {
            // 14·√0,025 = 2,214 m/s; de 46 mm para cima vale o teto de 3 m/s.
            Assert.Equal(2.2136, MotorHidraulicoPuro.LimiteVelocidade(25), 3);
            Assert.Equal(3.0, MotorHidraulicoPuro.LimiteVelocidade(100));
            // Q = 0,3·√16 = 1,2 L/s.
            Assert.Equal(1.2, MotorHidraulicoPuro.VazaoPelosPesos(16), 9);
        }

        [Fact]
        public void Tabelas_Ferreto()
        {
            var bacia = Assert.Single(TabelasFerreto.Aparelhos, a => a.Nome == "Bacia sanitária válvula de descarga");
            Assert.Equal(32, bacia.Peso);
            Assert.Equal(1.7, bacia.VazaoLs);
            // DN exato, DN fora da tabela (empate entre 20 e 25 vai para o menor) e material sem tabela.
            Assert.Equal(21.4, TabelasFerreto.DiametroInternoMm(PipeMaterial.PVC_Soldavel, 25));
            Assert.Equal(17.0, TabelasFerreto.DiametroInternoMm(PipeMaterial.PVC_Soldavel, 22.5));
            Assert.Equal(0, TabelasFerreto.DiametroInternoMm(PipeMaterial.Inox, 25));
            // 22 °C entre 20 e 25 °C: 1,004e-6 + 0,4·(0,893e-6 − 1,004e-6) = 0,9596e-6; abaixo de 5 °C, o valor de 5 °C.
            Assert.Equal(0.9596e-6, TabelasFerreto.ViscosidadeCinematica(22), 10);
            Assert.Equal(1.519e-6, TabelasFerreto.ViscosidadeCinematica(0), 10);
        }
    }
}
