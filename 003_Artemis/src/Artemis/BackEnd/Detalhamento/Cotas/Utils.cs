/*
 * Holds three plain data classes: a Cadeia that can be copied with a different Ancoras list, a
 * Composicao record and a Cand whose positions can be compared.
 */
using System.Collections.Generic;
using System.Linq;

namespace Artemis.BackEnd.Detalhamento.Cotas {

public class Cadeia {
    public string Cat;
        public string Eixo;
        public Ref Ref;
        public List<Ancora> Ancoras;
                                        // Retorna uma cópia sua com a lista de âncoras trocada por 'ancs'
        public Cadeia Com(List<Ancora> ancs) {
            var c = new Cadeia();
            c.Cat = this.Cat;
            c.Eixo = this.Eixo;
            c.Ref = this.Ref;
            // The list passed in is used as is, not copied, so later changes to 'ancs' show in the
            // result.
            c.Ancoras = ancs;
            return c;
        }
    }

public class Composicao {
        public List<int[]> Partes;
        public string Pedido;
        public string Nome;
        public int Ejetados;
        public int NCotas;
        public int NIsol;
        public int Ordem;
    }

    public class Cand {
        public Vet K;
        public double P;
        public int[] Alts;
        public double[] Ctrs;

        /// <summary>
        /// P is compared exactly, so a NaN never matches; Alts and Ctrs must match element by
        /// element in order, and K is not compared.
        /// </summary>
        public bool MesmaPosicao(Cand o) =>
            P == o.P && Alts.SequenceEqual(o.Alts) && Ctrs.SequenceEqual(o.Ctrs);
    }
}
