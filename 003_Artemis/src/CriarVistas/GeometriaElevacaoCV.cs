/*
 * Pure geometry for placing elevation views, with no Revit types involved. V3E is a small 3D
 * vector. Planejar turns a plan rectangle and a direction letter into an origin on one edge, a
 * horizontal look direction, and a width and depth. AlvoViewDirection, Bate, EscolherIndice and
 * OrdemTentativa pick which marker slot gives a view facing the wanted way. CaixaLocal,
 * Profundidade and DeslocamentoDoPlano measure points against a view basis or plane, while
 * EscalaValida and EscolherTipo pick a scale and a type-name index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CriarVistas
{
    public struct V3E
    {
        public double X, Y, Z;

        public V3E(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double Dot(V3E o)
        {
            return X * o.X + Y * o.Y + Z * o.Z;
        }

        public double Comprimento
        {
            get { return Math.Sqrt(X * X + Y * Y + Z * Z); }
        }

        public V3E Menos(V3E o)
        {
            return new V3E(X - o.X, Y - o.Y, Z - o.Z);
        }

        public V3E Vezes(double k)
        {
            return new V3E(X * k, Y * k, Z * k);
        }

        public V3E Unitario()
        {
            double m = Comprimento;
            // A vector shorter than 1e-12 is returned unchanged instead of being divided, so a
            // zero vector stays zero and callers can still test Comprimento.
            return m < 1e-12 ? this : new V3E(X / m, Y / m, Z / m);
        }

        public override string ToString()
        {
            // Three decimals at most, invariant culture, trailing zeros dropped: for example
            // (1.5,0,2.25).
            return "(" + X.ToString("0.###", CultureInfo.InvariantCulture) + ","
                       + Y.ToString("0.###", CultureInfo.InvariantCulture) + ","
                       + Z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>
    /// Result of Planejar: an origin on the rectangle edge the view looks from, a unit horizontal
    /// look direction, the extent across the view (Largura) and along it (Profundidade), and the
    /// name of that edge.
    /// </summary>
    public sealed class PlanoElevacaoCV
    {
        public double OrigemX;
        public double OrigemY;

        public double OlharX;
        public double OlharY;

        public double Largura;
        public double Profundidade;

        public string Aresta;
    }

    public static class GeometriaElevacaoCV
    {
        public sealed class CaixaLocalCV
        {
            /// <summary>
            /// A new box starts inverted, so the first point sets both bounds; with no points it
            /// stays invalid, and Valida does not check Z.
            /// </summary>
            public bool Valida { get { return MinX <= MaxX && MinY <= MaxY; } }

            public double MinX = double.MaxValue, MaxX = double.MinValue;
            public double MinY = double.MaxValue, MaxY = double.MinValue;
            public double MinZ = double.MaxValue, MaxZ = double.MinValue;
        }

        /// <summary>
        /// Two unit directions match when their dot product exceeds this, which is roughly within 8
        /// degrees.
        /// </summary>
        public const double LIMIAR_DIRECAO = 0.99;

        public static PlanoElevacaoCV Planejar(double x0, double y0, double x1, double y1, string direcao)
        {
            // Corners are normalised first, so the order of the two input points does not matter.
            double miX = Math.Min(x0, x1), maX = Math.Max(x0, x1);
            double miY = Math.Min(y0, y1), maY = Math.Max(y0, y1);

            double cx = (miX + maX) / 2.0;
            double cy = (miY + maY) / 2.0;

            double larg = maX - miX;
            double pro = maY - miY;

            // Null, spaces and letter case are tolerated, and any other letter gives null;
            // (0,0)-(10,4) with N gives origin (5,0), looking +Y, width 10, depth 4, while L gives
            // origin (0,2), looking +X, width 4, depth 10.
            switch ((direcao ?? "").Trim().ToUpperInvariant())
            {
                case "N":
                    return new PlanoElevacaoCV { OrigemX = cx, OrigemY = miY, OlharX = 0, OlharY = 1, Largura = larg, Profundidade = pro, Aresta = "baixo" };
                case "S":
                    return new PlanoElevacaoCV { OrigemX = cx, OrigemY = maY, OlharX = 0, OlharY = -1, Largura = larg, Profundidade = pro, Aresta = "cima" };
                case "L":
                    return new PlanoElevacaoCV { OrigemX = miX, OrigemY = cy, OlharX = 1, OlharY = 0, Largura = pro, Profundidade = larg, Aresta = "esquerda" };
                case "O":
                    return new PlanoElevacaoCV { OrigemX = maX, OrigemY = cy, OlharX = -1, OlharY = 0, Largura = pro, Profundidade = larg, Aresta = "direita" };
            }
            return null;
        }

        public static V3E Girar(V3E v, double rad)
        {
            if (Math.Abs(rad) < 1e-9) return v;
            double c = Math.Cos(rad);
            double s = Math.Sin(rad);
            // Rotates about Z and leaves Z untouched; (1,0,0) turned by π/2 gives about (0,1,0).
            return new V3E(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        }

        public static V3E AlvoViewDirection(V3E olharMundo)
        {
            // The reversed world look direction, normalised; looking along +Y gives (0,-1,0).
            return new V3E(-olharMundo.X, -olharMundo.Y, -olharMundo.Z).Unitario();
        }

        public static bool Bate(V3E alvo, V3E lida, double limiar = LIMIAR_DIRECAO)
        {
            V3E a = alvo.Unitario();
            V3E l = lida.Unitario();
            // A zero vector is still short after Unitario, so degenerate input never matches.
            if (a.Comprimento < 0.5 || l.Comprimento < 0.5) return false;
            return a.Dot(l) > limiar;
        }

        public static int EscolherIndice(V3E alvo, IList<KeyValuePair<int, V3E>> lidas, double limiar = LIMIAR_DIRECAO)
        {
            int melhor = -1;
            double melhorDot = double.MinValue;

            if (lidas == null) return -1;

            foreach (var kv in lidas)
            {
                if (!Bate(alvo, kv.Value, limiar)) continue;
                // Among the slots that pass the threshold, the highest dot wins; on a tie the
                // earlier slot is kept, and -1 means none matched.
                double d = alvo.Unitario().Dot(kv.Value.Unitario());
                if (d > melhorDot) { melhorDot = d; melhor = kv.Key; }
            }
            return melhor;
        }

        public static List<int> OrdemTentativa(int? aprendido, int max)
        {
            var ordem = new List<int>();
            if (max <= 0) max = 4;
            // The learned index goes first only when it is in range, followed by the rest in
            // ascending order; (2,4) gives [2,0,1,3], and (null,0) gives [0,1,2,3].
            if (aprendido.HasValue && aprendido.Value >= 0 && aprendido.Value < max)
                ordem.Add(aprendido.Value);
            for (int i = 0; i < max; i++)
                if (!ordem.Contains(i)) ordem.Add(i);
            return ordem;
        }

        public static CaixaLocalCV CaixaLocal(V3E origem, V3E bx, V3E by, V3E bz, IEnumerable<V3E> pontosMundo)
        {
            var caixa = new CaixaLocalCV();
            if (pontosMundo == null) return caixa;
            foreach (V3E p in pontosMundo)
            {
                V3E d = p.Menos(origem);
                // These dot products are the local coordinates only when bx, by and bz are
                // orthonormal.
                double lx = d.Dot(bx), ly = d.Dot(by), lz = d.Dot(bz);

                if (lx < caixa.MinX) caixa.MinX = lx;
                if (lx > caixa.MaxX) caixa.MaxX = lx;
                if (ly < caixa.MinY) caixa.MinY = ly;
                if (ly > caixa.MaxY) caixa.MaxY = ly;
                if (lz < caixa.MinZ) caixa.MinZ = lz;
                if (lz > caixa.MaxZ) caixa.MaxZ = lz;
            }
            return caixa;
        }

        public static double Profundidade(V3E planoPonto, V3E olhar, IEnumerable<V3E> cantos)
        {
            // Only the horizontal part of olhar counts, and corners behind the plane add nothing
            // because maior starts at 0; with the plane at (0,0) looking +Y, corners at y=3 and
            // y=-1 give 3.
            V3E o = new V3E(olhar.X, olhar.Y, 0).Unitario();
            double maior = 0;
            if (cantos == null) return 0;
            foreach (V3E c in cantos)
            {
                V3E d = c.Menos(planoPonto);
                double dist = d.X * o.X + d.Y * o.Y;
                if (dist > maior) maior = dist;
            }
            return maior;
        }

        public static double DeslocamentoDoPlano(V3E planoPonto, V3E olhar, V3E arestaPonto)
        {
            V3E o = new V3E(olhar.X, olhar.Y, 0).Unitario();
            V3E d = arestaPonto.Menos(planoPonto);
            // Signed horizontal distance along the look direction; a negative value means the
            // point lies behind the plane.
            return d.X * o.X + d.Y * o.Y;
        }

        public static List<V3E> Cantos(double x0, double y0, double x1, double y1, double z)
        {
            // Corners in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1), all at height z.
            return new List<V3E>
            {
                new V3E(x0, y0, z),
                new V3E(x1, y0, z),
                new V3E(x1, y1, z),
                new V3E(x0, y1, z)
            };
        }

        public static int EscalaValida(int escala)
        {
            // Clamps the scale to 1..24000, so 0 becomes 1 and 50000 becomes 24000.
            if (escala < 1) return 1;
            if (escala > 24000) return 24000;
            return escala;
        }

        public static int EscolherTipo(IList<string> nomes)
        {
            // Picks the first name containing interior once accents are dropped and case is
            // lowered; otherwise returns 0, or -1 when there are no names.
            if (nomes == null || nomes.Count == 0) return -1;
            for (int i = 0; i < nomes.Count; i++)
                if (_SemAcento(nomes[i]).Contains("interior")) return i;
            return 0;
        }

        private static string _SemAcento(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits an accented letter into a base letter plus a combining mark, and
            // dropping NonSpacingMark removes the mark, so Í becomes i.
            string n = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            foreach (char c in n)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }
    }
}
