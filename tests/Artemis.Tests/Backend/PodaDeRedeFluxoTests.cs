using Artemis.BackEnd.Detalhamento;
using Xunit;

namespace Artemis.Tests.Backend
{
    // A rede como o DetalharTubos a monta: tipo 0 interno, 1 final, 2 entrada; arestas de -> para.
    public class PodaDeRedeFluxoTests
    {
        [Fact]
        public void Podar_OrientaDaEntradaParaOFinalEPodaOQueNaoEAlcancado()
        {
            // 0 entrada - 1 - 2 - 3 final; 4 interno ligado so a 5 final (nenhuma entrada chega).
            int[] tipo = { 2, 0, 0, 1, 0, 1 }, de = { 1, 1, 3, 4 }, para = { 0, 2, 2, 5 };
            int[] o = PodaDeRedeFluxo.Podar(tipo, de, para, out bool[] podados, out int[] arestaDoNo);
            Assert.Equal(new[] { -1, 1, -1, 0 }, o);
            Assert.Equal(0, arestaDoNo[1]);
            Assert.Equal(1, arestaDoNo[2]);
            Assert.True(podados[4]);
            Assert.False(podados[2]);
        }

        [Fact]
        public void Reservatorio_DesempataERessaiComoAFonte()
        {
            // 0 reservatorio - 1 - 2 - 3 outra entrada: a aresta 1-2 empata; o reservatorio vence.
            int[] tipo = { 2, 0, 0, 2 }, de = { 0, 1, 2 }, para = { 1, 2, 3 };
            int[] o = PodaDeRedeFluxo.Podar(tipo, de, para, out _, out _);
            Assert.Equal(0, o[1]);
            int[] novos = RedeFluxoVista.DesempatarPeloReservatorio(tipo, de, para, o, v => v == 0, out int desempates);
            Assert.Equal(1, desempates);
            Assert.Equal(new[] { 1, 1, 1 }, PodaDeRedeFluxo.Podar(novos, de, para, out _, out _));
        }
    }
}
