namespace DetalharColunas
{
    public partial class Detalhamento
    {
        private sealed partial class PosicaoCandidata
        {
            // Do leader ate o toque: altura de referencia da cauda, quanto entorta, o comprimento,
            // a folga ao bloqueio mais proximo e o tramo tocado.
            public double vRefCauda;
            public int entortMm;
            public int tamanhoLeaderMm;
            public double folgaBloqMm;
            public int toqueTramo;

            public PosicaoCandidata(double u, double v, double nota, double distMm, bool extremo, string rot,
                double vRefCauda, int entortMm, int tamanhoLeaderMm, double folgaBloqMm, int toqueTramo)
            {
                this.u = u; this.v = v; this.nota = nota; this.distMm = distMm; this.extremo = extremo; this.rot = rot;
                this.vRefCauda = vRefCauda; this.entortMm = entortMm; this.tamanhoLeaderMm = tamanhoLeaderMm;
                this.folgaBloqMm = folgaBloqMm; this.toqueTramo = toqueTramo;
            }
        }
    }
}
