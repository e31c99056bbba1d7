/*
 * Holds the in-memory shape model and the pure geometry used on it, with all coordinates in sheet
 * millimetres. FormaNaFolha stores a shape as a type plus a few defining points whose meaning
 * depends on the type. FabricaDeForma builds new shapes from flat coordinate arrays, and Valida
 * checks the point count and size each type needs. GeometriaDeForma.Amostrar expands the defining
 * points into a polyline, which Distancia uses for hit testing. EstiloDeForma maps weight numbers
 * and pattern names to millimetres, labels and dash sequences.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace CriarPranchasEngine
{
    // ================= MODELO =====================

    public sealed class TipoDeRegiao { public long Id; public string Nome = ""; }
    /// <summary>
    /// The 2.5 mm default stays when a text type has no size value.
    /// </summary>
    public sealed class TipoDeTexto  { public long Id; public string Nome = ""; public double AlturaMm = 2.5; }

    public sealed class FormaNaFolha
    {
        public string Id = "";                // "f:<id>" nova | "el:<ElementId>" do Revit
        public TipoForma Tipo;
        /// <summary>
        /// Each entry is an {x, y} pair in mm. Linha holds two endpoints, Circulo holds centre and
        /// rim point, Arco holds start, middle and end, Retangulo holds two opposite corners, Texto
        /// holds the insertion point, and the other types hold their vertices.
        /// </summary>
        public List<double[]> Pontos = new List<double[]>();
        /// <summary>
        /// R, G, B are 0–255 colour components; Peso is a weight index that EstiloDeForma clamps to
        /// 1–16.
        /// </summary>
        public int R, G, B, Peso = 3;
        public string Padrao = "continua";
        public string Texto = "";
        public double AlturaMm = 2.5;
        public long TipoTextoId = -1;
        public string NomeTipoTexto = "";
        public long TipoRegiaoId = -1;
        public string NomeTipoRegiao = "";
        public long ElementoId = -1;          // -1 = nova (sem elemento no Revit)
        public bool Nova { get { return ElementoId < 0; } }
        // FormaTelaId = "FormaId" do Extensible Storage; Travada = elemento fixado.
        public string FormaTelaId;
        public bool Travada;
        /// <summary>
        /// MemberwiseClone copies fields shallowly, so Pontos is rebuilt with new arrays; Mover on
        /// the copy then leaves the original untouched. Only the first two values of each point are
        /// copied.
        /// </summary>
        public FormaNaFolha Copia() { var n = (FormaNaFolha)MemberwiseClone();
            n.Pontos = Pontos.Select(p => new double[] { p[0], p[1] }).ToList(); return n; }
    }

    // Estilos de traço: 16 pesos (0,18-10 mm) e quatro padrões.
    public static class EstiloDeForma
    {
        public const string CONTINUA = "continua";
        public const string TRACEJADA = "tracejada";
        public const string PONTILHADA = "pontilhada";
        public const string TRACO_PONTO = "traco-ponto";
        public static readonly string[] Padroes = { CONTINUA, TRACEJADA, PONTILHADA, TRACO_PONTO };
        private static readonly double[] _Mm = { 0.18, 0.25, 0.35, 0.5, 0.7, 1, 1.4, 2, 2.8,
                                                 4, 5, 6, 7, 8, 9, 10 };
        /// <summary>
        /// Clamps to 1–16 before indexing, so peso 0 gives 0.18, peso 3 gives 0.35 and peso 20
        /// gives 10.
        /// </summary>
        public static double MmDoPeso(int peso) { return _Mm[Math.Max(1, Math.Min(16, peso)) - 1]; }
        public static string RotuloDoPeso(int peso)
        {
            // Example: peso 3 gives "3  ·  0,35 mm", with the pt-BR decimal comma.
            return Math.Max(1, Math.Min(16, peso)) + "  ·  "
                + MmDoPeso(peso).ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) + " mm";
        }
        public static string RotuloDoPadrao(string p)
        {
            switch (p)
            {
                case TRACEJADA: return "Tracejada";
                case PONTILHADA: return "Pontilhada";
                case TRACO_PONTO: return "Traço-ponto";
                default: return "Contínua";
            }
        }
        /// <summary>
        /// Alternating dash and space lengths in mm; an empty array means a solid line.
        /// </summary>
        public static double[] Traco(string p) // [traço, espaço, ..]
        {
            switch (p)
            {
                case TRACEJADA: return new[] { 3.0, 1.5 };
                case PONTILHADA: return new[] { 0.3, 1.5 };
                case TRACO_PONTO: return new[] { 6.0, 1.5, 0.3, 1.5 };
                default: return new double[0];
            }
        }
    }

    public static class GeometriaDeForma
    {
        public static string NomeDoTipo(TipoForma t)
        {
            switch (t)
            {
                case TipoForma.Linha: return "linha";
                // Arco and Polilinha share the label "curva".
                case TipoForma.Arco: return "curva";
                case TipoForma.Circulo: return "círculo";
                case TipoForma.Retangulo: return "retângulo";
                case TipoForma.Poligono: return "polígono";
                case TipoForma.Polilinha: return "curva";
                case TipoForma.Hachura: return "hachura";
                default: return "texto";
            }
        }

        /// <summary>
        /// Circumcentre by the determinant formula; d is zero for collinear points, which return
        /// false with all outputs 0. Example: (1,0), (0,1), (−1,0) give d = 4, centre (0,0) and r =
        /// 1.
        /// </summary>
        public static bool CirculoPor3(double[] a, double[] b, double[] c,
            out double cx, out double cy, out double r)
        {
            cx = cy = r = 0;
            double d = 2 * (a[0] * (b[1] - c[1]) + b[0] * (c[1] - a[1]) + c[0] * (a[1] - b[1]));
            if (Math.Abs(d) < 1e-9) return false;
            double a2 = a[0] * a[0] + a[1] * a[1], b2 = b[0] * b[0] + b[1] * b[1], c2 = c[0] * c[0] + c[1] * c[1];
            cx = (a2 * (b[1] - c[1]) + b2 * (c[1] - a[1]) + c2 * (a[1] - b[1])) / d;
            cy = (a2 * (c[0] - b[0]) + b2 * (a[0] - c[0]) + c2 * (b[0] - a[0])) / d;
            r = Math.Sqrt((a[0] - cx) * (a[0] - cx) + (a[1] - cy) * (a[1] - cy));
            return true;
        }

        /// <summary>
        /// When there are too few points for a type, the points are returned as they are instead of
        /// failing.
        /// </summary>
        public static List<double[]> Amostrar(FormaNaFolha f)
        {
            var s = new List<double[]>();
            var p = f.Pontos;
            if (p == null || p.Count == 0) return s;
            switch (f.Tipo)
            {
                case TipoForma.Linha:
                case TipoForma.Polilinha:
                    s.AddRange(p); break;
                case TipoForma.Retangulo:
                    if (p.Count < 2) { s.AddRange(p); break; }
                    // Corners in order from p0 around to p1, then p0 again to close the outline.
                    s.Add(new[] { p[0][0], p[0][1] }); s.Add(new[] { p[1][0], p[0][1] });
                    s.Add(new[] { p[1][0], p[1][1] }); s.Add(new[] { p[0][0], p[1][1] });
                    s.Add(new[] { p[0][0], p[0][1] }); break;
                case TipoForma.Poligono:
                case TipoForma.Hachura:
                    // Closed by repeating the first point's own array.
                    s.AddRange(p); s.Add(p[0]); break;
                case TipoForma.Circulo:
                {
                    if (p.Count < 2) { s.AddRange(p); break; }
                    double r = Dist(p[0], p[1]);
                    // 73 samples at 5° steps; the first and last coincide, closing the ring.
                    for (int i = 0; i <= 72; i++)
                    {
                        double a = 2 * Math.PI * i / 72;
                        s.Add(new[] { p[0][0] + r * Math.Cos(a), p[0][1] + r * Math.Sin(a) });
                    }
                    break;
                }
                case TipoForma.Arco:
                {
                    double cx, cy, r;
                    if (p.Count < 3 || !CirculoPor3(p[0], p[1], p[2], out cx, out cy, out r))
                    { s.AddRange(p); break; }
                    double ang(double[] q) { return Math.Atan2(q[1] - cy, q[0] - cx); }
                    double a0 = ang(p[0]), amid = ang(p[1]), a1 = ang(p[2]);
                    // Counter-clockwise sweep from start to end in [0, 2π). If the middle lies
                    // farther counter-clockwise than the end, the arc runs clockwise instead.
                    // Example: start 0, end π/2, middle at 7π/4 gives a sweep of π/2 − 2π = −3π/2.
                    double varre = _Norm(a1 - a0);
                    if (_Norm(amid - a0) > varre) varre -= 2 * Math.PI;
                    // One segment per 3.75° with at least 8, so a half circle gets 48.
                    int n = Math.Max(8, (int)(Math.Abs(varre) / (Math.PI / 48)));
                    for (int i = 0; i <= n; i++)
                    {
                        double a = a0 + varre * i / n;
                        s.Add(new[] { cx + r * Math.Cos(a), cy + r * Math.Sin(a) });
                    }
                    break;
                }
                case TipoForma.Texto:
                {
                    // caixa do texto (aprox.) com o vértice de inserção no canto
                    double w = LarguraDoTexto(f);
                    int l = Math.Max(1, (f.Texto ?? "").Split('\n').Length);
                    // Example: "abc\nde" at 2.5 mm gives a height of 2.5·1.3·2 = 6.5 and a width
                    // of 3·2.5·0.62 = 4.65.
                    double h = f.AlturaMm * 1.3 * l;
                    double ox = p[0][0], oy = p[0][1];
                    s.Add(new[] { ox, oy }); s.Add(new[] { ox + w, oy });
                    // The box runs right and downward from the insertion point, with y decreasing.
                    s.Add(new[] { ox + w, oy - h }); s.Add(new[] { ox, oy - h });
                    s.Add(new[] { ox, oy }); break;
                }
            }
            return s;
        }

        public static double LarguraDoTexto(FormaNaFolha f)
        {
            int c = 1;
            foreach (var l in (f.Texto ?? "").Split('\n')) c = Math.Max(c, l.Length);
            return c * f.AlturaMm * 0.62; // largura aproximada: ~0,62·altura por caractere
        }

        /// <summary>
        /// Wraps an angle into [0, 2π).
        /// </summary>
        private static double _Norm(double a)
        {
            while (a < 0) a += 2 * Math.PI;
            while (a >= 2 * Math.PI) a -= 2 * Math.PI;
            return a;
        }
        public static double Dist(double[] a, double[] b)
        {
            return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
        }

        /// <summary>
        /// With no samples the result is MaxValue. A point inside a hachura or text box scores 0;
        /// for every other type only the distance to the outline counts.
        /// </summary>
        public static double Distancia(FormaNaFolha f, double x, double y)
        {
            var s = Amostrar(f);
            if (s.Count == 0) return double.MaxValue;
            if (f.Tipo == TipoForma.Hachura || f.Tipo == TipoForma.Texto)
                if (_Dentro(s, x, y)) return 0;
            double best = double.MaxValue;
            for (int i = 0; i + 1 < s.Count; i++)
                best = Math.Min(best, _DistSeg(s[i], s[i + 1], x, y));
            // With a single sample there are no segments, so best stays MaxValue and the plain
            // point distance is used.
            return s.Count == 1 ? Dist(s[0], new[] { x, y }) : best;
        }

        private static double _DistSeg(double[] a, double[] b, double x, double y)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double l2 = dx * dx + dy * dy;
            // t is the projection onto the segment clamped to [0, 1]; a zero-length segment uses
            // a.
            double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / l2));
            double ex = a[0] + t * dx - x, ey = a[1] + t * dy - y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Even-odd ray casting; the division runs only when the two y values straddle y, so its
        /// denominator is never zero.
        /// </summary>
        private static bool _Dentro(List<double[]> s, double x, double y)
        {
            bool dentro = false;
            for (int i = 0, j = s.Count - 1; i < s.Count; j = i++)
                if (((s[i][1] > y) != (s[j][1] > y)) &&
                    (x < (s[j][0] - s[i][0]) * (y - s[i][1]) / (s[j][1] - s[i][1]) + s[i][0]))
                    dentro = !dentro;
            return dentro;
        }

        public static void Mover(FormaNaFolha f, double dx, double dy)
        {
            // Shifts the point arrays in place.
            foreach (var p in f.Pontos) { p[0] += dx; p[1] += dy; }
        }

        public static bool Valida(FormaNaFolha f)
        {
            var p = f.Pontos;
            switch (f.Tipo)
            {
                case TipoForma.Linha:
                case TipoForma.Circulo:
                case TipoForma.Retangulo:
                    // The two defining points must be at least 0.5 mm apart.
                    return p.Count == 2 && Dist(p[0], p[1]) >= 0.5;
                case TipoForma.Arco:
                {
                    double cx, cy, r;
                    // Collinear points, or endpoints closer than 0.5 mm, make the arc invalid.
                    return p.Count == 3 && CirculoPor3(p[0], p[1], p[2], out cx, out cy, out r)
                        && Dist(p[0], p[2]) >= 0.5;
                }
                case TipoForma.Poligono:
                case TipoForma.Hachura:
                    return p.Count >= 3;
                case TipoForma.Texto:
                    return p.Count == 1 && !string.IsNullOrWhiteSpace(f.Texto);
                default:
                    // Polilinha, and any other type, needs at least two points.
                    return p.Count >= 2;
            }
        }
    }

    public static class FabricaDeForma
    {
        public static FormaNaFolha Nova(string tipo, double[] xy, int r, int g, int b, int peso, string padrao)
        {
            // Id is "f:" plus 16 hex characters; ElementoId stays −1, so Nova is true. Enum.Parse
            // throws when tipo is not a TipoForma name.
            var f = new FormaNaFolha { Id = "f:" + Guid.NewGuid().ToString("N").Substring(0, 16),
                Tipo = (TipoForma)Enum.Parse(typeof(TipoForma), tipo),
                R = r, G = g, B = b, Peso = peso,
                Padrao = string.IsNullOrEmpty(padrao) ? EstiloDeForma.CONTINUA : padrao };
            // Reads xy as x, y pairs; a trailing odd value is ignored, and a null array gives no
            // points.
            for (int i = 0; xy != null && i + 1 < xy.Length; i += 2) f.Pontos.Add(new[] { xy[i], xy[i + 1] });
            return f;
        }
    }
}
