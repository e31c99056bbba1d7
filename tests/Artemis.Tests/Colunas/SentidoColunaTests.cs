using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Xunit;

namespace Artemis.Tests.Colunas
{
    public class SentidoColunaTests
    {
        [Fact]
        public void Sentido_pelas_pontas_contra_a_faixa_da_vista()
        {
            string m;
            Assert.Equal("PASSA", SentidoColunaPorLimite.DecidirPrumada(new List<double> { 0, 12 }, 2, 10, 0.1, out m));
            Assert.Equal("SOBE", SentidoColunaPorLimite.DecidirPrumada(new List<double> { 5, 12 }, 2, 10, 0.1, out m));
            Assert.Equal("DESCE", SentidoColunaPorLimite.DecidirPrumada(new List<double> { 0, 5 }, 2, 10, 0.1, out m));
            // Passing the limit by less than the tolerance does not leave the view.
            Assert.Null(SentidoColunaPorLimite.DecidirPrumada(new List<double> { 3, 10.05 }, 2, 10, 0.1, out m));
            // In a section box the ends are measured along the box's own z axis (here the model x).
            Assert.Equal("SOBE", SentidoColunaPorLimite.DecidirPrumadaNaCaixa(
                new List<double[]> { new double[] { 1, 0, 50 }, new double[] { 9, 0, 50 } },
                new double[] { 0, 0, 0 }, new double[] { 1, 0, 0 }, 0, 5, 0.1, out m));
        }

        [Fact]
        public void Veredito_da_sonda_e_da_faixa_medida_da_plan_region()
        {
            Assert.Equal("TAG", SentidoColunaPorLimite.VereditoDaSonda(true, false, false, true));
            Assert.Equal("SKIP", SentidoColunaPorLimite.VereditoDaSonda(true, true, false, true));
            Assert.Equal("?", SentidoColunaPorLimite.VereditoDaSonda(false, false, false, true));
            Assert.Equal("?", SentidoColunaPorLimite.VereditoDaSonda(true, false, true, true));
            Assert.True(SentidoColunaPorLimite.TagNaPlanta("?", false, true));
            Assert.False(SentidoColunaPorLimite.TagNaPlanta("SKIP", true, true));

            // Other columns saw up to z 9 and lost sight at z 11; column 7's own probe at 20 does not count.
            var faixa = new SentidoColunaPorLimite.FaixaMedidaPR();
            faixa.Medida(1, true, 1); faixa.Medida(9, true, 1); faixa.Medida(11, false, 2); faixa.Medida(20, true, 7);
            var alta = new SentidoColunaPorLimite.SegmentoSondado { Id = 7, Z0 = 2, Z1 = 12, Visivel = true };
            var baixa = new SentidoColunaPorLimite.SegmentoSondado { Id = 7, Z0 = 2, Z1 = 8, Visivel = true };
            Assert.Equal("TAG", SentidoColunaPorLimite.VereditoDaSondaNaPR(alta, true, false, faixa, 0.1, cima => false));
            Assert.Equal("SKIP", SentidoColunaPorLimite.VereditoDaSondaNaPR(baixa, true, false, faixa, 0.1, cima => false));
            // A band read from the Plan Region leaves the verdict to the rule.
            Assert.Equal("?", SentidoColunaPorLimite.VereditoDaSondaNaPR(alta, true, true, faixa, 0.1, cima => false));
        }

        [Fact]
        public void Votos_das_plantas_do_lote_a_mais_alta_vence()
        {
            var porPlanta = new Dictionary<long, string> { { 100, "SOBE" }, { 200, "DESCE" }, { 300, null } };
            var cotas = new Dictionary<long, double> { { 100, 3.0 }, { 200, 6.0 } };
            Assert.Equal("DESCE", VotoDaPlantaDoLote.Decidir(porPlanta, cotas, new List<VotoDaPlantaDoLote.Voto>()));

            VotoDaPlantaDoLote.Registrar(41, 9, 400, 9.0, -1, "SOBE");
            VotoDaPlantaDoLote.Registrar(41, 9, 200, 6.0, -1, "SOBE");
            // The memory vote of plant 200 does not count twice; plant 400 is higher and wins.
            Assert.Equal("SOBE", VotoDaPlantaDoLote.Decidir(porPlanta, cotas, VotoDaPlantaDoLote.Votos(41, 9)));
            VotoDaPlantaDoLote.Registrar(42, 8, 400, 9.0, -1, "DESCE");
            Assert.Empty(VotoDaPlantaDoLote.Votos(41, 9));
        }
    }
}
