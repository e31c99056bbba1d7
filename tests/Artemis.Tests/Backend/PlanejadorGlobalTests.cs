/*
 * Tests the global planner and its helpers. Planejar clears a clash between groups by moving one
 * node. CmpCanonico fixes the order of the nodes, Vetor.Cmp ranks evaluation vectors, and
 * JuizGlobal.Choca tells body clashes, leader clashes and clearance apart.
 */
using System.Collections.Generic;
using Artemis.BackEnd.Detalhamento;
using Xunit;

namespace Artemis.Tests.Backend
{
    public class PlanejadorGlobalTests
    {
        /// <summary>
        /// A shape at (u, 0) with its envelope computed. Rank doubles as the distance, so every
        /// further alternative costs more.
        /// </summary>
        private static CandGlobal Cand(double u, int rank)
        {
            var f = new FormaTag { U = u, V = 0, MeiaLen = 1, MeiaAlt = 0.5 };
            f.CalcularEnvolvente();
            return new CandGlobal { Forma = f, Rank = rank, DistMm = rank };
        }

        private static NoGlobal No(string grupo, long host, int seq, params CandGlobal[] c)
        {
            // Each node starts on its first candidate and is movable.
            return new NoGlobal { Grupo = grupo, Hospedeiro = host, Seq = seq, Cands = c, Final = c[0], IdxFinal = 0, Movel = true };
        }

        [Fact]
        public void Planejar_tira_o_choque_entre_grupos_movendo_o_no_de_menor_custo()
        {
            // Tubo at u 0 and coluna at u 0.5 overlap, since half-lengths of 1 span 2 wide. Tubo's
            // option at 0.2 and coluna's option at 0.4 still overlap. Only coluna at 5 clears the
            // clash, so the expected state is tubo 0, coluna 1.
            var nos = new List<NoGlobal>
            {
                No("tubo", 20, 1, Cand(0, 0), Cand(0.2, 1)),
                No("coluna", 10, 2, Cand(0.5, 0), Cand(5, 1), Cand(0.4, 2)),
                null,
            };
            var r = PlanejadorGlobal.Planejar(nos, new CfgNegGlobal(), 0.01, "grupo", null);
            Assert.Equal(1, r.CvAntes);
            Assert.Equal(0, r.CvDepois);
            // O Estado volta na ordem da entrada; o no nulo fica -1.
            Assert.Equal(new[] { 0, 1, -1 }, r.Estado);
            // Movidos holds input index 1, the coluna node.
            Assert.Equal(new List<int> { 1 }, r.Movidos);
        }

        [Fact]
        public void Ordem_canonica_e_vetor_de_avaliacao()
        {
            var a = new NoGlobal { Grupo = "a", Hospedeiro = 5, Seq = 2 };
            var b = new NoGlobal { Grupo = "a", Hospedeiro = 5, Seq = 1 };
            var c = new NoGlobal { Grupo = "b", Hospedeiro = 1 };
            // a and b share group and host, so Seq 2 against 1 puts a after b. b comes before c
            // even though c's host is lower, so the group decides first.
            Assert.True(PlanejadorGlobal.CmpCanonico(a, b) > 0);
            Assert.True(PlanejadorGlobal.CmpCanonico(b, c) < 0);
            var v1 = new PlanejadorGlobal.Vetor { Cv = 0, Piorou = 1, Linha = 10 };
            var v2 = new PlanejadorGlobal.Vetor { Cv = 1, Piorou = 0 };
            var v3 = new PlanejadorGlobal.Vetor { Cv = 0, Piorou = 1, Linha = 10 + 1e-12, Movidas = 1 };
            // Cv 0 against 1 ranks v1 first even with Piorou set. v3 differs from v1 only by a
            // Linha 1e-12 longer and one more move, and it ranks after v1.
            Assert.True(PlanejadorGlobal.Vetor.Cmp(v1, v2) < 0);
            Assert.True(PlanejadorGlobal.Vetor.Cmp(v1, v3) < 0);
        }

        [Fact]
        public void Juiz_separa_corpo_leader_e_folga()
        {
            var a = new FormaTag { U = 0, V = 0, MeiaLen = 1, MeiaAlt = 0.5 };
            var b = new FormaTag { U = 2.5, V = 0, MeiaLen = 1, MeiaAlt = 0.5, NSeg = 1, A0U = 2.5, A0V = 0, A1U = -0.5, A1V = 0 };
            bool cc, ll, lc;
            // The bodies at u 0 and 2.5 with half-length 1 leave a 0.5 gap, so they do not clash.
            // b's one leader segment runs from 2.5 back to -0.5 through a's body, so the clash
            // counts as a leader on a body.
            Assert.True(JuizGlobal.Choca(a, b, 0, 0.01, out cc, out ll, out lc));
            Assert.False(cc); Assert.True(lc);
            b.NSeg = 0;
            Assert.False(JuizGlobal.Choca(a, b, 0, 0.01));
            // Without the leader and with 0 as the third argument, the 0.5 gap is clear. Raising
            // that argument to 1.2 makes the same shapes clash.
            Assert.True(JuizGlobal.Choca(a, b, 1.2, 0.01));
        }
    }
}
