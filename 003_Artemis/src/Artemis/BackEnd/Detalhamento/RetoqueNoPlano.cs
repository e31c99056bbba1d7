using System;

namespace Artemis.BackEnd.Detalhamento
{
    /// <summary>
    /// Retoque de uma vista ja detalhada: que alternativas guardadas de uma tag ainda se alcancam
    /// (so mover a cabeca, ou refazer o leader) e o movimento que a negociacao decidiu.
    /// </summary>
    public static class RetoqueNoPlano
    {
        /// <summary>Uma tag que troca de forma: a de agora (Cur) e a nova.</summary>
        public sealed class Mov
        {
            public string Motor;
            public long Alvo;
            public FormaTag Cur, Nova;
        }

        /// <summary>A mesma caixa (medidas e giro) com o mesmo desenho de leader, so deslocada:
        /// mover a cabeca leva de f a g. tol: tolerancia de posicao, em pes.</summary>
        public static bool Transladavel(FormaTag f, FormaTag g, double tol)
        {
            if (!_MesmoCorpo(f, g, tol) || f.NSeg != g.NSeg) return false;
            double du = g.U - f.U, dv = g.V - f.V;
            if (f.NSeg >= 1 && !(_Perto(f.A0U + du, g.A0U, tol) && _Perto(f.A0V + dv, g.A0V, tol)
                && _Perto(f.A1U + du, g.A1U, tol) && _Perto(f.A1V + dv, g.A1V, tol))) return false;
            if (f.NSeg >= 2 && !(_Perto(f.B0U + du, g.B0U, tol) && _Perto(f.B0V + dv, g.B0V, tol)
                && _Perto(f.B1U + du, g.B1U, tol) && _Perto(f.B1V + dv, g.B1V, tol))) return false;
            return true;
        }

        /// <summary>A mesma caixa (o texto nao muda); o leader pode ser outro, desde que a tag tenha
        /// leader nas duas formas ou em nenhuma.</summary>
        public static bool Reformavel(string motor, FormaTag f, FormaTag g)
        {
            double tol = 1e-6 + 0.01 * Math.Max(f.MeiaLen, f.MeiaAlt);
            return _MesmoCorpo(f, g, tol) && (f.NSeg > 0) == (g.NSeg > 0);
        }

        static bool _MesmoCorpo(FormaTag f, FormaTag g, double tol)
        {
            return f != null && g != null && _Perto(f.MeiaLen, g.MeiaLen, tol) && _Perto(f.MeiaAlt, g.MeiaAlt, tol)
                && _Perto(f.Cos, g.Cos, 1e-3) && _Perto(f.Sin, g.Sin, 1e-3);
        }

        static bool _Perto(double a, double b, double tol) { return Math.Abs(a - b) <= tol; }
    }
}
