using Artemis.BackEnd.Detalhamento;
using Xunit;

namespace Artemis.Tests.Acessorios
{
    public class DensidadeTests
    {
        [Fact]
        public void A_cota_do_grupo_conta_as_tags_que_ja_existem()
        {
            // round(1 + (total - 1) * p/100), entre 1 e o total; grupo vazio nao tem cota
            Assert.Equal(4, RegrasComunsPecaAcessorio.CotaPorDensidade(11, 30));
            Assert.Equal(1, RegrasComunsPecaAcessorio.CotaPorDensidade(11, 0));
            Assert.Equal(11, RegrasComunsPecaAcessorio.CotaPorDensidade(11, 150));
            Assert.Equal(0, RegrasComunsPecaAcessorio.CotaPorDensidade(0, 50));
            // as ja tagueadas entram na cota; acima dela nao falta nenhuma
            Assert.Equal(3, RegrasComunsPecaAcessorio.FaltamPorDensidade(11, 1, 30));
            Assert.Equal(0, RegrasComunsPecaAcessorio.FaltamPorDensidade(11, 6, 30));
        }
    }
}
