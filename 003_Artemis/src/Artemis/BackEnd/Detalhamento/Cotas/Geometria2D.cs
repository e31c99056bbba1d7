using System;

namespace Artemis.BackEnd.Detalhamento.Cotas
{
    /// <summary>Caixa alinhada aos eixos da vista (cm de papel): canto minimo (X1, Y1) e maximo (X2, Y2).</summary>
    public struct Caixa
    {
        public double X1, Y1, X2, Y2;

        public Caixa(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }

        /// <summary>A caixa de dois cantos quaisquer (ordena os cantos).</summary>
        public static Caixa De(double xa, double ya, double xb, double yb)
        {
            return new Caixa(Math.Min(xa, xb), Math.Min(ya, yb), Math.Max(xa, xb), Math.Max(ya, yb));
        }
    }

    /// <summary>Segmento de (X0, Y0) a (X1, Y1).</summary>
    public struct Seg
    {
        public double X0, Y0, X1, Y1;

        public Seg(double x0, double y0, double x1, double y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }

        public Pt A => new Pt(X0, Y0);
        public Pt B => new Pt(X1, Y1);
    }

    /// <summary>Ponto do plano.</summary>
    public struct Pt
    {
        public double X, Y;

        public Pt(double x, double y) { X = x; Y = y; }
    }
}
