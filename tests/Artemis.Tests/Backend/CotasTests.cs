using Artemis.BackEnd.Detalhamento.Cotas;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class CotasTests
    {
        [Fact]
        public void Vetor_de_nota_ordena_pelas_contagens_e_desempata_pelas_distancias()
        {
            var a = new Vet(); a.Iv[Vet.F] = 1;
            var b = new Vet(); b.Iv[Vet.C] = 5; b.De = 100;
            Assert.True(b.CompareTo(a) < 0);
            var c = b.Copia(); c.Di = 0.5;
            Assert.True(b.CompareTo(c) < 0);
            Assert.Equal(0, b.CompararAte(c, 11));
            // A chave arredonda De e Di a 4 casas: ruido de soma some.
            var x = new Vet { De = 0.1 }; var y = new Vet { De = 0.2 };
            var soma = Vet.Soma(x, y);
            Assert.NotEqual(0.3, soma.De);
            Assert.True(soma.Chave().IgualA(new Vet { De = 0.3 }));
            Assert.Equal(0, Vet.CompararChaveDaSoma(x, y, new Vet { De = 0.3 }));
            Assert.Equal("[0, 0, 0, 5, 0, 0, 0, 0, 0, 0, 100.0, 0.5]", c.Texto());
        }
    }
}
