/*
 * Builds the Central's line icons as frozen WPF geometries on a 24-unit grid from parsed path
 * markup, rounded rectangles and circles. Each public property builds a new group on every read
 * through G, which adds the parts in order and freezes the group. CentralVisual.Icone then strokes
 * it in a 24-by-24 cell and scales that cell.
 */
using System.Windows;
using System.Windows.Media;

namespace Artemis.FrontEnd.Suporte.Tutoriais
{
    // Geometrias Fluent (viewBox 24).
    internal static class CentralIcones
    {
        public static Geometry Tutoriais => G(Ret(3, 4, 18, 13, 2.5), P("M 7,20 H 17"), P("M 9,17 V20"));
        public static Geometry Como => G(P("M 18,13 V19 A 2,2 0 0 1 16,21 H 5 A 2,2 0 0 1 3,19 V8 A 2,2 0 0 1 5,6 H 11"), P("M 15.5,3.5 A 2.1,2.1 0 0 1 18.5,6.5 L 11,14 8,15 9,12 Z"));
        public static Geometry Contato => G(P("M 21,15 A 2,2 0 0 1 19,17 H 7 L 3,21 V5 A 2,2 0 0 1 5,3 H 19 A 2,2 0 0 1 21,5 Z"));
        public static Geometry Busca => G(Circ(11, 11, 7), P("M 16,16 L 21,21"));
        public static Geometry Check => G(P("M 3.5,9 V5.5 A2,2 0 0 1 5.5,3.5 H9 M 15,3.5 H18.5 A2,2 0 0 1 20.5,5.5 V9 M 20.5,15 V18.5 A2,2 0 0 1 18.5,20.5 H15 M 9,20.5 H5.5 A2,2 0 0 1 3.5,18.5 V15"));
        public static Geometry Seta => G(P("M 5,12 H19 M 13,6 L19,12 13,18"));

        // Ícones de suporte / redes / status (viewBox 24).
        public static Geometry Email => G(Ret(3, 5, 18, 14, 2), P("M 3,7 L 12,13 21,7"));
        /// <summary>
        /// The segment from 17 to 17.01 has almost no length, so a round-capped stroke draws it as
        /// a dot.
        /// </summary>
        public static Geometry Insta => G(Ret(3.5, 3.5, 17, 17, 5), Circ(12, 12, 4), P("M 17,7 L 17.01,7"));
        /// <summary>
        /// The two arcs of radius 13.5 between (12,3) and (12,21) bulge to opposite sides and form
        /// the lens-shaped meridian inside the circle.
        /// </summary>
        public static Geometry Site => G(Circ(12, 12, 9), P("M 3.5,9 H20.5"), P("M 3.5,15 H20.5"), P("M 12,3 A 13.5,13.5 0 0 1 12,21 A 13.5,13.5 0 0 1 12,3"));
        public static Geometry Relogio => G(Circ(12, 12, 9), P("M 12,7 V12 L15.5,14"));
        public static Geometry Minimizar => G(P("M 5,12 H19"));
        public static Geometry Fechar => G(P("M 6,6 L18,18 M18,6 L6,18"));

        // O GeometryGroup é congelado ao final.
        private static Geometry P(string d) => Geometry.Parse(d);
        /// <summary>
        /// The same radius r rounds both axes of each corner; for example, Ret(3, 5, 18, 14, 2)
        /// spans x 3..21 and y 5..19.
        /// </summary>
        private static Geometry Ret(double x, double y, double w, double h, double r)
            => new RectangleGeometry(new Rect(x, y, w, h), r, r);
        private static Geometry Circ(double cx, double cy, double r)
            => new EllipseGeometry(new Point(cx, cy), r, r);
        private static Geometry G(params Geometry[] partes)
        {
            var g = new GeometryGroup();
            foreach (var p in partes) g.Children.Add(p);
            // After freezing, the group is read-only and can be shared across threads.
            g.Freeze();
            return g;
        }
    }
}
