/*
 * Unit tests for two dimensioning helpers. One is Vet, a score vector with ordering, partial
 * comparison, summing and a rounded key. The other is KdTree, with nearest, radius and pair
 * queries over five 2D points.
 */
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento.Cotas;
using Artemis.BackEnd.Detalhamento.Cotas.Paredes;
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
            // b sorts before a even though b's De is 100 and a's is 0, so the counts are compared
            // before the distances.
            Assert.True(b.CompareTo(a) < 0);
            var c = b.Copia(); c.Di = 0.5;
            Assert.True(b.CompareTo(c) < 0);
            // This returns 0 because b and c differ only in Di, which is the twelfth entry in the
            // printed vector.
            Assert.Equal(0, b.CompararAte(c, 11));
            // A chave arredonda De e Di a 4 casas: ruido de soma some.
            var x = new Vet { De = 0.1 }; var y = new Vet { De = 0.2 };
            var soma = Vet.Soma(x, y);
            Assert.NotEqual(0.3, soma.De);
            Assert.True(soma.Chave().IgualA(new Vet { De = 0.3 }));
            Assert.Equal(0, Vet.CompararChaveDaSoma(x, y, new Vet { De = 0.3 }));
            Assert.Equal("[0, 0, 0, 5, 0, 0, 0, 0, 0, 0, 100.0, 0.5]", c.Texto());
        }
    
        [Fact]
        public void KdTree_acha_o_mais_proximo_no_raio_e_os_pares()
        {
            var xs = new double[] { 0, 1, 5, 5.1, -3 };
            var ys = new double[] { 0, 0, 5, 5, 4 };
            var t = new KdTree(xs, ys);
            // Point 3 at (5.1, 5) is the closest to (5.2, 5.1), at a distance of sqrt(0.01 + 0.01)
            // = sqrt(0.02).
            Assert.Equal(3, t.Nearest(5.2, 5.1, out double d));
            Assert.Equal(System.Math.Sqrt(0.02), d, 9);
            // Fora do raio maximo nao ha vizinho: -1 e distancia infinita.
            Assert.Equal(-1, t.Nearest(20, 20, out double longe, 5.0));
            Assert.True(double.IsPositiveInfinity(longe));
            var bola = new List<int>();
            // Radius 0.6 around (0.5, 0) takes in points 0 and 1, each 0.5 away.
            t.Ball(0.5, 0, 0.6, bola);
            Assert.Equal(new[] { 0, 1 }, bola);
            // Within 1.0 the pairs are (0,1), exactly 1 apart, and (2,3), 0.1 apart, so the limit
            // is inclusive.
            var pares = t.Pairs(1.0);
            Assert.Equal(2, pares.Count);
            Assert.Equal((0, 1), (KdTree.PA(pares[0]), KdTree.PB(pares[0])));
            Assert.Equal((2, 3), (KdTree.PA(pares[1]), KdTree.PB(pares[1])));
        }
    }
}
