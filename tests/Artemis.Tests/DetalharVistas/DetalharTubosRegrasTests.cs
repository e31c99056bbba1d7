using System;
using System.Reflection;
using Xunit;
using Tubos = DetalharTubos.Detalhamento;

namespace Artemis.Tests.DetalharVistas
{
    // Regras puras de posicionamento do Detalhar Tubos: a nota das candidatas e o choque com obstaculos.
    public class DetalharTubosRegrasTests
    {
        private static object Chamar(string metodo, params object[] args)
            => typeof(Tubos).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        private static Tubos.PossibilidadeTagTubo Cand(int nota, int regua, int penal, double leaderMm, double distMm)
            => new Tubos.PossibilidadeTagTubo { nota = nota, notaRegua = regua, penalPref = penal, leaderMm = leaderMm, distMm = distMm };

        [Fact]
        public void Candidatas_ordenam_por_nota_preferencia_faixa_de_leader_e_distancia()
        {
            // Penal (5 modelos): degrau 10 < fora da altura preferida 50 < fase 2 100.
            Assert.Equal(170, (int)Chamar("PenalPrefTubo", 2, false, 2, 5));
            Assert.Equal(10, (int)Chamar("PenalPrefTubo", 1, true, 1, 5));

            int Cmp(Tubos.PossibilidadeTagTubo a, Tubos.PossibilidadeTagTubo b) => (int)Chamar("CmpChaveMonotonaTubo", a, b);
            Assert.True(Cmp(Cand(0, 1, 0, 0, 0), Cand(0, 2, 0, 0, 0)) < 0);        // a regua soma na nota
            Assert.True(Cmp(Cand(1, 0, 0, 0, 0), Cand(0, 0, 50, 0, 0)) > 0);       // nota antes da preferencia
            Assert.True(Cmp(Cand(0, 0, 10, 0, 9), Cand(0, 0, 50, 0, 1)) < 0);      // preferencia antes da distancia
            Assert.True(Cmp(Cand(0, 0, 0, 4, 9), Cand(0, 0, 0, 10, 1)) < 0);       // faixa de leader (ate 5 / ate 15 mm)
            Assert.True(Cmp(Cand(0, 0, 0, 4, 9), Cand(0, 0, 0, 2, 1)) > 0);        // mesma faixa: a distancia decide

            // Combinacao da negociacao: violacao antes de tudo; distancia com ruido empata.
            Assert.Equal(-1, (int)Chamar("CmpCustoNegoTubo", 0, 9, 9, 9, 9, 99.0, 1, 0, 0, 0, 0, 0.0));
            Assert.Equal(1, (int)Chamar("CmpCustoNegoTubo", 0, 1, 0, 0, 0, 0.0, 0, 0, 5, 5, 5, 9.0));
            Assert.Equal(0, (int)Chamar("CmpCustoNegoTubo", 0, 0, 0, 0, 0, 1.0, 0, 0, 0, 0, 0, 1.0 + 1e-12));
        }

        [Fact]
        public void Choque_com_obstaculo_borda_nao_conta_e_o_girado_vale_pelo_corpo()
        {
            Type rect = typeof(Tubos).GetNestedType("ObstaculoRect", BindingFlags.NonPublic);
            object reto = rect.GetMethod("FromAABB").Invoke(null, new object[] { 0.0, 0.0, 2.0, 2.0, 1L });
            bool Caixa(double u, double v, double hu, double hv, object o) => (bool)Chamar("TestaColisao", u, v, hu, hv, o);
            Assert.True(Caixa(2.5, 1, 1, 1, reto));
            Assert.False(Caixa(3, 1, 1, 1, reto));          // so encosta na borda
            Assert.False(Caixa(1, 3.5, 1, 1, reto));

            // Losango (quadrado 2x2 a 45 graus em 0,0): a caixa no canto do envelope nao toca o corpo.
            object girado = rect.GetMethod("FromOBB").Invoke(null, new object[] { 0.0, 0.0, 1.0, 1.0, Math.PI / 4, 2L });
            Assert.True(Caixa(1.2, 0, 0.2, 0.2, girado));
            Assert.False(Caixa(1.1, 1.1, 0.2, 0.2, girado));
            bool Obb(double u, double v, double ang, object o) => (bool)Chamar("ObbColideObstaculoTubo", u, v, Math.Cos(ang), Math.Sin(ang), 0.5, 0.1, o);
            Assert.False(Obb(1.1, 1.1, 0, girado));
            Assert.False(Obb(0.85, 0.85, -Math.PI / 4, girado));   // deitada ao longo da face, a 0,2 dela
            Assert.True(Obb(0.85, 0.85, Math.PI / 4, girado));     // a mesma tag de pe entra no corpo
        }
    }
}
